using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ViewIt3D.Core.Import;

/// <summary>Cached meshing result: <see cref="BodyMesher"/> output plus the per-part info stat.
/// Point <see cref="Colors"/> are plain ARGB words (always opaque: OCCT's colour-per-face model);
/// labels and the hover grid are rebuilt from the cheap native B-Rep file pass, as at a fresh load.</summary>
public sealed record CachedPart(string Name, PartStat Stats, float[] Positions, float[] Normals,
    uint[]? Colors, uint[] Indices, FaceInfo[] Faces, float[] Edges);

/// <summary>Identity of one meshing result: the source file at a version, the mesh quality, the
/// loaded native library (its content stamp sizes/tessellates, so a different library changes
/// every entry) and whether the model was split per body. Two files at one path (overwritten
/// version) or two variants of one file never collide.</summary>
public sealed record StepCacheKey(string SourcePath, long Length, long WriteTicks, double Quality, string NativeStamp, bool SplitBodies = false);

/// <summary>Small on-disk cache for tessellated STEP models (temp folder, safety-part idea, O-A-6):
/// one file per (path, size, write time, quality) — the same three handed to BREP-2 — written and
/// read sequentially, validated whole (size + schema + sentinel) so no stale or half-read file is
/// ever accepted, atomic via temp file + rename, LRU prune to a byte budget (default 10 GiB).
/// Disposable by contract: every failure means "cache miss". The schema covers exported
/// <see cref="CachedPart"/> fields AND producing behaviour via the native library stamp; bump on
/// any cache-format change.</summary>
public sealed class StepMeshCache
{
    /// <summary>Default folder: %TMP%\ViewIt3D — the per-user temp folder survives restarts and
    /// goes with the temp-cleanup policy; Windows Storage Sense may clear it too, which only
    /// downgrades hits to misses.</summary>
    public static string DefaultFolder => Path.Combine(Path.GetTempPath(), "ViewIt3D");
    public static StepMeshCache Default { get; } = new(DefaultFolder, DefaultMaxBytes);
    /// <summary>
    /// 10 × 1024³ = 10,737,418,240 bytes; the L suffix keeps the product from overflowing int.
    /// </summary>
    public const long DefaultMaxBytes = 10L * 1024 * 1024 * 1024;

    public string Folder { get; }
    private readonly long _maxBytes;
    private const string Extension = ".vit3dmesh";
    private const long StartMagic = 5211585391956809289L;
    private const long EndMagic = 2397126961071871561L;
    /// <summary>
    /// Checked right after StartMagic. Any change to the record layout, including FaceInfo's memory
    /// layout, needs a new value so that older files read as misses.
    /// </summary>
    private const int FormatVersion = 3;
    private const int FooterBytes = 4 + 8; // record count + EndMagic

    public StepMeshCache(string folder, long maxBytes = DefaultMaxBytes)
    {
        // There is no range check. With zero or less, every prune removes all entries except the
        // one just written.
        _maxBytes = maxBytes;
        Folder = folder;
    }

    /// <summary>Builds a key, or null when caching makes no sense (file missing, native unavailable).</summary>
    public static StepCacheKey? KeyFor(string path, double quality, bool splitBodies = false)
    {
        try
        {
            if (!OcctNative.IsAvailable) return null;
            var fi = new FileInfo(path);
            return fi.Exists
                ? new StepCacheKey(fi.FullName, fi.Length, fi.LastWriteTimeUtc.Ticks, quality, NativeStampValue.Value, splitBodies) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    /// <summary>One SHA-256 of the native library, once per process (~the DLL size, once); mtime
    /// alone would go stale on a same-length overwrite, and a missed native update must never
    /// serve an old mesh. (IO/permission failures surface at the first KeyFor call instead.)</summary>
    private static readonly Lazy<string> NativeStampValue = new(() =>
    {
        using var fs = File.OpenRead(Path.Combine(OcctNative.Folder, OcctNative.DllName));
        return Convert.ToHexString(SHA256.HashData(fs));
    });

    public string EntryPath(StepCacheKey key)
    {
        // Only path, quality and split choose the file name. Length, write time and stamp are
        // checked in the header instead, so a new version of a file overwrites its old entry
        // rather than adding one. Upper-casing maps paths that differ only in case to one entry,
        // and "R" keeps distinct qualities apart.
        var id = System.Text.Encoding.UTF8.GetBytes($"{key.SourcePath.ToUpperInvariant()}|{key.Quality:R}{(key.SplitBodies ? "|K" : "")}");
        var stem = Path.GetFileNameWithoutExtension(key.SourcePath);
        if (stem.Length > 60) stem = stem[..60];
        // The first 16 hex digits are 64 bits of the hash. A collision is still caught by the full
        // key compare in TryOpen.
        return Path.Combine(Folder, $"{stem}_{Convert.ToHexString(SHA256.HashData(id))[..16]}{Extension}");
    }

    /// <summary>Opens and validates an entry; null on any miss (absent, size mismatch, foreign
    /// schema, torn write). The returned reader streams part records in order.</summary>
    public Reader? TryOpen(StepCacheKey key)
    {
        var path = EntryPath(key);
        if (!File.Exists(path)) return null;
        FileStream? fs = null;
        try
        {
            // FileShare.Delete lets Prune or Delete remove the entry while this reader still holds
            // it.
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 20);
            var reader = new BinaryReader(fs, System.Text.Encoding.UTF8, leaveOpen: true);
            // A file shorter than the footer has nothing usable, and this check prevents seeking
            // back past the start.
            if (fs.Length < FooterBytes) { fs.Dispose(); return null; }
            // The footer is read first because it is written last, so its sentinel shows the
            // writer reached Commit.
            fs.Seek(-FooterBytes, SeekOrigin.End);
            var recordCount = reader.ReadInt32();
            if (reader.ReadInt64() != EndMagic) { fs.Dispose(); return null; }  // sentinel lost → torn
            fs.Seek(0, SeekOrigin.Begin);
            if (reader.ReadInt64() != StartMagic || reader.ReadInt32() != FormatVersion) { fs.Dispose(); return null; }
            // The field order must match the Writer constructor exactly.
            var st = new StepCacheKey(reader.ReadString(), reader.ReadInt64(), reader.ReadInt64(),
                reader.ReadDouble(), reader.ReadString(), reader.ReadBoolean());
            // Record equality compares every field, including the exact quality double and the
            // native stamp. Any difference is a miss.
            if (st != key) { fs.Dispose(); return null; }
            // This is the announced count. The footer count is lower if fewer parts were added.
            var partCount = reader.ReadInt32();
            // On success the stream stays open and is owned by the Reader.
            return new Reader(path, fs, reader, partCount, recordCount);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or FormatException)
        {
            // A read past the end throws EndOfStreamException, which is an IOException, so a
            // truncated header also ends here.
            fs?.Dispose();
            return null;
        }
    }

    /// <summary>Removes an entry that validated at the header but then failed record reads (a
    /// record cut off by an external process) — otherwise every run logs the same mid-stream
    /// failure; the header-level checks in <see cref="TryOpen"/> catch torn writes already.</summary>
    public void Delete(StepCacheKey key)
    {
        try { File.Delete(EntryPath(key)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* next access retries */ }
    }

    /// <summary>Starts writing an entry (temp file + rename on Commit) — stream uploads and
    /// cache writes share ONE native pass (BREP-2): the consumer adds each part as it arrives.</summary>
    public Writer? BeginWrite(StepCacheKey key, int parts)
    {
        try { Directory.CreateDirectory(Folder); return new Writer(this, key, parts); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Incremental cache writer: open with the known part count, add records in order,
    /// then Commit (count fix-up, flush, atomic rename, prune). Dispose without Commit removes
    /// the temp file — the tolerant-failure contract: an abandoned write never leaves garbage.</summary>
    public sealed class Writer : IDisposable
    {
        private readonly StepMeshCache _cache;
        private readonly string _target, _temp;
        private FileStream? _stream;
        private BinaryWriter? _output;
        private int _records;
        internal Writer(StepMeshCache cache, StepCacheKey key, int parts)
        {
            _cache = cache;
            _target = cache.EntryPath(key);
            // A unique suffix gives concurrent writers of one key separate temp files, and
            // CreateNew refuses to reuse an existing one.
            _temp = $"{_target}.{Guid.NewGuid():N}.tmp";
            // This is outside Guard: a failure to open the temp file propagates to BeginWrite,
            // which returns null.
            _stream = new FileStream(_temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
            _output = new BinaryWriter(_stream, System.Text.Encoding.UTF8, leaveOpen: true);
            Guard(() =>
            {
                _output.Write(StartMagic); _output.Write(FormatVersion);
                _output.Write(key.SourcePath); _output.Write(key.Length); _output.Write(key.WriteTicks);
                _output.Write(key.Quality); _output.Write(key.NativeStamp); _output.Write(key.SplitBodies);
                // The announced count only; the reader relies on the footer's actual count.
                _output.Write(parts);
            });
        }

        /// <summary>Appends one part record; a disk failure abandons the whole write (temp
        /// removed, commit becomes a no-op) — the working copy is never affected.</summary>
        public void Add(CachedPart part)
        {
            Guard(() =>
            {
                var output = _output!;  // Guard has checked it is not null
                output.Write(part.Name);
                output.Write(part.Stats.Definition); output.Write(part.Stats.Faces);
                output.Write(part.Stats.Holes);
                output.Write(part.Stats.Area); output.Write(part.Stats.Volume);
                output.Write(part.Stats.SizeX); output.Write(part.Stats.SizeY); output.Write(part.Stats.SizeZ);
                output.Write(part.Stats.MinHole); output.Write(part.Stats.MinRadius);
                // Only the vertex count is stored. Normals must be as long as Positions, and
                // Colors must hold one word per vertex, or every later field reads misaligned.
                output.Write(part.Positions.Length / 3); output.Write(part.Indices.Length);
                output.Write(part.Colors is not null);
                output.Write(MemoryMarshal.AsBytes(part.Positions.AsSpan()));
                output.Write(MemoryMarshal.AsBytes(part.Normals.AsSpan()));
                if (part.Colors is not null) output.Write(MemoryMarshal.AsBytes(part.Colors.AsSpan()));
                output.Write(MemoryMarshal.AsBytes(part.Indices.AsSpan()));
                // Null faces or edges are stored as a zero count, so they read back as empty
                // arrays, never null.
                var faces = part.Faces ?? Array.Empty<FaceInfo>();
                output.Write(faces.Length);
                output.Write(MemoryMarshal.AsBytes(faces.AsSpan()));
                var edges = part.Edges ?? Array.Empty<float>();
                output.Write(edges.Length);
                output.Write(MemoryMarshal.AsBytes(edges.AsSpan()));
                _records++;
            });
        }

        /// <summary>Finishes the file (actual record count + sentinel), flushes, and atomically
        /// moves it into place; a disk failure keeps the working copy and removes the temp file.</summary>
        public void Commit()
        {
            Guard(() =>
            {
                var output = _output!;  // Guard has checked it is not null
                // The footer goes last, and TryOpen rejects any file without it.
                output.Write(_records); output.Write(EndMagic);
                // The stream must be closed before the move. Nulling it also makes a later Dispose
                // only delete a temp path that no longer exists.
                output.Flush(); _stream!.Dispose(); _stream = null; _output = null;
                File.Move(_temp, _target, overwrite: true);
                // Prune runs only after a successful rename.
                _cache.Prune(_target);
            });
        }

        public void Dispose() => Abandon();

        private void Guard(Action action)
        {
            // After Abandon, every further Add and Commit is a no-op, so callers need no failure
            // check between steps.
            if (_stream is null) return;  // abandoned already
            try { action(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OverflowException)
            { Abandon(); }
        }

        private void Abandon()
        {
            _stream?.Dispose(); _stream = null; _output = null;
            // Deleting an absent or already moved temp file does not throw.
            try { File.Delete(_temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* sweeper/prune retries */ }
        }
    }

    /// <summary>Sequential reader over one validated entry; Dispose closes streams only — call
    /// <see cref="MarkUsed"/> once per successful read to refresh the LRU clock.</summary>
    public sealed class Reader : IDisposable
    {
        private readonly string _path;
        private readonly FileStream _stream;
        private readonly BinaryReader _input;
        private int _read;

        internal Reader(string path, FileStream stream, BinaryReader input, int partCount, int recordCount)
        {
            _path = path; _stream = stream; _input = input;
            PartCount = partCount; RecordCount = recordCount;
        }
        public int PartCount { get; }
        /// <summary>Actual record count from the footer (the sweeper's interrupt count).</summary>
        public int RecordCount { get; }

        public CachedPart Next()
        {
            // This is bounded by the footer count, not PartCount.
            if (_read >= RecordCount) throw new InvalidDataException("Zwischenspeicher: keine weiteren Teile.");
            var r = _input;
            var name = r.ReadString();
            var stats = new PartStat(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(),
                r.ReadDouble(), r.ReadDouble(), r.ReadDouble(),
                r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
            var vertices = r.ReadInt32();
            var indices = r.ReadInt32();
            var hasColors = r.ReadBoolean();
            // Reject before allocating: a corrupted length must degrade to a cache miss, not an OOM.
            var expected = (long)vertices * 24 + (long)indices * 4 + (hasColors ? (long)vertices * 4 : 0L);
            if (vertices < 0 || indices < 0 || expected > _stream.Length - _stream.Position)
                throw new InvalidDataException("Zwischenspeicher: ungültige Länge.");
            var positions = new float[vertices * 3];
            var normals = new float[vertices * 3];
            var colors = hasColors ? new uint[vertices] : null;
            var idx = new uint[indices];
            _stream.ReadExactly(MemoryMarshal.AsBytes(positions.AsSpan()));
            _stream.ReadExactly(MemoryMarshal.AsBytes(normals.AsSpan()));
            if (colors is not null) _stream.ReadExactly(MemoryMarshal.AsBytes(colors.AsSpan()));
            _stream.ReadExactly(MemoryMarshal.AsBytes(idx.AsSpan()));
            var faceCount = r.ReadInt32();
            // This is the same before-allocation check, sized by FaceInfo's marshalled size.
            if (faceCount < 0 || (long)faceCount * Marshal.SizeOf<FaceInfo>() > _stream.Length - _stream.Position)
                throw new InvalidDataException("Zwischenspeicher: ungültige Länge.");
            var faces = new FaceInfo[faceCount];
            _stream.ReadExactly(MemoryMarshal.AsBytes(faces.AsSpan()));
            var edgeFloats = r.ReadInt32();
            if (edgeFloats < 0 || (long)edgeFloats * 4 > _stream.Length - _stream.Position)
                throw new InvalidDataException("Zwischenspeicher: ungültige Länge.");
            var edges = new float[edgeFloats];
            _stream.ReadExactly(MemoryMarshal.AsBytes(edges.AsSpan()));
            // The count advances only after the whole record has been read.
            _read++;
            return new CachedPart(name, stats, positions, normals, colors, idx, faces, edges);
        }

        /// <summary>LRU touch: the pruner orders by last write, so refresh it on successful reuse.</summary>
        public void MarkUsed()
        {
            // The last-write time is the LRU clock Prune sorts by.
            try { File.SetLastWriteTimeUtc(_path, DateTime.UtcNow); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* harmless */ }
        }

        public void Dispose() { _input.Dispose(); _stream.Dispose(); }
    }

    /// <summary><para>Temp files: only otherwise-orphaned ones (24 h, the orphan-sweeper rule).
    /// Entries sit in LEAST recently WRITTEN order: a write fixes the timestamp; reuse and
    /// overwrite refresh it (reuse via <see cref="Reader.MarkUsed"/>).</para></summary>
    private void Prune(string keep)
    {
        var dir = new DirectoryInfo(Folder);
        // Temp files younger than a day may belong to a write still in progress.
        foreach (var f in dir.EnumerateFiles($"*{Extension}.*.tmp"))
            if (f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1)) TryDelete(f);

        // Oldest written first, so the least recently used entries go first.
        var entries = dir.EnumerateFiles($"*{Extension}").OrderBy(f => f.LastWriteTimeUtc).ToList();
        var total = entries.Sum(f => f.Length);
        foreach (var f in entries)
        {
            if (total <= _maxBytes) break;
            // The entry just committed is never removed, even when it alone exceeds the budget.
            if (string.Equals(f.FullName, Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase)) continue;
            var len = f.Length;
            // Only a successful delete reduces the total, so a locked file does not count as
            // freed.
            if (TryDelete(f)) total -= len;  // per-file deletion failure: retried next time
        }
    }

    private static bool TryDelete(FileInfo file)
    {
        try { file.Delete(); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
