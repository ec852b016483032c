using System.IO;

namespace DalteRix.Core;

/// <summary>
/// Письма, которые еще не отправлены (или не смогли уйти). Хранятся на диске
/// отдельно и выводятся в папке "Исходящие" так же, как обычные письма.
/// </summary>
public static class Outbox
{
    /// <summary>
    /// One folder per account. A message is "&lt;Id&gt;.json" plus a folder named Id holding its
    /// attachment copies.
    /// </summary>
    private static string Dir(string accountId) => Path.Combine(AppPaths.Outbox, accountId);

    public static List<OutgoingMessage> Load(string accountId)
    {
        var list = new List<OutgoingMessage>();
        var dir = Dir(accountId);
        if (!Directory.Exists(dir)) return list;
        foreach (var file in Directory.GetFiles(dir, "*.json"))
        {
            var m = JsonStore.TryLoad<OutgoingMessage>(file);
            if (m != null) list.Add(m);
        }
        // Unreadable files are skipped, and the rest come oldest first.
        return list.OrderBy(m => m.Created).ToList();
    }

    public static void Save(OutgoingMessage m)
    {
        var dir = Dir(m.AccountId);
        var filesDir = Path.Combine(dir, m.Id);

        // Вложения копируются рядом с письмом, чтобы не зависеть от исходного файла.
        var attachments = new List<string>();
        foreach (var path in m.Attachments)
        {
            try
            {
                // Files already in the message folder are kept as they are, so saving again does
                // not copy them twice.
                if (path.StartsWith(filesDir, StringComparison.OrdinalIgnoreCase)) { attachments.Add(path); continue; }
                Directory.CreateDirectory(filesDir);
                var target = AppPaths.FreePath(filesDir, Path.GetFileName(path));
                File.Copy(path, target, overwrite: true);
                attachments.Add(target);
            }
            catch (Exception ex)
            {
                // Без копии письмо берёт файл с прежнего места, а не уходит без вложения.
                Log.Error("Копирование вложения в исходящие", ex);
                attachments.Add(path);
            }
        }
        m.Attachments = attachments;

        JsonStore.Save(Path.Combine(dir, m.Id + ".json"), m);
    }

    public static void Delete(string accountId, string id)
    {
        // Both removals are attempted independently, and failures are ignored.
        try { File.Delete(Path.Combine(Dir(accountId), id + ".json")); } catch { }
        try
        {
            var filesDir = Path.Combine(Dir(accountId), id);
            if (Directory.Exists(filesDir)) Directory.Delete(filesDir, true);
        }
        catch { }
    }

    public static OutgoingMessage? Get(string accountId, string id) =>
        JsonStore.TryLoad<OutgoingMessage>(Path.Combine(Dir(accountId), id + ".json"));

    /// <summary>
    /// The Uid is the list position plus one (index 0 gives 1), not a server Uid. OutboxId
    /// identifies the record.
    /// </summary>
    public static MessageInfo ToInfo(OutgoingMessage m, int index) => new()
    {
        Uid = (uint)(index + 1),
        OutboxId = m.Id,
        To = m.To,
        Subject = m.Subject,
        Date = m.Created,
        Seen = true,
        AttachmentCount = m.Attachments.Count
    };
}
