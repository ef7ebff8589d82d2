/*
 * Holds the header of the streamed octree: source length and ticks, origin, point count, root node
 * number, which point attributes exist, the intensity range and a format string.
 */
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Streaming;

/// Root header of the streamable point-cloud octree.
public sealed record OctreeHeader {
    public long SourceLength { get; init; }
    public long SourceTicks { get; init; }
    public Vec3d Origin { get; init; }
    public long PointCount { get; init; }
    public int Root { get; init; }

    public bool HasColor { get; init; }
    public bool HasIntensity { get; init; }
    public bool HasClassification { get; init; }

    public ushort IntensityMin { get; init; }
    public ushort IntensityMax { get; init; }

    /// <summary>
    /// Format defaults to an empty string rather than null.
    /// </summary>
    public string Format { get; init; } = "";
}
