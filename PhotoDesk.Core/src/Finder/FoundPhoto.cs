/*
 * Describes each image found on disk and tracks scan progress. FoundPhoto carries a file's size,
 * dates, pixel dimensions, camera data, kind and status, and derives Folder and Name from Path.
 * FinderProgress is a set of counters that scanning code bumps through Interlocked calls while
 * readers poll the public properties. StartPlace resets only the byte counter and the byte total
 * for each new root, so folder, file and photo counts keep adding up across roots.
 */
using System.IO;

namespace PhotoDesk.Core.Finder;

public sealed record FoundPhoto(
    string Path, long Size, DateTime Modified, string Format, int Width, int Height,
    string? Make, string? Model, DateTime? Taken, FoundKind Kind, FoundStatus Status,
    string? AssetId = null, string? Sha1 = null)
{
    /// <summary>
    /// GetDirectoryName can return null, for example for a root path, so the empty string here
    /// keeps grouping by Folder free of null keys.
    /// </summary>
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public string Name => System.IO.Path.GetFileName(Path);
}

public sealed class FinderProgress
{
    public volatile string CurrentFolder = "";

    public volatile bool Listing = true;
    private int _folders, _files, _candidates, _probed, _photos, _toCheck, _checked, _cloud, _skipped;
    private long _doneBytes;
    /// <summary>
    /// Set per root by StartPlace, so DoneBytes against TotalBytes shows progress within the
    /// current root only.
    /// </summary>
    public long TotalBytes;

    public int Folders => _folders;
    public int Files => _files;
    public int Candidates => _candidates;
    public int Probed => _probed;
    public int Photos => _photos;
    public int ToCheck => _toCheck;
    public int Checked => _checked;
    public int CloudOnly => _cloud;
    public int SkippedFolders => _skipped;
    public long DoneBytes => Interlocked.Read(ref _doneBytes);
    public volatile string CurrentPlace = "";

    internal void Folder(string path) { Interlocked.Increment(ref _folders); CurrentFolder = path; }
    internal void File() => Interlocked.Increment(ref _files);
    internal void Candidate() => Interlocked.Increment(ref _candidates);
    /// <summary>
    /// Every probe counts toward Probed, but only probes that found a photo count toward Photos, so
    /// Probed minus Photos is the number of rejected candidates.
    /// </summary>
    internal void ProbedOne(bool photo) { Interlocked.Increment(ref _probed); if (photo) Interlocked.Increment(ref _photos); }
    internal void Cloud() => Interlocked.Increment(ref _cloud);
    internal void WillCheck(int n) => Interlocked.Add(ref _toCheck, n);
    internal void CheckedOne() => Interlocked.Increment(ref _checked);
    internal void Skipped() => Interlocked.Increment(ref _skipped);
    internal void Bytes(long n) => Interlocked.Add(ref _doneBytes, n);

    /// <summary>
    /// К новому корню: счётчик байтов обнуляется, объём задаётся заново, общие счётчики — нет.
    /// </summary>
    internal void StartPlace(string path, long total)
    {
        CurrentPlace = path;
        // Exchange makes the reset atomic with concurrent Bytes calls.
        Interlocked.Exchange(ref _doneBytes, 0);
        TotalBytes = total;
    }
}
