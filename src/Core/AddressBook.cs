namespace DalteRix.Core;

/// <summary>Remembered contacts, persisted to the address book file.</summary>
public static class AddressBook
{
    /// <summary>
    /// Replaced wholesale by Load. Addresses are unique ignoring case only when added through
    /// AddOrUpdate.
    /// </summary>
    public static List<Contact> Contacts { get; private set; } = [];

    public static void Load() =>
        Contacts = JsonStore.Load<List<Contact>>(AppPaths.AddressBookFile);

    public static void Save() => JsonStore.Save(AppPaths.AddressBookFile, Contacts);

    public static void AddOrUpdate(string? name, string? email, bool save = true)
    {
        // Only surrounding whitespace is removed. Any string containing '@' is accepted as an
        // address.
        email = (email ?? "").Trim();
        if (email.Length == 0 || !email.Contains('@')) return;

        var existing = Contacts.FirstOrDefault(c =>
            c.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            // LastUsed is set by Contact's default to the time of creation.
            Contacts.Add(new Contact
            {
                Name = (name ?? "").Trim(),
                Email = email,
            });
        }
        else
        {
            // Never erase a stored name with a nameless sighting.
            if (string.IsNullOrWhiteSpace(existing.Name) && !string.IsNullOrWhiteSpace(name))
                existing.Name = name!.Trim();
            // A repeat sighting refreshes recency even when the name is kept.
            existing.LastUsed = DateTime.Now;
        }

        if (save) Save();
    }

    /// <summary>Whether an address is in the book.</summary>
    public static bool Contains(string? email) =>
        !string.IsNullOrWhiteSpace(email) && Contacts.Any(c =>
            c.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Remove a contact by address; returns whether it was there.</summary>
    public static bool Remove(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        int n = Contacts.RemoveAll(c =>
            c.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase));
        if (n > 0) Save();
        return n > 0;
    }

    /// <summary>
    /// Add every address found in a recipient list, saving once at the end.
    /// </summary>
    public static void AddFromList(string? list)
    {
        // AddOrUpdate drops parts without '@', so malformed pieces from Parse are skipped here.
        // The file is saved even if nothing was added.
        foreach (var (name, email) in Parse(list))
            AddOrUpdate(name, email, save: false);
        Save();
    }

    /// <summary>Split a recipient list into name/address pairs.</summary>
    public static IEnumerable<(string Name, string Email)> Parse(string? list)
    {
        if (string.IsNullOrWhiteSpace(list)) yield break;

        foreach (var raw in SplitAddresses(list))
        {
            var part = raw.Trim();
            if (part.Length == 0) continue;

            int lt = part.LastIndexOf('<');
            int gt = part.LastIndexOf('>');
            if (lt >= 0 && gt > lt)
            {
                string name = part[..lt].Trim().Trim('"');
                string email = part[(lt + 1)..gt].Trim();
                yield return (name, email);
            }
            else
            {
                // With no bracket pair, the whole part is taken as the address and the name is
                // empty.
                yield return ("", part);
            }
        }
    }

    /// <summary>
    /// Split a recipient list on commas and semicolons, but not the ones inside
    /// quoted names or angle-bracketed addresses.
    /// </summary>
    public static List<string> SplitAddresses(string list)
    {
        var parts = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false, inAngle = false;

        foreach (char c in list)
        {
            // Each quote toggles the state, so an unmatched quote keeps every later separator
            // inside the current part.
            if (c == '"') quoted = !quoted;
            else if (c == '<') inAngle = true;
            else if (c == '>') inAngle = false;

            if ((c == ',' || c == ';') && !quoted && !inAngle)
            {
                parts.Add(cur.ToString());
                cur.Clear();
            }
            else
            {
                cur.Append(c);
            }
        }
        parts.Add(cur.ToString());
        // Empty or blank segments are dropped. E.g. "a@x, ;b@y" gives two parts.
        return parts.Where(p => p.Trim().Length > 0).ToList();
    }
}
