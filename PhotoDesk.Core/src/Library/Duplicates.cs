/*
 * Finds groups of near-duplicate photos and videos from 64-bit difference hashes. Find splits each
 * hash into four 16-bit bands and buckets photos that share a band value. It turns bucket members
 * and caller-supplied id hints into candidate pairs, and keeps only the pairs that IsCopy accepts.
 * Accepted pairs are merged into groups with union-find, each group is sorted by Score then Taken,
 * and groups are ordered by their Keep photo's Taken, descending.
 */
using System.Numerics;

namespace PhotoDesk.Core.Library;

public static class Duplicates
{
    /// <summary>
    /// Hamming-distance limits used by IsCopy, plus the largest band bucket that is still expanded
    /// into pairs.
    /// </summary>
    const int CopyBits = 4, NamedCopyBits = 7, PlainCopyBits = 2, MaxBucket = 60;

    /// <summary>
    /// Counts the differing bits, so the result is 0..64; for example, 0b1010 against 0b0110 XORs
    /// to 0b1100, giving 2.
    /// </summary>
    public static int Distance(ulong a, ulong b) => BitOperations.PopCount(a ^ b);

    /// <summary>
    /// Expects 72 row-major greyscale bytes, 9 per row; each of the 64 bits is 1 when a pixel is
    /// brighter than its right neighbour.
    /// </summary>
    public static ulong DifferenceHash(byte[] grey9x8)
    {
        ulong h = 0;
        for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++)
        {
            // Shifting before setting moves the first comparison, pixel (0,0) against (1,0), into
            // bit 63 after all 64 steps.
            h <<= 1;
            if (grey9x8[y * 9 + x] > grey9x8[y * 9 + x + 1]) h |= 1;
        }
        return h;
    }

    public static List<DupGroup> Find(IReadOnlyList<DupPhoto> photos, IEnumerable<(string A, string B)> hints)
    {
        // ToDictionary throws if two photos share an Id.
        var indexById = photos.Select((p, i) => (p.Id, i)).ToDictionary(x => x.Id, x => x.i);
        var pairs = new HashSet<(int, int)>();
        // Normalises the order so (3,1) and (1,3) collapse to one entry, and drops self-pairs.
        void Pair(int a, int b) { if (a != b) pairs.Add(a < b ? (a, b) : (b, a)); }

        // Two hashes differing in at most three bits must match exactly in at least one of the
        // four bands, so such pairs are always found.
        for (int band = 0; band < 4; band++)
        {
            var buckets = new Dictionary<ulong, List<int>>();
            for (int i = 0; i < photos.Count; i++)
            {
                // A zero hash marks a photo with no hash; IsCopy rejects it as well.
                if (photos[i].Hash == 0) continue;
                ulong key = (photos[i].Hash >> (band * 16)) & 0xFFFF;
                if (!buckets.TryGetValue(key, out var l)) buckets[key] = l = [];
                l.Add(i);
            }
            // Larger buckets are skipped entirely, which caps the pairs per bucket at 60·59/2 =
            // 1770.
            foreach (var l in buckets.Values)
                if (l.Count > 1 && l.Count <= MaxBucket)
                    for (int i = 0; i < l.Count; i++)
                        for (int j = i + 1; j < l.Count; j++) Pair(l[i], l[j]);
        }
        // Hints naming unknown ids are ignored, and hinted pairs must still pass IsCopy.
        foreach (var (a, b) in hints)
            if (indexById.TryGetValue(a, out var ia) && indexById.TryGetValue(b, out var ib)) Pair(ia, ib);

        // Объединение в группы
        var parent = Enumerable.Range(0, photos.Count).ToArray();
        // Recursive lookup with path compression: every visited node is re-pointed at the root.
        int Root(int i) => parent[i] == i ? i : parent[i] = Root(parent[i]);
        var inGroups = new HashSet<int>();
        // Only photos in at least one accepted pair enter a group.
        foreach (var (a, b) in pairs.Where(p => IsCopy(photos[p.Item1], photos[p.Item2])))
        {
            int ra = Root(a), rb = Root(b); if (ra != rb) parent[ra] = rb;
            inGroups.Add(a); inGroups.Add(b);
        }

        // Grouping by Root after every union has run puts each connected set under one key.
        return inGroups.GroupBy(Root)
            .Select(ToGroup).OrderByDescending(g => g.Keep.Taken).ToList();

        // The highest Score comes first, and ties go to the earlier Taken.
        DupGroup ToGroup(IGrouping<int, int> g) => new(g.Select(i => photos[i])
            .OrderByDescending(Score).ThenBy(p => p.Taken).ToList());
    }

    public static bool IsCopy(DupPhoto a, DupPhoto b)
    {
        // A photo never matches a video, and a hashless item never matches anything.
        if (a.IsVideo != b.IsVideo || a.Hash == 0 || b.Hash == 0) return false;
        // Items in the same non-null stack are never reported as copies of each other.
        if (a.StackId != null && a.StackId == b.StackId) return false;
        // Aspect ratios must agree within 3%; for example, 1.5/1.52 − 1 ≈ −0.013 passes.
        if (a.Ratio == 0 || b.Ratio == 0 || Math.Abs(a.Ratio / b.Ratio - 1) > 0.03) return false;
        int dist = Distance(a.Hash, b.Hash);
        bool same = BaseName(a.FileName) == BaseName(b.FileName);
        // The bit limit is 7 for matching base names, 2 when neither item has a camera, and 4
        // otherwise.
        int limit = same ? NamedCopyBits : (a.Camera == null && b.Camera == null ? PlainCopyBits : CopyBits);
        if (dist > limit) return false;
        // When names differ and both items have a camera, Taken must be exactly equal.
        return same || a.Camera == null || b.Camera == null || a.Taken == b.Taken;
    }

    /// <summary>
    /// The trailing group repeats, so several markers are stripped at once: "IMG_1234 (1) copy.jpg"
    /// becomes "img_1234".
    /// </summary>
    public static string BaseName(string fileName) => System.Text.RegularExpressions.Regex.Replace(
        Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant(),
        @"(\s*\(\d+\)|_\d$|~\d$| - копия| copy|_edited| \(улучшено\))+$", "");

    /// <summary>
    /// The camera bonus of 1000 dominates; megapixels are capped at 50, so they add at most 1000.
    /// For example, a 12 MP camera photo of 3 MB scores 1000+240+3 = 1243.
    /// </summary>
    public static double Score(DupPhoto p) =>
        (p.Camera != null ? 1000 : 0) + Math.Min(p.Pixels / 1e6, 50) * 20 + p.FileSize / 1e6
        + (p.HasPlace ? 50 : 0) + (p.IsFavorite ? 20 : 0) + (p.Rating is > 0 ? p.Rating.Value * 3 : 0)
        + p.Albums * 5 + p.Faces * 2 + (p.Description.Length > 0 ? 5 : 0);
}
