/*
 * Two finder modes: Changed or Full.
 */
namespace PhotoDesk.Core.Finder;

public enum FinderMode { Changed, Full }
