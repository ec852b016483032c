using System.Text.Json.Serialization;

namespace DalteRix.Core;

/// <summary>
/// Настройки программы. Полностью сериализуются в settings.json: значения,
/// которых нет в файле, принимают заданные здесь значения по умолчанию.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Load replaces the instance as a whole; code holding the previous instance keeps its old
    /// values.
    /// </summary>
    public static AppSettings Current { get; set; } = new();
    /// <summary>True, если settings.json ещё не было: первый запуск.</summary>
    public static bool IsFirstRun { get; private set; }

    /// <summary>Первый запуск: берём высокий контраст.</summary>
    public static void Load()
    {
        // Decided only from whether the file exists, checked before loading.
        IsFirstRun = !File.Exists(AppPaths.SettingsFile);
        Current = JsonStore.Load<AppSettings>(AppPaths.SettingsFile);
        if (IsFirstRun)
            ThemePresets.ApplyPreset(Current, ThemePresets.YellowOnBlack);
        // Runs after the preset on every load, so out-of-range values read from the file are
        // replaced.
        Current.Normalize();
    }

    public void Save()
    {
        JsonStore.Save(AppPaths.SettingsFile, this);
    }

    public AppSettings Clone() => JsonStore.Clone(this);

    private void Normalize()
    {
        // The allowed size is 8 to 40. Anything outside falls back to 11, not to the nearest
        // bound.
        if (FontSize is < 8 or > 40) FontSize = 11;
        if (string.IsNullOrWhiteSpace(FontName)) FontName = "Segoe UI";
        if (SoundVolume is < 0 or > 100) SoundVolume = 80;
        // A value below 20 resets to 200, not to 20.
        if (MessagesPerFolder < 20) MessagesPerFolder = 200;
        // Zero is accepted; only negative values are reset.
        if (CheckIntervalMinutes < 0) CheckIntervalMinutes = 10;
        Sounds ??= new();
        AccountSounds ??= new(StringComparer.OrdinalIgnoreCase);
        RssSounds ??= new();
        Hotkeys ??= new();
        Templates ??= new();
        SmartFolder ??= new();
        SmartFolder.Kinds ??= new();
        SmartFolder.ExcludedAccounts ??= new();
        // Mode must be one of the Modes ids. An unknown string from the file falls back to
        // "unread".
        if (!SmartFolderSettings.Modes.Any(m => m.Id == SmartFolder.Mode)) SmartFolder.Mode = "unread";
        if (SmartFolder.Position < 0) SmartFolder.Position = 0;
    }

    // === Оформление ===
    public string Theme { get; set; } = ThemePresets.System;
    public string WindowBack { get; set; } = "#FFFFFF";
    public string WindowFore { get; set; } = "#000000";
    public string InputBack { get; set; } = "#FFFFFF";
    public string InputFore { get; set; } = "#000000";
    public string FontName { get; set; } = "Segoe UI";
    public float FontSize { get; set; } = 11f;

    // === Почта ===
    public bool SenderFirst { get; set; } = true;
    public bool NewestFirst { get; set; } = true;
    public bool ShowDateInList { get; set; } = true;
    public bool ReplyAboveQuote { get; set; } = true;
    public bool SoundsEnabled { get; set; } = true;
    public int SoundVolume { get; set; } = 80;
    public Dictionary<string, string> Sounds { get; set; } = new();
    public Dictionary<string, string> AccountSounds { get; set; } = new();
    public Dictionary<string, string> RssSounds { get; set; } = new();
    public string ViewPart { get; set; } = ViewParts.TextAndHtml;
    public bool ReplyHtmlAsText { get; set; } = true;
    public bool AutoDocuments { get; set; } = true;
    public bool AutoImages { get; set; } = true;
    public bool AutoAudio { get; set; }
    public bool AutoVideo { get; set; }
    public bool AutoArchives { get; set; }
    public bool AutoOther { get; set; }
    /// <summary>
    /// Megabytes; ShouldAutoDownload converts the value to bytes.
    /// </summary>
    public int AutoMaxSizeMb { get; set; } = 10;
    public bool BriefSpeech { get; set; } = true;
    /// <summary>Группировать письма в нити.</summary>
    public bool ThreadsEnabled { get; set; }
    /// <summary>Нить по отправителю, а не по теме.</summary>
    public bool ThreadsBySender { get; set; } = true;
    /// <summary>Спрашивать подтверждение перед удалением.</summary>
    public bool ConfirmDelete { get; set; }
    /// <summary>Запоминать папку, в которую перемещались письма отправителя.</summary>
    public bool RememberSenderFolder { get; set; }

    // === Поведение ===
    public bool TrayOnClose { get; set; }
    public bool CheckOnStartup { get; set; } = true;
    public int CheckIntervalMinutes { get; set; } = 10;
    public int MessagesPerFolder { get; set; } = 200;
    public bool MarkReadOnOpen { get; set; } = true;
    public bool AnnounceNewMail { get; set; } = true;

    // === Синхронизация и автономность ===
    public int OfflineLimit { get; set; }
    public bool DeleteOldOnServer { get; set; }
    public bool RunAtStartup { get; set; }
    public bool ProtectFlagged { get; set; }
    public bool RssWithMail { get; set; } = true;
    public bool RssEmptyTrashOnExit { get; set; }
    public SmartFolderSettings SmartFolder { get; set; } = new();
    public bool RssGroupBySite { get; set; }
    public bool HideRssFromMain { get; set; }
    /// <summary>Закрывать открытое письмо клавишей Escape.</summary>
    public bool CloseMessageOnEscape { get; set; }
    /// <summary>Смайлики в окне просмотра письма.</summary>
    public bool ViewerSmileys { get; set; }
    /// <summary>Сворачивать окно почты в системный трей вместо панели задач.</summary>
    public bool MinimizeToTray { get; set; }

    // === Дополнительно ===
    public bool CollectAddresses { get; set; } = true;
    /// <summary>
    /// Empty or whitespace means the default folder next to the program; see
    /// AppPaths.SavedMessages.
    /// </summary>
    public string SaveFolder { get; set; } = "";
    public string SaveFormat { get; set; } = "eml";
    public bool StoreLocally { get; set; } = true;
    public bool AutoCheckUpdates { get; set; } = true;
    /// <summary>
    /// Maps an action id to Keys stored as int. An id missing here uses the default from
    /// Hotkeys.All, and a stored 0 means no key.
    /// </summary>
    public Dictionary<string, int> Hotkeys { get; set; } = new();

    // === Шаблоны ===
    /// <summary>Шаблоны писем.</summary>
    public List<TemplateDef> Templates { get; set; } = new();
}
/// <summary>Умная папка: автоматический поиск в выбранных видах писем.</summary>
public sealed class SmartFolderSettings
{
    public bool Enabled { get; set; } = true;
    public string Title { get; set; } = "Умная папка";
    /// <summary>unread — только непрочитанные, all — все письма, flagged — только помеченные,
    /// unreadOrFlagged — непрочитанные и помеченные.</summary>
    public string Mode { get; set; } = "unread";
    public int Position { get; set; }
    /// <summary>0 — за всё время, иначе это число дней от сегодня назад.</summary>
    public int Days { get; set; }
    /// <summary>FolderKind в виде строк.</summary>
    public List<string> Kinds { get; set; } = new() { nameof(FolderKind.Inbox) };
    public List<string> ExcludedAccounts { get; set; } = new();
    public bool ShowLocation { get; set; } = true;
    public bool AttachmentsOnly { get; set; }
    public bool FromAddressBookOnly { get; set; }

    /// <summary>
    /// Mode values saved in settings must match these ids; Normalize resets any other value.
    /// </summary>
    public static readonly (string Id, string Title)[] Modes =
    {
        ("unread", "Только непрочитанные"),
        ("all", "Все письма"),
        ("flagged", "Только помеченные"),
        ("unreadOrFlagged", "Непрочитанные и помеченные"),
    };
    public static readonly (int Days, string Title)[] Periods =
    {
        (0, "За всё время"), (1, "За сегодня"), (3, "За 3 дня"), (7, "За неделю"), (30, "За месяц"),
    };
    public static readonly (FolderKind Kind, string Title)[] FolderKinds =
    {
        (FolderKind.Inbox, "Входящие"), (FolderKind.Junk, "Спам"), (FolderKind.Sent, "Отправленные"),
        (FolderKind.Drafts, "Черновики"), (FolderKind.Trash, "Корзина"),
        (FolderKind.Archive, "Архив"), (FolderKind.Other, "Остальные папки"),
    };

    public bool Includes(FolderKind kind) => Kinds.Contains(kind.ToString());
    public void SetKind(FolderKind kind, bool on)
    {
        // Removing first keeps a kind from appearing twice when it is switched on again.
        Kinds.Remove(kind.ToString());
        if (on) Kinds.Add(kind.ToString());
    }
    /// <summary>
    /// A missing id gives a default tuple whose Title is null, hence the fallback to the first
    /// mode.
    /// </summary>
    public string ModeTitle => Modes.FirstOrDefault(m => m.Id == Mode).Title ?? Modes[0].Title;
    /// <summary>
    /// A period not in the list gets a generic title: Days = 14 gives "За 14 дн.".
    /// </summary>
    public string PeriodTitle => Periods.FirstOrDefault(p => p.Days == Days).Title ?? $"За {Days} дн.";
    public string KindsTitle =>
        FolderKinds.Where(k => Includes(k.Kind)).Select(k => k.Title) is var titles && titles.Any()
            ? string.Join(", ", titles) : "папки не выбраны";

    /// <summary>
    /// Lists are sorted, so the same selection in another order gives the same string. Position is
    /// not part of it.
    /// </summary>
    public string Signature() =>
        $"{Enabled}|{Title}|{Mode}|{Days}|{string.Join(',', Kinds.OrderBy(x => x))}|" +
        $"{string.Join(',', ExcludedAccounts.OrderBy(x => x))}|" +
        $"{AttachmentsOnly}|{FromAddressBookOnly}|{ShowLocation}";
}

/// <summary>Предустановленные темы оформления.</summary>
public static class ThemePresets
{
    public const string System = "Системная";
    public const string Light = "Светлая";
    public const string Dark = "Тёмная";
    /// <summary>
    /// These strings are saved as Theme in settings.json. Changing the text makes saved themes stop
    /// matching any preset.
    /// </summary>
    public const string YellowOnBlack = "Высокий контраст: жёлтый на чёрном";
    public const string WhiteOnBlack = "Высокий контраст: белый на чёрном";
    public const string Custom = "Своя";

    public static readonly string[] All =
    {
        System, Light, Dark, YellowOnBlack, WhiteOnBlack, Custom,
    };

    /// <summary>Применяет цвета темы к настройкам. Для "Системная" и "Своя" цвета не меняются.</summary>
    public static bool ApplyPreset(AppSettings s, string theme)
    {
        // Theme is set even for themes without colours, for which the method returns false.
        s.Theme = theme;
        switch (theme)
        {
            case Light:
                // Argument order is window background, window text, input background, input text.
                Set(s, "#F3F3F3", "#000000", "#FFFFFF", "#000000");
                return true;
            case Dark:
                Set(s, "#202020", "#F0F0F0", "#2B2B2B", "#FFFFFF");
                return true;
            case YellowOnBlack:
                Set(s, "#000000", "#FFFF00", "#000000", "#FFFF00");
                return true;
            case WhiteOnBlack:
                Set(s, "#000000", "#FFFFFF", "#000000", "#FFFFFF");
                return true;
            default:
                return false;
        }
    }

    private static void Set(AppSettings s, string windowBack, string windowFore, string inputBack, string inputFore)
    {
        s.WindowBack = windowBack; s.WindowFore = windowFore; s.InputBack = inputBack; s.InputFore = inputFore;
    }
}

/// <summary>События звукового оформления.</summary>
public static class SoundEvents
{
    /// <summary>
    /// The third element is a file name without extension.
    /// </summary>
    public static readonly (SoundEvent Id, string Title, string File)[] All =
    {
        (SoundEvent.NewMail, "Новое письмо", "newmail"),
        (SoundEvent.NoNewMail, "Новых писем нет", "nonewmail"),
        (SoundEvent.MessageOpen, "Открытие письма", "open"),
        (SoundEvent.MessageClose, "Выход из письма", "close"),
        (SoundEvent.Delete, "Удаление письма", "delete"),
        (SoundEvent.Spam, "Перемещение в спам", "spam"),
        (SoundEvent.Move, "Перемещение письма в папку", "move"),
        (SoundEvent.Send, "Отправка письма", "send"),
        (SoundEvent.ComposeOpen, "Открытие окна нового письма", "compose"),
        (SoundEvent.AttachmentDownloaded, "Вложение загружено", "attachment"),
        (SoundEvent.Error, "Ошибка", "error"),
        (SoundEvent.Startup, "Запуск программы", "start"),
        (SoundEvent.Exit, "Выход из программы", "exit"),
        (SoundEvent.ListMove, "Перемещение по списку писем", "sound_3"),
        (SoundEvent.RssNew, "Новая запись в RSS-ленте", "Message05"),
        (SoundEvent.FolderMove, "Перемещение по папкам", "sound_19"),
    };
}

/// <summary>Правила автоматического сохранения вложений по категориям.</summary>
public static class AttachmentPolicy
{
    public static AttachmentCategory Category(string fileName, string? mimeType)
    {
        // The extension includes the dot, and the sets compare case-insensitively. Extension is
        // checked before MIME type, so a known extension wins over any MIME type.
        var ext = Path.GetExtension(fileName ?? "");
        if (Docs.Contains(ext)) return AttachmentCategory.Documents;
        if (Images.Contains(ext)) return AttachmentCategory.Images;
        if (Audio.Contains(ext)) return AttachmentCategory.Audio;
        if (Video.Contains(ext)) return AttachmentCategory.Video;
        if (Archives.Contains(ext)) return AttachmentCategory.Archives;
        var mt = (mimeType ?? "").ToLowerInvariant();
        if (mt.StartsWith("image/")) return AttachmentCategory.Images;
        if (mt.StartsWith("audio/")) return AttachmentCategory.Audio;
        if (mt.StartsWith("video/")) return AttachmentCategory.Video;
        // These are substring tests. application/msword matches "word", and all Office Open XML
        // types, spreadsheets included, contain "document".
        if (mt.StartsWith("text/") || mt.Contains("pdf") || mt.Contains("word") || mt.Contains("document")) return AttachmentCategory.Documents;
        // "zip" also matches gzip types.
        if (mt.Contains("zip") || mt.Contains("compressed")) return AttachmentCategory.Archives;
        return AttachmentCategory.Other;
    }

    public static string CategoryTitle(AttachmentCategory c) => c switch
    {
        AttachmentCategory.Documents => "документ",
        AttachmentCategory.Images => "изображение",
        AttachmentCategory.Audio => "аудио",
        AttachmentCategory.Video => "видео",
        AttachmentCategory.Archives => "архив",
        _ => "файл",
    };

    /// <summary>Нужно ли скачивать вложение автоматически, по настройкам.</summary>
    public static bool ShouldAutoDownload(AttachmentInfo a, AppSettings s)
    {
        // Multiplying as long avoids int overflow: 10 MB gives 10485760 bytes. A file exactly at
        // the limit is still allowed.
        if (a.Size > s.AutoMaxSizeMb * 1024L * 1024L) return false;
        return Category(a.FileName, a.MimeType) switch
        {
            AttachmentCategory.Documents => s.AutoDocuments,
            AttachmentCategory.Images => s.AutoImages,
            AttachmentCategory.Audio => s.AutoAudio,
            AttachmentCategory.Video => s.AutoVideo,
            AttachmentCategory.Archives => s.AutoArchives,
            _ => s.AutoOther,
        };
    }

    private static readonly HashSet<string> Docs = new(StringComparer.OrdinalIgnoreCase)
    { ".txt", ".doc", ".docx", ".rtf", ".odt", ".pdf", ".xls", ".xlsx", ".ods", ".csv",
      ".ppt", ".pptx", ".odp", ".fb2", ".epub", ".djvu", ".htm", ".html", ".xml", ".json", ".md", ".log", ".ics", ".vcf" };
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".heic", ".svg", ".ico" };
    private static readonly HashSet<string> Audio = new(StringComparer.OrdinalIgnoreCase)
    { ".mp3", ".wav", ".ogg", ".oga", ".opus", ".m4a", ".aac", ".flac", ".wma", ".amr" };
    private static readonly HashSet<string> Video = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".webm", ".3gp", ".m4v", ".mpg", ".mpeg" };
    private static readonly HashSet<string> Archives = new(StringComparer.OrdinalIgnoreCase)
    { ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".cab" };
}
