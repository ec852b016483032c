using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DalteRix.Core;
using DalteRix.UI;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using static DalteRix.Tests.TestEnv;

namespace DalteRix.Tests;

[CollectionDefinition("serial", DisableParallelization = true)]
public sealed class SerialCollection;

/// <summary>
/// Shared test support: the account of the local mail servers (scripts/mailservers.sh), fresh stores,
/// delivery of a message, and one UI thread with a WinForms message loop for windows.
/// </summary>
public static class TestEnv
{
    public const string Email = "user@example.test";
    public const string Password = "secret";

    /// <summary>The machine of the local servers: a setting, not an address in the code.</summary>
    public static string Host => Environment.GetEnvironmentVariable("SYTAREN_MAIL_HOST") is { Length: > 0 } h ? h : "localhost";

    /// <summary>An account for the local servers, added to the store and saved.</summary>
    public static Account NewAccount()
    {
        var a = new Account
        {
            Email = Email, DisplayName = "Тест", Password = Password,
            ImapHost = Host, ImapPort = 1143, ImapSecurity = SecurityMode.None,
            SmtpHost = Host, SmtpPort = 1587, SmtpSecurity = SecurityMode.None,
        };
        AccountStore.Accounts.Add(a);
        AccountStore.Save();
        return a;
    }

    /// <summary>Empties the data folder's stores and loads them again, as on a first run.</summary>
    public static void ResetStores()
    {
        AppPaths.EnsureFolders();
        foreach (var file in new[] { AppPaths.SettingsFile, AppPaths.AccountsFile, AppPaths.AddressBookFile,
                     Path.Combine(AppPaths.Data, "rss.json"), Path.Combine(AppPaths.Data, "senderfolders.json") })
            if (File.Exists(file)) File.Delete(file);
        foreach (var dir in new[] { AppPaths.Cache, AppPaths.Outbox, AppPaths.Attachments })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // The second call recreates the folders deleted above.
        AppPaths.EnsureFolders();
        BundledFiles.Install();
        AppSettings.Load();
        Sounds.AssignDefaults(AppSettings.Current);
        AppSettings.Current.CheckIntervalMinutes = 0;
        AppSettings.Current.AutoCheckUpdates = false;
        AppSettings.Current.Save();
        AccountStore.Load();
        AddressBook.Load();
        RssStore.Load();
        SenderFolders.Load();
    }

    /// <summary>Sends a message to the test account through the local submission server and waits until INBOX holds it.</summary>
    public static void Deliver(string subject, string body = "text", string? from = null, Action<BodyBuilder>? build = null)
    {
        var msg = new MimeMessage();
        msg.From.Add(MailboxAddress.Parse(from ?? Email));
        msg.To.Add(MailboxAddress.Parse(Email));
        msg.Subject = subject;
        var b = new BodyBuilder { TextBody = body };
        build?.Invoke(b);
        msg.Body = b.ToMessageBody();
        using (var smtp = new SmtpClient())
        {
            // Same host, ports and plain connection as NewAccount.
            smtp.Connect(Host, 1587, SecureSocketOptions.None);
            smtp.Authenticate(Email, Password);
            smtp.Send(msg);
            smtp.Disconnect(true);
        }
        using var imap = new ImapClient();
        imap.Connect(Host, 1143, SecureSocketOptions.None);
        imap.Authenticate(Email, Password);
        imap.Inbox.Open(FolderAccess.ReadOnly);
        // Up to 100 tries 100 ms apart, about 10 s. When they run out it returns without error, so
        // the subject should be unique to the test.
        for (var i = 0; i < 100 && imap.Inbox.Search(SearchQuery.SubjectContains(subject)).Count == 0; i++)
        {
            Thread.Sleep(100);
            imap.Inbox.Check();
        }
        imap.Disconnect(true);
    }

    /// <summary>
    /// One STA thread with a running message loop serves the whole run. The context is created on
    /// that thread before ready is set, so Post always lands there. Background, so it does not keep
    /// the test host alive.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> UiContext = new(() =>
    {
        SynchronizationContext? ctx = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ctx!;
    });

    /// <summary>Runs body on the one UI thread (await continues there); closes the windows it left open; rethrows failures.</summary>
    public static void RunUi(Func<Task> body, int seconds = 120)
    {
        var done = new TaskCompletionSource<bool>();
        UiContext.Value.Post(async _ =>
        {
            Exception? error = null;
            try { await body(); }
            catch (Exception ex) { error = ex; }
            // Windows are closed even when the body failed. Main forms are also tracked in
            // mainForms, since they may not be in OpenForms; Distinct avoids disposing one twice.
            foreach (var f in Application.OpenForms.Cast<Form>().Concat(mainForms).Distinct().ToList())
                try { f.Dispose(); if (f is MainForm m) m.Mail.Dispose(); } catch { }
            mainForms.Clear();
            if (error is null) done.SetResult(true); else done.SetException(error);
        }, null);
        if (!done.Task.Wait(TimeSpan.FromSeconds(seconds)) && !done.Task.IsFaulted)
            throw new TimeoutException($"UI body did not finish in {seconds} s");
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Waits (letting the UI thread run) until cond holds; false on timeout.</summary>
    public static async Task<bool> Until(Func<bool> cond, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!cond())
        {
            if (DateTime.UtcNow > end) return false;
            // Task.Delay resumes on the UI context, so the UI thread processes messages between
            // checks.
            await Task.Delay(100);
        }
        return true;
    }

    private static readonly List<MainForm> mainForms = [];

    /// <summary>The main window as Program.Main builds it, on the stores as they are in memory; call inside RunUi,
    /// which closes it and its mail connections at the end.</summary>
    public static MainForm NewMainForm()
    {
        BundledFiles.Install();
        Sounds.AssignDefaults(AppSettings.Current);
        var form = new MainForm(false);
        // Reading Handle creates the window without showing it, so code that needs a handle works.
        _ = form.Handle;
        // Kept so RunUi disposes it at the end.
        mainForms.Add(form);
        return form;
    }

    /// <summary>A window's controls, nested ones included.</summary>
    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>A field or button of a window by the name the screen reader hears.</summary>
    public static T Field<T>(Control root, string name) where T : Control =>
        All(root).OfType<T>().Single(c => c.AccessibleName == name);

    public static TreeView TreeOf(Control root) => All(root).OfType<TreeView>().Single();

    /// <summary>A private method of the main window, as its own menus and keys call it.</summary>
    public static object? Call(MainForm form, string name, params object[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);

    /// <summary>Runs a settings item by its title, as the settings window does for the main window.</summary>
    public static Func<string, string?> SettingsCommands(MainForm main)
    {
        var model = new SettingsModel(main, () => main, _ => { });
        IEnumerable<SettingsNode> Flat(IEnumerable<SettingsNode> nodes) => nodes.SelectMany(n => new[] { n }.Concat(Flat(n.Children ?? [])));
        var settings = Flat(model.Build()).ToList();
        // Single needs each title to be unique across the whole tree.
        return title => model.Run(settings.Single(n => n.Title == title));
    }

    /// <summary>A port on 127.0.0.1 that nothing listens on now, for a test's own server.</summary>
    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is released before returning.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Both the data folder and the base folder are read.
    /// </summary>
    private static IEnumerable<string> SpeechLogs =>
        new[] { AppPaths.Data, AppPaths.Base }.Select(d => Path.Combine(d, "speech.log"));

    /// <summary>What the stand-in screen reader was given to speak, a line per text.</summary>
    public static List<string> Spoken() =>
        SpeechLogs.Where(File.Exists).SelectMany(File.ReadAllLines).ToList();

    public static void ClearSpoken()
    {
        foreach (var f in SpeechLogs.Where(File.Exists)) File.Delete(f);
    }
}

/// <summary>
/// Answers the modal windows a job opens, as the user would: «Да» to a question, OK to a message and
/// the offer of a text window (their texts kept in Shown), the named row of a choice, a text typed into an input, a key pressed
/// into the hotkey capture, the named question's answer opened (a text window's text kept too). Under Mono
/// a message box is a Form too; its text is in its field msgbox_text.
/// </summary>
internal sealed class Dialogs : IDisposable
{
    public readonly List<string> Shown = [];
    public string Answer = "";
    public Keys Key;
    private readonly Timer timer = new() { Interval = 100 };
    /// <summary>
    /// The answered set ensures each form is answered once, even if its DialogResult is still None
    /// at the next tick.
    /// </summary>
    private readonly HashSet<Form> answered = [];

    public Dialogs()
    {
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.DialogResult == DialogResult.None && answered.Add(f)).ToList())
            {
                // The field exists only under Mono, so elsewhere the value is null and the window
                // title is used.
                var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f);
                Shown.Add(text as string ?? (f is TextDialog ? f.Text + ": " + All(f).OfType<TextBox>().Single().Text : f.Text));
                if (f is ChoiceDialog or FaqForm)
                {
                    var list = All(f).OfType<ListBox>().Single();
                    // An Answer not in the list gives index -1, so no row is selected.
                    list.SelectedIndex = list.Items.IndexOf(Answer);
                }
                if (f is InputDialog) All(f).OfType<TextBox>().First().Text = Answer;
                if (f is HotkeyCaptureDialog)
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
                        .Invoke(All(f).OfType<TextBox>().Single(), [new KeyEventArgs(Key)]);
                // The answer opens in its own window once this tick is over; the questions close after it.
                if (f is FaqForm)
                    f.BeginInvoke(new Action(() => { ((Button)f.AcceptButton!).PerformClick(); f.DialogResult = DialogResult.OK; }));
                else f.DialogResult = f is ChoiceDialog or InputDialog or HotkeyCaptureDialog or TextDialog ? DialogResult.OK : DialogResult.Yes;
            }
        };
        timer.Start();
    }

    public void Dispose() => timer.Dispose();
}
