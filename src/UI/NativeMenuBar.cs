/*
 * Builds a Win32 menu bar for a WinForms form and routes its commands to .NET actions. Build runs
 * a callback that adds tabs and items, Attach puts the bar on the window and installs a thread
 * message-filter hook, and Dispose removes that hook. The owner form must pass its window messages
 * to WndProc, which runs item actions and handles tabs that run an action instead of opening a
 * popup. WndProc also records which menu has the selection, and FilterProc reads that to swallow
 * Left and Right inside tab popups. FocusTab enters the menu and then steps right to reach a given
 * tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DalteRix.Core;

namespace DalteRix.UI
{
    /// <summary>
    /// Меню окна, собранное из меню Win32 вместо MenuStrip.
    /// Команды пунктов приходят через WM_COMMAND; вкладка-действие вместо открытия
    /// подменю закрывает меню и выполняет своё действие. Стрелки влево и вправо
    /// внутри подменю вкладок перехватываются фильтром сообщений меню.
    /// </summary>
    public sealed class NativeMenuBar : IDisposable
    {
        // winuser.h.
        const uint MF_STRING = 0x0000, MF_POPUP = 0x0010, MF_SEPARATOR = 0x0800;
        const int WM_COMMAND = 0x0111, WM_SYSCOMMAND = 0x0112, WM_INITMENUPOPUP = 0x0117,
                  WM_MENUSELECT = 0x011F, WM_ENTERMENULOOP = 0x0211, WM_EXITMENULOOP = 0x0212,
                  WM_KEYDOWN = 0x0100;
        const int SC_KEYMENU = 0xF100;
        /// <summary>
        /// A WH_MSGFILTER hook sees messages in this thread's modal loops, and the code MSGF_MENU
        /// marks messages from a menu loop.
        /// </summary>
        const int WH_MSGFILTER = -1, MSGF_MENU = 2;
        const byte VK_RIGHT = 0x27, VK_LEFT = 0x25;
        /// <summary>
        /// The arrow keys are extended keys, so each synthetic press and release carries
        /// KEYEVENTF_EXTENDEDKEY.
        /// </summary>
        const uint KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_EXTENDEDKEY = 0x0001;

        [DllImport("user32.dll")] static extern IntPtr CreateMenu();
        [DllImport("user32.dll")] static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool AppendMenuW(IntPtr menu, uint flags, IntPtr id, string text);
        [DllImport("user32.dll")] static extern bool SetMenu(IntPtr hwnd, IntPtr menu);
        [DllImport("user32.dll")] static extern bool DrawMenuBar(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool DestroyMenu(IntPtr menu);
        [DllImport("user32.dll")] static extern bool EndMenu();
        [DllImport("user32.dll")] static extern bool PostMessageW(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);
        [DllImport("user32.dll")]
        static extern IntPtr SetWindowsHookExW(int id, HookProc proc, IntPtr module, uint threadId);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

        delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
        [StructLayout(LayoutKind.Sequential)]
        struct MSG { public IntPtr hwnd; public int message; public IntPtr wParam, lParam; public int time, x, y; }

        /// <summary>
        /// Set by WndProc from WM_ENTERMENULOOP until WM_EXITMENULOOP.
        /// </summary>
        public bool InMenu { get; private set; }
        public IReadOnlyList<string> Titles => titles;

        readonly Form owner;
        IntPtr bar;
        /// <summary>
        /// Holds the handle of every tab popup in the current build, so the filter can tell a tab
        /// popup from other menus.
        /// </summary>
        readonly List<IntPtr> popups = new List<IntPtr>();
        readonly Dictionary<int, Action> commands = new Dictionary<int, Action>();
        /// <summary>
        /// Keyed by popup handle, because WM_INITMENUPOPUP reports the opening popup in wParam.
        /// </summary>
        readonly Dictionary<IntPtr, Action> openInstead = new Dictionary<IntPtr, Action>();
        readonly List<string> titles = new List<string>();
        IntPtr hook;
        readonly HookProc hookProc;
        IntPtr currentMenu;                // меню, в котором сейчас выбор
        Action pendingOpen;                 // действие вкладки, выполняемое после выхода из меню
        int pendingRights;                  // сколько шагов вправо сделать после входа в меню
        /// <summary>
        /// Shared by Item and AddActionTab and reset by every Build, so ids are unique only within
        /// one build.
        /// </summary>
        int nextId = 1000;

        public NativeMenuBar(Form owner)
        {
            this.owner = owner;
            // The delegate is stored in a field because native code holds only a function pointer
            // to it, and the field keeps the delegate alive for the object's lifetime.
            hookProc = FilterProc;
        }

        /// <summary>Собирает меню заново и ставит его окну, старое уничтожает.</summary>
        public void Build(Action<NativeMenuBar> build)
        {
            if (InMenu) EndMenu();
            // The old bar is destroyed only after the window has the new one, and destroying a bar
            // also destroys its popups.
            var old = bar;
            popups.Clear();
            commands.Clear();
            nextId = 1000;
            openInstead.Clear();
            titles.Clear();

            bar = CreateMenu();
            build(this);
            // Before the handle exists, the bar is only stored, and Attach puts it on the window
            // later.
            if (owner.IsHandleCreated)
            {
                SetMenu(owner.Handle, bar);
                DrawMenuBar(owner.Handle);
            }
            if (old != IntPtr.Zero) DestroyMenu(old);
        }

        /// <summary>Ставит меню окну и устанавливает фильтр сообщений меню.</summary>
        public void Attach()
        {
            if (bar != IntPtr.Zero)
            {
                SetMenu(owner.Handle, bar);
                DrawMenuBar(owner.Handle);
            }
            if (hook == IntPtr.Zero)
                hook = SetWindowsHookExW(WH_MSGFILTER, hookProc, IntPtr.Zero, GetCurrentThreadId());
        }

        public sealed class Tab
        {
            readonly NativeMenuBar bar;
            readonly IntPtr popup;
            internal Tab(NativeMenuBar bar, IntPtr popup) { this.bar = bar; this.popup = popup; }

            /// <summary>Пункт с командой; сочетание клавиш пишется справа через табуляцию.</summary>
            public void Item(string text, string shortcut, Action action)
            {
                // The first item after Build gets id 1000, the next gets 1001, and so on.
                int id = bar.nextId++;
                bar.commands[id] = action;
                // Text after a tab character is shown right-aligned in a Win32 menu item.
                AppendMenuW(popup, MF_STRING, (IntPtr)id,
                    string.IsNullOrEmpty(shortcut) ? text : text + "\t" + shortcut);
            }

            public void Separator() => AppendMenuW(popup, MF_SEPARATOR, IntPtr.Zero, null);
        }

        /// <summary>Вкладка с подменю; идентификаторы команд начинаются с 1000.</summary>
        public Tab AddTab(string title)
        {
            var p = CreatePopupMenu();
            popups.Add(p);
            AppendMenuW(bar, MF_POPUP, p, title);
            titles.Add(title);
            return new Tab(this, p);
        }

        /// <summary>Вкладка, которая вместо подменю выполняет действие.</summary>
        public void AddActionTab(string title, Action open)
        {
            var p = CreatePopupMenu();
            popups.Add(p);
            // This placeholder item gets an id but no entry in commands, so choosing it through
            // WM_COMMAND runs nothing, and the tab's action runs through openInstead.
            AppendMenuW(p, MF_STRING, (IntPtr)nextId++, title);
            AppendMenuW(bar, MF_POPUP, p, title);
            openInstead[p] = open;
            titles.Add(title);
        }

        /// <summary>Входит в меню и ставит выбор на вкладку с данным номером.</summary>
        public void FocusTab(int index)
        {
            if (index < 0 || index >= titles.Count || !owner.IsHandleCreated) return;
            if (InMenu) EndMenu();
            // WM_ENTERMENULOOP reads this count. For example, index 2 gives two Right presses,
            // which move from the first tab to the third.
            pendingRights = index;
            // SC_KEYMENU with a zero lParam enters the menu bar as if Alt were pressed, with the
            // first tab selected.
            PostMessageW(owner.Handle, WM_SYSCOMMAND, (IntPtr)SC_KEYMENU, IntPtr.Zero);
        }

        /// <summary>Обрабатывает сообщения окна, относящиеся к меню; true — сообщение обработано.</summary>
        public bool WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_COMMAND:
                    // A high word of 0 marks a menu command rather than an accelerator, a zero
                    // lParam means no control sent it, and the low word is the item id.
                    if (((long)m.WParam >> 16 & 0xFFFF) == 0 && m.LParam == IntPtr.Zero &&
                        commands.TryGetValue((int)(m.WParam.ToInt64() & 0xFFFF), out var action))
                    {
                        owner.BeginInvoke(action);     // выполнить после закрытия меню
                        return true;
                    }
                    break;

                case WM_INITMENUPOPUP:
                    // Ending the menu here keeps the popup from being used, and the stored action
                    // runs when WM_EXITMENULOOP arrives.
                    if (openInstead.TryGetValue(m.WParam, out var act))
                    { pendingOpen = act; EndMenu(); }
                    break;

                case WM_MENUSELECT:
                    // The lParam here is the menu that holds the selected item.
                    currentMenu = m.LParam;
                    break;

                case WM_ENTERMENULOOP:
                    InMenu = true;
                    if (pendingRights > 0)
                    {
                        // Each step is a synthetic key press followed by a release, and the menu
                        // loop handles them as Right arrows.
                        for (int i = 0; i < pendingRights; i++)
                        { keybd_event(VK_RIGHT, 0, KEYEVENTF_EXTENDEDKEY, 0);
                          keybd_event(VK_RIGHT, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, 0); }
                        pendingRights = 0;
                    }
                    break;

                case WM_EXITMENULOOP:
                    InMenu = false;
                    currentMenu = IntPtr.Zero;
                    // The field is cleared before queueing, so each action tab runs its action
                    // once.
                    if (pendingOpen != null) { var a = pendingOpen; pendingOpen = null; owner.BeginInvoke(a); }
                    break;
            }
            return false;
        }

        nint FilterProc(int code, nint wParam, nint lParam)
        {
            try
            {
                // This acts only inside a menu loop and only when the selection is in a popup, not
                // on the bar itself.
                if (code == MSGF_MENU && currentMenu != IntPtr.Zero && currentMenu != bar)
                {
                    var msg = Marshal.PtrToStructure<MSG>(lParam);
                    if (msg.message == WM_KEYDOWN)
                    {
                        int vk = (int)msg.wParam;
                        if ((vk == VK_LEFT || vk == VK_RIGHT) && popups.Contains(currentMenu))
                            return 1;   // стрелку в подменю вкладки не пропускать
                    }
                }
            }
            catch (Exception ex) { Log.Error("Меню", ex); }
            // Every other message, and any message after an exception, goes on to the next hook.
            return CallNextHookEx(hook, code, wParam, lParam);
        }

        public void Dispose()
        {
            // The handle is cleared, so a second Dispose does nothing.
            if (hook != IntPtr.Zero) { UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
        }
    }
}
