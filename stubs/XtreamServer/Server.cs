// Stand-in for an IPTV provider's Xtream Codes server (and the program's update server),
// which can't be had here; it serves a catalogue file of its own.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;

namespace XtreamServer;

public sealed class Server : IDisposable
{
    private sealed record Reply(int Status, string Type, byte[] Body);

    private static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly ConcurrentDictionary<int, byte[]> Tones = new();
    private static readonly TimeZoneInfo Zone = FindZone();
    private static readonly Reply NotFound = new(404, "text/plain", []);
    private const string AnyAdded = "1700000000"; // "added" for items the catalogue has no date for

    private readonly HttpListener _listener;
    private volatile bool _disposed;

    public Catalog Catalog { get; }
    public string BaseUrl { get; }

    private Server(HttpListener listener, string baseUrl, Catalog catalog)
    {
        _listener = listener;
        BaseUrl = baseUrl;
        Catalog = catalog;
        _ = Task.Run(AcceptLoop);
    }

    public static Server Start(int port = 0, string? catalogPath = null)
    {
        var catalog = Catalog.Load(catalogPath ?? Path.Combine(AppContext.BaseDirectory, "catalog.json"));
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add($"http://localhost:{port}/");
        try
        {
            listener.Start();
            return new Server(listener, $"http://127.0.0.1:{port}", catalog);
        }
        catch (HttpListenerException)
        {
            // Windows without a URL reservation only lets ordinary users listen on "localhost".
            listener.Close();
            listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            return new Server(listener, $"http://localhost:{port}", catalog);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _listener.Close();
    }

    private async Task AcceptLoop()
    {
        while (!_disposed)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { continue; } // the loop ends once Dispose has set _disposed
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        try { Send(ctx.Response, Route(ctx.Request)); }
        catch (Exception)
        {
            try { Send(ctx.Response, new Reply(500, "text/plain", [])); } catch (Exception) { }
        }
    }

    private static void Send(HttpListenerResponse res, Reply reply)
    {
        res.StatusCode = reply.Status;
        res.ContentType = reply.Type;
        res.ContentLength64 = reply.Body.Length;
        res.OutputStream.Write(reply.Body);
        res.Close();
    }

    private Reply Route(HttpListenerRequest req)
    {
        var url = req.Url!;
        var path = url.AbsolutePath;
        var q = HttpUtility.ParseQueryString(url.Query);
        var update = Catalog.Update;
        switch (path.ToLowerInvariant())
        {
            case "/player_api.php":
                return PlayerApi(q, url);
            case "/get.php":
                return Playlist(q, url.GetLeftPart(UriPartial.Authority));
            case "/update.json":
                return Json(new
                {
                    version = update.Version,
                    notes = update.Notes,
                    installer = $"installer/IPTV-Player-{update.Version}-setup.exe",
                    sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Installer(update))),
                    page = "notes.html",
                });
            case "/notes.html":
                var html = $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>IPTV Player {Html(update.Version)}</title></head>"
                    + $"<body><pre>{Html(update.Notes)}</pre></body></html>\n";
                return new Reply(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
        }
        if (path.StartsWith("/installer/", StringComparison.Ordinal) && path.Length > "/installer/".Length)
            return new Reply(200, "application/octet-stream", Installer(update));
        return Media(path);
    }

    private static byte[] Installer(UpdateInfo update)
    {
        var body = new byte[update.InstallerSize];
        // A fixed byte pattern, not a real installer. The sha256 in update.json is computed over
        // these same bytes, so a hash check against it passes.
        for (var i = 0; i < body.Length; i++) body[i] = (byte)(i * 7 + 13);
        return body;
    }

    private bool LoggedIn(NameValueCollection q) =>
        q["username"] == Catalog.Account.Username && q["password"] == Catalog.Account.Password;

    private Reply PlayerApi(NameValueCollection q, Uri url)
    {
        if (!LoggedIn(q)) return Json(new { user_info = new { auth = 0 } });
        var c = Catalog;
        var cat = q["category_id"];
        bool InCat(string id) => string.IsNullOrEmpty(cat) || id == cat;
        switch (q["action"])
        {
            case null or "":
                var a = c.Account;
                var now = DateTimeOffset.UtcNow;
                return Json(new
                {
                    user_info = new
                    {
                        username = a.Username, password = a.Password, message = "", auth = 1, status = a.Status,
                        exp_date = Unix(now.AddDays(a.ExpiresInDays)), is_trial = a.IsTrial ? "1" : "0",
                        active_cons = a.ActiveConnections.ToString(Inv), created_at = Unix(now.AddDays(-a.CreatedDaysAgo)),
                        max_connections = a.MaxConnections.ToString(Inv), allowed_output_formats = new[] { "m3u8", "ts" },
                    },
                    server_info = new
                    {
                        url = url.Host, port = url.Port.ToString(Inv), server_protocol = "http",
                        timezone = "Europe/Stockholm", timestamp_now = now.ToUnixTimeSeconds(),
                    },
                });
            case "get_live_categories": return Categories(c.LiveCategories);
            case "get_vod_categories": return Categories(c.MovieCategories);
            case "get_series_categories": return Categories(c.SeriesCategories);
            case "get_live_streams":
                return Json(c.Channels.Where(ch => InCat(ch.CategoryId)).Select((ch, i) => new
                {
                    num = i + 1, name = ch.Name, stream_type = "live", stream_id = ch.Id, stream_icon = "",
                    epg_channel_id = ch.EpgId, added = AnyAdded, category_id = ch.CategoryId, tv_archive = 0,
                }));
            case "get_vod_streams":
                return Json(c.Movies.Where(m => InCat(m.CategoryId)).Select((m, i) => new
                {
                    num = i + 1, name = m.Name, stream_type = "movie", stream_id = m.Id, stream_icon = "",
                    rating = Num(m.Rating), rating_5based = Math.Round(m.Rating / 2, 1), added = m.Added.ToString(Inv),
                    category_id = m.CategoryId, container_extension = m.Extension, year = Year(m.Year), plot = m.Plot, genre = m.Genre,
                }));
            case "get_series":
                return Json(c.Series.Where(s => InCat(s.CategoryId)).Select((s, i) => new
                {
                    num = i + 1, name = s.Name, series_id = s.Id, cover = "", plot = s.Plot, cast = s.Cast,
                    director = s.Director, genre = s.Genre, releaseDate = ReleaseDate(s.Year), last_modified = AnyAdded,
                    rating = Num(s.Rating), category_id = s.CategoryId, year = Year(s.Year),
                }));
            case "get_vod_info":
                var m = c.Movies.Find(x => x.Id.ToString(Inv) == q["vod_id"]);
                if (m is null) return NotFound;
                return Json(new
                {
                    info = new
                    {
                        movie_image = "", plot = m.Plot, director = m.Director, cast = m.Cast, actors = m.Cast, genre = m.Genre,
                        duration = m.Duration, duration_secs = TimeSpan.TryParse(m.Duration, Inv, out var d) ? (int)d.TotalSeconds : 0,
                        rating = Num(m.Rating), releasedate = ReleaseDate(m.Year), backdrop_path = Array.Empty<string>(), year = Year(m.Year),
                    },
                    movie_data = new
                    {
                        stream_id = m.Id, name = m.Name, added = m.Added.ToString(Inv),
                        category_id = m.CategoryId, container_extension = m.Extension,
                    },
                });
            case "get_series_info":
                var series = c.Series.Find(s => s.Id.ToString(Inv) == q["series_id"]);
                return series is null ? NotFound : SeriesInfo(series);
            case "get_short_epg":
                return ShortEpg(c.Channels.Find(ch => ch.Id.ToString(Inv) == q["stream_id"]),
                    int.TryParse(q["limit"], out var limit) && limit > 0 ? limit : 4);
            default:
                return Json(Array.Empty<object>());
        }
    }

    private static Reply Categories(List<Category> list) =>
        Json(list.Select(x => new { category_id = x.Id, category_name = x.Name, parent_id = 0 }));

    private static Reply SeriesInfo(Series s)
    {
        var bar = s.Name.IndexOf("| ", StringComparison.Ordinal);
        var shortName = bar >= 0 ? s.Name[(bar + 2)..] : s.Name; // without the country prefix
        return Json(new
        {
            seasons = s.Seasons.Select(se => new
            {
                season_number = se.Number, name = $"Säsong {se.Number}",
                episode_count = se.Episodes.Count.ToString(Inv), cover = "",
            }),
            info = new
            {
                name = s.Name, cover = "", plot = s.Plot, cast = s.Cast, director = s.Director, genre = s.Genre,
                releaseDate = ReleaseDate(s.Year), rating = Num(s.Rating), backdrop_path = Array.Empty<string>(), year = Year(s.Year),
            },
            episodes = s.Seasons.ToDictionary(se => se.Number.ToString(Inv), se => se.Episodes.Select((e, i) => new
            {
                id = e.Id.ToString(Inv), episode_num = i + 1, title = $"{shortName} - S{se.Number:00}E{i + 1:00} - {e.Title}",
                container_extension = s.Extension, season = se.Number,
                info = new { plot = e.Plot, movie_image = "", duration = "00:45:00", duration_secs = 2700 },
            })),
        });
    }

    // Programmes of 30 minutes, the first one started 10 minutes ago, cycling through the channel's titles.
    private static Reply ShortEpg(Channel? ch, int limit)
    {
        if (ch is null || ch.Programmes.Count == 0) return Json(new { epg_listings = Array.Empty<object>() });
        // Rounded down to the minute, then 10 minutes back: a request at 12:34:50 gives a first
        // programme from 12:24:00 to 12:54:00.
        var first = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60 * 60 - 600);
        return Json(new
        {
            epg_listings = Enumerable.Range(0, limit).Select(i =>
            {
                var start = first.AddMinutes(30 * i);
                var end = start.AddMinutes(30);
                var title = ch.Programmes[i % ch.Programmes.Count];
                // Ids are made up from the channel id, e.g. channel 7, slot 2 gives 7002.
                var id = (ch.Id * 1000 + i).ToString(Inv);
                return new
                {
                    id, epg_id = id, title = Base64(title), lang = "sv", start = LocalTime(start), end = LocalTime(end),
                    description = Base64($"Avsnitt om {title} – dagens program."), channel_id = ch.EpgId ?? "",
                    start_timestamp = Unix(start), stop_timestamp = Unix(end),
                };
            }),
        });
    }

    private Reply Playlist(NameValueCollection q, string origin)
    {
        if (!LoggedIn(q)) return new Reply(401, "text/plain", []);
        var c = Catalog;
        var login = $"{Uri.EscapeDataString(c.Account.Username)}/{Uri.EscapeDataString(c.Account.Password)}";
        var sb = new StringBuilder("#EXTM3U\n");
        void Entry(string tvgId, string name, List<Category> cats, string categoryId, string path) =>
            sb.Append($"#EXTINF:-1 tvg-id=\"{tvgId}\" tvg-name=\"{name}\" tvg-logo=\"\" group-title=\"{cats.Find(x => x.Id == categoryId)?.Name}\",{name}\n{origin}/{path}\n");
        foreach (var ch in c.Channels)
            Entry(ch.EpgId ?? "", ch.Name, c.LiveCategories, ch.CategoryId, $"live/{login}/{ch.Id}.ts");
        foreach (var m in c.Movies)
            Entry("", m.Name, c.MovieCategories, m.CategoryId, $"movie/{login}/{m.Id}.{m.Extension}");
        foreach (var s in c.Series)
            foreach (var se in s.Seasons)
                for (var i = 0; i < se.Episodes.Count; i++)
                    Entry("", $"{s.Name} S{se.Number:00}E{i + 1:00}", c.SeriesCategories, s.CategoryId, $"series/{login}/{se.Episodes[i].Id}.{s.Extension}");
        return new Reply(200, "audio/x-mpegurl; charset=utf-8", Encoding.UTF8.GetBytes(sb.ToString()));
    }

    // /live|movie|series/U/P/ID.EXT -> a 3 s sine tone as WAV.
    private Reply Media(string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 || Uri.UnescapeDataString(parts[1]) != Catalog.Account.Username
            || Uri.UnescapeDataString(parts[2]) != Catalog.Account.Password
            || !int.TryParse(Path.GetFileNameWithoutExtension(parts[3]), NumberStyles.None, Inv, out var id))
            return NotFound;
        int? freq = parts[0] switch
        {
            "live" when Catalog.Channels.Exists(x => x.Id == id) => 440,
            "movie" when Catalog.Movies.Exists(x => x.Id == id) => 523,
            "series" when Catalog.Series.Any(s => s.Seasons.Any(se => se.Episodes.Exists(e => e.Id == id))) => 659,
            _ => null,
        };
        // Tones are cached per frequency, so every item of one kind returns the same bytes.
        return freq is int f ? new Reply(200, "audio/wav", Tones.GetOrAdd(f, MakeWav)) : NotFound;
    }

    private static byte[] MakeWav(int freq)
    {
        const int rate = 8000, samples = rate * 3;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); // PCM, mono
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        for (var i = 0; i < samples; i++) w.Write((short)(Math.Sin(2 * Math.PI * freq * i / rate) * 8000));
        w.Flush();
        return ms.ToArray();
    }

    private static Reply Json(object value) =>
        new(200, "application/json", JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), JsonOut));

    private static string Unix(DateTimeOffset t) => t.ToUnixTimeSeconds().ToString(Inv);
    private static string Num(double d) => d.ToString(Inv);
    private static string Year(int year) => year > 0 ? year.ToString(Inv) : "";
    private static string ReleaseDate(int year) => year > 0 ? $"{year:0000}-01-01" : "";
    private static string Html(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    private static string Base64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    private static string LocalTime(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, Zone).ToString("yyyy-MM-dd HH:mm:ss", Inv);

    private static TimeZoneInfo FindZone()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Stockholm"); }
        catch (Exception) { return TimeZoneInfo.Local; }
    }
}

// The catalogue file (catalog.json), read with camelCase, case-insensitive names.
public sealed class Catalog
{
    public Account Account { get; set; } = new();
    public List<Category> LiveCategories { get; set; } = [];
    public List<Category> MovieCategories { get; set; } = [];
    public List<Category> SeriesCategories { get; set; } = [];
    public List<Channel> Channels { get; set; } = [];
    public List<Movie> Movies { get; set; } = [];
    public List<Series> Series { get; set; } = [];
    public UpdateInfo Update { get; set; } = new();

    public static Catalog Load(string path) =>
        JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException($"Empty catalogue: {path}");
}

public sealed class Account
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Status { get; set; } = "Active";
    public int ExpiresInDays { get; set; }
    public int MaxConnections { get; set; } = 1;
    public int ActiveConnections { get; set; }
    public bool IsTrial { get; set; }
    public int CreatedDaysAgo { get; set; }
}

public sealed class Category
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class Channel
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string CategoryId { get; set; } = "";
    public string? EpgId { get; set; }
    public List<string> Programmes { get; set; } = [];
}

public abstract class Vod
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string CategoryId { get; set; } = "";
    public int Year { get; set; }
    public double Rating { get; set; }
    public string Plot { get; set; } = "";
    public string Director { get; set; } = "";
    public string Cast { get; set; } = "";
    public string Genre { get; set; } = "";
    public string Extension { get; set; } = "mp4";
}

public sealed class Movie : Vod
{
    public string Duration { get; set; } = "";
    public long Added { get; set; }
}

public sealed class Series : Vod
{
    public List<Season> Seasons { get; set; } = [];
}

public sealed class Season
{
    public int Number { get; set; }
    public List<Episode> Episodes { get; set; } = [];
}

public sealed class Episode
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Plot { get; set; } = "";
}

public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    public int InstallerSize { get; set; }
}
