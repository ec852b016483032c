// Stand-in for the WinRT sound device (Windows.Media.Playback.MediaPlayer and
// Windows.Media.Core.MediaSource), which net48 under Mono cannot load. Only the members
// Sounds.cs calls: a .wav file is played through System.Media.SoundPlayer, then MediaEnded
// is raised; anything else (another format, no sound device under Mono) raises MediaFailed
// with the reason.
using System.Media;

namespace Windows.Media.Core
{
    public sealed class MediaSource
    {
        public Uri Uri { get; private set; } = null!;

        public static MediaSource CreateFromUri(Uri uri) => new() { Uri = uri };
    }
}

namespace Windows.Media.Playback
{
    using Windows.Media.Core;

    public enum MediaPlayerAudioCategory { Other, SoundEffects }

    public sealed class MediaPlaybackCommandManager
    {
        public bool IsEnabled { get; set; } = true;
    }

    public sealed class MediaPlayerFailedEventArgs(string errorMessage) : EventArgs
    {
        public string ErrorMessage { get; } = errorMessage;
    }

    public sealed class MediaPlayer : IDisposable
    {
        public double Volume { get; set; } = 1;
        public bool IsLoopingEnabled { get; set; }
        public MediaPlayerAudioCategory AudioCategory { get; set; }
        public MediaPlaybackCommandManager CommandManager { get; } = new();
        public MediaSource? Source { get; set; }
        public event EventHandler<object>? MediaEnded;
        public event EventHandler<MediaPlayerFailedEventArgs>? MediaFailed;

        public void Play()
        {
            var path = Source?.Uri.LocalPath ?? "";
            Task.Run(() =>
            {
                try
                {
                    if (!path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                        throw new NotSupportedException("формат не поддерживается: " + Path.GetExtension(path));
                    // Без звуковой карты SoundPlayer под Mono не возвращается из PlaySync.
                    if (Environment.OSVersion.Platform == PlatformID.Unix && !Directory.Exists("/dev/snd"))
                        throw new PlatformNotSupportedException("нет звукового устройства");
                    using var player = new SoundPlayer(path);
                    player.PlaySync();
                }
                catch (Exception ex)
                {
                    MediaFailed?.Invoke(this, new MediaPlayerFailedEventArgs(ex.Message));
                    return;
                }
                MediaEnded?.Invoke(this, EventArgs.Empty);
            });
        }

        public void Dispose() { }
    }
}
