using Windows.Media.Core;
using Windows.Media.Playback;

namespace DalteRix.Core;

/// <summary>
/// Присвоение звуков событиям — обычный выбор из общего списка файлов в каталоге звуков.
///
/// Все форматы из списка (WAV, MIDI, MP3, WMA, AIFF) проигрываются одной и той же процедурой
/// через <see cref="MediaPlayer"/>.
/// </summary>
public static class Sounds
{
    /// <summary>Особое значение звука аккаунта или канала: без звука.</summary>
    public const string NoSound = "-";

    /// <summary>Расширения файлов, которые умеет проигрывать программа.</summary>
    private static readonly string[] Extensions = { ".wav", ".mp3", ".wma", ".aiff", ".mid" };

    /// <summary>
    /// Все доступные файлы — то, что показывается в списке выбора.
    /// Каталог просматривается только верхнего уровня.
    /// </summary>
    public static IEnumerable<string> AvailableFiles()
    {
        if (!Directory.Exists(AppPaths.Sounds)) return Array.Empty<string>();
        return Directory.GetFiles(AppPaths.Sounds)
            .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Select(Path.GetFileName).OfType<string>()
            .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Стартовые значения — по одному файлу на событие. Уже заданные звуки не меняются; если
    /// подходящего файла в каталоге нет, событие остаётся без звука.
    /// </summary>
    public static void AssignDefaults(AppSettings s)
    {
        var available = AvailableFiles().ToList();
        foreach (var (ev, _, name) in SoundEvents.All)
        {
            if (s.Sounds.ContainsKey(ev.ToString())) continue;
            var file = available.FirstOrDefault(f =>
                Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (file != null) s.Sounds[ev.ToString()] = file;
        }
    }

    public static string FileFor(SoundEvent ev, AppSettings? s = null)
    {
        s ??= AppSettings.Current;
        return s.Sounds.TryGetValue(ev.ToString(), out var file) ? file : "";
    }

    /// <summary>
    /// Проигрывает звук события. <paramref name="wait"/> — дождаться конца воспроизведения.
    /// </summary>
    public static bool Play(SoundEvent ev, bool wait = false)
    {
        var s = AppSettings.Current;
        if (!s.SoundsEnabled) return false;
        var file = FileFor(ev, s);
        if (string.IsNullOrEmpty(file)) return false;
        return PlayFile(Path.Combine(AppPaths.Sounds, file), s.SoundVolume, wait);
    }

    // ── звуки аккаунта и канала ────────────────────────────
    // У почтового ящика и у канала RSS может быть свой звук.

    public static string AccountKey(Account a) => a.Email.Trim().ToLowerInvariant();

    /// <summary>
    /// Звук аккаунта: пустая строка, если у почтового ящика нет своего звука.
    /// </summary>
    public static string AccountSound(Account a, AppSettings? s = null)
    {
        s ??= AppSettings.Current;
        return s.AccountSounds.TryGetValue(AccountKey(a), out var f) ? (f ?? "") : "";
    }

    /// <summary>
    /// Звук канала — та же схема, что и у почтового ящика: пустая строка, если у канала нет своего звука.
    /// </summary>
    public static string FeedSound(RssFeed feed, AppSettings? s = null)
    {
        s ??= AppSettings.Current;
        return s.RssSounds.TryGetValue(feed.Id, out var f) ? (f ?? "") : "";
    }

    /// <summary>Файл звука аккаунта/канала или общий файл события, если своего файла нет в каталоге; <see cref="NoSound"/> — без звука.</summary>
    static string Resolve(string own, SoundEvent fallback, AppSettings s) =>
        own == NoSound ? "" :
        own.Length > 0 && File.Exists(Path.Combine(AppPaths.Sounds, own)) ? own : FileFor(fallback, s);

    public static string ResolveAccount(Account a) => Resolve(AccountSound(a), SoundEvent.NewMail, AppSettings.Current);
    public static string ResolveFeed(RssFeed f) => Resolve(FeedSound(f), SoundEvent.RssNew, AppSettings.Current);

    /// <summary>
    /// Воспроизводит несколько звуков подряд, а не один поверх другого.
    /// </summary>
    public static void PlaySequence(IEnumerable<string> files)
    {
        var s = AppSettings.Current;
        if (!s.SoundsEnabled) return;
        var list = files.Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) return;
        if (list.Count == 1) { PlayFile(Path.Combine(AppPaths.Sounds, list[0]), s.SoundVolume); return; }
        var vol = s.SoundVolume;
        var t = new Thread(() =>
        {
            lock (SequenceLock)
                foreach (var f in list)
                    PlayFile(Path.Combine(AppPaths.Sounds, f), vol, wait: true);
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>
    /// Воспроизводит один файл через <see cref="MediaPlayer"/>.
    /// <para>
    /// <paramref name="wait"/> — дождаться конца воспроизведения (до 15 секунд).
    /// </para>
    /// <para>
    /// Каждое воспроизведение — свой <see cref="MediaPlayer"/>, поэтому звуки могут накладываться.
    /// </para>
    /// <para>
    /// Возвращает <see langword="false"/> при ошибке или если файла нет. Причина ошибки попадает в журнал.
    /// </para>
    /// </summary>
    public static bool PlayFile(string path, int volume, bool wait = false)
    {
        try
        {
            if (!File.Exists(path)) return false;
            var done = wait ? new ManualResetEventSlim() : null;
            var player = new MediaPlayer
            {
                Volume = Math.Clamp(volume, 0, 100) / 100d,
                IsLoopingEnabled = false,
                // Звуковые эффекты, а не музыкальный плеер.
                AudioCategory = MediaPlayerAudioCategory.SoundEffects,
            };
            // Звуки не становятся общесистемным источником воспроизведения для транспортного
            // управления с наушников и клавиатуры.
            player.CommandManager.IsEnabled = false;
            void Finish() { lock (Active) Active.Remove(player); done?.Set(); Task.Run(() => { try { player.Dispose(); } catch { } }); }
            player.MediaEnded += (_, __) => Finish();
            player.MediaFailed += (_, e) => { Log.Write($"Звук {Path.GetFileName(path)}: {e.ErrorMessage}"); Finish(); };
            lock (Active) Active.Add(player);
            player.Source = MediaSource.CreateFromUri(new Uri(path));
            player.Play();
            if (done != null) done.Wait(15000);
            return true;
        }
        catch (Exception e) { Log.Error("Звук", e); return false; }
    }

    /// <summary>Не даёт последовательностям звуков звучать одновременно.</summary>
    static readonly object SequenceLock = new();

    /// <summary>
    /// Остановка всего, что сейчас звучит.
    /// </summary>
    public static void StopAll()
    {
        List<MediaPlayer> snap;
        lock (Active) { snap = Active.ToList(); Active.Clear(); }
        foreach (var p in snap) { try { p.Dispose(); } catch { } }
    }

    static readonly List<MediaPlayer> Active = new();
}
