using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalteRix.Core;

/// <summary>Информация об обновлении программы.</summary>
public sealed record UpdateInfo(Version Version, string ZipName, string ZipUrl, string Notes);

/// <summary>
/// Обновление программы из публичной папки на Яндекс.Диске. Папка по ссылке видна
/// без входа, файлы в ней названы с номерами версий. Найденное обновление скачивается,
/// распаковывается в папку данных и ставится поверх программы после ее выхода.
/// </summary>
public static class Updater
{
    /// <summary>Публичная папка с обновлениями на Яндекс.Диске.</summary>
    public const string FolderUrl = "https://disk.yandex.ru/d/FOLDER_KEY_PLACEHOLDER";

    /// <summary>
    /// When this environment variable is set, it replaces the public-resources API base for both
    /// the list and download requests.
    /// </summary>
    private static string Api => Environment.GetEnvironmentVariable("SYTAREN_UPDATE_API") ?? "https://cloud-api.yandex.net/v1/disk/public/resources";

    /// <summary>
    /// A match needs at least two numbers, so a name with only "v5" yields no version.
    /// </summary>
    private static readonly Regex VersionRx = new(@"(\d+)\.(\d+)(?:\.(\d+))?(?:\.(\d+))?",
        RegexOptions.CultureInvariant);

    private static string UpdateDir => Path.Combine(AppPaths.Data, "update");

    /// <summary>Версия установленной программы.</summary>
    public static Version Current => Normalize(typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0, 0));

    /// <summary>То же, в обычном виде без доборных нулей, как выводится для пользователя.</summary>
    public static string CurrentText => ToText(Current);

    /// <summary>Версия в обычном виде: 1.2.3, или 1.2.3.4, если есть четвертое число.</summary>
    public static string ToText(Version v) => v.Revision > 0 ? v.ToString(4) : v.ToString(3);

    /// <summary>
    /// Unset Build and Revision are -1, and .NET orders 1.2 below 1.2.0.0. Zeroing them lets an
    /// installed 1.2 compare equal to a file named 1.2, so that file is not offered as newer.
    /// </summary>
    private static Version Normalize(Version v)
    {
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }

    /// <summary>
    /// Версия из имени файла обновления: ищется последнее сочетание 1.2, 1.2.3, 1.2.3.4 в
    /// любом месте имени, чтобы заодно отсечь дату в начале или расширение в конце.
    /// </summary>
    public static Version? ParseVersion(string fileName)
    {
        string name = Path.GetFileNameWithoutExtension(fileName);
        var all = VersionRx.Matches(name);
        if (all.Count == 0) return null;
        var m = all[all.Count - 1];
        int Part(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : 0;
        return new Version(Part(1), Part(2), Part(3), Part(4));
    }

    private static HttpClient NewClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SytaRen/" + CurrentText);
        return http;
    }

    private sealed record RemoteFile(string Name, string? Url);

    /// <summary>Список файлов публичной папки.</summary>
    private static async Task<List<RemoteFile>> ListAsync(HttpClient http)
    {
        // Only the first 1000 entries are requested. A response without _embedded or items gives
        // an empty list, and CheckAsync then returns null.
        string api = $"{Api}?public_key={Uri.EscapeDataString(FolderUrl)}&limit=1000";
        string json = await http.GetStringAsync(api);
        using var doc = JsonDocument.Parse(json);
        var list = new List<RemoteFile>();
        if (!doc.RootElement.TryGetProperty("_embedded", out var embedded)) return list;
        if (!embedded.TryGetProperty("items", out var items)) return list;
        foreach (var item in items.EnumerateArray())
        {
            // Вложенные папки не рассматриваю: обновления лежат прямо в папке.
            if (item.TryGetProperty("type", out var type) && type.GetString() != "file") continue;
            string? name = item.TryGetProperty("name", out var n) ? n.GetString() : null;
            if (string.IsNullOrEmpty(name)) continue;
            string? url = item.TryGetProperty("file", out var f) ? f.GetString() : null;
            list.Add(new RemoteFile(name, url));
        }
        return list;
    }

    /// <summary>Ссылка для скачивания файла по его имени, если в списке ее не было.</summary>
    private static async Task<string> DownloadUrlAsync(HttpClient http, string name, string? direct)
    {
        if (!string.IsNullOrEmpty(direct)) return direct!;
        // The path is relative to the public folder's root, hence the leading slash.
        string api = $"{Api}/download?public_key={Uri.EscapeDataString(FolderUrl)}&path={Uri.EscapeDataString("/" + name)}";
        string json = await http.GetStringAsync(api);
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.GetProperty("href").GetString()
            ?? throw new InvalidOperationException("Не удалось получить ссылку на обновление.");
    }

    /// <summary>
    /// Текст из байтов файла: в нём может быть Windows-1251 или UTF-8 с меткой BOM.
    /// Сначала строгий UTF-8, дальше Windows-1251 с учетом кодовых страниц.
    /// </summary>
    internal static string DecodeText(byte[] bytes)
    {
        try
        {
            // Strict mode throws on invalid bytes, which sends the text to the Windows-1251
            // branch. GetString keeps a BOM as U+FEFF, so it is trimmed here.
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            try
            {
                // On .NET Core, code page 1251 is unavailable until this provider is registered.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(1251).GetString(bytes);
            }
            catch
            {
                // Lenient UTF-8 substitutes U+FFFD for bad bytes, so this last branch does not
                // throw.
                return Encoding.UTF8.GetString(bytes);
            }
        }
    }

    /// <summary>
    /// Ищет в публичной папке новую версию. Возвращает null, когда папка пуста или новее
    /// установленной программы нет.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        using var http = NewClient();
        var files = await ListAsync(http);
        Version current = Current;
        RemoteFile? best = null;
        Version? bestVersion = null;
        foreach (var f in files.Where(f => f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
        {
            Version? v = ParseVersion(f.Name);
            // Only strictly newer versions count. Among zips of the same version, the first one
            // listed wins.
            if (v == null || v <= current) continue;
            if (bestVersion == null || v > bestVersion)
            {
                best = f;
                bestVersion = v;
            }
        }
        if (best == null || bestVersion == null) return null;
        string? notes = null;
        // Заметки к обновлению, если рядом лежит текстовый файл с тем же номером.
        var notesFile = files.FirstOrDefault(f => f.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
            && ParseVersion(f.Name) == bestVersion);
        if (notesFile != null)
        {
            try
            {
                // Ссылку берем из общего списка, если она там есть, иначе запрашиваем отдельно.
                string url = await DownloadUrlAsync(http, notesFile.Name, notesFile.Url);
                var bytes = await http.GetByteArrayAsync(url);
                notes = DecodeText(bytes).Trim();
            }
            catch (Exception ex)
            {
                // Без заметок можно обойтись: ошибку только записываем в журнал.
                Log.Error("Описание обновления", ex);
            }
        }
        return new UpdateInfo(bestVersion, best.Name, best.Url!, notes);
    }

    /// <summary>
    /// Скачивает обновление в папку данных, распаковывает и пишет сценарий PowerShell,
    /// который по выходу этой копии программы копирует новые файлы поверх старых и
    /// запускает программу заново.
    /// </summary>
    public static async Task PrepareAsync(UpdateInfo info)
    {
        string dir = UpdateDir;
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        Directory.CreateDirectory(dir);
        string zip = Path.Combine(dir, "update.zip");

        using (var http = NewClient())
        {
            string url = await DownloadUrlAsync(http, info.ZipName, info.ZipUrl);
            // Completing on headers streams the archive to disk instead of buffering it in memory.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using var input = await response.Content.ReadAsStreamAsync();
            using var output = File.Create(zip);
            await input.CopyToAsync(output);
        }

        string extract = Path.Combine(dir, "files");
        // ExtractToDirectory throws on files that already exist, so a leftover from a failed
        // cleanup above is removed first.
        if (Directory.Exists(extract)) Directory.Delete(extract, true);
        ZipFile.ExtractToDirectory(zip, extract);
        // Архивы бывают разные: то есть, то нет замыкающей папки внутри. Ищу папку, в
        // которой сразу лежит сама программа, спускаясь по единственной подпапке.
        string source = extract;
        // Example: files/App/ holding the exe resolves to files/App. The descent stops at any
        // level that has a file, or that has zero or several subfolders.
        while (Directory.GetFiles(source).Length == 0 && Directory.GetDirectories(source).Length == 1)
            source = Directory.GetDirectories(source)[0];
        string exe = Directory.GetFiles(source, "*.exe").FirstOrDefault()
            ?? throw new InvalidOperationException("В архиве обновления нет файла программы.");
        string target = AppPaths.Base;
        string script = Path.Combine(dir, "install.ps1");
        var body = new StringBuilder();
        body.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
        body.AppendLine($"$waitId = {Environment.ProcessId}");
        // Waits up to 600 × 200 ms = 120 s for this process to exit. The extra pause gives file
        // handles time to close.
        body.AppendLine("for ($i = 0; $i -lt 600; $i++) { if (-not (Get-Process -Id $waitId -ErrorAction SilentlyContinue)) { break }; Start-Sleep -Milliseconds 200 }");
        body.AppendLine("Start-Sleep -Milliseconds 700");
        // PsQuote keeps paths literal: C:\it's becomes 'C:\it''s', and $ is not expanded.
        body.AppendLine($"$src = {PsQuote(source)}");
        body.AppendLine($"$dst = {PsQuote(target)}");
        // Up to 30 tries 500 ms apart (15 s) while files are still locked. -ErrorAction Stop
        // overrides the silent preference so a failure reaches catch. After the last try the
        // script goes on regardless.
        body.AppendLine("for ($i = 0; $i -lt 30; $i++) {");
        body.AppendLine("  try { Get-ChildItem -LiteralPath $src | Copy-Item -Destination $dst -Recurse -Force -ErrorAction Stop; break }");
        body.AppendLine("  catch { Start-Sleep -Milliseconds 500 }");
        body.AppendLine("}");
        // Старый exe под другим именем остался бы рядом: убираю его, чтобы в папке ничего лишнего не было.
        string? oldExe = Environment.ProcessPath;
        // If the name is the same, the copy has already overwritten the old exe.
        if (!string.IsNullOrEmpty(oldExe) && !Path.GetFileName(oldExe).Equals(Path.GetFileName(exe), StringComparison.OrdinalIgnoreCase))
            body.AppendLine($"Remove-Item -LiteralPath {PsQuote(oldExe)} -Force");
        body.AppendLine($"Start-Process -FilePath {PsQuote(Path.Combine(target, Path.GetFileName(exe)))} -WorkingDirectory $dst");
        body.AppendLine("Start-Sleep -Seconds 2");
        body.AppendLine($"Remove-Item -LiteralPath {PsQuote(dir)} -Recurse -Force");
        // The BOM makes Windows PowerShell read non-ASCII paths as UTF-8 rather than in the ANSI
        // code page.
        File.WriteAllText(script, body.ToString(), new UTF8Encoding(true));

        // The script runs detached and only proceeds once this process exits, so the caller has to
        // close the program. Using Temp as the working directory keeps the script from holding the
        // update folder it deletes at the end.
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath()
        });
    }

    /// <summary>Имя пути для сценария: одинарные кавычки, знак ' внутри удваивается.</summary>
    internal static string PsQuote(string s) => "'" + s.Replace("'", "''") + "'";
}
