/*
 * Holds the built-in mail server settings and turns an email address into them. Detect matches the
 * domain after the last '@' against each preset's domain list, and Guess builds fallback settings
 * by putting imap. and smtp. in front of that domain. ByName looks a preset up by its display
 * name. PasswordPages is a separate table keyed by the same provider names, so PasswordPage only
 * finds a page when the Provider text equals a preset's Name exactly.
 */
namespace DalteRix.Core;

public static class ProviderPresets
{
    /// <summary>
    /// This is a display label, not a provider name. No preset in All carries it, so ByName with it
    /// returns null.
    /// </summary>
    public const string Auto = "Определить по адресу";

    /// <summary>Под чужой адрес, который мы не знаем.</summary>
    public const string Manual = "Другой (ввести вручную)";

    /// <summary>Страница, где заводят пароль приложения у сервиса. У остальных её нет.</summary>
    public static readonly (string Provider, string Title, string Url)[] PasswordPages =
    {
        ("Яндекс", "Страница получения пароля для Яндекс", "https://id.yandex.ru/security"),
        ("Mail.ru", "Страница получения пароля для Mail.ru", "https://account.mail.ru/user/2-step-auth/passwords"),
        ("Gmail", "Страница получения пароля для Gmail", "https://myaccount.google.com/apppasswords"),
        ("iCloud", "Страница получения пароля для iCloud", "https://account.apple.com/account/manage"),
        ("Yahoo", "Страница получения пароля для Yahoo", "https://login.yahoo.com/account/security"),
    };

    /// <summary>
    /// FirstOrDefault on a value tuple yields the default tuple when nothing matches, so a provider
    /// without an entry gets a null Url rather than an exception.
    /// </summary>
    public static string PasswordPage(string provider) =>
        PasswordPages.FirstOrDefault(p => p.Provider == provider).Url;

    /// <summary>Сервисы, для которых лежат настройки.</summary>
    public static readonly ProviderPreset[] All =
    {
        new("Яндекс",
            new[] { "yandex.ru", "ya.ru", "yandex.com", "yandex.by", "yandex.kz", "yandex.ua", "narod.ru" },
            "imap.yandex.ru", 993, SecurityMode.SslTls, "smtp.yandex.ru", 465, SecurityMode.SslTls, SaveSentCopy: true),
        new("Mail.ru",
            new[] { "mail.ru", "inbox.ru", "list.ru", "bk.ru", "internet.ru", "mail.ua" },
            "imap.mail.ru", 993, SecurityMode.SslTls, "smtp.mail.ru", 465, SecurityMode.SslTls, SaveSentCopy: true),
        new("Gmail",
            new[] { "gmail.com", "googlemail.com" },
            "imap.gmail.com", 993, SecurityMode.SslTls, "smtp.gmail.com", 465, SecurityMode.SslTls),
        new("Рамблер",
            new[] { "rambler.ru", "lenta.ru", "autorambler.ru", "myrambler.ru", "ro.ru", "rambler.ua" },
            "imap.rambler.ru", 993, SecurityMode.SslTls, "smtp.rambler.ru", 465, SecurityMode.SslTls, SaveSentCopy: true),
        new("Outlook",
            new[] { "outlook.com", "outlook.ru", "hotmail.com", "live.com", "live.ru", "msn.com" },
            "outlook.office365.com", 993, SecurityMode.SslTls, "smtp-mail.outlook.com", 587, SecurityMode.StartTls),
        new("Yahoo",
            new[] { "yahoo.com", "ymail.com", "rocketmail.com" },
            "imap.mail.yahoo.com", 993, SecurityMode.SslTls, "smtp.mail.yahoo.com", 465, SecurityMode.SslTls,
            SaveSentCopy: true),
        new("iCloud",
            new[] { "icloud.com", "me.com", "mac.com" },
            "imap.mail.me.com", 993, SecurityMode.SslTls, "smtp.mail.me.com", 587, SecurityMode.StartTls, SaveSentCopy: true),
        new("Zoho",
            new[] { "zoho.com", "zohomail.com" },
            "imap.zoho.com", 993, SecurityMode.SslTls, "smtp.zoho.com", 465, SecurityMode.SslTls, SaveSentCopy: true),
        new("Ukr.net",
            new[] { "ukr.net" },
            "imap.ukr.net", 993, SecurityMode.SslTls, "smtp.ukr.net", 465, SecurityMode.SslTls, SaveSentCopy: true),
    };

    /// <summary>
    /// The comparison with Name is exact and case-sensitive, and an unknown name gives null.
    /// </summary>
    public static ProviderPreset ByName(string name) => All.FirstOrDefault(p => p.Name == name);

    /// <summary>Для адреса своего домена или сервера любой организации серверы назвать заранее нельзя.</summary>
    public static ProviderPreset Detect(string email)
    {
        // The last '@' is used, so only the text after the final one counts as the domain.
        var at = email.LastIndexOf('@');
        if (at < 0)
        {
            return null;
        }

        var domain = email[(at + 1)..].Trim().ToLowerInvariant();
        // Only whole-domain matches count. An address on a subdomain of a listed domain finds no
        // preset and returns null.
        return All.FirstOrDefault(p => p.Domains.Contains(domain));
    }

    public static ProviderPreset Guess(string email)
    {
        var at = email.LastIndexOf('@');
        // An address without '@' still gets settings, built on the placeholder domain, so Guess
        // never returns null.
        var domain = at < 0 ? "example.com" : email[(at + 1)..].Trim().ToLowerInvariant();
        // Builds a preset named Manual. For a domain d the hosts become imap.d on 993 and smtp.d
        // on 465, both SSL/TLS, with the last flag set to true.
        return new ProviderPreset(Manual, new[] { domain },
            "imap." + domain, 993, SecurityMode.SslTls, "smtp." + domain, 465, SecurityMode.SslTls, true);
    }

    /// <summary>
    /// Any value other than SslTls and StartTls falls to the no-encryption label.
    /// </summary>
    public static string SecurityTitle(SecurityMode m) => m switch
    {
        SecurityMode.SslTls => "SSL/TLS",
        SecurityMode.StartTls => "STARTTLS",
        _ => "Без шифрования",
    };
}
