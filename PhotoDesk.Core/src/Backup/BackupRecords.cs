/*
 * Positional records carrying backup data: one summarizes a single backup run, the other describes
 * a single backed-up file.
 */
namespace PhotoDesk.Core.Backup;

/// <summary>
/// The per-outcome counts sit beside FilesTotal, and nothing in the record checks that they add up
/// to it.
/// </summary>
public sealed record BackupRun(
    long Id,
    DateTime Started,
    DateTime? Finished,
    string Status,
    int FilesTotal,
    int FilesNew,
    int FilesUpdated,
    int FilesSkipped,
    int FilesErrors,
    long Bytes,
    int DeletedMoved,
    string? Error);

/// <summary>
/// DeletedAt, DeletedPath and RestoredTo are nullable. Record equality compares every field by
/// value.
/// </summary>
public sealed record BackupFile(
    string AssetId,
    string RelPath,
    string Checksum,
    long Size,
    string? FileName,
    DateTime? Taken,
    bool IsFavorite,
    int? Rating,
    string? Description,
    string? AlbumsJson,
    DateTime? DeletedAt,
    string? DeletedPath,
    string? RestoredTo);
