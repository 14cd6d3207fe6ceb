/*
 * Hosts the application shell: sidebar radio buttons pick which content view fills Host, and views
 * are created on first use and then cached by key. Playback opens in PlayerHost on top of the
 * current view with one reused PlayerView. Fullscreen hides the sidebar and update bar and saves
 * the window's state, style and resize mode so they can be restored. The sidebar subscription card
 * is redrawn from AppState whenever its status, refresh or error values or the subscription list
 * change. Update checks run 15 seconds after load and then every 12 hours, filling an update bar
 * whose buttons install, show notes, defer or skip a version.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;
using Iptv.Views;

namespace Iptv;

/// <summary>
/// Programmets skal: namnlist till vänster, innehållet i mitten, uppspelningen överst.
/// Spelaren står kvar i hela fönstret tills man stänger den, då återkommer vyn man kom från.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set by the constructor, so the most recently constructed window is the one other code
    /// reaches.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Each view is built once by ShowView and reused afterwards, so it keeps its own state between
    /// visits.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _views = new();
    /// <summary>
    /// Drives the repeating checks; the first check comes from a separate one-shot timer in
    /// StartUpdateChecks.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(12) };
    /// <summary>
    /// Created by the first Play call and kept, so later playback reuses the same control.
    /// </summary>
    private PlayerView? _player;
    private bool _isFullscreen;
    /// <summary>
    /// These three values are saved when fullscreen starts and written back when it ends.
    /// </summary>
    private WindowState _prevState;
    private WindowStyle _prevStyle;
    private ResizeMode _prevResize;
    /// <summary>
    /// The latest update found by CheckForUpdateAsync; the install, notes and skip buttons read it.
    /// </summary>
    private UpdateInfo? _update;
    /// <summary>
    /// Remembers whether UpdateBar showed when fullscreen began, so leaving fullscreen can bring it
    /// back; a check that finds an update during fullscreen also sets it.
    /// </summary>
    private bool _updateBarWasVisible;
    /// <summary>
    /// True from a confirmed install until the download or install fails; it blocks new checks and
    /// a second install.
    /// </summary>
    private bool _installing;

    public MainWindow()
    {
        // Set before InitializeComponent, so Instance is already available while the XAML loads.
        Instance = this;
        InitializeComponent();
        Title = $"{AppInfo.Name} {AppInfo.DisplayVersion}";
        VersionBadge.Text = AppInfo.DisplayVersion;
        VersionLine.Text = $"Version {AppInfo.Version} · byggd {AppInfo.BuildDate:yyyy-MM-dd}";

        // Mörk namnlist: innehållsfönstret lyser annars som en vit rektangel innan
        // första bildrutan med de egna färgerna hinner ritas.
        SourceInitialized += (_, _) =>
        {
            DarkTitleBar.Apply(this);
            TaskbarIcon.Apply(this);
        };

        Loaded += OnLoaded;
        PreviewKeyDown += OnPreviewKeyDown;
        Closing += OnClosing;

        var state = AppState.Current;
        state.PropertyChanged += (_, e) =>
        {
            // Only these three properties redraw the card; other AppState property changes are
            // ignored.
            if (e.PropertyName is nameof(AppState.Status) or nameof(AppState.IsRefreshing)
                or nameof(AppState.StatusIsError))
                UpdateSubscriptionCard();
        };
        state.SubscriptionsChanged += UpdateSubscriptionCard;
        // First fill, so the card is right before any event arrives.
        UpdateSubscriptionCard();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        TaskbarIcon.Apply(this);
        StartUpdateChecks();

        var state = AppState.Current;
        // Utan konto är det inget att visa annat än lägg till-formuläret.
        if (state.Subscriptions.Count == 0)
        {
            NavSubs.IsChecked = true;
        }
        else
        {
            NavLive.IsChecked = true;
            // The call is not awaited, so OnLoaded returns while startup goes on.
            state.StartupAsync();
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Stoppa ljudet tydligt när programmet stängs medan något spelas.
        _player?.Close();
    }

    // ---- Navigering ---------------------------------------------------------

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (Host == null) return; // hänt under start, innan alla kontroller finns
        if (sender is RadioButton rb && rb.Tag is string key)
            ShowView(key);
    }

    /// <summary>Byter vy i kodbakom-koden (tex "nytt konto" i tomt läge).</summary>
    public void Navigate(string key)
    {
        // Any unknown key falls back to the About button.
        var radio = key switch
        {
            "Live" => NavLive,
            "Movies" => NavMovies,
            "Series" => NavSeries,
            "Favorites" => NavFavorites,
            "Subs" => NavSubs,
            "Settings" => NavSettings,
            _ => NavAbout,
        };
        // Samma knapp klickas inte om igen av sig själv.
        if (radio.IsChecked == true) ShowView(key);
        else radio.IsChecked = true;
    }

    private void ShowView(string key)
    {
        // For example, the first "Movies" builds VodView(ContentKind.Movie), and later visits
        // reuse it; an unknown key throws before anything is cached.
        if (!_views.TryGetValue(key, out var view))
        {
            view = key switch
            {
                "Live" => new LiveView(),
                "Movies" => new VodView(ContentKind.Movie),
                "Series" => new VodView(ContentKind.Series),
                "Favorites" => new FavoritesView(),
                "Subs" => new SubscriptionsView(),
                "Settings" => new SettingsView(),
                "About" => new AboutView(),
                _ => throw new ArgumentOutOfRangeException(nameof(key)),
            };
            _views[key] = view;
        }
        // The previous view leaves Host but stays in _views.
        Host.Content = view;
    }

    // ---- Versions- och abonnemangskortet i namnlistan ------------------------

    private void VersionCard_Click(object sender, MouseButtonEventArgs e) => NavAbout.IsChecked = true;

    private void SubCard_Click(object sender, MouseButtonEventArgs e) => NavSubs.IsChecked = true;

    /// <summary>
    /// Not awaited; the card follows the refresh through AppState's property change events.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) => AppState.Current.RefreshAsync();

    private void UpdateSubscriptionCard()
    {
        var state = AppState.Current;
        var sub = state.Active;

        // Refresh is disabled when there is no active subscription or while a refresh runs, so
        // refreshes do not overlap.
        RefreshButton.IsEnabled = sub != null && !state.IsRefreshing;
        RefreshProgress.Visibility = state.IsRefreshing ? Visibility.Visible : Visibility.Collapsed;

        if (sub == null)
        {
            SubName.Text = "Inget abonnemang";
            ExpiryText.Text = "Klicka här för att lägga till";
            ExpiryDot.Fill = (Brush)FindResource("MutedBrush");
            StatusText.Text = "";
            return;
        }

        SubName.Text = sub.Name;
        // The level from Format.Expiry picks the dot colour through ExpiryBrushKey.
        var (text, level) = Format.Expiry(sub.ExpiresAt);
        ExpiryText.Text = text;
        ExpiryDot.Fill = (Brush)FindResource(ExpiryBrushKey(level));

        StatusText.Text = state.Status;
        StatusText.Foreground = (Brush)FindResource(state.StatusIsError ? "WarnBrush" : "MutedBrush");
    }

    /// <summary>Färgnyckeln i fönstrets resurser för en utgångsnivå.</summary>
    public static string ExpiryBrushKey(ExpiryLevel level) => level switch
    {
        ExpiryLevel.Ok => "GoodBrush",
        ExpiryLevel.Soon => "WarnBrush",
        ExpiryLevel.Expired => "BadBrush",
        _ => "MutedBrush",
    };

    // ---- Uppspelning ---------------------------------------------------------

    /// <summary>
    /// Öppnar spelaren med begäran. Vyn man kom från ligger orörd bakom (inklusive scrollningen).
    /// </summary>
    public void Play(PlayRequest request)
    {
        // Background refresh stays paused for the whole time the player is open, and ClosePlayer
        // resumes it.
        AppState.Current.PauseRefreshForPlayback();
        _player ??= new PlayerView();
        // PlayerHost covers Host; the view underneath is not replaced, so its scroll position
        // stays.
        PlayerHost.Content = _player;
        PlayerHost.Visibility = Visibility.Visible;
        _player.Start(request);
    }

    /// <summary>Stänger spelaren och visar vyn man kom från igen.</summary>
    public void ClosePlayer()
    {
        // Fullscreen ends first, so the window style, sidebar and update bar are restored before
        // the player closes.
        if (_isFullscreen) SetFullscreen(false);
        _player?.Close();
        PlayerHost.Visibility = Visibility.Collapsed;
        Activate();
        AppState.Current.ResumeRefreshAfterPlayback();
    }

    /// <summary>Om spelaren visas i helskärm.</summary>
    public bool IsFullscreen => _isFullscreen;

    public void SetFullscreen(bool on)
    {
        // A repeated call with the same value returns early; otherwise a second call to enter
        // fullscreen would save the fullscreen values over the ones to restore.
        if (on == _isFullscreen) return;
        _isFullscreen = on;
        if (on)
        {
            _prevState = WindowState;
            _prevStyle = WindowStyle;
            _prevResize = ResizeMode;
            Sidebar.Visibility = Visibility.Collapsed;
            // The column is also set to zero width; leaving fullscreen sets it back to a fixed
            // 236.
            SidebarColumn.Width = new GridLength(0);
            _updateBarWasVisible = UpdateBar.Visibility == Visibility.Visible;
            UpdateBar.Visibility = Visibility.Collapsed;
            // Först normal, sedan maximerat utan namnlist och kanter.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = _prevStyle;
            ResizeMode = _prevResize;
            WindowState = _prevState;
            Sidebar.Visibility = Visibility.Visible;
            SidebarColumn.Width = new GridLength(236);
            if (_updateBarWasVisible) UpdateBar.Visibility = Visibility.Visible;
        }
        // The player adjusts its own layout in both directions.
        _player?.SetFullscreenLayout(on);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Kortkommandona hör till spelaren. Tangenter i ett textfält ska däremot inte tas,
        // utom Escape och F11.
        if (PlayerHost.Visibility == Visibility.Visible && _player != null)
        {
            if (Keyboard.FocusedElement is TextBox
                && e.Key is not (Key.Escape or Key.F11))
                return;
            // Only keys the player reports as used are marked handled; all other keys go on to the
            // focused control.
            if (_player.HandleKey(e.Key)) e.Handled = true;
        }
    }

    // ---- Uppdatering ---------------------------------------------------------

    /// <summary>
    /// Kollar efter ny version direkt vid start och sedan med jämna mellanrum
    /// medan programmet är igång. Tyst: hittas ingen uppdatering syns ingenting.
    /// </summary>
    private void StartUpdateChecks()
    {
        // false marks the check as automatic, so the settings flag and the skipped version apply
        // and the returned message is discarded.
        _updateTimer.Tick += (_, _) => CheckForUpdateAsync(false);
        _updateTimer.Start();
        // Lite eftersläpning: visa först att programmet startat.
        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // The timer stops itself on its first tick, so it fires only once.
        first.Tick += (_, _) => { first.Stop(); CheckForUpdateAsync(false); };
        first.Start();
    }

    /// <summary>
    /// Kollar efter uppdatering och visar i så fall UpdateBar med
    /// Installera nu/Visa ändringar/Senare/Hoppa över.
    /// </summary>
    public async Task<string> CheckForUpdateAsync(bool manual)
    {
        var settings = AppState.Current.Settings;
        // A manual check runs even when automatic checks are turned off in settings.
        if (!manual && !settings.CheckForUpdates) return "";
        if (_installing) return "En uppdatering installeras redan.";

        try
        {
            var info = await Updater.CheckAsync();
            // A null result from Updater.CheckAsync means there is no newer version.
            if (info == null) return $"Du har den senaste versionen ({AppInfo.Version}).";
            // A skipped version hides only automatic notices; a manual check still shows it.
            if (!manual && info.Version == settings.SkippedVersion) return "";

            _update = info;
            UpdateHeading.Text = $"Ny version av IPTV Player: {info.Version}  (du har {AppInfo.Version})";
            // Första icke-rubriken i utgåvan; rubrikraderna hoppas över.
            var first = info.Notes.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                  .FirstOrDefault(l => !l.StartsWith('#')) ?? "";
            // Example: the notes "## 1.2\n- **Faster** start" give the lines "## 1.2" and "-
            // **Faster** start"; the heading is skipped, TrimStart gives "**Faster** start", and
            // Replace gives "Faster start".
            UpdateText.Text = first.Length > 0
                ? first.TrimStart('-', ' ').Replace("**", "")
                : "Installeras på någon minut. Abonnemang, favoriter och inställningar finns kvar.";
            UpdateButtons.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
            // I helskärm visas raden först när man lämnar helskärmen.
            if (_isFullscreen) _updateBarWasVisible = true;
            else UpdateBar.Visibility = Visibility.Visible;
            // The text is meant for a manual caller; automatic calls discard it.
            return $"Version {info.Version} finns. Klicka på Installera nu överst i fönstret.";
        }
        catch (Exception ex)
        {
            // Any failure becomes a returned message instead of an exception, so an automatic
            // check fails without a sign.
            return $"Det gick inte att leta efter uppdateringar just nu.\n{ex.Message}";
        }
    }

    /// <summary>
    /// async void because it is an event handler; exceptions are caught inside.
    /// </summary>
    private async void UpdateInstall_Click(object sender, RoutedEventArgs e)
    {
        var info = _update;
        if (info == null || _installing) return;
        var ask = $"IPTV Player {info.Version} laddas ner och installeras. Programmet stängs en kort stund och startar sedan igen."
                + $"\n\nAbonnemang, favoriter och inställningar finns kvar.\n\nVill du fortsätta?";
        if (MessageBox.Show(this, ask, AppInfo.Name, MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;

        // Set before the first await, so checks and repeated clicks are refused while the download
        // runs.
        _installing = true;
        UpdateButtons.IsEnabled = false;
        UpdateProgress.Value = 0;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateText.Text = $"Laddar ner IPTV Player {info.Version} …";
        try
        {
            // A Progress created on the UI thread sends its callbacks back to that thread, so the
            // controls can be set directly.
            var progress = new Progress<(double Percent, string Status)>(p =>
            {
                UpdateProgress.Value = p.Percent;
                UpdateText.Text = p.Status;
            });
            var path = await Updater.DownloadAsync(info, progress);
            UpdateText.Text = "Installerar … programmet startar igen om en stund.";
            ClosePlayer(); // Låt inte en videoström hänga i minnet medan vi stängs.
            Updater.InstallAndExit(path);
        }
        catch (Exception ex)
        {
            // Puts the bar back into a state where the user can try the install again.
            _installing = false;
            UpdateButtons.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
            UpdateText.Text = "Uppdateringen misslyckades.";
            MessageBox.Show(this, $"Uppdateringen kunde inte laddas ner eller installeras.\n\n{ex.Message}",
                AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateNotes_Click(object sender, RoutedEventArgs e)
    {
        var url = _update?.PageUrl;
        // A fixed page is used when the update has no page address of its own.
        OpenUrl(string.IsNullOrEmpty(url) ? "https://updates.example/program/iptv/" : url);
    }

    /// <summary>
    /// Only hides the bar for now; the next automatic check shows it again unless the version was
    /// skipped.
    /// </summary>
    private void UpdateLater_Click(object sender, RoutedEventArgs e) =>
        UpdateBar.Visibility = Visibility.Collapsed;

    private void UpdateSkip_Click(object sender, RoutedEventArgs e)
    {
        if (_update != null)
        {
            // Saved in the settings, so automatic checks ignore only this version; any other
            // version shows the bar again.
            AppState.Current.Settings.SkippedVersion = _update.Version;
            AppState.Current.Save();
        }
        UpdateBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>Öppnar en webbadress i standardwebbläsaren.</summary>
    public static void OpenUrl(string url)
    {
        // Shell execution opens the address with the default handler; failures are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
