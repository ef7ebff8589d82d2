using System.Numerics;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Import;

/// <summary>Point-cloud post-processing: intensity balance and uniform decimation for the
/// GPU point budget, emitted as chunks.</summary>
public static class PointCloudTools
{
    /// <summary>Points per chunk — the same constant as every importer (one progress unit).</summary>
    public const int PointsPerChunk = 1 << 22;

    /// <summary>Emit a cloud as chunks, decimated uniformly to stay under the GPU budget when needed.</summary>
    public static void Emit(IImportSink sink, float[] positions, long count, uint[]? colors,
        ushort[]? intensity, byte[]? classification, ImportOptions options)
    {
        // Step is at least 1, so drawCount never exceeds count. With count 10,000,000 and a budget
        // of 4,000,000, step is 2.5 and drawCount is 4,000,000.
        double step = Step(count, options);
        long drawCount = (long)Math.Floor(count / step);

        for (long pos = 0; pos < drawCount; pos += PointsPerChunk)
        {
            // Cancellation is checked once per chunk, so a cancel takes effect after at most one
            // chunk.
            sink.Cancellation.ThrowIfCancellationRequested();
            // Only the last chunk can be shorter than PointsPerChunk.
            int n = (int)Math.Min(PointsPerChunk, drawCount - pos);
            float[] px = new float[n * 3];
            uint[]? col = colors == null ? null : new uint[n];
            ushort[]? it = intensity == null ? null : new ushort[n];
            byte[]? cl = classification == null ? null : new byte[n];
            for (int i = 0; i < n; i++)
            {
                // Source indices are truncated multiples of step. With step 2.5 they are 0, 2, 5,
                // 7, 10 and so on. The largest index is below count because drawCount is floored.
                // When step is 1, indices are copied exactly without a double round trip.
                long src = step == 1 ? pos + i : (long)((pos + i) * step);
                long s3 = src * 3;
                px[i * 3 + 0] = positions[s3 + 0];
                px[i * 3 + 1] = positions[s3 + 1];
                px[i * 3 + 2] = positions[s3 + 2];
                if (col != null) col[i] = colors![src];
                if (it != null) it[i] = intensity![src];
                if (cl != null) cl[i] = classification![src];
            }
            sink.AddPoints(new Geometry.PointChunk { Positions = px, Colors = col, Intensity = it, Classification = cl });
        }
    }

    /// <summary>Decimation factor for the draw copy (1 = unchanged).</summary>
    public static double Step(long count, ImportOptions options) =>
        options.PointBudget <= 0 || count <= options.PointBudget ? 1 : count / (double)options.PointBudget;

    /// <summary>16-bit intensity normalisation: largest value = white, relative within the cloud.</summary>
    public static ushort[] NormalizeIntensity(float[] raw, int count)
    {
        float min = float.MaxValue, max = float.MinValue;
        for (int i = 0; i < count; i++)
        {
            if (raw[i] < min) min = raw[i];
            if (raw[i] > max) max = raw[i];
        }
        var output = new ushort[count];
        // If every value is equal, or count is 0, max is not above min. Then scale is 0 and every
        // output is 0. With a range of 10 to 20, the value 15 maps to 32767.
        float scale = max > min ? 65535f / (max - min) : 0f;
        for (int i = 0; i < count; i++)
            output[i] = (ushort)Math.Clamp((raw[i] - min) * scale, 0f, 65535f);
        return output;
    }

    /// <summary>User-facing note (status bar) when a draw copy was decimated.</summary>
    public static string ThinningNote(long total, double step) =>
        Localization.L.F("Gleichmäßig ausgedünnt: {0:N0} von {1:N0} Punkten angezeigt (Grafikspeicher). Die vollständige Darstellung beliebig großer Wolken kommt mit der Octree-Stufe.", total / step, total);

    /// <summary>Builds a double-precision vector from single-precision coordinates.</summary>
    internal static Vec3d Typical(float x, float y, float z) => new(x, y, z);
}
