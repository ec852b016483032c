/*
 * Shows every mail account in one tree of folders and messages, with a message text pane below it,
 * a native menu bar, a tray icon and a timer that starts mail checks. The constructor builds the
 * menu, lays out the controls, wires the tree, context menu and tray events, creates one
 * AccountState per stored account and then builds the tree. The Shown handler runs the startup
 * steps in order: sound, focus, optional hiding to the tray, the welcome text, then either an
 * offer to add an account or the pending mailto link and an optional check. ProcessCmdKey sends
 * menu tab keys, account hotkeys and Tab/Shift+Tab between the tree and the preview before the
 * base form sees them. Window messages pass through the menu bar first, and the form also imports
 * and exports the address book and builds a diagnostic text.
 */
using System.Runtime.InteropServices;
using System.Text;
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI;

/// <summary>
/// Главное окно: дерево папок и список писем всех ящиков в одном дереве и окно текста письма.
/// </summary>
public sealed partial class MainForm : BaseForm, IMessageNavigator
{
    /// <summary>
    /// Returns the form's own list without copying it, so callers see states added later but cannot
    /// change the list through this property.
    /// </summary>
    public IReadOnlyList<AccountState> States => states;
    public MailManager Mail { get; } = new();

    /// <summary>
    /// Holds one entry per account, filled in the constructor in AccountStore order;
    /// DiagnosticSummary reports accounts in this same order.
    /// </summary>
    private readonly List<AccountState> states = [];
    private readonly NativeMenuBar menuBar;
    private readonly MessageView preview = new();
    private readonly NativeTreeView tree = new() { HideSelection = false, FullRowSelect = true, ShowLines = true, ShowRootLines = true, ShowNodeToolTips = false };
    private readonly StatusStrip status = new();
    private readonly ToolStripStatusLabel statusLabel = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    private readonly ContextMenuStrip context = new();
    private readonly TrayIcon tray = new();
    private readonly Timer timer = new();
    private readonly List<(Account account, MessageInfo message)> arrived = [];
    private readonly HashSet<string> smartSticky = [];
    private string smartConfig = "";
    /// <summary>
    /// The message whose text the preview currently shows; AfterSelect clears it when the selection
    /// moves away from that message.
    /// </summary>
    private MessageRef? previewRef;
    private bool refreshing, exiting, updating;
    private readonly bool startHidden;
    /// <summary>
    /// Printed by DiagnosticSummary only when it has a value.
    /// </summary>
    private DateTime? lastCheck;
    /// <summary>
    /// Holds the pending poll timer from GoToTab; a new call disposes the old one, so at most one
    /// wait is running.
    /// </summary>
    private Timer? tabTimer;
    private bool rssUpdating;
    private Timer? positionTimer;
    private bool pageLoading;
    private Timer? toastTimer;
    private bool refocusOnActivate;
    private bool smartBusy;
    private SmartNavigator? smartNav;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint SetFocus(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, nint pid);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hwnd);

    private const string WelcomeText =
        "Приветствую вас в новом почтовом клиенте, адаптированном и полностью " +
        "доступном для незрячих и слабовидящих!\r\n\r\n" +
        "Программа находится в стадии отладки, поэтому не исключены баги. " +
        "Если вы обнаружили ошибку, в разделе «О программе» есть контакты разработчика для связи.\r\n\r\n" +
        "Данное приложение является полностью бесплатным, и если вы оценили данный почтовый " +
        "клиент, вы можете поблагодарить автора в разделе «О программе».";

    /// <summary>
    /// With startHidden set, the Shown handler sends the window to the tray and skips the welcome
    /// text and the no-accounts prompt.
    /// </summary>
    public MainForm(bool startHidden = false)
    {
        this.startHidden = startHidden;
        Scope = HotkeyScope.Main;
        Text = Ui.AppName;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(960, 680);

        // The menu bar is created before BuildMenu fills it; it is attached to the window only in
        // OnHandleCreated.
        menuBar = new NativeMenuBar(this);
        BuildMenu();
        // The static hook sends tab requests from drop-down menus to this form's GoToTab.
        TabDropDownMenu.TabRequested = GoToTab;

        var layout = new FieldGrid { Padding = new Padding(6) };
        layout.Add("Почтовые ящики", tree, fill: true);
        tree.AccessibleName = "Почтовые ящики";
        layout.Add("Текст письма", preview, height: 200);
        status.Items.Add(statusLabel);

        Controls.Add(layout);
        Controls.Add(status);
        Ui.AutoTabOrder(layout);

        // Links open on behalf of the account of the single selected item; with no single
        // selection the account passed is null.
        preview.OpenLink = url => OpenLink(url, SelectedSingle()?.State.Account);
        tree.AfterSelect += (_, _) =>
        {
            // Если выбрано другое письмо, показанный текст прошлого письма сбрасывается.
            var current = SelectedSingle();
            // The preview is cleared when nothing is selected, when the UID differs, or when the
            // UID matches in a different folder object. Folders are compared by reference, so UID
            // 42 in one folder and UID 42 in another count as different messages.
            if (previewRef != null && (current == null ||
                current.Message.Uid != previewRef.Message.Uid || !ReferenceEquals(current.Folder, previewRef.Folder)))
            {
                previewRef = null;
                preview.SetMessage("", null);
            }
        };
        tree.BeforeExpand += Tree_BeforeExpand;
        // Collapsing a smart-folder node closes that smart folder, not just the node.
        tree.AfterCollapse += (_, e) => { if (e.Node?.Tag is SmartTag) CloseSmart(e.Node); };
        tree.KeyDown += Tree_KeyDown;
        TreeEventFilter.Attach(tree);
        tree.NodeMouseDoubleClick += (_, e) => ActivateNode(e.Node);
        tree.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            var node = tree.GetNodeAt(e.Location);
            // Контекстное меню должно относиться к строке под курсором, поэтому она выделяется.
            if (node != null)
            {
                // Changing the selection raises AfterSelect, so the preview reset above runs
                // before the context menu is filled for this row.
                tree.SelectedNode = node;
            }
        };
        tree.ContextMenuStrip = context;
        // The menu is rebuilt on every opening; if FillContextMenu adds no items, the opening is
        // cancelled so an empty menu never appears.
        context.Opening += (_, e) => { FillContextMenu(); e.Cancel = context.Items.Count == 0; };
        // Фокус сразу в меню.
        context.Opened += (_, _) => BeginInvoke(FocusFirstMenuItem);

        tray.Text = Ui.AppName;
        tray.Icon = System.Drawing.SystemIcons.Application;
        tray.Activated += (_, _) => RestoreFromTray();
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Открыть", null, (_, _) => RestoreFromTray());
        // The tray command counts as a manual refresh, like the File menu item.
        trayMenu.Items.Add("Обновить почту", null, (_, _) => RefreshAllAsync(manual: true));
        trayMenu.Items.Add("Выход", null, (_, _) => ExitApp());
        tray.ContextMenuStrip = trayMenu;

        // Timer ticks pass manual: false, which separates automatic checks from the menu and tray
        // commands.
        timer.Tick += (_, _) => RefreshAllAsync(manual: false);
        SetupTimer();

        // The tree is built only after a state exists for every stored account.
        foreach (var acc in AccountStore.Accounts)
        {
            states.Add(CreateState(acc));
        }
        BuildTree();
        SetStatus("Готово");
        // The Shown handler is attached last, so its startup steps run on a fully built tree.
        Shown += MainForm_Shown;
    }

    /// <summary>Ссылка из текста письма: mailto: открывает окно нового письма от этого ящика, прочие — браузер.</summary>
    internal void OpenLink(string url, Account? account)
    {
        // Внутренняя ссылка mailto: открывает готовое окно письма.
        if (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            NewMessage(url[7..].Split('?')[0], account);
            return;
        }
        MessageView.OpenInBrowser(url);
    }

    private async void MainForm_Shown(object? sender, EventArgs e)
    {
        Sounds.Play(SoundEvent.Startup, wait: false);
        tree.Focus();
        // The first node is selected so the list has a current position once the window gets
        // focus.
        if (tree.Nodes.Count > 0) tree.SelectedNode = tree.Nodes[0];
        // The window hides only after focus and selection are set, so it comes back from the tray
        // with a selection.
        if (startHidden) HideToTray();

        // Приветствие: показывается один раз при первом запуске,
        // в режиме «в трее» пользователя не отвлекают.
        if (AppSettings.IsFirstRun && !startHidden)
        {
            TextDialog.Show(this, "Добро пожаловать", WelcomeText);
        }

        // The else branch also runs in tray mode with no accounts, so the pending mailto link and
        // the startup check still run there.
        if (states.Count == 0 && !startHidden)
        {
            if (Ui.Confirm(this, "Почтовых ящиков пока нет. Добавить ящик сейчас?"))
            {
                SettingsForm.Open(this, SettingsSection.Accounts);
            }
        }
        else
        {
            // Ссылка mailto:, из которой запустили программу, открывается после загрузки ящиков.
            OpenPendingMailto();
            // The startup check is awaited, so the automatic update check below starts only after
            // it finishes.
            if (AppSettings.Current.CheckOnStartup) await RefreshAllAsync(false);
        }
        // Тихая проверка обновлений на старте: заметит выпуск и без входа в «О программе».
        if (AppSettings.Current.AutoCheckUpdates) CheckUpdates(manual: false, owner: this);
    }

    private AccountState CreateState(Account acc)
    {
        var state = new AccountState(acc);
        // A null result means no cached folder list, and the state then starts with only the
        // outbox.
        var cached = MessageCache.LoadFolders(acc.Id);
        if (cached != null)
        {
            state.Folders.AddRange(cached);
        }
        // Псевдопапка «Исходящие» существует всегда — в ней показываются неотправленные письма.
        state.Folders.Add(new FolderInfo { FullName = "__outbox__", DisplayName = "Исходящие", Kind = FolderKind.Outbox });
        // Fills the outbox pseudo-folder right after it is added, before the tree is built.
        RefreshOutboxModel(state);
        return state;
    }

    /// <summary>Названия вкладок главного меню — для окна горячих клавиш.</summary>
    private IReadOnlyList<string> TabNames => menuBar.Titles;

    /// <summary>Перейти на вкладку строки меню по её номеру.</summary>
    public void GoToTab(int index)
    {
        // Indexes outside the current tab count are ignored.
        if (index < 0 || index >= menuBar.Titles.Count) return;
        // Disposing any earlier timer stops repeated presses from leaving several timers running.
        tabTimer?.Dispose();
        // Вкладка открывается, когда отпущена клавиша Alt, но не позже чем через 3 секунды.
        int waited = 0;
        // The tick fires every 30 ms and adds 30 to waited while Alt is held. After 100 ticks
        // (3000 ms) the tab opens even if Alt is still down.
        tabTimer = new Timer { Interval = 30 };
        tabTimer.Tick += (_, _) =>
        {
            if (waited < 3000 && (Control.ModifierKeys & Keys.Alt) != 0)
            {
                waited += 30;
                return;
            }
            tabTimer?.Stop();
            tabTimer?.Dispose();
            tabTimer = null;
            // A window hidden in the tray does not get menu focus when the wait ends.
            if (!Visible) return;
            menuBar.FocusTab(index);
        };
        tabTimer.Start();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // TabIndexOf returns a negative value for keys that are not tab keys, and the count check
        // also drops tabs the bar does not have.
        int tab = TabDropDownMenu.TabIndexOf(keyData);
        if (tab >= 0 && tab < menuBar.Titles.Count)
        {
            GoToTab(tab);
            return true;
        }
        // An account hotkey takes priority over the Tab handling below.
        var target = AccountHotkeys.Find(keyData);
        if (target != null)
        {
            JumpToAccount(target);
            return true;
        }
        // Клавиша Tab показывает текст выбранного письма и сразу переводит фокус в него.
        if (keyData == Keys.Tab && ActiveControl == tree)
        {
            // The key is consumed here, so the default Tab navigation does not also move focus.
            ShowPreview();
            return true;
        }
        // Shift+Tab в тексте письма возвращает фокус на список.
        if (keyData == (Keys.Shift | Keys.Tab) && ActiveControl == preview)
        {
            tree.Focus();
            return true;
        }
        // Keys not matched above keep their normal form handling.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The native menu is attached only once the window handle exists, after the base handler
        // has run.
        menuBar.Attach();
    }

    /// <summary>Сообщения меню проходят через собственную панель перед передачей форме.</summary>
    protected override void WndProc(ref Message m)
    {
        // When the menu bar reports the message as handled, the form's default processing is
        // skipped.
        if (menuBar.WndProc(ref m)) return;
        base.WndProc(ref m);
    }

    // ------------------------------------------------------------------ menu

    private void BuildMenu()
    {
        // Shortcut labels come from Hotkeys.ShortcutText by key id, so the menu text follows the
        // hotkey table.
        menuBar.Build(bar =>
        {
            // Вкладки строки меню — Файл, Настройки, О программе и Помощь.
            var file = bar.AddTab("Файл");
            file.Item("Написать новое письмо", Hotkeys.ShortcutText("main.new"), () => NewMessage());
            file.Item("Обновить сообщения во всех ящиках", Hotkeys.ShortcutText("main.refreshAll"), () => RefreshAllAsync(true));
            file.Item("Обновить текущую папку", Hotkeys.ShortcutText("main.refreshFolder"), RefreshCurrentFolder);
            file.Separator();
            file.Item("Поиск писем…", Hotkeys.ShortcutText("main.search"), OpenSearch);
            file.Item("Адресная книга…", Hotkeys.ShortcutText("main.addressBook"), () => AddressBookForm.Show(this, this, null));
            file.Item("Импорт адресной книги из других почтовых программ…", "", ImportAddresses);
            file.Item("Экспорт адресной книги в файл…", "", ExportAddresses);
            file.Item("Сводка по непрочитанным письмам", Hotkeys.ShortcutText("main.summary"), SaySummary);
            file.Item("Отметить все письма в папке прочитанными", Hotkeys.ShortcutText("main.markFolderRead"), MarkFolderRead);
            file.Separator();
            file.Item("Выход", "", ExitApp);

            // Settings is an action tab with one callback that opens SettingsForm, not a list of
            // items.
            bar.AddActionTab("Настройки", () => SettingsForm.Open(this));

            var about = bar.AddTab("О программе");
            about.Item("О программе…", "", () => TextDialog.Show(this, "О программе", AboutText));
            about.Item("Что нового…", "", () => TextDialog.Show(this, "Что нового", WhatsNewText));
            // The hotkey help receives the current tab names so it can list the menu tabs.
            about.Item("Список горячих клавиш…", "", () => TextDialog.Show(this, "Горячие клавиши", Hotkeys.HelpText(TabNames)));
            about.Item("Проверить обновление", "", () => CheckUpdates(manual: true, owner: this));
            about.Item("Вопросы и ответы…", "", () => FaqForm.Open(this));
            about.Item("Контакты и благодарность автору…", "", () => ContactsForm.Open(this));

            var help = bar.AddTab("Помощь");
            // Страницы получения пароля приложения у почтовых сервисов.
            foreach (var (_, name, url) in ProviderPresets.PasswordPages)
            {
                help.Item(name, "", () => MessageView.OpenInBrowser(url));
            }
            help.Separator();
            help.Item("Список горячих клавиш…", "", () => TextDialog.Show(this, "Горячие клавиши", Hotkeys.HelpText(TabNames)));
        });
    }

    // ------------------------------------------------------------------ address book import

    /// <summary>Импорт адресной книги из файла vCard, CSV или LDIF либо из «Контактов Windows».</summary>
    private void ImportAddresses()
    {
        // A null result means the dialog was cancelled; 0 is the file source, and any other index
        // reads Windows Contacts.
        var source = ChoiceDialog.Choose(this, "Импорт адресной книги", "Откуда импортировать",
            ["Из файла vCard, CSV или LDIF (Outlook, Thunderbird, The Bat!, Gmail, Яндекс, Mail.ru и другие)",
             "Из «Контактов Windows»"], default);
        if (source == null) return;

        List<(string name, string email)> found;
        // A read error from either source is logged and shown, and the import stops.
        try
        {
            if (source == 0)
            {
                using OpenFileDialog dlg = new()
                {
                    Title = "Файл адресной книги",
                    Filter = "Адресные книги (*.vcf; *.csv; *.ldif; *.ldi; *.contact)|*.vcf;*.vcard;*.csv;*.ldif;*.ldi;*.contact|" +
                             "vCard (*.vcf)|*.vcf;*.vcard|CSV (*.csv)|*.csv|LDIF (*.ldif)|*.ldif;*.ldi|Все файлы|*.*"
                };
                // Cancelling the file dialog ends the import without a message.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                found = AddressImport.ReadFile(dlg.FileName);
            }
            else
            {
                if (!Directory.Exists(AddressImport.WindowsContactsFolder))
                {
                    Ui.Info(this, "Папка «Контакты» Windows не найдена.");
                    return;
                }
                found = AddressImport.ReadWindowsContacts();
            }
        }
        catch (Exception ex)
        {
            Log.Error("Импорт адресной книги", ex);
            Ui.Error(this, "Не удалось прочитать адресную книгу: " + ex.Message);
            return;
        }

        int total = found.Select(x => x.email.ToLowerInvariant()).Distinct().Count();
        if (total == 0)
        {
            Ui.Info(this, "Адресов электронной почты не найдено.");
            return;
        }
        if (!Ui.Confirm(this, $"Найдено адресов: {total}. Добавить их в адресную книгу? " +
                     "Адреса, которые уже есть в книге, не повторятся."))
        {
            return;
        }
        var (added, skipped) = AddressImport.AddToBook(found);
        // The skipped count is appended only when it is above zero.
        Ui.Info(this, $"Добавлено адресов: {added}." + (skipped > 0 ? $" Уже были в адресной книге: {skipped}." : ""));
    }

    /// <summary>Пункт «Экспорт адресной книги в файл…» — для Outlook, Thunderbird, Gmail, телефона.</summary>
    private void ExportAddresses()
    {
        // With an empty book, no file dialog is shown.
        if (AddressBook.Contacts.Count == 0)
        {
            Ui.Info(this, "Адресная книга пуста.");
            return;
        }
        using SaveFileDialog dlg = new()
        {
            Title = "Экспорт адресной книги",
            Filter = "vCard — для Outlook, Thunderbird, Gmail, телефона (*.vcf)|*.vcf|CSV — для таблиц и других программ (*.csv)|*.csv",
            FileName = "Адресная книга"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // FilterIndex is 1-based: 2 is the CSV filter, and any other value writes vCard.
            if (dlg.FilterIndex == 2) AddressImport.ExportCsv(dlg.FileName);
            else AddressImport.ExportVCard(dlg.FileName);
            Say($"Адресная книга сохранена, адресов: {AddressBook.Contacts.Count}");
        }
        catch (Exception ex)
        {
            Log.Error("Экспорт адресной книги", ex);
            Ui.Error(this, "Не удалось сохранить файл: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------ диагностика

    /// <summary>Состояние ящиков и папок.</summary>
    public string DiagnosticSummary()
    {
        // Lists each account with its error or none, then each folder in Ordered order with
        // totals, unread and loaded counts. After that come the last check time, the smart folder
        // settings, folders excluded from sync and accounts that empty the trash on exit.
        StringBuilder sb = new();
        foreach (var st in states)
        {
            sb.AppendLine($"{st.Account.Email}: {(st.Error != null ? "ошибка — " + st.Error : "без ошибок")}");
            foreach (var f in Ordered(st))
            {
                sb.AppendLine($"  {f.DisplayName} [{f.FullName}, {f.Kind}]: всего {f.Total}, непрочитанных {f.Unread}, загружено {f.Messages.Count}");
            }
        }
        // Only the time of day is printed, not the date.
        if (lastCheck != null) sb.AppendLine($"Последняя проверка: {lastCheck:HH:mm:ss}");
        var smart = AppSettings.Current.SmartFolder;
        sb.AppendLine($"Умная папка: {(smart.Enabled ? "включена" : "выключена")}, место {smart.Position}, {smart.ModeTitle}, {smart.PeriodTitle}, папки: {smart.KindsTitle}, исключено ящиков: {smart.ExcludedAccounts.Count}");
        // The lifted comparison is false for a null list, so the join below only sees non-null,
        // non-empty lists.
        foreach (var st in states.Where(x => x.Account.NoSyncFolders?.Count > 0))
        {
            sb.AppendLine($"{st.Account.Email}: без синхронизации — {string.Join(", ", st.Account.NoSyncFolders!)}");
        }
        foreach (var st in states.Where(x => x.Account.EmptyTrashOnExit))
        {
            sb.AppendLine($"{st.Account.Email}: очистка корзины при выходе");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Rebuilt on every read, so it always shows the current version text from Updater.
    /// </summary>
    private static string AboutText =>
        "Почта alvemex, версия " + Updater.CurrentText + "\r\n\r\n" +
        "Почтовый клиент для Windows 10 и 11, полностью доступный при работе с экранным диктором NVDA.\r\n\r\n" +
        "Работает с ящиками Яндекс, Mail.ru, Gmail, Рамблер и другими почтовыми сервисами.\r\n" +
        "Все настройки и письма хранятся в папке программы.";
}
