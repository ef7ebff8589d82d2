using System.Numerics;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// One row of the target result table: diameter, outer diameter, spacing, usable area,
/// estimated and placed count. <paramref name="Selected"/> marks the row whose values
/// were used for the other columns.
/// </summary>
public sealed record TargetRow(
    double Diameter,
    double OuterDiameter,
    double Spacing,
    double UsableAreaM2,
    int Estimate,
    int? Placed,
    bool Selected);

/// <summary>
/// One mesh resolution row: point and triangle counts and the estimated STL size in MB.
/// </summary>
public sealed record MeshRow(
    double Resolution,
    long Points,
    long Triangles,
    double StlMb);

/// <summary>
/// A group of parts sharing the same required resolution <paramref name="RequiredMm"/>
/// (null when the parts have no holes), with part count, instance count and area.
/// </summary>
public sealed record ResolutionClass(
    double? RequiredMm,
    int Parts,
    int Instances,
    double AreaM2)
{
    /// <summary><paramref name="RequiredMm"/> as shown to the user: millimetres, or "no holes".</summary>
    public string RequiredText => RequiredMm is double r
        ? r.ToString("0.0#", System.Globalization.CultureInfo.CurrentCulture) + " mm"
        : ViewIt3D.Core.Localization.L.T("keine Löcher");
}

/// <summary>
/// A single part with its instance count, smallest hole, required resolution and area.
/// </summary>
public sealed record FinePart(
    string Name,
    int Instances,
    double MinHole,
    double Required,
    double AreaM2);

/// <summary>
/// A placed target: position and normal, the triangle index <paramref name="Face"/>,
/// and how that face was seen (<paramref name="Seen"/>).
/// </summary>
public readonly record struct PlacedTarget(
    Vector3 Position,
    Vector3 Normal,
    int Face,
    FaceSeen Seen);
