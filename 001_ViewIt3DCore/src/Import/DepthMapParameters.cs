namespace ViewIt3D.Core.Import;

/// <summary>Wie das Tiefenbild auf Weltkoordinaten abgebildet wird.</summary>
public enum DepthProjection
{
    /// <summary>
    /// Default of DepthMapParameters.Projection, so a record built without the dialog uses this
    /// mapping, with PixelSizeX and PixelSizeY at 1.0 world unit per pixel.
    /// </summary>
    Orthographic,
    /// <summary>
    /// Fx and Fy default to 0 and Cx and Cy to -1, so a default record carries no focal length or
    /// principal point of its own; FieldOfViewDegrees defaults to 60.
    /// </summary>
    Perspective
}

/// <summary>
/// Beschreibung eines einzelnen Tiefenbilds: Maßstab, Kamera, Farbbild und
/// georeferenzierung. Fehlt der Dialog stehen in diesen Werten die Voreinstellungen.
/// </summary>
public sealed record DepthMapParameters
{
    /// <summary>Wie das Bild auf die Welt abgebildet wird.</summary>
    public DepthProjection Projection { get; init; } = DepthProjection.Orthographic;

    /// <summary>Faktor, mit dem der Rohwert multipliziert wird.</summary>
    public double DepthScale { get; init; } = 1.0;

    /// <summary>Konstante, die zusätzlich addiert wird.</summary>
    public double DepthOffset { get; init; }

    /// <summary>Brennweite in Pixeln.</summary>
    public double Fx { get; init; }

    /// <summary>Brennweite in der vertikalen Richtung, in Pixeln.</summary>
    public double Fy { get; init; }

    /// <summary>Hauptpunkt, in Pixeln.</summary>
    public double Cx { get; init; } = -1;

    /// <summary>Hauptpunkt, in Pixeln.</summary>
    public double Cy { get; init; } = -1;

    /// <summary>Öffnungswinkel in Grad.</summary>
    public double FieldOfViewDegrees { get; init; } = 60.0;

    /// <summary>Pixelgröße, in Welteinheiten.</summary>
    public double PixelSizeX { get; init; } = 1.0;

    /// <summary>Pixelgröße, in Welteinheiten.</summary>
    public double PixelSizeY { get; init; } = 1.0;

    /// <summary>Durch die Schranken werden Ausreißer im Bild ausgeblendet.</summary>
    public double MinDepth { get; init; }

    /// <summary>Durch die Schranken werden Ausreißer im Bild ausgeblendet.</summary>
    public double MaxDepth { get; init; }

    /// <summary>Ein Rohwert von 0 gilt als ungültig; voreingestellt true.</summary>
    public bool ZeroIsInvalid { get; init; } = true;

    /// <summary>Jeder n-te Pixel in jeder Richtung (Gitter).</summary>
    public int Step { get; init; } = 1;

    /// <summary>Gehört eine zweite Bilddatei mit den Farben.</summary>
    public string? ColorImagePath { get; init; }

    /// <summary>Tiff- und Geotiff-Felder (Maßstab wird daraus abgeleitet).</summary>
    public bool UseGeoReference { get; init; }

    /// <summary>Nicht als Gitter sondern als Einzelpunkte.</summary>
    public bool GeoAsPoints { get; init; }
}
