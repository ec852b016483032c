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
            return ColorTranslator.FromHtml(hex);
        }
        catch
        {
            return fallback;
        }
    }

    public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>Накладывает настройки на окно и все его элементы.</summary>
    public static void Apply(Control root)
    {
        root.Font = CurrentFont;

        var s = AppSettings.Current;
        if (s.Theme == "Системная")
            return;

        var window = Parse(s.WindowBack, SystemColors.Control);
        var windowFore = Parse(s.WindowFore, SystemColors.ControlText);
        var input = Parse(s.InputBack, SystemColors.Window);
        var inputFore = Parse(s.InputFore, SystemColors.WindowText);

        ApplyColors(root, window, windowFore, input, inputFore);
    }

    private static void ApplyColors(Control c, Color wb, Color wf, Color ib, Color inf)
    {
        // Поля ввода получают цвет ввода, всё остальное — цвет окна.
        if (c is TextBoxBase or ListBox or TreeView or ComboBox)
        {
            c.BackColor = ib;
            c.ForeColor = inf;
        }
        else if (c is Button b)
        {
            b.UseVisualStyleBackColor = false;
            b.BackColor = wb;
            b.ForeColor = wf;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = wf;
        }
        else if (c is ToolStrip ts)
        {
            ts.BackColor = wb;
            ts.ForeColor = wf;
            foreach (ToolStripItem item in ts.Items)
                ApplyItem(item, wb, wf);
        }
        else
        {
            c.BackColor = wb;
            c.ForeColor = wf;
        }

        if (c.ContextMenuStrip != null)
            ApplyColors(c.ContextMenuStrip, wb, wf, ib, inf);

        foreach (Control child in c.Controls)
            ApplyColors(child, wb, wf, ib, inf);
    }

    private static void ApplyItem(ToolStripItem item, Color wb, Color wf)
    {
        item.BackColor = wb;
        item.ForeColor = wf;
        if (item is ToolStripDropDownItem dd)
        {
            dd.DropDown.BackColor = wb;
            dd.DropDown.ForeColor = wf;
            foreach (ToolStripItem child in dd.DropDownItems)
                ApplyItem(child, wb, wf);
        }
    }
}
