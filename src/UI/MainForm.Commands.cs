/*
 * Handles the main window's mail commands. It routes newly arrived inbox messages into per-sender
 * folders, empties a folder into the trash, off the server or out of the local outbox, and opens
 * compose windows for new messages, replies, forwards and drafts. It also reacts to account and
 * settings changes, checks for updates and hides to or restores from the tray. After each server
 * operation through Mail, the local FolderInfo model (Messages, Total, Unread, Dirty) is adjusted
 * by hand, saved through MessageCache and the tree texts are refreshed. Every compose path builds
 * an OutgoingMessage around the account's signature block and shows a ComposeForm.
 */
using DalteRix.Core;
using DalteRix.Mail;
using System.Text;

namespace DalteRix.UI;

public sealed partial class MainForm : BaseForm, IMessageNavigator
{
   #region Новые сообщения

   /// <summary>
   /// Returns the net change in the new-mail count caused by the moves. Unread messages leaving the
   /// inbox subtract, and unread messages landing in a counted target add back.
   /// </summary>
   async Task<int> ApplySenderFoldersAsync(AccountState st, FolderInfo inbox, IReadOnlyCollection<MessageInfo> arrived)
   {
      // Nothing to do when nothing arrived or no sender rules exist at all.
      if (arrived.Count == 0 || SenderFolders.All.Count == 0) return 0;

      // Each message is matched to a rule by account and sender address, and the rule's folder
      // name is resolved against this account's folder list. Missing folders, the inbox itself and
      // local folders are dropped, and the rest are grouped by destination so each folder gets a
      // single move call.
      var groups = arrived
         .Select(m => (m, f: SenderFolders.Find(st.Account.Id, m.FromAddress)))
         .Where(x => x.f != null)
         .Select(x => (x.m, dest: st.Folders.FirstOrDefault(fo => fo.FullName == x.f!.Folder)))
         .Where(x => x.dest != null && x.dest != inbox && !x.dest.IsLocal)
         .GroupBy(x => x.dest!, x => x.m)
         .ToList();
      if (groups.Count == 0) return 0;

      int delta = 0;
      foreach (var g in groups)
      {
         var target = g.Key;
         var msgs = g.ToList();
         // If the move fails, the inbox model for this group is left untouched, because the local
         // updates below run only after a successful move.
         try { await Mail.MoveAsync(st.Account, inbox.FullName, msgs.Select(m => m.Uid).ToList(), target.FullName); }
         catch (Exception ex) { Log.Error("Перемещение писем в папку отправителя", ex); continue; }

         var uids = msgs.Select(m => m.Uid).ToHashSet();
         int unreadMoved = msgs.Count(m => !m.Seen);
         // Example: inbox Total 10 and Unread 3, moving 4 messages of which 2 are unread, gives
         // Total 6, Unread 1 and delta -2. Math.Max keeps stale counts from going below zero.
         inbox.Messages = inbox.Messages.Where(m => !uids.Contains(m.Uid)).ToList();
         inbox.Total = Math.Max(0, inbox.Total - msgs.Count);
         inbox.Unread = Math.Max(0, inbox.Unread - unreadMoved);
         delta -= unreadMoved;

         target.Dirty = true;
         // A folder with a baseline is synced so its real count change is added. Otherwise its
         // total is bumped by hand, and unread mail counts only if the folder counts as new mail,
         // so the example above ends with delta 0.
         if (target.HasBaseline)
         {
            try { delta += await SyncFolderAsync(st, target); } catch (Exception ex) { Log.Error("Синхронизация папки", ex); }
         }
         else
         {
            target.Total += msgs.Count;
            if (target.CountsAsNewMail) delta += unreadMoved;
            RefreshFolderTexts(st, target);
         }
      }

      // The inbox is saved and redrawn once, after all groups have been processed.
      MessageCache.SaveMessages(st.Account.Id, inbox);
      UpdateFolderView(st, inbox);
      return delta;
   }
   #endregion
   void DeleteAllInFolder(AccountState st, FolderInfo f)
{
      // A local folder counts its loaded message list, while a server folder uses its Total.
      int count = f.IsLocal ? f.Messages.Count : f.Total;
      if (count == 0)
      {
         Say("Папка пуста");
         return;
      }
      var trash = st.Folder(FolderKind.Trash);
      // Deletion is permanent when the account has no trash folder or the folder is Trash or Junk
      // itself. The local outbox never uses this flag.
      bool permanent = !f.IsLocal && (trash == null           // уже в корзине — тогда только насовсем
         || f.Kind is FolderKind.Trash or FolderKind.Junk);

      string text = $"Удалить все сообщения в папке «{f.DisplayName}» ({Format.Letters(count)})?\r\n\r\n" +
         (f.IsLocal ? "Неотправленные письма будут удалены, отправить их уже не получится."
         : permanent ? "Письма будут удалены с почтового сервера безвозвратно, восстановить их будет нельзя."
         : "Письма будут перемещены в корзину. Пока корзина не очищена, их можно вернуть.");
      // Protecting flagged messages applies only to server folders.
      bool protect = !f.IsLocal && AppSettings.Current.ProtectFlagged;
      if (protect) text += "\r\n\r\nПомеченные письма останутся в папке.";

      // Button2 (No) is the default, so pressing Enter cancels.
      if (MessageBox.Show(this, text, "Удаление сообщений", MessageBoxButtons.YesNo,
         MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

      Ui.Run(this, async () =>
      {
         if (f.IsLocal)
         {
            // This folder is the outbox itself: every queued message is deleted.
            foreach (var o in Outbox.Load(st.Account.Id)) Outbox.Delete(st.Account.Id, o.Id);
            RefreshOutboxModel(st);
         }
         else
         {
            Say("Удаление сообщений");
            if (permanent)
               await Mail.DeletePermanentlyAsync(st.Account, f.FullName, null, protect);
            else
            {
               // trash is non-null here, because a non-permanent server delete requires an
               // existing trash folder.
               await Mail.MoveAllAsync(st.Account, f.FullName, trash!.FullName, protect);
               trash.Dirty = true;
               // With protection on, count still includes flagged messages that stay behind, so
               // the trash total is not bumped and the Dirty mark is left to correct it.
               if (!protect) trash.Total += count;
               RefreshFolderTexts(st, trash);
            }

            if (protect)
            {
               // Flagged messages stay in the folder (in the trash too); the others leave the cache.
               foreach (var m in f.Messages.Where(m => !m.Flagged))
                  MessageCache.DeleteContent(st.Account.Id, f.FullName, m.Uid);
               f.Messages = f.Messages.Where(m => m.Flagged).ToList();
               // The counts are first set from the flagged messages known locally, then the sync
               // below brings them in line with the server.
               f.Total = f.Messages.Count;
               f.Unread = f.Messages.Count(m => !m.Seen);
               MessageCache.SaveMessages(st.Account.Id, f);
               await SyncFolderSafeAsync(st, f);
            }
            else
            {
               // Without protection everything left the folder, so cached content, the list and
               // both counters are cleared.
               MessageCache.ClearFolderContent(st.Account.Id, f.FullName);
               f.Messages.Clear();
               f.Total = f.Unread = 0;
               MessageCache.SaveMessages(st.Account.Id, f);
            }
         }

         // If the folder's tree node was expanded, a selection inside it is moved up to the folder
         // node before repopulating. Otherwise it could point at a removed child.
         var fn = FindFolderNode(st, f);
         if (fn?.Tag is FolderTag ft && ft.Populated)
         {
            if (tree.SelectedNode != null && IsUnder(tree.SelectedNode, fn)) tree.SelectedNode = fn;
            PopulateFolderNode(fn, null);
         }
         RefreshFolderTexts(st, f);
         Sounds.Play(SoundEvent.Delete, false);
         // The spoken result depends on protection first, then on whether the messages were
         // deleted or moved.
         Say(protect ? permanent ? "Сообщения удалены, помеченные письма оставлены"
                         : "Сообщения перемещены в корзину, помеченные письма оставлены"
            : permanent || f.IsLocal ? "Все сообщения удалены" : "Все сообщения перемещены в корзину");
      });
   }

   #region Действия с сообщениями

   /// <summary>
   /// The "-- " line with its trailing space is the usual signature delimiter. An empty or blank
   /// signature yields an empty string.
   /// </summary>
   static string SignatureBlock(Account a)
   => string.IsNullOrWhiteSpace(a.Signature) ? "" : "-- \r\n" + Format.WindowsText(a.Signature.Trim());

   /// <summary>
   /// Avoids stacking prefixes. With prefix "Fwd: ", "fwd: News" is returned unchanged and "News"
   /// becomes "Fwd: News".
   /// </summary>
   static string WithPrefix(string prefix, string subject)
   {
      string s = subject.Trim();
      if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return s;
      // For replies, a subject already starting with "Ответ:" or with exactly uppercase "RE:"
      // (even without a space) is also kept as is.
      if (prefix == "Re: " && (s.StartsWith("Ответ:", StringComparison.OrdinalIgnoreCase) || s.StartsWith("RE:", StringComparison.Ordinal)))
         return s;
      return prefix + s;
   }

   /// <summary>
   /// The account falls back from the argument to the currently selected account, then to the first
   /// configured one.
   /// </summary>
   public void NewMessage(string to = "", Account? account = null, string subject = "",
              string? text = null, string cc = "", string bcc = "")
   {
      account ??= CurrentContext().st?.Account ?? AccountStore.Accounts.FirstOrDefault();
      if (account == null)
      {
         Ui.Error(this, "Сначала добавьте почтовый ящик в меню «Настройки».");
         return;
      }
      string sig = SignatureBlock(account);
      // Example: signature "Ann" and text "hi" give "\r\n\r\n-- \r\nAnn\r\n\r\nhi". That leaves
      // empty lines at the top for typing.
      string body = (sig.Length > 0 ? "\r\n\r\n" + sig : "")
                + (text == null ? "" : "\r\n\r\n" + Format.WindowsText(text));

      var m = new OutgoingMessage { AccountId = account.Id, To = to, Cc = cc, Bcc = bcc, Subject = subject, Body = body };
      new ComposeForm(this, m).Show();
   }

   /// <summary>
   /// Works only on a single selected server message, whose content is fetched before the reply is
   /// built.
   /// </summary>
   void ReplyFromList(bool all, bool withQuote = false)
   {
      var r = SelectedSingle();
      if (r == null || r.Folder.IsLocal) return;
      Ui.Run(this, async () => { var c = await GetContentAsync(r); Reply(r, c, all, withQuote); });
   }

   void ForwardFromList()
   {
      var r = SelectedSingle();
      if (r == null || r.Folder.IsLocal) return;
      Ui.Run(this, async () => { var c = await GetContentAsync(r); await ForwardAsync(r, c, this); });
   }

   static string Quote(MessageContent c, string? part = null)
      => Format.LongDate(c.Date) + ", " + c.From + " пишет:\r\n" + QuoteLines(part ?? c.Text);

   /// <summary>
   /// Leading and trailing line breaks are trimmed and CRLF is normalised before splitting. For
   /// example, "a\r\nb\r\n" becomes "&gt; a\r\n&gt; b\r\n".
   /// </summary>
   static string QuoteLines(string text)
   {
      var q = new StringBuilder();
      foreach (var line in text.Trim('\r', '\n').Replace("\r\n", "\n").Split('\n'))
         q.Append("> ").Append(line.TrimEnd('\r')).Append("\r\n");
      return q.ToString();
   }

   public void Reply(MessageRef r, MessageContent c, bool all, bool withQuote = false, string? quotePart = null)
   {
      // When a selected part is quoted and a reply to the same message is already open, the quote
      // goes into the most recently opened such window instead of a new one.
      if (withQuote && !string.IsNullOrWhiteSpace(quotePart)
                && Application.OpenForms.OfType<ComposeForm>().LastOrDefault(f => f.IsReplyTo(r)) is { } open)
      {
         open.AppendQuote(QuoteLines(quotePart));
         return;
      }
      var acc = r.State.Account;
      // A reply from the Sent folder goes back to the original recipients. Otherwise it goes to
      // Reply-To if present, else to the sender.
      string to = r.Folder.Kind == FolderKind.Sent ? c.To : (c.ReplyTo.Length > 0 ? c.ReplyTo : c.From);
      string cc = "";
      if (all)
      {
         // The set starts with the reply's To addresses and the account's own address. Because
         // HashSet.Add returns false for anything already present, those addresses and
         // case-insensitive duplicates drop out of Cc.
         var known = new HashSet<string>(AddressBook.Parse(to).Select(x => x.Email), StringComparer.OrdinalIgnoreCase) { acc.Email };
         cc = string.Join(", ", AddressBook.Parse(c.To + ", " + c.Cc)
            .Where(x => known.Add(x.Email))
            .Select(x => string.IsNullOrWhiteSpace(x.Name) ? x.Email : x.Name + " <" + x.Email + ">"));
         }

      string sig = SignatureBlock(acc);
      string body;
      if (!withQuote)
      {
         body = sig.Length > 0 ? "\r\n\r\n" + sig : "";
      }
      else
      {
         string quote = Quote(c, quotePart);
         // ReplyAboveQuote puts the empty typing area and signature before the quote. Otherwise
         // the signature follows the quote.
         body = AppSettings.Current.ReplyAboveQuote
            ? "\r\n\r\n" + (sig.Length > 0 ? sig + "\r\n\r\n" : "") + quote
            : quote + "\r\n\r\n" + (sig.Length > 0 ? sig : "");
      }

      // The References chain is the original's chain plus its own Message-ID, which is the
      // standard threading header layout.
      var refs = new List<string>(c.References);
      if (!string.IsNullOrWhiteSpace(c.MessageId)) refs.Add(c.MessageId);

      var m = new OutgoingMessage
      {
         AccountId = acc.Id,
         To = to,
         Cc = cc,
         Subject = WithPrefix("Re: ", c.Subject),
         Body = body,
         InReplyTo = c.MessageId,
         References = refs,
         ReplyFolder = r.Folder.FullName,
         ReplyUid = r.Message.Uid,
         AsHtml = !AppSettings.Current.ReplyHtmlAsText && !string.IsNullOrEmpty(c.Html)
      };
      new ComposeForm(this, m, true).Show();
   }

   public async Task ForwardAsync(MessageRef r, MessageContent c, IWin32Window owner)
{
      var acc = r.State.Account;
      var files = new List<string>();
      foreach (var a in c.Attachments)   // forwards carry the original attachments along
      {
         if (!a.IsDownloaded)
         {
            Say("Загрузка вложений для пересылки");
            await DownloadAttachmentAsync(r, a, c);
         }
         // An attachment that still has no local path after downloading is left out of the
         // forward.
         if (a.LocalPath != null) files.Add(a.LocalPath);
      }

      string sig = SignatureBlock(acc);
      string body = "\r\n\r\n" + (sig.Length > 0 ? sig + "\r\n\r\n" : "")
                + "-------- Пересылаемое сообщение --------\r\n"
                + $"От: {c.From}\r\nДата: {Format.LongDate(c.Date)}\r\nТема: {c.Subject}\r\nКому: {c.To}\r\n\r\n"
                + c.Text;

      // A forward starts with no recipients, only the subject, body and attachment files.
      var m = new OutgoingMessage { AccountId = acc.Id, Subject = WithPrefix("Fwd: ", c.Subject), Body = body, Attachments = files };
      new ComposeForm(this, m).Show();
   }

   void OpenDraft(MessageRef r)
   {
      Ui.Run(this, async () =>
      {
         Say("Открытие черновика");
         var m = await Mail.LoadDraftAsync(r.State.Account, r.Folder.FullName, r.Message.Uid);
         new ComposeForm(this, m).Show();
      });
   }

   AccountState? StateFor(Account a) => states.FirstOrDefault(s => s.Account.Id == a.Id);

   public async Task<bool> SaveDraftAsync(Account acc, OutgoingMessage m, IWin32Window owner)
   {
      var st = StateFor(acc);
      var drafts = st?.Folder(FolderKind.Drafts);
      if (st == null || drafts == null)
      {
         Ui.Error(owner, "В этом ящике не найдена папка «Черновики». Обновите почту и попробуйте ещё раз.");
         return false;
      }
      try
      {
         // The previous copy of the same draft is replaced by the new one.
         var oldUid = m.DraftUid;
         // The server returns the new copy's UID, which is stored on the message, so the next save
         // replaces this copy.
         m.DraftUid = await Mail.SaveDraftAsync(acc, drafts.FullName, m);
         if (oldUid != null) drafts.Messages.RemoveAll(x => x.Uid == oldUid.Value);
         drafts.Dirty = true;

         // The folder is re-synced only when its tree node has already been populated.
         if (FindFolderNode(st, drafts)?.Tag is FolderTag tg && tg.Populated)
            await SyncFolderSafeAsync(st, drafts);
         return true;
      }
      catch (Exception ex)
      {
         Log.Error("Сохранение черновика", ex);
         Ui.Error(owner, "Не удалось сохранить черновик. " + MailManager.FriendlyError(ex));
         return false;
      }
   }
   #endregion






   void AddAccount()
   {
      if (AccountForm.Edit(this, null)) OnAccountsChanged();
   }

   public void OnAccountsChanged()
   {
      // Accounts no longer in AccountStore lose their state and their connection is reset.
      var ids = AccountStore.Accounts.Select(a => a.Id).ToHashSet();
      foreach (var gone in states.Where(s => !ids.Contains(s.Account.Id)).ToList())
      {
         states.Remove(gone);
         Mail.Reset(gone.Account.Id);
      }
      var added = new List<AccountState>();
      var next = new List<AccountState>();
      // The states list is rebuilt in AccountStore order. Existing states are kept with the
      // updated account object and a cleared error, and new ones are collected separately.
      foreach (var acc in AccountStore.Accounts)
      {
         var st = states.FirstOrDefault(s => s.Account.Id == acc.Id);
         if (st == null) { st = CreateState(acc); added.Add(st); }
         else { st.Account = acc; st.Error = null; Mail.Reset(acc.Id); }   // connection may target another server now
         next.Add(st);
      }
      states.Clear();
      states.AddRange(next);

      BuildTree();
      // Only newly added, enabled accounts are refreshed right away.
      foreach (var st in added) if (st.Account.Enabled) RefreshAccountAsync(st, false);
   }

   /// <summary>
   /// The theme is reapplied to every open BaseForm. Heavier rebuilds happen only for the options
   /// that actually changed, and the menu is always rebuilt.
   /// </summary>
   public void OnSettingsChanged(AppSettings old)
{
      var s = AppSettings.Current;
      foreach (Form f in Application.OpenForms) if (f is BaseForm bf && !bf.IsDisposed) bf.ReapplyTheme();
      if (old.ThreadsEnabled != s.ThreadsEnabled || old.ThreadsBySender != s.ThreadsBySender
       || old.BriefSpeech != s.BriefSpeech
       || old.NewestFirst != s.NewestFirst || old.SenderFirst != s.SenderFirst || old.ShowDateInList != s.ShowDateInList)
         RebuildAllViews();
      if (old.SmartFolder.Signature() != s.SmartFolder.Signature() || old.SmartFolder.Position != s.SmartFolder.Position)
      {
         // smartConfig is emptied before RefreshSmart when the smart folder's signature or
         // position changed.
         smartConfig = "";
         RefreshSmart();
      }
      if (old.RssGroupBySite != s.RssGroupBySite || old.HideRssFromMain != s.HideRssFromMain)
         RebuildRss(null);
      if (old.CheckIntervalMinutes != s.CheckIntervalMinutes) SetupTimer();
      if (old.RunAtStartup != s.RunAtStartup) Autostart.Apply(s.RunAtStartup);
      BuildMenu();
   }






   public void RefreshAccountTexts()
{
      foreach (var st in states) SetText(FindAccountNode(st), AccountText(st));
   }

   /// <summary>
   /// async void, so every failure is caught inside. The updating flag rejects overlapping checks
   /// and is always cleared in finally.
   /// </summary>
   public async void CheckUpdates(bool manual, IWin32Window? owner)
{
      // Automatic checks stay silent unless an update is found. Manual checks report every
      // outcome.
      if (updating) { if (manual) Say("Проверка обновления уже выполняется"); return; }
      updating = true;
      try
      {
         if (manual) Say("Проверка обновления");
         UpdateInfo? info;
         try { info = await Updater.CheckAsync(); }
         catch (Exception ex)
         {
            Log.Error("Проверка обновления", ex);
            if (manual) Ui.Error(owner, "Не удалось проверить обновление. Проверьте подключение к интернету.");
            return;
         }

         if (info == null)
         {
            if (manual) Ui.Info(owner, "У вас установлена последняя версия " + Updater.CurrentText + ".");
            return;
         }

         // An automatic check that finds an update brings the window back from the tray so the
         // prompt is seen.
         if (!manual && !Visible) RestoreFromTray();

         string text = $"Доступна новая версия {Updater.ToText(info.Version)}. Установлена версия {Updater.CurrentText}.";
         if (!string.IsNullOrWhiteSpace(info.Notes)) text += "\r\n\r\n" + info.Notes;

         if (!TextDialog.Ask(owner, "Доступно обновление", text, "Обновить (&U)")) return;

         Ui.Info(owner, "Сейчас программа закроется и после обновления запустится снова.");
         SetStatus("Загрузка обновления…");
         Say("Загрузка обновления");
         try { await Updater.PrepareAsync(info); }
         catch (Exception ex)
         {
            Log.Error("Загрузка обновления", ex);
            SetStatus("Не удалось загрузить обновление");
            Ui.Error(owner, "Не удалось загрузить обновление. " + ex.Message);
            return;
         }

         // Close all open windows first so nothing keeps the data files busy,
         // then exit the program.
         foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != this).ToList())
         {
            try { f.Close(); } catch { }
         }
         // BeginInvoke runs ExitApp after the current handler returns rather than inside it.
         BeginInvoke(new Action(ExitApp));
      }
      finally { updating = false; }
   }
   #region Окно

   protected override void OnResize(EventArgs e)
   {
      base.OnResize(e);
      // With MinimizeToTray on, minimizing hides the window and shows the tray icon instead.
      if (WindowState == FormWindowState.Minimized && AppSettings.Current.MinimizeToTray)
         HideToTray();
   }

   public void ShowFromOutside()
   {
      // The window is restored when it is hidden or the tray icon is showing, then brought to the
      // front with focus on the tree.
      if (!Visible || tray.Visible) RestoreFromTray();
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
      Activate();
      SetForegroundWindow(Handle);
      tree.Focus();
      OpenPendingMailto();
   }

   void OpenPendingMailto()
{
      string? path = DefaultMail.TakePending();
      // The pending mailto path is taken off the queue before the check, so with no accounts it is
      // not opened later.
      if (path == null || AccountStore.Accounts.Count == 0) return;
      var (to, cc, bcc, subject, body) = DefaultMail.Parse(path);
      // An empty body is passed as null so NewMessage adds no text block after the signature.
      NewMessage(to, subject: subject, text: body.Length > 0 ? body : null, cc: cc, bcc: bcc);
   }

   void HideToTray()
   {
      Hide();
      tray.Visible = true;
   }

   public void ExitApp()
   {
      exiting = true;
      Close();
   }
   #endregion
}
