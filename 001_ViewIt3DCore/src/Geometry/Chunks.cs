namespace ViewIt3D.Core.Geometry;

/// <summary>A piece of an imported mesh: flat xyz positions, optional per-vertex streams and triangle indices.</summary>
public sealed class MeshChunk
{
    public float[] Positions { get; init; } = [];
    /// <summary>Triangle indices; null draws the vertices in order.</summary>
    public uint[]? Indices { get; init; }
    /// <summary>A coarser triangle list over the same vertices, for drawing from afar.</summary>
    public uint[]? CoarseIndices { get; init; }
    public float[]? Normals { get; init; }
    /// <summary>Per-vertex RGBA, packed as <see cref="Import.Rgba"/> does.</summary>
    public uint[]? Colors { get; init; }
    public float[]? TexCoords { get; init; }
    /// <summary>Texture id given to <c>IImportSink.AddTexture</c>, or -1.</summary>
    public int Texture { get; init; } = -1;
    /// <summary>Index into the import's parts, or -1.</summary>
    public int Part { get; init; } = -1;

    public int VertexCount => Positions.Length / 3;
    public int TriangleCount => (Indices?.Length ?? VertexCount) / 3;
    public Bounds3d ComputeBounds() => Chunks.Bounds(Positions);
}

/// <summary>A piece of an imported point cloud: flat xyz positions and optional per-point attributes.</summary>
public sealed class PointChunk
{
    public float[] Positions { get; init; } = [];
    public uint[]? Colors { get; init; }
    public ushort[]? Intensity { get; init; }
    public byte[]? Classification { get; init; }

    public int VertexCount => Positions.Length / 3;
    public Bounds3d ComputeBounds() => Chunks.Bounds(Positions);
}

/// <summary>Feature or drawing lines: six floats a segment (start xyz, end xyz).</summary>
public sealed class EdgeChunk
{
    public float[] Segments { get; init; } = [];
    /// <summary>One RGBA a segment, or null.</summary>
    public uint[]? Colors { get; init; }
    /// <summary>Which segments belong to which part.</summary>
    public EdgeRange[] Ranges { get; init; } = [];
    /// <summary>True for the lines of a drawing (DWG/DXF), false for edges of geometry.</summary>
    public bool Drawing { get; init; }

    public int SegmentCount => Segments.Length / 6;
}

/// <summary><paramref name="Count"/> segments from <paramref name="First"/> that belong to part <paramref name="Part"/>.</summary>
public readonly record struct EdgeRange(int Part, int First, int Count);

/// <summary>Principal directions: one arrow (position and direction, xyz each) a point.</summary>
public sealed class DirectionChunk
{
    public float[] Positions { get; init; } = [];
    public float[] Directions { get; init; } = [];

    public int Count => Positions.Length / 3;
}

internal static class Chunks
{
    /// <summary>The box around flat xyz triples; empty for no points.</summary>
    public static Bounds3d Bounds(float[] positions)
    {
        var b = Bounds3d.Empty;
        for (int i = 0; i + 2 < positions.Length; i += 3)
            b.Include(new Vec3d(positions[i], positions[i + 1], positions[i + 2]));
        return b;
    }
}
