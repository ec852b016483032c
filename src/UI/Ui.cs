using System.Text.RegularExpressions;
using System.Windows.Forms;
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI;

/// <summary>Сборка одинаковых элементов окна: кнопок, сообщений, полей ввода.</summary>
public static class Ui
{
    public const string AppName = "Почта alvemex";

    /// <summary>
    /// Matches hints like " (&amp;T)" with exactly one character. Clean keeps "&amp;&amp;" as one
    /// '&amp;' through a placeholder. Example: "&amp;Тема (&amp;T):" gives "Тема".
    /// </summary>
    static readonly Regex MnemonicHint = new(@"\s*\(&[^)]\)", RegexOptions.CultureInvariant);

    /// <summary>Имя для доступности: без подсказки горячей клавиши и без &амперсанда.</summary>
    public static string Clean(string label) => MnemonicHint.Replace(label, "")
        .Replace("&&", "\x01").Replace("&", "").Replace("\x01", "&").TrimEnd(':', ' ');

    static void Setup(Button b, string text)
    {
        b.Text = text;
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.AccessibleName = Clean(text);
        b.Margin = new Padding(4);
        b.Padding = new Padding(6, 2, 6, 2);
    }

    /// <summary>Обычная кнопка с именем для доступности без &амперсанда.</summary>
    public static Button Button(string text, EventHandler? click = null)
    {
        var b = new Button();
        Setup(b, text);
        if (click != null)
            b.Click += click;
        return b;
    }

    /// <summary>Кнопка, сообщающая программе доступности свою горячую клавишу.</summary>
    public static KeyButton Button(string text, string hotkeyId, EventHandler click)
    {
        // The hotkey text is looked up on every request, not once here.
        var b = new KeyButton { Shortcut = () => Hotkeys.ShortcutText(hotkeyId) };
        Setup(b, text);
        b.Click += click;
        return b;
    }

    /// <summary>Строка кнопок с переносом.</summary>
    public static FlowLayoutPanel ButtonRow(params Control[] buttons)
    {
        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 6, 0, 0),
        };
        row.Controls.AddRange(buttons);
        return row;
    }

    /// <summary>Нумерует порядок обхода Tab по порядку элементов в коллекции.</summary>
    public static void AutoTabOrder(Control root)
    {
        int n = 0;
        foreach (Control c in root.Controls)
        {
            // Numbering restarts at 0 in each container, since TabIndex is relative to the parent.
            c.TabIndex = n++;
            AutoTabOrder(c);
        }
    }

    // Закрытое или ещё не созданное окно владельцем не годится: тогда null.
    static IWin32Window? Alive(IWin32Window? owner)
        => owner is Control c && (c.IsDisposed || c.Disposing || !c.IsHandleCreated) ? null : owner;

    /// <summary>
    /// Owners pass through Alive, so a closed or not-yet-created window never owns the box.
    /// </summary>
    public static void Info(IWin32Window owner, string text)
        => MessageBox.Show(Alive(owner), text, AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void Error(IWin32Window owner, string text)
    {
        Sounds.Play(SoundEvent.Error, false);
        MessageBox.Show(Alive(owner), text, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Yes is the default button.
    /// </summary>
    public static bool Confirm(IWin32Window owner, string text)
        => MessageBox.Show(Alive(owner), text, AppName,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;

    /// <summary>Многострочное поле с вертикальной прокруткой.</summary>
    public static TextBox MultilineBox(bool readOnly = false)
    {
        // MaxLength 0 removes the length limit. A read-only box does not accept Enter, so Enter
        // reaches the window's default button. Tab always leaves the field.
        var box = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            ReadOnly = readOnly,
            AcceptsReturn = !readOnly,
            AcceptsTab = false,
            MaxLength = 0,
            HideSelection = false,
            Dock = DockStyle.Fill,
        };
        // A non-system theme later replaces these colours with the input colours.
        if (readOnly)
        {
            // Поле только для чтения выглядит как обычное поле ввода.
            box.BackColor = SystemColors.Window;
            box.ForeColor = SystemColors.WindowText;
        }
        return box;
    }

    /// <summary>Асинхронное действие из обработчика события без потерь исключения.</summary>
    public static async void Run(IWin32Window owner, Func<Task> action)
    {
        // Async void would rethrow an unhandled exception on the UI thread; here it is logged and
        // shown instead.
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Log.Error("Действие", ex);
            Error(owner, MailManager.FriendlyError(ex));
        }
    }
}
