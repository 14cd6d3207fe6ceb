using Iptv.Models;
using LibVLCSharp.Shared;

namespace Iptv.Services;

/// <summary>
/// One LibVLC and one MediaPlayer for the whole program. Calls to the player are queued and run
/// one after another away from the UI thread (LibVLC must not be called from its own events).
/// </summary>
public static class Playback
{
    private static readonly object Gate = new();
    private static LibVLC? _vlc;
    private static MediaPlayer? _player;
    private static Task _queue = Task.CompletedTask;

    public static bool IsReady => _player != null;

    public static MediaPlayer Player => _player ?? throw new InvalidOperationException("Spelaren är inte startad.");

    /// <summary>Starts LibVLC off the UI thread; throws when it can't start.</summary>
    public static Task InitializeAsync() => Task.Run(() =>
    {
        lock (Gate)
        {
            if (_player != null)
                return;
            Core.Initialize();
            _vlc = new LibVLC("--no-video-title-show");
            _player = new MediaPlayer(_vlc);
            ApplySettings();
        }
    });

    /// <summary>Plays the address with the buffer, hardware decoding and User-Agent of the settings.</summary>
    public static void Play(string url, bool live)
    {
        var options = new List<string> { ":http-user-agent=" + Http.UserAgent };
        if (live)
            options.Add(":http-reconnect");                 // a live stream that drops is picked up again
        Run(mp =>
        {
            ApplySettings();
            using var media = new Media(_vlc!, url, FromType.FromLocation, options.ToArray());
            mp.Play(media);
        });
    }

    /// <summary>Runs the action on the player, in order, away from the UI thread.</summary>
    public static void Run(Action<MediaPlayer> action)
    {
        if (_player is not { } player)
            return;
        lock (Gate)
            _queue = _queue.ContinueWith(_ =>
            {
                try { action(player); }
                catch (Exception ex) { Log.Info("VLC: " + ex.Message); }
            }, TaskScheduler.Default);
    }

    public static void Stop() => Run(mp => mp.Stop());

    /// <summary>The settings' buffer and hardware decoding, for what is played from now on.</summary>
    public static void ApplySettings()
    {
        if (_player is not { } player)
            return;
        var s = AppState.Current.Settings;
        player.EnableHardwareDecoding = s.HardwareDecoding;
        player.NetworkCaching = player.FileCaching = (uint)Math.Max(0, s.NetworkCachingMs);
    }

    /// <summary>The stream address of a channel or movie: its own URL (M3U), or built as the Xtream
    /// server of the active subscription serves it. "" when none can be built.</summary>
    public static string UrlFor(MediaItem item)
    {
        if (!string.IsNullOrEmpty(item.Url))
            return item.Url;
        return item.Kind switch
        {
            ContentKind.Live => Xtream("live", item.Id, AppState.Current.Settings.LiveFormat),
            ContentKind.Movie => Xtream("movie", item.Id, item.Extension),
            _ => "",
        };
    }

    public static string UrlFor(Episode episode) =>
        !string.IsNullOrEmpty(episode.Url) ? episode.Url : Xtream("series", episode.Id, episode.Extension);

    private static string Xtream(string kind, string id, string extension) =>
        AppState.Current.Active?.XtreamCredentials() is (var server, var user, var pass)
            ? $"{server}/{kind}/{Uri.EscapeDataString(user)}/{Uri.EscapeDataString(pass)}/{id}.{extension}"
            : "";
}
