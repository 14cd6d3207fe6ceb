/*
 * Builds a subscription's whole Library either from an Xtream server, category and item lists per
 * kind, or by streaming an M3U link or file and parsing it line by line. The Xtream path tolerates
 * some kinds failing and returns a warning, and fails only when all of them fail. The M3U parse
 * carries the attributes of the last #EXTINF over to the next address line, sorts entries into
 * live, movie or series by their URL path, and groups series episodes under a show by the name
 * before their SxxEyy code. TestAsync reuses the same paths and returns a one-line summary.
 */
using System.IO;
using System.Text.RegularExpressions;
using Iptv.Infrastructure;
using Iptv.Models;

namespace Iptv.Services;

/// <summary>What a load gave: the list, the account (Xtream), and a warning when the list came only in part.</summary>
public sealed record LoadResult(Library Library, AccountInfo? Account, string? Warning);

/// <summary>Fetches a subscription's whole list: from the Xtream API, or an M3U link or file.</summary>
public static partial class PlaylistLoader
{
    /// <summary>
    /// The order here sets the fetch and progress order, and its length is compared with the
    /// failure count to tell partial failure from total failure.
    /// </summary>
    private static readonly (ContentKind Kind, string Word)[] Kinds =
        [(ContentKind.Live, "kanaler"), (ContentKind.Movie, "filmer"), (ContentKind.Series, "serier")];

    public static Task<LoadResult> LoadAsync(Subscription sub, IProgress<string> progress, CancellationToken ct) =>
        sub.Type == SourceType.Xtream ? LoadXtreamAsync(sub, progress, ct) : LoadM3uAsync(sub, progress, ct);

    /// <summary>Tries the subscription and says what was found; throws with the reason when it fails.</summary>
    public static async Task<string> TestAsync(Subscription sub, CancellationToken ct)
    {
        if (sub.Type == SourceType.Xtream)
        {
            // For Xtream only the account is fetched, not the lists. The connection part appears
            // only when the server gives a maximum, with active connections shown as 0 when
            // unknown.
            var a = await new XtreamClient(sub.Server, sub.Username, sub.Password).GetAccountAsync(ct);
            var connections = a.MaxConnections is { } max ? $" · Anslutningar: {a.ActiveConnections ?? 0} av {max}" : "";
            return $"Inloggningen fungerar. Status: {a.Status ?? "okänd"} · {Format.Expiry(a.ExpiresAt).Text}{connections}";
        }
        // For M3U the test is a full load whose progress is discarded.
        var lib = (await LoadM3uAsync(sub, new Progress<string>(), ct)).Library;
        return $"Spellistan hittades: {Format.Count(lib.Live.Count)} kanaler, {Format.Count(lib.Movies.Count)} filmer och {Format.Count(lib.Series.Count)} serier.";
    }

    private static async Task<LoadResult> LoadXtreamAsync(Subscription sub, IProgress<string> progress, CancellationToken ct)
    {
        var client = new XtreamClient(sub.Server, sub.Username, sub.Password);
        progress.Report("Loggar in …");
        var account = await client.GetAccountAsync(ct);
        var lib = new Library { SubscriptionId = sub.Id, UpdatedAt = DateTime.Now };
        var failed = new List<string>();
        Exception? last = null;
        // Each kind is fetched on its own: a failure is logged and recorded, and the next kind is
        // still tried. The exception filter lets a cancellation escape instead of counting it as a
        // partial failure.
        foreach (var (kind, word) in Kinds)
        {
            progress.Report($"Hämtar {word} …");
            try
            {
                // Categories are added before items are fetched, so a kind whose item request
                // fails keeps its categories.
                lib.CategoriesOf(kind).AddRange(await client.GetCategoriesAsync(kind, ct));
                lib.ItemsOf(kind).AddRange(await client.GetItemsAsync(kind, ct));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log.Info($"Kunde inte hämta {word}: {ex.Message}");
                failed.Add(word);
                last = ex;
            }
        }
        // Rethrows the exception of the last kind that failed.
        if (failed.Count == Kinds.Length)
            throw last!;                                        // nothing came: a failure, not a part
        // For example, movies and series failing gives "filmer och serier kunde inte hämtas".
        var warning = failed.Count == 0 ? null
            : $"Listan kom bara delvis: {string.Join(" och ", failed)} kunde inte hämtas.";
        return new LoadResult(lib, account, warning);
    }

    // ---- M3U -----------------------------------------------------------------------------

    [GeneratedRegex(@"([\w-]+)=""([^""]*)""")]
    private static partial Regex AttributeRegex();

    /// <summary>
    /// In "Show - S01E02 - Pilot" the match is " - S01E02 - ", with season "01" and episode "02".
    /// The leading \b means "ShowS01E02" is not matched.
    /// </summary>
    [GeneratedRegex(@"\s*[-–|:]?\s*\b[Ss](\d{1,2})\s*[Ee](\d{1,4})\b\s*[-–|:]?\s*")]
    private static partial Regex EpisodeCodeRegex();

    private static async Task<LoadResult> LoadM3uAsync(Subscription sub, IProgress<string> progress, CancellationToken ct)
    {
        var url = sub.M3uUrl.Trim();
        progress.Report("Hämtar spellistan …");
        // Only an absolute http or https address goes to the network. Anything else is opened as a
        // file: a file URI by its local path, otherwise the text itself as a path.
        var isHttp = Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
        // Headers-read lets the body stream line by line instead of being buffered whole.
        using var response = isHttp ? await Http.Client.GetAsync(uri, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct) : null;
        response?.EnsureSuccessStatusCode();
        using var reader = new StreamReader(response != null
            ? await response.Content.ReadAsStreamAsync(ct)
            : File.OpenRead(uri is { IsFile: true } ? uri.LocalPath : url));

        var lib = new Library { SubscriptionId = sub.Id, UpdatedAt = DateTime.Now };
        var shows = new Dictionary<string, MediaItem>();
        var groups = new HashSet<(ContentKind, string)>();
        bool header = false;
        int count = 0;
        Dictionary<string, string>? attributes = null;
        string name = "";
        while (await reader.ReadLineAsync(ct) is { } raw)
        {
            var line = raw.Trim();
            if (line.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
                header = true;
            else if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
                (attributes, name) = ParseInfo(line);
            else if (line.Length > 0 && line[0] != '#' && attributes != null)
            {
                // An address counts only when an #EXTINF came before it. Clearing the attributes
                // skips a second address line with no #EXTINF of its own.
                Add(lib, shows, groups, attributes, name, line);
                attributes = null;
                // Progress is reported every 5000 entries.
                if (++count % 5000 == 0)
                    progress.Report($"Läser spellistan … {Format.Count(count)} poster");
            }
        }
        // A list without a header is accepted if it produced entries. A header with no entries
        // gives an empty Library.
        if (!header && lib.IsEmpty)
            throw new InvalidDataException("Svaret är inte en M3U-spellista.");
        return new LoadResult(lib, null, null);
    }

    /// <summary>The attributes of an #EXTINF line and the name after the comma.</summary>
    private static (Dictionary<string, string>, string) ParseInfo(string line)
    {
        // Attribute keys are compared ignoring case. A repeated key keeps its last value.
        var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in AttributeRegex().Matches(line))
            attributes[m.Groups[1].Value] = m.Groups[2].Value;
        // The name follows the first comma that is not inside quotes.
        bool quoted = false;
        // In #EXTINF:-1 group-title="A, B",Kanal 1 the quoted comma is passed over, so the name is
        // "Kanal 1". With no unquoted comma the name is "".
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == ',' && !quoted)
                return (attributes, line[(i + 1)..].Trim());
        }
        return (attributes, "");
    }

    private static void Add(Library lib, Dictionary<string, MediaItem> shows, HashSet<(ContentKind, string)> groups,
        Dictionary<string, string> a, string name, string url)
    {
        // An empty name after the comma falls back to tvg-name.
        if (name.Length == 0)
            name = a.GetValueOrDefault("tvg-name") ?? "";
        // A relative or unparsable address is searched as it stands. "/movie/" makes a movie,
        // "/series/" makes a series, and everything else is live.
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
        var kind = path.Contains("/movie/", StringComparison.OrdinalIgnoreCase) ? ContentKind.Movie
            : path.Contains("/series/", StringComparison.OrdinalIgnoreCase) ? ContentKind.Series : ContentKind.Live;
        var group = a.GetValueOrDefault("group-title")?.Trim() ?? "";
        // Categories are unique per kind and group title, which serves as both id and name. The
        // same title under two kinds gives two categories, and entries without a group get
        // CategoryId "".
        if (group.Length > 0 && groups.Add((kind, group)))
            lib.CategoriesOf(kind).Add(new Category { Id = group, Name = group, Country = Countries.Detect(group) });

        var file = Path.GetFileNameWithoutExtension(path);
        // ".../12345.ts" gives id "12345" and extension "ts". A non-numeric file name uses the
        // whole URL as the id.
        var id = file.Length > 0 && file.All(char.IsDigit) ? file : url;   // Xtream links end in the stream id
        var extension = Path.GetExtension(path).TrimStart('.');
        var logo = a.GetValueOrDefault("tvg-logo") ?? "";

        if (kind != ContentKind.Series)
        {
            // Num is the item's 1-based position in its kind's list.
            lib.ItemsOf(kind).Add(new MediaItem
            {
                Id = id, Name = name, CategoryId = group, Kind = kind, Logo = logo, Url = url, Extension = extension,
                Num = lib.ItemsOf(kind).Count + 1,
                EpgId = kind == ContentKind.Live ? a.GetValueOrDefault("tvg-id") : null,
                Year = kind == ContentKind.Movie ? TextParse.YearFromName(name) : null,
            });
            return;
        }

        // An episode: the name without its SxxEyy part is the show.
        var code = EpisodeCodeRegex().Match(name);
        // With no code, or with the code at the very start, the whole name is the show. So "S01E02
        // Pilot" makes a show "S01E02 Pilot" whose episode title is "Pilot".
        var show = code.Success && code.Index > 0 ? name[..code.Index].Trim() : name;
        var rest = code.Success ? name[(code.Index + code.Length)..].Trim() : "";
        // Shows are matched by exact, case-sensitive name, and that name is also the series id.
        if (!shows.TryGetValue(show, out var series))
        {
            shows[show] = series = new MediaItem
            {
                Id = show, Name = show, CategoryId = group, Kind = ContentKind.Series, Logo = logo,
                Num = lib.Series.Count + 1, Year = TextParse.YearFromName(show),
            };
            lib.Series.Add(series);
        }
        // Without a code the episode goes in season 1, numbered one past the show's current
        // episode count, titled "Avsnitt n".
        var number = code.Success ? int.Parse(code.Groups[2].Value) : series.Episodes.Count + 1;
        series.Episodes.Add(new Episode
        {
            Id = id,
            Season = code.Success ? int.Parse(code.Groups[1].Value) : 1,
            Number = number,
            Title = rest.Length > 0 ? rest : $"Avsnitt {number}",
            Image = logo.Length > 0 ? logo : null,
            Extension = extension,
            Url = url,
        });
    }
}
