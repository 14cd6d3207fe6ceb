using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Iptv.Controls;
using Iptv.Models;
using Iptv.Services;

namespace Iptv.Views
{
    /// <summary>Favoriter — kanaler, filmer och serier som markerats som favoriter. Kanalerna visas i en lista (dubbelklick/Enter spelar, stjärnan tar bort), filmer och serier som posters sorterade på titel. Vyn laddas om när biblioteket eller favoriterna ändras.</summary>
    public partial class FavoritesView
    {
        private readonly AppState _state = AppState.Current;
        private bool _dirty;                                                        // ändring mottagen medan vyn är dold/i detaljläget ⇒ ladda om innan nästa visning
        private List<MediaItem> _channels = new();

        public FavoritesView()
        {
            InitializeComponent();
            Posters.ItemClicked += OpenDetail;
            // Both events are routed through AppState.Ui before MarkDirty touches any controls.
            _state.LibraryChanged += () => AppState.Ui(MarkDirty);
            _state.FavoritesChanged += () => AppState.Ui(MarkDirty);
            // A change that arrived while the view was hidden is applied on the next show, and
            // only then.
            IsVisibleChanged += (_, _) => { if (IsVisible && _dirty) Reload(); };
            // Loads once at construction, so the tab headers show counts before the first change
            // event.
            Reload();
        }

        private void MarkDirty()
        {
            if (IsVisible && DetailHost.Visibility != Visibility.Visible)           // ligger still, inte i detaljläget ⇒ uppdatera på plats
                Reload();
            else
                _dirty = true;
        }

        private void Reload()
        {
            _dirty = false;                                                          // en genomgång innehåller allting
            var lib = _state.Library;
            _channels = lib.Live.Where(i => i.IsFavorite).ToList();                  // i bibliotekets ordning
            var movies = lib.Movies.Where(i => i.IsFavorite).OrderBy(i => i.Title).ToList();
            var series = lib.Series.Where(i => i.IsFavorite).OrderBy(i => i.Title).ToList();
            TabLive.Content = $"Kanaler ({_channels.Count})";
            TabMovies.Content = $"Filmer ({movies.Count})";
            TabSeries.Content = $"Serier ({series.Count})";
            ChannelList.ItemsSource = _channels;                                     // uppspelningens kanalkö blir just dessa
            // Posters is filled only for the active poster tab. On the live tab it keeps its old
            // items but is collapsed by UpdateVisibility.
            if (TabMovies.IsChecked == true) Posters.SetItems(movies);
            else if (TabSeries.IsChecked == true) Posters.SetItems(series);
            UpdateVisibility(_channels.Count, movies.Count, series.Count);
        }

        private void UpdateVisibility(int ch, int mov, int ser)
        {
            bool live = TabLive.IsChecked == true;
            // This is the count for the active tab. When neither Live nor Movies is checked, the
            // series count applies.
            int n = live ? ch : TabMovies.IsChecked == true ? mov : ser;
            ChannelCard.Visibility = live && n > 0 ? Visibility.Visible : Visibility.Collapsed;
            Posters.Visibility = !live && n > 0 ? Visibility.Visible : Visibility.Collapsed;
            // With an empty tab, the channel card and posters are both collapsed and only the
            // empty panel shows.
            EmptyPanel.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
            string noun = live ? "kanaler" : TabMovies.IsChecked == true ? "filmer" : "serier";
            EmptyTitle.Text = $"Inga favorit{noun} än";
            EmptyText.Text = live ? "Klicka på stjärnan vid en kanal i Live-TV för att spara den här."
                                  : $"Öppna en {(noun == "filmer" ? "film" : "serie")} och klicka på \"Lägg till i favoriter\".";
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            if (Posters == null) return;                                             // XAML-init: Checked avfyras innan alla kontroller är kopplade
            Reload();
        }

        private void Star_Click(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton { DataContext: MediaItem item })
                _state.SetFavorite(item, item.IsFavorite);                           // sparar + FavoritesChanged ⇒ den avfavoriserade försvinner direkt
        }

        // Kanalrutan: dubbelklick spelar kanalen, Enter spelar den markerade (som i Live-TV) — men inte när dubbelklicket träffar stjärnan.
        private void Channel_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click that lands inside the star's ToggleButton only toggles the favorite
            // and never starts playback.
            if (LiveView.FindParent<ToggleButton>(e.OriginalSource as DependencyObject) != null) return;
            if (ChannelList.SelectedItem is MediaItem item) Play(item);
        }

        private void Channel_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && ChannelList.SelectedItem is MediaItem item) { Play(item); return; }
        }

        /// <summary>
        /// The channel queue is the same list shown in ChannelList. Reload assigns a new list
        /// instead of changing this one, so a queue already handed to playback keeps its channels.
        /// </summary>
        private void Play(MediaItem item) => MainWindow.Instance.Play(new PlayRequest { Item = item, Channels = _channels });

        // Posterns klick — samma detaljvy som i Filmer/Serier, med tillbakaknapp till favoriterna.
        private void OpenDetail(MediaItem item)
        {
            DetailHost.Content = Detail.Create(item, "Tillbaka till favoriter", CloseDetail);
            ListPage.Visibility = Visibility.Collapsed;
            DetailHost.Visibility = Visibility.Visible;
        }

        private void CloseDetail()
        {
            DetailHost.Visibility = Visibility.Collapsed;
            // Clearing the content drops the detail view. OpenDetail creates a fresh one each
            // time.
            DetailHost.Content = null;
            ListPage.Visibility = Visibility.Visible;
            if (_dirty) Reload();                                                    // favoriter ändrade i detaljläget ⇒ ladda om
        }
    }
}
