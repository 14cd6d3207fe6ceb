/*
 * Keeps one shared HttpClient whose handler chain puts the current User-Agent setting on each
 * request, and turns a failed request's exception chain into either a short Swedish sentence for
 * the user or a full technical listing. Describe and Details both walk the same InnerException
 * chain from the outside in.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace Iptv.Services;

/// <summary>The program's one HttpClient, its User-Agent, and what to tell the user when a request fails.</summary>
public static class Http
{
    private static string _userAgent = DefaultUserAgent;

    /// <summary>
    /// Spaces are dropped from the program name, so a name "My App" with version "2.0" gives
    /// "MyApp/2.0".
    /// </summary>
    private static string DefaultUserAgent => AppInfo.Name.Replace(" ", "") + "/" + AppInfo.Version;

    /// <summary>Sent with every request; the program's own name and version when the setting is empty.</summary>
    public static string UserAgent
    {
        get => _userAgent;
        // A blank or whitespace-only setting falls back to the default, and any other value is
        // trimmed.
        set => _userAgent = string.IsNullOrWhiteSpace(value) ? DefaultUserAgent : value.Trim();
    }

    /// <summary>
    /// The User-Agent handler wraps a SocketsHttpHandler that accepts every compression method and
    /// gives up connecting after 15 seconds, while the whole request may take 3 minutes.
    /// </summary>
    public static HttpClient Client { get; } = new(new UserAgentHandler(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(15),
    }))
    {
        Timeout = TimeSpan.FromMinutes(3),                    // big playlists take a while
    };

    private sealed class UserAgentHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The property is read at send time, so a changed setting applies to the next request.
            // Removing the header first replaces any value set on the request instead of adding to
            // it, and skipping validation sends strings the strict header parser would reject.
            request.Headers.Remove("User-Agent");
            request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>One short sentence for the user on why a request failed.</summary>
    public static string Describe(Exception ex)
    {
        // The first exception in the chain that matches a case wins. The case order matters:
        // 401/403 and 404 come before the general status-code case, and any status code comes
        // before the network-error cases.
        for (var e = ex; e != null; e = e.InnerException)
        {
            switch (e)
            {
                case FileNotFoundException or DirectoryNotFoundException:
                    return "Filen finns inte.";
                case HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }:
                    return "Inloggningen nekades – kontrollera användarnamn och lösenord.";
                case HttpRequestException { StatusCode: HttpStatusCode.NotFound }:
                    return "Adressen finns inte på servern (404).";
                case HttpRequestException { StatusCode: { } code }:
                    return $"Servern svarade med ett fel ({(int)code}).";
                case HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }:
                    return "Servern hittades inte – kontrollera adressen.";
                // HttpClient reports its own Timeout as a TaskCanceledException, so a cancelled
                // token also lands here.
                case TimeoutException or TaskCanceledException:
                    return "Servern svarade inte i tid.";
                case SocketException or HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError }:
                    return "Servern går inte att nå.";
                case InvalidDataException or JsonException:
                    return "Svaret från servern är inte en spellista.";
            }
        }
        // When nothing in the chain matches, the outermost message is shown.
        return ex.Message;
    }

    /// <summary>The technical details: each exception down the chain, and the status code where there is one.</summary>
    public static string Details(Exception ex)
    {
        var lines = new List<string>();
        for (var e = ex; e != null; e = e.InnerException)
        {
            lines.Add($"{e.GetType().FullName}: {e.Message}");
            // A 404, for example, adds "HTTP-status: 404 NotFound".
            if (e is HttpRequestException { StatusCode: { } code })
                lines.Add($"HTTP-status: {(int)code} {code}");
        }
        return string.Join(Environment.NewLine, lines);
    }
}
