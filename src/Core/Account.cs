using System.Text.Json.Serialization;
namespace DalteRix.Core;

/// <summary>A mail account (IMAP + SMTP settings).</summary>
public sealed class Account
{
    /// <summary>
    /// Default is 32 hex digits with no hyphens ("N" format); AccountStore.Find and other lookups
    /// match on this value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ListName { get; set; } = "";
    public string UserName { get; set; } = "";
    /// <summary>
    /// Only this encrypted form is written to the accounts file; the Password property below reads
    /// and writes through it.
    /// </summary>
    public string PasswordData { get; set; } = ""; // DPAPI-protected base64
    public string Provider { get; set; } = "";

    public string ImapHost { get; set; } = "";
    public int ImapPort { get; set; } = 993;
    public SecurityMode ImapSecurity { get; set; }

    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 465;
    public SecurityMode SmtpSecurity { get; set; }

    public string Signature { get; set; } = "";
    public bool SaveSentCopy { get; set; } = true;

    /// <summary>Empty the Trash folder when the app closes.</summary>
    public bool EmptyTrashOnExit { get; set; }
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// When true, the account list shows the list name on its own instead of
    /// the list name plus the mail address.
    /// </summary>
    public bool ShowNameOnly { get; set; }

    /// <summary>
    /// Account-switch key chosen by the user. When unset, the account at
    /// position N (from 0) uses Ctrl + (N+1).
    /// </summary>
    public int? JumpKey { get; set; }

    /// <summary>IMAP folder full names that are not mirrored locally.</summary>
    public List<string> NoSyncFolders { get; set; } = new();

    /// <summary>Saved display order of folders (full names).</summary>
    public List<string> FolderOrder { get; set; } = new();

    /// <summary>
    /// Kept out of JSON so plaintext never reaches disk. Each read decrypts again and gives "" if
    /// decryption fails.
    /// </summary>
    [JsonIgnore]
    public string Password
    {
        get => Secret.Unprotect(PasswordData);
        set => PasswordData = Secret.Protect(value);
    }

    /// <summary>
    /// The list can be null after loading JSON that stores null, hence the check. The match is
    /// case-sensitive.
    /// </summary>
    public bool SyncDisabled(string folderFullName) =>
        NoSyncFolders != null && NoSyncFolders.Contains(folderFullName);

    /// <summary>
    /// An empty or blank UserName means the mail address is used to log in.
    /// </summary>
    [JsonIgnore]
    public string LoginName =>
        string.IsNullOrWhiteSpace(UserName) ? Email : UserName;

    public override string ToString()
    {
        var label = string.IsNullOrWhiteSpace(ListName) ? DisplayName : ListName;
        if (string.IsNullOrWhiteSpace(label)) return Email;
        return ShowNameOnly ? label : $"{label} ({Email})";
    }
}
