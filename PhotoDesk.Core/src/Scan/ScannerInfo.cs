/*
 * Records holding a scanner's id and name, and a scanned page's path and dpi.
 */
namespace PhotoDesk.Core.Scan;

public sealed record ScannerInfo(string Id, string Name);

public sealed record ScannedPage(string Path, int Dpi);
