namespace PhotoDesk.Core.Library;

/// <summary>С какой точностью показывается дата.</summary>
public enum DatePrecision { Year, Month, Day, Time }
