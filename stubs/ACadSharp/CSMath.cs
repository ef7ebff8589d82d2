// Stand-in for the CSMath vector types of the ACadSharp package, written from ViewIt3D's callers
// (Import/Dwg/DrawingCollector.cs); not the real library.
namespace CSMath;

/// <summary>A point or direction in drawing space.</summary>
public readonly record struct XYZ(double X, double Y, double Z)
{
    public static XYZ Zero => default;

    /// <summary>The default extrusion direction of DXF entities.</summary>
    internal static XYZ AxisZ => new(0, 0, 1);
}

/// <summary>A point in an entity's own plane.</summary>
public readonly record struct XY(double X, double Y);
