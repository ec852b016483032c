using System.Net;
using System.Text.RegularExpressions;

namespace DalteRix.Core;

/// <summary>Ссылка из письма.</summary>
public sealed class LinkInfo
{
	public string Text { get; set; } = "";
	public string Url { get; set; } = "";
}

/// <summary>Отрезок текста, в котором есть ссылка.</summary>
public sealed class LinkSpan
{
	public int Start { get; set; }
	public int Length { get; set; }
	public string Url { get; set; } = "";
}

public static class HtmlToText
{
	/// <summary>Метки ссылки в тексте: перед ссылкой — начало и номер ссылки, затем середина, после ссылки — конец.</summary>
	public const char LinkStart = '\uE000';
	public const char LinkMid = '\uE001';
	/// <summary>
	/// ExtractLinks reads the digits between LinkStart and LinkMid as an index into the links list.
	/// </summary>
	public const char LinkEnd = '\uE002';

	private static readonly RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

	/// <summary>Невидимые символы (символы-наполнители).</summary>
	private static readonly Regex Filler = new(
		"[\u00AD\u034F\u061C\u115F\u1160\u17B4\u17B5\u180E\u200B-\u200F\u202A-\u202E\u2060-\u2064\u206A-\u206F\u2800\u3164\uFEFF\uFFA0]",
		RegexOptions.CultureInvariant);

	/// <summary>Убирает невидимые символы, сглаживает пробелы и цепочки из нескольких пробелов (в пределах одной строки).</summary>
	public static string Clean(string text)
	{
		text = Filler.Replace(text, "");
		text = text.Replace('\u00A0', ' ').Replace('\u2007', ' ').Replace('\u202F', ' ').Replace('\t', ' ');
		return Regex.Replace(text, @" {2,}", " ").Trim();
	}

	/// <summary>Тег с атрибутом style.</summary>
	private static readonly Regex StyledTag = new(
		@"<(\w+)\b[^>]*?\sstyle\s*=\s*(""[^""]*""|'[^']*')[^>]*>",
		Opt);

	/// <summary>Скрывающий стиль может стоять рядом с видимыми: <c>clip:auto; display:none; ...</c>.</summary>
	private static readonly Regex AlwaysHidden = new(
		@"display\s*:\s*none|visibility\s*:\s*hidden|mso-hide\s*:\s*all", Opt);

	/// <summary>
	/// The tail "(;|$|!)" requires the zero to end the value: "opacity:0.5" does not match, while
	/// "font-size:0 !important" does.
	/// </summary>
	private static readonly Regex ZeroOpacity = new(@"opacity\s*:\s*0(\.0+)?\s*(;|$|!)", Opt);
	private static readonly Regex ZeroFont = new(@"font-size\s*:\s*0(px)?\s*(;|$|!)", Opt);
	private static readonly Regex ZeroHeight = new(@"max-height\s*:\s*0(px)?\s*(;|$|!)", Opt);
	private static readonly Regex OverflowHidden = new(@"overflow\s*:\s*hidden", Opt);

	/// <summary>Скрытие определяют не по точному совпадению стиля — в письмах его пишут иначе:
	/// <c>display: none !important</c>.</summary>
	private static bool IsHiddenStyle(string style)
	{
		if (AlwaysHidden.IsMatch(style))
			return true;
		// Zero opacity or zero font size alone, or zero max-height without overflow hidden, does
		// not count as hidden.
		return (ZeroOpacity.IsMatch(style) && ZeroFont.IsMatch(style))
			|| (ZeroHeight.IsMatch(style) && OverflowHidden.IsMatch(style));
	}

	/// <returns>Позиция после закрывающего тега фрагмента, если его нет — начало фрагмента.</returns>
	private static int FindClosing(string html, string tag, int start)
	{
		if (tag is "img" or "br" or "hr" or "input" or "meta")
			return start;
		Regex tags = new("<(/?)" + Regex.Escape(tag) + @"\b[^>]*>", Opt);
		// Depth starts at 1 for the opening tag already read. Only tags of the same name are
		// counted, and self-closed ones are skipped.
		int depth = 1;
		for (Match m = tags.Match(html, start); m.Success; m = m.NextMatch())
		{
			if (m.Value.EndsWith("/>"))
				continue;
			depth += m.Groups[1].Value == "/" ? -1 : 1;
			if (depth == 0)
				return m.Index + m.Length;
		}
		// With no matching close, only the opening tag is dropped and its content stays.
		return start;
	}

	/// <summary>Адрес в простом тексте.</summary>
	private static readonly Regex PlainUrl = new(@"(https?://|www\.)[^\s<>""'«»()\[\]]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>
	/// Cuts each element with a hiding style together with its content. Hidden elements nested
	/// inside go with the outer one.
	/// </summary>
	private static string RemoveHidden(string html)
	{
		System.Text.StringBuilder result = new System.Text.StringBuilder();
		int pos = 0;
		while (true)
		{
			Match m = null;
			for (Match candidate = StyledTag.Match(html, pos); candidate.Success; candidate = candidate.NextMatch())
			{
				// The captured value keeps its quotes. Trimming them lets "$" in the zero patterns
				// match at the end.
				if (IsHiddenStyle(candidate.Groups[2].Value.Trim('"', '\'')))
				{
					m = candidate;
					break;
				}
			}
			if (m == null)
				break;
			string tag = m.Groups[1].Value.ToLowerInvariant();
			result.Append(html, pos, m.Index - pos);
			// FindClosing never returns less than its start, so pos only moves forward and the
			// loop ends.
			pos = FindClosing(html, tag, m.Index + m.Length);
		}
		result.Append(html, pos, html.Length - pos);
		return result.ToString();
	}

	/// <summary>Переводит код письма в простой текст. Ссылки отмечаются метками <see cref="LinkStart"/> ... <see cref="LinkEnd"/>
	/// и добавляются в <paramref name="links"/>.</summary>
	public static string Convert(string html, List<LinkInfo> links = null)
	{
		if (string.IsNullOrEmpty(html))
			return "";
		// спрятанное убирается до всего остального: иначе скрытый там текст сохранили бы как видимый.
		string text = RemoveHidden(Regex.Replace(Regex.Replace(html, "<!--.*?-->", "", Opt), @"<(script|style|head|title|noscript|template)\b[^>]*>.*?</\1\s*>", "", Opt));
		// текст, замещающий изображение (alt), — это и есть то, что видно, когда картинки не показываются; адрес картинки в текст не входит.
		text = Regex.Replace(text, @"<img\b[^>]*>", m =>
		{
			Match alt = Regex.Match(m.Value, @"\balt\s*=\s*(""([^""]*)""|'([^']*)')", Opt);
			if (!alt.Success)
				return "";
			string attr = WebUtility.HtmlDecode(alt.Groups[2].Success ? alt.Groups[2].Value : alt.Groups[3].Value).Trim();
			return attr.Length > 0 ? " " + attr + " " : "";
		}, Opt);
		text = Regex.Replace(text, @"<a\b([^>]*)>(.*?)</a\s*>", m =>
		{
			string inner = m.Groups[2].Value;
			Match hrefMatch = Regex.Match(m.Groups[1].Value, "\\bhref\\s*=\\s*(\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", Opt);
			if (hrefMatch.Success && links != null)
			{
				string href = WebUtility.HtmlDecode(hrefMatch.Groups[2].Success ? hrefMatch.Groups[2].Value
					: hrefMatch.Groups[3].Success ? hrefMatch.Groups[3].Value : hrefMatch.Groups[4].Value).Trim();
				string ltext = Clean(WebUtility.HtmlDecode(Regex.Replace(inner, @"<[^>]+>", " ", Opt)));
				// у ссылки mailto: без текста текстом становится адрес.
				bool mail = href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
				bool web = href.StartsWith("http", StringComparison.OrdinalIgnoreCase);
				if (mail && ltext.Length == 0)
				{
					ltext = href.Substring(7).Split('?')[0];
					// Encoded because the whole text is HTML-decoded again later.
					inner = WebUtility.HtmlEncode(ltext);
				}
				if ((mail || web) && ltext.Length > 0)
				{
					int index = links.Count;
					links.Add(new LinkInfo { Text = ltext, Url = href });
					// The index is the position in links, e.g. 2 for the third accepted link.
					// Later steps strip the inner tags but leave the markers.
					return LinkStart + index.ToString() + LinkMid + inner + LinkEnd;
				}
			}
			return inner;
		}, Opt);
		text = Regex.Replace(text, @"<br\s*/?>", "\n", Opt);
		// Must run before the block-tag rule, which would otherwise turn the opening li into a
		// line break without a bullet.
		text = Regex.Replace(text, @"<li\b[^>]*>", "\n• ", Opt);
		text = Regex.Replace(text, @"</?(p|div|tr|td|th|h[1-6]|li|ul|ol|table|tbody|thead|tfoot|blockquote|section|article|header|footer|center|dl|dt|dd|pre|address|figure|figcaption|nav|main|aside)\b[^>]*>", "\n", Opt);
		text = Regex.Replace(text, @"<hr\b[^>]*>", "\n————\n", Opt);
		// Entities are decoded only after tags are stripped, so an encoded "&lt;b&gt;" stays as
		// visible text.
		text = Regex.Replace(text, @"<[^>]+>", "", Opt);
		text = WebUtility.HtmlDecode(text);
		// пробелы внутри ссылки рядом с её метками убираются.
		text = Regex.Replace(text, $@"({LinkStart}\d+{LinkMid})\s+", "$1");
		text = Regex.Replace(text, $@"\s+{LinkEnd}", LinkEnd.ToString());
		// несколько пустых строк подряд сводятся к одной.
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		bool pendingBreak = false;
		foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
		{
			string line = Clean(raw);
			if (line.Length == 0)
			{
				// перенос появляется, только когда за ним есть текст: в конце письма рамки абзацев не дают пустых строк.
				if (sb.Length > 0)
					pendingBreak = true;
				continue;
			}
			if (pendingBreak)
				sb.Append("\r\n");
			pendingBreak = false;
			sb.Append(line).Append("\r\n");
		}
		return sb.ToString().TrimEnd();
	}

	/// <summary>Находит адреса в простом тексте.</summary>
	public static void FindPlainLinks(string text, List<LinkInfo> links, List<LinkSpan> spans)
	{
		foreach (Match m in PlainUrl.Matches(text))
		{
			string url = m.Value.TrimEnd('.', ',', ';', ':', '!', '?');
			if (url.Length < 5)
				continue;
			string address = url.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + url : url;
			spans.Add(new LinkSpan { Start = m.Index, Length = url.Length, Url = address });
			if (!links.Any(l => l.Url == address))
				links.Add(new LinkInfo { Text = url, Url = address });
		}
	}

	/// <summary>Разбирает отрезки с <see cref="LinkStart"/> ... <see cref="LinkEnd"/> из отмеченного текста и убирает метки.</summary>
	public static string ExtractLinks(string marked, List<LinkInfo> links, List<LinkSpan> spans)
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder(marked.Length);
		Stack<(int Start, int Index)> open = new();
		for (int i = 0; i < marked.Length; i++)
		{
			char c = marked[i];
			if (c == LinkStart)
			{
				int j = i + 1, index = 0;
				while (j < marked.Length && char.IsDigit(marked[j]))
					index = index * 10 + (marked[j++] - '0');
				// Without LinkMid after the digits, LinkStart is copied as an ordinary character.
				if (j < marked.Length && marked[j] == LinkMid)
				{
					open.Push((sb.Length, index));
					i = j;
					continue;
				}
			}
			if (c == LinkEnd)
			{
				if (open.Count > 0)
				{
					var (start, index) = open.Pop();
					// An empty link text or an index outside links gives no span, but the markers
					// are still removed.
					if (sb.Length > start && index < links.Count)
						spans.Add(new LinkSpan { Start = start, Length = sb.Length - start, Url = links[index].Url });
				}
				continue;
			}
			// одиночная средняя метка в текст не попадает.
			if (c == LinkMid)
				continue;
			sb.Append(c);
		}
		// Spans are added when a link closes, so an inner link comes before its outer one. Sorting
		// restores text order.
		spans.Sort((a, b) => a.Start.CompareTo(b.Start));
		return sb.ToString();
	}
}
