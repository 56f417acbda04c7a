/*
 * Four statuses for a found item: New, InLibrary, Unchecked, Checking.
 */
namespace PhotoDesk.Core.Finder;

public enum FoundStatus { New, InLibrary, Unchecked, Checking }
