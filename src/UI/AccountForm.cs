/*
 * A dialog that adds a new mail account or edits an existing one. LoadAccount copies the account
 * into the fields. Choosing a provider, or leaving the address field while "auto" is selected,
 * fills in the servers from ProviderPresets. Testing collects the fields into a throwaway Account
 * and passes it to MailManager.TestAsync. Saving writes the fields into the edited Account, adds
 * it to AccountStore if it is new and not a duplicate, and saves the store.
 */
using System.Drawing;
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI;

/// <summary>Окно добавления и настройки почтового ящика. Весь текст поддерживает скринридер.</summary>
public sealed class AccountForm : BaseForm {
    /// <summary>
    /// The Account being edited, or a new one when none was passed. Its fields change only in
    /// SaveAndClose.
    /// </summary>
    private readonly Account account;
    private readonly bool isNew;
    private readonly TextBox email;
    private readonly TextBox password;
    private readonly TextBox displayName;
    private readonly TextBox listName;
    private readonly ComboBox provider;
    private readonly TextBox userName;
    private readonly TextBox imapHost;
    private readonly NumericUpDown imapPort;
    private readonly ComboBox imapSecurity;
    private readonly TextBox smtpHost;
    private readonly NumericUpDown smtpPort;
    private readonly ComboBox smtpSecurity;
    private readonly CheckBox saveSent;
    private readonly TextBox signature;
    private readonly Button test;
    /// <summary>
    /// Set while LoadAccount fills the fields, so that selecting a provider does not overwrite the
    /// stored servers.
    /// </summary>
    private bool loading;

    public AccountForm(Account? existing) {
        isNew = existing == null;
        account = existing ?? new Account();
        Text = isNew ? "Добавить почтовый ящик" : "Настройки ящика " + account.Email;
        Size = new Size(640, 720);
        MinimizeBox = MaximizeBox = false;
        email = new TextBox();
        password = new TextBox { UseSystemPasswordChar = true };
        displayName = new TextBox();
        listName = new TextBox();
        provider = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        userName = new TextBox();
        imapHost = new TextBox();
        imapPort = new NumericUpDown { Minimum = 1, Maximum = 65535 };
        imapSecurity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        smtpHost = new TextBox();
        smtpPort = new NumericUpDown { Minimum = 1, Maximum = 65535 };
        smtpSecurity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        saveSent = new CheckBox { Text = "Сохранять копию отправленных писем в папке «Отправленные» (&K)", AutoSize = true };
        signature = Ui.MultilineBox();
        // The order matters: "auto" must be index 0, followed by the presets, with "manual" last.
        // Other code checks SelectedIndex == 0 for "auto" and uses Count - 1 as the fallback for
        // an unknown stored provider.
        provider.Items.Add(ProviderPresets.Auto);
        foreach (var item in ProviderPresets.All) {
            provider.Items.Add(item.Name);
        }

        provider.Items.Add(ProviderPresets.Manual);
        // Items are added in enum order, so a combo index and (SecurityMode) casts convert both
        // ways.
        foreach (var mode in Enum.GetValues<SecurityMode>()) {
            imapSecurity.Items.Add(ProviderPresets.SecurityTitle(mode));
            smtpSecurity.Items.Add(ProviderPresets.SecurityTitle(mode));
        }

        var grid = new FieldGrid();
        grid.Add("Адрес электронной почты (&E)", email);
        grid.Add("Пароль приложения (&P)", password);
        var hint = new Label {
            Text = "Для Яндекс, Mail.ru, Gmail и Рамблер нужен пароль приложения из настроек безопасности почты.",
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Margin = new Padding(3, 0, 3, 8)
        };
        grid.AddWide(hint);
        grid.Add("Имя отправителя, которое видят получатели (&N)", displayName);
        grid.Add("Название ящика в списке (&B)", listName);
        listName.AccessibleDescription = "Под этим названием ящик показан в главном окне. Если оставить пустым, используется имя отправителя";
        grid.Add("Почтовый сервис (&V)", provider);
        grid.Add("Логин, если отличается от адреса (&L)", userName);
        userName.AccessibleDescription = "Обычно оставьте пустым. Заполняется, только если почтовый сервис просит входить не по адресу почты, а по отдельному имени пользователя";
        grid.AddWide(new Label {
            Text = "Обычно оставьте пустым. Заполняется, только если почтовый сервис просит входить не по адресу почты, а по отдельному имени пользователя.",
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Margin = new Padding(3, 0, 3, 8)
        });
        grid.Add("Сервер IMAP (&I)", imapHost);
        grid.Add("Порт IMAP", imapPort);
        grid.Add("Шифрование IMAP", imapSecurity);
        grid.Add("Сервер SMTP (&M)", smtpHost);
        grid.Add("Порт SMTP", smtpPort);
        grid.Add("Шифрование SMTP", smtpSecurity);
        grid.AddWide(saveSent);
        grid.Add("Подпись в редакторе отправляемого сообщения (&G)", signature, false, 110);
        test = Ui.Button("Проверить подключение (&T)", (_, _) => TestConnection());
        var passwordPage = Ui.Button("Страница получения пароля (&W)", (_, _) => OpenPasswordPage());
        var ok = Ui.Button("Сохранить (&S)", (_, _) => SaveAndClose());
        var cancel = Ui.Button("Отмена", (_, _) => DialogResult = DialogResult.Cancel);
        grid.AddWide(Ui.ButtonRow(test, passwordPage, ok, cancel));
        Controls.Add(grid);
        CancelButton = cancel;
        Ui.AutoTabOrder(this);
        // Fields are filled before the provider handler is attached, so loading cannot trigger
        // ApplyProvider.
        LoadAccount();
        provider.SelectedIndexChanged += (_, _) => {
            if (!loading) {
                ApplyProvider();
            }
        };
        // With "auto" selected, leaving the address field detects servers from the newly typed
        // address.
        email.Leave += (_, _) => {
            if (provider.SelectedIndex == 0) {
                ApplyProvider();
            }
        };
    }

    private void LoadAccount() {
        loading = true;
        email.Text = account.Email;
        password.Text = account.Password;
        displayName.Text = account.DisplayName;
        listName.Text = account.ListName;
        userName.Text = account.UserName;
        imapHost.Text = account.ImapHost;
        // NumericUpDown rejects values outside its range, so a stored port of 0 is shown as 1.
        imapPort.Value = Math.Clamp(account.ImapPort, 1, 65535);
        imapSecurity.SelectedIndex = (int)account.ImapSecurity;
        smtpHost.Text = account.SmtpHost;
        smtpPort.Value = Math.Clamp(account.SmtpPort, 1, 65535);
        smtpSecurity.SelectedIndex = (int)account.SmtpSecurity;
        saveSent.Checked = account.SaveSentCopy;
        signature.Text = Format.WindowsText(account.Signature);
        // «Определить по адресу» выбираем только для нового ящика: у настроенного ящика серверы берутся как есть
        var index = provider.Items.IndexOf(account.Provider);
        // A new account starts on "auto". A saved account whose provider name is not in the list,
        // such as an old preset name, falls back to the last item, "manual".
        provider.SelectedIndex = isNew ? 0 : (index >= 0 ? index : provider.Items.Count - 1);
        loading = false;
    }

    /// <summary>Подставляет адреса серверов выбранного почтового сервиса.</summary>
    private void ApplyProvider() {
        var name = provider.SelectedItem as string ?? "";
        var preset = name switch {
            ProviderPresets.Auto => ProviderPresets.Detect(email.Text),
            ProviderPresets.Manual => null,
            _ => ProviderPresets.ByName(name)
        };
        // Guessed servers are used only when detection found nothing, the address has an '@' and
        // no IMAP host has been typed, so a host entered by the user is kept. A detected preset
        // still overwrites the fields.
        if (name == ProviderPresets.Auto && preset == null && email.Text.Contains('@') && imapHost.Text.Length == 0) {
            // неизвестный домен: подставляем угаданные адреса серверов
            preset = ProviderPresets.Guess(email.Text);
        }

        if (preset == null) {
            return;
        }

        imapHost.Text = preset.ImapHost;
        imapPort.Value = preset.ImapPort;
        imapSecurity.SelectedIndex = (int)preset.ImapSecurity;
        smtpHost.Text = preset.SmtpHost;
        smtpPort.Value = preset.SmtpPort;
        smtpSecurity.SelectedIndex = (int)preset.SmtpSecurity;
        saveSent.Checked = preset.SaveSentCopy;
    }

    /// <summary>Проверяет ввод; возвращает текст ошибки или null.</summary>
    private string? CheckInput() {
        // Only checks that an '@' is present; the address format is not validated further.
        if (!email.Text.Contains('@')) {
            return "Введите адрес электронной почты.";
        }

        if (password.Text.Length == 0) {
            return "Введите пароль.";
        }

        if (imapHost.Text.Trim().Length == 0 || smtpHost.Text.Trim().Length == 0) {
            return "Укажите серверы IMAP и SMTP или выберите почтовый сервис.";
        }

        return null;
    }

    /// <summary>Переносит значения полей в настройки ящика.</summary>
    private Account Collect(Account target) {
        // Re-detects for "auto" so the saved servers match the final address.
        if (provider.SelectedIndex == 0) {
            ApplyProvider();
        }

        target.Email = email.Text.Trim();
        target.Password = password.Text;
        target.DisplayName = displayName.Text.Trim();
        target.ListName = listName.Text.Trim();
        target.UserName = userName.Text.Trim();
        var detected = ProviderPresets.Detect(target.Email);
        // An explicit choice is stored as its name. With "auto", the name of the detected preset
        // is stored, or "manual" for an unknown domain. Reopening such an account then selects
        // that entry instead of "auto".
        target.Provider =
            provider.SelectedIndex != 0 ? provider.SelectedItem as string ?? "" : detected?.Name ?? ProviderPresets.Manual;
        target.ImapHost = imapHost.Text.Trim();
        target.ImapPort = (int)imapPort.Value;
        // Math.Max turns an empty selection (-1) into the first mode.
        target.ImapSecurity = (SecurityMode)Math.Max(0, imapSecurity.SelectedIndex);
        target.SmtpHost = smtpHost.Text.Trim();
        target.SmtpPort = (int)smtpPort.Value;
        target.SmtpSecurity = (SecurityMode)Math.Max(0, smtpSecurity.SelectedIndex);
        target.SaveSentCopy = saveSent.Checked;
        target.Signature = signature.Text;
        return target;
    }

    /// <summary>Открывает страницу сервиса, где выпускается пароль приложения для этого почтового сервиса.</summary>
    private void OpenPasswordPage() {
        var name = provider.SelectedItem as string ?? "";
        if (name == ProviderPresets.Auto) {
            // With "auto", the provider is detected from the address; an unknown domain leaves the
            // name empty and leads to the chooser below.
            name = ProviderPresets.Detect(email.Text)?.Name ?? "";
        }

        var known = ProviderPresets.PasswordPage(name);
        if (known != null) {
            MessageView.OpenInBrowser(known);
            return;
        }

        // сервис не выбран (или неизвестный): даем выбрать адрес из списка сайтов, где выпускается пароль приложения
        var entries = ProviderPresets.PasswordPages.Select(p => p.Title).ToList();
        var picked = ChoiceDialog.Choose(this, "Страница получения пароля", "Почтовый сервис", entries);
        if (picked != null) {
            MessageView.OpenInBrowser(ProviderPresets.PasswordPages[picked.Value].Url);
        }
    }

    private void TestConnection() {
        var error = CheckInput();
        if (error != null) {
            Ui.Error(this, error);
            return;
        }

        // The test uses a fresh Account, so a failed or abandoned test leaves the edited account
        // untouched.
        var probe = Collect(new Account());
        test.Enabled = false;
        Say("Проверка подключения");
        Ui.Run(this, async () => {
            try {
                await MailManager.TestAsync(probe);
                Ui.Info(this, "Подключение успешно. Получение и отправка почты работают.");
            } finally {
                test.Enabled = true;
                test.Focus();
            }
        });
    }

    private void SaveAndClose() {
        var error = CheckInput();
        if (error != null) {
            Ui.Error(this, error);
            return;
        }

        // The fields are copied in before the duplicate check. A rejected new account is filled
        // but never added to the store.
        Collect(account);
        if (isNew) {
            // Duplicates are checked only when adding, comparing addresses without regard to case.
            if (AccountStore.Accounts.Any(a => a.Email.Equals(account.Email, StringComparison.OrdinalIgnoreCase))) {
                Ui.Error(this, "Такой ящик уже добавлен.");
                return;
            }

            AccountStore.Accounts.Add(account);
        }

        AccountStore.Save();
        DialogResult = DialogResult.OK;
    }

    /// <summary>Открывает окно настроек ящика. Возвращает true, если ящик сохранен.</summary>
    public static bool Edit(IWin32Window? owner, Account? account) {
        // The dialog is disposed when Edit returns. The result is true only when SaveAndClose has
        // set OK.
        using var dialog = new AccountForm(account);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }
}
