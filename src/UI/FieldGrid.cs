/*
 * Builds a two-column form layout. Each row holds a caption label in an auto-sized left column and
 * a control that fills the remaining width. A label keeps its control in Tag, which lets
 * Mnemonics.Invoke move focus to the field on Alt+letter. Rows are added in call order, and each
 * row gets its own RowStyle.
 */
namespace DalteRix.UI;

/// <summary>
/// Таблица полей: метка слева, поле справа; мнемоника метки переводит фокус на поле.
/// </summary>
public sealed class FieldGrid : TableLayoutPanel
{
    public FieldGrid()
    {
        Dock = DockStyle.Fill;
        ColumnCount = 2;
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Padding = new Padding(8);
        AutoScroll = true;
    }

    /// <summary>Пара метка + поле; fill — поле занимает всю свободную высоту.</summary>
    public T Add<T>(string label, T control, bool fill = false, int height = 0) where T : Control
    {
        var lab = new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Margin = new Padding(3, 7, 6, 3),
            UseMnemonic = true,
            Tag = control,
        };
        // The accessible name comes from the label through Ui.Clean, so the screen reader hears
        // the caption without the ampersand or the trailing colon.
        control.AccessibleName = Ui.Clean(label);
        control.Margin = new Padding(3);

        if (fill || height > 0)
            control.Dock = DockStyle.Fill;
        else
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;

        // RowCount++ returns the old count, so the first call fills row 0 and leaves the grid with
        // one row; the RowStyle added next belongs to that row.
        int row = RowCount++;
        RowStyles.Add(fill
            ? new RowStyle(SizeType.Percent, 100f)
            : height > 0
                ? new RowStyle(SizeType.Absolute, height)
                : new RowStyle(SizeType.AutoSize));

        Controls.Add(lab, 0, row);
        Controls.Add(control, 1, row);
        return control;
    }

    /// <summary>Элемент без метки на всю ширину таблицы.</summary>
    public T AddWide<T>(T control, bool fill = false) where T : Control
    {
        int row = RowCount++;
        RowStyles.Add(fill
            ? new RowStyle(SizeType.Percent, 100f)
            : new RowStyle(SizeType.AutoSize));
        Controls.Add(control, 0, row);
        SetColumnSpan(control, 2);
        return control;
    }
}
