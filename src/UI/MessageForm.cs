/*
 * Shows one message in its own window and lets the user act on it and step through the messages of
 * the window it was opened from. The field r is the current message. Step and RemoveAsync replace
 * it through the navigator, and ShowAsync then loads its content and fills the header list, text
 * and attachment list. content stays null while a message loads, so the actions that need it do
 * nothing until then. Mail operations are delegated to MainForm. On close, the navigator selects
 * the last message shown.
 */
using System.Diagnostics;
using System.Text;
using DalteRix.Core;

namespace DalteRix.UI;

/// <summary>
/// Окно письма: сведения, текст и вложения, ответ и пересылка, удаление и перемещение,
/// переход к соседним письмам того окна, из которого письмо открыли.
/// </summary>
public sealed class MessageForm : BaseForm
{
    /// <summary>
    /// Every mail operation the window offers goes through this form.
    /// </summary>
    private readonly MainForm main;
    /// <summary>
    /// Gives the neighbours for Step and RemoveAsync, and on close receives the message to select.
    /// </summary>
    private readonly IMessageNavigator navigator;
    /// <summary>
    /// Changes while the window is open. Async handlers copy it to a local first and compare it
    /// afterwards to detect a move to another message.
    /// </summary>
    private MessageRef r;
    private MessageContent? content;   // null, пока письмо загружается
    private readonly ListBox info = new() { IntegralHeight = false };
    private readonly MessageView text = new();
    private readonly ListBox attachments = new() { IntegralHeight = false };
    private readonly Button replyButton;
    /// <summary>
    /// The last search text, kept between searches and offered as the default.
    /// </summary>
    private string findText = "";

    public MessageForm(MainForm main, MessageRef r, IMessageNavigator navigator)
    {
        this.main = main;
        this.r = r;
        this.navigator = navigator;
        Scope = HotkeyScope.Message;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(820, 680);

        var fg = new FieldGrid();
        fg.Add("Сведения о письме", info, false, 110);
        fg.Add("Текст письма", text, true);
        fg.Add("Вложения", attachments, false, 80);

        replyButton = Ui.Button("Ответить", "msg.reply", (_, _) => Reply(false, false));
        var replyAll = Ui.Button("Ответить всем", "msg.replyAll", (_, _) => Reply(true, false));
        var forward = Ui.Button("Переслать", "msg.forward", (_, _) => Forward());
        var delete = Ui.Button("Удалить", "msg.delete", (_, _) => Ui.Run(this, () => RemoveAsync(main.DeleteAsync)));
        var prev = Ui.Button("Предыдущее", "msg.prev", (_, _) => Step(-1));
        var next = Ui.Button("Следующее", "msg.next", (_, _) => Step(1));
        var save = Ui.Button("Сохранить вложение как… (&S)", (_, _) => Ui.Run(this, SaveAttachmentAsync));
        var close = Ui.Button("Закрыть", (_, _) => Close());
        fg.AddWide(Ui.ButtonRow(replyButton, replyAll, forward, delete, prev, next, save, close));
        Controls.Add(fg);
        Ui.AutoTabOrder(this);

        // Контекстное меню текста: ответ с цитатой, поиск, ссылки и адреса.
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("Ответить с цитатой", null, (_, _) => Reply(false, true))
            { ShortcutKeyDisplayString = Hotkeys.ShortcutText("msg.replyQuote") });
        menu.Items.Add(new ToolStripMenuItem("Найти в тексте", null, (_, _) => Find())
            { ShortcutKeyDisplayString = Hotkeys.ShortcutText("msg.find") });
        menu.Items.Add(new ToolStripMenuItem("Ссылки в письме", null, (_, _) => ShowLinks())
            { ShortcutKeyDisplayString = Hotkeys.ShortcutText("msg.links") });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Добавить адрес в адресную книгу", null, (_, _) => AddAddress());
        menu.Items.Add("Удалить адрес из адресной книги", null, (_, _) => RemoveAddress());
        text.ContextMenuStrip = menu;
        Menus.FocusFirstOnOpen(menu);
        // this.r is read at click time, so links open with the account of the message shown then,
        // not the one passed to the constructor.
        text.OpenLink = url => main.OpenLink(url, this.r.State.Account);

        // Enter или двойной щелчок на вложении открывает его.
        attachments.KeyDown += (_, e) =>
        {
            // Only a plain Enter opens the attachment. SuppressKeyPress stops the list from
            // handling the key as well.
            if (e.KeyCode != Keys.Enter || e.Modifiers != Keys.None) return;
            e.Handled = e.SuppressKeyPress = true;
            Ui.Run(this, OpenAttachmentAsync);
        };
        attachments.DoubleClick += (_, _) => Ui.Run(this, OpenAttachmentAsync);

        // The first message loads once the window is shown.
        Shown += (_, _) => { Sounds.Play(SoundEvent.MessageOpen); Ui.Run(this, ShowAsync); };
        FormClosed += (_, _) =>
        {
            Sounds.Play(SoundEvent.MessageClose);
            navigator.Select(this.r);   // выделение там, откуда открыли, — на последнем показанном письме
        };
    }

    private async Task ShowAsync()
    {
        // cur pins the message being loaded. content is cleared so that reply, forward and links
        // ignore clicks during the load.
        var cur = r;
        content = null;
        Text = cur.Message.SubjectText + " — " + Ui.AppName;
        var c = await main.GetContentAsync(cur);
        // If Step or RemoveAsync replaced r while loading, or the window closed, this result is
        // dropped.
        if (cur != r || IsDisposed) return;   // за время загрузки перешли к другому письму
        content = c;

        info.Items.Clear();
        info.Items.Add("От: " + c.From);
        info.Items.Add("Кому: " + c.To);
        if (c.Cc.Length > 0) info.Items.Add("Копия: " + c.Cc);
        info.Items.Add("Тема: " + (c.Subject.Length > 0 ? c.Subject : "(без темы)"));
        info.Items.Add("Дата: " + Format.LongDate(c.Date));
        info.SelectedIndex = 0;

        text.SetMessage(c.Text.Length > 0 ? c.Text : "(письмо без текста)", c.LinkSpans);

        attachments.Items.Clear();
        foreach (var a in c.Attachments) attachments.Items.Add(a.FileName + ", " + Format.Size(a.Size));
        // The "no attachments" entry is not backed by content.Attachments. SelectedAttachment's
        // bounds check keeps it from being used as an attachment.
        if (attachments.Items.Count == 0) attachments.Items.Add("Нет вложений");
        attachments.SelectedIndex = 0;
        text.Focus();

        // Marks the message read only when the setting is on and it is still unseen, using quiet
        // mode.
        if (AppSettings.Current.MarkReadOnOpen && !cur.Message.Seen)
            await main.SetSeenAsync(new[] { cur }, true, quiet: true);
    }

    protected override bool HandleHotkey(string action)
    {
        switch (action)
        {
            case "msg.reply": Reply(false, false); return true;
            case "msg.replyAll": Reply(true, false); return true;
            case "msg.replyQuote": Reply(false, true); return true;
            case "msg.forward": Forward(); return true;
            case "msg.delete": Ui.Run(this, () => RemoveAsync(main.DeleteAsync)); return true;
            case "msg.spam": Ui.Run(this, () => RemoveAsync(main.SpamAsync)); return true;
            case "msg.move": Ui.Run(this, () => RemoveAsync(main.MoveAsync)); return true;
            case "msg.next": Step(1); return true;
            case "msg.prev": Step(-1); return true;
            // Toggles against the Seen flag of the message object held in r.
            case "msg.toggleRead": Ui.Run(this, () => main.SetSeenAsync(new[] { r }, !r.Message.Seen, false)); return true;
            case "msg.saveMessage": Ui.Run(this, () => main.SaveMessagesAsync(new[] { r })); return true;
            case "msg.saveAll": Ui.Run(this, SaveAllAsync); return true;
            case "msg.browser": Ui.Run(this, OpenInBrowserAsync); return true;
            case "msg.find": Find(); return true;
            case "msg.findNext": FindNext(); return true;
            case "msg.links": ShowLinks(); return true;
            case "msg.headers": info.Focus(); return true;
            case "msg.body": text.Focus(); return true;
            case "msg.attachments": attachments.Focus(); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Always returns true, so Escape goes no further. With closing turned off, it only moves focus
    /// from a text box to the Reply button.
    /// </summary>
    protected override bool HandleEscape(Control active)
    {
        // без закрытия по Escape — из текста уйти на кнопки окна
        if (AppSettings.Current.CloseMessageOnEscape) { Close(); return true; }
        if (active is TextBoxBase) replyButton.Focus();
        return true;
    }

    private void Step(int direction)
    {
        // At either end the user hears that it is the first or last message. Otherwise the sender
        // and subject are spoken before the new content loads.
        var n = navigator.Neighbor(r, direction);
        if (n == null) { Say(direction > 0 ? "Это последнее письмо" : "Это первое письмо"); return; }
        r = n;
        Say(r.Message.Sender + ", " + r.Message.SubjectText);
        Ui.Run(this, ShowAsync);
    }

    /// <summary>Удаление, спам или перемещение письма, затем соседнее письмо, а если его нет — закрытие окна.</summary>
    private async Task RemoveAsync(Func<IReadOnlyList<MessageRef>, IWin32Window?, Task<bool>> action)
    {
        var cur = r;
        // The neighbour is chosen before the action runs: the next message, or the previous one if
        // there is no next.
        var nb = navigator.Neighbor(cur, 1) ?? navigator.Neighbor(cur, -1);   // следующее, а если его нет — предыдущее
        // Stops when the action returns false, or when the user has moved to another message
        // meanwhile. With no neighbour the window closes.
        if (!await action(new[] { cur }, this) || cur != r) return;
        if (nb == null) { Close(); return; }
        r = nb;
        await ShowAsync();
    }

    /// <summary>Ответ; с цитатой — выделенного текста, а без выделения — всего письма.</summary>
    private void Reply(bool all, bool withQuote)
    {
        if (content == null) return;
        // Quotes the selection only when quoting was asked for and the selection is not empty;
        // otherwise it passes null.
        main.Reply(r, content, all, withQuote, withQuote && text.SelectionLength > 0 ? text.SelectedText : null);
    }

    private void Forward()
    {
        if (content is { } c) Ui.Run(this, () => main.ForwardAsync(r, c, this));
    }

    private void ShowLinks()
    {
        if (content == null) return;
        if (content.Links.Count == 0) { Say("В письме нет ссылок"); return; }
        var links = content.Links;
        var pick = ChoiceDialog.Choose(this, "Ссылки в письме", "Ссылки",
            links.Select(l => l.Text.Length > 0 && l.Text != l.Url ? l.Text + " — " + l.Url : l.Url).ToList());
        if (pick != null) main.OpenLink(links[pick.Value].Url, r.State.Account);
    }

    private void Find()
    {
        var values = InputDialog.Ask(this, "Найти в тексте письма", ("Что искать (&F)", findText, false));
        // Cancelling, or entering only whitespace, keeps the previous search text.
        if (values == null || values[0].Trim().Length == 0) return;
        findText = values[0].Trim();
        FindNext();
    }

    /// <summary>Следующее вхождение после выделения; найденное выделяется, его строка озвучивается.</summary>
    private void FindNext()
    {
        if (findText.Length == 0) { Find(); return; }
        var t = text.Text;
        // Searches from the end of the current selection, without wrapping. Example: a selection
        // at 10 with length 4 starts the search at 14, so repeating the search finds the next
        // match.
        var i = t.IndexOf(findText, text.SelectionStart + text.SelectionLength, StringComparison.CurrentCultureIgnoreCase);
        if (i < 0) { Say("Не найдено: " + findText); return; }
        text.Focus();
        text.Select(i, findText.Length);
        var end = t.IndexOf('\n', i);
        // Speaks the whole line holding the match. LastIndexOf gives -1 on the first line, so
        // start becomes 0, and a missing '\n' after the match runs to the end of the text.
        var start = t.LastIndexOf('\n', i) + 1;
        Say(t[start..(end < 0 ? t.Length : end)]);
    }

    private void AddAddress()
    {
        var address = AddressPickDialog.AddToBook(this, AddressCandidates.From(r.Message, content));
        if (address != null) Say("Адрес " + address + " добавлен в адресную книгу");
    }

    private void RemoveAddress()
    {
        // Only addresses from this message that are already in the book are offered for removal.
        var inBook = AddressCandidates.From(r.Message, content).Where(c => AddressBook.Contains(c.Email)).ToList();
        if (inBook.Count == 0) { Say("Адресов из этого письма нет в адресной книге"); return; }
        var address = AddressPickDialog.ChooseToRemove(this, inBook);
        if (address != null && AddressBook.Remove(address)) Say("Адрес " + address + " удалён из адресной книги");
    }

    /// <summary>
    /// Null while loading, or when the selected index has no attachment, such as the "no
    /// attachments" entry.
    /// </summary>
    private AttachmentInfo? SelectedAttachment()
        => content != null && attachments.SelectedIndex >= 0 && attachments.SelectedIndex < content.Attachments.Count
            ? content.Attachments[attachments.SelectedIndex] : null;

    /// <summary>Путь к вложению на компьютере; если его ещё нет — загружает.</summary>
    private async Task<string> DownloadAsync(MessageRef cur, MessageContent c, AttachmentInfo a)
    {
        // A file already downloaded is reused without asking MainForm again.
        if (a.IsDownloaded) return a.LocalPath!;
        Say("Загрузка вложения " + a.FileName);
        var path = await main.DownloadAttachmentAsync(cur, a, c);
        Sounds.Play(SoundEvent.AttachmentDownloaded);
        return path;
    }

    private async Task OpenAttachmentAsync()
    {
        if (SelectedAttachment() is not { } a) return;
        // content is non-null here, because SelectedAttachment returns null without it.
        var path = await DownloadAsync(r, content!, a);
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    private async Task SaveAttachmentAsync()
    {
        if (SelectedAttachment() is not { } a)
        {
            Say(content?.Attachments.Count > 0 ? "Выберите вложение в списке" : "В письме нет вложений");
            attachments.Focus();
            return;
        }
        // The message and content are captured before the dialog and the download, so the file
        // belongs to the message that was selected.
        var (cur, c) = (r, content!);
        using var dlg = new SaveFileDialog { Title = "Сохранить вложение", FileName = a.FileName };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Overwrites the chosen file if it exists.
        File.Copy(await DownloadAsync(cur, c, a), dlg.FileName, true);
        Say("Вложение сохранено");
    }

    private async Task SaveAllAsync()
    {
        if (content is not { } c) return;
        if (c.Attachments.Count == 0) { Say("В письме нет вложений"); return; }
        var cur = r;
        using var dlg = new FolderBrowserDialog { Description = "Папка для вложений" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        foreach (var a in c.Attachments)
        {
            var path = await DownloadAsync(cur, c, a);
            // The target name comes from the downloaded file's path, not from a.FileName, and
            // existing files are overwritten.
            File.Copy(path, Path.Combine(dlg.SelectedPath, Path.GetFileName(path)), true);
        }
        Say("Сохранено вложений: " + c.Attachments.Count);
    }

    /// <summary>Письмо в браузере: его HTML, а если его нет — текст, во временном файле.</summary>
    private async Task OpenInBrowserAsync()
    {
        if (content is not { } c) return;
        // Without HTML, the plain text is HTML-encoded inside a pre block.
        var html = !string.IsNullOrEmpty(c.Html) ? c.Html! : "<pre>" + System.Net.WebUtility.HtmlEncode(c.Text) + "</pre>";
        Directory.CreateDirectory(AppPaths.Temp);
        // The file name comes from the subject, so messages with the same subject reuse the same
        // temporary file. UTF8Encoding(true) writes a byte order mark.
        var path = Path.Combine(AppPaths.Temp, AppPaths.SafeFileName(r.Message.SubjectText) + ".html");
        await File.WriteAllTextAsync(path, html, new UTF8Encoding(true));
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }
}
