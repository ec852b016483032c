/*
 * Turns the message tree's current selection into account, folder and message references, and
 * keeps a set of marked messages for bulk actions. Marks are string keys in `marks`, bound by
 * `markScope` to one folder or to the smart view. Moving to another scope drops them, and
 * MarkedRefs parses the keys back into live references. Helpers that act on a selection use the
 * marks only when the selected item is marked in the current scope. Neighbor and Select let a
 * message window step through messages in tree order.
 */
using DalteRix.Core;

namespace DalteRix.UI;

public sealed partial class MainForm : BaseForm, IMessageNavigator
{
    /// <summary>
    /// Outbox and drafts items have their own openers. Every other message opens in a MessageForm,
    /// using this form as navigator when none is given.
    /// </summary>
    private void OpenItem(MessageRef r, IMessageNavigator? navigator = null)
    {
        if (r.Folder.Kind == FolderKind.Outbox) { OpenOutboxItem(r); return; }
        if (r.Folder.Kind == FolderKind.Drafts) { OpenDraft(r); return; }
        OpenMessage(r, navigator ?? this);
    }

    public void OpenMessage(MessageRef r, IMessageNavigator navigator)
    {
        new MessageForm(this, r, navigator ?? this).Show();
    }

    /// <summary>
    /// An account node resolves to that account's inbox. With nothing selected, the first account's
    /// inbox is used.
    /// </summary>
    private (AccountState st, FolderInfo f) CurrentContext()
    {
        switch (tree.SelectedNode?.Tag)
        {
            case MessageTag m: return (m.Ref.State, m.Ref.Folder);
            case PartTag p: return (p.Ref.State, p.Ref.Folder);
            case ThreadTag t: return (t.State, t.Folder);
            case FolderTag f: return (f.State, f.Folder);
            case AccountTag a: return (a.State, a.State.Folder(FolderKind.Inbox));
            default:
                var first = states.FirstOrDefault();
                // With no accounts, first is null and both tuple items are null; the `!` only
                // silences nullability warnings.
                return (first!, first?.Folder(FolderKind.Inbox)!);
        }
    }

    private List<MessageRef> SelectedRefs()
    {
        // Marks win only while OnMarked holds. Selecting an unmarked message while others are
        // marked acts on that message alone.
        if (OnMarked()) return MarkedRefs();
        switch (tree.SelectedNode?.Tag)
        {
            case MessageTag m: return [m.Ref];
            case PartTag p: return [p.Ref];
            // A thread node expands into one reference per message in the thread.
            case ThreadTag t: return [.. t.Messages.Select(m => new MessageRef(t.State, t.Folder, m))];
            default: return [];
        }
    }

    private (AccountState st, FolderInfo f, List<MessageInfo> msgs)? CurrentMessages()
    {
        switch (tree.SelectedNode?.Tag)
        {
            case MessageTag m: return (m.Ref.State, m.Ref.Folder, [m.Ref.Message]);
            case PartTag p: return (p.Ref.State, p.Ref.Folder, [p.Ref.Message]);
            case ThreadTag t: return (t.State, t.Folder, t.Messages);
            default: return null;
        }
    }

    /// <summary>
    /// Every smart-view mark shares the single literal scope "smart", whatever folders the messages
    /// come from.
    /// </summary>
    private string MarkScopeOf(AccountState st, FolderInfo f)
        => InSmart(tree.SelectedNode) ? "smart" : FolderKey(st, f);

    /// <summary>
    /// True only when marks exist, the selection is in the same scope as the marks, and at least
    /// one selected message is marked.
    /// </summary>
    private bool OnMarked()
        => marks.Count > 0
           && CurrentMessages() is var cur && cur is not null
           && markScope == MarkScopeOf(cur.Value.st, cur.Value.f)
           && cur.Value.msgs.Any(m => marks.Contains(ItemKey(cur.Value.st, cur.Value.f, m)));

    private void RefreshMarkTexts(IEnumerable<MessageRef> refs)
    {
        // Grouping refreshes each affected folder once. The smart view is refreshed every time,
        // since it may show messages from any folder.
        foreach (var g in refs.GroupBy(r => (r.State, r.Folder)).ToList())
            RefreshFolderTexts(g.Key.State, g.Key.Folder);
        RefreshSmart();
    }

    private void ToggleMark()
    {
        var cur = CurrentMessages();
        if (cur is null || cur.Value.f.IsLocal) return;
        var scope = MarkScopeOf(cur.Value.st, cur.Value.f);
        if (markScope != scope) { ClearMarks(false); markScope = scope; }
        var keys = cur.Value.msgs.Select(m => ItemKey(cur.Value.st, cur.Value.f, m)).ToList();
        // A fully marked selection is unmarked; otherwise everything is marked. For a thread of 3
        // with 1 marked, allOn is false and all 3 end up marked.
        var allOn = keys.All(marks.Contains);
        foreach (var k in keys)
        {
            if (allOn) marks.Remove(k);
            else marks.Add(k);
        }
        RefreshMarkTexts(cur.Value.msgs.Select(m => new MessageRef(cur.Value.st, cur.Value.f, m)));
        Say((allOn ? "снято выделение" : "выделено") + (marks.Count > 0 ? $", всего выделено {marks.Count}" : ""));
    }

    private void MarkAll()
    {
        var cur = CurrentMessages();
        if (cur is null) return;
        var scope = MarkScopeOf(cur.Value.st, cur.Value.f);
        if (markScope != scope) { ClearMarks(false); markScope = scope; }
        // The smart scope marks what the smart view displays. A folder scope marks every message
        // in the folder.
        var refs = scope == "smart" ? SmartDisplayed()
            : [.. cur.Value.f.Messages.Select(m => new MessageRef(cur.Value.st, cur.Value.f, m))];
        foreach (var r in refs) marks.Add(ItemKey(r.State, r.Folder, r.Message));
        RefreshMarkTexts(refs);
        Say(scope == "smart" ? $"Выделены все письма умной папки: {marks.Count}" : $"Выделены все письма папки: {marks.Count}");
    }

    private void ClearMarks(bool announce)
    {
        if (marks.Count == 0) return;
        // References are collected before clearing so those rows can be redrawn without their mark
        // text.
        var refs = MarkedRefs();
        marks.Clear();
        RefreshMarkTexts(refs);
        if (announce) Say("Выделение снято");
    }

    private List<MessageRef> MarkedRefs()
    {
        List<MessageRef> list = new();
        foreach (var key in marks)
        {
            var a = key.IndexOf('|');
            var b = key.LastIndexOf('|');
            // Keys are read as account id before the first '|', uid after the last, and folder
            // name in between. Keys that fail to parse are skipped, as are keys whose account,
            // folder or message is no longer found.
            if (a < 0 || b <= a || !uint.TryParse(key[(b + 1)..], out var uid)) continue;
            var st = states.FirstOrDefault(x => x.Account.Id == key[..a]);
            var f = st?.Folders.FirstOrDefault(x => x.FullName == key[(a + 1)..b]);
            var m = f?.Messages.FirstOrDefault(x => x.Uid == uid);
            if (st is not null && f is not null && m is not null) list.Add(new MessageRef(st, f, m));
        }
        return list;
    }

    private void DeleteMarked()
    {
        var refs = MarkedRefs();
        if (refs.Count == 0) { ClearMarks(false); return; }
        // Flagged messages are never deleted. With 5 marked and 2 flagged, 3 are deleted and the
        // user hears that 2 are kept.
        var flagged = refs.Count(r => r.Message.Flagged);
        refs = [.. refs.Where(r => !r.Message.Flagged)];
        if (refs.Count == 0)
        {
            Sounds.Play(SoundEvent.Error);
            Say("Выделены только помеченные письма. Для удаления снимите метку с сообщения");
            return;
        }
        if (flagged > 0) Say($"Помеченные письма не будут удалены: {flagged}");
        // Marks are cleared only when DeleteAsync reports success, so they remain after a failed
        // delete.
        Ui.Run(this, async () => { if (await DeleteAsync(refs, this)) ClearMarks(false); });
    }

    /// <summary>
    /// A thread node stands for its last message.
    /// </summary>
    private MessageRef? SelectedSingle() => tree.SelectedNode?.Tag switch
    {
        MessageTag m => m.Ref,
        PartTag p => p.Ref,
        ThreadTag t => new MessageRef(t.State, t.Folder, t.Messages[^1]),
        _ => null,
    };

    private List<MessageInfo> DisplayOrder(AccountState st, FolderInfo f)
    {
        var fn = FindFolderNode(st, f);
        // A populated folder node gives the on-screen order, with thread members flattened in
        // place. Otherwise messages are sorted by date following the NewestFirst setting.
        if (fn?.Tag is FolderTag ft && ft.Populated)
        {
            var list = new List<MessageInfo>();
            foreach (TreeNode n in fn.Nodes)
            {
                if (n.Tag is MessageTag mt) list.Add(mt.Ref.Message);
                else if (n.Tag is ThreadTag th) list.AddRange(th.Messages);
            }
            return list;
        }
        return [.. (AppSettings.Current.NewestFirst ? f.Messages.OrderByDescending(m => m.Date) : f.Messages.OrderBy(m => m.Date))];
    }

    public MessageRef? Neighbor(MessageRef current, int direction)
    {
        var list = DisplayOrder(current.State, current.Folder);
        // Matching uses both Uid and OutboxId. If the message is missing, i is -1; the i < 0 check
        // stops direction +1 from wrongly returning index 0.
        var i = list.FindIndex(m => m.Uid == current.Message.Uid && m.OutboxId == current.Message.OutboxId);
        var j = i + direction;
        if (i < 0 || j < 0 || j >= list.Count) return null;
        return new MessageRef(current.State, current.Folder, list[j]);
    }

    public void Select(MessageRef r)
    {
        var fn = FindFolderNode(r.State, r.Folder);
        // Only populated folder nodes can be searched. The key search includes thread children,
        // and a message's thread is expanded so the node can be selected.
        if (fn is null || fn.Tag is not FolderTag { Populated: true }) return;
        var node = fn.Nodes.Find(KeyOf(r.Message), true).FirstOrDefault();
        if (node is null) return;
        if (node.Parent is not null && node.Parent != fn) node.Parent.Expand();
        tree.SelectedNode = node;
    }

    /// <summary>
    /// Returns the folder's current instance of the message when it is still listed, else the
    /// reference's own copy.
    /// </summary>
    private static MessageInfo Resolve(MessageRef r) =>
        r.Folder.Messages.FirstOrDefault(m => m.Uid == r.Message.Uid && m.OutboxId == r.Message.OutboxId)
        ?? r.Message;

    private void FocusFirstMenuItem()
    {
        // Acts only while the context menu is open and no item is already selected. It then
        // selects the first enabled, available menu item and speaks its text.
        if (!context.Visible) return;
        if (context.Items.Cast<ToolStripItem>().Any(i => i.Selected)) return;
        var first = context.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Enabled && i.Available);
        if (first is null) return;
        first.Select();
        Say(first.Text ?? "");
    }
}
