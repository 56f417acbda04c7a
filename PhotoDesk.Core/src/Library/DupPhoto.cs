namespace PhotoDesk.Core.Library;

// Duplicate groups for one user; the first photo in a group is the one kept.

public sealed record DupPhoto(string Id, string FileName, DateTime Taken,
    int Width, int Height, bool IsVideo, long FileSize, string? Camera,
    bool HasPlace, bool IsFavorite, int? Rating, string? Description,
    int Albums, int Faces, string? StackId)
{
    public ulong Hash { get; set; }
    /// <summary>
    /// Zero height gives 0 instead of dividing by zero; 4000×3000 gives about 1.333.
    /// </summary>
    public double Ratio => Height == 0 ? 0 : (double)Width / Height;
    /// <summary>
    /// Widening before multiplying avoids int overflow on very large images.
    /// </summary>
    public long Pixels => (long)Width * Height;
}

public sealed record DupGroup(List<DupPhoto> Photos)
{
    /// <summary>
    /// Throws when the group is empty.
    /// </summary>
    public DupPhoto Keep => Photos[0];
}
