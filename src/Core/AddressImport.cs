using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DalteRix.Core;

/// <summary>
/// Импорт адресной книги из файлов других почтовых программ (vCard, CSV, LDIF, контакты Windows)
/// и экспорт её в vCard и CSV.
/// </summary>
public static class AddressImport
{
    /// <summary>Папка «Контакты» пользователя Windows.</summary>
    public static string WindowsContactsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Contacts");

    /// <summary>Имена и адреса из файла; формат — по расширению файла.</summary>
    public static List<(string name, string email)> ReadFile(string path)
    {
        // The format is chosen only by extension, compared case-insensitively. Contents are not
        // inspected, so a misnamed file fails inside the reader chosen for it.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var found = ext switch
        {
            ".vcf" or ".vcard" => ReadVCard(ReadText(path)),
            ".csv" => ReadCsv(ReadText(path)),
            ".ldif" or ".ldi" => ReadLdif(ReadText(path)),
            ".contact" => ReadContact(path),
            _ => throw new InvalidOperationException("Неизвестный формат файла: " + Path.GetFileName(path)),
        };
        // Both fields are trimmed before the '@' test, so empty cells and entries without an
        // address are dropped here. Duplicates are left for AddToBook.
        return found.Select(x => (name: x.name.Trim(), email: x.email.Trim())).Where(x => x.email.Contains('@')).ToList();
    }

    /// <summary>Все адреса из файлов .contact папки «Контакты» Windows.</summary>
    public static List<(string name, string email)> ReadWindowsContacts() =>
        Directory.GetFiles(WindowsContactsFolder, "*.contact", SearchOption.AllDirectories)
            .SelectMany(ReadFile).ToList();

    /// <summary>Добавляет адреса в книгу; те, что уже есть в книге, пропускаются. Книга сохраняется один раз.</summary>
    public static (int added, int skipped) AddToBook(List<(string name, string email)> list)
    {
        int added = 0, skipped = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, email) in list)
        {
            // A repeat within the same list, compared case-insensitively, is ignored before the
            // book is checked. It counts as neither added nor skipped, so added + skipped can be
            // less than list.Count.
            if (!seen.Add(email)) continue;
            if (AddressBook.Contains(email))
            {
                skipped++;
                continue;
            }
            // save: false keeps the loop from writing the file once per contact; the single write
            // follows the loop.
            AddressBook.AddOrUpdate(name, email, save: false);
            added++;
        }
        AddressBook.Save();
        return (added, skipped);
    }

    /// <summary>Адресная книга в файл vCard 3.0.</summary>
    public static void ExportVCard(string path)
    {
        var sb = new StringBuilder();
        foreach (var c in AddressBook.Contacts)
        {
            // FN and N carry the same name. N holds it whole in its first component, followed by
            // four empty ones.
            sb.Append("BEGIN:VCARD\r\nVERSION:3.0\r\n")
              .Append("FN:").Append(Escape(c.Name)).Append("\r\n")
              .Append("N:").Append(Escape(c.Name)).Append(";;;;\r\n")
              .Append("EMAIL;TYPE=INTERNET:").Append(c.Email).Append("\r\n")
              .Append("END:VCARD\r\n");
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>Адресная книга в CSV с заголовком, как у Outlook; UTF-8 с меткой, чтобы Excel узнал кодировку.</summary>
    public static void ExportCsv(string path)
    {
        static string Quote(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var lines = AddressBook.Contacts.Select(c => Quote(c.Name) + "," + Quote(c.Email)).Prepend("Name,E-mail Address");
        File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", Encoding.UTF8);
    }

    // ------------------------------------------------------------------ форматы

    /// <summary>Текст файла: UTF-8 или Windows-1251.</summary>
    private static string ReadText(string path) => Updater.DecodeText(File.ReadAllBytes(path));

    /// <summary>Строки vCard и LDIF: перенесённые строки (начинаются с пробела) склеиваются.</summary>
    private static IEnumerable<string> Lines(string text) =>
        Regex.Replace(text, "\r?\n[ \t]", "").Split('\n').Select(l => l.TrimEnd('\r'));

    /// <summary>
    /// Backslash must be escaped first, otherwise the backslashes added before commas and
    /// semicolons would be doubled. Example: a;b becomes a\;b.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;").Replace("\r", "").Replace("\n", "\\n");

    /// <summary>
    /// Escaped line breaks become spaces, since a name is kept on one line.
    /// </summary>
    private static string Unescape(string s) =>
        s.Replace("\\,", ",").Replace("\\;", ";").Replace("\\n", " ").Replace("\\N", " ").Replace("\\\\", "\\");

    /// <summary>vCard: имя из FN (или N), все EMAIL карточки.</summary>
    private static List<(string name, string email)> ReadVCard(string text)
    {
        var found = new List<(string name, string email)>();
        string fn = "", n = "";
        var emails = new List<string>();
        foreach (var line in Lines(text))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0) continue;
            // Parameters are dropped: EMAIL;TYPE=INTERNET gives EMAIL.
            var prop = line[..colon].Split(';')[0];
            prop = prop[(prop.LastIndexOf('.') + 1)..].ToUpperInvariant(); // item1.EMAIL у Apple и Gmail
            var value = line[(colon + 1)..];
            switch (prop)
            {
                case "BEGIN":
                    // Resetting at BEGIN keeps a card without FN or N from taking the previous
                    // card's name.
                    fn = n = "";
                    emails.Clear();
                    break;
                case "FN":
                    fn = Unescape(value).Trim();
                    break;
                case "N":
                    // Фамилия;Имя;Отчество;…
                    var parts = value.Split(';').Select(p => Unescape(p).Trim()).ToList();
                    // Given and additional names come first and the family name last, with empty
                    // parts dropped. Smith;John;Paul;; gives John Paul Smith.
                    n = string.Join(" ", parts.Skip(1).Take(2).Append(parts[0]).Where(p => p.Length > 0));
                    break;
                case "EMAIL":
                    emails.Add(value);
                    break;
                case "END":
                    // FN wins over N. Addresses are emitted only at END, so a card cut off before
                    // END yields nothing.
                    found.AddRange(emails.Select(e => (fn.Length > 0 ? fn : n, e)));
                    emails.Clear();
                    break;
            }
        }
        return found;
    }

    /// <summary>
    /// CSV Outlook, Thunderbird, Gmail, Яндекса, Mail.ru: строка заголовка называет столбцы имени и адресов,
    /// по-английски или по-русски. Разделитель — запятая или точка с запятой.
    /// </summary>
    private static List<(string name, string email)> ReadCsv(string text)
    {
        var firstLine = text.Split('\n')[0];
        // Only the header line decides the separator, and a tie picks the comma. Name;E-mail gives
        // ';'.
        var rows = CsvRows(text, firstLine.Count(c => c == ';') > firstLine.Count(c => c == ',') ? ';' : ',');
        // CsvRows always returns at least one row, so rows[0] exists even for an empty file.
        var head = rows[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
        // Столбцы адресов: «E-mail Address», «Primary Email», «Адрес эл. почты»…, но не «E-mail Display Name» и «E-mail Type».
        var emailColumns = Enumerable.Range(0, head.Count).Where(i =>
            (head[i].Contains("mail") || head[i].Contains("почт")) &&
            !new[] { "name", "имя", "type", "тип" }.Any(head[i].Contains)).ToList();
        if (emailColumns.Count == 0)
            throw new InvalidOperationException("В файле CSV нет столбца с адресом электронной почты.");
        // Exact match against the lower-cased, trimmed header, taking the first column in header
        // order. Gives -1 when none matches.
        int FindColumn(params string[] names) => head.FindIndex(names.Contains);
        int fullNameColumn = FindColumn("name", "display name", "full name", "отображаемое имя", "полное имя", "фио");
        int[] namePartColumns = [FindColumn("first name", "given name", "имя"), FindColumn("middle name", "additional name", "отчество"),
                       FindColumn("last name", "family name", "фамилия")];

        var found = new List<(string name, string email)>();
        foreach (var row in rows.Skip(1))
        {
            // Gives "" for a column index of -1 and for rows shorter than the header.
            string Cell(int i) => i >= 0 && i < row.Count ? row[i].Trim() : "";
            var name = Cell(fullNameColumn);
            if (name.Length == 0) name = string.Join(" ", namePartColumns.Select(Cell).Where(p => p.Length > 0));
            // One entry is made per address column, empty ones included; ReadFile drops those
            // without '@'.
            found.AddRange(emailColumns.Select(i => (name, Cell(i))));
        }
        return found;
    }

    /// <summary>Строки CSV: поля в кавычках могут содержать разделитель, кавычки ("") и переводы строк.</summary>
    private static List<List<string>> CsvRows(string text, char separator)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Inside quotes everything is kept, separators, line breaks and '\r' included. A
            // doubled quote gives one quote; any other quote closes the quoting.
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == separator) { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n') { row.Add(field.ToString()); field.Clear(); rows.Add(row); row = new(); }
            else if (c != '\r') field.Append(c);
        }
        // The last row is always added. Text ending in a line break therefore yields a trailing
        // row with one empty field, which produces no address.
        row.Add(field.ToString());
        rows.Add(row);
        return rows;
    }

    /// <summary>LDIF (Thunderbird, The Bat!): записи через пустую строку, имя в cn, адреса в mail; «::» — значение в base64.</summary>
    private static List<(string name, string email)> ReadLdif(string text)
    {
        var found = new List<(string name, string email)>();
        string name = "";
        var mails = new List<string>();
        // The appended empty line flushes the last record when the file does not end with a blank
        // line.
        foreach (var line in Lines(text).Append(""))
        {
            if (line.Trim().Length == 0)
            {
                found.AddRange(mails.Select(m => (name, m)));
                name = "";
                mails.Clear();
                continue;
            }
            int colon = line.IndexOf(':');
            // The blank-line check comes first, so a blank line still ends a record. Comment lines
            // and lines without an attribute name are skipped.
            if (line.StartsWith("#") || colon <= 0) continue;
            var attr = line[..colon].Split(';')[0].ToLowerInvariant();
            var value = line[(colon + 1)..];
            // A second colon marks base64 of UTF-8 text. Invalid base64 throws FormatException out
            // of ReadFile.
            value = value.StartsWith(":") ? Encoding.UTF8.GetString(Convert.FromBase64String(value[1..].Trim())) : value.Trim();
            if (attr == "cn") name = value;
            else if (attr is "mail" or "mozillasecondemail") mails.Add(value);
        }
        return found;
    }

    /// <summary>Файл контакта Windows (.contact, XML): отображаемое имя и адреса электронной почты.</summary>
    private static List<(string name, string email)> ReadContact(string path)
    {
        var doc = XDocument.Load(path);
        // Elements are matched by local name, so any XML namespace is accepted. The first
        // FormattedName anywhere in the file is used.
        var name = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "FormattedName")?.Value ?? "";
        return doc.Descendants().Where(e => e.Name.LocalName == "EmailAddress")
            .Select(e => (name, e.Elements().FirstOrDefault(x => x.Name.LocalName == "Address")?.Value ?? ""))
            .ToList();
    }
}
