using System.Buffers.Binary;
using System.Runtime.InteropServices;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Import.Cx;

/// <summary>
/// Mesh chunks of a project, with the name chunks found in the same
/// parent folder (GOM keeps "Mesh/Mesh/Mesh/Daten" and
/// "Mesh/AxialRadial/Cylinder/Name" as siblings).
/// </summary>
public sealed record CxMeshEntry(int Index, string Name, CxChunk Chunk, int Id = 0, CxMeshKind Kind = CxMeshKind.Scan, int VertexCount = 0, int TriangleCount = 0, bool Legacy = false, bool Rfz = false);

/// <summary>
/// Triangle mesh from a CX project. Positions are relative to
/// <see cref="Origin"/>, which is nonzero for projects with
/// coordinates far from zero.
/// </summary>
public sealed class CxMesh
{
    public CxMesh(string name, float[] positions, uint[] indices,
                  Vec3d origin, bool doublePrecision)
    {
        Name = name;
        Positions = positions;
        Indices = indices;
        Origin = origin;
        DoublePrecision = doublePrecision;
    }

    public string Name { get; }
    public float[] Positions { get; }
    public uint[] Indices { get; }
    public Vec3d Origin { get; }
    public bool DoublePrecision { get; }

    public int VertexCount => Positions.Length / 3;
    public int TriangleCount => Indices.Length / 3;
}

/// <summary>
/// A colour comparison of the scan against its nominal: the scan's
/// grid with the signed deviation at every point. Positions are
/// relative to <see cref="Origin"/>, like CxMesh's.
/// </summary>
public sealed class CxCompareMesh
{
    public CxCompareMesh(string name,
                         float[] positions, float[] normals,
                         uint[] indices, Vec3d origin, float[] deviations)
    {
        Name = name;
        Positions = positions;
        Normals = normals;
        Indices = indices;
        Origin = origin;
        Deviations = deviations;
    }

    /// <summary>
    /// The side of the scan that lies on the other side of the
    /// part. Per vertex, null unless the geometry says the scan
    /// really is a single sheet.
    /// </summary>
    public bool[]? OtherSide { get; init; }

    public string Name { get; }
    public float[] Positions { get; }
    public float[] Normals { get; }
    public uint[] Indices { get; }
    public Vec3d Origin { get; }

    /// Per vertex, NaN where the project stores no finite value.
    public float[] Deviations { get; }

    public int VertexCount => Positions.Length / 3;
    public int TriangleCount => Indices.Length / 3;
}

public static class CxProject
{
    // Table keys of the chunks that describe a mesh.
    public const uint MeshGroupType = 40000;
    public const uint MeshNameType = 40002;
    public const uint MeshDataType = 440000;
    public const uint MeshVertexCountType = 40004;
    public const uint MeshTriangleCountType = 40005;
    public const uint MeshIdType = 40008;
    public const uint MeshKindType = 40012;

    /// <summary>
    /// Lists all mesh chunks in the file, in file order.
    /// </summary>
    public static IReadOnlyList<CxMeshEntry> ListMeshes(string path)
    {
        using var stream = Open(path);
        return ListMeshes(CxContainer.Read(stream));
    }

    public static IReadOnlyList<CxMeshEntry> ListMeshes(CxContainer container)
    {
        if (container.IsLegacy) return CxLegacyFile.ListMeshes(container);
        var entries = new List<CxMeshEntry>();

        foreach (var chunk in container.All)
        {
            // Only leaf data chunks are meshes; containers with the same key are skipped.
            if (chunk.Type != MeshDataType || chunk.IsContainer) continue;

            // The fallback number counts all earlier entries, named or not, so an unnamed third
            // mesh becomes "Netz 3".
            var name = FindMeshName(container, chunk) ?? $"Netz {entries.Count + 1}";

            var small = Small(container, chunk, MeshKindType, 5);
            // minLength 5 guarantees that byte 4 exists. Only the value 1 there means FreeForm, the CAD reference.
            var kind = small != null && small[4] == 1
                     ? CxMeshKind.Cad : CxMeshKind.Scan;

            // Index is the position in this list, which is the index ReadMesh expects.
            entries.Add(new CxMeshEntry(entries.Count, name, chunk,
                                        Number(container, chunk, MeshIdType), kind,
                                        Number(container, chunk, MeshVertexCountType),
                                        Number(container, chunk, MeshTriangleCountType)));
        }
        return entries;
    }

    /// The payload of the first chunk with <paramref name="type"/>
    /// under a mesh chunk's parent, if it is small and present.
    private static byte[]? Small(CxContainer container, CxChunk meshChunk,
                                 uint type, int minLength)
    {
        if (meshChunk.Parent == null) return null;
        // The search covers the parent's whole subtree, the mesh chunk included, in stack order,
        // so later siblings are visited first.
        var pending = new Stack<CxChunk>(meshChunk.Parent.Children);
        while (pending.Count > 0)
        {
            var chunk = pending.Pop();
            if (chunk.Type == type && !chunk.IsContainer)
            {
                // The search stops at the first chunk of the type even when its size is rejected,
                // and the result is then null.
                return chunk.PayloadLength >= minLength
                    && chunk.PayloadLength <= 65536
                    ? container.ReadPayload(chunk) : null;
            }
            foreach (var child in chunk.Children) pending.Push(child);
        }
        return null;
    }

    private static int Number(CxContainer container, CxChunk meshChunk, uint type)
    {
        var small = Small(container, meshChunk, type, 4);
        // Absent or rejected chunks give 0. Only the first four bytes are read.
        return small == null ? 0
             : BinaryPrimitives.ReadInt32LittleEndian(small);
    }

    /// <summary>
    /// Triangle mesh number <paramref name="index"/> of a project.
    /// </summary>
    public static CxMesh ReadMesh(string path, int index,
                                  Action<double>? progress = null,
                                  CancellationToken cancellation = default)
    {
        using var stream = Open(path);
        var container = CxContainer.Read(stream);
        var meshes = ListMeshes(container);
        // Indices follow ListMeshes for the same container, so the file is listed again on each
        // read.
        if (index < 0 || index >= meshes.Count)
            throw new InvalidDataException("Netz nicht vorhanden.");

        progress?.Invoke(0.02);
        var payload = container.ReadPayload(meshes[index].Chunk);
        progress?.Invoke(0.4);

        // Rfz entries use the legacy decoder; all others go through the four-stream Decode.
        return meshes[index].Rfz
            ? CxLegacyFile.DecodeRfz(meshes[index], payload, progress,
                                     cancellation)
            : Decode(meshes[index].Name, payload, progress, cancellation);
    }

    public static CxMesh Decode(string name, byte[] payload,
                                Action<double>? progress = null,
                                CancellationToken cancellation = default)
    {
        var streams = SpcmStream.FindAll(payload);
        // Exactly four streams are required. Only the first (points) and the fourth (triangles)
        // are read.
        if (streams.Count != 4)
            throw new InvalidDataException(
                $"Netz mit {streams.Count} statt 4 Datenströmen.");

        var vertices = streams[0];
        var faces = streams[3];
        // 12 bytes are three floats per point, 24 are three doubles.
        if ((vertices.ElementSize != 12 && vertices.ElementSize != 24) ||
            vertices.UncompressedSize % vertices.ElementSize != 0)
            throw new InvalidDataException(
                $"Punkte mit {vertices.ElementSize} Byte je Element.");
        if (faces.ElementSize != 12 || faces.UncompressedSize % 12 != 0)
            throw new InvalidDataException(
                $"Dreiecke mit {faces.ElementSize} Byte je Element.");

        var warnings = new List<string>();
        var raw = vertices.Decompress(payload, warnings, cancellation);
        progress?.Invoke(0.65);
        var indices = faces.Decompress(payload, warnings, cancellation);
        progress?.Invoke(0.85);

        // Both streams are decompressed before failing, and only the first warning is reported.
        if (warnings.Count > 0)
            throw new InvalidDataException(warnings[0]);

        return Build(name, raw,
                     isDouble: vertices.ElementSize == 24,
                     indices, firstIndex: 0);
    }

    /// <summary>
    /// Turns raw little-endian vertices and indices into a mesh.
    /// Coordinates are kept relative to an origin near the data, so
    /// float positions stay precise.
    /// </summary>
    internal static CxMesh Build(string name, byte[] vertexBytes, bool isDouble,
                                 byte[] triangleBytes, uint firstIndex)
    {
        // Decode has already checked that the byte count divides evenly by the element size, so
        // positions matches src in length.
        var count = vertexBytes.Length / (isDouble ? 24 : 12);
        var positions = new float[count * 3];
        var origin = Vec3d.Zero;

        if (isDouble)
        {
            // Condensed streams keep coordinate doubles.
            var src = MemoryMarshal.Cast<byte, double>(vertexBytes);
            if (count > 0) origin = MeshTools.ChooseOrigin(new Vec3d(src[0], src[1], src[2]));
            for (var i = 0; i < src.Length; i += 3)
            {
                positions[i] = (float)(src[i] - origin.X);
                positions[i + 1] = (float)(src[i + 1] - origin.Y);
                positions[i + 2] = (float)(src[i + 2] - origin.Z);
            }
        }
        else
        {
            var src = MemoryMarshal.Cast<byte, float>(vertexBytes);
            if (count > 0) origin = MeshTools.ChooseOrigin(new Vec3d(src[0], src[1], src[2]));
            // With a zero origin the floats are copied unchanged, so no rounding is added.
            if (origin == Vec3d.Zero)
            {
                src.CopyTo(positions);
            }
            else
            {
                for (var i = 0; i < src.Length; i += 3)
                {
                    positions[i] = (float)(src[i] - origin.X);
                    positions[i + 1] = (float)(src[i + 1] - origin.Y);
                    positions[i + 2] = (float)(src[i + 2] - origin.Z);
                }
            }
        }

        // This runs after the shift and the cast to float, so it also catches doubles too large
        // for a float, not only NaN and infinity in the file.
        foreach (var v in positions)
            if (!float.IsFinite(v))
                throw new InvalidDataException("Punkt mit ungültiger Koordinate.");

        // The cast drops trailing bytes that do not fill a whole uint.
        var indices = MemoryMarshal.Cast<byte, uint>(triangleBytes).ToArray();
        for (var i = 0; i < indices.Length; i++)
        {
            // Unsigned subtraction wraps indices below firstIndex to values near uint.MaxValue.
            // This single check therefore rejects both too-small and too-large indices; with
            // firstIndex 1, a raw 0 becomes 4294967295.
            var index = indices[i] - firstIndex;
            if (index >= (uint)count)
                throw new InvalidDataException(
                    $"Dreieck verweist auf Punkt {indices[i]}, vorhanden sind {count}.");
            indices[i] = index;
        }

        return new CxMesh(name, positions, indices, origin, isDouble);
    }

    /// <summary>
    /// The colour comparison referenced by a project: its scan
    /// grid plus the signed deviation of every point, with
    /// per-vertex normals for shading.
    /// </summary>
    public static CxCompareMesh ReadCompare(string path, CxChunk chunk, string name,
                                           Action<double>? progress = null,
                                           CancellationToken cancellation = default)
    {
        byte[] block;
        using (var stream = Open(path))
        {
            // Checked before the cast to int, which would otherwise overflow for payloads beyond
            // Array.MaxLength.
            if (chunk.PayloadLength > Array.MaxLength)
                throw new InvalidDataException("Vergleich größer als 2 GB.");
            block = new byte[(int)chunk.PayloadLength];
            stream.Position = chunk.PayloadOffset;
            stream.ReadExactly(block);
        }
        progress?.Invoke(0.3);

        // The point cloud is the second stream, the deviation the ninth,
        // the index stream the eleventh.
        var streams = SpcmStream.FindAll(block);
        if (streams.Count < 11)
            throw new InvalidDataException(
                $"Vergleich mit {streams.Count} Datenströmen enthält keine Farbkarte.");
        var cloud = streams[1];
        var deviation = streams[8];
        var faces = streams[10];
        // Each point is three doubles, so 1000 points need 24000 bytes of cloud and 8000 bytes of
        // deviation.
        var count = cloud.UncompressedSize / 24;
        if (cloud.ElementSize != 24 || cloud.UncompressedSize % 24 != 0 ||
            faces.ElementSize != 12 || faces.UncompressedSize % 12 != 0 ||
            deviation.UncompressedSize != count * 8)
            throw new InvalidDataException(
                "Die Datenströme des Vergleichs passen nicht zueinander.");

        var warnings = new List<string>();
        var raw = cloud.Decompress(block, warnings, cancellation);
        progress?.Invoke(0.5);
        var dev = deviation.Decompress(block, warnings, cancellation);
        progress?.Invoke(0.7);
        var indices = faces.Decompress(block, warnings, cancellation);
        progress?.Invoke(0.85);

        if (warnings.Count > 0)
            throw new InvalidDataException(warnings[0]);

        var src = MemoryMarshal.Cast<byte, double>(raw);
        var origin = count > 0 ? MeshTools.ChooseOrigin(new Vec3d(src[0], src[1], src[2])) : Vec3d.Zero;
        var positions = new float[count * 3];
        for (var i = 0; i < src.Length; i += 3)
        {
            positions[i] = (float)(src[i] - origin.X);
            positions[i + 1] = (float)(src[i + 1] - origin.Y);
            positions[i + 2] = (float)(src[i + 2] - origin.Z);
        }
        foreach (var v in positions)
            if (!float.IsFinite(v))
                throw new InvalidDataException("Punkt mit ungültiger Koordinate.");

        var tris = MemoryMarshal.Cast<byte, uint>(indices).ToArray();
        foreach (var index in tris)
            if (index >= (uint)count)
                throw new InvalidDataException(
                    $"Dreieck verweist auf Punkt {index}, vorhanden sind {count}.");

        var values = MemoryMarshal.Cast<byte, double>(dev);
        var deviations = new float[count];
        for (var i = 0; i < count; i++)
            deviations[i] = double.IsFinite(values[i]) ? (float)values[i] : float.NaN;

        return new CxCompareMesh(name, positions,
                                 MeshTools.SmoothNormals(positions, count, tris,
                                                        tris.Length),
                                 tris, origin, deviations)
            { OtherSide = OtherSideOfSheet(positions, tris) };
    }

    /// <summary>
    /// Which of a one-sided scan's two sides lies on the other
    /// side of the part. Null unless the scan really is a single
    /// sheet: most facet normals lie along one axis, and one of
    /// the two directions along it clearly outweighs the other.
    /// </summary>
    public static bool[]? OtherSideOfSheet(
        float[] positions, uint[] indices)
    {
        var triangles = indices.Length / 3;

        // The dominant axis of the facet normals, by the sum of the
        // absolute values of their components.
        var normals = new float[indices.Length];
        double ax = 0, ay = 0, az = 0;
        for (var t = 0; t < triangles; t++)
        {
            // Multiplying by 3L widens to long, so indices above a third of uint's range cannot
            // wrap.
            long a = indices[t * 3] * 3L, b = indices[t * 3 + 1] * 3L,
                 c = indices[t * 3 + 2] * 3L;
            float e1x = positions[b] - positions[a],
                  e1y = positions[b + 1] - positions[a + 1],
                  e1z = positions[b + 2] - positions[a + 2],
                  e2x = positions[c] - positions[a],
                  e2y = positions[c + 1] - positions[a + 1],
                  e2z = positions[c + 2] - positions[a + 2];
            var px = e1y * e2z - e1z * e2y;
            var py = e1z * e2x - e1x * e2z;
            var pz = e1x * e2y - e1y * e2x;
            normals[t * 3] = px;
            normals[t * 3 + 1] = py;
            normals[t * 3 + 2] = pz;
            ax += Math.Abs(px);
            ay += Math.Abs(py);
            az += Math.Abs(pz);
        }
        var total = ax + ay + az;
        // Ties go to x first, then y.
        var axis = ax >= ay && ax >= az ? 0 : ay >= az ? 1 : 2;
        // The dominant axis must carry at least 55% of the summed absolute components, so with
        // ax=6, ay=3, az=1 the scan passes (6 >= 5.5). An empty or fully degenerate mesh has total
        // 0 and gives null.
        if (total <= 0 || Math.Max(ax, Math.Max(ay, az)) < 0.55 * total) return null;

        // Sign per triangle along that axis; triangles too steep to
        // say are left out.
        var sign = new sbyte[triangles];
        var pos = 0;
        var neg = 0;
        for (var t = 0; t < triangles; t++)
        {
            var nx = normals[t * 3];
            var ny = normals[t * 3 + 1];
            var nz = normals[t * 3 + 2];
            var comp = normals[t * 3 + axis];
            var mag = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            // Triangles whose normal lies more than 60 degrees off the axis (|comp| < half the
            // length) count for neither side and leave sign at 0.
            if (mag <= 0f || Math.Abs(comp) < 0.5f * mag) continue;
            if (comp > 0f)
            {
                sign[t] = 1;
                pos++;
            }
            else
            {
                sign[t] = -1;
                neg++;
            }
        }
        // Both directions must occur, and the larger count must be at least three times the
        // smaller. With pos=90 this passes for neg=30 and fails for neg=31.
        if (Math.Min(pos, neg) == 0 || Math.Max(pos, neg) < 3 * Math.Min(pos, neg)) return null;
        // The side chosen is the minority direction, so the flags returned mark the less common
        // facing.
        var side = (sbyte)(pos < neg ? 1 : -1);

        // A vertex measured from both sides sits on both surfaces.
        var right = new bool[positions.Length / 3];
        var left = new bool[right.Length];
        for (var t = 0; t < triangles; t++)
            if (sign[t] != 0)
            {
                var flags = sign[t] == side ? right : left;
                flags[indices[t * 3]] = flags[indices[t * 3 + 1]] =
                    flags[indices[t * 3 + 2]] = true;
            }
        var any = false;
        for (var i = 0; i < right.Length; i++)
        {
            // Vertices shared with a majority-facing triangle are cleared. If none remain, the
            // result is null rather than an all-false array.
            right[i] = right[i] && !left[i];
            any |= right[i];
        }
        return any ? right : null;
    }

    private static string? FindMeshName(CxContainer container, CxChunk meshChunk)
    {
        // The name chunk shares the mesh's parent folder.
        if (meshChunk.Parent == null) return null;
        var pending = new Stack<CxChunk>(meshChunk.Parent.Children);
        while (pending.Count > 0)
        {
            var chunk = pending.Pop();
            // Unlike Small, an oversized name chunk does not end the search; its children are
            // still searched.
            if (chunk.Type == MeshNameType && !chunk.IsContainer &&
                chunk.PayloadLength <= 64 * 1024)
            {
                return CxContainer.FindName(container.ReadPayload(chunk));
            }
            foreach (var child in chunk.Children) pending.Push(child);
        }
        return null;
    }

    private static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, FileOptions.RandomAccess);
}
