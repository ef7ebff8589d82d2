using System.Numerics;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// Which directions each face of a mesh can be seen from: from above, from the sides, or only
/// from viewpoints inside the hull. <see cref="PartVisibility"/> supplies the directions and
/// the inside viewpoints; this only samples the faces of the raw, untouched mesh.
/// </summary>
public static class FaceVisibility
{
    // A few samples per face cannot miss an opening that covers most of it, and they are all
    // there is when a face is a huge triangle next to tiny ones.
    private const int MinSamples = 4;
    private const int MaxSamples = 32;

    /// <summary>
    /// For every face: whether the top directions and the side directions can see it. With
    /// <paramref name="inside"/> the faces that neither sees are also judged from viewpoints
    /// placed inside the hull.
    /// </summary>
    public static FaceSeen[] Compute(
        FaceMesh mesh, bool inside, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        var result = new FaceSeen[mesh.Faces.Length];
        // Without indices there is nothing to hit or sample, so every face keeps its default
        // entry.
        if (mesh.Indices.Length == 0) return result;
        // The hull is what inside viewpoints look from and the scale for the offset.
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        // The i + 2 bound skips a trailing set of fewer than three coordinates.
        for (int i = 0; i + 2 < mesh.Positions.Length; i += 3)
        {
            var p = new Vector3(mesh.Positions[i], mesh.Positions[i + 1], mesh.Positions[i + 2]);
            lo = Vector3.Min(lo, p);
            hi = Vector3.Max(hi, p);
        }
        var bvh = new TriangleBvh(mesh.Positions, mesh.Indices);
        cancel.ThrowIfCancellationRequested();
        progress?.Report(0.05);
        float diag = (hi - lo).Length();
        // Far enough to clear the face a sample lies on, while a ray still reaches past the model.
        float lift = MathF.Max(0.05f, diag * 2e-6f);
        // No two points in the box are further apart than the diagonal, so a ray from a lifted
        // sample clears the whole model.
        float far = diag * 2f;
        // The side of the square of area that one sample stands for.
        float spacing = diag / 1000f;

        var dirTop = PartVisibility.TopDirections();
        var dirBottom = PartVisibility.SideDirections();
        // Viewpoints inside the hull only when they are asked for.
        Vector3[] viewpoints = inside ? PartVisibility.FindViewpoints(bvh, lo, hi, diag / 40f, cancel) : [];

        progress?.Report(0.2);
        int done = 0;
        Parallel.For(0, mesh.Faces.Length,
            new ParallelOptions { CancellationToken = cancel }, f =>
        {
            var face = mesh.Faces[f];
            // Each face gets its own generator, so no Random is shared between threads and the
            // outcome does not depend on scheduling.
            var rnd = new Random(f + 1);   // stable between runs, different per face
            // One sample per square of the spacing, kept between the fewest and the most samples.
            int samples = (int)Math.Clamp(face.Area / Math.Max(spacing * spacing, 1e-9), MinSamples, MaxSamples);
            // Cumulative area, so that the chosen points are spread over the face by area.
            var area = new double[face.TriangleCount];
            double total = 0;
            for (int t = 0; t < face.TriangleCount; t++)
            {
                var (a, b, c) = mesh.Triangle(face.FirstTriangle + t);
                total += Vector3.Cross(b - a, c - a).Length() / 2;
                area[t] = total;
            }
            var seen = FaceSeen.None;
            // A face whose triangles all have zero area is never sampled and stays None.
            if (total > 0)
                for (int i = 0; i < samples && (seen & (FaceSeen.Top | FaceSeen.Side)) != (FaceSeen.Top | FaceSeen.Side); i++)
                {
                    // One sample per equal slice of the face's area, with a random offset
                    // inside the slice and a random point inside its triangle.
                    int j = Array.BinarySearch(area, total * (i + rnd.NextDouble()) / samples);
                    // A negative result is the complement of the first larger entry. The Min below
                    // keeps rounding from stepping past the last triangle.
                    if (j < 0) j = ~j;
                    var (a, b, c) = mesh.Triangle(face.FirstTriangle + Math.Min(j, face.TriangleCount - 1));
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    // This sample is dropped, not redrawn, so a face with degenerate triangles
                    // gets fewer tests.
                    if (n.LengthSquared() <= 0) continue;
                    n = Vector3.Normalize(n);
                    // Taking the square root keeps the points uniform over the triangle rather
                    // than bunched at a.
                    float su = MathF.Sqrt(rnd.NextSingle());
                    float sv = rnd.NextSingle();
                    Vector3 p = a * (1 - su) + b * (su * (1 - sv)) + c * (su * sv) + n * lift;
                    if ((seen & FaceSeen.Top) == 0 && SeesAny(bvh, p, n, dirTop, far)) seen |= FaceSeen.Top;
                    if ((seen & FaceSeen.Side) == 0 && SeesAny(bvh, p, n, dirBottom, far)) seen |= FaceSeen.Side;
                    // Inside only counts for a face that no outside direction has seen so far.
                    if (seen == FaceSeen.None && viewpoints.Length > 0
                        && PartVisibility.SeenFromViewpoint(bvh, viewpoints, p, n))
                        seen |= FaceSeen.Inside;
                }
            result[f] = seen;
            // Iterations run concurrently, so the count must be atomic. Progress is reported every
            // 1024 faces and mapped into 0.2 to 1.
            int finished = Interlocked.Increment(ref done);
            if (finished % 1024 == 0) progress?.Report(0.2 + 0.8 * finished / mesh.Faces.Length);
        });
        progress?.Report(1);
        return result;
    }

    private static bool SeesAny(TriangleBvh bvh, Vector3 point, Vector3 normal, Vector3[] directions, float far)
    {
        foreach (var d in directions)
            if (Vector3.Dot(normal, d) > 0.02f && !bvh.Occluded(point, d, far)) return true;
        return false;
    }
}
