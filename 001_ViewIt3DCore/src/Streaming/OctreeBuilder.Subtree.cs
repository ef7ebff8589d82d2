namespace ViewIt3D.Core.Streaming;

public sealed partial class OctreeBuilder
{
    /// <summary>
    /// Splits <paramref name="count"/> points of one block from <paramref name="start"/> into
    /// octants of the cube at (<paramref name="minX"/>, <paramref name="minY"/>, <paramref name="minZ"/>)
    /// with edge <paramref name="size"/>, until a part fits <see cref="LeafCapacity"/> or
    /// <see cref="MaxDepth"/> is reached. Inner nodes hold a mixed sample of their children. Returns the
    /// node and a random sample of at most <see cref="SampleSize"/> points for the parent.
    /// </summary>
    private (int Root, PackedPoint[] Sample) BuildSubtree(PackedPoint[] points, PackedPoint[] scratch, int start, int count,
        float minX, float minY, float minZ, float size, int level, Random rng)
    {
        _cancel.ThrowIfCancellationRequested();
        PackedPoint[] sample;
        if (count <= LeafCapacity || level >= MaxDepth)
        {
            sample = points.AsSpan(start, count).ToArray();
            rng.Shuffle(sample);
            if (sample.Length > SampleSize) sample = sample[..SampleSize];
            return (AddNode(points.AsSpan(start, count), null!, count, level, size), sample);
        }

        // Octant bits as in Build: bit 0 selects x, bit 1 y, bit 2 z. A counting sort through the
        // scratch array leaves each octant's points contiguous in place.
        float half = size / 2;
        int Octant(in PackedPoint p) => (p.X >= minX + half ? 1 : 0) | (p.Y >= minY + half ? 2 : 0) | (p.Z >= minZ + half ? 4 : 0);
        var counts = new int[8];
        for (int i = start; i < start + count; i++) counts[Octant(points[i])]++;
        var first = new int[8];
        for (int o = 1; o < 8; o++) first[o] = first[o - 1] + counts[o - 1];
        var next = (int[])first.Clone();
        for (int i = start; i < start + count; i++) scratch[start + next[Octant(points[i])]++] = points[i];
        Array.Copy(scratch, start, points, start, count);

        var children = new int[8];
        var childSamples = new List<(PackedPoint[] Sample, int Count)>();
        for (int o = 0; o < 8; o++)
        {
            children[o] = -1;
            if (counts[o] == 0) continue;
            var (root, childSample) = BuildSubtree(points, scratch, start + first[o], counts[o],
                minX + ((o & 1) != 0 ? half : 0), minY + ((o & 2) != 0 ? half : 0), minZ + ((o & 4) != 0 ? half : 0),
                half, level + 1, rng);
            children[o] = root;
            childSamples.Add((childSample, counts[o]));
        }
        // Each child gives in proportion to its share of the points, as in the upper levels.
        var merged = new List<PackedPoint>(SampleSize);
        foreach (var (s, c) in childSamples)
            merged.AddRange(s.AsSpan(0, (int)Math.Min(s.Length, Math.Ceiling(SampleSize * (double)c / count))));
        sample = merged.ToArray();
        rng.Shuffle(sample);
        if (sample.Length > SampleSize) sample = sample[..SampleSize];
        return (AddNode(sample, children, count, level, size), sample);
    }
}
