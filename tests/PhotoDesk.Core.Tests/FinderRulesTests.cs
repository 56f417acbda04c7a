using System.Buffers.Binary;
using System.Text;
using PhotoDesk.Core.Finder;

namespace PhotoDesk.Core.Tests;

public class FinderRulesTests
{
    // A TIFF block as cameras write it: IFD0 with Make, Model and the EXIF IFD pointer, the EXIF IFD with DateTimeOriginal.
    static byte[] Tiff(bool little, string make, string model, string date)
    {
        var b = new byte[200];
        void U16(int at, int v) { if (little) BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(at), (ushort)v); else BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(at), (ushort)v); }
        void U32(int at, int v) { if (little) BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at), v); else BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(at), v); }
        int data = 100;
        void Entry(int at, int tag, int type, string? text, int value = 0)
        {
            U16(at, tag); U16(at + 2, type);
            if (text is null) { U32(at + 4, 1); U32(at + 8, value); return; }
            var bytes = Encoding.ASCII.GetBytes(text + "\0");
            U32(at + 4, bytes.Length);
            if (bytes.Length <= 4) { bytes.CopyTo(b, at + 8); return; }   // short strings sit in the entry itself
            U32(at + 8, data); bytes.CopyTo(b, data); data += bytes.Length;
        }
        (b[0], b[1]) = little ? ((byte)'I', (byte)'I') : ((byte)'M', (byte)'M');
        U16(2, 42); U32(4, 8);
        U16(8, 3);
        Entry(10, 0x010F, 2, make); Entry(22, 0x0110, 2, model); Entry(34, 0x8769, 4, null, 60);
        U16(60, 1);
        Entry(62, 0x9003, 2, date);
        return b;
    }

    static byte[] Jpeg(byte[]? tiff, int width, int height)
    {
        var s = new MemoryStream();
        s.Write([0xFF, 0xD8]);
        s.Write([0xFF, 0xE0, 0, 16, .. "JFIF\0"u8, 1, 1, 0, 0, 1, 0, 1, 0, 0]);
        if (tiff is not null)
        {
            int len = 2 + 6 + tiff.Length;
            s.Write([0xFF, 0xE1, (byte)(len >> 8), (byte)len, .. "Exif\0\0"u8, .. tiff]);
        }
        s.Write([0xFF, 0xC0, 0, 17, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 3, 1, 0x22, 0, 2, 0x11, 1, 3, 0x11, 1]);
        s.Write([0xFF, 0xDA, 0, 12, 3, 1, 0, 2, 0x11, 3, 0x11, 0, 0x3F, 0, 0xFF, 0xD9]);
        return s.ToArray();
    }

    static byte[] Png(int width, int height)
    {
        var b = new byte[33];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(b, 0);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(20), height);
        return b;
    }

    [Fact]
    public void Probe_reads_size_camera_and_date_from_a_jpeg_whose_name_lost_its_extension()
    {
        var path = Path.Combine(Path.GetTempPath(), $"probe-{Guid.NewGuid():N}.chk");
        File.WriteAllBytes(path, Jpeg(Tiff(true, "Canon", "Canon EOS 5D", "2004:05:06 07:08:09"), 4368, 2912));
        try
        {
            Assert.True(ImageProbe.MayHidePhoto(Path.GetExtension(path)));
            Assert.Equal(new ProbeResult("JPEG", 4368, 2912, "Canon", "Canon EOS 5D", new DateTime(2004, 5, 6, 7, 8, 9)),
                ImageProbe.Probe(path));
        }
        finally { File.Delete(path); }
    }

    public static TheoryData<string, byte[], ProbeResult?> Headers => new()
    {
        { "motorola byte order, a model short enough to sit in its entry",
            Jpeg(Tiff(false, "SONY", "A1", "2019:12:31 23:59:59"), 640, 480), new("JPEG", 640, 480, "SONY", "A1", new(2019, 12, 31, 23, 59, 59)) },
        { "an empty camera date", Jpeg(Tiff(true, "NIKON", "D70", "0000:00:00 00:00:00"), 3008, 2000), new("JPEG", 3008, 2000, "NIKON", "D70", null) },
        { "no EXIF", Jpeg(null, 1080, 1920), new("JPEG", 1080, 1920, null, null, null) },
        { "PNG", Png(1920, 1080), new("PNG", 1920, 1080, null, null, null) },
        { "shorter than any header", [0xFF, 0xD8, 0xFF, 0xE0, 0, 16], null },
        { "text", Encoding.ASCII.GetBytes("just some text, not a picture at all"), null },
    };

    [Theory, MemberData(nameof(Headers))]
    public void Probe_tells_each_header(string what, byte[] bytes, ProbeResult? expected)
    {
        _ = what;
        Assert.Equal(expected, ImageProbe.Probe(new MemoryStream(bytes), ".jpg"));
    }

    [Fact]
    public void Probe_of_a_missing_file_is_null() => Assert.Null(ImageProbe.Probe(Path.Combine(Path.GetTempPath(), "no-such-photo.jpg")));

    [Theory]
    [InlineData("", true)]
    [InlineData(".012", true)]
    [InlineData(".BAK", true)]
    [InlineData(".txt", false)]
    [InlineData(".1a2", false)]
    public void MayHidePhoto_names_that_could_hide_a_photo(string extension, bool may)
        => Assert.Equal(may, ImageProbe.MayHidePhoto(extension));

    static FoundPhoto Found(string path, FoundKind kind, int w = 4000, int h = 3000, long size = 1, DateTime? taken = null,
        string? make = null, string? model = null)
        => new(path, size, DateTime.UtcNow, "JPEG", w, h, make, model, taken, kind, FoundStatus.New);

    [Fact]
    public void A_camera_photo_lands_in_the_personal_lane_and_a_much_sent_web_picture_in_spam()
    {
        var camera = Found("/home/u/Pictures/2004/IMG_0042.JPG", FoundKind.Camera, taken: new DateTime(2004, 5, 6), make: "Canon", model: "Canon EOS 5D", size: 10);
        var web = Found("/home/u/Downloads/image (3).jpg", FoundKind.Picture, 1080, 1080, size: 77);
        var all = new List<FoundPhoto> { camera, web, web with { Path = "/home/u/a/x.jpg" }, web with { Path = "/home/u/b/y.jpg" } };
        var context = new PersonalScore.Context(all);

        var mine = PersonalScore.Assess(camera, context);
        var spam = PersonalScore.Assess(web, context);

        Assert.Equal((100, FinderLane.Personal), (mine.Score, PersonalScore.Lane(mine.Score, 70)));
        Assert.Contains(new ScoreReason("Canon EOS 5D", true), mine.Reasons);
        Assert.Equal((0, FinderLane.Spam), (spam.Score, PersonalScore.Lane(spam.Score, 70)));
        Assert.Equal(["без данных камеры", "имя из интернета", "веб-размер 1080 px", "прислали 3 раз"], spam.Reasons.Select(r => r.Text));
        Assert.All(spam.Reasons, r => Assert.False(r.Good));
    }

    [Fact]
    public void A_messenger_photo_is_named_after_its_app_and_gains_for_a_date_in_its_name()
    {
        var sent = Found("/home/u/WhatsApp Images/IMG-20190512-WA0003.jpg", FoundKind.Messenger, 1600, 1200);
        var a = PersonalScore.Assess(sent, new PersonalScore.Context([sent]));
        Assert.Equal(45, a.Score);
        Assert.Equal([new ScoreReason("WhatsApp", false), new ScoreReason("дата в имени", true)], a.Reasons);
    }

    [Fact]
    public void A_picture_among_camera_shots_gains_and_junk_neither_counts_nor_dilutes()
    {
        var pic = Found("/p/scan 1.png", FoundKind.Picture, 1500, 1000, size: 5);
        var cam = Found("/p/DSC_0001.JPG", FoundKind.Camera, size: 6);
        var icons = Enumerable.Range(0, 5).Select(i => Found($"/p/icon{i}.png", FoundKind.Junk, 32, 32, size: 5)).ToList();
        var context = new PersonalScore.Context([pic, cam, .. icons]);

        Assert.Equal(40, PersonalScore.Assess(pic, context).Score);        // 50 - 20 + 10 beside camera shots; no copies
        Assert.Equal(0, PersonalScore.Assess(icons[0], context).Score);
    }

    [Theory]
    [InlineData(70, 70, FinderLane.Personal)]
    [InlineData(69, 70, FinderLane.Question)]
    [InlineData(45, 70, FinderLane.Question)]
    [InlineData(44, 70, FinderLane.Spam)]
    public void Lane_by_strictness(int score, int strictness, FinderLane lane)
        => Assert.Equal(lane, PersonalScore.Lane(score, strictness));

    static FinderStore Store() => new(Path.Combine(Path.GetTempPath(), $"finder-{Guid.NewGuid():N}", "finder.db"));

    static FoundPhoto At(string path) => Found(path, FoundKind.Camera) with { Modified = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), Taken = new DateTime(2019, 6, 7, 8, 9, 10) };

    [Fact]
    public void FinderStore_remembers_photos_folders_places_and_decisions()
    {
        var store = Store();
        var a = At(@"C:\Pics\a.jpg") with { Make = "Canon", Sha1 = "abc" };
        store.SaveFolder(@"C:\Pics", 111, 222, [a, At(@"C:\Pics\b.jpg")]);
        store.Upsert([At(@"C:\Pics\2020\c.jpg"), At(@"C:\Pictures\d.jpg")]);
        store.SavePlace(new PlaceState(@"C:\Pics", false, 10, 100, 3, new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
        store.Decide([@"C:\Pics\a.jpg", @"C:\Pics\b.jpg"], true);
        store.Decide([@"C:\Pics\b.jpg"], null);

        Assert.Equal(a, store.Load([@"C:\Pics"]).Single(p => p.Path == a.Path));
        Assert.Equal(3, store.Count(@"c:\pics"));                       // not C:\Pictures
        Assert.Equal((111L, 222L), store.Folders([@"C:\Pics"])[@"C:\Pics"]);
        Assert.Empty(store.Folders([@"C:\Pic"]));
        Assert.Equal(new PlaceState(@"C:\Pics", false, 10, 100, 3, new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc)), store.Places().Single());
        Assert.Equal(new Dictionary<string, bool> { [@"C:\Pics\a.jpg"] = true }, store.Decisions());
    }

    [Fact]
    public void FinderStore_SaveFolder_drops_what_left_that_folder_but_not_its_subfolders_and_Forget_clears_a_root()
    {
        var store = Store();
        store.SaveFolder(@"C:\Pics", 1, 1, [At(@"C:\Pics\a.jpg"), At(@"C:\Pics\b.jpg")]);
        store.SaveFolder(@"C:\Pics\2020", 1, 1, [At(@"C:\Pics\2020\c.jpg")]);
        store.SaveFolder(@"C:\Pictures", 1, 1, [At(@"C:\Pictures\d.jpg")]);

        store.SaveFolder(@"C:\Pics", 2, 1, [At(@"C:\Pics\A.JPG")]);
        Assert.Equal([@"C:\Pics\2020\c.jpg", @"C:\Pics\A.JPG"], store.Load([@"C:\Pics"]).Select(p => p.Path).Order());

        store.SavePlace(new PlaceState(@"C:\Pics", true, 0, 0, 2, null));
        store.Forget(@"C:\Pics");
        Assert.Equal([@"C:\Pictures\d.jpg"], store.Load().Select(p => p.Path));
        Assert.Equal([@"C:\Pictures"], store.Folders([@"C:\"]).Keys);
        Assert.Empty(store.Places());
    }
}
