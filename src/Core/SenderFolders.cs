/*
 * Keeps per-account rules naming the folder that mail from a given sender goes to, persisted as a
 * JSON list. Senders are stored trimmed and lower-cased, so lookups, updates and removals all
 * compare that form within one account id.
 */
namespace DalteRix.Core;

/// <summary>Куда сохранять почту от конкретного отправителя. Привязка к ящику, потому что адреса папок у ящиков разные.</summary>
public sealed class SenderFolder
{
    public string AccountId { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Folder { get; set; } = "";
    public string FolderName { get; set; } = "";
}

public static class SenderFolders
{
    public static List<SenderFolder> All { get; private set; } = new();

    private static string FilePath => Path.Combine(AppPaths.Data, "senderfolders.json");

    public static void Load() => All = JsonStore.Load<List<SenderFolder>>(FilePath) ?? new List<SenderFolder>();

    public static void Save() => JsonStore.Save(FilePath, All);

    /// <summary>
    /// Normalizing here makes Sender matching case-insensitive, while AccountId stays an exact
    /// comparison.
    /// </summary>
    private static string Key(string email) => email.Trim().ToLowerInvariant();

    public static SenderFolder Find(string accountId, string sender)
    {
        var s = Key(sender);
        // A blank sender never matches any rule.
        return s.Length == 0
            ? null
            : All.FirstOrDefault(r => r.AccountId == accountId && r.Sender == s);
    }

    public static void Remember(string accountId, string sender, string folder, string folderName)
    {
        var s = Key(sender);
        if (s.Length == 0)
        {
            return;
        }

        // Find normalizes again without changing s, so an existing rule is updated in place rather
        // than duplicated.
        var rule = Find(accountId, s);
        if (rule == null)
        {
            All.Add(rule = new SenderFolder { AccountId = accountId, Sender = s });
        }

        rule.Folder = folder;
        rule.FolderName = folderName;
    }

    /// <summary>
    /// Returns true only if at least one rule was removed.
    /// </summary>
    public static bool Forget(string accountId, string sender) =>
        All.RemoveAll(r => r.AccountId == accountId && r.Sender == Key(sender)) > 0;

    public static void ForgetAccount(string accountId) =>
        All.RemoveAll(r => r.AccountId == accountId);
}
