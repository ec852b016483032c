using DalteRix.Core;

namespace DalteRix.UI;

// Кандидат на запись в адресную книгу: имя (как подписано у отправителя) и адрес.
public sealed record AddressCandidate(string Name, string Email, string Source)
{
    /// <summary>
    /// Shown as "Name, email — source", or without the name when it is blank. The in-book suffix is
    /// worked out on every call, so it shows the book as it is at display time.
    /// </summary>
    public override string ToString() =>
        (string.IsNullOrWhiteSpace(Name) ? Email : Name + ", " + Email) + " — " + Source +
        (AddressBook.Contains(Email) ? ", уже в адресной книге" : "");
}

public static class AddressCandidates
{
    // Адреса e-mail внутри текста письма.
    static readonly System.Text.RegularExpressions.Regex EmailRx = new(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    // Все адреса из письма, что можно положить в книгу: адрес отправителя (из сводки и из
    // самого письма), адрес «для ответа», фактический отправитель и до 15 встреченных в тексте
    // e-mail. Свои ящики и повторы отбрасываются.
    public static List<AddressCandidate> From(MessageInfo info, MessageContent? content)
    {
        var list = new List<AddressCandidate>();
        // Lowercased so own mailboxes match regardless of case.
        var own = AccountStore.Accounts.Select(a => a.Email.Trim().ToLowerInvariant()).ToHashSet();

        void Add(string name, string email, string source)
        {
            email = email.Trim().Trim('<', '>', '.', ',', ';');
            if (email.Length == 0 || !email.Contains('@')) return;
            if (own.Contains(email.ToLowerInvariant())) return;
            // The first occurrence wins, so the call order sets which source a duplicate is
            // credited to.
            if (list.Any(c => c.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) return;
            list.Add(new AddressCandidate(name.Trim().Trim('"'), email, source));
        }

        Add(info.FromName, info.FromAddress, "отправитель (поле «От»)");
        if (content != null)
        {
            if (content.FromAddress.Length > 0)
                Add(info.FromName, content.FromAddress, "отправитель (поле «От»)");
            foreach (var (name, email) in AddressBook.Parse(content.ReplyTo))
                Add(name, email, "адрес для ответа");
            foreach (var (name, email) in AddressBook.Parse(content.Sender))
                Add(name, email, "фактический отправитель");
            // PlainText is preferred, then Text; an empty string when both are null.
            var text = content.PlainText ?? content.Text ?? "";
            int extra = 0;
            foreach (System.Text.RegularExpressions.Match m in EmailRx.Matches(text))
            {
                Add("", m.Value, "найден в тексте письма");
                // Counts matches, not added candidates, so duplicates and own addresses also use
                // up the 15.
                if (++extra >= 15) break;
            }
        }
        return list;
    }
}

// Диалог выбора адреса из письма для записи в адресную книгу: имя и адрес можно
// поправить перед записью; кнопка, двойной щелчок и Enter записывают его.
public sealed class AddressPickDialog : BaseForm
{
    readonly ListBox list;
    readonly TextBox name;
    readonly TextBox email;
    readonly List<AddressCandidate> items;

    AddressPickDialog(List<AddressCandidate> candidates)
    {
        list = new ListBox { IntegralHeight = false };
        name = new TextBox();
        email = new TextBox();
        items = candidates;
        Text = "Добавить в адресную книгу";
        Size = new Size(620, 440);
        MinimizeBox = MaximizeBox = false;

        var grid = new FieldGrid();
        grid.Add("Адреса из письма (&L)", list, true);
        // The candidates themselves are the items, so a list index is also an index into items.
        list.Items.AddRange(candidates.Cast<object>().ToArray());
        grid.Add("Имя (&N)", name);
        grid.Add("Адрес (&E)", email);
        list.SelectedIndexChanged += (_, _) => Fill();
        list.DoubleClick += (_, _) => Accept();

        var ok = Ui.Button("Добавить", (_, _) => Accept());
        var cancel = Ui.Button("Отмена", (_, _) => DialogResult = DialogResult.Cancel);
        grid.AddWide(Ui.ButtonRow(ok, cancel));
        Controls.Add(grid);
        AcceptButton = ok;
        CancelButton = cancel;
        Ui.AutoTabOrder(this);
        // Raises SelectedIndexChanged, which fills the fields with the first candidate.
        if (candidates.Count > 0) list.SelectedIndex = 0;
        // With no candidates, focus goes to the address box for manual entry.
        Load += (_, _) => ActiveControl = candidates.Count > 0 ? list : email;
    }

    void Fill()
    {
        // With no selection, the fields keep what was typed.
        if (list.SelectedIndex < 0) return;
        var c = items[list.SelectedIndex];
        name.Text = c.Name;
        email.Text = c.Email;
    }

    void Accept()
    {
        // The only check is that an '@' is present. Setting DialogResult closes the modal dialog.
        if (!email.Text.Contains('@')) { Ui.Error(this, "Укажите адрес электронной почты."); email.Focus(); return; }
        DialogResult = DialogResult.OK;
    }

    // Добавляет адрес в книгу; возвращает записанный адрес или null, если отказались.
    public static string? AddToBook(IWin32Window? owner, List<AddressCandidate> candidates)
    {
        using var dlg = new AddressPickDialog(candidates);
        if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
        // The fields are read after ShowDialog returns but before the using disposes the dialog.
        var addr = dlg.email.Text.Trim();
        AddressBook.AddOrUpdate(dlg.name.Text.Trim(), addr);
        return addr;
    }

    // Выбор адреса для удаления из книги: если адресов несколько, выбор из списка;
    // возвращает адрес или null, если отменили.
    public static string? ChooseToRemove(IWin32Window? owner, List<AddressCandidate> inBook)
    {
        if (inBook.Count == 0) return null;
        // A single address is returned without asking.
        if (inBook.Count == 1) return inBook[0].Email;
        int? r = ChoiceDialog.Choose(owner, "Удалить из адресной книги", "Адрес", inBook.Select(c => c.ToString()).ToList());
        // The choice list is built in inBook order, so r indexes inBook.
        return r == null ? null : inBook[r.Value].Email;
    }
}
