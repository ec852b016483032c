/*
 * Modal dialogs built on BaseForm, each laid out in a FieldGrid, created only through a static
 * method that builds the form, shows it modally, reads the answer from its controls and disposes
 * it. Answers are read after ShowDialog returns but inside the using block, before the form is
 * disposed. A cancelled dialog yields null (or false), so callers can tell cancelling from an
 * empty answer. Ui.AutoTabOrder is called last in each constructor, after every control is in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DalteRix.Core;

namespace DalteRix.UI;

public sealed class ChoiceDialog : BaseForm
{
    /// <summary>
    /// With IntegralHeight off, the list fills its grid cell instead of shrinking to a whole number
    /// of rows.
    /// </summary>
    readonly ListBox list = new() { IntegralHeight = false };
    /// <summary>
    /// Receives the selected index on every move to a valid item and on each press of the play
    /// button.
    /// </summary>
    readonly Action<int>? onChange;

    ChoiceDialog(string title, string label, IList<string> items, int selected, Action<int>? onChange, bool playButton)
    {
        this.onChange = onChange;
        Text = title;
        Size = new Size(520, 420);
        MinimizeBox = MaximizeBox = false;
        var g = new FieldGrid();
        g.Add(label, list, true);
        list.Items.AddRange(items.Cast<object>().ToArray());
        // Clamping keeps the start selection valid: with 3 items, 7 becomes 2 and -1 becomes 0. An
        // empty list stays at -1, so Accept refuses it.
        if (items.Count > 0) list.SelectedIndex = Math.Clamp(selected, 0, items.Count - 1);
        // Attached after the initial selection is set, so opening the dialog does not fire
        // onChange.
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedIndex >= 0) this.onChange?.Invoke(list.SelectedIndex); };
        list.DoubleClick += (_, _) => Accept();
        var ok = Ui.Button("Выбрать", (_, _) => Accept());
        var cancel = Ui.Button("Отмена", (_, _) => DialogResult = DialogResult.Cancel);
        // The play button is added only when there is a callback for it to call.
        if (playButton && onChange is not null)
        {
            var play = Ui.Button("Прослушать (&P)", (_, _) => { if (list.SelectedIndex >= 0) this.onChange?.Invoke(list.SelectedIndex); });
            g.AddWide(Ui.ButtonRow(ok, play, cancel), false);
        }
        else g.AddWide(Ui.ButtonRow(ok, cancel), false);
        Controls.Add(g);
        AcceptButton = ok;
        CancelButton = cancel;
        Ui.AutoTabOrder(this);
        Shown += (_, _) => list.Focus();
    }

    void Accept()
    {
        // With no selection the dialog stays open, so Choose never returns -1.
        if (list.SelectedIndex < 0) return;
        DialogResult = DialogResult.OK;
    }

    public static int? Choose(IWin32Window owner, string title, string label, IList<string> items, int selected = 0,
        Action<int>? onChange = null, bool playButton = false)
    {
        using var d = new ChoiceDialog(title, label, items, selected, onChange, playButton);
        return d.ShowDialog(owner) != DialogResult.OK ? null : d.list.SelectedIndex;
    }
}

public sealed class InputDialog : BaseForm
{
    readonly List<TextBox> boxes = new();

    InputDialog(string title, (string Label, string Value, bool Multi)[] fields)
    {
        Text = title;
        MinimizeBox = MaximizeBox = false;
        var multi = fields.Any(f => f.Multi);
        // Each single-line field adds 42 px: two fields give 120 + 84 = 204. Any multiline field
        // fixes the height at 460.
        Size = new Size(560, multi ? 460 : 120 + fields.Length * 42);
        var g = new FieldGrid();
        foreach (var (label, value, m) in fields)
        {
            var box = m ? Ui.MultilineBox() : new TextBox();
            box.Text = value;
            g.Add(label, box, m);
            boxes.Add(box);
        }
        var ok = Ui.Button("ОК", (_, _) => DialogResult = DialogResult.OK);
        var cancel = Ui.Button("Отмена", (_, _) => DialogResult = DialogResult.Cancel);
        g.AddWide(Ui.ButtonRow(ok, cancel), false);
        Controls.Add(g);
        // Enter must insert new lines in a multiline box, so OK is not made the accept button
        // then.
        if (!multi) AcceptButton = ok;
        CancelButton = cancel;
        Ui.AutoTabOrder(this);
    }

    public static string[]? Ask(IWin32Window owner, string title, params (string Label, string Value, bool Multi)[] fields)
    {
        using var d = new InputDialog(title, fields);
        // One string per field, in the order the fields were passed.
        return d.ShowDialog(owner) == DialogResult.OK ? d.boxes.Select(b => b.Text).ToArray() : null;
    }
}

public sealed class TextDialog : BaseForm
{
    TextDialog(string title, string text, string? acceptText)
    {
        Text = title;
        Size = new Size(640, 520);
        var g = new FieldGrid();
        var box = Ui.MultilineBox(readOnly: true);
        box.Text = Format.WindowsText(text);
        g.Add("Текст", box, fill: true);
        // Close on a modal form leaves DialogResult as Cancel, so Ask returns false for this
        // button and for Escape.
        var close = Ui.Button(acceptText is null ? "Закрыть" : "Позже", (_, _) => Close());
        if (acceptText is not null)
            g.AddWide(Ui.ButtonRow(Ui.Button(acceptText, (_, _) => DialogResult = DialogResult.OK), close), false);
        else g.AddWide(Ui.ButtonRow(close), false);
        Controls.Add(g);
        CancelButton = close;
        Ui.AutoTabOrder(this);
        // Focus goes to the text with the caret at the start and nothing selected, so it is read
        // from the top.
        Shown += (_, _) =>
        {
            box.Focus();
            box.SelectionStart = 0;
            box.SelectionLength = 0;
        };
    }

    public static void Show(IWin32Window owner, string title, string text)
    {
        using var d = new TextDialog(title, text, null);
        d.ShowDialog(owner);
    }

    public static bool Ask(IWin32Window owner, string title, string text, string acceptText)
    {
        using var d = new TextDialog(title, text, acceptText);
        return d.ShowDialog(owner) == DialogResult.OK;
    }
}

public sealed class HotkeyCaptureDialog : BaseForm
{
    readonly TextBox field = new() { ReadOnly = true };
    public Keys Result { get; private set; }

    HotkeyCaptureDialog(string title, Keys current)
    {
        // Pressing OK without capturing a key keeps the current combination.
        Result = current;
        Text = "Сочетание клавиш: " + title;
        Size = new Size(520, 190);
        MinimizeBox = MaximizeBox = false;
        var g = new FieldGrid();
        g.Add("Нажмите новое сочетание", field);
        field.Text = Hotkeys.ToText(current);
        // The read-only field keeps the normal window background instead of the greyed read-only
        // look.
        field.BackColor = SystemColors.Window;
        // Arrows, Enter and similar keys are marked as input so they reach KeyDown; Tab is left
        // out so focus can still leave the field.
        field.PreviewKeyDown += (_, e) => { if (e.KeyCode != Keys.Tab) e.IsInputKey = true; };
        field.KeyDown += Field_KeyDown;
        var ok = Ui.Button("ОК", (_, _) => DialogResult = DialogResult.OK);
        // Clearing does not close the dialog; OK is still needed to return Keys.None.
        var clear = Ui.Button("Очистить (&C)", (_, _) => { Result = Keys.None; field.Text = Hotkeys.ToText(Keys.None); Say("Сочетание очищено"); });
        var cancel = Ui.Button("Отмена", (_, _) => DialogResult = DialogResult.Cancel);
        g.AddWide(Ui.ButtonRow(ok, clear, cancel), false);
        Controls.Add(g);
        CancelButton = cancel;
        Ui.AutoTabOrder(this);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While the field has focus, every key except Tab (with any modifiers) and a plain Escape
        // skips command handling, so button mnemonics such as Alt+C are captured as combinations
        // instead.
        if (ActiveControl == field && (keyData & Keys.KeyCode) != Keys.Tab && keyData != Keys.Escape)
            return false;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void Field_KeyDown(object? sender, KeyEventArgs e)
    {
        // Marked handled and suppressed so the key never reaches the text box itself.
        e.Handled = e.SuppressKeyPress = true;
        // Модификаторы сами по себе сочетанием не являются: ждём следующей клавиши.
        if (e.KeyCode is Keys.Tab or Keys.ShiftKey or Keys.ControlKey or Keys.Menu
            or Keys.LWin or Keys.RWin or Keys.Escape) return;
        // KeyData includes modifiers, so Ctrl+Shift+K is stored as Control | Shift | K.
        Result = e.KeyData;
        field.Text = Hotkeys.ToText(Result);
        Say(field.Text);
    }

    public static Keys? Ask(IWin32Window owner, string title, Keys current)
    {
        using var d = new HotkeyCaptureDialog(title, current);
        // Null means cancelled; Keys.None means the user cleared the combination and confirmed.
        return d.ShowDialog(owner) != DialogResult.OK ? null : d.Result;
    }
}

/// <summary>Список разделов с флажками.</summary>
public sealed class SectionsDialog : BaseForm
{
    /// <summary>
    /// Each section key is paired with its box, in the order the sections were given.
    /// </summary>
    readonly List<(string Key, CheckBox Box)> boxes = new();

    SectionsDialog(string title, IEnumerable<(string Key, string Name)> sections, bool checkAll)
    {
        Text = title;
        Size = new Size(560, 380);
        MinimizeBox = MaximizeBox = false;
        var g = new FieldGrid();
        foreach (var (key, name) in sections)
        {
            var box = new CheckBox { Text = name, Checked = checkAll, AutoSize = true };
            boxes.Add((key, box));
            g.AddWide(box, false);
        }
        var ok = Ui.Button("Продолжить", (_, _) =>
        {
            // OK is refused while no box is checked, so Choose never returns an empty set.
            if (boxes.Any(c => c.Box.Checked)) DialogResult = DialogResult.OK;
            else Ui.Info(this, "Ничего не выбрано.");
        });
        var cancel = Ui.Button("Отмена", (_, _) => DialogResult = DialogResult.Cancel);
        g.AddWide(Ui.ButtonRow(ok, cancel), false);
        Controls.Add(g);
        AcceptButton = ok;
        CancelButton = cancel;
        Ui.AutoTabOrder(this);
    }

    public static HashSet<string>? Choose(IWin32Window owner, string title,
        IEnumerable<(string Key, string Name)> sections, bool checkAll = true)
    {
        using var d = new SectionsDialog(title, sections, checkAll);
        // Duplicate section keys fold into one entry of the set.
        return d.ShowDialog(owner) == DialogResult.OK
            ? d.boxes.Where(b => b.Box.Checked).Select(b => b.Key).ToHashSet() : null;
    }
}
