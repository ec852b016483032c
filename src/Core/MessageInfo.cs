using System.Text.Json.Serialization;

namespace DalteRix.Core;

/// <summary>Заголовок письма: то, что видно в списке.</summary>
public sealed class MessageInfo
{
    public uint Uid { get; set; }
    public string? MessageId { get; set; }
    public string? InReplyTo { get; set; }
    public List<string> References { get; set; } = new();

    public string FromName { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public string To { get; set; } = "";
    public string Cc { get; set; } = "";
    public string Subject { get; set; } = "";

    public DateTime Date { get; set; }

    public bool Seen { get; set; }
    public bool Flagged { get; set; }
    public bool Answered { get; set; }
    public int AttachmentCount { get; set; }
    public long Size { get; set; }

    /// <summary>Если письмо еще не отправлено: идентификатор записи в исходящих.</summary>
    public string? OutboxId { get; set; }

    [JsonIgnore] public string Sender => string.IsNullOrWhiteSpace(FromName) ? FromAddress : FromName;
    [JsonIgnore] public string SubjectText => string.IsNullOrWhiteSpace(Subject) ? "(без темы)" : Subject;
}

public sealed class AttachmentInfo
{
    public string FileName { get; set; } = "";
    public string MimeType { get; set; } = "";
    public long Size { get; set; }

    /// <summary>Куда вложение сохранено на компьютере. Пусто, если еще не скачано.</summary>
    public string? LocalPath { get; set; }

    /// <summary>Каким номером часть вложения помечена на сервере (например "2.1").</summary>
    public string PartSpecifier { get; set; } = "";

    /// <summary>
    /// Checked on disk each time, so a file deleted later shows as not downloaded even with
    /// LocalPath set.
    /// </summary>
    [JsonIgnore] public bool IsDownloaded => !string.IsNullOrEmpty(LocalPath) && File.Exists(LocalPath);
}

/// <summary>Письмо целиком: то, что показывается в области просмотра.</summary>
public sealed class MessageContent
{
    /// <summary>Версия сборки текста. Если она старее текущей, текст собирается заново при открытии.</summary>
    private const int RenderVersion = 4;

    public uint Uid { get; set; }
    public string From { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public string ReplyTo { get; set; } = "";
    public string Sender { get; set; } = "";
    public string To { get; set; } = "";
    public string Cc { get; set; } = "";
    public string Subject { get; set; } = "";
    public DateTime Date { get; set; }
    public string? MessageId { get; set; }
    public List<string> References { get; set; } = new();

    public List<AttachmentInfo> Attachments { get; set; } = new();

    public string? Html { get; set; }
    public string? PlainText { get; set; }

    /// <summary>Собранный для показа текст письма.</summary>
    public string Text { get; set; } = "";
    public List<LinkInfo> Links { get; set; } = new();
    public List<LinkSpan> LinkSpans { get; set; } = new();

    /// <summary>Настройки, от которых зависит сборка текста: вид писем и смайлы.</summary>
    public string RenderKey { get; set; } = "";

    /// <summary>
    /// Что сейчас значат настройки, от которых зависит сборка текста. Если письмо помечено
    /// этим же значением, его тело годится как есть.
    /// </summary>
    public static string CurrentRenderKey
    {
        get
        {
            var s = AppSettings.Current;
            // For example "4|TextOnly|False". Raising RenderVersion changes every key, so all
            // stored messages are rebuilt when opened.
            return $"{RenderVersion}|{s.ViewPart}|{s.ViewerSmileys}";
        }
    }

    /// <param name="plainText">Текст без разметки для этого письма, если его дали отдельно.</param>
    public void Render(string? plainText)
    {
        // Null keeps the stored PlainText; an empty string replaces it.
        if (plainText != null) PlainText = plainText;

        var settings = AppSettings.Current;

        // Ссылки из разметки собираются отдельно и потом попадают в список ссылок письма.
        var links = new List<LinkInfo>();
        // These links are used only when the HTML part is shown. The plain branch finds its own.
        var rawHtml = string.IsNullOrEmpty(Html) ? "" : HtmlToText.Convert(Html, links);
        var rawText = string.IsNullOrEmpty(PlainText) ? "" : CleanPlain(PlainText);

        // При показе только текста разметка берется лишь для писем без текстовой части.
        var useHtml = settings.ViewPart == ViewParts.TextOnly
            ? rawText.Length == 0 && rawHtml.Length > 0
            : rawHtml.Length > 0;
        var raw = useHtml ? rawHtml : rawText;

        // Both changes happen before links are extracted, so span offsets refer to the final Text.
        if (!settings.ViewerSmileys) raw = Emoji.Strip(raw);
        raw = Format.WindowsText(raw);

        Links = new List<LinkInfo>();
        LinkSpans = new List<LinkSpan>();

        if (useHtml)
        {
            Text = HtmlToText.ExtractLinks(raw, links, LinkSpans);
            foreach (var l in links)
                if (!Links.Any(u => u.Text == l.Text && u.Url == l.Url)) Links.Add(l);
        }
        else
        {
            Text = raw;
            HtmlToText.FindPlainLinks(Text, Links, LinkSpans);
        }

        RenderKey = CurrentRenderKey;
    }

    /// <summary>Убирает лишние пробелы в строках и подряд идущие пустые строки.</summary>
    private static string CleanPlain(string text)
    {
        // Lines holding only spaces or invisible characters become empty. Other lines keep their
        // inner spacing and lose only trailing whitespace.
        var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => HtmlToText.Clean(l) == "" ? "" : l.TrimEnd());
        // Three or more line breaks become two, leaving at most one blank line.
        return System.Text.RegularExpressions.Regex.Replace(string.Join("\n", lines), @"\n{3,}", "\n\n").Trim();
    }
}
