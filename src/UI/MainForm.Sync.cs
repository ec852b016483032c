/*
 * Checks mail folders against the server, keeps the local message cache in step, and tells the
 * user about new mail by sound, speech or a tray balloon. SyncFolderAsync does one folder: it
 * fetches a fresh window from the server, merges it with cached older pages, trims the Inbox to
 * the offline limit, then saves and redraws. RefreshAllAsync and RefreshAccountAsync run accounts
 * through RefreshAccountCoreAsync and add up the new-mail counts. The shared arrived list is
 * cleared before each check, filled by NoteArrived and read by NewMailText to build the
 * announcement. The same part also handles creating and deleting folders, the per-folder sync
 * switch, sending the outbox, and loading message content and attachments.
 */
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI;

public sealed partial class MainForm : BaseForm, IMessageNavigator
{
    /// <summary>
    /// Returns how many new unseen messages to announce. It returns 0 for local folders, for
    /// folders with sync turned off and for folders that do not count as new mail. Arrivals are
    /// counted only when the folder already had a baseline and UIDVALIDITY is unchanged, so a first
    /// sync never reports the whole folder as new.
    /// </summary>
    private async Task<int> SyncFolderAsync(AccountState st, FolderInfo f)
    {
        // A local folder (the outbox) is rebuilt from disk, and the server is never contacted for
        // it.
        if (f.IsLocal)
        {
            RefreshOutboxModel(st);
            UpdateFolderView(st, f);
            return 0;
        }

        // Синхронизация папки отключена — читаем кэшированное содержимое, сервер не трогаем.
        if (st.Account.SyncDisabled(f.FullName))
        {
            RefreshFolderTexts(st, f);
            return 0;
        }

        // This is the highest UID known before the sync, and anything above it is an arrival.
        // Example: cached UIDs 10..50 give oldMax 50, and if the server now returns 51 and 52
        // unseen, added is 2.
        uint oldMax = f.Messages.Count > 0 ? f.Messages.Max(m => m.Uid) : 0;
        bool baseline = f.HasBaseline;
        uint oldValidity = f.UidValidity;
        var settings = AppSettings.Current;
        // The offline limit applies only to the Inbox and only when it is positive.
        bool limited = settings.OfflineLimit > 0 && f.Kind == FolderKind.Inbox;

        if (limited && settings.DeleteOldOnServer)
        {
            // Удаляем с сервера письма, которых не будет на диске, чтобы при следующем входе
            // не возвращать их из прошлого.
            try
            {
                var trash = st.Folder(FolderKind.Trash);
                int moved = await Mail.KeepNewestOnServerAsync(st.Account, f.FullName, settings.OfflineLimit,
                    trash?.FullName, settings.ProtectFlagged);
                // Trash is marked dirty so its contents are fetched again later.
                if (moved > 0 && trash != null) trash.Dirty = true;
            }
            catch (Exception ex) { Log.Error("Удаление старых писем на сервере", ex); }
        }

        int pageSize = settings.MessagesPerFolder;
        // Если пользователь догружал следующие страницы, догружаем все загруженные письма,
        // а не только последние MessagesPerFolder.
        bool pagesLoaded = f.Messages.Count > pageSize;
        // pagesLoaded example: with pageSize 100 and 250 cached messages it is true, so the server
        // sync is asked to cover every loaded message.
        var result = await Mail.SyncFolderAsync(st.Account, f.FullName, pageSize, pagesLoaded);

        int added = 0;
        if (baseline && result.UidValidity == oldValidity)
        {
            // Only unseen messages above oldMax count, so mail already read in another client is
            // not announced.
            var fresh = result.Messages.Where(m => m.Uid > oldMax && !m.Seen).ToList();
            added = fresh.Count;
            if (f.CountsAsNewMail) NoteArrived(st, fresh);
        }
        // A changed UIDVALIDITY makes the old UIDs meaningless, so cached bodies are dropped. An
        // oldValidity of 0 means no value was known before, and then nothing is cleared.
        if (oldValidity != 0 && result.UidValidity != oldValidity)
            MessageCache.ClearFolderContent(st.Account.Id, f.FullName);

        var list = result.Messages;
        // Cached pages are merged only when UIDVALIDITY is unchanged, because otherwise the old
        // UIDs would point at different messages.
        if (pagesLoaded && result.UidValidity == oldValidity && list.Count > 0)
        {
            // Не теряем незагруженные страницы: объединяем свежее окно с уже кэшированными письмами.
            // Но только те, что действительно есть на сервере: если сверка UID показала, что какого-то
            // уже удалили в другом клиенте, оно не должно вернуться из кэша как призрак.
            uint minFresh = list.Min(m => m.Uid);
            // Older cached messages below the fresh window are kept if they still appear in
            // AllUids, or all of them when AllUids is null. Example: fresh UIDs 200..300 plus
            // cached 1..300 give cached 1..199 that are still on the server, followed by the fresh
            // window.
            list = f.Messages.Where(m => m.Uid < minFresh
                                         && (result.AllUids == null || result.AllUids.Contains(m.Uid)))
                       .Concat(list)
                       .ToList();
        }

        // Keeps the newest messages by date, with ties broken by the higher UID. When
        // ProtectFlagged is on, flagged messages are added to the kept set as well, so the final
        // count can exceed OfflineLimit.
        if (limited && list.Count > settings.OfflineLimit)
        {
            var keep = list.OrderByDescending(m => m.Date).ThenByDescending(m => m.Uid)
                           .Take(settings.OfflineLimit)
                           .Select(m => m.Uid).ToHashSet();
            if (settings.ProtectFlagged)
                foreach (var m in list.Where(m => m.Flagged)) keep.Add(m.Uid);

            foreach (var m in list.Where(m => !keep.Contains(m.Uid)))
            {
                // Removes the cached body and the attachment directory of each trimmed message. A
                // failure while deleting the directory is ignored so the sync goes on.
                MessageCache.DeleteContent(st.Account.Id, f.FullName, m.Uid);
                try
                {
                    var dir = MessageCache.AttachmentDir(st.Account.Id, f.FullName, m.Uid);
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                }
                catch { }
            }
            list = list.Where(m => keep.Contains(m.Uid)).ToList();
        }

        // The new state is committed before saving, and setting HasBaseline lets the next sync
        // count arrivals.
        f.Messages = list;
        f.Total = result.Total;
        f.Unread = result.Unread;
        f.UidValidity = result.UidValidity;
        f.HasBaseline = f.Synced = true;
        f.Dirty = false;
        MessageCache.SaveMessages(st.Account.Id, f);
        UpdateFolderView(st, f);

        // Sender-folder rules run on every Inbox message above oldMax, seen or not, and their
        // returned count is added to added.
        if (f.Kind == FolderKind.Inbox && baseline && result.UidValidity == oldValidity
            && SenderFolders.All.Count > 0)
        {
            var freshInbox = f.Messages.Where(m => m.Uid > oldMax).ToList();
            added += await ApplySenderFoldersAsync(st, f, freshInbox);
        }
        // The sum is clamped at zero, and folders that do not count as new mail always report 0.
        return f.CountsAsNewMail ? Math.Max(0, added) : 0;
    }

    /// <summary>
    /// Wrapper for calls that are not awaited. A failure is logged, stored in st.Error and shown in
    /// the status bar with an error sound.
    /// </summary>
    private async Task SyncFolderSafeAsync(AccountState st, FolderInfo f)
    {
        try { await SyncFolderAsync(st, f); }
        catch (Exception ex)
        {
            Log.Error("Синхронизация папки", ex);
            st.Error = MailManager.FriendlyError(ex);
            SetStatus(st.Account.Email + ": " + st.Error);
            Sounds.Play(SoundEvent.Error);
        }
    }

    private async Task RefreshAccountAsync(AccountState st, bool manual)
    {
        // Skipped while the account is still loading.
        if (st.Loading) return;
        try
        {
            // arrived is cleared so the announcement covers only this run.
            arrived.Clear();
            int total = await RefreshAccountCoreAsync(st);
            ReportNew(total, manual, new[] { st.Account });
        }
        catch (Exception)
        {
            Sounds.Play(SoundEvent.Error);
            // The message shown is whatever st.Error holds after RefreshAccountCoreAsync threw.
            SetStatus(st.Account.Email + ": " + st.Error);
            if (manual) Say(st.Account.Email + ": " + st.Error);
        }
    }

    public async Task RefreshAllAsync(bool manual)
    {
        // The refreshing flag stops checks from overlapping, and the finally block resets it even
        // when a check fails.
        if (refreshing)
        {
            if (manual) Say("Проверка почты уже выполняется");
            return;
        }
        // With no mail accounts, only the RSS feeds are updated, if that option is on.
        if (states.Count == 0)
        {
            if (AppSettings.Current.RssWithMail && RssStore.Feeds.Count > 0)
                ReportNewRss(await UpdateFeedsAsync(RssStore.Feeds, manual));
            else if (manual) Say("Нет почтовых ящиков");
            return;
        }
        refreshing = true;
        SetStatus("Проверка почты…");
        if (manual) Say("Проверка почты");
        arrived.Clear();

        int total = 0;
        var errors = new List<string>();
        var withNew = new List<Account>();
        try
        {
            // Loops over a snapshot of states, so the collection can change during the awaits
            // without breaking the loop.
            foreach (var st in states.ToList())
            {
                // Disabled accounts and accounts that are still loading are skipped.
                if (!st.Account.Enabled || st.Loading) continue;
                try
                {
                    int newCount = await RefreshAccountCoreAsync(st);
                    total += newCount;
                    if (newCount > 0) withNew.Add(st.Account);
                }
                catch (Exception) { errors.Add(st.Account.Email + ": " + st.Error); }
            }
        }
        finally
        {
            refreshing = false;
            lastCheck = DateTime.Now;
        }

        string text = $"Последняя проверка в {lastCheck:HH:mm}. " +
                      (total > 0 ? $"Новых писем: {total}." : "Новых писем нет.");
        if (errors.Count > 0) text += " Ошибки: " + string.Join("; ", errors);
        SetStatus(text);
        if (errors.Count > 0)
        {
            Sounds.Play(SoundEvent.Error);
            if (manual) Say("Ошибка проверки. " + string.Join(". ", errors));
        }
        // When there were errors, manual is passed as false so a "no new mail" sound does not
        // follow the error report.
        ReportNew(total, manual && errors.Count == 0, withNew);

        if (AppSettings.Current.RssWithMail && RssStore.Feeds.Count > 0)
            ReportNewRss(await UpdateFeedsAsync(RssStore.Feeds, false));
    }

    private void ReportNewRss(int count)
    {
        if (count <= 0) return;
        string text = "Новых записей в RSS-лентах: " + count;
        if (AppSettings.Current.AnnounceNewMail)
        {
            // active means the form is visible and the app is in the foreground. SayAnywhere is
            // tried first, Say is used only when that fails and the app is active, and a balloon
            // is shown when it is not active.
            bool active = Visible && Announcer.AppIsActive;
            if (!Announcer.SayAnywhere(text) && active) Say(text);
            if (!active) ShowToast(text);
        }
    }

    /// <summary>Запоминает только что доставленные письма (по Message-ID), чтобы озвучить их.</summary>
    private void NoteArrived(AccountState st, IEnumerable<MessageInfo> messages)
    {
        // A message is added once per account. A duplicate is one with the same Message-ID, or
        // with the same sender address, subject and date. When m.MessageId is null, only the
        // second test can match.
        foreach (var m in messages)
            if (!arrived.Any(x => x.account == st.Account
                && ((m.MessageId != null && x.message.MessageId == m.MessageId)
                    || (x.message.FromAddress == m.FromAddress && x.message.Subject == m.Subject && x.message.Date == m.Date))))
                arrived.Add((st.Account, m));
    }

    /// <summary>Текст объявления о новой почте: отправитель и тема, если пришло одно письмо.</summary>
    private string NewMailText(int count)
    {
        var items = arrived.ToList();
        if (items.Count == 0) return "Новых писем: " + count;
        // The mailbox name is added when the arrivals span several accounts or more than one
        // account is configured.
        bool multi = items.Select(x => x.account).Distinct().Count() > 1 || AccountStore.Accounts.Count > 1;
        if (count == 1 || items.Count == 1)
        {
            // Uses the last arrived item. Example: count 3 with one noted item gives "Новых писем:
            // 3." followed by that message's sender and subject.
            var (acc, m) = items[^1];
            string text = "Новое письмо от " + m.Sender + ": " + m.SubjectText;
            if (multi) text += ". Ящик " + acc;
            return count > 1 ? $"Новых писем: {count}. {text}" : text;
        }
        // Senders are made distinct ignoring case, and empty names are skipped. Example: five
        // senders give the first three names plus "и другие".
        var senders = items.Select(x => x.message.Sender).Where(x => x.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        string who = string.Join(", ", senders.Take(3)) + (senders.Count > 3 ? " и другие" : "");
        return $"Новых писем: {count}. От: {who}";
    }

    private void ReportNew(int count, bool manual, IEnumerable<Account>? accounts = null)
    {
        if (count > 0)
        {
            var accs = accounts?.ToList() ?? new List<Account>();
            // Plays one sound per account with new mail, or the generic new-mail sound when no
            // accounts are given.
            if (accs.Count > 0) Sounds.PlaySequence(accs.Select(Sounds.ResolveAccount));
            else Sounds.Play(SoundEvent.NewMail);
            string text = NewMailText(count);
            // With announcements off, only a balloon is shown, and only while the form is hidden.
            if (!AppSettings.Current.AnnounceNewMail)
            {
                if (!Visible) ShowToast(text);
                return;
            }
            bool active = Visible && Announcer.AppIsActive;
            if (!Announcer.SayAnywhere(text) && active) Say(text);
            if (!active) ShowToast(text);
        }
        else if (manual)
        {
            Sounds.Play(SoundEvent.NoNewMail);
            Say("Новых писем нет");
        }
    }

    /// <summary>
    /// Shows the tray icon so the balloon can appear. If the icon was hidden before, a 10-second
    /// timer hides it again, but only while the form is visible. Any earlier timer is disposed so
    /// only one is pending.
    /// </summary>
    private void ShowToast(string text)
    {
        try
        {
            bool wasVisible = tray.Visible;
            tray.Visible = true;
            tray.ShowBalloonTip(5000, Ui.AppName, text, ToolTipIcon.Info);
            if (wasVisible) return;
            toastTimer?.Dispose();
            toastTimer = new Timer { Interval = 10000 };
            toastTimer.Tick += (_, _) =>
            {
                toastTimer?.Stop();
                if (Visible && tray.Visible) tray.Visible = false;
            };
            toastTimer.Start();
        }
        catch (Exception ex) { Log.Error("Уведомление", ex); }
    }

    // ---- folders ----

    private void CreateFolder(AccountState st)
    {
        var input = InputDialog.Ask(this, "Новая папка в ящике " + st.Account.Email, ("Название папки (&N)", "", false));
        if (input == null) return;
        string name = input[0].Trim();
        if (name.Length == 0) { Say("Название не введено"); return; }
        // Duplicate names are checked against display names, ignoring case.
        if (st.Folders.Any(f => string.Equals(f.DisplayName, name, StringComparison.CurrentCultureIgnoreCase)))
        { Ui.Error(this, $"Папка «{name}» уже есть."); return; }

        Ui.Run(this, async () =>
        {
            await new CreateFolderJob(this, st, name).RunAsync();
            Sounds.Play(SoundEvent.FolderCreated);
        });
    }

    private void DeleteFolder(AccountState st, FolderInfo f)
    {
        // Only remote folders of kind Other can be deleted, and system and local folders are
        // refused.
        if (f.IsLocal || f.Kind != FolderKind.Other)
        {
            Ui.Info(this, $"«{f.DisplayName}» — системная папка ящика, её нельзя удалить.");
            return;
        }
        string deletionNote = f.Total > 0 ? $"Папка будет удалена с почтового сервера вместе со всеми письмами в ней ({Format.Letters(f.Total)}). " : "Папка будет удалена с почтового сервера. ";
        string warning = $"Удалить папку «{f.DisplayName}»?\r\n\r\n{deletionNote}Письма не попадут в корзину, и восстановить их будет нельзя.\r\n\r\nЕсли письма нужны, сначала переместите их в другую папку.";
        // No is the default button, so pressing Enter does not delete.
        if (MessageBox.Show(this, warning, "Удаление папки", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        Ui.Run(this, async () =>
        {
            await Mail.DeleteFolderAsync(st.Account, f.FullName);
            // The order matters: delete on the server, drop the cached bodies, move the selection
            // to the account node, then refresh the account, which rebuilds the tree.
            MessageCache.ClearFolderContent(st.Account.Id, f.FullName);
            // Если удаляли выбранную папку, сдвигаемся на узел ящика: дерево перестраивается.
            var accNode = FindAccountNode(st);
            if (accNode != null) tree.SelectedNode = accNode;
            await RefreshAccountCoreAsync(st);
            Sounds.Play(SoundEvent.Delete);
            Say($"Папка «{f.DisplayName}» удалена");
        });
    }

    // ---- per-folder sync switch ----

    /// <summary>
    /// Включает/отключает синхронизацию папки с сервером для настроенного ящика. Флаг
    /// сохраняется, так что действие переживает перезапуск программы.
    /// </summary>
    public void ToggleFolderSync(AccountState st, FolderInfo f)
    {
        var acc = st.Account;
        // The list is created on first use.
        acc.NoSyncFolders ??= [];
        bool nowDisabled = !acc.SyncDisabled(f.FullName);
        if (nowDisabled) acc.NoSyncFolders.Add(f.FullName);
        else acc.NoSyncFolders.Remove(f.FullName);
        // st.Account может быть копией сохранённого ящика, поэтому сохраняем флаг в основную запись.
        var stored = AccountStore.Find(acc.Id);
        if (stored != null && !ReferenceEquals(stored, acc))
            stored.NoSyncFolders = new(acc.NoSyncFolders);
        AccountStore.Save();

        RefreshFolderTexts(st, f);
        // Если узел папки уже заполнен, а писем в ней нет, заполняем его заново;
        // после включения синхронизации сразу проверяем сервер.
        var node = FindFolderNode(st, f);
        // A node that was already filled but now has no messages is filled again to reflect the
        // new state. When sync is turned back on, the second check starts a server sync that is
        // not awaited.
        if (node?.Tag is FolderTag ft && ft.Populated && f.Messages.Count == 0)
            PopulateFolderNode(node, null);
        Say(nowDisabled ? "Синхронизация папки отключена" : "Синхронизация папки включена");
        if (!nowDisabled && node?.Tag is FolderTag ft2 && ft2.Populated) _ = SyncFolderSafeAsync(st, f);
    }

    private void RefreshCurrentFolder()
    {
        // For a smart-folder node, all accounts are refreshed instead of one folder.
        if (tree.SelectedNode?.Tag is SmartTag) { _ = RefreshAllAsync(true); return; }
        var (st, f) = CurrentContext();
        if (st == null || f == null) return;
        if (st.Account.SyncDisabled(f.FullName))
        {
            Say("Синхронизация папки отключена. Включить её можно в контекстном меню папки");
            return;
        }
        Ui.Run(this, async () =>
        {
            Say("Обновление папки " + f.DisplayName);
            // Makes sure the folder is loaded before the sync, and arrived is cleared so the
            // announcement covers only this folder.
            EnsureLoaded(st, f);
            arrived.Clear();
            int added = await SyncFolderAsync(st, f);
            ReportNew(added, true, new[] { st.Account });
        });
    }

    // ---- outbox ----

    private void RefreshOutboxModel(AccountState st)
    {
        var f = st.Folder(FolderKind.Outbox);
        if (f == null) return;
        // Rebuilds the outbox model from disk and sets HasBaseline directly, since this folder
        // never syncs with the server.
        f.Messages = Outbox.Load(st.Account.Id).Select(Outbox.ToInfo).ToList();
        f.Total = f.Messages.Count;
        f.HasBaseline = true;
    }

    private async Task SendOutboxAsync(AccountState st)
    {
        var items = Outbox.Load(st.Account.Id);
        if (items.Count == 0) return;
        int sent = 0;
        // Each item is sent on its own. A sent item is deleted from the outbox. A failed item
        // keeps its error text in LastError and is saved again, so it stays for the next attempt.
        foreach (var m in items)
        {
            try
            {
                await Mail.SendAsync(st.Account, m, st.Folder(FolderKind.Sent)?.FullName);
                Outbox.Delete(st.Account.Id, m.Id);
                sent++;
            }
            catch (Exception ex)
            {
                m.LastError = MailManager.FriendlyError(ex);
                Outbox.Save(m);
                Log.Error("Отправка из исходящих", ex);
            }
        }
        var f = st.Folder(FolderKind.Outbox);
        RefreshOutboxModel(st);
        if (f != null) UpdateFolderView(st, f);
        if (sent > 0)
        {
            Sounds.Play(SoundEvent.Send);
            Say("Отправлено из исходящих: " + Format.Letters(sent));
            var sentFolder = st.Folder(FolderKind.Sent);
            // Sent is marked dirty so the copies placed there are fetched later.
            if (sentFolder != null) sentFolder.Dirty = true;
        }
    }

    private void OpenOutboxItem(MessageRef r)
    {
        // An item without an OutboxId is reported as not found.
        var outgoing = r.Message.OutboxId != null ? Outbox.Get(r.State.Account.Id, r.Message.OutboxId) : null;
        if (outgoing == null) { Say("Письмо не найдено"); return; }
        if (!string.IsNullOrEmpty(outgoing.LastError))
            Ui.Info(this, "Письмо не было отправлено: " + outgoing.LastError);
        new ComposeForm(this, outgoing, false).Show();
    }

    // ---- IMessageNavigator ----

    public async Task<MessageContent> GetContentAsync(MessageRef r)
    {
        var acc = r.State.Account;
        var cached = MessageCache.LoadContent(acc.Id, r.Folder.FullName, r.Message.Uid);
        // The cache is tried first. If the stored render key is out of date, the content is
        // rendered again and written back before being returned.
        if (cached != null)
        {
            if (cached.RenderKey != MessageContent.CurrentRenderKey)
            {
                cached.Render(null);
                MessageCache.SaveContent(acc.Id, r.Folder.FullName, cached);
            }
            return cached;
        }
        var s = AppSettings.Current;
        string dir = MessageCache.AttachmentDir(acc.Id, r.Folder.FullName, r.Message.Uid);
        // A miss is fetched from the server and cached. Attachments that pass the auto-download
        // policy are then fetched in the background without being awaited.
        var content = await Mail.GetContentAsync(acc, r.Folder.FullName, r.Message.Uid,
            _ => false, dir);
        MessageCache.SaveContent(acc.Id, r.Folder.FullName, content);

        var auto = content.Attachments.Where(a => AttachmentPolicy.ShouldAutoDownload(a, s)).ToList();
        if (auto.Count > 0) _ = AutoDownloadAsync(r, content, auto);
        return content;
    }

    private async Task AutoDownloadAsync(MessageRef r, MessageContent content, List<AttachmentInfo> list)
    {
        foreach (var a in list)
        {
            // Each attachment is tried on its own, so one failure is logged and does not stop the
            // rest.
            try { await DownloadAttachmentAsync(r, a, content); }
            catch (Exception ex) { Log.Error("Автозагрузка вложения", ex); }
        }
    }

    public async Task<string> DownloadAttachmentAsync(MessageRef r, AttachmentInfo att, MessageContent content)
    {
        // The lock runs downloads one at a time. IsDownloaded is checked inside it, so an
        // auto-download and a user request for the same file fetch it only once. The content is
        // saved again to keep LocalPath.
        await attachmentLock.WaitAsync();
        try
        {
            if (att.IsDownloaded) return att.LocalPath!;
            var acc = r.State.Account;
            string dir = MessageCache.AttachmentDir(acc.Id, r.Folder.FullName, r.Message.Uid);
            string path = await Mail.DownloadAttachmentAsync(acc, r.Folder.FullName, r.Message.Uid, att, dir);
            att.LocalPath = path;
            MessageCache.SaveContent(acc.Id, r.Folder.FullName, content);
            return path;
        }
        finally { attachmentLock.Release(); }
    }

    /// <summary>
    /// quiet skips the spoken confirmation only; the flag is still set.
    /// </summary>
    public async Task SetSeenAsync(IReadOnlyList<MessageRef> refs, bool seen, bool quiet)
    {
        await SetFlagAsync(refs, MailFlag.Seen, seen, quiet);
        if (!quiet) Say(seen ? "Отмечено как прочитанное" : "Отмечено как непрочитанное");
    }
}
