/*
 * Tests how AppState loads subscriptions through PlaylistLoader, XtreamClient and EpgService
 * against the local Xtream test server. It covers adding an account or an M3u link or file, errors
 * that keep the earlier list, the connection test, the guide, details, address parsing, favourite
 * channels and countries, and removal. Expected counts are read from the server's Catalog, so they
 * follow whatever it serves. Each test resets the shared AppState.Current and its files through
 * Fresh or StartWith.
 */
using System.IO;
using System.Net.Http;
using Iptv.Models;
using Iptv.Services;

namespace Iptv.Tests;

public class ProviderTests
{
    /// <summary>
    /// The data the test server serves, used as the expected answer.
    /// </summary>
    private static XtreamServer.Catalog Catalog => TestSetup.Server.Catalog;

    [Fact]
    public async Task An_added_Xtream_account_becomes_active_and_loads_its_lists()
    {
        var state = TestSetup.Fresh();
        var sub = TestSetup.Xtream();

        // AddAsync is expected to both make the subscription active and load its lists before it
        // returns.
        await state.AddAsync(sub);

        Assert.Same(sub, state.Active);
        Assert.False(state.StatusIsError, state.Status);
        var lib = state.Library;
        Assert.Equal(Catalog.Channels.Count, lib.Live.Count);
        Assert.Equal(Catalog.Movies.Count, lib.Movies.Count);
        Assert.Equal(Catalog.Series.Count, lib.Series.Count);
        // The order of LiveCategories is checked along with their countries, so a change in how
        // categories are sorted breaks this line.
        Assert.Equal(["SE", "SE", "UK"], lib.LiveCategories.Select(c => c.Country));
        Assert.Equal("Sport", lib.LiveCategories[0].DisplayName);
        Assert.Equal("svt1.se", lib.Live[0].EpgId);
        Assert.Equal(2019, lib.Movies.Single(m => m.Id == "203").Year);         // the year only in the name
        Assert.Equal(Catalog.Account.MaxConnections, sub.Account!.MaxConnections);
        // Only the date is compared, because the test knows the expiry just as a number of days
        // from today.
        Assert.Equal(DateTime.Today.AddDays(Catalog.Account.ExpiresInDays), sub.Account.ExpiresAt!.Value.Date);
        Assert.Null(sub.LastError);
    }

    [Fact]
    public async Task An_M3u_link_and_an_M3u_file_load_the_same_kinds_with_episodes_under_their_shows()
    {
        // A unique temp name keeps runs apart, and filling the file from the same link gives both
        // sources identical content.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".m3u");
        using (var http = new HttpClient())
            await File.WriteAllTextAsync(file, await http.GetStringAsync(TestSetup.M3uLink));

        // The same checks run for the link and the local path, so both ways of loading an M3u list
        // must give equal results.
        foreach (var link in new[] { TestSetup.M3uLink, file })
        {
            var state = TestSetup.Fresh();
            await state.AddAsync(TestSetup.M3u(link));

            Assert.False(state.StatusIsError, state.Status);
            var lib = state.Library;
            Assert.Equal(Catalog.Channels.Count, lib.Live.Count);
            Assert.Equal(Catalog.Movies.Count, lib.Movies.Count);
            Assert.Equal(Catalog.Series.Count, lib.Series.Count);
            var doctor = lib.Series.Single(s => s.Title == "Skärgårdsdoktorn");
            // Episodes are expected under their show, ordered by season and then by number.
            Assert.Equal([(1, 1), (1, 2), (1, 3), (2, 1), (2, 2)], doctor.Episodes.Select(e => (e.Season, e.Number)));
            Assert.Equal("SE", lib.SeriesCategories.Single(c => c.Id == doctor.CategoryId).Country);
            Assert.Equal(2021, lib.Movies.Single(m => m.Id == "201").Year);
        }
        File.Delete(file);
    }

    [Fact]
    public async Task A_dead_server_and_a_refused_login_are_shown_while_the_earlier_list_stays()
    {
        var state = TestSetup.Fresh();
        // DeadServer frees a loopback port it has just opened, so the connection is refused at
        // once instead of timing out.
        var sub = TestSetup.Xtream(server: TestSetup.DeadServer());

        await state.AddAsync(sub);
        Assert.True(state.StatusIsError);
        Assert.Equal("Servern går inte att nå.", sub.LastError);
        // Status is a fixed prefix followed by LastError, so the two must change together.
        Assert.Equal("Kunde inte hämta listan: " + sub.LastError, state.Status);

        // Pointing the same subscription at the working server and calling UpdatedAsync is
        // expected to clear the error.
        sub.Server = TestSetup.Server.BaseUrl;
        await state.UpdatedAsync(sub);
        Assert.False(state.StatusIsError);
        Assert.Null(sub.LastError);
        // This reference is kept to prove below that a failed refresh leaves the very same Library
        // object in place.
        var loaded = state.Library;

        sub.Password = "fel";
        await state.UpdatedAsync(sub);
        Assert.True(state.StatusIsError);
        Assert.Contains("nekades", sub.LastError);
        // With a list already loaded, the message says the saved list is being shown, unlike the
        // first failure above.
        Assert.Equal("Kunde inte uppdatera – visar sparad lista. " + sub.LastError, state.Status);
        Assert.Same(loaded, state.Library);
    }

    [Fact]
    public async Task The_connection_test_says_what_it_found_or_throws()
    {
        // TestAsync returns a text describing what it found. Here the account status and the
        // connection limit must appear in it.
        var account = await PlaylistLoader.TestAsync(TestSetup.Xtream(), default);
        Assert.Contains("Active", account);
        Assert.Contains($"av {Catalog.Account.MaxConnections}", account);

        var list = await PlaylistLoader.TestAsync(TestSetup.M3u(TestSetup.M3uLink), default);
        Assert.Contains($"{Catalog.Channels.Count} kanaler", list);

        // Failures come back as exceptions, and Http.Describe turns them into the text shown to
        // the user.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => PlaylistLoader.TestAsync(TestSetup.Xtream("fel"), default));
        Assert.Contains("nekades", Http.Describe(refused));
        // ThrowsAnyAsync also accepts subclasses of IOException, such as FileNotFoundException,
        // for a path that does not exist.
        var missing = await Assert.ThrowsAnyAsync<IOException>(() => PlaylistLoader.TestAsync(TestSetup.M3u("/finns/inte.m3u"), default));
        Assert.Equal("Filen finns inte.", Http.Describe(missing));
    }

    [Fact]
    public async Task The_guide_gives_the_current_programme_for_Xtream_and_an_Xtream_M3u_link()
    {
        // An Xtream account and an M3u link in the get.php form are both expected to have a guide.
        // A plain file path is not.
        foreach (var sub in new[] { TestSetup.Xtream(), TestSetup.M3u(TestSetup.M3uLink) })
        {
            var state = TestSetup.StartWith(sub);
            await state.StartupAsync();
            var channel = state.Library.Live.Single(c => c.Id == "101");

            Assert.True(EpgService.IsAvailable(state.Active));
            // The first programme returned must be the one on air now.
            var now = (await EpgService.GetAsync(state.Active!, channel)).First();

            // InRange is inclusive, so a programme starting or ending exactly now still passes.
            Assert.InRange(DateTime.Now, now.Start, now.End);
            Assert.Contains(now.Title, Catalog.Channels[0].Programmes);
            Assert.StartsWith("Avsnitt om", now.Description);
        }
        Assert.False(EpgService.IsAvailable(TestSetup.M3u("/tmp/lista.m3u")));
    }

    [Fact]
    public async Task Movie_and_series_details_come_from_the_provider_or_the_list()
    {
        var movie = Catalog.Movies[0];
        // XtreamClient is called directly, without AppState, so the movie info fields are compared
        // one by one with the catalog.
        var info = await new XtreamClient(TestSetup.Server.BaseUrl, TestSetup.User, TestSetup.Pass).GetMovieInfoAsync(movie.Id.ToString());
        Assert.Equal((movie.Plot, movie.Director, movie.Cast, movie.Duration), (info.Plot, info.Director, info.Cast, info.Duration));
        Assert.Equal(movie.Year, info.Year);

        var state = TestSetup.StartWith(TestSetup.Xtream());
        await state.StartupAsync();
        // For Xtream, details arrive with episodes grouped into numbered seasons.
        var xtream = await state.GetSeriesDetailsAsync(state.Library.Series.Single(s => s.Id == "301"));
        Assert.Equal([1, 2], xtream.Seasons.Select(s => s.Number));
        Assert.Equal(["3011", "3012", "3013"], xtream.Seasons[0].Episodes.Select(e => e.Id));
        Assert.Equal(Catalog.Series[0].Cast, xtream.Item.Cast);

        state = TestSetup.StartWith(TestSetup.M3u(TestSetup.M3uLink));
        await state.StartupAsync();
        var m3u = await state.GetSeriesDetailsAsync(state.Library.Series.Single(s => s.Title == "Skärgårdsdoktorn"));
        // For an M3u list, Seasons stays empty and the details hand back the five episodes already
        // grouped under the show.
        Assert.Empty(m3u.Seasons);
        Assert.Equal(5, m3u.Episodes.Count);
    }

    [Fact]
    public void Server_addresses_and_Xtream_links_are_read_in_the_forms_users_type()
    {
        Assert.Equal("http://tv.example.com:8080", XtreamClient.NormalizeServer("  tv.example.com:8080/ "));
        Assert.Equal("https://tv.example.com", XtreamClient.NormalizeServer("https://tv.example.com/player_api.php?username=a"));
        Assert.Equal("http://tv.example.com", XtreamClient.NormalizeServer("http://tv.example.com/get.php"));
        Assert.Equal("", XtreamClient.NormalizeServer("   "));

        // A link is only accepted in the get.php form with both username and password. The
        // password is URL-decoded, so %40 becomes @.
        Assert.True(XtreamClient.TryParseM3uUrl("http://tv.example.com:8080/get.php?username=anna&password=p%40ss&type=m3u_plus&output=ts",
            out var server, out var user, out var pass));
        Assert.Equal(("http://tv.example.com:8080", "anna", "p@ss"), (server, user, pass));
        Assert.False(XtreamClient.TryParseM3uUrl("http://tv.example.com/lista.m3u", out _, out _, out _));
        Assert.False(XtreamClient.TryParseM3uUrl("http://tv.example.com/get.php?username=anna", out _, out _, out _));
        // A Windows file path ending in get.php is not taken as a link.
        Assert.False(XtreamClient.TryParseM3uUrl(@"C:\listor\get.php", out _, out _, out _));
    }

    [Fact]
    public async Task A_favourite_channel_survives_a_restart_and_a_start_from_the_cache()
    {
        var state = TestSetup.Fresh();
        var sub = TestSetup.Xtream();
        await state.AddAsync(sub);
        // ForCache polls until a cached library for this subscription can be loaded, so the
        // restart below has a cache to start from.
        state.SetFavorite(state.Library.Live.Single(c => c.Id == "102"), true);
        await Wait.ForCache(sub.Id);

        // Load re-reads the saved data as at a restart. The first library raised during
        // StartupAsync is the cached one, caught before the refresh replaces it.
        state.Load();
        Library? cached = null;
        // The ??= operator keeps only the first library raised, so later refreshes do not
        // overwrite it.
        Action shown = () => cached ??= state.Library;
        state.LibraryChanged += shown;
        await state.StartupAsync();
        state.LibraryChanged -= shown;

        Assert.True(cached!.Live.Single(c => c.Id == "102").IsFavorite);
        Assert.Equal(["102"], state.Library.Live.Where(c => c.IsFavorite).Select(c => c.Id));
    }

    [Fact]
    public async Task Favourite_countries_pick_the_default_order_the_list_and_filter_the_items()
    {
        var state = TestSetup.Fresh();
        await state.AddAsync(TestSetup.Xtream());
        // With UK as the only favourite country and the filter on, the default choice depends on
        // whether the kind has any UK items.
        state.SetFavoriteCountry("UK", true);
        state.SetOnlyFavoriteCountries(true);
        var lib = state.Library;
        // This item's category is not in the list, yet it is expected under ★ even though it has
        // no country.
        lib.Live.Add(new MediaItem { Id = "uncat", Name = "Utan kategori", CategoryId = "999" });

        Assert.Equal("★", LibraryQuery.DefaultCountry(lib, ContentKind.Live));
        Assert.Equal("*", LibraryQuery.DefaultCountry(lib, ContentKind.Movie));     // no UK movies: all are shown
        // The key * means all countries and ★ means favourite countries. Favourite countries are
        // listed before the rest.
        Assert.Equal(["*", "★", "UK", "SE"], LibraryQuery.CountryOptions(lib, ContentKind.Live).Select(o => o.Key));
        Assert.Equal(["105", "106", "uncat"], LibraryQuery.InCountry(lib, ContentKind.Live, "★").Select(i => i.Id));
        Assert.Equal(["101", "102", "103", "104"], LibraryQuery.InCountry(lib, ContentKind.Live, "SE").Select(i => i.Id));
    }

    [Fact]
    public async Task Removing_the_active_subscription_deletes_its_data_and_makes_the_next_active()
    {
        var state = TestSetup.Fresh();
        var first = TestSetup.Xtream();
        var next = TestSetup.M3u(TestSetup.M3uLink);
        await state.AddAsync(first);
        await state.AddAsync(next);
        state.SetFavorite(state.Library.Live[0], true);
        await Wait.ForCache(first.Id);

        // Remove is expected to drop the favourites and the cache of the removed subscription and
        // make the next one active. Its library arrives in the background, hence the Wait.Until
        // below.
        state.Remove(first);

        Assert.Same(next, state.Active);
        Assert.False(state.Settings.Favorites.ContainsKey(first.Id));
        Assert.Null(await LibraryCache.LoadAsync(first.Id));
        await Wait.Until(() => Task.FromResult(state.Library.SubscriptionId == next.Id && state.Library.Live.Count > 0));
    }
}
