/*
 * Declares three enumerations naming metadata tag groups, display layouts and startup choices.
 */
namespace EasyPhotoViewer
{
    public enum TagGroup { Exif, Gps, Iptc, Xmp, Epc, Other, File }

    public enum MetadataLayout
    {
        Hidden,
        Docked,
        Floating
    }

    public enum MetadataStartup { Remember, Show, Hide }
}
