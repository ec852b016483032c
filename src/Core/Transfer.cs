using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalteRix.Core;

/// <summary>
/// Файл переноса настроек на другой компьютер или телефон: выбранные разделы в том виде,
/// в каком программа хранит их в своих файлах. Пароль ящика в файле открытым текстом:
/// сохранённый пароль защищён для этого пользователя Windows и на другой машине не читается.
/// </summary>
public static class Transfer
{
    private const string FormatKey = "format";
    private const string FormatName = "SytaRen-transfer";

    public static readonly (string Key, string Name)[] Sections =
    [
        ("accounts", "Почтовые ящики с паролями"),
        ("addressbook", "Адресная книга"),
        ("settings", "Настройки программы"),
        ("senderfolders", "Папки для отправителей"),
        ("rss", "RSS-ленты"),
    ];

    private static object Store(string key) => key switch
    {
        "accounts" => AccountStore.Accounts,
        "addressbook" => AddressBook.Contacts,
        "settings" => AppSettings.Current,
        "senderfolders" => SenderFolders.All,
        _ => RssStore.Feeds,
    };

    /// <summary>Текст JSON файла переноса с выбранными разделами.</summary>
    public static string Export(IEnumerable<string> keys)
    {
        var root = new JsonObject { [FormatKey] = FormatName };
        foreach (var (key, _) in Sections.Where(s => keys.Contains(s.Key)))
        {
            var store = Store(key);
            var node = JsonSerializer.SerializeToNode(store, store.GetType(), JsonStore.Options)!;
            if (key == "accounts")
            {
                for (int i = 0; i < AccountStore.Accounts.Count; i++)
                {
                    var account = node[i]!.AsObject();
                    account.Remove(nameof(Account.PasswordData));
                    account[nameof(Account.Password)] = AccountStore.Accounts[i].Password;
                }
            }
            root[key] = node;
        }
        return root.ToJsonString(JsonStore.Options);
    }

    /// <summary>Читает файл переноса; другой файл — InvalidOperationException с понятным текстом.</summary>
    public static JsonObject Read(string path)
    {
        JsonObject? root = null;
        try { root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
        catch (JsonException) { }
        if (root?[FormatKey]?.ToString() != FormatName)
            throw new InvalidOperationException("Этот файл — не файл переноса настроек.");
        return root;
    }

    /// <summary>Разделы, которые есть в файле.</summary>
    public static List<(string Key, string Name)> Present(JsonObject payload) =>
        Sections.Where(s => payload[s.Key] is not null).ToList();

    /// <summary>
    /// Загружает выбранные разделы в хранилища и сохраняет их. Записи из файла заменяют записи
    /// с тем же адресом, остальные добавляются; настройки программы заменяются целиком.
    /// </summary>
    public static string Import(JsonObject payload, IEnumerable<string> keys)
    {
        var report = new List<string>();
        foreach (var (key, name) in Present(payload).Where(s => keys.Contains(s.Key)))
        {
            var node = payload[key]!;
            switch (key)
            {
                case "accounts":
                    var accounts = Merge(AccountStore.Accounts, node, a => a.Email);
                    for (int i = 0; i < accounts.Count; i++)
                        accounts[i].Password = (string?)node[i]?[nameof(Account.Password)] ?? "";
                    AccountStore.Save();
                    report.Add($"{name}: {accounts.Count}");
                    break;
                case "addressbook":
                    report.Add($"{name}: {Merge(AddressBook.Contacts, node, c => c.Email).Count}");
                    AddressBook.Save();
                    break;
                case "settings":
                    JsonStore.Save(AppPaths.SettingsFile, node);
                    AppSettings.Load();
                    report.Add(name);
                    break;
                case "senderfolders":
                    report.Add($"{name}: {Merge(SenderFolders.All, node, r => r.AccountId + " " + r.Sender).Count}");
                    SenderFolders.Save();
                    break;
                case "rss":
                    report.Add($"{name}: {Merge(RssStore.Feeds, node, f => f.Url).Count}");
                    RssStore.Save();
                    break;
            }
        }
        return "Загружено из файла переноса:\r\n" + string.Join("\r\n", report);
    }

    /// <summary>Записи раздела из файла: заменяют в хранилище записи с тем же ключом, остальные добавляются.</summary>
    private static List<T> Merge<T>(List<T> store, JsonNode node, Func<T, string> key)
    {
        var loaded = node.Deserialize<List<T>>(JsonStore.Options) ?? [];
        store.RemoveAll(x => loaded.Any(l => string.Equals(key(l), key(x), StringComparison.OrdinalIgnoreCase)));
        store.AddRange(loaded);
        return loaded;
    }
}
