/*
 * Loads a text point cloud into an import sink. The first megabyte is sampled to count header
 * lines, detect what the columns after x y z mean and pick an origin. The sampled line length then
 * gives an estimate of the total line count, from which a thinning step for points and one for
 * direction arrows are derived. The file is then reread from the start in large blocks cut at line
 * breaks, with each partial last line carried over to the next block. Each block is split among
 * parallel workers, and their results are joined in file order and passed to the sink.
 */
using System.Buffers;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Text clouds: one point per line, the columns x y z, optionally followed by a direction, an intensity
/// or a colour (RGB as 0 to 255 or 0 to 1).
/// <para>
/// The file is read in large blocks and each block is parsed on all cores.
/// </para>
/// </summary>
public sealed class XyzImporter : IImporter
{
    public IReadOnlyList<string> Extensions { get; } = [".xyz", ".txt", ".csv", ".pts", ".asc", ".xyzrgb", ".xyzn"];
    public string Description => L.T("Punktwolke als Text");

    /// <summary>
    /// Starting block size; it doubles only when a single line fills the whole buffer.
    /// </summary>
    private const int BlockSize = 64 * 1024 * 1024;
    /// <summary>
    /// Upper bound on the estimated number of direction arrows; it sets how many directed points
    /// are skipped between arrows.
    /// </summary>
    internal const int MaxDirections = 100000;

    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, FileOptions.SequentialScan);
        // The length taken here sizes the sample, feeds the estimate and the progress fraction,
        // and marks the last block.
        long total = input.Length;

        // A modest sample decides the column layout and where the picture is centred.
        byte[] head = new byte[(int)Math.Min(total, 1024 * 1024)];
        // Files smaller than one megabyte are read whole here, which SampleLines recognises by the
        // array length.
        input.ReadExactly(head);
        Sample sample = SampleLines(head, 2000);
        if (sample.Rows.Count == 0) throw new ImportException(
            L.T("In der Datei wurden keine Zeilen mit mindestens drei Zahlen gefunden."));

        Layout layout = DetectLayout(sample.Rows);
        double[] first = sample.Rows[0];
        Vec3d rawOrigin = new(first[0], first[1], first[2]);
        Vec3d origin = MeshTools.ChooseOrigin(rawOrigin);
        sink.SetOrigin(origin);

        // An estimate of how many line points there are in all (for the progress bar and the notes).
        double bytesPerLine = Math.Max(8.0, sample.BytesUsed / (double)Math.Max(1, sample.Rows.Count));
        long estimated = (long)(total / bytesPerLine);
        // A budget of zero or less disables thinning; with a budget of 10,000,000 and 25,000,000
        // estimated lines, Ceiling(2.5) keeps every 3rd line.
        int keepEvery = options.PointBudget > 0 && estimated > options.PointBudget
            ? (int)Math.Ceiling(estimated / (double)options.PointBudget) : 1;

        var info = new ImportInfo
        {
            Format = Path.GetExtension(path).TrimStart('.').ToUpperInvariant() + " " + L.T("(Text)"),
            TextColumns = new TextColumns(sample.HeaderLines, layout.Direction, total, File.GetLastWriteTimeUtc(path)),
        };
        info.Notes.Add(L.F("Spalten: {0}", layout.Describe()));
        if (keepEvery > 1)
            info.Notes.Add(L.F("Gleichmäßig ausgedünnt: jeder {0}. Punkt (geschätzt {1:N0} Punkte). Die vollständige Darstellung beliebig großer Wolken kommt mit der Octree-Stufe.",
                keepEvery, estimated));
        long keptPoints = estimated / keepEvery;
        // Example: 250,000 kept points with a direction column give Ceiling(2.5) = 3, so every 3rd
        // directed point gets an arrow.
        int directionEvery = layout.Direction >= 0 && keptPoints > MaxDirections
            ? (int)Math.Ceiling(keptPoints / (double)MaxDirections) : 1;
        if (directionEvery > 1)
            info.Notes.Add(L.F("Richtungspfeile: jeder {0}. Punkt, sonst wäre nichts mehr zu erkennen.", directionEvery));

        // The sample read has moved the stream, and the full parse must start at byte zero so that
        // the header skip below lines up with HeaderLines.
        input.Position = 0;
        var buffer = new byte[BlockSize];
        // Number of bytes at the front of the buffer that belong to a line not yet ended in the
        // previous read.
        int carried = 0;
        long offset = 0;
        int headerLinesToSkip = sample.HeaderLines;
        bool firstBlock = true;
        long skippedLines = 0;
        while (true)
        {
            sink.Cancellation.ThrowIfCancellationRequested();
            // New data is appended after the carried bytes; at end of stream fewer bytes, or none,
            // come back instead of an exception.
            int read = input.ReadAtLeast(buffer.AsSpan(carried), buffer.Length - carried, throwOnEndOfStream: false);
            offset += read;
            int available = carried + read;
            bool last = read == 0 || offset >= total;
            if (available == 0) break;

            int usable;
            if (last) usable = available;
            else
            {
                // Never cut a line in two: parse up to the last line break, hand the rest on.
                usable = Array.LastIndexOf(buffer, (byte)'\n', available - 1, available) + 1;
                if (usable <= 0)
                {
                    // Without any line break the whole content is carried and reading continues;
                    // only a full buffer is doubled, so a line longer than the buffer still fits
                    // eventually.
                    if (available == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2); // one enormous line
                    carried = available;
                    continue;
                }
            }

            int start = 0;
            if (firstBlock)
            {
                // The header lines counted from the start of the file are skipped in the first block only.
                for (int i = 0; i < headerLinesToSkip && start < usable; i++)
                {
                    int nl = Array.IndexOf(buffer, (byte)'\n', start, usable - start);
                    start = nl < 0 ? usable : nl + 1;
                }
                firstBlock = false;
            }

            skippedLines += ParseBlock(buffer, start, usable, layout, origin, keepEvery, directionEvery, sink);
            sink.ReportProgress(offset / (double)total);

            // The unparsed tail is moved to the front so the next read completes it.
            carried = available - usable;
            if (carried > 0) Buffer.BlockCopy(buffer, usable, buffer, 0, carried);
            if (last) break;
        }
        if (skippedLines > 0)
            info.Notes.Add(L.F("{0:N0} Zeilen ohne lesbare Koordinaten übergangen.", skippedLines));
        return info;
    }

    /// <summary>Parses one block on all cores. Each core fills its own buffers, so the parse itself needs no
    /// locking; the finished chunks are handed to the sink on this thread.</summary>
    private static long ParseBlock(byte[] block, int start, int end, Layout layout, Vec3d origin,
        int keepEvery, int directionEvery, IImportSink sink)
    {
        // One worker per 256 KiB, capped at the core count and at least one; e.g. a 64 MiB block
        // on 8 cores gets 8 workers, a 600 KiB block gets 2.
        int workers = Math.Max(1, Math.Min(Environment.ProcessorCount, (end - start) / (256 * 1024)));
        var bounds = new int[workers + 1];
        bounds[0] = start;
        bounds[workers] = end;
        for (int i = 1; i < workers; i++)
        {
            // Each inner boundary starts at an even share, is never placed before the previous
            // boundary, and moves to just past the next newline, so no line is split between
            // workers.
            int near = start + (int)((long)(end - start) * i / workers);
            near = Math.Max(near, bounds[i - 1]);
            int nl = Array.IndexOf(block, (byte)'\n', near, end - near);
            bounds[i] = nl < 0 ? end : nl + 1;
        }

        // Indexed by worker number, so joining them in array order keeps the file order of the
        // points.
        var results = new (GrowBuffer<float> points, GrowBuffer<uint>? colors, GrowBuffer<ushort>? intensity,
            GrowBuffer<float> dirPoints, GrowBuffer<float> dirVectors, long skipped)[workers];
        Parallel.For(0, workers, new ParallelOptions { CancellationToken = sink.Cancellation }, p =>
        {
            // Initial capacity assumes about 24 bytes per line, divided by the thinning step, with
            // a floor of 16.
            int capacity = Math.Max(16, (bounds[p + 1] - bounds[p]) / 24 / keepEvery);
            var pts = new GrowBuffer<float>(capacity * 3);
            GrowBuffer<uint>? cols = layout.Rgb >= 0 ? new GrowBuffer<uint>(capacity) : null;
            GrowBuffer<ushort>? refl = layout.Intensity >= 0 ? new GrowBuffer<ushort>(capacity) : null;
            int directionCapacity = Math.Max(16, capacity / directionEvery);
            GrowBuffer<float>? dPts = layout.Direction >= 0 ? new GrowBuffer<float>(directionCapacity * 3) : null;
            GrowBuffer<float>? dVec = layout.Direction >= 0 ? new GrowBuffer<float>(directionCapacity * 3) : null;
            long kept = 0;
            long skipped = 0;

            // Width comes from the widest sampled row; extra tokens beyond it are not parsed, and
            // up to 128 values live on the stack.
            int width = Math.Max(layout.Columns, 3);
            Span<double> values = width <= 128 ? stackalloc double[width] : new double[width];
            // Maps the detected intensity range onto 0 to 65535; for 0 to 255 that is 257 per
            // unit, and the 1e-12 floor avoids dividing by zero.
            double intensityScale = 65535d / Math.Max(1e-12, layout.IntensityMax - layout.IntensityMin);

            // The thinning counts lines rather than points.
            Span<byte> segment = block.AsSpan(bounds[p], bounds[p + 1] - bounds[p]);
            long sampled = 0;
            while (segment.Length > 0)
            {
                int nl = segment.IndexOf((byte)'\n');
                ReadOnlySpan<byte> line = nl < 0 ? segment : segment[..nl];
                segment = nl < 0 ? [] : segment[(nl + 1)..];
                // The counter restarts in every worker segment and counts blank and unreadable
                // lines too, so the kept lines are the 1st, (keepEvery+1)th and so on of each
                // segment.
                if (keepEvery > 1 && sampled++ % keepEvery != 0) continue;

                int count = 0;
                ReadOnlySpan<byte> rest = line;
                while (count < values.Length && Tokens.Next(ref rest, out var token) && Tokens.TryDouble(token, out values[count])) count++;
                if (count < 3)
                {
                    // Lines of only spaces, tabs or carriage returns are ignored without being
                    // counted as skipped.
                    if (!IsBlank(line)) skipped++;   // a real line we could not make sense of
                    continue;
                }

                pts.Add(
                    (float)(values[0] - origin.X),
                    (float)(values[1] - origin.Y),
                    (float)(values[2] - origin.Z));
                // The arrow counter advances only for lines that actually carry all three
                // direction components.
                if (dPts != null && layout.Direction + 2 < count)
                {
                    if (kept++ % directionEvery == 0)
                    {
                        int d = layout.Direction;
                        double length = Math.Sqrt(values[d] * values[d] + values[d + 1] * values[d + 1]
                                                  + values[d + 2] * values[d + 2]);
                        // Near-zero vectors give no arrow; the others are normalised to length one
                        // before storing.
                        if (length > 0.5)
                        {
                            dPts.Add(
                                (float)(values[0] - origin.X),
                                (float)(values[1] - origin.Y),
                                (float)(values[2] - origin.Z));
                            dVec!.Add((float)(values[d] / length), (float)(values[d + 1] / length), (float)(values[d + 2] / length));
                        }
                    }
                }
                // Exactly one colour is added per stored point, so the colour array stays aligned
                // with the positions.
                if (cols != null)
                {
                    int c = layout.Rgb;
                    if (c + 2 < count)
                    {
                        // Example: a value of 128 on the 0 to 255 scale becomes 128/255, about
                        // 0.502, before conversion.
                        double scale = layout.RgbIsUnit ? 1 : 1 / 255.0;
                        cols.Add(Rgba.Pack(
                            Rgba.FromUnit(values[c] * scale),
                            Rgba.FromUnit(values[c + 1] * scale),
                            Rgba.FromUnit(values[c + 2] * scale)));
                    }
                    else cols.Add(Rgba.Pack(255, 255, 255)); // a line without colour: white, not black
                }
                if (refl != null)
                {
                    // A line missing the intensity column gets the range minimum, which maps to 0.
                    double value = layout.Intensity < count ? values[layout.Intensity] : layout.IntensityMin;
                    // Example on the signed scale: 2047 gives (2047 + 2048) × 65535 / 4095 =
                    // 65535, and -2048 gives 0.
                    refl.Add((ushort)Math.Clamp((value - layout.IntensityMin) * intensityScale, 0, 65535));
                }
            }
            // The direction buffers are null when no direction column was detected, and they are
            // read below only when Direction is set.
            results[p] = (pts, cols, refl, dPts!, dVec!, skipped);
        });

        // Points are stored as three floats, so the float count divided by three gives the number
        // of points.
        int total2 = results.Sum(r => r.points.Count) / 3;
        long skippedTotal = results.Sum(r => r.skipped);
        // With no points in the block, direction arrows gathered in it are not handed on either.
        if (total2 == 0) return skippedTotal;

        // This is a float count, three per arrow, matching the array sizes allocated below.
        int directionTotal = layout.Direction >= 0 ? results.Sum(r => r.dirPoints.Count) : 0;
        if (directionTotal > 0)
        {
            var positions = new float[directionTotal];
            var vectors = new float[directionTotal];
            int at = 0;
            foreach (var r in results)
            {
                Array.Copy(r.dirPoints.RawArray, 0, positions, at, r.dirPoints.Count);
                Array.Copy(r.dirVectors.RawArray, 0, vectors, at, r.dirVectors.Count);
                at += r.dirPoints.Count;
            }
            sink.AddDirections(new DirectionChunk { Positions = positions, Directions = vectors });
        }

        // The per-worker buffers are concatenated in worker order; colours and intensities use the
        // same point offset as the positions.
        var positionsOut = new float[total2 * 3];
        uint[]? colorsOut = layout.Rgb >= 0 ? new uint[total2] : null;
        ushort[]? intensityOut = layout.Intensity >= 0 ? new ushort[total2] : null;
        int at2 = 0;
        foreach (var r in results)
        {
            int n = r.points.Count / 3;
            Array.Copy(r.points.RawArray, 0, positionsOut, at2 * 3, n * 3);
            if (colorsOut != null) Array.Copy(r.colors!.RawArray, 0, colorsOut, at2, n);
            if (intensityOut != null) Array.Copy(r.intensity!.RawArray, 0, intensityOut, at2, n);
            at2 += n;
        }

        // Handed on in chunks of at most four million points.
        const int target = 4 * 1024 * 1024;
        // When everything fits in one chunk the arrays are passed on without copying; otherwise
        // each slice is copied, e.g. 10,000,000 points give chunks of 4,194,304, 4,194,304 and
        // 1,611,392.
        for (int i = 0; i < total2; i += target)
        {
            int n = Math.Min(target, total2 - i);
            sink.AddPoints(new PointChunk
            {
                Positions = n == total2 ? positionsOut : positionsOut.AsSpan(i * 3, n * 3).ToArray(),
                Colors = colorsOut == null ? null : (n == total2 ? colorsOut : colorsOut.AsSpan(i, n).ToArray()),
                Intensity = intensityOut == null ? null : (n == total2 ? intensityOut : intensityOut.AsSpan(i, n).ToArray()),
            });
        }
        return skippedTotal;
    }

    /// <summary>
    /// Spaces, tabs and carriage returns count as blank; an empty line is blank too.
    /// </summary>
    private static bool IsBlank(ReadOnlySpan<byte> line)
    {
        foreach (byte b in line) if (b is not (32 or 9 or 13)) return false;
        return true;
    }

    /// <summary>
    /// Rows holds only lines with at least three numbers; BytesUsed sums their lengths including
    /// the newline.
    /// </summary>
    internal sealed record Sample(List<double[]> Rows, int HeaderLines, long BytesUsed);

    /// <summary>Reads the start of the file. It sits in memory and is parsed before anything else.</summary>
    internal static Sample SampleLines(byte[] head, int maxRows)
    {
        var rows = new List<double[]>();
        int headerLines = 0;
        int offset = 0;
        long usedBytes = 0;
        // A head shorter than one megabyte is the whole file, so a final line without a newline is
        // complete; otherwise such a line may be cut off and sampling stops before it.
        bool fileHeyIsComplete = head.Length < 1024 * 1024;
        while (offset < head.Length && rows.Count < maxRows)
        {
            int nl = Array.IndexOf(head, (byte)'\n', offset);
            if (nl < 0 && !fileHeyIsComplete) break;
            ReadOnlySpan<byte> line = nl < 0 ? head.AsSpan(offset) : head.AsSpan(offset, nl - offset);
            int lineBytes = nl < 0 ? line.Length : (nl - offset) + 1;
            offset += lineBytes;

            var values = new List<double>();
            ReadOnlySpan<byte> rest = line;
            bool clean = true;
            while (Tokens.Next(ref rest, out var token))
            {
                if (!Tokens.TryDouble(token, out double value)) { clean = false; break; }
                values.Add(value);
            }
            // Only lines before the first data row count as header: any line with a non-numeric
            // token or fewer than three numbers; later such lines are passed over here.
            if (rows.Count == 0 && (!clean || values.Count < 3)) { headerLines++; continue; }
            if (values.Count >= 3)
            {
                rows.Add(values.ToArray());
                usedBytes += lineBytes;
            }
        }
        return new Sample(rows, headerLines, usedBytes);
    }

    /// <summary>
    /// Column fields are zero-based indices, -1 when absent; Columns is the widest sampled row.
    /// </summary>
    internal sealed record Layout(int Columns, int Intensity, int Rgb, bool RgbIsUnit,
        double IntensityMin, double IntensityMax)
    {
        public int Direction { get; init; } = -1;

        public string Describe()
        {
            var parts = new List<string> { "x y z" };
            if (Direction >= 0)
                parts.Add(L.F("Richtung i j k (Spalten {0}–{1})", Direction + 1, Direction + 3));
            if (Intensity >= 0)
                parts.Add(L.F("Intensität (Spalte {0})", Intensity + 1));
            if (Rgb >= 0)
                parts.Add(L.F("Farbe (Spalten {0}–{1})", Rgb + 1, Rgb + 3));
            // Number of leading columns the detected fields cover; e.g. eight columns with colour
            // at index 3 cover six, so columns 7–8 are listed as kept for export.
            int used = Math.Max(3, Math.Max(Direction >= 0 ? Direction + 3 : 0,
                Math.Max(Intensity + 1, Rgb >= 0 ? Rgb + 3 : 0)));
            if (Columns > used)
                parts.Add(Columns == used + 1
                    ? L.F("Spalte {0} bleibt beim Export erhalten", Columns)
                    : L.F("Spalten {0}–{1} bleiben beim Export erhalten", used + 1, Columns));
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Decides what the columns after x, y, z mean. Three components that form unit vectors are taken as a
    /// direction, three whole numbers from 0 to 255 as a colour (beside a direction only if some value is
    /// above 15), and depending on the column count a further column as intensity.
    /// </summary>
    internal static Layout DetectLayout(List<double[]> rows)
    {
        // Detection looks only at columns present in every sampled row, while the layout stores
        // the widest row.
        int columns = rows.Min(r => r.Length);
        int widest = rows.Max(r => r.Length);

        // Accepts three columns of whole numbers from 0 to 255, requiring some value above 1 so
        // that 0 and 1 flags are not taken as colour.
        bool looksLikeColors01(List<double[]> rs, int c) =>
            c + 2 < columns && rs.All(r => r[c] is >= 0 and <= 255 && r[c + 1] is >= 0 and <= 255 && r[c + 2] is >= 0 and <= 255
                && r[c] == Math.Floor(r[c]) && r[c + 1] == Math.Floor(r[c + 1]) && r[c + 2] == Math.Floor(r[c + 2]))
            && rs.Any(r => r[c] > 1 || r[c + 1] > 1 || r[c + 2] > 1);

        // Colours sometimes come as 0 to 1 floats.
        bool looksLikeColors01f(List<double[]> rs, int c) =>
            c + 2 < columns && rs.All(r => r[c] is >= 0 and <= 1 && r[c + 1] is >= 0 and <= 1 && r[c + 2] is >= 0 and <= 1)
            && !rs.All(r => Math.Abs(r[c] * r[c] + r[c + 1] * r[c + 1] + r[c + 2] * r[c + 2] - 1) < 0.02);

        bool looksLikeUnitVector(List<double[]> rs, int c)
        {
            // Every row must have either unit length within 0.02 of the squared length or a zero
            // vector, and at least one row must have unit length.
            if (c + 2 >= columns) return false;
            bool any = false;
            foreach (var r in rs)
            {
                double length2 = r[c] * r[c] + r[c + 1] * r[c + 1] + r[c + 2] * r[c + 2];
                if (Math.Abs(length2 - 1) < 0.02) any = true;
                else if (length2 > 1e-12) return false;   // rows with a zero vector are allowed
            }
            return any;
        }

        int direction = -1;
        // The first matching position from column 3 onward is taken as the direction.
        for (int c = 3; c + 2 < columns && direction < 0; c++)
            if (looksLikeUnitVector(rows, c)) direction = c;

        int rgb = -1;
        bool rgbUnit = false;
        // A colour beside a direction must not overlap its three columns and must have some value
        // above 15, because direction components between 0 and 1 also pass the whole-number test
        // when they are 0 or 1.
        for (int c = 3; c + 2 < columns && rgb < 0; c++)
            if (looksLikeColors01(rows, c) && (direction < 0
                || (c + 2 < direction || c >= direction + 3) && rows.Any(r => r[c] > 15 || r[c + 1] > 15 || r[c + 2] > 15)))
                rgb = c;
        // Float colours in 0 to 1 are only considered for exactly six columns, at columns 4 to 6.
        if (rgb < 0 && columns == 6 && looksLikeColors01f(rows, 3)) { rgb = 3; rgbUnit = true; }

        int intensity = -1;
        // The intensity position depends on the column count: with four columns it is the fourth,
        // with seven it is whichever single column the colour or direction triple leaves free.
        if (columns == 4 || (columns >= 7 && rgb == 4) || (columns == 7 && direction == 4)) intensity = 3;
        else if (columns == 7 && (rgb == 3 || direction == 3)) intensity = 6;

        double min = 0, max = 1;
        if (intensity >= 0)
        {
            // The range is chosen from the sampled minimum and maximum: any negative value selects
            // -2048 to 2047, otherwise the smallest of 1, 255, 4095 or 65535 that holds the
            // maximum.
            double lo = rows.Min(r => r[intensity]);
            double hi = rows.Max(r => r[intensity]);
            if (lo < 0) (min, max) = (-2048, 2047);           // a signed scale
            else if (hi <= 1) { min = 0; max = 1; }
            else if (hi <= 255) { min = 0; max = 255; }
            else if (hi <= 4095) { min = 0; max = 4095; }
            else { min = 0; max = 65535; }
        }

        return new Layout(widest, intensity, rgb, rgbUnit, min, max) { Direction = direction };
    }

    /// <summary>
    /// Decodes a byte span as UTF-8 text.
    /// </summary>
    internal static string Text(ReadOnlySpan<byte> s) => System.Text.Encoding.UTF8.GetString(s);
}
