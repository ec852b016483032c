/*
 * Checks the address-book readers for vCard, Outlook-style CSV, LDIF and .contact files, the
 * adding of the read pairs to the book, the book's export back to vCard and CSV, the settings
 * transfer file, and the messages given for files of the wrong kind. Each test gets its own
 * temporary directory, made in the constructor and removed in Dispose, and starts from stores
 * reset by TestEnv. The shared "serial" collection keeps these tests from running alongside others
 * that use the same stores.
 */
using System.Text;
using DalteRix.Core;

namespace DalteRix.Tests;

/// <summary>Импорт и экспорт адресной книги, файл переноса настроек.</summary>
[Collection("serial")]
public sealed class ImportTransferTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance, and xUnit builds one instance per test, so no test sees another's
    /// files.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "sytaren-import-" + Guid.NewGuid().ToString("N"));

    public ImportTransferTests()
    {
        Directory.CreateDirectory(dir);
        TestEnv.ResetStores();
    }

    public void Dispose() => Directory.Delete(dir, true);

    private string Write(string name, string text, Encoding? encoding = null)
    {
        var path = Path.Combine(dir, name);
        // Files are UTF-8 without a byte order mark unless the caller passes an encoding, as the
        // CSV case does with Windows-1251.
        File.WriteAllText(path, text, encoding ?? new UTF8Encoding(false));
        return path;
    }

    [Fact]
    public void AddressBook_EachFormatIsRead_AndTheExportReadsBack()
    {
        // vCard: перенесённая строка FN, несколько EMAIL, группа item1., имя только в N.
        var vcf = Write("book.vcf",
            "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Иван Петро\r\n вич Сидоров\r\nEMAIL;TYPE=INTERNET:ivan@example.ru\r\n" +
            "item1.EMAIL;TYPE=HOME:ivan.home@example.ru\r\nEND:VCARD\r\n" +
            "BEGIN:VCARD\r\nVERSION:2.1\r\nN:Смирнова;Анна;;;\r\nEMAIL;PREF;INTERNET:anna@example.ru\r\nEND:VCARD\r\n");
        // Each address is its own (name, email) pair with the card's name repeated. The folded FN
        // line, "Иван Петро" plus the continuation " вич Сидоров", must join into one name, and
        // the card with only N "Смирнова;Анна" must give the given name first.
        Assert.Equal([("Иван Петрович Сидоров", "ivan@example.ru"), ("Иван Петрович Сидоров", "ivan.home@example.ru"),
                      ("Анна Смирнова", "anna@example.ru")], AddressImport.ReadFile(vcf));

        // CSV, как пишет русский Outlook: Windows-1251, русский заголовок, поля в кавычках с запятой и "".
        var csv = Write("book.csv",
            "\"Имя\",\"Фамилия\",\"Адрес эл. почты\",\"Отображаемое имя эл. почты\",\"Адрес 2 эл. почты\"\r\n" +
            "\"Пётр\",\"Ким, \"\"мл.\"\"\",\"petr@example.ru\",\"Пётр (petr@example.ru)\",\"\"\r\n" +
            "\"Ольга\",\"\",\"olga@example.ru\",\"\",\"olga2@example.ru\"\r\n",
            Encoding.GetEncoding(1251));
        // "Ким, ""мл.""" must come out with its comma kept and doubled quotes undone. First and
        // last name are joined, the empty second address adds nothing, and Ольга's second address
        // column gives her a second pair.
        Assert.Equal([("Пётр Ким, \"мл.\"", "petr@example.ru"), ("Ольга", "olga@example.ru"), ("Ольга", "olga2@example.ru")],
            AddressImport.ReadFile(csv));

        // LDIF: имя в base64 после «::», второй адрес Thunderbird.
        var cn = Convert.ToBase64String(Encoding.UTF8.GetBytes("Мария Лебедева"));
        var ldif = Write("book.ldif",
            $"dn: cn=Maria,mail=maria@example.ru\ncn:: {cn}\nmail: maria@example.ru\n\n" +
            "dn: cn=Bob,mail=bob@example.com\ncn: Bob\nmail: bob@example.com\nmozillaSecondEmail: bob2@example.com\n");
        // "cn::" carries base64, which must decode back to the UTF-8 name, and mozillaSecondEmail
        // gives Bob a second pair.
        Assert.Equal([("Мария Лебедева", "maria@example.ru"), ("Bob", "bob@example.com"), ("Bob", "bob2@example.com")],
            AddressImport.ReadFile(ldif));

        var contact = Write("Олег.contact",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><c:contact c:Version=\"1\" xmlns:c=\"http://schemas.microsoft.com/Contact\">" +
            "<c:NameCollection><c:Name><c:FormattedName>Олег Воронов</c:FormattedName></c:Name></c:NameCollection>" +
            "<c:EmailAddressCollection><c:EmailAddress><c:Type>SMTP</c:Type><c:Address>oleg@example.ru</c:Address></c:EmailAddress>" +
            "</c:EmailAddressCollection></c:contact>");
        Assert.Equal([("Олег Воронов", "oleg@example.ru")], AddressImport.ReadFile(contact));

        // В книгу: повтор адреса в списке и адрес, уже бывший в книге, не добавляются.
        AddressBook.AddOrUpdate("Старый", "anna@example.ru");
        // The four files give 3 + 3 + 3 + 1 = 10 pairs, and the upper-case copy of ivan's address
        // makes 11.
        var all = new[] { vcf, csv, ldif, contact }.SelectMany(AddressImport.ReadFile).ToList();
        all.Add(("Иван", "IVAN@example.ru"));
        Assert.Equal((9, 1), AddressImport.AddToBook(all));
        AddressBook.Load();
        Assert.Equal(10, AddressBook.Contacts.Count);

        var book = AddressBook.Contacts.Select(c => (c.Name, c.Email)).ToList();
        AddressImport.ExportVCard(Path.Combine(dir, "out.vcf"));
        AddressImport.ExportCsv(Path.Combine(dir, "out.csv"));
        // Both exports must read back as the book's pairs in the book's order.
        Assert.Equal(book, AddressImport.ReadFile(Path.Combine(dir, "out.vcf")));
        Assert.Equal(book, AddressImport.ReadFile(Path.Combine(dir, "out.csv")));
    }

    [Fact]
    public void Transfer_SectionsGoToEmptyStores_AndThePasswordStillOpens()
    {
        var account = TestEnv.NewAccount();
        AddressBook.AddOrUpdate("Иван", "ivan@example.ru");
        RssStore.Feeds.Add(new RssFeed { Url = "https://example.ru/rss", Title = "Новости" });
        SenderFolders.Remember(account.Id, "shop@example.ru", "Покупки", "Покупки");
        AppSettings.Current.FontSize = 14;
        var keys = Transfer.Sections.Select(s => s.Key).ToList();
        var text = Transfer.Export(keys);
        // The account's stored password data must not appear anywhere in the exported text.
        Assert.DoesNotContain(account.PasswordData, text);
        var path = Write("perenos.json", text);

        TestEnv.ResetStores();
        var payload = Transfer.Read(path);
        Assert.Equal(Transfer.Sections, Transfer.Present(payload));
        Transfer.Import(payload, keys);
        // Второй раз то же самое не повторяет записи.
        Transfer.Import(payload, keys);

        // Each store is reloaded from disk, so the checks see what Import saved. The Single checks
        // fail if the second import added copies.
        AccountStore.Load();
        AddressBook.Load();
        RssStore.Load();
        SenderFolders.Load();
        var back = Assert.Single(AccountStore.Accounts);
        // The password must still read back as TestEnv.Password, while PasswordData is not that
        // plain text.
        Assert.Equal((account.Id, TestEnv.Password), (back.Id, back.Password));
        Assert.NotEqual(TestEnv.Password, back.PasswordData);
        Assert.Equal("Иван", Assert.Single(AddressBook.Contacts).Name);
        Assert.Equal("Новости", Assert.Single(RssStore.Feeds).Title);
        Assert.Equal("Покупки", SenderFolders.Find(account.Id, "shop@example.ru").Folder);
        Assert.Equal(14, AppSettings.Current.FontSize);
    }

    [Fact]
    public void WrongFiles_GiveClearErrors()
    {
        // A JSON file that is not a transfer file and a file that is not JSON at all must both
        // fail with the same message.
        foreach (var text in new[] { "{\"accounts\": []}", "не JSON" })
        {
            var e = Assert.Throws<InvalidOperationException>(() => Transfer.Read(Write("other.json", text)));
            Assert.Contains("не файл переноса", e.Message);
        }
        var csv = Write("nomail.csv", "Имя,Фамилия,Телефон\r\nИван,Петров,123\r\n");
        var csvError = Assert.Throws<InvalidOperationException>(() => AddressImport.ReadFile(csv));
        Assert.Contains("нет столбца с адресом", csvError.Message);
    }
}
