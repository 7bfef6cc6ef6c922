/*
 * Tests saving and loading preferences, the startup layout rule, the fallback to defaults and the
 * validity of stored pane placements. xUnit builds a new instance for each test, so each test gets
 * its own temporary folder, deleted by Dispose.
 */
using System.IO;
using Xunit;

namespace EasyPhotoViewer.Tests;

public sealed class ViewerPreferencesTests : IDisposable
{
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("epv-tests-");

    public void Dispose() => folder.Delete(true);

    /// <summary>
    /// The settings subfolder does not exist beforehand, so the round trip also checks that Save
    /// creates it.
    /// </summary>
    private string FilePath => Path.Combine(folder.FullName, "settings", "preferences.json");

    [Fact]
    public void SavedPreferencesLoadBack()
    {
        new ViewerPreferences
        {
            // Each value differs from its default, and the negative X checks that a negative
            // coordinate survives the round trip.
            Startup = MetadataStartup.Hide, LastLayout = MetadataLayout.Floating, HeadingSize = 22, BodySize = 13,
            DockedWidth = 410, FloatingPane = new PanePlacement(-40, 30, 500, 620), CaptionEditorPath = @"C:\EPC\EPC_proto.exe"
        }.Save(FilePath);

        var loaded = ViewerPreferences.Load(FilePath);

        Assert.Equal((MetadataStartup.Hide, MetadataLayout.Floating, 22.0, 13.0, 410.0, @"C:\EPC\EPC_proto.exe"),
            (loaded.Startup, loaded.LastLayout, loaded.HeadingSize, loaded.BodySize, loaded.DockedWidth, loaded.CaptionEditorPath));
        Assert.Equal(new PanePlacement(-40, 30, 500, 620), loaded.FloatingPane);
    }

    [Theory]
    [InlineData(MetadataStartup.Remember, MetadataLayout.Floating, MetadataLayout.Floating)]
    [InlineData(MetadataStartup.Show, MetadataLayout.Hidden, MetadataLayout.Docked)]
    [InlineData(MetadataStartup.Hide, MetadataLayout.Docked, MetadataLayout.Hidden)]
    public void StartupLayoutFollowsTheStartupMode(MetadataStartup startup, MetadataLayout last, MetadataLayout expected) =>
        Assert.Equal(expected, new ViewerPreferences { Startup = startup, LastLayout = last }.StartupLayout);

    /// <summary>
    /// A null case writes no file. The others are truncated JSON and an array where an object is
    /// expected, and all must yield the defaults.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"HeadingSize\": 30, ")]
    [InlineData("[1, 2]")]
    public void MissingOrMalformedFileGivesTheDefaults(string? content)
    {
        var path = Path.Combine(folder.FullName, "preferences.json");
        if (content is not null) File.WriteAllText(path, content);

        var loaded = ViewerPreferences.Load(path);

        // With Startup at Remember and LastLayout unset, the startup layout is expected to be
        // Hidden.
        Assert.Equal((16.0, 15.0, 340.0, MetadataStartup.Remember, MetadataLayout.Hidden),
            (loaded.HeadingSize, loaded.BodySize, loaded.DockedWidth, loaded.Startup, loaded.StartupLayout));
        Assert.Null(loaded.FloatingPane);
    }

    /// <summary>
    /// Each row puts one value out of range: a narrow width, a huge height, or a coordinate far off
    /// in X or in Y.
    /// </summary>
    [Theory]
    [InlineData(10, 10, 100, 400)]
    [InlineData(10, 10, 400, 30_000)]
    [InlineData(250_000, 10, 400, 400)]
    [InlineData(10, -150_000, 400, 400)]
    public void StoredPlacementTooSmallOrTooFarOffIsNotValid(int x, int y, int width, int height)
    {
        var path = Path.Combine(folder.FullName, "preferences.json");
        // Doubled braces write literal JSON braces; the first row gives
        // {"FloatingPane":{"X":10,"Y":10,"Width":100,"Height":400}}.
        File.WriteAllText(path, $"{{\"FloatingPane\":{{\"X\":{x},\"Y\":{y},\"Width\":{width},\"Height\":{height}}}}}");

        // Load keeps the placement as stored, so validity is judged on the loaded object itself.
        Assert.False(ViewerPreferences.Load(path).FloatingPane!.IsValid);
    }
}
