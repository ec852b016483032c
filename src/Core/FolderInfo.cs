using System.Text.Json.Serialization;

namespace DalteRix.Core;

/// <summary>Папка почтового ящика и ее содержимое.</summary>
public sealed class FolderInfo
{
    public string FullName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public FolderKind Kind { get; set; } = FolderKind.Other;

    /// <summary>Заголовки писем. В файл кэша уходит отдельно, иначе он разрастается.</summary>
    [JsonIgnore]
    public List<MessageInfo> Messages { get; set; } = new();

    /// <summary>Писем в папке и непрочитанных, как их сообщает сервер.</summary>
    public int Total { get; set; }
    public int Unread { get; set; }
    public uint UidValidity { get; set; }

    /// <summary>Известно ли уже состояние папки (из кэша или с сервера).</summary>
    [JsonIgnore] public bool HasBaseline { get; set; }

    /// <summary>Дошла ли загрузка писем до конца: дальше будет дозагрузка.</summary>
    [JsonIgnore] public bool Synced { get; set; }

    /// <summary>В папке что-то изменилось.</summary>
    [JsonIgnore] public bool Dirty { get; set; }

    /// <summary>
    /// Outbox is local only: SaveFolders and SaveMessages skip it, so it never reaches the cache
    /// files.
    /// </summary>
    [JsonIgnore] public bool IsLocal => Kind == FolderKind.Outbox;
    /// <summary>
    /// Has no JsonIgnore, so it is written to folders.json along with the other fields, but it is
    /// always recomputed from Kind.
    /// </summary>
    public bool CountsAsNewMail => Kind == FolderKind.Inbox || Kind == FolderKind.Other;
}
