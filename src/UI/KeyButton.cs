/*
 * Replaces the accessibility objects WinForms creates for a button and a tree. TreeEventFilter
 * thins out accessibility events from tracked trees by rewriting comctl32's import slot for
 * NotifyWinEvent, so calls pass through Filter, which drops some events and forwards the rest to
 * the real function. Attach registers a tree's handle and installs the hook when the first handle
 * is tracked. Quiet and QuietAlways return disposable scopes that raise a suppression counter for
 * the length of a using block. Tree state changes are always dropped, and only expands or
 * collapses that follow recent user input are spoken instead.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DalteRix.Core;

namespace DalteRix.UI;

/// <summary>
/// Кнопка, которая сообщает программе доступности свою горячую клавишу.
/// </summary>
public sealed class KeyButton : Button
{
    /// <summary>Текст горячих клавиш, перечитывается при каждом запросе свойства.</summary>
    public Func<string>? Shortcut { get; set; }

    /// <summary>
    /// Reports the button's Shortcut text instead of the default keyboard shortcut and fixes the
    /// role.
    /// </summary>
    sealed class KeyButtonAccessible : ButtonBaseAccessibleObject
    {
        readonly KeyButton owner;

        public KeyButtonAccessible(KeyButton owner) : base(owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// The delegate runs on every read, so a changed hotkey binding shows up without rebuilding
        /// the button; a null delegate or an empty string falls back to the base shortcut.
        /// </summary>
        public override string? KeyboardShortcut
            => owner.Shortcut?.Invoke() is { Length: > 0 } s ? s : base.KeyboardShortcut;

        // Роль кнопки задана явно.
        public override AccessibleRole Role => AccessibleRole.PushButton;
    }

    protected override AccessibleObject CreateAccessibilityInstance()
        => new KeyButtonAccessible(this);
}

/// <summary>Дерево с базовым объектом доступности элемента вместо объекта TreeView.</summary>
public sealed class NativeTreeView : TreeView
{
    protected override AccessibleObject CreateAccessibilityInstance()
        => new ControlAccessibleObject(this);
}

/// <summary>
/// Подменяет NotifyWinEvent в comctl32 и глушит лишние события доступности у отслеживаемых
/// деревьев; раскрытие и свёртывание узла, вызванное пользователем, оглашается отдельно.
/// </summary>
public static class TreeEventFilter
{
    const uint EVENT_OBJECT_FOCUS = 0x8005;
    const uint EVENT_OBJECT_SELECTION = 0x8006;
    const uint EVENT_OBJECT_STATECHANGE = 0x800A;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void NotifyWinEventProc(uint ev, IntPtr hwnd, int idObject, int idChild);

    /// <summary>
    /// original is the real NotifyWinEvent. hook must stay referenced for the life of the process,
    /// because the native slot holds only a function pointer and a collected delegate would leave
    /// that pointer dangling.
    /// </summary>
    static NotifyWinEventProc? original;
    static NotifyWinEventProc? hook;
    /// <summary>
    /// Handles of tracked trees, read and written under a lock because Filter receives every
    /// NotifyWinEvent call comctl32 makes.
    /// </summary>
    static readonly HashSet<IntPtr> trees = new();
    static bool installed;
    static DateTime lastInput;

    /// <summary>Глушит все события деревьев.</summary>
    public static int SuppressAll;

    /// <summary>Глушит события деревьев, кроме перехода фокуса и выделения.</summary>
    public static int SuppressState;

    /// <summary>Глушит события деревьев, пока область не освобождена; только при краткой речи.</summary>
    public static IDisposable Quiet(bool all = false)
    {
        // Without the hook, or with brief speech off, a shared no-op scope is returned, so callers
        // can always wrap code in a using block.
        if (!installed || !AppSettings.Current.BriefSpeech)
            return Nothing;
        return new Scope(all);
    }

    /// <summary>То же, что Quiet, но независимо от настройки краткой речи.</summary>
    public static IDisposable QuietAlways()
    {
        if (!installed)
            return Nothing;
        return new Scope(false);
    }

    static bool Busy => SuppressAll > 0 || SuppressState > 0;

    /// <summary>
    /// Events for handles that are not tracked trees pass straight through; events for tracked
    /// trees are filtered by the rules below.
    /// </summary>
    static void Filter(uint ev, IntPtr hwnd, int idObject, int idChild)
    {
        bool tree;
        lock (trees)
            tree = hwnd != IntPtr.Zero && trees.Contains(hwnd);
        if (tree)
        {
            // Смена состояния дерева не пропускается никогда: её оглашает SayState.
            if (ev == EVENT_OBJECT_STATECHANGE)
                return;
            if (SuppressAll > 0)
                return;
            // При глушении состояния переход фокуса и выделения проходят.
            if (SuppressState > 0 && ev != EVENT_OBJECT_FOCUS && ev != EVENT_OBJECT_SELECTION)
                return;
        }
        original?.Invoke(ev, hwnd, idObject, idChild);
    }

    public static void Attach(TreeView view)
    {
        if (view.IsHandleCreated)
            Track(view);
        // The handle is tracked again whenever it is recreated, because the value changes;
        // HandleDestroyed removes the old value.
        view.HandleCreated += (_, _) => Track(view);
        view.HandleDestroyed += (_, _) =>
        {
            lock (trees)
                trees.Remove(view.Handle);
        };
        // Время последнего ввода: оглашается только смена состояния, вызванная пользователем.
        view.KeyDown += (_, _) => lastInput = DateTime.Now;
        view.MouseDown += (_, _) => lastInput = DateTime.Now;

        view.AfterExpand += (_, e) => SayState(view, e.Node, "развёрнуто");
        view.AfterCollapse += (_, e) => SayState(view, e.Node, "свёрнуто");
    }

    static void Track(TreeView view)
    {
        lock (trees)
            trees.Add(view.Handle);
        Install();
    }

    static void SayState(TreeView view, TreeNode? node, string text)
    {
        // Speaks only when no suppression scope is open, the changed node is the selected one and
        // the tree has focus.
        if (!installed || Busy || node == null || node != view.SelectedNode || !view.Focused)
            return;
        // Example: a key pressed at 0 ms followed by an expand at 1200 ms is spoken, while an
        // expand at 2000 ms stays silent.
        if ((DateTime.Now - lastInput).TotalMilliseconds > 1500)
            return;

        Announcer.Say(text, view);
    }

    static void Install()
    {
        if (installed)
            return;
        try
        {
            // The pointer is taken from user32's export, so forwarding reaches the real function
            // and not the rewritten slot.
            var user32 = GetModuleHandle("user32.dll");
            var proc = GetProcAddress(user32, "NotifyWinEvent");
            if (proc == IntPtr.Zero)
                return;
            original = Marshal.GetDelegateForFunctionPointer<NotifyWinEventProc>(proc);
            hook = Filter;
            var hookPtr = Marshal.GetFunctionPointerForDelegate(hook);

            // Подмена импорта NotifyWinEvent в comctl32.
            int patched = 0;
            foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
                if (m.ModuleName.Equals("comctl32.dll", StringComparison.OrdinalIgnoreCase))
                    patched += Patch(m.BaseAddress, hookPtr);

            // installed stays false when no slot was rewritten or an exception occurred, so the
            // next Track tries again.
            installed = patched > 0;
        }
        catch (Exception ex)
        {
            Log.Error("Фильтр событий дерева", ex);
        }
    }

    /// <summary>
    /// Walks the name table, whose 8-byte entries end at zero, in step with the address table;
    /// entry i of one matches entry i of the other. A negative value has the ordinal bit set and
    /// has no name. Otherwise the RVA points to a hint/name record whose name starts 2 bytes in.
    /// </summary>
    static bool Replace(nint moduleBase, IntPtr hookPtr, long names, long addresses)
    {
        for (int i = 0; ; i++)
        {
            long rva = Marshal.ReadInt64(moduleBase + (int)names, i * 8);
            if (rva == 0)
                return false;
            if (rva < 0 || ReadName(moduleBase + (int)(rva & 0x7fffffffL) + 2) != "NotifyWinEvent")
                continue;
            var entry = moduleBase + (int)addresses + i * 8;
            // 0x04 is PAGE_READWRITE; the previous protection is restored right after the write.
            if (!VirtualProtect(entry, (nuint)8, 0x04, out uint old))
                return false;
            Marshal.WriteIntPtr(entry, hookPtr);
            VirtualProtect(entry, (nuint)8, old, out _);
            return true;
        }
    }

    static string ReadName(nint p) => Marshal.PtrToStringAnsi(p) ?? "";

    /// <summary>Подменяет NotifyWinEvent в таблицах импорта и отложенного импорта модуля PE32+.</summary>
    static int Patch(nint moduleBase, IntPtr hookPtr)
    {
        // e_lfanew at 0x3C gives the PE header; adding 24 skips the 4-byte signature and the
        // 20-byte file header to reach the optional header, whose magic 0x20b marks PE32+.
        int pe = Marshal.ReadInt32(moduleBase, 0x3c);
        nint optional = moduleBase + pe + 24;
        if (Marshal.ReadInt16(optional) != 0x20b) // PE32+
            return 0;
        // In PE32+ the data directories start 112 bytes into the optional header, 8 bytes each, so
        // offset 8 is the import table (index 1) and 104 is delay import (index 13).
        nint dataDirs = optional + 112;
        int patched = 0;

        int importVa = Marshal.ReadInt32(dataDirs, 8);
        if (importVa != 0)
        {
            nint descriptor = moduleBase + importVa;
            // Import descriptors are 20 bytes and the list ends at one whose name RVA at offset 12
            // is zero. Offset 0 is the lookup table and 16 is the address table; without a lookup
            // table, the address table is read for names.
            while (Marshal.ReadInt32(descriptor, 12) != 0)
            {
                int lookup = Marshal.ReadInt32(descriptor, 0);
                int firstThunk = Marshal.ReadInt32(descriptor, 16);
                if (Replace(moduleBase, hookPtr, lookup != 0 ? lookup : firstThunk, firstThunk))
                    patched++;
                descriptor += 20;
            }
        }

        int delayVa = Marshal.ReadInt32(dataDirs, 104);
        if (delayVa != 0)
        {
            nint descriptor = moduleBase + delayVa;
            // Delay-load descriptors are 32 bytes and end when the DLL name RVA at offset 4 is
            // zero; offset 12 is the address table and 16 the name table.
            while (Marshal.ReadInt32(descriptor, 4) != 0)
            {
                int address = Marshal.ReadInt32(descriptor, 12);
                int lookup = Marshal.ReadInt32(descriptor, 16);
                if (Replace(moduleBase, hookPtr, lookup, address))
                    patched++;
                descriptor += 32;
            }
        }
        return patched;
    }

    /// <summary>
    /// Raises one counter on creation and lowers the same counter on Dispose, so nested scopes
    /// stack.
    /// </summary>
    sealed class Scope : IDisposable
    {
        readonly bool all;

        public Scope(bool all)
        {
            this.all = all;
            if (all) SuppressAll++;
            else SuppressState++;
        }

        public void Dispose()
        {
            if (all) SuppressAll--;
            else SuppressState--;
        }
    }

    sealed class EmptyScope : IDisposable
    {
        public void Dispose()
        {
        }
    }

    static readonly IDisposable Nothing = new EmptyScope();

    [DllImport("kernel32.dll")]
    static extern bool VirtualProtect(IntPtr address, UIntPtr size, uint newProtect, out uint oldProtect);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr GetModuleHandle(string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    static extern IntPtr GetProcAddress(IntPtr module, string name);
}
