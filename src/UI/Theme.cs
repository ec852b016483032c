/*
 * Keeps one cached font built from the current settings and paints windows with colors taken from
 * the settings. Apply sets the font on the root. Unless the system theme is chosen, it then walks
 * every control, context menu and tool strip item recursively, giving input controls the input
 * colors and everything else the window colors.
 */
using DalteRix.Core;

namespace DalteRix.UI;

public static class Theme
{
    private static Font? font;
    private static string? fontName;

    public static Font CurrentFont
    {
        get
        {
            var s = AppSettings.Current;
            // The font is rebuilt only when the name or the size differs from the last build; the
            // size is a float, so it is compared within 0.01.
            if (font == null || fontName != s.FontName || Math.Abs(font.Size - s.FontSize) > 0.01)
            {
                // Шрифт, которого нет в системе, заменяется другим: сверяется заданное имя, а не имя замены.
                fontName = s.FontName;
                try
                {
                    font = new Font(s.FontName, s.FontSize);
                }
                catch
                {
                    // fontName still holds the requested name, so a failing font is not retried on
                    // every read while the settings stay the same.
                    font = new Font("Segoe UI", 11);
                }
            }
            return font;
        }
    }

    /// <summary>Разбирает цвет из #RRGGBB, при ошибке — запасной.</summary>
    public static Color Parse(string hex, Color fallback)
    {
        try
        {
            // Any string FromHtml rejects with an exception yields the fallback color.
            return ColorTranslator.FromHtml(hex);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Alpha is dropped; for example, Color.FromArgb(255, 128, 0) gives "#FF8000".
    /// </summary>
    public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>Накладывает настройки на окно и все его элементы.</summary>
    public static void Apply(Control root)
    {
        root.Font = CurrentFont;

        var s = AppSettings.Current;
        if (s.Theme == ThemePresets.System)
            return;

        var window = Parse(s.WindowBack, SystemColors.Control);
        var windowFore = Parse(s.WindowFore, SystemColors.ControlText);
        var input = Parse(s.InputBack, SystemColors.Window);
        var inputFore = Parse(s.InputFore, SystemColors.WindowText);

        ApplyColors(root, window, windowFore, input, inputFore);
    }

    private static void ApplyColors(Control c, Color windowBack, Color windowFore, Color inputBack, Color inputFore)
    {
        // Поля ввода получают цвет ввода, всё остальное — цвет окна.
        if (c is TextBoxBase or ListBox or TreeView or ComboBox)
        {
            c.BackColor = inputBack;
            c.ForeColor = inputFore;
        }
        else if (c is Button b)
        {
            // A custom back color shows on a button only with visual-style background off and flat
            // style; the border takes the text color.
            b.UseVisualStyleBackColor = false;
            b.BackColor = windowBack;
            b.ForeColor = windowFore;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = windowFore;
        }
        else if (c is ToolStrip ts)
        {
            ts.BackColor = windowBack;
            ts.ForeColor = windowFore;
            foreach (ToolStripItem item in ts.Items)
                ApplyItem(item, windowBack, windowFore);
        }
        else
        {
            c.BackColor = windowBack;
            c.ForeColor = windowFore;
        }

        // A context menu is not in Controls, so it is colored separately.
        if (c.ContextMenuStrip != null)
            ApplyColors(c.ContextMenuStrip, windowBack, windowFore, inputBack, inputFore);

        foreach (Control child in c.Controls)
            ApplyColors(child, windowBack, windowFore, inputBack, inputFore);
    }

    private static void ApplyItem(ToolStripItem item, Color windowBack, Color windowFore)
    {
        item.BackColor = windowBack;
        item.ForeColor = windowFore;
        if (item is ToolStripDropDownItem dd)
        {
            dd.DropDown.BackColor = windowBack;
            dd.DropDown.ForeColor = windowFore;
            foreach (ToolStripItem child in dd.DropDownItems)
                ApplyItem(child, windowBack, windowFore);
        }
    }
}
