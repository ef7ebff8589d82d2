/*
 * Immutable double-precision 3D vector with component-wise arithmetic, dot and cross products,
 * per-component min and max, and rotation about an axis. Every operation returns a new value and
 * there is no shared state.
 */
namespace ViewIt3D.Core.Geometry;

/// <summary>Double-precision 3D vector: positions in scene units and directions.</summary>
public readonly record struct Vec3d(double X, double Y, double Z)
{
    public static Vec3d Zero => default;
    public static Vec3d UnitX => new(1, 0, 0);
    public static Vec3d UnitY => new(0, 1, 0);
    public static Vec3d UnitZ => new(0, 0, 1);
    public static Vec3d XAxis => UnitX;
    public static Vec3d YAxis => UnitY;
    public static Vec3d ZAxis => UnitZ;

    public double LengthSquared => X * X + Y * Y + Z * Z;
    public double Length => Math.Sqrt(LengthSquared);

    /// <summary>The unit vector in this direction; a zero vector stays zero.</summary>
    public Vec3d Normalized()
    {
        var length = Length;
        // A NaN length also fails the test, so a zero or NaN vector comes back as Zero instead of
        // dividing by zero.
        return length > 0 ? this / length : Zero;
    }

    public static double Dot(Vec3d a, Vec3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    /// <summary>
    /// Right-handed: Cross(UnitX, UnitY) = (0·0−0·1, 0·0−1·0, 1·1−0·0) = UnitZ.
    /// </summary>
    public static Vec3d Cross(Vec3d a, Vec3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double DistanceSquared(Vec3d a, Vec3d b) => (a - b).LengthSquared;
    /// <summary>
    /// Works per component, so Min of (1,5,0) and (3,2,0) is (1,2,0), a corner that neither input
    /// is.
    /// </summary>
    public static Vec3d Min(Vec3d a, Vec3d b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    public static Vec3d Max(Vec3d a, Vec3d b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

    /// <summary>Rotates <paramref name="v"/> about the unit <paramref name="axis"/> by
    /// <paramref name="angle"/> radians (Rodrigues' formula).</summary>
    public static Vec3d Rotate(Vec3d v, Vec3d axis, double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        // The axis must be unit length, or the result is scaled. Example: Rotate(UnitX, UnitZ,
        // π/2) gives c=0, s=1, Cross(UnitZ, UnitX)=UnitY and Dot=0, so UnitY.
        return v * c + Cross(axis, v) * s + axis * (Dot(axis, v) * (1 - c));
    }

    public static Vec3d operator +(Vec3d a, Vec3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3d operator -(Vec3d a, Vec3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3d operator -(Vec3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3d operator *(Vec3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vec3d operator *(double s, Vec3d a) => a * s;
    /// <summary>
    /// No zero check: dividing by 0 gives infinite or NaN components.
    /// </summary>
    public static Vec3d operator /(Vec3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
}
