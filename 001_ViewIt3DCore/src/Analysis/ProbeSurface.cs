/*
 * Base for a probed mesh surface: subclasses supply vertex positions, distance queries and the
 * seeding and growing of vertex and triangle regions. The virtual members default to no face, no
 * radius, no normals and an unchanged snap point. Points turns a region's vertex indices into
 * positions through Point.
 */
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Analysis;

// A set of a mesh's vertices and triangles.
public sealed record ProbeRegion(int[] Vertices, int[] Triangles);

public abstract class ProbeSurface
{
    public abstract int VertexCount { get; }
    public abstract double Diagonal { get; }
    public abstract Vec3d Point(int vertex);
    public abstract double? DistanceTo(Vec3d point, double maxDistance);

    public abstract ProbeRegion? Seed(Vec3d hit, int target);

    public abstract ProbeRegion Grow(Vec3d hit, ProbeRegion seed, GeometryElement model, double tolerance, CancellationToken cancel);

    /// <summary>
    /// Subclasses that cannot tell a face at the hit fall back to this null.
    /// </summary>
    public virtual ProbeRegion? FaceAt(Vec3d hit) => null;

    public virtual double? CylinderRadiusAt(Vec3d hit) => null;

    public virtual Vec3d Snap(Vec3d point) => point;

    public virtual Vec3d[] Normals(ProbeRegion region) => null;

    public Vec3d[] Points(ProbeRegion region)
    {
        // The output keeps the order of region.Vertices, one position for each index.
        var result = new Vec3d[region.Vertices.Length];
        for (int i = 0; i < result.Length; i++)
            result[i] = Point(region.Vertices[i]);
        return result;
    }
}
