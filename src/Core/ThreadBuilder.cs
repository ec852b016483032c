namespace DalteRix.Core;

/// <summary>
/// Группировка писем по теме (Message-ID / In-Reply-To / References) или по собеседнику.
/// </summary>
public static class ThreadBuilder
{
    /// <summary>
    /// Разбивает письма на группы по собеседнику — одному на группу, письма в порядке времени.
    /// Письма без собеседника попадают каждое в свою группу.
    /// </summary>
    /// <param name="byRecipient"><c>false</c> — группировать по отправителю; <c>true</c> — по получателю.</param>
    public static List<List<MessageInfo>> BySender(IEnumerable<MessageInfo> messages, bool byRecipient)
    {
        return messages
            .GroupBy(m => {
                string key = byRecipient ? m.To : m.FromAddress;
                if (string.IsNullOrWhiteSpace(key)) key = byRecipient ? m.To : m.FromName;
                // Keys are trimmed and lowercased, so address case does not split groups. A blank
                // key becomes a per-message "uid:" key, which keeps that message alone.
                return string.IsNullOrWhiteSpace(key) ? "uid:" + m.Uid : key.Trim().ToLowerInvariant();
            })
            .Select(g => g.OrderBy(m => m.Date).ToList())
            .ToList();
    }

    public static List<List<MessageInfo>> Build(IEnumerable<MessageInfo> messages)
    {
        var msgs = messages.ToList();

        // Union-Find с путём сжатия; идентификатор группы — id её представителя
        var parent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string Find(string x)
        {
            // Path halving: each visited node is relinked to its grandparent. An id never added to
            // parent is its own root.
            while (parent.TryGetValue(x, out var p) && p != x)
            {
                if (parent.TryGetValue(p, out var gp)) parent[x] = gp;
                x = p;
            }
            return x;
        }

        void Union(string a, string b)
        {
            if (!parent.ContainsKey(a)) parent[a] = a;
            if (!parent.ContainsKey(b)) parent[b] = b;
            var ra = Find(a);
            var rb = Find(b);
            // The root of a is hung under the root of b, so which id ends up as the root depends
            // on the order of the links.
            if (ra != rb) parent[ra] = rb;
        }

        // Brackets are stripped so "<id>" and "id" become the same node. The comparer also merges
        // ids that differ only in case.
        static string Clean(string id) => id.Trim().Trim('<', '>');

        var uidKey = new Dictionary<MessageInfo, string>();

        foreach (var m in msgs)
        {
            // письмо без Message-ID получает узел-заглушку «uid:N»
            string key = string.IsNullOrWhiteSpace(m.MessageId) ? "uid:" + m.Uid : Clean(m.MessageId);
            uidKey[m] = key;
            if (!parent.ContainsKey(key)) parent[key] = key;

            // Referenced ids need no message of their own, so two replies to an absent parent
            // still share a group.
            if (!string.IsNullOrWhiteSpace(m.InReplyTo)) Union(key, Clean(m.InReplyTo));
            foreach (var r in m.References)
                if (!string.IsNullOrWhiteSpace(r)) Union(key, Clean(r));
        }

        var groups = new Dictionary<string, List<MessageInfo>>();
        // Roots are read only after every union, because a later message can merge groups built
        // earlier.
        foreach (var m in msgs)
        {
            string root = Find(uidKey[m]);
            if (!groups.TryGetValue(root, out var g)) groups[root] = g = new List<MessageInfo>();
            g.Add(m);
        }

        return groups.Values.Select(g => g.OrderBy(m => m.Date).ToList()).ToList();
    }
}
