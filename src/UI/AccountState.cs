/*
 * Holds one account with its folders, a loading flag and an optional error message.
 */
using System.Collections.Generic;
using System.Linq;
using DalteRix.Core;

namespace DalteRix.UI;

/// <summary>Состояние одной учётной записи: папки, признак загрузки и ошибка.</summary>
public sealed class AccountState
{
    public Account Account { get; set; }
    public List<FolderInfo> Folders { get; set; } = new();
    public bool Loading { get; set; }
    public string? Error { get; set; }

    public AccountState(Account account) => Account = account;

    /// <summary>
    /// Null when no folder has that kind; if several share a kind, the first in list order wins.
    /// </summary>
    public FolderInfo? Folder(FolderKind kind) => Folders.FirstOrDefault(f => f.Kind == kind);
}
