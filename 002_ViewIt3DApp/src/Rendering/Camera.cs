using System.Numerics;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.App.Rendering;

/// <summary>CAD camera: eye + view basis + projection (perspective with world FOV, or true parallel).</summary>
public sealed class Camera
{
    public const double FieldOfView = 40.0 * Math.PI / 180.0;
    public Vec3d Eye { get; set; } = new(0, -10, 0);
    public bool Perspective { get; set; } = true;
    public double FocusDistance { get; set; } = 10;   // depth of view plane
    public double OrthoHalfHeight { get; set; } = 5;  // world half-height of the parallel view

    private Vec3d _forward;
    private Vec3d _up;

    /// <summary>
    /// Forward is about (-0.577, 0.577, -0.577), equal on all three axes.
    /// </summary>
    public Camera() => SetView(135, -35.264);

    /// <summary>
    /// Looking straight up or down, forward has no horizontal part, so yaw comes from up, with the
    /// sign flipped by the looking direction.
    /// </summary>
    public double Yaw => Math.Abs(_forward.X) + Math.Abs(_forward.Y) < 1e-9
        ? Math.Atan2(_up.Y * Math.Sign(-_forward.Z), _up.X * Math.Sign(-_forward.Z))
        : Math.Atan2(_forward.Y, _forward.X);

    public double Pitch => Math.Asin(Math.Clamp(_forward.Z, -1.0, 1.0));

    public Vec3d Forward => _forward;
    public Vec3d Right => Vec3d.Cross(_forward, _up).Normalized();
    public Vec3d Up => _up;
    public static double TanHalfFov => Math.Tan(FieldOfView / 2.0);

    public Matrix4x4 ViewMatrix
    {
        get
        {
            var f = Forward;
            var eye = new Vector3((float)Eye.X, (float)Eye.Y, (float)Eye.Z);
            return Matrix4x4.CreateLookAt(eye, eye + new Vector3((float)f.X, (float)f.Y, (float)f.Z),
                new Vector3((float)Up.X, (float)Up.Y, (float)Up.Z));
        }
    }

    /// <summary>Projection matrix in D3D NDC (depth 0..1). Near/far keep the whole scene in range.</summary>
    public Matrix4x4 ProjectionMatrix(double aspect, Bounds3d scene)
    {
        var center = scene.IsEmpty ? Vec3d.Zero : scene.Center;
        double radius = Math.Max(scene.Radius, 1e-3);
        double eyeToCenter = (Eye - center).Length;
        if (Perspective)
        {
            // Reversed depth: viewDepth -> 1, infinitely far -> 0.
            double viewDepth = Math.Max(radius * 1e-5, (eyeToCenter - radius) * 0.5);
            // Reversed infinite projection in row-vector form: depth = viewDepth / -z_view, so the
            // near plane at viewDepth maps to 1 and infinity to 0. With the eye 10 from the centre
            // and radius 2, near is 4.
            float s = (float)(1.0 / TanHalfFov);
            return new Matrix4x4(s / (float)aspect, 0, 0, 0,
                                 0, s, 0, 0,
                                 0, 0, 0, -1,
                                 0, 0, (float)viewDepth, 0);
        }
        // Orthographic, reversed depth: eye -> 1, cameraSpan ahead -> 0.
        double cameraSpan = eyeToCenter + radius * 2.0 + OrthoHalfHeight;
        double near = 0;                       // at the eye
        var fx = (float)(1.0 / (OrthoHalfHeight * aspect));
        var fy = (float)(1.0 / OrthoHalfHeight);
        var fz = (float)(1.0 / (cameraSpan - near));
        // z_ndc = z_view / cameraSpan + 1, so the eye maps to 1 and cameraSpan ahead maps to 0.
        // The span reaches past the far side of the scene.
        return new Matrix4x4(fx, 0, 0, 0,
                             0, fy, 0, 0,
                             0, 0, fz, 0,
                             0, 0, (float)(cameraSpan / (cameraSpan - near)), 1);
    }

    /// <summary>Keeps the world between the parallel eye and the models (nothing behind the camera).</summary>
    public void KeepOrthoEyeClear(Bounds3d scene)
    {
        if (Perspective || scene.IsEmpty) return;
        double radius = scene.Radius;
        double margin = radius * 1.05 + OrthoHalfHeight * 0.01;
        double depth = Vec3d.Dot(scene.Center - Eye, Forward);
        // The parallel near plane sits at the eye, so the eye is pushed back until the scene
        // centre is at least a radius (plus 5%) ahead.
        if (depth < margin) Eye -= Forward * (margin - depth);
    }

    public GizmoView GizmoView(int width, int height) =>
        new(Eye, Forward, Right, Up, Perspective, TanHalfFov, OrthoHalfHeight, width, height);

    /// <summary>World point on the eye-ray through pixel fraction (ndcX, ndcY) in view-forward
    /// distance <paramref name="viewDepth"/> along the view plane (perspective or orthographic aware).</summary>
    public Vec3d PointAt(double ndcX, double ndcY, double viewDepth, double aspect)
    {
        var forward = Forward;
        if (Perspective)
        {
            double tan = TanHalfFov;
            var dir = forward + Right * (ndcX * tan * aspect) + Up * (ndcY * tan);
            return Eye + dir * viewDepth;
        }
        return Eye + Right * (ndcX * OrthoHalfHeight * aspect)
                   + Up * (ndcY * OrthoHalfHeight)
                   + forward * viewDepth;
    }

    /// <summary>Orbit about a world axis and the camera's own right axis; keeps the basis orthonormal.</summary>
    public void Orbit(double dYaw, double dPitch, Vec3d pivot)
    {
        RotateAround(Vec3d.UnitZ, dYaw, pivot);
        // Right is read after the yaw turn, so pitch uses the updated axis.
        RotateAround(Right, dPitch, pivot);
    }

    public void RotateAround(Vec3d axis, double angle, Vec3d pivot)
    {
        // Skips a zero turn and avoids normalizing a zero-length axis.
        if (angle == 0 || axis.LengthSquared < 1e-24) return;
        axis = axis.Normalized();
        Eye = pivot + Vec3d.Rotate(Eye - pivot, axis, angle);
        var f = Vec3d.Rotate(_forward, axis, angle).Normalized();
        var u = Vec3d.Rotate(_up, axis, angle);
        _forward = f;
        // Removes up's component along forward so rounding drift cannot accumulate over many
        // orbits.
        _up = (u - f * Vec3d.Dot(u, f)).Normalized();
    }

    /// <summary>Axis/angle turn that carries the current view basis onto a target one.</summary>
    public (Vec3d Axis, double Angle) RotationTo(Vec3d targetForward, Vec3d targetUp)
    {
        var r0 = Right;
        var u0 = _up;
        var f0 = -_forward;
        var r1 = Vec3d.Cross(targetForward, targetUp).Normalized();
        var u1 = targetUp;
        var f1 = -targetForward;
        // m = a * b^T accumulated over the three basis pairs
        double[,] m = new double[3, 3];
        void Add(Vec3d a, Vec3d b)
        {
            m[0, 0] += a.X * b.X; m[0, 1] += a.X * b.Y; m[0, 2] += a.X * b.Z;
            m[1, 0] += a.Y * b.X; m[1, 1] += a.Y * b.Y; m[1, 2] += a.Y * b.Z;
            m[2, 0] += a.Z * b.X; m[2, 1] += a.Z * b.Y; m[2, 2] += a.Z * b.Z;
        }
        Add(r1, r0); Add(u1, u0); Add(f1, f0);
        // Trace of a rotation is 1 + 2cos(angle). The pairs use -forward so (right, up, -forward)
        // is right-handed and m is a proper rotation taking the current basis onto the target.
        double angle = Math.Acos(Math.Clamp((m[0, 0] + m[1, 1] + m[2, 2] - 1) / 2, -1.0, 1.0));
        if (angle < 1e-9) return (Vec3d.UnitZ, 0);
        var axis = new Vec3d(m[2, 1] - m[1, 2], m[0, 2] - m[2, 0], m[1, 0] - m[0, 1]);
        // At 180 degrees the skew part vanishes and m = 2*a*a^T - I, so |a_i| = sqrt((m_ii + 1) /
        // 2) and off-diagonal signs fix Y and Z relative to X.
        if (axis.Length < 1e-6)   // 180 deg: take the largest diagonal term
        {
            axis = new Vec3d(Math.Sqrt(Math.Max(0, (m[0, 0] + 1) / 2)),
                             Math.Sqrt(Math.Max(0, (m[1, 1] + 1) / 2)),
                             Math.Sqrt(Math.Max(0, (m[2, 2] + 1) / 2)));
            if (m[0, 1] < 0) axis = new Vec3d(axis.X, -axis.Y, axis.Z);
            if (m[0, 2] < 0) axis = new Vec3d(axis.X, axis.Y, -axis.Z);
        }
        return (axis.Normalized(), angle);
    }

    public static (Vec3d Forward, Vec3d Up) ViewBasis(double yawDegrees, double pitchDegrees)
    {
        double yaw = yawDegrees * Math.PI / 180.0;
        double pitch = Math.Clamp(pitchDegrees * Math.PI / 180.0, -Math.PI / 2, Math.PI / 2);
        var f = new Vec3d(Math.Cos(pitch) * Math.Cos(yaw), Math.Cos(pitch) * Math.Sin(yaw), Math.Sin(pitch)).Normalized();
        // keep "up" visually up-ish: derive from the yaw right axis
        var right = new Vec3d(Math.Sin(yaw), -Math.Cos(yaw), 0);
        return (f, Vec3d.Cross(right, f).Normalized());
    }

    public void Pan(double dxPixels, double dyPixels, double viewDepth, double viewportHeight)
    {
        // world units per pixel depends on the projection
        double worldPerPixel = Perspective
            ? 2.0 * viewDepth * TanHalfFov / viewportHeight
            : 2.0 * OrthoHalfHeight / viewportHeight;
        Eye = Eye - Right * (dxPixels * worldPerPixel) + Up * (dyPixels * worldPerPixel);
    }

    public void ZoomTowards(Vec3d target, double ndcX, double ndcY, double factor, double aspect)
    {
        if (Perspective)
        {
            var toTarget = target - Eye;
            // A factor of 0.1 moves the eye 10% of the way to the target.
            Eye += toTarget * factor;   // view depth (and near plane) follow
            FocusDistance = Math.Max(1e-6, FocusDistance * (1 - factor));  // the rim shrinks in place
            return;
        }
        // parallel: scale the view's world height and slide the eye along that plane
        double scale = 1 - factor;
        var slide = Right * (ndcX * OrthoHalfHeight * aspect) + Up * (ndcY * OrthoHalfHeight);
        // Sliding by the cursor offset times (1 - scale) keeps the world point under the cursor
        // fixed while the half-height shrinks.
        Eye += slide * (1 - scale);
        OrthoHalfHeight = Math.Max(1e-9, OrthoHalfHeight * scale);
    }

    public void SetView(double yawDegrees, double pitchDegrees)
    {
        var (f, u) = ViewBasis(yawDegrees, pitchDegrees);
        _forward = f;
        _up = u;
    }

    public void CopyOrientationFrom(Camera other)
    {
        _forward = other._forward;
        _up = other._up;
    }

    public void SetBasis(Vec3d forward, Vec3d up)
    {
        _forward = forward.Normalized();
        _up = up.Normalized();
    }

    /// <summary>Centre the model and pull the camera back just far enough that every corner of the
    /// bounding box lands inside the frustum whatever the window shape; clipping planes wrap it.</summary>
    public void Fit(Bounds3d bounds, double aspect)
    {
        if (bounds.IsEmpty) return;
        var c = bounds.Center;
        var fwd = Forward;
        var right = Right;
        var up = Up;
        double tanV = TanHalfFov;
        double tanH = TanHalfFov * aspect;
        double dist = 0, halfH = 0, maxSide = 0;
        for (int i = 0; i < 8; i++)
        {
            var p = new Vec3d(((i & 1) == 0 ? bounds.Min.X : bounds.Max.X) - c.X,
                              ((i & 2) == 0 ? bounds.Min.Y : bounds.Max.Y) - c.Y,
                              ((i & 4) == 0 ? bounds.Min.Z : bounds.Max.Z) - c.Z);
            double pr = Math.Abs(Vec3d.Dot(p, right)) * 1.08;   // 8% margin
            double pu = Math.Abs(Vec3d.Dot(p, up)) * 1.08;
            double pf = Vec3d.Dot(p, fwd);
            // Distance needed for this corner to fit both frustum slopes. A corner nearer the eye
            // (pf < 0) needs more distance.
            dist = Math.Max(dist, Math.Max(pr / tanH, pu / tanV) - pf);
            // Horizontal half-width is halfH * aspect, so the width need is divided back by
            // aspect.
            halfH = Math.Max(halfH, Math.Max(pu, pr / aspect));
            maxSide = Math.Max(maxSide, Math.Abs(pf));
        }
        // Keeps the eye outside the box's depth extent.
        dist = Math.Max(dist, maxSide * 1.05 + 1e-6);
        if (Perspective)
        {
            Eye = c - fwd * dist;
            FocusDistance = dist;
            OrthoHalfHeight = dist * TanHalfFov;
        }
        else
        {
            Eye = c - fwd * (maxSide * 1.5 + bounds.Radius + 1e-6);  // clear of the far models
            OrthoHalfHeight = Math.Max(halfH, 1e-6);
            FocusDistance = OrthoHalfHeight / TanHalfFov;
        }
    }

    /// <summary>Re-target the orbit pivot onto a point (same view direction, push it to the depth of view).</summary>
    public void CenterOn(Vec3d point)
    {
        // Floored at 10% of the focus distance so a point at or behind the eye cannot put the eye
        // past it.
        double depth = Math.Max(Vec3d.Dot(point - Eye, Forward), FocusDistance * 0.1);
        Eye = point - Forward * depth;
        FocusDistance = depth;
    }

    public void SetPerspective(bool perspective)
    {
        if (perspective == Perspective) return;
        // Matches the size at the focus plane. A focus of 10 gives a half-height of about 3.64.
        if (!perspective) OrthoHalfHeight = FocusDistance * TanHalfFov;   // keep the apparent size
        else FocusDistance = OrthoHalfHeight / TanHalfFov;
        Perspective = perspective;
    }
}
