/*
 * Tests Playback in two ways: how UrlFor builds a stream address from the active subscription, and
 * how the shared LibVLC player reports a real movie and a missing one. Each test starts from saved
 * data through TestSetup, so UrlFor reads whichever subscription AppState.Current loaded last.
 */
using Iptv.Models;
using Iptv.Services;
using LibVLCSharp.Shared;

namespace Iptv.Tests;

public class PlaybackTests
{
    [Fact]
    public void Stream_addresses_are_built_as_the_Xtream_server_serves_them()
    {
        var state = TestSetup.StartWith(TestSetup.Xtream(server: "http://tv.example.com:8080"));
        var channel = new MediaItem { Id = "101", Kind = ContentKind.Live };
        // The {0} slot takes the path segment for each kind (live, movie or series). The rest
        // holds the test account's server, user name and password.
        const string login = "http://tv.example.com:8080/{0}/demo/demo123/";

        // Live channels take their extension from Settings.LiveFormat, while movies and episodes
        // use their own Extension.
        state.Settings.LiveFormat = "ts";
        Assert.Equal(string.Format(login, "live") + "101.ts", Playback.UrlFor(channel));
        state.Settings.LiveFormat = "m3u8";
        Assert.Equal(string.Format(login, "live") + "101.m3u8", Playback.UrlFor(channel));
        Assert.Equal(string.Format(login, "movie") + "201.mp4",
            Playback.UrlFor(new MediaItem { Id = "201", Kind = ContentKind.Movie, Extension = "mp4" }));
        Assert.Equal(string.Format(login, "series") + "3011.mkv", Playback.UrlFor(new Episode { Id = "3011", Extension = "mkv" }));
        // An item that carries its own Url is played from that address as it stands, with no login
        // added.
        Assert.Equal("http://lista.example/kanal.ts", Playback.UrlFor(new MediaItem { Id = "1", Url = "http://lista.example/kanal.ts" }));

        // With an M3u file as the active subscription there is no Xtream login to build from, so a
        // channel without a Url gets an empty address.
        TestSetup.StartWith(TestSetup.M3u("/tmp/lista.m3u"));
        Assert.Equal("", Playback.UrlFor(channel));
    }

    [Fact]
    public async Task A_movie_plays_to_its_end_and_a_missing_one_ends_in_an_error()
    {
        var state = TestSetup.StartWith(TestSetup.Xtream());
        await state.StartupAsync();
        await Playback.InitializeAsync();
        var player = Playback.Player;
        // Each TaskCompletionSource turns a player event into an awaitable task. TrySetResult is
        // used because an event may fire more than once.
        var playing = new TaskCompletionSource();
        var ended = new TaskCompletionSource();
        var failed = new TaskCompletionSource();
        EventHandler<EventArgs> onPlaying = (_, _) => playing.TrySetResult(),
            onEnd = (_, _) => ended.TrySetResult(),
            onError = (_, _) => failed.TrySetResult();
        player.Playing += onPlaying;
        player.EndReached += onEnd;
        player.EncounteredError += onError;
        try
        {
            var movie = state.Library.Movies[0];
            Playback.Play(Playback.UrlFor(movie), live: false);
            // Each wait fails with a TimeoutException after 30 seconds, so a stalled player fails
            // the test instead of hanging it.
            await playing.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.False(failed.Task.IsCompleted);

            Playback.Play(Playback.UrlFor(new MediaItem { Id = "999999", Kind = ContentKind.Movie, Extension = "mp4" }), live: false);
            await failed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            // The handlers are removed and playback is stopped even when an assertion fails,
            // because the player is shared with other tests.
            player.Playing -= onPlaying;
            player.EndReached -= onEnd;
            player.EncounteredError -= onError;
            Playback.Stop();
        }
    }
}
