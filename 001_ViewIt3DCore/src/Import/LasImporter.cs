/*
 * Imports LAS point clouds into points-only chunks for an import sink. The header is parsed from
 * the first bytes of the file. Compressed data goes to LazReader. Uncompressed data is
 * memory-mapped and decoded on parallel workers in blocks of up to 4 Mi kept points. Both paths
 * call SetOrigin before any AddPoints, so every position is relative to that origin. Both paths
 * hand chunks to the sink from several workers at once, share only an Interlocked progress
 * counter, and sample the first records to decide whether colours are 8- or 16-bit.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Threading.Tasks;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// ASPRS LAS/LAZ point-cloud points → points-only layer. The file is memory-mapped; every block of 4 Mi points
/// is scale/offset-decoded and packed on its own worker. Compressed files go to <see cref="LazReader"/>.
/// The origin is the centre of the header's bounding box.
/// </summary>
public sealed class LasImporter : IImporter
{
    public string Description => L.T("LAS-Punktwolke");
    public IReadOnlyList<string> Extensions { get; } = [".las", ".laz"];

    // The file header.
    internal sealed record Header(int VersionMajor, int VersionMinor, uint PointDataOffset, int Format,
        bool Compressed, int RecordLength, long PointCount, Vec3d Scale, Vec3d Offset, Vec3d Min, Vec3d Max);

    /// <summary>
    /// Parses fixed little-endian offsets of the LAS header. It throws for fewer than 227 bytes or
    /// a missing "LASF" magic. The format byte is split into its low six bits (point format) and
    /// its top two bits (compression flag). Bounds are stored as max/min pairs, so Max is read from
    /// 179/195/211 and Min from 187/203/219.
    /// </summary>
    internal static Header ReadHeader(ReadOnlySpan<byte> h)
    {
        if (h.Length < 227 || !h[..4].SequenceEqual("LASF"u8))
            throw new ImportException(L.T("Keine LAS-Datei (Kennung „LASF“ fehlt)."));
        byte major = h[24], minor = h[25];
        uint offsetToData = BinaryPrimitives.ReadUInt32LittleEndian(h[96..]);
        byte format = h[104];
        int recordLength = BinaryPrimitives.ReadUInt16LittleEndian(h[105..]);
        long count = BinaryPrimitives.ReadUInt32LittleEndian(h[107..]);
        // From minor version 4 on, a non-zero 64-bit count at byte 247 replaces the 32-bit legacy
        // count. The span must then reach 255 bytes.
        if (minor >= 4 && h.Length >= 255)
        {
            ulong extended = BinaryPrimitives.ReadUInt64LittleEndian(h[247..]);
            if (extended > 0) count = (long)extended;
        }
        var a = h.ToArray();                       // copied – local functions may not capture spans
        double D(int at) => BinaryPrimitives.ReadDoubleLittleEndian(a.AsSpan(at));
        return new Header(major, minor, offsetToData, format & 63, (format & 0xC0) != 0, recordLength, count,
            new Vec3d(D(131), D(139), D(147)), new Vec3d(D(155), D(163), D(171)),
            new Vec3d(D(187), D(203), D(219)), new Vec3d(D(179), D(195), D(211)));
    }

    /// <summary>Byte offset of the three 2-byte colour channels inside a point record, -1 when the format has none.</summary>
    internal static int RgbOffset(int format) => format switch { 2 => 20, 3 or 5 => 28, 7 or 8 or 10 => 30, _ => -1 };

    /// <summary>
    /// Returns format and notes; the points themselves go to the sink. Cancellation through
    /// sink.Cancellation stops Parallel.For with an OperationCanceledException rather than an
    /// ImportException.
    /// </summary>
    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        long length = new FileInfo(path).Length;
        if (length < 227)
            throw new ImportException(L.T("Die LAS-Datei ist zu kurz."));

        // The beginning of the header — magic "LASF" with the offset and count of the point data.
        var probe = new byte[(int)Math.Min(length, 375)];
        using (var head = File.OpenRead(path)) head.ReadExactly(probe);
        var hh = ReadHeader(probe);
        // A .laz extension is routed to LazReader even when the header's compression bits are
        // clear.
        if (hh.Compressed || path.EndsWith(".laz", StringComparison.OrdinalIgnoreCase))
            return LazReader.Import(path, hh, sink, options);

        // Capacity 0 and view size 0 map the whole file, so every record up to the file end is
        // addressable.
        using var map = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
        using var view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        unsafe
        {
            byte* basePtr = null;
            // AcquirePointer yields the start of the mapped page; PointerOffset is added to reach
            // byte 0 of the file. The finally block must release the pointer exactly once.
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref basePtr);
            try
            {
                basePtr += view.PointerOffset;
                var mapped = new byte[(int)Math.Min(length, 375)];
                new ReadOnlySpan<byte>(basePtr, mapped.Length).CopyTo(mapped);
                var head = ReadHeader(mapped);
                if (head.Format > 10)
                    throw new ImportException(L.F("Unbekanntes LAS-Punktformat {0}.", head.Format));
                // The record must cover the classification byte (15, or 16 for formats 6 and up)
                // and all three colour channels. Example: format 3 gives max(16, 28 + 6) = 34
                // bytes; format 6 gives 17.
                int minRecord = Math.Max(head.Format >= 6 ? 17 : 16,
                    RgbOffset(head.Format) >= 0 ? RgbOffset(head.Format) + 6 : 0);
                if (head.RecordLength < minRecord)
                    throw new ImportException(L.F("Ungültige Länge der Punktdatensätze: {0} Byte.", head.RecordLength));
                // Counts only whole records that fit after the data offset. Example: a 1,000-byte
                // file with offset 227 and 34-byte records holds 773 / 34 = 22 points, whatever
                // the header claims.
                long available = (length - head.PointDataOffset) / Math.Max(1, head.RecordLength);
                long count = Math.Min(head.PointCount, available);
                if (count <= 0) throw new ImportException(L.T("Die LAS-Datei enthält keine Punkte."));

                // A header with Min.X above Max.X is treated as having no usable bounds, and the
                // coordinate offset is used instead.
                Vec3d origin = MeshTools.ChooseOrigin(head.Min.X <= head.Max.X
                    ? (head.Min + head.Max) * 0.5
                    : head.Offset);
                sink.SetOrigin(origin);

                int rgbAt = RgbOffset(head.Format);
                bool extended = head.Format >= 6;
                byte* points = basePtr + head.PointDataOffset;
                int record = head.RecordLength;

                // 16-bit colours carry their range inside: the first records decide whether to shift down.
                bool color16 = false;
                // Stops at the first record with any channel above 255, scanning at most 50,000
                // records. If none is found, colours are treated as 8-bit and later clamped.
                if (rgbAt >= 0)
                {
                    long probeCount = Math.Min(count, 50000);
                    for (long i = 0; i < probeCount && !color16; i++)
                    {
                        byte* rec = points + i * record + rgbAt;
                        color16 = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(rec, 6)) > 255
                               || BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(rec + 2, 4)) > 255
                               || BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(rec + 4, 2)) > 255;
                    }
                }

                // kept = floor(count / step), and chunks rounds up over 4,194,304 points. Example:
                // 10,000,000 points at step 1 give 3 chunks, the last holding 1,611,392.
                double step = PointCloudTools.Step(count, options);
                long kept = (long)Math.Floor(count / step);
                int chunks = (int)((kept + 4 * 1024 * 1024 - 1) / (4 * 1024 * 1024));
                long done = 0;

                double sx = head.Scale.X, sy = head.Scale.Y, sz = head.Scale.Z;
                // Folding the origin into the offset keeps decoded values small, so the float cast
                // loses less precision.
                double tx = head.Offset.X - origin.X, ty = head.Offset.Y - origin.Y, tz = head.Offset.Z - origin.Z;
                // Kept as nint because the lambda cannot capture the byte pointer directly.
                nint pointsAddr = (nint)points;
                Parallel.For(0, chunks, new ParallelOptions
                {
                    CancellationToken = sink.Cancellation,
                    MaxDegreeOfParallelism = Environment.ProcessorCount
                }, c =>
                {
                    long first = (long)c * (4 * 1024 * 1024);
                    // Only the last chunk can be shorter than 4 Mi points.
                    int w = (int)Math.Min(4 * 1024 * 1024, kept - first);
                    var pos = new float[w * 3];
                    var col = rgbAt >= 0 ? new uint[w] : null;
                    var inten = new ushort[w];
                    var cls = new byte[w];
                    byte* src = (byte*)pointsAddr;
                    for (int i = 0; i < w; i++)
                    {
                        // Fractional steps are truncated per point. Example: step 2.5 maps kept
                        // index 3 to record 7. Since kept ≤ count / step, the last index always
                        // stays below count.
                        long srcIndex = step == 1 ? first + i : (long)((first + i) * step);
                        var rec = new ReadOnlySpan<byte>(src + srcIndex * record, record);
                        // Each coordinate is a signed 32-bit integer times the scale, plus the
                        // shifted offset.
                        pos[i * 3]     = (float)(BinaryPrimitives.ReadInt32LittleEndian(rec) * sx + tx);
                        pos[i * 3 + 1] = (float)(BinaryPrimitives.ReadInt32LittleEndian(rec[4..]) * sy + ty);
                        pos[i * 3 + 2] = (float)(BinaryPrimitives.ReadInt32LittleEndian(rec[8..]) * sz + tz);
                        inten[i] = BinaryPrimitives.ReadUInt16LittleEndian(rec[12..]);
                        // Legacy formats hold the class in the low five bits of byte 15; formats 6
                        // and up use all of byte 16.
                        cls[i] = extended ? rec[16] : (byte)(rec[15] & 0x1F);
                        if (col != null)
                        {
                            int r = BinaryPrimitives.ReadUInt16LittleEndian(rec[rgbAt..]);
                            int g = BinaryPrimitives.ReadUInt16LittleEndian(rec[(rgbAt + 2)..]);
                            int b = BinaryPrimitives.ReadUInt16LittleEndian(rec[(rgbAt + 4)..]);
                            // 16-bit colours keep their high byte (65535 → 255); 8-bit colours are
                            // clamped (200 stays 200).
                            col[i] = color16
                                ? Rgba.Pack((byte)(r >> 8), (byte)(g >> 8), (byte)(b >> 8), 255)
                                : Rgba.Pack((byte)Math.Min(r, 255), (byte)Math.Min(g, 255), (byte)Math.Min(b, 255), 255);
                        }
                    }
                    // Called concurrently from several workers, so chunks reach the sink in no
                    // fixed order.
                    sink.AddPoints(new PointChunk { Positions = pos, Colors = col, Intensity = inten, Classification = cls });
                    // The counter is shared by all workers; Interlocked.Add keeps the sum exact.
                    long now = Interlocked.Add(ref done, w);
                    sink.ReportProgress((double)now / kept);
                });

                var info = new ImportInfo
                {
                    Format = L.F("LAS {0}.{1}, Punktformat {2}", head.VersionMajor, head.VersionMinor, head.Format)
                };
                if (rgbAt < 0) info.Notes.Add(L.T("Ohne Farbe – angezeigt nach Intensität oder Höhe."));
                if (step > 1) info.Notes.Add(PointCloudTools.ThinningNote(count, step));
                // Reports when the header promised more points than the file holds.
                if (head.PointCount > available) info.Notes.Add(L.T("Die Datei ist kürzer als im Kopf angegeben – gelesen, was vorhanden ist."));
                return info;
            }
            finally { view.SafeMemoryMappedViewHandle.ReleasePointer(); }
        }
    }
}

/// <summary>
/// LAZ point clouds through LASzip.Net. Decompression is sequential, so the file is cut into ranges and each
/// worker opens its own reader, which jumps to the start of its range with <c>seek_point</c>.
/// </summary>
internal static class LazReader
{
    /// <summary>
    /// Bundles one worker's four buffers so Push can detach them together; col stays null when the
    /// format has no colour.
    /// </summary>
    private struct WorkerOut
    {
        public GrowBuffer<float> pos;
        public GrowBuffer<uint> col;
        public GrowBuffer<ushort> inten;
        public GrowBuffer<byte> cls;
    }

    /// <summary>
    /// Opens the file once to sample colours, then splits the point index range among workers. Each
    /// worker opens its own reader, seeks to its range start and decodes sequentially.
    /// </summary>
    public static ImportInfo Import(string path, LasImporter.Header head, IImportSink sink,
        ImportOptions options)
    {
        // Colours are sampled from the first thousands of points; the decoding below then is independent per range.
        var open = Open(path, out var header);
        // The 32-bit count wins when non-zero; otherwise the extended count is used.
        long count = (long)(header.number_of_point_records != 0 ? header.number_of_point_records : header.extended_number_of_point_records);
        bool color16 = false;
        var point = open.point_pointer;
        // Samples at most 20,000 points and stops quietly on a read error. This reader is closed
        // afterwards, and workers reopen the file.
        for (long i = 0; i < Math.Min(count, 20000) && !color16; i++)
        {
            if (open.read_point() != 0) break;
            var rgb = point.rgb;
            color16 = rgb != null && (rgb[0] > 255 || rgb[1] > 255 || rgb[2] > 255);
        }
        open.close_reader();
        if (count <= 0) throw new ImportException(L.T("Die LAZ-Datei enthält keine Punkte."));

        Vec3d origin = header.min_x <= header.max_x
            ? new Vec3d((header.min_x + header.max_x) / 2, (header.min_y + header.max_y) / 2, (header.min_z + header.max_z) / 2)
            : new Vec3d(header.x_offset, header.y_offset, header.z_offset);
        origin = MeshTools.ChooseOrigin(origin);
        sink.SetOrigin(origin);

        int format = header.point_data_format & 63;
        bool hasRgb = LasImporter.RgbOffset(format) >= 0;
        bool extended = format >= 6;
        double step = PointCloudTools.Step(count, options);
        // Thinning here keeps whole strides. Example: step 2.3 becomes 3, keeping indices 0, 3, 6
        // and so on.
        int keepEvery = (int)Math.Ceiling(step);

        // One worker per 200,000 points, between 1 and one less than the core count. Example:
        // 1,000,000 points on 8 cores give 5 workers.
        int workers = (int)Math.Clamp(count / 200000, 1, Math.Max(1, Environment.ProcessorCount - 1));
        const int block = 65536;
        // The range size is rounded up to a multiple of 50,000. Example: 1,000,001 points over 5
        // workers gives 250,000, so the last worker gets 0 points and returns early.
        long perWorker = ((count + workers - 1) / workers + 50000 - 1) / 50000 * 50000;
        long done = 0;
        Parallel.For(0, workers, new ParallelOptions { CancellationToken = sink.Cancellation }, w =>
        {
            long from = w * perWorker, to = Math.Min(count, from + perWorker);
            if (from >= to) return;
            var rr = Open(path, out _);
            try
            {
                // Worker 0 starts at the beginning and skips the seek. The others jump to their
                // first index, and a failure aborts the import.
                if (from > 0 && rr.seek_point(from) != 0)
                    throw new ImportException(L.F("LAZ: Springen in der Datei fehlgeschlagen – {0}", rr.error));
                var p = rr.point_pointer;
                double sx = header.x_scale_factor, sy = header.y_scale_factor, sz = header.z_scale_factor;
                double tx = header.x_offset - origin.X, ty = header.y_offset - origin.Y, tz = header.z_offset - origin.Z;
                WorkerOut o;
                o.pos = new GrowBuffer<float>(1024 * 1024 * 3);
                o.col = hasRgb ? new GrowBuffer<uint>(1024 * 1024) : null;
                o.inten = new GrowBuffer<ushort>(1024 * 1024);
                o.cls = new GrowBuffer<byte>(1024 * 1024);
                for (long i = from; i < to; i++)
                {
                    if (rr.read_point() != 0) throw new ImportException(L.F("LAZ: Punkt nicht lesbar – {0}", rr.error));
                    // Every index divisible by 65,536 adds one block to the progress and checks
                    // cancellation, before thinning, so progress is approximate; the block just begun is not yet counted.
                    if ((i & 0xFFFF) == 0)
                    {
                        sink.Cancellation.ThrowIfCancellationRequested();
                        sink.ReportProgress((double)(Interlocked.Add(ref done, block) - block) / count);
                    }
                    // Tests the global index, so thinning is the same whichever worker reads the
                    // point.
                    if (keepEvery > 1 && i % keepEvery != 0) continue;
                    o.pos.Add((float)(p.X * sx + tx), (float)(p.Y * sy + ty), (float)(p.Z * sz + tz));
                    o.inten.Add(p.intensity);
                    o.cls.Add(extended ? p.extended_classification : p.classification);
                    if (o.col != null)
                    {
                        var rgb = p.rgb!;
                        o.col.Add(color16
                            ? Rgba.Pack((byte)(rgb[0] >> 8), (byte)(rgb[1] >> 8), (byte)(rgb[2] >> 8), 255)
                            : Rgba.Pack((byte)Math.Min(rgb[0], 255), (byte)Math.Min(rgb[1], 255), (byte)Math.Min(rgb[2], 255), 255));
                    }
                    // Flushes once a worker holds 4 Mi points, which bounds each chunk and the
                    // memory held per worker.
                    if (o.pos.Count / 3 >= 4 * 1024 * 1024) { Push(ref o); }
                }
                Push(ref o);

                // Detaching hands the arrays to the sink; an empty position buffer means nothing
                // was kept, so no chunk is sent.
                void Push(ref WorkerOut buffers)
                {
                    if (buffers.pos.Count == 0) return;
                    sink.AddPoints(new PointChunk
                    {
                        Positions = buffers.pos.Detach(), Colors = buffers.col?.Detach(),
                        Intensity = buffers.inten.Detach(), Classification = buffers.cls.Detach()
                    });
                }
            }
            finally { rr.close_reader(); }
        });

        var info = new ImportInfo { Format = L.F("LAZ {0}.{1}, Punktformat {2}", header.version_major, header.version_minor, format) };
        if (!hasRgb) info.Notes.Add(L.T("Ohne Farbe – angezeigt nach Intensität oder Höhe."));
        if (keepEvery > 1) info.Notes.Add(PointCloudTools.ThinningNote(count, keepEvery));
        return info;
    }

    /// <summary>
    /// Returns an open reader and its header. On failure the stream is disposed, and exceptions
    /// other than ImportException are wrapped with the error text. On success the stream stays open
    /// for the reader.
    /// </summary>
    private static LASzip.Net.laszip Open(string path, out LASzip.Net.laszip_header header)
    {
        // Opened with FileShare.Read so several workers can read the same file at once.
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        var dll = new LASzip.Net.laszip();
        try { if (dll.open_reader_stream(fs, out _, false) != 0) throw new ImportException(L.F("Die LAZ-Datei lässt sich nicht öffnen: {0}", dll.error)); }
        catch (Exception e)
        {
            fs.Dispose();
            if (e is ImportException) throw;
            throw new ImportException(L.F("Die LAZ-Datei lässt sich nicht öffnen: {0}", e.Message), e);
        }
        header = dll.header_pointer;
        return dll;
    }
}
