/*
 * Shows one movie's detail page. The constructor fills the page from the MediaItem, and LoadAsync
 * then fetches extra movie info from an Xtream server to add plot, director, cast, images and
 * metadata. Saved watch progress sets the play label, the start-over button and the progress bar,
 * and these refresh whenever WatchProgress.Changed fires while the view is loaded. Play, favorite
 * and back actions hand off to MainWindow, AppState and the supplied callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;

namespace Iptv.Views;

/// <summary>Detaljer för en film: beskrivning, spela direkt eller starta om, favorit.</summary>
public partial class MovieDetailView : UserControl
{
    readonly MediaItem _item;
    readonly Action _back;

    public MovieDetailView(MediaItem item, string backText, Action back)
    {
        _item = item;
        _back = back;
        InitializeComponent();

        BackText.Text = backText;
        TitleText.Text = item.Title;
        Initials.Text = item.Initials;
        RemoteImage.SetUrl(Poster, item.Logo);
        PlotText.Text = item.Plot ?? "";
        // Shows a dash when no category matches the item's CategoryId or the match has no name.
        CategoryText.Text = AppState.Current.Library.MovieCategories
                                .FirstOrDefault(c => c.Id == item.CategoryId)?.Name ?? "–";

        SetMeta(item.Year, item.Genre, null, item.Rating);
        UpdateFav();
        UpdateProgress();
        // Fire-and-forget: LoadAsync catches fetch errors itself and always hides the loading
        // text.
        _ = LoadAsync();

        // BeginInvoke queues the refresh on the UI thread, so Changed may be raised from any
        // thread.
        Action changed = () => Dispatcher.BeginInvoke(UpdateProgress);
        // Removing before adding keeps a single subscription even if Loaded fires more than once,
        // and Unloaded detaches it again.
        Loaded += (_, _) => { WatchProgress.Changed -= changed; WatchProgress.Changed += changed; };
        Unloaded += (_, _) => WatchProgress.Changed -= changed;
    }

    /// <summary>Visar hur långt uppspelningen har kommit på den här filmen.</summary>
    void UpdateProgress()
    {
        var entry = WatchProgress.Get(WatchProgress.MovieKey(_item));
        long ms = WatchProgress.ResumePosition(WatchProgress.MovieKey(_item));
        // A positive resume position offers "continue" plus start-over; the bar appears only if
        // the entry has a positive fraction.
        if (ms > 0)
        {
            PlayText.Text = "Fortsätt från " + Format.Time(TimeSpan.FromMilliseconds(ms));
            StartOverButton.Visibility = Visibility.Visible;
            WatchBar.Value = entry?.Fraction ?? 0;
            WatchBar.Visibility = entry != null && entry.Fraction > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            // With no resume point, "play again" is shown only when the entry is marked finished.
            PlayText.Text = entry?.Finished == true ? "Spela igen" : "Spela film";
            StartOverButton.Visibility = Visibility.Collapsed;
            WatchBar.Visibility = Visibility.Collapsed;
        }
    }

    void StartOver_Click(object? sender, RoutedEventArgs e) =>
        MainWindow.Instance.Play(new PlayRequest { Item = _item, StartOver = true });

    async Task LoadAsync()
    {
        // Only Xtream sources are queried for movie info; any other source just hides the loading
        // text.
        var creds = AppState.Current.Active is { Type: SourceType.Xtream } s ? s.XtreamCredentials() : null;
        if (creds == null) { LoadingText.Visibility = Visibility.Collapsed; return; }

        try
        {
            var client = new XtreamClient(creds.Value.Server, creds.Value.User, creds.Value.Pass);
            var info = await client.GetMovieInfoAsync(_item.Id);
            if (!string.IsNullOrWhiteSpace(info.Plot)) PlotText.Text = info.Plot;
            if (!string.IsNullOrWhiteSpace(info.Director))
            { DirectorText.Text = info.Director; DirectorPanel.Visibility = Visibility.Visible; }
            if (!string.IsNullOrWhiteSpace(info.Cast))
            { CastText.Text = info.Cast; CastPanel.Visibility = Visibility.Visible; }
            // The cover is used only when the item has no logo, so an existing poster is kept.
            if (string.IsNullOrEmpty(_item.Logo) && !string.IsNullOrEmpty(info.Cover))
                RemoteImage.SetUrl(Poster, info.Cover);
            if (!string.IsNullOrEmpty(info.Backdrop))
                RemoteImage.SetUrl(Backdrop, info.Backdrop);
            // Server values win and item values fill the gaps; duration comes only from the
            // server.
            SetMeta(info.Year ?? _item.Year, info.Genre ?? _item.Genre, info.Duration, info.Rating ?? _item.Rating);
        }
        catch { /* beskrivningen är bonus – åtgärderna fungerar ändå */ }

        LoadingText.Visibility = Visibility.Collapsed;
        // Runs after a failed fetch too, so an empty plot always ends up with the placeholder.
        if (string.IsNullOrWhiteSpace(PlotText.Text)) PlotText.Text = "Ingen beskrivning finns.";
    }

    void SetMeta(int? year, string? genre, string? duration, double? rating)
    {
        var parts = new List<string>();
        // Example: year 2010, genre "Drama", empty duration and rating 8 give "2010  ·  Drama  ·
        // ★ 8.0"; a null or zero rating is left out.
        if (year != null) parts.Add(year.ToString()!);
        if (!string.IsNullOrWhiteSpace(genre)) parts.Add(genre!);
        string d = Format.Duration(duration);
        if (d.Length > 0) parts.Add(d);
        if (rating is > 0) parts.Add($"★ {rating:0.0}");
        MetaText.Text = string.Join("  ·  ", parts);
    }

    void UpdateFav()
    {
        FavIcon.Text = _item.IsFavorite ? "\uE735" : "\uE734";
        FavIcon.Foreground = (System.Windows.Media.Brush)FindResource(_item.IsFavorite ? "WarnBrush" : "TextBrush");
        FavText.Text = _item.IsFavorite ? "Favorit" : "Lägg till i favoriter";
    }

    /// <summary>
    /// Refreshes icon and text right after toggling so the button shows the new state.
    /// </summary>
    void Fav_Click(object? sender, RoutedEventArgs e) { AppState.Current.ToggleFavorite(_item); UpdateFav(); }

    void Play_Click(object? sender, RoutedEventArgs e) =>
        MainWindow.Instance.Play(new PlayRequest { Item = _item });

    void Back_Click(object? sender, RoutedEventArgs e) => _back();
}
