namespace DalteRix.UI;

/// <summary>Отложенное озвучивание: текст говорится после короткой паузы, если за неё не пришёл новый с тем же ключом.</summary>
public static class Speech
{
    private const int DelayMs = 300;

    /// <summary>Номер последнего вызова по каждому ключу.</summary>
    private static readonly Dictionary<string, int> Pending = new();

    /// <summary>
    /// Говорит текст через Announcer после короткой задержки. Новый вызов с тем же ключом
    /// заменяет ещё ждущий: при быстром переходе по письмам читается только последнее.
    /// </summary>
    public static async void GateSpeak(string text, string key)
    {
        int turn;
        lock (Pending) Pending[key] = turn = Pending.TryGetValue(key, out var last) ? last + 1 : 1;
        await Task.Delay(DelayMs);
        lock (Pending)
        {
            if (Pending[key] != turn) return;
        }
        Announcer.Say(text);
    }
}
