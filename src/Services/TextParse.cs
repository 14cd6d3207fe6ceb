namespace Iptv.Services;

using System.Text.RegularExpressions;

public static partial class TextParse
{
    // --- release year --------------------------------------------------------

    // "Movie Name (2000) [aac]" — the bracketed year is the most reliable one.
    [GeneratedRegex(@"[\(\[]\s*((?:19[2-9]\d)|(?:20[0-4]\d))\s*[\)\]]")]
    private static partial Regex YearInBrackets();

    // "Title - 2000" (shows that put the year alone after a dash)
    [GeneratedRegex(@"(?:^|\s)[-–]\s*((?:19[2-9]\d)|(?:20[0-4]\d))\s*$")]
    private static partial Regex YearAfterDash();

    // "Movie Name 2000"
    [GeneratedRegex(@"\s((?:19[2-9]\d)|(?:20[0-4]\d))\s*$")]
    private static partial Regex YearAtEnd();

    // "2003 Narnia 5"
    [GeneratedRegex(@"^\s*((?:19[2-9]\d)|(?:20[0-4]\d))")]
    private static partial Regex YearAtStart();

    /// <summary>
    /// Finds a year in a title and returns null if there is none; the start-of-name pattern is not
    /// tried here.
    /// </summary>
    public static int? YearFromName(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        // Most reliable first: in "Film (1999) 2001" the bracketed 1999 wins.
        foreach (var pattern in new[] { YearInBrackets(), YearAfterDash(), YearAtEnd() })
        {
            var m = pattern.Match(name);
            if (m.Success && int.TryParse(m.Groups[1].Value, out var year))
                return year;
        }
        return null;
    }

    /// <summary>Finds a year in free text: at the start (release dates are "2000-...") or anywhere as a separate word.</summary>
    public static int? YearFromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // No word boundary after the year, so a release date "2000-05-12" gives 2000.
        var start = YearAtStart().Match(text);
        if (start.Success && int.TryParse(start.Groups[1].Value, out var year))
            return year;

        // Word boundaries keep "12000" from matching.
        var any = Regex.Match(text, @"\b((?:19[2-9]\d)|(?:20[0-4]\d))\b");
        return any.Success && int.TryParse(any.Groups[1].Value, out year) ? year : null;
    }

    // --- title cleanup --------------------------------------------------------

    // Removes tags such as [aac], [x264] and [sc] from a title without
    // touching a real first word (only square brackets, which in IPTV spellists
    // are practically always tags).
    [GeneratedRegex(@"\s*\[[^\]]*\]")]
    private static partial Regex BracketTag();

    /// <summary>
    /// Broader than the year range above: any 19xx or 20xx in parentheses at the end, such as
    /// "(1905)", is removed.
    /// </summary>
    [GeneratedRegex(@"\s*\(\s*(?:19|20)\d{2}\s*\)\s*$")]
    private static partial Regex YearInParens();

    [GeneratedRegex(@"\s*[-–]\s*(?:19|20)\d{2}\s*$")]
    private static partial Regex YearAfterDashEnd();

    /// <summary>Removes language tags (eg. [sc], [aac]) and a trailing year from a title.</summary>
    public static string CleanTitle(string name)
    {
        // Tags go first, so in "Movie Name (2000) [aac]" the year becomes trailing and is removed
        // next, leaving "Movie Name".
        var result = BracketTag().Replace(name, "");
        result = YearInParens().Replace(result, "");
        result = YearAfterDashEnd().Replace(result, "");
        result = result.Trim(' ', '-', '–', '|', ':');
        // A title made only of tags, such as "[sc]", falls back to the trimmed original.
        return result.Length > 0 ? result : name.Trim();
    }

    /// <summary>
    /// The same 1920–2049 range the year patterns match.
    /// </summary>
    public static int? ValidYear(int? y) => y is >= 1920 and <= 2049 ? y : null;
}
