/*
 * The settings page mirrors the saved settings of AppState.Current in its controls. Load fills the
 * controls once while _loading is set, so the selection handlers do not write values back during
 * setup. After that, each handler writes one setting and calls SettingsChanged. The country chips
 * are rebuilt from the library's categories on every LibraryChanged. CountriesChanged only
 * re-syncs the only-favorites box. The image cache summary is recomputed whenever the view becomes
 * visible and after the cache is cleared.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;

namespace Iptv.Views;

/// <summary>
/// Inställningar.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// A combo box entry whose Label is shown through ToString. Value is a boxed int of
    /// milliseconds or a format string, and the handlers cast it back to that type.
    /// </summary>
    private sealed record Choice(string Label, object Value)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// One chip per country code. Count is the number of live, movie and series categories for that
    /// code, or 0 for a saved favorite that no longer appears in the catalog.
    /// </summary>
    public sealed class CountryChip
    {
        public required string Code { get; init; }
        public required string Name { get; init; }
        public int Count { get; init; }
        public bool IsFavorite { get; init; }
        public string CountText => Format.Count(Count);
        public string Tip => Countries.DisplayName(Code) + " – " + Format.Count(Count) + " kategorier";
    }

    private readonly AppState _state = AppState.Current;
    /// <summary>
    /// True only while Load populates the controls. It makes Buffer_Changed and Format_Changed
    /// ignore the selection events that setup raises.
    /// </summary>
    private bool _loading;

    public SettingsView()
    {
        InitializeComponent();

        _state.LibraryChanged += () => AppState.Ui(BuildCountries);
        _state.CountriesChanged += () => AppState.Ui(() => OnlyFavBox.IsChecked = _state.Settings.OnlyFavoriteCountries);
        IsVisibleChanged += (_, _) => { if (IsVisible) UpdateCacheText(); };

        Load();
    }

    private void Load()
    {
        _loading = true;
        var s = _state.Settings;

        OnlyFavBox.IsChecked = s.OnlyFavoriteCountries;
        HwBox.IsChecked = s.HardwareDecoding;
        UpdatesBox.IsChecked = s.CheckForUpdates;
        UaBox.Text = s.UserAgent;

        // buffert som sekunder i stället för millisekunder
        var buffers = new[] { 1000, 2000, 3000, 5000, 8000 }
            .Select(ms => new Choice(ms == 1000 ? "1 sekund (snabbt byte)" : ms == 2000 ? "2 sekunder (standard)" : $"{ms / 1000} sekunder", ms))
            .ToList();
        BufferBox.ItemsSource = buffers;
        // Picks the option nearest the saved value. For a saved 2500, the distances are 1500, 500,
        // 500, 2500 and 5500. MinBy keeps the first minimum, so 2000 is chosen over 3000.
        BufferBox.SelectedItem = buffers.MinBy(b => Math.Abs((int)b.Value - s.NetworkCachingMs));

        // TS är standard. HLS finns som alternativ.
        var formats = new List<Choice> { new("TS (standard)", "ts"), new("HLS (m3u8)", "m3u8") };
        FormatBox.ItemsSource = formats;
        // A saved format matching neither value falls back to the first entry, TS.
        FormatBox.SelectedItem = formats.FirstOrDefault(f => (string)f.Value == s.LiveFormat) ?? formats[0];

        _loading = false;

        BuildCountries();
        UpdateCacheText();
    }

    private void BuildCountries()
    {
        var library = _state.Library;
        // Codes are grouped case-insensitively, so "se" and "SE" count together. The group key
        // keeps the spelling of the first category seen.
        var countries = library.LiveCategories.Concat(library.MovieCategories).Concat(library.SeriesCategories)
            .Where(c => c.Country != null)
            .GroupBy(c => c.Country!, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, Count: g.Count())).ToList();

        // även sparade favorit-länder som inte längre finns i katalogen syns
        foreach (var fav in _state.Settings.FavoriteCountries)
            if (!countries.Any(a => string.Equals(a.Key, fav, StringComparison.OrdinalIgnoreCase)))
                countries.Add((fav, 0));

        // Favorites sort first, then countries with more categories.
        CountryList.ItemsSource = countries
            .OrderByDescending(a => _state.IsFavoriteCountry(a.Key))
            .ThenByDescending(a => a.Count)
            .Select(a => new CountryChip
            {
                Code = a.Key,
                Name = Countries.ShortName(a.Key),
                Count = a.Count,
                IsFavorite = _state.IsFavoriteCountry(a.Key)
            }).ToList();

        CountryEmpty.Visibility = countries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Country_Click(object sender, RoutedEventArgs e)
    {
        // Click is raised after the toggle has flipped, so IsChecked already holds the new
        // favorite state.
        if (sender is ToggleButton { DataContext: CountryChip c } t)
            _state.SetFavoriteCountry(c.Code, t.IsChecked == true);
    }

    private void OnlyFav_Click(object sender, RoutedEventArgs e) => _state.SetOnlyFavoriteCountries(OnlyFavBox.IsChecked == true);

    private void Buffer_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A null selection is ignored as well as loading.
        if (_loading || BufferBox.SelectedItem is not Choice c) return;
        _state.Settings.NetworkCachingMs = (int)c.Value;
        _state.SettingsChanged();
    }

    private void Format_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || FormatBox.SelectedItem is not Choice c) return;
        _state.Settings.LiveFormat = (string)c.Value;
        _state.SettingsChanged();
    }

    private void Hw_Click(object sender, RoutedEventArgs e)
    {
        _state.Settings.HardwareDecoding = HwBox.IsChecked == true;
        _state.SettingsChanged();
        // Called after the new decoding flag has been stored and announced.
        Playback.ApplySettings();
    }

    private void Updates_Click(object sender, RoutedEventArgs e)
    {
        _state.Settings.CheckForUpdates = UpdatesBox.IsChecked == true;
        _state.SettingsChanged();
    }

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the awaited check returns, so manual checks cannot
        // overlap. The returned text replaces the status message.
        CheckNowButton.IsEnabled = false;
        UpdateStatus.Text = "Letar …";
        var text = await MainWindow.Instance.CheckForUpdateAsync(manual: true);
        UpdateStatus.Text = text;
        CheckNowButton.IsEnabled = true;
    }

    private void DownloadPage_Click(object sender, RoutedEventArgs e) => MainWindow.OpenUrl("https://downloads.example/program/iptv/");

    private void Ua_LostFocus(object sender, RoutedEventArgs e)
    {
        // The box text is compared and stored trimmed, so edits that only change surrounding
        // spaces do not trigger SettingsChanged.
        if (_state.Settings.UserAgent == UaBox.Text.Trim()) return;
        _state.Settings.UserAgent = UaBox.Text.Trim();
        _state.SettingsChanged();
    }

    private void ClearImages_Click(object sender, RoutedEventArgs e)
    {
        // Any exception, such as a missing folder or a locked file, stops the loop and is
        // swallowed. The summary is refreshed either way.
        try { foreach (var f in Directory.EnumerateFiles(AppPaths.ImageCache, "*.img")) File.Delete(f); } catch { }
        UpdateCacheText();
    }

    private void OpenData_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(AppPaths.Roaming) { UseShellExecute = true }); } catch { }
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        // When the log file is absent, an entry is written first, before the file is handed to the
        // shell to open.
        if (!File.Exists(Log.FilePath)) Log.Info("Loggen öppnades");
        try { Process.Start(new ProcessStartInfo(Log.FilePath) { UseShellExecute = true }); } catch { }
    }

    private void UpdateCacheText()
    {
        try
        {
            var files = new DirectoryInfo(AppPaths.ImageCache).EnumerateFiles("*.img").ToList();
            // Bytes are divided twice by 1024. For example, 3,145,728 bytes shows as 3.0 MB.
            var size = files.Sum(f => f.Length) / 1024d / 1024d;
            CacheText.Text = $"Bildcache: {Format.Count(files.Count)} bilder, {size:0.0} MB";
        }
        catch { CacheText.Text = ""; }
    }
}
