/*
 * Identifies an image by its leading bytes rather than its name and reports its pixel size. Where
 * the format carries TIFF-style metadata, it also reports camera make, model and capture time.
 * Probe reads up to 256 KiB into memory, tests signatures in a fixed order and hands off to a
 * per-format reader; the JPEG, raw and ISO-media paths seek the stream further and route any
 * embedded TIFF block through Tiff.Read. Tiff.Read walks the first directory and then the EXIF
 * sub-directory through a Reader that adds the block's start to every offset. Probe(string) turns
 * I/O and access errors into null, and Tiff.Read turns its I/O and argument errors into an empty
 * result.
 */
using System.Globalization;
using System.IO;
using System.Text;
using TiffExif = PhotoDesk.Core.Finder.ImageProbe.Tiff.Exif;

namespace PhotoDesk.Core.Finder;

/// <summary>
/// Recognition and EXIF extraction. A file whose name no longer tells what it is is still found,
/// because the bytes say what the name has lost.
/// </summary>
public static class ImageProbe
{
    /// <summary>
    /// Only this many leading bytes are held in memory; signatures, ftyp brands and ispe boxes are
    /// searched within them, so boxes past 256 KiB are not seen.
    /// </summary>
    private const int HeadSize = 256 * 1024;

    /// <summary>
    /// Fixed leading byte sequences that Probe compares byte for byte with the start of the head.
    /// </summary>
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    private static readonly byte[] JxlContainer = { 0, 0, 0, 0x0C, 0x4A, 0x58, 0x4C, 0x20, 0x0D, 0x0A, 0x87, 0x0A };

    /// <summary>Extensions worth checking.</summary>
    public static readonly HashSet<string> PhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp", ".dib", ".tif", ".tiff", ".webp",
        ".heic", ".heif", ".hif", ".avif", ".jxl", ".dng", ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw",
        ".srf", ".sr2", ".orf", ".rw2", ".raf", ".pef", ".srw", ".x3f", ".3fr", ".erf", ".kdc", ".mos",
        ".mrw", ".iiq", ".raw",
    };

    /// <summary>TIFF-based raw formats, named after their extension.</summary>
    private static readonly HashSet<string> TiffRaw = new(StringComparer.OrdinalIgnoreCase)
    {
        ".dng", ".cr2", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".pef", ".srw", ".3fr", ".erf", ".kdc",
        ".mos", ".iiq", ".raw",
    };

    /// <summary>
    /// Names that could be hiding a photo: no extension, half-written files (<c>.chk</c>),
    /// temporaries and backups, and the default names a file gets when nothing better is known
    /// (<c>.file</c>, <c>.bin</c>, <c>.dat</c>), as well as a numbered extension (<c>.012</c>).
    /// </summary>
    public static bool MayHidePhoto(string extension) =>
        extension.Length == 0
        || extension.Equals(".chk", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".bak", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".dat", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".bin", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".file", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".jpg_", StringComparison.OrdinalIgnoreCase)
        || (extension.Length == 4 && char.IsAsciiDigit(extension[1]) && char.IsAsciiDigit(extension[2]) && char.IsAsciiDigit(extension[3]));

    /// <summary>Reads the head and the picture's size. Null when the file is not one we recognise.</summary>
    public static ProbeResult? Probe(string path)
    {
        try
        {
            // FileShare.ReadWrite lets a file still open for writing elsewhere be probed; random
            // access suits the seeks the JPEG and TIFF readers make.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.RandomAccess);
            // The extension only picks a name among TIFF-based raws; recognition itself rests on
            // the bytes.
            return Probe(file, Path.GetExtension(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The first signature that matches decides the format.
    /// </summary>
    public static ProbeResult? Probe(Stream file, string extension)
    {
        // The buffer is the smaller of 256 KiB and the stream length, and ReadExactly fills it
        // from the current position, so the stream should sit at its start; a 10-byte file gives a
        // 10-byte head and is rejected below.
        var head = new byte[(int)Math.Min(HeadSize, file.Length)];
        file.ReadExactly(head);
        var h = head.AsSpan();
        // Sixteen bytes covers every fixed-offset test that follows without its own length check.
        if (h.Length < 16) { return null; }

        if (h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF) { return ReadJpeg(file, 0, "JPEG"); }

        // Offsets 16 and 20 follow from the 8-byte signature plus the first chunk's 4-byte length
        // and 4-byte type.
        if (h.StartsWith(PngSignature) && h.Length >= 24)
        {
            // IHDR: width and height, big-endian
            int width = BigInt(h, 16), height = BigInt(h, 20);
            return new("PNG", width, height, null, null, null);
        }

        if (h.StartsWith("GIF8"u8))
        {
            // The screen size follows the 6-byte header as two little-endian 16-bit values, so at
            // most 65535 each way.
            return new("GIF", System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(h[6..]), System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(h[8..]), null, null, null);
        }

        // BMP: the width and height are signed; a negative height is a top-down image
        if (h[0] == 'B' && h[1] == 'M' && h.Length >= 26 && System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(h[14..]) is 12 or 40 or 52 or 56 or 64 or 108 or 124)
        {
            // Bytes 14 to 17 hold the DIB header size, and only the listed sizes count, so a file
            // that merely starts with 'BM' does not match; Math.Abs turns a top-down height of
            // -480 into 480.
            return new("BMP", Math.Abs(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(h[18..])), Math.Abs(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(h[22..])), null, null, null);
        }

        // Thirty bytes is the furthest ReadWebP indexes: the VP8X height ends at byte 29.
        if (h.StartsWith("RIFF"u8) && h.Slice(8, 4).SequenceEqual("WEBP"u8) && h.Length >= 30) { return ReadWebP(h); }

        if (h.StartsWith("FUJIFILMCCD-RAW"u8) && h.Length >= 92)
        {
            // A big-endian offset at byte 84 points at an embedded JPEG, which ReadJpeg walks for
            // size and EXIF.
            int embedded = BigInt(h, 84);
            // An offset of zero, negative after the cast, or past the end skips the JPEG and
            // reports only format and maker, with zero size.
            return (embedded > 0 && embedded < file.Length ? ReadJpeg(file, embedded, "RAF") : null)
                ?? new ProbeResult("RAF", 0, 0, "FUJIFILM", null, null);
        }

        if (h.StartsWith("II*\0"u8) || h.StartsWith("MM\0*"u8) || h.StartsWith("IIRO"u8) || h.StartsWith("IIRS"u8)
            || h.StartsWith("MMOR"u8) || h.StartsWith("IIU\0"u8))
        {
            // Chosen in order: the RW2 magic, then 'R' in byte 2 or 3, then 'CR' at bytes 8 and 9,
            // then the extension; '.nef' gives 'NEF', while '.jpg' falls through to 'TIFF'.
            string format = h.StartsWith("IIU\0"u8) ? "RW2"
                : h[2] == 'R' || h[3] == 'R' ? "ORF"
                : h[8] == 'C' && h[9] == 'R' ? "CR2"
                : TiffRaw.Contains(extension) ? extension.TrimStart('.').ToUpperInvariant() : "TIFF";
            // The TIFF header is the file's own start, so its offsets are file offsets.
            var exif = Tiff.Read(file, 0);
            return new(format, exif.Width, exif.Height, exif.Make, exif.Model, exif.Taken);
        }

        // An ISO base media file's first box has type 'ftyp' right after its 4-byte size.
        if (h.Slice(4, 4).SequenceEqual("ftyp"u8))
        {
            return ReadIsoMedia(file, head);
        }

        // Recognised as a bare codestream or a container, but no size or metadata is read.
        if (h[0] == 0xFF && h[1] == 0x0A || h.StartsWith(JxlContainer))
        {
            return new("JPEG XL", 0, 0, null, null, null);
        }

        // Named by signature alone, with a fixed maker and no size.
        if (h.StartsWith("FOVb"u8)) { return new("X3F", 0, 0, "SIGMA", null, null); }
        if (h.StartsWith("\0MRM"u8)) { return new("MRW", 0, 0, "Minolta", null, null); }

        return null;
    }

    /// <summary>
    /// Reads four big-endian bytes as unsigned and casts, so values above int.MaxValue come out
    /// negative; fewer than four bytes at the offset throws.
    /// </summary>
    private static int BigInt(ReadOnlySpan<byte> b, int at) =>
        (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b[at..]);

    private static ProbeResult ReadWebP(ReadOnlySpan<byte> h)
    {
        // The chunk FourCC at byte 12 selects the layout; any other chunk leaves both sizes zero.
        int width = 0, height = 0;
        var fourcc = h.Slice(12, 4);
        if (fourcc.SequenceEqual("VP8X"u8)) // 24-bit little-endian fields, stored minus one
        {
            // Each side is three little-endian bytes plus one: bytes 7F 02 00 give 639, reported
            // as 640.
            width = 1 + (h[24] | (h[25] << 8) | (h[26] << 16));
            height = 1 + (h[27] | (h[28] << 8) | (h[29] << 16));
        }
        else if (fourcc.SequenceEqual("VP8 "u8))
        {
            // The mask keeps 14 bits and drops the top two, so 0x4280 yields 640.
            width = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(h[26..]) & 0x3FFF;
            height = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(h[28..]) & 0x3FFF;
        }
        else if (fourcc.SequenceEqual("VP8L"u8))
        {
            // Width minus one sits in the low 14 bits after the byte at 20, height minus one in
            // the next 14; 0x00BFC3FF gives 1024 by 768.
            uint bits = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(h[21..]);
            width = (int)(bits & 0x3FFF) + 1;
            height = (int)((bits >> 14) & 0x3FFF) + 1;
        }
        return new("WebP", width, height, null, null, null);
    }

    private static ProbeResult? ReadJpeg(Stream file, long start, string format)
    {
        TiffExif exif = default;
        int height = 0, width = 0;
        // Starting two bytes in skips the start-of-image marker.
        long p = start + 2;
        var seg = new byte[4];

        // The 64-step cap bounds the walk on damaged files; each step needs the marker and length
        // bytes inside the file.
        for (int guard = 0; guard < 64 && p + 4 <= file.Length; guard++)
        {
            file.Position = p;
            file.ReadExactly(seg);
            if (seg[0] != 0xFF) { break; }
            byte marker = seg[1];
            // A 0xFF in the marker position is fill; moving one byte realigns on the real marker.
            if (marker == 0xFF) { p++; continue; }
            // The big-endian length counts itself but not the marker, so the next segment starts
            // at p + 2 + length.
            int length = (seg[2] << 8) | seg[3];
            if (marker is 0xDA or 0xD9 || length < 2) { break; }

            // Once an APP1 has yielded a make or date, later APP1 segments are skipped.
            if (marker == 0xE1 && exif.Make is null && exif.Taken is null && length > 14)
            {
                var id = new byte[6];
                file.ReadExactly(id);
                if (id.AsSpan().SequenceEqual("Exif\0\0"u8))
                {
                    // The TIFF header starts at p + 10: two marker bytes, two length bytes and the
                    // six-byte identifier.
                    exif = Tiff.Read(file, p + 10);
                }
            }
            else if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC) && length >= 7)
            {
                // C4, C8 and CC in that range are not frame headers; after the length come
                // precision, then big-endian height and width, so 01 E0 02 80 gives height 480 and
                // width 640.
                var sof = new byte[5];
                file.ReadExactly(sof);
                height = (sof[1] << 8) | sof[2];
                width = (sof[3] << 8) | sof[4];
                // The walk ends at the frame header, so an APP1 placed after it is never read.
                break;
            }
            p += 2 + length;
        }

        // The frame header's size wins; EXIF size fills in only where it is zero.
        return new(format, width > 0 ? width : exif.Width, height > 0 ? height : exif.Height, exif.Make, exif.Model, exif.Taken);
    }

    /// <summary>ISO base media: HEIC/AVIF by brand, CR3 by its <c>CMT1</c>/<c>CMT2</c> boxes.</summary>
    private static ProbeResult? ReadIsoMedia(Stream file, byte[] head)
    {
        var data = head.AsSpan();
        // The ftyp box's size bounds the brand list, clamped to the head.
        int end = Math.Min(BigInt(data, 0), data.Length);
        var brands = new List<string>();
        for (int at = 8; at + 4 <= end; at += 4)
        {
            // Byte 8 holds the major brand and byte 12 the minor version, which is skipped;
            // compatible brands follow from 16.
            if (at != 12) { brands.Add(Encoding.ASCII.GetString(data.Slice(at, 4))); }
        }

        // When several brands appear, CR3 beats AVIF and AVIF beats HEIC; none of them means
        // unrecognised.
        string? format = brands.Contains("crx ") ? "CR3"
            : brands.Contains("avif") || brands.Contains("avis") ? "AVIF"
            : brands.Any(b => b is "heic" or "hevc" or "heix" or "hevx" or "heim" or "hevm" or "heis" or "hevs" or "mif1" or "msf1" or "mif2") ? "HEIC"
            : null;
        if (format is null) { return null; }

        // Of all "ispe" properties in the head, the largest is taken as the picture's size.
        int width = 0, height = 0;
        // Each search resumes four bytes past the previous hit; a hit with fewer than 16 bytes
        // left ends the loop.
        for (int at = data.IndexOf("ispe"u8); at >= 0 && at + 16 <= data.Length; at = data.Slice(at + 4).IndexOf("ispe"u8) switch { < 0 => -1, var n => at + 4 + n })
        {
            // After the type come four bytes of version and flags, then big-endian width and
            // height.
            int w = BigInt(data, at + 8), h = BigInt(data, at + 12);
            // Areas are multiplied as long so large sides cannot overflow; a 512 by 512 tile loses
            // to a 4032 by 3024 image.
            if ((long)w * h > (long)width * height && w < 100_000 && h < 100_000) { width = w; height = h; }
        }

        var exif = default(TiffExif);
        if (format == "CR3")
        {
            int box1 = data.IndexOf("CMT1"u8), box2 = data.IndexOf("CMT2"u8);
            // Head indexes are used as stream positions, which holds when the head was read from
            // offset 0; each block is read from just after its type.
            var maker = box1 >= 0 ? Tiff.Read(file, box1 + 4) : default;
            var owner = box2 >= 0 ? Tiff.Read(file, box2 + 4) : default;
            // Make and model come from the first block, size from the second, and the date from
            // the second unless it has none.
            exif = new(maker.Make, maker.Model, owner.Taken ?? maker.Taken, owner.Width, owner.Height);
        }
        else
        {
            int box = data.IndexOf("Exif\0\0"u8);
            if (box >= 0) { exif = Tiff.Read(file, box + 6); }
        }

        // The ispe size wins; EXIF size fills only zero values.
        return new(format, width > 0 ? width : exif.Width, height > 0 ? height : exif.Height, exif.Make, exif.Model, exif.Taken);
    }

    /// <summary>A TIFF structure's own fields: the capture date, camera, and the size when EXIF has it.</summary>
    internal static class Tiff
    {
        /// <summary>
        /// All-default (null text, zero size) is what every failure path returns.
        /// </summary>
        public readonly record struct Exif(string? Make, string? Model, DateTime? Taken, int Width, int Height);

        public static Exif Read(Stream file, long start)
        {
            try
            {
                // Byte 0 picks the byte order and bytes 4 to 7 give the first directory's offset
                // from start.
                file.Position = start;
                var head = new byte[8];
                if (file.Read(head) < 8) { return default; }
                bool little = head[0] == 'I';
                if (!little && head[0] != 'M') { return default; }
                var r = new Reader(file, start, little);

                string? make = null, model = null, original = null;
                int width = 0, height = 0, exifWidth = 0, exifHeight = 0;
                long exifIfd = 0;
                // The first directory also accepts date and EXIF size tags, so a block whose first
                // directory holds them is read in one pass.
                r.ForEachTag(r.U32(head, 4), (tag, type, count, value) =>
                {
                    switch (tag)
                    {
                        case 0x010F: make = r.Ascii(type, count, value); break;
                        case 0x0110: model = r.Ascii(type, count, value); break;
                        case 0x9003: original = r.Ascii(type, count, value); break;
                        case 0x0100: width = (int)r.Number(type, value); break;
                        case 0x0101: height = (int)r.Number(type, value); break;
                        case 0xA002: exifWidth = (int)r.Number(type, value); break;
                        case 0xA003: exifHeight = (int)r.Number(type, value); break;
                        case 0x8769: exifIfd = r.Number(type, value); break;
                    }
                });

                if (exifIfd > 0)
                {
                    // Values found here overwrite the date and EXIF size from the first pass.
                    r.ForEachTag(exifIfd, (tag, type, count, value) =>
                    {
                        switch (tag)
                        {
                            case 0x9003: original = r.Ascii(type, count, value); break;
                            case 0xA002: exifWidth = (int)r.Number(type, value); break;
                            case 0xA003: exifHeight = (int)r.Number(type, value); break;
                        }
                    });
                }

                // EXIF size is preferred over the plain width and height tags when nonzero.
                return new(Clean(make), Clean(model), ParseDate(original),
                    exifWidth > 0 ? exifWidth : width, exifHeight > 0 ? exifHeight : height);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException) { return default; }
        }

        private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>EXIF dates, "YYYY:MM:DD HH:MM:SS", ignoring anything after that.</summary>
        internal static DateTime? ParseDate(string? s)
        {
            // All-zero camera dates fail parsing, and years of 1900 or earlier are refused.
            return s is null || s.Length < 19
                || !DateTime.TryParseExact(s[..19], "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                || d.Year <= 1900 ? null : d;
        }

        /// <summary>
        /// Holds the stream, the block's start and its byte order; each offset it follows is added
        /// to start.
        /// </summary>
        private sealed class Reader(Stream file, long start, bool little)
        {
            public uint U32(ReadOnlySpan<byte> b, int at) =>
                little ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b[at..])
                       : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b[at..]);

            private ushort U16(ReadOnlySpan<byte> b, int at) =>
                little ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b[at..])
                       : System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b[at..]);

            /// <summary>
            /// Entries are 12 bytes: tag, type, count and a value field; the whole directory is
            /// read before any callback runs, so callbacks that move the stream do not disturb the
            /// walk.
            /// </summary>
            public void ForEachTag(long offset, Action<int, int, uint, byte[]> entry)
            {
                if (offset <= 0 || start + offset + 2 > file.Length) { return; }
                file.Position = start + offset;
                var count = new byte[2];
                file.ReadExactly(count);
                ushort n = U16(count, 0);
                // More than 512 entries is refused, capping the buffer at 6144 bytes; a short read
                // also abandons the directory.
                if (n > 512) { return; }
                var ifd = new byte[n * 12];
                if (file.Read(ifd) < ifd.Length) { return; }
                for (int i = 0; i < n; i++)
                {
                    var e = ifd.AsSpan(i * 12, 12);
                    // The value field is copied to an array because the delegate takes byte[].
                    entry(U16(e, 0), U16(e, 2), U32(e, 4), e.Slice(8, 4).ToArray());
                }
            }

            /// <summary>SHORT read as two bytes, anything else as four, from the entry's value field.</summary>
            public long Number(int type, byte[] value) => type == 3 ? U16(value, 0) : U32(value, 0);

            public string? Ascii(int type, uint count, byte[] value)
            {
                if (type != 2 || count > 256 || count == 0) { return null; }
                byte[] data;
                // Text up to four bytes sits in the value field itself; longer text sits at an
                // offset from start, read and then the position restored.
                if (count <= 4) { data = value[..(int)count]; }
                else
                {
                    long at = start + U32(value, 0);
                    if (at + count > file.Length) { return null; }
                    long resume = file.Position;
                    file.Position = at;
                    data = new byte[(int)count];
                    file.ReadExactly(data);
                    file.Position = resume;
                }
                return Encoding.ASCII.GetString(data).TrimEnd('\0', ' ');
            }
        }
    }

}
