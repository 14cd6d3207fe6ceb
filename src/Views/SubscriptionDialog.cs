/*
 * Collects the settings for one playlist source, either an Xtream server login or an M3U address
 * or local file, and turns them into a Subscription. The constructor fills the form from an
 * existing subscription or from defaults, and the radio buttons decide which panel is shown and
 * which branch BuildFromFields takes. BuildFromFields is the one path from the form to a
 * Subscription. Test_Click runs it on a throwaway object and passes that object to
 * PlaylistLoader.TestAsync. Save_Click writes either into the edited subscription in place or into
 * Result for a new one. Only one test runs at a time, tracked in _cts, which closing the dialog
 * also cancels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;

namespace Iptv.Views;

/// <summary>
/// Add or edit a playlist subscription - Xtream login or an M3U address/file. Offers a connection
/// test before saving.
/// </summary>
public partial class SubscriptionDialog : Window
{
    /// <summary>
    /// The subscription being edited, or null when adding; Save_Click writes into this same object
    /// instead of returning a new one, so Result stays null in edit mode.
    /// </summary>
    private readonly Subscription? _existing;
    /// <summary>
    /// Cancels the connection test in flight; it is replaced on every new test and cancelled when
    /// the window closes.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>The finished subscription when a new one is confirmed with OK, otherwise null.</summary>
    public Subscription? Result { get; private set; }

    public SubscriptionDialog(Subscription? existing)
    {
        _existing = existing;
        InitializeComponent();
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        // Cancelling on close stops a running test from later updating this window; Test_Click
        // then skips both its message and SetBusy.
        Closed += (_, _) => _cts?.Cancel();

        if (existing is null)
        {
            Title = HeaderText.Text = "Lägg till abonnemang";
            NameBox.Text = "Mitt abonnemang";
        }
        else
        {
            Title = HeaderText.Text = "Redigera abonnemang";
            NameBox.Text = existing.Name;
            if (existing.Type == SourceType.Xtream)
            {
                // Setting a radio button raises Type_Checked, which switches the visible panel to
                // match.
                TypeXtream.IsChecked = true;
                ServerBox.Text = existing.Server;
                UserBox.Text = existing.Username;
                PassBox.Password = existing.Password;
            }
            else
            {
                TypeM3u.IsChecked = true;
                UrlBox.Text = existing.M3uUrl;
                // A missing manual date leaves the box empty.
                ExpiryBox.Text = existing.ManualExpiry?.ToString("yyyy-MM-dd") ?? "";
            }
        }

        // A new subscription starts at the server field, an edited one at its name.
        Loaded += (_, _) => (existing is null ? ServerBox : NameBox).Focus();
    }

    // ============================== Layout ==============================

    private SourceType SelectedType => TypeM3u.IsChecked == true ? SourceType.M3u : SourceType.Xtream;

    private void Type_Checked(object sender, RoutedEventArgs e)
    {
        if (XtreamPanel is null) return; // Runs once while the dialog is being built
        XtreamPanel.Visibility = SelectedType == SourceType.Xtream ? Visibility.Visible : Visibility.Collapsed;
        M3uPanel.Visibility = SelectedType == SourceType.M3u ? Visibility.Visible : Visibility.Collapsed;
        // Hiding ResultBox on every switch keeps an old test result from standing next to the
        // other form.
        ResultBox.Visibility = Visibility.Collapsed;
    }

    private void Url_Changed(object sender, TextChangedEventArgs e)
    {
        // The hint appears only while the M3U text parses as an Xtream address, so
        // UseAsXtream_Click has something to take over.
        XtreamHint.Visibility = XtreamClient.TryParseM3uUrl(UrlBox.Text, out _, out _, out _)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The M3U address is an Xtream URL - switch over and fill the fields.</summary>
    private void UseAsXtream_Click(object sender, RoutedEventArgs e)
    {
        // Text that doesn't parse leaves the form as it is.
        if (!XtreamClient.TryParseM3uUrl(UrlBox.Text, out var server, out var user, out var pass)) return;
        ServerBox.Text = server;
        UserBox.Text = user;
        PassBox.Password = pass;
        // Xtream is checked last, so the panels switch after the fields are filled; the M3U text
        // remains in UrlBox.
        TypeXtream.IsChecked = true;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Välj M3U-fil",
            Filter = "Spellistor (*.m3u;*.m3u8)|*.m3u;*.m3u8|Alla filer (*.*)|*.*",
        };
        // Cancelling the picker keeps the current address; a chosen path goes into UrlBox, so
        // files and web addresses share one field.
        if (dlg.ShowDialog(this) == true)
            UrlBox.Text = dlg.FileName;
    }

    // ============================== Build & validate ==============================

    /// <summary>Reads the form into a subscription. Shows a message and returns null if it isn't filled in sensibly.</summary>
    private Subscription? BuildFromFields(Subscription target)
    {
        var name = NameBox.Text.Trim();
        // An empty name falls back to the source type, so a blank Xtream entry is saved as
        // "Xtream".
        if (name.Length == 0) name = SelectedType == SourceType.Xtream ? "Xtream" : "M3U";

        // Name and Type are written before validation, so target is already changed when null
        // comes back; Save_Click validates on a fresh object first for this reason.
        target.Name = name;
        target.Type = SelectedType;

        if (SelectedType == SourceType.Xtream)
        {
            // The server is normalized before the empty check, so a value that NormalizeServer
            // reduces to nothing counts as missing.
            var server = XtreamClient.NormalizeServer(ServerBox.Text);
            if (server.Length == 0 || UserBox.Text.Trim().Length == 0 || PassBox.Password.Length == 0)
            {
                ShowResult(false, "Fyll i serveradress, användarnamn och lösenord.");
                return null;
            }
            target.Server = server;
            target.Username = UserBox.Text.Trim();
            // The password is kept as typed, while the user name is trimmed.
            target.Password = PassBox.Password;
            target.UrlProtected = null;
            target.ManualExpiry = null;
        }
        else
        {
            var url = UrlBox.Text.Trim();
            if (url.Length == 0)
            {
                ShowResult(false, "Ange en M3U-länk eller välj en fil.");
                return null;
            }

            DateTime? manual = null;
            var dateText = ExpiryBox.Text.Trim();
            if (dateText.Length > 0)
            {
                // Three layouts are accepted in the invariant culture: 2027-03-31, 2027-3-5 (read
                // as 5 March through yyyy-M-d) and 20270331; anything else stops with a message.
                if (!DateTime.TryParseExact(dateText, ["yyyy-MM-dd", "yyyy-M-d", "yyyyMMdd"],
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var date))
                {
                    ShowResult(false, "Datumet ska skrivas som ÅÅÅÅ-MM-DD, t.ex. 2027-03-31.");
                    return null;
                }
                manual = date;
            }

            target.M3uUrl = url;
            target.ManualExpiry = manual;
            // Server and Username are emptied so an M3U subscription keeps no Xtream login next to
            // its address.
            target.Server = "";
            target.Username = "";
            target.PasswordProtected = null;
        }

        return target;
    }

    // ============================== Test ==============================

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        // A fresh object is used so that testing an edited subscription never changes the stored
        // one.
        var temp = BuildFromFields(new Subscription()); // Just to check that it's filled in
        if (temp is null) return;

        // A second click cancels the earlier test; the local cts keeps each run bound to its own
        // token even after _cts is replaced.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            // Task.Run keeps the test's work off the UI thread; the returned text is shown as a
            // success.
            var info = await Task.Run(() => PlaylistLoader.TestAsync(temp, cts.Token), cts.Token);
            ShowResult(true, info);
        }
        catch (Exception ex) when (!cts.IsCancellationRequested)
        {
            // Errors from a run that wasn't cancelled are shown with a short description plus the
            // longer details.
            ShowResult(false, Http.Describe(ex), Http.Details(ex));
        }
        catch { }
        finally
        {
            // Cancelled runs end silently in the bare catch and leave the busy state alone,
            // because a newer test or the closing window owns it by then.
            if (!cts.IsCancellationRequested) SetBusy(false);
        }
    }

    // ============================== Save ==============================

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_existing is not null)
        {
            // Validating on a throwaway object first keeps an invalid form from half-writing into
            // _existing, whose name and type BuildFromFields would otherwise already have changed.
            if (BuildFromFields(new Subscription()) is null) return; // Invalid - stay open
            BuildFromFields(_existing);
            _existing.Account = null; // The old account info might not belong to the new login
            // LastError is cleared so no failure from the old settings stays attached.
            _existing.LastError = null;
        }
        else
        {
            Result = BuildFromFields(new Subscription());
            if (Result is null) return;
        }
        // Setting DialogResult closes the dialog and makes ShowDialog return true to the caller.
        DialogResult = true;
    }

    // ============================== Status ==============================

    private void SetBusy(bool busy)
    {
        Busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Both buttons are disabled while busy, so a save can't start in the middle of a test.
        TestButton.IsEnabled = SaveButton.IsEnabled = !busy;
        if (busy) ResultBox.Visibility = Visibility.Collapsed;
    }

    private void ShowResult(bool ok, string text, string? details = null)
    {
        DetailsBox.Text = details ?? "";
        // The details box appears only when there is detail text; null and empty both hide it.
        DetailsBox.Visibility = string.IsNullOrEmpty(details) ? Visibility.Collapsed : Visibility.Visible;
        ResultBox.Visibility = Visibility.Visible;
        ResultIcon.Text = ok ? "\uE73E" : "\uE7BA";
        // Icon and border take the same brush, GoodBrush or WarnBrush, from the resources.
        ResultIcon.Foreground = (Brush)FindResource(ok ? "GoodBrush" : "WarnBrush");
        ResultBox.BorderBrush = (Brush)FindResource(ok ? "GoodBrush" : "WarnBrush");
        ResultText.Text = text;
    }
}
