/*
 * The two stamp colors a scan can use: Orange or Yellow.
 */
namespace PhotoDesk.Core.Scan;

public enum StampColor { Orange, Yellow }
