/*
 * Talks to an Xtream Codes style server through player_api.php. It builds each request URL from
 * the server, user and password given to the constructor, fetches the JSON through one shared
 * GetAsync and maps the provider's loosely typed records into the program's models. Every public
 * fetch is independent, so no call order is required. Two static helpers turn a pasted M3U link or
 * a typed address into the base server string that the constructor expects.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Iptv.Models;

namespace Iptv.Services;

/// <summary>The provider's Xtream Codes API (player_api.php): the account, categories, lists,
/// details and the short programme guide.</summary>
public sealed class XtreamClient(string server, string user, string pass)
{
    /// <summary>
    /// User and password are escaped, but the action text is appended as is, so callers that add
    /// parameters such as vod_id escape those values themselves. The server is inserted unchanged,
    /// so it should have no trailing slash, which is the form NormalizeServer returns.
    /// </summary>
    private string Api(string? action) =>
        $"{server}/player_api.php?username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(pass)}"
        + (action == null ? "" : "&action=" + action);

    /// <summary>Fetches the JSON and reads it while the document is open. A refused login (auth 0) is an error.</summary>
    private static async Task<T> GetAsync<T>(string url, Func<JsonElement, T> read, CancellationToken ct)
    {
        // ResponseHeadersRead lets the body be streamed straight into the JSON parser instead of
        // being buffered first.
        using var response = await Http.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success status throws here, before any parsing.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        // Only a user_info whose auth reads "0" counts as refused, so list responses, which are
        // arrays, go straight to the reader.
        if (doc.RootElement.Obj("user_info") is { } info && info.Str("auth") == "0")
            throw new HttpRequestException("Inloggningen nekades.", null, HttpStatusCode.Unauthorized);
        // The reader runs while the document is still undisposed, so it must copy values into
        // models and never return JsonElements.
        return read(doc.RootElement);
    }

    /// <summary>
    /// Anything that is not an array, including a default element, yields an empty sequence. An
    /// error object from the server therefore produces an empty list instead of an exception.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : [];

    public Task<AccountInfo> GetAccountAsync(CancellationToken ct) => GetAsync(Api(null), root =>
    {
        // Without a user_info object, the answer is not treated as an account at all.
        var u = root.Obj("user_info") ?? throw new InvalidDataException("Servern svarade inte som en Xtream-server.");
        return new AccountInfo
        {
            Status = u.NonEmpty("status"),
            ExpiresAt = Json.Unix(u.Str("exp_date")),
            IsTrial = u.Str("is_trial") == "1",
            ActiveConnections = u.Int("active_cons"),
            MaxConnections = u.Int("max_connections"),
            CreatedAt = Json.Unix(u.Str("created_at")),
            CheckedAt = DateTime.Now,
        };
    }, ct);

    public Task<List<Category>> GetCategoriesAsync(ContentKind kind, CancellationToken ct)
    {
        // Any kind other than Live or Movie is fetched as series.
        var action = kind switch { ContentKind.Live => "get_live_categories", ContentKind.Movie => "get_vod_categories", _ => "get_series_categories" };
        return GetAsync(Api(action), root => Array(root).Select(c =>
        {
            var name = c.Str("category_name") ?? "";
            return new Category { Id = c.Str("category_id") ?? "", Name = name, Country = Countries.Detect(name) };
        }).ToList(), ct);
    }

    public Task<List<MediaItem>> GetItemsAsync(ContentKind kind, CancellationToken ct)
    {
        var action = kind switch { ContentKind.Live => "get_live_streams", ContentKind.Movie => "get_vod_streams", _ => "get_series" };
        return GetAsync(Api(action), root => Array(root).Select(e =>
        {
            var name = e.Str("name") ?? "";
            var item = new MediaItem
            {
                Id = e.Str(kind == ContentKind.Series ? "series_id" : "stream_id") ?? "",
                Name = name,
                CategoryId = e.Str("category_id") ?? "",
                Kind = kind,
                Logo = e.NonEmpty("stream_icon", "cover") ?? "",
                Num = e.Int("num") ?? 0,
                Added = e.Long(kind == ContentKind.Series ? "last_modified" : "added"),
                Extension = e.Str("container_extension") ?? "",
                Plot = e.NonEmpty("plot"),
                Genre = e.NonEmpty("genre"),
            };
            // Live channels keep only their guide id and skip rating and year.
            if (kind == ContentKind.Live)
            {
                item.EpgId = e.NonEmpty("epg_channel_id");
                return item;
            }
            // A positive rating is used as is. Otherwise the five-point rating is doubled, so
            // rating 0 with rating_5based 3.5 gives 7.
            item.Rating = e.Double("rating") is > 0 and var r ? r : e.Double("rating_5based") * 2;
            // The year is taken from the first source that yields one: the year field, then the
            // name, then the release date text.
            item.Year = TextParse.ValidYear(e.Int("year")) ?? TextParse.YearFromName(name)
                        ?? TextParse.YearFromText(e.NonEmpty("releaseDate", "release_date", "releasedate"));
            return item;
        }).ToList(), ct);
    }

    public Task<MediaDetails> GetMovieInfoAsync(string id, CancellationToken ct = default) =>
        GetAsync(Api("get_vod_info&vod_id=" + Uri.EscapeDataString(id)), root => Details(root.Obj("info")), ct);

    /// <summary>A series' details, with its seasons and their episodes.</summary>
    public Task<MediaDetails> GetSeriesInfoAsync(string id, CancellationToken ct = default) =>
        GetAsync(Api("get_series_info&series_id=" + Uri.EscapeDataString(id)), root =>
        {
            var details = Details(root.Obj("info"));
            // Episodes arrive as an object keyed by season number, and a key that is not a number
            // becomes season 0.
            if (root.Obj("episodes") is { } byNumber)
                foreach (var group in byNumber.EnumerateObject())
                {
                    var season = new Season { Number = int.TryParse(group.Name, out var n) ? n : 0 };
                    foreach (var e in Array(group.Value))
                    {
                        // Episode info may be absent, hence the null-conditional reads below.
                        var info = e.Obj("info");
                        season.Episodes.Add(new Episode
                        {
                            Id = e.Str("id") ?? "",
                            Season = e.Int("season") ?? season.Number,
                            Number = e.Int("episode_num") ?? season.Episodes.Count + 1,
                            Title = e.Str("title") ?? "",
                            Plot = info?.NonEmpty("plot"),
                            Image = info?.NonEmpty("movie_image"),
                            Duration = info?.NonEmpty("duration"),
                            Extension = e.Str("container_extension") ?? "",
                        });
                    }
                    details.Seasons.Add(season);
                }
            // Seasons are sorted because they are added in the response's key order. List.Sort is
            // not stable, so seasons with equal numbers may swap places.
            details.Seasons.Sort((a, b) => a.Number.CompareTo(b.Number));
            return details;
        }, ct);

    private static MediaDetails Details(JsonElement? info)
    {
        // A missing info object gives blank details rather than an error.
        if (info is not { } i)
            return new MediaDetails();
        return new MediaDetails
        {
            Plot = i.NonEmpty("plot", "description"),
            Director = i.NonEmpty("director"),
            Cast = i.NonEmpty("cast", "actors") ?? i.FirstString("cast"),
            Genre = i.NonEmpty("genre"),
            Duration = i.NonEmpty("duration"),
            Rating = i.Double("rating") is > 0 and var r ? r : null,
            Year = TextParse.ValidYear(i.Int("year")) ?? TextParse.YearFromText(i.NonEmpty("releasedate", "releaseDate", "release_date")),
            Cover = i.NonEmpty("movie_image", "cover_big", "cover"),
            Backdrop = i.NonEmpty("backdrop_path") ?? i.FirstString("backdrop_path"),
        };
    }

    /// <summary>Now and next on a channel. Title and description come base64-encoded.</summary>
    public Task<List<EpgEntry>> GetShortEpgAsync(string streamId, int limit, CancellationToken ct) =>
        GetAsync(Api($"get_short_epg&stream_id={Uri.EscapeDataString(streamId)}&limit={limit}"), root =>
            Array(root.TryGetProperty("epg_listings", out var l) ? l : default).Select(e => new EpgEntry
            {
                Title = Base64(e.Str("title")) ?? "",
                Description = Base64(e.Str("description")),
                Start = Json.Unix(e.Str("start_timestamp")) ?? DateTime.MinValue,
                End = Json.Unix(e.Str("stop_timestamp")) ?? DateTime.MinValue,
            }).Where(e => e.End > e.Start).ToList(), ct);

    /// <summary>
    /// Null or empty input gives null. Text that is not valid base64 is returned unchanged, so
    /// titles sent in plain text still show.
    /// </summary>
    private static string? Base64(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(text)); }
        catch (FormatException) { return text; }
    }

    /// <summary>An Xtream M3U link: http(s)://host[:port]/get.php?username=U&amp;password=P&amp;type=m3u_plus…</summary>
    public static bool TryParseM3uUrl(string url, out string server, out string user, out string pass)
    {
        // The outputs are cleared first, so they are empty whenever the URL is rejected.
        server = user = pass = "";
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
            || !uri.AbsolutePath.EndsWith("/get.php", StringComparison.OrdinalIgnoreCase))
            return false;
        // ParseQueryString decodes percent escapes in the username and password.
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        user = query["username"] ?? "";
        pass = query["password"] ?? "";
        server = uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath[..^"/get.php".Length];
        // Server is filled even when this returns false because a credential is missing.
        return user.Length > 0 && pass.Length > 0;
    }

    /// <summary>The server address as typed, made into a base address: "http://" added when no scheme
    /// is given, no trailing slash and no player_api.php or get.php part; "" for blank.</summary>
    public static string NormalizeServer(string text)
    {
        var s = text.Trim();
        if (s.Length == 0)
            return "";
        // The query is cut first, so "host:8080/player_api.php?username=x" becomes
        // "host:8080/player_api.php".
        if (s.IndexOf('?') is >= 0 and var q)
            s = s[..q];
        if (!s.Contains("://"))
            s = "http://" + s;
        s = s.TrimEnd('/');
        foreach (var page in new[] { "/player_api.php", "/get.php" })
            if (s.EndsWith(page, StringComparison.OrdinalIgnoreCase))
                s = s[..^page.Length].TrimEnd('/');
        return s;
    }
}
