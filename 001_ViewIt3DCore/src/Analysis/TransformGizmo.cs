using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Analysis;

/// <param name="Eye">Camera position, in world units.</param>
/// <param name="Forward">Direction the camera looks.</param>
/// <param name="TanHalfFov">Tangent of half the vertical field of view (perspective only).</param>
/// <param name="OrthoHalfHeight">Half the visible height, in world units (orthographic only).</param>
public readonly record struct GizmoView(
    Vec3d Eye, Vec3d Forward, Vec3d Right, Vec3d Up,
    bool Perspective, double TanHalfFov, double OrthoHalfHeight, int Width, int Height)
{
    /// <summary>
    /// A zero height falls back to a square aspect.
    /// </summary>
    private double Aspect => Height > 0 ? (double)Width / Height : 1;

    /// <summary>Image position of <paramref name="p"/>, with the top-left corner at (0, 0); null when it is behind the camera.</summary>
    public (double X, double Y)? Project(Vec3d p)
    {
        var rel = p - Eye;
        var distance = Vec3d.Dot(rel, Forward);
        double x, y;
        if (Perspective)
        {
            // Points on or behind the eye plane would divide by zero or mirror through the eye.
            if (distance <= 1e-9) return null;
            x = Vec3d.Dot(rel, Right) / (distance * TanHalfFov * Aspect);
            y = Vec3d.Dot(rel, Up) / (distance * TanHalfFov);
        }
        else
        {
            x = Vec3d.Dot(rel, Right) / (OrthoHalfHeight * Aspect);
            y = Vec3d.Dot(rel, Up) / OrthoHalfHeight;
        }
        // The −0.5 puts pixel centres on whole numbers, undoing the +0.5 in Ray. NDC x −1 maps to
        // −0.5 and x 1 to Width − 0.5. Y is flipped because image rows grow downward.
        return ((x + 1) * 0.5 * Width - 0.5, (1 - y) * 0.5 * Height - 0.5);
    }

    /// <summary>Pointer ray through image position (x, y), measured from the top-left corner.</summary>
    public (Vec3d Origin, Vec3d Direction) Ray(double x, double y)
    {
        // Max(1, …) keeps a zero-sized image from dividing by zero.
        var ndcX = 2 * (x + 0.5) / Math.Max(1, Width) - 1;
        var ndcY = 1 - 2 * (y + 0.5) / Math.Max(1, Height);
        if (Perspective)
            return (Eye, (Forward + Right * (ndcX * TanHalfFov * Aspect) + Up * (ndcY * TanHalfFov)).Normalized());
        // Orthographic rays all point along Forward and start shifted across the eye plane.
        return (Eye + Right * (ndcX * OrthoHalfHeight * Aspect) + Up * (ndcY * OrthoHalfHeight), Forward);
    }

    /// <summary>World length of one pixel near <paramref name="p"/>.</summary>
    public double UnitsPerPixel(Vec3d p)
    {
        // The depth floor keeps the size positive for points at or behind the eye.
        var half = Perspective
            ? Math.Max(Vec3d.Dot(p - Eye, Forward), 1e-9) * TanHalfFov
            : OrthoHalfHeight;
        // For example, a half height of 5 units over 1000 pixels gives 0.01 units per pixel.
        // Perspective gets half as depth 10 times TanHalfFov 0.5.
        return 2 * half / Math.Max(1, Height);
    }

    /// <summary>Unit direction from <paramref name="p"/> towards the camera.</summary>
    public Vec3d TowardsViewer(Vec3d p)
        => Perspective ? (Eye - p).Normalized() : Forward * -1;
}

/// <summary>An interactive piece of the gizmo, for drag handling; chrome draws the Points.</summary>
public sealed record GizmoStroke(GizmoPart Part, (double X, double Y)[] Points, bool[] Front);

/// <summary>
/// Placement of the compass gizmo and the drag maths behind it: the center moves along an
/// axis and the ring turns about one. View-independent; any chrome can draw <see cref="Strokes"/>.
/// </summary>
public static class TransformGizmo
{
    /// <summary>Gizmo arrow length at one scale unit, in pixels at the gizmo's screen distance.</summary>
    public const double ArrowPixels = 110;

    /// <summary>Ring radius at one scale unit, in pixels at the gizmo's screen distance.</summary>
    public const double RingPixels = 78;

    /// <summary>Gap between the center and each arrow's start, in pixels at one scale unit.</summary>
    public const double ArrowStartPixels = 14;

    /// <summary>
    /// Pixel distances at scale 1, multiplied by scale when used.
    /// </summary>
    private const double ArrowTolerance = 8, RingTolerance = 6, ShortestArrowPixels = 16;
    private const int RingSegments = 96;

    /// <summary>
    /// Gizmo scale for a display: the larger of the DPI and monitor-height ratios, at least one,
    /// times <paramref name="factor"/> clamped to 0.25–5 (1 when it is not finite).
    /// </summary>
    public static double ScaleFor(double dpi, int monitorHeight, double factor)
        => Math.Max(Math.Max(dpi / 96, monitorHeight / 1080.0), 1)
           * (double.IsFinite(factor) ? Math.Clamp(factor, 0.25, 5) : 1);

    /// <summary>True for the three movement parts, whose drag value is metres rather than degrees.</summary>
    public static bool IsMove(GizmoPart part)
        => part is GizmoPart.MoveX or GizmoPart.MoveY or GizmoPart.MoveZ;

    /// <summary>0 X, 1 Y, 2 Z, for any movement or rotation part.</summary>
    public static int AxisIndex(GizmoPart part)
        => part is GizmoPart.MoveX or GizmoPart.RotateX ? 0
            : part is GizmoPart.MoveY or GizmoPart.RotateY ? 1 : 2;

    public static Vec3d AxisVector(int axis) => axis switch
    {
        0 => Vec3d.UnitX,
        1 => Vec3d.UnitY,
        _ => Vec3d.UnitZ,
    };

    public static (Vec3d U, Vec3d V) RingBasis(int axis) => axis switch
    {
        0 => (Vec3d.UnitY, Vec3d.UnitZ),
        1 => (Vec3d.UnitZ, Vec3d.UnitX),
        _ => (Vec3d.UnitX, Vec3d.UnitY),
    };

    /// <summary>World position of the ring part of axis <paramref name="axis"/> at <paramref name="radians"/>.</summary>
    public static Vec3d RingPoint(in GizmoView view, Vec3d center, int axis, double radians, double scale = 1)
    {
        var (u, v) = RingBasis(axis);
        return center + (u * Math.Cos(radians) + v * Math.Sin(radians))
            * (RingPixels * scale * view.UnitsPerPixel(center));
    }

    /// <summary>World position of an arrow tip of axis <paramref name="axis"/> at scale <paramref name="scale"/> (length ArrowPixels*scale pixels).</summary>
    public static Vec3d ArrowTip(in GizmoView view, Vec3d center, int axis, double scale = 1)
        => center + AxisVector(axis) * (ArrowPixels * scale * view.UnitsPerPixel(center));

    /// <summary>Every visible stroke, in screen pixels: movement arrows first, then the three rings.</summary>
    public static List<GizmoStroke> Strokes(in GizmoView view, Vec3d center, double scale = 1)
    {
        var strokes = new List<GizmoStroke>(6);
        // With the center behind the camera nothing is drawn or hit.
        if (view.Project(center) is null) return strokes;
        var unitsPerPixel = view.UnitsPerPixel(center);
        var towardsViewer = view.TowardsViewer(center);
        for (var axis = 0; axis < 3; axis++)
        {
            var direction = AxisVector(axis);
            if (view.Project(center + direction * (ArrowStartPixels * scale * unitsPerPixel)) is not { } start
                || view.Project(ArrowTip(in view, center, axis, scale)) is not { } tip
                || Distance(start, tip) < ShortestArrowPixels * scale)
                continue;
            // Assumes MoveX, MoveY and MoveZ are consecutive in GizmoPart; RotateX to RotateZ are
            // assumed the same way below.
            strokes.Add(new((GizmoPart)((int)GizmoPart.MoveX + axis), [start, tip], [true, true]));
        }
        const int segments = RingSegments;
        for (var axis = 0; axis < 3; axis++)
        {
            // One extra point repeats angle 0 at 2π and closes the loop.
            var points = new (double X, double Y)[segments + 1];
            var front = new bool[segments + 1];
            var complete = true;
            for (var i = 0; i <= segments && complete; i++)
            {
                var world = RingPoint(in view, center, axis, 2 * Math.PI * i / segments, scale);
                // A ring with any point behind the camera is dropped whole rather than drawn in
                // pieces.
                if (view.Project(world) is not { } point) { complete = false; break; }
                points[i] = point;
                // Hit does not read Front, so the back half of a ring can still be grabbed.
                front[i] = Vec3d.Dot(world - center, towardsViewer) >= 0;
            }
            if (complete) strokes.Add(new((GizmoPart)((int)GizmoPart.RotateX + axis), points, front));
        }
        return strokes;
    }

    /// <summary>Move parts win over rotation in overlaps, and within a class whichever is nearest the pointer.</summary>
    public static GizmoPart Hit(IReadOnlyList<GizmoStroke> strokes, double x, double y, double scale = 1)
    {
        var part = GizmoPart.None;
        var best = double.MaxValue;
        foreach (var stroke in strokes)
        {
            if (!IsMove(stroke.Part)) continue;
            var distance = DistanceTo(stroke, x, y);
            if (distance <= ArrowTolerance * scale && distance < best)
                (part, best) = (stroke.Part, distance);
        }
        // Any arrow within tolerance wins before rings are considered, even when a ring is closer.
        if (part != GizmoPart.None) return part;
        foreach (var stroke in strokes)
        {
            if (IsMove(stroke.Part)) continue;
            var distance = DistanceTo(stroke, x, y);
            if (distance <= RingTolerance * scale && distance < best)
                (part, best) = (stroke.Part, distance);
        }
        return part;
    }

    private static double Distance((double X, double Y) a, (double X, double Y) b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double DistanceTo(GizmoStroke stroke, double x, double y)
    {
        var best = double.MaxValue;
        // A stroke with fewer than two points stays at MaxValue and can never be hit.
        for (var i = 0; i + 1 < stroke.Points.Length; i++)
        {
            var (ax, ay) = stroke.Points[i];
            var (bx, by) = stroke.Points[i + 1];
            var dx = bx - ax;
            var dy = by - ay;
            var squared = dx * dx + dy * dy;
            // A zero-length segment measures to its first point. The clamp keeps the nearest point
            // inside the segment.
            var t = squared < 1e-12 ? 0 : Math.Clamp(((x - ax) * dx + (y - ay) * dy) / squared, 0, 1);
            var cx = ax + t * dx - x;
            var cy = ay + t * dy - y;
            best = Math.Min(best, Math.Sqrt(cx * cx + cy * cy));
        }
        return best;
    }

    /// <summary>Rounds a drag value to the gizmo's snap: a whole metre for movement, five degrees for rotation.</summary>
    public static double Snap(GizmoPart part, double value)
    {
        var step = IsMove(part) ? 1 : 5;
        // Math.Round rounds midpoints to even. For example 12.5° becomes 10° and 7.4° becomes 5°.
        return Math.Round(value / step) * step;
    }
}

/// <summary>
/// One drag of a gizmo part. Begin with the press, Value each move event, while the button stays down.
/// Movement comes back in world units along the axis; rotation in degrees about it.
/// </summary>
public sealed class GizmoDrag
{
    private const double EdgeOnLimit = 0.12;

    private readonly Vec3d _center;
    private readonly Vec3d _axis;
    private readonly Vec3d _u, _v;
    private readonly double _startX, _startY, _startAlong;
    private readonly bool _edgeOn;
    private readonly (double X, double Y) _tangent;
    private readonly double _pixelsPerRadian;
    /// <summary>
    /// _last is returned whenever the current ray gives no answer.
    /// </summary>
    private double _lastPlaneAngle, _turned, _last;

    public GizmoPart Part { get; }
    public Vec3d Center => _center;

    public GizmoDrag(GizmoPart part, Vec3d center, in GizmoView view, double x, double y, double scale = 1)
    {
        Part = part;
        _center = center;
        _startX = x;
        _startY = y;
        var axis = TransformGizmo.AxisIndex(part);
        _axis = TransformGizmo.AxisVector(axis);
        (_u, _v) = TransformGizmo.RingBasis(axis);
        (var origin, var direction) = view.Ray(x, y);
        if (TransformGizmo.IsMove(part))
        {
            // A press ray parallel to the axis starts from 0, so later values are measured from
            // the center instead of the grab point.
            _startAlong = Along(origin, direction) ?? 0;
            return;
        }

        // |cos| below 0.12 means the ray lies within about 6.9° of the ring's plane. There the
        // plane hit point jumps wildly with small pointer motion.
        _edgeOn = Math.Abs(Vec3d.Dot(direction, _axis)) < EdgeOnLimit;
        if (!_edgeOn && PlaneAngle(origin, direction) is { } angle)
        {
            _lastPlaneAngle = angle;
            return;
        }

        // When the pointer ray runs nearly along the ring's plane, the plane drag does not
        // apply and the pointer's pixels turn the ring instead. The part under the pointer
        // decides which way that turns: the grab point runs along the ring's tangent there.
        _edgeOn = true;
        var angleAtPress = 0.0;
        var bestDistance = double.MaxValue;
        var towardsViewer = view.TowardsViewer(center);
        // Only front-facing samples compete. If none project, the grab angle stays 0.
        for (var i = 0; i < 96; i++)
        {
            var radians = 2 * Math.PI * i / 96;
            var world = TransformGizmo.RingPoint(in view, center, axis, radians, scale);
            if (Vec3d.Dot(world - center, towardsViewer) < 0) continue;
            if (view.Project(world) is not { } point) continue;
            var distance = (point.X - x) * (point.X - x) + (point.Y - y) * (point.Y - y);
            if (distance >= bestDistance) continue;
            (angleAtPress, bestDistance) = (radians, distance);
        }
        // An unforeshortened ring's tangent is as long in pixels per radian as its pixel radius.
        // At scale 1 that is 78, so 78 pixels of tangent motion make one radian, about 57.3°.
        _pixelsPerRadian = TransformGizmo.RingPixels * scale;
        // A grab point whose tangent is foreshortened to under a quarter of its full length
        // falls back to the tangent an eighth of a turn earlier on the ring.
        _tangent = TangentAt(in view, axis, angleAtPress, scale);
        var speed = Math.Sqrt(_tangent.X * _tangent.X + _tangent.Y * _tangent.Y);
        if (speed < 0.25 * _pixelsPerRadian) _tangent = TangentAt(in view, axis, angleAtPress - 0.7853981633974483, scale);
        speed = Math.Max(Math.Sqrt(_tangent.X * _tangent.X + _tangent.Y * _tangent.Y), 1e-9);
        // Unit length, so the dot product in Value gives pixels moved along the tangent. The 1e-9
        // floor stops a division by zero.
        _tangent = (_tangent.X / speed, _tangent.Y / speed);
    }

    private (double X, double Y) TangentAt(in GizmoView view, int axis, double angle, double scale)
    {
        // Central difference across 0.1 radian gives pixels per radian. It falls back to plain
        // rightward motion when either sample is behind the camera.
        if (view.Project(TransformGizmo.RingPoint(in view, _center, axis, angle - 0.05, scale)) is { } behind
            && view.Project(TransformGizmo.RingPoint(in view, _center, axis, angle + 0.05, scale)) is { } ahead)
            return ((ahead.X - behind.X) / 0.1, (ahead.Y - behind.Y) / 0.1);
        return (1, 0);
    }

    /// <summary>Parameter of the point on the axis line nearest the pointer ray; null when the ray is nearly parallel to the axis.</summary>
    private double? Along(Vec3d origin, Vec3d direction)
    {
        var w = _center - origin;
        var b = Vec3d.Dot(_axis, direction);
        var d = Vec3d.Dot(_axis, w);
        var e = Vec3d.Dot(direction, w);
        // Axis and ray direction are unit length, so this is the squared sine of the angle between
        // them. Below 2e-3 (about 2.6°) the nearest point runs off towards infinity, so null is
        // returned. The result t places that point at _center + _axis * t.
        var denominator = 1 - b * b;
        return denominator < 2e-3 ? null : (b * e - d) / denominator;
    }

    /// <summary>Angle about the axis of the point where the pointer ray meets the ring's plane; null when the ray
    /// is nearly parallel to that plane or meets it behind the ray's origin.</summary>
    private double? PlaneAngle(Vec3d origin, Vec3d direction)
    {
        var facing = Vec3d.Dot(direction, _axis);
        if (Math.Abs(facing) < 1e-3) return null;
        var distance = Vec3d.Dot(_center - origin, _axis) / facing;
        if (distance <= 0) return null;
        var offset = origin + direction * distance - _center;
        // RingBasis is ordered so that U × V is the axis, so angles grow counterclockwise when
        // looking down the axis. PlaneAngle and RingPoint share this zero and this direction.
        return Math.Atan2(Vec3d.Dot(offset, _v), Vec3d.Dot(offset, _u));
    }

    /// <summary>Movement along the axis in world units, or degrees of rotation about it, since the press, for the pointer now at (x, y).</summary>
    public double Value(in GizmoView view, double x, double y)
    {
        (var origin, var direction) = view.Ray(x, y);
        if (TransformGizmo.IsMove(Part))
        {
            // A ray nearly parallel to the axis keeps the previous value, so the handle does not
            // jump.
            if (Along(origin, direction) is { } along) _last = along - _startAlong;
            return _last;
        }
        if (_edgeOn)
        {
            // Pointer motion along the ring's tangent at the grab point, converted to degrees.
            var along = (x - _startX) * _tangent.X + (y - _startY) * _tangent.Y;
            return _last = along / _pixelsPerRadian * 180 / Math.PI;
        }
        if (PlaneAngle(origin, direction) is { } angle)
        {
            // Tracking where the pointer is now would stop at a half turn, where its angle flips sign;
            // summing steps instead follows it round any number of times.
            var step = angle - _lastPlaneAngle;
            // Wraps the step into (−π, π]. This assumes the pointer turns less than half a turn
            // between two move events.
            if (step > Math.PI) step -= 2 * Math.PI;
            else if (step < -Math.PI) step += 2 * Math.PI;
            _turned += step;
            _lastPlaneAngle = angle;
            _last = _turned * 180 / Math.PI;
        }
        return _last;
    }
}
