using DalteRix.Core;
using System.Runtime.InteropServices;

namespace DalteRix.UI;

/// <summary>Главное окно: дерево учётных записей и папок.</summary>
public sealed partial class MainForm : BaseForm, IMessageNavigator
{
    /// <summary>В корзинах включённых ящиков, где очистка при выходе включена, помечает письма к удалению (сервер и кэш). В папки не перемещаем.</summary>
    public void EmptyTrashesOnExit()
    {
        // Read once so the server step and the cache step apply the same rule to flagged messages.
        bool protect = AppSettings.Current.ProtectFlagged;

        var jobs = states.Where(st => st.Account.EmptyTrashOnExit && st.Account.Enabled
            && st.Folder(FolderKind.Trash) != null)
            .Select(st => (State: st, Trash: st.Folder(FolderKind.Trash)!)).ToList();
        if (jobs.Count == 0) return;

        // Сначала IMAP — копия корзины в кэше ещё нужна; читаем список сразу из папки.
        try
        {
            // Runs off the UI thread and waits at most 15 s. A failure in one account is logged
            // and doesn't stop the others. After the timeout, cache cleanup goes ahead whether or
            // not the server step finished.
            Task.Run(() => Task.WhenAll(jobs.Select(async j =>
            {
                try { await Mail.DeletePermanentlyAsync(j.State.Account, j.Trash.FullName, null, protect); }
                catch (Exception ex) { Log.Error("Очистка корзины при выходе " + j.State.Account.Email, ex); }
            }))).Wait(15000);
        }
        catch (Exception ex) { Log.Error("Очистка корзины при выходе", ex); }

        // Затем кэш и память: письма уже на сервере помечены к удалению.
        foreach (var (st, trash) in jobs)
        {
            try
            {
                // With ProtectFlagged on, flagged messages survive. With it off, everything is
                // deleted.
                var dead = trash.Messages.Where(m => !protect || !m.Flagged).ToList();
                foreach (var m in dead) MessageCache.DeleteContent(st.Account.Id, trash.FullName, m.Uid);

                // The kept set is exactly the complement of the deleted one. Total and Unread are
                // recomputed from what remains.
                trash.Messages = trash.Messages.Where(m => protect && m.Flagged).ToList();
                trash.Total = trash.Messages.Count;
                trash.Unread = trash.Messages.Count(m => !m.Seen);
                MessageCache.SaveMessages(st.Account.Id, trash);
                MessageCache.SaveFolders(st.Account.Id, st.Folders);
            }
            catch (Exception ex) { Log.Error("Очистка корзины при выходе", ex); }
        }
    }

    void RestoreFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        refocusOnActivate = true;
        ForceForeground();
        tree.Focus();
        // При старте из трея форс мог не сработать — дожимаем и прячем иконку, только когда окно
        // видно и не свёрнуто.
        var retry = new Timer { Interval = 600 };
        // Single-shot: the timer stops and disposes itself on its first tick, 600 ms after the
        // restore.
        retry.Tick += (_, _) =>
        {
            retry.Stop();
            retry.Dispose();
            if (GetForegroundWindow() != Handle)
                ForceForeground();
            if (Visible && WindowState != FormWindowState.Minimized)
                tray.Visible = false;
            tree.Focus();
        };
        retry.Start();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // One-time flag, set by RestoreFromTray.
        if (!refocusOnActivate) return;
        refocusOnActivate = false;
        // Окно получило фокус системно — ставим его в активный контрол (обычно список папок).
        BeginInvoke(new Action(() => { var target = ActiveControl ?? tree; SetFocus(Handle); target.Focus(); }));
    }

    /// <summary>Вывод окна на передний план. Windows запрещает чужому процессу (мы из трея —
    /// фоновый) забирать фокус, иначе окно получает только активную заливку заголовка; временно
    /// «присоединяемся» к потоку активного окна.</summary>
    void ForceForeground()
    {
        IntPtr fg = GetForegroundWindow();
        uint fgThread = fg == IntPtr.Zero ? 0 : GetWindowThreadProcessId(fg, IntPtr.Zero);
        uint me = GetCurrentThreadId();
        // No attach when there is no foreground window (thread 0) or when it already belongs to
        // this thread.
        bool attached = fgThread != 0 && fgThread != me && AttachThreadInput(me, fgThread, true);
        try
        {
            BringWindowToTop(Handle);
            SetForegroundWindow(Handle);
            Activate();
        }
        finally
        {
            // Detached in finally so the input queues are never left joined, even if activation
            // throws.
            if (attached) AttachThreadInput(me, fgThread, false);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Respects a cancellation made by the base class or by handlers.
        if (e.Cancel) return;
        // Крестик прячет в трей, если включено «свернуть в трей при закрытии».
        if (!exiting && e.CloseReason == CloseReason.UserClosing && AppSettings.Current.TrayOnClose)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        // Сразу закрываем окно и иконку, чтобы выход не выглядел зависшим.
        timer.Stop();
        Hide();
        tray.Visible = false;
        // Адресную книгу сохраняем при выходе.
        AddressBook.Save();
        if (AppSettings.Current.RssEmptyTrashOnExit && RssStore.TrashCount > 0)
        { RssStore.EmptyTrash(); RssStore.Save(); }
        // Must run before Mail.Dispose below, because it still uses Mail.
        EmptyTrashesOnExit();
        Sounds.Play(SoundEvent.Exit, true);
        Sounds.StopAll();
        // Dispose ждёт активные IMAP-фоновые задачи; если сервер молчит, не даём окну
        // остаться зависшим. Процесс сейчас завершится, ОС корректно освободит ресурсы.
        try { Task.Run(() => Mail.Dispose()).Wait(3000); }
        catch { }
        tray.Dispose();
        menuBar.Dispose();
        AppPaths.ClearTemp();
    }

    // ------------- Умная папка -------------

    static SmartFolderSettings SmartSettings => AppSettings.Current.SmartFolder;
    TreeNode SmartNode => tree.Nodes.Find("smart", false).FirstOrDefault();
    SmartNavigator SmartNav => smartNav ??= new SmartNavigator(this);
    /// <summary>
    /// Key format "accountId|folder full name|uid", for example "a1|INBOX|42". It is used for
    /// marks, for smartSticky, and, with an "s:" prefix, for smart folder node names. MarkedRefs
    /// parses it back.
    /// </summary>
    static string ItemKey(AccountState st, FolderInfo f, MessageInfo m) =>
        st.Account.Id + "|" + f.FullName + "|" + m.Uid;

    /// <summary>
    /// True for the smart node itself and for anything under it.
    /// </summary>
    bool InSmart(TreeNode n) => n != null && SmartNode is { } s && (n == s || IsUnder(n, s));

    /// <summary>
    /// Local folders are never included.
    /// </summary>
    bool SmartIncludes(AccountState st, FolderInfo f) =>
        SmartSettings.Enabled && !f.IsLocal && SmartSettings.Includes(f.Kind) && !SmartSettings.ExcludedAccounts.Contains(st.Account.Id);

    /// <summary>
    /// An unknown mode behaves as unread only. Senders are compared trimmed and lower-cased. A null
    /// book means no sender filter.
    /// </summary>
    static bool SmartMatches(MessageInfo m, DateTime since, HashSet<string>? book) =>
        (SmartSettings.Mode switch
        {
            "all" => true,
            "flagged" => m.Flagged,
            "unreadOrFlagged" => !m.Seen || m.Flagged,
            _ => !m.Seen,
        })
        && m.Date >= since
        && (!SmartSettings.AttachmentsOnly || m.AttachmentCount > 0)
        && (book == null || book.Contains(m.FromAddress.Trim().ToLowerInvariant()));

    List<MessageRef> SmartItems()
    {
        var list = new List<MessageRef>();
        var sf = SmartSettings;
        if (!sf.Enabled) return list;
        // Days = 1 gives today from midnight. Days = 7 gives today plus the six previous days.
        // Days <= 0 gives no date limit.
        var since = sf.Days > 0 ? DateTime.Today.AddDays(1 - sf.Days) : DateTime.MinValue;
        var book = sf.FromAddressBookOnly
            ? AddressBook.Contacts.Select(c => c.Email.Trim().ToLowerInvariant()).ToHashSet() : null;
        // While the folder is expanded and its config is unchanged, messages already shown stay
        // even if they stop matching (for example after being read in unread mode), so the list
        // doesn't shift under the cursor.
        bool open = SmartNode?.IsExpanded == true && smartSticky.Count > 0 && SmartConfig() == smartConfig;
        foreach (var st in states)
        {
            // Одно письмо может лежать в нескольких папках ящика — повторы с тем же Message-ID отбрасываем.
            var seen = new HashSet<string>();
            // Folders are visited in ascending Kind value, so the copy kept among duplicates comes
            // from the lowest kind. Deduplication is per account. Messages without a Message-ID
            // are never deduplicated.
            foreach (var f in st.Folders
                .Where(f => SmartIncludes(st, f)).OrderBy(f => (int)f.Kind).ToList())
            {
                EnsureLoaded(st, f);
                foreach (var m in f.Messages)
                {
                    bool keep = SmartMatches(m, since, book)
                        || (open && smartSticky.Contains(ItemKey(st, f, m)));
                    if (keep && (string.IsNullOrEmpty(m.MessageId) || seen.Add(m.MessageId)))
                        list.Add(new MessageRef(st, f, m));
                }
            }
        }
        // The limit is applied after sorting. With NewestFirst the 1000 newest are kept, otherwise
        // the 1000 oldest.
        return (AppSettings.Current.NewestFirst ? list.OrderByDescending(r => r.Message.Date)
            : list.OrderBy(r => r.Message.Date)).Take(1000).ToList();
    }

    static string SmartTitle => string.IsNullOrWhiteSpace(SmartSettings.Title) ? "Умная папка"
        : SmartSettings.Title.Trim();

    string SmartText(List<MessageRef> items)
    {
        int unread = items.Count(r => !r.Message.Seen);
        if (unread > 0)
            return AppSettings.Current.BriefSpeech
                ? $"{SmartTitle}, новых: {unread}"
                : $"{SmartTitle}, новых: {unread}, всего {Format.Letters(items.Count)}";
        if (items.Count == 0) return $"{SmartTitle}, пусто";
        return AppSettings.Current.BriefSpeech ? SmartTitle : $"{SmartTitle}, {Format.Letters(items.Count)}";
    }

    /// <summary>
    /// The list name comes first, then the display name, then the email.
    /// </summary>
    static string ShortAccountName(Account a)
    {
        var list = a.ListName;
        if (string.IsNullOrWhiteSpace(list)) return string.IsNullOrWhiteSpace(a.DisplayName) ? a.Email : a.DisplayName.Trim();
        return list.Trim();
    }

    /// <summary>Подпись письма в умной папке; по настройке к подписи добавляется ящик и папка,
    /// из которых письмо попало — в умной папке их уже не видно, а для разбора полезны.</summary>
    string SmartMessageText(MessageRef r)
    {
        string text = MessageNodeText(r.State, r.Folder, r.Message);
        if (!SmartSettings.ShowLocation) return text;
        if (states.Count > 1) text += ", ящик " + ShortAccountName(r.State.Account);
        // The folder is named when several kinds are selected or when the folder isn't Inbox.
        if (SmartSettings.Kinds.Count > 1 || r.Folder.Kind != FolderKind.Inbox) text += ", папка " + r.Folder.DisplayName;
        return text;
    }

    TreeNode BuildSmartNode() => new(SmartText(SmartItems()))
    {
        Tag = new SmartTag(),
        Name = "smart",
        // Заглушка, чтобы + появился до первого раскрытия.
        Nodes = { Info("Загрузка писем…") },
    };

    /// <summary>
    /// Clamped to 0..states.Count and counted in account positions. For example, Position 5 with 3
    /// accounts gives 3, so the folder goes last.
    /// </summary>
    int SmartIndex => Math.Min(Math.Max(0, SmartSettings.Position), states.Count);

    void PlaceSmart()
    {
        var node = SmartNode;
        bool should = SmartSettings.Enabled && states.Count > 0;
        // Computed before any removal, while the node is still in the tree.
        bool wasSelected = tree.SelectedNode != null && node is { } && InSmart(tree.SelectedNode);
        if (!should)
        {
            if (node == null) return;
            // When the node is removed, selection moves to a sibling so focus isn't lost.
            var neighbor = node.NextNode ?? node.PrevNode;
            tree.Nodes.Remove(node);
            if (wasSelected && neighbor != null) tree.SelectedNode = neighbor;
            return;
        }
        if (node == null)
        {
            tree.Nodes.Insert(SmartIndex, BuildSmartNode());
            return;
        }
        int index = SmartIndex;
        if (node.Index == index) return;
        // Expansion is saved here and reapplied after reinsertion.
        bool exp = node.IsExpanded;
        tree.BeginUpdate();
        tree.Nodes.Remove(node);
        tree.Nodes.Insert(index, node);
        if (exp) node.Expand();
        tree.EndUpdate();
        if (wasSelected) tree.SelectedNode = node; // перенос умной папки не должен сбивать фокус
    }

    /// <summary>Наполняет умную папку по свежим данным. selectKey берётся ДО перестроения:
    /// к моменту вызова дети уже пересозданы и старая ссылка на выделенный узел мертва.</summary>
    void PopulateSmart(TreeNode node, string selectKey = null)
    {
        var tag = node.Tag as SmartTag;
        if (tag == null) return;
        var items = SmartItems();
        var sel = tree.SelectedNode;
        // Selection is carried over only for a descendant, not for the smart node itself.
        bool keep = sel != null && sel != node && IsUnder(sel, node);
        string key = selectKey ?? (keep ? sel!.Name : null);
        // У письма-потомка Name = "s:<ключ>:<ключ раскрытия ветки>".
        if (key != null && key.Contains(":p")) key = key[..key.IndexOf(":p", StringComparison.Ordinal)];
        // This is the row index of the selected message, or of its parent for deeper nodes. It
        // picks a nearby row if the message is gone.
        int offset = keep ? (sel!.Parent == node ? sel.Index : sel.Parent?.Index ?? -1) : -1;
        bool exp = node.IsExpanded;
        TreeNode? restore = null;
        using var _q = keep ? TreeEventFilter.Quiet(true) : null;
        tree.BeginUpdate();
        try
        {
            node.Nodes.Clear();
            if (items.Count == 0)
                node.Nodes.Add(Info(SmartSettings.Kinds.Count == 0
                    ? "Не выбраны папки для умной папки" : "Подходящих писем нет"));
            foreach (var r in items)
                node.Nodes.Add(new TreeNode(SmartMessageText(r))
                {
                    Tag = new MessageTag { Ref = r },
                    Name = "s:" + ItemKey(r.State, r.Folder, r.Message),
                });
            // The sticky set becomes exactly what is now shown.
            smartSticky.Clear();
            foreach (var r in items) smartSticky.Add(ItemKey(r.State, r.Folder, r.Message));
            tag.Populated = true;
            tag.Signature = SmartSignature(items);
            smartConfig = SmartConfig();
            if (!string.IsNullOrEmpty(key))
            {
                restore = node.Nodes.Find(key, false).FirstOrDefault();
                // Fallbacks: first the same row index, clamped to the last row, then the smart
                // node itself.
                if (restore == null && offset >= 0 && node.Nodes.Count > 0)
                    restore = node.Nodes[Math.Min(offset, node.Nodes.Count - 1)];
                restore ??= node;
            }
        }
        finally
        {
            if (exp && !node.IsExpanded && node.Nodes.Count > 0) node.Expand();
            tree.EndUpdate();
        }
        SetText(node, SmartText(items));
        // Set after EndUpdate so the selection lands on the rebuilt nodes.
        if (restore != null) tree.SelectedNode = restore;
    }

    /// <summary>
    /// Order-sensitive, so a reordering counts as a change.
    /// </summary>
    static string SmartSignature(List<MessageRef> items) =>
        string.Join(",", items.Select(r => ItemKey(r.State, r.Folder, r.Message)));

    /// <summary>Сигнатура того, ОТ ЧЕГО зависит список: критерии и настройки. Если она та же —
    /// входит ровно тот же набор писем, и его не наполняем заново.</summary>
    static string SmartConfig() => SmartSettings.Signature() + "|" + AppSettings.Current.NewestFirst
        + AppSettings.Current.BriefSpeech + AppSettings.Current.SenderFirst
        + AppSettings.Current.ShowDateInList;

    /// <summary>Пересчитывает умную папку по уже загруженным данным, сети не касается.
    /// Ветку перестраивает, только когда изменился набор писем или критерии; иначе лишь
    /// обновляет подписи.</summary>
    void RefreshSmart()
    {
        // Re-entrant calls are ignored while a refresh is running.
        if (smartBusy) return;
        smartBusy = true;
        try
        {
            PlaceSmart();
            var node = SmartNode;
            if (node == null) return;
            // When the folder is collapsed or not populated, only its label is updated.
            if (node.Tag is not SmartTag tag || !tag.Populated || !node.IsExpanded)
                SetText(node, SmartText(SmartItems()));
            else
            {
                // Один проход: если состав умной папки не менялся, не трогать узел.
                var items = SmartItems();
                if (SmartConfig() != smartConfig || SmartSignature(items) != tag.Signature)
                    PopulateSmart(node);
                else
                {
                    SetText(node, SmartText(items));
                    foreach (TreeNode ch in node.Nodes)
                        if (ch.Tag is MessageTag m) SetText(ch, SmartMessageText(m.Ref));
                }
            }
        }
        finally { smartBusy = false; }
    }

    void OpenSmart(TreeNode node)
    {
        // Acts only on the first open. Populated stays true until CloseSmart.
        if (node.Tag is not SmartTag tag || tag.Populated) return;
        // Cleared first so the initial content holds only matching messages and no leftovers.
        smartSticky.Clear();
        PopulateSmart(node);
        // В папках, которые ещё не синхронизировали, писем нет — запускаем их синхронизацию.
        foreach (var st in states.Where(s => s.Account.Enabled && !s.Loading))
            foreach (var f in st.Folders.Where(f => SmartIncludes(st, f) && !f.Synced
                && !f.HasBaseline && !st.Account.SyncDisabled(f.FullName)).ToList())
                SyncFolderSafeAsync(st, f);
    }

    void CloseSmart(TreeNode node)
    {
        if (node.Tag is not SmartTag tag) return;
        // The next expand rebuilds the list from scratch.
        tag.Populated = false;
        smartSticky.Clear();
    }

    /// <summary>Письма умной папки в порядке показа.</summary>
    List<MessageRef> SmartDisplayed()
    {
        var node = SmartNode;
        if (node?.Tag is SmartTag tag && tag.Populated)
            return node.Nodes.Cast<TreeNode>().Select(n => n.Tag).OfType<MessageTag>().Select(m => m.Ref).ToList();
        return SmartItems();
    }

    /// <summary>Соседнее письмо в умной папке в порядке показа; null, если его нет.</summary>
    public MessageRef SmartNeighbor(MessageRef current, int direction)
    {
        var list = SmartDisplayed();
        // Matched by account state, folder name and uid; OutboxId is not compared here.
        int index = list.FindIndex(r => r.State == current.State
            && r.Folder.FullName == current.Folder.FullName && r.Message.Uid == current.Message.Uid);
        int next = index + direction;
        return index >= 0 && next >= 0 && next < list.Count ? list[next] : null;
    }

    /// <summary>Выделяет письмо в наполненной умной папке, если оно там показано.</summary>
    public void SelectSmart(MessageRef r)
    {
        var node = SmartNode;
        if (node?.Tag is not SmartTag tag || !tag.Populated) return;
        var target = node.Nodes.Find("s:" + ItemKey(r.State, r.Folder, r.Message), false).FirstOrDefault();
        // Письма может не быть в умной папке — тогда выделять нечего.
        if (target != null) tree.SelectedNode = target;
    }

    // =============================== Массовые действия ===============================

    void SmartMarkAllRead()
    {
        var refs = SmartItems().Where(r => !r.Message.Seen).ToList();
        if (refs.Count == 0) { Say("Непрочитанных писем нет"); return; }
        Ui.Run(this, async () =>
        {
            await SetSeenAsync(refs, true, true);
            Say("Отмечено прочитанными: " + Format.Letters(refs.Count));
        });
    }

    /// <summary>Выделяет следующее после текущего непрочитанное письмо умной папки.</summary>
    void SmartNextUnread()
    {
        var node = SmartNode;
        if (node == null) return;
        if (!node.IsExpanded) node.Expand(); // раскрываем, чтобы в ветке были письма
        var kids = node.Nodes.Cast<TreeNode>().ToList();
        // When the selection isn't a direct child, the search starts from the top. It doesn't wrap
        // around.
        int from = tree.SelectedNode != null && tree.SelectedNode.Parent == node
            ? tree.SelectedNode.Index : -1;
        // Resolve is used so Seen reflects the folder's current copy.
        var next = kids.Skip(from + 1).FirstOrDefault(n => n.Tag is MessageTag m && !Resolve(m.Ref).Seen);
        if (next == null) { Say("Больше непрочитанных писем нет"); return; }
        tree.SelectedNode = next;
    }

    // ============================ Критерии и место ===========================

    /// <summary>Сохраняет изменённые критерии, показывает новый состав и синхронизирует папки,
    /// которые в него входят, но ещё не синхронизированы.</summary>
    void SmartChanged(string say)
    {
        AppSettings.Current.Save();
        RefreshSmart();
        var node = SmartNode;
        if (node is { IsExpanded: true } && node.Tag is SmartTag)
            foreach (var st in states.Where(s => s.Account.Enabled && !s.Loading))
                foreach (var f in st.Folders.Where(f => SmartIncludes(st, f) && !f.Synced
                    && !st.Account.SyncDisabled(f.FullName)).ToList())
                    SyncFolderSafeAsync(st, f);
        Say(say);
    }

    /// <summary>Сдвигает умную папку на delta позиций среди ящиков и сохраняет новое место.</summary>
    void MoveSmart(int delta)
    {
        // Valid positions are 0..states.Count.
        int index = SmartIndex + delta;
        if (index < 0) { Say("Умная папка уже первая"); return; }
        if (index > states.Count) { Say("Умная папка уже последняя"); return; }
        SmartSettings.Position = index;
        AppSettings.Current.Save();
        PlaceSmart();
        var node = SmartNode;
        if (node != null) tree.SelectedNode = node;
        Say(delta < 0 ? "Перемещена выше" : "Перемещена ниже");
    }
}
