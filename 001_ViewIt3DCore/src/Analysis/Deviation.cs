using System.Collections.Concurrent;
using System.Numerics;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// Signed distances of measured points to a reference surface, and their statistics.
/// </summary>
public static class Deviation
{
    /// <summary>
    /// The signed distance of every point, moved by <paramref name="transform"/> first, to the
    /// reference: positive outside (along the face normal), negative inside. NaN where nothing
    /// lies within <paramref name="maxDistance"/> or the point itself is not finite.
    /// </summary>
    public static float[] Compute(TriangleBvh bvh, Vector3[] points, RigidTransform transform,
        float maxDistance, CancellationToken cancel)
    {
        var values = new float[points.Length];
        Parallel.ForEach(Partitioner.Create(0, points.Length, 4096),
            new ParallelOptions { CancellationToken = cancel },
            range =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    values[i] = bvh.SignedDistance(transform.Apply(points[i]), maxDistance);
            });
        return values;
    }

    /// <summary>As below, with one colour range for both sides.</summary>
    public static DeviationStatistics Statistics(IEnumerable<float[]> values,
        float toleranceAbove, float toleranceBelow, float range, int bins)
        => Statistics(values, toleranceAbove, toleranceBelow, range, range, bins);

    /// <summary>
    /// Statistics over every value; NaN and infinite values (no reference in reach, deleted parts)
    /// count in <see cref="DeviationStatistics.Count"/> only. The band is
    /// [−<paramref name="toleranceBelow"/>, <paramref name="toleranceAbove"/>], the histogram spans
    /// [−<paramref name="rangeBelow"/>, <paramref name="range"/>] in <paramref name="bins"/> bins.
    /// A NaN lower tolerance or range takes the upper one.
    /// </summary>
    public static DeviationStatistics Statistics(IEnumerable<float[]> values,
        float toleranceAbove, float toleranceBelow, float range, float rangeBelow, int bins)
    {
        double below = float.IsNaN(toleranceBelow) ? toleranceAbove : toleranceBelow;
        double low = -(float.IsNaN(rangeBelow) ? range : rangeBelow);
        double high = range;
        bins = Math.Max(1, bins);
        var histogram = new int[bins];
        double width = high > low ? (high - low) / bins : 1;
        long count = 0, valid = 0, inside = 0, above = 0, under = 0;
        double min = double.MaxValue, max = double.MinValue, sum = 0, sumSq = 0;
        foreach (var part in values)
        {
            count += part.Length;
            foreach (float v in part)
            {
                if (!float.IsFinite(v)) continue;
                valid++;
                min = Math.Min(min, v);
                max = Math.Max(max, v);
                sum += v;
                sumSq += (double)v * v;
                if (v > toleranceAbove) above++;
                else if (v < -below) under++;
                else inside++;
                histogram[Math.Clamp((int)Math.Floor((v - low) / width), 0, bins - 1)]++;
            }
        }
        if (valid == 0)
            return new DeviationStatistics(count, 0, 0, 0, 0, 0, 0, 0, 0, 0, histogram, low, high);
        double mean = sum / valid;
        double share = 100.0 / valid;
        return new DeviationStatistics(count, valid, min, max, mean, Math.Sqrt(sumSq / valid),
            Math.Sqrt(Math.Max(0, sumSq / valid - mean * mean)),
            inside * share, above * share, under * share, histogram, low, high);
    }
}
