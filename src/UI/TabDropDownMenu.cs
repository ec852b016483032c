namespace DalteRix.UI;

/// <summary>
/// Выпадающее меню, в котором Alt+цифра переходит на вкладку, а стрелки влево и вправо
/// не уводят в соседние меню: вправо открывает только имеющееся подменю пункта,
/// влево закрывает только вложенное подменю.
/// </summary>
public sealed class TabDropDownMenu : ToolStripDropDownMenu
{
    /// <summary>Обработчик перехода на вкладку по её индексу.</summary>
    public static Action<int>? TabRequested;

    /// <summary>Индекс вкладки по сочетанию: Alt+1..Alt+9 (и на цифровой клавиатуре) — 0..8, иначе -1.</summary>
    public static int TabIndexOf(Keys keyData)
    {
        // Alt must be the only modifier: Alt+Shift+1 gives -1.
        if ((keyData & Keys.Modifiers) != Keys.Alt) return -1;
        var key = keyData & Keys.KeyCode;
        // For example, Alt+3 gives index 2.
        if (key is >= Keys.D1 and <= Keys.D9) return key - Keys.D1;
        if (key is >= Keys.NumPad1 and <= Keys.NumPad9) return key - Keys.NumPad1;
        return -1;
    }

    protected override bool ProcessCmdKey(ref Message m, Keys keyData)
    {
        // Alt+цифра переключает вкладку, пока меню открыто.
        int index = TabIndexOf(keyData);
        // With no handler set, the key goes on to normal handling.
        if (index >= 0 && TabRequested != null) { TabRequested(index); return true; }
        return base.ProcessCmdKey(ref m, keyData);
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (keyData == Keys.Left || keyData == Keys.Right)
        {
            // Returning true swallows the key, and base handles it only in the allowed cases.
            ToolStripItem? focused = null;
            foreach (ToolStripItem item in Items)
                if (item.Selected) { focused = item; break; }
            // Вправо — только для пункта с подменю, иначе клавиша поглощается.
            if (keyData == Keys.Right)
            {
                return focused is not ToolStripMenuItem { HasDropDownItems: true } || base.ProcessDialogKey(keyData);
            }
            // Влево — только во вложенном подменю, иначе клавиша поглощается.
            return OwnerItem?.Owner is not ToolStripDropDown || base.ProcessDialogKey(keyData);
        }
        return base.ProcessDialogKey(keyData);
    }

    /// <summary>Пункт меню с выпадающим меню этого типа.</summary>
    public static ToolStripMenuItem Item(string text)
    {
        var item = new ToolStripMenuItem(text);
        // OwnerItem must be set: Left is let through only when OwnerItem.Owner is itself a
        // drop-down, which is true only for a nested submenu.
        item.DropDown = new TabDropDownMenu { OwnerItem = item };
        return item;
    }
}

/// <summary>
/// Строка меню, в которой Alt+цифра переключает вкладку, как в <see cref="TabDropDownMenu"/>.
/// </summary>
public sealed class TabMenuStrip : MenuStrip
{
    /// <summary>
    /// Same handling as the drop-down, so Alt+digit works whether or not a menu is open.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message m, Keys keyData)
    {
        int index = TabDropDownMenu.TabIndexOf(keyData);
        if (index >= 0 && TabDropDownMenu.TabRequested != null) { TabDropDownMenu.TabRequested(index); return true; }
        return base.ProcessCmdKey(ref m, keyData);
    }
}
