/*
 * Builds the filtered and sorted views of a media library: country choices and the default
 * country, the categories and items in a country, resume lists, year facets and sort orders. It
 * reads favourite countries and settings from the shared AppState.Current. Categories turns a
 * country key into category ids plus an allow-uncategorised flag, which InCountry uses to select
 * items. FilterYear and Sort then narrow and order items, using options built by YearOptions and
 * SortOptions.
 */
using System.Globalization;
using Iptv.Models;

namespace Iptv.Services;

public static class LibraryQuery
{
    /// <summary>
    /// Shared Swedish-culture comparer for Matches. IgnoreNonSpace drops diacritics, and an empty
    /// query matches any text.
    /// </summary>
    private static readonly CompareInfo Compare = CultureInfo.GetCultureInfo("sv-SE").CompareInfo;

    /// Accent- och skiftlägesokänslig delsträngsmatchning.
    public static bool Matches(string text, string query) =>
        query.Length == 0 || Compare.IndexOf(text, query,
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    /// Landslistan: alla länder med innehåll, favoritländer först.
    public static List<CountryOption> CountryOptions(Library lib, ContentKind kind)
    {
        var state = AppState.Current;
        // Categories with no country are grouped under Countries.Other. The ordering puts
        // favourite countries first, then every real country before Other, then larger category
        // counts first.
        var counts = lib.CategoriesOf(kind)
            .GroupBy(c => c.Country ?? Countries.Other)
            .Select(g => (Key: g.Key, Count: g.Count()))
            .OrderByDescending(x => state.IsFavoriteCountry(x.Key))
            .ThenByDescending(x => x.Key != Countries.Other)
            .ThenByDescending(x => x.Count)
            .ToList();
        var options = new List<CountryOption> { new(CountryOption.All, "Alla länder") };
        // The favourites entry only appears once at least one favourite country is configured.
        if (state.Settings.FavoriteCountries.Count > 0)
            options.Add(new(CountryOption.Favorites, "★ Mina favoritländer"));
        foreach (var (key, _) in counts)
        {
            string label = state.IsFavoriteCountry(key) ? "★ " : "";
            options.Add(new(key, label + Countries.DisplayName(key)));
        }
        return options;
    }

    /// "Lås till favoritländer" skymmer allt annat; finns inget innehåll i
    /// favoritländerna vore lådan tom – då visas allt i stället.
    public static string DefaultCountry(Library lib, ContentKind kind)
    {
        var state = AppState.Current;
        var s = state.Settings;
        // Falls back to All when the lock setting is off or no favourites exist.
        if (!s.OnlyFavoriteCountries || s.FavoriteCountries.Count == 0) return CountryOption.All;
        var favCats = lib.CategoriesOf(kind)
            .Where(c => state.IsFavoriteCountry(c.Country))
            .Select(c => c.Id).ToHashSet();
        // Favourites is chosen only if some item of this kind sits in a favourite-country
        // category. Favourite categories that hold no items still give All.
        return favCats.Count > 0 && lib.ItemsOf(kind).Any(i => favCats.Contains(i.CategoryId))
            ? CountryOption.Favorites : CountryOption.All;
    }

    /// <summary>
    /// Favourites also admits categories with no country. Other matches only a null country, and
    /// any other key compares the country code case-insensitively.
    /// </summary>
    public static bool CategoryInCountry(Category c, string countryKey) =>
        countryKey switch
        {
            CountryOption.All => true,
            CountryOption.Favorites => c.Country == null || AppState.Current.IsFavoriteCountry(c.Country),
            Countries.Other => c.Country == null,
            _ => string.Equals(c.Country, countryKey, StringComparison.OrdinalIgnoreCase),
        };

    /// Kategorierna för valt land. Vid "Alla länder" och "Mina favoritländer"
    /// kommer favoritländernas kategorier först.
    public static (List<Category> Categories, HashSet<string> Ids, bool AllowUncat)
        Categories(Library lib, ContentKind kind, string countryKey)
    {
        var state = AppState.Current;
        var cats = lib.CategoriesOf(kind).Where(c => CategoryInCountry(c, countryKey)).ToList();
        // OrderByDescending is stable, so favourite and non-favourite categories each keep their
        // library order.
        if (countryKey == CountryOption.Favorites || countryKey == CountryOption.All)
            cats = cats.OrderByDescending(c => state.IsFavoriteCountry(c.Country)).ToList();
        // AllowUncat is true for All, Other and Favorites. It tells InCountry to keep items whose
        // category id is not a known category.
        return (cats, cats.Select(c => c.Id).ToHashSet(),
            countryKey is CountryOption.All or Countries.Other or CountryOption.Favorites);
    }

    /// Filmer/serier i valt land. Landet bestäms av kategorin; innehåll utan
    /// känd kategori tas med för "Alla länder", "Okänt land" och favoritländerna.
    public static IEnumerable<MediaItem> InCountry(Library lib, ContentKind kind, string countryKey)
    {
        // All short-circuits and returns every item of the kind unfiltered.
        if (countryKey == CountryOption.All) return lib.ItemsOf(kind);
        var (_, ids, allowUncat) = Categories(lib, kind, countryKey);
        // Contains every category id of this kind regardless of country, so an item counts as
        // uncategorised only when its id matches none of them.
        var known = lib.CategoriesOf(kind).Select(c => c.Id).ToHashSet();
        return lib.ItemsOf(kind).Where(i => ids.Contains(i.CategoryId)
            || (allowUncat && !known.Contains(i.CategoryId)));
    }

    /// "Fortsätt kolla": filmer med sparad position och serier med minst ett
    /// påbörjat avsnitt, senast sedda först.
    public static List<MediaItem> InProgress(Library lib, ContentKind kind)
    {
        // Progress last updated more than 120 days ago, measured in local time, is left out.
        var limit = DateTime.Now.AddDays(-120);
        if (kind == ContentKind.Movie)
            return lib.Movies
                .Select(m => (Item: m, P: WatchProgress.Get(WatchProgress.MovieKey(m))))
                .Where(x => x.P is { CanResume: true, UpdatedAt: var u } && u > limit)
                .OrderByDescending(x => x.P.UpdatedAt).Select(x => x.Item).ToList();
        if (kind == ContentKind.Series)
            return lib.Series
                .Select(m => (Item: m, P: WatchProgress.Get(WatchProgress.SeriesKey(m))))
                .Where(x => x.P is { EpisodeId: not null } p && p.UpdatedAt > limit)
                .OrderByDescending(x => x.P.UpdatedAt).Select(x => x.Item).ToList();
        // Any other kind gives an empty list.
        return [];
    }

    /// Årtal-facetten. "Äldre än 1960" för de sällsynta äldre titlarna.
    public static List<YearOption> YearOptions()
    {
        int current = DateTime.Today.Year;
        var opts = new List<YearOption> { new("all", "Alla år", 0, 9999) };
        // De sex senaste årtalen ett och ett – ofta är man ute efter årets.
        for (int y = current; y >= current - 5; y--)
            opts.Add(new(y.ToString(), y.ToString(), y, y));
        // Example for 2025: the years 2025 to 2020 are listed singly. Then decade = 2019 / 10 * 10
        // = 2010, giving 2010–2019, followed by the 2000s down to the 1960s.
        int decade = (current - 6) / 10 * 10;
        opts.Add(new($"{decade}s", $"{decade}–{current - 6}", decade, current - 6));
        for (int d = decade - 10; d >= 1960; d -= 10)
            opts.Add(new($"{d}s", $"{d}-talet", d, d + 9));
        opts.Add(new("old", "Äldre än 1960", 0, 1959));
        opts.Add(new("none", "Utan årtal", -1, -1));
        return opts;
    }

    /// <summary>
    /// A null option or "all" keeps everything, and "none" keeps only items without a year. Other
    /// options use an inclusive From–To range that excludes items without a year.
    /// </summary>
    public static IEnumerable<MediaItem> FilterYear(IEnumerable<MediaItem> items, YearOption y) =>
        y?.Key switch
        {
            "all" or null => items,
            "none" => items.Where(i => i.Year == null),
            _ => items.Where(i => i.Year is int yr && yr >= y.From && yr <= y.To),
        };

    /// <summary>
    /// Unknown keys, including "added", sort by Added with the newest first. Missing years sort
    /// last in both year orders, and ties fall back to Title with the default comparer, not the
    /// Swedish one.
    /// </summary>
    public static IEnumerable<MediaItem> Sort(IEnumerable<MediaItem> items, string key) =>
        key switch
        {
            "title" => items.OrderBy(i => i.Title, StringComparer.Create(
                CultureInfo.GetCultureInfo("sv-SE"), ignoreCase: true)),
            "year-desc" => items.OrderByDescending(i => i.Year ?? int.MinValue).ThenBy(i => i.Title),
            "year-asc" => items.OrderBy(i => i.Year ?? int.MaxValue).ThenBy(i => i.Title),
            "rating" => items.OrderByDescending(i => i.Rating ?? -1).ThenBy(i => i.Title),
            _ => items.OrderByDescending(i => i.Added),
        };

    /// <summary>
    /// Each key must match a case in Sort. An unmatched key silently falls back to the Added order.
    /// </summary>
    public static readonly SortOption[] SortOptions =
    [
        new("added", "Senast tillagda"),
        new("title", "Titel A–Ö"),
        new("year-desc", "År – nyast först"),
        new("year-asc", "År – äldst först"),
        new("rating", "Högst betyg"),
    ];
}
