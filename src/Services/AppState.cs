using System.Collections.ObjectModel;
using System.Windows.Threading;
using Iptv.Infrastructure;
using Iptv.Models;

namespace Iptv.Services;

/// <summary>
/// Holds the subscriptions, the persisted settings and the library of the active subscription;
/// Current is the single shared instance.
/// </summary>
public sealed class AppState : ObservableObject
{
    private AppData _data = new();                                // the persisted database, kept in sync
    /// <summary>
    /// Each refresh compares its own token source with this field, so only the newest refresh may
    /// change the status or clear IsRefreshing.
    /// </summary>
    private CancellationTokenSource? _refreshCts;
    /// <summary>
    /// Set only by PauseRefreshForPlayback and cleared whenever a refresh starts, so a new refresh
    /// supersedes a pending resume.
    /// </summary>
    private bool _refreshDeferred;
    private bool _isRefreshing;
    /// <summary>
    /// Favorite item keys of the active subscription only; Settings.Favorites keeps one list per
    /// subscription id.
    /// </summary>
    private HashSet<string> _favorites = new();
    private string _status = "";
    private bool _statusIsError;

    /// <summary>Fires after the active library has changed (loaded from cache or refreshed).</summary>
    public event Action? LibraryChanged;

    /// <summary>Fires after a subscription list change (added, removed, renamed, etc.).</summary>
    public event Action? SubscriptionsChanged;

    /// <summary>Fires after the favorites of the current subscription change.</summary>
    public event Action? FavoritesChanged;

    /// <summary>Fires after which countries are favorites, or the "favorites only" setting, changes.</summary>
    public event Action? CountriesChanged;

    public ObservableCollection<Subscription> Subscriptions { get; } = new();

    public AppSettings Settings => _data.Settings;

    /// <summary>
    /// Falls back to the first subscription when the stored id is null or no longer exists; null
    /// only when there are no subscriptions.
    /// </summary>
    public Subscription? Active =>
        Subscriptions.FirstOrDefault(s => s.Id == Settings.ActiveSubscriptionId)
        ?? Subscriptions.FirstOrDefault();

    public Library Library { get; private set; } = new();

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set => Set(ref _isRefreshing, value);
    }

    /// <summary>A short status text shown in the player bar; empty when all is well.</summary>
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool StatusIsError
    {
        get => _statusIsError;
        private set => Set(ref _statusIsError, value);
    }

    /// <summary>Reads the saved database into the state.</summary>
    public void Load()
    {
        _data = DataStore.Load();
        Subscriptions.Clear();
        foreach (var s in _data.Subscriptions)
            Subscriptions.Add(s);

        Http.UserAgent = Settings.UserAgent;
        var a = Active;
        if (a != null)
            Settings.ActiveSubscriptionId = a.Id;      // ActiveSubscription may point to another one than was stored
        // Must run after the id is fixed above, since it reads Active.
        LoadFavorites();
    }

    /// <summary>Saves subscriptions and settings to disk.</summary>
    public void Save()
    {
        // The observable collection is the working copy, so it is written back into the data
        // before every save.
        _data.Subscriptions = Subscriptions.ToList();
        DataStore.Save(_data);
    }

    /// <summary>Shows the cached list of the current subscription and refreshes in the background.</summary>
    public async Task StartupAsync()
    {
        var sub = Active;
        if (sub == null)
            return;

        await LoadCachedAsync(sub);
        await RefreshAsync();
    }

    private async Task LoadCachedAsync(Subscription sub)
    {
        var lib = await LibraryCache.LoadAsync(sub.Id);
        // The active subscription may have changed during the await, and then this stale cache is
        // dropped.
        if (Active?.Id != sub.Id)
            return;
        // With no cache an empty library still replaces the previous subscription's items on
        // screen.
        SetLibrary(lib ?? (new Library { SubscriptionId = sub.Id }));
        if (lib != null)
            Status = "Sparad lista från " + Format.Ago(lib.UpdatedAt);
    }

    /// <summary>
    /// Refreshes the current subscription in the background. If a refresh is already
    /// going it is cancelled first (e.g. when switching to another subscription).
    /// </summary>
    public async Task RefreshAsync()
    {
        var sub = Active;
        if (sub == null)
            return;

        _refreshCts?.Cancel();
        _refreshDeferred = false;
        // Kept in a local so that later checks can tell whether this refresh is still the one in
        // the field.
        var cts = _refreshCts = new CancellationTokenSource();

        IsRefreshing = true;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Log.Info("Uppdaterar spellistan …");
        StatusIsError = false;
        Status = "Uppdaterar…";

        var progress = new Progress<string>(text =>
        {
            // Progress from a replaced refresh is ignored so it cannot overwrite the newer
            // refresh's status.
            if (ReferenceEquals(_refreshCts, cts))
                Status = text;
        });

        try
        {
            LoadResult result;
            try
            {
                result = await Task.Run(() => PlaylistLoader.LoadAsync(sub, progress, cts.Token), cts.Token);
                // A result that arrives after cancellation or after a switch of subscription is
                // discarded.
                if (cts.IsCancellationRequested || Active?.Id != sub.Id)
                    return;
                if (result.Account != null)
                    sub.Account = result.Account;
                sub.LastUpdated = DateTime.Now;
                sub.LastError = result.Warning;
                SetLibrary(result.Library);
                // The cache write is not awaited, so a failure there does not affect the shown
                // library.
                _ = LibraryCache.SaveAsync(result.Library);
                Status = result.Warning ?? "Uppdaterad " + Format.Ago(DateTime.Now);
                StatusIsError = result.Warning != null;
                Log.Info($"Spellistan uppdaterad efter {clock.Elapsed.TotalSeconds:0.0} s " +
                         $"({result.Library.Live.Count} kanaler, {result.Library.Movies.Count} filmer, {result.Library.Series.Count} serier)");
            }
            catch (Exception ex) when (!cts.IsCancellationRequested)
            {
                sub.LastError = Http.Describe(ex);
                Log.Info($"Spellistan kunde inte uppdateras efter {clock.Elapsed.TotalSeconds:0.0} s: {sub.LastError}");
                StatusIsError = true;
                // The text depends on whether an earlier library is still shown.
                Status = Library.IsEmpty
                    ? "Kunde inte hämta listan: " + sub.LastError
                    : "Kunde inte uppdatera – visar sparad lista. " + sub.LastError;
                return;
            }
            catch
            {
                return;                                 // replaced by a new refresh, or playback started
            }
        }
        finally
        {
            // A newer refresh has already taken the field over, and its IsRefreshing must stay
            // true.
            if (ReferenceEquals(_refreshCts, cts))
            {
                IsRefreshing = false;
                _refreshCts = null;
            }
            // True only when a playback pause cancelled this refresh, since any newer refresh
            // resets the flag.
            if (_refreshDeferred && cts.IsCancellationRequested)
            {
                StatusIsError = false;
                Status = "Uppdateringen fortsätter när du slutat titta";
            }
            Save();                                     // the account data may have changed
            SubscriptionsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Cancels a running refresh while a video is playing, so that playback does not
    /// compete with it for bandwidth. The refresh is started again afterwards.
    /// </summary>
    public void PauseRefreshForPlayback()
    {
        // A first load with an empty library keeps running, because there would be nothing to show
        // otherwise.
        if (!IsRefreshing || _refreshCts == null || Library.IsEmpty)
            return;

        Log.Info("Uppdateringen av spellistan pausas medan du tittar");
        _refreshDeferred = true;
        _refreshCts.Cancel();
    }

    public void ResumeRefreshAfterPlayback()
    {
        if (!_refreshDeferred)
            return;
        _refreshDeferred = false;
        // Not awaited; the refresh reports through Status and events.
        _ = RefreshAsync();
    }

    private void SetLibrary(Library lib)
    {
        Library = lib;
        // Flags are applied before the notifications, so listeners already see the favorites.
        ApplyFavorites();
        OnPropertyChanged(nameof(Library));
        LibraryChanged?.Invoke();
    }

    public async Task SetActiveAsync(Subscription sub)
    {
        // An empty library is reloaded even when the subscription is already the active one.
        if (Settings.ActiveSubscriptionId == sub.Id && !Library.IsEmpty)
            return;

        // The old refresh is cancelled before the id changes, so it cannot replace the library of
        // the new subscription.
        _refreshCts?.Cancel();
        Settings.ActiveSubscriptionId = sub.Id;
        // Reads Active, so it must follow the id change.
        LoadFavorites();
        Save();
        SubscriptionsChanged?.Invoke();

        await LoadCachedAsync(sub);
        await RefreshAsync();
    }

    public async Task AddAsync(Subscription sub)
    {
        Subscriptions.Add(sub);
        Save();
        SubscriptionsChanged?.Invoke();
        if (Subscriptions.Count == 1 || Settings.ActiveSubscriptionId == null)
        {
            // Cleared so that SetActiveAsync never takes its early return and always loads the new
            // subscription.
            Settings.ActiveSubscriptionId = null;
            await SetActiveAsync(sub);
        }
    }

    public async Task UpdatedAsync(Subscription sub)
    {
        Save();
        SubscriptionsChanged?.Invoke();
        // Edits to a subscription that is not active need no reload.
        if (Active?.Id == sub.Id)
            await RefreshAsync();
    }

    public void Remove(Subscription sub)
    {
        // Taken before removal, because afterwards Active would fall back to another subscription.
        var wasActive = Active?.Id == sub.Id;
        Subscriptions.Remove(sub);
        Settings.Favorites.Remove(sub.Id);
        Settings.LastChannel.Remove(sub.Id);
        LibraryCache.Delete(sub.Id);

        if (wasActive)
        {
            _refreshCts?.Cancel();
            Settings.ActiveSubscriptionId = null;
            SetLibrary(new Library());
            Status = "";
            // Not awaited; SetActiveAsync saves and notifies on its own.
            if (Subscriptions.FirstOrDefault() is { } next)
                _ = SetActiveAsync(next);
        }
        Save();
        SubscriptionsChanged?.Invoke();
    }

    private void LoadFavorites()
    {
        var sub = Active;
        // A copy, so edits reach the settings only when SetFavorite writes the whole list back.
        _favorites = sub != null && Settings.Favorites.TryGetValue(sub.Id, out var list)
            ? new HashSet<string>(list)
            : new HashSet<string>();
    }

    private void ApplyFavorites()
    {
        foreach (var kind in new[] { ContentKind.Live, ContentKind.Movie, ContentKind.Series })
            foreach (var item in Library.ItemsOf(kind))
                item.IsFavorite = _favorites.Contains(item.Key);
    }

    public void SetFavorite(MediaItem item, bool favorite)
    {
        var sub = Active;
        if (sub == null)
            return;
        item.IsFavorite = favorite;
        if (favorite)
            _favorites.Add(item.Key);
        else
            _favorites.Remove(item.Key);
        // Replaces the stored list of this subscription with the current set.
        Settings.Favorites[sub.Id] = _favorites.ToList();
        Save();
        FavoritesChanged?.Invoke();
    }

    public void ToggleFavorite(MediaItem item) => SetFavorite(item, !item.IsFavorite);

    /// <summary>
    /// What the series page shows. Xtream: asks the active subscription for the seasons and episodes.
    /// M3U, or on a failure: what the item itself holds.
    /// </summary>
    public async Task<SeriesDetails> GetSeriesDetailsAsync(MediaItem series)
    {
        // Fallback built from the item's own fields; it has no cast, director or backdrop.
        var own = new SeriesDetails(new(series.Year, series.Genre, series.Rating, series.Plot, null, null, series.Logo),
            [], series.Episodes, null);
        // The server is asked only when the item has no episodes of its own, the active source is
        // Xtream and credentials can be read.
        if (series.Episodes.Count > 0 || Active is not { Type: SourceType.Xtream } sub
            || sub.XtreamCredentials() is not (var server, var user, var pass))
            return own;
        try
        {
            var d = await new XtreamClient(server, user, pass).GetSeriesInfoAsync(series.Id);
            return new SeriesDetails(new(d.Year, d.Genre, d.Rating, d.Plot, d.Cast, d.Director, d.Cover),
                d.Seasons, series.Episodes, d.Backdrop);
        }
        catch (Exception ex)
        {
            Log.Info("Seriens avsnitt kunde inte hämtas: " + Http.Describe(ex));
            return own;
        }
    }

    public void RememberChannel(MediaItem channel)
    {
        var sub = Active;
        if (sub != null)
            Settings.LastChannel[sub.Id] = channel.Id;
    }

    public bool IsFavoriteCountry(string? code) =>
        code != null && Settings.FavoriteCountries.Contains(code, StringComparer.OrdinalIgnoreCase);

    public void SetFavoriteCountry(string code, bool favorite)
    {
        // Every case variant is removed first, so adding never leaves duplicates such as "se" and
        // "SE".
        Settings.FavoriteCountries.RemoveAll(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase));
        if (favorite)
            Settings.FavoriteCountries.Add(code);
        Save();
        CountriesChanged?.Invoke();
    }

    public void SetOnlyFavoriteCountries(bool value)
    {
        Settings.OnlyFavoriteCountries = value;
        Save();
        CountriesChanged?.Invoke();
    }

    public void SettingsChanged()
    {
        // Applied here as in Load, so a changed user agent takes effect without a restart.
        Http.UserAgent = Settings.UserAgent;
        Save();
    }

    /// <summary>Runs the action on the UI thread (even if this is called from a background thread).</summary>
    public static void Ui(Action a)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application, or when already on the UI thread, the action runs at once;
        // otherwise it is queued and this call returns before it runs.
        if (dispatcher == null || dispatcher.CheckAccess())
            a();
        else
            dispatcher.BeginInvoke(a);
    }

    public static AppState Current { get; } = new();
}

/// <summary>A series page's content: its details, its seasons (Xtream) or its own episodes (M3U), and the backdrop.</summary>
public sealed record SeriesDetails(SeriesDetails.Info Item, List<Season> Seasons, List<Episode> Episodes, string? Backdrop)
{
    public sealed record Info(int? Year, string? Genre, double? Rating, string? Plot, string? Cast, string? Director, string? Poster);
}
