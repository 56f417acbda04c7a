namespace PhotoDesk.Core.Library;

/// <summary>One row of the Places results: a country/city plus how many photos it holds and a cover photo.</summary>
public sealed record PlaceSummary(string Country, string City, int PhotoCount, string CoverAssetId);

/// <summary>A geotagged photo's coordinates.</summary>
public sealed record MapPoint(string Id, double Lat, double Lon);
