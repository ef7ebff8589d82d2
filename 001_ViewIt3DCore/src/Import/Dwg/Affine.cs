using ViewIt3D.Core.Geometry;

// A row-major 4x3 affine transform (3x3 linear part + translation), as used to carry
// block-instance transforms (insert position / rotation / non-uniform scale),
// object-coordinate-system normals, and normalization of splines/ellipses into world
// space. Applying "outer then inner" is `outer.Then(inner)`, matching DXF's nested
// INSERT composition.
namespace ViewIt3D.Core.Import.Dwg;

internal readonly record struct Affine(
    double M00, double M01, double M02,
    double M10, double M11, double M12,
    double M20, double M21, double M22,
    double Tx, double Ty, double Tz)
{
    public static readonly Affine Identity = new(1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0);

    public Vec3d Apply(double x, double y, double z) => new(
        M00 * x + M01 * y + M02 * z + Tx,
        M10 * x + M11 * y + M12 * z + Ty,
        M20 * x + M21 * y + M22 * z + Tz);

    public Vec3d Apply(Vec3d p) => Apply(p.X, p.Y, p.Z);

    // this ∘ inner — the affine that applies `inner` first, then `this`.
    public Affine Then(Affine inner) => new(
        M00 * inner.M00 + M01 * inner.M10 + M02 * inner.M20,
        M00 * inner.M01 + M01 * inner.M11 + M02 * inner.M21,
        M00 * inner.M02 + M01 * inner.M12 + M02 * inner.M22,
        M10 * inner.M00 + M11 * inner.M10 + M12 * inner.M20,
        M10 * inner.M01 + M11 * inner.M11 + M12 * inner.M21,
        M10 * inner.M02 + M11 * inner.M12 + M12 * inner.M22,
        M20 * inner.M00 + M21 * inner.M10 + M22 * inner.M20,
        M20 * inner.M01 + M21 * inner.M11 + M22 * inner.M21,
        M20 * inner.M02 + M21 * inner.M12 + M22 * inner.M22,
        M00 * inner.Tx + M01 * inner.Ty + M02 * inner.Tz + Tx,
        M10 * inner.Tx + M11 * inner.Ty + M12 * inner.Tz + Ty,
        M20 * inner.Tx + M21 * inner.Ty + M22 * inner.Tz + Tz);

    // Constructs a translation from explicit components so the call site never writes
    // three consecutive unlabeled doubles (which reads as ambiguous against `new(m00..m22,
    // tx, ty, tz)`).
    public static Affine Translation(double x, double y, double z) =>
        Identity with { Tx = x, Ty = y, Tz = z };

    /// <summary>
    /// With Then, Translation(5,0,0).Then(Scale(2,2,2)) maps (1,0,0) to (7,0,0), because it scales
    /// first and translates second.
    /// </summary>
    public static Affine Scale(double x, double y, double z) => new(
        x, 0, 0,
        0, y, 0,
        0, 0, z,
        0, 0, 0);

    // Rotation about the Z axis; `angle` is in radians.
    public static Affine RotationZ(double angle)
    {
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        // Positive angles turn counterclockwise seen from +Z, so π/2 maps (1,0,0) to (0,1,0).
        return new Affine(
            cos, -sin, 0,
            sin, cos, 0,
            0, 0, 1,
            0, 0, 0);
    }

    // DXF object-coordinate-system transform from its extrusion normal, using the
    // Arbitrary Axis Algorithm — the columns are the OCS basis expressed in world space.
    public static Affine Ocs(double nx, double ny, double nz)
    {
        double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // A zero-length normal has no direction, so it falls back to the world frame instead of
        // dividing by zero.
        if (length < 1e-12)
            return Identity;
        nx /= length;
        ny /= length;
        nz /= length;

        // A +Z normal means the OCS is the world frame, and returning early keeps rounding out of
        // the basis.
        if (Math.Abs(nx) < 1e-12 && Math.Abs(ny) < 1e-12 && nz > 0)
            return Identity;

        double ax, ay, az;
        // The 1/64 threshold comes from the algorithm itself. Near-vertical normals use world Y ×
        // N, all others use world Z × N, so A is never near-parallel to N and m stays nonzero.
        if (Math.Abs(nx) < 1.0 / 64.0 && Math.Abs(ny) < 1.0 / 64.0)
        {
            ax = nz; ay = 0; az = -nx;
        }
        else
        {
            ax = -ny; ay = nx; az = 0;
        }
        double m = Math.Sqrt(ax * ax + ay * ay + az * az);
        ax /= m; ay /= m; az /= m;

        // B = N × A completes a right-handed basis. N and A are unit and perpendicular, so B needs
        // no normalization.
        double bx = ny * az - nz * ay;
        double by = nz * ax - nx * az;
        double bz = nx * ay - ny * ax;

        return new Affine(
            ax, bx, nx,
            ay, by, ny,
            az, bz, nz,
            0, 0, 0);
    }

    // Conservative scale estimate: the larger of the X and Y column norms.
    public double ApproxScale
    {
        get
        {
            // The Z column is ignored, so Scale(3,1,5) reports 3.
            double colX = Math.Sqrt(M00 * M00 + M10 * M10 + M20 * M20);
            double colY = Math.Sqrt(M01 * M01 + M11 * M11 + M21 * M21);
            return Math.Max(colX, colY);
        }
    }
}
