/*
 * Kinds of backup work; None is zero, so it is the enum's default value.
 */
namespace PhotoDesk.Services;

public enum BackupJob
{
    None = 0,
    Backup = 1,
    Verify = 2,
}
