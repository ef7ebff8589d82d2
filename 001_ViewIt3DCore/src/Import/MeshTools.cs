/*
 * Merges duplicate positions of a triangle soup into an indexed mesh, sums area-weighted face
 * normals into unit vertex normals, and hands meshes to an import sink as one chunk or as several,
 * each with at most TrianglesPerChunk triangles. Emit takes buffers that may be longer than their
 * counts: a buffer of exactly the needed length is passed on as it is, otherwise its prefix is
 * copied. When an importer is over the split limit, each chunk gets its own compact vertex set,
 * and vertexMaps, if given, records which source vertex each chunk vertex came from. ChooseOrigin
 * keeps large survey coordinates small enough for float positions.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Import;

/// <summary>Shared utilities for the mesh importers.</summary>
public static class MeshTools
{
    /// <summary>Renderable chunks hold at most this many triangles.</summary>
    public const int TrianglesPerChunk = 1 << 20;

    /// <summary>
    /// Merges the vertices with identical positions of a triangle soup (three vertices for every
    /// triangle) into one indexed mesh.
    /// </summary>
    public static MeshChunk Weld(float[] triangleSoup, int triangleCount)
    {
        // Each triangle has three corners, and each corner is a separate vertex in the soup.
        var corners = triangleCount * 3;
        // The table size is the smallest power of two that is at least twice the corner count. For
        // example, 5 triangles give 15 corners and 32 slots. Since at most every corner becomes a
        // vertex, the table is never full, so probing always reaches an empty slot. Zero triangles
        // give one slot and an empty mesh.
        var slots = 1;
        while (slots < corners * 2) slots <<= 1;
        // Because slots is a power of two, masking with slots - 1 replaces the modulo.
        var mask = slots - 1;
        var table = new int[slots];
        // A value of -1 marks an empty slot. Any other value is the index of a welded vertex in
        // positions.
        Array.Fill(table, -1);
        // This is sized for the worst case where no two corners share a position, and it is
        // trimmed once the final count is known.
        var positions = new float[corners * 3];
        var indices = new uint[corners];
        var count = 0;
        for (var corner = 0; corner < corners; corner++)
        {
            var p = corner * 3;
            var x = triangleSoup[p];
            var y = triangleSoup[p + 1];
            var z = triangleSoup[p + 2];
            if (x == 0) x = 0; // fold -0 onto 0 so that the bit patterns match
            if (y == 0) y = 0;
            if (z == 0) z = 0;
            var hash = Hash(BitConverter.SingleToUInt32Bits(x), BitConverter.SingleToUInt32Bits(y), BitConverter.SingleToUInt32Bits(z));
            // The table uses linear probing and wraps around through the mask.
            for (var slot = (int)(hash & mask); ; slot = (slot + 1) & mask)
            {
                var existing = table[slot];
                if (existing < 0)
                {
                    table[slot] = count;
                    var q = count * 3;
                    positions[q] = x;
                    positions[q + 1] = y;
                    positions[q + 2] = z;
                    indices[corner] = (uint)count++;
                    break;
                }
                var r = existing * 3;
                // Positions are compared, not hashes, because different positions can land in the
                // same slot. A NaN coordinate never compares equal, so every such corner becomes
                // its own vertex.
                if (positions[r] == x && positions[r + 1] == y && positions[r + 2] == z)
                {
                    indices[corner] = (uint)existing;
                    break;
                }
            }
        }
        Array.Resize(ref positions, count * 3);
        // Indices keeps one entry per corner in soup order, so triangle t uses entries 3t to 3t+2.
        return new MeshChunk { Positions = positions, Indices = indices };
    }

    /// <summary>
    /// Mixes the three bit patterns into one value. The closing shifts and multiply spread the high
    /// bits into the low bits that the mask keeps.
    /// </summary>
    private static uint Hash(uint a, uint b, uint c)
    {
        var h = a * 0x9E3779B1u;
        h ^= b * 0x85EBCA77u + (h << 6) + (h >> 2);
        h ^= c * 0xC2B2AE3Du + (h << 6) + (h >> 2);
        h ^= h >> 15;
        h *= 0x2C1B3C6Du;
        h ^= h >> 12;
        return h;
    }

    /// <summary>
    /// Computes averaged (smooth) normals per vertex by accumulating triangle normals.
    /// </summary>
    public static float[] SmoothNormals(float[] positions, int vertexCount, uint[] indices, int indexCount)
    {
        // The array starts zeroed, so face normals can be added onto it directly.
        var normals = new float[vertexCount * 3];
        // Leftover indices that do not form a full triangle are ignored.
        for (var i = 0; i + 2 < indexCount; i += 3)
        {
            // The multiply is done in long so that large indices cannot overflow uint. The same
            // offset addresses both positions and normals, since both hold three floats per
            // vertex.
            var ia = indices[i] * 3L;
            var ib = indices[i + 1] * 3L;
            var ic = indices[i + 2] * 3L;
            if (ia >= positions.Length || ib >= positions.Length || ic >= positions.Length) continue;
            var ax = positions[ia]; var ay = positions[ia + 1]; var az = positions[ia + 2];
            var bx = positions[ib] - ax; var by = positions[ib + 1] - ay; var bz = positions[ib + 2] - az;
            var cx = positions[ic] - ax; var cy = positions[ic + 1] - ay; var cz = positions[ic + 2] - az;
            // The cross product of the two edges has a length of twice the triangle's area. Larger
            // triangles therefore weigh more in the sum, and the direction follows the winding
            // order.
            var nx = by * cz - bz * cy;
            var ny = bz * cx - bx * cz;
            var nz = bx * cy - by * cx;
            normals[ia] += nx; normals[ia + 1] += ny; normals[ia + 2] += nz;
            normals[ib] += nx; normals[ib + 1] += ny; normals[ib + 2] += nz;
            normals[ic] += nx; normals[ic + 1] += ny; normals[ic + 2] += nz;
        }
        for (var i = 0; i < normals.Length; i += 3)
        {
            var length = MathF.Sqrt(normals[i] * normals[i] + normals[i + 1] * normals[i + 1] + normals[i + 2] * normals[i + 2]);
            // A vertex used by no triangle, or only by degenerate ones, keeps a zero normal.
            if (length > 0)
            {
                normals[i] /= length;
                normals[i + 1] /= length;
                normals[i + 2] /= length;
            }
        }
        return normals;
    }

    /// <summary>
    /// Adds one imported part of a mesh, <paramref name="part"/> (index into the sink's Parts), splitting a
    /// part with more than <see cref="TrianglesPerChunk"/> triangles into chunks that share its
    /// part. The arguments may be reusable buffers longer than the counts.
    /// </summary>
    public static void Emit(IImportSink sink, float[] positions, int vertexCount, uint[] indices, int indexCount,
        float[]? normals, uint[]? colors, int part = -1, List<int[]?>? vertexMaps = null, float[]? texCoords = null,
        int texture = -1)
    {
        // Leftover indices beyond a multiple of three are dropped.
        var triangles = indexCount / 3;
        if (triangles <= TrianglesPerChunk)
        {
            // A null entry keeps vertexMaps at one entry per emitted chunk and marks a chunk that
            // uses the source vertices unchanged.
            vertexMaps?.Add(null);
            sink.AddMesh(new MeshChunk
            {
                Positions = Fit(positions, vertexCount * 3),
                Indices = Fit(indices, triangles * 3),
                Normals = normals is null ? null : Fit(normals, vertexCount * 3),
                Colors = colors is null ? null : Fit(colors, vertexCount),
                Part = part,
                TexCoords = texCoords is null ? null : Fit(texCoords, vertexCount * 2),
                Texture = texture,
            });
            return;
        }

        // The stamp array records which chunk last copied each source vertex, so remap need not be
        // cleared between chunks. Both arrays start at 0 and stampCounter is already 1 for the
        // first chunk, so there are no false matches.
        var remap = new int[vertexCount];
        var stamp = new int[vertexCount];
        var stampCounter = 0;
        for (var start = 0; start < triangles; start += TrianglesPerChunk)
        {
            sink.Cancellation.ThrowIfCancellationRequested();
            stampCounter++;
            // For example, 2,500,000 triangles give chunks of 1,048,576, 1,048,576 and 402,848
            // triangles.
            var n = Math.Min(TrianglesPerChunk, triangles - start);
            var subIndices = new uint[n * 3];
            var subPositions = new GrowBuffer<float>(n * 3);
            var subNormals = normals is null ? null : new GrowBuffer<float>(n * 3);
            var subColors = colors is null ? null : new GrowBuffer<uint>(n);
            var subMap = vertexMaps is null ? null : new GrowBuffer<int>(n);
            var subTexCoords = texCoords is null ? null : new GrowBuffer<float>(n * 2);
            var count = 0;
            for (var i = 0; i < n * 3; i++)
            {
                var source = indices[start * 3 + i];
                // An index outside the vertex range is redirected to vertex 0.
                if (source >= vertexCount) source = 0;
                if (stamp[source] != stampCounter)
                {
                    stamp[source] = stampCounter;
                    // Chunk-local vertex numbers follow the order in which each source vertex is
                    // first used.
                    remap[source] = count++;
                    var o = source * 3L;
                    subPositions.Add(positions[o], positions[o + 1], positions[o + 2]);
                    subNormals?.Add(normals![o], normals[o + 1], normals[o + 2]);
                    subColors?.Add(colors![source]);
                    subMap?.Add((int)source);
                    if (subTexCoords is not null)
                    {
                        subTexCoords.Add(texCoords![source * 2]);
                        subTexCoords.Add(texCoords[source * 2 + 1]);
                    }
                }
                subIndices[i] = (uint)remap[source];
            }
            // subMap is non-null exactly when vertexMaps is. It lists the source vertex of each
            // chunk vertex.
            vertexMaps?.Add(subMap!.Detach());
            sink.AddMesh(new MeshChunk
            {
                Positions = subPositions.Detach(),
                Indices = subIndices,
                Normals = subNormals?.Detach(),
                Colors = subColors?.Detach(),
                Part = part,
                TexCoords = subTexCoords?.Detach(),
                Texture = texture,
            });
        }
    }

    /// <summary>
    /// Returns the array itself when its length already matches, otherwise a copy of its first
    /// length elements.
    /// </summary>
    private static T[] Fit<T>(T[] array, int length) => array.Length == length ? array : array.AsSpan(0, length).ToArray();

    /// <summary>
    /// Picks a translation origin for a survey point: zero for coordinates around (0, 0, 0), the
    /// rounded point for georeferenced input (e.g. UTM eastings and northings).
    /// </summary>
    public static Vec3d ChooseOrigin(Vec3d typical)
        => !(Math.Abs(typical.X) < 10_000) || !(Math.Abs(typical.Y) < 10_000) || !(Math.Abs(typical.Z) < 10_000)
            ? new Vec3d(Math.Round(typical.X), Math.Round(typical.Y), Math.Round(typical.Z))
            : Vec3d.Zero;
}
