/*
 * Holds the options shown in the list filters: country, sort and year choices, whose ToString
 * gives the Label for display, and category rows whose reserved ids mark the all, favourites and
 * continue entries.
 */
using System.Text.Json;
using Iptv.Models;

namespace Iptv.Services;

public sealed record CountryOption(string Key, string Label)
{
    public const string All = "*";
    public const string Favorites = "★";   // samma nyckel som rad/kategori, billigt stabilt värde
    public override string ToString() => Label;
}

public sealed record SortOption(string Key, string Label)
{
    public override string ToString() => Label;
}

public sealed record YearOption(string Key, string Label, int From, int To)
{
    public override string ToString() => Label;
}

public sealed class CategoryRow
{
    public const string AllId = "*";
    public const string FavoritesId = "★";
    public const string ContinueId = "▶";
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Icon { get; init; } = "";
    public int Count { get; init; }
    /// <summary>
    /// Only the three reserved ids count as special; any other id, including the empty default,
    /// does not.
    /// </summary>
    public bool IsSpecial => Id is AllId or FavoritesId or ContinueId;
    /// <summary>
    /// N0 with sv-SE gives no decimals and Swedish digit grouping, so a Count of 12345 shows as 12
    /// 345.
    /// </summary>
    public string CountText => Count.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("sv-SE"));
}
