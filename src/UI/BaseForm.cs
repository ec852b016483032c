using System.Windows.Forms;
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI;

/// <summary>Базовая форма: объявляет себя для программы доступности и принимает клавиши.</summary>
public class BaseForm : Form
{
    /// <summary>Область горячих клавиш окна; null — окно горячих клавиш не получает.</summary>
    protected HotkeyScope? Scope = null;

    /// <summary>
    /// Font and scaling are set before derived constructors add controls, so every child inherits
    /// the themed font and scales by DPI.
    /// </summary>
    public BaseForm()
    {
        Controls.Add(Announcer.CreateLabel());

        KeyPreview = true;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.CurrentFont;
    }

    protected override void OnLoad(EventArgs e)
    {
        // Theme is applied after Load handlers run, so controls they add are themed too.
        base.OnLoad(e);
        Theme.Apply(this);
    }

    /// <summary>Применяет текущие настройки к уже открытому окну.</summary>
    public void ReapplyTheme()
    {
        Theme.Apply(this);
        PerformLayout();
    }

    /// <summary>
    /// Order matters: window hotkeys are checked before mnemonics, so a hotkey on Alt+letter wins
    /// over a button with the same letter. Mnemonics fire only with Alt alone; Alt+Shift+letter
    /// falls through.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Горячие клавиши окна.
        if (Scope != null && Hotkeys.Find(Scope.Value, keyData) is string action
            && HandleHotkey(action))
            return true;

        // Alt+буква — мнемоника кнопки, флажка или метки поля.
        if ((keyData & Keys.Modifiers) == Keys.Alt && Mnemonics.CharOf(keyData & Keys.KeyCode) is char mc
            && mc != '\0' && Mnemonics.Invoke(this, mc))
            return true;

        if (keyData == Keys.Escape)
        {
            var focus = DeepActive();
            // An open combo list must get Escape itself to close, so the window's Escape handler
            // is skipped then.
            if (!(focus is ComboBox { DroppedDown: true })
                && HandleEscape(focus))
                return true;
        }

        // Стрелки — обычная навигация, только на кнопках и флажках:
        // в полях ввода они должны двигать каретку.
        if (keyData is Keys.Right or Keys.Left or Keys.Down or Keys.Up)
        {
            var focus = DeepActive();
            // Radio buttons are excluded because arrows already move within their group.
            if (focus is ButtonBase and not RadioButton)
            {
                bool forward = keyData is Keys.Right or Keys.Down;
                // Wraps around: Right on the last tab stop moves to the first.
                SelectNextControl(focus, forward, true, true, true);
                return true;
            }
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Активный элемент с раскрытием всех вложенных контейнеров.</summary>
    protected Control DeepActive()
    {
        var c = ActiveControl;
        while (c is ContainerControl cc && cc.ActiveControl != null)
            c = cc.ActiveControl;
        // Can still be null when the form has no active control; Say falls back to the form
        // itself.
        return c!;
    }

    protected virtual bool HandleHotkey(string action) => false;

    protected virtual bool HandleEscape(Control active) => false;

    protected void Say(string text) => Announcer.Say(text, DeepActive() ?? this);
}
