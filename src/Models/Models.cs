using System.Text.Json.Serialization;
using Iptv.Services;

namespace Iptv.Models;

public sealed class MediaItem : Infrastructure.ObservableObject
{
    private string? _title;
    private bool _isFavorite;

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string CategoryId { get; set; } = "";
    public ContentKind Kind { get; set; }
    public string Logo { get; set; } = "";
    public int Num { get; set; }
    public int? Year { get; set; }
    public double? Rating { get; set; }
    /// <summary>Unix time. 0 = unknown.</summary>
    public long Added { get; set; }
    public string Extension { get; set; } = "";
    /// <summary>Live only. Used to look up the programme schedule.</summary>
    public string? EpgId { get; set; }
    public string? Plot { get; set; }
    public string? Genre { get; set; }
    /// <summary>Direct link to the stream.</summary>
    public string Url { get; set; } = "";
    /// <summary>Series only.</summary>
    public List<Episode> Episodes { get; set; } = [];

    /// <summary>
    /// This is worked out once and cached. Changing Name or Kind afterwards leaves Title and
    /// Initials as they were.
    /// </summary>
    [JsonIgnore] public string Title => _title ??= Kind == ContentKind.Live
        ? Countries.StripPrefix(Name) : TextParse.CleanTitle(Countries.StripPrefix(Name));

    /// <summary>A missing year is left out completely rather than shown as a
    /// dash.</summary>
    [JsonIgnore] public string YearText => Year?.ToString() ?? "";
    /// <summary>
    /// Null, zero or negative ratings show nothing. The decimal separator follows the current
    /// culture, not Format.Sv.
    /// </summary>
    [JsonIgnore] public string RatingText => Rating is > 0 ? $"★ {Rating:0.0}" : "";

    /// <summary>
    /// A blank title gives "?". Otherwise this is the first character of the trimmed title,
    /// upper-cased.
    /// </summary>
    [JsonIgnore] public string Initials => string.IsNullOrWhiteSpace(Title)
        ? "?" : Title.Trim()[..1].ToUpperInvariant();

    /// <summary>Raises a change notification, so the star on a poster in a
    /// list that is not redrawn still switches on or off on the spot.</summary>
    [JsonIgnore] public bool IsFavorite { get => _isFavorite; set => Set(ref _isFavorite, value); }

    /// <summary>
    /// The key includes the kind, so an Id repeated across live, movies and series still gives
    /// distinct keys.
    /// </summary>
    [JsonIgnore] public string Key => $"{Kind}:{Id}";
}

public sealed class Episode
{
    public string Id { get; set; } = "";
    public int Season { get; set; }
    public int Number { get; set; }
    public string Title { get; set; } = "";
    public string? Plot { get; set; }
    public string? Image { get; set; }
    public string? Duration { get; set; }
    public string Extension { get; set; } = "";
    public string Url { get; set; } = "";

    /// <summary>
    /// Both numbers are padded to two digits, so season 1, episode 5 gives S01E05.
    /// </summary>
    [JsonIgnore] public string Code => $"S{Season:00}E{Number:00}";
    /// <summary>
    /// Progress and Watched are not serialized, so they are never stored with the episode itself.
    /// </summary>
    [JsonIgnore] public double Progress { get; set; }
    [JsonIgnore] public bool Watched { get; set; }
    /// <summary>
    /// Watched takes precedence over Progress. Progress is a fraction, so 0.42 reads as "42 %
    /// sedd".
    /// </summary>
    [JsonIgnore] public string StatusText => Watched ? "Sedd" : Progress > 0 ? $"{Progress * 100:0} % sedd" : "";
    [JsonIgnore] public string Label => $"{Number}. {Title}";
}

/// <summary>Groups episodes by season for the detail view.</summary>
public sealed class Season
{
    public int Number { get; init; }
    /// <summary>
    /// Season 0 is shown as extras rather than as a numbered season.
    /// </summary>
    public string Name => Number == 0 ? "Extra" : $"Säsong {Number}";
    public List<Episode> Episodes { get; } = [];
}

/// <summary>In-depth details fetched when something is selected.</summary>
public sealed class MediaDetails
{
    public string? Plot { get; set; }
    public string? Cast { get; set; }
    public string? Director { get; set; }
    public string? Genre { get; set; }
    public string? Duration { get; set; }
    public double? Rating { get; set; }
    public int? Year { get; set; }
    public string? Cover { get; set; }
    public string? Backdrop { get; set; }
    /// <summary>Series only.</summary>
    public List<Season> Seasons { get; } = [];
}

/// <summary>Account state as reported by the server. Status tells whether the
/// subscription itself is active.</summary>
public sealed class AccountInfo
{
    public string? Status { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsTrial { get; set; }
    public int? ActiveConnections { get; set; }
    public int? MaxConnections { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime CheckedAt { get; set; }
}

/// <summary>A saved Xtream account or M3U list.</summary>
public sealed class Subscription
{
    /// <summary>
    /// Each new object gets a fresh id. When the object is read from JSON, the stored id replaces
    /// it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public SourceType Type { get; set; }
    public string Server { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>Encrypted. Use <see cref="Password"/> in the code.</summary>
    public string? PasswordProtected { get; set; }
    /// <summary>The M3U link also counts as a secret almost every time
    /// (username, password and token are all embedded in it).</summary>
    public string? UrlProtected { get; set; }
    /// <summary>To be able to see and remind yourself before M3U subscriptions that don't expire themselves.</summary>
    public DateTime? ManualExpiry { get; set; }
    public AccountInfo? Account { get; set; }
    public DateTime? LastUpdated { get; set; }
    public string? LastError { get; set; }

    [JsonIgnore]
    public string Password
    {
        // This decrypts on every read and encrypts on every write. Only the protected form is
        // serialized, because this property is ignored by JSON.
        get => Infrastructure.Secret.Unprotect(PasswordProtected);
        set => PasswordProtected = Infrastructure.Secret.Protect(value);
    }

    [JsonIgnore]
    public string M3uUrl
    {
        get => Infrastructure.Secret.Unprotect(UrlProtected);
        set => UrlProtected = Infrastructure.Secret.Protect(value);
    }

    /// <summary>Expiry date from whichever source: server info for Xtream, the
    /// manual note for M3U.</summary>
    [JsonIgnore] public DateTime? ExpiresAt => Account?.ExpiresAt ?? ManualExpiry;
    [JsonIgnore] public string TypeText => Type == SourceType.Xtream ? "Xtream" : "M3U";

    /// <summary>Server, username and password for EPG lookups: the account
    /// fields for Xtream, otherwise whatever the M3U link carries.</summary>
    public (string Server, string User, string Pass)? XtreamCredentials()
    {
        // A blank server, or an M3U link that cannot be parsed, gives null rather than partial
        // credentials.
        if (Type == SourceType.Xtream)
            return string.IsNullOrWhiteSpace(Server) ? null : (Server, Username, Password);
        return XtreamClient.TryParseM3uUrl(M3uUrl, out var s, out var u, out var p) ? (s, u, p) : null;
    }
}

public sealed class EpgEntry
{
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }

    public string TimeText => $"{Start:HH:mm}–{End:HH:mm}";
    public double Progress
    {
        get
        {
            var len = (End - Start).TotalSeconds;
            // The value is clamped to 0 before the start and 1 after the end. A zero or reversed
            // span gives 0.
            return len <= 0 ? 0 : Math.Clamp((DateTime.Now - Start).TotalSeconds / len, 0, 1);
        }
    }
}

/// <summary>Everything that is fetched from one source. Cached after each download, so the app is readable when you start it without a connection.</summary>
public sealed class Library
{
    public string SubscriptionId { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
    public List<Category> LiveCategories { get; set; } = [];
    public List<Category> MovieCategories { get; set; } = [];
    public List<Category> SeriesCategories { get; set; } = [];
    public List<MediaItem> Live { get; set; } = [];
    public List<MediaItem> Movies { get; set; } = [];
    public List<MediaItem> Series { get; set; } = [];

    /// <summary>
    /// Any kind other than Live or Movie maps to the series lists.
    /// </summary>
    public List<Category> CategoriesOf(ContentKind kind) => kind switch
    {
        ContentKind.Live => LiveCategories,
        ContentKind.Movie => MovieCategories,
        _ => SeriesCategories,
    };

    public List<MediaItem> ItemsOf(ContentKind kind) => kind switch
    {
        ContentKind.Live => Live,
        ContentKind.Movie => Movies,
        _ => Series,
    };

    /// <summary>
    /// Only items are counted, so a library holding just categories still counts as empty.
    /// </summary>
    [JsonIgnore] public bool IsEmpty => Live.Count == 0 && Movies.Count == 0 && Series.Count == 0;
}

public sealed class AppSettings
{
    public string? ActiveSubscriptionId { get; set; }
    public string? PreferredSubtitle { get; set; }
    /// <summary>
    /// These initializers act as defaults when a key is missing from the saved JSON, since
    /// System.Text.Json only sets the properties it finds.
    /// </summary>
    public bool CheckForUpdates { get; set; } = true;
    public string UpdateUrl { get; set; } = "";
    public string SkippedVersion { get; set; } = "";
    public List<string> FavoriteCountries { get; set; } = [];
    public bool OnlyFavoriteCountries { get; set; } = true;
    public int Volume { get; set; } = 80;
    public int NetworkCachingMs { get; set; } = 2000;
    public bool HardwareDecoding { get; set; } = true;
    public string LiveFormat { get; set; } = "ts";
    public string UserAgent { get; set; } = "";
    public Dictionary<string, List<string>> Favorites { get; set; } = new();
    public Dictionary<string, string> LastChannel { get; set; } = new();
    public string MovieSort { get; set; } = "added";
    public string SeriesSort { get; set; } = "added";
}

/// <summary>All settings in one single file – there are hardly any of them.
/// Data written to disk.</summary>
public sealed class AppData
{
    public AppSettings Settings { get; set; } = new();
    public List<Subscription> Subscriptions { get; set; } = [];
}

public sealed class PlayRequest
{
    public required MediaItem Item { get; init; }
    /// <summary>Live only – the same list as Item was picked from, so you can
    /// flick up and down between channels without going back to the listing.</summary>
    public IReadOnlyList<MediaItem>? Channels { get; init; }
    /// <summary>Episodes only – the series' episodes in order, so playback can
    /// carry straight on to the next one when this has finished.</summary>
    public IReadOnlyList<Episode>? Episodes { get; init; }
    /// <summary>Which of <see cref="Episodes"/> is playing now.</summary>
    public int EpisodeIndex { get; set; }
    /// <summary>Start the programme from the beginning even if it is already
    /// in the past.</summary>
    public bool StartOver { get; init; }
}
