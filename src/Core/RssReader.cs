/*
 * Keeps RSS and Atom subscriptions and brings their news in. RssStore holds the feed list in a
 * static property read from and written to a JSON file, derives groups, and moves entries between
 * each feed's Items, Trash and DeletedIds. RssReader downloads a URL and parses it as XML; when
 * that fails, it looks for a feed link in the returned HTML or tries common feed paths.
 * UpdateAsync merges fresh entries while skipping every id already held, trashed or deleted, and
 * callers save with RssStore.Save themselves.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DalteRix.Core;

/// <summary>Новость в ленте. Метка «прочитано» живёт только у приложения, у сайта таких понятий нет.</summary>
public sealed class RssItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Link { get; set; } = "";
    /// <summary>
    /// Held in local time. An entry without a readable date gets the moment it was parsed.
    /// </summary>
    public DateTime Date { get; set; }
    public bool Read { get; set; }
    public string Summary { get; set; } = "";
}

/// <summary>Одна подписка. Заголовок берётся из ленты, а если его задали вручную — больше не меняется.</summary>
public sealed class RssFeed
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// When set, UpdateAsync leaves Title alone instead of copying the feed's own title.
    /// </summary>
    public bool CustomTitle { get; set; }
    public bool Notify { get; set; } = true;
    public List<RssItem> Items { get; set; } = new();

    /// <summary>Удалённые новости лежат в отдельной папке, оттуда же их навсегда убирают.</summary>
    public List<RssItem> Trash { get; set; } = new();

    /// <summary>Окончательно удалённые остаются запомненными, иначе лента принесла бы их снова.</summary>
    public List<string> DeletedIds { get; set; } = new();

    /// <summary>Пусто — группа не задана, тогда группой может стать сайт. «-» — подписка оставлена без группы.</summary>
    public string Group { get; set; } = "";

    /// <summary>
    /// Stays null until the first successful update. UpdateAsync treats a feed with no items and no
    /// Updated value as being read for the first time.
    /// </summary>
    public DateTime? Updated { get; set; }
    public string Error { get; set; }

    public int Unread => Items.Count(i => !i.Read);

    public string Name => string.IsNullOrWhiteSpace(Title) ? Url : Title;
}

public static class RssStore
{
    public static List<RssFeed> Feeds { get; private set; } = new();

    private static string FilePath => Path.Combine(AppPaths.Data, "rss.json");

    public static void Load()
    {
        Feeds = JsonStore.Load<List<RssFeed>>(FilePath) ?? new List<RssFeed>();
        // Any list or Group read back as null is replaced with an empty value, because the code
        // below calls Count, Remove, Contains and Length on them without checks.
        foreach (var f in Feeds)
        {
            f.Items ??= new List<RssItem>();
            f.Trash ??= new List<RssItem>();
            f.DeletedIds ??= new List<string>();
            f.Group ??= "";
        }
    }

    public static void Save() => JsonStore.Save(FilePath, Feeds);

    /// <summary>Все группы подписок: свои и по сайтам.</summary>
    public static List<string> Groups() =>
        Feeds.Select(GroupOf).Where(g => g.Length > 0).Distinct().ToList();

    public static List<RssFeed> FeedsIn(string group) =>
        Feeds.Where(f => GroupOf(f) == group).ToList();

    public static int TrashCount => Feeds.Sum(f => f.Trash.Count);

    public static string Site(RssFeed f) =>
        Uri.TryCreate(f.Url, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant().Replace("www.", "") : "";

    /// <summary>Группа подписки: своя, либо по сайту, если с него в списке несколько подписок без группы.</summary>
    public static string GroupOf(RssFeed f)
    {
        var g = f.Group ?? "";
        // '-' keeps a feed out of any group even when site grouping would apply.
        if (g == "-")
        {
            return "";
        }

        if (g.Length > 0)
        {
            return g;
        }

        // With site grouping switched off in settings, only explicitly named groups exist.
        if (!AppSettings.Current.RssGroupBySite)
        {
            return "";
        }

        var site = Site(f);
        if (site.Length == 0)
        {
            return "";
        }

        // Only feeds whose Group is null or empty count, and it takes two. Two ungrouped
        // subscriptions on one host both land in a group named after the host. A lone one stays
        // ungrouped, and so does one whose only neighbour on that host is marked '-'.
        return Feeds.Count(x => string.IsNullOrEmpty(x.Group) && Site(x) == site) < 2 ? "" : site;
    }

    /// <summary>Новость уходит в корзину, а не исчезает — её оттуда ещё можно вытащить.</summary>
    public static int MoveToTrash(RssFeed feed, IEnumerable<RssItem> items)
    {
        var n = 0;
        // The input is copied first, so a caller may pass feed.Items itself without breaking the
        // loop. Removal is by reference, so entries not in this feed are skipped and not counted.
        foreach (var i in items.ToList())
        {
            if (feed.Items.Remove(i))
            {
                feed.Trash.Add(i);
                n++;
            }
        }

        return n;
    }

    public static void Restore(RssFeed feed, RssItem item)
    {
        if (!feed.Trash.Remove(item)) return;
        feed.Items.Add(item);
        // The list is re-sorted newest first, so the restored entry returns to its date position
        // instead of the end.
        feed.Items = feed.Items.OrderByDescending(i => i.Date).ToList();
    }

    /// <summary>Запоминается, иначе лента в следующий раз вернула бы новость обратно.</summary>
    public static void DeleteForever(RssFeed feed, RssItem item)
    {
        if (!feed.Trash.Remove(item)) return;
        // The id is remembered so UpdateAsync treats it as known. The Contains check keeps the
        // list free of repeats.
        if (!feed.DeletedIds.Contains(item.Id)) feed.DeletedIds.Add(item.Id);
    }

    /// <summary>
    /// Returns how many entries were removed across all feeds. Each removed id ends up in its
    /// feed's DeletedIds.
    /// </summary>
    public static int EmptyTrash()
    {
        var n = 0;
        foreach (var f in Feeds)
        {
            foreach (var it in f.Trash)
            {
                if (!f.DeletedIds.Contains(it.Id)) f.DeletedIds.Add(it.Id);
            }

            n += f.Trash.Count;
            f.Trash.Clear();
        }

        return n;
    }
}

/// <summary>Загружает RSS и Atom. Сайты часто дают ссылку на страницу вместо самой ленты — тогда ищем её в HTML.</summary>
public static class RssReader
{
    private static HttpClient CreateClient(bool useProxy)
    {
        // Ленты бывают в cp1251 и других старых кодировках.
        try
        {
            // Registration runs once per client created. The empty catch keeps a failure there
            // from stopping client creation.
            Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }
        catch
        {
        }

        var c = new HttpClient(new HttpClientHandler
        {
            UseProxy = useProxy,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        })
        {
            // A request that runs past this ends in TaskCanceledException. GetBytesAsync does not
            // retry it, and UpdateAsync reports it as a load failure.
            Timeout = TimeSpan.FromSeconds(40),
        };
        // У части сайтов без настоящего браузера ленты не отдают вовсе.
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) SytaRen/" + Updater.CurrentText);
        return c;
    }

    /// <summary>
    /// Both clients are created once and shared by every request. Http uses the system proxy and
    /// Direct bypasses it.
    /// </summary>
    private static readonly HttpClient Http = CreateClient(true);
    private static readonly HttpClient Direct = CreateClient(false);

    private const int MaxItems = 200;

    public static string NormalizeUrl(string text)
    {
        // Whitespace, quotes and angle brackets around pasted text are stripped and inner spaces
        // removed. A blank result gives null.
        var u = text.Trim().Trim('"', '\'', '<', '>').Replace(" ", "");
        if (u.Length == 0)
        {
            return null;
        }

        if (u.StartsWith("feed://", StringComparison.OrdinalIgnoreCase))
        {
            u = "https://" + u.Substring(7);
        }

        if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            u = "https://" + u.TrimStart('/');
        }

        // A host without a dot, such as a single word, is rejected with null.
        return Uri.TryCreate(u, UriKind.Absolute, out var uri) && uri.Host.Contains('.') ? uri.ToString() : null;
    }

    private static async Task<byte[]> GetBytesAsync(string url)
    {
        try
        {
            // Сначала через системный прокси, при сетевой ошибке — напрямую.
            using var r = await Http.GetAsync(url);
            // A non-success status also throws HttpRequestException, so it triggers the direct
            // retry as well.
            r.EnsureSuccessStatusCode();
            return await r.Content.ReadAsByteArrayAsync();
        }
        catch (HttpRequestException first)
        {
            try
            {
                using var r = await Direct.GetAsync(url);
                r.EnsureSuccessStatusCode();
                return await r.Content.ReadAsByteArrayAsync();
            }
            catch (HttpRequestException)
            {
                // When the direct attempt fails too, the error from the proxy attempt is the one
                // that propagates.
                throw first;
            }
        }
    }

    public static async Task<FeedData> DownloadAsync(string url, bool allowDiscovery = true)
    {
        var bytes = await GetBytesAsync(url);
        try
        {
            using var ms = new MemoryStream(bytes);
            var doc = XDocument.Load(ms);
            // Parse leaves Url empty, so it is filled here with the address that actually produced
            // the feed. After discovery, that address differs from the one first requested.
            return Parse(doc) with { Url = url };
        }
        catch (Exception ex)
        {
            if (allowDiscovery)
            {
                // На сайтах в HTML указано, где лента: <link rel="alternate" type="application/rss+xml">.
                var found = FindFeedLink(bytes, url);
                // Recursing with discovery off limits the search to one extra level. If the found
                // link does not parse either, the inner call's exception propagates from here.
                if (found != null && found != url)
                {
                    return await DownloadAsync(found, allowDiscovery: false);
                }

                // Многие сайты держат ленту по одному из привычных адресов.
                if (allowDiscovery && Uri.TryCreate(url, UriKind.Absolute, out var baseUri))
                {
                    // These paths start with '/', so they resolve against the host root whatever
                    // path the original URL had.
                    foreach (var guess in new[] { "/feed", "/rss", "/rss.xml", "/feed.xml", "/atom.xml", "/index.xml", "/rss/" })
                    {
                        var candidate = new Uri(baseUri, guess).ToString();
                        if (candidate.Equals(url, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        try
                        {
                            // The guesses are tried in order and the first one that parses is
                            // returned. Failures are swallowed so the next guess gets its turn.
                            return await DownloadAsync(candidate, allowDiscovery: false);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            throw new InvalidOperationException("По этому адресу нет RSS-ленты.", ex);
        }
    }

    private static string FindFeedLink(byte[] bytes, string pageUrl)
    {
        string html;
        try
        {
            html = Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }

        // Link tags are checked in document order. The first one with an RSS or Atom type and a
        // quoted href is used.
        foreach (Match m in Regex.Matches(html, "<link\\b[^>]*>", RegexOptions.IgnoreCase))
        {
            var tag = m.Value;
            if (!Regex.IsMatch(tag, "type\\s*=\\s*[\"']application/(rss|atom)\\+xml", RegexOptions.IgnoreCase))
            {
                continue;
            }

            var href = Regex.Match(tag, "href\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase);
            if (!href.Success)
            {
                continue;
            }

            var raw = WebUtility.HtmlDecode(href.Groups[1].Value.Trim());
            if (Uri.TryCreate(new Uri(pageUrl), raw, out var abs))
            {
                return abs.ToString();
            }
        }

        return null;
    }

    /// <summary>Возвращает число новых новостей. Дубликаты отсекаются по идентификатору записи.</summary>
    public static async Task<int> UpdateAsync(RssFeed feed)
    {
        try
        {
            var data = await DownloadAsync(feed.Url);
            feed.Error = null;
            if (!feed.CustomTitle && data.Title.Length > 0)
            {
                feed.Title = data.Title;
            }

            // A feed counts as new only if it has no items and has never been updated. A feed
            // whose items were all trashed after an update does not count.
            var first = feed.Items.Count == 0 && feed.Updated == null;
            // Удалённые и уже принесённые в корзину не возвращаются — иначе работа с лентой была бы бессмысленной.
            var known = new HashSet<string>(
                feed.Items.Select(i => i.Id).Concat(feed.Trash.Select(i => i.Id)).Concat(feed.DeletedIds));
            // Holds the ids in this download. known is built before DeletedIds is trimmed to
            // these, so deleted entries still present in the feed stay blocked.
            var live = new HashSet<string>(data.Items.Select(i => i.Id));
            // Запись со временем выбывает из ленты — удерживать её в DeletedIds дальше просто копит JSON.
            feed.DeletedIds = feed.DeletedIds.Where(live.Contains).ToList();

            var added = 0;
            foreach (var it in data.Items)
            {
                if (known.Contains(it.Id))
                {
                    continue;
                }

                feed.Items.Add(it);
                known.Add(it.Id);
                added++;
            }

            // After merging, the 200 newest entries by Date are kept, old and new together.
            var kept = feed.Items.OrderByDescending(i => i.Date).Take(MaxItems).ToList();
            // Не вошедшие в предел запоминаются, как удалённые, иначе каждое обновление приносило бы их снова.
            var dropped = feed.Items.Except(kept).ToList();
            feed.DeletedIds.AddRange(dropped.Select(i => i.Id));
            // Dropped entries that came from this download were counted as added, so subtracting
            // them (matched by reference) leaves only new entries that made the cut. Example: a
            // feed already holding 200 entries receives 3 that are older than all of them. All 3
            // are dropped, and added goes from 3 back to 0.
            added -= dropped.Count(data.Items.Contains);
            feed.Items = kept;
            feed.Updated = DateTime.Now;
            // Первый разбор ленты только наполняет её, иначе перезапуск приложения завалил бы уведомлениями сотни старых записей.
            return first ? 0 : added;
        }
        catch (Exception ex)
        {
            // Network and timeout failures get a short message, while parse errors keep their own
            // text. The feed keeps its earlier items and reports zero new.
            feed.Error = ex is HttpRequestException || ex is TaskCanceledException ? "не удалось загрузить ленту" : ex.Message;
            Log.Error("RSS " + feed.Url, ex);
            return 0;
        }
    }

    // ------------------------------------------------------------------ разбор

    private static IEnumerable<XElement> Children(XElement e, string name) =>
        e == null ? Enumerable.Empty<XElement>() : e.Elements().Where(x => x.Name.LocalName == name);

    private static XElement Child(XElement e, string name) => Children(e, name).FirstOrDefault();

    /// <summary>Перебирает дочерние элементы пространства имён без учёта префикса.</summary>
    private static string Value(XElement e, params string[] names)
    {
        // Names are tried in order and the first non-blank trimmed value wins. So published beats
        // updated, and an empty element falls through to the next name.
        foreach (var n in names)
        {
            var c = Child(e, n);
            if (c != null && c.Value.Trim().Length > 0)
            {
                return c.Value.Trim();
            }
        }

        return "";
    }

    public sealed record FeedData(string Title, List<RssItem> Items, string Url);

    private static FeedData Parse(XDocument doc)
    {
        var root = doc.Root ?? throw new InvalidOperationException("По этому адресу нет RSS-ленты.");
        var items = new List<RssItem>();
        string title;

        if (root.Name.LocalName == "feed")
        {
            title = Value(root, "title");
            foreach (var e in Children(root, "entry"))
            {
                // The entry link is the first link element whose rel is missing or 'alternate',
                // which passes over links such as rel='self'.
                var link = Children(e, "link")
                    .FirstOrDefault(l => (string)l.Attribute("rel") is null or "alternate")
                    ?.Attribute("href")?.Value;
                items.Add(Make(
                    Value(e, "id"),
                    Value(e, "title"),
                    link ?? "",
                    Value(e, "published", "updated"),
                    Value(e, "content", "summary")));
            }
        }
        else
        {
            // RSS 2.0 nests items inside channel. When items sit directly under the root, as in
            // RSS 1.0, the second lookup finds them.
            var channel = Child(root, "channel") ?? root;
            title = Value(channel, "title");
            var list = Children(channel, "item").ToList();
            if (list.Count == 0)
            {
                list = Children(root, "item").ToList();
            }

            foreach (var e in list)
            {
                items.Add(Make(
                    Value(e, "guid"),
                    Value(e, "title"),
                    Value(e, "link"),
                    Value(e, "pubDate", "date", "published", "updated"),
                    Value(e, "encoded", "description", "summary")));
            }
        }

        // An XML document with neither a title nor items is treated as not a feed, which sends
        // DownloadAsync into discovery.
        if (title.Length == 0 && items.Count == 0)
        {
            throw new InvalidOperationException("По этому адресу нет RSS-ленты.");
        }

        return new FeedData(HtmlToText.Clean(WebUtility.HtmlDecode(title)), items, "");
    }

    private static RssItem Make(string id, string title, string link, string date, string summary)
    {
        title = HtmlToText.Clean(WebUtility.HtmlDecode(Regex.Replace(title, "<[^>]+>", "")));
        // A title left empty after cleanup gets a placeholder, so no entry is shown without a
        // title.
        if (title.Length == 0)
        {
            title = "(без заголовка)";
        }

        // Without a guid or id, the link serves as identity. Without a link, the identity is the
        // title joined to the raw date text with '|'.
        return new RssItem
        {
            Id = id.Length > 0 ? id : (link.Length > 0 ? link : title + "|" + date),
            Title = title,
            Link = link,
            Date = ParseDate(date),
            Summary = summary,
        };
    }

    private static DateTime ParseDate(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            // A missing date becomes the current time, which puts such entries at the top of the
            // newest-first order.
            return DateTime.Now;
        }

        s = s.Trim();
        // Большинство лент отдают дату в RFC 822, порой на английском с пояснением в скобках.
        if (DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var dto))
        {
            return dto.LocalDateTime;
        }

        // Последнее слово отбрасывается, например приписка вроде «(GMT)» после даты.
        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The retry with the last word removed assumes UTC when no offset is left in the text.
        if (words.Length > 1 &&
            DateTimeOffset.TryParse(string.Join(' ', words.Take(words.Length - 1)),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var dto2))
        {
            return dto2.LocalDateTime;
        }

        return DateTime.Now;
    }
}
