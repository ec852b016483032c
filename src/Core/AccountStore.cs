/*
 * Keeps accounts in a static list that Load and Save exchange with the accounts file through
 * JsonStore.
 */
namespace DalteRix.Core;

/// <summary>Persists accounts to the accounts file.</summary>
public static class AccountStore
{
    public static List<Account> Accounts { get; private set; } = [];

    /// <summary>
    /// Replaces the list object, so references held to the old list go stale.
    /// </summary>
    public static void Load() =>
        Accounts = JsonStore.Load<List<Account>>(AppPaths.AccountsFile);

    public static void Save() => JsonStore.Save(AppPaths.AccountsFile, Accounts);

    public static Account? Find(string id) => Accounts.FirstOrDefault(a => a.Id == id);
}
