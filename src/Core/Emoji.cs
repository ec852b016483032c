using System.Text.RegularExpressions;

namespace DalteRix.Core;

/// <summary>
/// Убирает смайлы и значки из текста письма, когда их показ отключен в настройках.
/// </summary>
public static class Emoji
{
    /// <summary>
    /// .NET regex matches UTF-16 code units, so emoji above the basic plane are matched as a high
    /// surrogate followed by a low surrogate.
    /// </summary>
    private static readonly Regex Rx = new(
        // эмодзи, значки и стрелки, технические знаки, модификаторы и разделители нулевой ширины
        @"(\uD83C[\uDC00-\uDFFF]|\uD83D[\uDC00-\uDFFF]|\uD83E[\uDC00-\uDEFF]|[☀-➿⬀-⯿⌀-⏿]|[\uFE0E\uFE0F\u200D⃣])",
        RegexOptions.CultureInvariant);

    public static string Strip(string text)
    {
        // Removing emoji can leave double spaces and trailing blanks, so each line is tidied; the
        // result always uses "\n" line breaks.
        var lines = Rx.Replace(text, "").Replace("\r\n", "\n").Split('\n')
                      .Select(l => Regex.Replace(l, @" {2,}", " ").TrimEnd());
        return string.Join("\n", lines);
    }
}
