using System;

namespace ViewIt3D.Core.Import;

/// <summary>
/// A single-channel raster of heights.
/// </summary>
public sealed class DepthImage
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>Row-major, <c>Width * Height</c> samples.</summary>
    public required float[] Values { get; init; }
    /// <summary>"int", "float" or "double" — how the raster was stored.</summary>
    public required string DataType { get; init; }
    /// <summary>Where the cells are, when the file says.</summary>
    public GeoReference? Geo { get; init; }

    /// <summary>Lowest and highest value and the number of samples that are finite and not zero.</summary>
    public (float Lowest, float Highest, long Count) Range()
    {
        // Starting at the extremes lets the first counted sample set both bounds.
        float lo = float.MaxValue, hi = float.MinValue;
        long n = 0;
        foreach (var v in Values)
        {
            // Zero and non-finite samples count as no data and are left out of the range and the
            // count.
            if (v == 0 || !float.IsFinite(v)) continue;
            n++;
            if (v < lo) lo = v;
            if (v > hi) hi = v;
        }
        // When nothing counts, zeros are returned rather than the starting extremes.
        return n == 0 ? (0, 0, 0) : (lo, hi, n);
    }
}
