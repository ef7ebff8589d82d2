/*
 * Welds chunked triangle soups into one shared-vertex mesh and answers triangle-selection queries
 * on it. The constructor builds the welded vertex ids, the per-triangle normals, centroids and
 * areas, an edge-neighbour table and a vertex-to-triangle index. The growth, filter and patch
 * queries read those arrays and return a bool per global triangle. Curvature is computed on first
 * use and cached for later calls. ScreenMask rasterizes a rectangle, polygon or brush stroke into
 * a per-pixel mask whose bounds grow with each covered row.
 */
using System.Numerics;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// A welded view of a cloud's indexed triangulation for selection tools.  The
/// cloud stores every triangle's three vertices inline, so shared mesh vertices
/// arrive as distinct points; welding by exact position recovers adjacency
/// while the triangles keep the same chunk-major global order.
/// </summary>
public sealed class SelectionMesh
{
    /// <summary>
    /// Three welded vertex ids per global triangle; triangle t occupies t*3 to t*3+2.
    /// </summary>
    private readonly int[] _tri;
    /// <summary>
    /// For edge e of triangle t (corner e to corner (e+1)%3), the triangle across it, or -1. When
    /// three or more triangles share an edge they form a ring, each pointing to the next.
    /// </summary>
    private readonly int[] _neighbor;
    /// <summary>
    /// CSR layout: the triangles touching vertex v are
    /// _vertexTriangles[_vertexStart[v].._vertexStart[v+1]).
    /// </summary>
    private readonly int[] _vertexStart, _vertexTriangles;
    /// <summary>
    /// Filled by the first Curvature() call and returned unchanged afterwards.
    /// </summary>
    private float[]? _curvature;

    /// <summary>
    /// Prefix sums of chunk triangle counts with one extra entry holding the total; chunks of 4 and
    /// 2 triangles give [0, 4, 6].
    /// </summary>
    public int[] ChunkStart { get; }
    public Vector3[] Positions { get; }
    public Vector3[] Normals { get; }
    public Vector3[] Centroids { get; }
    public float[] Areas { get; }
    public int TriangleCount => Normals.Length;
    public int VertexCount => Positions.Length;
    /// <summary>
    /// Average over every edge occurrence, so an edge shared by two triangles counts twice.
    /// </summary>
    public float MeanEdge { get; }

    public SelectionMesh(IReadOnlyList<(float[] Positions, uint[] Indices)> chunks,
        CancellationToken cancel = default)
    {
        ChunkStart = new int[chunks.Count + 1];
        // Integer division drops trailing indices that do not form a whole triangle, matching the
        // i + 2 < index.Length loop below.
        for (int s = 0; s < chunks.Count; s++) ChunkStart[s + 1] = ChunkStart[s] + chunks[s].Indices.Length / 3;
        var total = ChunkStart[^1];
        _tri = new int[total * 3];
        var ids = new Dictionary<(int, int, int), int>(Math.Max(16, chunks.Sum(c => c.Positions.Length / 3) / 2));
        var vertices = new List<Vector3>();
        for (int s = 0; s < chunks.Count; s++)
        {
            cancel.ThrowIfCancellationRequested();
            var (raw, index) = chunks[s];
            var chunkVert = new int[raw.Length / 3];
            for (int v = 0; v < chunkVert.Length; v++)
            {
                // Dictionary needs a struct equality key; the tuple is it.
                var key = (BitConverter.SingleToInt32Bits(raw[v * 3] + 0f), BitConverter.SingleToInt32Bits(raw[v * 3 + 1] + 0f),
                    BitConverter.SingleToInt32Bits(raw[v * 3 + 2] + 0f));
                // The key holds raw float bits, so only bit-identical coordinates weld; the + 0f
                // turns -0 into +0 so both zeros, whose bits differ, land on one vertex. The first
                // occurrence takes the next id, which is why Positions keeps first-seen order.
                if (!ids.TryGetValue(key, out int id)) { ids[key] = id = vertices.Count; vertices.Add(new Vector3(raw[v * 3], raw[v * 3 + 1], raw[v * 3 + 2])); }
                chunkVert[v] = id;
            }
            // Each chunk writes only into its own slice of _tri, starting at its first global
            // triangle; its indices are chunk-local and are mapped through chunkVert.
            int at = ChunkStart[s] * 3;
            for (int i = 0; i + 2 < index.Length; i += 3) { _tri[at++] = chunkVert[index[i]]; _tri[at++] = chunkVert[index[i + 1]]; _tri[at++] = chunkVert[index[i + 2]]; }
        }
        Positions = vertices.ToArray();
        Normals = new Vector3[total]; Centroids = new Vector3[total]; Areas = new float[total];
        double edgeSum = 0;
        // Each worker sums its edge lengths in its own double and merges under a lock; the
        // dictionary serves only as the lock object here.
        Parallel.For(0, total, () => 0.0, (t, _, sum) =>
        {
            var a = Positions[_tri[t * 3]]; var b = Positions[_tri[t * 3 + 1]]; var c = Positions[_tri[t * 3 + 2]];
            var cross = Vector3.Cross(b - a, c - a); float length = cross.Length();
            // A degenerate triangle gets a zero normal, so any dot product with it is 0.
            Areas[t] = length * 0.5f; Normals[t] = length > 1e-20f ? cross / length : Vector3.Zero;
            Centroids[t] = (a + b + c) / 3;
            return sum + (b - a).Length() + (c - b).Length() + (a - c).Length();
        }, sum => { lock (ids) edgeSum += sum; });
        // A single 3-4-5 triangle gives (3 + 4 + 5) / 3 = 4.
        MeanEdge = total > 0 ? (float)(edgeSum / (total * 3.0)) : 0f;
        cancel.ThrowIfCancellationRequested();
        // Half-edge adjacency: every edge occurrence as a (low<<32|high) key
        // tagged with its triangle; sorted runs of two or more join in a ring.
        var keys = new long[total * 3]; var slots = new int[total * 3];
        Parallel.For(0, total, t =>
        {
            for (int e = 0; e < 3; e++)
            {
                uint a = (uint)_tri[t * 3 + e], b = (uint)_tri[t * 3 + (e + 1) % 3];
                // The smaller id goes in the high 32 bits, so both windings of an edge give one
                // key; edge 5-2 becomes (2 << 32) | 5.
                keys[t * 3 + e] = a < b ? (long)a << 32 | b : (long)b << 32 | a;
                slots[t * 3 + e] = t * 3 + e;
            }
        });
        // Sorting keys carries slots along, grouping every occurrence of an edge into one run;
        // Array.Sort is not stable, so order inside a run is not fixed.
        Array.Sort(keys, slots);
        cancel.ThrowIfCancellationRequested();
        _neighbor = new int[total * 3]; Array.Fill(_neighbor, -1);
        for (int i = 0; i < keys.Length;)
        {
            int j = i + 1;
            while (j < keys.Length && keys[j] == keys[i]) j++;
            // Runs of one are boundary edges and keep -1; an edge whose two ends are the same
            // welded vertex is also left at -1.
            if (j - i >= 2 && keys[i] >> 32 != (keys[i] & 0xFFFFFFFFL))
                for (int k = i; k < j; k++) _neighbor[slots[k]] = slots[k + 1 < j ? k + 1 : i] / 3;
            i = j;
        }
        // CSR vertex → incident triangles for neighborhood queries.
        _vertexStart = new int[Positions.Length + 1];
        // Counts are stored at v + 1 so the running sum below turns them into start offsets; a
        // triangle that uses a vertex twice is listed twice under it.
        foreach (int v in _tri) _vertexStart[v + 1]++;
        for (int v = 0; v < Positions.Length; v++) _vertexStart[v + 1] += _vertexStart[v];
        _vertexTriangles = new int[_tri.Length]; var fill = (int[])_vertexStart.Clone();
        // fill is a copy of the starts used as a write cursor per vertex, leaving _vertexStart
        // intact.
        for (int k = 0; k < _tri.Length; k++) _vertexTriangles[fill[_tri[k]]++] = k / 3;
    }

    /// <summary>
    /// Returns welded vertex ids, indexes into Positions.
    /// </summary>
    public (int A, int B, int C) Triangle(int t) => (_tri[t * 3], _tri[t * 3 + 1], _tri[t * 3 + 2]);

    /// <summary>Maps a global triangle back to its chunk and chunk-local index.</summary>
    public (int Chunk, int Local) Locate(int triangle)
    {
        // If triangle is not a chunk start, ~s - 1 is the chunk whose start lies below it.
        int s = Array.BinarySearch(ChunkStart, triangle);
        if (s < 0) s = ~s - 1;
        while (s + 1 < ChunkStart.Length - 1 && ChunkStart[s + 1] <= triangle) s++;
        return (s, triangle - ChunkStart[s]);
    }

    /// <summary>Exact nearest allowed triangle by distance to its closed
    /// triangle (not just its vertices), searched in parallel.</summary>
    public int Nearest(Vector3 point, Func<int, bool>? allowed = null)
    {
        // An empty mesh returns -1, as does a mesh where no triangle passes allowed.
        int n = TriangleCount; if (n == 0) return -1;
        var best = (Distance: float.MaxValue, Index: -1);
        var gate = new object();
        Parallel.For(0, n, () => (Distance: float.MaxValue, Index: -1),
            (t, _, local) =>
            {
                float d = DistanceSquared(point, Positions[_tri[t * 3]], Positions[_tri[t * 3 + 1]], Positions[_tri[t * 3 + 2]]);
                // allowed runs only for triangles closer than the worker's current best, and on
                // several threads at once. The merge breaks ties toward the lower index.
                return d < local.Distance && (allowed is null || allowed(t)) ? (d, t) : local;
            },
            local => { lock (gate) if (local.Distance < best.Distance || (local.Distance == best.Distance && local.Index < best.Index)) best = local; });
        return best.Index;
    }

    /// <summary>Squared distance from point to a closed 3D triangle
    /// (Ericson's Voronoi region test).</summary>
    public static float DistanceSquared(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        var ab = b - a; var ac = c - a; var ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        // Each early return handles one Voronoi region: vertex A, B, C, edge AB, AC, BC, then the
        // interior. For p (0,0,1) over a (0,0,0), b (1,0,0), c (0,1,0), d1 = d2 = 0, so this
        // returns 1.
        if (d1 <= 0 && d2 <= 0) return ap.LengthSquared();
        var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return bp.LengthSquared();
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return (p - (a + ab * (d1 / (d1 - d3)))).LengthSquared();
        var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return cp.LengthSquared();
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return (p - (a + ac * (d2 / (d2 - d6)))).LengthSquared();
        float va = d3 * d6 - d5 * d4;
        if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            return (p - (b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6)))).LengthSquared();
        float denom = va + vb + vc;
        // A near-zero denominator means a degenerate triangle; distance to a is used instead of
        // dividing.
        if (MathF.Abs(denom) < 1e-30f) return ap.LengthSquared();
        float v = vb / denom, w = vc / denom;
        // v and w are the barycentric weights of the face point projected from p.
        return (p - (a + ab * v + ac * w)).LengthSquared();
    }

    /// <summary>Growth across welded adjacency.  cross, when supplied, gates
    /// each edge (from -> to).</summary>
    public bool[] Flood(int seed, Func<int, int, bool>? cross = null, Func<int, bool>? allowed = null)
    {
        var selected = new bool[TriangleCount];
        // An out-of-range or disallowed seed yields an all-false array.
        if (seed < 0 || seed >= TriangleCount || (allowed is not null && !allowed(seed))) return selected;
        // Triangles are marked when pushed, so each enters the stack at most once.
        var stack = new Stack<int>(); selected[seed] = true; stack.Push(seed);
        while (stack.Count > 0)
        {
            int t = stack.Pop();
            for (int e = 0; e < 3; e++)
            {
                int next = _neighbor[t * 3 + e];
                if (next < 0 || selected[next]) continue;
                if (allowed is not null && !allowed(next)) continue;
                // cross receives the triangle being expanded first; a shared-edge ring is walked
                // one link at a time.
                if (cross is not null && !cross(t, next)) continue;
                selected[next] = true; stack.Push(next);
            }
        }
        return selected;
    }

    /// <summary>Everything reachable from the seed across welded adjacency.</summary>
    public bool[] Connected(int seed, Func<int, bool>? allowed = null) => Flood(seed, null, allowed);

    /// <summary>Growth that stops at edges where neighbouring normals turn by
    /// more than the angle.</summary>
    public bool[] UntilSuddenChange(int seed, double maxAngleDegrees, Func<int, bool>? allowed = null)
    {
        // Converts the angle to a cosine limit: 0° accepts only parallel normals, 90° gives 0,
        // 180° accepts all. A zero normal passes only when the angle is at least 90°.
        float limit = MathF.Cos((float)(Math.Clamp(maxAngleDegrees, 0, 180) * Math.PI / 180));
        return Flood(seed, (from, to) => Vector3.Dot(Normals[from], Normals[to]) >= limit, allowed);
    }

    public bool[] SimilarNormal(int seed, double maxAngleDegrees, Func<int, bool>? allowed = null)
    {
        if (seed < 0 || seed >= TriangleCount) return new bool[TriangleCount];
        float limit = MathF.Cos((float)(Math.Clamp(maxAngleDegrees, 0, 180) * Math.PI / 180)); var reference = Normals[seed];
        // Unlike UntilSuddenChange, every triangle is compared to the seed's normal, so gradual
        // bends stop once their total turn exceeds the angle.
        return Flood(seed, (_, to) => Vector3.Dot(reference, Normals[to]) >= limit, allowed);
    }

    public bool[] SimilarCurvature(int seed, double tolerance, Func<int, bool>? allowed = null)
    {
        if (seed < 0 || seed >= TriangleCount) return new bool[TriangleCount];
        var curvature = Curvature(); float reference = curvature[seed];
        // A floor for flat seeds: with MeanEdge 0.5 it is 0.02, so a seed curvature of 0 still
        // gets a nonzero band.
        float scale = MeanEdge > 0 ? 1f / (100f * MeanEdge) : 1e-6f;
        // Tolerance maps to a factor from 0.05 to 2.05; a reference of 0.2 at tolerance 0.5 gives
        // 1.05 * 0.2 = 0.21, accepting values from -0.01 to 0.41.
        float limit = (float)(0.05 + 2 * Math.Clamp(tolerance, 0, 1)) * Math.Max(Math.Abs(reference), scale);
        return Flood(seed, (_, to) => Math.Abs(curvature[to] - reference) <= limit, allowed);
    }

    /// <summary>Normal-variation measure per triangle (max angle to its
    /// neighbours divided by centroid distance, smoothed once).</summary>
    public float[] Curvature()
    {
        if (_curvature is not null) return _curvature;
        int n = TriangleCount; var raw = new float[n];
        Parallel.For(0, n, t =>
        {
            float best = 0; int count = 0;
            for (int e = 0; e < 3; e++)
            {
                int a = _neighbor[t * 3 + e]; if (a < 0) continue;
                // Neighbours with coincident centroids are skipped to avoid dividing by zero.
                float gap = (Centroids[a] - Centroids[t]).Length(); if (gap < 1e-12f) continue;
                // The clamp keeps rounding past ±1 from making Acos return NaN; a 90° turn across
                // a centroid gap of 0.5 gives about 3.14.
                float angle = MathF.Acos(Math.Clamp(Vector3.Dot(Normals[t], Normals[a]), -1, 1));
                best = Math.Max(best, angle / gap); count++;
            }
            raw[t] = count > 0 ? best : 0;
        });
        var smooth = new float[n];
        Parallel.For(0, n, t =>
        {
            float sum = raw[t]; int count = 1;
            for (int e = 0; e < 3; e++) { int a = _neighbor[t * 3 + e]; if (a >= 0) { sum += raw[a]; count++; } }
            // Averages the triangle with its existing neighbours, dividing by one to four.
            smooth[t] = sum / count;
        });
        return _curvature = smooth;
    }

    /// <summary>Triangles whose measure per unit length exceeds 1/radius.</summary>
    public bool[] HighCurvature(double radius, Func<int, bool>? allowed = null)
    {
        var curvature = Curvature();
        // A radius of 2 gives a limit of 0.5; a radius of zero or less selects nothing.
        float limit = radius > 0 ? (float)(1 / radius) : float.MaxValue;
        var selected = new bool[TriangleCount];
        Parallel.For(0, selected.Length, t => selected[t] = curvature[t] > limit && (allowed is null || allowed(t)));
        return selected;
    }

    public bool[] Boundary(Func<int, bool>? allowed = null)
    {
        var selected = new bool[TriangleCount];
        // A triangle counts if any edge has no neighbour, which includes the degenerate edges left
        // at -1.
        Parallel.For(0, selected.Length, t => selected[t] = (_neighbor[t * 3] < 0 || _neighbor[t * 3 + 1] < 0 || _neighbor[t * 3 + 2] < 0) && (allowed is null || allowed(t)));
        return selected;
    }

    /// <summary>The welded patch each triangle lies in, plus each patch's
    /// triangle count.</summary>
    public (int[] Patch, int[] Sizes) Patches()
    {
        var patch = new int[TriangleCount]; Array.Fill(patch, -1);
        var sizes = new List<int>(); var stack = new Stack<int>();
        for (int seed = 0; seed < patch.Length; seed++)
        {
            if (patch[seed] >= 0) continue;
            // Patch ids follow the lowest triangle index in each patch, and sizes[id] counts its
            // triangles.
            int id = sizes.Count, size = 0; patch[seed] = id; stack.Push(seed);
            while (stack.Count > 0)
            {
                int t = stack.Pop(); size++;
                for (int e = 0; e < 3; e++)
                {
                    int a = _neighbor[t * 3 + e];
                    if (a >= 0 && patch[a] < 0) { patch[a] = id; stack.Push(a); }
                }
            }
            sizes.Add(size);
        }
        return (patch, sizes.ToArray());
    }

    /// <summary>Triangles in welded patches whose triangle count is below
    /// percent of the largest patch -- isolated leftover islands.</summary>
    public bool[] IsolatedPatches(double thresholdPercent)
    {
        var (patch, sizes) = Patches(); var selected = new bool[TriangleCount];
        if (sizes.Length < 2 || thresholdPercent <= 0) return selected;
        // The strict comparison keeps the first patch among equal largest ones.
        int largest = 0; for (int i = 1; i < sizes.Length; i++) if (sizes[i] > sizes[largest]) largest = i;
        double limit = sizes[largest] * Math.Min(thresholdPercent, 100) / 100.0;
        // With sizes [100, 8, 30] and 10%, the limit is 10, so only patch 1 is selected; at 100%
        // or more, every triangle outside the largest patch is selected.
        Parallel.For(0, selected.Length, t => selected[t] = patch[t] != largest && (thresholdPercent >= 100 || sizes[patch[t]] < limit));
        return selected;
    }

    public bool[] Grow(bool[] selected, Func<int, bool>? allowed = null)
    {
        var touched = new bool[Positions.Length];
        // Growth spreads through shared vertices, not only shared edges, so corner-touching
        // triangles join too.
        for (int t = 0; t < selected.Length; t++) if (selected[t]) touched[_tri[t * 3]] = touched[_tri[t * 3 + 1]] = touched[_tri[t * 3 + 2]] = true;
        var grown = new bool[selected.Length];
        // Triangles that were already selected stay selected whatever allowed says.
        Parallel.For(0, grown.Length, t => grown[t] = selected[t] || ((touched[_tri[t * 3]] || touched[_tri[t * 3 + 1]] || touched[_tri[t * 3 + 2]]) && (allowed is null || allowed(t))));
        return grown;
    }

    public bool[] Shrink(bool[] selected)
    {
        var touched = new bool[Positions.Length];
        // Any vertex used by an unselected triangle disqualifies every selected triangle that uses
        // it.
        for (int t = 0; t < selected.Length; t++) if (!selected[t]) touched[_tri[t * 3]] = touched[_tri[t * 3 + 1]] = touched[_tri[t * 3 + 2]] = true;
        var shrunk = new bool[selected.Length];
        Parallel.For(0, shrunk.Length, t => shrunk[t] = selected[t] && !touched[_tri[t * 3]] && !touched[_tri[t * 3 + 1]] && !touched[_tri[t * 3 + 2]]);
        return shrunk;
    }

    /// <summary>Distinct vertices used by the selected triangles.</summary>
    public List<Vector3> SelectedVertices(bool[] selected)
    {
        var used = new bool[Positions.Length];
        for (int t = 0; t < selected.Length; t++)
            if (selected[t]) used[_tri[t * 3]] = used[_tri[t * 3 + 1]] = used[_tri[t * 3 + 2]] = true;
        var points = new List<Vector3>();
        // Points come out in welded-id order, each once.
        for (int i = 0; i < used.Length; i++) if (used[i]) points.Add(Positions[i]);
        return points;
    }
}

/// <summary>A two-dimensional selection region over the rendered screen: a
/// rectangle, closed polygon or swept brush rasterized into a per-pixel mask
/// so hit tests become a single lookup.</summary>
public sealed class ScreenMask
{
    private readonly bool[] _inside;

    public ScreenMask(int width, int height)
    {
        // Dimensions below 1 are raised to 1 so indexing stays valid.
        _inside = new bool[Math.Max(1, width) * Math.Max(1, height)];
        Width = Math.Max(1, width); Height = Math.Max(1, height);
        // Inverted bounds make IsEmpty true until SetRow covers a pixel.
        Bounds = (int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Pixel extent of every covered pixel; empty when the bounds'
    /// left edge passes the right edge.</summary>
    public (int X0, int Y0, int X1, int Y1) Bounds { get; private set; }
    public bool IsEmpty => Bounds.X0 > Bounds.X1;

    public bool Contains(float x, float y)
    {
        // Pixel (px, py) covers [px, px + 1) on each axis, so negative coordinates floor outside
        // the mask.
        int px = (int)MathF.Floor(x), py = (int)MathF.Floor(y);
        return px >= 0 && py >= 0 && px < Width && py < Height && _inside[py * Width + px];
    }

    /// <summary>
    /// Scans every pixel on each call.
    /// </summary>
    public int Count => _inside.Count(b => b);

    private void SetRow(int y, int x0, int x1)
    {
        if (y < 0 || y >= Height) return;
        // Clips the inclusive span to the mask; Bounds therefore tracks only pixels that were
        // actually set.
        x0 = Math.Max(0, x0); x1 = Math.Min(Width - 1, x1);
        if (x0 > x1) return;
        Array.Fill(_inside, true, y * Width + x0, x1 - x0 + 1);
        Bounds = (Math.Min(Bounds.X0, x0), Math.Min(Bounds.Y0, y), Math.Max(Bounds.X1, x1), Math.Max(Bounds.Y1, y));
    }

    /// <summary>A rectangle covering every pixel between the two corners.</summary>
    public static ScreenMask Rectangle(int width, int height, float x0, float y0, float x1, float y1)
    {
        var mask = new ScreenMask(width, height);
        // Corners (2.7, 1.2) and (5.1, 3.9) cover columns 2 to 5 and rows 1 to 3 inclusive.
        int left = (int)MathF.Floor(Math.Min(x0, x1)), right = (int)MathF.Floor(Math.Max(x0, x1));
        int topRow = (int)MathF.Floor(Math.Min(y0, y1)), bottomRow = (int)MathF.Floor(Math.Max(y0, y1));
        for (int y = Math.Max(0, topRow); y <= Math.Min(mask.Height - 1, bottomRow); y++) mask.SetRow(y, left, right);
        return mask;
    }

    /// <summary>A polygon filled by scanline: on each row, pixel centers
    /// between pairs of sorted edge crossings are covered.</summary>
    public static ScreenMask Polygon(int width, int height, IReadOnlyList<Vector2> points)
    {
        var mask = new ScreenMask(width, height);
        if (points.Count < 3) return mask;
        float topEdge = points.Min(p => p.Y), bottomEdge = points.Max(p => p.Y);
        var crossings = new List<float>();
        for (int y = Math.Max(0, (int)MathF.Floor(topEdge)); y <= Math.Min(mask.Height - 1, (int)MathF.Floor(bottomEdge)); y++)
        {
            // Each row is sampled at its pixel centre height.
            float sample = y + 0.5f; crossings.Clear();
            for (int e = 0; e < points.Count; e++)
            {
                var a = points[e]; var b = points[(e + 1) % points.Count];
                // The half-open test counts a vertex lying on the sample line once and skips
                // horizontal edges, so the division never sees b.Y == a.Y.
                if (a.Y <= sample != b.Y <= sample) crossings.Add(a.X + (sample - a.Y) / (b.Y - a.Y) * (b.X - a.X));
            }
            // Pairing sorted crossings applies the even-odd rule, so self-overlapping loops leave
            // holes.
            crossings.Sort();
            // Full interior segments (between crossing pairs).
            for (int i = 0; i + 1 < crossings.Count; i += 2)
                mask.SetRow(y, (int)MathF.Ceiling(crossings[i] - 0.5f), (int)MathF.Floor(crossings[i + 1] - 0.5f));
        }
        return mask;
    }

    /// <summary>
    /// A swept pen stroke of the given width: a disc is stamped at the first
    /// point and at evenly spaced steps (at most half the radius, at least one
    /// pixel apart) along each segment between consecutive points, so fast
    /// pointer movement still leaves a continuous trail.
    /// </summary>
    public static ScreenMask Stroke(int width, int height,
        IReadOnlyList<Vector2> points, float brushWidth)
    {
        var mask = new ScreenMask(width, height);
        if (points.Count == 0) return mask;
        // The 0.5 floor keeps a zero or negative brush width from stamping nothing.
        float radius = Math.Max(0.5f, brushWidth / 2f);
        // Disc: rasterize the horizontal span of the circle on every row it
        // crosses (half-width sqrt(radius^2-dy^2)).
        void Disc(Vector2 c)
        {
            for (int y = (int)MathF.Floor(c.Y - radius); y <= (int)MathF.Ceiling(c.Y + radius); y++)
            {
                float dy = y + 0.5f - c.Y, half = radius * radius - dy * dy;
                if (half < 0) continue;
                half = MathF.Sqrt(half);
                // Covers pixels whose centres lie within radius of c, using the same centre rule
                // as Polygon.
                mask.SetRow(y, (int)MathF.Ceiling(c.X - half - 0.5f), (int)MathF.Floor(c.X + half - 0.5f));
            }
        }
        Disc(points[0]);
        for (int i = 1; i < points.Count; i++)
        {
            var a = points[i - 1]; var b = points[i];
            float length = (b - a).Length();
            // Spacing is max(1, radius / 2); radius 4 over a length-7 segment gives ceil(3.5) = 4
            // stamps.
            int steps = Math.Max(1, (int)MathF.Ceiling(length / Math.Max(1f, radius * 0.5f)));
            // s starts at 1 because point a was stamped by the previous segment or the first Disc
            // call.
            for (int s = 1; s <= steps; s++) Disc(Vector2.Lerp(a, b, s / (float)steps));
        }
        return mask;
    }
}
