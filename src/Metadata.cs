/*
 * Collects photo metadata into titled display sections for a viewer. Read first looks for a raw
 * XMP packet by walking the file bytes itself (JPEG segments, PNG chunks or the TIFF directory
 * chain), and uses WIC's BitmapMetadata queries only when that yields nothing. BuildSections then
 * merges that XML with WIC tag queries, taking a field from the parsed packet before asking WIC.
 * Each section ends up as either a value or a flagged "Not present", "Empty" or unreadable entry.
 * Packet size is capped at MaxPacket, and the codec, I/O and XML failures caught here become null
 * rather than exceptions.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;

namespace EasyPhotoViewer;

public static class Metadata
{
    public const string NarrativeTitle = "Photo narrative";
    private static readonly XNamespace Epc = "http://ns.EasyPhotoCaption.com/";
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Exif = "http://ns.adobe.com/exif/1.0/";
    private static readonly XNamespace Photoshop = "http://ns.adobe.com/photoshop/1.0/";
    private static readonly XNamespace Iptc = "http://iptc.org/std/Iptc4xmpCore/1.0/xmlns/";
    /// <summary>
    /// IFD roots that Tag tries in order, covering the JPEG APP1, bare TIFF and PNG eXIf layouts;
    /// Tag appends a section and a tag number to each.
    /// </summary>
    private static readonly string[] IfdPaths = ["/app1/ifd", "/ifd", "/eXIf/ifd"];
    /// <summary>
    /// XMP roots that QueryXmp and QueryEpc try in order; the first path that returns a value wins.
    /// </summary>
    private static readonly string[] XmpPaths = ["/xmp", "/app1/xmp", "/ifd/xmp", "/iTXt", "/xmp/{str=XML:com.adobe.xmp}"];
    /// <summary>
    /// Upper bound of 4 MiB on packet bytes, decompressed iTXt output, TIFF tag length and parsed
    /// XML characters.
    /// </summary>
    private const int MaxPacket = 4 * 1024 * 1024;

    /// <summary>
    /// frameIndex selects the TIFF directory for the raw walk, while WIC queries go through frame;
    /// ReadXmp leaves the stream at position 0 afterwards.
    /// </summary>
    public static IReadOnlyList<MetadataSection> Read(Stream stream, BitmapFrame frame, int frameIndex = 0)
    {
        var bitmap = GetBitmapMetadata(frame);
        // The fallback accepts the packet as raw bytes, a blob or a string; a string's character
        // count is checked against MaxPacket before it is re-encoded as UTF-8.
        var xmp = ReadXmp(stream, frameIndex) ?? Query(bitmap, "/ifd/{ushort=700}", "/xmp", "/app1/xmp") switch
        {
            byte[] packet => ParsePacket(packet),
            BitmapMetadataBlob blob => ParsePacket(blob.GetBlobValue()),
            string text when text.Length <= MaxPacket => ParsePacket(Encoding.UTF8.GetBytes(text)),
            _ => null
        };
        return BuildSections(xmp, bitmap);
    }

    /// <summary>
    /// Only values 1 to 8 pass; a missing tag, a non-ushort value or anything out of range yields
    /// 1.
    /// </summary>
    public static int Orientation(BitmapFrame frame) => Tag(GetBitmapMetadata(frame), "", 274) is ushort value && value is >= 1 and <= 8 ? value : 1;

    /// <summary>
    /// Reading frame.Metadata can itself throw for some codecs, so failure becomes null and every
    /// later query treats the frame as having no metadata.
    /// </summary>
    private static BitmapMetadata? GetBitmapMetadata(BitmapFrame frame)
    {
        try { return frame.Metadata as BitmapMetadata; }
        catch (Exception ex) when (IsCodecException(ex)) { return null; }
    }
    private static bool IsCodecException(Exception ex) => ex is NotSupportedException or ArgumentException or System.Runtime.InteropServices.COMException or InvalidOperationException or IOException or FileFormatException;

    /// <summary>
    /// Returns the first non-null result in path order; a path that throws a codec exception is
    /// skipped rather than ending the search, and null metadata gives null.
    /// </summary>
    private static object? Query(BitmapMetadata? metadata, params IEnumerable<string> paths)
    {
        if (metadata is null) return null;
        foreach (var path in paths)
        {
            try { if (metadata.GetQuery(path) is { } value) return value; }
            catch (Exception ex) when (IsCodecException(ex)) { }
        }
        return null;
    }

    /// <summary>
    /// For tag 274 with an empty section this builds "/app1/ifd/{ushort=274}", then
    /// "/ifd/{ushort=274}", then "/eXIf/ifd/{ushort=274}".
    /// </summary>
    private static object? Tag(BitmapMetadata? metadata, string section, int tag) =>
        Query(metadata, IfdPaths.Select(path => $"{path}{section}/{{ushort={tag}}}"));
    /// <summary>
    /// Non-string values become "", and trailing NUL padding is removed before whitespace trimming.
    /// </summary>
    private static string Text(object? value) => value is string text ? text.TrimEnd('\0').Trim() : "";
    /// <summary>
    /// Keeps the distinction Add relies on: null means absent, while a present value of any type
    /// becomes text, possibly "".
    /// </summary>
    private static string? StoredText(object? value) => value is null ? null : Text(value);

    private static string? QueryXmp(BitmapMetadata? metadata, string prefix, string field) => StoredText(Query(metadata,
        XmpPaths.Select(path => $"{path}/{prefix}:{field}")));

    private static string? QueryEpc(BitmapMetadata? metadata, string field) => StoredText(Query(metadata,
        XmpPaths.Select(path => $"{path}/epcNS:epcdata/epcNS:{field}")));

    /// <summary>
    /// Converts a three-part degrees, minutes and seconds value into signed decimal degrees, or ""
    /// when the shape, reference letter, a zero denominator, minutes or seconds of 60 or more, or a
    /// total beyond limit rules it out. Example: 40/1, 26/1, 4632/100 with "S" gives 40 + 26/60 +
    /// 46.32/3600 = 40.4462, returned as "-40.4462".
    /// </summary>
    private static string Coordinate(object? data, object? direction, string positive, string negative, double limit)
    {
        if (data is not ulong[] parts || parts.Length != 3) return "";
        var hemisphere = Text(direction).ToUpperInvariant();
        if (hemisphere != positive && hemisphere != negative) return "";
        double value = 0;
        for (var i = 0; i < 3; i++)
        {
            // Each ulong packs one rational: the low 32 bits are the numerator and the high 32
            // bits the denominator.
            var denominator = (uint)(parts[i] >> 32);
            if (denominator == 0) return "";
            var component = (uint)parts[i] / (double)denominator;
            if (i > 0 && component >= 60) return "";
            value += component / Math.Pow(60, i);
        }
        // limit is 90 for latitude and 180 for longitude; output uses invariant culture and at
        // most six decimals.
        if (value > limit) return "";
        return (hemisphere == negative ? -value : value).ToString("0.######", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Returns decoded text, "" for the placeholder or an all-zero payload, and null when the value
    /// is missing or its 8-byte character-code prefix is not recognised, which BuildSections
    /// reports as present but unreadable.
    /// </summary>
    private static string? UserComment(object? value)
    {
        if (value is string text) return Text(text);
        byte[]? bytes = value as byte[] ?? (value as BitmapMetadataBlob)?.GetBlobValue();
        if (bytes is null) return null;
        // WIC may expose only a 16-byte placeholder when no explicit comment exists.
        if (bytes.Length <= 8 || !bytes.AsSpan(8).ContainsAnyExcept((byte)0)) return "";
        if (bytes.AsSpan().StartsWith("ASCII\0\0\0"u8)) return Text(Encoding.ASCII.GetString(bytes, 8, bytes.Length - 8));
        if (bytes.AsSpan().StartsWith("UNICODE\0"u8))
        {
            var data = bytes.AsSpan(8);
            // Some writers omit a byte-order mark; a leading zero byte then
            // indicates big-endian text.
            var encoding = data.StartsWith<byte>([0xFE, 0xFF]) || (!data.StartsWith<byte>([0xFF, 0xFE]) && data[0] == 0) ? Encoding.BigEndianUnicode : Encoding.Unicode;
            // A byte-order mark kept by decoding appears as U+FEFF and is dropped before trimming.
            return Text(encoding.GetString(data).TrimStart('\uFEFF'));
        }
        return null;
    }

    /// <summary>
    /// Prefers the first option with visible text, else the first non-null one even if blank, else
    /// null; so (null, "", "x") gives "x" and (null, "") gives "".
    /// </summary>
    private static string? FirstPresent(params string?[] options)
    {
        return options.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
            ?? options.FirstOrDefault(value => value is not null);
    }

    /// <summary>
    /// Flattens an XMP property to one string, using the parent of the first rdf:li. An rdf:Alt
    /// picks its x-default entry or else the first entry. Other lists are joined with "; " after
    /// dropping blank items, and a plain element yields its rdf:resource attribute or trimmed text.
    /// </summary>
    private static string Value(XElement element)
    {
        var items = element.Descendants(Rdf + "li").ToList();
        if (items.Count > 0)
        {
            return items[0].Parent?.Name == Rdf + "Alt"
                ? (items.FirstOrDefault(item => (string?)item.Attribute(XNamespace.Xml + "lang") == "x-default") ?? items[0]).Value.Trim()
                : string.Join("; ", items.Select(item => item.Value.Trim()).Where(value => value.Length > 0));
        }
        // A non-blank resource URI wins over text; with neither, "" marks the element as present
        // but empty.
        return FirstPresent((string?)element.Attribute(Rdf + "resource"), element.Value.Trim()) ?? "";
    }

    // Empty elements must remain visible, so absence can be distinguished from placeholders.
    private static string? Property(IEnumerable<XElement> scope, XName name)
    {
        // Scans in document order and returns the first non-empty match in element or attribute
        // form; otherwise "" if any match was seen, or null.
        var present = false;
        foreach (var element in scope)
        {
            if (element.Name == name)
            {
                var value = Value(element);
                if (value.Length > 0) return value;
                present = true;
            }
            if (element.Attribute(name) is { } attribute)
            {
                var value = attribute.Value.Trim();
                if (value.Length > 0) return value;
                present = true;
            }
        }
        return present ? "" : null;
    }

    /// <summary>
    /// With metadata null every WIC lookup returns null and only the packet contributes; section
    /// order is fixed by the sequence of Add calls.
    /// </summary>
    public static IReadOnlyList<MetadataSection> BuildSections(XDocument? xmp, BitmapMetadata? metadata = null)
    {
        // A missing packet or root gives an empty array, so every lookup falls through to WIC.
        var all = xmp?.Root?.DescendantsAndSelf().ToArray() ?? [];
        // EPC fields are searched only inside the first epcdata element, so matching names
        // elsewhere in the packet are ignored.
        var epc = all.FirstOrDefault(x => x.Name == Metadata.Epc + "epcdata")?.DescendantsAndSelf().ToArray() ?? [];
        var result = new List<MetadataSection>();
        // A non-empty value becomes a normal section; otherwise the section is flagged and shows
        // unreadable if given, else "Not present" for null or "Empty" for "".
        void Add(string title, string? value, string? unreadable = null) => result.Add(value is { Length: > 0 }
            ? new MetadataSection(title, value) : new MetadataSection(title, unreadable ?? (value is null ? "Not present" : "Empty"), true));

        // WIC is asked only when Property finds no element or attribute at all, since a found ""
        // stops the ?? chain.
        string? Epc(string field) => Property(epc, Metadata.Epc + field) ?? QueryEpc(metadata, field);
        string? Standard(XNamespace ns, string prefix, string field) => Property(all, ns + field) ?? QueryXmp(metadata, prefix, field);

        Add(NarrativeTitle, Epc("Photo_Narrative"));
        Add("EPC location / address", Epc("Photo_Location_Common_Name"));
        var standardLocation = new[]
        {
            Standard(Iptc, "Iptc4xmpCore", "Location"), Standard(Photoshop, "photoshop", "City"),
            Standard(Photoshop, "photoshop", "State"), Standard(Photoshop, "photoshop", "Country")
        };
        // The result is null only when all four fields are absent; otherwise the non-empty parts
        // are joined with ", ", and if all are empty the "" shows as Empty.
        Add("Standard location / address",
            standardLocation.Any(part => part is not null) ? string.Join(", ", standardLocation.Where(part => part is { Length: > 0 })) : null);
        // The WIC tag is preferred over the XMP copy when it has visible text.
        var created = FirstPresent(StoredText(Tag(metadata, "/exif", 36867)), Standard(Exif, "exif", "DateTimeOriginal"));
        // A plain EXIF date/time gets the recorded original UTC offset appended
        // without changing the stored fields.
        if (created is { Length: 19 })
        {
            // The offset is appended after a space only when it starts with a sign, such as
            // "+02:00"; anything else is ignored.
            var offset = Text(Tag(metadata, "/exif", 36881));
            if (offset is { Length: > 0 } && (offset.StartsWith('+') || offset.StartsWith('-'))) created += " " + offset;
        }
        // The EPC creation date outranks the camera date, and the approximate EPC date is the last
        // resort.
        Add("Photo creation date", FirstPresent(Epc("Creation_Date"), created, Epc("Approximate_Date")));
        Add("Date certainty", Epc("Date_Certainty"));
        var latitudeData = Tag(metadata, "/gps", 2); var longitudeData = Tag(metadata, "/gps", 4);
        var latitudeRef = Tag(metadata, "/gps", 1); var longitudeRef = Tag(metadata, "/gps", 3);
        var latitude = Coordinate(latitudeData, latitudeRef, "N", "S", 90);
        var longitude = Coordinate(longitudeData, longitudeRef, "E", "W", 180);
        var xmpLatitude = Standard(Exif, "exif", "GPSLatitude"); var xmpLongitude = Standard(Exif, "exif", "GPSLongitude");
        // A source's pair is used only when both halves are non-empty; the WIC pair wins over the
        // XMP pair, and halves are never mixed across sources.
        var standardCoordinates = FirstPresent(latitude.Length > 0 && longitude.Length > 0 ? $"{latitude}, {longitude}" : null,
            xmpLatitude is { Length: > 0 } && xmpLongitude is { Length: > 0 } ? $"{xmpLatitude}, {xmpLongitude}" : null);
        var gpsValues = new object?[] { latitudeData, longitudeData, latitudeRef, longitudeRef, xmpLatitude, xmpLongitude };
        // Content means non-blank text, a non-empty array or any other non-null value; a blank
        // string or empty array alone leaves the section shown as Empty.
        var hasPartialGps = gpsValues.Any(value => value is string text ? Text(text).Length > 0 : value is Array array ? array.Length > 0 : value is not null);
        // Without a full pair, "" marks the section present when any raw value exists, and the
        // third argument picks the unreadable message over "Empty" when that value had content.
        Add("Standard photo GPS", standardCoordinates ?? (gpsValues.Any(value => value is not null) ? "" : null),
            standardCoordinates is null && hasPartialGps ? "Incomplete or unreadable" : null);
        Add("EPC GPS coordinates", FirstPresent(Epc("Photo_Location_GPS"), Epc("Creation_Location")));
        Add("Plus Code", Epc("Photo_Location_Plus_Code"));
        Add("Caption", Epc("Caption"));
        Add("File description", FirstPresent(Standard(Dc, "dc", "description"), StoredText(Tag(metadata, "", 270))));
        var commentData = Tag(metadata, "/exif", 37510);
        var comment = UserComment(commentData);
        // A comment tag that exists but decodes to null is labelled unreadable, while "" from the
        // placeholder check shows as Empty.
        Add("Camera comment", comment, commentData is not null && comment is null ? "Present but unreadable" : null);
        foreach (var (title, field) in new[] { ("Subjects", "Subjects"), ("Places", "Places"), ("Event", "Event"),
            ("Approximate date", "Approximate_Date"), ("Identifications", "Identifications"), ("Identification notes", "Identification_Notes"),
            ("Caption source", "Caption_Source"), ("Caption confidence", "Caption_Confidence"),
            ("EPC metadata created", "EPC_Metadata_Created"), ("EPC metadata last updated", "EPC_Metadata_Last_Updated"),
            ("EPC source app", "Source_App"), ("EPC source platform", "Source_Platform"),
            ("EPC source version", "Source_App_Version"), ("EPC version", "Version"),
            ("EPC metadata schema", "Metadata_Schema_Version") })
            Add(title, Epc(field));
        Add("Camera capture date", created);
        Add("EXIF file modification date", StoredText(Tag(metadata, "", 306)));
        return result;
    }

    // Optional JPEG APP1, PNG iTXt, or TIFF tag 700 wrappers are consumed so
    // ParsePacket cannot mistake them for payload bytes.
    public static XDocument? ReadXmp(Stream input, int frameIndex = 0)
    {
        try
        {
            // Position is reset before and after, so callers and WIC read from the start whatever
            // happens here; the stream must be seekable.
            input.Position = 0;
            Span<byte> signature = stackalloc byte[8];
            if (input.ReadAtLeast(signature, signature.Length, false) < signature.Length) return null;
            // Two bytes identify JPEG and eight the PNG signature, and any other frame index
            // returns null for those two formats. Anything else goes to ReadTiff, which rejects
            // non-TIFF input.
            byte[]? packet = signature[..2].SequenceEqual<byte>([0xFF, 0xD8]) ? frameIndex == 0 ? ReadJpeg(input) : null
                : signature.SequenceEqual<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]) ? frameIndex == 0 ? ReadPng(input) : null
                : ReadTiff(input, signature, frameIndex);
            return packet is null ? null : ParsePacket(packet);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { return null; }
        finally { input.Position = 0; }
    }

    /// <summary>
    /// Returns null for empty or oversized input and for malformed XML; DTDs are refused and no
    /// resolver is set.
    /// </summary>
    private static XDocument? ParsePacket(byte[] bytes)
    {
        if (bytes.Length == 0 || bytes.Length > MaxPacket) return null;
        try
        {
            var length = bytes.Length;
            // Trailing NUL padding after a packet in a single-byte encoding is
            // trimmed before parsing.
            if (!bytes.AsSpan().StartsWith<byte>([0xFF, 0xFE]) && !bytes.AsSpan().StartsWith<byte>([0xFE, 0xFF]) && bytes.Length > 2 && bytes[0] != 0 && bytes[1] != 0)
                while (length > 0 && bytes[length - 1] == 0) length--;
            // The trim only shortens the view given to the stream; the array itself is unchanged.
            using var memory = new MemoryStream(bytes, 0, length, false);
            // Whitespace is kept so element values reach Value as stored, before its own trimming.
            using var reader = XmlReader.Create(memory, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxPacket });
            return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException) { return null; }
    }

    private static byte[] ReadBytes(Stream input, int count)
    {
        var bytes = new byte[count];
        input.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Walks JPEG marker segments from just after the start marker and returns the first APP1 body
    /// that carries the XMP namespace header, with the header removed. The walk stops at
    /// end-of-image, start-of-scan, a missing 0xFF or a bad length.
    /// </summary>
    private static byte[]? ReadJpeg(Stream input)
    {
        input.Position = 2;
        Span<byte> length = stackalloc byte[2];
        while (input.ReadByte() == 0xFF)
        {
            int marker;
            do marker = input.ReadByte(); while (marker == 0xFF);
            if (marker < 0 || marker == 0 || marker is 0xD9 or 0xDA) return null;
            // Restart markers and 0x01 carry no length field, so the walk moves straight to the
            // next marker.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01) continue;
            input.ReadExactly(length);
            // The stored length counts its own two bytes, so 0x0010 means 14 payload bytes; a
            // value under 2 gives a negative length, rejected next.
            var payloadLength = BinaryPrimitives.ReadUInt16BigEndian(length) - 2;
            if (payloadLength < 0 || payloadLength > input.Length - input.Position) return null;
            // Other segments are skipped by seeking; an APP1 without the XMP header is read,
            // discarded, and the walk continues.
            if (marker != 0xE1) input.Seek(payloadLength, SeekOrigin.Current);
            else { var bytes = ReadBytes(input, payloadLength); var prefix = "http://ns.adobe.com/xap/1.0/\0"u8; if (bytes.AsSpan().StartsWith(prefix)) return bytes[prefix.Length..]; }
        }
        return null;
    }

    /// <summary>
    /// Walks PNG chunks, each a 4-byte length, 4-byte type, data and 4-byte CRC, starting after the
    /// signature ReadXmp consumed, until IEND or a chunk that overruns the stream.
    /// </summary>
    private static byte[]? ReadPng(Stream input)
    {
        Span<byte> record = stackalloc byte[8];
        // 12 bytes is the smallest complete chunk: length, type and CRC around empty data.
        while (input.Length - input.Position >= 12)
        {
            input.ReadExactly(record);
            var length = BinaryPrimitives.ReadUInt32BigEndian(record);
            // The length plus the 4-byte CRC must fit in what remains; the sum is computed in 64
            // bits so a length near uint.MaxValue cannot wrap.
            if ((long)(4UL + length) > input.Length - input.Position || record[4..].SequenceEqual("IEND"u8)) return null;
            // iTXt chunks over MaxPacket are skipped like any other chunk rather than read into
            // memory.
            if (!record[4..].SequenceEqual("iTXt"u8) || length > MaxPacket)
                input.Seek(length + 4, SeekOrigin.Current);
            else
            {
                var bytes = ReadBytes(input, (int)length);
                input.Seek(4, SeekOrigin.Current);
                // iTXt: keyword, compression flag and method at offsets 0, 18 and 19.
                // Keep only the payload after its language and UTF-8 translated keyword.
                ReadOnlySpan<byte> prefix = "XML:com.adobe.xmp\0"u8;
                // Requires the XMP keyword, a compression flag of 0 or 1, method 0, and room for
                // the two terminators that follow.
                if (bytes.AsSpan().StartsWith(prefix) && bytes.Length >= prefix.Length + 4 && bytes[prefix.Length] <= 1 && bytes[prefix.Length + 1] == 0)
                {
                    // The language tag ends at the first NUL after the method byte and the
                    // translated keyword at the next; a missing terminator leaves the chunk unused
                    // and the walk continues.
                    var language = Array.IndexOf(bytes, (byte)0, prefix.Length + 2);
                    if (language >= 0)
                    {
                        var translated = Array.IndexOf(bytes, (byte)0, language + 1);
                        if (translated >= 0)
                        {
                            // Flag 0 means the text follows uncompressed, and flag 1 leads to zlib
                            // inflation below.
                            if (bytes[prefix.Length] == 0) return bytes[(translated + 1)..];
                            using var compressed = new MemoryStream(bytes, translated + 1, bytes.Length - translated - 1);
                            using var codec = new ZLibStream(compressed, CompressionMode.Decompress);
                            using var output = new MemoryStream();
                            var chunk = new byte[8192]; int count;
                            // Returns null as soon as the output would exceed MaxPacket, so a
                            // small compressed chunk cannot expand without bound.
                            while ((count = codec.Read(chunk)) > 0) { if (output.Length + count > MaxPacket) return null; output.Write(chunk, 0, count); }
                            return output.ToArray();
                        }
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Checks the byte order and the 42 marker, follows the chain of image directories to the
    /// requested frame, then scans that directory's entries for tag 700 and returns its raw bytes.
    /// </summary>
    private static byte[]? ReadTiff(Stream input, ReadOnlySpan<byte> signature, int frameIndex)
    {
        var little = signature[..2].SequenceEqual("II"u8);
        if (!little && !signature[..2].SequenceEqual("MM"u8)) return null; // classic TIFF only
        ushort Uint16(ReadOnlySpan<byte> value) => little ? BinaryPrimitives.ReadUInt16LittleEndian(value) : BinaryPrimitives.ReadUInt16BigEndian(value);
        uint Uint32(ReadOnlySpan<byte> value) => little ? BinaryPrimitives.ReadUInt32LittleEndian(value) : BinaryPrimitives.ReadUInt32BigEndian(value);
        if (Uint16(signature[2..]) != 42 || frameIndex < 0) return null;
        var offset = Uint32(signature[4..]);
        Span<byte> buffer = stackalloc byte[12];
        // Only a walk past the first directory can loop, so visited offsets are tracked only then;
        // a repeated offset ends the walk with null.
        var visited = frameIndex == 0 ? null : new HashSet<uint>();
        ushort count;
        for (var frame = 0; ; frame++)
        {
            // Offsets below 8 would point into the header, and the 2-byte entry count must fit
            // before the end.
            if (offset < 8 || offset > (ulong)input.Length - 2 || visited?.Add(offset) == false) return null;
            input.Position = offset;
            input.ReadExactly(buffer[..2]);
            count = Uint16(buffer);
            // Each entry is 12 bytes, so next is where the 4-byte pointer to the following
            // directory sits; for frame 0 that pointer is never read.
            long next = input.Position + 12L * count;
            if (next > input.Length) return null;
            if (frame == frameIndex) break;
            if (next > input.Length - 4) return null;
            input.Position = next;
            input.ReadExactly(buffer[..4]);
            offset = Uint32(buffer);
        }
        for (var i = 0; i < count && input.Length - input.Position >= 12; i++)
        {
            input.ReadExactly(buffer);
            if (Uint16(buffer) != 700) continue;
            var length = Uint32(buffer[4..]);
            // The first tag-700 entry settles the result: a zero or oversized length or a type
            // other than 1, 2 or 7 returns null without looking further.
            if (length == 0 || length > MaxPacket || Uint16(buffer[2..]) is not (1 or 2 or 7)) return null;
            // Values of four bytes or fewer sit inline in the entry's last four bytes; longer ones
            // are read from the offset held there.
            if (length <= 4) return buffer.Slice(8, (int)length).ToArray();
            var value = Uint32(buffer[8..]);
            // The offset plus length must lie within the stream before anything is read.
            if (value > input.Length - (long)length) return null;
            input.Position = value;
            return ReadBytes(input, (int)length);
        }
        return null;
    }
}
