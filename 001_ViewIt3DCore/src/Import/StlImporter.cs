/*
 * Imports STL meshes in either the binary or the ASCII layout, choosing between them by the header
 * and the file size. Both readers take an origin from the first vertex, report it to the sink, and
 * subtract it from every coordinate. They then hand float triangle soups of up to 1,048,576
 * triangles to WeldPipeline. The pipeline welds chunks on worker threads and passes each result to
 * the sink's AddMesh, so meshes can arrive in any order and from several threads. Complete must
 * follow the last Submit to wait for all jobs.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Import;

/// <summary>Import von STL (binär und ASCII).</summary>
public sealed class StlImporter : IImporter
{
    public IReadOnlyList<string> Extensions { get; } = [".stl"];
    public string Description => "STL";

    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        long length = file.Length;
        // Files under 15 bytes are rejected as empty.
        if (length < 15)
            throw new ImportException(Localization.L.T("Die STL-Datei ist leer."));

        Span<byte> header = stackalloc byte[84];
        // Reads up to 84 bytes, the 80-byte header plus the 32-bit triangle count; the position is
        // then reset for the chosen reader.
        int read = file.ReadAtLeast(header, (int)Math.Min(84, length), throwOnEndOfStream: false);
        file.Position = 0;

        // Auch binäre STL-Dateien beginnen mitunter mit "solid". Entscheidend bleibt
        // daher, ob die Dateigröße zur binären Struktur passt.
        bool asciiHeader = read >= 5 && header[..5].SequenceEqual("solid"u8);
        long binaryTriangles = read == 84
            ? BinaryPrimitives.ReadUInt32LittleEndian(header[80..]) : -1;
        // The binary size is 84 bytes plus 50 per triangle, so a count of 2 needs exactly 184
        // bytes.
        bool looksBinary = binaryTriangles >= 0 && 84 + binaryTriangles * 50 == length;

        // Without a 'solid' header, a file longer than that size is still read as binary, and its
        // trailing bytes are ignored; everything else is parsed as ASCII.
        if (looksBinary || !asciiHeader && binaryTriangles >= 0 && 84 + binaryTriangles * 50 <= length)
            return ImportBinary(file, binaryTriangles, sink);
        return ImportAscii(file, sink);
    }

    private static ImportInfo ImportBinary(FileStream file, long triangleCount, IImportSink sink)
    {
        if (triangleCount == 0)
            throw new ImportException(Localization.L.T("Die STL-Datei enthält keine Dreiecke."));

        file.Position = 84;
        var pipeline = new WeldPipeline(sink);
        const int chunkTriangles = 1 << 20;
        // Each chunk holds up to 2^20 records of 50 bytes, in a 50 MiB buffer reused across
        // chunks.
        var buffer = new byte[chunkTriangles * 50];
        long done = 0;
        bool originSet = false;
        Vec3d origin = default;
        while (done < triangleCount)
        {
            sink.Cancellation.ThrowIfCancellationRequested();
            int n = (int)Math.Min(chunkTriangles, triangleCount - done);
            // ReadExactly throws if the file ends before the counted records.
            file.ReadExactly(buffer, 0, n * 50);
            if (!originSet)
            {
                // The origin is chosen once, from the first vertex, which sits right after the
                // 12-byte normal of the first record.
                origin = MeshTools.ChooseOrigin(new Vec3d(
                    BitConverter.ToSingle(buffer, 12),
                    BitConverter.ToSingle(buffer, 16),
                    BitConverter.ToSingle(buffer, 20)));
                sink.SetOrigin(origin);
                originSet = true;
            }
            // Each chunk gets a new soup because Submit hands it to a worker task while the read
            // buffer is reused.
            var soup = new float[n * 9];
            float ox = (float)origin.X, oy = (float)origin.Y, oz = (float)origin.Z;
            bool shift = origin != Vec3d.Zero;
            // Eckpunkte in little-endian übernehmen, Normale überspringen.
            var bytes = MemoryExtensions.AsSpan(buffer);
            for (int t = 0; t < n; t++)
            {
                // Bytes 12 to 47 of each record are the three vertices; the normal and the 2-byte
                // attribute are skipped.
                var record = bytes.Slice(t * 50 + 12, 36);
                int i = t * 9;
                for (int k = 0; k < 9; k++)
                    soup[i + k] = BinaryPrimitives.ReadSingleLittleEndian(record.Slice(k * 4, 4));
                if (shift)
                    for (int v = 0; v < 9; v += 3)
                    {
                        soup[i + v] -= ox;
                        soup[i + v + 1] -= oy;
                        soup[i + v + 2] -= oz;
                    }
            }
            pipeline.Submit(soup, n);
            done += n;
            // Progress is the fraction of counted triangles read so far.
            sink.ReportProgress((double)done / triangleCount);
        }
        // Waits for all weld jobs before reporting success.
        pipeline.Complete();
        return new ImportInfo { Format = Localization.L.T("STL binär") };
    }

    private static ImportInfo ImportAscii(FileStream file, IImportSink sink)
    {
        using var lines = new ByteLineReader(file);
        var pipeline = new WeldPipeline(sink);
        var soup = new GrowBuffer<float>(1 << 22);
        const int chunkTriangles = 1 << 20;
        bool originSet = false;
        Vec3d origin = default;
        int pending = 0;
        long lineNumber = 0;

        while (lines.TryReadLine(out var line))
        {
            // Every 65,536 lines, cancellation is checked and progress is reported as the fraction
            // of bytes read.
            if ((++lineNumber & 0xFFFF) == 0)
            {
                sink.Cancellation.ThrowIfCancellationRequested();
                sink.ReportProgress((double)lines.Position / lines.Length);
            }
            var rest = line;
            if (!Tokens.NextWs(ref rest, out var word)) continue;
            // Only 'vertex' lines are used and facet, normal and loop lines are ignored, so each
            // run of three vertices forms one triangle.
            if (!MemoryExtensions.SequenceEqual(word, "vertex"u8)) continue;

            Tokens.NextWs(ref rest, out var xt);
            Tokens.NextWs(ref rest, out var yt);
            Tokens.NextWs(ref rest, out var zt);
            double x = Tokens.ParseDouble(xt, Localization.L.N("STL-Punkt"));
            double y = Tokens.ParseDouble(yt, Localization.L.N("STL-Punkt"));
            double z = Tokens.ParseDouble(zt, Localization.L.N("STL-Punkt"));

            if (!originSet)
            {
                var o = MeshTools.ChooseOrigin(new Vec3d(x, y, z));
                origin = o;
                sink.SetOrigin(o);
                originSet = true;
            }
            // The origin is subtracted in double before narrowing to float.
            soup.Add((float)(x - origin.X), (float)(y - origin.Y), (float)(z - origin.Z));

            // pending counts vertices, so a full chunk is 3 × 2^20 of them.
            if (++pending == chunkTriangles * 3)
            {
                // Chunks enden stets an einer Dreiecksgrenze.
                pipeline.Submit(soup.Detach(), chunkTriangles);
                pending = 0;
            }
        }
        // A trailing group of fewer than three vertices is not counted as a triangle.
        int tail = pending / 3;
        if (tail > 0)
            pipeline.Submit(soup.Detach(), tail);
        pipeline.Complete();

        // Checked after Complete, so a file with no vertex lines fails only after the empty
        // pipeline has finished.
        if (!originSet)
            throw new ImportException(Localization.L.T("Die STL-Datei enthält keine Dreiecke."));
        return new ImportInfo { Format = "STL ASCII" };
    }

    /// <summary>
    /// Entkoppelt Lesen und Verschweißen: Chunks werden parallel verschweißt, die Zahl
    /// gleichzeitig laufender Jobs ist begrenzt.
    /// </summary>
    private sealed class WeldPipeline
    {
        private readonly IImportSink _sink;
        private readonly SemaphoreSlim _slots;
        private readonly List<Task> _tasks = new();

        public WeldPipeline(IImportSink sink)
        {
            _sink = sink;
            // Allows ProcessorCount − 1 concurrent welds, at least 1 and at most 6; e.g. 8 cores
            // give 6 and 4 cores give 3.
            _slots = new SemaphoreSlim(Math.Clamp(Environment.ProcessorCount - 1, 1, 6));
        }

        public void Submit(float[] soup, int triangleCount)
        {
            // Blocks the reader until a slot is free, which bounds how many soups are held at
            // once; on cancellation it throws OperationCanceledException.
            _slots.Wait(_sink.Cancellation);
            _tasks.Add(Task.Run(() =>
            {
                try
                {
                    _sink.Cancellation.ThrowIfCancellationRequested();
                    // AddMesh runs on the worker thread, possibly alongside other jobs.
                    _sink.AddMesh(MeshTools.Weld(soup, triangleCount));
                }
                finally { _slots.Release(); }
            }));
            // Fertige Jobs nicht bis zum Schluss mitschleppen.
            _tasks.RemoveAll(t => t.IsCompletedSuccessfully);
            // A faulted or canceled job rethrows its original exception here on the reader's
            // thread, which stops further reading.
            var failed = _tasks.FirstOrDefault(t => t.IsFaulted || t.IsCanceled);
            failed?.GetAwaiter().GetResult();
        }

        public void Complete()
        {
            // Rethrows the first inner exception rather than the AggregateException that WaitAll
            // raises.
            try { Task.WaitAll(_tasks.ToArray()); }
            catch (AggregateException ex) when (ex.InnerExceptions.Count > 0)
            { throw ex.InnerExceptions[0]; }
        }
    }
}
