/*
 * Holds the viewer's font sizes, docked pane width, metadata pane startup mode and last layout,
 * floating pane placement and caption editor path, as JSON under the local application data
 * folder. Load falls back to defaults on any read or parse failure, and StartupLayout is derived,
 * not stored.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EasyPhotoViewer;

public sealed class ViewerPreferences
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Easy Photo Viewer", "preferences.json");

    public double HeadingSize { get; set; } = 16;
    public double BodySize { get; set; } = 15;
    public double DockedWidth { get; set; } = 340;
    public MetadataStartup Startup { get; set; } = MetadataStartup.Remember;
    public MetadataLayout LastLayout { get; set; }
    public PanePlacement? FloatingPane { get; set; }
    public string? CaptionEditorPath { get; set; }

    /// <summary>
    /// Show and Hide force a docked or hidden pane, while Remember, the default, reuses LastLayout.
    /// </summary>
    [JsonIgnore]
    public MetadataLayout StartupLayout => Startup switch
    {
        MetadataStartup.Show => MetadataLayout.Docked,
        MetadataStartup.Hide => MetadataLayout.Hidden,
        _ => LastLayout
    };

    public static ViewerPreferences Load(string path)
    {
        // A missing or unreadable file, malformed or wrongly shaped JSON, or a literal null all
        // give a new instance with the initializer defaults.
        try { return JsonSerializer.Deserialize<ViewerPreferences>(File.ReadAllText(path)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(string path)
    {
        // Missing parent folders are created first, and an existing file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }
}
