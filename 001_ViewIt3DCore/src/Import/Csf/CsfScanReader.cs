using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import.Csf;

/// <summary>Reads a CSF file into its mesh and scan-frame lists.</summary>
public static partial class CsfScanReader
{
    /// <summary>
    /// Reads every section, meshes included.
    /// </summary>
    public static CsfScan Read(string path, Action<double>? progress = null, CancellationToken cancel = default)
        => Read(path, meshes: true, progress, cancel);

    /// <summary>Only the meshes — startup view. The frame lists come later from <see cref="ReadDetails"/>.</summary>
    /// <returns>null where section 3 is missing or damaged; the full read still gets a chance.</returns>
    public static CsfScan? ReadMeshes(string path, Action<double>? progress = null, CancellationToken cancel = default)
    {
        // Any failure except cancellation gives null; cancellation still propagates to the caller.
        try {
            long start = CsfRecordReader.FindSection(path, 3, cancel);
            if (start < 0) return null;
            using var reader = new CsfRecordReader(path, start);
            var scan = new CsfScan { Path = path, DetailsLoaded = false };
            var meshes = new MeshCollector(scan);
            // Stops at the first record outside section 3, so only the first contiguous run of
            // mesh records is read.
            while (reader.MoveNext(out var record) && record.Section == 3) {
                cancel.ThrowIfCancellationRequested();
                meshes.Next(reader);
                progress?.Invoke(reader.Progress);
            }
            // A half-collected mesh at the end fails the whole quick path. The full read instead
            // keeps the meshes that completed.
            if (!meshes.Complete || scan.Meshes.Count == 0) return null;
            scan.MeshCount = scan.Meshes.Count;
            progress?.Invoke(1.0);
            return scan;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Skips section 3, so Meshes stays empty and MeshCount ends up 0.
    /// </summary>
    public static CsfScan ReadDetails(string path, Action<double>? progress = null, CancellationToken cancel = default)
        => Read(path, meshes: false, progress, cancel);

    static CsfScan Read(string path, bool meshes, Action<double>? progress, CancellationToken cancel)
    {
        using var reader = new CsfRecordReader(path, 0);
        var scan = new CsfScan { Path = path };
        var frames = new FrameState(scan);
        var fits = new List<Vector3>();              // one least-squares 3-D point per laser scan
        var mesh = new MeshCollector(scan);
        int polled = 0;
        while (reader.MoveNext(out var record)) {
            // Cancellation and progress are checked on records 256, 512 and so on, never on the
            // first 255.
            if ((++polled & 255) == 0) {             // every 256 records — keeps the function cheap
                cancel.ThrowIfCancellationRequested();
                progress?.Invoke(reader.Progress);
            }
            // Every record is counted toward file usage, including those the switch below ignores.
            scan.Usage.Add(record);

            switch (record.Section) {
                // 144 bytes is three rows of six 8-byte doubles, the fewest Intersection can
                // solve; 48 bytes is one row.
                case 0:
                    // Tables of rows of six doubles, at least three rows.
                    if (record.Kind == 2 && record.Length >= 144
                        && record.Length % 48 is 0
                        && LaserPlanes.Intersection(reader.ReadArray<double>()) is { } point) fits.Add(point);
                    break;
                case 1:
                    // Settings, frames and per-block start times sit in small XML records, a few
                    // hundred per recording; the point clouds inside section 2 would be megabytes.
                    if (record.Kind is 1
                        && record.Length is > 0 and <= 8 * 1024 * 1024) {
                        var xml = reader.ReadBytes();
                        // Any XML record without a leading '<' is tried as the target table. A
                        // failed parse returns an empty array, so later records are tried until
                        // one parses.
                        if (xml[0] is (byte)'<') frames.ReadXml(xml);
                        else if (scan.Targets.Length is 0) scan.Targets = ParseTargets(xml);
                    }
                    else if (record.Kind is 12 && record.Length > 3) {
                        var image = reader.ReadBytes();
                        // Only JPEG data is kept, recognised by its start-of-image marker FF D8
                        // FF.
                        if (image is { Length: >= 3 } && image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF)
                            scan.Photos.Add(image);
                    }
                    break;
                case 3 when meshes:
                    mesh.Next(reader);
                    break;
            }
        }

        // Throws only when a mesh was left half-read and none completed. With meshes off the
        // collector never advances, so the details read never throws here.
        if (!mesh.Complete && scan.Meshes.Count == 0) throw new ImportException(L.T("Die Netze in der CSF-Datei sind unvollständig."));
        scan.Usage.Add(CsfPart.Encrypted, reader.EncryptedBytes);
        scan.Usage.Add(CsfPart.Other, reader.SectionHeadBytes);
        scan.Usage.FileBytes = new FileInfo(path).Length;
        // The median keeps a few badly fitted tables from moving the estimate.
        scan.LaserSource = LaserPlanes.Median(fits);
        scan.MeshCount = scan.Meshes.Count;
        // Runs after the loop because clouds are matched to frames by their order within each
        // block, which needs every record.
        frames.Finish();
        progress?.Invoke(1.0);
        return scan;
    }

    /// <summary>
    /// Streams the laser points of the frames that <paramref name="wanted"/> accepts, in the file's
    /// coordinates as the records hold them, with the share of the file read so far.
    /// </summary>
    /// <remarks>
    /// A points record (section 1, kind 2) belongs to the <c>&lt;ScanCloud&gt;</c> record before it,
    /// so the n-th cloud's points belong to <see cref="CsfScan.Frames"/>[n], the same order
    /// <see cref="FrameState"/> keeps. Each point is three floats, x, y and z.
    /// </remarks>
    internal static IEnumerable<(int Frame, Vector3[] Points, double Progress)> LaserClouds(
        CsfScan scan, Func<int, bool> wanted, CancellationToken cancel = default)
    {
        using var reader = new CsfRecordReader(scan.Path, 0);
        int frame = -1;
        while (reader.MoveNext(out var record)) {
            cancel.ThrowIfCancellationRequested();
            if (record.Section is not 1) continue;
            // The same XML records Read looks at; a cloud counts whether or not it has a pose.
            if (record.Kind is 1 && record.Length is > 0 and <= 8 * 1024 * 1024) {
                if (reader.ReadBytes().AsSpan().StartsWith("<ScanCloud"u8)) frame++;
            }
            else if (record.Kind is 2 && frame >= 0 && frame < scan.Frames.Length && wanted(frame)) {
                // Records of unwanted frames are left unread; MoveNext skips them. A trailing
                // partial point is dropped.
                var points = MemoryMarshal.Cast<float, Vector3>(reader.ReadArray<float>().AsSpan()).ToArray();
                yield return (frame, points, reader.Progress);
            }
        }
    }

    /// <summary>A frame's timestamp and counter, and the block it belongs to.</summary>
    internal readonly record struct FrameStamp(double Stamp, long Counter, int Block);

    sealed class FrameState(CsfScan scan)
    {
        // One entry per frame, in file order. A block's counters restart at zero, so (Counter, Stamp)
        // only identifies a frame within one block of one file.
        readonly List<FrameStamp> _stamps = [];
        readonly List<(float T1, float T2, float T3)> _temperatures = [];
        readonly List<(Vector3 Position, Vector3 Angles, int Count, bool Pose, int Block)> _clouds = [];
        // One per block: replayed, and its own start time.
        readonly List<(bool Replay, DateTime? Local, string? Text)> _blocks = [];
        readonly HashSet<(long, double)> _seen = [];
        int _block, _framesInBlock;

        public void ReadXml(byte[] data)
        {
            var xml = data.AsSpan();
            if (xml.StartsWith("<KeypointsArray"u8)) {
                // The block only advances if the current one has frames, so back-to-back markers
                // do not open empty blocks.
                if (_framesInBlock > 0) _block++;
                _framesInBlock = 0;
                return;
            }
            if (xml.StartsWith("<FrameInformation"u8)) {
                double stamp = Number(Value(xml, "<Timestamp>"u8));
                long counter = (long)Number(Value(xml, "<FrameCounter>"u8));
                bool first = _framesInBlock++ is 0;
                if (first) {
                    while (_blocks.Count < _block) _blocks.Add((false, null, null));
                    string? local = Value(xml, "<LocalTime>"u8).Length > 0
                        ? Encoding.ASCII.GetString(Value(xml, "<LocalTime>"u8)) : null;
                    DateTime? localTime = DateTime.TryParseExact(local, "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t) ? t : null;
                    // Only a block's first frame decides whether the whole block is a replay: it
                    // must repeat a (counter, stamp) pair from an earlier block.
                    _blocks.Add((_block > 0 && _seen.Contains((counter, stamp)), localTime, local));
                }
                bool replay = _blocks[_block].Replay;
                _stamps.Add(new(stamp, counter, _block));
                // Replayed frames still get an entry so _temperatures stays index-aligned with
                // _stamps.
                _temperatures.Add(replay ? default : (
                    (float)Number(Value(xml, "<Temperature id=\"0\">"u8)),
                    CameraTemperature(xml, "<CameraInformation id=\"0\">"u8),
                    CameraTemperature(xml, "<CameraInformation id=\"1\">"u8)));
                if (replay) return;                  // a later pass over the same frame
                // Only original frames are remembered, so a replay is always recognised against a
                // measured pass.
                _seen.Add((counter, stamp));
                // The first original frame with a LocalTime sets the start time; later ones leave
                // it unchanged.
                scan.StartTime ??= _blocks[_block].Text;
                scan.Settings.Add(xml);
            }
            else if (xml.StartsWith("<ScanCloud"u8)) {
                bool pose = ParsePose(Value(xml, "<SensorPose>"u8), out var position, out var angles);
                // A missing or unparseable Count counts as 0.
                _clouds.Add((position, angles, (int)Number(Value(xml, "<Count>"u8)), pose, _block));
            }
        }

        /// <summary>Matches the clouds to their frames and fills in the scan's frames, pulse total and blocks.</summary>
        public void Finish()
        {
            // Clouds of a block with no frames keep the indices they were stored with.
            while (_blocks.Count <= _block) _blocks.Add((false, null, null));

            // Within a block a cloud's i-th occurrence belongs to the block's i-th frame, so the
            // frames' indices are bucketed per block.
            var frames = new Dictionary<int, List<int>>();
            for (int i = 0; i < _stamps.Count; i++) {
                if (!frames.TryGetValue(_stamps[i].Block, out var list)) frames[_stamps[i].Block] = list = [];
                list.Add(i);
            }
            var seen = new Dictionary<int, int>();
            var frame = new int[_clouds.Count];     // the match, as an index into _stamps and _temperatures
            for (int i = 0; i < _clouds.Count; i++) {
                int block = _clouds[i].Block, nth = seen.GetValueOrDefault(block);
                seen[block] = nth + 1;
                // -1 when a block has more clouds than frames.
                frame[i] = frames.TryGetValue(block, out var list) && nth < list.Count ? list[nth] : -1;
            }

            // Clouds without a frame get counter -1 and stamp 0 in their own block.
            var counters = frame.Select((s, i) => s >= 0 ? _stamps[s] : new FrameStamp(0, -1, _clouds[i].Block)).ToList();
            var elapsed = ElapsedSeconds(counters, _clouds.Count, _blocks.Select(b => (b.Replay, b.Local)).ToList());
            // Only original blocks supply temperatures, and TryAdd keeps the first frame seen for
            // each pair.
            var measured = new Dictionary<(long, double), (float T1, float T2, float T3)>();
            for (int i = 0; i < _clouds.Count; i++)
                if (frame[i] >= 0 && !_blocks[_clouds[i].Block].Replay)
                    measured.TryAdd((counters[i].Counter, counters[i].Stamp), _temperatures[frame[i]]);

            var clouds = new CsfFrame[_clouds.Count];
            long pulses = 0;
            for (int i = 0; i < clouds.Length; i++) {
                var (position, angles, count, pose, block) = _clouds[i];
                bool replay = _blocks[block].Replay;
                // Replayed clouds take the temperatures of the frame they repeat.
                var t = replay ? measured.GetValueOrDefault((counters[i].Counter, counters[i].Stamp))
                    : frame[i] < 0 ? default : _temperatures[frame[i]];
                // A replayed cloud whose original is not found gets zero temperatures.
                clouds[i] = new(elapsed[i], position, angles, t.T1, t.T2, t.T3, count, pose, block, replay);
                // Replays are left out of the pulse total so repeated frames are not counted
                // twice.
                if (!replay) pulses += count;
            }
            int[] counts = new int[_blocks.Count];
            foreach (var cloud in clouds) counts[cloud.Block]++;
            scan.Frames = clouds;
            scan.LaserPoints = pulses;
            scan.Blocks = _blocks.Select((b, i) => new CsfBlock(i, b.Replay, counts[i], b.Text)).ToArray();
        }
    }

    /// <summary>The temperature inside the given camera's element, or 0.</summary>
    static float CameraTemperature(ReadOnlySpan<byte> xml, ReadOnlySpan<byte> camera)
    {
        int start = xml.IndexOf(camera);
        // The search runs from the camera element to the end, so the first Temperature after it is
        // used.
        return start < 0 ? 0 : (float)Number(Value(xml[start..], "<Temperature>"u8));
    }

    /// <summary>The element's text, or nothing. The section is arbitrary XML whose order we don't own.</summary>
    internal static ReadOnlySpan<byte> Value(ReadOnlySpan<byte> xml, ReadOnlySpan<byte> tag)
    {
        // Matches the tag's exact bytes and attribute spelling, first occurrence only.
        int start = xml.IndexOf(tag);
        if (start < 0) return default;
        var rest = xml[(start + tag.Length)..];
        int end = rest.IndexOf((byte)'<');
        // Missing tag, or no '<' after it, gives an empty span, which Number turns into 0.
        return end < 0 ? default : rest[..end];
    }

    static double Number(ReadOnlySpan<byte> text) => Tokens.TryDouble(text, out var value) ? value : 0;

    /// <summary>
    /// A sensor pose as six numbers: the position, then the rotation angles. False, with zero
    /// vectors, when the element is missing or holds fewer numbers.
    /// </summary>
    static bool ParsePose(ReadOnlySpan<byte> text, out Vector3 position, out Vector3 angles)
    {
        Span<float> v = stackalloc float[6];
        int n = 0;
        while (n < 6 && Tokens.NextWs(ref text, out var token) && Tokens.TryDouble(token.Trim("\r\n,;"u8), out var value))
            v[n++] = (float)value;
        position = n == 6 ? new Vector3(v[0], v[1], v[2]) : Vector3.Zero;
        angles = n == 6 ? new Vector3(v[3], v[4], v[5]) : Vector3.Zero;
        return n == 6;
    }

    /// <summary>
    /// Surveyed target positions, twenty whitespace separated numbers per point, starting with the
    /// position and a unit normal.
    /// </summary>
    internal static float[] ParseTargets(ReadOnlySpan<byte> text)
    {
        var points = new List<float>();
        Span<double> row = stackalloc double[6];
        int column = 0;
        while (Tokens.NextWs(ref text, out var raw)) {
            var token = raw.Trim("\r\n"u8);
            if (token.Length is 0) continue;
            if (!Tokens.TryDouble(token, out var value)) return [];
            // Only the first six of each twenty columns are kept. For example, 40 numbers give 2
            // points, 6 floats.
            if (column < 6) row[column] = value;
            if (column is 5) {
                // A surveyed target is recorded with its unit surface normal at the same point.
                if (Math.Abs(Math.Sqrt(row[3] * row[3] + row[4] * row[4] + row[5] * row[5]) - 1) > 0.01) return [];
                points.Add((float)row[0]);
                points.Add((float)row[1]);
                points.Add((float)row[2]);
            }
            column = (column + 1) % 20;
        }
        // A trailing partial row rejects the whole table, as does any non-number or non-unit
        // normal.
        return column is 0 ? [.. points] : [];
    }

    /// <summary>
    /// Assembles a mesh out of five consecutive records: positions, normals and triangle indices;
    /// the last two are not read.
    /// </summary>
    sealed class MeshCollector(CsfScan scan)
    {
        float[]? _positions, _normals;
        uint[]? _indices;
        int _slot;

        /// <summary>
        /// Also true before the first record; false only in the middle of a mesh.
        /// </summary>
        public bool Complete => _slot is 0;

        public void Next(CsfRecordReader reader)
        {
            switch (_slot) {
                case 0: _positions = reader.ReadArray<float>(); break;
                case 1: _normals = reader.ReadArray<float>(); break;
                case 2: {
                    var indices = reader.ReadArray<uint>();
                    // Slot 0 always ran first, so _positions is set; the vertex count is its
                    // length divided by 3.
                    if (!AreIndices(indices, (uint)(_positions!.Length / 3))) {
                        if (indices.Length == 0 || indices.Length % 3 != 0)
                            throw new ImportException(L.T("Ein Netz in der CSF-Datei verweist auf einen Punkt, den es nicht gibt."));
                        // The records are out of step: this one holds the positions, so the
                        // normals come next.
                        var realigned = MemoryMarshal.Cast<uint, float>(indices).ToArray();
                        _positions = realigned;
                        // Returning skips the increment below, so the next record lands in slot 1
                        // as normals.
                        _slot = 1;
                        return;
                    }
                    _indices = indices;
                    break;
                }
                // Slots 3 and 4 read nothing. The mesh is added only once the fifth record
                // arrives.
                case 4:
                    AddMesh(scan, _positions!, _normals!, _indices!);
                    _positions = _normals = null;
                    _indices = null;
                    break;
            }
            _slot = (_slot + 1) % 5;
        }

        static bool AreIndices(uint[] values, uint vertices)
        {
            if (values.Length % 3 is not 0) return false;
            foreach (uint i in values) if (i >= vertices) return false;
            return true;
        }
    }

    static void AddMesh(CsfScan scan, float[] positions, float[] normals, uint[] indices)
    {
        if (positions.Length % 3 is not 0 || normals.Length != positions.Length || indices.Length % 3 is not 0)
            throw new ImportException(L.T("Ein Netz in der CSF-Datei passt nicht zu seinen Normalen oder Dreiecken."));
        // The name counts from 1, the index from 0.
        scan.Meshes.Add(new CsfMesh($"Netz {scan.Meshes.Count + 1}", positions, normals, indices, scan.Meshes.Count));
    }

    /// <summary>Elapsed seconds of each cloud, measured from the frames' stamps.</summary>
    /// <remarks>
    /// Within a block the time runs with the frames' millisecond stamps. A block starts at the end
    /// of the one before or at its own start time, counted from the first start time, whichever is
    /// later. Replayed frames take the time of the frame they repeat.
    /// </remarks>
    internal static double[] ElapsedSeconds(IReadOnlyList<FrameStamp> stamps, int count,
        IReadOnlyList<(bool Replay, DateTime? Local)> blocks)
    {
        var result = new double[count];
        // One entry per measured moment; replays repeat the pairs of the blocks replayed from.
        var measured = new Dictionary<(long Counter, double Stamp), double>();
        DateTime? zero = null;
        double end = 0, total = 0, last = 0, within = 0;
        int block = -1;
        for (int i = 0; i < count; i++) {
            // Clouds beyond the stamps repeat the previous time.
            if (i >= stamps.Count) { result[i] = i > 0 ? result[i - 1] : 0; continue; }
            var (stamp, counter, n) = stamps[i];
            // A block index outside the list counts as original with no start time.
            var (replay, local) = n >= blocks.Count ? default : blocks[n];
            // A replayed frame was measured when its original came by.
            if (replay) { result[i] = measured.TryGetValue((counter, stamp), out var t) ? t : i > 0 ? result[i - 1] : 0; continue; }
            if (n != block) {
                block = n;
                end = total;
                if (local is { } started) {
                    zero ??= started;
                    // Example: block 0 starts 10:00:00 and runs 12 s. A block starting 10:00:05
                    // begins at 12 s, one starting 10:00:30 at 30 s.
                    end = Math.Max(total, (started - zero.Value).TotalSeconds);
                }
                within = 0;
            }
            else within += Math.Max(0, stamp - last) / 1000;
            last = stamp;
            result[i] = total = end + within;
            measured.TryAdd((counter, stamp), result[i]);
        }
        return result;
    }
}
