/*
 * Guesses a country or language code from channel and title names, and turns codes into Swedish
 * display names. Detect tries four regex patterns in order: a bracketed or separated prefix, a
 * whole first word, a lone uppercase code word, and a trailing suffix. It returns the first token
 * that the curated tables accept. Each token is checked against NotCountries first, then Aliases,
 * then Names, so all three tables share one canonical code space. StripPrefix reuses the prefix
 * test, so it removes exactly what Detect's first step would read as a country.
 */
namespace Iptv.Services;

using System.Text.RegularExpressions;

public static partial class Countries
{
    /// <summary>Bucket name for channels without a detectable country.</summary>
    public const string Other = "–";

    /// <summary>Common words that are written in upper case and must never be mistaken for country codes.</summary>
    private static readonly HashSet<string> NotCountries = new(StringComparer.OrdinalIgnoreCase)
    {
        "TV", "HD", "SD", "FHD", "UHD", "HEVC", "VIP", "PPV", "VOD", "NEW", "ALL",
        "XXX", "HOT", "TOP", "MIX", "ONE", "OLD", "BOX", "CAM", "LIVE", "KIDS", "KID",
        "FILM", "FILMS", "MOVIE", "NEWS", "SPORT", "MUSIC", "RADIO", "EVENT",
        "EPL", "NBA", "NFL", "NHL", "MLB", "UFC", "WWE", "DAZN", "BEIN", "SKY",
        "BBC", "HBO", "FOX", "CNN", "ESPN", "MAX", "PRO", "PLUS", "THE", "AND",
        "SERIES", "SHOW", "ADULT", "LAST", "BEST",
    };

    /// <summary>
    /// Maps spellings, three-letter codes and native names to the canonical code, ignoring case.
    /// Every value here is also a key in Names, so an alias always gets a display name. A
    /// hyphenated key such as UNITED-KINGDOM can only be reached through the first-word pattern,
    /// while EX-YU also fits the prefix pattern's optional dash part.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SWE"] = "SE", ["SV"] = "SE", ["SVE"] = "SE", ["SWEDEN"] = "SE", ["SVERIGE"] = "SE", ["SVENSKA"] = "SE", ["SWEDISH"] = "SE",
        ["NOR"] = "NO", ["NORWAY"] = "NO", ["NORGE"] = "NO", ["NORSK"] = "NO",
        ["DEN"] = "DK", ["DNK"] = "DK", ["DENMARK"] = "DK", ["DANMARK"] = "DK", ["DANSK"] = "DK",
        ["FIN"] = "FI", ["FINLAND"] = "FI", ["SUOMI"] = "FI",
        ["ISL"] = "IS", ["ICELAND"] = "IS",
        ["NORDIC"] = "NORDIC", ["SCANDINAVIA"] = "NORDIC", ["NORDEN"] = "NORDIC", ["SCAN"] = "NORDIC",
        ["GB"] = "UK", ["GBR"] = "UK", ["ENG"] = "UK", ["UNITED-KINGDOM"] = "UK", ["ENGLAND"] = "UK", ["BRITISH"] = "UK",
        ["USA"] = "US", ["AMERICA"] = "US",
        ["CAN"] = "CA", ["CANADA"] = "CA",
        ["GER"] = "DE", ["DEU"] = "DE", ["GERMANY"] = "DE", ["DEUTSCHLAND"] = "DE",
        ["AUT"] = "AT", ["AUSTRIA"] = "AT",
        ["SUI"] = "CH", ["CHE"] = "CH", ["SWITZERLAND"] = "CH",
        ["NLD"] = "NL", ["NED"] = "NL", ["NETHERLANDS"] = "NL", ["HOLLAND"] = "NL",
        ["BEL"] = "BE", ["BELGIUM"] = "BE",
        ["FRA"] = "FR", ["FRANCE"] = "FR",
        ["ESP"] = "ES", ["SPAIN"] = "ES",
        ["POR"] = "PT", ["PRT"] = "PT", ["PORTUGAL"] = "PT",
        ["ITA"] = "IT", ["ITALY"] = "IT", ["ITALIA"] = "IT",
        ["POL"] = "PL", ["POLAND"] = "PL", ["POLSKA"] = "PL",
        ["TUR"] = "TR", ["TURKEY"] = "TR", ["TURKIYE"] = "TR",
        ["GRE"] = "GR", ["GREECE"] = "GR",
        ["ARA"] = "AR", ["ARAB"] = "AR", ["ARABIC"] = "AR",
        ["IND"] = "IN", ["INDIA"] = "IN",
        ["PAK"] = "PK", ["PAKISTAN"] = "PK",
        ["EX-YU"] = "EXYU", ["YU"] = "EXYU", ["BALKAN"] = "EXYU",
        ["ALB"] = "AL", ["ALBANIA"] = "AL",
        ["RUS"] = "RU", ["RUSSIA"] = "RU",
        ["UKR"] = "UA", ["UKRAINE"] = "UA",
        ["ROU"] = "RO", ["ROMANIA"] = "RO",
        ["BUL"] = "BG", ["BGR"] = "BG", ["BULGARIA"] = "BG",
        ["HUN"] = "HU", ["HUNGARY"] = "HU",
        ["CZE"] = "CZ", ["CZECH"] = "CZ",
        ["IRN"] = "IR", ["IRAN"] = "IR", ["PERSIAN"] = "IR",
        ["KUR"] = "KU", ["KURDISH"] = "KU", ["KURDISTAN"] = "KU",
        ["SOM"] = "SO", ["SOMALIA"] = "SO",
        ["AFG"] = "AF", ["AFGHANISTAN"] = "AF",
        ["BRA"] = "BR", ["BRAZIL"] = "BR", ["BRASIL"] = "BR",
        ["MEX"] = "MX", ["MEXICO"] = "MX",
        ["LAT"] = "LATINO", ["LATIN"] = "LATINO",
        ["AUS"] = "AU", ["AUSTRALIA"] = "AU",
        ["AFR"] = "AFRICA", ["AFRIKA"] = "AFRICA",
        ["INT"] = "INT", ["WORLD"] = "INT", ["INTERNATIONAL"] = "INT",
    };

    /// <summary>
    /// Maps a canonical code to its Swedish name, ignoring case. Besides display, it is the list of
    /// codes that Known and Normalize accept without an alias.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SE"] = "Sverige", ["NO"] = "Norge", ["DK"] = "Danmark", ["FI"] = "Finland", ["IS"] = "Island",
        ["NORDIC"] = "Norden",
        ["UK"] = "Storbritannien", ["IE"] = "Irland",
        ["US"] = "USA", ["CA"] = "Kanada",
        ["DE"] = "Tyskland", ["AT"] = "Österrike", ["CH"] = "Schweiz",
        ["NL"] = "Nederländerna", ["BE"] = "Belgien",
        ["FR"] = "Frankrike", ["ES"] = "Spanien", ["PT"] = "Portugal", ["IT"] = "Italien",
        ["PL"] = "Polen", ["TR"] = "Turkiet", ["GR"] = "Grekland", ["CY"] = "Cypern",
        ["AR"] = "Arabiska", ["IN"] = "Indien", ["PK"] = "Pakistan", ["BD"] = "Bangladesh",
        ["EXYU"] = "Ex-Jugoslavien", ["RS"] = "Serbien", ["HR"] = "Kroatien", ["BA"] = "Bosnien",
        ["SI"] = "Slovenien", ["MK"] = "Nordmakedonien", ["AL"] = "Albanien", ["RO"] = "Rumänien",
        ["BG"] = "Bulgarien", ["HU"] = "Ungern", ["CZ"] = "Tjeckien", ["SK"] = "Slovakien",
        ["RU"] = "Ryssland", ["UA"] = "Ukraina", ["LT"] = "Litauen", ["LV"] = "Lettland", ["EE"] = "Estland",
        ["IR"] = "Iran", ["IQ"] = "Irak", ["SY"] = "Syrien", ["LB"] = "Libanon",
        ["EG"] = "Egypten", ["MA"] = "Marocko", ["TN"] = "Tunisien", ["DZ"] = "Algeriet",
        ["KU"] = "Kurdiska", ["SO"] = "Somalia", ["ET"] = "Etiopien", ["ER"] = "Eritrea",
        ["AF"] = "Afghanistan", ["IL"] = "Israel",
        ["BR"] = "Brasilien", ["MX"] = "Mexiko", ["LATINO"] = "Latinamerika",
        ["CN"] = "Kina", ["JP"] = "Japan", ["KR"] = "Sydkorea", ["PH"] = "Filippinerna",
        ["TH"] = "Thailand", ["VN"] = "Vietnam",
        ["AU"] = "Australien", ["NZ"] = "Nya Zeeland",
        ["ZA"] = "Sydafrika", ["NG"] = "Nigeria", ["AFRICA"] = "Afrika",
        ["EU"] = "Europa", ["INT"] = "Internationellt", ["CARIB"] = "Karibien",
    };

    // --- detection -----------------------------------------------------------

    // Simple prefixes such as "SE -" or "SE|".
    [GeneratedRegex(@"^\s*[\|\[\(\{]?\s*([A-Za-z]{2,5}(?:-[A-Za-z]{2,3})?)\s*[\|\]\)\}:\-–»]\s*", RegexOptions.CultureInvariant)]
    private static partial Regex PrefixRegex();

    // When the prefix is a whole country name: "SWEDEN Movie".
    [GeneratedRegex(@"^\s*([A-Za-zÅÄÖåäö\-]{4,})\b", RegexOptions.CultureInvariant)]
    private static partial Regex FirstWordRegex();

    // An all-uppercase code alone followed by more text: "SE RIKEDOM |".
    [GeneratedRegex(@"^\s*([A-Z]{2,3})\s+\S", RegexOptions.CultureInvariant)]
    private static partial Regex CodeWordRegex();

    // Suffixes such as "... F1 | EN".
    [GeneratedRegex(@"[\(\[\|\-–]\s*([A-Z]{2,3})\s*[\)\]]?\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex SuffixRegex();

    /// <summary>Guesses what country a channel or title belongs to, or null if the name does not say.</summary>
    public static string? Detect(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // The prefix is tried first, and it is the only step that accepts an unlisted code. "SE |
        // Kanal 5" captures SE, which is found in Names, and gives "SE". "XY | Kanal" gives "XY"
        // through the uppercase fallback. "HD | Kanal" is rejected by NotCountries, and detection
        // goes on.
        var prefix = PrefixRegex().Match(name);
        if (prefix.Success)
        {
            var code = Normalize(prefix.Groups[1].Value, requireUpper: true);
            if (code != null)
                return code;
        }

        // Only Aliases is consulted here, so the first word must be a listed spelling, such as
        // "SWEDEN Movie" or "Sverige Film" (case is ignored). A bare code like SE is too short for
        // this pattern.
        var first = FirstWordRegex().Match(name);
        if (first.Success && Aliases.TryGetValue(first.Groups[1].Value, out var country) && first.Groups[1].Value.Length >= 4)
            return country;

        // Takes a lone two- or three-letter uppercase word followed by more text and checks it
        // with Known, which has no fallback for unlisted codes. "SE RIKEDOM" gives "SE", while
        // "THE Office" is stopped by NotCountries.
        var codeWord = CodeWordRegex().Match(name);
        if (codeWord.Success)
        {
            var code = Known(codeWord.Groups[1].Value);
            if (code != null)
                return code;
        }

        // Last, takes a listed code at the very end after a bracket, pipe or dash. For example,
        // "Sport (UK)" fails every earlier step and gives "UK" here.
        var suffix = SuffixRegex().Match(name);
        if (suffix.Success)
        {
            var code = Known(suffix.Groups[1].Value);
            if (code != null)
                return code;
        }

        // Detect never returns Other itself; null means none of the four steps produced a listed
        // or accepted code.
        return null;
    }

    /// <summary>Returns the canonical code for a token found in the curated lists, or null.</summary>
    private static string? Known(string token)
    {
        // Used for the code-word and suffix steps. Unlike Normalize, it accepts only tokens
        // present in Aliases or Names, so an unlisted word such as EN yields null.
        if (NotCountries.Contains(token))
            return null;
        if (Aliases.TryGetValue(token, out var country))
            return country;
        // Names matches ignoring case, so the token is uppercased to return the key's canonical
        // form.
        return Names.ContainsKey(token) ? token.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Turns a token into the canonical code, or null if it is not a country. With
    /// requireUpper an unknown all-uppercase two- or three-letter token is also accepted.
    /// </summary>
    private static string? Normalize(string token, bool requireUpper)
    {
        if (NotCountries.Contains(token))
            return null;
        if (Aliases.TryGetValue(token, out var country))
            return country;
        if (Names.ContainsKey(token))
            return token.ToUpperInvariant();

        // This fallback applies only when requireUpper is set, and Detect and StripPrefix both set
        // it. A two- or three-letter token made only of uppercase letters is returned unchanged.
        // "ab" and "Abc" are rejected, and a hyphenated token fails the letter test.
        if (requireUpper && token.Length is 2 or 3 && token.All(char.IsUpper))
            return token;

        return null;
    }

    public static string DisplayName(string? code)
    {
        // Null, empty and Other all map to the Övrigt label. A listed code gives its name with the
        // code, so "SE" gives "Sverige (SE)". An unlisted code, such as one accepted by the
        // uppercase fallback, is shown bare.
        if (string.IsNullOrEmpty(code) || code == Other)
            return "Övrigt";
        return Names.TryGetValue(code, out var name) ? name + " (" + code + ")" : code;
    }

    /// <summary>
    /// Works like DisplayName but leaves out the code in parentheses, so "SE" gives "Sverige".
    /// </summary>
    public static string ShortName(string? code)
    {
        if (string.IsNullOrEmpty(code) || code == Other)
            return "Övrigt";
        return Names.TryGetValue(code, out var name) ? name : code;
    }

    /// <summary>Returns the name without its country prefix ("SE | Some channel" -> "Some channel").</summary>
    public static string StripPrefix(string? name)
    {
        // Null or blank input gives an empty string, never null.
        if (string.IsNullOrWhiteSpace(name))
            return "";
        var prefix = PrefixRegex().Match(name);
        // Uses the same prefix pattern and Normalize call as Detect's first step, so a prefix is
        // stripped only when Detect would read it as a country. "HD | Kanal" is returned unchanged
        // apart from trimming.
        if (prefix.Success && Normalize(prefix.Groups[1].Value, requireUpper: true) != null)
        {
            // The pattern is anchored at the start, so the match length covers the whole prefix
            // including its trailing spaces. "SE | Kanal 5" leaves "Kanal 5".
            var rest = name[prefix.Length..].Trim();
            // If nothing follows the prefix, as in "SE |", the whole trimmed name is returned
            // instead of an empty string.
            if (rest.Length > 0)
                return rest;
        }
        return name.Trim();
    }
}
