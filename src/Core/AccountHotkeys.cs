using System.Windows.Forms;

namespace DalteRix.Core;

/// <summary>
/// Keys that switch to an account: its own chosen key, otherwise Ctrl+1..9
/// by position in the account list.
/// </summary>
public static class AccountHotkeys
{
    /// <summary>The key that switches to this account.</summary>
    public static Keys Get(Account account)
    {
        // A chosen key is used as is, even if it equals another account's positional Ctrl+N.
        if (account.JumpKey is { } k) return (Keys)k;
        int index = AccountStore.Accounts.IndexOf(account);
        if (index < 0 || index >= AccountStore.Accounts.Count) return Keys.None;
        // Index 0 gives Ctrl+1 and index 8 gives Ctrl+9. The tenth account onward has no key
        // unless one is chosen.
        return index < 9 ? Keys.Control | (Keys.D1 + index) : Keys.None;
    }

    /// <summary>The account that uses this key, or null.</summary>
    public static Account? Find(Keys keys)
    {
        // Accounts with no key return None, so None must never match.
        if (keys == Keys.None) return null;
        return AccountStore.Accounts.FirstOrDefault(a => Get(a) == keys);
    }
}
