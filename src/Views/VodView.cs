/*
 * Drives a browse page for one content kind, movies or series, where the user narrows the library
 * by country, category, search text, year and sort, then opens a poster's detail page in place of
 * the list. Reload picks the country and fills its box, BuildCategories derives category rows and
 * counts from the items in that country, and ApplyFilter turns the current selection into the
 * poster list. The _suppress flag is raised whenever code sets a selection itself, so the Changed
 * handlers ignore those changes. State events arriving while the view is hidden only set _dirty,
 * and the next time the view becomes visible it runs a full Reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Iptv.Controls;
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;

namespace Iptv.Views;

/// <summary>The same two list/detail pages serve both tabs.</summary>
public partial class VodView : UserControl
{
    /// <summary>
    /// Fixed per instance; it picks the texts, the saved sort setting and which library items are
    /// shown.
    /// </summary>
    private readonly ContentKind _kind;
    private readonly AppState _state = AppState.Current;

    /// <summary>
    /// Search_Changed passes ApplyFilter to this instead of calling it directly.
    /// </summary>
    private readonly Debouncer _search = new(250);
    /// <summary>
    /// The selection keys. _categoryId is either one of the special ids (all, favorites, continue)
    /// or a real category id.
    /// </summary>
    private string _country = CountryOption.All;
    private string _categoryId = CategoryRow.AllId;

    // The country default applies whenever the provider's set changes. A choice the user
    // has made themselves survives a refresh.
    private bool _countryChosen;
    /// <summary>
    /// Without this guard, filling CountryBox in Reload would fire Country_Changed, mark the
    /// country as chosen and reset the category.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Set when an event arrives while the view is hidden. The next visibility change then does one
    /// full Reload.
    /// </summary>
    private bool _dirty;

    /// <summary>
    /// The plural noun used in the subtitle and in empty messages.
    /// </summary>
    private string What => _kind == ContentKind.Movie ? "filmer" : "serier";

    public VodView(ContentKind kind)
    {
        _kind = kind;
        InitializeComponent();

        TitleText.Text = kind == ContentKind.Movie ? "Filmer" : "Serier";
        EmptyIcon.Text = kind == ContentKind.Movie ? "\uE8B2" : "\uE714";
        SearchHint.Text = kind == ContentKind.Movie ? "Sök film…" : "Sök serie…";
        Posters.ItemClicked += OpenDetail;

        _suppress = true;
        SortBox.ItemsSource = LibraryQuery.SortOptions;
        // The sort is restored per kind from settings. An unknown saved key falls back to the
        // first option.
        var sortKey = kind == ContentKind.Movie ? _state.Settings.MovieSort : _state.Settings.SeriesSort;
        SortBox.SelectedItem = LibraryQuery.SortOptions.FirstOrDefault(s => s.Key == sortKey)
                               ?? LibraryQuery.SortOptions[0];

        var years = LibraryQuery.YearOptions();
        YearBox.ItemsSource = years;
        YearBox.SelectedItem = years[0];
        _suppress = false;

        // Every state handler does its work through AppState.Ui. A hidden view only records _dirty
        // so the work waits until it is shown.
        _state.LibraryChanged += () => AppState.Ui(() =>
        {
            if (IsVisible) Reload();
            else _dirty = true;
        });
        _state.CountriesChanged += () => AppState.Ui(() =>
        {
            // A new country set clears the user's choice so Reload applies the default again.
            _countryChosen = false;
            if (IsVisible) Reload();
            else _dirty = true;
        });
        _state.FavoritesChanged += () => AppState.Ui(() =>
        {
            if (!IsVisible) { _dirty = true; return; }
            // Favorites only change counts, so the list is refiltered only when the favorites row
            // is active.
            BuildCategories();
            if (_categoryId == CategoryRow.FavoritesId) ApplyFilter();
        });
        // A running refresh is not an empty library.
        _state.PropertyChanged += (_, e) =>
        {
            // Only these two properties affect which empty text is shown.
            if (e.PropertyName is "IsRefreshing" or "Status") UpdateEmptyState();
        };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && _dirty) Reload();
        };
        WatchProgress.Changed += () => AppState.Ui(() =>
        {
            if (!IsVisible) { _dirty = true; return; }
            BuildCategories();
            if (_categoryId == CategoryRow.ContinueId) ApplyFilter();
        });

        Reload();
    }

    private void Reload()
    {
        // Cleared first so a Reload from any path satisfies a pending visibility catch-up.
        _dirty = false;
        var library = _state.Library;
        UpdateEmptyState();
        if (!_countryChosen)
            _country = LibraryQuery.DefaultCountry(library, _kind);

        _suppress = true;
        var options = LibraryQuery.CountryOptions(library, _kind);
        CountryBox.ItemsSource = options;
        // If the kept country vanished after a refresh, the first option is selected and _country
        // is rewritten to match what the box shows.
        CountryBox.SelectedItem = options.FirstOrDefault(o => o.Key == _country) ?? options[0];
        _country = ((CountryOption)CountryBox.SelectedItem).Key;
        _suppress = false;

        BuildCategories();
        ApplyFilter();
    }

    /// <summary>
    /// No library and nothing to filter: an empty list hides whether the provider served
    /// nothing or the app has not asked yet, so the page says which one it is.
    /// </summary>
    private void UpdateEmptyState()
    {
        // Counts every item of the kind, not just the current country. An empty country therefore
        // shows the poster list's own empty message instead.
        var empty = _state.Library.ItemsOf(_kind).Count == 0;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (!empty) return;

        // Qualified because EmptyState also names the control on this page.
        var (title, text, showButton) = Views.EmptyState.For(_kind);
        EmptyTitle.Text = title;
        EmptyText.Text = text;
        EmptyButton.Visibility = showButton ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BuildCategories()
    {
        var library = _state.Library;
        var (ordered, _, _) = LibraryQuery.Categories(library, _kind, _country);
        var inCountry = LibraryQuery.InCountry(library, _kind, _country).ToList();
        // Per-category counts come only from items in the current country.
        var counts = inCountry.GroupBy(i => i.CategoryId).ToDictionary(g => g.Key, g => g.Count());

        // The "all" row counts in-country items, while Favorites counts favorites across all
        // countries.
        var rows = new List<CategoryRow>
        {
            new() { Id = CategoryRow.AllId, Name = _kind == ContentKind.Movie ? "Alla filmer" : "Alla serier", Count = inCountry.Count },
            new()
            {
                Id = CategoryRow.FavoritesId, Name = "Favoriter", Icon = "\uE735",
                Count = library.ItemsOf(_kind).Count(i => i.IsFavorite),
            },
        };
        var progress = LibraryQuery.InProgress(library, _kind).Count;
        // Continue is inserted at index 1 only when something is in progress, giving the order
        // All, Continue, Favorites, then categories.
        if (progress > 0)
            rows.Insert(1, new CategoryRow { Id = CategoryRow.ContinueId, Name = "Fortsätt titta", Count = progress, Icon = "\uE768" });

        foreach (var category in ordered)
        {
            // Categories with no items in the current country are left out.
            if (counts.TryGetValue(category.Id, out int n) && n > 0)
                rows.Add(new CategoryRow { Id = category.Id, Name = category.DisplayName, Count = n });
        }

        _suppress = true;
        CategoryList.ItemsSource = rows;
        // Keeps the current category if its row still exists, otherwise falls back to All; e.g.
        // Continue vanishes once nothing is in progress.
        var keep = rows.FirstOrDefault(r => r.Id == _categoryId) ?? rows[0];
        _categoryId = keep.Id;
        CategoryList.SelectedItem = keep;
        _suppress = false;

        // The country label's leading star and spaces are stripped before it is appended to the
        // subtitle.
        var scope = _country == CountryOption.All ? "" : " · " + ((CountryOption)CountryBox.SelectedItem).Label.TrimStart(new[] { '★', ' ' });
        SubTitle.Text = $"{Format.Count(inCountry.Count)} {What}{scope}";
    }

    private void ApplyFilter()
    {
        var library = _state.Library;
        var query = SearchBox.Text.Trim();
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        string header;
        IEnumerable<MediaItem> scope;
        // Non-empty search text overrides the category and searches every item in the current
        // country.
        if (query.Length > 0)
        {
            scope = LibraryQuery.InCountry(library, _kind, _country)
                .Where(i => LibraryQuery.Matches(i.Name, query));
            header = $"SÖKRESULTAT FÖR \"{query.ToUpperInvariant()}\"";
        }
        else if (_categoryId == CategoryRow.AllId)
        {
            scope = LibraryQuery.InCountry(library, _kind, _country);
            header = _kind == ContentKind.Movie ? "ALLA FILMER" : "ALLA SERIER";
        }
        else if (_categoryId == CategoryRow.FavoritesId)
        {
            // Favorites ignore the country, matching the count on their row.
            scope = library.ItemsOf(_kind).Where(i => i.IsFavorite);
            header = "FAVORITER";
        }
        else if (_categoryId == CategoryRow.ContinueId)
        {
            // Continue returns early, so no year filter or sort applies and the InProgress order
            // is kept.
            var items = LibraryQuery.InProgress(library, _kind);
            ResultHeader.Text = "FORTSÄTT TITTA";
            ResultCount.Text = $"{Format.Count(items.Count)} st";
            Posters.EmptyMessage = $"Inga påbörjade {What}.";
            Posters.SetItems(items);
            return;
        }
        else
        {
            // A real category is not filtered by country here.
            scope = library.ItemsOf(_kind).Where(i => i.CategoryId == _categoryId);
            header = (CategoryList.SelectedItem as CategoryRow)?.Name.ToUpperInvariant() ?? "";
        }

        // Year and sort apply to every branch except Continue. Sort falls back to "added" when
        // nothing is selected.
        scope = LibraryQuery.FilterYear(scope, YearBox.SelectedItem as YearOption);
        var sortKey = (SortBox.SelectedItem as SortOption)?.Key ?? "added";
        var sorted = LibraryQuery.Sort(scope, sortKey).ToList();

        ResultHeader.Text = header;
        ResultCount.Text = $"{Format.Count(sorted.Count)} st";
        // Favorites without a search get a hint on how to add one. A chosen country with no search
        // and no year (index 0 or none) gets a hint to pick all countries. Anything else gets the
        // generic text.
        Posters.EmptyMessage = _categoryId == CategoryRow.FavoritesId && query.Length == 0
            ? $"Inga favoriter än. Öppna en {Singular(_kind)} och klicka på stjärnan."
            : (_country != CountryOption.All && query.Length == 0 && YearBox.SelectedIndex <= 0
                ? $"Inga {What} i valt land. Välj \"Alla länder\" i landslistan."
                : $"Inga {What} matchar.");
        Posters.SetItems(sorted);

        static string Singular(ContentKind kind) => kind == ContentKind.Movie ? "film" : "serie";
    }

    private void Country_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppress || CountryBox.SelectedItem is not CountryOption option) return;
        _country = option.Key;
        _countryChosen = true;
        // A new country resets the category to All, since the old category may have no items
        // there.
        _categoryId = CategoryRow.AllId;
        BuildCategories();
        ApplyFilter();
    }

    private void Category_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppress || CategoryList.SelectedItem is not CategoryRow row) return;
        _categoryId = row.Id;
        // The search is cleared under suppress so Search_Changed schedules no second filter, and
        // ApplyFilter then runs once.
        if (SearchBox.Text.Length > 0)
        {
            _suppress = true;
            SearchBox.Text = "";
            _suppress = false;
        }
        ApplyFilter();
    }

    private void Sort_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppress || SortBox.SelectedItem is not SortOption option) return;
        if (_kind == ContentKind.Movie) _state.Settings.MovieSort = option.Key;
        else _state.Settings.SeriesSort = option.Key;
        // The sort is stored per kind and saved at once.
        _state.Save();
        ApplyFilter();
    }

    private void Year_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        ApplyFilter();
    }

    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The hint is updated before the guard, so a programmatic clear still shows it.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_suppress) return;
        _search.Run(ApplyFilter);
    }

    private void GoToSubs_Click(object sender, RoutedEventArgs e) => MainWindow.Instance.Navigate("Subs");

    // ---- detail navigation --------------------------------------------------

    private void OpenDetail(MediaItem item)
    {
        // The list page is only hidden, so its filters remain when CloseDetail brings it back.
        DetailHost.Content = Detail.Create(item, backText: "Tillbaka till " + TitleText.Text.ToLowerInvariant(), back: CloseDetail);
        ListPage.Visibility = Visibility.Collapsed;
        DetailHost.Visibility = Visibility.Visible;
    }

    private void CloseDetail()
    {
        DetailHost.Visibility = Visibility.Collapsed;
        // Setting Content to null drops the detail view instead of keeping it hidden.
        DetailHost.Content = null;
        ListPage.Visibility = Visibility.Visible;
    }
}

/// <summary>Builds the detail page for a movie or a series.</summary>
public static class Detail
{
    /// <summary>
    /// Series get the series view, and any other kind gets the movie view.
    /// </summary>
    public static FrameworkElement Create(MediaItem item, string backText, System.Action back)
        => item.Kind == ContentKind.Series
            ? new SeriesDetailView(item, backText, back)
            : new MovieDetailView(item, backText, back);
}
