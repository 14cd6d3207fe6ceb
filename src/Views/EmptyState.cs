using Iptv.Models;
using Iptv.Services;

namespace Iptv.Views;

/// <summary>
/// Texten som visas när en vy inte har något att visa — antingen för att
/// abonnemanget är tomt eller för att listan inte kunnat hämtas.
/// </summary>
public static class EmptyState
{
    /// <summary>
    /// Checks run in priority order: no subscription first, then loading and error texts, which
    /// apply only while the library is empty.
    /// </summary>
    public static (string Title, string Message, bool ShowButton) For(ContentKind kind)
    {
        var state = AppState.Current;
        // Every other kind is worded as series.
        var word = kind switch { ContentKind.Live => "kanaler", ContentKind.Movie => "filmer", _ => "serier" };

        if (state.Active == null)
            return ("Inget abonnemang", "Lägg till ett Xtream-konto eller en M3U-länk för att komma igång.", true);

        if (state.IsRefreshing && state.Library.IsEmpty)
            return ($"Hämtar listan…", "Första gången kan det ta en stund om listan är stor.", false);

        if (state.StatusIsError && state.Library.IsEmpty)
            return ("Kunde inte hämta listan", state.Status, true);

        return ($"Inga {word}", $"Abonnemanget innehåller inga {word}.", false);
    }
}
