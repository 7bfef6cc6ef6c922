/*
 * Checks that a search matches a tag only when every space-separated term is found, ignoring case,
 * in at least one of the tag's fields.
 */
using Xunit;

namespace EasyPhotoViewer.Tests;

public class PhotoTagTests
{
    private static readonly PhotoTag Latitude = new(TagGroup.Gps, "Latitude", "/app1/ifd/{ushort=34853}/{ushort=2}",
        "Embedded · Windows codec", "48/1, 51/1, 24/1");

    /// <summary>
    /// "gps" occurs only in the group, "USHORT=2" only in the path and "51/1" only in the value.
    /// "paris" matches nothing, so "gps paris" fails.
    /// </summary>
    [Theory]
    [InlineData("latitude", true)]
    [InlineData("USHORT=2", true)]
    [InlineData("windows", true)]
    [InlineData("gps", true)]
    [InlineData("51/1", true)]
    [InlineData("gps latitude 24/1", true)]
    [InlineData("gps paris", false)]
    [InlineData("longitude", false)]
    public void EveryTermMustMatchSomeField(string search, bool expected) =>
        Assert.Equal(expected, Latitude.Matches(search.Split(' ')));
}
