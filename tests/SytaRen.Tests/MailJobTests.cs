/*
 * End-to-end checks of the mail jobs, driving MainForm, ComposeForm and SearchForm against the
 * local IMAP and SMTP servers through TestEnv's account. Letters are put straight into server
 * folders with MailKit through Append. Actions go through the tree's context menu, form fields
 * found by label, and key messages. Results are checked on the server by polling OnServer, or in
 * the stores. Each test starts with NewAccount, which resets the stores, and runs its window work
 * inside TestEnv.RunUi. Subjects made by Unique keep letters that earlier runs left on the same
 * server from matching.
 */
using DalteRix.Core;
using DalteRix.Mail;
using DalteRix.UI;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using static DalteRix.Tests.TestEnv;

namespace DalteRix.Tests;

/// <summary>One short test per mail job, through MainForm and its windows, on the local servers' account.</summary>
[Collection("serial")]
public sealed class MailJobTests
{
    /// <summary>
    /// Appends the first 8 hex digits of a GUID after a space, giving for example "Отправка
    /// 1a2b3c4d". The search test relies on that space when it searches for Split(' ')[1], the
    /// suffix alone.
    /// </summary>
    private static string Unique(string what) => what + " " + Guid.NewGuid().ToString("N")[..8];

    private static Account NewAccount()
    {
        // Resetting first makes the new account the only one, so main.States[0] refers to it
        // unless a test adds another.
        TestEnv.ResetStores();
        return TestEnv.NewAccount();
    }

    /// <summary>The main window after its first check of mail.</summary>
    private async Task<MainForm> Checked()
    {
        var main = NewMainForm();
        // Passing false to RefreshAllAsync loads the folders and their messages before the test
        // reads States.
        await main.RefreshAllAsync(false);
        return main;
    }

    private static IEnumerable<TreeNode> Rows(TreeNode node) =>
        node.Nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Rows(n)));

    private static TreeNode FolderNode(MainForm main, FolderKind kind)
    {
        var st = main.States[0];
        // Tree node keys are "a:" plus the account Id and "f:" plus the folder's FullName.
        // Folder(kind) is expected to find a folder of that kind on the account.
        return TreeOf(main).Nodes["a:" + st.Account.Id].Nodes["f:" + st.Folder(kind)!.FullName];
    }

    /// <summary>The row of a message in an expanded folder, once the folder shows it.</summary>
    private static async Task<TreeNode> Row(MainForm main, FolderKind kind, string subject)
    {
        var folder = FolderNode(main, kind);
        // Expanding fills the folder's rows, which can arrive after this returns, so the row is
        // waited for. The assertion message names the subject and the folder.
        folder.Expand();
        Assert.True(await TestEnv.Until(() => Rows(folder).Any(n => n.Text.Contains(subject))), subject + " in " + kind);
        return Rows(folder).First(n => n.Text.Contains(subject));
    }

    /// <summary>Picks an item of the tree's context menu on a row, as the menu key does.</summary>
    private static void Menu(MainForm main, TreeNode row, string item, string? sub = null)
    {
        var tree = TreeOf(main);
        // The context menu acts on the selected node, so the row is selected first.
        tree.SelectedNode = row;
        var menu = tree.ContextMenuStrip!;
        // The menu is opened at the tree and closed around the lookup, as the menu key would open
        // it. Single fails unless exactly one item, and then one submenu item, has the given text.
        menu.Show(tree, Point.Empty);
        var pick = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == item);
        menu.Close();
        if (sub != null) pick = pick.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == sub);
        pick.PerformClick();
    }

    /// <summary>Presses a key in a window (keys without Ctrl/Shift/Alt: those come from the real keyboard).</summary>
    private static bool Press(Control window, Keys key)
    {
        // 0x100 is WM_KEYDOWN, with the key code as wParam. PreProcessMessage runs the window's
        // shortcut handling on it and returns whether the key was taken, which the settings test
        // asserts for F9.
        var msg = Message.Create(window.Handle, 0x100, (IntPtr)(int)key, IntPtr.Zero);
        return window.PreProcessMessage(ref msg);
    }

    private static MessageRef Ref(MainForm main, FolderKind kind, string subject)
    {
        var st = main.States[0];
        var f = st.Folder(kind)!;
        // Single requires exactly one loaded message with that subject in the folder.
        return new MessageRef(st, f, f.Messages.Single(m => m.Subject == subject));
    }

    /// <summary>Waits until the server's folder shows the message as cond wants (null: not there).</summary>
    private static async Task<bool> OnServer(MainForm main, FolderKind kind, string subject, Func<MessageInfo?, bool> cond)
    {
        var st = main.States[0];
        // Sixty tries, 250 ms apart, give the server about 15 seconds plus the time of the
        // searches themselves. cond receives null when no result has exactly the subject, so
        // callers can also wait for a message to leave a folder.
        for (var i = 0; i < 60; i++)
        {
            var found = await main.Mail.SearchAsync(st.Account, st.Folder(kind)!.FullName, subject, 5);
            if (cond(found.FirstOrDefault(m => m.Subject == subject))) return true;
            await Task.Delay(250);
        }
        return false;
    }

    /// <summary>Puts a message straight into a server folder, as if it had arrived there.</summary>
    private static void Append(MimeMessage message, string folder = "INBOX", MessageFlags flags = MessageFlags.None)
    {
        using var imap = new ImapClient();
        // Plain IMAP on port 1143 without TLS, logged in as TestEnv's account, so the letter lands
        // in the mailbox the program reads.
        imap.Connect(TestEnv.Host, 1143, SecureSocketOptions.None);
        imap.Authenticate(TestEnv.Email, TestEnv.Password);
        imap.GetFolder(folder).Append(message, flags);
        imap.Disconnect(true);
    }

    private static MimeMessage Letter(string subject, string from = "Автор <author@example.test>", string text = "Текст")
    {
        var m = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = text } };
        m.From.Add(MailboxAddress.Parse(from));
        m.To.Add(MailboxAddress.Parse(TestEnv.Email));
        return m;
    }

    /// <summary>
    /// The form last in Application.OpenForms, which is where the newest compose window is looked
    /// for.
    /// </summary>
    private static ComposeForm Compose() => Application.OpenForms.OfType<ComposeForm>().Last();

    [Fact]
    public async Task AccountSetup_TestAcceptsThePasswordAndNamesWhatIsWrong()
    {
        var a = NewAccount();
        // The correct settings must pass. The later cases change one setting at a time and check
        // the message FriendlyError makes of the exception.
        await MailManager.TestAsync(a);

        a.Password = "wrong";
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => MailManager.TestAsync(a));
        Assert.StartsWith("Не удалось войти в ящик: неверный логин или пароль.", MailManager.FriendlyError(ex));

        a.Password = TestEnv.Password;
        // Port 1 gives a connection failure, which must read differently from the failed login.
        a.SmtpPort = 1;
        ex = await Assert.ThrowsAnyAsync<Exception>(() => MailManager.TestAsync(a));
        Assert.StartsWith("Не удалось подключиться к серверу.", MailManager.FriendlyError(ex));
    }

    [Fact]
    public void WriteAndSend_ArrivesWithItsAttachment_AFailedSendWaitsInTheOutbox()
    {
        var a = NewAccount();
        string subject = Unique("Отправка"), failed = Unique("Исходящее");
        TestEnv.RunUi(async () =>
        {
            using var dialogs = new Dialogs();
            var main = await Checked();
            var file = Path.Combine(AppPaths.Temp, "Отчёт за май.txt");
            File.WriteAllText(file, "вложенный текст");

            var other = Path.Combine(Directory.CreateDirectory(Path.Combine(AppPaths.Temp, "другая")).FullName, "Отчёт за май.txt");
            File.WriteAllText(other, "другой текст");

            async Task Send(string subj, params string[] files)
            {
                var compose = new ComposeForm(main, new OutgoingMessage { AccountId = a.Id, Attachments = [.. files] });
                compose.Show();
                Field<TextBox>(compose, "Кому").Text = TestEnv.Email;
                Field<TextBox>(compose, "Тема").Text = subj;
                Field<TextBox>(compose, "Текст письма").Text = "Текст письма";
                Field<Button>(compose, "Отправить").PerformClick();
                // The compose window disposes itself once it has finished, both when the send
                // succeeds and when it leaves the message in the Outbox.
                Assert.True(await TestEnv.Until(() => compose.IsDisposed));
            }

            await Send(subject, file);
            // AttachmentCount of 1 confirms the file reached the server with the message.
            Assert.True(await OnServer(main, FolderKind.Inbox, subject, m => m?.AttachmentCount == 1));
            await main.RefreshAllAsync(false);
            var content = await main.GetContentAsync(Ref(main, FolderKind.Inbox, subject));
            Assert.Equal("Текст письма", content.Text);
            Assert.Equal("Отчёт за май.txt", Assert.Single(content.Attachments).FileName);
            // Sending is expected to add the recipient to the address book.
            Assert.True(AddressBook.Contains(TestEnv.Email));

            // The server is out of reach: the message waits in the Outbox with its error, and goes at the next check.
            a.SmtpPort = 1;
            // Two files of one name from different folders both wait beside it.
            await Send(failed, file, other);
            // Exactly one message must wait. Reading both attachments back as different texts
            // shows the two files named "Отчёт за май.txt" were kept as separate copies, not one
            // over the other.
            var waiting = Assert.Single(Outbox.Load(a.Id));
            Assert.Equal(["вложенный текст", "другой текст"], waiting.Attachments.Select(File.ReadAllText));
            Assert.Equal(failed, waiting.Subject);
            Assert.StartsWith("Не удалось подключиться к серверу.", waiting.LastError);
            // Dialogs records the text of every dialog shown, which must carry the stored error
            // and say where the message was kept.
            Assert.Contains(dialogs.Shown, t => t.Contains(waiting.LastError!) && t.Contains("сохранено в папке «Исходящие»"));
            Assert.Contains(main.States[0].Folder(FolderKind.Outbox)!.Messages, m => m.Subject == failed);

            a.SmtpPort = 1587;
            // With the working port 1587 back, the next check sends what waits, leaves the Outbox
            // empty, and delivers both attachments.
            await main.RefreshAllAsync(false);
            Assert.Empty(Outbox.Load(a.Id));
            Assert.True(await OnServer(main, FolderKind.Inbox, failed, m => m?.AttachmentCount == 2));

            // A file that can't be copied any more stays in the message by its own path.
            var gone = new OutgoingMessage { AccountId = a.Id, Attachments = [Path.Combine(AppPaths.Temp, "нет такого.txt")] };
            Outbox.Save(gone);
            Assert.Equal([Path.Combine(AppPaths.Temp, "нет такого.txt")], gone.Attachments);
            // Removing the saved message keeps it from being sent by a later check.
            Outbox.Delete(a.Id, gone.Id);
        });
    }

    [Fact]
    public void ReplyReplyAllForward_BuildTheirMessages()
    {
        var a = NewAccount();
        string subject = Unique("Вопрос");
        var original = Letter(subject);
        // The original goes to our own address and to a colleague, with a copy to a third address
        // and an earlier References entry. Reply-all and the reply's References are checked
        // against these.
        original.To.Add(MailboxAddress.Parse("Коллега <colleague@example.test>"));
        original.Cc.Add(MailboxAddress.Parse("third@example.test"));
        original.References.Add("earlier@example.test");
        var body = new BodyBuilder { TextBody = "Строка 1\nСтрока 2" };
        body.Attachments.Add("план.txt", System.Text.Encoding.UTF8.GetBytes("пункты плана"));
        original.Body = body.ToMessageBody();
        Append(original);
        TestEnv.RunUi(async () =>
        {
            using var dialogs = new Dialogs();
            var main = await Checked();
            var r = Ref(main, FolderKind.Inbox, subject);
            var c = await main.GetContentAsync(r);

            main.Reply(r, c, all: false, withQuote: true);
            var reply = Compose();
            Assert.Equal("Автор <author@example.test>", Field<TextBox>(reply, "Кому").Text);
            // A plain reply goes to the author alone.
            Assert.Equal("", Field<TextBox>(reply, "Копия").Text);
            Assert.Equal("Re: " + subject, Field<TextBox>(reply, "Тема").Text);
            // Quoted lines are prefixed with "> " and end in CRLF, after an attribution line that
            // ends in " пишет:".
            Assert.EndsWith(" пишет:\r\n> Строка 1\r\n> Строка 2\r\n", Field<TextBox>(reply, "Текст письма").Text);

            main.Reply(r, c, all: true);
            var replyAll = Compose();
            // Reply-all copies every other recipient, including the Cc address, and leaves out our
            // own address, which was also in To.
            Assert.Equal("Коллега <colleague@example.test>, third@example.test", Field<TextBox>(replyAll, "Копия").Text);
            Assert.Equal("Re: " + subject, Field<TextBox>(replyAll, "Тема").Text);
            replyAll.Close();

            await main.ForwardAsync(r, c, main);
            var forward = Compose();
            Assert.Equal("", Field<TextBox>(forward, "Кому").Text);
            Assert.Equal("Fwd: " + subject, Field<TextBox>(forward, "Тема").Text);
            Assert.Contains("-------- Пересылаемое сообщение --------\r\nОт: Автор <author@example.test>",
                Field<TextBox>(forward, "Текст письма").Text);
            // The forward carries the original's attachment. Its list entry starts with the file
            // name followed by ", ".
            Assert.StartsWith("план.txt, ", (string)Field<ListBox>(forward, "Вложения").Items[0]);
            forward.Close();

            // The reply, sent to ourselves, refers to the original, which is then marked answered.
            Field<TextBox>(reply, "Кому").Text = TestEnv.Email;
            Field<Button>(reply, "Отправить").PerformClick();
            Assert.True(await OnServer(main, FolderKind.Inbox, "Re: " + subject, m => m != null));
            var sent = (await main.Mail.SearchAsync(a, "INBOX", "Re: " + subject, 5)).Single();
            Assert.Equal(original.MessageId, sent.InReplyTo);
            // References must keep the original's own references and end with the original's
            // Message-Id, and In-Reply-To must be that Message-Id.
            Assert.Equal(["earlier@example.test", original.MessageId], sent.References);
            Assert.True(await OnServer(main, FolderKind.Inbox, subject, m => m?.Answered == true));
        });
    }

    [Fact]
    public void Drafts_SavedDraftReplacesItsOlderCopyAndOpensWithItsFields()
    {
        var a = NewAccount();
        string subject = Unique("Черновик");
        TestEnv.RunUi(async () =>
        {
            using var dialogs = new Dialogs();
            var main = await Checked();
            var file = Path.Combine(AppPaths.Temp, "набросок.txt");
            File.WriteAllText(file, "набросок");
            var other = Path.Combine(Directory.CreateDirectory(Path.Combine(AppPaths.Temp, "другой")).FullName, "набросок.txt");
            File.WriteAllText(other, "другой набросок");
            var compose = new ComposeForm(main, new OutgoingMessage
                { AccountId = a.Id, To = "Друг <friend@example.test>", Subject = subject, Body = "Первый вариант", Attachments = [file, other] });
            compose.Show();
            Field<Button>(compose, "Сохранить черновик").PerformClick();
            Assert.True(await OnServer(main, FolderKind.Drafts, subject, m => m != null));
            // The UID of the first saved copy, so the second save can be shown to replace it.
            var first = (await main.Mail.SearchAsync(a, "Drafts", subject, 5)).Single().Uid;

            Field<TextBox>(compose, "Текст письма").Text = "Второй вариант";
            Field<Button>(compose, "Сохранить черновик").PerformClick();
            // The second save must give a copy with a new UID while only one draft with the
            // subject stays in Drafts.
            Assert.True(await OnServer(main, FolderKind.Drafts, subject, m => m != null && m.Uid != first));
            Assert.Single(await main.Mail.SearchAsync(a, "Drafts", subject, 5));
            compose.Close();
            // The window closes at once: the draft is already saved.
            Assert.True(compose.IsDisposed);

            Menu(main, await Row(main, FolderKind.Drafts, subject), "Открыть");
            Assert.True(await TestEnv.Until(() => Application.OpenForms.OfType<ComposeForm>().Any()));
            var opened = Compose();
            Assert.Equal("Друг <friend@example.test>", Field<TextBox>(opened, "Кому").Text);
            Assert.Equal(subject, Field<TextBox>(opened, "Тема").Text);
            Assert.Equal("Второй вариант", Field<TextBox>(opened, "Текст письма").Text.TrimEnd());
            Assert.StartsWith("набросок.txt, ", (string)Field<ListBox>(opened, "Вложения").Items[0]);
            // The two same-named files come back distinct, the second renamed from "набросок.txt"
            // to "набросок (2).txt".
            Assert.StartsWith("набросок (2).txt, ", (string)Field<ListBox>(opened, "Вложения").Items[1]);
        });
    }

    [Fact]
    public void Organise_DeleteSpamReadAndFlagReachTheServer()
    {
        NewAccount();
        string gone = Unique("Удалить"), spam = Unique("Спам"), marks = Unique("Отметки");
        foreach (var s in new[] { gone, spam, marks }) Append(Letter(s));
        TestEnv.RunUi(async () =>
        {
            using var dialogs = new Dialogs();
            var main = await Checked();

            // Each step looks its row up again through Row and waits until the server shows the
            // change before the next step.
            Menu(main, await Row(main, FolderKind.Inbox, marks), "Отметить прочитанным");
            Assert.True(await OnServer(main, FolderKind.Inbox, marks, m => m?.Seen == true));
            Menu(main, await Row(main, FolderKind.Inbox, marks), "Пометить");
            Assert.True(await OnServer(main, FolderKind.Inbox, marks, m => m?.Flagged == true));
            Menu(main, await Row(main, FolderKind.Inbox, marks), "Отметить непрочитанным");
            Assert.True(await OnServer(main, FolderKind.Inbox, marks, m => m?.Seen == false));

            Menu(main, await Row(main, FolderKind.Inbox, spam), "Это спам");
            Assert.True(await OnServer(main, FolderKind.Junk, spam, m => m != null));
            // Marking a message as spam moves it: it must appear in Junk and leave Inbox.
            Assert.True(await OnServer(main, FolderKind.Inbox, spam, m => m == null));
            Menu(main, await Row(main, FolderKind.Junk, spam), "Вернуть из спама");
            Assert.True(await OnServer(main, FolderKind.Inbox, spam, m => m != null));

            // Delete: to the Trash, and from there for good after a question.
            Menu(main, await Row(main, FolderKind.Inbox, gone), "Удалить");
            Assert.True(await OnServer(main, FolderKind.Trash, gone, m => m != null));
            Assert.True(await OnServer(main, FolderKind.Inbox, gone, m => m == null));
            Menu(main, await Row(main, FolderKind.Trash, gone), "Удалить");
            Assert.True(await OnServer(main, FolderKind.Trash, gone, m => m == null));
            // Deleting from Trash is final, and the recorded question names the message and says
            // the deletion is permanent.
            Assert.Contains(dialogs.Shown, t => t.Contains(gone) && t.Contains("безвозвратно"));
        });
    }

    [Fact]
    public void Organise_MoveRemembersTheSendersFolder()
    {
        var a = NewAccount();
        // Turning on RememberSenderFolder makes a move teach the program where this sender's mail
        // belongs.
        AppSettings.Current.RememberSenderFolder = true;
        string id = Guid.NewGuid().ToString("N")[..8], sender = $"sorter-{id}@example.test", folder = "Рассылка " + id;
        string first = Unique("Выпуск"), second = Unique("Выпуск"), next = Unique("Выпуск");
        Append(Letter(first, sender));
        Append(Letter(second, sender));
        TestEnv.RunUi(async () =>
        {
            // Dialogs answers the folder question with the new folder's name.
            using var dialogs = new Dialogs { Answer = folder };
            var main = NewMainForm();
            await main.Mail.CreateFolderAsync(a, folder);
            try
            {
                await main.RefreshAllAsync(false);
                var target = main.States[0].Folders.Single(f => f.FullName == folder);
                Menu(main, await Row(main, FolderKind.Inbox, first), "Переместить в папку…");
                // The remembered folder is saved once the move finishes, so the test waits for it.
                Assert.True(await TestEnv.Until(() => SenderFolders.Find(a.Id, sender) != null));
                foreach (var s in new[] { first, second })
                    Assert.Single(await main.Mail.SearchAsync(a, folder, s, 5));
                // Moving the first letter must also move the sender's second letter, leaving
                // nothing from the sender in INBOX.
                Assert.Empty(await main.Mail.SearchAsync(a, "INBOX", sender, 5));

                Append(Letter(next, sender));
                // A letter arriving later from the same sender must be moved to the remembered
                // folder on the next check.
                await main.RefreshAllAsync(false);
                Assert.Single(await main.Mail.SearchAsync(a, folder, next, 5));
                Assert.Empty(await main.Mail.SearchAsync(a, "INBOX", next, 5));
            }
            finally { await main.Mail.DeleteFolderAsync(a, folder); }
        });
    }

    [Fact]
    public void Folders_CreateAndDeleteOnTheServer_AFolderWithSyncOffIsNotFetched()
    {
        var a = NewAccount();
        string name = Unique("Папка"), inside = Unique("В папке");
        TestEnv.RunUi(async () =>
        {
            using var dialogs = new Dialogs { Answer = name };
            var main = await Checked();
            var account = TreeOf(main).Nodes["a:" + a.Id];
            Menu(main, account, "Создать папку…");
            Assert.True(await TestEnv.Until(() => account.Nodes.ContainsKey("f:" + name)));
            Assert.Contains(await main.Mail.GetFoldersAsync(a), f => f.FullName == name);

            Menu(main, account.Nodes["f:" + name], "Отключить синхронизацию папки");
            // Turning sync off is saved at once to the accounts file as the folder's full name in
            // NoSyncFolders.
            Assert.Equal([name], JsonStore.Load<List<Account>>(AppPaths.AccountsFile).Single(x => x.Id == a.Id).NoSyncFolders);
            Append(Letter(inside), name);
            var folder = main.States[0].Folders.Single(f => f.FullName == name);
            await main.RefreshAllAsync(false);
            account.Nodes["f:" + name].Expand();
            Assert.Empty(folder.Messages);
            // The unsynced folder fetches nothing even after a check, and its node says so.
            Assert.EndsWith("синхронизация отключена", account.Nodes["f:" + name].Text);

            Menu(main, account.Nodes["f:" + name], "Удалить папку…");
            Assert.True(await TestEnv.Until(() => !account.Nodes.ContainsKey("f:" + name)));
            Assert.DoesNotContain(await main.Mail.GetFoldersAsync(a), f => f.FullName == name);
        });
    }

    [Fact]
    public void Search_FindsTheSubjectInLoadedMailAndTheBodyOnTheServer()
    {
        NewAccount();
        // The second account is added after States[0]'s account, so States[0] stays the first.
        TestEnv.NewAccount();   // a second mailbox on the same server holds the same letters
        string subject = Unique("Поиск"), word = "слово" + Guid.NewGuid().ToString("N")[..8];
        Append(Letter(subject, text: "В тексте есть " + word));
        TestEnv.RunUi(async () =>
        {
            var main = await Checked();
            SearchForm.Open(main, main.States[0], main.States[0].Folder(FolderKind.Inbox));
            var search = Application.OpenForms.OfType<SearchForm>().Single();
            var results = Field<ListBox>(search, "Результаты");
            async Task<List<string>> Find(string text)
            {
                Field<TextBox>(search, "Что искать").Text = text;
                Field<Button>(search, "Найти").PerformClick();
                // The Найти button is disabled while a search runs, and its return to enabled
                // marks the end of the search.
                Assert.True(await TestEnv.Until(() => Field<Button>(search, "Найти").Enabled));
                return results.Items.Cast<string>().ToList();
            }

            Assert.Contains(await Find(subject.Split(' ')[1]), t => t.Contains(subject));
            // The word is only in the body. Without the option it must not be found, and with the
            // window's single checkbox ticked it must be.
            Assert.Equal(["Ничего не найдено"], await Find(word));
            All(search).OfType<CheckBox>().Single().Checked = true;
            Assert.Contains(await Find(word), t => t.Contains(subject));

            // A mailbox without a chosen folder: «all its folders» look in it alone.
            search.Close();
            SearchForm.Open(main, main.States[0], null);
            search = Application.OpenForms.OfType<SearchForm>().Single();
            results = Field<ListBox>(search, "Результаты");
            Field<ComboBox>(search, "Где искать").SelectedIndex = 1;
            // Index 1 of "Где искать" searches all folders of the one mailbox. Single shows the
            // same letter in the second mailbox was not searched.
            Assert.Single(await Find(subject.Split(' ')[1]));
        });
    }

    [Fact]
    public void SmartFolder_HoldsMessagesByModeAndPeriod_AndStepsThroughThem()
    {
        var a = NewAccount();
        a.Password = "неверный";   // what the cache holds is enough: no check of mail
        AccountStore.Save();
        var inbox = new FolderInfo { FullName = "INBOX", DisplayName = "Входящие", Kind = FolderKind.Inbox };
        var junk = new FolderInfo { FullName = "Junk", DisplayName = "Спам", Kind = FolderKind.Junk };
        var now = DateTime.Now;
        inbox.Messages =
        [
            new() { Uid = 1, Subject = "новое", Date = now.AddHours(-1) },
            new() { Uid = 2, Subject = "помеченное", Date = now.AddHours(-2), Seen = true, Flagged = true },
            new() { Uid = 3, Subject = "прочитанное", Date = now.AddDays(-5), Seen = true },
            new() { Uid = 4, Subject = "старое", Date = now.AddDays(-10) },
        ];
        junk.Messages = [new() { Uid = 5, Subject = "спам", Date = now.AddHours(-3) }];
        // The folder list and each folder's messages are written to the account's cache, which is
        // all the window has to show.
        MessageCache.SaveFolders(a.Id, [inbox, junk]);
        MessageCache.SaveMessages(a.Id, inbox);
        MessageCache.SaveMessages(a.Id, junk);
        TestEnv.RunUi(() =>
        {
            var main = NewMainForm();
            var smart = TreeOf(main).Nodes["smart"];
            var sf = AppSettings.Current.SmartFolder;
            List<string> Names() => smart.Nodes.Cast<TreeNode>().Select(n => n.Name).ToList();
            // Each change as the settings window makes it, the folder opened afresh.
            List<string> Shown(Action<SmartFolderSettings> change)
            {
                // Collapsing, applying the change through OnSettingsChanged with a clone of the
                // old settings, and expanding again rebuilds the smart folder's rows.
                smart.Collapse();
                var old = AppSettings.Current.Clone();
                change(sf);
                main.OnSettingsChanged(old);
                smart.Expand();
                return Names();
            }
            string Key(string folder, int uid) => $"s:{a.Id}|{folder}|{uid}";

            // With the default settings, the two unread Inbox messages show, uid 1 (an hour old)
            // and uid 4 (ten days old). The Junk message stays out.
            Assert.Equal([Key("INBOX", 1), Key("INBOX", 4)], Shown(_ => { }));
            Assert.Equal([Key("INBOX", 2)], Shown(s => s.Mode = "flagged"));
            // With Days set to 7, uid 4 at ten days drops out, and flagged uid 2 joins unread uid
            // 1.
            Assert.Equal([Key("INBOX", 1), Key("INBOX", 2)], Shown(s => (s.Mode, s.Days) = ("unreadOrFlagged", 7)));
            Assert.Equal([Key("INBOX", 1), Key("INBOX", 2), Key("INBOX", 3)], Shown(s => s.Mode = "all"));
            // Newest first, the Junk message at three hours sits between uid 2 at two hours and
            // uid 3 at five days.
            Assert.Equal([Key("INBOX", 1), Key("INBOX", 2), Key("Junk", 5), Key("INBOX", 3)], Shown(s => s.SetKind(FolderKind.Junk, true)));

            var st = main.States[0];
            MessageRef At(uint uid)
            {
                var f = st.Folders.Single(x => x.Messages.Any(m => m.Uid == uid));
                return new(st, f, f.Messages.Single(m => m.Uid == uid));
            }
            // In the order 1, 2, 5, 3, the next of uid 2 is 5 and the previous is 1. There is
            // nothing before 1 or after 3; stepping does not wrap around.
            Assert.Equal(5u, main.SmartNeighbor(At(2), 1)!.Message.Uid);
            Assert.Equal(1u, main.SmartNeighbor(At(2), -1)!.Message.Uid);
            Assert.Null(main.SmartNeighbor(At(1), -1));
            Assert.Null(main.SmartNeighbor(At(3), 1));

            // While open, a change of criteria from its menu shows the new set and count at once…
            Menu(main, smart, "Какие письма: все письма", "Только помеченные");
            Assert.Equal([Key("INBOX", 2)], Names());
            // Only flagged uid 2 is shown, and it is already read, so the title carries no count.
            Assert.Equal("Умная папка", smart.Text);
            // …and a message read under the same criteria keeps its row.
            Menu(main, smart, "Какие письма: только помеченные", "Только непрочитанные");
            Assert.Equal([Key("INBOX", 1), Key("Junk", 5)], Names());
            _ = main.SetSeenAsync([At(1)], true, true);   // the rows follow at once; the server's answer is not waited for
            Assert.Equal([Key("INBOX", 1), Key("Junk", 5)], Names());
            // Uid 1 keeps its row though now read, and the count drops to the still unread uid 5.
            Assert.Equal("Умная папка, новых: 1", smart.Text);
            // A check brings the read one back unread as a new object of the same UID: next unread reads that one.
            var inboxNow = st.Folders.Single(f => f.FullName == "INBOX");
            // Each message is replaced by a clone. Seen is kept for every message except uid 1,
            // which is made unread again.
            inboxNow.Messages = inboxNow.Messages.Select(m => { var copy = JsonStore.Clone(m); copy.Seen = m.Seen && m.Uid != 1; return copy; }).ToList();
            TreeOf(main).SelectedNode = smart;
            Call(main, "SmartNextUnread");
            Assert.Equal(Key("INBOX", 1), TreeOf(main).SelectedNode.Name);
            // RunUi takes a delegate that returns a Task; this test has nothing to await.
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void EmptyTrashOnExit_KeepsFlaggedMailWhenProtected()
    {
        var a = NewAccount();
        a.EmptyTrashOnExit = true;
        AccountStore.Save();
        AppSettings.Current.ProtectFlagged = true;
        string plain = Unique("Корзина"), flagged = Unique("Корзина помеченное");
        Append(Letter(plain), "Trash");
        // The second letter goes into Trash already flagged, so ProtectFlagged has something to
        // keep.
        Append(Letter(flagged), "Trash", MessageFlags.Flagged);
        TestEnv.RunUi(async () =>
        {
            var main = await Checked();
            main.EmptyTrashesOnExit();
            Assert.Empty(await main.Mail.SearchAsync(a, "Trash", plain, 5));
            var kept = Assert.Single(await main.Mail.SearchAsync(a, "Trash", flagged, 5));
            // The kept letter is removed for good so later runs start with an empty Trash.
            await main.Mail.DeletePermanentlyAsync(a, "Trash", [kept.Uid]);
        });
    }

    [Fact]
    public void Settings_ToggleIsSavedAndApplied_ReassignedHotkeyAnswers()
    {
        var a = NewAccount();
        string id = Guid.NewGuid().ToString("N")[..8], sender = $"Собеседник {id} <talk-{id}@example.test>";
        string first = Unique("Беседа"), second = Unique("Беседа");
        Append(Letter(first, sender));
        Append(Letter(second, sender));
        TestEnv.RunUi(async () =>
        {
            // Dialogs supplies F9 as the key chosen when a hotkey is reassigned.
            using var dialogs = new Dialogs { Key = Keys.F9 };
            var main = await Checked();
            var inbox = FolderNode(main, FolderKind.Inbox);
            inbox.Expand();
            // run executes a settings command by its label and returns the text it reports.
            var run = SettingsCommands(main);

            Assert.Equal("включено", run("Включить цепочки писем"));
            Assert.True(JsonStore.Load<AppSettings>(AppPaths.SettingsFile).ThreadsEnabled);
            var thread = inbox.Nodes.Cast<TreeNode>().Single(n => n.Text.Contains($"Собеседник {id}"));
            // With threads on, the two letters from the one sender form a single node with two
            // children.
            Assert.Equal(2, thread.Nodes.Count);

            run("Обновить сообщения во всех ящиках");
            Assert.Equal(Keys.F9, Hotkeys.Get("main.refreshAll", JsonStore.Load<AppSettings>(AppPaths.SettingsFile)));
            TestEnv.ClearSpoken();
            Press(main, Keys.F5);
            // F5 must no longer start a check after main.refreshAll moved to F9.
            Assert.DoesNotContain("Проверка почты", TestEnv.Spoken());
            Assert.True(Press(main, Keys.F9));
            Assert.Contains("Проверка почты", TestEnv.Spoken());
            // The check that F9 started is awaited, so it does not run on past the test.
            Assert.True(await TestEnv.Until(() => !main.States[0].Loading));
        });
    }

    [Fact]
    public void Mailto_TheProgramStartedWithALinkOpensAFilledComposeWindow()
    {
        NewAccount();
        // With no check on startup, the only window the start opens is the compose window for the
        // link.
        AppSettings.Current.CheckOnStartup = false;
        // The percent-encoded subject must come out as "Привет", and "%20" in the body as a space.
        DefaultMail.SavePending("mailto:friend@example.test?cc=copy@example.test&subject=%D0%9F%D1%80%D0%B8%D0%B2%D0%B5%D1%82&body=Первая%20строка");
        TestEnv.RunUi(async () =>
        {
            using var dialogs = new Dialogs();
            var main = NewMainForm();
            main.Show();
            Assert.True(await TestEnv.Until(() => Application.OpenForms.OfType<ComposeForm>().Any()));
            var compose = Compose();
            Assert.Equal("friend@example.test", Field<TextBox>(compose, "Кому").Text);
            Assert.Equal("copy@example.test", Field<TextBox>(compose, "Копия").Text);
            Assert.Equal("Привет", Field<TextBox>(compose, "Тема").Text);
            Assert.Contains("Первая строка", Field<TextBox>(compose, "Текст письма").Text);
            // TakePending returns null, so the link was consumed and will not open a second
            // window.
            Assert.Null(DefaultMail.TakePending());
        });
    }
}
