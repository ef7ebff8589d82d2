using ViewIt3D.Core.Streaming;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// One spatial cell of a point chunk: a contiguous range of the chunk's reordered points and the
/// box round them. The renderer culls and thins per cell, drawing a prefix of its range.
/// </summary>
internal readonly record struct PointCell(uint Start, uint Count,
    float MinX, float MinY, float MinZ, float MaxX, float MaxY, float MaxZ)
{
    /// <summary>Half the box diagonal: the radius of the sphere round the cell.</summary>
    public double Radius
    {
        get
        {
            double dx = MaxX - MinX, dy = MaxY - MinY, dz = MaxZ - MinZ;
            return 0.5 * Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}

/// <summary>Splits a point chunk into spatial cells for level-of-detail drawing.</summary>
internal static class PointCells
{
    /// <summary>Most points in one cell; each cell is one draw call.</summary>
    private const int MaxPerCell = 32_768;

    /// <summary>
    /// Reorders the points so that every cell is one contiguous range: ranges larger than
    /// <see cref="MaxPerCell"/> are halved at the median of their box's longest side. Inside a
    /// cell the points are shuffled (with a fixed seed, so the same input gives the same order),
    /// which makes any prefix of a cell an even sample of all of it. The input array is left as it
    /// is; the cells come in the order of their ranges.
    /// </summary>
    public static (PackedPoint[] Ordered, PointCell[] Cells) Organize(PackedPoint[] points)
    {
        var ordered = (PackedPoint[])points.Clone();
        var keys = new float[ordered.Length];
        var cells = new List<PointCell>();
        var random = new Random(20_000);
        var pending = new Stack<(int Start, int Count)>();
        if (ordered.Length > 0) pending.Push((0, ordered.Length));
        while (pending.Count > 0)
        {
            var (start, count) = pending.Pop();
            var span = ordered.AsSpan(start, count);
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (ref readonly var p in span)
            {
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
            }
            if (count <= MaxPerCell)
            {
                random.Shuffle(span);
                cells.Add(new PointCell((uint)start, (uint)count, minX, minY, minZ, maxX, maxY, maxZ));
                continue;
            }
            float sx = maxX - minX, sy = maxY - minY, sz = maxZ - minZ;
            int axis = sx >= sy && sx >= sz ? 0 : sy >= sz ? 1 : 2;
            for (int i = 0; i < count; i++)
                keys[start + i] = axis == 0 ? span[i].X : axis == 1 ? span[i].Y : span[i].Z;
            Array.Sort(keys, ordered, start, count);
            // The lower half is pushed last, so it is taken first and the cells stay in range order.
            int half = count / 2;
            pending.Push((start + half, count - half));
            pending.Push((start, half));
        }
        return (ordered, cells.ToArray());
    }
}
