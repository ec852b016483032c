using System.Text;

namespace DalteRix.Core;

/// <summary>Лог для разбора неполадок: текстовый файл рядом с программой.</summary>
public static class DiagnosticLog
{
    /// <summary>Строк журнала программы, которые попадают в лог.</summary>
    private const int LogLines = 500;

    /// <summary>Пишет версию, систему, сводку по ящикам и конец журнала программы; возвращает путь к файлу.</summary>
    public static string Create(string summary)
    {
        var path = Path.Combine(AppPaths.Base, $"log-{DateTime.Now:yyyy-MM-dd-HHmmss}.txt");
        var log = File.Exists(Log.FilePath) ? File.ReadAllLines(Log.FilePath) : [];
        var text = new StringBuilder()
            .AppendLine("Почта alvemex, версия " + Updater.CurrentText)
            .AppendLine("Система: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? ", 64-разрядная" : ", 32-разрядная"))
            .AppendLine(".NET: " + Environment.Version)
            .AppendLine("Создан: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
            .AppendLine()
            .AppendLine(summary)
            .AppendLine("Журнал программы, последние строки:")
            .AppendLine(string.Join(Environment.NewLine, log.Skip(Math.Max(0, log.Length - LogLines))));
        File.WriteAllText(path, text.ToString(), Encoding.UTF8);
        return path;
    }
}
