/*
 * Holds a pane's saved position and size; IsValid, which isn't serialized, rejects implausible
 * values.
 */
using System.Text.Json.Serialization;

namespace EasyPhotoViewer;

public sealed record PanePlacement(int X, int Y, int Width, int Height)
{
    [JsonIgnore]
    public bool IsValid => Width is >= 150 and <= 20_000
        && Height is >= 150 and <= 20_000
        && X is >= -100_000 and <= 100_000 && Y is >= -100_000 and <= 100_000;
}
