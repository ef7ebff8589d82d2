using System.Numerics;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Analysis;

/// Probes one triangle mesh from a single part. `cylinderRadius` marks a face
/// as cylindrical and gives its radius, which is what lets a hole be taken whole.
public sealed class MeshProbeSurface : ProbeSurface
{
    /// Followed silently: a 40 degree corner still reads as one surface.
    const double SeedCreaseDegrees = 40;

    /// The pocket wall is the thing to grow: a polyhedral mouth cuts at
    /// angles well under 50, the mesh's own skin cuts right at the model's
    /// 60-degree crease, and what gets taken past that point comes off the
    /// critical surface. Stopping at it traded the leak for this boundary,
    /// short of the wall exactly where the polyhedral wall turns between
    /// its 32 facets.
    const double GrowNormalDegrees = 50;

    readonly Vector3[] _points;
    readonly int[] _triangles;
    /// <summary>
    /// Parallel to the kept triangles, not the input ones: entry t is the face of triangle t after
    /// welding drops degenerates.
    /// </summary>
    readonly int[]? _faceOfTriangle;
    readonly IReadOnlyDictionary<int, double>? _cylinderRadius;
    /// <summary>
    /// Vertex-to-triangle index in compressed form: the triangles using vertex v are
    /// _vertexTriangles from _vertexStart[v] up to _vertexStart[v + 1].
    /// </summary>
    readonly int[] _vertexStart;
    readonly int[] _vertexTriangles;
    readonly TriangleBvh _bvh;
    readonly double _diagonal;

    public MeshProbeSurface(float[] positions, uint[] indices, int[]? faceOfTriangle = null,
        IReadOnlyDictionary<int, double>? cylinderRadius = null, CancellationToken cancel = default)
    {
        _cylinderRadius = cylinderRadius;
        var bounds = Bounds3d.Empty;
        for (int i = 0; i + 2 < positions.Length; i += 3)
        {
            bounds.Include(new Vec3d(positions[i], positions[i + 1], positions[i + 2]));
        }
        _diagonal = bounds.Size.Length;
        // Quantise to a fine grid and give every quantised point one
        // vertex. Triangles carry an index each, so this is the difference
        // between owning a closed surface and owning a shell of triangles
        // the size of them: growing and flooding band tests then measure
        // only to the nearest of the vertices of every triangle instead of
        // every face's plane. The grid is far below any tolerance that has
        // meaning here.
        double grid = Math.Max(1e-4, _diagonal * 1e-7);
        // The grid is max(1e-4, diagonal × 1e-7). A 500-unit part gets 5e-5, so the 1e-4 floor
        // applies, and a 10000-unit part gets 1e-3. Positions that round to the same cell become
        // one vertex, and the first one met keeps its exact coordinates.
        int vertices = positions.Length / 3;
        int[] map = new int[vertices];
        var index = new Dictionary<(long, long, long), int>(vertices / 2);
        var points = new List<Vector3>(vertices / 2);
        for (int i = 0; i < vertices; i++)
        {
            var key = ((long)Math.Round(positions[i * 3] / grid),
                       (long)Math.Round(positions[i * 3 + 1] / grid),
                       (long)Math.Round(positions[i * 3 + 2] / grid));
            if (!index.TryGetValue(key, out int unique))
            {
                unique = points.Count;
                index[key] = unique;
                points.Add(new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]));
            }
            map[i] = unique;
        }
        // The key table is only needed for welding, so its entries are dropped before the triangle
        // arrays are built.
        index.Clear();
        cancel.ThrowIfCancellationRequested();
        _points = points.ToArray();
        var triangles = new List<int>(indices.Length);
        var owners = faceOfTriangle is null ? null : new List<int>(indices.Length / 3);
        // One or two trailing indices that do not make a full triangle are ignored. The face
        // lookup uses the input triangle number i / 3, so faceOfTriangle needs one entry per input
        // triangle.
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            int a = map[(int)indices[i]], b = map[(int)indices[i + 1]], c = map[(int)indices[i + 2]];
            // Welding can collapse a triangle to an edge or a point. Such triangles, and any with
            // a zero cross product, are dropped, so every kept triangle has three distinct
            // vertices.
            if (a == b || b == c || a == c) continue;
            var normal = Vector3.Cross(_points[b] - _points[a], _points[c] - _points[a]);
            if (normal.LengthSquared() == 0) continue;
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
            // owners grows only with kept triangles, which keeps it index-aligned with _triangles
            // / 3.
            owners?.Add(faceOfTriangle![i / 3]);
        }
        _triangles = triangles.ToArray();
        _faceOfTriangle = owners?.ToArray();

        // A counting pass, then a prefix sum: counts 2, 3, 1 give starts 0, 2, 5, 6. The fill pass
        // then writes each triangle into its vertex's slot range.
        _vertexStart = new int[_points.Length + 1];
        foreach (var v in _triangles) _vertexStart[v + 1]++;
        for (int i = 0; i < _points.Length; i++) _vertexStart[i + 1] += _vertexStart[i];
        _vertexTriangles = new int[_triangles.Length];
        var fill = new int[_points.Length];
        for (int i = 0; i < _triangles.Length; i++)
        {
            int v = _triangles[i];
            _vertexTriangles[_vertexStart[v] + fill[v]++] = i / 3;
        }
        cancel.ThrowIfCancellationRequested();

        // The snap index works in the same grid-unique vertices and the
        // same triangles the rest of this class walks, so where a surface
        // is collinear they and the raw mesh vertices disagree.
        var snapPositions = new float[_points.Length * 3];
        // The tree is built from the welded arrays, so the triangle index it returns is the same t
        // used by _triangles, _faceOfTriangle and ForEachNeighbor.
        for (int i = 0; i < _points.Length; i++)
        {
            snapPositions[i * 3] = _points[i].X;
            snapPositions[i * 3 + 1] = _points[i].Y;
            snapPositions[i * 3 + 2] = _points[i].Z;
        }
        var snapIndices = new uint[_triangles.Length];
        for (int i = 0; i < snapIndices.Length; i++) snapIndices[i] = (uint)_triangles[i];
        _bvh = new TriangleBvh(snapPositions, snapIndices);
    }

    public override int VertexCount => _points.Length;
    public override double Diagonal => _diagonal;
    public override Vec3d Point(int vertex) => new(_points[vertex].X, _points[vertex].Y, _points[vertex].Z);

    static Vector3 ToFloat(Vec3d p) => new((float)p.X, (float)p.Y, (float)p.Z);

    int HitTriangle(Vec3d hit)
    {
        // The search reaches across the whole part, with a floor of 1 for tiny parts. A negative
        // result means no triangle was found.
        float maxD = (float)Math.Max(_diagonal, 1);
        return _bvh.ClosestTriangle(ToFloat(hit), maxD, out var _, out float _);
    }

    public override double? DistanceTo(Vec3d point, double maxDistance)
    {
        var p = ToFloat(point);
        return _bvh.Closest(p, (float)maxDistance, out var _, out var _, out float distance)
            ? distance
            : null;
    }

    public override Vec3d Snap(Vec3d point)
    {
        var p = ToFloat(point);
        // Falls back to the input point when no triangle lies within reach.
        if (!_bvh.Closest(p, (float)Math.Max(_diagonal, 1), out var best, out var _, out float _)) return point;
        return new Vec3d(best.X, best.Y, best.Z);
    }

    Vector3 TriangleNormal(int t)
    {
        var a = _points[_triangles[t * 3]];
        var cross = Vector3.Cross(_points[_triangles[t * 3 + 1]] - a,
                                  _points[_triangles[t * 3 + 2]] - a);
        // A zero normal scores 0 against any normal, so such a triangle fails the crease test in
        // Seed and the angle test in Grow.
        return cross.LengthSquared() > 0 ? Vector3.Normalize(cross) : Vector3.Zero;
    }

    Vector3 TriangleCenter(int t) =>
        (_points[_triangles[t * 3]] + _points[_triangles[t * 3 + 1]] + _points[_triangles[t * 3 + 2]]) / 3;

    /// <summary>
    /// Neighbours across each edge (u, v) are the triangles around u that also contain v. A
    /// non-manifold edge yields several, and one neighbour may be reported more than once, so
    /// callers dedupe with their own sets.
    /// </summary>
    void ForEachNeighbor(int t, Action<int> visit)
    {
        for (int e = 0; e < 3; e++)
        {
            int u = _triangles[t * 3 + e];
            int v = _triangles[t * 3 + (e + 1) % 3];
            for (int k = _vertexStart[u]; k < _vertexStart[u + 1]; k++)
            {
                int o = _vertexTriangles[k];
                if (o == t) continue;
                if (_triangles[o * 3] != v && _triangles[o * 3 + 1] != v && _triangles[o * 3 + 2] != v) continue;
                visit(o);
            }
        }
    }

    /// <summary>
    /// Vertex order follows the HashSet and is not sorted.
    /// </summary>
    ProbeRegion Collect(IEnumerable<int> triangles)
    {
        var tris = triangles as int[] ?? triangles.ToArray();
        var verts = new HashSet<int>();
        foreach (var t in tris)
        {
            verts.Add(_triangles[t * 3]);
            verts.Add(_triangles[t * 3 + 1]);
            verts.Add(_triangles[t * 3 + 2]);
        }
        return new ProbeRegion(verts.ToArray(), tris);
    }

    public override ProbeRegion? Seed(Vec3d hit, int target)
    {
        int start = HitTriangle(hit);
        if (start < 0) return null;
        var center = ToFloat(hit);
        // cos 40° ≈ 0.766. Each neighbour is compared with the triangle it was reached from, not
        // with the clicked one, so a gentle curve can bend past 40° in total.
        double crease = Math.Cos(SeedCreaseDegrees * Math.PI / 180);
        // A priority queue over this surface's own triangles: two walks
        // across a fine cloud's every neighbour, one each of an
        // allocate-and-sort, on every click of a fine part.
        var queue = new PriorityQueue<int, float>();
        // A triangle is marked seen even when the crease test rejects it, so it is never
        // reconsidered from another side.
        var seen = new HashSet<int> { start };
        var tris = new List<int>();
        var verts = new HashSet<int>();
        queue.Enqueue(start, 0);
        // Nearest-centre-first keeps the patch roughly round about the hit. The loop stops once
        // target vertices are gathered, and the last triangle can add two beyond target.
        while (queue.Count > 0 && verts.Count < target)
        {
            int t = queue.Dequeue();
            tris.Add(t);
            for (int i = 0; i < 3; i++) verts.Add(_triangles[t * 3 + i]);
            var normal = TriangleNormal(t);
            ForEachNeighbor(t, other =>
            {
                if (!seen.Add(other)) return;
                if (Vector3.Dot(normal, TriangleNormal(other)) < crease) return;
                queue.Enqueue(other, Vector3.DistanceSquared(center, TriangleCenter(other)));
            });
        }
        return new ProbeRegion(verts.ToArray(), tris.ToArray());
    }

    public override ProbeRegion? FaceAt(Vec3d hit)
    {
        // This scans every triangle, so the cost is linear in the mesh size.
        if (_faceOfTriangle is null) return null;
        int start = HitTriangle(hit);
        if (start < 0) return null;
        int face = _faceOfTriangle[start];
        var tris = new List<int>();
        for (int t = 0; t < _faceOfTriangle.Length; t++)
        {
            if (_faceOfTriangle[t] == face) tris.Add(t);
        }
        return Collect(tris);
    }

    /// Only a genuinely cylindrical face reports a radius. A flat is
    /// deliberately absent rather than zero: a flood stops at the geometry
    /// edge of a real circular face, so treating that edge as a hole rim would
    /// "complete" a circle into a sphere. The sims' classifier withholds
    /// radii on flats for the same reason.
    public override double? CylinderRadiusAt(Vec3d hit)
    {
        if (_faceOfTriangle is null || _cylinderRadius is null) return null;
        int start = HitTriangle(hit);
        return start >= 0 && _cylinderRadius.TryGetValue(_faceOfTriangle[start], out double radius)
            ? radius
            : null;
    }

    public override ProbeRegion Grow(Vec3d hit, ProbeRegion seed, GeometryElement model,
        double tolerance, CancellationToken cancel)
    {
        // cos 50° ≈ 0.643. The test takes the absolute dot, so a triangle wound opposite to the
        // model's normal still passes.
        double limit = Math.Cos(GrowNormalDegrees * Math.PI / 180);

        bool IsPocket(int t)
        {
            for (int i = 0; i < 3; i++)
            {
                // Every vertex must lie within tolerance of the model on either side; Distance is
                // treated as signed.
                if (Math.Abs(model.Distance(Point(_triangles[t * 3 + i]))) > tolerance) return false;
            }
            // The band test is blind to a pocket whose wall lies inside it:
            // a triangle can sit inside the extrusion hull and over its
            // outline. The element itself decides, and a part without one
            // accepts on the band test alone; outside the model counts as
            // opposing for the same reason FaceFinder treats it that way.
            var center = TriangleCenter(t);
            var normal = model.NormalAt(new Vec3d(center.X, center.Y, center.Z));
            if (normal is { } n)
            {
                var triangle = TriangleNormal(t);
                if (Math.Abs(triangle.X * n.X + triangle.Y * n.Y + triangle.Z * n.Z) < limit) return false;
            }
            return true;
        }

        var accepted = new HashSet<int>();
        var stack = new Stack<int>();
        foreach (var t in seed.Triangles)
        {
            if (IsPocket(t) && accepted.Add(t)) stack.Push(t);
        }
        int clicked = HitTriangle(hit);
        // The clicked triangle joins without the band test, so the flood always includes the hit.
        if (clicked >= 0 && accepted.Add(clicked)) stack.Push(clicked);
        int visited = 0;
        while (stack.Count > 0)
        {
            if (++visited % 65536 == 0) cancel.ThrowIfCancellationRequested();
            int t = stack.Pop();
            ForEachNeighbor(t, other =>
            {
                // A rejection is not remembered: a failing triangle is tested again from each
                // accepted neighbour.
                if (accepted.Contains(other) || !IsPocket(other)) return;
                accepted.Add(other);
                stack.Push(other);
            });
        }
        return Collect(accepted);
    }

    public override Vec3d[] Normals(ProbeRegion region)
    {
        // Summing raw cross products weights each triangle by its area. Only region triangles
        // count, so a border vertex takes its normal from one side only, and a vertex whose sums
        // cancel gets zero.
        var sums = new Dictionary<int, Vector3>(region.Vertices.Length);
        foreach (int t in region.Triangles)
        {
            var a = _points[_triangles[t * 3]];
            var cross = Vector3.Cross(_points[_triangles[t * 3 + 1]] - a, _points[_triangles[t * 3 + 2]] - a);
            for (int i = 0; i < 3; i++)
            {
                int v = _triangles[t * 3 + i];
                sums[v] = sums.GetValueOrDefault(v) + cross;
            }
        }
        var normals = new Vec3d[region.Vertices.Length];
        for (int i = 0; i < normals.Length; i++)
        {
            var sum = sums.GetValueOrDefault(region.Vertices[i]);
            normals[i] = sum.LengthSquared() > 0
                ? new Vec3d(sum.X, sum.Y, sum.Z).Normalized()
                : Vec3d.Zero;
        }
        return normals;
    }
}
