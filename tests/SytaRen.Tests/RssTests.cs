/*
 * Checks RSS and Atom feeds end to end against a local HttpListener whose pages change during a
 * test. FeedServer returns whatever string is stored for a path. Rss and Atom build feeds whose
 * entry dates depend on the last digit of each id. AddFeed answers the address dialog from a timer
 * while AddFeedAsync waits for it. The first test drives the main form through adding, refreshing
 * all and opening an entry. The second calls RssReader and RssStore directly to check the rules
 * for duplicates, trash, deleted ids, the item limit and feed discovery.
 */
using System.Net;
using System.Text;
using DalteRix.Core;
using DalteRix.UI;
using static DalteRix.Tests.TestEnv;

namespace DalteRix.Tests;

[Collection("serial")]
public sealed class RssTests
{
    /// <summary>Ленты и страницы по адресу 127.0.0.1, содержимое меняется по ходу теста.</summary>
    private sealed class FeedServer : IDisposable
    {
        /// <summary>
        /// pages maps a path without its leading slash to a response body. It is locked because the
        /// listener thread reads it while the test writes to it.
        /// </summary>
        private readonly HttpListener http = new();
        private readonly Dictionary<string, string> pages = new();
        public readonly string Url;

        public FeedServer()
        {
            // HttpListener needs the prefix to end in a slash.
            Url = $"http://127.0.0.1:{FreePort()}/";
            http.Prefixes.Add(Url);
            http.Start();
            // Serves one request at a time until Close stops listening. Unknown paths get 404 with
            // an empty body, and exceptions, such as those from a closed listener, are swallowed.
            new Thread(() =>
            {
                while (http.IsListening)
                {
                    try
                    {
                        var c = http.GetContext();
                        string? body;
                        // A request for /rss.xml looks up the key rss.xml.
                        lock (pages) pages.TryGetValue(c.Request.Url!.AbsolutePath.TrimStart('/'), out body);
                        c.Response.StatusCode = body == null ? 404 : 200;
                        var bytes = Encoding.UTF8.GetBytes(body ?? "");
                        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        c.Response.Close();
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
            // Под Mono разбор запроса HttpListener берёт Encoding.GetEncoding(0), а после регистрации
            // CodePagesEncodingProvider (RssReader) это падает на GetCPInfoExW: первый запрос — до неё.
            using var warm = new WebClient();
            try { warm.DownloadString(Url); } catch (WebException) { }
        }

        public string this[string path] { set { lock (pages) pages[path] = value; } }

        public void Dispose() => http.Close();
    }

    /// <summary>Чем больше номер записи, тем она новее.</summary>
    private static DateTime Date(string id) => new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddHours(id[^1] - '0');

    /// <summary>
    /// pubDate uses the RFC 1123 "r" format that RSS expects, and Atom's updated uses the
    /// round-trip ISO 8601 "o" format.
    /// </summary>
    private static string Rss(params string[] ids) =>
        "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Лента RSS</title>" +
        string.Concat(ids.Select(id => $"<item><guid>{id}</guid><title>Запись {id}</title>" +
            $"<pubDate>{Date(id):r}</pubDate><description>Текст {id}</description></item>")) +
        "</channel></rss>";

    private static string Atom(params string[] ids) =>
        "<?xml version=\"1.0\"?><feed xmlns=\"http://www.w3.org/2005/Atom\"><title>Лента Atom</title>" +
        string.Concat(ids.Select(id => $"<entry><id>{id}</id><title>Запись {id}</title>" +
            $"<link href=\"http://127.0.0.1/{id}\"/><updated>{Date(id):o}</updated></entry>")) +
        "</feed>";


    /// <summary>«Добавить ленту» отвечает на окно адреса так, как ответил бы пользователь.</summary>
    private static Task<bool> AddFeed(MainForm form, string url)
    {
        // A WinForms timer ticks on the UI thread, so it can fill the modal dialog while
        // AddFeedAsync waits. It stops at the first dialog it finds, so it answers only once.
        var answer = new Timer { Interval = 50 };
        answer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<InputDialog>().FirstOrDefault() is not { } dialog) return;
            answer.Stop();
            All(dialog).OfType<TextBox>().First().Text = url;
            dialog.DialogResult = DialogResult.OK;
        };
        answer.Start();
        // AddFeedAsync is private and is reached through Call; its Task<bool> tells whether the
        // feed was added.
        return (Task<bool>)Call(form, "AddFeedAsync", form)!;
    }

    [Fact]
    public void FeedsAddedUpdatedByF5AndOpened() => TestEnv.RunUi(async () =>
    {
        TestEnv.ResetStores();
        using var server = new FeedServer();
        server["rss.xml"] = Rss("r1", "r2");
        server["atom.xml"] = Atom("a1");
        var form = TestEnv.NewMainForm();
        var tree = All(form).OfType<TreeView>().First();

        Assert.True(await AddFeed(form, server.Url + "rss.xml"));
        Assert.True(await AddFeed(form, server.Url + "atom.xml"));
        var (rss, atom) = (RssStore.Feeds[0], RssStore.Feeds[1]);
        Assert.Equal(("Лента RSS", "Лента Atom"), (rss.Title, atom.Title));
        var root = tree.Nodes["rss"]!;
        // The root counts three new entries, r1 and r2 plus a1, and the last feed added is left
        // selected.
        Assert.Equal("RSS-ленты, новых: 3", root.Text);
        Assert.Equal("rss:" + atom.Id, tree.SelectedNode?.Name);

        server["rss.xml"] = Rss("r1", "r2", "r3");
        server["atom.xml"] = Atom("a1", "a2");
        TestEnv.ClearSpoken();
        // Each feed gains one entry, so two new entries are announced.
        await form.RefreshAllAsync(true);
        Assert.Contains("Новых записей в RSS-лентах: 2", TestEnv.Spoken());
        var rssNode = root.Nodes["rss:" + rss.Id]!;
        // Item node names end with the entry id after a colon, and newest first puts r3 at the
        // top.
        Assert.Equal(new[] { "r3", "r2", "r1" },
            rssNode.Nodes.Cast<TreeNode>().Select(n => n.Name.Split(':').Last()));
        Assert.StartsWith("непрочитано, Запись r3, ", rssNode.Nodes[0].Text);
        Assert.Equal("Лента Atom, новых: 2", root.Nodes["rss:" + atom.Id]!.Text);

        // Activating the top node opens one RssItemForm and marks r3 read. This removes its unread
        // prefix and lowers the feed's new count from 3 to 2.
        Call(form, "ActivateNode", rssNode.Nodes[0]);
        Assert.True(await TestEnv.Until(() => rss.Items[0].Read));
        Assert.Single(Application.OpenForms.OfType<RssItemForm>());
        Assert.StartsWith("Запись r3, ", rssNode.Nodes[0].Text);
        Assert.Equal("Лента RSS, новых: 2", rssNode.Text);
    });

    [Fact]
    public async Task FeedRules_DuplicatesDeletedIdsAndDiscovery()
    {
        using var server = new FeedServer();
        server["feed.xml"] = Rss("1", "2", "3");
        var feed = new RssFeed { Url = server.Url + "feed.xml" };

        // Первое наполнение новых не считает, повторная загрузка тех же записей их не добавляет.
        Assert.Equal(0, await RssReader.UpdateAsync(feed));
        Assert.Equal(0, await RssReader.UpdateAsync(feed));
        Assert.Equal(3, feed.Items.Count);

        // Записи в корзине и удалённые навсегда не возвращаются, пока лента их отдаёт.
        RssStore.MoveToTrash(feed, feed.Items.Where(i => i.Id != "3"));
        RssStore.DeleteForever(feed, feed.Trash.First(i => i.Id == "1"));
        server["feed.xml"] = Rss("1", "2", "3", "4");
        // Only id 4 is added, so Items holds 4 and 3, newest first, while DeletedIds still
        // remembers 1 because the feed still lists it.
        Assert.Equal(1, await RssReader.UpdateAsync(feed));
        Assert.Equal(new[] { "4", "3" }, feed.Items.Select(i => i.Id));
        Assert.Equal(new[] { "1" }, feed.DeletedIds);
        // Выбывшая из ленты запись больше не помнится.
        server["feed.xml"] = Rss("3", "4");
        await RssReader.UpdateAsync(feed);
        Assert.Empty(feed.DeletedIds);

        // Запись старше всех двухсот хранимых не новая ни в этот раз, ни в следующий.
        var full = new RssFeed { Url = server.Url + "full.xml" };
        // The ids run from 1009 to 2999, and every one ends in 9, so Date gives them all the base
        // time plus 9 hours. The added id 1 gets plus 1 hour, making it older than all 200 stored
        // entries.
        var ids = Enumerable.Range(100, 200).Select(i => i + "9").ToArray();
        server["full.xml"] = Rss(ids);
        await RssReader.UpdateAsync(full);
        server["full.xml"] = Rss(ids.Append("1").ToArray());
        // Both updates report zero, and the list stays at its 200 entries.
        Assert.Equal((0, 0), (await RssReader.UpdateAsync(full), await RssReader.UpdateAsync(full)));
        Assert.Equal(200, full.Items.Count);

        // На странице сайта лента находится по ссылке <link rel="alternate">, адрес — уже самой ленты.
        server["site/"] = "<html><head><link rel=\"alternate\" type=\"application/rss+xml\" href=\"../feed.xml\"></head></html>";
        var data = await RssReader.DownloadAsync(server.Url + "site/");
        Assert.Equal((server.Url + "feed.xml", "Лента RSS", 2), (data.Url, data.Title, data.Items.Count));
    }
}
