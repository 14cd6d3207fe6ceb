/*
 * Shows every subscription held by AppState.Current as a card and routes the card buttons back
 * into that state. Reload rebuilds the whole card list from the subscription list and the active
 * subscription. It runs again whenever the state reports changed subscriptions or a change in
 * IsRefreshing. BuildCard turns each subscription into a Card with fixed texts and brush, while
 * the card's name, type and error are read live from the subscription. Each button handler finds
 * its subscription through the clicked element's DataContext, then adds, edits, activates,
 * refreshes or removes it through AppState.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;

namespace Iptv.Views;

/// <summary>The subscription list: add, choose, refresh, edit and remove. Overview card for each subscription.</summary>
public partial class SubscriptionsView : UserControl
{
    private readonly AppState _state = AppState.Current;

    public SubscriptionsView()
    {
        InitializeComponent();
        // Both handlers pass Reload to AppState.Ui instead of calling it directly; PropertyChanged
        // reloads only for IsRefreshing, which changes the updating line on the active card.
        _state.SubscriptionsChanged += () => AppState.Ui(Reload);
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.IsRefreshing)) AppState.Ui(Reload);
        };
        Reload();
    }

    private void Reload()
    {
        var active = _state.Active;
        // Active is compared by reference, so only the very object held as active gets the active
        // card.
        SubList.ItemsSource = _state.Subscriptions.Select(s => BuildCard(s, ReferenceEquals(s, active))).ToList();
        EmptyCard.Visibility = _state.Subscriptions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private Card BuildCard(Subscription s, bool isActive)
    {
        var (expiryText, level) = Format.Expiry(s.ExpiresAt);

        var details = new List<string>();
        var acc = s.Account;
        if (acc is not null)
        {
            if (!string.IsNullOrWhiteSpace(acc.Status))
            {
                var statusText = acc.Status;
                // Only the status "Active", in any letter case, is translated; other values are
                // shown as received.
                if (acc.Status.Equals("Active", StringComparison.OrdinalIgnoreCase))
                {
                    statusText = "Aktivt";
                }
                details.Add("Status: " + statusText);
            }

            if (acc.MaxConnections is { } max)
                details.Add($"Anslutningar: {acc.ActiveConnections ?? 0} av {max}");
            if (acc.IsTrial)
                details.Add("Provperiod");
            if (acc.CreatedAt is { } created)
                details.Add("Skapat " + Format.Date(created));
        }
        else if (s.ManualExpiry is not null)
        {
            // This note appears only when there is no account info at all.
            details.Add("Datum angivet för hand");
        }

        // The updating line replaces the last-updated time, and only on the active card while a
        // refresh runs.
        if (isActive && _state.IsRefreshing)
            details.Add("Uppdaterar nu…");
        else if (s.LastUpdated is { } upd)
            details.Add("Uppdaterad " + Format.Ago(upd));

        var serverText = s.Type == SourceType.Xtream
            ? $"{s.Server} · {s.Username}"
            : MaskUrl(s.M3uUrl);

        return new Card
        {
            Sub = s,
            IsActive = isActive,
            ServerText = serverText,
            ExpiryText = expiryText,
            ExpiryBrush = (Brush)FindResource(MainWindow.ExpiryBrushKey(level)),
            DetailsText = string.Join("  ·  ", details),
        };
    }

    /// <summary>Keeps the host and path of the address visible, hides the query (it may hold login details).</summary>
    private static string MaskUrl(string url)
    {
        // Text that isn't an absolute URI, or is a file URI such as C:\lists\tv.m3u, shows only
        // the file name if that file exists, otherwise the text unchanged.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile)
            return File.Exists(url) ? "Fil: " + Path.GetFileName(url) : url;
        return $"{uri.Scheme}://{uri.Authority}{uri.AbsolutePath}" + (uri.Query.Length > 0 ? "?…" : "");
    }

    /// <summary>
    /// Returns null when the sender isn't a FrameworkElement or its DataContext isn't a Card, so
    /// the handlers then do nothing.
    /// </summary>
    private static Subscription? SubOf(object sender)
        => (sender as FrameworkElement)?.DataContext is Card card ? card.Sub : null;

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SubscriptionDialog(null) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true && dlg.Result is not null)
        {
            // The add task is started but not awaited until after the active check, so navigation
            // to Live happens without waiting for the add to finish.
            var added = _state.AddAsync(dlg.Result);
            if (ReferenceEquals(_state.Active, dlg.Result)) MainWindow.Instance.Navigate("Live");
            await added;
        }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (SubOf(sender) is not { } sub) return;
        var dlg = new SubscriptionDialog(sub) { Owner = Window.GetWindow(this) };
        // The dialog writes the changes into sub itself, so a confirmed edit only needs to notify
        // AppState.
        if (dlg.ShowDialog() == true)
            await _state.UpdatedAsync(sub);
    }

    private async void Use_Click(object sender, RoutedEventArgs e)
    {
        if (SubOf(sender) is { } sub) await _state.SetActiveAsync(sub);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (SubOf(sender) is not { } sub) return;
        // A card that isn't active is made active instead of refreshed directly; the active one
        // goes through RefreshAsync.
        if (!ReferenceEquals(_state.Active, sub)) await _state.SetActiveAsync(sub);
        else await _state.RefreshAsync();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (SubOf(sender) is not { } sub) return;
        var text = "Vill du ta bort \"" + sub.Name + "\"?\n\n"
                   + "Uppgifterna, den sparade listan och favoriterna för abonnemanget tas bort från den här datorn.";
        // The question defaults to No, and removal happens only on an explicit Yes.
        if (MessageBox.Show(Window.GetWindow(this), text,
                "Ta bort abonnemang", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            == MessageBoxResult.Yes)
            _state.Remove(sub);
    }

    /// <summary>Card model for one subscription - rendered in SubList.</summary>
    public sealed class Card
    {
        /// <summary>
        /// Values set at build time don't update by themselves, which is why Reload rebuilds all
        /// cards; Name, TypeText and the error properties read Sub on each access.
        /// </summary>
        public required Subscription Sub { get; init; }
        public string Name => Sub.Name;
        public string TypeText => Sub.TypeText;
        public string ServerText { get; init; } = "";
        public bool IsActive { get; init; }
        public Visibility ActiveVisibility => IsActive ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// UseVisibility is always the opposite of ActiveVisibility, so exactly one of the two is
        /// Visible.
        /// </summary>
        public Visibility UseVisibility => IsActive ? Visibility.Collapsed : Visibility.Visible;
        public string ExpiryText { get; init; } = "";
        public Brush ExpiryBrush { get; init; } = null!;
        public string DetailsText { get; init; } = "";
        public string ErrorText => Sub.LastError ?? "";
        /// <summary>
        /// The error shows only when LastError holds text; null and empty both hide it.
        /// </summary>
        public Visibility ErrorVisibility => string.IsNullOrEmpty(Sub.LastError) ? Visibility.Collapsed : Visibility.Visible;
    }
}
