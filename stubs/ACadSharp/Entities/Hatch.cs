// Stand-in for the ACadSharp package (the HATCH entity), written from ViewIt3D's callers
// (Import/Dwg/DrawingCollector.cs); not the real library.
using CSMath;

namespace ACadSharp.Entities;

/// <summary>Hatch in its OCS: boundary paths of curve edges, filled solid or with a line pattern.</summary>
public sealed class Hatch : Entity
{
    /// <summary>Upper bound on the pattern lines one hatch explodes into.</summary>
    private const int MaxPatternLines = 500_000;

    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public double Elevation { get; set; }
    public bool IsSolid { get; set; }
    public List<BoundaryPath> Paths { get; } = [];
    /// <summary>Pattern definition lines as stored, already scaled and rotated.</summary>
    internal List<PatternLine> Pattern { get; } = [];

    /// <summary>The pattern lines clipped to the boundary (even-odd), in OCS plane coordinates.</summary>
    public IEnumerable<Line> ExplodePattern()
    {
        var segments = new List<(XY A, XY B)>();
        foreach (var edge in Paths.SelectMany(p => p.Edges))
        {
            var pts = Flatten(edge.ToEntity());
            for (int i = 0; i + 1 < pts.Count; i++) segments.Add((pts[i], pts[i + 1]));
        }
        var lines = new List<Line>();
        if (segments.Count == 0) return lines;
        long budget = MaxPatternLines * 4L;
        foreach (var pl in Pattern)
        {
            var u = new XY(Math.Cos(pl.Angle), Math.Sin(pl.Angle));
            var n = new XY(-u.Y, u.X);
            double spacing = Dot(pl.Offset, n);
            if (Math.Abs(spacing) < 1e-9) continue;
            // Line k runs through Base + k × Offset; only those that cross the boundary's extent are tried.
            var across = segments.SelectMany(s => new[] { s.A, s.B })
                .Select(q => Dot(new XY(q.X - pl.Base.X, q.Y - pl.Base.Y), n) / spacing).ToList();
            double last = across.Max();
            for (long k = (long)Math.Ceiling(across.Min()); k <= last && --budget > 0; k++)
            {
                var o = new XY(pl.Base.X + k * pl.Offset.X, pl.Base.Y + k * pl.Offset.Y);
                var hits = new List<double>();
                foreach (var (a, b) in segments)
                {
                    var d = new XY(b.X - a.X, b.Y - a.Y);
                    double den = Cross(u, d);
                    if (Math.Abs(den) < 1e-12) continue;
                    var w = new XY(a.X - o.X, a.Y - o.Y);
                    double s = Cross(w, u) / den;
                    if (s >= 0 && s < 1) hits.Add(Cross(w, d) / den);
                }
                hits.Sort();
                for (int h = 0; h + 1 < hits.Count; h += 2)
                    Dash(lines, o, u, hits[h], hits[h + 1], pl.Dashes, ref budget);
            }
        }
        return lines;
    }

    /// <summary>Adds the dashes of one pattern line between t0 and t1; the dash sequence starts at o.
    /// Positive lengths draw, negative ones are gaps, zeros are dots (not drawn).</summary>
    private static void Dash(List<Line> lines, XY o, XY u, double t0, double t1, double[] dashes, ref long budget)
    {
        void Add(double a, double b) => lines.Add(new Line
        {
            StartPoint = new XYZ(o.X + u.X * a, o.Y + u.Y * a, 0),
            EndPoint = new XYZ(o.X + u.X * b, o.Y + u.Y * b, 0)
        });
        if (dashes.Length == 0) { Add(t0, t1); return; }
        double period = dashes.Sum(Math.Abs);
        if (period < 1e-9) return;
        double t = Math.Floor(t0 / period) * period;
        for (int i = 0; t < t1 && lines.Count < MaxPatternLines && --budget > 0; i = (i + 1) % dashes.Length)
        {
            double length = Math.Abs(dashes[i]);
            double a = Math.Max(t, t0), b = Math.Min(t + length, t1);
            if (dashes[i] > 0 && b > a) Add(a, b);
            t += length;
        }
    }

    /// <summary>An edge as a point chain in the plane, arcs at 64 segments a full turn.</summary>
    private static List<XY> Flatten(Entity e)
    {
        var pts = new List<XY>();
        void Sweep(double start, double end, Func<double, XY> at)
        {
            double sweep = end - start;
            while (sweep <= 0) sweep += 2 * Math.PI;
            int n = Math.Max(2, (int)Math.Ceiling(sweep / (2 * Math.PI) * 64));
            for (int i = 0; i <= n; i++) pts.Add(at(start + sweep * i / n));
        }
        switch (e)
        {
            case Line l:
                pts.Add(new XY(l.StartPoint.X, l.StartPoint.Y));
                pts.Add(new XY(l.EndPoint.X, l.EndPoint.Y));
                break;
            case Arc a:
                Sweep(a.StartAngle, a.EndAngle, t => new XY(a.Center.X + a.Radius * Math.Cos(t), a.Center.Y + a.Radius * Math.Sin(t)));
                break;
            case Ellipse el:
            {
                var m = el.MajorAxisEndPoint;
                Sweep(el.StartParameter, el.EndParameter, t => new XY(
                    el.Center.X + Math.Cos(t) * m.X - Math.Sin(t) * el.RadiusRatio * m.Y,
                    el.Center.Y + Math.Cos(t) * m.Y + Math.Sin(t) * el.RadiusRatio * m.X));
                break;
            }
            case Spline s:
                pts.AddRange((s.TryPolygonalVertexes(64, out var poly) ? poly : s.ControlPoints).Select(q => new XY(q.X, q.Y)));
                break;
            case LwPolyline lw:
            {
                var v = lw.Vertices;
                int count = lw.IsClosed ? v.Count : v.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    var (a, b, bulge) = (v[i].Location, v[(i + 1) % v.Count].Location, v[i].Bulge);
                    pts.Add(a);
                    double dx = b.X - a.X, dy = b.Y - a.Y, chord = Math.Sqrt(dx * dx + dy * dy);
                    if (Math.Abs(bulge) < 1e-12 || chord < 1e-12) continue;
                    // A bulge is tan(θ/4) of the arc's included angle; positive sweeps counterclockwise.
                    double theta = 4 * Math.Atan(bulge), d = chord / 2 / Math.Tan(theta / 2);
                    double mx = (a.X + b.X) / 2 - dy / chord * d, my = (a.Y + b.Y) / 2 + dx / chord * d;
                    double r = Math.Sqrt((a.X - mx) * (a.X - mx) + (a.Y - my) * (a.Y - my));
                    double start = Math.Atan2(a.Y - my, a.X - mx);
                    for (int k = 1; k < 16; k++)
                        pts.Add(new XY(mx + r * Math.Cos(start + theta * k / 16), my + r * Math.Sin(start + theta * k / 16)));
                }
                if (v.Count > 0) pts.Add(lw.IsClosed ? v[0].Location : v[^1].Location);
                break;
            }
        }
        return pts;
    }

    private static double Dot(XY a, XY b) => a.X * b.X + a.Y * b.Y;
    private static double Cross(XY a, XY b) => a.X * b.Y - a.Y * b.X;

    /// <summary>One closed boundary loop.</summary>
    public sealed class BoundaryPath
    {
        public List<Edge> Edges { get; } = [];

        /// <summary>One boundary edge: a line, arc, ellipse, spline or polyline in the hatch plane.</summary>
        public sealed class Edge(Entity curve)
        {
            public Entity ToEntity() => curve;
        }
    }
}

/// <summary>A family of parallel pattern lines: angle (radians), base point, offset between
/// neighbours, dash lengths.</summary>
internal sealed record PatternLine(double Angle, XY Base, XY Offset, double[] Dashes);
