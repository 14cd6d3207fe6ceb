using System.Text.Json;
using Iptv.Models;

namespace Iptv.Services;

/// <summary>
/// Kanalens pågående + nästa program (EPG), cachat i fem minuter per abonnemang och kanal.
/// </summary>
public static partial class EpgService
{
    static readonly Dictionary<string, (DateTime At, List<EpgEntry> Items)> Cache = new();

    /// <summary>
    /// Matches a trailing numeric path segment with an optional 2–4 character extension, e.g.
    /// "…/live/u/p/12345.ts" gives "12345".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"/(\d+)(?:\.\w{2,4})?$")]
    private static partial System.Text.RegularExpressions.Regex StreamIdRegex();

    /// <summary>Whether the subscription can give a programme guide: it has Xtream credentials.</summary>
    public static bool IsAvailable(Subscription? sub) => sub?.XtreamCredentials() != null;

    public static async Task<List<EpgEntry>> GetAsync(Subscription sub, MediaItem channel, CancellationToken ct = default)
    {
        if (sub?.XtreamCredentials() is not (var baseUrl, var user, var pass)) return [];
        var streamId = StreamId(sub, channel);
        if (streamId is null) return [];

        // Stream ids are only unique within one subscription.
        var key = sub.Id + ":" + streamId;
        // Served from cache only if fetched under five minutes ago and the first entry, the
        // current programme, has not ended. An empty list is never reused, so it is fetched again
        // on each call.
        if (Cache.TryGetValue(key, out var c) && DateTime.Now - c.At < TimeSpan.FromMinutes(5)
            && c.Items.FirstOrDefault()?.End is { } last && last > DateTime.Now)
            return c.Items;                      // pågående program finns kvar i cachen

        // Any failure, cancellation included, returns an empty list and leaves the cache as it
        // was.
        try
        {
            var xt = new XtreamClient(baseUrl, user, pass);
            var list = await xt.GetShortEpgAsync(streamId, 4, ct);
            Cache[key] = (DateTime.Now, list);
            return list;
        }
        catch { return []; }
    }

    /// <summary>
    /// Xtreams numeriska stream-id för EPG-anropet. Xtream-abonnemang har id direkt; övriga
    /// (m3u-import) måste plockas ur det kända Xtream-URL-mönstret.
    /// </summary>
    static string? StreamId(Subscription sub, MediaItem channel)
    {
        if (sub.Type == SourceType.Xtream) return channel.Id;
        if (string.IsNullOrEmpty(channel.Url)) return null;
        // Ta bort ev. query-del ("?") innan vi letar efter "/<id>.ext".
        var url = channel.Url;
        // The regex is anchored at the end, so "…/12345.ts?token=x" would not match with its query
        // left on.
        var q = url.IndexOf('?');
        if (q >= 0) url = url[..q];
        var m = StreamIdRegex().Match(url);
        return m.Success ? m.Groups[1].Value : null;
    }
}

/// <summary>Små hjälpare för att läsa JSON som Xtreams API skickar, som kan vara sträng eller tal.</summary>
internal static class Json
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static string? Str(this JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        // Numbers keep their raw text and booleans become "1"/"0", so the parsers below accept
        // either form.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => null
        };
    }

    /// <summary>
    /// Names are tried in order, and the first non-blank value wins, trimmed.
    /// </summary>
    public static string? NonEmpty(this JsonElement e, params string[] names)
    {
        foreach (var n in names)
        {
            var s = e.Str(n);
            if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
        }
        return null;
    }

    public static int? Int(this JsonElement e, string name)
    {
        var s = e.Str(name);
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (int.TryParse(s, System.Globalization.NumberStyles.Integer, Inv, out var i)) return i;
        // Tal med decimaler, t.ex. "3.71", trunkeras till heltal.
        if (double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out var d)) return (int)d;
        return null;
    }

    /// <summary>
    /// A missing or unparseable value gives 0, not null.
    /// </summary>
    public static long Long(this JsonElement e, string name)
        => long.TryParse(e.Str(name), System.Globalization.NumberStyles.Integer, Inv, out var l) ? l : 0;

    public static double? Double(this JsonElement e, string name)
    {
        var s = e.Str(name);
        if (string.IsNullOrWhiteSpace(s)) return null;
        // A decimal comma is accepted: "7,5" gives 7.5.
        return double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, Inv, out var d) ? d : null;
    }

    public static JsonElement? Obj(this JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    public static DateTime? Unix(string? s)
    {
        // Zero or negative values count as missing. Values outside DateTimeOffset's range throw
        // and are caught below.
        if (string.IsNullOrWhiteSpace(s) || !long.TryParse(s, out var u) || u <= 0) return null;
        try { return DateTimeOffset.FromUnixTimeSeconds(u).LocalDateTime; }
        catch { return null; }
    }

    /// <summary>Hämtar ”cast”-fält som ibland är strängar, ibland arrayer av strängar.</summary>
    public static string? FirstString(this JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.String) return v.GetString();
        if (v.ValueKind == JsonValueKind.Array)
            foreach (var x in v.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString())) return x.GetString();
        return null;
    }
}
