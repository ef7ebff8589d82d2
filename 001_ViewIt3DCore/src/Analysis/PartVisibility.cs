/*
 * Measures, for each part of a model, how many surface samples can be seen from outside and, when
 * inside is set, from open spots within the model. All part meshes are merged into one vertex and
 * index buffer for a TriangleBvh. Samples are then scattered over each part by area and tested
 * against a fixed fan of scan directions, which marks them as direct. With inside set, grid
 * viewpoints are filtered by probe rays, and only samples still unseen are tested against their
 * nearest viewpoints, which marks them as indirect. Both parallel passes share the seen array, so
 * the indirect pass must run after the direct one.
 */
using System.Numerics;

namespace ViewIt3D.Core.Analysis;

public static class PartVisibility
{
    /// <summary>
    /// One sample: its part index, a point lifted off the surface along the normal, and the unit
    /// normal of the triangle it came from.
    /// </summary>
    private readonly record struct Sample(int Part, Vector3 Point, Vector3 Normal);

    /// <summary>
    /// Samples per part are clamped to the range from MinSamples to MaxSamples, whatever the part's
    /// area.
    /// </summary>
    private const int MaxSamples = 256;
    private const int MinSamples = 16;
    private const int ProbeDirections = 256;
    private const int NearestViewpoints = 64;
    /// <summary>
    /// This is a fraction of ProbeDirections: 0.01 of 256 is 2.56, so at least 3 of the 256 rays
    /// must escape.
    /// </summary>
    private const float MinEscape = 0.01f;

    public static PartVisibilityResult[] Compute(IReadOnlyList<PartMesh> meshes, int partCount, bool inside, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        // Positions hold x, y, z triples, so a mesh's vertex count is its array length over three.
        int vertexCount = meshes.Sum(m => m.Positions.Length / 3);
        int indexCount = meshes.Sum(m => m.Indices.Length);
        var positions = new float[vertexCount * 3];
        var indices = new uint[indexCount];
        int vertex = 0;
        int triangle = 0;
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var m in meshes)
        {
            Array.Copy(m.Positions, 0, positions, vertex * 3, m.Positions.Length);
            // Each mesh's indices are shifted by the number of vertices copied before it: after a
            // 100-vertex mesh, the next mesh's index 0 becomes 100.
            for (int i = 0; i < m.Indices.Length; i++) indices[triangle + i] = m.Indices[i] + (uint)vertex;
            for (int i = 0; i < m.Positions.Length; i += 3)
            {
                var p = new Vector3(m.Positions[i], m.Positions[i + 1], m.Positions[i + 2]);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            vertex += m.Positions.Length / 3;
            triangle += m.Indices.Length;
        }

        var results = new PartVisibilityResult[partCount];
        // With no triangles there is nothing to hit, so the array is returned without its entries
        // being filled.
        if (indexCount == 0) return results;
        var bvh = new TriangleBvh(positions, indices);
        cancel.ThrowIfCancellationRequested();
        progress?.Report(0.1);
        float diagonal = (max - min).Length();
        // The lift keeps ray origins off the triangle they were sampled from, with a floor of
        // 0.05: a diagonal of 100000 gives 0.2.
        float lift = MathF.Max(0.05f, diagonal * 0.000002f);
        // Twice the diagonal is longer than any path inside the bounding box.
        float far = diagonal * 2f;
        // The sample spacing is a thousandth of the diagonal, so a diagonal of 1000 gives spacing
        // 1.
        var samples = CreateSamples(meshes, partCount, diagonal / 1000f, lift);
        var views = ScanDirections();
        // 0 means unseen, 1 seen along a scan direction, 2 seen only from an inner viewpoint.
        var seen = new byte[samples.Length];
        int done = 0;
        Parallel.For(0, samples.Length,
            new ParallelOptions { CancellationToken = cancel },
            i =>
            {
                ref var sample = ref samples[i];
                foreach (var view in views)
                {
                    // Back-faces and faces edge-on to the scan are not seen.
                    if (Vector3.Dot(sample.Normal, view) > 0.02f && !bvh.Occluded(sample.Point, view, far))
                    {
                        seen[i] = 1;
                        break;
                    }
                }
                int completed = Interlocked.Increment(ref done);
                // Progress is reported every 4096 samples in the range 0.1 to 0.6: 8192 of 16384
                // gives 0.35. Reports from parallel threads may arrive out of order.
                if (completed % 4096 == 0)
                    progress?.Report(0.1 + 0.5 * completed / samples.Length);
            });

        if (inside)
        {
            // The viewpoint grid is much coarser than the sample spacing, at a fortieth of the
            // diagonal.
            var viewpoints = FindViewpoints(bvh, min, max, diagonal / 40f, cancel);
            progress?.Report(0.7);
            if (viewpoints.Length > 0)
            {
                done = 0;
                Parallel.For(0, samples.Length,
                    new ParallelOptions { CancellationToken = cancel },
                    i =>
                    {
                        int completed = Interlocked.Increment(ref done);
                        if (completed % 4096 == 0)
                            progress?.Report(0.7 + 0.3 * completed / samples.Length);
                        // The counter is advanced before this early return, so samples already
                        // seen directly still count toward progress.
                        if (seen[i] != 0) return;
                        ref var sample = ref samples[i];
                        if (SeenFromViewpoint(bvh, viewpoints, sample.Point, sample.Normal))
                            seen[i] = 2;
                    });
            }
        }

        var total = new int[partCount];
        var direct = new int[partCount];
        var indirect = new int[partCount];
        for (int i = 0; i < samples.Length; i++)
        {
            // Part is always in range, because CreateSamples drops meshes whose part lies outside
            // 0 to partCount.
            int part = samples[i].Part;
            total[part]++;
            if (seen[i] == 1) direct[part]++;
            else if (seen[i] == 2) indirect[part]++;
        }
        for (int part = 0; part < partCount; part++)
            results[part] = new PartVisibilityResult(total[part], direct[part], indirect[part]);
        progress?.Report(1);
        return results;
    }

    // Whether one of the nearest pocket viewpoints has a clear line to the sample.
    internal static bool SeenFromViewpoint(TriangleBvh bvh, Vector3[] viewpoints, Vector3 point, Vector3 normal)
    {
        // Keep only the nearest few, by insertion, for this sample alone.
        Span<int> nearest = stackalloc int[NearestViewpoints];
        Span<float> distances = stackalloc float[NearestViewpoints];
        int count = 0;
        for (int v = 0; v < viewpoints.Length; v++)
        {
            float distance = Vector3.DistanceSquared(viewpoints[v], point);
            // Once the buffer is full, a viewpoint no closer than the current farthest kept one is
            // skipped.
            if (count == NearestViewpoints && distance >= distances[count - 1]) continue;
            // While the buffer has room the new entry is appended; otherwise it overwrites the
            // farthest slot before moving up.
            int slot = count < NearestViewpoints ? count++ : count - 1;
            int j = slot;
            // Insertion sort keeps distances ascending: inserting 4 into 1, 3, 9 shifts 9 up and
            // gives 1, 3, 4, 9.
            while (j > 0 && distances[j - 1] > distance)
            {
                distances[j] = distances[j - 1];
                nearest[j] = nearest[j - 1];
                j--;
            }
            distances[j] = distance;
            nearest[j] = v;
        }
        for (int n = 0; n < count; n++)
        {
            var delta = viewpoints[nearest[n]] - point;
            float length = delta.Length();
            // A viewpoint almost on the sample gives no usable direction and would divide by a
            // near-zero length.
            if (length < 0.001f) continue;
            var dir = delta / length;
            // The ray is cut off at the viewpoint's distance, so surfaces lying beyond the
            // viewpoint do not block it.
            if (Vector3.Dot(normal, dir) > 0.02f && !bvh.Occluded(point, dir, length))
                return true;
        }
        return false;
    }

    // Sample points for every part, allocated by surface area, with the reference normal under each.
    private static Sample[] CreateSamples(IReadOnlyList<PartMesh> meshes, int partCount, float spacing, float lift)
    {
        var byPart = new List<PartMesh>[partCount];
        foreach (var m in meshes)
        {
            // Meshes with an out-of-range part are not sampled, though they stay in the merged
            // buffer as blockers.
            if (m.Part is < 0 || m.Part >= partCount) continue;
            (byPart[m.Part] ??= new List<PartMesh>()).Add(m);
        }

        var samples = new List<Sample>();
        var triangles = new List<(PartMesh mesh, int offset)>();
        var cumulative = new List<double>();
        for (int part = 0; part < partCount; part++)
        {
            if (byPart[part] is not { } partMeshes) continue;
            triangles.Clear();
            cumulative.Clear();
            double total = 0;
            foreach (var m in partMeshes)
            {
                // A trailing incomplete triple of indices is ignored.
                for (int t = 0; t + 2 < m.Indices.Length; t += 3)
                {
                    (var a, var b, var c) = Corners(in m, t);
                    float area = Vector3.Cross(b - a, c - a).Length() / 2;
                    // Zero-area triangles are skipped, so the later normalize never gets a zero
                    // cross product.
                    if (area <= 0) continue;
                    total += area;
                    triangles.Add((m, t));
                    cumulative.Add(total);
                }
            }
            if (triangles.Count == 0) continue;

            // With spacing 1, an area of 50 gives 50 samples, an area of 5 is raised to 16, and an
            // area of 1000 is cut to 256.
            int count = (int)Math.Clamp(total / (spacing * spacing), MinSamples, MaxSamples);
            // The seed depends only on the part index, so repeated runs place the same samples.
            var random = new Random(part + 1);
            for (int n = 0; n < count; n++)
            {
                // Picks are stratified: each n draws from its own slice of the total area. With
                // count 4 and total 8, n = 1 falls in [2, 4).
                double pick = total * (n + random.NextDouble()) / count;
                int index = cumulative.BinarySearch(pick);
                // When there is no exact match, the complement gives the first triangle whose
                // cumulative area exceeds the pick.
                if (index < 0) index = ~index;
                // The clamp guards against rounding that could push the pick past the last
                // cumulative value.
                index = Math.Min(index, triangles.Count - 1);
                var picked = triangles[index];
                (var a, var b, var c) = Corners(in picked.mesh, picked.offset);
                // The square root spreads points evenly over the triangle's area rather than
                // crowding them toward corner a.
                float u = MathF.Sqrt(random.NextSingle());
                float v = random.NextSingle();
                var point = a * (1 - u) + b * (u * (1 - v)) + c * (u * v);
                // The normal follows the winding order a, b, c.
                var normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
                samples.Add(new Sample(part, point + normal * lift, normal));
            }
        }
        return samples.ToArray();
    }

    private static (Vector3 A, Vector3 B, Vector3 C) Corners(in PartMesh m, int t) =>
        (Load(in m, m.Indices[t]), Load(in m, m.Indices[t + 1]), Load(in m, m.Indices[t + 2]));

    private static Vector3 Load(in PartMesh m, uint i) => new(
        m.Positions[(int)i * 3], m.Positions[(int)i * 3 + 1], m.Positions[(int)i * 3 + 2]);

    // The scan itself: upward over a ring of tilts, then around the horizon.
    private static Vector3[] ScanDirections()
    {
        var up = TopDirections();
        var side = SideDirections();
        var directions = new Vector3[up.Length + side.Length];
        up.CopyTo(directions, 0);
        side.CopyTo(directions, up.Length);
        return directions;
    }

    /// <summary>
    /// Altitudes are in degrees, with z as up. The top rings give 1 + 8 + 12 + 16 = 37 directions
    /// and the side rings 4 × 24 = 96, or 133 in all.
    /// </summary>
    internal static Vector3[] TopDirections() => Rings((90, 1), (70, 8), (50, 12), (30, 16));
    internal static Vector3[] SideDirections() => Rings((-15, 24), (0, 24), (15, 24), (30, 24));

    // Directions around the vertical axis, climbing a tilt at a time.
    private static Vector3[] Rings(params (double Altitude, int Count)[] rings)
    {
        var directions = new List<Vector3>();
        foreach (var (altitudeDegrees, count) in rings)
        {
            double altitude = altitudeDegrees * Math.PI / 180;
            for (int i = 0; i < count; i++)
            {
                // Rings with more than one direction are rotated by half a step. The single
                // straight-up direction at 90 degrees needs no rotation.
                double azimuth = 2 * Math.PI * i / count + (count > 1 ? Math.PI / count : 0);
                directions.Add(new Vector3(
                    (float)(Math.Cos(altitude) * Math.Cos(azimuth)),
                    (float)(Math.Cos(altitude) * Math.Sin(azimuth)),
                    (float)Math.Sin(altitude)));
            }
        }
        return directions.ToArray();
    }

    // Looking out from inside a pocket: grid the AABB and ray-sample each cell's sight.
    // A cell is kept when some of its rays escape and most surfaces it hits face it.
    internal static Vector3[] FindViewpoints(TriangleBvh bvh, Vector3 min, Vector3 max, float spacing, CancellationToken cancel)
    {
        var size = max - min;
        // Each axis gets at least one cell: a size of 10 with spacing 2.5 gives 4 cells.
        int cx = Math.Max(1, (int)(size.X / spacing));
        int cy = Math.Max(1, (int)(size.Y / spacing));
        int cz = Math.Max(1, (int)(size.Z / spacing));
        var grid = new Vector3[cx * cy * cz];
        int n = 0;
        for (int z = 0; z < cz; z++)
            for (int y = 0; y < cy; y++)
                for (int x = 0; x < cx; x++)
                    grid[n++] = min + new Vector3((x + 0.5f) * size.X / cx, (y + 0.5f) * size.Y / cy, (z + 0.5f) * size.Z / cz);

        var directions = new Vector3[ProbeDirections];
        for (int i = 0; i < ProbeDirections; i++)
        {
            // The z values are evenly spaced inside (-1, 1), and the golden-angle azimuth spreads
            // the 256 directions nearly evenly over the sphere.
            double z = 1 - 2 * (i + 0.5) / ProbeDirections;
            double azimuth = Math.PI * (1 + Math.Sqrt(5)) * (i + 0.5); // Fibonacci sphere
            double radius = Math.Sqrt(1 - z * z);
            directions[i] = new Vector3((float)(Math.Cos(azimuth) * radius), (float)(Math.Sin(azimuth) * radius), (float)z);
        }
        float far = size.Length() * 2;
        var usable = new bool[grid.Length];
        Parallel.For(0, grid.Length,
            new ParallelOptions { CancellationToken = cancel },
            i =>
            {
                int escaped = 0, hits = 0, front = 0;
                foreach (var d in directions)
                {
                    // A ray counts as escaped when FirstHit returns false within far; the face
                    // flag counts toward front.
                    if (!bvh.FirstHit(grid[i], d, far, out _, out bool face)) { escaped++; continue; }
                    hits++;
                    if (face) front++;
                }
                // Some rays must run free.
                bool open = escaped / (float)ProbeDirections >= MinEscape;
                // At least half of the surfaces hit must face the cell.
                bool facingWall = hits == 0 || front / (float)hits >= 0.5f;
                usable[i] = open && facingWall;
            });
        // Only the kept cell centres are returned, in grid order.
        return grid.Where((_, i) => usable[i]).ToArray();
    }
}
