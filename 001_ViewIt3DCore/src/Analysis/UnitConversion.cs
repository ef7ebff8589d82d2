using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Analysis;

/// <summary>Einheitenumrechnung für Längenmaße.</summary>
public sealed record UnitConversion(string Name, double Factor)
{
    /// <summary>Anzeigename der Umrechnung, in der Sprache der Oberfläche.</summary>
    public string DisplayName => L.T(Name);

    /// <summary>Verfügbare Umrechnungen, auf die die Messwerte umgerechnet werden.</summary>
    public static IReadOnlyList<UnitConversion> All { get; } = new[]
    {
        new UnitConversion("mm → cm", 0.1), new UnitConversion("mm → m", 0.001),
        new UnitConversion("cm → mm", 10), new UnitConversion("cm → m", 0.01),
        new UnitConversion("m → mm", 1000), new UnitConversion("m → cm", 100),
        new UnitConversion(L.N("Zoll → mm"), 25.4),
        new UnitConversion(L.N("mm → Zoll"), 1.0 / 25.4),
        new UnitConversion(L.N("Fuß → mm"), 304.8),
        new UnitConversion(L.N("mm → Fuß"), 1.0 / 304.8),
    };

    /// <summary>
    /// Returns the translated name, so lists and other displays that fall back on ToString show the
    /// same text as DisplayName. It is translated again on every call.
    /// </summary>
    public override string ToString() => DisplayName;
}
