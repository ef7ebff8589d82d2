using ViewIt3D.Core.Export;

namespace ViewIt3D.Core.Meshing;

/// <summary>
/// The outcome of a reduction: the reduced mesh, triangle counts before and after, its open and
/// non-manifold edges (a watertight mesh has neither) and how far the points moved.
/// </summary>
public sealed record MeshReduceResult(
    IReadOnlyList<MeshPart> Parts,
    long TrianglesBefore,
    long Triangles,
    int OpenEdgesBefore,
    int OpenEdges,
    int NonManifoldEdges,
    double? Within99)
{
    public bool Watertight => OpenEdges == 0 && NonManifoldEdges == 0;
}

/// <summary>
/// Reduces a triangle mesh by vertex clustering: all vertices in one grid cell of the tolerance's
/// size merge into their mean, triangles that collapse drop out. Holes are closed by fans over
/// their boundary loops. <see cref="MeshReduceMode.Fast"/> decimates first and always closes the
/// holes; <see cref="MeshReduceMode.Print"/> also removes the faces that make edges non-manifold
/// and closes holes only when asked, so the result can be printed.
/// </summary>
public static class MeshReducer
{
    /// <param name="progress">Told the number of triangles still to handle, now and then.</param>
    /// <param name="tolerance">Cell size in model units; vertices closer than that may merge.</param>
    public static MeshReduceResult Reduce(IReadOnlyList<MeshPart> parts, Action<long> progress, bool print,
        double tolerance, bool fillHoles)
    {
        if (!(tolerance > 0)) throw new ArgumentOutOfRangeException(nameof(tolerance));
        // 1. One welded mesh: equal positions become one vertex.
        var positions = new List<(double X, double Y, double Z)>();
        var weld = new Dictionary<(float, float, float), int>();
        var triangles = new List<(int A, int B, int C)>();
        foreach (var part in parts)
        {
            var map = new int[part.Positions.Length / 3];
            for (var v = 0; v < map.Length; v++)
            {
                var key = (part.Positions[v * 3], part.Positions[v * 3 + 1], part.Positions[v * 3 + 2]);
                if (!weld.TryGetValue(key, out var index))
                {
                    weld[key] = index = positions.Count;
                    positions.Add((key.Item1, key.Item2, key.Item3));
                }
                map[v] = index;
            }
            for (var i = 0; i + 2 < part.Indices.Length; i += 3)
                triangles.Add((map[part.Indices[i]], map[part.Indices[i + 1]], map[part.Indices[i + 2]]));
        }
        long before = triangles.Count;
        var (openBefore, _) = EdgeCounts(triangles);
        progress(before);

        // 2. Clustering: every vertex goes to the mean of its cell.
        var cellOf = new int[positions.Count];
        var cells = new Dictionary<(long, long, long), int>();
        var sums = new List<(double X, double Y, double Z, int N)>();
        for (var v = 0; v < positions.Count; v++)
        {
            var p = positions[v];
            var key = ((long)Math.Floor(p.X / tolerance), (long)Math.Floor(p.Y / tolerance), (long)Math.Floor(p.Z / tolerance));
            if (!cells.TryGetValue(key, out var cell))
            {
                cells[key] = cell = sums.Count;
                sums.Add((0, 0, 0, 0));
            }
            var s = sums[cell];
            sums[cell] = (s.X + p.X, s.Y + p.Y, s.Z + p.Z, s.N + 1);
            cellOf[v] = cell;
        }
        var merged = sums.Select(s => (s.X / s.N, s.Y / s.N, s.Z / s.N)).ToList();
        var moved = new double[positions.Count];
        for (var v = 0; v < positions.Count; v++)
        {
            var (x, y, z) = merged[cellOf[v]];
            var p = positions[v];
            moved[v] = Math.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y) + (z - p.Z) * (z - p.Z));
        }
        var kept = new List<(int A, int B, int C)>();
        var seen = new HashSet<(int, int, int)>();
        for (var t = 0; t < triangles.Count; t++)
        {
            var (a, b, c) = (cellOf[triangles[t].A], cellOf[triangles[t].B], cellOf[triangles[t].C]);
            // A triangle whose corners met in one cell, or that repeats another, drops out.
            if (a == b || b == c || a == c || !seen.Add(Sorted(a, b, c))) continue;
            kept.Add((a, b, c));
            if (t % 100_000 == 0) progress(triangles.Count - t);
        }

        // 3. For printing: no edge may carry more than two triangles.
        if (print)
        {
            var use = new Dictionary<(int, int), int>();
            kept = kept.Where(t =>
            {
                var edges = new[] { Edge(t.A, t.B), Edge(t.B, t.C), Edge(t.C, t.A) };
                if (edges.Any(e => use.GetValueOrDefault(e) >= 2)) return false;
                foreach (var e in edges) use[e] = use.GetValueOrDefault(e) + 1;
                return true;
            }).ToList();
        }

        // 4. Holes: each loop of open edges gets a fan from its first corner.
        if (!print || fillHoles)
            kept.AddRange(CloseHoles(kept));

        var (open, nonManifold) = EdgeCounts(kept);
        progress(0);
        var flat = new float[merged.Count * 3];
        for (var v = 0; v < merged.Count; v++)
            (flat[v * 3], flat[v * 3 + 1], flat[v * 3 + 2]) = ((float)merged[v].Item1, (float)merged[v].Item2, (float)merged[v].Item3);
        var indices = kept.SelectMany(t => new[] { (uint)t.A, (uint)t.B, (uint)t.C }).ToArray();
        Array.Sort(moved);
        double? within = moved.Length == 0 ? null : moved[Math.Min(moved.Length - 1, (int)Math.Ceiling(moved.Length * 0.99) - 1)];
        return new MeshReduceResult([new MeshPart(flat, indices)], before, kept.Count, openBefore, open, nonManifold, within);
    }

    private static (int, int) Edge(int a, int b) => a < b ? (a, b) : (b, a);

    private static (int, int, int) Sorted(int a, int b, int c)
    {
        if (a > b) (a, b) = (b, a);
        if (b > c) (b, c) = (c, b);
        if (a > b) (a, b) = (b, a);
        return (a, b, c);
    }

    /// <summary>Edges used by one triangle only, and edges used by more than two.</summary>
    private static (int Open, int NonManifold) EdgeCounts(List<(int A, int B, int C)> triangles)
    {
        var use = new Dictionary<(int, int), int>();
        foreach (var (a, b, c) in triangles)
            foreach (var e in new[] { Edge(a, b), Edge(b, c), Edge(c, a) })
                use[e] = use.GetValueOrDefault(e) + 1;
        return (use.Values.Count(n => n == 1), use.Values.Count(n => n > 2));
    }

    /// <summary>
    /// Fans over the boundary loops. A boundary edge keeps its direction within its triangle, so the
    /// loop runs the other way and the fan faces the same side as its neighbours.
    /// </summary>
    private static List<(int A, int B, int C)> CloseHoles(List<(int A, int B, int C)> triangles)
    {
        var use = new Dictionary<(int, int), int>();
        foreach (var (a, b, c) in triangles)
            foreach (var e in new[] { Edge(a, b), Edge(b, c), Edge(c, a) })
                use[e] = use.GetValueOrDefault(e) + 1;
        // Next corner along the hole, following each open edge backwards.
        var next = new Dictionary<int, int>();
        foreach (var (a, b, c) in triangles)
            foreach (var (from, to) in new[] { (a, b), (b, c), (c, a) })
                if (use[Edge(from, to)] == 1)
                    next.TryAdd(to, from);
        var fans = new List<(int A, int B, int C)>();
        var done = new HashSet<int>();
        foreach (var start in next.Keys)
        {
            if (done.Contains(start)) continue;
            var loop = new List<int>();
            for (var v = start; done.Add(v); v = next.GetValueOrDefault(v, start))
            {
                loop.Add(v);
                if (!next.ContainsKey(v)) break;
            }
            // Only a closed loop of at least three corners is a hole that can be filled.
            if (loop.Count < 3 || next.GetValueOrDefault(loop[^1], -1) != start) continue;
            for (var i = 1; i + 1 < loop.Count; i++)
                fans.Add((loop[0], loop[i], loop[i + 1]));
        }
        return fans;
    }
}
