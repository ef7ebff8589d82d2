/*
 * Keeps a prebuilt point-cloud octree in a binary cache file so a source can be reopened without
 * rebuilding its hierarchy. Static helpers derive a cache path from the source path, clean up
 * leftover temporary build files, and open a cache only if it still matches the source's size and
 * write time. Open reads the fixed 512-byte header and the whole node table into memory but leaves
 * the points on disk. The read handle stays open so ReadNode can fetch one node's points on demand
 * until Dispose closes it. The internal write helpers and PackedPoint produce the byte layout that
 * Open and ReadNode expect.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ViewIt3D.Core.Streaming;

/// <summary>
/// Datei einer vorab gebauten Punktwolken-Octree-Hierarchie (<c>.svoc</c>). Zweck: die in der
/// Sitzung zurückgelassene Quelle (E57/LAS/LAZ — lokal oder in einer Workspace-Quelle) ohne
/// Wartezeit wiedereröffnen können. Knotenpunkte liegen knotenweise und damit zonenweise in der
/// Datei; genau ein Writer baut sie und ersetzt sie atomar.
/// </summary>
/// <remarks>
/// Format (Little Endian, kompakt): Kopf (512 B, fester Platz für Zusätze), Knotenpunkte mit je 20 B in
/// Knotenreihenfolge (folgt dem Kopf), dann die Knotentabelle (je Knoten 84 B: Würfel, Offset,
/// Anzahl, Teilbaumgröße, Tiefe, 8 Teilwürfel).
/// </remarks>
public sealed class OctreeCache : IDisposable
{
    /// <summary>
    /// Fields use bytes 0 to 81 plus at most 400 format bytes, so they end by byte 482. The rest of
    /// the 512 bytes stays zero.
    /// </summary>
    public const int HeaderSize = 512;
    private const uint Magic = 0x434F5653; // "SVOC"
    /// <summary>
    /// Open rejects any file whose version field differs, so a layout change needs a new value
    /// here.
    /// </summary>
    private const int Version = 1;

    /// <summary>
    /// This handle is opened by Open and closed only by Dispose. ReadNode reads through it, so it
    /// fails after Dispose.
    /// </summary>
    private readonly SafeFileHandle _file;

    private OctreeCache(string path, SafeFileHandle file, OctreeHeader header, OctreeNode[] nodes)
    {
        Path = path;
        _file = file;
        Header = header;
        Nodes = nodes;
    }

    public string Path { get; }
    public OctreeHeader Header { get; }
    /// <summary>Knoten in Aufbaureihenfolge (Wurzel am Index <see cref="OctreeHeader.Root"/>).</summary>
    public OctreeNode[] Nodes { get; }
    public OctreeNode Root => Nodes[Header.Root];
    /// <summary>
    /// Built from the root record's float box widened to double. Header.Origin is not added.
    /// </summary>
    public Geometry.Bounds3d Bounds => new() { Min = new Geometry.Vec3d(Root.MinX, Root.MinY, Root.MinZ), Max = new Geometry.Vec3d(Root.MaxX, Root.MaxY, Root.MaxZ) };

    /// <summary>Cache-Ordner der Sitzung.</summary>
    public static string DefaultFolder { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ViewIt3D", "Cache");

    /// <summary>
    /// Verbliebene halbfertige Aufbaudateien (Programm wurde währenddessen beendet) wegräumen.
    /// Liefert die Anzahl gelöschter Dateien.
    /// </summary>
    public static int RemoveOrphans(TimeSpan olderThan, string? folder = null)
    {
        int removed = 0;
        try
        {
            // A null folder means DefaultFolder. A missing directory yields 0 without scanning.
            string dir = folder ?? DefaultFolder;
            if (!Directory.Exists(dir)) return 0;
            foreach (string path in Directory.EnumerateFiles(dir, "*.svoc.tmp"))
            {
                try
                {
                    // Recently written files are kept, because a build may still be writing them.
                    // For example, with olderThan of one hour, a file last written 20 minutes ago
                    // is skipped.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < olderThan) continue;
                    File.Delete(path);
                    removed++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return removed;
    }

    /// <summary>
    /// Cache-Pfad einer Quelle (plus optionalem Sektionsbezeichner, z. B. für E57). Lesen geht
    /// immer über <see cref="TryOpenFor"/>.
    /// </summary>
    public static string CachePathFor(string source, string? folder = null, string? part = null)
    {
        // Lowercasing makes differently cased spellings of one path share a cache. The part is
        // appended after '#', so each E57 section gets its own file.
        string full = System.IO.Path.GetFullPath(source).ToLowerInvariant() + (part == null ? "" : "#" + part);
        // The hash is the first 16 hex characters, that is 8 bytes, of the SHA-1 of the UTF-8
        // string.
        string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(full)))[..16];
        string stem = System.IO.Path.GetFileNameWithoutExtension(source);
        // For example, "scan.e57" becomes "scan-<16 hex>.svoc". Stems longer than 40 characters
        // are cut to 40.
        if (stem.Length > 40) stem = stem[..40];
        return System.IO.Path.Combine(folder ?? DefaultFolder, $"{stem}-{hash}.svoc");
    }

    /// <summary>
    /// Vorhandenen, gültigen Cache einer Quelle öffnen. Gültig heißt: die Datei ist da und
    /// verweist auf exakt diese Quelle (Größe und Letzte-Änderung-Marke stimmen) — sonst
    /// <c>null</c> (und der Builder baut den Cache neu).
    /// </summary>
    public static OctreeCache? TryOpenFor(string source, string? folder = null, string? part = null)
    {
        string cache = CachePathFor(source, folder, part);
        if (!File.Exists(cache)) return null;
        try
        {
            OctreeCache opened = Open(cache);
            FileInfo src = new(source);
            // Both the length and the UTC tick count must equal the values recorded at build time.
            // A one-tick difference already counts as changed.
            if (opened.Header.SourceLength == src.Length && opened.Header.SourceTicks == src.LastWriteTimeUtc.Ticks)
                return opened;
            // The handle is released here, because the caller only gets null back and could not
            // close it.
            opened.Dispose(); // Quelle hat sich geändert
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { }
        return null;
    }

    public static OctreeCache Open(string path)
    {
        // FileShare.Read lets other readers open the cache at the same time and keeps writers out
        // while it is open.
        var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
        try
        {
            Span<byte> head = stackalloc byte[HeaderSize];
            RandomAccess.Read(handle, head, 0);
            if (BinaryPrimitives.ReadUInt32LittleEndian(head) != Magic
                || BinaryPrimitives.ReadInt32LittleEndian(head[4..]) != Version)
                throw new InvalidDataException("Keine gültige Cache-Datei.");
            // These offsets must match WriteHeader byte for byte.
            long nodeTableOffset = BinaryPrimitives.ReadInt64LittleEndian(head[8..]);
            int nodeCount = BinaryPrimitives.ReadInt32LittleEndian(head[16..]);
            var header = new OctreeHeader
            {
                Root = BinaryPrimitives.ReadInt32LittleEndian(head[20..]),
                SourceLength = BinaryPrimitives.ReadInt64LittleEndian(head[24..]),
                SourceTicks = BinaryPrimitives.ReadInt64LittleEndian(head[32..]),
                Origin = new(BinaryPrimitives.ReadDoubleLittleEndian(head[40..]),
                             BinaryPrimitives.ReadDoubleLittleEndian(head[48..]),
                             BinaryPrimitives.ReadDoubleLittleEndian(head[56..])),
                PointCount = BinaryPrimitives.ReadInt64LittleEndian(head[64..]),
                HasColor = head[72] != 0, HasIntensity = head[73] != 0, HasClassification = head[74] != 0,
                IntensityMin = BinaryPrimitives.ReadUInt16LittleEndian(head[76..]),
                IntensityMax = BinaryPrimitives.ReadUInt16LittleEndian(head[78..]),
                Format = Encoding.UTF8.GetString(head.Slice(82, BinaryPrimitives.ReadUInt16LittleEndian(head[80..]))),
            };
            // The 84L keeps nodeCount × 84 from overflowing int for large trees.
            var table = new byte[nodeCount * 84L];
            RandomAccess.Read(handle, table, nodeTableOffset);
            var nodes = new OctreeNode[nodeCount];
            for (int i = 0; i < nodeCount; i++)
                nodes[i] = ReadNodeRecord(table.AsSpan(i * 84));
            return new OctreeCache(path, handle, header, nodes);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>Datenpunkte eines Knotens (Position + Farb-/Attributdaten), von der Platte gelesen.</summary>
    public PackedPoint[] ReadNode(int index)
    {
        // The index is checked only by the array indexer. Count points are read from Offset
        // straight into the struct array, so PackedPoint's in-memory field order must match the
        // 20-byte file record.
        OctreeNode n = Nodes[index];
        var points = new PackedPoint[n.Count];
        RandomAccess.Read(_file, MemoryMarshal.AsBytes(points.AsSpan()), n.Offset);
        return points;
    }

    public void Dispose() => _file.Dispose();

    // ---- Binärformat-Helfer, gemeinsam mit OctreeCacheBuilder ----

    internal static void WriteHeader(FileStream file, OctreeHeader header, long nodeTable, int nodeCount)
    {
        // Unused header bytes stay zero in this buffer.
        byte[] head = new byte[HeaderSize];
        var s = head.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(s, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(s[4..], Version);
        BinaryPrimitives.WriteInt64LittleEndian(s[8..], nodeTable);
        BinaryPrimitives.WriteInt32LittleEndian(s[16..], nodeCount);
        BinaryPrimitives.WriteInt32LittleEndian(s[20..], header.Root);
        BinaryPrimitives.WriteInt64LittleEndian(s[24..], header.SourceLength);
        BinaryPrimitives.WriteInt64LittleEndian(s[32..], header.SourceTicks);
        BinaryPrimitives.WriteDoubleLittleEndian(s[40..], header.Origin.X);
        BinaryPrimitives.WriteDoubleLittleEndian(s[48..], header.Origin.Y);
        BinaryPrimitives.WriteDoubleLittleEndian(s[56..], header.Origin.Z);
        BinaryPrimitives.WriteInt64LittleEndian(s[64..], header.PointCount);
        s[72] = (byte)(header.HasColor ? 1 : 0);
        s[73] = (byte)(header.HasIntensity ? 1 : 0);
        s[74] = (byte)(header.HasClassification ? 1 : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(s[76..], header.IntensityMin);
        BinaryPrimitives.WriteUInt16LittleEndian(s[78..], header.IntensityMax);
        byte[] format = Encoding.UTF8.GetBytes(header.Format);
        // The cap keeps 82 + 400 bytes inside the 512-byte header, and the length inside a ushort.
        if (format.Length > 400) format = format[..400];
        BinaryPrimitives.WriteUInt16LittleEndian(s[80..], (ushort)format.Length);
        format.CopyTo(s[82..]);
        // Writing always starts at byte 0, whatever position the stream had, so the header can be
        // written after the node table offset is known.
        file.Position = 0;
        file.Write(head);
    }

    /// <summary>
    /// Layout: seven floats at 0 to 27, offset at 28, count at 36, subtree count at 40, depth at
    /// 48, and eight child indices at 52 to 83, 84 bytes in all. ReadNodeRecord must mirror it.
    /// </summary>
    internal static void WriteNodeRecord(Span<byte> s, OctreeNode n)
    {
        BinaryPrimitives.WriteSingleLittleEndian(s, n.MinX);
        BinaryPrimitives.WriteSingleLittleEndian(s[4..], n.MinY);
        BinaryPrimitives.WriteSingleLittleEndian(s[8..], n.MinZ);
        BinaryPrimitives.WriteSingleLittleEndian(s[12..], n.MaxX);
        BinaryPrimitives.WriteSingleLittleEndian(s[16..], n.MaxY);
        BinaryPrimitives.WriteSingleLittleEndian(s[20..], n.MaxZ);
        BinaryPrimitives.WriteSingleLittleEndian(s[24..], n.CubeSize);
        BinaryPrimitives.WriteInt64LittleEndian(s[28..], n.Offset);
        BinaryPrimitives.WriteInt32LittleEndian(s[36..], n.Count);
        BinaryPrimitives.WriteInt64LittleEndian(s[40..], n.SubtreeCount);
        BinaryPrimitives.WriteInt32LittleEndian(s[48..], n.Depth);
        for (int i = 0; i < 8; i++)
            BinaryPrimitives.WriteInt32LittleEndian(s[(52 + 4 * i)..], n.Child(i));
    }

    private static OctreeNode ReadNodeRecord(ReadOnlySpan<byte> s)
    {
        // The children are collected first because the constructor takes them as eight separate
        // arguments.
        Span<int> children = stackalloc int[8];
        for (int i = 0; i < 8; i++)
            children[i] = BinaryPrimitives.ReadInt32LittleEndian(s[(52 + 4 * i)..]);
        return new OctreeNode(
            BinaryPrimitives.ReadSingleLittleEndian(s), BinaryPrimitives.ReadSingleLittleEndian(s[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(s[8..]), BinaryPrimitives.ReadSingleLittleEndian(s[12..]),
            BinaryPrimitives.ReadSingleLittleEndian(s[16..]), BinaryPrimitives.ReadSingleLittleEndian(s[20..]),
            BinaryPrimitives.ReadSingleLittleEndian(s[24..]),
            BinaryPrimitives.ReadInt64LittleEndian(s[28..]), BinaryPrimitives.ReadInt32LittleEndian(s[36..]),
            BinaryPrimitives.ReadInt64LittleEndian(s[40..]), BinaryPrimitives.ReadInt32LittleEndian(s[48..]),
            children[0], children[1], children[2], children[3], children[4], children[5], children[6], children[7]);
    }
}

/// <summary>Punktpaket eines Knotens in der Datei: Position relativ zum Quell-Ursprung + Farbe/Attribute (je UInt32).</summary>
public struct PackedPoint
{
    /// <summary>
    /// 3 floats plus 2 uints make 20 bytes, the per-point record size in the file.
    /// </summary>
    public const int Size = 20;
    public float X, Y, Z;
    public uint Color;
    public uint Attr;

    /// <summary>The box around the points; empty for none.</summary>
    public static Geometry.Bounds3d BoundsOf(ReadOnlySpan<PackedPoint> points)
    {
        // With no points the Empty box is returned unchanged.
        var b = Geometry.Bounds3d.Empty;
        foreach (ref readonly var p in points) b.Include(new Geometry.Vec3d(p.X, p.Y, p.Z));
        return b;
    }

    public static PackedPoint[] FromChunk(Geometry.PointChunk chunk,
        out ushort intensityMin, out ushort intensityMax)
    {
        // Positions is a flat array of x, y, z triples, so point i starts at i × 3.
        int n = chunk.VertexCount;
        var points = new PackedPoint[n];
        var pos = chunk.Positions;
        var colors = chunk.Colors;
        var intensity = chunk.Intensity;
        var classes = chunk.Classification;
        // Starting at 65535 and 0 means a chunk with no intensity, or with no points, returns min
        // greater than max.
        ushort min = ushort.MaxValue, max = 0;
        for (int i = 0; i < n; i++)
        {
            ref PackedPoint p = ref points[i];
            p.X = pos[i * 3];
            p.Y = pos[i * 3 + 1];
            p.Z = pos[i * 3 + 2];
            // Without colors every point gets uint.MaxValue, all bits set.
            p.Color = colors != null ? colors[i] : uint.MaxValue;
            // Attr holds intensity in bits 0 to 15 and classification from bit 16 up. For example,
            // intensity 1000 with class 2 gives 0x203E8, which is 132072.
            uint attr = 0;
            if (intensity != null)
            {
                ushort v = intensity[i];
                attr = v;
                if (v < min) min = v;
                if (v > max) max = v;
            }
            if (classes != null) attr |= (uint)classes[i] << 16;
            p.Attr = attr;
        }
        intensityMin = min;
        intensityMax = max;
        return points;
    }
}
