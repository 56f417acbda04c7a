using PhotoDesk.Core.Library;

namespace PhotoDesk.Core.Tests;

public class DuplicatesTests
{
    // A 9x8 grey thumbnail as DuplicateService makes it: a diagonal ramp, plus a brightness offset.
    static byte[] Grey(int offset, Func<int, int, int>? at = null)
        => Enumerable.Range(0, 72).Select(i => (byte)Math.Clamp((at ?? ((x, y) => 20 * ((x * 7 + y * 3) % 11)))(i % 9, i / 9) + offset, 0, 255)).ToArray();

    static DupPhoto Photo(string id, string name = "IMG_0001.JPG", ulong hash = 0xF0F0_0F0F_3C3C_C3C3, string? camera = "Canon EOS 5D",
        int w = 4000, int h = 3000, DateTime? taken = null, bool video = false, string? stack = null, long size = 3_000_000,
        bool favorite = false)
        => new(id, name, taken ?? new DateTime(2020, 5, 1, 10, 0, 0), w, h, video, size, camera, false, favorite, null, "", 0, 0, stack) { Hash = hash };

    [Fact]
    public void Find_groups_a_photo_with_its_brightened_smaller_copy_and_keeps_the_better_one_first()
    {
        // Grey(12) raises every pixel by 12. The highest ramp value, 200, becomes 212 and nothing
        // clamps, so every neighbour comparison and the hash stay the same.
        var original = Photo("orig", hash: Duplicates.DifferenceHash(Grey(0)));
        var sent = Photo("sent", "IMG_0001 (1).jpg", Duplicates.DifferenceHash(Grey(12)), null, 1600, 1200, size: 200_000);
        var other = Photo("other", "IMG_0002.JPG", Duplicates.DifferenceHash(Grey(0, (x, y) => 25 * ((x * 3 + y * 5) % 9))));

        var groups = Duplicates.Find([sent, other, original], []);

        Assert.Equal(["orig", "sent"], Assert.Single(groups).Photos.Select(p => p.Id));
    }

    [Fact]
    public void DifferenceHash_sets_a_bit_where_a_pixel_is_brighter_than_its_right_neighbour_first_pixel_highest()
    {
        // Grey is 9 wide, giving 8 comparisons per row, 64 bits in all. Pixel (0,0) sets bit 63
        // and (7,7) sets bit 0.
        Assert.Equal(1UL << 63, Duplicates.DifferenceHash(Grey(0, (x, y) => x == 0 && y == 0 ? 100 : 50)));
        Assert.Equal(1UL, Duplicates.DifferenceHash(Grey(0, (x, y) => x == 7 && y == 7 ? 100 : 50)));
        Assert.Equal(ulong.MaxValue, Duplicates.DifferenceHash(Grey(0, (x, _) => 200 - x * 10)));
        Assert.Equal(0UL, Duplicates.DifferenceHash(Grey(0, (x, _) => x * 10)));
    }

    /// <summary>
    /// The base hash ends C3C3. C3CC differs in 4 bits, C3DC in 5, C3C2 in 1 and C37C in 7. With a
    /// camera on both, 4 bits is the limit and a different taken time rules a pair out. A
    /// copy-style name allows 7 bits.
    /// </summary>
    public static TheoryData<string, DupPhoto, bool> Pairs => new()
    {
        { "same shot, 4 bits off", Photo("b", "IMG_0002.JPG", 0xF0F0_0F0F_3C3C_C3CC), true },
        { "5 bits off", Photo("b", "IMG_0002.JPG", 0xF0F0_0F0F_3C3C_C3DC), false },
        { "a second later, 1 bit off", Photo("b", "IMG_0002.JPG", 0xF0F0_0F0F_3C3C_C3C2, taken: new DateTime(2020, 5, 1, 10, 0, 1)), false },
        { "copy by name, 7 bits off", Photo("b", "IMG_0001 copy.jpg", 0xF0F0_0F0F_3C3C_C37C, taken: DateTime.MinValue), true },
        { "a video", Photo("b", hash: 0xF0F0_0F0F_3C3C_C3C3, video: true), false },
        { "one stack", Photo("b", hash: 0xF0F0_0F0F_3C3C_C3C3, stack: "s"), false },
        { "cropped to 4:3.2", Photo("b", hash: 0xF0F0_0F0F_3C3C_C3C3, w: 4000, h: 3200), false },
        { "no hash", Photo("b", hash: 0), false },
    };

    [Theory, MemberData(nameof(Pairs))]
    public void IsCopy_rules(string what, DupPhoto b, bool copy)
    {
        _ = what;
        // "one stack" needs both photos in stack s.
        var a = what == "one stack" ? Photo("a", stack: "s") : Photo("a");
        Assert.Equal(copy, Duplicates.IsCopy(a, b));
    }

    [Fact]
    public void IsCopy_without_cameras_allows_only_two_bits_and_the_taken_time_rule_then_does_not_apply()
    {
        var a = Photo("a", "x.png", camera: null);
        // Without cameras, C3C0 is 2 bits off and counts even with a different taken time. C3C4 is
        // 3 bits off and does not.
        Assert.True(Duplicates.IsCopy(a, Photo("b", "y.png", 0xF0F0_0F0F_3C3C_C3C0, null, taken: DateTime.MinValue)));
        Assert.False(Duplicates.IsCopy(a, Photo("b", "y.png", 0xF0F0_0F0F_3C3C_C3C4, null)));
    }

    [Fact]
    public void Find_joins_hinted_pairs_into_one_group_newest_group_first_and_drops_singles()
    {
        var day1 = new DateTime(2019, 1, 1);
        var day2 = new DateTime(2021, 1, 1);
        // Named copies 7 bits apart share no 16-bit band; only the hint brings them together.
        var a = Photo("a", "trip.jpg", 0x1111_1111_1111_1111, taken: day1);
        // b and c share one hash. c is a favourite and leads the group; b, at 1 byte, comes last.
        var b = Photo("b", "trip (1).jpg", 0x1111_1111_1111_1111 ^ 0x0001_0001_0003_0007, taken: day1, size: 1);
        var c = Photo("c", "trip (2).jpg", 0x1111_1111_1111_1111 ^ 0x0001_0001_0003_0007, taken: day1, favorite: true);
        var d = Photo("d", "IMG_9.JPG", 0xAAAA_AAAA_AAAA_AAAA, taken: day2);
        // e has no camera and is 1 bit from d. Taken on the later day, this group comes first.
        var e = Photo("e", "IMG_9 - копия.JPG", 0xAAAA_AAAA_AAAA_AAAB, taken: day2, camera: null);
        var lone = Photo("lone", "IMG_7.JPG", 0x5555_5555_5555_5555);
        var nothing = Photo("nothing", "IMG_9 (3).JPG", 0);

        // A hint naming an unknown id is ignored, and the hint to the zero-hash photo joins
        // nothing. Lone has no partner and is dropped.
        var groups = Duplicates.Find([a, b, c, d, e, lone, nothing], [("a", "b"), ("x", "a"), ("nothing", "d")]);

        Assert.Equal([["d", "e"], ["c", "a", "b"]], groups.Select(g => g.Photos.Select(p => p.Id).ToList()).ToList());
    }

    /// <summary>
    /// Lowercases and drops the extension, copy numbers, "copy", "- копия", "_edited" and
    /// "(улучшено)".
    /// </summary>
    [Theory]
    [InlineData("IMG_0001 (1).JPG", "img_0001")]
    [InlineData("IMG_0001 (1) copy.jpg", "img_0001")]
    [InlineData("Отпуск - копия.jpg", "отпуск")]
    [InlineData("IMG_0001_edited.jpg", "img_0001")]
    [InlineData("scan (улучшено).jpg", "scan")]
    [InlineData("IMG_0001.jpg", "img_0001")]
    public void BaseName_strips_copy_markers(string file, string name) => Assert.Equal(name, Duplicates.BaseName(file));
}
