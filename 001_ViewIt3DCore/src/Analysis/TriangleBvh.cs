using System;
using System.Collections.Generic;
using System.Numerics;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// A static triangle BVH: build once over the whole mesh, then answer nearest-point
/// and sign queries for millions of query points out of it.
/// </summary>
/// <remarks>
/// <para>
/// A BVH prunes: any box whose distance already exceeds the best candidate is dismissed
/// without ever touching its triangles, and that is decided by three comparisons.
/// </para>
/// <para>
/// Everything is raw arrays. The hot path is flat structs and flat arrays.
/// </para>
/// </remarks>
public sealed class TriangleBvh
{
    /// <summary>
    /// Leaves hold at most four triangles. The median fallback in Build relies on ranges above this
    /// size splitting into two non-empty halves.
    /// </summary>
    private const int LeafSize = 4;

    private readonly Vector3[] _a;
    private readonly Vector3[] _b;
    private readonly Vector3[] _c;
    private readonly Vector3[] _normal;
    private readonly int[] _source;       // index of the triangle in the original mesh
    private readonly Node[] _nodes;

    public int TriangleCount => _a.Length;

    /// <summary>
    /// Build over a shared-vertex mesh. Zero-area triangles are dropped: they cannot be
    /// stood on nor hit by a ray, they only cost probes, and they produce NaN normals.
    /// </summary>
    public TriangleBvh(ReadOnlySpan<float> positions, ReadOnlySpan<uint> indices)
    {
        // A trailing incomplete index triple is ignored by the integer division.
        var count = indices.Length / 3;

        var a = new Vector3[count];
        var b = new Vector3[count];
        var c = new Vector3[count];
        var sourced = new int[count];

        var kept = 0;
        for (var t = 0; t < count; t++)
        {
            var va = Load(positions, indices[t * 3 + 0]);
            var vb = Load(positions, indices[t * 3 + 1]);
            var vc = Load(positions, indices[t * 3 + 2]);
            // Only exactly zero cross products are dropped and slivers stay, so every kept
            // triangle has a nonzero cross product to normalise below.
            if (Vector3.Cross(vb - va, vc - va).LengthSquared() == 0) continue;
            // The original triangle index is kept so queries can report it after compaction.
            a[kept] = va; b[kept] = vb; c[kept] = vc; sourced[kept] = t;
            kept++;
        }
        // sourced keeps its full length; only its first kept entries are read.
        Array.Resize(ref a, kept);
        Array.Resize(ref b, kept);
        Array.Resize(ref c, kept);

        // Build over an index permutation so the node arrays stay contiguous per leaf.
        var order = new int[kept];
        var centers = new Vector3[kept];
        for (var t = 0; t < kept; t++)
        {
            order[t] = t;
            centers[t] = (a[t] + b[t] + c[t]) / 3f;
        }

        // Capacity is an estimate of about two nodes per leaf-sized group, with at least one.
        var nodes = new List<Node>(Math.Max(1, kept / LeafSize * 2));
        // With no triangles there are no nodes, and every query returns at its empty-tree check.
        if (kept > 0) Build(nodes, order, centers, a, b, c, 0, kept);
        _nodes = nodes.ToArray();

        // Re-pack triangles in leaf order so a leaf reads contiguous memory.
        _a = new Vector3[kept];
        _b = new Vector3[kept];
        _c = new Vector3[kept];
        _normal = new Vector3[kept];
        _source = new int[kept];
        for (var s = 0; s < kept; s++)
        {
            // Slot s receives compacted triangle order[s]. Node Start/Count ranges index these new
            // slots.
            var o = order[s];
            _source[s] = sourced[o];
            _a[s] = a[o];
            _b[s] = b[o];
            _c[s] = c[o];
            _normal[s] = Vector3.Normalize(Vector3.Cross(b[o] - a[o], c[o] - a[o]));
        }
    }

    /// <summary>
    /// Vertex i occupies floats 3i to 3i+2.
    /// </summary>
    private static Vector3 Load(ReadOnlySpan<float> p, uint i) => new(p[(int)i * 3], p[(int)i * 3 + 1], p[(int)i * 3 + 2]);

    /// <summary>Top-down build: split on the longest axis at the centroid midpoint.</summary>
    private static int Build(List<Node> nodes, int[] order, Vector3[] centers,
        Vector3[] a, Vector3[] b, Vector3[] c, int start, int count)
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        var cmin = new Vector3(float.MaxValue);
        var cmax = new Vector3(float.MinValue);
        for (var s = start; s < start + count; s++)
        {
            var t = order[s];
            min = Vector3.Min(min, Vector3.Min(a[t], Vector3.Min(b[t], c[t])));
            max = Vector3.Max(max, Vector3.Max(a[t], Vector3.Max(b[t], c[t])));
            cmin = Vector3.Min(cmin, centers[t]);
            cmax = Vector3.Max(cmax, centers[t]);
        }

        // The parent is added before its children, so the root is always node 0. Left and Right
        // are patched in after recursion.
        var index = nodes.Count;
        nodes.Add(new Node { Min = min, Max = max, Start = start, Count = count, Left = -1, Right = -1 });

        if (count <= LeafSize) return index;

        // Split on the axis with the wider centroid spread.
        var extent = cmax - cmin;
        var axis = extent.X >= extent.Y && extent.X >= extent.Z ? 0 : extent.Y >= extent.Z ? 1 : 2;
        var mid = axis == 0 ? (cmin.X + cmax.X) / 2f : axis == 1 ? (cmin.Y + cmax.Y) / 2f : (cmin.Z + cmax.Z) / 2f;

        // Partition around the midpoint of the extent.
        var lo = start;
        var hi = start + count - 1;
        while (lo <= hi)
        {
            var center = centers[order[lo]];
            var v = axis == 0 ? center.X : axis == 1 ? center.Y : center.Z;
            // On a swap lo stays put, so the element brought in from hi is tested on the next
            // pass.
            if (v < mid) lo++;
            else (order[lo], order[hi]) = (order[hi--], order[lo]);
        }

        var left = lo - start;
        // If every centroid falls on one side, as with identical centroids, recursing would repeat
        // the same range forever.
        if (left == 0 || left == count)
        {
            // Degenerate spread: fall back to an object-median split on a sorted run.
            System.Array.Sort(order, start, count, Comparer<int>.Create((x, y) =>
            {
                var vx = axis == 0 ? centers[x].X : axis == 1 ? centers[x].Y : centers[x].Z;
                var vy = axis == 0 ? centers[y].X : axis == 1 ? centers[y].Y : centers[y].Z;
                return vx.CompareTo(vy);
            }));
            // count is above LeafSize here, so both halves get at least two triangles. For
            // example, 5 splits into 2 and 3.
            left = count / 2;
        }

        var l = Build(nodes, order, centers, a, b, c, start, left);
        var r = Build(nodes, order, centers, a, b, c, start + left, count - left);

        var node = nodes[index];
        node.Left = l;
        node.Right = r;
        // Inner nodes carry Count 0. Leaves are recognised by Left < 0.
        node.Count = 0;
        nodes[index] = node;
        return index;
    }

    /// <summary>
    /// March along a ray and report whether anything is closer than max distance.
    /// Iterative with an explicit stack and early exit — no allocation.
    /// </summary>
    public bool Occluded(Vector3 origin, Vector3 direction, float maxDistance)
        => Trace(origin, direction, maxDistance, anyHit: true, out _, out _);

    /// <summary>Distance and front/back of the nearest hit along a ray, or false if none.</summary>
    public bool FirstHit(Vector3 origin, Vector3 direction, float maxDistance,
        out float distance, out bool front)
        => Trace(origin, direction, maxDistance, anyHit: false, out distance, out front);

    private bool Trace(Vector3 origin, Vector3 direction, float maxDistance,
        bool anyHit, out float distance, out bool front)
    {
        distance = maxDistance;
        front = false;
        if (_nodes.Length == 0) return false;

        // A zero direction component gives an infinite inverse. The slab products can then be
        // infinite or NaN, and a NaN rejects the node.
        var inv = Vector3.One / direction;
        var found = false;

        Span<int> stack = stackalloc int[256];
        var top = 0;
        stack[top++] = 0;

        while (top > 0)
        {
            ref readonly var node = ref _nodes[stack[--top]];

            // Slab test against the current best distance, not the ray end: once a hit is
            // found everything farther than it is dead weight.
            var t0 = (node.Min - origin) * inv;
            var t1 = (node.Max - origin) * inv;
            var tn = Vector3.Min(t0, t1);
            var tx = Vector3.Max(t0, t1);
            // Clamping near at 0 culls boxes lying wholly behind the origin.
            var near = Math.Max(Math.Max(tn.X, tn.Y), Math.Max(tn.Z, 0));
            var far = Math.Min(Math.Min(tx.X, tx.Y), Math.Min(tx.Z, distance));
            if (float.IsNaN(near) || float.IsNaN(far) || near > far) continue;

            if (node.Left >= 0)
            {
                // Children are pushed unordered, so FirstHit keeps testing leaves until the stack
                // empties.
                stack[top++] = node.Left;
                stack[top++] = node.Right;
                continue;
            }

            for (var t = node.Start; t < node.Start + node.Count; t++)
            {
                var e1 = _b[t] - _a[t];
                var e2 = _c[t] - _a[t];
                var h = Vector3.Cross(direction, e2);
                var det = Vector3.Dot(e1, h);
                // det is the triple product of the direction and both edges. A magnitude below
                // 1e-12 is treated as a ray parallel to the plane.
                if (MathF.Abs(det) < 1e-12f) continue;

                var inv_det = 1f / det;
                var s = origin - _a[t];
                var u = inv_det * Vector3.Dot(s, h);
                // u and v are the barycentric weights of b and c. Edges and vertices count as
                // hits.
                if (u is < 0 or > 1) continue;

                var q = Vector3.Cross(s, e1);
                var v = inv_det * Vector3.Dot(direction, q);
                if (v < 0 || u + v > 1) continue;

                var d = inv_det * Vector3.Dot(e2, q);
                // d is measured in multiples of the direction's length, and so is maxDistance.
                // With a direction of length 2, d = 3 is 6 units. A negative d is behind the
                // origin.
                if (d < 0 || d > distance) continue;

                distance = d;
                // det > 0 when the direction points against the face normal, so the ray meets the
                // side the normal faces.
                front = det > 0;
                found = true;
                // With anyHit the first hit in range is returned, not the nearest.
                if (anyHit) return true;
            }
        }
        return found;
    }

    // ------------------------------------------------------------------ nearest

    /// <summary>Closest point and normal within maxDistance, or false.</summary>
    public bool Closest(Vector3 p, float maxDistance, out Vector3 closest, out Vector3 normal, out float distance)
    {
        var source = ClosestTriangle(p, maxDistance, out closest, out normal, out distance);
        return source >= 0;
    }

    /// <summary>
    /// Closest point and the index (into the original mesh) of the triangle it lies on.
    /// <see cref="Closest"/> keeps the normal and distance for callers that colour or
    /// measure; <see cref="SignedDistance(Vector3, float)"/> reduces it to a value.
    /// Returns -1 when nothing is within <paramref name="maxDistance"/>.
    /// </summary>
    public int ClosestTriangle(Vector3 p, float maxDistance, out Vector3 closest, out float distance)
        => ClosestTriangle(p, maxDistance, out closest, out _, out distance);

    private int ClosestTriangle(Vector3 p, float maxDistance,
        out Vector3 closest, out Vector3 normal, out float distance)
    {
        closest = default;
        normal = default;
        distance = maxDistance;
        // Any NaN or infinite coordinate makes the sum non-finite, so such points return -1
        // without walking the tree.
        if (_nodes.Length == 0 || !float.IsFinite(p.X + p.Y + p.Z)) return -1;

        // Best-first by comparing on squared distance: no MathF.Sqrt in the hot loop.
        var best = maxDistance * maxDistance;
        var bestT = -1;

        Span<int> stack = stackalloc int[256];
        var top = 0;
        stack[top++] = 0;

        while (top > 0)
        {
            ref readonly var node = ref _nodes[stack[--top]];

            // Distance from p to the node box.
            if (BoxDistanceSquared(p, node.Min, node.Max) >= best) continue;

            if (node.Left < 0)
            {
                for (var t = node.Start; t < node.Start + node.Count; t++)
                {
                    var q = ClosestOnTriangle(p, _a[t], _b[t], _c[t]);
                    var d2 = Vector3.DistanceSquared(p, q);
                    // Negated so that a NaN distance is skipped as well.
                    if (!(d2 < best)) continue;
                    best = d2;
                    bestT = t;
                    closest = q;
                }
                continue;
            }

            // Visit the nearer child first so `best` shrinks fast and the far one is
            // then often rejected at the top of the loop. Push far then near.
            ref readonly var l = ref _nodes[node.Left];
            ref readonly var rr = ref _nodes[node.Right];
            var dl = BoxDistanceSquared(p, l.Min, l.Max);
            var dr = BoxDistanceSquared(p, rr.Min, rr.Max);
            if (top + 2 > stack.Length) continue;
            if (dl < dr)
            {
                stack[top++] = node.Right;
                stack[top++] = node.Left;
            }
            else
            {
                stack[top++] = node.Left;
                stack[top++] = node.Right;
            }
        }

        // The only square root is taken here, once per query.
        if (bestT < 0) return -1;
        normal = _normal[bestT];
        distance = MathF.Sqrt(best);
        // This is the original mesh index, not the packed slot.
        return _source[bestT];
    }

    /// <summary>
    /// Nearest surface point for <paramref name="p"/>, signed by which side of the
    /// surface the point is on. Positive outside (along the face normal), negative
    /// inside. Returns NaN when nothing is within <paramref name="maxDistance"/>.
    /// </summary>
    public float SignedDistance(Vector3 p, float maxDistance)
    {
        if (!Closest(p, maxDistance, out var q, out var normal, out var d)) return float.NaN;
        // A point exactly on the surface counts as outside. p = q + 0.5·normal gives +0.5, and q −
        // 0.5·normal gives −0.5.
        return Vector3.Dot(p - q, normal) >= 0f ? d : -d;
    }

    private static float BoxDistanceSquared(Vector3 p, Vector3 min, Vector3 max)
    {
        // The two lower bounds: inside the box both are negative on every axis, and
        // taking max with zero pins the result there.
        var d = Vector3.Max(Vector3.Max(min - p, p - max), Vector3.Zero);
        return d.LengthSquared();
    }

    /// <summary>Ericson's closest point on a triangle.</summary>
    public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;

        var d1 = Vector3.Dot(ab, ap);
        var d2 = Vector3.Dot(ac, ap);
        // Vertex regions are tested first, and each return skips the edge and face work that
        // follows.
        if (d1 <= 0 && d2 <= 0) return a;

        var bp = p - b;
        var d3 = Vector3.Dot(ab, bp);
        var d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;

        var vc = d1 * d4 - d3 * d2;
        // On edge ab the signs checked keep d1/(d1−d3) within [0, 1].
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));

        var cp = p - c;
        var d5 = Vector3.Dot(ab, cp);
        var d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;

        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));

        var va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));

        // In the face interior, vb and vc divided by the sum of all three are the weights of b and
        // c.
        var denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    /// <summary>
    /// For a leaf, Start and Count index the packed triangle arrays. For an inner node, Left and
    /// Right are node indices.
    /// </summary>
    private struct Node
    {
        public Vector3 Min;
        public Vector3 Max;
        public int Left;
        public int Right;
        public int Start;
        public int Count;
    }
}
