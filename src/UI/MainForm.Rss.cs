/*
 * Shows RSS feeds as one branch at the end of the main tree and handles the user's actions on it.
 * RebuildRss builds the branch from RssStore and gives every node a Name key ("rss", "rssg:",
 * "rss:", "rssi:", "rsstrash", "rsst:"), so expansion and selection can be restored by name after
 * a rebuild. RssText works out each node's label from its Tag, and RefreshRssTexts applies those
 * labels, so unread counters can change without a rebuild. The action methods change RssStore,
 * save it, then rebuild the branch or refresh its texts and announce the result with Say.
 */
using DalteRix.Core;

namespace DalteRix.UI;

/// <summary>RSS-ленты в главном окне: ветка в конце дерева, обновление, добавление и действия с записями.</summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Searches only the top-level nodes because the second argument is false; the result is null
    /// while the branch is hidden or not yet built.
    /// </summary>
    private TreeNode? RssRoot => tree.Nodes.Find("rss", false).FirstOrDefault();

    /// <summary>Записи ленты или её корзины в порядке строк: новые сверху.</summary>
    private static List<RssItem> RssRows(RssFeed feed, bool inTrash) =>
        (inTrash ? feed.Trash : feed.Items).OrderByDescending(i => i.Date).ToList();

    /// <summary>
    /// For example, ("Tech", 3) gives "Tech, новых: 3", while ("Tech", 0) gives just "Tech".
    /// </summary>
    private static string RssCounted(string name, int unread) => unread > 0 ? $"{name}, новых: {unread}" : name;

    /// <summary>
    /// The label comes from the Tag type; a group's count is the unread total of the feeds in that
    /// group, and any other Tag keeps the node's current text.
    /// </summary>
    private static string RssText(TreeNode node) => node.Tag switch
    {
        RssRootTag => RssCounted("RSS-ленты", RssStore.Feeds.Sum(f => f.Unread)),
        RssGroupTag g => RssCounted(g.Name, RssStore.FeedsIn(g.Name).Sum(f => f.Unread)),
        RssFeedTag f => RssCounted(f.Feed.Name, f.Feed.Unread),
        RssTrashTag => "Корзина лент, записей: " + RssStore.TrashCount,
        // В корзине лежат записи всех лент — там строка называет и ленту.
        RssItemTag i => (i.Item.Read ? "" : "непрочитано, ") + i.Item.Title + ", " + Format.ShortDate(i.Item.Date)
                        + (i.InTrash ? ", " + i.Feed.Name : ""),
        _ => node.Text,
    };

    /// <summary>Перестраивает ветку лент. Развёрнутые строки и выделение сохраняются; если выделенной строки
    /// больше нет, выделяется ближайшая уцелевшая строка выше по ветке.</summary>
    internal void RebuildRss(string? selectKey = null)
    {
        // The selection matters only if it is the branch root or lies under it.
        var root = RssRoot;
        var sel = tree.SelectedNode;
        bool inside = root != null && sel != null && (sel == root || IsUnder(sel, root));
        var keys = new List<string>();
        // An explicit key wins; otherwise the keys list holds the selected node and then each
        // ancestor, so the first one that survives the rebuild gets selected.
        if (selectKey != null) keys.Add(selectKey);
        else if (inside) for (var n = sel; n != null; n = n.Parent) keys.Add(n.Name);
        // Expanded node names are gathered before the children are cleared, because the nodes are
        // recreated.
        var expanded = new HashSet<string>();
        void Collect(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                if (n.IsExpanded) expanded.Add(n.Name);
                Collect(n.Nodes);
            }
        }
        if (root != null)
        {
            if (root.IsExpanded) expanded.Add(root.Name);
            Collect(root.Nodes);
        }

        // Disposal happens at the end of the method; when the selection is outside the branch the
        // value is null, and using accepts null.
        using var _q = inside ? TreeEventFilter.Quiet(true) : null;
        // With no feeds, or when the branch is hidden, the branch is removed. A selection inside
        // it moves to the previous top-level node.
        if (AppSettings.Current.HideRssFromMain || RssStore.Feeds.Count == 0)
        {
            if (root == null) return;
            var neighbor = root.PrevNode;
            root.Remove();
            if (inside && neighbor != null) tree.SelectedNode = neighbor;
            return;
        }

        tree.BeginUpdate();
        try
        {
            // The root is created once and appended at the end of the tree; after that only its
            // children are rebuilt.
            if (root == null) tree.Nodes.Add(root = new TreeNode { Name = "rss", Tag = new RssRootTag() });
            root.Nodes.Clear();
            TreeNode Add(TreeNodeCollection into, string key, object tag)
            {
                var node = new TreeNode { Name = key, Tag = tag };
                into.Add(node);
                return node;
            }
            void AddFeed(TreeNodeCollection into, RssFeed f)
            {
                // This key format matches the one passed to RebuildRss after a feed is added. Item
                // keys include the feed id so that items from different feeds stay distinct.
                var fn = Add(into, "rss:" + f.Id, new RssFeedTag { Feed = f });
                foreach (var i in RssRows(f, false))
                    Add(fn.Nodes, "rssi:" + f.Id + ":" + i.Id, new RssItemTag { Feed = f, Item = i });
            }
            // Group folders come first, then the feeds returned for the empty group name directly
            // under the root.
            foreach (var g in RssStore.Groups())
            {
                var gn = Add(root.Nodes, "rssg:" + g, new RssGroupTag { Name = g });
                foreach (var f in RssStore.FeedsIn(g)) AddFeed(gn.Nodes, f);
            }
            foreach (var f in RssStore.FeedsIn("")) AddFeed(root.Nodes, f);
            // The trash node exists only while at least one trashed record is present.
            if (RssStore.TrashCount > 0)
            {
                // Записи корзины идут по лентам, чтобы соседние записи в окне записи были рядом и в дереве.
                var tn = Add(root.Nodes, "rsstrash", new RssTrashTag());
                foreach (var f in RssStore.Feeds)
                    foreach (var i in RssRows(f, true))
                        Add(tn.Nodes, "rsst:" + f.Id + ":" + i.Id, new RssItemTag { Feed = f, Item = i, InTrash = true });
            }
            RefreshRssTexts();
            // Names that no longer exist give null from Find and are skipped.
            foreach (var key in expanded) Find(key)?.Expand();
        }
        finally
        {
            tree.EndUpdate();
        }
        // The root is not in its own Nodes collection, so it is matched by name; every other key
        // is searched through all descendants.
        TreeNode? Find(string key) => key == root.Name ? root : root.Nodes.Find(key, true).FirstOrDefault();
        // For example, if the selected item "rssi:5:12" was deleted, it is not found, so its feed
        // node "rss:5" is selected instead.
        var target = keys.Select(Find).FirstOrDefault(n => n != null);
        if (target != null) tree.SelectedNode = target;
    }

    internal void RefreshRssTexts()
    {
        void Walk(TreeNode node)
        {
            SetText(node, RssText(node));
            foreach (TreeNode child in node.Nodes) Walk(child);
        }
        if (RssRoot is { } root) Walk(root);
    }

    /// <summary>Обновляет ленты и возвращает число новых записей. О новых записях сообщает вызывающий
    /// (ReportNewRss); при ручном обновлении здесь говорится, что новых нет, и об ошибках.</summary>
    private async Task<int> UpdateFeedsAsync(IEnumerable<RssFeed> feeds, bool manual)
    {
        // The rssUpdating flag stops a second update from overlapping a running one; the
        // overlapping call returns 0 and changes nothing.
        if (rssUpdating)
        {
            if (manual) Say("Обновление лент уже выполняется");
            return 0;
        }
        rssUpdating = true;
        var list = feeds.ToList();
        var withNew = new List<RssFeed>();
        // The item count before the update lets a first fill, where added is 0 but items appear,
        // still trigger a rebuild.
        int total = 0, before = list.Sum(f => f.Items.Count);
        if (manual) Say(list.Count == 1 ? "Обновление ленты " + list[0].Name : "Обновление лент");
        try
        {
            foreach (var feed in list)
            {
                int added = await RssReader.UpdateAsync(feed);
                total += added;
                // Only feeds with Notify set add their sound to the sequence played below.
                if (added > 0 && feed.Notify) withNew.Add(feed);
            }
        }
        finally
        {
            // The flag is cleared in finally, so later updates are not blocked. If UpdateAsync
            // throws, the exception skips the save and rebuild below.
            rssUpdating = false;
        }
        RssStore.Save();
        if (withNew.Count > 0) Sounds.PlaySequence(withNew.Select(Sounds.ResolveFeed));
        // Ветка перестраивается, только если записей стало другое число (первое наполнение ленты новых не считает).
        if (total > 0 || list.Sum(f => f.Items.Count) != before) RebuildRss();
        else RefreshRssTexts();
        // Errors are read from each feed's Error text after the update and are announced only for
        // a manual update.
        var errors = list.Where(f => !string.IsNullOrEmpty(f.Error)).Select(f => f.Name + ": " + f.Error).ToList();
        if (manual && errors.Count > 0)
        {
            Sounds.Play(SoundEvent.Error);
            Say("Ошибка обновления. " + string.Join(". ", errors));
        }
        else if (manual && total == 0) Say("Новых записей нет");
        return total;
    }

    internal async Task<bool> AddFeedAsync(IWin32Window owner)
    {
        var input = InputDialog.Ask(owner, "Новая RSS-лента", ("Адрес ленты или сайта (&A)", "", false));
        if (input == null) return false;
        // A null result means the input could not be turned into an address.
        var url = RssReader.NormalizeUrl(input[0]);
        if (url == null)
        {
            Say("Неверный адрес ленты");
            return false;
        }
        // Addresses are compared ignoring case. The check runs twice: once on the typed address
        // and once on the address the download resolved.
        bool Known(string u) => RssStore.Feeds.Any(f => string.Equals(f.Url, u, StringComparison.OrdinalIgnoreCase));
        if (Known(url))
        {
            Say("Эта лента уже добавлена");
            return false;
        }
        Say("Загрузка ленты");
        // С адреса сайта загрузка находит саму ленту: подписка хранит уже её адрес.
        var data = await RssReader.DownloadAsync(url);
        if (Known(data.Url))
        {
            Say("Эта лента уже добавлена");
            return false;
        }
        // Items are stored newest first, the same order RssRows uses.
        var feed = new RssFeed
        {
            Url = data.Url,
            Title = data.Title,
            Items = data.Items.OrderByDescending(i => i.Date).ToList(),
            Updated = DateTime.Now,
        };
        RssStore.Feeds.Add(feed);
        RssStore.Save();
        RebuildRss("rss:" + feed.Id);
        Say("Лента добавлена: " + feed.Name);
        return true;
    }

    internal void RenameFeed(RssFeed feed, IWin32Window owner)
    {
        var input = InputDialog.Ask(owner, "Переименовать ленту", ("Название ленты (&N)", feed.Name, false));
        if (input == null) return;
        // Пустое название возвращает ленте её собственный заголовок при следующем обновлении.
        feed.Title = input[0].Trim();
        // An empty title clears CustomTitle, so the feed's own title comes back on the next
        // update.
        feed.CustomTitle = feed.Title.Length > 0;
        RssStore.Save();
        RefreshRssTexts();
        Say("Лента переименована");
    }

    internal void RemoveFeed(RssFeed feed, IWin32Window owner)
    {
        if (!Ui.Confirm(owner, $"Удалить ленту «{feed.Name}» вместе с её записями?")) return;
        // The feed's trashed records live on the feed object, so they leave with it.
        RssStore.Feeds.Remove(feed);
        RssStore.Save();
        RebuildRss();
        Sounds.Play(SoundEvent.Delete);
        Say("Лента удалена");
    }

    internal void DissolveRssGroup(string group)
    {
        foreach (var feed in RssStore.FeedsIn(group)) feed.Group = "-";
        RssStore.Save();
        RebuildRss();
        Say("Папка лент " + group + " расформирована");
    }

    private void OpenRssItem(RssFeed feed, RssItem item, bool inTrash)
    {
        // The rows are recomputed on every call, so neighbours reflect deletions made in the item
        // window. The result is null at either end or when the current item is no longer listed.
        RssItem Neighbor(RssItem current, int direction)
        {
            var rows = RssRows(feed, inTrash);
            int index = rows.IndexOf(current);
            int next = index + direction;
            return index >= 0 && next >= 0 && next < rows.Count ? rows[next] : null!;
        }
        bool Delete(RssItem current)
        {
            // A return of 0 means nothing was moved, so nothing is saved and the window is told
            // the delete failed.
            if (RssStore.MoveToTrash(feed, [current]) == 0) return false;
            RssStore.Save();
            RebuildRss();
            return true;
        }
        // Records opened from the trash get no delete callback.
        new RssItemForm(feed, item, Neighbor, inTrash ? null : Delete).Show(this);
    }

    /// <summary>Сохраняет ленты после действия со строкой и выделяет соседнюю строку.</summary>
    private void RssChanged(TreeNode node, string say)
    {
        // The next sibling is preferred, then the previous one. If neither exists, RebuildRss
        // falls back to the old selection's ancestors, for example the parent feed.
        var next = node.NextNode ?? node.PrevNode;
        RssStore.Save();
        RebuildRss(next?.Name);
        Say(say);
    }

    private void MarkRssRead(IEnumerable<RssItem> items)
    {
        // Only unread items are changed, so the announced count excludes items that were already
        // read.
        var list = items.Where(i => !i.Read).ToList();
        if (list.Count == 0)
        {
            Say("Непрочитанных записей нет");
            return;
        }
        foreach (var i in list) i.Read = true;
        RssStore.Save();
        RefreshRssTexts();
        Say("Отмечено прочитанными: " + list.Count);
    }

    /// <summary>RSS rows of the context menu; FillContextMenu calls it for a node whose Tag is an Rss*Tag.</summary>
    private void FillRssMenu(TreeNode node, Func<string, string?, Action, ToolStripMenuItem> add)
    {
        var feed = (node.Tag as RssFeedTag)?.Feed;
        // The root covers all feeds, a group covers its feeds, and a feed node covers itself. Item
        // and trash nodes get an empty scope, which hides "mark all read" for them.
        var scope = node.Tag switch
        {
            RssRootTag => RssStore.Feeds,
            RssGroupTag g => RssStore.FeedsIn(g.Name),
            _ => feed != null ? [feed] : new List<RssFeed>(),
        };
        switch (node.Tag)
        {
            // This case has to come before the general RssItemTag case, which would also match
            // trashed items.
            case RssItemTag { InTrash: true } t:
                add("Восстановить из корзины", null, () =>
                {
                    RssStore.Restore(t.Feed, t.Item);
                    RssChanged(node, "Запись восстановлена");
                });
                add("Удалить навсегда", null, () =>
                {
                    RssStore.DeleteForever(t.Feed, t.Item);
                    Sounds.Play(SoundEvent.Delete);
                    RssChanged(node, "Запись удалена навсегда");
                });
                break;
            case RssItemTag t:
                // The option is offered only while the item is unread.
                if (!t.Item.Read) add("Отметить прочитанной", null, () => MarkRssRead([t.Item]));
                add("Удалить в корзину", null, () =>
                {
                    RssStore.MoveToTrash(t.Feed, [t.Item]);
                    Sounds.Play(SoundEvent.Delete);
                    RssChanged(node, "Запись перемещена в корзину");
                });
                break;
            case RssTrashTag:
                add("Очистить корзину лент", null, () =>
                {
                    if (!Ui.Confirm(this, "Удалить все записи из корзины лент навсегда?")) return;
                    int n = RssStore.EmptyTrash();
                    Sounds.Play(SoundEvent.Delete);
                    RssChanged(node, "Корзина лент очищена, удалено записей: " + n);
                });
                break;
        }
        if (scope.Count > 0)
            add("Отметить все записи прочитанными", null, () => MarkRssRead(scope.SelectMany(f => f.Items)));
        // The separator splits the row's own actions from the feed-wide commands below it.
        context.Items.Add(new ToolStripSeparator());
        if (feed != null)
            add("Обновить ленту", null, () => Ui.Run(this, async () => ReportNewRss(await UpdateFeedsAsync([feed], true))));
        add("Обновить все ленты", null, () => Ui.Run(this, async () => ReportNewRss(await UpdateFeedsAsync(RssStore.Feeds, true))));
        add("Добавить ленту…", null, () => Ui.Run(this, async () => await AddFeedAsync(this)));
        if (feed != null)
        {
            add("Переименовать ленту…", null, () => RenameFeed(feed, this));
            add("Удалить ленту…", null, () => RemoveFeed(feed, this));
        }
        add("Настройки лент…", null, () => SettingsForm.Open(this));
    }
}
