/*
 * Drives the live-channel screen, turning the shared library into a country picker, a category
 * list with counts, a filtered channel list and a detail pane with guide entries. Reload sets up
 * the country options, then calls BuildCategories, then ApplyFilter; user events on each list
 * re-run only the later steps. While code sets selections or text itself, the _suppress flag is
 * raised so the matching change handlers ignore those changes. Library, country and favorite
 * events from AppState go through AppState.Ui before anything is rebuilt. Guide lookups are async,
 * and a result is dropped when a newer selection or a cancellation has replaced it.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;

namespace Iptv.Views;

/// <summary>
/// Live TV: country filter → category list → channel grid → detail/EPG.
/// </summary>
public partial class LiveView : UserControl
{
    private readonly AppState _state = AppState.Current;
    /// <summary>
    /// Search typing is sent through this Debouncer, so the filter is not rebuilt on every
    /// keystroke.
    /// </summary>
    private readonly Debouncer _search = new(220);

    private string _country = CountryOption.All;
    /// <summary>
    /// While false, Reload replaces _country with the library's default country. It becomes true
    /// once the user picks a country and goes back to false when the country set changes.
    /// </summary>
    private bool _countryChosen;
    private string _categoryId = CategoryRow.AllId;
    /// <summary>
    /// The channels now bound to ChannelList; Play also hands this exact list to the player as its
    /// channel set.
    /// </summary>
    private List<MediaItem> _current = [];
    private MediaItem? _selected;
    private CancellationTokenSource? _epgCts;
    /// <summary>
    /// Raised around code-driven changes to CountryBox, CategoryList and SearchBox so their
    /// handlers do not rebuild again in the middle of a rebuild.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Ensures the last-played channel is restored at most once for the life of this view.
    /// </summary>
    private bool _restoredLast;

    public LiveView()
    {
        InitializeComponent();
        _state.LibraryChanged += () => AppState.Ui(Reload);
        _state.CountriesChanged += () => AppState.Ui(() => { _countryChosen = false; Reload(); });
        _state.FavoritesChanged += () => AppState.Ui(OnFavoritesChanged);
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppState.IsRefreshing) or nameof(AppState.Status))
                UpdateEmptyState();
        };
        // Builds the first state from whatever library is already loaded, before any change event
        // arrives.
        Reload();
    }

    // ---------------------------------------------------------------- bind

    private void Reload()
    {
        var library = _state.Library;
        UpdateEmptyState();
        if (!_countryChosen)
            _country = LibraryQuery.DefaultCountry(library, ContentKind.Live);

        _suppress = true;
        var countries = LibraryQuery.CountryOptions(library, ContentKind.Live);
        CountryBox.ItemsSource = countries;
        // If the remembered key is no longer offered, the first option is used, so CountryOptions
        // must return at least one entry.
        CountryBox.SelectedItem = countries.FirstOrDefault(o => o.Key == _country) ?? countries[0];
        // Reads the key back from the selection, so a stale key is replaced by the one actually
        // shown.
        _country = ((CountryOption)CountryBox.SelectedItem!).Key;
        _suppress = false;

        // Order matters: categories depend on _country, and the filter depends on the _categoryId
        // that BuildCategories has just validated.
        BuildCategories();
        ApplyFilter();

        // Restore last channel once.
        if (!_restoredLast && library.Live.Count > 0 &&
            _state.Active is { } sub && _state.Settings.LastChannel.TryGetValue(sub.Id, out var lastId))
        {
            // Set before the lookup, so a remembered channel that is missing from the current list
            // is not looked for again.
            _restoredLast = true;
            if (_current.FirstOrDefault(c => c.Id == lastId) is { } last)
            {
                // Selecting the item raises Channel_Changed, which fills the detail pane.
                ChannelList.SelectedItem = last;
                ChannelList.ScrollIntoView(last);
            }
        }
    }

    /// <summary>
    /// No content at all (nothing loaded yet, or a refresh that produced
    /// nothing): show an explanation instead of an empty grid.
    /// </summary>
    private void UpdateEmptyState()
    {
        var empty = _state.Library.Live.Count == 0;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (!empty)
            return;

        // Fully qualified because the EmptyState name in this class refers to the named element in
        // the view.
        var (title, text, needsSource) = Iptv.Views.EmptyState.For(ContentKind.Live);
        EmptyTitle.Text = title;
        EmptyText.Text = text;
        EmptyButton.Visibility = needsSource ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BuildCategories()
    {
        var library = _state.Library;
        var (categories, _, _) = LibraryQuery.Categories(library, ContentKind.Live, _country);
        var inCountry = LibraryQuery.InCountry(library, ContentKind.Live, _country).ToList();
        // Channels per category within the chosen country; any category absent here is left out
        // below.
        var counts = inCountry.GroupBy(i => i.CategoryId).ToDictionary(g => g.Key, g => g.Count());

        var rows = new List<CategoryRow>
        {
            new() { Id = CategoryRow.AllId, Name = "Alla kanaler", Count = inCountry.Count, Icon = Glyph.All },
            new() { Id = CategoryRow.FavoritesId, Name = "Favoriter", Count = library.Live.Count(i => i.IsFavorite), Icon = "\uE735" },
        };
        foreach (var category in categories)
            if (counts.TryGetValue(category.Id, out var count) && count > 0)
                rows.Add(new CategoryRow { Id = category.Id, Name = category.DisplayName, Count = count });

        _suppress = true;
        CategoryList.ItemsSource = rows;
        // When the previous category does not exist in the new row set, for example after a
        // country change, selection falls back to the all-channels row.
        var selected = rows.FirstOrDefault(r => r.Id == _categoryId) ?? rows[0];
        _categoryId = selected.Id;
        CategoryList.SelectedItem = selected;
        _suppress = false;

        // Strips any leading stars and spaces from the country label before it is shown in the
        // subtitle.
        var countryLabel = _country == CountryOption.All ? "" : " · " + ((CountryOption)CountryBox.SelectedItem!).Label.TrimStart('★', ' ');
        SubTitle.Text = $"{Format.Count(inCountry.Count)} kanaler{countryLabel}";
    }

    private void ApplyFilter()
    {
        var library = _state.Library;
        var query = SearchBox.Text.Trim();
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        IEnumerable<MediaItem> filtered;
        string header;
        // A search takes precedence over the selected category and matches names across the whole
        // chosen country.
        if (query.Length > 0)
        {
            filtered = LibraryQuery.InCountry(library, ContentKind.Live, _country)
                .Where(i => LibraryQuery.Matches(i.Name, query));
            header = $"SÖKRESULTAT FÖR \"{query.ToUpperInvariant()}\"";
        }
        else if (_categoryId == CategoryRow.AllId)
        {
            filtered = LibraryQuery.InCountry(library, ContentKind.Live, _country);
            header = "ALLA KANALER";
        }
        else if (_categoryId == CategoryRow.FavoritesId)
        {
            // Favorites and specific categories ignore the country filter and read straight from
            // library.Live.
            filtered = library.Live.Where(i => i.IsFavorite);
            header = "FAVORITER";
        }
        else
        {
            filtered = library.Live.Where(i => i.CategoryId == _categoryId);
            header = (CategoryList.SelectedItem as CategoryRow)?.Name.ToUpperInvariant() ?? "KANALER";
        }

        _current = filtered.ToList();
        // The previous selection is captured so it can be selected again if it is still in the new
        // list.
        var keep = _selected;
        ChannelList.ItemsSource = _current;
        ChannelHeader.Text = header;
        ChannelCount.Text = $"{Format.Count(_current.Count)} st";
        // Shown only when the library has live content; an empty library is covered by the
        // empty-state panel instead.
        NoChannels.Visibility = _current.Count == 0 && library.Live.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoChannels.Text = _categoryId == CategoryRow.FavoritesId && query.Length == 0
            ? "Inga favoriter än. Klicka på stjärnan vid en kanal."
            : "Inga kanaler matchar.";

        if (keep is not null && _current.Contains(keep))
            ChannelList.SelectedItem = keep;
    }

    private void OnFavoritesChanged()
    {
        // Rebuilding the rows updates the favorites count; the channel list is rebuilt only when
        // favorites are on screen, so an un-starred channel drops out.
        BuildCategories();                             // favorites count
        if (_categoryId == CategoryRow.FavoritesId)    // "Favoriter" must reflect an un-star
            ApplyFilter();
        if (_selected is not null)
            DetailFav.IsChecked = _selected.IsFavorite;
    }

    // ---------------------------------------------------------------- events

    private void Country_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress || CountryBox.SelectedItem is not CountryOption option)
            return;
        _country = option.Key;
        _countryChosen = true;
        // Resets to all channels, because the previous category may have no channels in the new
        // country.
        _categoryId = CategoryRow.AllId;   // a category may not exist in this country
        BuildCategories();
        ApplyFilter();
    }

    private void Category_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress || CategoryList.SelectedItem is not CategoryRow row)
            return;
        _categoryId = row.Id;
        // A search overrides the category, so it is cleared; with _suppress raised, the clear does
        // not also queue a debounced filter.
        if (SearchBox.Text.Length > 0) { _suppress = true; SearchBox.Text = ""; _suppress = false; }
        ApplyFilter();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // The hint updates even for suppressed, code-driven text changes.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_suppress)
            return;
        _search.Run(ApplyFilter);
    }

    private void Channel_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ChannelList.SelectedItem is MediaItem item)
            ShowDetails(item);
    }

    private void Channel_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click on the star toggles favorite – don't also play.
        if (e.OriginalSource is DependencyObject src && FindParent<ToggleButton>(src) is not null)
            return;
        // Plays the current selection, which the first click of the double-click has already set.
        if (ChannelList.SelectedItem is MediaItem item)
            Play(item);
    }

    private void Channel_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ChannelList.SelectedItem is MediaItem item)
        {
            Play(item);
            // Marks the key as handled so the list does not process Enter any further.
            e.Handled = true;
        }
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is { } item)
            Play(item);
    }

    private void Star_Click(object sender, RoutedEventArgs e)
    {
        // Passes the item's IsFavorite value as read after the toggle has been clicked.
        if (sender is ToggleButton { DataContext: MediaItem item })
            _state.SetFavorite(item, item.IsFavorite);
    }

    private void DetailFav_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not null)
            _state.SetFavorite(_selected, DetailFav.IsChecked == true);
    }

    private void GoToSubs_Click(object sender, RoutedEventArgs e) =>
        MainWindow.Instance.Navigate("Subs");

    private void Play(MediaItem item)
    {
        // Records the channel before playback starts.
        _state.RememberChannel(item);
        MainWindow.Instance.Play(new PlayRequest
        {
            Item = item,
            Channels = _current,
        });
    }

    // ---------------------------------------------------------------- detail/epg

    private async void ShowDetails(MediaItem item)
    {
        _selected = item;
        NoSelection.Visibility = Visibility.Collapsed;
        DetailPanel.Visibility = Visibility.Visible;

        DetailName.Text = item.Title;
        DetailInitials.Text = item.Initials;
        RemoteImage.SetUrl(DetailLogo, item.Logo);
        DetailInitials.Visibility = string.IsNullOrEmpty(item.Logo) ? Visibility.Visible : Visibility.Collapsed;
        DetailCategory.Text = _state.Library.LiveCategories.FirstOrDefault(c => c.Id == item.CategoryId)?.Name ?? "";
        DetailFav.IsChecked = item.IsFavorite;

        // Clears the previous channel's guide and cancels any lookup still running for it.
        EpgList.ItemsSource = null;
        EpgMessage.Visibility = Visibility.Visible;
        _epgCts?.Cancel();

        if (!EpgService.IsAvailable(_state.Active))
        {
            EpgMessage.Text = "TV-guide finns inte för den här spellistan.";
            return;
        }

        // The local cts is what is checked after the await, because the field may already hold a
        // newer source by then.
        var cts = _epgCts = new CancellationTokenSource();
        EpgMessage.Text = "Hämtar TV-guide…";
        var entries = await EpgService.GetAsync(_state.Active, item, cts.Token);
        // The result is discarded when a newer selection has cancelled this load or replaced
        // _selected.
        if (cts.IsCancellationRequested || !ReferenceEquals(_selected, item))
            return;

        // Only the first three guide entries are shown; the message appears only when there are
        // none.
        EpgList.ItemsSource = entries.Take(3).ToList();
        EpgMessage.Text = "Ingen TV-guide för den här kanalen.";
        EpgMessage.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The nearest T above the element in the visual tree, or null.</summary>
    public static T? FindParent<T>(DependencyObject? element) where T : DependencyObject
    {
        // Checks the element itself first; it moves up through the visual parent for Visual or
        // Visual3D nodes and through the logical parent otherwise, for example for text elements
        // inside a template.
        while (element != null && element is not T)
            element = element is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        return element as T;
    }
}

/// <summary>Segoe MDL2 Assets glyphs of the category rows.</summary>
public static class Glyph
{
    /// <summary>
    /// Icon of the all-channels row in the category list.
    /// </summary>
    public const string All = "\uE71D";
}
