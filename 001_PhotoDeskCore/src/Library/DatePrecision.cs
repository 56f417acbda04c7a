namespace PhotoDesk.Core.Library;

/// <summary>Wie genau ein Datum angezeigt wird.</summary>
public enum DatePrecision { Year, Month, Day, Time }
