/*
 * A modal list of the questions from Faq.All. Pressing Enter, double-clicking or clicking the
 * button opens the selected question's answer in a TextDialog.
 */
using DalteRix.Core;

namespace DalteRix.UI;

/// <summary>Окно «Вопросы и ответы»: список вопросов слева, выбранный ответ открывается по кнопке.</summary>
public sealed class FaqForm : BaseForm {
    private readonly ListBox list;

    private FaqForm() {
        list = new ListBox { IntegralHeight = false };
        Text = "Вопросы и ответы";
        Size = new Size(640, 520);
        MinimizeBox = MaximizeBox = false;
        var grid = new FieldGrid();
        grid.Add("Вопросы (&Q)", list, true);
        list.Items.AddRange(Faq.All.Select(f => f.Question).ToArray());
        // Selecting the first question up front lets Enter open an answer straight away; an empty
        // list keeps index -1.
        if (list.Items.Count > 0) {
            list.SelectedIndex = 0;
        }

        list.DoubleClick += (_, _) => OpenAnswer();
        var open = Ui.Button("Открыть ответ (&O)", (_, _) => OpenAnswer());
        var close = Ui.Button("Закрыть", (_, _) => Close());
        grid.AddWide(Ui.ButtonRow(open, close));
        Controls.Add(grid);
        AcceptButton = open;
        CancelButton = close;
        Ui.AutoTabOrder(this);
        Load += (_, _) => ActiveControl = list;
    }

    private void OpenAnswer() {
        var index = list.SelectedIndex;
        if (index < 0) {
            return;
        }

        // The list was filled from Faq.All in the same order, so the list index selects the
        // matching entry.
        var item = Faq.All[index];
        TextDialog.Show(this, item.Question, item.Answer);
        // Focus goes back to the list so keyboard users continue from the same question.
        list.Focus();
    }

    public static void Open(IWin32Window? owner) {
        using var dialog = new FaqForm();
        dialog.ShowDialog(owner);
    }
}
