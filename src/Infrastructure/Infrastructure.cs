using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Iptv.Infrastructure;

/// <summary>Folders for settings and caches. All under AppData.</summary>
public static class AppPaths
{
    private static string Ensure(string dir)
    {
        // A failure here is swallowed so the static initializer never throws, because an exception
        // there would make every later use of AppPaths fail. Reading or writing a file in the
        // folder reports the problem instead.
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }

    /// <summary>Travels with the user if the profile moves: settings and which
    /// lists are saved.</summary>
    public static string Roaming { get; } = Ensure(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IPTV"));

    /// <summary>This computer only. Big, and pointless to copy along with the profile.</summary>
    public static string Local { get; } = Ensure(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IPTV"));

    public static string DataFile => Path.Combine(Roaming, "data.json");
    public static string LibraryCache { get; } = Ensure(Path.Combine(Local, "cache"));
    public static string ImageCache { get; } = Ensure(Path.Combine(Local, "images"));
}

/// <summary>The titlebar is white by default even when the rest of the app is
/// dark, which is the bit everybody notices first. On Windows versions where
/// the attribute is unknown the call simply has no effect.</summary>
public static class DarkTitleBar
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    public static void Apply(Window window)
    {
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            // The handle stays zero until the native window exists, so calling this earlier
            // silently does nothing.
            if (handle == IntPtr.Zero)
                return;

            var on = 1;
            // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE, 19 the same for older Windows 10.
            if (DwmSetWindowAttribute(handle, 20, ref on, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, 19, ref on, sizeof(int));

            // 35: DWMWA_CAPTION_COLOR. Silently ignored before Windows 11.
            var colour = 0x20100B; // 0x00BBGGRR
            DwmSetWindowAttribute(handle, 35, ref colour, sizeof(int));
        }
        catch
        {
            // A cosmetic detail; never worth refusing to start over.
        }
    }
}

/// <summary>Resets the timer on each new keystroke so that only one search is
/// done once the typing has stopped.</summary>
public sealed class Debouncer
{
    private readonly DispatcherTimer _timer;
    private Action? _action;

    public Debouncer(int milliseconds = 250)
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        // Stopping inside Tick makes the action run once per burst of calls, not once per
        // interval.
        _timer.Tick += (_, _) => { _timer.Stop(); _action?.Invoke(); };
    }

    public void Run(Action action)
    {
        _action = action;
        // Stop then Start restarts the full interval, and only the last action passed in is kept.
        // The timer ticks on the dispatcher it was created on, so the action runs on that thread.
        _timer.Stop();
        _timer.Start();
    }
}

/// <summary>Numbers and times written out in Swedish, instead of in whatever
/// culture the computer happens to be set to. This is only about what the
/// user sees.</summary>
public static class Format
{
    public static readonly System.Globalization.CultureInfo Sv = System.Globalization.CultureInfo.GetCultureInfo("sv-SE");

    public static string Date(DateTime d) => d.ToString("d MMM yyyy", Sv);

    public static string Ago(DateTime d)
    {
        // A time in the future gives a negative age, so it also reads as "nyss".
        var age = DateTime.Now - d;
        if (age.TotalMinutes < 1)
            return "nyss";
        if (age.TotalMinutes < 60)
            return $"{(int)age.TotalMinutes} min sedan";
        if (d.Date == DateTime.Today)
            return $"i dag {d:HH:mm}";
        if (d.Date == DateTime.Today.AddDays(-1))
            return $"i går {d:HH:mm}";
        return d.ToString("d MMM HH:mm", Sv);
    }

    public static string Time(TimeSpan t) => t.TotalHours >= 1
        ? t.ToString(@"h\:mm\:ss")
        : t.ToString(@"m\:ss");

    /// <summary>How long a programme or show is, from whichever form the server
    /// picked – "01:50:00", "110 min", or "110" on its own. Left blank when
    /// there is nothing to say.</summary>
    public static string Duration(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        // Requiring a colon keeps a bare "110" away from TimeSpan.TryParse, which would read it as
        // 110 days. "01:50:00" gives "1 h 50 min", and anything under a minute falls through.
        if (text.Contains(':') && TimeSpan.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var ts)
            && ts.TotalMinutes >= 1)
        {
            return ts.TotalHours >= 1
                ? $"{(int)ts.TotalHours} h {ts.Minutes} min"
                : $"{ts.Minutes} min";
        }

        // Only leading digits count, so "110 min" gives 110, shown as "1 h 50 min". Text with no
        // usable number is returned as it came.
        var digits = new string(text.TakeWhile(char.IsDigit).ToArray());
        if (int.TryParse(digits, out var minutes) && minutes > 0)
        {
            ts = TimeSpan.FromMinutes(minutes);
            return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours} h {ts.Minutes} min" : $"{ts.Minutes} min";
        }

        return text;
    }

    public static string Count(int n) => n.ToString("N0", Sv);

    /// <summary>Provider accounts expire at any time of day, so we count
    /// by calendar days rather than full 24h spans – otherwise the label
    /// disagrees with the date it sits next to.</summary>
    public static (string Text, ExpiryLevel Level) Expiry(DateTime? expires)
    {
        if (expires is null)
            return ("Giltighetstid okänd", ExpiryLevel.Unknown);

        // Both sides are at midnight, so TotalDays is a whole number of calendar days. Expiring
        // tomorrow at 00:30 counts as 1 day left even at 23:00 today.
        var diffDays = (int)Math.Floor((expires.Value.Date - DateTime.Today).TotalDays);
        if (diffDays < 0)
            return ("Gick ut " + Date(expires.Value), ExpiryLevel.Expired);
        var left = diffDays switch { 0 => "går ut i dag", 1 => "1 dag kvar", _ => $"{diffDays} dagar kvar" };
        return ("Giltigt till " + Date(expires.Value) + " · " + left, diffDays <= 14 ? ExpiryLevel.Soon : ExpiryLevel.Ok);
    }
}
