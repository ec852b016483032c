/*
 * Fixed option sets shared across the mail program: connection security, attachment groups,
 * message flags, folder kinds, sound events and hotkey scopes. Each enum numbers its members from
 * zero in the order listed.
 */
namespace DalteRix.Core;

public enum SecurityMode { SslTls, StartTls, None }

public enum AttachmentCategory { Documents, Images, Audio, Video, Archives, Other }

public enum MailFlag { Seen, Flagged, Answered }

public enum FolderKind { Inbox, Outbox, Sent, Drafts, Junk, Trash, Archive, Flagged, All, Other }

public enum SoundEvent
{
    NewMail,
    NoNewMail,
    MessageOpen,
    MessageClose,
    Delete,
    Spam,
    Move,
    Send,
    ComposeOpen,
    AttachmentDownloaded,
    Error,
    Startup,
    Exit,
    ListMove,
    RssNew,
    FolderMove,
    FolderCreated
}

public enum HotkeyScope { Main, Message, Compose }

/// <summary>
/// These are string constants rather than an enum, and each value equals its own member name.
/// </summary>
public static class ViewParts
{
    public const string TextAndHtml = "TextAndHtml";
    public const string TextOnly = "TextOnly";
}
