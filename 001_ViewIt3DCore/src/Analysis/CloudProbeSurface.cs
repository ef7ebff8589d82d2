using System.Numerics;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Analysis;

/// Probes a raw point cloud: no connectivity, no normals, and a third of
/// a million points. Everything is spatial, which is why the bound index
/// is kept sorted rather than hashed per query, growth follows a spacing
/// measured on the seed rather than a guessed radius, and the band test
/// costs an exact fit, so the index is queried once, with the wider pass.
public sealed class CloudProbeSurface : ProbeSurface
{
    readonly Vector3[] _points;
    readonly long[] _keys;
    readonly int[] _order;
    readonly float _cell;
    readonly double _diagonal;
    /// <summary>
    /// Growth links points up to three measured spacings apart.
    /// </summary>
    const float LinkFactor = 3f;

    public CloudProbeSurface(Vector3[] points, CancellationToken cancel = default)
    {
        _points = points;
        var bounds = Bounds3d.Empty;
        foreach (var p in points) bounds.Include(new Vec3d(p.X, p.Y, p.Z));
        _diagonal = bounds.Size.Length;
        // Cells aim at the sampling pitch, but a huge extent over few
        // points (a long thin cloud) would quantise past 21 bits per
        // axis and the spatial key would collide. Floor the cell size so
        // only the densest clouds, where the pitch is smallest anyway,
        // are affected.
        _cell = (float)Math.Max(_diagonal / Math.Sqrt(Math.Max(points.Length, 1)) * 2, 1e-5);
        // For example, a diagonal of 1000 over 250000 points gives 1000 / 500 × 2 = 4. The second
        // floor keeps the widest axis within 2^20 cells, matching the 2^20 offset and 21 bits each
        // axis gets in Key.
        double extent = Math.Max(Math.Max(bounds.Size.X, bounds.Size.Y), bounds.Size.Z);
        _cell = (float)Math.Max(_cell, extent / (1 << 20));
        _keys = new long[points.Length];
        _order = new int[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            _keys[i] = Key(Cell(points[i].X), Cell(points[i].Y), Cell(points[i].Z));
            _order[i] = i;
        }
        cancel.ThrowIfCancellationRequested();
        // Sorting the keys together with _order keeps each point's index beside its key, and puts
        // the points of one cell in one contiguous run.
        Array.Sort(_keys, _order);
        for (int i = 0; i < _keys.Length; i++)
        {
            // _start holds the first position of each run. It is declared below, but as a field
            // initialiser it exists before this body runs.
            if (i == 0 || _keys[i] != _keys[i - 1]) _start[_keys[i]] = i;
        }
    }

    readonly Dictionary<long, int> _start = new();

    int Cell(float v) => (int)MathF.Floor(v / _cell);

    static long Key(int x, int y, int z) =>
        ((long)(x + (1 << 20)) << 42) | ((long)(y + (1 << 20)) << 21) | (z + (1 << 20));

    public override int VertexCount => _points.Length;
    public override double Diagonal => _diagonal;
    public override Vec3d Point(int vertex) => new(_points[vertex].X, _points[vertex].Y, _points[vertex].Z);

    /// Every index within `radius` of `center`: the cells it overlaps,
    /// found by binary search on the spatial key.
    void ForEachWithin(Vector3 center, float radius, Action<int> visit)
    {
        // This checks (2·span+1)³ cells: a radius of 8 cells means 17³ = 4913 lookups, most of
        // them misses.
        int span = (int)MathF.Ceiling(radius / _cell);
        int cx = Cell(center.X), cy = Cell(center.Y), cz = Cell(center.Z);
        float radiusSq = radius * radius;
        for (int dx = -span; dx <= span; dx++)
        {
            for (int dy = -span; dy <= span; dy++)
            {
                for (int dz = -span; dz <= span; dz++)
                {
                    long key = Key(cx + dx, cy + dy, cz + dz);
                    if (!_start.TryGetValue(key, out int i)) continue;
                    while (i < _keys.Length && _keys[i] == key)
                    {
                        if (Vector3.DistanceSquared(_points[_order[i]], center) <= radiusSq) visit(_order[i]);
                        i++;
                    }
                }
            }
        }
    }

    public override double? DistanceTo(Vec3d point, double maxDistance)
    {
        var p = new Vector3((float)point.X, (float)point.Y, (float)point.Z);
        // The search is capped at eight cells, so a point farther than that from every cloud point
        // gets null even when maxDistance is larger.
        float outer = (float)Math.Min(maxDistance, _cell * 8);
        float best = float.MaxValue;
        ForEachWithin(p, outer, i =>
        {
            best = MathF.Min(best, Vector3.DistanceSquared(_points[i], p));
        });
        return best == float.MaxValue ? null : MathF.Sqrt(best);
    }

    public override Vec3d Snap(Vec3d point)
    {
        var p = new Vector3((float)point.X, (float)point.Y, (float)point.Z);
        float best = float.MaxValue;
        int found = -1;
        // Returns the input unchanged when no point lies within eight cells.
        ForEachWithin(p, _cell * 8, i =>
        {
            float d = Vector3.DistanceSquared(_points[i], p);
            if (d < best) { best = d; found = i; }
        });
        return found < 0 ? point : Point(found);
    }

    public override ProbeRegion? Seed(Vec3d hit, int target)
    {
        var center = new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z);
        float radius = _cell;
        var neighbours = new List<int>();
        // A millimetre cell against the click's tolerance can hold under
        // maxSize points even on a perfectly planar face: the count stops
        // being evidence of extent somewhere between its two plateaus, and
        // the old `< 30` stricter condition grew the ball one step for any
        // target of 46..92, instantly past the 160 expansion budget.
        // Nothing is retrieved at a wrong radius either way - the band is
        // measured through the stats in force - so the walk may as well
        // double: it stops the moment the result is sure of maxSize, and
        // otherwise costs only the lookups it would have cost anyway.
        for (int round = 0; round < 12; round++)
        {
            neighbours.Clear();
            ForEachWithin(center, radius, neighbours.Add);
            if (neighbours.Count >= target) break;
            // The radius grows 1.6× per round from one cell, so the twelfth query reaches about
            // 1.6^11 ≈ 176 cells. A sparse spot may still return fewer than target.
            radius *= 1.6f;
        }
        if (neighbours.Count == 0) return null;
        // Keeps the target nearest points; a cloud region carries no triangles.
        neighbours.Sort((a, b) =>
            Vector3.DistanceSquared(_points[a], center).CompareTo(Vector3.DistanceSquared(_points[b], center)));
        if (neighbours.Count > target) neighbours.RemoveRange(target, neighbours.Count - target);
        return new ProbeRegion(neighbours.ToArray(), Array.Empty<int>());
    }

    float _spacing;
    ProbeRegion? _spacingFor;

    /// The cloud's own point pitch: the mean distance to the nearest
    /// retrieved neighbour, sampled. Growth at this scale tracks the
    /// surface; a radius taken as a fraction of the extent does not,
    /// because clouds of extents a hundredfold apart share their density.
    float Spacing(ProbeRegion seed)
    {
        double sum = 0;
        int samples = 0;
        // About 200 seed points are sampled (at most 399), each compared with every seed point, so
        // the cost is samples × seed size.
        int stride = Math.Max(1, seed.Vertices.Length / 200);
        for (int i = 0; i < seed.Vertices.Length; i += stride)
        {
            var p = _points[seed.Vertices[i]];
            float nearest = float.MaxValue;
            foreach (int other in seed.Vertices)
            {
                if (other == seed.Vertices[i]) continue;
                float d = Vector3.DistanceSquared(_points[other], p);
                // Coincident copies are skipped so duplicate points cannot pull the pitch to zero.
                if (d > 0 && d < nearest) nearest = d;
            }
            if (nearest < float.MaxValue) { sum += MathF.Sqrt(nearest); samples++; }
        }
        // When no sample has a distinct neighbour, as with a one-point seed, the cell size stands
        // in.
        return samples <= 0 ? _cell : (float)(sum / samples);
    }

    public override ProbeRegion Grow(Vec3d hit, ProbeRegion seed, GeometryElement model,
        double tolerance, CancellationToken cancel)
    {
        // The cache is keyed by reference: the same seed object reuses the pitch, while an equal
        // but new one recomputes it.
        if (!ReferenceEquals(_spacingFor, seed))
        {
            _spacing = Spacing(seed);
            _spacingFor = seed;
        }
        float link = _spacing * LinkFactor;
        // seen also marks rejected points, so each point is measured against the model at most
        // once, and a seed point outside tolerance is never reached later.
        var seen = new bool[_points.Length];
        var accepted = new List<int>();
        var stack = new Stack<int>();
        foreach (var v in seed.Vertices)
        {
            if (seen[v]) continue;
            seen[v] = true;
            if (Math.Abs(model.Distance(Point(v))) > tolerance) continue;
            accepted.Add(v);
            stack.Push(v);
        }
        int visited = 0;
        while (stack.Count > 0)
        {
            // Cancellation is checked every 16384 pops to keep the cost out of the inner loop.
            if (++visited % 16384 == 0) cancel.ThrowIfCancellationRequested();
            var p = _points[stack.Pop()];
            ForEachWithin(p, link, other =>
            {
                if (seen[other]) return;
                seen[other] = true;
                if (Math.Abs(model.Distance(Point(other))) > tolerance) return;
                accepted.Add(other);
                stack.Push(other);
            });
        }
        return new ProbeRegion(accepted.ToArray(), Array.Empty<int>());
    }
}
