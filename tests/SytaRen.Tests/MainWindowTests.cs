using DalteRix.Core;
using DalteRix.UI;
using static DalteRix.Tests.TestEnv;

namespace DalteRix.Tests;

[Collection("serial")]
public sealed class MainWindowTests
{
    static TreeNode Child(TreeNodeCollection nodes, string name) => nodes.Find(name, false).Single();

    static List<string> Texts(TreeNode node) => node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToList();

    [Fact]
    public void CheckMailShowsDeliveredMessageInInbox()
    {
        TestEnv.ResetStores();
        var acc = TestEnv.NewAccount();
        string id = Guid.NewGuid().ToString("N")[..8];
        string subject = "Проверка почты " + id;
        TestEnv.RunUi(async () =>
        {
            var form = TestEnv.NewMainForm();
            var account = Child(TreeOf(form).Nodes, "a:" + acc.Id);
            await form.RefreshAllAsync(true);
            var inbox = account.Nodes[0];
            Assert.StartsWith("Входящие", inbox.Text);
            inbox.Expand();

            TestEnv.Deliver(subject, from: $"Отправитель {id} <{TestEnv.Email}>");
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
        acc.NoSyncFolders = ["Проекты", "Sent"];
        acc.Password = "неверный";
        AccountStore.Save();
        var now = DateTime.Now;
        var projects = new FolderInfo { FullName = "Проекты", DisplayName = "Проекты", Total = 3, Unread = 1 };
        var sent = new FolderInfo { FullName = "Sent", DisplayName = "Отправленные", Kind = FolderKind.Sent, Total = 1 };
        MessageCache.SaveFolders(acc.Id, [projects, new() { FullName = "Trash", DisplayName = "Корзина", Kind = FolderKind.Trash },
            sent, new() { FullName = "INBOX", DisplayName = "Входящие", Kind = FolderKind.Inbox }]);
        projects.Messages =
        [
            new() { Uid = 1, MessageId = "<a@t>", FromName = "Анна", Subject = "План", Date = now.AddHours(-3), Seen = true, Answered = true },
            new() { Uid = 2, MessageId = "<b@t>", InReplyTo = "<a@t>", References = ["<a@t>"], FromName = "Борис", Subject = "Re: План",
                    Date = now.AddHours(-2), Flagged = true, AttachmentCount = 2 },
            new() { Uid = 3, MessageId = "<c@t>", FromName = "Вера", Subject = "Отчёт", Date = now.AddHours(-1), Seen = true },
        ];
        MessageCache.SaveMessages(acc.Id, projects);
        sent.Messages = [new() { Uid = 7, To = "Галина", Subject = "Привет", Date = now, Seen = true }];
        MessageCache.SaveMessages(acc.Id, sent);
        var s = AppSettings.Current;
        (s.BriefSpeech, s.SenderFirst, s.ShowDateInList, s.NewestFirst, s.ThreadsEnabled) = (false, true, false, true, false);

        TestEnv.RunUi(async () =>
        {
            var form = TestEnv.NewMainForm();
            var account = Child(TreeOf(form).Nodes, "a:" + acc.Id);
            Assert.Equal("Тест (user@example.test), новых: 1", account.Text);
            // Входящие первыми, затем исходящие и прочие по виду папки, свои папки в конце.
            Assert.Equal(["Входящие, пусто", "Исходящие, пусто", "Отправленные, 1 письмо, синхронизация отключена",
                "Корзина, пусто", "Проекты, новых: 1, всего 3 письма, синхронизация отключена"], Texts(account));

            var folder = Child(account.Nodes, "f:Проекты");
            folder.Expand();
            Assert.Equal(["Вера, Отчёт", "непрочитано, Борис, Re: План, помечено, 2 вложения", "Анна, План, отвечено"], Texts(folder));
            var sentNode = Child(account.Nodes, "f:Sent");
            sentNode.Expand();
            Assert.Equal(["Галина, Привет"], Texts(sentNode));

            // Ветки переписки, тема первой и краткая речь.
            var old = s.Clone();
            (s.ThreadsEnabled, s.ThreadsBySender, s.SenderFirst, s.BriefSpeech) = (true, false, false, true);
            form.OnSettingsChanged(old);
            Assert.Equal(["Отчёт, Вера", "новых: 1, Re: План, Анна, Борис, 2 письма, помечено"], Texts(folder));
            Assert.Equal(["План, Анна", "непрочитано, Re: План, Борис, помечено, с вложением"], Texts(folder.Nodes[1]));

            // Сохранённый порядок папок переставляет узлы, не теряя их содержимого.
            acc.FolderOrder = ["Проекты", "INBOX"];
            form.OnAccountsChanged();
            Assert.Same(folder, account.Nodes[0]);
            Assert.Equal(2, folder.Nodes.Count);
            Assert.StartsWith("Входящие", account.Nodes[1].Text);

            // Ошибка проверки остаётся в строке ящика.
            await form.RefreshAllAsync(false);
            Assert.StartsWith("Тест (user@example.test), ошибка: Не удалось войти в ящик", account.Text);
            Assert.Equal(5, account.Nodes.Count);
        });
    }
}
