using System.Security.Cryptography;
using System.Text.RegularExpressions;
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Immich;

namespace PhotoDesk.Core.Finder;

/// <summary>
/// Поиск фотографий на дисках: обходит выбранные места папка за папкой, узнаёт картинки по
/// содержимому, запоминает найденное в <see cref="FinderStore"/> и сверяет с библиотекой —
/// сначала по размеру файла, а совпавшие по размеру — по контрольной сумме на сервере.
/// </summary>
public sealed class PhotoFinder(FinderStore store, ImmichClient? client, HashSet<long>? librarySizes)
{
    /// <summary>Files with the same size as a library photo are sent to the server this many at a time.</summary>
    private const int CheckBatch = 200;

    private static readonly EnumerationOptions Listing = new()
    {
        IgnoreInaccessible = true,
        // Hidden and system folders (AppData, $Recycle.Bin, System Volume Information) hold caches,
        // not lost photos; links are not followed, so a junction can't lead the walk in circles.
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Messenger folders anywhere in the path; the other two look at the file and folder names
    /// only, and «Scandinavia» is not a scan.
    /// </summary>
    private static readonly Regex Messenger = new(@"WhatsApp|Telegram|Viber|-WA\d|[\\/]photo_[^\\/]*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Screenshot = new(@"screenshot|screen shot|снимок экрана|скриншот",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Scan = new(@"(?<!\p{L})(scan(s|ned)?|скан(ы|ер)?)(?!\p{L})",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly List<FoundPhoto> _toCheck = [];

    /// <summary>Folders left out together with everything inside them.</summary>
    public ICollection<string> Excluded { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>What a searched folder held, and later the same photos with their library status settled.</summary>
    public event Action<IReadOnlyList<FoundPhoto>>? Found;

    /// <summary>
    /// Walks every root in turn. <see cref="FinderMode.Changed"/> re-reads only folders whose
    /// modified time or total size differs from the last search, so it also continues a stopped
    /// search where it ended; <see cref="FinderMode.Full"/> reads everything again.
    /// </summary>
    public async Task RunAsync(IReadOnlyList<string> roots, FinderMode mode, FinderProgress progress,
                               PauseGate pause, CancellationToken ct)
    {
        progress.Listing = true;
        foreach (var root in roots)
            await SearchPlaceAsync(root, mode, progress, pause, ct);
        progress.Listing = false;
        await CheckAsync(progress, ct);
    }

    private async Task SearchPlaceAsync(string root, FinderMode mode, FinderProgress progress,
                                        PauseGate pause, CancellationToken ct)
    {
        var before = store.Places().FirstOrDefault(p => p.Path.Equals(root, StringComparison.OrdinalIgnoreCase));
        progress.StartPlace(root, TotalBytes(root, before));
        var known = mode == FinderMode.Changed ? store.Folders([root]) : new(StringComparer.OrdinalIgnoreCase);
        // Photos of unchanged folders keep what was stored, but a status that depended on the
        // library or the server is settled again (the library may have grown, the server may be
        // back).
        var stored = mode == FinderMode.Changed
            ? store.Load([root]).ToLookup(f => f.Folder, StringComparer.OrdinalIgnoreCase)
            : null;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lastSave = DateTime.UtcNow;

        void Save(bool done) => store.SavePlace(new PlaceState(root, done, progress.DoneBytes,
            done ? progress.DoneBytes : progress.TotalBytes, store.Count(root), done ? DateTime.UtcNow : before?.SearchedAt));

        var folders = new Stack<string>([root]);
        try
        {
            while (folders.TryPop(out var folder))
            {
                await pause.WaitAsync(ct);
                ct.ThrowIfCancellationRequested();
                if (IsExcluded(folder)) continue;
                progress.Folder(folder);
                seen.Add(folder);

                var dir = new DirectoryInfo(folder);
                FileInfo[] files;
                try
                {
                    files = dir.GetFiles("*", Listing);
                    foreach (var sub in dir.GetDirectories("*", Listing).Reverse()) folders.Push(sub.FullName);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

                long bytes = files.Sum(f => f.Length), modified = dir.LastWriteTimeUtc.Ticks;
                foreach (var _ in files) progress.File();

                if (known.TryGetValue(folder, out var last) && last == (modified, bytes))
                {
                    progress.Skipped();
                    Recheck(stored![folder], progress);
                }
                else
                {
                    var photos = Read(files, progress, ct);
                    store.SaveFolder(folder, modified, bytes, photos);
                    if (photos.Count > 0) Found?.Invoke(photos);
                }
                progress.Bytes(bytes);

                if (_toCheck.Count >= CheckBatch) await CheckAsync(progress, ct);
                if (DateTime.UtcNow - lastSave > TimeSpan.FromSeconds(2)) { Save(false); lastSave = DateTime.UtcNow; }
            }
        }
        catch (OperationCanceledException)
        {
            // Everything read so far is already stored folder by folder; the place remembers how
            // far it got, and the next search in Changed mode skips what was done.
            Save(false);
            throw;
        }

        store.Prune(root, seen);
        Save(true);
    }

    /// <summary>Probes the candidates of one folder. Cloud-only files are counted and left unread.</summary>
    private List<FoundPhoto> Read(FileInfo[] files, FinderProgress progress, CancellationToken ct)
    {
        var photos = new List<FoundPhoto>();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var extension = file.Extension;
            if (!ImageProbe.PhotoExtensions.Contains(extension) && !ImageProbe.MayHidePhoto(extension)) continue;
            // Offline, RecallOnOpen and RecallOnDataAccess: reading the file would download it.
            if (((int)file.Attributes & (0x1000 | 0x40000 | 0x400000)) != 0) { progress.Cloud(); continue; }

            progress.Candidate();
            var probe = ImageProbe.Probe(file.FullName);
            progress.ProbedOne(probe is not null);
            if (probe is null) continue;

            var photo = new FoundPhoto(file.FullName, file.Length, file.LastWriteTimeUtc, probe.Format,
                probe.Width, probe.Height, probe.Make, probe.Model, probe.Taken, KindOf(file.FullName, probe),
                StatusOf(file.Length));
            if (photo.Status == FoundStatus.Checking) Queue(photo, progress);
            photos.Add(photo);
        }
        return photos;
    }

    /// <summary>Settles again, for an unchanged folder, the photos whose status the library decides.</summary>
    private void Recheck(IEnumerable<FoundPhoto> photos, FinderProgress progress)
    {
        var changed = new List<FoundPhoto>();
        foreach (var photo in photos.Where(p => p.Status != FoundStatus.InLibrary))
        {
            var status = StatusOf(photo.Size);
            if (status == FoundStatus.Checking) Queue(photo with { Status = status }, progress);
            if (status != photo.Status) changed.Add(photo with { Status = status });
        }
        store.Upsert(changed);
        if (changed.Count > 0) Found?.Invoke(changed);
    }

    /// <summary>
    /// A size no library photo has means the file is new. A matching size needs the checksum, which
    /// only the server can compare; without a server the file stays unchecked.
    /// </summary>
    private FoundStatus StatusOf(long size) =>
        librarySizes is null ? FoundStatus.Unchecked
        : !librarySizes.Contains(size) ? FoundStatus.New
        : client is null ? FoundStatus.Unchecked
        : FoundStatus.Checking;

    private void Queue(FoundPhoto photo, FinderProgress progress)
    {
        _toCheck.Add(photo);
        progress.WillCheck(1);
    }

    /// <summary>Checksums of the queued files against the server: a duplicate is already in the library.</summary>
    private async Task CheckAsync(FinderProgress progress, CancellationToken ct)
    {
        if (_toCheck.Count == 0 || client is null) return;
        var batch = _toCheck.ToList();
        _toCheck.Clear();

        var hashed = new List<FoundPhoto>();
        foreach (var photo in batch)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await using var file = new FileStream(photo.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16, useAsync: true);
                hashed.Add(photo with { Sha1 = Convert.ToBase64String(await SHA1.HashDataAsync(file, ct)) });
            }
            // A file gone or locked since it was probed is left unchecked for the next search.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                hashed.Add(photo with { Status = FoundStatus.Unchecked });
            }
        }

        // The position in the batch is the client id the answer comes back with.
        var items = new List<(string Id, string Checksum)>();
        for (var i = 0; i < hashed.Count; i++)
            if (hashed[i].Sha1 is { } sha1) items.Add((i.ToString(System.Globalization.CultureInfo.InvariantCulture), sha1));
        var checks = (await client.CheckUploadsAsync(items, ct)).ToDictionary(c => c.ClientId);

        // Accepted, or refused for another reason than a duplicate (a format the server doesn't
        // take): not in the library. No answer at all leaves the file unchecked.
        var settled = hashed.Select((p, i) =>
            !checks.TryGetValue(i.ToString(System.Globalization.CultureInfo.InvariantCulture), out var c) ? p with { Status = FoundStatus.Unchecked }
            : c.Reason == "duplicate" ? p with { Status = FoundStatus.InLibrary, AssetId = c.ExistingAssetId }
            : p with { Status = FoundStatus.New }).ToList();
        foreach (var _ in settled) progress.CheckedOne();
        store.Upsert(settled);
        Found?.Invoke(settled);
    }

    private bool IsExcluded(string folder) => Excluded.Any(e =>
        folder.Equals(Path.TrimEndingDirectorySeparator(e), StringComparison.OrdinalIgnoreCase)
        || folder.StartsWith(Path.TrimEndingDirectorySeparator(e) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A drive's total is its used space; a folder's is what the last finished search read in it,
    /// unknown (0) the first time.
    /// </summary>
    private static long TotalBytes(string root, PlaceState? before)
    {
        if (Path.GetPathRoot(root) is { } drive && Path.TrimEndingDirectorySeparator(drive) == Path.TrimEndingDirectorySeparator(root))
        {
            try { var d = new DriveInfo(drive); return d.TotalSize - d.TotalFreeSpace; }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        }
        return before is { Done: true } ? before.TotalBytes : 0;
    }

    /// <summary>
    /// Where a picture came from, by what it holds and where it lies: tiny pictures are icons and
    /// interface bits, camera data or a raw format mean a camera, then messenger folders and
    /// names, screenshots, scans, and anything else is just a picture.
    /// </summary>
    private static FoundKind KindOf(string path, ProbeResult probe)
    {
        var side = Math.Max(probe.Width, probe.Height);
        if (side is > 0 and < 300) return FoundKind.Junk;
        if (probe.Make is not null || probe.Model is not null || probe.IsRaw) return FoundKind.Camera;
        if (Messenger.IsMatch(path)) return FoundKind.Messenger;
        var names = Path.GetFileName(Path.GetDirectoryName(path)) + "/" + Path.GetFileName(path);
        if (Screenshot.IsMatch(names)) return FoundKind.Screenshot;
        if (Scan.IsMatch(names)) return FoundKind.Scan;
        return FoundKind.Picture;
    }
}
