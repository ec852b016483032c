/*
 * A modal dialog showing fixed contact details in read-only text boxes. It has buttons to copy the
 * card number, open the channel link in the browser and close the dialog. The details come from
 * public constants on the class, so other code can read them without opening the window.
 */
using System.Drawing;
using DalteRix.Core;

namespace DalteRix.UI;

/// <summary>Окно «Контакты и связь». Показывает номер карты для перевода, адрес сервера TeamTalk, его порты и телеграм-канал.</summary>
public sealed class ContactsForm : BaseForm {
    public const string TelegramUrl = "https://t.me/+ExampleChannel";
    public const string CardNumber = "0000000000000000";
    public const string TeamTalkAddress = "teamtalk.example";
    public const string TeamTalkPorts = "10333";

    private ContactsForm() {
        Text = "Контакты и благодарность автору";
        Size = new Size(560, 400);
        MinimizeBox = MaximizeBox = false;
        var grid = new FieldGrid();
        var card = new TextBox { ReadOnly = true, Text = CardNumber };
        grid.Add("Сказать спасибо на карту. Озон банк", card);
        var copy = Ui.Button("Копировать", (_, _) => CopyCard());
        grid.AddWide(Ui.ButtonRow(copy));
        grid.AddWide(new Label {
            Text = "TeamTalk",
            AutoSize = true,
            Font = new Font(Font.FontFamily, Font.Size + 2, FontStyle.Bold),
            Margin = new Padding(3, 14, 3, 4)
        });
        // grid.Add returns the added control, and its accessible name replaces the field's visible
        // label text.
        grid.Add("Адрес", new TextBox { ReadOnly = true, Text = TeamTalkAddress }).AccessibleName = "TeamTalk, адрес";
        grid.Add("Порты", new TextBox { ReadOnly = true, Text = TeamTalkPorts }).AccessibleName = "порты";
        var telegram = Ui.Button("Подписаться на Телеграм", (_, _) => MessageView.OpenInBrowser(TelegramUrl));
        grid.AddWide(Ui.ButtonRow(telegram));
        var close = Ui.Button("Закрыть", (_, _) => Close());
        var closeRow = Ui.ButtonRow(close);
        closeRow.Margin = new Padding(3, 14, 3, 3);
        grid.AddWide(closeRow);
        Controls.Add(grid);
        CancelButton = close;
        Ui.AutoTabOrder(this);
        // When the dialog opens, focus starts on the card number field, which screen readers
        // announce first.
        Load += (_, _) => ActiveControl = card;
    }

    private void CopyCard() {
        try {
            // Clipboard access can throw, for example when another process holds the clipboard.
            // The failure is logged and announced through Say rather than shown in a message box.
            Clipboard.SetText(CardNumber);
            Say("Номер карты скопирован");
        } catch (Exception ex) {
            Log.Error("Буфер обмена", ex);
            Say("Не удалось скопировать номер карты");
        }
    }

    public static void Open(IWin32Window? owner) {
        using var dialog = new ContactsForm();
        dialog.ShowDialog(owner);
    }
}
