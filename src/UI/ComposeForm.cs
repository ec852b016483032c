/*
 * Edits one outgoing message in a window and writes the edits back into that same message object.
 * The constructor fills the From list from the stored accounts and copies the message's fields
 * into the boxes. Collect later copies the boxes back before Send or SaveDraft hands the message
 * to the main window. Attachments live directly in the message's list, and the list box is rebuilt
 * from it after every change, so list rows and attachment indexes line up. Buttons, hotkeys and
 * the body's context menu all call the same private methods.
 */
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI;

/// <summary>Окно нового письма, ответа, пересылки или редактирования черновика.</summary>
public sealed class ComposeForm : BaseForm
{
    /// <summary>
    /// Owner window; sending, draft saving and the address book all go through it.
    /// </summary>
    private readonly MainForm main;
    /// <summary>
    /// The message being edited; Collect and the attachment methods change it in place.
    /// </summary>
    private readonly OutgoingMessage msg;
    private readonly bool focusBody;
    private readonly Button send;
    /// <summary>
    /// Snapshot of the stored accounts, added to the From combo in the same order, so the combo's
    /// SelectedIndex indexes this list.
    /// </summary>
    private readonly List<Account> accounts;
    /// <summary>
    /// dirty marks unsaved edits; sending blocks a second send and the close prompt; done is set
    /// once the message is sent or saved before closing, and it suppresses both the close prompt
    /// and IsReplyTo.
    /// </summary>
    private bool dirty, sending, done;
    private readonly ComboBox from = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox to = new(), cc = new(), bcc = new(), subject = new();
    private readonly TextBox body = Ui.MultilineBox(false);
    private readonly ListBox attachments = new() { IntegralHeight = false };
    /// <summary>
    /// Stays true until Shown, so filling the boxes in the constructor does not count as an edit.
    /// </summary>
    private bool initializing = true;

    /// <summary>Все смайлики для меню вставки: символ и название.</summary>
    public static readonly (string Smile, string Name)[] Smileys =
    {
        ("😀", "Улыбка"), ("😃", "Широкая улыбка"), ("😄", "Смех"), ("😁", "Сияющая улыбка"),
        ("😆", "Хохот"), ("😅", "Улыбка с капелькой пота"), ("😂", "Слёзы от смеха"),
        ("🤣", "Катаюсь от смеха"), ("😊", "Довольная улыбка"), ("😇", "Ангел"),
        ("🙂", "Лёгкая улыбка"), ("😉", "Подмигивание"), ("😌", "Облегчение"),
        ("😍", "Влюблённость"), ("😘", "Воздушный поцелуй"), ("😋", "Вкусно"),
        ("😜", "Язык и подмигивание"), ("🤔", "Задумчивость"), ("🤗", "Объятия"),
        ("🤩", "Восторг"), ("😎", "Крутой в очках"), ("😏", "Ухмылка"), ("😐", "Безразличие"),
        ("🙄", "Закатывание глаз"), ("😬", "Гримаса"), ("😔", "Грусть"), ("😢", "Слеза"),
        ("😭", "Громкий плач"), ("😞", "Разочарование"), ("😟", "Беспокойство"),
        ("😠", "Злость"), ("😡", "Ярость"), ("😱", "Ужас"), ("😳", "Смущение"),
        ("😴", "Сон"), ("🤒", "Болею"), ("🤧", "Чихание"), ("🥳", "Праздник"),
        ("🥰", "Нежность"), ("😮", "Удивление"), ("👍", "Палец вверх"), ("👎", "Палец вниз"),
        ("👏", "Аплодисменты"), ("🙏", "Спасибо"), ("🤝", "Рукопожатие"), ("💪", "Сила"),
        ("❤️", "Сердце"), ("🔥", "Огонь"), ("🎉", "Праздничная хлопушка"), ("🌹", "Роза")
    };

    public ComposeForm(MainForm main, OutgoingMessage message, bool focusBody = false)
    {
        this.main = main;
        msg = message;
        this.focusBody = focusBody;
        Scope = HotkeyScope.Compose;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(820, 720);
        accounts = AccountStore.Accounts.ToList();
        foreach (var a in accounts) from.Items.Add(a.ToString());
        // FindIndex gives -1 when the message's account is gone, and Math.Max then picks the first
        // account; with no accounts nothing is selected and SelectedAccount stays null.
        var index = accounts.FindIndex(a => a.Id == msg.AccountId);
        if (from.Items.Count > 0) from.SelectedIndex = Math.Max(0, index);

        var grid = new FieldGrid();
        grid.Add("От (&F)", from);
        grid.Add("Кому (&T)", to);
        grid.Add("Копия (&C)", cc);
        grid.Add("Скрытая копия (&B)", bcc);
        grid.Add("Тема (&S)", subject);
        grid.Add("Текст письма (&E)", body, true);
        grid.Add("Вложения (&A)", attachments, false, 90);
        send = Ui.Button("Отправить", "compose.send", (_, _) => Send());
        var attachButton = Ui.Button("Прикрепить файл", "compose.attach", (_, _) => Attach());
        var removeAttachment = Ui.Button("Удалить вложение (&R)", (_, _) => RemoveAttachment());
        var smileyButton = Ui.Button("Смайлики", "compose.smiley", (_, _) => ChooseSmiley());
        var bookButton = Ui.Button("Адресная книга", "compose.addressBook", (_, _) => OpenAddressBook());
        var draftButton = Ui.Button("Сохранить черновик", "compose.draft", (_, _) => SaveDraft(false));
        var closeButton = Ui.Button("Закрыть", (_, _) => Close());
        grid.AddWide(Ui.ButtonRow(send, attachButton, removeAttachment, smileyButton, bookButton, draftButton, closeButton));
        Controls.Add(grid);
        Ui.AutoTabOrder(this);

        to.Text = msg.To;
        cc.Text = msg.Cc;
        bcc.Text = msg.Bcc;
        subject.Text = msg.Subject;
        body.Text = Format.WindowsText(msg.Body);
        RefreshAttachments();
        UpdateTitle();

        // Автодополнение адресов из книги на полях получателей.
        var suggestions = new AutoCompleteStringCollection();
        // The suggestion list is filled once when the window opens; contacts added later are not
        // offered until a new window is opened.
        suggestions.AddRange(AddressBook.Contacts.Select(c => c.Formatted).ToArray());
        foreach (var box in new[] { to, cc, bcc })
        {
            box.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            box.AutoCompleteSource = AutoCompleteSource.CustomSource;
            box.AutoCompleteCustomSource = suggestions;
        }

        // Контекстное меню: команды редактирования и меню смайликов.
        body.ContextMenuStrip = BuildContextMenu();
        Menus.FocusFirstOnOpen(body.ContextMenuStrip!);
        attachments.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) { RemoveAttachment(); e.Handled = true; } };

        foreach (Control c in new Control[] { to, cc, bcc, subject, body })
        {
            // Each change marks the message dirty, but only after Shown has cleared initializing.
            c.TextChanged += (_, _) => { if (!initializing) dirty = true; };
        }
        subject.TextChanged += (_, _) => UpdateTitle();
        Shown += (_, _) =>
        {
            initializing = false;
            Sounds.Play(SoundEvent.ComposeOpen);
            // With focusBody the caret goes to the very start of the body; otherwise the To field
            // gets focus.
            if (focusBody)
            {
                body.Focus();
                body.SelectionStart = 0;
                body.SelectionLength = 0;
            }
            else to.Focus();
        };
    }

    /// <summary>Это черновик ответа на указанное письмо — для добавления цитаты из горячей клавиши.</summary>
    public bool IsReplyTo(MessageRef r)
        => !done && !sending && !IsDisposed && msg.AccountId == r.State.Account.Id
           && msg.ReplyUid == r.Message.Uid && msg.ReplyFolder == r.Folder.FullName;

    /// <summary>Добавляет цитату в конец письма, не закрывая окно ответа.</summary>
    public void AppendQuote(string quoted)
    {
        // The quote goes at the end of the body, or just before the signature when one is found.
        var text = body.Text;
        // Цитата вставляется перед блоком подписи, чтобы «-- » оставался последним.
        var signStart = text.LastIndexOf("-- \r\n", StringComparison.Ordinal);
        var caret = text.Length;
        // The signature counts only if "-- " starts a line and no later line starts with ">".
        // Example: "Hi\r\n-- \r\nBob" gives signStart 4, so the quote lands between "Hi" and the
        // signature.
        if (signStart >= 0 && (signStart == 0 || text[signStart - 1] == '\n')
            && !text[signStart..].Split('\n').Any(l => l.StartsWith(">")))
            caret = signStart;
        // Trailing blanks are trimmed so exactly one empty line separates the old text from the
        // quote. The example above becomes "Hi\r\n\r\n" + quote + "\r\n\r\n-- \r\nBob".
        var before = text[..caret].TrimEnd('\r', '\n', ' ');
        var after = text[caret..];
        var addition = (before.Length > 0 ? "\r\n\r\n" : "") + quoted.TrimEnd('\r', '\n');
        // With no text after the insertion point the body simply ends with one line break.
        var tail = after.Length > 0 ? "\r\n\r\n" + after : "\r\n";
        body.Text = before + addition + tail;
        dirty = true;
        // A minimized window is restored before it is brought forward, so the quote is visible at
        // once.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        body.Focus();
        // The caret is left right after the inserted quote, ready for typing the reply.
        body.SelectionStart = before.Length + addition.Length;
        body.SelectionLength = 0;
        body.ScrollToCaret();
        Say("Цитата добавлена в ответ");
    }

    private void UpdateTitle()
    {
        // The trimmed subject becomes the window title, with a fallback when the subject is blank.
        Text = (subject.Text.Trim().Length == 0 ? "Новое письмо" : subject.Text.Trim()) + " — " + Ui.AppName;
    }

    private ContextMenuStrip BuildContextMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Вырезать", null, (_, _) => body.Cut());
        menu.Items.Add("Копировать", null, (_, _) => body.Copy());
        menu.Items.Add("Вставить", null, (_, _) => body.Paste());
        menu.Items.Add("Выделить всё", null, (_, _) => body.SelectAll());
        menu.Items.Add(new ToolStripSeparator());
        var smileys = new ToolStripMenuItem("Смайлики");
        foreach (var (smile, name) in Smileys)
        {
            var smileText = smile;
            smileys.DropDownItems.Add(new ToolStripMenuItem(name + " " + smile, null, (_, _) => InsertText(smileText)));
        }
        menu.Items.Add(smileys);
        return menu;
    }

    private void InsertText(string text)
    {
        body.Focus();
        // Replaces any selected text, or inserts at the caret when nothing is selected.
        body.SelectedText = text;
    }

    private void ChooseSmiley()
    {
        var labels = Smileys.Select(s => s.Name + " " + s.Smile).ToList();
        // Labels are built in Smileys order, so the returned index points straight into Smileys; a
        // null result means nothing was chosen.
        var selection = ChoiceDialog.Choose(this, "Смайлики", "Смайлик", labels);
        if (selection == null) return;
        InsertText(Smileys[selection.Value].Smile);
        Say("Вставлен смайлик " + Smileys[selection.Value].Name);
    }

    protected override bool HandleHotkey(string action)
    {
        // Returns false for any other action, leaving it unhandled here.
        switch (action)
        {
            case "compose.send": Send(); return true;
            case "compose.attach": Attach(); return true;
            case "compose.addressBook": OpenAddressBook(); return true;
            case "compose.draft": SaveDraft(false); return true;
            case "compose.smiley": ChooseSmiley(); return true;
            default: return false;
        }
    }

    protected override bool HandleEscape(Control? active)
    {
        // Escape inside any text box moves focus to Send. Both branches return true, so Escape
        // counts as handled even outside a text box.
        if (active is TextBoxBase)
        {
            send.Focus();
            return true;
        }
        return true;
    }

    private void RefreshAttachments()
    {
        // The list is rebuilt from msg.Attachments each time, so row i is attachment i.
        attachments.Items.Clear();
        foreach (var path in msg.Attachments)
        {
            var size = 0L;
            // A file that cannot be read is listed with size 0 instead of failing.
            try { size = new FileInfo(path).Length; } catch { }
            attachments.Items.Add(Path.GetFileName(path) + ", " + Format.Size(size));
        }
        // The placeholder row has no matching attachment; RemoveAttachment checks the real list
        // first.
        if (attachments.Items.Count == 0) attachments.Items.Add("Нет вложений");
    }

    private void Attach()
    {
        using var dialog = new OpenFileDialog { Title = "Прикрепить файлы", Multiselect = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        AddAttachments(dialog.FileNames);
    }

    /// <summary>Добавляет вложения, пропуская уже прикреплённые файлы.</summary>
    private void AddAttachments(IReadOnlyCollection<string> files)
    {
        var added = 0;
        var lastAdded = "";
        foreach (var file in files)
        {
            // Duplicates are matched by path, ignoring case. Because the list grows inside the
            // loop, a path given twice in one call is added once.
            if (msg.Attachments.Contains(file, StringComparer.OrdinalIgnoreCase)) continue;
            msg.Attachments.Add(file);
            lastAdded = file;
            added++;
        }
        // When nothing new was added, the message is not marked dirty and the list is not rebuilt.
        if (added == 0) { Say("Эти файлы уже прикреплены"); return; }
        dirty = true;
        RefreshAttachments();
        Say(added == 1 ? "Прикреплён файл " + Path.GetFileName(lastAdded)
            : $"Прикреплено файлов: {added}");
    }

    /// <summary>Вставляет из буфера обмена отдельные файлы или скриншот.</summary>
    private bool PasteAttachments()
    {
        try
        {
            // A file list on the clipboard takes priority. An image is handled only when no text
            // is present, so ordinary text pastes fall through. Returning false lets the normal
            // paste run.
            if (Clipboard.ContainsFileDropList())
            {
                // Existing files are attached and folders are counted separately; entries that are
                // neither are dropped without notice.
                var files = Clipboard.GetFileDropList().Cast<string>().Where(File.Exists).ToList();
                var folders = Clipboard.GetFileDropList().Cast<string>().Count(Directory.Exists);
                if (files.Count == 0)
                {
                    // Returns true even when nothing was attached, so the keystroke is consumed.
                    Say(folders > 0 ? "Папку прикрепить нельзя, только файлы" : "В буфере обмена нет файлов");
                    return true;
                }
                AddAttachments(files);
                if (folders > 0) Say("Папки пропущены, прикреплены только файлы");
                return true;
            }
            if (Clipboard.ContainsImage() && !Clipboard.ContainsText())
            {
                using var image = Clipboard.GetImage();
                if (image == null) return false;
                // Pasted images are saved as PNG in a temp folder per message id, named with the
                // local time to the second.
                var folder = Path.Combine(AppPaths.Temp, "paste-" + msg.Id);
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, $"Изображение {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");
                image.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                AddAttachments(new[] { file });
                return true;
            }
        }
        catch (Exception ex) { Log.Error("Вставка вложения", ex); }
        return false;
    }

    private void InsertTemplate(int index)
    {
        // AtStart templates go at the top followed by a line break; others are appended at the
        // end.
        var def = Templates.All[index];
        var text = Format.WindowsText(def.Body.TrimEnd());
        if (def.AtStart)
        {
            body.Select(0, 0);
            body.SelectedText = text + "\r\n";
        }
        else
        {
            var end = body.TextLength;
            // A line break is added first only if the body is non-empty and does not end in a
            // newline. Example: "Hello" becomes "Hello\r\n" + template.
            var newLine = end > 0 && !body.Text.EndsWith("\n") ? "\r\n" : "";
            body.Select(end, 0);
            body.SelectedText = newLine + text;
        }
        body.ScrollToCaret();
        Say("Вставлен шаблон " + Templates.Name(index));
    }

    protected override bool ProcessCmdKey(ref Message m, Keys keyData)
    {
        // Template keys work only while the body has focus; Find returns -1 when no template uses
        // that key.
        if (ActiveControl == body)
        {
            var templateIndex = Templates.Find(keyData);
            if (templateIndex >= 0) { InsertTemplate(templateIndex); return true; }
        }
        // Ctrl+V and Shift+Insert first try clipboard attachments from any control in the window.
        if (keyData == (Keys.Control | Keys.V) || keyData == (Keys.Shift | Keys.Insert))
        {
            if (PasteAttachments()) return true;
        }
        return base.ProcessCmdKey(ref m, keyData);
    }

    private void RemoveAttachment()
    {
        // Checked first, so the "Нет вложений" placeholder row can never be removed as if it were
        // a file.
        if (msg.Attachments.Count == 0) { Say("Нет вложений"); return; }
        var index = attachments.SelectedIndex;
        if (index < 0 || index >= msg.Attachments.Count)
        {
            attachments.Focus();
            Say("Выберите вложение в списке");
            return;
        }
        var name = Path.GetFileName(msg.Attachments[index]);
        msg.Attachments.RemoveAt(index);
        dirty = true;
        RefreshAttachments();
        // Keeps the selection near the removed row. Removing the third of three files selects
        // index 1; removing the last file selects the placeholder.
        if (attachments.Items.Count > 0) attachments.SelectedIndex = Math.Min(index, attachments.Items.Count - 1);
        Say("Удалено вложение " + name);
    }

    private void OpenAddressBook()
    {
        AddressBookForm.Show(this, main, (contact, field) =>
        {
            // Field 1 means Cc, 2 means Bcc, and any other value means To.
            var box = field == 1 ? cc : field == 2 ? bcc : to;
            // Trailing separators are stripped so appending gives "a, b" rather than "a,, b".
            var current = box.Text.Trim().TrimEnd(',', ';');
            box.Text = current.Length == 0 ? contact.Formatted : current + ", " + contact.Formatted;
        });
    }

    /// <summary>
    /// Null when there are no accounts or the combo index falls outside the snapshot.
    /// </summary>
    private Account? SelectedAccount
        => from.SelectedIndex >= 0 && from.SelectedIndex < accounts.Count ? accounts[from.SelectedIndex] : null;

    /// <summary>
    /// Copies the boxes back into msg. Address fields and subject are trimmed, the body is kept as
    /// typed, and AccountId changes only when an account is selected.
    /// </summary>
    private void Collect()
    {
        var account = SelectedAccount;
        if (account != null) msg.AccountId = account.Id;
        msg.To = to.Text.Trim();
        msg.Cc = cc.Text.Trim();
        msg.Bcc = bcc.Text.Trim();
        msg.Subject = subject.Text.Trim();
        msg.Body = body.Text;
    }

    private async void Send()
    {
        // Send is async void and can be fired again by button or hotkey while awaiting, so this
        // flag blocks overlapping sends.
        if (sending) return;
        var account = SelectedAccount;
        if (account == null) { Ui.Error(this, "Сначала добавьте почтовый ящик в настройках."); return; }
        if (to.Text.Trim().Length == 0 && cc.Text.Trim().Length == 0 && bcc.Text.Trim().Length == 0)
        {
            Ui.Error(this, "Укажите получателя письма.");
            to.Focus();
            return;
        }
        // Only non-empty fields are validated; a non-null error aborts the send and focuses the
        // field concerned.
        foreach (var (box, name) in new[] { (to, "Кому"), (cc, "Копия"), (bcc, "Скрытая копия") })
        {
            if (box.Text.Trim().Length == 0) continue;
            var error = MailManager.ValidateAddresses(box.Text);
            if (error != null) { Ui.Error(this, "Поле «" + name + "»: " + error); box.Focus(); return; }
        }
        if (subject.Text.Trim().Length == 0
            && !Ui.Confirm(this, "У письма нет темы. Отправить без темы?")) { subject.Focus(); return; }
        Collect();
        // The flag and the disabled button hold for the whole await; finally restores them on
        // failure or exception, and skips the button if the window is already disposed.
        sending = true;
        send.Enabled = false;
        Say("Отправка письма");
        try
        {
            // done is set before Close so the closing prompt does not ask to save a draft.
            if (await main.SendOutgoingAsync(msg, account, this)) { done = true; Close(); }
        }
        finally
        {
            sending = false;
            if (!IsDisposed) send.Enabled = true;
        }
    }

    private async void SaveDraft(bool thenClose)
    {
        var account = SelectedAccount;
        // Without an account nothing is saved and no message is shown.
        if (account == null) return;
        Collect();
        Say("Сохранение черновика");
        if (await main.SaveDraftAsync(account, msg, this))
        {
            // Only a successful save clears dirty; thenClose then closes the window.
            dirty = false;
            Say("Черновик сохранён");
            if (thenClose) { done = true; Close(); }
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // The base handler runs first so an earlier cancel is respected. The prompt appears only
        // for a user close with unsaved edits, while not sending and not already done.
        if (e.Cancel || done || !dirty || sending || e.CloseReason != CloseReason.UserClosing) return;
        var answer = MessageBox.Show(this, "Сохранить письмо в черновики?", Ui.AppName,
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (answer == DialogResult.Cancel) e.Cancel = true;
        else if (answer == DialogResult.Yes) { e.Cancel = true; SaveDraft(true); }
    }
}
