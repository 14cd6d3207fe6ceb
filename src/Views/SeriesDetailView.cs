/*
 * Shows a series' detail page, filling title, poster, plot and meta from the passed item at once,
 * then replacing them with fuller details that LoadAsync fetches in the background. LoadAsync also
 * builds the season list and flattens every episode into one ordered list. UpdateProgress reads
 * the saved progress for each episode and for the series to choose the next episode and the play
 * button text, and it runs again whenever WatchProgress raises Changed, until the view unloads. A
 * season is shown either through its RadioButton (Season_Checked) or directly by SelectSeason, and
 * every play action passes the flattened list plus an index to the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;

namespace Iptv.Views;

/// <summary>
/// Detaljsidan för serier: hero med backdrop, handling, skådespelare och
/// avsnitt grupperade per säsong med bild och handling per rad. Hämtar detaljerna (avsnitt m.m.)
/// från Xtream i bakgrunden och visar dem när de kommer.
/// </summary>
public partial class SeriesDetailView : UserControl
{
    private readonly MediaItem _item;
    private readonly Action _back;
    /// <summary>
    /// _seasons and _all stay empty until LoadAsync succeeds; _all is all seasons' episodes in
    /// season order, and positions in it become PlayRequest.EpisodeIndex.
    /// </summary>
    private List<Season> _seasons = [];
    private List<Episode> _all = [];
    /// <summary>
    /// Episode the play button targets; only UpdateProgress sets it.
    /// </summary>
    private Episode? _next;
    /// <summary>
    /// Season currently bound to EpisodeList, kept so a progress refresh can rebind the same list.
    /// </summary>
    private Season? _shownSeason;

    public SeriesDetailView(MediaItem item, string backText, Action back)
    {
        _item = item;
        _back = back;
        InitializeComponent();
        BackText.Text = backText;
        TitleText.Text = item.Title;
        Initials.Text = item.Initials;
        RemoteImage.SetUrl(Poster, item.Logo);
        PlotText.Text = item.Plot ?? "";
        SetMeta(item.Year, item.Genre, item.Rating, null);
        UpdateFav();
        // Not awaited, so the constructor returns and the page shows the item's basic data while
        // details load.
        _ = LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        var d = await AppState.Current.GetSeriesDetailsAsync(_item);
        if (!IsLoaded) return;     // användaren hann lämna sidan
        LoadingText.Visibility = Visibility.Collapsed;

        // Without a season list from the service, seasons are built by grouping episodes on
        // Season, ascending, each sorted by Number; episodes tagged 2, 1, 2 give season 1 then
        // season 2.
        _seasons = d.Seasons.Count > 0
            ? d.Seasons
            : d.Episodes.GroupBy(e => e.Season).OrderBy(g => g.Key).Select(g =>
            {
                var s = new Season { Number = g.Key };
                s.Episodes.AddRange(g.OrderBy(e => e.Number));
                return s;
            }).ToList();
        _all = _seasons.SelectMany(s => s.Episodes).ToList();
        // This early return leaves progress unsubscribed and the meta line without a season count.
        if (_all.Count == 0) { LoadingText.Text = "Inga avsnitt hittades."; LoadingText.Visibility = Visibility.Visible; return; }

        // Detail values win; the item's own fields fill in where the details have null.
        SetMeta(d.Item.Year ?? _item.Year, d.Item.Genre ?? _item.Genre, d.Item.Rating ?? _item.Rating, _seasons.Count);
        PlotText.Text = string.IsNullOrWhiteSpace(d.Item.Plot) ? _item.Plot ?? "Ingen handling finns tillgänglig." : d.Item.Plot;
        var cast = !string.IsNullOrWhiteSpace(d.Item.Cast) ? d.Item.Cast : d.Item.Director;
        CastPanel.Visibility = Visibility.Visible;
        CastText.Text = string.IsNullOrWhiteSpace(cast) ? "Skådespelarinformation finns inte tillgänglig." : cast;
        RemoteImage.SetUrl(Poster, string.IsNullOrWhiteSpace(d.Item.Poster) ? _item.Logo : d.Item.Poster);
        if (!string.IsNullOrWhiteSpace(d.Backdrop))
        {
            RemoteImage.SetUrl(Backdrop, d.Backdrop);
            Backdrop.Visibility = Visibility.Visible;
        }

        SeasonList.ItemsSource = _seasons;
        // _seasons[0] exists here because _all is non-empty.
        EpisodeList.ItemsSource = _seasons[0].Episodes;
        WatchProgress.Changed += OnProgressChanged;
        // Unsubscribing on unload stops progress changes from calling into a page that has left.
        Unloaded += (_, _) => WatchProgress.Changed -= OnProgressChanged;
        UpdateProgress();
        // Queued at Loaded priority so season containers exist before SelectSeason looks for their
        // RadioButtons; it opens the next episode's season, or the first.
        Dispatcher.BeginInvoke(() => SelectSeason(_next?.Season ?? _seasons[0].Number), DispatcherPriority.Loaded);
    }

    // Visningsstatus: första ej-sedda avsnittet står redo på knappen och i avsnittslistan.
    private void OnProgressChanged() => Dispatcher.BeginInvoke(() =>
    {
        UpdateProgress();
        // Setting null first makes EpisodeList rebuild rows for the same episode objects whose
        // Watched and Progress just changed.
        if (_shownSeason != null) { EpisodeList.ItemsSource = null; EpisodeList.ItemsSource = _shownSeason.Episodes; }
    });

    private void UpdateProgress()
    {
        if (_all.Count == 0) return;
        foreach (var e in _all)
        {
            var p = WatchProgress.Get(WatchProgress.EpisodeKey(_item, e));
            e.Watched = p?.Finished ?? false;
            // A resumable episode shows at least 2% so its bar stays visible; a Fraction of 0.005
            // is shown as 0.02.
            e.Progress = p != null && p.CanResume ? Math.Max(p.Fraction, .02) : 0;
        }
        var s = WatchProgress.Get(WatchProgress.SeriesKey(_item));
        // -1 when there is no series record, no stored episode id, or the id no longer matches any
        // episode.
        var i = s?.EpisodeId != null ? _all.FindIndex(e => e.Id == s.EpisodeId) : -1;
        long resumeAt = 0;
        if (i < 0) { _next = _all[0]; PlayText.Text = "Spela " + _next.Code; }
        else
        {
            var cur = _all[i];
            resumeAt = WatchProgress.ResumePosition(WatchProgress.EpisodeKey(_item, cur));
            // A finished current episode moves on to the next one; if it was the last, play wraps
            // to the first.
            if (cur.Watched && i + 1 < _all.Count) { _next = _all[i + 1]; PlayText.Text = "Spela nästa: " + _next.Code; }
            else if (cur.Watched) { _next = _all[0]; PlayText.Text = "Spela från början: " + _next.Code; }
            else { _next = cur; PlayText.Text = resumeAt > 0 ? "Fortsätt " + cur.Code + " från " + Format.Time(TimeSpan.FromMilliseconds(resumeAt)) : "Fortsätt " + cur.Code; }
        }
        // Börja om-knappen syns när avsnittet faktiskt har ett sparat läge.
        StartOverButton.Visibility = resumeAt > 0 && _next is { Watched: false } ? Visibility.Visible : Visibility.Collapsed;
    }

    // Visa aktuell (eller första) säsong oavsett om den råkar ligga längre ned i listan.
    private void SelectSeason(int number)
    {
        var idx = Math.Max(0, _seasons.FindIndex(x => x.Number == number));   // 0 om inte hittat
        // ContainerFromIndex gives null while the season row has not been generated, so the else
        // branch binds the episodes without a checked button.
        if (SeasonList.ItemContainerGenerator.ContainerFromIndex(idx) is DependencyObject cont
            && FindChild<RadioButton>(cont) is { } rb)
            rb.IsChecked = true;                              // Season_Checked visar säsongens avsnitt
        else
        {
            _shownSeason = _seasons[idx];
            EpisodeList.ItemsSource = _shownSeason.Episodes;
        }
    }

    private void StartOver_Click(object sender, RoutedEventArgs e)
    {
        if (_next != null) Play(_next, startOver: true);
    }

    private void SetMeta(int? year, string? genre, double? rating, int? seasons)
    {
        var bits = new List<string>();
        if (year.HasValue) bits.Add(year.Value.ToString());
        if (!string.IsNullOrWhiteSpace(genre)) bits.Add(genre!);
        // The pattern drops null, zero and negative ratings; the rest print with one decimal, e.g.
        // 7.46 gives ★ 7.5.
        if (rating is > 0) bits.Add($"★ {rating:0.0}");
        var metaBase = string.Join("  ·  ", bits);
        if (seasons is null)
            MetaText.Text = metaBase;
        else
        {
            // Appended after the other parts, or alone when none exist, e.g. 3 gives "3 säsonger".
            var s = seasons == 1 ? "1 säsong" : $"{seasons} säsonger";
            MetaText.Text = metaBase.Length > 0 ? metaBase + "  ·  " + s : s;
        }
    }

    private void Season_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.DataContext is Season s)
        {
            _shownSeason = s;
            EpisodeList.ItemsSource = s.Episodes;
        }
    }

    private void Episode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is Episode ep) Play(ep);
    }

    private void PlayFirst_Click(object sender, RoutedEventArgs e)
    {
        // Before details arrive _all is empty and the click does nothing.
        if (_all.Count > 0) Play(_next ?? _all[0]);
    }

    private void Play(Episode ep, bool startOver = false) =>
        MainWindow.Instance.Play(new PlayRequest
        {
            Item = _item, Episodes = _all, EpisodeIndex = Math.Max(0, _all.IndexOf(ep)),
            StartOver = startOver
        });

    private void UpdateFav()
    {
        FavIcon.Text = _item.IsFavorite ? "\uE735" : "\uE734";
        FavIcon.Foreground = (Brush)FindResource(_item.IsFavorite ? "WarnBrush" : "TextBrush");
        FavText.Text = _item.IsFavorite ? "Favorit" : "Lägg till i favoriter";
    }

    private void Fav_Click(object sender, RoutedEventArgs e)
    {
        // UpdateFav reads _item.IsFavorite after the toggle, so the display follows whatever
        // ToggleFavorite left on the item.
        AppState.Current.ToggleFavorite(_item);
        UpdateFav();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _back();

    /// <summary>The first T below the element in the visual tree, or null.</summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // Depth-first: each child is checked, then its whole subtree, before the next sibling.
            if ((child as T ?? FindChild<T>(child)) is { } found)
                return found;
        }
        return null;
    }
}
