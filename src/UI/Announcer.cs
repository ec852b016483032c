using System.Runtime.InteropServices;
using System.Windows.Forms.Automation;
using DalteRix.Core;

namespace DalteRix.UI;

/// <summary>
/// Озвучивание для программ экранного доступа: напрямую через NVDA Controller, если он
/// доступен и NVDA запущен, иначе — уведомлением UI Automation от активной формы.
/// </summary>
public static class Announcer
{
    /// <summary>Имя скрытой подписи формы, от которой поднимаются уведомления.</summary>
    public const string LabelName = "__announcer";

    // NVDA Controller DLL (nvdaControllerClient64.dll) — напрямую, без внешней библиотеки.
    static bool nvdaLoaded;
    /// <summary>
    /// Null when the DLL is absent or fails to load; Say then falls back to UI Automation.
    /// </summary>
    static SpeakText? nvdaSpeak;
    static TestIfRunning? nvdaRunning;

    static void LoadNvda()
    {
        if (nvdaLoaded) return;
        // Set before the attempt, so a failed load is not retried for the rest of the process.
        nvdaLoaded = true;
        try
        {
            // Сначала путь из комплекта программы, затем — в базовой папке программы.
            var path = BundledFiles.NvdaPath;
            if (!File.Exists(path)) path = Path.Combine(AppPaths.Base, "nvdaControllerClient64.dll");
            if (!File.Exists(path)) return;
            var h = NativeLibrary.Load(path);
            nvdaSpeak = Marshal.GetDelegateForFunctionPointer<SpeakText>(NativeLibrary.GetExport(h, "nvdaController_speakText"));
            nvdaRunning = Marshal.GetDelegateForFunctionPointer<TestIfRunning>(NativeLibrary.GetExport(h, "nvdaController_testIfRunning"));
        }
        catch (Exception ex) { Log.Error("Подключение к NVDA", ex); nvdaSpeak = null; }
    }

    public static void Say(string text, Control? source = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            LoadNvda();
            // Если NVDA запущен — говорим через него.
            if (nvdaSpeak != null && nvdaRunning != null && nvdaRunning() == 0) { nvdaSpeak(text); return; }

            // Tries the source's form, the source itself if it is a form, the active form, and
            // then the first visible open form.
            var form = source?.FindForm() ?? source as Form ?? Form.ActiveForm
                ?? Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
            // The notification needs a live window handle.
            if (form is null || form.IsDisposed || !form.IsHandleCreated) return;
            // Уведомление поднимаем от скрытой подписи формы, если она есть, иначе — от самой формы.
            var label = form.Controls.ContainsKey(LabelName) ? form.Controls[LabelName] as Label : null;
            // The label is used only once its handle exists; otherwise the form raises it.
            Notify(label?.IsHandleCreated == true ? label : form, text);
        }
        catch (Exception ex) { Log.Error("Озвучивание", ex); }
    }

    // Отдельным методом: в Windows Forms под Mono этого члена нет, а вызов разрешается при первом запуске метода.
    static void Notify(Control control, string text) =>
        control.AccessibilityObject.RaiseAutomationNotification(
            AutomationNotificationKind.Other,
            AutomationNotificationProcessing.ImportantMostRecent,
            text);

    /// <summary>
    /// Озвучивает только через NVDA Controller, независимо от активного окна;
    /// возвращает false, если это не удалось.
    /// </summary>
    public static bool SayAnywhere(string text)
    {
        // Blank text returns false, the same as a failure.
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            LoadNvda();
            if (nvdaSpeak != null && nvdaRunning != null && nvdaRunning() == 0) { nvdaSpeak(text); return true; }
        }
        catch (Exception ex) { Log.Error("Озвучивание", ex); }
        return false;
    }

    /// <summary>
    /// Say finds this by name among the form's direct controls only, so it must be added to the
    /// form itself, not to a container.
    /// </summary>
    public static Label CreateLabel() => new()
    {
        Name = LabelName,
        AutoSize = false,
        Size = new Size(1, 1),
        Location = new Point(0, 0),
        TabStop = false,
        Text = "",
        AccessibleName = " ",
    };

    /// <summary>
    /// True only while one of this program's forms has focus.
    /// </summary>
    public static bool AppIsActive => Form.ActiveForm != null;

    // nvdaController_*, вызов stdcall, текст UTF-16 (WCHAR*).
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int SpeakText([MarshalAs(UnmanagedType.LPWStr)] string text);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int TestIfRunning();
}

/// <summary>Загрузка библиотеки и поиск функции в ней (на net48 нет System.Runtime.InteropServices.NativeLibrary).</summary>
static class NativeLibrary
{
    /// <summary>
    /// Throws instead of returning a zero handle; LoadNvda catches it.
    /// </summary>
    public static IntPtr Load(string path) =>
        LoadLibraryW(path) is var h && h != IntPtr.Zero ? h : throw new DllNotFoundException(path);

    public static IntPtr GetExport(IntPtr handle, string name) =>
        GetProcAddress(handle, name) is var p && p != IntPtr.Zero ? p : throw new EntryPointNotFoundException(name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string path);
    /// <summary>
    /// GetProcAddress takes an ANSI export name.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);
}
