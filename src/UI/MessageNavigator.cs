/*
 * Lets message views step to a neighboring message and select it, with SmartNavigator passing both
 * calls to the main form's smart-view methods. The main form also creates folders and sends mail.
 * Creating a folder asks the mail layer for it, refreshes the account, then selects the new node
 * in the tree. Sending goes to the mail layer first. If that fails for a reason other than a
 * format error, the message is parked in the outbox; if it succeeds, the outbox, Sent and Drafts
 * views are updated and the replied-to original is flagged as answered.
 */
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI;

public interface IMessageNavigator
{
    MessageRef? Neighbor(MessageRef current, int direction);
    void Select(MessageRef r);
}

/// <summary>Сообщение в контексте: учётная запись, папка, само письмо.</summary>
public sealed record MessageRef(AccountState State, FolderInfo Folder, MessageInfo Message);

public sealed class SmartNavigator(MainForm main) : IMessageNavigator
{
    public MessageRef? Neighbor(MessageRef current, int direction) =>
        main.SmartNeighbor(current, direction);

    public void Select(MessageRef r) => main.SelectSmart(r);
}

public sealed partial class MainForm : BaseForm, IMessageNavigator
{
    private sealed class CreateFolderJob(MainForm main, AccountState st, string name)
    {
        internal async Task RunAsync()
        {
            string fullName = await main.Mail.CreateFolderAsync(st.Account, name);
            await main.RefreshAccountCoreAsync(st);
            TreeNode? accountNode = main.FindAccountNode(st);
            accountNode?.Expand();
            // The lookup uses the full name returned by CreateFolderAsync, with the "f:" key
            // prefix, and runs only after the account refresh. If no node matches, the tree
            // selection is left as it was.
            TreeNode? n = accountNode?.Nodes.Find("f:" + fullName, false).FirstOrDefault();
            if (n != null) main.tree.SelectedNode = n;
            main.Say("Папка «" + name + "» создана");
        }
    }

    /// <summary>
    /// Returns false only on a FormatException, after showing the error and saving nothing. It
    /// returns true both when the message was sent and when it was queued in the outbox.
    /// </summary>
    internal async Task<bool> SendOutgoingAsync(OutgoingMessage m, Account acc, IWin32Window owner)
    {
        AccountState? s = StateFor(acc);
        try
        {
            await Mail.SendAsync(acc, m, s?.Folder(FolderKind.Sent)?.FullName);
        }
        catch (FormatException ex)
        {
            Ui.Error(owner, ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("Отправка письма", ex);
            // The account id and a readable error are stored before saving, so the outbox copy
            // keeps its account and its last failure reason.
            m.AccountId = acc.Id;
            m.LastError = MailManager.FriendlyError(ex);
            Outbox.Save(m);
            if (s != null)
            {
                RefreshOutboxModel(s);
                FolderInfo? failedOutbox = s.Folder(FolderKind.Outbox);
                if (failedOutbox != null) UpdateFolderView(s, failedOutbox);
            }
            Ui.Error(owner, "Не удалось отправить письмо. " + m.LastError
                + "\r\n\r\nПисьмо сохранено в папке «Исходящие» и будет отправлено при следующей проверке почты.");
            return true;
        }

        Sounds.Play(SoundEvent.Send, false);
        Say("Письмо отправлено");
        if (AppSettings.Current.CollectAddresses)
            AddressBook.AddFromList(string.Join(", ", new[] { m.To, m.Cc, m.Bcc }.Where(x => x.Length > 0)));
        // A message sent from the outbox is removed from it; a message with no outbox entry skips
        // this step.
        if (Outbox.Get(acc.Id, m.Id) != null) Outbox.Delete(acc.Id, m.Id);
        if (s == null) return true;

        FolderInfo? outbox = s.Folder(FolderKind.Outbox);
        RefreshOutboxModel(s);
        if (outbox != null) UpdateFolderView(s, outbox);

        FolderInfo? sent = s.Folder(FolderKind.Sent);
        if (sent != null)
        {
            sent.Dirty = true;
            // The Sent count is raised locally and the folder is marked dirty rather than fetched
            // again, so a Total of 10 shows as 11.
            sent.Total++;
            RefreshFolderTexts(s, sent);
        }

        FolderInfo? drafts = s.Folder(FolderKind.Drafts);
        if (m.DraftUid.HasValue && drafts != null)
        {
            try
            {
                // A failure here is only logged, so the send still reports success. The count is
                // clamped so that 0 stays 0.
                await Mail.DeletePermanentlyAsync(acc, drafts.FullName, new[] { m.DraftUid.Value }, false);
                drafts.Messages.RemoveAll(x => x.Uid == m.DraftUid.Value);
                drafts.Total = Math.Max(0, drafts.Total - 1);
                MessageCache.SaveMessages(acc.Id, drafts);
                UpdateFolderView(s, drafts);
            }
            catch (Exception ex)
            {
                Log.Error("Удаление черновика после отправки", ex);
            }
        }

        if (m.ReplyUid.HasValue && m.ReplyFolder != null)
        {
            // The original is searched for only in the cached folders and messages; if either is
            // not loaded, no flag is set.
            FolderInfo? folder = s.Folders.FirstOrDefault(x => x.FullName == m.ReplyFolder);
            MessageInfo? original = folder?.Messages.FirstOrDefault(x => x.Uid == m.ReplyUid.Value);
            if (folder != null && original != null)
            {
                try
                {
                    await SetFlagAsync(new[] { new MessageRef(s, folder, original) }, MailFlag.Answered, true, true);
                }
                catch (Exception ex)
                {
                    Log.Error("Отметка «отвечено»", ex);
                }
            }
        }

        return true;
    }
}
