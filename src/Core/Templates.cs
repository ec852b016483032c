// Шаблоны ответов.

using System.Windows.Forms;

namespace DalteRix.Core;

/// <summary>Один шаблон: своё сочетание клавиш, необязательное название, текст.</summary>
public sealed class TemplateDef
{
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public int Key { get; set; }
    /// <summary>«В начале текста» — текст шаблона вставляется перед набранным.</summary>
    public bool AtStart { get; set; }
    public bool IsEmpty => Body.Trim().Length == 0;
}

/// <summary>Пять фиксированных шаблонов ответов (список дополняется до полного состава при обращении).</summary>
public static class Templates
{
    public const int Count = 5;

    public static List<TemplateDef> All
    {
        get
        {
            // Pads the stored settings list in place, so callers can always index 0..Count-1.
            // Extra entries beyond Count are kept but never searched.
            var l = AppSettings.Current.Templates;
            while (l.Count < Count) l.Add(new TemplateDef());
            return l;
        }
    }

    public static string Name(int index)
    {
        var t = All[index];
        // A blank title shows a 1-based default, e.g. index 2 gives "Шаблон 3".
        return string.IsNullOrWhiteSpace(t.Title) ? $"Шаблон {index + 1}" : t.Title.Trim();
    }

    /// <summary>Шаблон по нажатому сочетанию, -1 если такого нет.</summary>
    public static int Find(Keys keys)
    {
        if (keys == Keys.None) return -1;
        var l = All;
        for (int i = 0; i < Count; i++)
            if (l[i].Key != 0 && l[i].Key == (int)keys && !l[i].IsEmpty) return i;
        return -1;
    }

    /// <summary>Краткое описание: первая непустая строка тела и число строк.</summary>
    public static string Summary(TemplateDef t)
    {
        if (t.IsEmpty) return "не задан";
        // Normalises CRLF before splitting, and blank lines are not counted, so "Hi\r\n\r\nBye"
        // gives "Hi (строк: 2)".
        var lines = t.Body.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        string first = lines.Count > 0 ? lines[0].Trim() : "";
        if (first.Length > 40) first = first.Substring(0, 40) + "…";
        return lines.Count > 1 ? $"{first} (строк: {lines.Count})" : first;
    }
}
