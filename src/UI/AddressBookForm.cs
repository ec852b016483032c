/*
 * Shows a modal address book that lists contacts matching a search box and acts on the selected
 * one. Every change to the search text runs Fill, which rebuilds the shown list and the list box
 * items in the same order. Selected relies on that shared order to map a list index back to a
 * contact. A non-null pick callback makes the form insert addresses into a message field; a null
 * one makes it open a new message instead. Each edit saves the book and then calls Fill again.
 */
using DalteRix.Core;

namespace DalteRix.UI;

// Окно адресной книги: поиск и список контактов; выбранный контакт вставляется в поле письма или открывает новое письмо.
public sealed class AddressBookForm : BaseForm
{
    readonly MainForm main;
    readonly Action<Contact, int>? pick;       // выбор контакта в поле (0=Кому,1=Копия,2=Скрытая)
    readonly TextBox filter = new();
    readonly ListBox list = new() { IntegralHeight = false };
    /// <summary>
    /// Matches the list box items index for index; only Fill assigns it, so the two stay in step.
    /// </summary>
    List<Contact> shown = [];

    AddressBookForm(MainForm main, Action<Contact, int>? pick)
    {
        this.main = main;
        this.pick = pick;
        Text = "Адресная книга";
        Size = new Size(640, 560);
        MinimizeBox = false;

        var grid = new FieldGrid();
        grid.Add("Поиск (&F)", filter);
        grid.Add("Контакты (&L)", list, true);

        var buttons = new List<Control>();
        if (pick != null)
        {
            buttons.Add(Ui.Button("В поле «Кому» (&T)", (_, _) => Pick(0)));
            buttons.Add(Ui.Button("В поле «Копия» (&C)", (_, _) => Pick(1)));
            buttons.Add(Ui.Button("В поле «Скрытая копия» (&B)", (_, _) => Pick(2)));
        }
        else
            buttons.Add(Ui.Button("Написать письмо (&W)", (_, _) => Write()));
        buttons.Add(Ui.Button("Добавить (&A)", (_, _) => AddContact()));
        buttons.Add(Ui.Button("Изменить (&E)", (_, _) => EditContact()));
        buttons.Add(Ui.Button("Удалить (&D)", (_, _) => DeleteContact()));
        var close = Ui.Button("Закрыть", (_, _) => Close());
        buttons.Add(close);
        grid.AddWide(Ui.ButtonRow([.. buttons]));
        Controls.Add(grid);
        CancelButton = close;
        Ui.AutoTabOrder(this);

        filter.TextChanged += (_, _) => Fill();
        filter.KeyDown += (_, e) =>
        {
            // Down from the search box moves into the list only when there is something to select.
            if (e.KeyCode == Keys.Down && list.Items.Count > 0) { list.Focus(); e.Handled = true; }
        };
        list.KeyDown += (_, e) =>
        {
            // Enter — в поле «Кому» либо новое письмо, Delete — удаление контакта.
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress also drops the KeyPress that would otherwise follow Enter.
                e.Handled = e.SuppressKeyPress = true;
                if (pick != null) Pick(0); else Write();
            }
            else if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                DeleteContact();
            }
        };
        // Fills the list before Load runs, so the focus choice there sees the real item count.
        Fill();
        Load += (_, _) => ActiveControl = list.Items.Count > 0 ? list : filter;
    }

    void Fill()
    {
        var q = filter.Text.Trim();
        shown = [.. AddressBook.Contacts.Where(c => q.Length == 0 ||
            c.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
            c.Email.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => string.IsNullOrWhiteSpace(c.Name) ? c.Email : c.Name, StringComparer.CurrentCultureIgnoreCase)];
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var c in shown) list.Items.Add(c.ToString());
        // Selecting the first row lets Enter act at once, with no extra arrow key.
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        list.EndUpdate();
    }

    /// <summary>
    /// Returns null when nothing is selected or the index falls outside shown.
    /// </summary>
    Contact? Selected => list.SelectedIndex < 0 || list.SelectedIndex >= shown.Count ? null : shown[list.SelectedIndex];

    void Pick(int field)
    {
        var c = Selected; if (c == null) { Say("Контакт не выбран"); return; }
        pick?.Invoke(c, field);
        // The callback runs first, and only then is the contact marked as used and saved.
        c.LastUsed = DateTime.Now;
        AddressBook.Save();
        Say("Добавлен адрес " + c.Email);
    }

    void Write()
    {
        var c = Selected; if (c == null) { Say("Контакт не выбран"); return; }
        Close();
        main.NewMessage(to: c.Formatted);
    }

    // Ручное добавление: для тех, кому пишешь часто — не обязательно сначала прочитать их письмо.
    void AddContact()
    {
        var values = InputDialog.Ask(this, "Новый контакт", [("Имя (&N)", "", false), ("Адрес электронной почты (&E)", "", false)]);
        if (values == null) return;
        // The only check on the address is that it contains '@'.
        if (!values[1].Contains('@')) { Ui.Error(this, "Введите адрес электронной почты."); return; }
        AddressBook.AddOrUpdate(values[0], values[1]);
        Fill();
        Say("Контакт добавлен");
    }

    void EditContact()
    {
        var c = Selected; if (c == null) { Say("Контакт не выбран"); return; }
        var values = InputDialog.Ask(this, "Изменить контакт",
            [("Имя (&N)", c.Name, false), ("Адрес электронной почты (&E)", c.Email, false)]);
        if (values == null) return;
        if (!values[1].Contains('@')) { Ui.Error(this, "Введите адрес электронной почты."); return; }
        // Changes the contact object in place, so saving the book stores the new values.
        c.Name = values[0].Trim();
        c.Email = values[1].Trim();
        AddressBook.Save();
        Fill();
    }

    void DeleteContact()
    {
        var c = Selected; if (c == null) { Say("Контакт не выбран"); return; }
        if (!Ui.Confirm(this, $"Удалить контакт {c}?")) return;
        // Fill resets the selection to the first row, so the old position is kept here. For
        // example, deleting row 4 of 5 selects Min(4, 3) = 3, the new last row.
        int at = list.SelectedIndex;
        AddressBook.Contacts.Remove(c);
        AddressBook.Save();
        Fill();
        if (list.Items.Count > 0) list.SelectedIndex = Math.Min(at, list.Items.Count - 1);
        Say("Контакт удалён");
    }

    public static void Show(IWin32Window owner, MainForm main, Action<Contact, int>? pick)
    {
        // The using statement disposes the dialog once ShowDialog returns.
        using var dlg = new AddressBookForm(main, pick);
        dlg.ShowDialog(owner);
    }
}
