/*
 * Checks how LibraryQuery sorts and filters the movies loaded for the Xtream test account. It also
 * checks how Format.Expiry turns an expiry time into a level and a text, counting whole calendar
 * days from today rather than hours.
 */
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;

namespace Iptv.Tests;

public class ListRulesTests
{
    [Fact]
    public async Task Movies_are_sorted_and_filtered_by_year_as_the_lists_offer()
    {
        var state = TestSetup.StartWith(TestSetup.Xtream());
        await state.StartupAsync();
        var movies = state.Library.Movies;

        Assert.Equal(["201", "205", "203", "202", "204"], LibraryQuery.Sort(movies, "title").Select(m => m.Id));
        Assert.Equal(["201", "204", "203", "202", "205"], LibraryQuery.Sort(movies, "year-desc").Select(m => m.Id));
        Assert.Equal(["205", "201", "204", "202", "203"], LibraryQuery.Sort(movies, "rating").Select(m => m.Id));
        // The decade option is picked by its key, so the test needs YearOptions to offer a "2010s"
        // entry. Only 202, 203 and 205 fall inside it.
        var tens = LibraryQuery.YearOptions().Single(o => o.Key == "2010s");
        Assert.Equal(["202", "203", "205"], LibraryQuery.FilterYear(movies, tens).Select(m => m.Id));
        Assert.Empty(LibraryQuery.FilterYear(movies, LibraryQuery.YearOptions().Single(o => o.Key == "none")));
    }

    [Fact]
    public void Expiry_is_counted_in_calendar_days_into_its_levels()
    {
        Assert.Equal(ExpiryLevel.Unknown, Format.Expiry(null).Level);
        // One minute before today's midnight is already past, so it counts as expired on the same
        // date. Twenty-three hours after midnight is still today, and 14 days ahead is the last
        // day of the Soon level.
        Assert.Equal(ExpiryLevel.Expired, Format.Expiry(DateTime.Today.AddMinutes(-1)).Level);
        Assert.EndsWith("går ut i dag", Format.Expiry(DateTime.Today.AddHours(23)).Text);
        Assert.Equal(ExpiryLevel.Soon, Format.Expiry(DateTime.Today.AddDays(14)).Level);
        Assert.Equal(ExpiryLevel.Ok, Format.Expiry(DateTime.Today.AddDays(15)).Level);
    }
}
