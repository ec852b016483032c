/*
 * Handles browsing and reading mail in the main form's tree: it finds account and folder nodes by
 * their keyed names, refreshes node captions, fills folders lazily when they are opened, and turns
 * keys into moves and spoken positions. Message content from GetContentAsync goes three ways: into
 * child nodes (ExpandMessage), into the preview box (ShowPreview) or into files
 * (SaveMessagesAsync). Each folder node carries a FolderTag. Its Populated flag and stored
 * Signature decide whether a change only updates captions or rebuilds the node's children. The
 * pageLoading flag, the position timer and previewRef are shared between handlers, so overlapping
 * loads and stale speech are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI;

public sealed partial class MainForm : BaseForm, IMessageNavigator
{
    /// <summary>
    /// Name holds KeyOf for the message, which is the same kind of key LoadNextPage passes to
    /// PopulateFolderNode as the node to keep.
    /// </summary>
    private static TreeNode MessageNode(AccountState st, FolderInfo f, MessageInfo m)
        => new(MessageNodeText(st, f, m))
        {
            Tag = new MessageTag { Ref = new MessageRef(st, f, m) },
            Name = KeyOf(m)
        };

    /// <summary>
    /// The walk starts at the node's parent, so a node never counts as under itself, and a root
    /// node returns false at once.
    /// </summary>
    private static bool IsUnder(TreeNode node, TreeNode ancestor)
    {
        for (TreeNode p = node.Parent; p is not null; p = p.Parent)
            if (p == ancestor) return true;
        return false;
    }

    /// <summary>
    /// Account nodes are named "a:" plus the account id and are searched only among root nodes; the
    /// result is null when no node matches.
    /// </summary>
    private TreeNode FindAccountNode(AccountState st)
        => tree.Nodes.Find("a:" + st.Account.Id, false).FirstOrDefault();

    private TreeNode FindFolderNode(AccountState st, FolderInfo f)
    {
        var anode = FindAccountNode(st);
        // Folder nodes are looked up only among the account node's direct children, by "f:" plus
        // the folder's full name; a missing account node gives null rather than an exception.
        return anode is null ? null : anode.Nodes.Find("f:" + f.FullName, false).FirstOrDefault();
    }

    private void SetText(TreeNode node, string text)
    {
        // The null check lets callers pass a Find result straight in, and the assignment is
        // skipped when the caption is already the same.
        if (node is not null && node.Text != text) node.Text = text;
    }

    // Обновляет подписи папки и её загруженных писем
    private void RefreshFolderTexts(AccountState st, FolderInfo f)
    {
        var fnode = FindFolderNode(st, f);
        if (fnode is not null)
        {
            SetText(fnode, FolderText(st, f));
            // Message captions are rewritten only when the node has been populated; unpopulated
            // folders have no message children yet and get built fresh on expand.
            if (fnode.Tag is FolderTag fnTag && fnTag.Populated)
            {
                foreach (TreeNode node in fnode.Nodes)
                    if (node.Tag is MessageTag mt)
                        SetText(node, MessageNodeText(st, f, mt.Ref.Message));
                    else if (node.Tag is ThreadTag tt)
                    {
                        // Thread nodes get their own caption, and each message inside the thread
                        // is refreshed as well.
                        SetText(node, ThreadNodeText(st, f, tt.Messages));
                        foreach (TreeNode child in node.Nodes)
                            if (child.Tag is MessageTag cmt) SetText(child, MessageNodeText(st, f, cmt.Ref.Message));
                    }
                // Storing the current signature marks the node as matching the folder, so
                // UpdateFolderView does not rebuild it until the folder changes again.
                fnTag.Signature = Signature(f);
            }
        }
        // The account caption and smart views are refreshed even when no folder node was found.
        SetText(FindAccountNode(st), AccountText(st));
        RefreshSmart();
    }

    private void UpdateFolderView(AccountState st, FolderInfo f)
    {
        var fnode = FindFolderNode(st, f);
        // The node's children are rebuilt only when it is populated and its stored signature no
        // longer matches the folder. RefreshFolderTexts then updates captions and stores the new
        // signature.
        if (fnode?.Tag is FolderTag tag && tag.Populated && tag.Signature != Signature(f))
            PopulateFolderNode(fnode, null);
        RefreshFolderTexts(st, f);
    }

    private void RebuildAllViews()
    {
        foreach (AccountState st in states)
            foreach (FolderInfo f in st.Folders)
            {
                var node = FindFolderNode(st, f);
                SetText(node, FolderText(st, f));
                // Folders that were never opened keep their lazy state; only populated ones are
                // rebuilt here.
                if (node?.Tag is FolderTag { Populated: true })
                    PopulateFolderNode(node, null);
            }
        smartConfig = "";
        RefreshSmart();
    }

    // Папки без загруженных писем подгружают строки из кеша при разворачивании
    private void EnsureLoaded(AccountState st, FolderInfo f)
    {
        // Local folders, folders with a baseline and folders already synced are skipped; only the
        // remaining ones read their cached rows, keyed by account id.
        if (f.IsLocal || f.HasBaseline || f.Synced) return;
        MessageCache.LoadMessages(st.Account.Id, f);
    }

    private void Tree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
    {
        TreeNode node = e.Node;
        if (node is null) return;
        if (node.Tag is AccountTag ac)
        {
            // All is true on an empty folder list, so an account with no folders also starts a
            // refresh, as long as it is not already loading.
            if (ac.State.Folders.All(x => x.IsLocal) && !ac.State.Loading)
                RefreshAccountAsync(ac.State, true);
            return;
        }
        if (node.Tag is FolderTag ftag)
        {
            // The first expansion fills the node from the cache and then starts a background sync
            // for remote folders not yet synced. Later expansions resync only folders flagged
            // Dirty.
            if (!ftag.Populated)
            {
                EnsureLoaded(ftag.State, ftag.Folder);
                PopulateFolderNode(node, null);
                if (!ftag.Folder.Synced && !ftag.Folder.IsLocal)
                    SyncFolderSafeAsync(ftag.State, ftag.Folder);
            }
            else if (ftag.Folder.Dirty && !ftag.Folder.IsLocal)
                SyncFolderSafeAsync(ftag.State, ftag.Folder);
            return;
        }
        if (node.Tag is SmartTag) OpenSmart(node);
    }

    private void Tree_KeyDown(object sender, KeyEventArgs e)
    {
        // Пометка письма: control+пробел; esc - снять все пометки
        if (e.KeyCode == Keys.Space && e.Modifiers == Keys.Control)
        {
            e.SuppressKeyPress = e.Handled = true;
            ToggleMark();
            return;
        }
        // With no marks, Escape falls through and is left to default handling.
        if (e.KeyCode == Keys.Escape && e.Modifiers == Keys.None && marks.Count > 0)
        {
            e.SuppressKeyPress = e.Handled = true;
            ClearMarks(true);
            return;
        }
        // Movement stays within the selected node's own sibling list, so Up and Down never step
        // into a parent or child level.
        if (e.Modifiers == Keys.None && e.KeyCode is Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End or Keys.Up or Keys.Down)
        {
            TreeNode selected = tree.SelectedNode;
            if (selected is not null)
            {
                e.SuppressKeyPress = e.Handled = true;
                TreeNodeCollection nodes = selected.Parent?.Nodes ?? tree.Nodes;
                int index = selected.Index;
                int last = nodes.Count - 1;
                // With 25 siblings and index 3, PageUp gives max(0, -7) = 0 and PageDown gives
                // min(24, 13) = 13. Up at index 0 gives -1, which is out of range.
                int target = e.KeyCode switch
                {
                    Keys.Up => index - 1,
                    Keys.Down => index + 1,
                    Keys.Home => 0,
                    Keys.End => last,
                    Keys.PageUp => Math.Max(0, index - 10),
                    _ => Math.Min(last, index + 10),
                };
                // PageUp, PageDown, Home and End are clamped, so only Up or Down past an edge
                // reaches the paging branch. With NewestFirst that edge is below the last message;
                // otherwise it is above the first.
                if (target >= 0 && target <= last && target != index)
                {
                    tree.SelectedNode = nodes[target];
                    AnnouncePosition(nodes[target]);
                    // звук перемещения: у папок и писем свой
                    if (nodes[target].Tag is MessageTag or ThreadTag or RssItemTag)
                        Sounds.Play(SoundEvent.ListMove);
                    else if (nodes[target].Tag is FolderTag)
                        Sounds.Play(SoundEvent.FolderMove);
                }
                else if (target != index && selected.Parent?.Tag is FolderTag folder
                         && selected.Tag is MessageTag or ThreadTag
                         && (AppSettings.Current.NewestFirst ? target > last : target < 0))
                {
                    // сверх загруженного - подгрузить следующую страницу
                    LoadNextPage(folder.State, folder.Folder, selected.Parent);
                }
                // The key stays suppressed even when the selection did not move.
                return;
            }
        }
        if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None)
        {
            e.SuppressKeyPress = e.Handled = true;
            ActivateNode(tree.SelectedNode);
            return;
        }
        if (e.KeyCode == Keys.Right && e.Modifiers == Keys.None)
        {
            TreeNode node = tree.SelectedNode;
            // Message, part, RSS item and info nodes skip this branch; a collapsed message is
            // handled by the later Right branch.
            if (node is not null && node.Tag is not (MessageTag or PartTag or RssItemTag or InfoTag))
            {
                e.SuppressKeyPress = e.Handled = true;
                // This is the same lazy fill as in Tree_BeforeExpand, done first so that the node
                // has children to step into.
                if (node.Tag is FolderTag folderTag && !folderTag.Populated)
                {
                    EnsureLoaded(folderTag.State, folderTag.Folder);
                    PopulateFolderNode(node, null);
                    if (!folderTag.Folder.Synced && !folderTag.Folder.IsLocal)
                        SyncFolderSafeAsync(folderTag.State, folderTag.Folder);
                }
                if (node.Tag is SmartTag && !node.IsExpanded)
                    OpenSmart(node);
                if (node.Nodes.Count > 0)
                {
                    // The first child is captured before expanding, then expanded and selected
                    // inside the QuietAlways scope; the position is announced only after the scope
                    // closes.
                    TreeNode child = node.Nodes[0];
                    using (TreeEventFilter.QuietAlways())
                    {
                        if (!node.IsExpanded) node.Expand();
                        // A lone info child is spoken instead of selected, and the selection stays
                        // on the parent. The return still disposes the quiet scope.
                        if (node.Nodes.Count == 1 && child.Tag is InfoTag)
                        {
                            Say(child.Text);
                            return;
                        }
                        tree.SelectedNode = child;
                    }
                    AnnouncePosition(child);
                }
                return;
            }
        }
        // В простой речи влево только сворачивает развёрнутое, без перехода к папке
        if (e.KeyCode == Keys.Left && e.Modifiers == Keys.None && AppSettings.Current.BriefSpeech)
        {
            TreeNode node = tree.SelectedNode;
            // Collapsed or childless nodes fall through to default Left handling.
            if (node is not null && node.IsExpanded && node.Nodes.Count > 0)
            {
                e.SuppressKeyPress = e.Handled = true;
                using (TreeEventFilter.Quiet(false))
                    node.Collapse();
                Say("свёрнуто");
                return;
            }
        }
        // Вправо на свёрнутом письме: развернуть прямо на узле
        if (e.KeyCode == Keys.Right && e.Modifiers == Keys.None)
        {
            TreeNode node = tree.SelectedNode;
            // This branch is reached only for message nodes with no children yet; outbox messages
            // are never expanded inline.
            if (node is not null && node.Tag is MessageTag mt && node.Nodes.Count == 0
                && mt.Ref.Folder.Kind != FolderKind.Outbox)
            {
                e.SuppressKeyPress = e.Handled = true;
                ExpandMessage(node, mt);
            }
        }
    }

    private void AnnouncePosition(TreeNode node)
    {
        // Each call stops the pending announcement, so during fast key repeat only the last
        // position is spoken.
        positionTimer?.Stop();
        // Brief speech turns position announcements off entirely.
        if (AppSettings.Current.BriefSpeech || node.Tag is PartTag or InfoTag) return;
        List<TreeNode> siblings = (node.Parent?.Nodes ?? tree.Nodes).Cast<TreeNode>()
            .Where(n => n.Tag is not (InfoTag or PartTag)).ToList();
        int pos = siblings.IndexOf(node) + 1;
        // A node missing from the filtered list gives IndexOf -1, so pos becomes 0 and nothing is
        // announced.
        if (pos <= 0) return;
        int count = siblings.Count;
        // Письма без веток при новых сверху: общее число писем в папке
        if (node.Tag is MessageTag && node.Parent?.Tag is FolderTag ft
            && !AppSettings.Current.ThreadsEnabled && AppSettings.Current.NewestFirst
            && ft.Folder.Total > count)
            count = ft.Folder.Total;
        // With 40 messages loaded out of 500, newest first and threads off, the third message
        // reads "3 из 500" rather than "3 из 40".
        string tail = $"{pos} из {count}";

        // The timer is created once and reused. Its handler speaks only if the stored node is
        // still selected and the tree still has focus.
        if (positionTimer is null)
        {
            positionTimer = new Timer { Interval = 150 };
            positionTimer.Tick += (_, _) =>
            {
                positionTimer.Stop();
                if (positionTimer.Tag is ITuple { Length: 2 } t
                    && t[0] is TreeNode n && t[1] is string s
                    && tree.SelectedNode == n && tree.Focused)
                    Say(s);
            };
        }
        // The value tuple is read back through ITuple with Length 2 in the Tick handler.
        positionTimer.Tag = (node, tail);
        positionTimer.Start();
    }

    private async void ExpandMessage(TreeNode node, MessageTag mt)
    {
        // The Loading flag blocks a second fetch while one is in progress; finally clears it on
        // every exit.
        if (mt.Loading) return;
        mt.Loading = true;
        try
        {
            MessageRef r = mt.Ref;
            MessageContent c = await GetContentAsync(r);
            // After the await, the node may have left the tree or gained children some other way,
            // and in either case nothing is added.
            if (node.TreeView is null || node.Nodes.Count > 0) return;
            int added = 0;
            void add(string s)
            {
                // The 3000 cap covers header, body, notes and attachment lines together. With four
                // header lines only 2996 body lines fit, and the continuation note and attachments
                // are dropped.
                if (added < 3000) added++; else return;
                node.Nodes.Add(new TreeNode(s) { Tag = new PartTag { Ref = r } });
            }
            tree.BeginUpdate();
            add("От: " + c.From);
            add("Кому: " + c.To);
            if (c.Cc.Length > 0) add("Копия: " + c.Cc);
            add("Тема: " + (c.Subject.Length > 0 ? c.Subject : "(без темы)"));
            add("Дата: " + Format.LongDate(c.Date));
            // Line endings are normalised, and lines are trimmed with blank ones removed, so empty
            // paragraphs create no nodes.
            List<string> lines = c.Text.Replace("\r\n", "\n").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            foreach (string l in lines.Take(3000)) add(l);
            if (lines.Count == 0)
                add("(письмо без текста)");
            if (lines.Count > 3000)
                add("Письмо продолжается, полностью его можно прочитать, открыв клавишей Enter");
            foreach (AttachmentInfo a in c.Attachments)
                add("Вложение: " + a.FileName + ", " + Format.Size(a.Size));
            tree.EndUpdate();
            node.Expand();
            if (AppSettings.Current.MarkReadOnOpen && !r.Message.Seen)
                await SetSeenAsync(new[] { r }, true, true);
            // Чтение текста письма шлюзом после короткой задержки
            string reading = string.Join(". ", lines);
            if (reading.Length > 200_000) reading = reading[..200_000];
            if (reading.Length == 0) reading = "Письмо без текста";
            Timer delay = new() { Interval = 400 };
            delay.Tick += (_, _) =>
            {
                delay.Stop();
                if (node.TreeView is not null)
                    Speech.GateSpeak(reading, "reading");
            };
            delay.Start();
        }
        catch (Exception ex)
        {
            Log.Error("Развёртывание письма", ex);
            Sounds.Play(SoundEvent.Error);
            Say(MailManager.FriendlyError(ex));
        }
        finally
        {
            mt.Loading = false;
        }
    }

    // Сохраняет письма в формате eml или текстовым файлом в папку сохранённых писем
    public async Task SaveMessagesAsync(IReadOnlyList<MessageRef> refs)
    {
        // Messages in local folders are left out. If nothing remains, the user is told and no
        // folder is created.
        var list = refs.Where(r => !r.Folder.IsLocal).ToList();
        if (list.Count == 0)
        {
            Say("Это письмо нельзя сохранить");
            return;
        }
        string dir = AppPaths.SavedMessages;
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        string last = null;
        foreach (MessageRef r in list)
        {
            MessageInfo m = Resolve(r);
            // The name uses the recipient for folders that show recipients and the sender
            // otherwise. It is cut to 120 characters before the extension is added.
            string who = ShowsRecipient(r.Folder) ? m.To : m.Sender;
            string baseName = AppPaths.SafeFileName($"{m.Date:yyyy-MM-dd HH-mm} {who} - {m.SubjectText}");
            if (baseName.Length > 120) baseName = baseName[..120].TrimEnd();
            // The format is txt only when the setting is exactly "txt"; any other value saves raw
            // eml.
            string ext = AppSettings.Current.SaveFormat == "txt" ? ".txt" : ".eml";
            string path = AppPaths.FreePath(dir, baseName + ext);
            if (ext == ".txt")
            {
                MessageContent c = await GetContentAsync(r);
                string body = $"От: {c.From}\r\nКому: {c.To}\r\n"
                    + (c.Cc.Length > 0 ? "Копия: " + c.Cc + "\r\n" : "")
                    + "Тема: " + (c.Subject.Length > 0 ? c.Subject : "(без темы)") + "\r\n"
                    + $"Дата: {Format.LongDate(c.Date)}\r\n\r\n{c.Text}\r\n";
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                await File.WriteAllTextAsync(path, body, new UTF8Encoding(true));
            }
            else
                await Mail.SaveRawAsync(r.State.Account, r.Folder.FullName, m.Uid, path);
            // Only the last file name is kept, and it appears in the status text when a single
            // message was saved.
            last = Path.GetFileName(path);
        }
        Say(list.Count == 1 ? "Письмо сохранено" : $"Сохранено писем: {list.Count}");
        SetStatus(list.Count == 1 ? "Письмо сохранено: " + last : $"Сохранено писем: {list.Count}, папка {dir}");
    }

    // Догрузка следующей страницы; pageLoading гасит повтор при быстром вводе
    private async void LoadNextPage(AccountState st, FolderInfo f, TreeNode fnode)
    {
        // The flag drops repeated requests while a page is still loading.
        if (pageLoading) return;
        if (st.Account.SyncDisabled(f.FullName))
        {
            Say("Синхронизация папки отключена");
            return;
        }
        // An empty list gives no oldest uid to page from; a count at or above Total means
        // everything is loaded.
        if (f.IsLocal || f.Messages.Count == 0 || f.Messages.Count >= f.Total)
        {
            Say("Больше писем в папке нет");
            return;
        }
        pageLoading = true;
        Say("Загружаю следующую страницу");
        SetStatus("Загрузка следующей страницы…");
        try
        {
            // The smallest uid loaded so far anchors the fetch of older messages, up to
            // MessagesPerFolder at a time.
            uint oldest = f.Messages.Min(m => m.Uid);
            List<MessageInfo> batch = await Mail.FetchOlderAsync(
                st.Account, f.FullName, oldest, AppSettings.Current.MessagesPerFolder);
            if (batch.Count == 0)
            {
                Say("Больше писем в папке нет");
                return;
            }
            // Fetched messages already present by uid are skipped, so overlap with the loaded set
            // adds no duplicates.
            HashSet<uint> known = f.Messages.Select(m => m.Uid).ToHashSet();
            List<MessageInfo> added = batch.Where(m => !known.Contains(m.Uid)).ToList();
            f.Messages.AddRange(added);
            MessageCache.SaveMessages(st.Account.Id, f);
            // The added message that sorts first under NewestFirst becomes the key passed to
            // PopulateFolderNode. It is null when every fetched message was already known.
            MessageInfo keep = (AppSettings.Current.NewestFirst ? added.OrderByDescending(m => m.Date) : added.OrderBy(m => m.Date)).FirstOrDefault();
            // Children are rebuilt only if the node is still in the tree and populated.
            if (fnode.TreeView is not null && fnode.Tag is FolderTag { Populated: true })
                PopulateFolderNode(fnode, keep is null ? null : KeyOf(keep));
            RefreshFolderTexts(st, f);
            SetStatus($"Загружено писем в папке: {f.Messages.Count} из {f.Total}");
        }
        catch (Exception ex)
        {
            Log.Error("Следующая страница", ex);
            Sounds.Play(SoundEvent.Error);
            Say(MailManager.FriendlyError(ex));
        }
        finally
        {
            // The flag is cleared on every exit, including the early return for an empty batch.
            pageLoading = false;
        }
    }

    private async void ShowPreview()
    {
        MessageRef r = SelectedSingle();
        // With no single message selected, the placeholder is shown and focus still moves to the
        // preview.
        if (r is null)
        {
            preview.SetMessage("Письмо не выбрано", null);
            preview.Focus(); // фокус сдвигать и при пустом выбранном письме
            return;
        }
        // Outbox messages are read from the local outbox store. Text stays empty when there is no
        // OutboxId or no stored item.
        if (r.Folder.Kind == FolderKind.Outbox)
        {
            OutgoingMessage outgoing = r.Message.OutboxId is null
                ? null : Outbox.Get(r.State.Account.Id, r.Message.OutboxId);
            previewRef = r;
            preview.SetMessage(outgoing is null ? ""
                : Format.WindowsText($"Кому: {outgoing.To}\nТема: {outgoing.Subject}\n\n{outgoing.Body}"), null);
            FocusPreview();
            return;
        }
        // Reselecting the message already shown, matched by uid and the same folder instance, only
        // moves focus and does not fetch again.
        if (previewRef is not null && previewRef.Message.Uid == r.Message.Uid
            && ReferenceEquals(previewRef.Folder, r.Folder) && preview.Text.Length > 0)
        {
            preview.Focus(); // повторный показ: фокус в тело письма
            return;
        }
        try
        {
            MessageContent c = await GetContentAsync(r);
            // If the selection changed during the fetch, the late result is discarded.
            if (SelectedSingle()?.Message.Uid != r.Message.Uid)
                return;
            var b = new StringBuilder();
            b.Append("От: ").Append(c.From).Append("\r\n");
            b.Append("Кому: ").Append(c.To).Append("\r\n");
            if (c.Cc.Length > 0) b.Append("Копия: ").Append(c.Cc).Append("\r\n");
            b.Append("Тема: ").Append(c.Subject.Length > 0 ? c.Subject : "(без темы)").Append("\r\n");
            b.Append("Дата: ").Append(Format.LongDate(c.Date)).Append("\r\n");
            if (c.Attachments.Count > 0)
                b.Append("Вложения: ").Append(string.Join(", ", c.Attachments.Select(a => a.FileName))).Append("\r\n");
            b.Append("\r\n");
            // Link spans count from the start of the body text, so each one is shifted by the
            // header length. With a 120-character header, a link at 10 lands at 130.
            int offset = b.Length;
            b.Append(c.Text.Length > 0 ? c.Text : "(письмо без текста)");

            previewRef = r;
            IEnumerable<LinkSpan> shifted = c.LinkSpans.Select(l => new LinkSpan { Start = l.Start + offset, Length = l.Length, Url = l.Url });
            preview.SetMessage(b.ToString(), shifted);
            FocusPreview();

            // The message is marked read only after it is displayed.
            if (AppSettings.Current.MarkReadOnOpen && !r.Message.Seen)
                await SetSeenAsync(new[] { r }, true, true);
        }
        catch (Exception ex)
        {
            Log.Error("Текст письма", ex);
            Ui.Error(this, MailManager.FriendlyError(ex));
        }
    }

    private void FocusPreview()
    {
        preview.Focus();
        // The caret goes to the start and is scrolled into view, so the preview always opens at
        // the top of the message.
        preview.SelectionStart = 0;
        preview.SelectionLength = 0;
        preview.ScrollToCaret();
    }

    protected override bool HandleEscape(Control active)
    {
        // Returning false lets the base form handle Escape everywhere else.
        if (active == preview) // Escape из тела письма - обратно к списку
        {
            tree.Focus();
            return true;
        }
        return false;
    }

    private void JumpToAccount(Account account)
    {
        AccountState st = states.FirstOrDefault(x => x.Account.Id == account.Id);
        TreeNode anode = st is null ? null : FindAccountNode(st);
        if (anode is null) return;
        tree.Focus();
        // Setting the selection to the node already selected changes nothing, so the caption is
        // spoken directly instead.
        if (tree.SelectedNode == anode)
            Say(anode.Text);
        else
            tree.SelectedNode = anode;
    }

    private void ActivateNode(TreeNode node)
    {
        // A null node or an unknown tag matches no case and does nothing.
        switch (node?.Tag)
        {
            case MessageTag mt:
                // Messages and parts inside a smart view open with SmartNav as the navigator;
                // elsewhere none is passed.
                OpenItem(mt.Ref, InSmart(node) ? SmartNav : null);
                break;
            case PartTag pt:
                OpenItem(pt.Ref, InSmart(node) ? SmartNav : null);
                break;
            case SmartTag:
                if (node.IsExpanded)
                    node.Collapse();
                else
                    node.Expand();
                break;
            case ThreadTag tt:
                {
                    // A thread opens its last message, Messages[^1].
                    OpenItem(new MessageRef(tt.State, tt.Folder, tt.Messages[^1]), null);
                    break;
                }
            case AccountTag or FolderTag or RssRootTag or RssFeedTag or RssTrashTag or RssGroupTag:
                if (node.IsExpanded)
                    node.Collapse();
                else
                    node.Expand();
                break;
            case RssItemTag ri:
                OpenRssItem(ri.Feed, ri.Item, ri.InTrash);
                break;
        }
    }
}
