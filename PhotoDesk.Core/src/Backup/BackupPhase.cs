/*
 * Backup stages, from Idle through Verifying, then Done, Failed and Stopped.
 */
namespace PhotoDesk.Core.Backup;

public enum BackupPhase { Idle, Listing, Database, Planning, Copying, Cleanup, Verifying, Done, Failed, Stopped }
