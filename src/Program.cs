/*
 * Startup runs one instance per base folder. A named mutex decides which launch is first. A later
 * launch stores any mailto: argument through DefaultMail.SavePending, signals a shared named event
 * unless it is an autostart, and exits. The first launch installs error handlers, loads settings
 * and the stores, builds MainForm and waits on that event on a thread-pool thread, bringing the
 * window forward each time it is signalled. When the message loop ends, the wait is removed and
 * the settings are saved.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DalteRix.Core;
using DalteRix.UI;

namespace DalteRix;

static class Program {
    const string AppId = "SytaRen";

    [STAThread]
    static void Main(string[] args) {
        AppPaths.EnsureFolders();
        // The key includes a hash of the lower-cased base folder, so launches share one mutex and
        // event only when their folders match, ignoring case.
        var runKey = AppId + "_" + AppPaths.StableHash(AppPaths.Base.ToLowerInvariant()).ToString("x8");
        // Auto-reset, so each Set releases the waiting callback once and the event returns to
        // unsignalled by itself.
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, runKey + "_show");
        // first is true only for the process that created the mutex, and that process keeps
        // ownership until it is disposed at exit.
        using var mutex = new Mutex(true, runKey, out var first);
        var mailto = args.FirstOrDefault(a => a.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));
        if (!first) {
            if (mailto != null) {
                DefaultMail.SavePending(mailto);
            }

            // A second launch by autostart exits quietly and does not pull the running window
            // forward.
            if (!args.Any(a => a.Equals("--autostart", StringComparison.OrdinalIgnoreCase))) {
                // AllowSetForegroundWindow(ASFW_ANY): первый экземпляр получит право перевести окно на передний план
                AllowSetForegroundWindow(-1);
                showEvent.Set();
            }
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends UI-thread exceptions to ThreadException, where they are logged and
        // shown, instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => {
            Log.Error("Необработанная ошибка", e.Exception);
            MessageBox.Show("Произошла ошибка: " + e.Exception.Message, Ui.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => {
            if (e.ExceptionObject is Exception ex) {
                Log.Error("Критическая ошибка", ex);
            }
        };
        // SetObserved marks a background task's exception as handled after logging it.
        TaskScheduler.UnobservedTaskException += (_, e) => {
            Log.Error("Фоновая ошибка", e.Exception);
            e.SetObserved();
        };
        BundledFiles.Install();
        AppSettings.Load();
        Sounds.AssignDefaults(AppSettings.Current);
        // On first run, settings are written at once, before the rest of the startup runs.
        if (AppSettings.IsFirstRun) {
            AppSettings.Current.Save();
        }
        AccountStore.Load();
        AddressBook.Load();
        RssStore.Load();
        SenderFolders.Load();
        AppPaths.ClearTemp();
        var s = AppSettings.Current;
        if (s.RunAtStartup) {
            Autostart.Apply(true);
        }
        // Starts hidden only when launched with --autostart and either tray option is on.
        var minimize = args.Any(a => a.Equals("--autostart", StringComparison.OrdinalIgnoreCase)) && (s.MinimizeToTray || s.TrayOnClose);
        if (mailto != null) {
            DefaultMail.SavePending(mailto);
        }
        var form = new MainForm(minimize);
        // Timeout -1 waits without limit, and executeOnlyOnce false keeps the callback for every
        // signal. A signal that arrives before the form handle exists is ignored, and BeginInvoke
        // moves the call onto the UI thread.
        var waiter = ThreadPool.RegisterWaitForSingleObject(showEvent, (_, _) => {
            try {
                if (form.IsHandleCreated && !form.IsDisposed) {
                    form.BeginInvoke(new Action(form.ShowFromOutside));
                }
            } catch { /* окно уже закрыто */ }
        }, null, -1, false);
        Application.Run(form);
        // The wait is removed before the settings are saved, so the callback no longer touches the
        // closed form.
        waiter.Unregister(null);
        AppSettings.Current.Save();
    }

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
