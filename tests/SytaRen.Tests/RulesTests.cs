/*
 * Checks the rules behind the mail code, one test each: HTML-to-text conversion and link spans,
 * which message part MessageContent renders, thread and sender grouping, recipient-list and mailto
 * parsing, versions in file names, attachment categories and auto-download, Russian plurals,
 * hotkey lookup, and the certificate folder's trust rules. xUnit builds a new instance per test
 * and disposes it afterwards, so any test that replaces or edits AppSettings.Current gets the
 * captured original put back. The certificate test builds its own chains with the Der, Int, Name
 * and Issue helpers, writes the roots into AppPaths.Certificates, and deletes them at the end.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.Tests;

/// <summary>The rules the mail jobs rest on. Serial: some of them read AppSettings.Current and the stores.</summary>
[Collection("serial")]
public sealed class RulesTests : IDisposable
{
    /// <summary>
    /// Captured when the instance is built, before a test body swaps in its own settings object.
    /// </summary>
    private readonly AppSettings saved = AppSettings.Current;

    /// <summary>
    /// Restoring the reference also discards property edits made on a replacement object, such as
    /// the hotkey map changes below.
    /// </summary>
    public void Dispose() => AppSettings.Current = saved;

    [Fact]
    public void HtmlToText_LeavesOutHiddenParts()
    {
        // Hidden content comes in several forms here: display:none with a nested block, opacity:0
        // with a zero font size, a zero max-height with overflow hidden, comments, style, script,
        // the head title, and an image with display:none. The expected result shows that opacity:0
        // alone does not hide the second span, and that a visible image's alt text stands in for
        // it.
        var html = "<head><title>Заголовок</title></head><p>Видно</p>" +
                   "<div style=\"color:red; display: none !important\">скрыто<div>вложенное</div>ещё скрыто</div>" +
                   "<span style='opacity:0; font-size:0px'>прехедер</span><span style=\"opacity:0\">прозрачно</span> " +
                   "<table style=\"max-height:0;overflow:hidden\"><tr><td>таблица</td></tr></table>" +
                   "<!-- комментарий --><style>p{color:red}</style><script>x()</script>" +
                   "<img src=\"a.png\" alt=\"Логотип\"><img src=\"p.gif\" style=\"display:none\" alt=\"пиксель\">" +
                   "<p>конец&nbsp;&nbsp;\u200Bписьма</p><div></div><p></p>";

        // Blocks become CRLF breaks, runs of non-breaking and zero-width spaces shrink to one
        // space, and the empty div and paragraph at the end add nothing.
        Assert.Equal("Видно\r\nпрозрачно Логотип\r\nконец письма", HtmlToText.Convert(html));
    }

    [Fact]
    public void HtmlToText_LinksAndTheirSpans()
    {
        // Convert fills this list, and its output goes through ExtractLinks, which gives the final
        // text and one span per link.
        var links = new List<LinkInfo>();
        // Spaces inside anchor text are trimmed, &amp; in href is decoded, an empty mailto anchor
        // shows its address without the query, and a javascript: anchor keeps its text but adds no
        // link.
        var marked = HtmlToText.Convert(
            "<p>Смотрите <a href=\"https://example.test/a?x=1&amp;y=2\"> сайт <b>проекта</b> </a> и " +
            "<a href='mailto:info@example.test?subject=Hi'></a>, <a href=\"javascript:go()\">кнопка</a>.</p>", links);
        var spans = new List<LinkSpan>();
        var text = HtmlToText.ExtractLinks(marked, links, spans);

        Assert.Equal("Смотрите сайт проекта и info@example.test, кнопка.", text);
        Assert.Equal(new[] { ("сайт проекта", "https://example.test/a?x=1&y=2"), ("info@example.test", "mailto:info@example.test?subject=Hi") },
            links.Select(l => (l.Text, l.Url)));
        // Spans index into the returned text. For example, "Смотрите " is 9 characters, so the
        // first span starts at 9 with length 12, covering "сайт проекта".
        Assert.Equal(new[] { ("сайт проекта", links[0].Url), ("info@example.test", links[1].Url) },
            spans.Select(s => (text.Substring(s.Start, s.Length), s.Url)));

        // Addresses in plain text: trailing punctuation left out, www. gets http://, one link per address.
        links.Clear(); spans.Clear();
        // The full stop, comma and exclamation mark after the addresses stay outside them. The
        // repeated https address gets a second span but no second link, so here there are more
        // spans than links.
        var plain = "Адрес: www.example.test/путь. Ещё https://example.test/b, и снова https://example.test/b!";
        HtmlToText.FindPlainLinks(plain, links, spans);
        Assert.Equal(new[] { "http://www.example.test/путь", "https://example.test/b" }, links.Select(l => l.Url));
        Assert.Equal(new[] { "www.example.test/путь", "https://example.test/b", "https://example.test/b" },
            spans.Select(s => plain.Substring(s.Start, s.Length)));

        // Before the view has a window, a later message without links replaces the one put off with its links.
        using var view = new DalteRix.UI.MessageView();
        // The view has no window handle yet, so this text and its spans are held back rather than
        // shown.
        view.SetMessage(text, spans);
        view.SetMessage("Письмо не выбрано", null);
        // Reading Handle creates the window; by then the held-back message has been replaced by
        // the one without links.
        _ = view.Handle;
        Assert.Equal("Письмо не выбрано", view.Text);
    }

    [Fact]
    public void MessageContent_RendersThePartTheSettingsAskFor()
    {
        // With TextAndHtml the HTML part wins, so the plain text passed to Render is not what is
        // shown.
        AppSettings.Current = new AppSettings { ViewPart = ViewParts.TextAndHtml };
        var content = new MessageContent { Html = "<p>Из <a href=\"https://example.test/html\">HTML</a> 😀</p>" };
        content.Render("Из текста https://example.test/plain 😀\n\n\n\nконец");
        // Kept to show that rendering under other settings changes the key.
        var htmlKey = content.RenderKey;

        // The emoji is dropped while ViewerSmileys has the value a new AppSettings gives it; the
        // later renders, with it set, keep it.
        Assert.Equal("Из HTML", content.Text);
        Assert.Equal("https://example.test/html", Assert.Single(content.Links).Url);
        var span = Assert.Single(content.LinkSpans);
        Assert.Equal("HTML", content.Text.Substring(span.Start, span.Length));

        // Text only: the plain part, its blank lines squeezed to one and its addresses found.
        AppSettings.Current.ViewPart = ViewParts.TextOnly;
        AppSettings.Current.ViewerSmileys = true;
        // Render(null) reuses the plain text passed on the first call, as the expected text shows.
        // The four newlines become CRLFs squeezed to a single blank line.
        content.Render(null);
        Assert.Equal("Из текста https://example.test/plain 😀\r\n\r\nконец", content.Text);
        Assert.Equal("https://example.test/plain", Assert.Single(content.Links).Url);
        Assert.NotEqual(htmlKey, content.RenderKey);
        // CurrentRenderKey follows the settings now in effect, so a stored key that differs from
        // it means the content was rendered under other settings.
        Assert.Equal(MessageContent.CurrentRenderKey, content.RenderKey);

        // Text only, but the message has no plain part: the HTML is shown.
        var htmlOnly = new MessageContent { Html = content.Html };
        htmlOnly.Render(null);
        Assert.Equal("Из HTML 😀", htmlOnly.Text);
    }

    /// <summary>
    /// The date falls as uid grows: uid 1 is 09:00 and uid 3 is 07:00, so a higher uid is an older
    /// message.
    /// </summary>
    private static MessageInfo Msg(uint uid, string? id = null, string? inReplyTo = null, string[]? refs = null,
        string from = "", string name = "", string to = "") => new()
    {
        Uid = uid, MessageId = id, InReplyTo = inReplyTo, References = (refs ?? []).ToList(),
        FromAddress = from, FromName = name, To = to, Date = new DateTime(2024, 1, 1).AddHours(10 - uid),
    };

    /// <summary>
    /// Groups are reduced to uids and sorted by their lowest uid, so the assertions do not depend
    /// on the order in which groups come back.
    /// </summary>
    private static List<List<uint>> Uids(List<List<MessageInfo>> groups) =>
        groups.Select(g => g.Select(m => m.Uid).ToList()).OrderBy(g => g.Min()).ToList();

    [Fact]
    public void ThreadBuilder_GroupsByReferencesAndBySender()
    {
        // "<ROOT@x>" matches "<root@x>", and "lost@x" without brackets matches "<lost@x>". A reply
        // linked only through References joins its thread, and two messages pointing at the same
        // absent message share one thread.
        var messages = new[]
        {
            Msg(1, "<root@x>"),
            Msg(2, "<reply@x>", inReplyTo: "<ROOT@x>"),
            Msg(3, "<deep@x>", refs: ["<reply@x>"]),
            Msg(4),                                      // no Message-ID: a thread of its own
            Msg(5),
            Msg(6, "<a@x>", refs: ["<lost@x>"]),         // replies to a message that is not here
            Msg(7, "<b@x>", inReplyTo: "lost@x"),
        };
        var threads = ThreadBuilder.Build(messages);
        Assert.Equal(new[] { new uint[] { 1, 2, 3 }, [4], [5], [6, 7] }, Uids(threads).Select(g => g.OrderBy(u => u).ToArray()));
        // Each thread in time order: the later uid is the earlier message here.
        Assert.Equal(new uint[] { 3, 2, 1 }, threads.Single(g => g.Count == 3).Select(m => m.Uid));

        // Addresses are trimmed and compared ignoring case. Messages without an address group by
        // display name, and those with neither stay alone.
        var people = new[]
        {
            Msg(1, from: "Ann@Example.test", to: "bob@example.test"), Msg(2, from: " ann@example.test", to: "Bob@example.test "),
            Msg(3, name: "Без адреса"), Msg(4, name: "Без адреса"), Msg(5), Msg(6),
        };
        Assert.Equal(new[] { new uint[] { 1, 2 }, [3, 4], [5], [6] },
            Uids(ThreadBuilder.BySender(people, false)).Select(g => g.OrderBy(u => u).ToArray()));
        // With true, messages without an address are no longer grouped by name, so 3 and 4 split
        // apart.
        Assert.Equal(new[] { new uint[] { 1, 2 }, [3], [4], [5], [6] },
            Uids(ThreadBuilder.BySender(people, true)).Select(g => g.OrderBy(u => u).ToArray()));
    }

    [Fact]
    public void AddressBook_ParsesRecipientListsAndKeepsNames()
    {
        // Quoted names may hold commas and angle brackets. Commas and semicolons both separate
        // entries, and the empty entry between ",," is dropped.
        var list = "\"Иванов, Иван\" <ivan@example.test>; petr@example.test ,<anna@example.test>,, " +
                   "\"Сидоров <старший>\" <sid@example.test>";
        Assert.Equal(new[]
        {
            ("Иванов, Иван", "ivan@example.test"), ("", "petr@example.test"),
            ("", "anna@example.test"), ("Сидоров <старший>", "sid@example.test"),
        }, AddressBook.Parse(list));
        // Input that is only whitespace yields no entries.
        Assert.Empty(AddressBook.Parse("  "));

        // Contacts is shared static state, so it is emptied first, and it is saved empty at the
        // end so these contacts do not stay in the address book file.
        AddressBook.Contacts.Clear();
        // The entry without an address is skipped.
        AddressBook.AddFromList("Пётр <PETR@example.test>, не адрес, ivan@example.test");
        // Addresses already known, in any case, add no contact. A known contact without a name
        // takes the new name but keeps the address as first written.
        AddressBook.AddFromList("petr@example.test, Иван <Ivan@example.test>");
        Assert.Equal(new[] { ("Пётр", "PETR@example.test"), ("Иван", "ivan@example.test") },
            AddressBook.Contacts.Select(c => (c.Name, c.Email)));
        // The lookup trims the address and ignores case.
        Assert.True(AddressBook.Contains(" petr@EXAMPLE.test"));
        AddressBook.Contacts.Clear();
        AddressBook.Save();
    }

    [Fact]
    public void DefaultMail_ParsesMailtoLinks()
    {
        // Percent escapes are decoded, including multi-byte UTF-8 and CRLF, while "+" stays a
        // plus. The address before "?" comes first in To, parameter names match in any case, and
        // "junk" and "=x" are ignored.
        Assert.Equal(("a@example.test, b@example.test", "c@example.test", "d@example.test", "Привет мир 1+1", "строка 1\r\nстрока 2"),
            DefaultMail.Parse("mailto:a%40example.test?to=b@example.test&CC=c@example.test&bcc=d@example.test" +
                              "&subject=%D0%9F%D1%80%D0%B8%D0%B2%D0%B5%D1%82%20мир%201+1&body=строка%201%0D%0Aстрока%202&junk&=x"));
        // The scheme is matched in any case, and absent parts come back as empty strings.
        Assert.Equal(("", "", "", "Тема", ""), DefaultMail.Parse("MAILTO:?subject=Тема"));
        Assert.Equal(("x@example.test", "", "", "", ""), DefaultMail.Parse("mailto:x@example.test"));
    }

    [Fact]
    public void Updater_ParsesTheLastVersionInAFileName()
    {
        // The last dotted number in the name is taken, so the date 2024.05.01 is passed over for
        // 1.2.3, and a three-part version gets a fourth part of 0.
        Assert.Equal(new Version(1, 2, 3, 0), Updater.ParseVersion("SytaRen 2024.05.01 1.2.3.zip"));
        Assert.Equal(new Version(1, 2, 3, 4), Updater.ParseVersion("notes-1.2.3.4.txt"));
        // Parts compare as numbers, so 1.10 is above 1.9.5.
        Assert.True(Updater.ParseVersion("setup_1.10.zip") > Updater.ParseVersion("setup_1.9.5.zip"));
        // A zip and its notes pair up when their numbers are the same, written short or long.
        Assert.Equal(Updater.ParseVersion("SytaRen-2.0.zip"), Updater.ParseVersion("Что нового 2.0.0.txt"));
        Assert.Null(Updater.ParseVersion("readme.zip"));
        // A lone number without a dot is not read as a version.
        Assert.Null(Updater.ParseVersion("v2.zip"));
    }

    [Fact]
    public void AttachmentPolicy_SortsAndAutoDownloads()
    {
        // The extension is matched in any case and decides first. Only when it says nothing, as
        // with ".bin" or no extension, does the MIME type choose, also matched in any case.
        Assert.Equal(AttachmentCategory.Documents, AttachmentPolicy.Category("Отчёт.PDF", "application/octet-stream"));
        Assert.Equal(AttachmentCategory.Audio, AttachmentPolicy.Category("a.mp3", "text/plain"));   // the extension wins
        Assert.Equal(AttachmentCategory.Images, AttachmentPolicy.Category("scan", "IMAGE/PNG"));
        Assert.Equal(AttachmentCategory.Archives, AttachmentPolicy.Category("x.bin", "application/x-zip-compressed"));
        Assert.Equal(AttachmentCategory.Documents, AttachmentPolicy.Category("x.bin", "application/vnd.ms-word"));
        // An empty name with a null MIME type falls to Other.
        Assert.Equal(AttachmentCategory.Other, AttachmentPolicy.Category("", null));

        var s = new AppSettings { AutoMaxSizeMb = 1 };
        AttachmentInfo A(string name, long size) => new() { FileName = name, MimeType = "application/octet-stream", Size = size };
        // AutoMaxSizeMb = 1 allows exactly 1,048,576 bytes; one byte more is refused.
        Assert.True(AttachmentPolicy.ShouldAutoDownload(A("a.docx", 1024 * 1024), s));
        Assert.False(AttachmentPolicy.ShouldAutoDownload(A("a.docx", 1024 * 1024 + 1), s));
        Assert.True(AttachmentPolicy.ShouldAutoDownload(A("a.jpg", 10), s));
        // With the other flags at their defaults, images download automatically but audio and
        // executables do not; the executable passes once AutoOther is set.
        Assert.False(AttachmentPolicy.ShouldAutoDownload(A("a.mp3", 10), s));
        Assert.False(AttachmentPolicy.ShouldAutoDownload(A("a.exe", 10), s));
        s.AutoOther = true;
        Assert.True(AttachmentPolicy.ShouldAutoDownload(A("a.exe", 10), s));
    }

    [Fact]
    public void Format_PluralOfRussianNumbers()
    {
        // The ending follows the last two digits. Counts ending in 11 to 14 take the many form;
        // otherwise a last digit of 1 takes the one form and 2 to 4 the few form. For example, 112
        // ends in 12, so it gets "писем".
        Assert.Equal(new[] { "0 писем", "1 письмо", "2 письма", "4 письма", "5 писем", "11 писем", "12 писем", "14 писем",
                "21 письмо", "22 письма", "101 письмо", "111 писем", "112 писем", "1000 писем" },
            new[] { 0, 1, 2, 4, 5, 11, 12, 14, 21, 22, 101, 111, 112, 1000 }.Select(Format.Letters));
        // A count of -1 takes the singular form.
        Assert.Equal("минута", Format.Plural(-1, "минута", "минуты", "минут"));
    }

    [Fact]
    public void Hotkeys_FindAnswersToReassignedKeys()
    {
        // A new settings object carries the default key map, in which Ctrl+R replies.
        AppSettings.Current = new AppSettings();
        Assert.Equal("main.reply", Hotkeys.Find(HotkeyScope.Main, Keys.Control | Keys.R));

        // The map stores Keys values as ints by command name. Storing Keys.None switches a command
        // off, so Delete no longer finds main.delete.
        AppSettings.Current.Hotkeys["main.reply"] = (int)(Keys.Control | Keys.Shift | Keys.F2);
        AppSettings.Current.Hotkeys["main.delete"] = (int)Keys.None;
        Assert.Null(Hotkeys.Find(HotkeyScope.Main, Keys.Control | Keys.R));
        Assert.Equal("main.reply", Hotkeys.Find(HotkeyScope.Main, Keys.Control | Keys.Shift | Keys.F2));
        Assert.Null(Hotkeys.Find(HotkeyScope.Main, Keys.Delete));
        // Keys.None never matches any command.
        Assert.Null(Hotkeys.Find(HotkeyScope.Main, Keys.None));
        // Each window has its own keys.
        Assert.Equal("msg.reply", Hotkeys.Find(HotkeyScope.Message, Keys.Control | Keys.R));
        Assert.Null(Hotkeys.Find(HotkeyScope.Compose, Keys.Control | Keys.Shift | Keys.F2));
        // Modifiers come before the key, Ctrl before Shift, joined with "+".
        Assert.Equal("Ctrl+Shift+F2", Hotkeys.Text("main.reply"));
    }

    // Mono has no CertificateRequest: the certificates are written in DER by hand (X.509 v3, RSA with SHA-256).
    private static byte[] Der(byte tag, params byte[][] parts)
    {
        // The length uses the DER short form below 128 bytes; otherwise it is 0x81 followed by one
        // length byte, or 0x82 followed by two. For example, a 300-byte body gets 0x82 0x01 0x2C.
        var body = parts.SelectMany(p => p).ToArray();
        var len = body.Length < 128 ? new[] { (byte)body.Length }
            : body.Length < 256 ? new byte[] { 0x81, (byte)body.Length } : new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length };
        return new[] { tag }.Concat(len).Concat(body).ToArray();
    }

    /// <summary>
    /// A leading 0 byte stops a value whose top bit is set from reading as a negative integer.
    /// </summary>
    private static byte[] Int(byte[] bigEndian) => Der(0x02, bigEndian[0] >= 0x80 ? [0, .. bigEndian] : bigEndian);

    /// <summary>
    /// A distinguished name holding one attribute with the cn text as a UTF-8 string; issuer and
    /// subject are matched through this encoding.
    /// </summary>
    private static byte[] Name(string cn) =>
        Der(0x30, Der(0x31, Der(0x30, [0x06, 0x03, 0x55, 0x04, 0x03], Der(0x0C, System.Text.Encoding.UTF8.GetBytes(cn)))));

    /// <summary>
    /// The issuer is given only by name, so a certificate can claim a root's name while being
    /// signed by another key, as leafC does.
    /// </summary>
    private static X509Certificate2 Issue(string name, string issuer, RSA issuerKey, RSA key, bool ca)
    {
        byte[] sha256Rsa = Der(0x30, [0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x0B], [0x05, 0x00]);
        // UTCTime uses a two-digit year and is converted to UTC first.
        byte[] Time(DateTime t) => Der(0x17, System.Text.Encoding.ASCII.GetBytes(t.ToUniversalTime().ToString("yyMMddHHmmss") + "Z"));
        var p = key.ExportParameters(false);
        // The serial is a GUID behind a leading 1, so its first byte stays below 0x80 and needs no
        // zero pad. Validity runs from a day ago to thirty days ahead. The single extension holds
        // the flag bytes for a CA and an empty sequence for a leaf.
        var tbs = Der(0x30, Der(0xA0, Int([2])), Int([1, .. Guid.NewGuid().ToByteArray()]), sha256Rsa, Name(issuer),
            Der(0x30, Time(DateTime.Now.AddDays(-1)), Time(DateTime.Now.AddDays(30))), Name(name),
            Der(0x30, Der(0x30, [0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01], [0x05, 0x00]),
                Der(0x03, [0], Der(0x30, Int(p.Modulus!), Int(p.Exponent!)))),
            Der(0xA3, Der(0x30, Der(0x30, [0x06, 0x03, 0x55, 0x1D, 0x13], [0x01, 0x01, 0xFF],
                Der(0x04, Der(0x30, ca ? [0x01, 0x01, 0xFF] : []))))));
        // This signature scheme must match the algorithm identifier written both inside tbs and
        // after it.
        var signature = issuerKey.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The signature goes in a bit string led by a 0 byte, meaning no unused bits.
        return new X509Certificate2(Der(0x30, tbs, sha256Rsa, Der(0x03, [0], signature)));
    }

    [Fact]
    public void CertificateValidator_TrustsOnlyChainsToTheFoldersSelfSignedRoots()
    {
        RSA keyA = RSA.Create(), keyB = RSA.Create(), keyInterB = RSA.Create(), keyC = RSA.Create(), keyLeaf = RSA.Create();
        // leafB chains through the intermediate to root B. leafC names root C but is signed with
        // keyC, which no folder certificate holds.
        var leafA = Issue("mail.a.test", "Test Root A", keyA, keyLeaf, false);
        var leafB = Issue("mail.b.test", "Test Intermediate B", keyInterB, keyLeaf, false);
        var leafC = Issue("mail.c.test", "Test Root C", keyC, keyLeaf, false);
        // The folder: root A as PEM; B's intermediate (not self-signed) and a forged root C (same name, other key) as DER.
        var files = new Dictionary<string, X509Certificate2>
        {
            ["test-root-a.pem"] = Issue("Test Root A", "Test Root A", keyA, keyA, true),
            ["test-inter-b.cer"] = Issue("Test Intermediate B", "Test Root B", keyB, keyInterB, true),
            ["test-root-c.der"] = Issue("Test Root C", "Test Root C", keyA, keyA, true),
        };
        Directory.CreateDirectory(AppPaths.Certificates);
        // Writes .pem files as base64 text and the other names as raw DER. It reloads after each
        // file so the validator always sees the folder as it now is.
        void Put(string name, X509Certificate2 cert)
        {
            var path = Path.Combine(AppPaths.Certificates, name);
            if (name.EndsWith(".pem"))
                File.WriteAllText(path, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(cert.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            else
                File.WriteAllBytes(path, cert.RawData);
            CertificateValidator.Reload();
        }
        foreach (var f in files) Put(f.Key, f.Value);
        try
        {
            var chainErrors = SslPolicyErrors.RemoteCertificateChainErrors;
            // Chain errors alone are forgiven when the chain ends at a self-signed root found in
            // the folder.
            Assert.True(CertificateValidator.Validate(null, leafA, null, chainErrors));
            // A name mismatch is not forgiven even when the chain is trusted.
            Assert.False(CertificateValidator.Validate(null, leafA, null, chainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
            // The intermediate in the folder is not self-signed, so it cannot anchor leafB.
            Assert.False(CertificateValidator.Validate(null, leafB, null, chainErrors));
            // The folder's root C has the right name, but its key does not verify leafC's
            // signature.
            Assert.False(CertificateValidator.Validate(null, leafC, null, chainErrors));

            // Adding root B completes leafB's chain through the intermediate.
            Put("test-root-b.crt", Issue("Test Root B", "Test Root B", keyB, keyB, true));
            Assert.True(CertificateValidator.Validate(null, leafB, null, chainErrors));
        }
        finally
        {
            foreach (var name in files.Keys.Append("test-root-b.crt")) File.Delete(Path.Combine(AppPaths.Certificates, name));
            // Reloaded after the deletes, so the validator no longer holds these roots.
            CertificateValidator.Reload();
        }
    }
}
