using System.Collections.Concurrent;
using System.Numerics;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// Rigid alignment of measured data onto a reference: from clicked point pairs (Horn's closed
/// form), and as a robust best fit of a measured cloud onto the reference surface (point-to-plane
/// ICP with Tukey M-estimator weights, "MEST").
/// </summary>
public static class Alignment
{
    private const int FitIterations = 60;
    private const int TrialIterations = 15;
    private const int TrialPoints = 5000;

    /// <summary>One measured point and its nearest reference point, both in scene space.</summary>
    private struct Pair
    {
        public bool Found;
        public Vector3 P, Q, N;
        public float D;
    }

    private const double LineTolerance = 0.01;

    /// <summary>
    /// The rigid transform that carries the measured points onto the reference points, paired by
    /// index (Horn's quaternion method). Null when either side's points lie nearly on a line, so
    /// the turn is not determined. The size for <see cref="PointPairAlignment.Suspicious"/> is the
    /// reference points' extent.
    /// </summary>
    public static PointPairAlignment? FromPointPairs(IReadOnlyList<Vec3d> measured, IReadOnlyList<Vec3d> reference)
    {
        if (measured.Count != reference.Count || measured.Count < 3)
            throw new ArgumentException("Point pairs need the same number of points on both sides, at least three.");
        if (OnALine(measured, out _) || OnALine(reference, out var extent))
            return null;
        var measuredCenter = Centroid(measured);
        var referenceCenter = Centroid(reference);
        var s = new double[3, 3];
        for (int i = 0; i < measured.Count; i++)
        {
            var a = Components(measured[i] - measuredCenter);
            var b = Components(reference[i] - referenceCenter);
            for (int j = 0; j < 3; j++)
                for (int k = 0; k < 3; k++)
                    s[j, k] += a[j] * b[k];
        }
        var n = new double[4, 4]
        {
            { s[0, 0] + s[1, 1] + s[2, 2], s[1, 2] - s[2, 1], s[2, 0] - s[0, 2], s[0, 1] - s[1, 0] },
            { s[1, 2] - s[2, 1], s[0, 0] - s[1, 1] - s[2, 2], s[0, 1] + s[1, 0], s[2, 0] + s[0, 2] },
            { s[2, 0] - s[0, 2], s[0, 1] + s[1, 0], -s[0, 0] + s[1, 1] - s[2, 2], s[1, 2] + s[2, 1] },
            { s[0, 1] - s[1, 0], s[2, 0] + s[0, 2], s[1, 2] + s[2, 1], -s[0, 0] - s[1, 1] + s[2, 2] },
        };
        // SymmetricEigen orders eigenvalues descending: the first vector is the largest's, a unit quaternion.
        var q = GeometryFit.SymmetricEigen(n).Vectors[0];
        double w = q[0], x = q[1], y = q[2], z = q[3];
        var rotation = new RigidTransform(
            w * w + x * x - y * y - z * z, 2 * (x * y - w * z), 2 * (x * z + w * y),
            2 * (x * y + w * z), w * w - x * x + y * y - z * z, 2 * (y * z - w * x),
            2 * (x * z - w * y), 2 * (y * z + w * x), w * w - x * x - y * y + z * z,
            Vec3d.Zero);
        var transform = rotation with { T = referenceCenter - rotation.Apply(measuredCenter) };
        var residuals = measured.Select((p, index) => (transform.Apply(p) - reference[index]).Length).ToArray();
        double rms = Math.Sqrt(residuals.Average(r => r * r));
        return new PointPairAlignment(transform, residuals, rms, extent);
    }

    /// <summary>
    /// Whether the points lie within 1 % of their extent (the farthest point from the first) of
    /// the line through the first and that farthest point.
    /// </summary>
    private static bool OnALine(IReadOnlyList<Vec3d> points, out double extent)
    {
        var start = points[0];
        var far = points.MaxBy(p => Vec3d.DistanceSquared(p, start));
        var span = far - start;
        extent = span.Length;
        if (extent < 1e-12)
            return true;
        var direction = span / extent;
        double offLine = points.Max(p => Vec3d.Cross(p - start, direction).Length);
        return offLine < LineTolerance * extent;
    }

    private static Vec3d Centroid(IReadOnlyList<Vec3d> points)
        => points.Aggregate(Vec3d.Zero, (sum, p) => sum + p) / points.Count;

    private static double[] Components(Vec3d v) => [v.X, v.Y, v.Z];

    /// <summary>
    /// <paramref name="count"/> points spread over the triangles by area, at random with a fixed
    /// <paramref name="seed"/>, so the same surface always gives the same samples. Empty when the
    /// surface has no area.
    /// </summary>
    public static Vector3[] SampleSurface(float[] positions, uint[] indices, int count, int seed)
    {
        int triangles = indices.Length / 3;
        if (triangles == 0 || count <= 0) return [];
        Vector3 V(uint i) => new(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
        var cumulative = new double[triangles];
        double total = 0;
        for (int t = 0; t < triangles; t++)
        {
            var a = V(indices[t * 3]);
            double area = 0.5 * Vector3.Cross(V(indices[t * 3 + 1]) - a, V(indices[t * 3 + 2]) - a).Length();
            if (double.IsFinite(area)) total += area;
            cumulative[t] = total;
        }
        if (!(total > 0)) return [];
        var random = new Random(seed);
        var samples = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            int t = Array.BinarySearch(cumulative, random.NextDouble() * total);
            t = Math.Min(t < 0 ? ~t : t, triangles - 1);
            var a = V(indices[t * 3]);
            var b = V(indices[t * 3 + 1]);
            var c = V(indices[t * 3 + 2]);
            float u = random.NextSingle(), v = random.NextSingle();
            // Folding the unit square onto the triangle keeps the samples uniform.
            if (u + v > 1) { u = 1 - u; v = 1 - v; }
            samples[i] = a + (b - a) * u + (c - a) * v;
        }
        return samples;
    }

    /// <summary>
    /// The rigid transform that best lays the measured points (scene space) onto the reference
    /// surface. With <see cref="AlignmentOptions.Prealign"/> and no locks, starts from the current
    /// pose, the centroid shift and the four principal-axis matches (reference axes from
    /// <paramref name="reference"/> samples) are each tried briefly on a thinned cloud, and the
    /// one with the smallest median distance is refined. Locked moves and turns are along and
    /// about <see cref="AlignmentOptions.Axes"/>. A search radius, shift or angle (radians) of zero
    /// or less means no limit; a result that moves further than the limits comes back with
    /// <see cref="AlignmentResult.Exceeded"/> set, and one without any pair with zero pairs.
    /// The result's angle is in degrees, its shift the movement of the measured centroid.
    /// </summary>
    public static AlignmentResult BestFit(TriangleBvh bvh, Vector3[] reference, Vector3[] measured,
        AlignmentOptions options, CancellationToken cancel, IProgress<double>? progress)
    {
        string method = string.IsNullOrEmpty(options.Method) ? "MEST" : options.Method;
        var points = measured.Where(p => float.IsFinite(p.X + p.Y + p.Z)).ToArray();
        if (points.Length == 0 || bvh.TriangleCount == 0)
            return new AlignmentResult(RigidTransform.Identity, 0, 0, 0, method);
        var axes = options.Axes is { Length: 3 } given ? given : [Vec3d.XAxis, Vec3d.YAxis, Vec3d.ZAxis];
        float radius = options.SearchRadius > 0 && options.SearchRadius < float.MaxValue
            ? (float)options.SearchRadius : float.MaxValue;
        var box = Bounds3d.Empty;
        foreach (var p in points) box.Include(new Vec3d(p.X, p.Y, p.Z));
        double size = Math.Max((box.Max - box.Min).Length, 1e-9);
        var center = box.IsEmpty ? Vec3d.Zero : MeanOf(points);

        var start = RigidTransform.Identity;
        if (options.Prealign && options.Locks == AxisLocks.None && reference.Length >= 3 && points.Length >= 3)
        {
            var trial = points.Length <= TrialPoints
                ? points
                : Enumerable.Range(0, TrialPoints).Select(i => points[(long)i * points.Length / TrialPoints]).ToArray();
            double best = double.MaxValue;
            foreach (var candidate in Starts(reference, trial))
            {
                var (pose, _, _, _, median) = Fit(bvh, trial, candidate, axes, AxisLocks.None, float.MaxValue,
                    TrialIterations, size, cancel, null);
                if (median < best) { best = median; start = pose; }
            }
        }

        var (fitted, rms, iterations, pairs, _) = Fit(bvh, points, start, axes, options.Locks, radius,
            FitIterations, size, cancel, progress);
        if (pairs == 0)
            return new AlignmentResult(RigidTransform.Identity, 0, iterations, 0, method);
        double shift = (fitted.Apply(center) - center).Length;
        double angle = Math.Acos(Math.Clamp((fitted.M00 + fitted.M11 + fitted.M22 - 1) / 2, -1.0, 1.0));
        bool exceeded = !double.IsFinite(shift) || !double.IsFinite(angle)
            || (options.MaxShift > 0 && shift > options.MaxShift)
            || (options.MaxAngle > 0 && angle > options.MaxAngle);
        return new AlignmentResult(fitted, rms, iterations, pairs, method, shift, angle * 180 / Math.PI, exceeded);
    }

    /// <summary>
    /// Point-to-plane ICP from <paramref name="start"/>: each round pairs every point with its
    /// nearest surface point, weights the pairs with Tukey's biweight (cut at 4.685 robust sigmas
    /// of the distances) and solves the linearised six-parameter step about the moved centroid.
    /// Returns the pose, the RMS distance and number of the weighted pairs, the rounds run and
    /// the median distance of all pairs.
    /// </summary>
    private static (RigidTransform Pose, double Rms, int Iterations, int Pairs, double Median) Fit(
        TriangleBvh bvh, Vector3[] points, RigidTransform start, Vec3d[] axes, AxisLocks locks, float radius,
        int iterations, double size, CancellationToken cancel, IProgress<double>? progress)
    {
        var pose = start;
        var center = MeanOf(points);
        var pairs = new Pair[points.Length];
        int rounds = 0;
        Span<double> j = stackalloc double[6];
        for (; rounds < iterations; rounds++)
        {
            var (found, _, cut) = Match(bvh, points, pose, radius, pairs, size, cancel);
            if (found < 3) break;
            var pivot = pose.Apply(center);
            var h = new double[6, 6];
            var g = new double[6];
            foreach (ref readonly var pair in pairs.AsSpan())
            {
                if (!pair.Found || pair.D >= cut) continue;
                double ratio = pair.D / cut;
                double weight = (1 - ratio * ratio) * (1 - ratio * ratio);
                var n = new Vec3d(pair.N.X, pair.N.Y, pair.N.Z);
                var p = new Vec3d(pair.P.X, pair.P.Y, pair.P.Z);
                double residual = Vec3d.Dot(p - new Vec3d(pair.Q.X, pair.Q.Y, pair.Q.Z), n);
                // The lever arm is scaled by the cloud size so turns and moves solve on one scale.
                var arm = Vec3d.Cross(p - pivot, n) / size;
                for (int k = 0; k < 3; k++)
                {
                    j[k] = Locked(locks, k + 3) ? 0 : Vec3d.Dot(arm, axes[k]);
                    j[k + 3] = Locked(locks, k) ? 0 : Vec3d.Dot(n, axes[k]);
                }
                for (int a = 0; a < 6; a++)
                {
                    g[a] += weight * j[a] * residual;
                    for (int b = 0; b < 6; b++) h[a, b] += weight * j[a] * j[b];
                }
            }
            var x = SolveLeastSquares(h, g);
            var turn = (axes[0] * x[0] + axes[1] * x[1] + axes[2] * x[2]) / size;
            var move = axes[0] * x[3] + axes[1] * x[4] + axes[2] * x[5];
            var step = RigidTransform.FromSmall(turn.X, turn.Y, turn.Z, Vec3d.Zero);
            step = step with { T = pivot + move - step.Rotate(pivot) };
            pose = step.After(pose);
            progress?.Report((rounds + 1.0) / iterations);
            if (turn.Length < 1e-10 && move.Length < 1e-10 * size) { rounds++; break; }
        }
        var (pairCount, rms, _, median) = Evaluate(bvh, points, pose, radius, pairs, size, cancel);
        return (pose, rms, rounds, pairCount, median);
    }

    /// <summary>Pairs every moved point with its nearest surface point; returns the pairs found,
    /// the median distance and the Tukey cut.</summary>
    private static (int Found, double Median, double Cut) Match(TriangleBvh bvh, Vector3[] points,
        RigidTransform pose, float radius, Pair[] pairs, double size, CancellationToken cancel)
    {
        Parallel.ForEach(Partitioner.Create(0, points.Length, 2048), new ParallelOptions { CancellationToken = cancel },
            range =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    var p = pose.Apply(points[i]);
                    pairs[i] = bvh.Closest(p, radius, out var q, out var n, out var d)
                        ? new Pair { Found = true, P = p, Q = q, N = n, D = d }
                        : default;
                }
            });
        var distances = pairs.Where(p => p.Found).Select(p => p.D).ToArray();
        if (distances.Length == 0) return (0, double.NaN, 0);
        Array.Sort(distances);
        double median = distances[distances.Length / 2];
        // A perfect fit has a median of zero; the floor keeps the cut above rounding.
        double cut = Math.Max(4.685 * 1.4826 * median, 1e-7 * size);
        return (distances.Length, median, cut);
    }

    /// <summary>The weighted pairs of the final pose: their count and RMS distance, and the median of all.</summary>
    private static (int Pairs, double Rms, double Cut, double Median) Evaluate(TriangleBvh bvh, Vector3[] points,
        RigidTransform pose, float radius, Pair[] pairs, double size, CancellationToken cancel)
    {
        var (found, median, cut) = Match(bvh, points, pose, radius, pairs, size, cancel);
        if (found == 0) return (0, 0, 0, double.MaxValue);
        int count = 0;
        double sum = 0;
        foreach (ref readonly var pair in pairs.AsSpan())
        {
            if (!pair.Found || pair.D >= cut) continue;
            count++;
            sum += (double)pair.D * pair.D;
        }
        return (count, count > 0 ? Math.Sqrt(sum / count) : 0, cut, median);
    }

    /// <summary>Locks 0..2 are the moves, 3..5 the turns, in AxisLocks' bit order.</summary>
    private static bool Locked(AxisLocks locks, int bit) => ((int)locks & (1 << bit)) != 0;

    /// <summary>
    /// Minimises |J x + r|² from its normal equations H x = −g by the eigen-decomposition of H,
    /// leaving directions without support (locked, or a surface that cannot fix them) at zero.
    /// </summary>
    private static double[] SolveLeastSquares(double[,] h, double[] g)
    {
        var (values, vectors) = GeometryFit.SymmetricEigen(h);
        var x = new double[g.Length];
        double floor = Math.Max(values[0], 0) * 1e-10;
        for (int i = 0; i < values.Length; i++)
        {
            if (!(values[i] > floor) || values[i] <= 0) continue;
            double along = 0;
            for (int k = 0; k < g.Length; k++) along += vectors[i][k] * g[k];
            for (int k = 0; k < g.Length; k++) x[k] -= along / values[i] * vectors[i][k];
        }
        return x;
    }

    /// <summary>Start poses for the prealignment: unchanged, centroids matched, and the four
    /// right-handed matches of the principal axes.</summary>
    private static IEnumerable<RigidTransform> Starts(Vector3[] reference, Vector3[] measured)
    {
        yield return RigidTransform.Identity;
        var (cr, er) = Frame(reference);
        var (cm, em) = Frame(measured);
        yield return RigidTransform.Translation(cr - cm);
        foreach (var (sx, sy) in new[] { (1.0, 1.0), (1.0, -1.0), (-1.0, 1.0), (-1.0, -1.0) })
        {
            Vec3d[] target = [er[0] * sx, er[1] * sy, Vec3d.Cross(er[0] * sx, er[1] * sy)];
            // R = Σ target_k · em_kᵀ carries each measured axis onto its target.
            double M(Func<Vec3d, double> row, Func<Vec3d, double> col) =>
                row(target[0]) * col(em[0]) + row(target[1]) * col(em[1]) + row(target[2]) * col(em[2]);
            var rotation = new RigidTransform(
                M(v => v.X, v => v.X), M(v => v.X, v => v.Y), M(v => v.X, v => v.Z),
                M(v => v.Y, v => v.X), M(v => v.Y, v => v.Y), M(v => v.Y, v => v.Z),
                M(v => v.Z, v => v.X), M(v => v.Z, v => v.Y), M(v => v.Z, v => v.Z),
                Vec3d.Zero);
            yield return rotation with { T = cr - rotation.Rotate(cm) };
        }
    }

    /// <summary>Centroid and right-handed principal axes (largest spread first).</summary>
    private static (Vec3d Center, Vec3d[] Axes) Frame(Vector3[] points)
    {
        var c = MeanOf(points);
        var cov = new double[3, 3];
        foreach (var p in points)
        {
            double[] d = [p.X - c.X, p.Y - c.Y, p.Z - c.Z];
            for (int a = 0; a < 3; a++)
                for (int b = 0; b < 3; b++)
                    cov[a, b] += d[a] * d[b];
        }
        var v = GeometryFit.SymmetricEigen(cov).Vectors;
        var e0 = new Vec3d(v[0][0], v[0][1], v[0][2]).Normalized();
        var e1 = new Vec3d(v[1][0], v[1][1], v[1][2]).Normalized();
        return (c, [e0, e1, Vec3d.Cross(e0, e1)]);
    }

    private static Vec3d MeanOf(Vector3[] points)
    {
        double x = 0, y = 0, z = 0;
        foreach (var p in points) { x += p.X; y += p.Y; z += p.Z; }
        return new Vec3d(x, y, z) / Math.Max(1, points.Length);
    }
}
