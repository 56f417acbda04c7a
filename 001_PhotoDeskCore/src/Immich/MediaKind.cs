namespace PhotoDesk.Core.Immich;

/// <summary>Welche Immich-Grafik gebraucht wird.</summary>
public enum MediaKind
{
    /// <summary>Vorschaubild für Raster (klein).</summary>
    Thumbnail,

    /// <summary>Große Vorschau für die Detailansicht.</summary>
    Preview,

    /// <summary>Gesichtsausschnitt einer Person.</summary>
    PersonFace,

    /// <summary>Vorschau ohne Bearbeitung.</summary>
    PreviewUnedited,

    /// <summary>Bild in voller Größe, ohne Bearbeitung.</summary>
    Original,
}
