// Stand-in for the ACadSharp package (ACadSharp.Entities), written from ViewIt3D's callers
// (Import/Dwg/DrawingCollector.cs): only the entity kinds and members the collector reads.
// IO/DxfReader.cs fills them from ASCII DXF. Not the real library.
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>What every entity has: layer, colour and visibility.</summary>
public abstract class Entity
{
    public Layer? Layer { get; set; }
    public Color Color { get; set; } = Color.ByLayer;
    public bool IsInvisible { get; set; }
}

public sealed class Line : Entity
{
    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }
}

/// <summary>Circle in its object coordinate system (OCS) given by <see cref="Normal"/>.</summary>
public class Circle : Entity
{
    public XYZ Center { get; set; }
    public double Radius { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
}

/// <summary>Counterclockwise arc from <see cref="StartAngle"/> to <see cref="EndAngle"/>, in radians.</summary>
public sealed class Arc : Circle
{
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
}

/// <summary>Ellipse in world coordinates; the major axis end point is relative to the centre.</summary>
public sealed class Ellipse : Entity
{
    public XYZ Center { get; set; }
    public XYZ MajorAxisEndPoint { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public double RadiusRatio { get; set; } = 1;
    public double StartParameter { get; set; }
    public double EndParameter { get; set; } = 2 * Math.PI;
}

/// <summary>Lightweight polyline: 2-D vertices with bulges at an elevation in its OCS.</summary>
public sealed class LwPolyline : Entity
{
    public List<Vertex> Vertices { get; } = [];
    public bool IsClosed { get; set; }
    public double Elevation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    public sealed class Vertex
    {
        public XY Location { get; set; }
        public double Bulge { get; set; }
    }
}

/// <summary>A vertex of an old-style POLYLINE.</summary>
public sealed class Vertex
{
    public XYZ Location { get; set; }
    public double Bulge { get; set; }
}

/// <summary>A POLYLINE with its VERTEX records; the flags decide which kind it is.</summary>
public abstract class Polyline : Entity
{
    public List<Vertex> Vertices { get; } = [];
    public bool IsClosed { get; set; }
    public double Elevation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
}

public sealed class Polyline2D : Polyline;

public sealed class Polyline3D : Polyline;

/// <summary>Polyface mesh: vertices plus face records of up to four 1-based indices (negative = hidden edge).</summary>
public sealed class PolyfaceMesh : Polyline
{
    public List<VertexFaceRecord> Faces { get; } = [];
}

public sealed class VertexFaceRecord
{
    public short Index1 { get; set; }
    public short Index2 { get; set; }
    public short Index3 { get; set; }
    public short Index4 { get; set; }
}

/// <summary>Polygon mesh: an M × N grid of vertices, row-major.</summary>
public sealed class PolygonMesh : Polyline
{
    public int MVertexCount { get; set; }
    public int NVertexCount { get; set; }
}

/// <summary>MESH entity: vertices and faces as index lists.</summary>
public sealed class Mesh : Entity
{
    public List<XYZ> Vertices { get; } = [];
    public List<int[]> Faces { get; } = [];
}

public sealed class Face3D : Entity
{
    public XYZ FirstCorner { get; set; }
    public XYZ SecondCorner { get; set; }
    public XYZ ThirdCorner { get; set; }
    public XYZ FourthCorner { get; set; }
}

/// <summary>SOLID (and TRACE): corners in Z order in its OCS.</summary>
public sealed class Solid : Entity
{
    public XYZ FirstCorner { get; set; }
    public XYZ SecondCorner { get; set; }
    public XYZ ThirdCorner { get; set; }
    public XYZ FourthCorner { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
}

/// <summary>Block reference, optionally as a rows × columns array; rotation in radians.</summary>
public sealed class Insert : Entity
{
    public BlockRecord? Block { get; set; }
    public XYZ InsertPoint { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public double Rotation { get; set; }
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    public double ZScale { get; set; } = 1;
    public int RowCount { get; set; } = 1;
    public int ColumnCount { get; set; } = 1;
    public double RowSpacing { get; set; }
    public double ColumnSpacing { get; set; }
}

/// <summary>Dimension: its lines and text live in an anonymous block.</summary>
public sealed class Dimension : Entity
{
    public BlockRecord? Block { get; set; }
}

/// <summary>ACIS body (3DSOLID, BODY, REGION). The stand-in decodes no ACIS data, so it holds no wires.</summary>
public sealed class ModelerGeometry : Entity
{
    public List<Wire> Wires { get; } = [];
}

public sealed class Wire
{
    public List<XYZ> Points { get; } = [];
}

// Kinds the collector recognises by type alone.
public sealed class TextEntity : Entity;
public sealed class MText : Entity;
public sealed class MultiLeader : Entity;
public sealed class Tolerance : Entity;
public sealed class Point : Entity;
public sealed class Viewport : Entity;
public sealed class Seqend : Entity;
public sealed class XLine : Entity;
public sealed class Ray : Entity;

/// <summary>NURBS curve: degree, knots, optional weights, control and fit points.</summary>
public sealed class Spline : Entity
{
    public int Degree { get; set; } = 3;
    public List<double> Knots { get; } = [];
    public List<double> Weights { get; } = [];
    public List<XYZ> ControlPoints { get; } = [];
    public List<XYZ> FitPoints { get; } = [];
    public bool IsClosed { get; set; }

    /// <summary>Evaluates the curve at <paramref name="precision"/> evenly spaced parameters over its
    /// domain (de Boor, in homogeneous coordinates for the weights). False where the control points
    /// and knots do not make a valid curve.</summary>
    public bool TryPolygonalVertexes(int precision, out List<XYZ> vertexes)
    {
        vertexes = [];
        int p = Degree, n = ControlPoints.Count;
        if (p < 1 || n <= p || Knots.Count != n + p + 1 || precision < 2) return false;
        double t0 = Knots[p], t1 = Knots[n];
        if (!(t1 > t0)) return false;
        var d = new (double X, double Y, double Z, double W)[p + 1];
        for (int i = 0; i < precision; i++)
        {
            double t = t0 + (t1 - t0) * i / (precision - 1);
            int k = p;
            while (k < n - 1 && t >= Knots[k + 1]) k++;
            for (int j = 0; j <= p; j++)
            {
                var c = ControlPoints[k - p + j];
                double w = k - p + j < Weights.Count ? Weights[k - p + j] : 1;
                d[j] = (c.X * w, c.Y * w, c.Z * w, w);
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    double span = Knots[j + 1 + k - r] - Knots[j + k - p];
                    double a = span > 0 ? (t - Knots[j + k - p]) / span : 0;
                    d[j] = ((1 - a) * d[j - 1].X + a * d[j].X, (1 - a) * d[j - 1].Y + a * d[j].Y,
                        (1 - a) * d[j - 1].Z + a * d[j].Z, (1 - a) * d[j - 1].W + a * d[j].W);
                }
            if (d[p].W == 0) return false;
            vertexes.Add(new XYZ(d[p].X / d[p].W, d[p].Y / d[p].W, d[p].Z / d[p].W));
        }
        return true;
    }
}
