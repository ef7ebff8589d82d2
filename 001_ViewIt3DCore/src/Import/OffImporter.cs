/*
 * Reads the OFF header, then exactly the given number of vertex lines with optional colours, then
 * the face lines, splitting each polygon into a triangle fan. If any triangles result, they go to
 * MeshTools.Emit with smoothed normals; otherwise the vertices are emitted as a point cloud. Every
 * read goes through NextDataLine, which strips comments and skips blank lines. Progress runs from
 * 0 to 0.5 over the vertices, from 0.5 to 0.9 over the faces, and ends at 1.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Object File Format (.off), a line based ASCII format.
/// </summary>
public sealed class OffImporter : IImporter
{
    public string Description => "Object File Format";
    public IReadOnlyList<string> Extensions { get; } = [".off"];

    /// <summary>
    /// The reader is held in a struct passed by ref, so every NextDataLine call advances the same
    /// reader kept in d.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct OffReader { public ByteLineReader reader; }

    /// <summary>
    /// Yields the next line that still has a token after its comment is cut off. A copy is
    /// tokenized for the test, so the caller gets the line from its start. Returns false at the end
    /// of the file.
    /// </summary>
    private static bool NextDataLine(out ReadOnlySpan<byte> line, ref OffReader d)
    {
        while (d.reader.TryReadLine(out line))
        {
            var hash = line.IndexOf((byte)'#');
            if (hash >= 0) line = line[..hash];
            var copy = line;
            if (Tokens.NextWs(ref copy, out _)) return true;
        }
        return false;
    }

    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        using var file = File.OpenRead(path);
        var d = new OffReader { reader = new ByteLineReader(file) };
        using var lines = d.reader;
        // The header keyword may carry prefixes (COFF, NOFF, …) and may share its line with the counts.
        if (!NextDataLine(out var line, ref d) || !Tokens.NextWs(ref line, out var keyword) || !keyword.EndsWith("OFF"u8))
            throw new ImportException(L.T("Keine OFF-Datei (Kennung „OFF“ fehlt)."));
        // The counts may follow the keyword, as in "OFF 8 6 12", or stand on the next data line.
        // The edge count, the third value, is not used.
        if (!Tokens.NextWs(ref line, out var vt) && (!NextDataLine(out line, ref d) || !Tokens.NextWs(ref line, out vt)))
            throw new ImportException(L.T("Der OFF-Kopf ist unvollständig."));
        Tokens.NextWs(ref line, out var ft);
        long vertexCount = Tokens.ParseLong(vt, L.N("OFF-Kopf")), faceCount = Tokens.ParseLong(ft, L.N("OFF-Kopf"));
        // The upper bound keeps n * 3 within int. A face count of 0 is allowed and leads to a
        // point cloud.
        if (vertexCount <= 0 || vertexCount > int.MaxValue / 3 || faceCount < 0)
            throw new ImportException(L.T("Die OFF-Datei enthält keine Punkte."));

        int n = (int)vertexCount;
        var positions = new float[n * 3];
        uint[]? colors = null;
        var origin = Vec3d.Zero;
        // This holds up to seven values: x, y, z and an optional RGBA colour. Further values on
        // the line are ignored.
        Span<double> v = stackalloc double[7];
        for (int i = 0; i < n; i++)
        {
            if (!NextDataLine(out line, ref d))
                throw new ImportException(L.T("Die OFF-Datei ist kürzer als im Kopf angegeben."));
            int k = 0;
            while (k < v.Length && Tokens.NextWs(ref line, out var t)) v[k++] = Tokens.ParseDouble(t, L.N("OFF-Punkt"));
            if (k < 3) throw new ImportException(L.T("OFF-Zeile hat zu wenige Werte."));
            if (i == 0)
            {
                origin = MeshTools.ChooseOrigin(new Vec3d(v[0], v[1], v[2]));
                sink.SetOrigin(origin);
            }
            positions[i * 3] = (float)(v[0] - origin.X);
            positions[i * 3 + 1] = (float)(v[1] - origin.Y);
            positions[i * 3 + 2] = (float)(v[2] - origin.Z);
            // Vertex colours (COFF) follow the coordinates, as 0–1 floats or 0–255 integers.
            if (k >= 6)
            {
                colors ??= new uint[n];
                // The scale is decided per vertex. If all components are at most 1, as in "0.5 0.5
                // 1", they are read as 0–1 floats. Otherwise, as in "128 64 0", they are read as
                // 0–255 values and clamped. "1 1 1" therefore counts as white. Vertices without a
                // colour keep 0.
                bool unit = v[3] <= 1 && v[4] <= 1 && v[5] <= 1 && (k < 7 || v[6] <= 1);
                byte C(double c) => unit ? Rgba.FromUnit(c) : (byte)Math.Clamp(c, 0, 255);
                colors[i] = Rgba.Pack(C(v[3]), C(v[4]), C(v[5]), k >= 7 ? C(v[6]) : (byte)255);
            }
            // Runs at vertex 0 and then every 65,536 vertices.
            if ((i & 0xFFFF) == 0)
            {
                sink.Cancellation.ThrowIfCancellationRequested();
                sink.ReportProgress(0.5 * d.reader.Position / d.reader.Length);
            }
        }

        // Polygons become triangle fans around their first corner.
        var indices = new GrowBuffer<uint>(1 << 16);
        for (long f = 0; f < faceCount; f++)
        {
            if (!NextDataLine(out line, ref d))
                throw new ImportException(L.T("Die OFF-Datei ist kürzer als im Kopf angegeben."));
            Tokens.NextWs(ref line, out var ct);
            long corners = Tokens.ParseLong(ct, L.N("OFF-Fläche"));
            if (corners < 0) throw new ImportException(L.T("Ungültige Eckenzahl in einer OFF-Fläche."));
            // The fan keeps the first corner and the previous one. Corners 0 1 2 3 give the
            // triangles (0,1,2) and (0,2,3). Faces with fewer than three corners add nothing, and
            // values after the corners are ignored.
            uint first = 0, previous = 0;
            for (long c = 0; c < corners; c++)
            {
                if (!Tokens.NextWs(ref line, out var it)) throw new ImportException(L.T("OFF-Zeile hat zu wenige Werte."));
                long index = Tokens.ParseLong(it, L.N("OFF-Fläche"));
                if (index < 0 || index >= n) throw new ImportException(L.F("OFF-Fläche verweist auf Punkt {0}, die Datei hat nur {1}.", index, n));
                if (c == 0) first = (uint)index;
                else if (c >= 2) indices.Add(first, previous, (uint)index);
                previous = (uint)index;
            }
            if ((f & 0xFFFF) == 0)
            {
                sink.Cancellation.ThrowIfCancellationRequested();
                sink.ReportProgress(0.5 + 0.4 * d.reader.Position / d.reader.Length);
            }
        }

        var info = new ImportInfo { Format = "Object File Format" };
        int indexCount = indices.Count;
        if (indexCount > 0)
        {
            // indexCount is passed alongside the detached array because Emit accepts buffers
            // longer than their counts.
            var triangles = indices.Detach();
            MeshTools.Emit(sink, positions, n, triangles, indexCount,
                MeshTools.SmoothNormals(positions, n, triangles, indexCount), colors);
        }
        else
            PointCloudTools.Emit(sink, positions, n, colors, null, null, options);
        sink.ReportProgress(1);
        return info;
    }
}
