/*
 * Shows a notification-area icon by calling Shell_NotifyIcon directly, with a private native
 * window that receives the icon's callback messages. Visible adds or deletes the icon, and Text or
 * Icon changes are sent as modifications only while the shell has accepted the icon. Left clicks,
 * keyboard selection and balloon clicks become one delayed, debounced Activated event. A right
 * click or the context-menu key shows ContextMenuStrip. When the taskbar is recreated, the icon is
 * re-added if it should be visible.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DalteRix.UI;

/// <summary>
/// Собственный значок в системном трее (Shell_NotifyIcon напрямую).
/// </summary>
public sealed class TrayIcon : IDisposable
{
    const int WM_USER = 0x0400;
    /// <summary>
    /// The shell posts this message to the window for icon events, with the event code in the low
    /// word of LParam.
    /// </summary>
    const int CallbackMessage = WM_USER + 66;
    const int WM_CONTEXTMENU = 0x007B;
    const int WM_LBUTTONUP = 0x0202;
    const int WM_LBUTTONDBLCLK = 0x0203;
    const int WM_RBUTTONUP = 0x0205;
    const int NIN_SELECT = WM_USER + 0;              // 1024 — v4: левый клик
    const int NIN_KEYSELECT = WM_USER + 1;           // 1025 — v4: Enter/пробел
    const int NIN_BALLOONUSERCLICK = WM_USER + 5;    // 1029 — клик по выноске

    const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    const int NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10, NIF_SHOWTIP = 0x80;
    const int NOTIFYICON_VERSION_4 = 4;

    readonly Window window;
    /// <summary>
    /// Zero if registration failed, and Handle then ignores it.
    /// </summary>
    readonly int taskbarCreated;
    /// <summary>
    /// visible is the requested state; added is whether the shell accepted NIM_ADD. The two differ
    /// after a failed add or a taskbar restart.
    /// </summary>
    bool visible, added;
    Icon? icon;
    DateTime lastActivate;
    string text = "";

    /// <summary>Пользователь активировал значок (левым кликом).</summary>
    public event EventHandler? Activated;

    /// <summary>Контекстное меню значка.</summary>
    public ContextMenuStrip? ContextMenuStrip { get; set; }

    public TrayIcon()
    {
        window = new Window(this);
        taskbarCreated = RegisterWindowMessage("TaskbarCreated");
    }

    public string Text
    {
        get => text;
        // 127 characters leaves room for the terminator in the 128-character szTip buffer.
        set { text = value.Length > 127 ? value[..127] : value; Update(); }
    }

    public Icon? Icon
    {
        get => icon;
        set { icon = value; Update(); }
    }

    public bool Visible
    {
        get => visible;
        set
        {
            if(visible == value) return;
            visible = value;
            if(visible) Add(); else Remove();
        }
    }

    NOTIFYICONDATA Data(int flags)
    {
        // Every call uses the same window handle and uID 1, which together identify the icon to
        // the shell; flags choose which fields it reads.
        return new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = window.Handle,
            uID = 1,
            uFlags = flags,
            uCallbackMessage = CallbackMessage,
            hIcon = icon?.Handle ?? IntPtr.Zero,
            szTip = text,
            szInfo = "",
            szInfoTitle = ""
        };
    }

    void Add()
    {
        var d = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
        // If the add fails, added stays false, so updates, balloons and removal do nothing until a
        // taskbar restart retries the add.
        added = Shell_NotifyIcon(NIM_ADD, ref d);
        if(!added) return;

        var v = Data(0);
        // Version 4 switches callbacks to NIN_SELECT-style events and puts anchor coordinates in
        // WParam for WM_CONTEXTMENU.
        v.uTimeoutOrVersion = NOTIFYICON_VERSION_4;
        Shell_NotifyIcon(NIM_SETVERSION, ref v);
    }

    void Remove()
    {
        if(!added) return;
        var d = Data(0);
        Shell_NotifyIcon(NIM_DELETE, ref d);
        added = false;
    }

    void Update()
    {
        if(!added) return;
        var d = Data(NIF_ICON | NIF_TIP | NIF_SHOWTIP);
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    public void ShowBalloonTip(int timeout, string title, string message, ToolTipIcon tipIcon)
    {
        if(!added) return;
        var d = Data(NIF_INFO);
        // The limits of 63 and 255 characters match the 64- and 256-character buffers, less the
        // terminator.
        d.szInfoTitle = title.Length > 63 ? title[..63] : title;
        d.szInfo = message.Length > 255 ? message[..255] : message;
        d.uTimeoutOrVersion = timeout;
        // These are the shell's info, warning and error balloon icons; None and any other value
        // show no icon.
        d.dwInfoFlags = tipIcon switch
        {
            ToolTipIcon.Info => 1,
            ToolTipIcon.Warning => 2,
            ToolTipIcon.Error => 3,
            _ => 0
        };
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    bool Handle(ref Message m)
    {
        // The restarted shell has forgotten the icon, so it is re-added; false lets default
        // processing still see the message.
        if(m.Msg == taskbarCreated && taskbarCreated != 0)
        {
            added = false;
            if(visible) Add();
            return false;
        }
        if(m.Msg != CallbackMessage) return false;

        int ev = (int)((long)m.LParam & 0xFFFF);
        switch(ev)
        {
            case NIN_SELECT:              // v4: левый клик
            case NIN_KEYSELECT:           // v4: Enter/пробел
            case NIN_BALLOONUSERCLICK:
            case WM_LBUTTONUP:
            case WM_LBUTTONDBLCLK:
                // Один клик может прийти несколькими сообщениями (WM_LBUTTONUP и NIN_SELECT);
                // повторы в пределах лимита времени отбрасываются.
                if((DateTime.Now - lastActivate).TotalMilliseconds < 500)
                    return true;
                lastActivate = DateTime.Now;
                // Отложенная активация: не открываем окно прямо из обработчика кликов трея.
                var defer = new Timer { Interval = 150 };
                defer.Tick += (_, _) => { defer.Stop(); defer.Dispose(); Activated?.Invoke(this, EventArgs.Empty); };
                defer.Start();
                return true;
            case WM_CONTEXTMENU:          // клавиатура (Apps) или правый клик (v3)
            case WM_RBUTTONUP:
                // Only WM_CONTEXTMENU carries an anchor; a right-button release falls back to the
                // cursor position.
                ShowMenu(ev == WM_CONTEXTMENU ? m.WParam : IntPtr.Zero);
                return true;
        }
        return false;
    }

    void ShowMenu(IntPtr anchor)
    {
        var menu = ContextMenuStrip;
        if(menu == null) return;

        var pt = Cursor.Position;
        if(anchor != IntPtr.Zero)
        {
            // x и y — знаковые 16-битные: на мониторах левее или выше основного
            // они отрицательные
            long v = (long)anchor;
            // Example: an anchor of 0xFFF60064 gives x = 100 and y = -10.
            pt = new Point((short)(v & 0xFFFF), (short)((v >> 16) & 0xFFFF));
        }

        // Making the owner window foreground lets the popup menu close normally when the user
        // clicks elsewhere.
        SetForegroundWindow(window.Handle);
        menu.Show(pt);
        // Highlights the first usable item so the menu can be driven from the keyboard.
        menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Enabled && i.Available)?.Select();
    }

    public void Dispose()
    {
        // The icon is removed while the window handle still exists, because the shell identifies
        // the icon by that handle.
        Remove();
        visible = false;
        // Only InvalidCastException is swallowed; any other failure to destroy the handle
        // propagates.
        try { window.DestroyHandle(); }
        catch (InvalidCastException) { /* Mono: X11-драйвер не умеет уничтожать окно без элемента управления */ }
    }

    sealed class Window : NativeWindow
    {
        readonly TrayIcon owner;

        public Window(TrayIcon owner)
        {
            this.owner = owner;
            CreateHandle(new CreateParams { Caption = "SytaRenTray" });
        }

        protected override void WndProc(ref Message m)
        {
            // Messages the tray logic consumes do not reach default window processing.
            if(owner.Handle(ref m)) return;
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// Field order, types and buffer sizes must match the shell's Unicode structure, and cbSize
    /// tells the shell which layout it is receiving.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        /// <summary>
        /// State, GUID and balloon-icon fields are always left zeroed.
        /// </summary>
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hwnd);
}
