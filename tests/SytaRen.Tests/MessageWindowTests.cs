/*
 * Opens mail in the message window against the local test servers. Each test delivers messages,
 * refreshes the main form to find them in the inbox, opens one through MainForm.OpenMessage and
 * reads the single MessageForm through its named controls. InboxRef turns a delivered subject into
 * a MessageRef, Shows waits until the window displays a given message, and Press sends a bound
 * hotkey through ProcessCmdKey. The second test also checks the spoken notices at both ends of the
 * folder.
 */
using System.Reflection;
using System.Text;
using DalteRix.Core;
using DalteRix.UI;
using static DalteRix.Tests.TestEnv;

namespace DalteRix.Tests;

/// <summary>Окно письма над письмами локальных серверов.</summary>
[Collection("serial")]
public sealed class MessageWindowTests
{
    [Fact]
    public void OpensMessageWithHeadersTextAndAttachment()
    {
        TestEnv.ResetStores();
        TestEnv.NewAccount();
        var subject = "Окно письма " + Guid.NewGuid();
        // The same file name is added twice with different contents.
        TestEnv.Deliver(subject, "Первая строка письма\nвторая строка", "Отправитель <sender@example.test>",
            build: b =>
            {
                b.Attachments.Add("данные.bin", Encoding.UTF8.GetBytes("вложение"));
                b.Attachments.Add("данные.bin", Encoding.UTF8.GetBytes("второе вложение"));
            });

        TestEnv.RunUi(async () =>
        {
            var main = TestEnv.NewMainForm();
            var r = await InboxRef(main, subject);
            // The message starts unread, so the later Seen check shows that opening it marked it
            // read.
            Assert.False(r.Message.Seen);

            main.OpenMessage(r, main);
            var form = Application.OpenForms.OfType<MessageForm>().Single();
            var info = Field<ListBox>(form, "Сведения о письме");
            // The header lines fill in asynchronously, and waiting for the first item avoids
            // reading an empty list.
            Assert.True(await TestEnv.Until(() => info.Items.Count > 0));

            Assert.Equal(subject + " — Почта alvemex", form.Text);
            var lines = info.Items.Cast<string>().ToList();
            Assert.Equal("От: Отправитель <sender@example.test>", lines[0]);
            Assert.Equal("Кому: " + TestEnv.Email, lines[1]);
            Assert.Equal("Тема: " + subject, lines[2]);
            Assert.StartsWith("Дата: ", lines[3]);
            Assert.Contains("Первая строка письма", Field<MessageView>(form, "Текст письма").Text);
            Assert.StartsWith("данные.bin, ", (string)Field<ListBox>(form, "Вложения").Items[0]);
            // при MarkReadOnOpen письмо отмечается прочитанным
            Assert.True(await TestEnv.Until(() => r.Message.Seen));
            // Two attachments of one name are two files.
            var c = await main.GetContentAsync(r);
            var paths = new List<string>();
            // Each attachment is downloaded to its own path, and reading the files in attachment
            // order must give both contents in turn.
            foreach (var a in c.Attachments) paths.Add(await main.DownloadAttachmentAsync(r, a, c));
            Assert.Equal(["вложение", "второе вложение"], paths.Select(File.ReadAllText));
        });
    }

    [Fact]
    public void NextAndPreviousStopAtTheEndsOfTheFolder()
    {
        TestEnv.ResetStores();
        TestEnv.NewAccount();
        AppSettings.Current.AutoMaxSizeMb = 0;   // вложения чужих писем не качаются в фоне после теста
        var id = Guid.NewGuid();
        TestEnv.Deliver("Соседнее письмо 1 " + id);
        TestEnv.Deliver("Соседнее письмо 2 " + id);

        TestEnv.RunUi(async () =>
        {
            var main = TestEnv.NewMainForm();
            var first = await InboxRef(main, "Соседнее письмо 2 " + id);
            while (main.Neighbor(first, -1) is { } p) first = p;
            var second = main.Neighbor(first, 1)!;

            TestEnv.ClearSpoken();
            main.OpenMessage(first, main);
            var form = Application.OpenForms.OfType<MessageForm>().Single();
            Assert.True(await Shows(form, first));
            // At the first message the previous key only speaks the notice, and the window keeps
            // showing the same message.
            Press(form, "msg.prev");
            Assert.Contains("Это первое письмо", TestEnv.Spoken());
            Assert.True(await Shows(form, first));
            Press(form, "msg.next");
            Assert.True(await Shows(form, second));
            Press(form, "msg.prev");
            Assert.True(await Shows(form, first));
            form.Close();

            var last = second;
            while (main.Neighbor(last, 1) is { } n) last = n;
            main.OpenMessage(last, main);
            form = Application.OpenForms.OfType<MessageForm>().Single();
            Assert.True(await Shows(form, last));
            Press(form, "msg.next");
            Assert.Contains("Это последнее письмо", TestEnv.Spoken());
            Assert.True(await Shows(form, last));
        });
    }

    /// <summary>Письмо из INBOX после проверки почты главным окном.</summary>
    private static async Task<MessageRef> InboxRef(MainForm main, string subject)
    {
        // The refresh fills the inbox cache with the delivered message. Single fails if no message
        // or more than one has this subject.
        await main.RefreshAllAsync(false);
        var st = main.States.Single();
        var inbox = st.Folder(FolderKind.Inbox)!;
        return new MessageRef(st, inbox, inbox.Messages.Single(m => m.Subject == subject));
    }

    /// <summary>Окно показывает это письмо: его тема в заголовке окна и в сведениях.</summary>
    private static Task<bool> Shows(MessageForm form, MessageRef r) =>
        TestEnv.Until(() => form.Text == r.Message.SubjectText + " — Почта alvemex"
            && Field<ListBox>(form, "Сведения о письме").Items.Contains("Тема: " + r.Message.SubjectText));

    /// <summary>Клавиша действия окна, как её нажимает пользователь.</summary>
    private static void Press(Form form, string action) =>
        typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, new object[] { new Message(), Hotkeys.Get(action) });
}
