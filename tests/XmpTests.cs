/*
 * Builds minimal JPEG, PNG and TIFF files in memory and checks that Metadata.ReadXmp finds the XMP
 * packet in each, or returns null when the packet is absent or cut short. ReadNarrative pulls the
 * narrative element from the XML returned. The helpers write segments, chunks and directories byte
 * by byte, with big-endian lengths for JPEG and PNG and little-endian values for TIFF.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace EasyPhotoViewer.Tests;

public class XmpTests
{
    private const string Narrative = "Grandma's garden, summer 1962";
    private static readonly byte[] Packet = Encoding.UTF8.GetBytes(
        "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
        "<rdf:Description xmlns:epcNS=\"http://ns.EasyPhotoCaption.com/\"><epcNS:epcdata>" +
        $"<epcNS:Photo_Narrative>{Narrative}</epcNS:Photo_Narrative></epcNS:epcdata></rdf:Description></rdf:RDF></x:xmpmeta>");

    private static string? ReadNarrative(byte[] file, int frameIndex = 0) =>
        Metadata.ReadXmp(new MemoryStream(file), frameIndex)?
            .Descendants((XNamespace)"http://ns.EasyPhotoCaption.com/" + "Photo_Narrative").Single().Value;

    private static byte[] Join(params byte[][] parts) => parts.SelectMany(part => part).ToArray();

    private static byte[] JpegSegment(byte marker, byte[] payload)
    {
        var length = new byte[2];
        // JPEG segment lengths count their own two bytes, so a 14-byte payload is stored as 16.
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)(payload.Length + 2));
        return Join([0xFF, marker], length, payload);
    }

    /// <summary>
    /// Segments sit between the start-of-image marker and a start-of-scan segment of length 2,
    /// followed by end-of-image.
    /// </summary>
    private static byte[] Jpeg(params byte[][] segments) => Join([0xFF, 0xD8], Join(segments), [0xFF, 0xDA, 0, 2, 0xFF, 0xD9]);

    private static byte[] PngChunk(string type, byte[] data)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)data.Length);
        // The trailing four bytes fill the chunk's CRC field with zeros.
        return Join(length, Encoding.ASCII.GetBytes(type), data, new byte[4]);
    }

    private static byte[] Png(bool compressed)
    {
        var text = Packet;
        if (compressed)
        {
            using var output = new MemoryStream();
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal)) zlib.Write(Packet);
            text = output.ToArray();
        }
        // After the keyword and its terminating zero come the compression flag, compression method
        // 0, and an empty language tag and translated keyword, each ended by a zero byte.
        return Join([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], PngChunk("IHDR", new byte[13]),
            PngChunk("iTXt", Join("XML:com.adobe.xmp\0"u8.ToArray(), [compressed ? (byte)1 : (byte)0, 0, 0, 0], text)),
            PngChunk("IEND", []));
    }

    // Two little-endian pages: the first holds only its width, the second XMP (tag 700) stored after its IFD.
    private static byte[] TwoPageTiff()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("II"u8); writer.Write((ushort)42); writer.Write(8u);
        // The header points to the first directory at offset 8. Its one entry is the image width
        // (type SHORT, value 1), and 8 + 2 + 12 + 4 = 26 is where the second directory starts.
        writer.Write((ushort)1); writer.Write((ushort)256); writer.Write((ushort)3); writer.Write(1u); writer.Write(1u); writer.Write(26u);
        // The second directory's one entry is tag 700, type UNDEFINED. Its packet lies at 26 + 2 +
        // 12 + 4 = 44, and the next-directory offset of 0 ends the chain.
        writer.Write((ushort)1); writer.Write((ushort)700); writer.Write((ushort)7); writer.Write((uint)Packet.Length); writer.Write(44u); writer.Write(0u);
        writer.Write(Packet);
        return stream.ToArray();
    }

    private static readonly byte[] App0 = JpegSegment(0xE0, new byte[14]);
    private static readonly byte[] XmpSegment = JpegSegment(0xE1, Join("http://ns.adobe.com/xap/1.0/\0"u8.ToArray(), Packet));

    [Fact]
    public void JpegXmpSegmentGivesTheEpcNarrative()
    {
        // An Exif segment with the same marker precedes the XMP one, so the reader must skip APP1
        // segments of the wrong kind.
        var exif = JpegSegment(0xE1, Join("Exif\0\0"u8.ToArray(), new byte[8]));
        Assert.Equal(Narrative, ReadNarrative(Jpeg(App0, exif, XmpSegment)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PngITxtChunkGivesTheEpcNarrative(bool compressed) => Assert.Equal(Narrative, ReadNarrative(Png(compressed)));

    [Fact]
    public void TiffXmpIsReadFromTheRequestedPageOnly()
    {
        var tiff = TwoPageTiff();
        Assert.Equal(Narrative, ReadNarrative(tiff, 1));
        Assert.Null(ReadNarrative(tiff, 0));
        // There is no third page, so asking for index 2 must give null rather than an error.
        Assert.Null(ReadNarrative(tiff, 2));
    }

    [Fact]
    public void FilesWithoutXmpOrTruncatedGiveNull()
    {
        var jpeg = Jpeg(App0, XmpSegment);
        Assert.Null(ReadNarrative(Jpeg(App0)));
        // The start marker and APP0 take 20 bytes, so 23 cuts into the XMP segment header. 60
        // stops 7 bytes into the packet, which starts at 20 + 4 + 29 = 53.
        Assert.Null(ReadNarrative(jpeg[..23]));
        Assert.Null(ReadNarrative(jpeg[..60]));
        // The PNG ends right after the compression flag at 8 + 25 + 8 + 18 + 1 = 60. The TIFF
        // keeps only 16 bytes of its packet.
        Assert.Null(ReadNarrative(Png(false)[..60]));
        Assert.Null(ReadNarrative(TwoPageTiff()[..60], 1));
        Assert.Null(ReadNarrative([0xFF, 0xD8, 0xFF]));
    }
}
