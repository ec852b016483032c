/*
 * Maps Alt+letter presses to controls. Of takes the mnemonic character from a caption, and CharOf
 * turns a key code into the same character form. Invoke searches the control tree depth-first and
 * activates the first visible, enabled control whose caption matches.
 */
using System.Windows.Forms;

namespace DalteRix.UI;

/// <summary>
/// Alt+буква для кнопок, флажков и меток полей.
/// </summary>
public static class Mnemonics
{
    /// <summary>Мнемоника из подписи: &амперсанд перед буквой.</summary>
    public static char Of(string? text)
    {
        if (string.IsNullOrEmpty(text)) return '\0';
        for (int i = 0; i < text.Length - 1; i++)
        {
            if (text[i] != '&')
                continue;
            // "&&" is a literal ampersand, so both characters are skipped; for example, "A&&B
            // &Save" yields 'S'.
            if (text[i + 1] == '&')
            {
                i++;
                continue;
            }
            char ch = char.ToUpperInvariant(text[i + 1]);
            // Only Latin letters and digits count, matching what CharOf can return; a Cyrillic
            // mnemonic yields '\0' and never matches.
            return ch is >= 'A' and <= 'Z' || ch is >= '0' and <= '9' ? ch : '\0';
        }
        return '\0';
    }

    /// <summary>Буква из клавиши без модификаторов: Keys.A..Keys.Z, Keys.D0..Keys.D9.</summary>
    public static char CharOf(Keys code)
    {
        if (code is >= Keys.A and <= Keys.Z)
            return (char)('A' + (code - Keys.A));
        if (code is >= Keys.D0 and <= Keys.D9)
            return (char)('0' + (code - Keys.D0));
        return '\0';
    }

    /// <summary>Нажимает кнопку, переключает флажок или переводит фокус на поле метки по мнемонике.</summary>
    public static bool Invoke(Control root, char ch)
    {
        foreach (Control c in root.Controls)
        {
            if (!c.Visible || !c.Enabled)
                continue;
            if (Of(c.Text) == ch)
            {
                switch (c)
                {
                    case Button b:
                        b.PerformClick();
                        return true;
                    case CheckBox chk:
                        chk.Focus();
                        chk.Checked = !chk.Checked;
                        return true;
                    // A label from FieldGrid holds its field in Tag, so the label's mnemonic
                    // focuses that field.
                    case Label { Tag: Control target } when target.CanFocus:
                        target.Focus();
                        return true;
                }
            }
            // A matching control of any other type falls through here, and its children are
            // searched.
            if (c.HasChildren && Invoke(c, ch))
                return true;
        }
        return false;
    }
}
