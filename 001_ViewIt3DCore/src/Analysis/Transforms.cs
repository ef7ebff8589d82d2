using System.Numerics;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// A rigid transformation: rotation followed by translation,
/// x ↦ R·x + T. Rotations use a 3×3 matrix rather than quaternions
/// so that point-cloud rotations remain readable and debuggable.
/// </summary>
public readonly record struct RigidTransform(
    double M00, double M01, double M02,
    double M10, double M11, double M12,
    double M20, double M21, double M22,
    Vec3d T)
{
    public static readonly RigidTransform Identity = new(
        1, 0, 0,
        0, 1, 0,
        0, 0, 1,
        Vec3d.Zero);

    /// <summary>
    /// This is an exact comparison of every element, so rounding residue from composed rotations
    /// reports false.
    /// </summary>
    public bool IsIdentity => this == Identity;

    public Vec3d Apply(Vec3d p) => new(
        M00 * p.X + M01 * p.Y + M02 * p.Z + T.X,
        M10 * p.X + M11 * p.Y + M12 * p.Z + T.Y,
        M20 * p.X + M21 * p.Y + M22 * p.Z + T.Z);

    public Vec3d Rotate(Vec3d v) => new(
        M00 * v.X + M01 * v.Y + M02 * v.Z,
        M10 * v.X + M11 * v.Y + M12 * v.Z,
        M20 * v.X + M21 * v.Y + M22 * v.Z);

    /// <summary>
    /// Transforms a direction with the inverse transpose, which preserves
    /// normals under non-uniform scale, and normalises the result. For a
    /// rigid transform this is just the rotation. Falls back to
    /// <paramref name="v"/> unchanged if the matrix is singular (degenerate scale).
    /// </summary>
    public Vec3d TransformDirection(Vec3d v)
    {
        double det = Determinant;
        // An absolute threshold, so a uniform scale of 1e-5 (det 1e-15) is treated as singular and
        // the direction is returned as given.
        if (Math.Abs(det) < 1e-12) return v;

        // Inverse-transpose of the linear part (ignoring translation).
        Vec3d r = new(
            ((M11 * M22 - M12 * M21) * v.X + (M12 * M20 - M10 * M22) * v.Y +
             (M10 * M21 - M11 * M20) * v.Z) / det,
            ((M02 * M21 - M01 * M22) * v.X + (M00 * M22 - M02 * M20) * v.Y +
             (M01 * M20 - M00 * M21) * v.Z) / det,
            ((M01 * M12 - M02 * M11) * v.X + (M02 * M10 - M00 * M12) * v.Y +
             (M00 * M11 - M01 * M10) * v.Z) / det);
        double len = r.Length;
        // The fallback returns the input as given, without normalising it.
        return len < 1e-12 ? v : r * (1.0 / len);
    }

    public Vector3 Apply(Vector3 p)
    {
        // The work is done in double, and the result is rounded to float only once at the end.
        var r = Apply(new Vec3d(p.X, p.Y, p.Z));
        return new Vector3((float)r.X, (float)r.Y, (float)r.Z);
    }

    /// <summary>Composite so that applying the result equals applying <paramref name="first"/> then this.</summary>
    public RigidTransform After(RigidTransform first) => new(
        M00 * first.M00 + M01 * first.M10 + M02 * first.M20,
        M00 * first.M01 + M01 * first.M11 + M02 * first.M21,
        M00 * first.M02 + M01 * first.M12 + M02 * first.M22,
        M10 * first.M00 + M11 * first.M10 + M12 * first.M20,
        M10 * first.M01 + M11 * first.M11 + M12 * first.M21,
        M10 * first.M02 + M11 * first.M12 + M12 * first.M22,
        M20 * first.M00 + M21 * first.M10 + M22 * first.M20,
        M20 * first.M01 + M21 * first.M11 + M22 * first.M21,
        M20 * first.M02 + M21 * first.M12 + M22 * first.M22,
        Apply(first.T));

    /// <summary>
    /// Builds a rigid transform from a rotation vector (axis×angle,
    /// Rodrigues) plus a translation.
    /// </summary>
    public static RigidTransform FromSmall(double rx, double ry, double rz, Vec3d t)
    {
        double theta = Math.Sqrt(rx * rx + ry * ry + rz * rz);
        // A zero vector has no axis to normalise, so the result is the identity matrix carrying
        // only the translation.
        if (theta < 1e-15)
        {
            var lin = Identity;
            lin = lin with { T = t };
            return lin;
        }
        double kx = rx / theta, ky = ry / theta, kz = rz / theta;
        double c = Math.Cos(theta), s = Math.Sin(theta), v = 1.0 - c;

        // Example: rz = π/2 gives rows (0,−1,0), (1,0,0), (0,0,1), which maps X to Y.
        return new RigidTransform(
            c + kx * kx * v, kx * ky * v - kz * s, kx * kz * v + ky * s,
            ky * kx * v + kz * s, c + ky * ky * v, ky * kz * v - kx * s,
            kz * kx * v - ky * s, kz * ky * v + kx * s, c + kz * kz * v,
            t);
    }

    public static RigidTransform Translation(Vec3d t) => Identity with { T = t };
    /// <summary>
    /// A uniform factor makes the determinant factor³, so the result is not rigid.
    /// </summary>
    public static RigidTransform Scale(double factor) => new(
        factor, 0, 0, 0, factor, 0, 0, 0, factor, Vec3d.Zero);

    /// <summary>Rotation of <paramref name="degrees"/> about a world axis (0=X,1=Y,2=Z) through a pivot.</summary>
    public static RigidTransform RotationAbout(int axis, double degrees, Vec3d pivot)
    {
        double r = degrees * Math.PI / 180.0;
        // An axis outside 0..2 gives a zero rotation vector, and with it Identity.
        var rot = FromSmall(axis == 0 ? r : 0, axis == 1 ? r : 0, axis == 2 ? r : 0, Vec3d.Zero);
        // Rotate about pivot: x ↦ R(x − p) + p = R x + (p − R p).
        return rot with { T = pivot - rot.Rotate(pivot) };
    }

    public double Determinant =>
        M00 * (M11 * M22 - M12 * M21)
      - M01 * (M10 * M22 - M12 * M20)
      + M02 * (M10 * M21 - M11 * M20);

    /// <summary>
    /// Inverse of this transform, or null if the matrix is singular.
    /// </summary>
    public RigidTransform? Inverted()
    {
        double det = Determinant;
        // Same cutoff as TransformDirection: a uniform scale of 1e-5 (det 1e-15) yields null.
        if (Math.Abs(det) < 1e-12) return null;

        var inv = new RigidTransform(
            (M11 * M22 - M12 * M21) / det,
            (M02 * M21 - M01 * M22) / det,
            (M01 * M12 - M02 * M11) / det,
            (M12 * M20 - M10 * M22) / det,
            (M00 * M22 - M02 * M20) / det,
            (M02 * M10 - M00 * M12) / det,
            (M10 * M21 - M11 * M20) / det,
            (M01 * M20 - M00 * M21) / det,
            (M00 * M11 - M01 * M10) / det,
            Vec3d.Zero);
        // The inverse of x ↦ A·x + T is y ↦ A⁻¹·y − A⁻¹·T, so the translation is the inverse
        // linear part applied to T, then negated. This holds for any invertible matrix, not only
        // rotations: Scale(2) with T=(2,0,0) inverts to 0.5 with T=(−1,0,0).
        return inv with { T = inv.Rotate(T) * -1.0 };
    }

    /// <summary>
    /// Each argument becomes a column of the matrix, so c0 is the image of the X axis.
    /// </summary>
    public static RigidTransform FromColumns(Vec3d c0, Vec3d c1, Vec3d c2, Vec3d t)
        => new(c0.X, c1.X, c2.X,
               c0.Y, c1.Y, c2.Y,
               c0.Z, c1.Z, c2.Z, t);

    /// <summary>
    /// Converts to a System.Numerics 4x4 matrix with an extra offset
    /// applied to the translation row.
    /// </summary>
    public Matrix4x4 ToMatrix(Vec3d extraOffset)
        => new(
            (float)M00, (float)M10, (float)M20, 0,
            (float)M01, (float)M11, (float)M21, 0,
            (float)M02, (float)M12, (float)M22, 0,
            (float)(T.X + extraOffset.X),
            (float)(T.Y + extraOffset.Y),
            (float)(T.Z + extraOffset.Z),
            1);
}

/// <summary>
/// Outcome of an alignment attempt.
/// </summary>
public sealed record AlignmentResult(
    RigidTransform Transform,
    double Rms,
    int Iterations,
    int Pairs,
    string Method,
    double Shift = 0.0,
    double Angle = 0.0,
    bool Exceeded = false);

/// <summary>
/// Options controlling an alignment attempt.
/// </summary>
public sealed record AlignmentOptions
{
    public bool Prealign { get; init; } = true;
    public AxisLocks Locks { get; init; } = AxisLocks.None;

    /// <summary>Axes to try independently.</summary>
    public Vec3d[] Axes { get; init; } = { Vec3d.XAxis, Vec3d.YAxis, Vec3d.ZAxis };

    public double SearchRadius { get; init; } = double.MaxValue;
    public double MaxShift { get; init; } = double.MaxValue;
    public double MaxAngle { get; init; } = 1.5 * Math.PI;

    public string Method { get; init; } = "MEST";
}
