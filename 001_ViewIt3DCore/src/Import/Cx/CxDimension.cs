using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Import.Cx;

/// A dimension as the project's history draws it: its nominal value, the
/// value measured between the features' best fits, and the tolerance band
/// drawn around the nominal. The figure GOM writes next to the bracket is the
/// deviation, the measurement less the nominal.
public sealed record CxDimension(double Nominal, double Actual, double? Lower, double? Upper)
{
    /// The deviation GOM writes next to the bracket.
    public double Deviation => Actual - Nominal;

    /// Whether the deviation lies within the tolerance band, null when the
    /// project defines no band around the nominal.
    public bool? InTolerance => Lower is { } lo && Upper is { } hi
                                ? Deviation >= lo && Deviation <= hi : null;
}
