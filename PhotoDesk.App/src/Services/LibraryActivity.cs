/*
 * Library activity states; Idle is zero, so an unset value reads as Idle.
 */
namespace PhotoDesk.Services;

public enum LibraryActivity
{
    Idle = 0,
    Syncing = 1,
    Prefetching = 2,
}
