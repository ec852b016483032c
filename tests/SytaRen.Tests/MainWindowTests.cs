/*
 * Drives the main mail window end to end on the UI thread. Each test resets the shared stores,
 * builds a MainForm through TestEnv, and then checks the tree node texts, spoken announcements and
 * dialog texts that follow refreshes, setting changes and menu or settings commands. The menu
 * bar's command table, WndProc and the updating flag are private, so they are reached by
 * reflection and a command runs as a menu click would. The serial collection stops these tests
 * from running side by side, because they share settings, account stores, registry values and an
 * environment variable. The update test starts a Python stub server and stops it in finally.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using DalteRix.Core;
using DalteRix.UI;
using Microsoft.Win32;
using static DalteRix.Tests.TestEnv;

namespace DalteRix.Tests;

[Collection("serial")]
public sealed class MainWindowTests
{
    /// <summary>
    /// Find with searchAllChildren false looks only at this level and matches node Name, not Text.
    /// Single throws when the key is missing or repeated, so a test fails at once on a wrong node.
    /// </summary>
    static TreeNode Child(TreeNodeCollection nodes, string name) => nodes.Find(name, false).Single();

    /// <summary>
    /// Returns only the direct children's display texts, in tree order, so assertions pin both the
    /// wording and the ordering of rows.
    /// </summary>
    static List<string> Texts(TreeNode node) => node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToList();

    [Fact]
    public void CheckMailShowsDeliveredMessageInInbox()
    {
        TestEnv.ResetStores();
        var acc = TestEnv.NewAccount();
        // The eight-character random tag keeps this run's subject and sender apart from messages
        // that other tests left on the same server.
        string id = Guid.NewGuid().ToString("N")[..8];
        string subject = "Проверка почты " + id;
        TestEnv.RunUi(async () =>
        {
            var form = TestEnv.NewMainForm();
            var account = Child(TreeOf(form).Nodes, "a:" + acc.Id);
            // The first refresh loads the folders, so the account node gains its Inbox child. The
            // message is delivered only after this, so the second refresh finds it as new.
            await form.RefreshAllAsync(true);
            var inbox = account.Nodes[0];
            Assert.StartsWith("Входящие", inbox.Text);
            inbox.Expand();

            TestEnv.Deliver(subject, from: $"Отправитель {id} <{TestEnv.Email}>");
            // Clearing the spoken log leaves only the announcements made by the second refresh.
            TestEnv.ClearSpoken();
            await form.RefreshAllAsync(true);

            Assert.Contains(Texts(inbox), t => t.StartsWith($"непрочитано, Отправитель {id}, {subject}"));
            Assert.Contains(TestEnv.Spoken(), l => l.Contains("Отправитель " + id));
        });
    }

    [Fact]
    public void RowsFollowTheListRules()
    {
        TestEnv.ResetStores();
        var acc = TestEnv.NewAccount();
        // Both folders are kept out of syncing, and the wrong password makes the later refresh
        // fail at login. Everything checked before that comes from the cache written below.
        acc.NoSyncFolders = ["Проекты", "Sent"];
        acc.Password = "неверный";
        AccountStore.Save();
        var now = DateTime.Now;
        var projects = new FolderInfo { FullName = "Проекты", DisplayName = "Проекты", Total = 3, Unread = 1 };
        var sent = new FolderInfo { FullName = "Sent", DisplayName = "Отправленные", Kind = FolderKind.Sent, Total = 1 };
        // Folders are saved in a jumbled order (custom, trash, sent, inbox), so the order expected
        // in the tree has to come from sorting and not from insertion.
        MessageCache.SaveFolders(acc.Id, [projects, new() { FullName = "Trash", DisplayName = "Корзина", Kind = FolderKind.Trash },
            sent, new() { FullName = "INBOX", DisplayName = "Входящие", Kind = FolderKind.Inbox }]);
        projects.Messages =
        [
            new() { Uid = 1, MessageId = "<a@t>", FromName = "Анна", Subject = "План", Date = now.AddHours(-3), Seen = true, Answered = true },
            new() { Uid = 2, MessageId = "<b@t>", InReplyTo = "<a@t>", References = ["<a@t>"], FromName = "Борис", Subject = "Re: План",
                    Date = now.AddHours(-2), Flagged = true, AttachmentCount = 2 },
            new() { Uid = 3, MessageId = "<c@t>", FromName = "Вера", Subject = "Отчёт", Date = now.AddHours(-1), Seen = true },
        ];
        // Uid 2 answers uid 1 through InReplyTo and References. The threaded view later groups
        // these two together.
        MessageCache.SaveMessages(acc.Id, projects);
        sent.Messages = [new() { Uid = 7, To = "Галина", Subject = "Привет", Date = now, Seen = true }];
        MessageCache.SaveMessages(acc.Id, sent);
        var s = AppSettings.Current;
        (s.BriefSpeech, s.SenderFirst, s.ShowDateInList, s.NewestFirst, s.ThreadsEnabled) = (false, true, false, true, false);

        TestEnv.RunUi(async () =>
        {
            var form = TestEnv.NewMainForm();
            var account = Child(TreeOf(form).Nodes, "a:" + acc.Id);
            // The new count of 1 comes from the cached Unread of Проекты; no other folder has
            // unread messages.
            Assert.Equal("Тест (user@example.test), новых: 1", account.Text);
            // Входящие первыми, затем исходящие и прочие по виду папки, свои папки в конце.
            Assert.Equal(["Входящие, пусто", "Исходящие, пусто", "Отправленные, 1 письмо, синхронизация отключена",
                "Корзина, пусто", "Проекты, новых: 1, всего 3 письма, синхронизация отключена"], Texts(account));

            var folder = Child(account.Nodes, "f:Проекты");
            folder.Expand();
            // With newest first the rows are Вера (1 h ago), Борис (2 h) and Анна (3 h). Only
            // Борис is unread, and the flag, attachment count and answered state follow the
            // subject.
            Assert.Equal(["Вера, Отчёт", "непрочитано, Борис, Re: План, помечено, 2 вложения", "Анна, План, отвечено"], Texts(folder));
            // Синхронизация заменила письма новыми с теми же UID: следующее непрочитанное ищется по ним.
            var inForm = form.States[0].Folders.Single(f => f.FullName == "Проекты");
            var before = inForm.Messages;
            inForm.Messages = before.Select(m => { var copy = JsonStore.Clone(m); copy.Seen = m.Uid != 3; return copy; }).ToList();
            TreeOf(form).SelectedNode = folder;
            // In the copies only uid 3 is unread, so the first node (Вера) must be selected, even
            // though the node for Борис was built while uid 2 was still unread.
            Call(form, "NextUnread");
            Assert.Same(folder.Nodes[0], TreeOf(form).SelectedNode);
            // The original message objects are put back so the later steps see the cached seen
            // states again.
            inForm.Messages = before;
            var sentNode = Child(account.Nodes, "f:Sent");
            sentNode.Expand();
            // In the sent folder the row shows the recipient from To where other folders show the
            // sender.
            Assert.Equal(["Галина, Привет"], Texts(sentNode));

            // Ветки переписки, тема первой и краткая речь.
            var old = s.Clone();
            (s.ThreadsEnabled, s.ThreadsBySender, s.SenderFirst, s.BriefSpeech) = (true, false, false, true);
            // The previous settings are passed in together with the changed Current, so the form
            // gets both the old and the new values.
            form.OnSettingsChanged(old);
            // With threads on and subject first, the two План messages become one thread row that
            // lists both senders, the count of 2, the one new message and the flag. Отчёт stays a
            // single row and, being newer, comes first.
            Assert.Equal(["Отчёт, Вера", "новых: 1, Re: План, Анна, Борис, 2 письма, помечено"], Texts(folder));
            // Inside the thread, Анна's original comes before Борис's reply. Brief speech turns «2
            // вложения» into «с вложением».
            Assert.Equal(["План, Анна", "непрочитано, Re: План, Борис, помечено, с вложением"], Texts(folder.Nodes[1]));

            // Сохранённый порядок папок переставляет узлы, не теряя их содержимого.
            acc.FolderOrder = ["Проекты", "INBOX"];
            form.OnAccountsChanged();
            // Assert.Same proves that the existing folder node was moved, not rebuilt, and the
            // next line checks that its two threaded rows survived.
            Assert.Same(folder, account.Nodes[0]);
            Assert.Equal(2, folder.Nodes.Count);
            Assert.StartsWith("Входящие", account.Nodes[1].Text);

            // Ошибка проверки остаётся в строке ящика.
            await form.RefreshAllAsync(false);
            Assert.StartsWith("Тест (user@example.test), ошибка: Не удалось войти в ящик", account.Text);
            // All five folder nodes stay under the account after the login error.
            Assert.Equal(5, account.Nodes.Count);
        });
    }

    [Fact]
    public void HelpWindows_ShowTheAssignedKeysAndTheVersion()
    {
        TestEnv.ResetStores();
        // F9 is bound to refresh-all, so the help texts below must show this key.
        AppSettings.Current.Hotkeys["main.refreshAll"] = (int)Keys.F9;
        TestEnv.RunUi(async () =>
        {
            // Dialogs collects the texts of shown windows in Shown and carries a preset answer,
            // which appears again in the output of the fourth help item.
            using var dialogs = new Dialogs { Answer = "Как проверить почту?" };
            var form = TestEnv.NewMainForm();
            const BindingFlags inside = BindingFlags.NonPublic | BindingFlags.Instance;
            var bar = typeof(MainForm).GetField("menuBar", inside)!.GetValue(form)!;
            // menuBar and its commands table are private, so reflection reads the command IDs, and
            // sorting them gives them in menu order.
            var ids = ((Dictionary<int, Action>)bar.GetType().GetField("commands", inside)!.GetValue(bar)!).Keys.OrderBy(k => k).ToList();
            // The bar registers its items' commands in menu order: the ten of «Файл», then «О программе».
            async Task<string> Pick(int item, int windows)
            {
                int from = dialogs.Shown.Count;
                // 0x0111 is the Win32 WM_COMMAND message. Sending it with a command ID through
                // WndProc runs the menu item just as a click would. ids[10 + item] skips the ten
                // «Файл» commands.
                typeof(MainForm).GetMethod("WndProc", inside)!.Invoke(form, [Message.Create(form.Handle, 0x0111, (IntPtr)ids[10 + item], IntPtr.Zero)]);
                // Waits until exactly the expected number of new windows has appeared. The
                // returned text joins only those windows.
                Assert.True(await TestEnv.Until(() => dialogs.Shown.Count == from + windows));
                return string.Join("\n", dialogs.Shown.Skip(from));
            }

            Assert.StartsWith("Что нового: Почта alvemex, версия " + Updater.CurrentText + ".", await Pick(1, 1));
            var keys = await Pick(2, 1);
            Assert.StartsWith("Горячие клавиши: ", keys);
            Assert.Contains("Обновить сообщения во всех ящиках — F9", keys);
            // Item 4 opens two windows, and their joined text must contain the preset question
            // followed by the F9 answer.
            Assert.Contains("Как проверить почту?: F9 — проверить все ящики", await Pick(4, 2));
        });
    }

    [Fact]
    public void SystemSettings_AutostartDefaultMailAndTray()
    {
        TestEnv.ResetStores();
        TestEnv.NewAccount();
        AppSettings.Current.CheckOnStartup = false;
        // Reads the SytaRen value of the current user's Run key, or null when the key or the value
        // is missing.
        static object? RunValue()
        {
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return run?.GetValue("SytaRen");
        }
        TestEnv.RunUi(async () =>
        {
            using var dialogs = new Dialogs();
            var form = TestEnv.NewMainForm();
            var run = SettingsCommands(form);

            // The command returns the new state text. The first call turns autostart on and writes
            // a Run value ending in --autostart; the second call removes that value.
            Assert.Equal("включено", run("Запускать вместе с Windows"));
            Assert.EndsWith(" --autostart", RunValue() as string);
            run("Запускать вместе с Windows");
            Assert.Null(RunValue());

            // Registration and unregistration as the default mail program are checked in pairs, so
            // DefaultMail.IsRegistered must follow each call.
            run("Сделать почтовой программой по умолчанию");
            Assert.True(DefaultMail.IsRegistered);
            run("Отменить регистрацию почтовой программы");
            Assert.False(DefaultMail.IsRegistered);

            form.Show();
            // Showing the form brings up the welcome window, and the test waits for it before
            // changing the tray option.
            Assert.True(await TestEnv.Until(() => dialogs.Shown.Any(t => t.StartsWith("Добро пожаловать"))));
            run("Сворачивать в трей при нажатии Alt+F4");
            // With minimize-to-tray on, Close hides the form and does not dispose it.
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
        });
    }

    [Fact]
    public void CheckUpdate_FindsAnnouncesAndDownloadsTheNewerVersionFromTheFolder()
    {
        TestEnv.ResetStores();
        // A unique temporary folder is the update source. Its empty 0.9 archive must not count as
        // a newer version, so the first check reports the latest version.
        string folder = Path.Combine(Path.GetTempPath(), "sytaren-updates-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "SytaRen 0.9.zip"), "");
        int port = FreePort();
        // The stub server script is found five directories above AppPaths.Base. It serves this
        // folder on the free port.
        string stub = Path.GetFullPath(Path.Combine(AppPaths.Base, "../../../../../stubs/updates/server.py"));
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{stub}\" \"{folder}\" {port}") { UseShellExecute = false })!;
        // This variable points the update API at the stub. The finally block clears it so other
        // tests use the default.
        Environment.SetEnvironmentVariable("SYTAREN_UPDATE_API", $"http://127.0.0.1:{port}/v1/disk/public/resources");
        try
        {
            // Tries to connect up to 50 times at 100 ms intervals, about five seconds in all,
            // until the Python server accepts connections.
            for (int i = 0; i < 50; i++)
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            TestEnv.RunUi(async () =>
            {
                using var dialogs = new Dialogs();
                var form = TestEnv.NewMainForm();
                var run = SettingsCommands(form);
                // The private updating flag is read by reflection. Check waits for it to drop
                // because the update check finishes after the command returns.
                var updating = typeof(MainForm).GetField("updating", BindingFlags.NonPublic | BindingFlags.Instance)!;
                async Task Check()
                {
                    run("Проверить обновление");
                    Assert.True(await TestEnv.Until(() => !(bool)updating.GetValue(form)!));
                }

                await Check();
                Assert.Equal("У вас установлена последняя версия " + Updater.CurrentText + ".", Assert.Single(dialogs.Shown));

                // A version one major number above the current one is always newer than the
                // installed version.
                string next = Updater.ToText(new Version(Updater.Current.Major + 1, 0, 0));
                // The archive holds SytaRen/SytaRen.exe with known text, so the unpacked file can
                // be compared after download.
                using (var zip = ZipFile.Open(Path.Combine(folder, $"SytaRen {next}.zip"), ZipArchiveMode.Create))
                using (var exe = new StreamWriter(zip.CreateEntry("SytaRen/SytaRen.exe").Open()))
                    exe.Write("новая программа");
                // The release notes are written in Windows-1251, so the announcement can end with
                // this text only if it is decoded from that code page.
                File.WriteAllBytes(Path.Combine(folder, $"SytaRen {next}.txt"), Encoding.GetEncoding(1251).GetBytes("Исправлена проверка почты."));
                await Check();
                Assert.StartsWith($"Доступно обновление: Доступна новая версия {next}. Установлена версия {Updater.CurrentText}.", dialogs.Shown[1]);
                Assert.EndsWith("Исправлена проверка почты.", dialogs.Shown[1]);
                // Shown[1] is the announcement with the notes, and Shown[2] is the notice that the
                // program will close to install.
                Assert.StartsWith("Сейчас программа закроется", dialogs.Shown[2]);
                // The download is unpacked under Data/update/files. install.ps1 copies from there
                // into AppPaths.Base, and the asserts pin both paths and the copy line.
                string files = Path.Combine(AppPaths.Data, "update", "files", "SytaRen");
                Assert.Equal("новая программа", File.ReadAllText(Path.Combine(files, "SytaRen.exe")));
                string script = File.ReadAllText(Path.Combine(AppPaths.Data, "update", "install.ps1"));
                Assert.Contains($"$src = '{files}'", script);
                Assert.Contains($"$dst = '{AppPaths.Base}'", script);
                Assert.Contains("Get-ChildItem -LiteralPath $src | Copy-Item -Destination $dst -Recurse", script);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("SYTAREN_UPDATE_API", null);
            server.Kill();
            Directory.Delete(folder, true);
        }
    }
}
