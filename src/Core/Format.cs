/*
 * Turns dates, byte counts and counts of letters into short Russian display text, and normalizes
 * line breaks. The methods are independent of each other and read no shared state apart from the
 * month table and the local clock.
 */
namespace DalteRix.Core;

/// <summary>Вывод дат, размеров и чисел со словами.</summary>
public static class Format
{
    /// <summary>
    /// Indexed by month minus one, so month 5 gives "мая".
    /// </summary>
    private static readonly string[] Months =
        { "янв", "фев", "мар", "апр", "мая", "июн", "июл", "авг", "сен", "окт", "ноя", "дек" };

    /// <summary>Короткая дата для списка писем.</summary>
    public static string ShortDate(DateTime d)
    {
        var now = DateTime.Now;
        if (d.Date == now.Date) return "сегодня " + d.ToString("HH:mm");
        // Calendar dates are compared, not elapsed time, so a letter from 23:59 the day before
        // shows as "вчера 23:59" even a minute after midnight.
        if (d.Date == now.Date.AddDays(-1)) return "вчера " + d.ToString("HH:mm");
        if (d.Year == now.Year) return $"{d.Day} {Months[d.Month - 1]} {d:HH:mm}";
        return d.ToString("dd.MM.yyyy");
    }

    public static string LongDate(DateTime d) => d.ToString("dd.MM.yyyy HH:mm");

    public static string Size(long bytes)
    {
        if (bytes < 1024) return bytes + " байт";
        // Thresholds are binary, so 1536 bytes gives 1.5 КБ; "0.#" drops a zero fraction, so 2048
        // gives "2 КБ". The separator follows the current culture.
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#") + " КБ";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.#") + " МБ";
        return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.##") + " ГБ";
    }

    /// <summary>Форма слова для числа: 1 письмо, 2 письма, 5 писем.</summary>
    public static string Plural(int n, string one, string few, string many)
    {
        // Traced: 11 to 14 fall in the teen range and take many; 21 gives n10 = 1, so one; 22
        // gives few; 25 and 0 give many.
        var n100 = Math.Abs(n) % 100;
        var n10 = n100 % 10;
        if (n100 > 10 && n100 < 20) return many;
        if (n10 > 1 && n10 < 5) return few;
        if (n10 == 1) return one;
        return many;
    }

    public static string Letters(int n) => $"{n} {Plural(n, "письмо", "письма", "писем")}";

    /// <summary>Приводит переводы строк к виду Windows.</summary>
    public static string WindowsText(string text) =>
        text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
}
