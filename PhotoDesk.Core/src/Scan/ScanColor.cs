namespace PhotoDesk.Core.Scan;

/// <summary>Цветное или серое сканирование.</summary>
public enum ScanColor { Color, Gray }
