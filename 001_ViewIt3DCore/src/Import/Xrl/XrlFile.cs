/*
 * Reads a .XRL image that is held in memory as one byte array. After the signature check it takes
 * the version from the UTF-16 head and lists the facet sets through the CX reader as file offset
 * ranges. It then scans the whole file for runs of Rfz blocks and splits their decoded text into
 * transmit files. ReadMesh later cuts one listed range from a byte array, so it needs the same
 * array that Read was given.
 */
using System.Buffers.Binary;
using System.Text;
using ViewIt3D.Core.Import.Cx;

namespace ViewIt3D.Core.Import.Xrl;

/// <summary>Eine Transportdatei aus den Rfz-Blöcken einer .XRL-Datei. <paramref name="Partition"/>
/// ist ihr Klartext.</summary>
public sealed record XrlCadEntry(int Index, byte[] Partition);

/// <summary>Inhalt einer .XRL-Datei von Geomagic Design X.</summary>
public sealed record XrlContent(
    string Path,
    string Version,
    IReadOnlyList<XrlMeshEntry> Meshes,
    IReadOnlyList<XrlCadEntry> Cad);

/// <summary>
/// Liest .XRL-Dateien: die Facettensätze im CX-Format und die Transportdateien aus den Rfz-Blöcken.
/// </summary>
public static class XrlFile
{
    public static bool HasSignature(ReadOnlySpan<byte> start) => start.StartsWith("XRL Format"u8);

    public static XrlContent Read(string path, CancellationToken cancellation = default)
    {
        // Array.MaxLength is the largest byte array .NET allows, so a bigger file is refused here,
        // before File.ReadAllBytes is called.
        if (new FileInfo(path).Length > Array.MaxLength) throw new InvalidDataException("Design-X-Datei grösser als 2 GB.");
        return Read(path, File.ReadAllBytes(path), cancellation);
    }

    public static XrlContent Read(string path, byte[] data, CancellationToken cancellation = default)
    {
        if (!HasSignature(data)) throw new InvalidDataException("Keine Datei von Design X (XRL).");
        return new XrlContent(path, FindVersion(data), FindMeshes(data), FindCad(data, cancellation));
    }

    public static CxMesh ReadMesh(byte[] data, XrlMeshEntry entry, Action<double>? progress = null,
        CancellationToken cancellation = default)
        => CxProject.Decode(entry.Name, data.AsSpan(entry.Start, entry.End - entry.Start).ToArray(), progress, cancellation);

    private static List<XrlMeshEntry> FindMeshes(byte[] data)
    {
        using var stream = new MemoryStream(data, writable: false);
        return CxLegacyFile.ListMeshes(stream)
            .Select(m => new XrlMeshEntry(m.Index, m.Name, (int)m.Chunk.PayloadOffset,
                (int)(m.Chunk.PayloadOffset + m.Chunk.PayloadLength), m.VertexCount, m.TriangleCount)).ToList();
    }

    // Die Version steht als UTF-16 im Kopf der Datei.
    internal static string FindVersion(byte[] data)
    {
        var marker = Encoding.Unicode.GetBytes("Geomagic Design X");
        // The marker is searched for only in the first 4096 bytes. Without it the version is the
        // empty string, and with the marker but no build tag it is the product name alone.
        var head = data.AsSpan(0, Math.Min(data.Length, 4096));
        var start = head.IndexOf(marker);
        if (start < 0) return "";
        var tag = Encoding.Unicode.GetBytes("Build Version: ");
        // The build tag must begin within 400 bytes of the marker's start.
        var at = data.AsSpan(start, Math.Min(400, data.Length - start)).IndexOf(tag);
        if (at < 0) return "Geomagic Design X";
        var begin = start + at + tag.Length;
        var end = begin;
        while (end + 1 < data.Length && end - begin < 64 && data[end + 1] == 0 && data[end] is >= 32 and < 127) end += 2;
        return "Geomagic Design X " + Encoding.Unicode.GetString(data, begin, end - begin).Replace(" ", "");
    }

    // Jede Folge von Rfz-Blöcken wird entpackt und nach Transportdateien durchsucht.
    private static List<XrlCadEntry> FindCad(byte[] data, CancellationToken cancellation)
    {
        var result = new List<XrlCadEntry>();
        var pos = 0;
        while (pos < data.Length)
        {
            var hit = data.AsSpan(pos).IndexOf("rfz"u8);
            if (hit < 0) break;
            hit += pos;
            // Not every "rfz" in the file heads a block, so the search moves on by one byte.
            if (!Rfz.IsBlock(data, hit)) { pos = hit + 1; continue; }
            var run = Rfz.DecodeRun(data, hit, out var end, cancellation);
            // Math.Max ensures the search moves forward even if the run ends where it began.
            pos = Math.Max(end, hit + 1);
            // Index keeps counting across all runs, so it is unique within the file.
            foreach (var partition in FindPartitions(run)) result.Add(new XrlCadEntry(result.Count, partition));
        }
        return result;
    }

    private static readonly byte[] PartitionText = ": TRANSMIT FILE (partition)"u8.ToArray();

    /// <summary>Alle Transportdateien im Klartext einer Blockfolge.</summary>
    public static IEnumerable<byte[]> FindPartitions(byte[] run)
    {
        var p = 0;
        while (p < run.Length)
        {
            var hit = run.AsSpan(p).IndexOf(PartitionText);
            if (hit < 0) yield break;
            hit += p;
            p = hit + 1;
            // The byte 66 stands five bytes before the text, with a four-byte length in front of
            // it. For a hit at 20, the byte is at 15 and the chain starts at 11.
            var start = hit - 5;
            if (start < 4 || run[start] != 66) continue;   // Kennbuchstabe 66
            var partition = Chain(run, start - 4);
            if (partition != null) yield return partition;
        }
    }

    private static byte[]? Chain(byte[] run, int pos)
    {
        var content = new MemoryStream();
        var first = true;
        while (pos + 4 <= run.Length)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(run.AsSpan(pos));
            // Each record is a little-endian length followed by that many bytes. A length that is
            // zero or less, above MaxBlock, or past the end closes the chain.
            if (length is <= 0 or > Rfz.MaxBlock || pos + 4 + length > run.Length) break;
            // A later record whose byte 66 is followed, at the same distance as in FindPartitions,
            // by the transmit text starts the next file.
            if (!first && run[pos + 4] == 66 && pos + 9 + 16 <= run.Length
                && run.AsSpan(pos + 9, 16).SequenceEqual(": TRANSMIT FILE "u8)) break;   // nächste Transportdatei
            content.Write(run, pos + 4, length);
            pos += 4 + length;
            first = false;
        }
        return content.Length > 0 ? content.ToArray() : null;
    }
}
