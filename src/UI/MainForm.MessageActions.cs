/*
 * Implements the main form's message actions: changing the read, flagged and answered marks,
 * deleting, moving and spam handling. Each action first updates the in-memory folder model and
 * `MessageCache`, refreshes the tree texts and only then calls the server through `Mail`, so the
 * list reacts at once. Selections that span folders are split by (state, folder), and the core
 * methods then work on one folder at a time, with `SameFolder` as the gate. On a failed server
 * delete or move, the code logs the error, shows it and resyncs the folder instead of rolling
 * back. The `ProtectFlagged` and `RememberSenderFolder` settings change how deleting and moving
 * behave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI
{
    public sealed partial class MainForm : BaseForm, IMessageNavigator
    {
        /// <summary>
        /// Works only on non-local folders, grouped by account state and folder. Each message is
        /// read through `Resolve`, and any already in the requested state is skipped, so only real
        /// changes reach the unread counter and the server. Any flag other than `Seen` or `Flagged`
        /// is treated as `Answered`. Example: with `Unread` at 3, marking two unread messages as
        /// read leaves 1; the counter is clamped at 0.
        /// </summary>
        private async Task SetFlagAsync(IReadOnlyList<MessageRef> refs, MailFlag flag, bool on, bool quiet)
        {
            foreach (var b in refs.Where(r => !r.Folder.IsLocal).GroupBy(r => (r.State, r.Folder)))
            {
                var (st, f) = b.Key;
                var uids = new List<uint>();
                foreach (var r in b)
                {
                    var m = Resolve(r);
                    var cur = flag == MailFlag.Seen ? m.Seen : flag == MailFlag.Flagged ? m.Flagged : m.Answered;
                    if (cur == on) continue;
                    switch (flag)
                    {
                        case MailFlag.Seen: m.Seen = on; f.Unread = Math.Max(0, f.Unread + (on ? -1 : 1)); break;
                        case MailFlag.Flagged: m.Flagged = on; break;
                        default: m.Answered = on; break;
                    }
                    // `Resolve` may return a different instance from the one held in the ref, so
                    // all three marks are copied back to keep both objects in agreement.
                    if (!ReferenceEquals(r.Message, m)) { r.Message.Seen = m.Seen; r.Message.Flagged = m.Flagged; r.Message.Answered = m.Answered; }
                    uids.Add(m.Uid);
                }
                // A group where nothing changed skips the cache save and the server call.
                if (uids.Count == 0) continue;
                RefreshFolderTexts(st, f);
                // The cache is saved before the server call, and nothing undoes the local change
                // if that call fails. With `quiet`, the failure is only logged; otherwise it is
                // logged and rethrown.
                MessageCache.SaveMessages(st.Account.Id, f);
                try { await Mail.SetFlagAsync(st.Account, f.FullName, uids, flag, on); }
                catch (Exception e) { Log.Error("Изменение отметки", e); if (!quiet) throw; }
            }
        }
        private void ToggleRead()
        {
            var refs = SelectedRefs();
            if (refs.Count == 0) return;
            // If any selected message is unread, the whole selection is marked read. Only when all
            // of them are already read are they marked unread.
            var seen = refs.Any(r => !Resolve(r).Seen);
            Ui.Run(this, () => SetSeenAsync(refs, seen, false));
        }

        private void ToggleFlag()
        {
            var refs = SelectedRefs();
            if (refs.Count == 0) return;
            // The selection is flagged only when none of it is flagged yet. If even one message is
            // flagged, all are unflagged.
            var on = !refs.Any(r => Resolve(r).Flagged);
            Ui.Run(this, async () => { await SetFlagAsync(refs, MailFlag.Flagged, on, false); Say(on ? "Письмо помечено" : "Пометка снята"); });
        }
        private void MarkFolderRead()
        {
            var (st, f) = CurrentContext();
            if (st == null || f == null || f.IsLocal) return;
            Ui.Run(this, async () =>
            {
                // The in-memory messages and the unread count are cleared before the server call,
                // so the tree shows the result immediately.
                foreach (var m in f.Messages) m.Seen = true;
                f.Unread = 0;
                RefreshFolderTexts(st, f);
                MessageCache.SaveMessages(st.Account.Id, f);
                await Mail.MarkAllReadAsync(st.Account, f.FullName);
                Say("Все письма в папке отмечены прочитанными");
            });
        }

        /// <summary>
        /// Removes messages from the folder model, the content cache and the tree, keeping the
        /// counters consistent. If the selected tree node is one of the removed messages under this
        /// folder, focus moves to the next surviving sibling. Failing that, it goes to the previous
        /// surviving sibling, then to a surviving parent other than the folder node, and finally to
        /// the folder node itself.
        /// </summary>
        private void RemoveLocally(AccountState st, FolderInfo f, IReadOnlyCollection<MessageRef> refs)
        {
            var uids = refs.Select(r => r.Message.Uid).ToHashSet();
            string? focusName = null;
            var node = FindFolderNode(st, f);
            var sel = tree.SelectedNode;
            // A node counts as removed only if it is a message node whose name yields, through
            // `UidOf`, one of the removed uids.
            bool IsRemoved(TreeNode x) => IsMessageNode(x) && x.Name is string n && uids.Contains(UidOf(n));
            if (node != null && sel != null && IsUnder(sel, node) && IsRemoved(sel))
            {
                var nx = sel.NextNode;
                while (nx != null && IsRemoved(nx)) nx = nx.NextNode;
                if (nx == null) { nx = sel.PrevNode; while (nx != null && IsRemoved(nx)) nx = nx.PrevNode; }
                if (nx == null && sel.Parent != null && sel.Parent != node && !IsRemoved(sel.Parent)) nx = sel.Parent;
                focusName = nx?.Name ?? node.Name;
            }
            // Unread removed messages must be counted before `RemoveAll`, because afterwards they
            // are gone.
            var unread = f.Messages.Count(m => uids.Contains(m.Uid) && !m.Seen);
            var removed = f.Messages.RemoveAll(m => uids.Contains(m.Uid));
            f.Total = Math.Max(0, f.Total - removed);
            f.Unread = Math.Max(0, f.Unread - unread);
            foreach (var u in uids) MessageCache.DeleteContent(st.Account.Id, f.FullName, u);
            MessageCache.SaveMessages(st.Account.Id, f);
            // The node is rebuilt only if its children were already populated; otherwise it is
            // left to load later.
            if (node?.Tag is FolderTag t && t.Populated) PopulateFolderNode(node, focusName);
            RefreshFolderTexts(st, f);
        }

        /// <summary>
        /// Returns null for an empty list or when the refs point to different folder objects
        /// (compared by reference). The state is taken from the first ref.
        /// </summary>
        private static (AccountState State, FolderInfo Folder)? SameFolder(IReadOnlyList<MessageRef> refs)
        {
            if (refs.Count == 0) return null;
            var st = refs[0].State; var f = refs[0].Folder;
            return refs.All(r => ReferenceEquals(r.Folder, f)) ? (st, f) : null;
        }

        /// <summary>
        /// This public entry always asks for confirmation where the rules in `DeleteCoreAsync` call
        /// for it.
        /// </summary>
        public Task<bool> DeleteAsync(IReadOnlyList<MessageRef> refs, IWin32Window? owner)
            => DeleteCoreAsync(refs, owner, confirmed: false);
        /// <summary>
        /// Handles a selection from several folders with one confirmation for everything. Each
        /// (state, folder) group then goes to `DeleteCoreAsync` with `confirmed` set, so no second
        /// prompt appears. The permanent-deletion warning is added if any message sits in a trash
        /// folder or in an account without one. The result is true only if every group succeeds.
        /// </summary>
        private async Task<bool> DeleteManyAsync(IReadOnlyList<MessageRef> refs, IWin32Window? owner)
        {
            var all = refs.Where(r => !r.Folder.IsLocal).ToList();
            if (AppSettings.Current.ProtectFlagged)
            {
                var flaggedCount = all.Count(r => Resolve(r).Flagged);
                all = all.Where(r => !Resolve(r).Flagged).ToList();
                if (all.Count == 0) { Sounds.Play(SoundEvent.Error); Say("Для удаления снимите метку с сообщения"); return false; }
                if (flaggedCount > 0) Say("Помеченные письма не будут удалены");
            }
            if (all.Count == 0) return false;
            var perm = all.Any(r => r.Folder.Kind == FolderKind.Trash || r.State.Folder(FolderKind.Trash) == null);
            if (!Ui.Confirm(owner, "Удалить " + Format.Letters(all.Count) + "?" +
                (perm ? " Письма из корзины будут удалены безвозвратно." : ""))) return false;
            var ok = true;
            foreach (var g in all.GroupBy(r => (r.State, r.Folder)).ToList())
                ok &= await DeleteCoreAsync(g.ToList(), owner, confirmed: true);
            return ok;
        }
        private async Task<bool> DeleteCoreAsync(IReadOnlyList<MessageRef> refs, IWin32Window? owner, bool confirmed)
        {
            // A mixed selection is passed to `DeleteManyAsync`, which calls back here with
            // single-folder groups, so the recursion ends. An empty list falls through to the next
            // line and returns false.
            if (refs.Count > 0 && SameFolder(refs) is null)
                return await DeleteManyAsync(refs, owner);
            if (SameFolder(refs) is not ({ } st, { } f)) return false;
            var subj = refs[0].Message.SubjectText;

            // A local folder holds outbox messages. Those with an `OutboxId` are deleted from the
            // outbox, and no server call is made.
            if (f.IsLocal)
            {
                if (!confirmed && !Ui.Confirm(owner, "Удалить неотправленное письмо «" + subj + "»?")) return false;
                foreach (var r in refs) if (r.Message.OutboxId != null) Outbox.Delete(st.Account.Id, r.Message.OutboxId);
                RefreshOutboxModel(st);
                var node = FindFolderNode(st, f);
                if (node?.Tag is FolderTag t && t.Populated) PopulateFolderNode(node);
                RefreshFolderTexts(st, f);
                // Speech replaces the sound only when `Sounds.Play` reports that it did not play.
                if (!Sounds.Play(SoundEvent.Delete)) Say("Удалено");
                return true;
            }
            if (AppSettings.Current.ProtectFlagged)
            {
                var flagged = refs.Where(x => Resolve(x).Flagged).ToList();
                if (flagged.Count > 0)
                {
                    // If every selected message is flagged, nothing is deleted. Otherwise the
                    // flagged ones are dropped, and the subject is retaken from the first
                    // remaining message.
                    if (flagged.Count == refs.Count) { Sounds.Play(SoundEvent.Error); Say("Для удаления снимите метку с сообщения"); return false; }
                    refs = refs.Where(x => !Resolve(x).Flagged).ToList();
                    Say("Помеченные письма не будут удалены"); subj = refs[0].Message.SubjectText;
                }
            }
            var trash = st.Folder(FolderKind.Trash);
            // Deletion is permanent when the account has no trash folder or when the messages are
            // already in the trash.
            var permanent = trash == null || f.Kind == FolderKind.Trash;
            var what = refs.Count == 1 ? "письмо «" + subj + "»" : Format.Letters(refs.Count);
            // Permanent deletion always asks. A move to the trash asks only if `ConfirmDelete` is
            // set or more than one message is selected. Example: one message, a trash folder
            // exists and `ConfirmDelete` is off, so there is no prompt.
            if (!confirmed)
            {
                if (permanent)
                {
                    if (!Ui.Confirm(owner, "Удалить " + what + " безвозвратно?")) return false;
                }
                else if (AppSettings.Current.ConfirmDelete || refs.Count > 1)   // одиночное — без вопроса
                {
                    if (!Ui.Confirm(owner, "Удалить " + what + "?")) return false;
                }
            }

            var uids = refs.Select(r => r.Message.Uid).ToList();
            // The local removal and sound happen before the server call, so the uids are collected
            // first for that call.
            RemoveLocally(st, f, refs);
            if (!Sounds.Play(SoundEvent.Delete)) Say("Удалено");

            try
            {
                if (permanent) await Mail.DeletePermanentlyAsync(st.Account, f.FullName, uids);
                else
                {
                    await Mail.MoveAsync(st.Account, f.FullName, uids, trash!.FullName);
                    trash.Dirty = true;
                    // The trash total is raised by the number of moved uids, and the folder is
                    // marked `Dirty`, so its text reflects the new messages before any sync.
                    trash.Total += uids.Count;
                    RefreshFolderTexts(st, trash);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Удаление", e);
                Ui.Error(owner, "Не удалось удалить письмо. " + MailManager.FriendlyError(e));
                // The messages were already removed locally, so the folder is resynced to bring
                // the view back in line with the server.
                await SyncFolderSafeAsync(st, f);
                return false;
            }
        }
        /// <summary>
        /// `serverOnly` holds uids found only on the server; they are merged with the local uids
        /// without duplicates. Because those messages are not in `f.Messages`, `RemoveLocally` does
        /// not count them, so `Total` is lowered for them separately. Example: 3 local refs and 2
        /// server-only uids lower `Total` by 3 and then by 2, and the target's `Total` rises by 5.
        /// An empty `doneText` suppresses the spoken fallback.
        /// </summary>
        private async Task<bool> MoveCoreAsync(AccountState st, FolderInfo f, IReadOnlyList<MessageRef> refs,
            FolderInfo target, IWin32Window? owner, SoundEvent sound, string doneText,
            IReadOnlyCollection<uint>? serverOnly = null)
        {
            var uids = refs.Select(r => r.Message.Uid).ToList();
            if (serverOnly != null) uids = uids.Concat(serverOnly).Distinct().ToList();
            RemoveLocally(st, f, refs);
            if (serverOnly != null && serverOnly.Count > 0) { f.Total = Math.Max(0, f.Total - serverOnly.Count); RefreshFolderTexts(st, f); }
            if (!Sounds.Play(sound) && doneText.Length > 0) Say(doneText);
            try
            {
                await Mail.MoveAsync(st.Account, f.FullName, uids, target.FullName);
                target.Dirty = true;
                target.Total += uids.Count;
                RefreshFolderTexts(st, target);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Перемещение", e);
                Ui.Error(owner, "Не удалось переместить письмо. " + MailManager.FriendlyError(e));
                await SyncFolderSafeAsync(st, f);
                return false;
            }
        }
        /// <summary>
        /// A mixed selection is handled per (state, folder) group, and the result is true if any
        /// group succeeded. Messages in the junk folder go back to the inbox; if the account has no
        /// inbox, the method returns false without a message. All other messages go to junk.
        /// </summary>
        public async Task<bool> SpamAsync(IReadOnlyList<MessageRef> refs, IWin32Window? owner)
        {
            if (refs.Count > 0 && SameFolder(refs) is null)
            {
                var any = false;
                foreach (var g in refs.GroupBy(r => (r.State, r.Folder)).ToList())
                    any |= await SpamAsync(g.ToList(), owner);
                return any;
            }
            if (SameFolder(refs) is not ({ } st, { } f) || f.IsLocal) return false;
            if (f.Kind == FolderKind.Junk)
            {
                var inbox = st.Folder(FolderKind.Inbox);
                if (inbox == null) return false;
                return await MoveCoreAsync(st, f, refs, inbox, owner, SoundEvent.Move, "Перемещено во входящие");
            }
            var junk = st.Folder(FolderKind.Junk);
            if (junk == null) { Ui.Error(owner, "В этом ящике не найдена папка «Спам»."); return false; }
            return await MoveCoreAsync(st, f, refs, junk, owner, SoundEvent.Spam, "Перемещено в спам");
        }

        public async Task<bool> MoveAsync(IReadOnlyList<MessageRef> refs, IWin32Window? owner)
        {
            if (refs.Count > 0 && SameFolder(refs) is null)
                return await MoveManyAsync(refs, owner);
            if (SameFolder(refs) is not ({ } st, { } f) || f.IsLocal) return false;
            // Offers every non-local folder of the account except the current one, in the order
            // given by `Ordered`.
            var targets = Ordered(st).Where(x => !x.IsLocal && !ReferenceEquals(x, f)).ToList();
            if (targets.Count == 0) { Say("Нет других папок"); return false; }
            var pick = ChoiceDialog.Choose(owner, "Переместить письмо", "Папка",
                targets.Select(x => x.DisplayName).ToList());
            if (pick == null) return false;
            var target = targets[pick.Value];
            if (!AppSettings.Current.RememberSenderFolder)
                return await MoveCoreAsync(st, f, refs, target, owner, SoundEvent.Move, "Перемещено в папку " + target.DisplayName);

            // Sender addresses are trimmed, empty ones are dropped, and duplicates are removed
            // ignoring case. The lowercase keys pull in other messages in this folder from the
            // same senders that are not already selected.
            var senders = refs.Select(x => x.Message.FromAddress.Trim()).Where(a => a.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var keys = senders.Select(a => a.ToLowerInvariant()).ToHashSet();
            var all = refs.ToList();
            foreach (var m in f.Messages)
                if (keys.Contains(m.FromAddress.Trim().ToLowerInvariant()) && all.All(x => x.Message.Uid != m.Uid))
                    all.Add(new MessageRef(st, f, m));
            var serverOnly = new List<uint>();
            if (senders.Count > 0)
            {
                Say("Поиск писем отправителя");
                try
                {
                    // Also finds messages from those senders on the server that are not loaded
                    // locally. If this search fails, it is only logged, and the move goes ahead
                    // with the local messages.
                    var found = await Mail.FindFromAsync(st.Account, f.FullName, senders);
                    var local = all.Select(x => x.Message.Uid).ToHashSet();
                    serverOnly = found.Where(u => !local.Contains(u)).ToList();
                }
                catch (Exception e) { Log.Error("Поиск писем отправителя", e); }
            }
            // The count includes server-only messages for the announcement. `doneText` is empty so
            // that `RememberSenders` does the speaking.
            var count = all.Count + serverOnly.Count;
            var ok = await MoveCoreAsync(st, f, all, target, owner, SoundEvent.Move, "", serverOnly);
            if (ok) RememberSenders(st, senders, target, count);
            return ok;
        }

        /// <summary>
        /// Only messages from a single account can be moved together. The target list includes the
        /// source folders, and groups already in the target are skipped. `moved` counts only
        /// messages in groups whose move succeeded, while `ok` turns false if any group fails.
        /// </summary>
        private async Task<bool> MoveManyAsync(IReadOnlyList<MessageRef> refs, IWin32Window? owner)
        {
            var items = refs.Where(r => !r.Folder.IsLocal).ToList();
            if (items.Count == 0) return false;
            if (items.Select(r => r.State).Distinct().Count() > 1)
            { Ui.Info(owner, "Переместить сразу можно только письма одного ящика. Выделите письма одного ящика."); return false; }
            var st = items[0].State;
            var targets = Ordered(st).Where(x => !x.IsLocal).ToList();
            var pick = ChoiceDialog.Choose(owner, "Переместить письма", "Папка",
                targets.Select(x => x.DisplayName).ToList());
            if (pick == null) return false;
            var target = targets[pick.Value];
            var ok = true;
            var moved = 0;
            foreach (var g in items.GroupBy(r => r.Folder).Where(g => !ReferenceEquals(g.Key, target)).ToList())
            {
                var part = g.ToList();
                if (await MoveCoreAsync(st, g.Key, part, target, owner, SoundEvent.Move, ""))
                    moved += part.Count;
                else
                    ok = false;
            }
            if (AppSettings.Current.RememberSenderFolder && moved > 0)
            {
                var senders = items.Select(x => x.Message.FromAddress.Trim()).Where(a => a.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                RememberSenders(st, senders, target, moved);
            }
            else Say($"Перемещено писем: {moved}, папка {target.DisplayName}");
            return ok;
        }

        /// <summary>
        /// Moving to the inbox removes each sender's rule; moving anywhere else records the target
        /// folder for each sender, and the rules are then saved. With no senders, it only announces
        /// the move and saves nothing.
        /// </summary>
        private void RememberSenders(AccountState st, IReadOnlyList<string> senders, FolderInfo target, int moved)
        {
            if (senders.Count == 0) { Say("Перемещено в папку " + target.DisplayName); return; }
            var toInbox = target.Kind == FolderKind.Inbox;
            foreach (var a in senders)
                if (toInbox) SenderFolders.Forget(st.Account.Id, a);
                else SenderFolders.Remember(st.Account.Id, a, target.FullName, target.DisplayName);
            SenderFolders.Save();
            var whom = senders.Count == 1 ? "от " + senders[0] : "от этих отправителей";
            var mailText = moved == 1 ? "Перемещено одно письмо" : "Перемещено писем: " + moved;
            Say(toInbox
                ? $"{mailText} во входящие. Письма {whom} больше не будут перемещаться автоматически"
                : $"{mailText} в папку {target.DisplayName}. Новые письма {whom} будут перемещаться в эту папку");
        }
    }
}
