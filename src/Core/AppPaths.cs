using System.Text;

namespace DalteRix.Core;

/// <summary>
/// Папки и файлы программы. Всё хранится в папке программы: данные — в её папке Data.
/// </summary>
public static class AppPaths
{
    /// <summary>Папка программы.</summary>
    public static string Base { get; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>Папка данных: настройки, ящики, кэш писем, звуки и сертификаты.</summary>
    public static string Data => Path.Combine(Base, "Data");

    public static string SettingsFile => Path.Combine(Data, "settings.json");
    public static string AccountsFile => Path.Combine(Data, "accounts.json");
    public static string AddressBookFile => Path.Combine(Data, "addressbook.json");
    public static string Cache => Path.Combine(Data, "cache");
    public static string Attachments => Path.Combine(Data, "attachments");
    public static string Outbox => Path.Combine(Data, "outbox");
    public static string Temp => Path.Combine(Data, "temp");
    public static string Sounds => Path.Combine(Data, "sound");
    public static string Certificates => Path.Combine(Data, "certificates");

    /// <summary>Куда сохраняются письма: папка из настроек, иначе «Сохранённые письма» рядом с программой.</summary>
    public static string SavedMessages =>
        string.IsNullOrWhiteSpace(AppSettings.Current.SaveFolder) ? Path.Combine(Base, "Сохранённые письма") : AppSettings.Current.SaveFolder;

    /// <summary>
    /// Sounds and Certificates are not created here. CreateDirectory leaves existing folders as
    /// they are.
    /// </summary>
    public static void EnsureFolders()
    {
        foreach (var dir in new[] { Data, Cache, Attachments, Outbox, Temp })
            Directory.CreateDirectory(dir);
    }

    /// <summary>Очищает папку временных файлов.</summary>
    public static void ClearTemp()
    {
        try
        {
            // Deleting the whole folder also removes subfolders. On failure the folder may be left
            // partly emptied, and the error is only logged.
            if (Directory.Exists(Temp)) Directory.Delete(Temp, true);
            Directory.CreateDirectory(Temp);
        }
        catch (Exception ex) { Log.Error("Очистка временной папки", ex); }
    }

    /// <summary>Имя файла из темы письма или имени вложения: без недопустимых знаков и не длиннее 120 знаков.</summary>
    public static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        // Control characters are replaced as well, not only those that
        // Path.GetInvalidFileNameChars reports.
        foreach (var c in name) sb.Append(invalid.Contains(c) || char.IsControl(c) ? '_' : c);
        // Windows does not keep trailing dots in file names, so they are removed here.
        var result = sb.ToString().Trim().TrimEnd('.');
        // The result is trimmed again after the cut, so it can be shorter than 120. An empty
        // result becomes "без имени".
        if (result.Length > 120) result = result[..120].Trim();
        return result.Length == 0 ? "без имени" : result;
    }

    /// <summary>Путь нового файла в папке: если имя уже занято, к нему добавляется номер, чтобы не затереть другой файл.</summary>
    public static string FreePath(string dir, string fileName)
    {
        var path = Path.Combine(dir, fileName);
        // Numbering starts at 2: a.txt becomes a (2).txt, then a (3).txt.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(fileName)} ({n}){Path.GetExtension(fileName)}");
        return path;
    }

    /// <summary>Ключ для имени файла из полного имени папки IMAP: читаемая часть и хэш, чтобы разные имена не совпали.</summary>
    public static string SafeKey(string text) =>
        SafeFileName(text.Replace('/', '_').Replace('\\', '_')) + "_" + StableHash(text).ToString("x8");

    /// <summary>Хэш FNV-1a: одно и то же число для одного текста при каждом запуске.</summary>
    public static uint StableHash(string text)
    {
        // These are the 32-bit FNV offset basis and prime. Each UTF-16 char is hashed, not each
        // byte, and in the default unchecked context the multiplication wraps on overflow.
        uint hash = 2166136261;
        foreach (var c in text)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return hash;
    }
}

/// <summary>Журнал программы: строки с датой в файле log.txt в папке данных. Никогда не бросает исключений.</summary>
public static class Log
{
    private static readonly object Sync = new();

    public static string FilePath => Path.Combine(AppPaths.Data, "log.txt");

    public static void Write(string text)
    {
        try
        {
            lock (Sync)
            {
                // The folder is created on every write, so logging works before EnsureFolders has
                // run.
                Directory.CreateDirectory(AppPaths.Data);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
        }
        catch { }
    }

    public static void Error(string what, Exception ex) => Write(what + ": " + ex);
}
