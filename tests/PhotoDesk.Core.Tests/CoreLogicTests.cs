/*
 * Checks the core logic against small inputs built on the spot. It covers person-duplicate
 * pairing, pixel changes made by the enhancer, and the disk photo finder scanning a folder tree
 * under a temporary directory with a finder store file. It also covers the gift-album client run
 * against a local stub server, and the season-and-year text for album dates. Helpers make the
 * inputs: Image fills a BGRA buffer from a colour function, Png writes just enough of a PNG header
 * for a picture size to be read, and Write puts bytes at a relative path under the temporary
 * directory. Dispose removes that directory and everything in it.
 */
using System.Buffers.Binary;
using GiftAlbumStub;
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Editing;
using PhotoDesk.Core.Finder;
using PhotoDesk.Core.Gift;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Scan;
using PhotoDesk.Core.Settings;

namespace PhotoDesk.Core.Tests;

/// <summary>People duplicates, the enhancer, the disk finder and the gift-album site client.</summary>
public sealed class CoreLogicTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh directory and no
    /// test sees another's files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("corelogic-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // ---------------------------------------------------------------- people duplicates

    private static PersonInfo Person(string id, string name, int photos, bool hidden = false) =>
        new(id, name, null, hidden, photos, null, null);

    [Fact]
    public void PersonDuplicates_PairsSameNamesAndCloseFaces_SkipsDismissedAndPeopleOnOnePhoto()
    {
        // Trace: b and a match once the name is trimmed and compared without case, and b is
        // hidden. c has an empty name. d and e match by name but share photo p1. f and g are each
        // on one photo, and their pair is dismissed.
        List<PersonInfo> people =
        [
            Person("b", " маша ", 2, hidden: true), Person("a", "Маша", 10),
            Person("c", "", 5), Person("d", "Петя", 3), Person("e", "петя", 4),
            Person("f", "Оля", 1), Person("g", "Оля", 1),
        ];
        // d and e are both on photo p1: two different people, whatever their names.
        var byAsset = new Dictionary<string, HashSet<string>> { ["d"] = ["p1"], ["e"] = ["p1", "p2"] };
        // Unknown ids and a person listed as closest to themself give no pair.
        var closest = new Dictionary<string, List<string>> { ["a"] = ["b"], ["c"] = ["zz", "c", "d"], ["zz"] = ["a"] };
        // The key is built in the order (g, f), and the last assertion shows it equals (f, g), so
        // this one entry blocks the pair in either order.
        var dismissed = new HashSet<string> { PersonDuplicates.Key("g", "f") };

        var pairs = PersonDuplicates.Find(people, byAsset, closest, dismissed);

        // Exactly two pairs are expected, in this order, with this A/B placement and these literal
        // reason texts. d and e are absent because they share a photo, and c is paired with d only
        // through the closest-faces list.
        Assert.Equal(
            [("a", "b", "Одно имя «Маша» и похожие лица по мнению Immich"), ("d", "c", "Похожие лица по мнению Immich")],
            pairs.Select(p => (p.A.Id, p.B.Id, p.Reason)));
        Assert.Equal(PersonDuplicates.Key("f", "g"), PersonDuplicates.Key("g", "f"));
        // The key must keep ids apart; plain concatenation would make "ab"+"c" and "a"+"bc" the
        // same string.
        Assert.NotEqual(PersonDuplicates.Key("ab", "c"), PersonDuplicates.Key("a", "bc"));
    }

    // ---------------------------------------------------------------- enhancer

    private static PixelImage Image(int w, int h, Func<int, int, (int B, int G, int R)> color)
    {
        // Four bytes per pixel in B, G, R, A order, stored row by row, so pixel (x, y) starts at
        // (y*w + x)*4.
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (b, g, r) = color(x, y);
                // Alpha is always set to 255 so that only the colour channels vary between test
                // images.
                px[(y * w + x) * 4] = (byte)b; px[(y * w + x) * 4 + 1] = (byte)g; px[(y * w + x) * 4 + 2] = (byte)r; px[(y * w + x) * 4 + 3] = 255;
            }
        return new PixelImage(px, w, h, 300);
    }

    /// <summary>
    /// Reads B, G and R of one pixel with the same offset formula Image uses; alpha is not read.
    /// </summary>
    private static (int B, int G, int R) At(PixelImage i, int x, int y) =>
        (i.Bgra[(y * i.Width + x) * 4], i.Bgra[(y * i.Width + x) * 4 + 1], i.Bgra[(y * i.Width + x) * 4 + 2]);

    [Fact]
    public void PhotoEnhancer_MovesPixelsTheWayEachSettingSays_NeutralChangesNothing()
    {
        // Grey ramp 4..252 left to right; a colour patch; a step edge.
        var ramp = Image(32, 8, (x, _) => (x * 8 + 4, x * 8 + 4, x * 8 + 4));
        var colour = Image(8, 8, (_, _) => (60, 120, 180));
        var edge = Image(8, 8, (x, _) => x < 4 ? (100, 100, 100) : (150, 150, 150));
        // Samples row 4 and returns only the green channel; on the grey ramp all three channels
        // are equal, so green stands for the whole pixel.
        int Grey(PixelImage i, int x) => At(i, x, 4).G;
        PixelImage With(PixelImage i, Enhancement e) => PhotoEnhancer.Apply(i, e);

        // The default Enhancement must leave the buffer byte-for-byte unchanged.
        Assert.Equal(ramp.Bgra, With(ramp, new Enhancement()).Bgra);
        // Column 16 holds 16*8+4 = 132, a mid-tone, so exposure can move it up or down.
        Assert.True(Grey(With(ramp, new() { Exposure = 0.5 }), 16) > Grey(ramp, 16));
        Assert.True(Grey(With(ramp, new() { Exposure = -0.5 }), 16) < Grey(ramp, 16));
        var contrast = With(ramp, new() { Contrast = 0.5 });
        // Column 4 is 36 and column 28 is 228: contrast must push the dark one darker and the
        // light one lighter.
        Assert.True(Grey(contrast, 4) < Grey(ramp, 4) && Grey(contrast, 28) > Grey(ramp, 28));
        var shadows = With(ramp, new() { Shadows = 1 });
        // Column 2 (20) must rise by more than 20, while column 30 (244) must stay exactly the
        // same, so shadows act only on dark tones.
        Assert.True(Grey(shadows, 2) > Grey(ramp, 2) + 20 && Grey(shadows, 30) == Grey(ramp, 30));
        var highlights = With(ramp, new() { Highlights = -1 });
        // The mirror case: column 30 (244) must drop by more than 20, and column 2 (20) must stay
        // unchanged.
        Assert.True(Grey(highlights, 30) < Grey(ramp, 30) - 20 && Grey(highlights, 2) == Grey(ramp, 2));
        var grey = At(With(colour, new() { Saturation = -1 }), 4, 4);
        // Full desaturation must give equal B, G and R.
        Assert.True(grey.B == grey.G && grey.G == grey.R);
        var (b0, g0, r0) = At(colour, 4, 4);
        var warm = At(With(colour, new() { Temperature = 0.5 }), 4, 4);
        // Warming must raise red and lower blue on the (60, 120, 180) patch.
        Assert.True(warm.R > r0 && warm.B < b0);
        Assert.True(At(With(colour, new() { Tint = 0.5 }), 4, 4).G < g0);
        var sharp = With(edge, new() { Sharpness = 1 });
        // The step is between x=3 (100) and x=4 (150). Sharpening must overshoot on both sides,
        // making the dark side darker than 100 and the light side lighter than 150.
        Assert.True(At(sharp, 3, 4).G < 100 && At(sharp, 4, 4).G > 150);

        // A faded print with a blue cast: auto colour spreads each channel to the full range.
        var faded = Image(16, 16, (x, y) => (120 + x * 6, 60 + x * 6, 50 + y * 6));
        // B runs 120..210 and G runs 60..150 along x, while R runs 50..140 along y. Pixel (0,0)
        // holds every channel's minimum and (15,15) every channel's maximum, so a stretch per
        // channel maps them to 0 and 255.
        var fixedColour = With(faded, new() { AutoColor = true });
        Assert.Equal((0, 0, 0), At(fixedColour, 0, 0));
        Assert.Equal((255, 255, 255), At(fixedColour, 15, 15));
        // Auto contrast stretches the brightness and keeps the cast.
        var flat = Image(16, 16, (x, _) => (100 + x * 4, 90 + x * 4, 80 + x * 4));
        var stretched = With(flat, new() { AutoContrast = true });
        // Green spans 90..150 before the stretch and must span more than 200 after it. At column
        // 8, B (132) must still exceed R (112), which a stretch per channel would not keep.
        Assert.True(At(stretched, 15, 0).G - At(stretched, 0, 0).G > 200 && At(stretched, 8, 0).B > At(stretched, 8, 0).R);

        // A dust speck on a flat field goes; a hair across the field stays.
        var dusty = Image(16, 16, (x, y) => (x, y) == (5, 5) ? (20, 20, 20) : x == 11 ? (30, 30, 30) : (200, 200, 200));
        // One dark pixel at (5,5) sits on a 200 field, and all of column 11 is 30. The speck must
        // take the field value, while the line must survive (checked at row 8).
        var clean = With(dusty, new() { RemoveDust = true });
        Assert.Equal((200, 200, 200), At(clean, 5, 5));
        Assert.Equal((30, 30, 30), At(clean, 11, 8));
    }

    // ---------------------------------------------------------------- finder

    /// <summary>The head of a PNG file of the given picture size, padded to the given file size.</summary>
    private static byte[] Png(int width, int height, int size)
    {
        var b = new byte[size];
        // The PNG signature, then the IHDR chunk length (13) and type; the rest of the buffer
        // stays zero, and size must be at least 24.
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(b, 0);
        // The IHDR data starts at offset 16, with width and then height as big-endian 32-bit
        // integers, as PNG specifies.
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(20), height);
        return b;
    }

    private string Write(string relative, byte[] bytes)
    {
        var path = Path.Combine(_dir, relative);
        // Creates the parent folders, so nested relative paths like "A/backup/copy.png" work; the
        // full path is returned for comparing with results.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task PhotoFinder_FindsPhotosByContent_TellsLibrarySizes_SkipsExcludedAndUnchangedFolders()
    {
        // Each file gets its own length (1000..1006), so only in-library.png matches the library
        // size 1001 given to the finder.
        var a = Write("A/IMG_0001.png", Png(4000, 3000, 1000));
        var known = Write("A/in-library.png", Png(3000, 2000, 1001));
        var icon = Write("A/icon.png", Png(64, 64, 1002));
        // PNG bytes behind a .dat extension: it is expected among the results, so recognition goes
        // by content.
        var hidden = Write("A/recovered.dat", Png(2000, 1500, 1003));
        Write("A/notes.txt", new byte[50]);
        Write("A/broken.jpg", new byte[300]);
        // Sits in the folder each Run adds to Excluded, so it must never be reported.
        Write("A/backup/copy.png", Png(4000, 3000, 1004));
        var e = Write("B/e.png", Png(1600, 1200, 1005));
        string rootA = Path.Combine(_dir, "A"), rootB = Path.Combine(_dir, "B");
        // One store is shared by both Run calls; the Changed run's folder skipping depends on what
        // the Full run saved in it.
        var store = new FinderStore(Path.Combine(_dir, "store", "finder.db"));

        async Task<(FinderProgress, List<FoundPhoto>)> Run(FinderMode mode)
        {
            // No server client and a single library size of 1001.
            var finder = new PhotoFinder(store, null, [1001]);
            finder.Excluded.Add(Path.Combine(_dir, "A", "backup"));
            var found = new List<FoundPhoto>();
            // Each Found call passes a collection, which is appended, so all calls together fill
            // the list.
            finder.Found += found.AddRange;
            var progress = new FinderProgress();
            await finder.RunAsync([rootA, rootB], mode, progress, new PauseGate(), CancellationToken.None);
            return (progress, found);
        }

        var (first, found) = await Run(FinderMode.Full);
        var byPath = found.ToDictionary(f => f.Path);
        // Five photos: the hidden .dat and the tiny icon count, while notes.txt, the zero-filled
        // broken.jpg and the excluded copy do not.
        Assert.Equal(new[] { a, e, hidden, icon, known }.Order(), byPath.Keys.Order());
        Assert.Equal(FoundStatus.New, byPath[a].Status);
        // Same size as a library photo and no server to compare checksums with.
        Assert.Equal(FoundStatus.Unchecked, byPath[known].Status);
        Assert.Equal(FoundKind.Junk, byPath[icon].Kind);
        // Files: 6 in A outside backup plus e = 7. Candidates and Probed are 6, one less than
        // Files (notes.txt is not counted). Photos is 5 because broken.jpg is probed but not a
        // picture.
        Assert.Equal((6, 6, 5, 7), (first.Candidates, first.Probed, first.Photos, first.Files));
        // Every searched place is saved as done with a search time.
        Assert.All(store.Places(), p => Assert.True(p.Done && p.SearchedAt is not null));

        // A new file appears only in B. The Changed run skips folder A and probes just e and f.
        var f = Write("B/f.png", Png(1600, 1200, 1006));
        var (second, again) = await Run(FinderMode.Changed);
        Assert.Equal((1, 2), (second.SkippedFolders, second.Probed));
        Assert.Equal(new[] { e, f }.Order(), again.Select(x => x.Path).Order());
    }

    [Fact]
    public async Task PhotoFinder_WithAServer_TellsALibraryPhotoOfTheSameSizeByItsChecksum()
    {
        await using var live = await Live.StartAsync();
        var original = live.Image("A/in-library.jpg");
        var assetId = await live.UploadAsync(original);
        var bytes = File.ReadAllBytes(original);
        // Flipping one byte near the end keeps the length but changes the content, so only a
        // checksum can tell it from the original.
        bytes[^10] ^= 0xFF;                      // same size, other content
        var lookalike = Write("A/lookalike.jpg", bytes);
        var copy = Write("A/copy.jpg", File.ReadAllBytes(original));

        // The only library size is this length, so both the copy and the lookalike need the server
        // checksum to decide.
        var finder = new PhotoFinder(new FinderStore(Path.Combine(_dir, "finder.db")), live.Client, [bytes.Length]);
        var last = new Dictionary<string, FoundPhoto>();
        // Keeps the last report for each path, so a later status for the same file replaces an
        // earlier one.
        finder.Found += photos => { foreach (var p in photos) last[p.Path] = p; };
        await finder.RunAsync([Path.Combine(_dir, "A")], FinderMode.Full, new FinderProgress(), new PauseGate(), CancellationToken.None);

        // The identical copy is matched to the uploaded asset; the lookalike of the same size is
        // new.
        Assert.Equal((FoundStatus.InLibrary, assetId), (last[copy].Status, last[copy].AssetId));
        Assert.Equal(FoundStatus.New, last[lookalike].Status);
    }

    [Fact]
    public async Task PhotoFinder_WaitsWhilePaused_AndAStopLeavesThePlaceUnfinished()
    {
        Write("A/a.png", Png(4000, 3000, 1000));
        var root = Path.Combine(_dir, "A");
        var store = new FinderStore(Path.Combine(_dir, "store", "finder.db"));
        var pause = new PauseGate();
        var progress = new FinderProgress();
        // Paused before the run starts. After 300 ms the task must still be waiting, with no
        // folder counted.
        pause.Pause();
        var run = Task.Run(() => new PhotoFinder(store, null, null).RunAsync([root], FinderMode.Full, progress, pause, CancellationToken.None));
        await Task.Delay(300);
        Assert.False(run.IsCompleted);
        Assert.Equal(0, progress.Folders);
        pause.Resume();
        await run;
        Assert.Equal(1, progress.Photos);

        using var stop = new CancellationTokenSource();
        // The token is cancelled before the run begins. The run must throw, and the place it
        // recorded must stay not done.
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new PhotoFinder(store, null, null).RunAsync([root], FinderMode.Full, new FinderProgress(), new PauseGate(), stop.Token));
        Assert.False(store.Places().Single().Done);
    }

    // ---------------------------------------------------------------- gift album

    private sealed class Reports<T> : IProgress<T>
    {
        /// <summary>
        /// Records every report synchronously and in order, so the last entry can be checked right
        /// after the await.
        /// </summary>
        public List<T> Seen { get; } = [];
        public void Report(T value) => Seen.Add(value);
    }

    [Fact]
    public async Task GiftAlbumSite_UploadsAlbum_ServesItAtThePublicLink_DeletesIt_RefusesWrongKey()
    {
        await using var site = await GiftAlbumStubServer.StartAsync(new GiftAlbumStubOptions { UploadKey = "key-1" });
        // Points the shared default at the stub; the trailing slash is part of the base the client
        // is given.
        AppDefaults.Current.GiftAlbumUrl = site.BaseUrl + "/";
        var photo = new byte[] { 0xFF, 0xD8, 0xFF, 1, 2, 3 };
        Write("album/index.html", "<html>album</html>"u8.ToArray());
        Write("album/album.json", "{}"u8.ToArray());
        Write("album/p/" + GiftAlbumSite.FileName(1), photo);
        Write("album/t/" + GiftAlbumSite.FileName(1), photo);
        var id = GiftAlbumSite.NewId();
        var progress = new Reports<(int done, int total)>();

        await new GiftAlbumSite("key-1").UploadAsync(id, Path.Combine(_dir, "album"), progress, CancellationToken.None);

        // Four files were written under album, and the last report must show all of them done.
        Assert.Equal((4, 4), progress.Seen[^1]);
        using var http = new HttpClient();
        var url = GiftAlbumSite.PublicUrl(id);
        Assert.StartsWith(site.BaseUrl, url);
        // The public link itself serves index.html, and photos are reachable under it by their
        // relative paths.
        Assert.Equal("<html>album</html>", await http.GetStringAsync(url));
        Assert.Equal(photo, await http.GetByteArrayAsync(url + "p/" + GiftAlbumSite.FileName(1)));

        var wrong = new GiftAlbumSite("key-2");
        // A wrong key is refused for both delete and upload, and the album stays in place for the
        // delete with the right key.
        await Assert.ThrowsAsync<GiftAlbumSiteException>(() => wrong.DeleteAsync(id, CancellationToken.None));
        await Assert.ThrowsAsync<GiftAlbumSiteException>(() =>
            wrong.UploadAsync(GiftAlbumSite.NewId(), Path.Combine(_dir, "album"), null, CancellationToken.None));

        await new GiftAlbumSite("key-1").DeleteAsync(id, CancellationToken.None);
        // After deletion the public link answers 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync(url)).StatusCode);
        // Deleting an album the site no longer has is no error: the app can drop its record.
        await new GiftAlbumSite("key-1").DeleteAsync(id, CancellationToken.None);
    }

    [Fact]
    public void AlbumDate_GivesSeasonAndYear_OrNothingForAnUnreadableDate()
    {
        // As the gift-album page promises: «лето 1987»; December is that year's winter.
        Assert.Equal("весна 2021", AlbumDate.Of("2021-03-12T14:05:00.000Z"));
        // December is counted as winter of its own year, here 1987.
        Assert.Equal("зима 1987", AlbumDate.Of("1987-12-31T23:00:00"));
        // An unreadable date gives an empty string, not an exception.
        Assert.Equal("", AlbumDate.Of("2021-13"));
    }
}
