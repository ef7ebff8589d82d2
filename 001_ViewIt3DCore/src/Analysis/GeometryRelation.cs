using System.Globalization;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// Result of an automatic geometric relation between exactly two fitted
/// elements. Where applicable, the result carries the distance and the
/// angle, the positions of the two representative points and their deltas.
/// </summary>
public sealed record GeometryRelation(
    string Description,
    double? Distance,
    double? AngleDegrees,
    Vec3d From,
    Vec3d To)
{
    /// <summary>Cylinder axes and surface normals within this angle count as parallel ("basically the same direction").</summary>
    public const double ParallelLimitDegrees = 2.0;

    /// <summary>Scanner-style display of the distance.</summary>
    public string DistanceText => Distance is double d
        ? MeasureFormat.LengthText(d) : "–";

    /// <summary>Scanner-style display of the angle.</summary>
    public string AngleText => AngleDegrees is double a
        ? a.ToString("0.00", CultureInfo.CurrentCulture) + "°" : "–";

    /// <summary>Display of the positional differences between the two representative points.</summary>
    public string DeltaText
    {
        get
        {
            Vec3d d = To - From;
            return $"ΔX {MeasureFormat.SignedLength(d.X)}   ΔY {MeasureFormat.SignedLength(d.Y)}   ΔZ {MeasureFormat.SignedLength(d.Z)}";
        }
    }

    private static double AcuteAngle(Vec3d a, Vec3d b)
    {
        // The absolute dot folds opposite axis directions together, so the result stays between 0
        // and 90 degrees. Atan2 keeps precision near 0 and 90, where an inverse cosine loses it.
        double dot = Math.Abs(Vec3d.Dot(a, b));
        double cross = Vec3d.Cross(a, b).Length;
        return Math.Atan2(cross, dot) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Ties keep the caller's order, so two planes are not swapped.
    /// </summary>
    private static int Rank(GeometryKind k) => k switch
    {
        GeometryKind.Plane => 0,
        GeometryKind.Cylinder => 1,
        _ => 2,
    };

    private static bool HasDirection(GeometryKind k) => k != GeometryKind.Sphere;

    /// <summary>
    /// The relation between exactly two elements: plane–plane, plane–center,
    /// plane–cylinder, cylinder–cylinder and cylinder–center.
    /// Center–center pairs get only the center distance –
    /// a sphere has no direction, a point no axis.
    /// </summary>
    public static GeometryRelation Between(GeometryElement first, GeometryElement second)
    {
        // normalize the order: plane before cylinder before center
        GeometryElement a = Rank(first.Kind) <= Rank(second.Kind) ? first : second;
        GeometryElement b = Rank(first.Kind) <= Rank(second.Kind) ? second : first;

        // The angle is null whenever either element is a sphere.
        double? angle = HasDirection(a.Kind) && HasDirection(b.Kind)
            ? AcuteAngle(a.Axis, b.Axis)
            : null;

        if (a.Kind == GeometryKind.Plane && b.Kind == GeometryKind.Plane)
        {
            double ang = angle!.Value;
            if (ang > ParallelLimitDegrees)
            {
                return new GeometryRelation(
                    L.T("Ebene – Ebene, nicht parallel: Abstand der Mitten"),
                    (b.Center - a.Center).Length,
                    ang, a.Center, b.Center);
            }
            // These are the two one-sided distances, each measured along its own plane's normal.
            double dPos = Vec3d.Dot(b.Center - a.Center, a.Axis);
            double dNeg = Vec3d.Dot(a.Center - b.Center, b.Axis);
            // Averaging makes the result the same whichever plane is a. For example, 1.0 and 1.2
            // give 1.1.
            double vertical = (Math.Abs(dPos) + Math.Abs(dNeg)) / 2.0;
            // This projects b's center onto plane a along a's normal.
            Vec3d footOnA = b.Center - a.Axis * dPos;
            return new GeometryRelation(
                L.T("Ebene – Ebene, senkrechter Abstand"),
                vertical, ang, footOnA, b.Center);
        }

        if (a.Kind == GeometryKind.Plane && b.Kind == GeometryKind.Cylinder)
        {
            double ang = angle!.Value;
            // Ang is measured from the plane normal, so the angle to the plane itself is its
            // complement. An axis at 89° to the normal lies 1° from the plane and counts as
            // parallel.
            double between = 90.0 - ang;
            double dAxis = Vec3d.Dot(b.Center - a.Center, a.Axis);
            Vec3d footOnPlane = b.Center - a.Axis * dAxis;
            string desc = between <= ParallelLimitDegrees
                ? L.T("Ebene – Zylinderachse, parallel")
                : L.T("Ebene – Mitte der Zylinderachse");
            return new GeometryRelation(desc, Math.Abs(dAxis), between,
                footOnPlane, b.Center);
        }

        if (a.Kind == GeometryKind.Plane)
        {
            double dAxis = Vec3d.Dot(b.Center - a.Center, a.Axis);
            Vec3d footOnPlane = b.Center - a.Axis * dAxis;
            return new GeometryRelation(
                L.T("Form::Ebene") + " – " + GeometryElement.CenterName(b.Kind),
                Math.Abs(dAxis), angle, footOnPlane, b.Center);
        }

        if (a.Kind == GeometryKind.Cylinder && b.Kind == GeometryKind.Cylinder)
        {
            Vec3d delta = b.Center - a.Center;
            double ang = angle!.Value;
            // Near zero the denominator below, 1 − cos², also goes to zero. Here b's center is
            // projected onto axis a instead.
            if (ang <= 1e-6)
            {
                double t = Vec3d.Dot(delta, a.Axis);
                Vec3d pa = a.Center + a.Axis * t;
                return new GeometryRelation(
                    L.T("Zylinderachsen parallel"),
                    (b.Center - pa).Length, ang, pa, b.Center);
            }
            // closest points of two skew/parallel lines
            double b12 = Vec3d.Dot(a.Axis, b.Axis);
            double e = Vec3d.Dot(delta, a.Axis);
            double f = Vec3d.Dot(delta, b.Axis);
            // The 1.0 and this formula assume unit-length axes.
            double den = 1.0 - b12 * b12;
            double t1 = (e - b12 * f) / den;
            double t2 = (b12 * e - f) / den;
            Vec3d p1 = a.Center + a.Axis * t1;
            Vec3d p2 = b.Center + b.Axis * t2;
            return new GeometryRelation(
                ang <= ParallelLimitDegrees
                    ? L.T("Zylinderachsen fast parallel")
                    : L.T("Zylinderachsen, kürzester Abstand"),
                (p2 - p1).Length, ang, p1, p2);
        }

        // cylinder – center
        if (a.Kind == GeometryKind.Cylinder)
        {
            Vec3d delta = b.Center - a.Center;
            // This is the foot of the perpendicular from b's center onto axis a.
            Vec3d footOnAxis = a.Center + a.Axis * Vec3d.Dot(delta, a.Axis);
            return new GeometryRelation(
                L.T("Zylinderachse") + " – " + GeometryElement.CenterName(b.Kind),
                (b.Center - footOnAxis).Length, angle, footOnAxis, b.Center);
        }

        // center – center
        return new GeometryRelation(
            GeometryElement.CenterName(a.Kind) + " – " + GeometryElement.CenterName(b.Kind),
            (b.Center - a.Center).Length, angle, a.Center, b.Center);
    }
}
