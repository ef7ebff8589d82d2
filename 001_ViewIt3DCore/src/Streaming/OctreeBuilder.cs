/*
 * Builds an on-disk octree cache from imported point chunks. Import callbacks append packed points
 * to a temporary raw file while tracking bounds, count and which attributes are present. Build
 * then runs these steps in order: it bins points into a 128³ grid, groups cells into buckets of at
 * most MaxBucketPoints, and rewrites the raw data sorted by bucket. It then builds each bucket's
 * subtree in parallel, merges bucket samples upward into the top nodes, and writes node records
 * and the header. Progress runs from 0 to 0.5 while reading and from 0.5 to 1.0 during Build.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Streaming;

/// <summary>
/// Baut aus dem Strom eines <see cref="IImportSink"/> den Octree: 128³ Feinzellen, von dort Blöcke
/// zusammenfassen (Ebenen 0–6), jeder Block wird bis zur Blattkapazität 65 536 in Teile gespalten.
/// </summary>
public sealed partial class OctreeBuilder : IImportSink, IDisposable
{
    /// <summary>
    /// Also used as the buffer size of the sorted temporary stream.
    /// </summary>
    public const int LeafCapacity = 65536;
    /// <summary>
    /// Upper nodes keep at most this many points, taken as a proportional mix of their children's
    /// samples.
    /// </summary>
    public const int SampleSize = 32768;
    /// <summary>
    /// A grid cell holding more points than this is split into its eight children, except at the
    /// fine level.
    /// </summary>
    public int MaxBucketPoints { get; init; } = 6_000_000;

    private const int FineLevel = 7;      // 128³
    private const int MaxDepth = 24;

    private readonly string _source;
    private readonly string _part;
    private readonly string _folder;
    private readonly CancellationToken _cancel;
    private readonly Action<string, double>? _progress;
    private readonly string _rawPath;
    /// <summary>
    /// Opened with DeleteOnClose, so disposing it removes the raw file from disk.
    /// </summary>
    private readonly FileStream _raw;
    private readonly object _rawLock = new();
    private long _count;
    private Bounds3d _bounds = Bounds3d.Empty;
    private bool _originSet;
    private bool _hasColor, _hasIntensity, _hasClass;
    /// <summary>
    /// Starts inverted so the first chunk with intensity sets both limits; both stay untouched when
    /// no chunk has intensity.
    /// </summary>
    private ushort _iMin = ushort.MaxValue, _iMax;

    /// <summary>Punkte im Rohpuffer.</summary>
    public long PointCount => Interlocked.Read(ref _count);
    public Vec3d Origin { get; private set; }
    public CancellationToken Cancellation => _cancel;

    public OctreeBuilder(string source, CancellationToken cancel, Action<string, double>? progress = null, string? folder = null, string? part = null)
    {
        _source = source; _part = part; _folder = folder ?? OctreeCache.DefaultFolder;
        Directory.CreateDirectory(_folder); _cancel = cancel; _progress = progress;
        _rawPath = Path.Combine(_folder, $"tmp-{Guid.NewGuid():N}.raw");
        // The file name is unique and opened with CreateNew, so two builders in the same folder
        // never share a raw file.
        _raw = new FileStream(_rawPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 20, FileOptions.DeleteOnClose);
    }

    public void SetOrigin(Vec3d origin)
    {
        // Only the first call takes effect; later origins are ignored.
        lock (_rawLock) { if (_originSet) return; Origin = origin; _originSet = true; }
    }

    public void AddMesh(MeshChunk chunk) =>
        throw new ImportException(L.T("Diese Datei enthält ein Dreiecksnetz – Nachladen von der Platte gibt es nur für Punktwolken."));

    public void AddPoints(PointChunk chunk)
    {
        // Packing and computing bounds happen outside the lock, so concurrent callers contend only
        // for the file append.
        var packed = PackedPoint.FromChunk(chunk, out var iMin, out var iMax);
        var bounds = PackedPoint.BoundsOf(packed);
        lock (_rawLock)
        {
            // Points are appended in arrival order; later phases address them by index times 20
            // bytes.
            _raw.Write(MemoryMarshal.AsBytes(packed.AsSpan()));
            _count += packed.Length;
            _bounds.Include(bounds);
            _hasColor |= chunk.Colors != null;
            _hasClass |= chunk.Classification != null;
            if (chunk.Intensity != null) { _hasIntensity = true; _iMin = Math.Min(_iMin, iMin); _iMax = Math.Max(_iMax, iMax); }
        }
    }

    /// <summary>
    /// Reading fills the first half of the overall progress range.
    /// </summary>
    public void ReportProgress(double fraction) => _progress?.Invoke(L.T("Octree::Lesen"), fraction * 0.5);

    // ---------------------------------------------------------------- Build

    public OctreeCache Build(string format)
    {
        // Flushing is required because later reads use RandomAccess on the handle and would miss
        // data still held in the 1 MiB stream buffer.
        _raw.Flush();
        long n = _count;
        if (n == 0) throw new ImportException(L.T("Die Datei enthält keine Punkte."));

        // Einheitswürfel um die Wolke (minimal größer wegen der Kantenauf-/abrundung ins Fenster).
        Vec3d min = _bounds.Center; float size = (float)Math.Max(1e-6, Math.Max(_bounds.Size.X, Math.Max(_bounds.Size.Y, _bounds.Size.Z)) * 1.0001);
        // The cube is centred on the cloud and widened by 0.01 %, so points on the far faces still
        // land inside the grid. The clamp in CellOf catches any remaining rounding.
        float minX = (float)(min.X - size / 2), minY = (float)(min.Y - size / 2), minZ = (float)(min.Z - size / 2);
        // The scale maps one cube side onto 128 cells. For example, with size 256 a point 10 units
        // above minX falls into column 5.
        float scale = 128f / (float)size;
        int CellOf(in PackedPoint p) =>
            (Math.Clamp((int)((p.Z - minZ) * scale), 0, 127) * 128 + Math.Clamp((int)((p.Y - minY) * scale), 0, 127)) * 128 + Math.Clamp((int)((p.X - minX) * scale), 0, 127);

        // Feinraster
        var fine = new long[1 << 21];
        // Counts points per fine cell. The cell index packs z, y and x, each in 0..127, into one
        // of 2,097,152 slots.
        ForEachRawBlock((block, _) => { foreach (ref var p in block) fine[CellOf(p)]++; }, 0.5, 0.55, L.T("Octree::Zählen"));

        // Ebenenzählerstände 0–6 (paarweise summieren)
        var levels = new long[8][];
        levels[FineLevel] = fine;
        // Each coarser level sums its 2×2×2 child cells, so level 0 holds a single cell equal to
        // n.
        for (int l = FineLevel - 1; l >= 0; l--)
        {
            int dim = 1 << l; var arr = new long[dim * dim * dim]; var child = levels[l + 1]; int cd = dim * 2;
            for (int z = 0; z < cd; z++) for (int y = 0; y < cd; y++) for (int x = 0; x < cd; x++)
                arr[((z >> 1) * dim + (y >> 1)) * dim + (x >> 1)] += child[(z * cd + y) * cd + x];
            levels[l] = arr;
        }
        // Indexing follows the same z-major layout as CellOf at every level.
        long Count(int l, int x, int y, int z) => levels[l][(z * (1 << l) + y) * (1 << l) + x];

        // Kacheln einsammeln, die nachgeladen werden; leere Zellen bekommen keine eigene.
        var buckets = new List<Bucket>();
        void Collect(int l, int x, int y, int z)
        {
            long c = Count(l, x, y, z);
            if (c == 0) return;
            // A fine cell becomes a bucket even if it exceeds MaxBucketPoints, since the grid
            // cannot be split further. Buckets are therefore disjoint and together cover every
            // non-empty cell.
            if (c <= MaxBucketPoints || l == FineLevel) { buckets.Add(new Bucket(l, x, y, z, c)); return; }
            // Child order o uses bit 0 for x, bit 1 for y and bit 2 for z, the same order as in
            // Upper.
            for (int o = 0; o < 8; o++) Collect(l + 1, x * 2 + (o & 1), y * 2 + ((o >> 1) & 1), z * 2 + (o >> 2));
        }
        Collect(0, 0, 0, 0);

        // ---------------------------------------------------------------- Rohdaten nach Kachel sortieren
        var bucketOf = new int[fine.Length];                // Feinwürfel → Kachel
        long offset = 0;
        for (int b = 0; b < buckets.Count; b++)
        {
            // Offsets are running sums of the bucket counts, giving each bucket a contiguous range
            // in the sorted file. Because Bucket is a class, this assignment updates the list
            // entry.
            var bk = buckets[b]; bk.Offset = offset; offset += bk.Count;
            // A bucket at level l spans d fine cells per axis; for example, a level-5 bucket
            // covers 4³ = 64 fine cells.
            int d = 1 << (FineLevel - bk.Level);
            for (int z = 0; z < d; z++) for (int y = 0; y < d; y++) for (int x = 0; x < d; x++)
                bucketOf[((bk.Z * d + z) * 128 + bk.Y * d + y) * 128 + bk.X * d + x] = b;
        }
        string sortedPath = Path.Combine(_folder, $"tmp-{Guid.NewGuid():N}.sorted");
        using var sorted = new FileStream(sortedPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, LeafCapacity, FileOptions.DeleteOnClose);
        // Preallocating the full size lets buckets be written at their own offsets in any order.
        sorted.SetLength(n * 20L);
        var buffers = new PackedPoint[buckets.Count][];
        var fill = new int[buckets.Count];
        var cursor = buckets.Select(bk => bk.Offset).ToArray();
        void Flush(int b)
        {
            if (fill[b] == 0) return;
            // Each bucket writes at its own cursor, so flushes from different buckets never
            // overlap.
            RandomAccess.Write(sorted.SafeFileHandle, MemoryMarshal.AsBytes(buffers[b].AsSpan(0, fill[b])), cursor[b] * 20L);
            cursor[b] += fill[b]; fill[b] = 0;
        }
        ForEachRawBlock((block, _) =>
        {
            foreach (ref var p in block)
            {
                int b = bucketOf[CellOf(p)];
                ref var buf = ref buffers[b];
                // Buffers are allocated lazily, so buckets that receive no points in a pass cost
                // no memory.
                if (buf == null) buf = new PackedPoint[2048];
                buf[fill[b]++] = p;
                if (fill[b] == buf.Length) { Flush(b); }
            }
        }, 0.55, 0.65, L.T("Octree::Sortieren"));
        // Writes the partly filled buffers left over at the end of the pass.
        for (int b = 0; b < buckets.Count; b++) Flush(b);
        // Deletes the raw file. All later reads use the sorted file.
        _raw.Dispose();

        // ---------------------------------------------------------------- Kacheln teilen, parallel
        string file = OctreeCache.CachePathFor(_source, _folder, _part), tmp = file + ".tmp";
        _out = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20);
        // Node point data starts at byte 512; the header is written into this space at the end.
        _out.Position = 512;                                // Platz für den Kopf lassen

        var results = new (int Root, PackedPoint[] Sample)[buckets.Count];
        long doneBuckets = 0;
        // Parallelism is limited to half the cores, at most 4, because each task holds two arrays
        // the size of its bucket, up to MaxBucketPoints each.
        Parallel.For(0, buckets.Count, new ParallelOptions { CancellationToken = _cancel, MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4) },
            b =>
            {
                var bk = buckets[b];
                var pts = new PackedPoint[bk.Count];
                RandomAccess.Read(sorted.SafeFileHandle, MemoryMarshal.AsBytes(pts.AsSpan()), bk.Offset * 20L);
                // Side length and corner of the bucket's cube in world units, derived from its
                // grid coordinates at its level.
                float s = (float)size / (1 << bk.Level);
                var scratch = new PackedPoint[pts.Length];
                // A fixed seed per bucket index makes the sampling repeatable across runs.
                var rng = new Random(b * 7919 + 17);
                results[b] = BuildSubtree(pts, scratch, 0, pts.Length, minX + bk.X * s, minY + bk.Y * s, minZ + bk.Z * s, s, bk.Level, rng);
                // Progress is weighted by points finished rather than buckets, covering 0.65 to
                // 0.98.
                var done = Interlocked.Add(ref doneBuckets, bk.Count);
                _progress?.Invoke(L.T("Octree::Aufbauen"), 0.65 + 0.33 * done / n);
            });

        // ---------------------------------------------------------------- Oberknoten von unten nach oben
        var bucketIndex = new Dictionary<(int, int, int, int), int>();
        for (int b = 0; b < buckets.Count; b++) bucketIndex[(buckets[b].Level, buckets[b].X, buckets[b].Y, buckets[b].Z)] = b;
        var upperRandom = new Random(4711);
        (int Root, PackedPoint[] Sample) Upper(int l, int x, int y, int z)
        {
            // Bucket cells reuse the root and sample built in the parallel pass, which ends the
            // recursion.
            if (bucketIndex.TryGetValue((l, x, y, z), out int bi)) return results[bi];
            long c = Count(l, x, y, z);
            // Empty cells yield no node, marked -1, and no sample.
            if (c == 0 || l >= FineLevel) return (-1, Array.Empty<PackedPoint>());
            var children = new int[8];
            var childInfo = new List<(PackedPoint[] S, long C)>();
            for (int o = 0; o < 8; o++)
            {
                int cx = x * 2 + (o & 1), cy = y * 2 + ((o >> 1) & 1), cz = z * 2 + (o >> 2);
                var (root, childSample) = Upper(l + 1, cx, cy, cz);
                children[o] = root;
                if (root >= 0) childInfo.Add((childSample, Count(l + 1, cx, cy, cz)));
            }
            // kleine Proben der Kindblöcke mischen
            var merged = new List<PackedPoint>(SampleSize);
            foreach (var (s, c2) in childInfo)
            {
                // Each child contributes a share proportional to its point count, rounded up. For
                // example, a child holding a quarter of c gives up to 8,192 points, or fewer if
                // its sample is smaller.
                int take = (int)Math.Min(s.Length, Math.Ceiling(SampleSize * (double)c2 / c));
                merged.AddRange(s.AsSpan(0, take).ToArray());
            }
            // The shuffle mixes children before truncation. Rounding up can push the total past
            // SampleSize, so the tail is cut.
            var sample = merged.ToArray(); upperRandom.Shuffle(sample);
            if (sample.Length > SampleSize) sample = sample[..SampleSize];
            float s2 = (float)size / (1 << l);
            // The merged sample becomes this node's own points, and c is recorded as the subtree
            // point count.
            return (AddNode(sample, children, c, l, s2), sample);
        }
        int root = Upper(0, 0, 0, 0).Root;

        // ---------------------------------------------------------------- Kopf schreiben, Datei öffnen
        long recordsAt = _out.Position;
        var rec = new byte[84];
        foreach (var node in _nodes) { OctreeCache.WriteNodeRecord(rec, node); _out.Write(rec); }
        var srcInfo = new FileInfo(_source);
        OctreeCache.WriteHeader(_out, new OctreeHeader
        {
            Root = root, SourceLength = srcInfo.Length,
            SourceTicks = srcInfo.LastWriteTimeUtc.Ticks, Origin = Origin, PointCount = n,
            HasColor = _hasColor, HasIntensity = _hasIntensity, HasClassification = _hasClass,
            IntensityMin = _hasIntensity ? _iMin : (ushort)0, IntensityMax = _hasIntensity ? _iMax : (ushort)0, Format = format
        }, recordsAt, _nodes.Count);
        // Clearing _out stops Dispose from deleting the finished file.
        _out.Dispose(); _out = null!;
        // The cache appears under its final name only after it is complete; an existing file is
        // replaced.
        File.Move(tmp, file, overwrite: true);
        _progress?.Invoke(L.T("Octree::Fertig"), 1.0);
        return OctreeCache.Open(file);
    }

    /// <summary>Liest die Roh-Punkte in <paramref name="action"/> in Blöcken zu 1 048 576 Punkten (sequentiell).</summary>
    private void ForEachRawBlock(Action<Span<PackedPoint>, long> action, double from, double to, string phase)
    {
        // One reused buffer holds 1,048,576 points. The span passed to action is valid only until
        // the next block is read.
        const int blockPoints = 1 << 20;
        var buf = new PackedPoint[blockPoints];
        long total = _count;
        for (long o = 0; o < total; o += blockPoints)
        {
            // Cancellation is checked once per block.
            _cancel.ThrowIfCancellationRequested();
            int take = (int)Math.Min(blockPoints, total - o);
            RandomAccess.Read(_raw.SafeFileHandle, MemoryMarshal.AsBytes(buf.AsSpan(0, take)), o * 20L);
            action(buf.AsSpan(0, take), o);
            _progress?.Invoke(phase, from + (to - from) * (o + take) / total);
        }
    }

    // ---------------------------------------------------------------- Datei & Knoten

    private FileStream _out = null!;
    private readonly List<OctreeNode> _nodes = new();

    /// <summary>Knoten mit Kindern oder Blatt; Bounds = vereinigte Kindboxen bzw. des Blattes.</summary>
    private int AddNode(ReadOnlySpan<PackedPoint> points, int[] children, long subtree, int depth, float cube)
    {
        // A leaf (children null) reports -1 for every child slot.
        int C(int o) => children is null ? -1 : children[o];
        Bounds3d b;
        if (children is null) b = PackedPoint.BoundsOf(points);
        else
        {
            b = Bounds3d.Empty;
            // Child nodes are read under the lock because other threads may be appending to _nodes
            // at the same time.
            lock (_outLock) foreach (int c in children) if (c >= 0) b.Include(new Bounds3d { Min = new Vec3d(_nodes[c].MinX, _nodes[c].MinY, _nodes[c].MinZ), Max = new Vec3d(_nodes[c].MaxX, _nodes[c].MaxY, _nodes[c].MaxZ) });
        }
        // Writing the points and adding the node happen under one lock, so the stored offset
        // matches the data and the returned index is the node's position in _nodes.
        lock (_outLock)
        {
            long offset = _out.Position;
            _out.Write(MemoryMarshal.AsBytes(points));
            _nodes.Add(new OctreeNode((float)b.Min.X, (float)b.Min.Y, (float)b.Min.Z, (float)b.Max.X, (float)b.Max.Y, (float)b.Max.Z, cube, offset, points.Length, subtree, depth,
                C(0), C(1), C(2), C(3), C(4), C(5), C(6), C(7)));
            return _nodes.Count - 1;
        }
    }
    private readonly object _outLock = new();

    public void Dispose()
    {
        _raw.Dispose();
        // Removes a partly written temporary output after a failed or cancelled Build; a failed
        // delete is ignored.
        if (_out != null) { string p = _out.Name; _out.Dispose(); try { File.Delete(p); } catch (IOException) { } }
    }

    private sealed record Bucket(int Level, int X, int Y, int Z, long Count)
    {
        /// <summary>
        /// Start index of the bucket's points in the sorted file, in points; set during Build.
        /// </summary>
        public long Offset { get; set; }
    }
}
