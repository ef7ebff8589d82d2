// Stand-in for the ACadSharp package (ACadSharp.Entities.AecEntities), written from ViewIt3D's callers
// (Import/Dwg/DrawingCollector.cs); not the real library. ASCII DXF carries architectural walls only
// as proxy data, so the stand-in's DXF reader creates none.
using CSMath;

namespace ACadSharp.Entities.AecEntities;

/// <summary>Architectural wall: a baseline with width, height and justification, in its OCS.</summary>
public sealed class Wall : Entity
{
    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public WallJustification Justification { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
}

/// <summary>Which side of the baseline the wall's width lies on.</summary>
public enum WallJustification { Left, Center, Right }
