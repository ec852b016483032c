/*
 * Bundles one folder's messages, UID validity, counts and optional UID set.
 */
using System.Collections.Generic;
using DalteRix.Core;

namespace DalteRix.Mail;

public sealed record FolderSyncResult(List<MessageInfo> Messages, uint UidValidity, int Total,
    int Unread, HashSet<uint>? AllUids = null);
