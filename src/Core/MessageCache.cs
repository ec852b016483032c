/*
 * Keeps per-account mail on disk under AppPaths.Cache as JSON files. Each account holds
 * folders.json with the folder list, one headers file per folder, and a directory per folder with
 * one file per downloaded message body. Folder names pass through AppPaths.SafeKey before they
 * become file names. Folders marked IsLocal are not written by SaveFolders or SaveMessages. The
 * clearing methods remove bodies, header files and attachments but keep the folder lists.
 */
using System.IO;

namespace DalteRix.Core;

/// <summary>
/// Локальный кэш почты. Заголовки папок хранятся на диске постоянно, а тела
/// писем и распакованные вложения уже скачанных писем - тоже на диске, чтобы
/// каждое письмо целиком вынималось с сервера только один раз.
/// </summary>
public static class MessageCache
{
    private static string AccountDir(string accountId) => Path.Combine(AppPaths.Cache, accountId);

    /// <summary>
    /// The headers file and the content directory use the same SafeKey name, one with .json and one
    /// without, so they sit side by side in the account directory.
    /// </summary>
    private static string FolderFile(string accountId, string folder) =>
        Path.Combine(AccountDir(accountId), AppPaths.SafeKey(folder) + ".json");

    private static string ContentDir(string accountId, string folder) =>
        Path.Combine(AccountDir(accountId), AppPaths.SafeKey(folder));

    // ---- Список папок -------------------------------------------------------

    public static List<FolderInfo>? LoadFolders(string accountId) =>
        JsonStore.TryLoad<List<FolderInfo>>(Path.Combine(AccountDir(accountId), "folders.json"));

    /// <summary>
    /// Folders whose IsLocal is true are dropped, so a saved list holds only the other folders.
    /// </summary>
    public static void SaveFolders(string accountId, List<FolderInfo> folders) =>
        JsonStore.Save(Path.Combine(AccountDir(accountId), "folders.json"),
            folders.Where(f => !f.IsLocal).ToList());

    // ---- Заголовки писем ----------------------------------------------------

    /// <summary>Хранится ли почта на диске.</summary>
    private static bool StoreLocally => true;

    public static bool LoadMessages(string accountId, FolderInfo folder)
    {
        if (!StoreLocally) return false;
        // A null from TryLoad means there is no usable file. The method then returns false, leaves
        // the folder unchanged and does not set HasBaseline.
        var data = JsonStore.TryLoad<FolderCacheData>(FolderFile(accountId, folder.FullName));
        if (data == null) return false;
        folder.Messages = data.Messages;
        folder.UidValidity = data.UidValidity;
        // Counts already on the folder are kept, and cached ones fill in only where the value is
        // zero. With Total 0 and a cached 120 the result is 120, but a Total of 95 stays 95.
        if (folder.Total == 0) folder.Total = data.Total;
        if (folder.Unread == 0) folder.Unread = data.Unread;
        folder.HasBaseline = true;
        return true;
    }

    public static void SaveMessages(string accountId, FolderInfo folder)
    {
        if (folder.IsLocal || !StoreLocally) return;
        // FolderInfo.Messages is ignored by JSON, so headers reach disk only through this wrapper,
        // together with UidValidity and the counts.
        JsonStore.Save(FolderFile(accountId, folder.FullName), new FolderCacheData
        {
            UidValidity = folder.UidValidity,
            Total = folder.Total,
            Unread = folder.Unread,
            Messages = folder.Messages
        });
    }

    private sealed class FolderCacheData
    {
        public uint UidValidity { get; set; }
        public int Total { get; set; }
        public int Unread { get; set; }
        public List<MessageInfo> Messages { get; set; } = new();
    }

    // ---- Содержимое писем ---------------------------------------------------

    /// <summary>Содержимое писем, скачанных в текущем сеансе (без записи на диск).</summary>
    private static readonly Dictionary<string, MessageContent> memory = new();

    private static string MemoryKey(string accountId, string folder, uint uid) =>
        accountId + "|" + folder + "|" + uid;

    public static MessageContent? LoadContent(string accountId, string folder, uint uid)
    {
        if (!StoreLocally) return memory.TryGetValue(MemoryKey(accountId, folder, uid), out var content) ? content : null;
        // Each body is stored as "<uid>.json" inside its folder directory, so a uid only has to be
        // unique within one folder.
        return JsonStore.TryLoad<MessageContent>(
            Path.Combine(ContentDir(accountId, folder), uid + ".json"));
    }

    public static void SaveContent(string accountId, string folder, MessageContent content)
    {
        if (!StoreLocally) { memory[MemoryKey(accountId, folder, content.Uid)] = content; return; }
        JsonStore.Save(Path.Combine(ContentDir(accountId, folder), content.Uid + ".json"), content);
    }

    /// <summary>Удаляет с компьютера всю скачанную почту: тела писем и вложения.</summary>
    public static void ClearStoredMessages()
    {
        // The in-session dictionary is emptied before the files are deleted.
        memory.Clear();
        try
        {
            if (Directory.Exists(AppPaths.Cache))
            {
                // In each account directory, every file except folders.json is deleted, which
                // removes the header files. Every subdirectory is also deleted, which removes the
                // message bodies, so only the folder lists survive.
                foreach (var dir in Directory.GetDirectories(AppPaths.Cache))
                {
                    foreach (var file in Directory.GetFiles(dir))
                        if (!Path.GetFileName(file).Equals("folders.json", StringComparison.OrdinalIgnoreCase))
                            File.Delete(file);
                    foreach (var d in Directory.GetDirectories(dir)) Directory.Delete(d, true);
                }
            }
        }
        catch (Exception ex) { Log.Error("Удаление писем на компьютере", ex); }
        // This runs in its own try, so a failure while clearing the cache still lets the
        // attachments be deleted. The folder is then recreated empty.
        try { if (Directory.Exists(AppPaths.Attachments)) Directory.Delete(AppPaths.Attachments, true); }
        catch (Exception ex) { Log.Error("Удаление вложений на компьютере", ex); }
        try { Directory.CreateDirectory(AppPaths.Attachments); } catch { }
    }

    public static void DeleteContent(string accountId, string folder, uint uid)
    {
        // Errors are swallowed, so a failed delete leaves the body file in place without any
        // report.
        try { File.Delete(Path.Combine(ContentDir(accountId, folder), uid + ".json")); } catch { }
    }

    public static void ClearFolderContent(string accountId, string folder)
    {
        try
        {
            var dir = ContentDir(accountId, folder);
            // Deletes every cached body of one folder but leaves the folder's headers file.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { }
    }

    // ---- Вложения -----------------------------------------------------------

    public static string AttachmentDir(string accountId, string folder, uint uid) =>
        Path.Combine(StoreLocally ? AppPaths.Attachments : Path.Combine(AppPaths.Temp, "attachments"),
            accountId, AppPaths.SafeKey(folder), uid.ToString());

    // ---- Очистка -------------------------------------------------------------

    /// <summary>Удаляет кэш и вложения отключенной учетной записи.</summary>
    public static void DeleteAccount(string accountId)
    {
        // The account cache and its attachments are removed in separate tries, so a failure on one
        // does not stop the other. Errors here are not logged.
        try { if (Directory.Exists(AccountDir(accountId))) Directory.Delete(AccountDir(accountId), true); } catch { }
        try
        {
            // Only the attachments folder under AppPaths.Attachments is cleared. That folder is
            // the one AttachmentDir uses while StoreLocally is true.
            var att = Path.Combine(AppPaths.Attachments, accountId);
            if (Directory.Exists(att)) Directory.Delete(att, true);
        }
        catch { }
    }
}
