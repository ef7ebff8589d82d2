/*
 * Lists the meshes of legacy CX containers by scanning the raw bytes, and unpacks the rfz variant
 * of those meshes. Scan first looks for "spcm" stream headers and takes each group of four
 * consecutive headers that pass size and gap checks as one mesh. Only if that finds nothing does
 * it fall back to runs of chained rfz blocks, again grouped by four. For each mesh, FindName
 * searches the bytes just before the vertex data for a name and a kind. File streams have their
 * listing cached, and DecodeRfz later turns an rfz entry's payload into a mesh.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using ViewIt3D.Core.Import.Xrl;

namespace ViewIt3D.Core.Import.Cx;

/// <summary>Meshes of CX containers that do not use the newer protobuf layout.</summary>
public static class CxLegacyFile
{
    private const int WindowSize = 8 * 1024 * 1024;
    /// <summary>
    /// Within one spcm mesh, each stream must start less than this many bytes after the previous
    /// stream ends.
    /// </summary>
    private const int MaxGap = 4096;
    private const int NameSearch = 2048;
    /// <summary>
    /// Consecutive rfz runs of one mesh are separated by exactly this many bytes, which FindRfzRuns
    /// reads as the next run's element count.
    /// </summary>
    private const int RfzGap = 4;
    /// <summary>
    /// When the cache reaches this many files it is emptied completely rather than losing single
    /// entries.
    /// </summary>
    private const int ListedLimit = 8;
    /// <summary>
    /// The key includes length and last write time, so a file rewritten in place is scanned again.
    /// </summary>
    private static readonly Dictionary<(string Path, long Length, DateTime Time), IReadOnlyList<CxMeshEntry>> Listed = new();

    /// <summary>Meshes of a file opened previously keep their block lists, so the listing survives the close.</summary>
    public static IReadOnlyList<CxMeshEntry> ListMeshes(CxContainer container) => ListMeshes(container.Stream);

    public static IReadOnlyList<CxMeshEntry> ListMeshes(Stream stream)
    {
        // Only file streams are cached, because only they provide a path to key on; any other
        // stream is scanned on every call.
        if (stream is not FileStream file)
            return Scan(stream);
        (string Path, long Length, DateTime Time) key;
        // If the path or timestamp cannot be read, the listing is still produced, just without
        // caching.
        try { key = (Path.GetFullPath(file.Name), file.Length, File.GetLastWriteTimeUtc(file.Name)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return Scan(stream); }
        lock (Listed)
            if (Listed.TryGetValue(key, out var known))
                return known;
        // The lock is not held while scanning, so two threads may scan the same file at once; the
        // later result overwrites the earlier one.
        var listed = Scan(stream);
        lock (Listed)
        {
            if (Listed.Count >= ListedLimit)
                Listed.Clear();
            Listed[key] = listed;
        }
        return listed;
    }

    private static IReadOnlyList<CxMeshEntry> Scan(Stream stream)
    {
        var streams = FindStreams(stream);
        var entries = new List<CxMeshEntry>();
        for (var start = 0; start + 3 < streams.Count; start++)
        {
            var vertices = streams[start];
            var colors = streams[start + 1];
            var triangleColors = streams[start + 2];
            var triangles = streams[start + 3];
            // Expected sizes for a mesh of 100 vertices and 50 triangles: vertices 1200 or 2400
            // bytes (12 or 24 per element), vertex colors 200 bytes, triangle colors 100 bytes,
            // triangles 600 bytes.
            if (vertices.ElementSize is not (12 or 24) || vertices.UncompressedSize % vertices.ElementSize != 0 || vertices.ElementCount <= 0
                || colors.ElementSize != 1 || colors.UncompressedSize != 2L * vertices.ElementCount
                || triangles.ElementSize != 12 || triangles.UncompressedSize % 12 != 0 || triangles.ElementCount <= 0
                || triangleColors.ElementSize != 1 || triangleColors.UncompressedSize != 2L * triangles.ElementCount
                || colors.Offset - vertices.EndOffset >= MaxGap || triangleColors.Offset - colors.EndOffset >= MaxGap || triangles.Offset - triangleColors.EndOffset >= MaxGap)
                continue;
            var (name, kind) = FindName(stream, vertices.Offset, (uint)vertices.ElementCount, (uint)triangles.ElementCount);
            // The chunk spans from one header size before the vertex stream to the end of the
            // triangle stream.
            var chunk = new CxChunk { Index = entries.Count, Offset = vertices.Offset - CxContainer.ChunkHeaderSize, DeclaredLength = triangles.EndOffset - vertices.Offset + CxContainer.ChunkHeaderSize, Type = CxProject.MeshDataType };
            entries.Add(new CxMeshEntry(entries.Count, name ?? $"Netz {entries.Count + 1}", chunk, 0, kind, (int)vertices.ElementCount, (int)triangles.ElementCount, true, false));
            // Together with the loop's own increment, this moves past all four streams of the
            // accepted mesh; a rejected group advances by only one header.
            start += 3;
        }
        // Rfz runs are searched only when no spcm mesh was found.
        return Distinct(entries.Count > 0 ? entries : ListRfzMeshes(stream));
    }

    // Two meshes may share a name; the entries stay apart, only the names need to be unique.
    private static List<CxMeshEntry> Distinct(List<CxMeshEntry> entries)
    {
        var used = new HashSet<string>();
        for (var i = 0; i < entries.Count; i++)
        {
            var name = entries[i].Name;
            // Suffixes are tried from (2) upwards; three meshes named "Part" become "Part", "Part
            // (2)" and "Part (3)". A later mesh that is already called "Part (2)" then becomes
            // "Part (2) (2)".
            for (var copy = 2; !used.Add(name); copy++)
                name = $"{entries[i].Name} ({copy})";
            if (name != entries[i].Name)
                entries[i] = entries[i] with { Name = name };
        }
        return entries;
    }

    /// <summary>Old CAD writes meshes as runs of rfz chunks. Four runs of one mesh follow one by one.</summary>
    private static List<CxMeshEntry> ListRfzMeshes(Stream stream)
    {
        var runs = FindRfzRuns(stream);
        var entries = new List<CxMeshEntry>();
        for (var start = 0; start + 3 < runs.Count; start++)
        {
            var vertices = runs[start];
            var colors = runs[start + 1];
            var normals = runs[start + 2];
            var faces = runs[start + 3];
            var (pointCount, triangleCount) = (vertices.Count, faces.Count);
            // The upper bound keeps both counts within int range for the casts below. For 100
            // points and 50 triangles, the runs must unpack to 1200 or 2400 bytes, 1200 bytes, 200
            // bytes and 600 bytes, in that order.
            if (pointCount <= 0 || triangleCount <= 0 || pointCount > int.MaxValue / 3 || triangleCount > int.MaxValue / 3
                || vertices.UnpackedSize != 12L * pointCount && vertices.UnpackedSize != 24L * pointCount
                || colors.Count != pointCount || colors.UnpackedSize != 12L * pointCount
                || normals.Count != pointCount || normals.UnpackedSize != 2L * pointCount
                || faces.UnpackedSize != 12L * triangleCount
                || colors.Offset - vertices.EndOffset != RfzGap || normals.Offset - colors.EndOffset != RfzGap || faces.Offset - normals.EndOffset != RfzGap)
                continue;
            var (name, kind) = FindName(stream, vertices.Offset, (uint)pointCount, (uint)triangleCount);
            var chunk = new CxChunk { Index = entries.Count, Offset = vertices.Offset - CxContainer.ChunkHeaderSize, DeclaredLength = faces.EndOffset - vertices.Offset + CxContainer.ChunkHeaderSize, Type = CxProject.MeshDataType };
            entries.Add(new CxMeshEntry(entries.Count, name ?? $"Netz {entries.Count + 1}", chunk, 0, kind, (int)pointCount, (int)triangleCount, true, true));
            start += 3;
        }
        return entries;
    }

    /// <summary>
    /// The payload must begin with the first block of the point run. Each following run starts
    /// RfzGap bytes after the previous one ends, skipping its count field.
    /// </summary>
    public static CxMesh DecodeRfz(CxMeshEntry entry, byte[] payload, Action<double>? progress = null, CancellationToken cancellation = default)
    {
        var points = Blocks(payload, 0, out var position);
        var normals = Blocks(payload, position + RfzGap, out position);
        var colors = Blocks(payload, position + RfzGap, out position);
        var faces = Blocks(payload, position + RfzGap, out _);
        var pointBytes = points.Sum(static b => b.Unpacked);
        var faceBytes = faces.Sum(static b => b.Unpacked);
        // The stride is derived from the size: 2400 unpacked bytes for 100 vertices gives 24,
        // which becomes the true flag passed to Build.
        var stride = entry.VertexCount > 0 ? (int)(pointBytes / entry.VertexCount) : 0;
        // The second and third runs only have to contain at least one block; they are never
        // unpacked.
        if (stride is not (12 or 24) || pointBytes != (long)stride * entry.VertexCount || normals.Count == 0 || colors.Count == 0 || faceBytes != 12L * entry.TriangleCount)
            throw new InvalidDataException("Die Datenfolgen des Netzes passen nicht zueinander.");
        var pointData = Unpack(payload, points, pointBytes, cancellation);
        progress?.Invoke(0.65);
        var faceData = Unpack(payload, faces, faceBytes, cancellation);
        progress?.Invoke(0.85);
        return CxProject.Build(entry.Name, pointData, stride == 24, faceData, 1);
    }

    /// <summary>
    /// Each block has a 16-byte header with the unpacked size at offset 4 and the packed size at
    /// offset 8, followed by the packed data. Parsing stops at the first position that is not a
    /// block, and end reports that position.
    /// </summary>
    private static List<RfzBlock> Blocks(byte[] data, int position, out int end)
    {
        var blocks = new List<RfzBlock>();
        var target = 0L;
        while (Rfz.IsBlock(data.AsSpan(), position))
        {
            var unpacked = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position + 4));
            var packed = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position + 8));
            blocks.Add(new RfzBlock(position + 16, packed, unpacked, target));
            // Targets add up so the blocks fill the output back to back; blocks of 65536 and 30000
            // unpacked bytes get targets 0 and 65536.
            target += unpacked;
            position += 16 + packed;
        }
        end = position;
        return blocks;
    }

    private static byte[] Unpack(byte[] data, List<RfzBlock> blocks, long length, CancellationToken cancellation)
    {
        if (length > Array.MaxLength)
            throw new InvalidDataException("Netz größer als 2 GB.");
        var output = new byte[length];
        try
        {
            // The blocks write to separate output ranges given by their targets, so they can be
            // decoded in parallel without locking.
            Parallel.ForEach(blocks, new ParallelOptions { CancellationToken = cancellation }, b =>
            {
                Rfz.DecodeBlock(data.AsSpan(b.Data, b.Packed), b.Unpacked).CopyTo(output, b.Target);
            });
        }
        catch (AggregateException exception)
        {
            // Only the first inner failure is kept. Cancellation raises
            // OperationCanceledException, which this catch does not handle.
            throw new InvalidDataException("Ein Datenblock des Netzes lässt sich nicht entpacken.", exception.InnerException ?? exception);
        }
        return output;
    }

    internal static List<SpcmStream.Header> FindStreams(Stream stream)
    {
        var headers = new List<SpcmStream.Header>();
        var window = new byte[WindowSize];
        // The scan starts 200 bytes into the stream.
        for (var start = 200L; start < stream.Length;)
        {
            stream.Position = start;
            var read = stream.ReadAtLeast(window, (int)Math.Min(window.Length, stream.Length - start), false);
            if (read < 4)
                break;
            var found = window.AsSpan(0, read).IndexOf("spcm"u8);
            if (found < 0)
            {
                // Stepping back three bytes lets a "spcm" split across two reads be found by the
                // next read.
                start += read - 3;
                continue;
            }
            var position = start + found;
            if (SpcmStream.Probe(stream, position) is { } header)
            {
                headers.Add(header);
                // After a valid header the scan jumps to the end of that stream, so its contents
                // are never searched for markers.
                start = header.EndOffset;
            }
            else
                start = position + 1;
        }
        return headers;
    }

    internal static List<RfzRun> FindRfzRuns(Stream stream)
    {
        var runs = new List<RfzRun>();
        var window = new byte[WindowSize];
        // The 16-byte block header plus the first data byte, which BlockAt requires to be 'H'.
        var head = new byte[17];
        for (var start = 200L; start < stream.Length;)
        {
            stream.Position = start;
            var read = stream.ReadAtLeast(window, (int)Math.Min(window.Length, stream.Length - start), false);
            if (read < 3)
                break;
            var found = window.AsSpan(0, read).IndexOf("rfz"u8);
            if (found < 0)
            {
                // Two bytes of overlap catch an "rfz" marker split across reads.
                start += read - 2;
                continue;
            }
            var position = start + found;
            var end = position;
            var unpacked = 0L;
            while (true)
            {
                // Blocks are chained for as long as each next block starts right where the
                // previous one's packed data ends; the second value is the block's unpacked size.
                var (packed, target) = BlockAt(stream, end, head);
                if (packed <= 0)
                    break;
                unpacked += target;
                end += 16 + packed;
            }
            // A marker that is not the start of a valid block is skipped one byte at a time.
            if (end == position)
            {
                start = position + 1;
                continue;
            }
            // The four bytes before the first block hold the run's element count.
            var count = 0u;
            if (position >= 4)
            {
                stream.Position = position - 4;
                stream.ReadExactly(head, 0, 4);
                count = BinaryPrimitives.ReadUInt32LittleEndian(head);
            }
            runs.Add(new RfzRun(position, end, unpacked, count));
            start = end;
        }
        return runs;
    }

    private static (int Packed, int Unpacked) BlockAt(Stream stream, long position, byte[] head)
    {
        if (position + head.Length > stream.Length)
            return (0, 0);
        stream.Position = position;
        stream.ReadExactly(head);
        if (!head.AsSpan(0, 3).SequenceEqual("rfz"u8) || head[16] != 'H')
            return (0, 0);
        var target = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4));
        var packed = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(8));
        // A block is accepted only if its unpacked size is larger than its packed size and at most
        // 128 KiB, and its packed data ends inside the stream.
        if (packed <= 0 || target <= packed || target > 128 * 1024 || position + 16 + packed > stream.Length)
            return (0, 0);
        return (packed, target);
    }

    private static (string? Name, CxMeshKind Kind) FindName(Stream stream, long data, uint points, uint triangles)
    {
        // The search covers up to NameSearch bytes before the data but never starts before offset
        // 200.
        var from = Math.Max(200L, data - NameSearch);
        var around = new byte[data - from];
        stream.Position = from;
        stream.ReadExactly(around);
        CxMeshKind? kind = null;
        // Scanning backwards finds the point and triangle pair closest to the data. A preceding 1
        // followed by a flag of 0 or 1 sets the kind, with 1 meaning Cad.
        for (var i = around.Length - 8; i >= 8 && kind is null; i--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(around.AsSpan(i)) != points || BinaryPrimitives.ReadUInt32LittleEndian(around.AsSpan(i + 4)) != triangles)
                continue;
            var face = BinaryPrimitives.ReadUInt32LittleEndian(around.AsSpan(i - 4));
            if (BinaryPrimitives.ReadUInt32LittleEndian(around.AsSpan(i - 8)) == 1 && face <= 1)
                kind = face == 1 ? CxMeshKind.Cad : CxMeshKind.Scan;
        }
        (int Position, string Name, CxMeshKind Kind)? prefixed = null;
        // This pass looks for a value of 6 or 7, a kind byte of 0 or 1, an item count, an even
        // byte length between 2 and 512, and then UTF-16 text.
        for (var i = around.Length - 8; i >= 5 && prefixed is null; i--)
        {
            var prefix = BinaryPrimitives.ReadUInt32LittleEndian(around.AsSpan(i - 5));
            if (prefix is not (6 or 7) || around[i - 1] > 1)
                continue;
            var count = BinaryPrimitives.ReadUInt32LittleEndian(around.AsSpan(i));
            var bytes = BinaryPrimitives.ReadUInt32LittleEndian(around.AsSpan(i + 4));
            if (count is 0 or > 0x00FFFFFF || bytes is < 2 or > 512 || (bytes & 1) != 0 || i + 8 + bytes > around.Length)
                continue;
            if (Text(around, i + 8, (int)bytes) is { } name)
                prefixed = (i, name, around[i - 1] == 1 ? CxMeshKind.Cad : CxMeshKind.Scan);
        }
        // The text ends right before the marker 1, 13, 0 and is preceded by its byte count.
        (int Position, string Name)? sized = null;
        // Each marker found is tested with text sizes from 2 bytes upwards, so the shortest size
        // whose preceding length field matches is chosen.
        for (var i = around.Length - 8; i >= 8 && sized is null; i--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(around.AsSpan(i)) != 13
                || BinaryPrimitives.ReadUInt32LittleEndian(around.AsSpan(i - 4)) != 1 || BinaryPrimitives.ReadUInt32LittleEndian(around.AsSpan(i + 4)) != 0)
                continue;
            var end = i - 4;
            for (var size = 2; size <= 512 && end - size - 4 >= 0 && sized is null; size += 2)
            {
                if (BinaryPrimitives.ReadUInt32LittleEndian(around.AsSpan(end - size - 4)) == size)
                    if (Text(around, end - size, size) is { } name)
                        sized = (end - size, name);
            }
        }
        // The prefixed name wins when it lies later in the window, i.e. closer to the data. The
        // kind comes from the pair pass if that found one.
        if (prefixed is { } before && (sized is null || before.Position > sized.Value.Position))
            return (before.Name, kind ?? before.Kind);
        // A kind is needed even when no name was found, so Scan is the default.
        return (sized?.Name, kind ?? CxMeshKind.Scan);
    }

    private static string? Text(byte[] bytes, int at, int length)
    {
        var text = Encoding.Unicode.GetString(bytes, at, length);
        // Text is rejected if it contains control characters, DEL or any surrogate (which excludes
        // characters outside the BMP), or if it is only whitespace.
        return text.Any(static c => c < 32 || c == 127 || char.IsSurrogate(c)) || text.Trim().Length == 0 ? null : text;
    }

    /// <summary>
    /// Data is the offset of the packed bytes in the payload; Target is the offset of the unpacked
    /// bytes in the output array.
    /// </summary>
    private readonly record struct RfzBlock(int Data, int Packed, int Unpacked, long Target);
    /// <summary>
    /// Offset is the first block's marker, EndOffset lies just past the last block's data, and
    /// Count is read from the four bytes before Offset.
    /// </summary>
    internal readonly record struct RfzRun(long Offset, long EndOffset, long UnpackedSize, uint Count);
}
