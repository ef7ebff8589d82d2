using System.Collections.Generic;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using L = ViewIt3D.Core.Localization.L;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// A fitted shape: a plane is a normal plus an in-plane rectangle, a sphere a centre and
/// radius, a circle and a cylinder an axis and radius, and a torus an axis with two radii.
/// </summary>
public sealed record GeometryElement
{
    /// <summary>Plane, circle, sphere, cylinder or torus.</summary>
    public required GeometryKind Kind { get; init; }

    /// <summary>For a plane, the middle of its rectangle.</summary>
    public required Vec3d Center { get; init; }

    /// <summary>The normal for a plane and the axis for circles, cylinders and tori.</summary>
    public Vec3d Axis { get; init; } = Vec3d.UnitZ;

    /// <summary>The direction of one side of an in-plane rectangle.</summary>
    public Vec3d U { get; init; } = Vec3d.UnitX;

    /// <summary>Cylinder, circle and sphere radius, or the radius of a torus's ring.</summary>
    public double Radius { get; init; }

    /// <summary>The torus's tube radius; unused elsewhere.</summary>
    public double MinorRadius { get; init; }

    /// <summary>Half the side along <see cref="U"/>.</summary>
    public double HalfU { get; init; }

    /// <summary>Half the side along <see cref="V"/>.</summary>
    public double HalfV { get; init; }

    /// <summary>Cylinder height.</summary>
    public double Height { get; init; }

    /// <summary>
    /// Of a circle, the size of the arc that was found — not a property of the claim, which holds
    /// for whatever arc was picked.
    /// </summary>
    public double ArcDegrees { get; init; }

    /// <summary>Root mean square of the distances of the points to the result.</summary>
    public double Rms { get; init; }

    /// <summary>The largest distance of any of the examined points.</summary>
    public double MaxError { get; init; }

    /// <summary>Points that agree with the result.</summary>
    public int PointCount { get; init; }

    /// <summary>All examined points.</summary>
    public int OfferedCount { get; init; }

    /// <summary>The direction of another side of the plane's rectangle, right-handed with <see cref="U"/> and the normal.</summary>
    public Vec3d V => Vec3d.Cross(Axis, U);

    /// <summary>
    /// The fewest points that can define a claim of this kind: three for a plane and a circle,
    /// four for a sphere, six for a cylinder and eight for anything else.
    /// </summary>
    /// <param name="kind">The kind of shape.</param>
    public static int MinimumPoints(GeometryKind kind) => kind switch
    {
        GeometryKind.Plane => 3,
        GeometryKind.Circle => 3,
        GeometryKind.Sphere => 4,
        GeometryKind.Cylinder => 6,
        _ => 8,
    };

    /// <summary>The translated name of a kind of shape.</summary>
    public static string KindName(GeometryKind kind) => kind switch
    {
        GeometryKind.Plane => L.T("Form::Ebene"),
        GeometryKind.Cylinder => L.T("Form::Zylinder"),
        GeometryKind.Circle => L.T("Form::Kreis"),
        GeometryKind.Sphere => L.T("Form::Kugel"),
        _ => L.T("Form::Torus"),
    };

    /// <summary>The translated name of the centre of a kind of shape.</summary>
    public static string CenterName(GeometryKind kind) => kind switch
    {
        GeometryKind.Plane => L.T("Mitte Ebene"),
        GeometryKind.Cylinder => L.T("Mitte Zylinder"),
        GeometryKind.Circle => L.T("Mitte Kreis"),
        GeometryKind.Sphere => L.T("Mitte Kugel"),
        _ => L.T("Mitte Torus"),
    };

    /// <summary>
    /// The distance of <paramref name="p"/> to the shape: signed for a plane, sphere, cylinder
    /// and torus, unsigned for a circle.
    /// </summary>
    public double Distance(Vec3d p)
    {
        var d = p - Center;
        switch (Kind)
        {
            case GeometryKind.Plane:
                // Positive on the side the normal points to. This is a true distance only while
                // Axis has unit length.
                return Vec3d.Dot(d, Axis);
            case GeometryKind.Sphere:
                // Negative inside the sphere.
                return d.Length - Radius;
            case GeometryKind.Cylinder:
                // Height is not used: the cylinder counts as unbounded along its axis.
                return (d - Axis * Vec3d.Dot(d, Axis)).Length - Radius;
            default:
            {
                // The distance to the circle; a torus is that less its tube.
                double along = Vec3d.Dot(d, Axis);
                // With Radius 10, a point 13 from the axis and 4 along it gives radial 3 and ring
                // 5. A torus with MinorRadius 2 then gives 3.
                double radial = (d - Axis * along).Length - Radius;
                double ring = Math.Sqrt(radial * radial + along * along);
                return Kind == GeometryKind.Torus ? ring - MinorRadius : ring;
            }
        }
    }

    /// <summary>The surface normal at <paramref name="p"/>, or null where there is none.</summary>
    public Vec3d? NormalAt(Vec3d p)
    {
        var d = p - Center;
        switch (Kind)
        {
            case GeometryKind.Plane:
                return Axis;
            case GeometryKind.Sphere:
                // At the centre itself no direction is defined.
                return d.Length > 1e-12 ? d.Normalized() : null;
            case GeometryKind.Cylinder:
            {
                var radial = d - Axis * Vec3d.Dot(d, Axis);
                return radial.Length > 1e-12 ? radial.Normalized() : null;
            }
            case GeometryKind.Torus:
            {
                var radial = d - Axis * Vec3d.Dot(d, Axis);
                if (radial.Length < 1e-12) return null;
                // This runs from the nearest point on the centre ring to p. It is null for points
                // on the axis or on the ring itself.
                var tube = d - radial.Normalized() * Radius;
                return tube.Length > 1e-12 ? tube.Normalized() : null;
            }
            default:
                // A circle has no surface normal here.
                return null;
        }
    }

    /// <summary>The size of the shape as a short text.</summary>
    public string Values() => Kind switch
    {
        GeometryKind.Plane => MeasureFormat.Length(HalfU * 2) + " × " + MeasureFormat.LengthText(HalfV * 2),
        GeometryKind.Cylinder => "Ø " + MeasureFormat.LengthText(Radius * 2),
        GeometryKind.Circle => "Ø " + MeasureFormat.LengthText(Radius * 2),
        GeometryKind.Sphere => "Ø " + MeasureFormat.LengthText(Radius * 2),
        _ => "R " + MeasureFormat.LengthText(Radius) + "  r " + MeasureFormat.LengthText(MinorRadius),
    };

    /// <summary>Centre and direction of the shape as text.</summary>
    public string Details()
    {
        string P(Vec3d p) => $"{MeasureFormat.Length(p.X)} / {MeasureFormat.Length(p.Y)} / {MeasureFormat.Length(p.Z)}";
        // Direction components are shown with five decimals and no unit.
        string D(Vec3d p) => $"{p.X:0.00000} / {p.Y:0.00000} / {p.Z:0.00000}";
        return Kind switch
        {
            GeometryKind.Plane => L.F("Mitte {0}\nNormale {1}", P(Center), D(Axis)),
            GeometryKind.Cylinder => L.F("Mitte {0}\nAchse {1}\nLänge {2}", P(Center), D(Axis), MeasureFormat.LengthText(Height)),
            GeometryKind.Circle => L.F("Mitte {0}\nNormale {1}", P(Center), D(Axis)),
            GeometryKind.Sphere => L.F("Mitte {0}", P(Center)),
            _ => L.F("Mitte {0}\nAchse {1}", P(Center), D(Axis)),
        };
    }

    /// <summary>A translated copy. <paramref name="by"/> has to lie in the result's own reference frame.</summary>
    public GeometryElement Moved(Vec3d by) => this with { Center = Center + by };

    /// <summary>
    /// An orthonormal pair perpendicular to <paramref name="axis"/>. Only the preview uses it,
    /// so which of the directions in the perpendicular plane is meant does not matter.
    /// </summary>
    public static (Vec3d E1, Vec3d E2) Basis(Vec3d axis)
    {
        var a = axis.Normalized();
        // The helper axis must not be nearly parallel to a. Once |a.X| reaches 0.8, X is too
        // close, and Y is used instead, since |a.Y| is then at most 0.6.
        var t = Math.Abs(a.X) < 0.8 ? Vec3d.UnitX : Vec3d.UnitY;
        var e1 = Vec3d.Cross(a, t).Normalized();
        // a and e1 are orthogonal and of unit length, so this is already of unit length. (e1, E2,
        // a) form a right-handed frame.
        return (e1, Vec3d.Cross(a, e1));
    }

    /// <summary>
    /// The line segments that draw the shape as a preview. A plane uses its own rectangle's
    /// directions; every other shape a basis perpendicular to its axis.
    /// </summary>
    public List<(Vec3d From, Vec3d To)> Wire()
    {
        var lines = new List<(Vec3d From, Vec3d To)>();
        // The plane case below builds its corners from U and V directly, so e1 and e2 matter only
        // for the other kinds.
        var (e1, e2) = Kind != GeometryKind.Plane ? Basis(Axis) : (U, V);
        switch (Kind)
        {
            // A plane draws its own rectangle rather than a generated circle.
            case GeometryKind.Plane:
            {
                var u = U;
                var v = V;
                Vec3d P(double s, double t) => Center + u * (HalfU * s) + v * (HalfV * t);
                var pts = new[] { P(-1, -1), P(1, -1), P(1, 1), P(-1, 1) };
                // The modulo joins the last corner back to the first.
                for (int i = 0; i < 4; i++) lines.Add((pts[i], pts[(i + 1) % 4]));
                // A cross through the middle and a short stroke along the normal.
                lines.Add((P(-1, 0), P(1, 0)));
                lines.Add((P(0, -1), P(0, 1)));
                // The stroke is a quarter of the longer half-side: HalfU 40 and HalfV 10 give 10.
                double n = Math.Max(HalfU, HalfV) * 0.25;
                lines.Add((Center, Center + Axis * n));
                break;
            }
            case GeometryKind.Cylinder:
            {
                var half = Axis * (Height / 2);
                Ring(Center - half, e1, e2, Radius, lines);
                Ring(Center + half, e1, e2, Radius, lines);
                // Four lines along the surface at quarter turns join the two end rings.
                foreach (var d in new[] { e1, e2, e1 * -1, e2 * -1 })
                    lines.Add((Center - half + d * Radius, Center + half + d * Radius));
                // The axis, sticking out beyond both ends.
                var tick = Axis * (Height * 0.65 + Radius * 0.15);
                // With Height 10 and Radius 2 the tick reaches 6.8 from the centre, 1.8 past each
                // end at 5.
                lines.Add((Center - tick, Center + tick));
                break;
            }
            case GeometryKind.Circle:
            {
                Ring(Center, e1, e2, Radius, lines);
                // A small cross of 0.15 radius per arm marks the centre. The stroke along the
                // normal reaches 0.3 radius each way.
                lines.Add((Center - e1 * (Radius * 0.15), Center + e1 * (Radius * 0.15)));
                lines.Add((Center - e2 * (Radius * 0.15), Center + e2 * (Radius * 0.15)));
                lines.Add((Center - Axis * (Radius * 0.3), Center + Axis * (Radius * 0.3)));
                break;
            }
            case GeometryKind.Sphere:
            {
                // Three full rings, one per coordinate plane: a skeleton rather than a filled ball.
                Ring(Center, Vec3d.UnitX, Vec3d.UnitY, Radius, lines);
                Ring(Center, Vec3d.UnitX, Vec3d.UnitZ, Radius, lines);
                Ring(Center, Vec3d.UnitY, Vec3d.UnitZ, Radius, lines);
                break;
            }
            default: // torus
            {
                Ring(Center, e1, e2, Radius + MinorRadius, lines, 96);
                // The inner equator is drawn only when it has a positive radius; otherwise the
                // tube reaches or crosses the axis.
                if (Radius > MinorRadius) Ring(Center, e1, e2, Radius - MinorRadius, lines, 96);
                // These two rings are where the tube's top and bottom touch the planes at
                // ±MinorRadius along the axis.
                Ring(Center + Axis * MinorRadius, e1, e2, Radius, lines, 96);
                Ring(Center - Axis * MinorRadius, e1, e2, Radius, lines, 96);
                // The tube at four places is enough to show the ring's width.
                foreach (var d in new[] { e1, e2, e1 * -1, e2 * -1 })
                    Ring(Center + d * Radius, d, Axis, MinorRadius, lines, 32);
                break;
            }
        }
        return lines;
    }

    /// <summary>
    /// A full circle of <paramref name="steps"/> segments around <paramref name="center"/> in
    /// the plane spanned by <paramref name="e1"/> and <paramref name="e2"/>.
    /// </summary>
    private void Ring(
        Vec3d center, Vec3d e1, Vec3d e2, double radius,
        List<(Vec3d From, Vec3d To)> lines, int steps = 72)
    {
        var prev = center + e1 * radius;
        // Starting at 1 and ending at steps puts the last point back on the start at 2π, closing
        // the ring. The default 72 gives 5° segments.
        for (int i = 1; i <= steps; i++)
        {
            double a = 2 * Math.PI * i / steps;
            var cur = center + e1 * (radius * Math.Cos(a)) + e2 * (radius * Math.Sin(a));
            lines.Add((prev, cur));
            prev = cur;
        }
    }
}
