namespace PhotoDesk.Core.Scan;

/// <summary>Farb- oder Graustufen-Scan.</summary>
public enum ScanColor { Color, Gray }
