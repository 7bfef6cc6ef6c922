/*
 * Decodes one frame of an image file into a frozen, upright bitmap, with the frame count and that
 * frame's metadata sections. Metadata.Read gets the same open stream, which is closed when Load
 * returns.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EasyPhotoViewer;

public sealed record LoadedPhoto(BitmapSource Image, int Pages, IReadOnlyList<MetadataSection> Sections);

public static class PhotoLoader
{
    public static LoadedPhoto Load(string path, int frameIndex)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // OnLoad decodes the pixels at once, so the bitmap stays usable after the stream is
        // disposed.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Indexes are zero-based but the message is one-based: index 2 reports image 3.
        if (frameIndex < 0 || frameIndex >= decoder.Frames.Count)
            throw new ArgumentException($"The file has no image {frameIndex + 1}.", nameof(frameIndex));
        var frame = decoder.Frames[frameIndex];
        var sections = Metadata.Read(stream, frame, frameIndex);
        var image = Upright(frame, Metadata.Orientation(frame));
        // A frozen bitmap is immutable and can be used from threads other than the loading one.
        image.Freeze();
        return new LoadedPhoto(image, decoder.Frames.Count, sections);
    }

    /// <summary>
    /// 2 and 4 mirror horizontally and vertically, 3, 6 and 8 rotate clockwise by 180, 90 and 270
    /// degrees, and 5 and 7 swap the axes across either diagonal. 1 and any other value leave the
    /// frame unchanged.
    /// </summary>
    private static BitmapSource Upright(BitmapSource image, int orientation) => orientation switch
    {
        2 => new TransformedBitmap(image, new ScaleTransform(-1, 1)),
        3 => new TransformedBitmap(image, new RotateTransform(180)),
        4 => new TransformedBitmap(image, new ScaleTransform(1, -1)),
        5 => new TransformedBitmap(image, new MatrixTransform(0, 1, 1, 0, 0, 0)),
        6 => new TransformedBitmap(image, new RotateTransform(90)),
        7 => new TransformedBitmap(image, new MatrixTransform(0, -1, -1, 0, 0, 0)),
        8 => new TransformedBitmap(image, new RotateTransform(270)),
        _ => image
    };
}
