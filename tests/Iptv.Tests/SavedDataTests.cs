/*
 * Tests what survives a restart: subscriptions in the data file with their secrets encrypted, the
 * cached list shown before a refresh, WatchProgress positions and finished marks, and remembered
 * subtitle choices. WatchProgress is used through a static import and keeps its entries in a
 * static field. After Commit writes the entries out, a restart is imitated by clearing that field
 * with reflection.
 */
using System.IO;
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;
using static Iptv.Services.WatchProgress;

namespace Iptv.Tests;

public class SavedDataTests
{
    [Fact]
    public async Task Subscriptions_come_back_after_a_restart_with_their_secrets_encrypted()
    {
        var state = TestSetup.Fresh();
        await state.AddAsync(TestSetup.Xtream());
        await state.AddAsync(TestSetup.M3u(TestSetup.M3uLink));

        // Load reads the data file again, so the values below must survive both a write and a
        // read.
        state.Load();

        Assert.Equal(TestSetup.Pass, state.Subscriptions[0].Password);
        Assert.Equal(TestSetup.M3uLink, state.Subscriptions[1].M3uUrl);
        var file = File.ReadAllText(AppPaths.DataFile);
        // Neither the password nor the M3u link, whose query holds the login, may appear as plain
        // text in the file.
        Assert.DoesNotContain(TestSetup.Pass, file);
        Assert.DoesNotContain("get.php", file);
        // A PasswordProtected value that cannot be decrypted is expected to give an empty password
        // rather than throw.
        Assert.Equal("", new Subscription { PasswordProtected = "aW92OZNmlpguxQVdFDB=" }.Password);
    }

    [Fact]
    public async Task Start_shows_the_cached_list_and_then_refreshes_it()
    {
        var sub = TestSetup.Xtream();
        var state = TestSetup.StartWith(sub);
        // A cache saved three hours earlier with a single channel lets the test tell the cached
        // list apart from the refreshed one.
        await LibraryCache.SaveAsync(new Library
        {
            SubscriptionId = sub.Id, UpdatedAt = DateTime.Now.AddHours(-3),
            Live = [new MediaItem { Id = "9", Name = "SE| Sparad kanal" }],
        });
        Library? first = null;
        var statuses = new List<string>();
        Action shown = () => first ??= state.Library;
        System.ComponentModel.PropertyChangedEventHandler status = (_, e) =>
        {
            // Every Status change is recorded, so the first entry is the message shown while the
            // cached list is on screen.
            if (e.PropertyName == nameof(AppState.Status)) statuses.Add(state.Status);
        };
        state.LibraryChanged += shown;
        state.PropertyChanged += status;

        await state.StartupAsync();

        state.LibraryChanged -= shown;
        state.PropertyChanged -= status;
        Assert.Equal("9", Assert.Single(first!.Live).Id);
        Assert.StartsWith("Sparad lista från", statuses[0]);
        Assert.Equal(TestSetup.Server.Catalog.Channels.Count, state.Library.Live.Count);
        Assert.False(state.StatusIsError);
    }

    [Fact]
    public void Progress_resumes_finishes_and_lists_what_is_begun_across_a_restart()
    {
        var half = new MediaItem { Id = "wp-half", Kind = ContentKind.Movie };
        var done = new MediaItem { Id = "wp-done", Kind = ContentKind.Movie };
        var begun = new MediaItem { Id = "wp-begun", Kind = ContentKind.Movie };
        var series = new MediaItem { Id = "wp-series", Kind = ContentKind.Series };
        var episode = new Episode { Id = "wp-e2", Season = 1, Number = 2 };
        var lib = new Library { Movies = [half, done, begun], Series = [series] };

        // Position and duration share a unit. 3,000,000 of 6,000,000 is half, the full 6,000,000
        // counts as finished, and 5,000 is too little to resume from, so ResumePosition returns 0
        // for the last two.
        Report(MovieKey(half), 3_000_000, 6_000_000, null, null);
        Report(MovieKey(done), 6_000_000, 6_000_000, null, null);
        Report(MovieKey(begun), 5_000, 6_000_000, null, null);
        SetCurrentEpisode(series, episode);

        Assert.Equal(3_000_000, ResumePosition(MovieKey(half)));
        Assert.Equal(0.5, Get(MovieKey(half))!.Fraction);
        Assert.True(Get(MovieKey(done))!.Finished);
        Assert.Equal(0, ResumePosition(MovieKey(done)));
        Assert.Equal(0, ResumePosition(MovieKey(begun)));
        // InProgress lists only the half-watched movie, leaving out finished and barely begun
        // ones. A series counts once a current episode has been set for it.
        Assert.Equal([half], LibraryQuery.InProgress(lib, ContentKind.Movie));
        Assert.Equal([series], LibraryQuery.InProgress(lib, ContentKind.Series));

        Commit();
        // The field is found by its name as a string, so renaming _entries in WatchProgress makes
        // this line throw a NullReferenceException at run time.
        typeof(WatchProgress).GetField("_entries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .SetValue(null, null);                              // read again from disk, as after a restart

        Assert.Equal("wp-e2", Get(SeriesKey(series))!.EpisodeId);
        Assert.Equal(3_000_000, ResumePosition(MovieKey(half)));
        // Reset clears the saved position, so ResumePosition falls back to 0.
        Reset(MovieKey(half));
        Assert.Equal(0, ResumePosition(MovieKey(half)));
    }

    [Fact]
    public void A_subtitle_choice_and_off_are_remembered()
    {
        var movie = new MediaItem { Id = "sub-movie", Kind = ContentKind.Movie };
        var series = new MediaItem { Id = "sub-series", Kind = ContentKind.Series };

        SetSubtitle(MovieKey(movie), "Svenska");
        // An empty string records that subtitles were turned off, which is kept apart from null,
        // meaning no choice was saved.
        SetSubtitle(SeriesKey(series), "");

        Assert.Equal("Svenska", GetSubtitle(MovieKey(movie)));
        Assert.Equal("", GetSubtitle(SeriesKey(series)));
        Assert.Null(GetSubtitle(MovieKey(new MediaItem { Id = "sub-none" })));
    }
}
