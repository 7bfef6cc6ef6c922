/*
 * Builds a sorted report of labelled metadata tags for one image file. Read first records
 * file-system facts and then walks the XMP document returned by Metadata.ReadXmp as XML through
 * WalkXml. It then opens a WPF BitmapDecoder and walks the container's and each frame's Windows
 * codec metadata through WalkWic, which hands leaf values to AddWicTag for grouping, labelling and
 * formatting. A shared Collector holds the tags, stops accepting them at MaxFields, and carries a
 * Partial flag. That flag is set when a read fails, a depth limit is hit or the cap is reached, so
 * a damaged file still yields whatever could be read.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;

namespace EasyPhotoViewer;

public static class MetadataInspector
{
    /// <summary>
    /// Once this many tags are held, Full stays true and every later Add is dropped.
    /// </summary>
    private const int MaxFields = 3000;
    /// <summary>
    /// Both walkers start at depth 0, so at most 20 nesting levels (0 to 19) are visited before
    /// Partial is set.
    /// </summary>
    private const int MaxDepth = 20;
    /// <summary>
    /// Blobs longer than this are cut to 256 bytes in the hex preview, which is 16 rows of 16
    /// bytes.
    /// </summary>
    private const int MaxBinaryPreview = 256;

    private static readonly XNamespace Rdf =
        "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private const string EpcNamespace = "http://ns.EasyPhotoCaption.com/";
    private const string XmlNamespace = "http://www.w3.org/XML/1998/namespace";

    /// <summary>
    /// Keyed by the numeric id parsed from the end of a codec query key, and used only for tags
    /// grouped as EXIF; ids not listed fall back to "Tag N (0xN)".
    /// </summary>
    private static readonly Dictionary<int, string> ExifLabels = new()
    {
        [256] = "Image width", [257] = "Image height", [258] = "Bits per sample",
        [259] = "Compression", [262] = "Photometric interpretation",
        [270] = "Image description", [271] = "Camera make", [272] = "Camera model",
        [274] = "Orientation", [282] = "Horizontal resolution",
        [283] = "Vertical resolution", [296] = "Resolution unit",
        [305] = "Software", [306] = "Image modification date", [315] = "Artist",
        [33432] = "Copyright", [33434] = "Exposure time", [33437] = "F number",
        [34850] = "Exposure program", [34855] = "ISO speed",
        [36864] = "EXIF version", [36867] = "Camera capture date (DateTimeOriginal)",
        [36868] = "Digitized date", [36880] = "Time zone offset",
        [36881] = "Capture time zone offset", [36882] = "Digitized time zone offset",
        [37377] = "Shutter speed", [37378] = "Aperture",
        [37380] = "Exposure compensation", [37383] = "Metering mode",
        [37384] = "Light source", [37385] = "Flash", [37386] = "Focal length",
        [37500] = "Maker notes", [37510] = "User comment",
        [40961] = "Color space", [40962] = "EXIF pixel width",
        [40963] = "EXIF pixel height", [41987] = "White balance",
        [41989] = "35 mm equivalent focal length", [42032] = "Camera owner",
        [42033] = "Camera serial number", [42034] = "Lens specification",
        [42035] = "Lens make", [42036] = "Lens model",
        [42037] = "Lens serial number",
    };
    private static readonly Dictionary<int, string> GpsLabels = new()
    {
        [0] = "GPS version", [1] = "Latitude reference", [2] = "Latitude",
        [3] = "Longitude reference", [4] = "Longitude", [5] = "Altitude reference",
        [6] = "Altitude", [7] = "GPS time", [8] = "Satellites", [9] = "GPS status",
        [10] = "Measurement mode", [11] = "Dilution of precision",
        [12] = "Speed reference", [13] = "Speed", [14] = "Track reference",
        [15] = "Track", [16] = "Image direction reference",
        [17] = "Image direction", [18] = "Map datum", [27] = "Processing method",
        [28] = "Area information", [29] = "GPS date",
        [30] = "Differential correction", [31] = "Horizontal positioning error",
    };
    private static readonly Dictionary<int, string> IptcLabels = new()
    {
        [5] = "Object name", [25] = "Keywords", [55] = "Date created",
        [60] = "Time created", [80] = "Byline", [90] = "City",
        [92] = "Sublocation", [95] = "Province or state", [101] = "Country",
        [105] = "Headline", [110] = "Credit", [115] = "Source",
        [116] = "Copyright notice", [120] = "Caption / abstract",
        [122] = "Writer / editor",
    };
    /// <summary>
    /// Ids whose 64-bit integer values are shown as numerator/denominator pairs instead of plain
    /// numbers.
    /// </summary>
    private static readonly HashSet<int> ExifRational =
    [
        282, 283, 33434, 33437, 37377, 37378, 37379, 37380, 37381,
        37382, 37386, 41486, 41487, 41493, 41988, 42034,
    ];
    private static readonly HashSet<int> GpsRational =
        [2, 4, 6, 7, 11, 13, 15, 17, 20, 22, 24, 26, 31];
    /// <summary>
    /// Local names in the Photoshop XMP namespace that XmlGroup files under IPTC rather than XMP.
    /// </summary>
    private static readonly HashSet<string> PhotoshopIptc =
    [
        "City", "State", "Country", "Headline", "Credit", "Source", "DateCreated",
        "AuthorsPosition", "CaptionWriter", "Instructions", "TransmissionReference",
    ];

    /// <summary>
    /// Group values not listed here fall back to the enum member's own name.
    /// </summary>
    public static string GroupName(TagGroup group) => group switch
    {
        TagGroup.Exif => "EXIF",
        TagGroup.Gps => "GPS",
        TagGroup.Iptc => "IPTC",
        TagGroup.Xmp => "XMP",
        TagGroup.Epc => "EPC",
        TagGroup.Other => "Other embedded metadata",
        TagGroup.File => "File & Image Details",
        _ => group.ToString(),
    };

    /// <summary>
    /// The one stream is opened with FileShare.Read and is used by both ReadXmp and the decoder;
    /// frameIndex picks the frame whose XMP is read and which is walked first.
    /// </summary>
    public static MetadataReport Read(string path, int frameIndex = 0)
    {
        FileInfo file = new(path);
        Collector result = new();
        using FileStream stream = new(path, FileMode.Open,
            FileAccess.Read, FileShare.Read);
        void AddFile(string label, string tag, string value) =>
            result.Add(new(TagGroup.File, label, tag, "File system", value));
        AddFile("File name", "Name", file.Name);
        AddFile("File size", "Length", $"{stream.Length:N0} bytes");
        AddFile("File created (disk)", "CreationTimeUtc",
            file.CreationTimeUtc.ToString("u"));
        AddFile("File modified (disk)", "LastWriteTimeUtc",
            file.LastWriteTimeUtc.ToString("u"));

        // When this XMP tree exists, hasRawXmp is passed as true for the container and the
        // selected frame, so WalkWic skips the codec's own xmp branch there instead of listing it
        // twice.
        XDocument? xmpDocument = Metadata.ReadXmp(stream, frameIndex);
        if (xmpDocument?.Root is { } xmpRoot)
            WalkXml(xmpRoot, "", TagGroup.Xmp, result, 0,
                $"Frame {frameIndex + 1} · Embedded XMP");
        try
        {
            BitmapDecoder decoder = BitmapDecoder.Create(stream,
                BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.Default);
            int frameCount = decoder.Frames.Count;
            result.Add(new(TagGroup.File, "Frame count", "Frames.Count",
                "Image decoder", frameCount.ToString(
                    CultureInfo.InvariantCulture)));
            if (TryRead(() => decoder.Metadata, result) is { } container)
                WalkWic(container, "", "Image container · Windows codec",
                    result, xmpDocument != null, 0);
            IEnumerable<int> indexes = Enumerable.Range(0, frameCount);
            // The unsigned comparison rejects negative and too-large indexes in one test. With
            // frameIndex 2 and 4 frames the order is 2, 0, 1, 3; an out-of-range index keeps the
            // natural order.
            if ((uint)frameIndex < (uint)frameCount)
                indexes = indexes.Where(i => i != frameIndex).Prepend(frameIndex);
            foreach (int i in indexes)
            {
                // Checked before each frame so the cap also stops the dimension and format rows.
                if (result.Full) break;
                BitmapFrame frame = decoder.Frames[i];
                string source = frameCount == 1
                    ? "Embedded · Windows codec"
                    : $"Frame {i + 1} · Windows codec";
                result.Add(new(TagGroup.File, "Pixel dimensions",
                    "PixelWidth × PixelHeight", source,
                    $"{frame.PixelWidth} × {frame.PixelHeight}"));
                result.Add(new(TagGroup.File, "Pixel format", "Format",
                    source, frame.Format.ToString()));
                if (TryRead(() => frame.Metadata as BitmapMetadata, result)
                    is { } frameMetadata)
                    WalkWic(frameMetadata, "", source, result,
                        xmpDocument != null && i == frameIndex, 0);
            }
        }
        catch (Exception error) when (IsMetadataError(error))
        {
            result.Partial = true;
        }

        // Distinct drops repeats by PhotoTag's equality, then tags are ordered by the group's enum
        // value and by label, ignoring case in the current culture.
        return new(result.Tags.Distinct()
            .OrderBy(tag => tag.Group)
            .ThenBy(tag => tag.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToArray(), result.Partial);
    }

    /// <summary>
    /// Exception types treated as recoverable read failures.
    /// </summary>
    private static bool IsMetadataError(Exception error) =>
        error is ArgumentException or COMException or
        InvalidOperationException or IOException or NotSupportedException or
        OverflowException or FileFormatException;

    /// <summary>
    /// A NotSupportedException returns null without setting Partial, so a format with no metadata
    /// is not reported as incomplete; the earlier catch wins even though IsMetadataError also lists
    /// that type.
    /// </summary>
    private static T? TryRead<T>(Func<T?> read, Collector collector) where T : class
    {
        try { return read(); }
        catch (NotSupportedException) { return null; }
        catch (Exception error) when (IsMetadataError(error))
        {
            collector.Partial = true; return null;
        }
    }

    private sealed class Collector
    {
        public List<PhotoTag> Tags { get; } = [];
        public bool Partial { get; set; }
        /// <summary>
        /// The assignment inside the &amp;&amp; runs only once the count reaches MaxFields, so
        /// checking Full at the cap also marks the report partial.
        /// </summary>
        public bool Full => Tags.Count >= MaxFields && (Partial = true);
        public void Add(PhotoTag tag)
        {
            if (!Full) Tags.Add(tag);
        }
    }

    /// <summary>
    /// Nested BitmapMetadata values recurse with a longer path, and other non-null values go to
    /// AddWicTag. The block's format is read once and passed down to classify its tags. A failing
    /// tag sets Partial and the loop goes on, while a failure in the enumeration itself ends this
    /// block.
    /// </summary>
    private static void WalkWic(BitmapMetadata metadata, string prefix,
        string source, Collector result, bool hasRawXmp, int depth)
    {
        if (depth >= MaxDepth) { result.Partial = true; return; }
        string? format = TryRead(() => metadata.Format, result);
        try
        {
            foreach (string key in metadata)
            {
                if (result.Full) break;
                // For example prefix "/app1" with key "/ifd" gives "/app1/ifd".
                string path = prefix + "/" + key.TrimStart('/');
                // Skip WIC's lossy XMP view when its canonical rdf:RDF tree is
                // present.
                if (hasRawXmp && key.TrimStart('/').Equals(
                    "xmp", StringComparison.OrdinalIgnoreCase)) continue;
                // A failed GetQuery yields null, and that key is skipped.
                object? value = TryRead(() => metadata.GetQuery(key), result);
                if (value is BitmapMetadata child)
                    WalkWic(child, path, source, result, hasRawXmp, depth + 1);
                else if (value != null)
                    try { AddWicTag(path, key, source, format, value, result); }
                    catch (Exception error) when (IsMetadataError(error))
                    { result.Partial = true; }
            }
        }
        catch (Exception error) when (IsMetadataError(error))
        {
            result.Partial = true;
        }
    }

    private static void AddWicTag(string path, string key, string source,
        string? format, object value, Collector result)
    {
        // The tests run in order, so EPC wins over everything and GPS wins over EXIF.
        // "/app1/ifd/gps/{ushort=2}" contains both "/ifd/" and "/gps/" and lands in GPS.
        string query = path.ToLowerInvariant();
        TagGroup group = query.Contains("/epcns:") ? TagGroup.Epc
            : format == "gps" || query.Contains("/gps/") || query.Contains(":gps")
                || query.Contains("/{ushort=34853}/") ? TagGroup.Gps
            : format == "iptc" || query.Contains("/iptc/")
                || query.Contains("/{ushort=1028}/")
                || query.Contains("/{ushort=33723}/") ? TagGroup.Iptc
            : format == "xmp" || query.Contains("/xmp/") ? TagGroup.Xmp
            : format == "exif" || format == "ifd" || query.Contains("/exif/")
                || query.Contains("/ifd/")
                || query.Contains("/app1/{ushort=0}/")
                || query.Contains("/{ushort=34665}/") ? TagGroup.Exif
            : TagGroup.Other;
        // Pulls a trailing numeric id, for example "/{ushort=33434}" gives 33434; keys without one
        // get -1.
        Match match = Regex.Match(key, @"\{(?:ushort|uint|byte)=(\d+)\}$",
            RegexOptions.IgnoreCase);
        int typedId = match.Success &&
            int.TryParse(match.Groups[1].ValueSpan, out int parsedId) ? parsedId : -1;
        Dictionary<int, string>? labels = group switch
        {
            TagGroup.Exif => ExifLabels, TagGroup.Gps => GpsLabels,
            TagGroup.Iptc => IptcLabels, _ => null,
        };
        // Keys without an id are labelled from the last colon-separated part, as "/tiff:Make"
        // gives "Make". An id with no table, or missing from it, gives for example "Tag 99
        // (0x63)".
        string label = typedId < 0
            ? FriendlyLabel(key.TrimStart('/').Split(':').Last())
            : labels?.GetValueOrDefault(typedId) ?? $"Tag {typedId} (0x{typedId:X})";
        bool rational = group == TagGroup.Gps ? GpsRational.Contains(typedId)
            : group == TagGroup.Exif && ExifRational.Contains(typedId);
        // GPS byte arrays of 24 bytes or fewer are not treated as blobs and are listed as numbers,
        // so a 4-byte GPS version prints as "2, 2, 0, 0".
        byte[]? blob = value is BitmapMetadataBlob blobValue
            ? blobValue.GetBlobValue()
            : value is byte[] bytes && (group != TagGroup.Gps || bytes.Length > 24)
                ? bytes : null;
        if (blob != null)
        {
            int shown = Math.Min(blob.Length, MaxBinaryPreview);
            // There are (shown + 15) / 16 rows, so 40 bytes give 3 rows holding 16, 16 and 8
            // bytes.
            string preview = string.Join(Environment.NewLine,
                Enumerable.Range(0, (shown + 15) / 16).Select(row =>
                    string.Join(" ", blob.Skip(row * 16)
                        .Take(Math.Min(16, shown - row * 16))
                        .Select(b => b.ToString("X2")))));
            string note = $"Binary data · {blob.Length:N0} bytes"
                + (shown < blob.Length ? $" (first {shown} shown)" : "");
            result.Add(new(group, label, path, source, preview, note));
            return;
        }
        string stringValue = value is Array array
            ? string.Join(", ", array.Cast<object>().Select(ToDisplay))
            : ToDisplay(value);
        // Trailing NUL characters left by fixed-length codec strings are trimmed from the shown
        // value.
        result.Add(new(group, label, path, source, stringValue.TrimEnd('\0')));

        // Arrays are formatted element by element through this helper, so rational arrays are
        // split per element.
        string ToDisplay(object item)
        {
            // The low 32 bits hold the numerator and the high 32 the denominator:
            // 0x0000000A00000001 prints as "1/10".
            if (item is ulong unsigned && rational)
                return $"{(uint)unsigned}/{(uint)(unsigned >> 32)}";
            if (item is long signed && rational)
                return $"{(int)signed}/{(int)(signed >> 32)}";
            return item switch
            {
                DateTime dateTime => dateTime.ToString("O"),
                null => "",
                _ => Convert.ToString(item, CultureInfo.InvariantCulture) ?? "",
            };
        }
    }

    /// <summary>
    /// RDF, xml and unnamespaced names keep the parent's group. A local name starting with "GPS" in
    /// any namespace goes to GPS, and anything else under an EPC element stays EPC.
    /// </summary>
    private static TagGroup XmlGroup(XName name, TagGroup inherited)
    {
        string ns = name.NamespaceName;
        if (name.Namespace == Rdf || ns == XmlNamespace || ns.Length == 0)
            return inherited;
        if (ns == EpcNamespace) return TagGroup.Epc;
        if (name.LocalName.StartsWith("GPS", StringComparison.OrdinalIgnoreCase))
            return TagGroup.Gps;
        if (ns.Contains("iptc.org/", StringComparison.OrdinalIgnoreCase)
            || (ns == "http://ns.adobe.com/photoshop/1.0/"
                && PhotoshopIptc.Contains(name.LocalName)))
            return TagGroup.Iptc;
        return inherited is TagGroup.Epc ? inherited : TagGroup.Xmp;
    }

    /// <summary>
    /// The prefix is looked up in scope at the given element; with no prefix only the local name is
    /// used.
    /// </summary>
    private static string PrettyName(XElement element, XName name)
    {
        string? prefix = element.GetPrefixOfNamespace(name.Namespace);
        return string.IsNullOrEmpty(prefix)
            ? name.LocalName : prefix + ":" + name.LocalName;
    }

    /// <summary>
    /// The element's label travels down as listLabel so rdf list items such as rdf:li take the
    /// label of the property that holds them. A non-zero index marks repeated siblings.
    /// </summary>
    private static void WalkXml(XElement element, string parent,
        TagGroup inherited, Collector result, int depth, string sourcePrefix,
        string? listLabel = null, int index = 0)
    {
        if (result.Full) return;
        if (depth >= MaxDepth)
        {
            result.Partial = true;
            return;
        }

        TagGroup group = XmlGroup(element.Name, inherited);
        bool rdf = element.Name.Namespace == Rdf;
        string name = PrettyName(element, element.Name)
            + (index > 0 ? $"[{index}]" : "");
        string path = parent + "/" + name;
        string label = rdf && listLabel != null ? listLabel
            : FriendlyLabel(element.Name.LocalName);
        string Source(XName name)
        {
            // For RDF-named nodes the source uses the nearest non-RDF ancestor's namespace, so an
            // rdf:li shows the namespace of its property.
            string ns = name.Namespace == Rdf ? element.Ancestors()
                .FirstOrDefault(a => a.Name.Namespace != Rdf)?.Name
                .NamespaceName ?? name.NamespaceName : name.NamespaceName;
            return sourcePrefix + (ns.Length > 0 ? " · " + ns : "");
        }

        // Namespace declarations, xml:lang and RDF plumbing attributes add
        // noise; only rdf:resource is kept from the RDF namespace.
        foreach (XAttribute attribute in element.Attributes())
        {
            if (result.Full) return;
            if (attribute.IsNamespaceDeclaration
                || (attribute.Name.Namespace == Rdf
                    && attribute.Name.LocalName != "resource")
                || attribute.Name == XNamespace.Xml + "lang") continue;
            // rdf:resource stands for the element's own value, so it takes the element's label and
            // source.
            bool isResource = attribute.Name == Rdf + "resource";
            result.Add(new(XmlGroup(attribute.Name, group),
                isResource ? label
                    : FriendlyLabel(attribute.Name.LocalName),
                path + "/@" + PrettyName(element, attribute.Name),
                Source(isResource ? element.Name : attribute.Name),
                attribute.Value));
        }

        // Only leaf text is emitted. Elements with rdf:resource were already emitted as that
        // attribute, and RDF structure elements are skipped unless they are li or value items.
        if (!element.HasElements && element.Attribute(Rdf + "resource") == null
            && (!rdf || element.Name.LocalName
                is "li" or "value"))
        {
            string lang = (string?)element.Attribute(
                XNamespace.Xml + "lang") ?? "";
            // A language tag goes into both the label and the path, for example "Title
            // (x-default)", so entries in different languages stay distinct.
            result.Add(new(group, lang.Length == 0 ? label
                    : label + " (" + lang + ")",
                path + (lang.Length == 0 ? "" : " [xml:lang=" + lang + "]"),
                Source(element.Name),
                element.Value));
        }

        XElement[] children = element.Elements().ToArray();
        // Indexes are added only when a name repeats among siblings: three rdf:li give [1], [2]
        // and [3], while a single child gets no suffix.
        Dictionary<XName, int> counts = children.GroupBy(child => child.Name)
            .ToDictionary(set => set.Key, set => set.Count());
        Dictionary<XName, int> uniqueIndex = new();
        foreach (XElement child in children)
        {
            if (result.Full) break;
            int childIndex = uniqueIndex[child.Name] =
                uniqueIndex.GetValueOrDefault(child.Name) + 1;
            WalkXml(child, path, group, result, depth + 1, sourcePrefix, label,
                counts[child.Name] > 1 ? childIndex : 0);
        }
    }

    /// <summary>
    /// Underscores become spaces, a space goes before an uppercase letter that follows a lowercase
    /// letter or digit, and the first character is uppercased. "DateTimeOriginal" becomes "Date
    /// Time Original", and an empty name gives "Unnamed tag".
    /// </summary>
    private static string FriendlyLabel(string name)
    {
        string spaced = Regex.Replace(name.Replace('_', ' '), "(?<=[a-z0-9])(?=[A-Z])", " ");
        return spaced.Length == 0 ? "Unnamed tag"
            : char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }
}
