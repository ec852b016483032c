/*
 * Keeps the main window's tree in step with the account states. Account nodes follow the order of
 * `states`, each holds its folder nodes, and a folder's message or thread rows are filled only
 * when PopulateFolderNode runs. BuildTree and FillAccountNode adjust existing nodes instead of
 * recreating them, so children, expansion and selection survive a rebuild. Rows are found again by
 * node names with the prefixes "a:", "f:", "t:" and "m:". RefreshAccountCoreAsync runs a mail
 * check: it sends the outbox, merges the server's folder list into the existing FolderInfo
 * objects, syncs the chosen folders and refreshes node texts. The file also dispatches hotkeys,
 * builds context menus and speaks the unread summary.
 */
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI;

public sealed partial class MainForm
{
    // ------------------------------------------------------------------ дерево

    /// <summary>Узлы ящиков в порядке ящиков, под ними папки; затем умная папка и ленты RSS.
    /// Уже созданные узлы остаются со своим содержимым, раскрытием и выделением.</summary>
    private void BuildTree()
    {
        // The selection is read before any node is removed or moved, so it can be put back after
        // EndUpdate if the reordering changed it.
        var selected = tree.SelectedNode;
        tree.BeginUpdate();
        try
        {
            // Removes account nodes whose state has left `states`. ToList takes a snapshot first,
            // because removing nodes while enumerating tree.Nodes would change the collection
            // being walked.
            foreach (var gone in tree.Nodes.Cast<TreeNode>().Where(n => n.Tag is AccountTag a && !states.Contains(a.State)).ToList())
                gone.Remove();
            // prev is the account node placed last. Each account goes right after it, so the nodes
            // end up in the order of `states`.
            TreeNode? prev = null;
            foreach (var st in states)
            {
                var anode = FindAccountNode(st);
                if (anode == null)
                {
                    anode = new TreeNode(AccountText(st)) { Name = "a:" + st.Account.Id, Tag = new AccountTag { State = st } };
                    // A new account is inserted at index 0 or right after prev, not appended, so
                    // accounts stay ahead of any other root nodes that follow them.
                    tree.Nodes.Insert(prev == null ? 0 : prev.Index + 1, anode);
                }
                else if (prev != null && anode.Index < prev.Index)
                {
                    // Ящик переместили в списке: узел переносится за предыдущий.
                    bool exp = anode.IsExpanded;
                    // A node is moved only when it sits before prev. Example: states [A, B] with
                    // nodes [B, A]. A is first and is not moved, then prev = A; B is at index 0,
                    // which is less than 1, so B is reinserted at index 2, giving [A, B]. The
                    // expanded flag is saved first and reapplied after the move.
                    anode.Remove();
                    tree.Nodes.Insert(prev.Index + 1, anode);
                    if (exp) anode.Expand();
                }
                // Text and folders are refreshed for every account, whether its node is new or
                // already existed.
                SetText(anode, AccountText(st));
                FillAccountNode(st, anode);
                prev = anode;
            }
        }
        finally { tree.EndUpdate(); }
        // A node removed from the tree has a null TreeView, so the old selection is restored only
        // if that node still belongs to the tree.
        if (selected?.TreeView != null && tree.SelectedNode != selected) tree.SelectedNode = selected;
        RefreshSmart();
        RebuildRss();
    }

    /// <summary>Приводит узлы папок ящика к его списку папок: новые добавляет, исчезнувшие убирает.</summary>
    private void FillAccountNode(AccountState st, TreeNode anode)
    {
        // Children are matched by the FolderInfo in their tag. This is why RefreshAccountCoreAsync
        // keeps known folders as the same objects. Children that are not folder nodes, or whose
        // folder is no longer listed, are removed first.
        var folders = Ordered(st);
        foreach (var gone in anode.Nodes.Cast<TreeNode>().Where(n => n.Tag is not FolderTag t || !folders.Contains(t.Folder)).ToList())
            gone.Remove();
        for (int i = 0; i < folders.Count; i++)
        {
            var f = folders[i];
            // The name finds candidates, and the tag must also hold this exact folder. A different
            // folder object with the same full name gets a node of its own.
            var node = anode.Nodes.Find("f:" + f.FullName, false).FirstOrDefault(n => n.Tag is FolderTag t && t.Folder == f);
            // After the stale nodes are gone, walking i upward puts folder i at position i, either
            // by inserting a new node or by moving an existing one.
            if (node == null)
            {
                // Заглушка, чтобы + появился до первого раскрытия.
                anode.Nodes.Insert(i, new TreeNode(FolderText(st, f))
                {
                    Name = "f:" + f.FullName,
                    Tag = new FolderTag { State = st, Folder = f },
                    Nodes = { Info("Загрузка писем…") },
                });
            }
            else if (node.Index != i)
            {
                // Keeps the node open across the move if it was open before.
                bool exp = node.IsExpanded;
                node.Remove();
                anode.Nodes.Insert(i, node);
                if (exp) node.Expand();
            }
        }
    }

    /// <summary>Папки ящика в порядке показа: сохранённый порядок, иначе по виду папки —
    /// входящие, исходящие, отправленные, черновики и так далее, свои папки в конце.</summary>
    private List<FolderInfo> Ordered(AccountState st)
    {
        // With a saved order, each folder sorts by the position of its full name in the list, and
        // unlisted folders get int.MaxValue. Example: order ["Sent", "INBOX"] with folders [INBOX,
        // Sent, Archive] gives Sent, INBOX, Archive. OrderBy is stable, so unlisted folders keep
        // their relative order.
        var order = st.Account.FolderOrder;
        if (order.Count > 0)
            return st.Folders.OrderBy(f => order.IndexOf(f.FullName) is var i && i >= 0 ? i : int.MaxValue).ToList();
        // With no saved order, folders sort by the numeric value of Kind, and ties keep the order
        // of st.Folders.
        return st.Folders.OrderBy(f => (int)f.Kind).ToList();
    }

    /// <summary>
    /// The first matching state wins: disabled, then checking, then error. Only after these does it
    /// show the unread total. That total sums Unread over folders with CountsAsNewMail; for example
    /// 3 and 2 give "new: 5".
    /// </summary>
    private string AccountText(AccountState st)
    {
        string text = st.Account.ToString();
        if (!st.Account.Enabled) return text + ", не проверяется";
        if (st.Loading) return text + ", проверка почты";
        if (st.Error != null) return text + ", ошибка: " + st.Error;
        int unread = st.Folders.Where(f => f.CountsAsNewMail).Sum(f => f.Unread);
        return unread > 0 ? $"{text}, новых: {unread}" : text;
    }

    /// <summary>
    /// With Unread &gt; 0, brief speech gives only the name and the unread count, while full speech
    /// adds the total. An empty folder says "empty" in either mode. A folder with mail but no
    /// unread gives just the name, or the name and total when speech is not brief. A disabled-sync
    /// note is appended in every case.
    /// </summary>
    private string FolderText(AccountState st, FolderInfo f)
    {
        bool brief = AppSettings.Current.BriefSpeech;
        string text = f.Unread > 0
            ? brief ? $"{f.DisplayName}, новых: {f.Unread}" : $"{f.DisplayName}, новых: {f.Unread}, всего {Format.Letters(f.Total)}"
            : f.Total == 0 ? $"{f.DisplayName}, пусто"
            : brief ? f.DisplayName : $"{f.DisplayName}, {Format.Letters(f.Total)}";
        return st.Account.SyncDisabled(f.FullName) ? text + ", синхронизация отключена" : text;
    }

    /// <summary>Строка письма: состояние, отправитель (в отправленных — получатель) и тема, дата, отметки.
    /// При краткой речи без «отвечено» и без числа вложений.</summary>
    private static string MessageNodeText(AccountState st, FolderInfo f, MessageInfo m)
    {
        // Parts are joined with ", " in this order: marked, unread, sender and subject (which
        // comes first depends on SenderFirst), date if enabled, flagged, answered (only when
        // speech is not brief), attachments.
        var s = AppSettings.Current;
        // Строка хранит письмо, с которым её создали, а синхронизация заменяет письма папки
        // новыми с теми же UID: текст строится по тому, что в папке сейчас.
        m = Resolve(new MessageRef(st, f, m));
        // Sent, Drafts and Outbox show the recipient. An empty value becomes a placeholder, so the
        // row always names someone.
        string who = ShowsRecipient(f) ? m.To : m.Sender;
        if (who.Length == 0) who = ShowsRecipient(f) ? "(без получателя)" : "(без отправителя)";
        var parts = new List<string>();
        if (marks.Contains(ItemKey(st, f, m))) parts.Add("выделено");
        if (!m.Seen) parts.Add("непрочитано");
        parts.Add(s.SenderFirst ? who : m.SubjectText);
        parts.Add(s.SenderFirst ? m.SubjectText : who);
        if (s.ShowDateInList) parts.Add(Format.ShortDate(m.Date));
        if (m.Flagged) parts.Add("помечено");
        if (m.Answered && !s.BriefSpeech) parts.Add("отвечено");
        // Brief speech says only that there is an attachment. Full speech gives the count with a
        // plural form picked by Format.Plural.
        if (m.AttachmentCount > 0)
            parts.Add(s.BriefSpeech ? "с вложением"
                : $"{m.AttachmentCount} {Format.Plural(m.AttachmentCount, "вложение", "вложения", "вложений")}");
        return string.Join(", ", parts);
    }

    /// <summary>Строка ветки: собеседники, тема последнего письма, число писем, дата последнего.</summary>
    private string ThreadNodeText(AccountState st, FolderInfo f, List<MessageInfo> messages)
    {
        var s = AppSettings.Current;
        // Each message is resolved to the current copy in its folder before reading flags.
        // messages[^1] assumes at least one message; PopulateFolderNode calls this only for groups
        // with two or more.
        messages = messages.Select(m => Resolve(new MessageRef(st, f, m))).ToList();
        var last = messages[^1];
        // Lists up to three distinct non-empty participants, compared case-insensitively in the
        // current culture, in the order they first appear in the thread.
        string who = string.Join(", ", messages.Select(m => ShowsRecipient(f) ? m.To : m.Sender)
            .Where(x => x.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).Take(3));
        int unread = messages.Count(m => !m.Seen);
        var parts = new List<string>();
        // The thread row is reported as marked if any of its messages is marked, and flagged if
        // any is flagged. Unread is a count over all its messages.
        if (messages.Any(m => marks.Contains(ItemKey(st, f, m)))) parts.Add("выделено");
        if (unread > 0) parts.Add($"новых: {unread}");
        parts.Add(s.SenderFirst ? who : last.SubjectText);
        parts.Add(s.SenderFirst ? last.SubjectText : who);
        parts.Add(Format.Letters(messages.Count));
        if (s.ShowDateInList) parts.Add(Format.ShortDate(last.Date));
        if (messages.Any(m => m.Flagged)) parts.Add("помечено");
        return string.Join(", ", parts);
    }

    /// <summary>В отправленных, черновиках и исходящих важен получатель, а не отправитель.</summary>
    private static bool ShowsRecipient(FolderInfo f) => f.Kind is FolderKind.Sent or FolderKind.Drafts or FolderKind.Outbox;

    /// <summary>Наполняет узел папки письмами или ветками. selectKey — имя строки, которую выделить;
    /// без него выделение, стоявшее в папке, возвращается на то же письмо или на ту же позицию.</summary>
    private void PopulateFolderNode(TreeNode folderNode, string? selectKey = null)
    {
        if (folderNode.Tag is not FolderTag tag) return;
        var (st, f) = (tag.State, tag.Folder);
        var s = AppSettings.Current;
        var sel = tree.SelectedNode;
        // keep holds only when the selection sits strictly below this folder node. In that case
        // its row position and name are recorded, and the selection is reapplied after the rows
        // are rebuilt.
        bool keep = sel != null && sel != folderNode && IsUnder(sel, folderNode);
        string? key = selectKey;
        int offset = -1;
        if (keep)
        {
            // Climbs to the folder's direct child, a message or thread row. Its index is the
            // fallback position if the old row no longer exists.
            var row = sel!;
            while (row.Parent != folderNode) row = row.Parent;
            offset = row.Index;
            // У строк письма, развёрнутого на части, имени нет — берётся само письмо.
            var named = sel!;
            while (named.Name.Length == 0) named = named.Parent;
            // An explicit selectKey takes priority over the remembered name.
            key ??= named.Name;
        }
        bool exp = folderNode.IsExpanded;
        TreeNode? restore = null;
        // `using var` keeps this quiet scope until the method returns, so it also covers the
        // reselection at the end. It is taken only when the selection is inside this folder.
        using var _q = keep ? TreeEventFilter.Quiet(true) : null;
        tree.BeginUpdate();
        try
        {
            folderNode.Nodes.Clear();
            // An empty folder still gets one info row. Its text depends on whether sync is off or
            // the folder has a baseline, and the row also keeps the expand sign in place.
            if (f.Messages.Count == 0)
                folderNode.Nodes.Add(Info(st.Account.SyncDisabled(f.FullName) ? "Синхронизация папки отключена"
                    : f.HasBaseline ? "Писем нет" : "Загрузка писем…"));
            else if (!s.ThreadsEnabled)
            {
                var list = s.NewestFirst ? f.Messages.OrderByDescending(m => m.Date) : f.Messages.OrderBy(m => m.Date);
                foreach (var m in list) folderNode.Nodes.Add(MessageNode(st, f, m));
            }
            else
            {
                var groups = s.ThreadsBySender ? ThreadBuilder.BySender(f.Messages, ShowsRecipient(f)) : ThreadBuilder.Build(f.Messages);
                // Groups are ordered by the date of their last element. A group of one becomes a
                // plain message row, with no thread node around it.
                foreach (var g in s.NewestFirst ? groups.OrderByDescending(g => g[^1].Date) : groups.OrderBy(g => g[^1].Date))
                {
                    if (g.Count == 1)
                    {
                        folderNode.Nodes.Add(MessageNode(st, f, g[0]));
                        continue;
                    }
                    // A thread is named "t:" plus the key of its first message, for example
                    // "t:m:42", so the same thread can be found again after a rebuild.
                    var thread = new TreeNode(ThreadNodeText(st, f, g)) { Name = "t:" + KeyOf(g[0]), Tag = new ThreadTag { State = st, Folder = f, Messages = g } };
                    foreach (var m in g) thread.Nodes.Add(MessageNode(st, f, m));
                    folderNode.Nodes.Add(thread);
                }
            }
            // Populated and Signature are stored for code that decides whether the folder needs
            // repopulating. Signature is recorded only once the rows match it.
            tag.Populated = true;
            tag.Signature = Signature(f);
            if (!string.IsNullOrEmpty(key))
            {
                // Find with searchAll true also reaches messages nested inside threads. If the
                // name is gone, the old position is reused, clamped to the last row. Example:
                // offset 5 with 3 rows selects index 2. At least one row always exists here.
                restore = key == folderNode.Name ? folderNode : folderNode.Nodes.Find(key, true).FirstOrDefault();
                if (restore == null && offset >= 0)
                    restore = folderNode.Nodes[Math.Min(offset, folderNode.Nodes.Count - 1)];
                restore ??= folderNode;
            }
        }
        finally
        {
            // Clearing the children can leave the node collapsed, so it is reopened if it was open
            // before.
            if (exp && !folderNode.IsExpanded && folderNode.Nodes.Count > 0) folderNode.Expand();
            tree.EndUpdate();
        }
        if (restore == null) return;
        // A restored message inside a thread is selected only after its thread is expanded.
        if (restore.Parent != folderNode && restore != folderNode) restore.Parent.Expand();
        tree.SelectedNode = restore;
    }

    /// <summary>От чего зависят строки папки: набор писем (отметки меняют лишь тексты строк)
    /// и то, загружена ли папка.</summary>
    private string Signature(FolderInfo f) => f.HasBaseline + "|" + string.Join(",", f.Messages.Select(m => KeyOf(m) + m.OutboxId));

    /// <summary>Имя строки письма в папке; UidOf возвращает из него UID.</summary>
    private static string KeyOf(MessageInfo m) => "m:" + m.Uid;

    /// <summary>
    /// Only valid for names built by KeyOf. It strips the two-character "m:" prefix; a thread name
    /// such as "t:m:5" would not parse.
    /// </summary>
    private static uint UidOf(string name) => uint.Parse(name[2..]);

    /// <summary>
    /// Thread rows start with "t:", so they are not message nodes.
    /// </summary>
    private static bool IsMessageNode(TreeNode n) => n.Name.StartsWith("m:", StringComparison.Ordinal);

    /// <summary>Область выделения писем — одна папка одного ящика.</summary>
    private static string FolderKey(AccountState st, FolderInfo f) => st.Account.Id + "|" + f.FullName;

    /// <summary>
    /// InfoTag marks placeholder and notice rows that stand for no message.
    /// </summary>
    private static TreeNode Info(string text) => new(text) { Tag = new InfoTag() };

    private void SetStatus(string text) => statusLabel.Text = text;

    // ------------------------------------------------------------------ проверка почты

    /// <summary>Проверка ящика: отправка исходящих, список папок, синхронизация показанных и известных
    /// папок. Возвращает число новых писем; при ошибке запоминает её в st.Error и пробрасывает.</summary>
    private async Task<int> RefreshAccountCoreAsync(AccountState st)
    {
        // Setting Loading and clearing Error before any await makes the account node show the
        // check in progress.
        st.Loading = true;
        st.Error = null;
        SetText(FindAccountNode(st), AccountText(st));
        try
        {
            // The outbox is sent before the folder list is read, so the folder counts taken next
            // come after the send.
            await SendOutboxAsync(st);
            // Знакомые папки остаются теми же объектами: на них ссылаются узлы дерева и письма.
            var folders = new List<FolderInfo>();
            foreach (var fresh in await Mail.GetFoldersAsync(st.Account))
            {
                // Only server folders are matched by full name. Known ones are updated in place
                // and keep their message lists and node references, while unknown ones are added
                // as new objects.
                var known = st.Folders.FirstOrDefault(x => !x.IsLocal && x.FullName == fresh.FullName);
                if (known == null) { folders.Add(fresh); continue; }
                known.DisplayName = fresh.DisplayName;
                known.Kind = fresh.Kind;
                known.Total = fresh.Total;
                known.Unread = fresh.Unread;
                folders.Add(known);
            }
            // Local folders are not on the server, so they are carried over unchanged at the end
            // of the list.
            folders.AddRange(st.Folders.Where(x => x.IsLocal));
            st.Folders = folders;
            MessageCache.SaveFolders(st.Account.Id, st.Folders);
            if (FindAccountNode(st) is { } anode) FillAccountNode(st, anode);

            int total = 0;
            // Syncs non-local folders that do not have sync turned off and that are the inbox,
            // already have a baseline, feed the smart folder, or have a populated node. ToList
            // fixes this set before the awaits.
            foreach (var f in Ordered(st).Where(f => !f.IsLocal && !st.Account.SyncDisabled(f.FullName)
                && (f.Kind == FolderKind.Inbox || f.HasBaseline || SmartIncludes(st, f)
                    || FindFolderNode(st, f)?.Tag is FolderTag { Populated: true })).ToList())
            {
                EnsureLoaded(st, f);
                // total is the sum of the new-message counts returned for each folder, and it
                // becomes the method's result.
                total += await SyncFolderAsync(st, f);
            }
            foreach (var f in st.Folders) SetText(FindFolderNode(st, f), FolderText(st, f));
            RefreshSmart();
            return total;
        }
        catch (Exception ex)
        {
            Log.Error("Проверка почты " + st.Account.Email, ex);
            // The error is kept in st.Error and rethrown. Because the finally block clears Loading
            // first, the refreshed account text then shows the error.
            st.Error = MailManager.FriendlyError(ex);
            throw;
        }
        finally
        {
            st.Loading = false;
            SetText(FindAccountNode(st), AccountText(st));
        }
    }

    /// <summary>Таймер проверки почты по настройке; 0 — автоматическая проверка выключена.</summary>
    private void SetupTimer()
    {
        // The timer is stopped before applying the interval, so a new setting takes effect and 0
        // or less leaves it off. Example: 5 minutes gives 300000 ms.
        timer.Stop();
        int minutes = AppSettings.Current.CheckIntervalMinutes;
        if (minutes <= 0) return;
        timer.Interval = minutes * 60_000;
        timer.Start();
    }

    // ------------------------------------------------------------------ клавиши и контекстное меню

    protected override bool HandleHotkey(string action)
    {
        // Returning true marks the action as handled. Unknown actions return false.
        switch (action)
        {
            case "main.new": NewMessage(); return true;
            // The refresh runs without waiting, and its task is discarded.
            case "main.refreshAll": _ = RefreshAllAsync(true); return true;
            case "main.refreshFolder": RefreshCurrentFolder(); return true;
            case "main.reply": ReplyFromList(false); return true;
            case "main.replyQuote": ReplyFromList(false, true); return true;
            case "main.replyAll": ReplyFromList(true); return true;
            case "main.forward": ForwardFromList(); return true;
            case "main.delete": DeleteSelected(); return true;
            case "main.spam": WithSelected(refs => SpamAsync(refs, this)); return true;
            case "main.move": WithSelected(refs => MoveAsync(refs, this)); return true;
            case "main.toggleRead": ToggleRead(); return true;
            case "main.saveMessage": WithSelected(SaveMessagesAsync); return true;
            case "main.toggleFlag": ToggleFlag(); return true;
            // When the selection is in the smart folder, mark-all-read works on the smart folder
            // instead of the current folder.
            case "main.markFolderRead": if (InSmart(tree.SelectedNode)) SmartMarkAllRead(); else MarkFolderRead(); return true;
            case "main.nextUnread": NextUnread(); return true;
            case "main.search": OpenSearch(); return true;
            case "main.addressBook": AddressBookForm.Show(this, this, null); return true;
            case "main.summary": SaySummary(); return true;
            case "main.status": Say(statusLabel.Text); return true;
            case "main.settings": SettingsForm.Open(this); return true;
            default: return false;
        }
    }

    /// <summary>Действие над выбранными (или выделенными) письмами, если они есть.</summary>
    private void WithSelected(Func<IReadOnlyList<MessageRef>, Task> action)
    {
        // The selected messages are captured now, before the action runs. Nothing happens when
        // nothing is selected.
        var refs = SelectedRefs();
        if (refs.Count > 0) Ui.Run(this, () => action(refs));
    }

    /// <summary>Удаление: выделенные письма, если строка среди них, иначе выбранные.</summary>
    private void DeleteSelected()
    {
        // Marked messages are deleted only when the current row is one of them.
        if (OnMarked()) DeleteMarked();
        else WithSelected(refs => DeleteAsync(refs, this));
    }

    /// <summary>Следующее непрочитанное письмо или ветка после текущей строки папки.</summary>
    private void NextUnread()
    {
        if (InSmart(tree.SelectedNode)) { SmartNextUnread(); return; }
        var (st, f) = CurrentContext();
        // Leaves silently when there is no current folder or its node is missing. An unpopulated
        // folder is loaded and filled first.
        if (st == null || f == null || FindFolderNode(st, f) is not { Tag: FolderTag tag } fnode) return;
        if (!tag.Populated)
        {
            EnsureLoaded(st, f);
            PopulateFolderNode(fnode);
        }
        fnode.Expand();
        // Climbs to the folder's direct child row. If the selection is the folder node itself or
        // outside it, row ends up null and the search starts at the first row.
        var row = tree.SelectedNode;
        while (row != null && row.Parent != fnode) row = row.Parent;
        // Searches only the rows after the current one, without wrapping. A thread counts as
        // unread if any of its messages, resolved to the current copy, is unseen.
        var next = fnode.Nodes.Cast<TreeNode>().Skip(row == null ? 0 : row.Index + 1).FirstOrDefault(n =>
            n.Tag is MessageTag mt && !Resolve(mt.Ref).Seen || n.Tag is ThreadTag t && t.Messages.Any(m => !Resolve(new MessageRef(t.State, t.Folder, m)).Seen));
        if (next == null) { Say("Больше непрочитанных писем нет"); return; }
        tree.SelectedNode = next;
    }

    private void FillContextMenu()
    {
        // The menu is rebuilt on every open from the selected node's tag. The local-folder case
        // comes before the general folder case, so local folders get only send and clear.
        context.Items.Clear();
        var node = tree.SelectedNode;
        switch (node?.Tag)
        {
            case SmartTag:
                FillSmartMenu(AddContextItem);
                break;
            case RssRootTag or RssFeedTag or RssGroupTag or RssItemTag or RssTrashTag:
                FillRssMenu(node, AddContextItem);
                break;
            case AccountTag a:
                AddContextItem("Проверить этот ящик", null, () => _ = RefreshAccountAsync(a.State, true));
                AddContextItem("Создать папку…", null, () => CreateFolder(a.State));
                context.Items.Add(new ToolStripSeparator());
                AddContextItem("Добавить почтовый ящик…", null, AddAccount);
                AddContextItem("Настройки ящика…", null, () => { if (AccountForm.Edit(this, a.State.Account)) OnAccountsChanged(); });
                break;
            case FolderTag ft when ft.Folder.IsLocal:
                // "Send now" is offered only when the local folder holds messages.
                if (ft.Folder.Messages.Count > 0) AddContextItem("Отправить сейчас", null, () => Ui.Run(this, () => SendOutboxAsync(ft.State)));
                AddContextItem("Удалить все сообщения в папке…", null, () => DeleteAllInFolder(ft.State, ft.Folder));
                break;
            case FolderTag ft:
                AddContextItem("Обновить папку", "main.refreshFolder", RefreshCurrentFolder);
                AddContextItem("Отметить все письма прочитанными", "main.markFolderRead", MarkFolderRead);
                AddContextItem("Удалить все сообщения в папке…", null, () => DeleteAllInFolder(ft.State, ft.Folder));
                context.Items.Add(new ToolStripSeparator());
                AddContextItem("Создать папку…", null, () => CreateFolder(ft.State));
                if (ft.Folder.Kind == FolderKind.Other) AddContextItem("Удалить папку…", null, () => DeleteFolder(ft.State, ft.Folder));
                AddContextItem(ft.State.Account.SyncDisabled(ft.Folder.FullName) ? "Включить синхронизацию папки" : "Отключить синхронизацию папки",
                    null, () => ToggleFolderSync(ft.State, ft.Folder));
                break;
            case MessageTag or ThreadTag or PartTag:
                FillMessageMenu(node);
                break;
        }
    }

    private void FillMessageMenu(TreeNode node)
    {
        // refs decides the toggle labels for the whole selection, and r is the single message the
        // commands act on. Without r the menu stays empty.
        var refs = SelectedRefs();
        var r = SelectedSingle();
        if (r == null) return;
        AddContextItem("Открыть", null, () => ActivateNode(node));
        // Local messages offer only Open and Delete. Reply, forward, flags, move, spam, save and
        // the address book items need a server message.
        if (!r.Folder.IsLocal)
        {
            AddContextItem("Ответить", "main.reply", () => ReplyFromList(false));
            AddContextItem("Ответить с цитатой", "main.replyQuote", () => ReplyFromList(false, true));
            AddContextItem("Ответить всем", "main.replyAll", () => ReplyFromList(true));
            AddContextItem("Переслать", "main.forward", ForwardFromList);
            context.Items.Add(new ToolStripSeparator());
            // If any selected message is unread, the item reads "mark read"; otherwise it reads
            // "mark unread". The flag item works the same way.
            AddContextItem(refs.Any(x => !Resolve(x).Seen) ? "Отметить прочитанным" : "Отметить непрочитанным", "main.toggleRead", ToggleRead);
            AddContextItem(refs.Any(x => Resolve(x).Flagged) ? "Снять пометку" : "Пометить", "main.toggleFlag", ToggleFlag);
            AddContextItem("Переместить в папку…", "main.move", () => WithSelected(x => MoveAsync(x, this)));
            AddContextItem(r.Folder.Kind == FolderKind.Junk ? "Вернуть из спама" : "Это спам", "main.spam", () => WithSelected(x => SpamAsync(x, this)));
        }
        AddContextItem("Удалить", "main.delete", DeleteSelected);
        if (r.Folder.IsLocal) return;
        AddContextItem("Сохранить письмо", "main.saveMessage", () => WithSelected(SaveMessagesAsync));
        AddContextItem("Добавить отправителя в адресную книгу…", null, () => Ui.Run(this, async () =>
        {
            var c = await GetContentAsync(r);
            var added = AddressPickDialog.AddToBook(this, AddressCandidates.From(r.Message, c));
            if (added != null) Say("Добавлено в адресную книгу: " + added);
        }));
        context.Items.Add(new ToolStripSeparator());
        AddContextItem("Выделить все письма", null, MarkAll);
        if (marks.Count > 0) AddContextItem("Снять выделение", null, () => ClearMarks(true));
    }

    private void OpenSearch()
    {
        var (st, f) = CurrentContext();
        SearchForm.Open(this, st, f);
    }

    /// <summary>Сводка: непрочитанные письма по ящикам и папкам.</summary>
    private void SaySummary()
    {
        // Only folders with unread mail are listed, in display order. Example: "Name: Inbox 3,
        // Junk 1", with accounts joined by ". ".
        var parts = new List<string>();
        foreach (var st in states)
        {
            var folders = Ordered(st).Where(f => f.Unread > 0).ToList();
            if (folders.Count > 0)
                parts.Add(ShortAccountName(st.Account) + ": " + string.Join(", ", folders.Select(f => $"{f.DisplayName} {f.Unread}")));
        }
        Say(parts.Count == 0 ? "Непрочитанных писем нет" : "Непрочитанные письма. " + string.Join(". ", parts));
    }

    private static string WhatsNewText =>
        "Почта alvemex, версия " + Updater.CurrentText + ".\r\n\r\n" +
        "Сведения об изменениях появятся здесь с выходом следующей версии.";
}
