using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Streaming;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// One loaded model — its name and path, where it is, the geometry already on
/// the GPU, and the state that belongs to it alone (visible, pose, colour).
///
/// Several of these make up a <see cref="Scene"/>. The renderer draws each from
/// its own state, so each one's hidden parts and selection stay with it.
/// </summary>
public sealed class SceneObject : IImportSink, IDisposable
{
    private readonly ID3D11Device _device;

    readonly object _sync = new();
    private long _directionCount;
    private bool? _showDirections;

    // Only for the label while streaming — the payload size is on disk.
    private long _triangles;
    private long _pointCount;
    private long _gpuBytes;
    private bool _originSet;

    private readonly List<GpuMesh> _meshes = new();
    private readonly List<GpuPoints> _points = new();
    private readonly List<GpuArrows> _arrows = new();
    private readonly List<GpuEdges> _edges = new();
    private readonly List<DirectionChunk> _directions = new();
    /// <summary>
    /// The key is the reader's texture id, which a mesh chunk refers to through its Texture field.
    /// </summary>
    private readonly Dictionary<int, (ID3D11Texture2D tex, ID3D11ShaderResourceView srv)> _textures = new();
    private readonly CancellationTokenSource _cancel = new();

    /// <summary>
    /// The one shared lock, handed out so the loader publishes into the same
    /// critical section as the streaming cache's eviction: the residency it
    /// reports is exact, not approximate.
    /// </summary>
    public object Sync => _sync;
    private bool _disposed;
    public bool Visible { get; set; } = true;
    /// <summary>That object's parts switched off, by part index.</summary>
    public HashSet<int> HiddenParts { get; } = new();
    /// <summary>Parts deleted outright. Unlike hidden, they have no geometry.</summary>
    public HashSet<int> RemovedParts { get; } = new();
    /// <summary>The colour each of that object's parts is painted.</summary>
    public Dictionary<int, Vector4> PartColors { get; } = new();
    /// <summary>That object's parts marked for colour or transparency.</summary>
    public HashSet<int> HighlightedParts { get; } = new();
    /// <summary>The whole object's colour when it doesn't use the per-part ones.</summary>
    public Vector4 BaseColor { get; set; } = new(0.74f, 0.77f, 0.81f, 1f);
    // Each object is looked at through its own glass, not the skin's — a document
    // and a machine beside it are not on the same terms.
    public float Transparency { get; set; } = 0.5f;
    /// <summary>Per-part glass: a part's own alpha where it is set.</summary>
    public Dictionary<int, float> PartTransparency { get; } = new();
    /// <summary>Smallest and largest intensity value in the cloud — calibrates the display.</summary>
    public ushort IntensityMin { get; private set; } = 65535;
    /// <summary>The part a click last hit.</summary>
    public int? PickedPart { get; set; }

    /// <summary>Selected points, one buffer per point chunk.</summary>
    internal GpuArrows?[] SelectedPoints { get; private set; } = [];
    /// <summary>
    /// These are placeholder chunks that hold one dummy point, known by reference. They count as
    /// zero points.
    /// </summary>
    private readonly HashSet<GpuPoints> _emptyPointChunks = [];

    internal SceneObject(ID3D11Device device, string path, string? name = null)
    {
        _device = device;
        Path = path;
        Name = name ?? System.IO.Path.GetFileName(path);
    }

    public string Path { get; }
    public string Name { get; }
    public Vec3d Origin { get; private set; }

    public float DeviationTolerance { get; set; } = 0.1f;
    public float DeviationToleranceBelow { get; set; } = float.NaN;
    public float DeviationRange { get; set; } = 1f;

    public float DeviationRangeBelow { get; set; } = float.NaN;
    public bool DeviationVisible { get; set; }
    /// <summary>
    /// The caps came out of tolerance while the solve is still running, so the
    /// number on them is provisional. Suspended caps round as '?' and drop out
    /// of the histogram; unlike fading the colour, this survives the next
    /// frame's push, which would restore the residuals it had and pull the
    /// caps right back in.
    /// </summary>
    public bool DeviationSuspended { get; set; }
    /// <summary>
    /// A suspended result stays hidden even though SetDeviation keeps DeviationVisible true.
    /// </summary>
    public bool ShowDeviation => DeviationVisible && !DeviationSuspended;
    /// <summary>How the cloud's own points are coloured; null is flat green.</summary>
    public ViewIt3D.Core.Services.PointColorMode? PointColors { get; set; }
    public ViewIt3D.Core.Services.ColorScale? ColorScale { get; set; }
    internal void SetDeviation(IReadOnlyList<float[]> meshValues,
                               IReadOnlyList<float[]> pointValues)
    {
        // NaN never reaches the GPU. A missing residual is uploaded as 1e30 instead, so [0.2, NaN]
        // goes up as [0.2, 1e30].
        static float[] Encode(float[] v) => Array.ConvertAll(v,
            b => float.IsNaN(b) ? 1e30f : b);

        lock (_sync)
        {
            // Values are matched to meshes by index. When the two lists differ in length, only the
            // shorter run is written.
            for (int i = 0; i < _meshes.Count && i < meshValues.Count; i++)
            {
                // The previous buffer is released first, so pushing residuals every frame does not
                // pile up GPU memory.
                _meshes[i].Deviation?.Dispose();
                _meshes[i].Deviation = _device.CreateBuffer<float>(Encode(meshValues[i]),
                    BindFlags.VertexBuffer);
            }
            for (int i = 0; i < _points.Count && i < pointValues.Count; i++)
            {
                var g = _points[i];
                g.ClearDeviation();
                var buf = _device.CreateBuffer<float>(Encode(pointValues[i]),
                    BindFlags.ShaderResource,
                    ResourceUsage.Default, CpuAccessFlags.None,
                    ResourceOptionFlags.BufferStructured, structureByteStride: sizeof(float));
                g.Deviation = buf;
                // The views reuse the point chunk's own cell ranges. So pointValues[i] must follow
                // the chunk's reordered point order, not the order the loader read the points in.
                g.DeviationViews = g.Cells.Select(c =>
                    _device.CreateShaderResourceView(buf,
                        new ShaderResourceViewDescription(buf, Format.Unknown, c.Start, c.Count))).ToArray();
            }
        }
        DeviationVisible = true;
    }

    public void ClearDeviation()
    {
        lock (_sync)
        {
            foreach (var m in _meshes) { m.Deviation?.Dispose(); m.Deviation = null; }
            foreach (var g in _points) g.ClearDeviation();
        }
        DeviationVisible = false;
    }

    public bool MapVisible { get; private set; }
    internal void SetMapColors(IReadOnlyList<uint[]> colors)
    {
        lock (_sync)
        {
            for (int i = 0; i < _meshes.Count && i < colors.Count; i++)
            {
                _meshes[i].MapColors?.Dispose();
                _meshes[i].MapColors = _device.CreateBuffer(colors[i], BindFlags.VertexBuffer);
            }
            MapVisible = true;
        }
    }

    internal bool HasMapColors => _meshes.Any(m => m.MapColors != null);

    public void ClearMap()
    {
        lock (_sync)
        {
            foreach (var m in _meshes) { m.MapColors?.Dispose(); m.MapColors = null; }
            MapVisible = false;
        }
    }

    /// <summary>
    /// Objects whose poses move together, or null when this one moves alone.
    /// Held here because the pose is what the renderer reads every frame — the
    /// group simply provides it, so drawing gains no knowledge of merging.
    /// </summary>
    public SharedPose? PoseGroup { get; private set; }

    // The pose the group does not (yet) own. Applied when the object leaves it.
    private RigidTransform _pose = RigidTransform.Identity;

    /// <summary>
    /// Where this object sits now — the loaded pose after a merge, with whatever
    /// manual adjustment has been applied since. When the object belongs to a
    /// <see cref="PoseGroup"/> the group's pose is the truth, so manual moves act
    /// on the whole group; <see cref="LeavePose"/> settles back into a private one.
    /// </summary>
    public RigidTransform Pose
    {
        get => PoseGroup?.Pose ?? _pose;
        set
        {
            if (PoseGroup is { } g) g.Pose = value; else _pose = value;
        }
    }

    /// <summary>
    /// The pose the object arrived with. What <see cref="Pose"/> is measured
    /// against for a manual adjustment, and what Reset returns it to — so a
    /// merged object resets to its merged position, not the raw one read off disk.
    /// In a group the base is shared, so aligning one aligns them all.
    /// </summary>
    private RigidTransform _basePose = RigidTransform.Identity;
    public RigidTransform BasePose
    {
        get => PoseGroup?.BasePose ?? _basePose;
        set
        {
            if (PoseGroup is { } g) g.BasePose = value; else _basePose = value;
        }
    }

    /// <summary>
    /// The private pose is neither read nor overwritten on joining. The object simply takes on the
    /// group's pose until LeavePose copies it back.
    /// </summary>
    public void JoinPose(SharedPose group) => PoseGroup = group;

    /// <summary>
    /// The group's current and base pose are copied into the private fields before leaving. Without
    /// that, the object would jump back to whatever private pose it had before it joined.
    /// </summary>
    public void LeavePose()
    {
        if (PoseGroup is not { } g) return;
        var pose = g.Pose;
        var basePose = g.BasePose;
        _pose = pose; _basePose = basePose;
        PoseGroup = null;
    }
    public bool ColorByHeight { get; set; }
    /// <summary>Model is recoloured against the display settings; point clouds carry their own colour.</summary>
    public bool UseOwnColor { get; set; } = false;
    // Each object decides for itself — a point cloud is solid beside a
    // translucent model, and the model keeps being drawn back to front.
    public bool Transparent { get; set; } = false;

#region Size, for the label while streaming

    public long TriangleCount => Interlocked.Read(ref _triangles);
    public long PointCount => Interlocked.Read(ref _pointCount);

    /// <summary>
    /// GPU memory committed to this object — the point buffers being the bulk,
    /// plus whatever the streaming cache holds. Tracked incrementally so the
    /// label never walks the scene; the buffers are immutable once added.
    /// </summary>
    public long GpuBytes => Interlocked.Read(ref _gpuBytes) + (Stream?.ResidentBytes ?? 0);

    /// <summary>
    /// Out-of-core point data, or null. A streaming object draws from this cache,
    /// not from GpuNodes — that list stays empty, so nothing that counts it gets
    /// that half wrong.
    /// </summary>
    public StreamedCloud? Stream { get; private set; }
    public void AttachStream(StreamedCloud stream)
    {
        var header = stream.Cache.Header;
        lock (_sync)
        {
            Stream = stream;
            Origin = header.Origin;
            _originSet = true;
            _bounds = stream.Cache.Bounds;
            HasColor = header.HasColor;
            HasIntensity = header.HasIntensity;
            HasClassification = header.HasClassification;
            IntensityMin = header.IntensityMin;
            IntensityMax = header.IntensityMax;
        }

        // This is an assignment, not an addition. The header's total replaces any count, since a
        // streaming object never adds point chunks.
        Interlocked.Exchange(ref _pointCount, header.PointCount);
        // Every node the cache loads is reported as a chunk added, so listeners redraw just as
        // they do for in-memory chunks.
        stream.NodeLoaded += () => ChunkAdded?.Invoke(this);
        // This is raised even if SetOrigin already ran. AttachStream overwrites the origin with
        // the header's value regardless of _originSet.
        OriginKnown?.Invoke(this);
    }

    public bool HasColor { get; private set; }
    public bool HasIntensity { get; private set; }
    public bool HasClassification { get; private set; }
    /// <summary>Smallest and largest intensity value in the cloud — calibrates the display.</summary>
    public ushort IntensityMax { get; private set; }

#endregion

#region Geometry already on the GPU

    private Bounds3d _bounds = Bounds3d.Empty;

    /// <summary>
    /// Bounds of the geometry, kept in this object's own units — it is the
    /// shader's reference frame: geometry and tools live there, and the display
    /// matrix scales the drawn result.
    /// </summary>
    public Bounds3d LocalBounds { get { lock (_sync) return _bounds; } }

    /// <summary>
    /// Everything the loader found as it went — units, extent, warnings. The
    /// project-independent answers; <see cref="Scene.LoadSettings"/> holds the
    /// chosen behaviour, which a project supersedes. Null only before a load
    /// has completed.
    /// </summary>
    public ImportInfo? Info { get; set; }

    public bool HasMeshes { get { lock (_sync) return _meshes.Count > 0; } }
    /// <summary>
    /// A streaming object has points even though the in-memory point list stays empty.
    /// </summary>
    public bool HasPoints { get { lock (_sync) return _points.Count > 0 || Stream != null; } }

    #endregion
    /// <summary>
    /// The lists are handed out unlocked. Loaders add to them under Sync from other threads, so
    /// iterate them while holding it.
    /// </summary>
    internal List<GpuMesh> Meshes => _meshes;
    internal List<GpuPoints> PointChunks => _points;
    internal List<GpuArrows> Arrows => _arrows;
    internal List<GpuEdges> Edges => _edges;

    public bool HasEdges { get { lock (_sync) return _edges.Count > 0; } }
    /// <summary>How many lines are on the GPU — for the viewport label.</summary>
    public long EdgeSegmentCount { get { lock (_sync) return _edges.Sum(e => (long)e.Count); } }

    public long DirectionCount => Interlocked.Read(ref _directionCount);
    public bool HasDirections => DirectionCount > 0;
    /// <summary>
    /// Every point accounted for — the caption's "of N" only when this holds,
    /// so a file that carried fewer directions than points never claims a
    /// coverage it doesn't have.
    /// </summary>
    public bool DirectionsComplete => HasDirections && DirectionCount == PointCount;
    /// <summary>Drawn until a file turns out to be bigger than the arrows budget —
    /// the user's say-so sticks.</summary>
    private const long ArrowsShownByDefault = 20_000;
    public bool ShowDirections
    {
        // Until the user chooses, arrows show while there are at most 20,000 of them. At 20,001
        // the default turns them off, which can happen partway through a load. An explicit choice
        // overrides this from then on.
        get => _showDirections ?? DirectionCount <= ArrowsShownByDefault;
        set => _showDirections = value;
    }
    public IReadOnlyList<DirectionChunk> DirectionChunks { get { lock (_sync) return [.. _directions]; } }

    /// <summary>
    /// Record the origin if none has been and wake the listeners. Off the lock:
    /// a listener reads Origin and can come back into this object for more.
    /// </summary>
    public void SetOrigin(Vec3d origin)
    {
        lock (_sync)
        {
            // The first origin wins. Later calls change nothing and raise no event.
            if (_originSet) return;
            Origin = origin;
            _originSet = true;
        }
        OriginKnown?.Invoke(this);
    }
    // Everything the reader knows about this object as it reads — per point, so
    // it does not wait for a chunk to complete.
    public void ReportProgress(double fraction) => Progress?.Invoke(this, fraction);
    public event Action<SceneObject, double>? Progress;
    public event Action<SceneObject, string>? StatusChanged;
    public void ReportStatus(string text) => StatusChanged?.Invoke(this, text);
    public CancellationToken Cancellation => _cancel.Token;

    public void Cancel() => _cancel.Cancel();

    // Until the reader has found the origin, nothing can be placed — the shifted
    // geometry has nowhere to go.
    public event Action<SceneObject>? OriginKnown;
    public event Action<SceneObject>? ChunkAdded;

    public bool HasTexture { get { lock (_sync) return _textures.Count > 0; } }
    /// <summary>A texture the reader has found.</summary>
    public void AddTexture(int id, ViewIt3D.Core.Import.TextureImage image)
    {
        var levels = TextureMips.Build(image);
        // The handles are kept in an array so the finally block frees exactly those pinned before
        // any failure.
        var pins = new GCHandle[levels.Count];
        try
        {
            var data = new SubresourceData[levels.Count];
            for (int i = 0; i < levels.Count; i++)
            {
                pins[i] = GCHandle.Alloc(levels[i].Pixels, GCHandleType.Pinned);
                // Row pitch is each level's own width times 4 bytes of RGBA8. A 256-pixel-wide
                // level has a 1,024-byte pitch.
                data[i] = new SubresourceData(pins[i].AddrOfPinnedObject(), (uint)(levels[i].Width * 4));
            }
            var desc = new Texture2DDescription
            {
                Format = Format.R8G8B8A8_UNorm,
                Width = (uint)image.Width, Height = (uint)image.Height,
                MipLevels = (uint)levels.Count, ArraySize = 1,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource,
            };
            // An immutable texture takes all its mip data at creation. The pins must stay alive
            // until this call returns.
            var tex = _device.CreateTexture2D(desc, data.AsSpan());
            var srv = _device.CreateShaderResourceView(tex);
            lock (_sync)
            {
                // A cancelled load must not put a dead texture into a scene that
                // lives on: _textures is iterated on the GPU thread, every frame.
                if (_disposed) { srv.Dispose(); tex.Dispose(); throw new OperationCanceledException(); }
                _textures[id] = (tex, srv);
                HasColor = true;            // it carries colour, same as per-vertex
            }
        }
        finally { foreach (var p in pins) if (p.IsAllocated) p.Free(); }
        Interlocked.Add(ref _gpuBytes, levels.Sum(l => (long)l.Pixels.Length * 4));
        ChunkAdded?.Invoke(this);
    }
    public void AddMesh(MeshChunk chunk)
    {
        if (chunk.VertexCount == 0) return;

        var bounds = chunk.ComputeBounds();
        var vb = _device.CreateBuffer<float>(chunk.Positions, BindFlags.VertexBuffer);
        var nb = chunk.Normals is null
            ? null
            : _device.CreateBuffer<float>(chunk.Normals, BindFlags.VertexBuffer);
        var cb = chunk.Colors is null
            ? null
            : _device.CreateBuffer<uint>(chunk.Colors, BindFlags.VertexBuffer);
        var ib = chunk.Indices is null
            ? null
            : _device.CreateBuffer<uint>(chunk.Indices, BindFlags.IndexBuffer);
        var coarse = chunk.CoarseIndices is null
            ? null
            : _device.CreateBuffer<uint>(chunk.CoarseIndices, BindFlags.IndexBuffer);
        var uvb = chunk.TexCoords is null
            ? null
            : _device.CreateBuffer<float>(chunk.TexCoords, BindFlags.VertexBuffer);
        // A non-indexed mesh draws its vertices directly, so its count is the vertex count.
        uint count = (uint)(chunk.Indices?.Length ?? chunk.VertexCount);
        // Every stream counts 4 bytes per element. For example, 100 vertices with positions and
        // normals (300 floats each) plus 150 indices come to 3,000 bytes.
        long chunkBytes = chunk.Positions.Length * 4L
            + (chunk.Normals?.Length ?? 0) * 4L
            + (chunk.Colors?.Length ?? 0) * 4L
            + (chunk.Indices?.Length ?? 0) * 4L
            + (chunk.CoarseIndices?.Length ?? 0) * 4L
            + (chunk.TexCoords?.Length ?? 0) * 4L;

        lock (_sync)
        {
            // The texture is looked up once, at upload. A mesh whose texture id arrives later
            // keeps a null texture, so the reader must add a texture before the meshes that use
            // it.
            _textures.TryGetValue(chunk.Texture, out var tex);
            var gpu = new GpuMesh(vb, nb, cb, ib, count, (uint)chunk.VertexCount) {
                CoarseIndices = coarse,
                CoarseCount = (uint)(chunk.CoarseIndices?.Length ?? 0),
                Part = chunk.Part,
                TexCoords = uvb,
                Texture = tex.srv,
            };
            // The buffers were created off the lock. If the object was disposed meanwhile, they
            // are released here instead of being added to a dead object.
            if (_disposed) { gpu.Dispose(); throw new OperationCanceledException(); }
            _meshes.Add(gpu);
            _bounds.Include(bounds);
            if (chunk.Colors is not null) HasColor = true;
        }
        Interlocked.Add(ref _triangles, chunk.TriangleCount);
        Interlocked.Add(ref _gpuBytes, chunkBytes);
        ChunkAdded?.Invoke(this);
    }

    // ---- selection overlay ------------------------------------------------
    // A highlight is its own buffers rather than a tinted copy of the geometry:
    // the cloud is never touched and flipping the mode back is free. Points get
    // a copy of the packed record, so the point shader needs no new vertex stream.
    public bool HasSelectionOverlay { get; private set; }

    /// <summary>Marks a mesh's triangles. The shape is the strategy's business; this
    /// just swaps the buffer in, which takes effect on the next frame.</summary>
    internal void SetMeshSelection(int mesh, uint[]? indices)
    {
        lock (_sync)
        {
            // Out-of-range or late calls are ignored rather than thrown, since the selection may
            // outlive the object.
            if (_disposed || mesh < 0 || mesh >= _meshes.Count) return;
            var m = _meshes[mesh];
            m.SelectionIndices?.Dispose();
            // An empty or null selection becomes no buffer at all, because a zero-length buffer
            // cannot be created. The count drops to 0.
            m.SelectionIndices = indices is { Length: > 0 }
                ? _device.CreateBuffer<uint>(indices, BindFlags.IndexBuffer) : null;
            m.SelectionCount = (uint)(indices?.Length ?? 0);
            RefreshSelectionFlag();
        }
    }

    /// <summary>Marks the points of one record chunk, given as a packed copy.</summary>
    internal void SetPointSelection(int chunk, PackedPoint[]? points)
    {
        lock (_sync)
        {
            if (_disposed || chunk < 0 || chunk >= _points.Count) return;
            // The array grows to match the point chunks added since the last call, and keeps the
            // existing selections.
            if (SelectedPoints.Length != _points.Count)
            {
                var resized = new GpuArrows?[_points.Count];
                Array.Copy(SelectedPoints, resized, Math.Min(SelectedPoints.Length, resized.Length));
                SelectedPoints = resized;
            }
            SelectedPoints[chunk]?.Dispose();
            SelectedPoints[chunk] = null;
            if (points is { Length: > 0 })
            {
                var buf = _device.CreateBuffer<PackedPoint>(points, BindFlags.ShaderResource,
                    ResourceUsage.Default, CpuAccessFlags.None,
                    ResourceOptionFlags.BufferStructured,
                    structureByteStride: (uint)Marshal.SizeOf<PackedPoint>());
                var view = _device.CreateShaderResourceView(buf,
                    new ShaderResourceViewDescription(buf, Format.Unknown, 0, (uint)points.Length));
                SelectedPoints[chunk] = new GpuArrows(buf, view, (uint)points.Length);
            }
            RefreshSelectionFlag();
        }
    }

    /// <summary>Whether anything is marked.</summary>
    private void RefreshSelectionFlag()
        => HasSelectionOverlay = _meshes.Exists(m => m.SelectionIndices is not null)
                               || SelectedPoints.Any(p => p is not null);

    // ---- deletion ---------------------------------------------------------
    // Both halves live here rather than in the strategy because they cross the
    // object's lock with buffer use that GpuMesh/GpuPoints can't see — every
    // count has to move together or the accounting (and the GPU-byte gauge)
    // drifts apart.

    /// <summary>A mesh's drawable index state — what a deletion replaces and an
    /// undo puts back.</summary>
    internal sealed record MeshIndexState(
            ID3D11Buffer? Indices, uint Count, bool CoarseDisabled, long Triangles);

    /// <summary>
    /// Replaces a mesh's index buffer, dropping the coarse LODs — they are
    /// indices into the same pre-deletion positions, so keeping them would
    /// draw the old shape when the camera is far.
    /// </summary>
    /// <returns>What was drawn before, for undo.</returns>
    internal MeshIndexState ReplaceMeshIndices(int mesh, uint[] remaining)
    {
        lock (_sync)
        {
            var m = _meshes[mesh];
            // A non-indexed mesh is three vertices per triangle.
            long before = m.Indices is null ? m.VertexCount / 3 : m.Count / 3;
            // The old index buffer is not disposed here. It goes into the returned state, and
            // whoever holds that state for undo owns it from now on.
            var prior = new MeshIndexState(m.Indices, m.Count, m.CoarseDisabled, before);
            // An empty remainder still uploads one degenerate triangle, because a D3D11 buffer
            // cannot be zero bytes. Count is set to 0 from the real remainder, so nothing is
            // drawn.
            m.Indices = _device.CreateBuffer<uint>(remaining.Length > 0 ? remaining : [0u, 0u, 0u], BindFlags.IndexBuffer);
            m.Count   = (uint)remaining.Length;
            m.CoarseDisabled = true;
            // The triangle delta is taken from the real remainder. For example, 900 indices before
            // and 600 left adds 200 − 300 = −100 to the label count.
            Interlocked.Add(ref _triangles, remaining.Length / 3 - before);
            return prior;
        }
    }

    /// <summary>Puts back the state <see cref="ReplaceMeshIndices"/> replaced,
    /// working out the triangle delta from what is there now and what returned.</summary>
    /// <returns>The state before, so Redo can come back: undo and redo swap.</returns>
    internal MeshIndexState SwapMeshIndices(int mesh, MeshIndexState state)
    {
        lock (_sync)
        {
            var m = _meshes[mesh];
            // This mirrors ReplaceMeshIndices: the buffer taken out is returned, not disposed, so
            // undo and redo can keep passing the same two states back and forth.
            long before = m.Indices is null ? m.VertexCount / 3 : m.Count / 3;
            var prior = new MeshIndexState(m.Indices, m.Count, m.CoarseDisabled, before);
            m.Indices = state.Indices;
            m.Count = state.Count;
            m.CoarseDisabled = state.CoarseDisabled;
            // The stored Triangles of the incoming state is what is drawn after the swap. If 200
            // are drawn now and the state holds 300, the count rises by 100.
            Interlocked.Add(ref _triangles, state.Triangles - before);
            return prior;
        }
    }

    /// <summary>Rebuilds a point chunk from the points a deletion left. Built off
    /// the lock — organizing tens of thousands of points is the expensive part —
    /// then swapped in with its point accounting kept consistent.</summary>
    internal GpuPoints ReplacePoints(int chunk, PackedPoint[] remaining)
    {
        // An empty remainder becomes one default point, since the buffer cannot be empty. The real
        // length of 0 is passed on so that point is never counted.
        var fresh = CreatePoints(remaining.Length > 0 ? remaining : [new PackedPoint()]);
        // SwapPoints takes the same lock again. Monitor locks are re-entrant, so holding it here
        // is harmless.
        lock (_sync) return SwapPoints(chunk, fresh, remaining.Length);
    }

    /// <summary>
    /// Puts a replacement chunk in, keeping the point count accurate for a real
    /// chunk or an empty placeholder. An empty chunk still carries one draw
    /// point, which is not counted.
    /// </summary>
    internal GpuPoints SwapPoints(int chunk, GpuPoints replacement, long count = -1)
    {
        lock (_sync)
        {
            var old = _points[chunk];
            // A placeholder counts as zero on the way out as well as on the way in. Replacing a
            // 5,000-point chunk with a placeholder subtracts exactly 5,000, and swapping it back
            // adds 5,000.
            long before = _emptyPointChunks.Contains(old) ? 0 : old.Count;
            // Only an explicit count of 0 marks a placeholder. The default of −1 means a real
            // chunk, which is counted at its buffer length.
            if (count == 0) _ = _emptyPointChunks.Add(replacement);
            long after = _emptyPointChunks.Contains(replacement) ? 0 : replacement.Count;
            _points[chunk] = replacement;
            Interlocked.Add(ref _pointCount, after - before);
            // The chunk taken out is returned undisposed, for undo to hold or release.
            return old;
        }
    }

    internal bool IsEmptyChunk(GpuPoints chunk) { lock (_sync) return _emptyPointChunks.Contains(chunk); }

    /// <summary>The same structured buffer as AddPoints, built from packed
    /// points rather than a loader chunk — deletion only has the former.</summary>
    private GpuPoints CreatePoints(PackedPoint[] data)
    {
        var (ordered, cells) = PointCells.Organize(data);
        var buffer = _device.CreateBuffer<PackedPoint>(ordered, BindFlags.ShaderResource,
            ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured,
            structureByteStride: (uint)Marshal.SizeOf<PackedPoint>());
        var srv = _device.CreateShaderResourceView(buffer,
            new ShaderResourceViewDescription(buffer, Format.Unknown, 0, (uint)ordered.Length));
        var cellViews = cells.Select(c => _device.CreateShaderResourceView(buffer,
            new ShaderResourceViewDescription(buffer, Format.Unknown, c.Start, c.Count))).ToArray();
        return new GpuPoints(buffer, srv, (uint)ordered.Length, cells, cellViews);
    }

    public void AddEdges(EdgeChunk chunk)
    {
        int n = chunk.SegmentCount;
        if (n == 0) return;
        // Packed starts and ends, then colour — both endpoints sample the
        // same colour back, so one index covers the whole segment.
        var data = new uint[n * 7];
        var seg = chunk.Segments;
        for (int i = 0; i < n; i++)
        {
            for (int k = 0; k < 6; k++) data[i * 7 + k] = BitConverter.SingleToUInt32Bits(seg[i * 6 + k]);
            // An uncoloured line of a drawing gets a marker value, set apart
            // from black.
            uint col = chunk.Colors is { } c ? c[i] : 0;
            data[i * 7 + 6] = col == 0 && chunk.Drawing ? 0x01000000u : col;
        }

        var buffer = _device.CreateBuffer(data, BindFlags.VertexBuffer);
        var gpu = new GpuEdges(buffer, (uint)n, chunk.Ranges, chunk.Drawing);
        // Only drawings widen the bounds. Other edge sets lie on geometry that is already counted.
        var b = chunk.Drawing
            ? new PointChunk { Positions = seg }.ComputeBounds()
            : Bounds3d.Empty;
        lock (_sync)
        {
            if (_disposed) { gpu.Dispose(); throw new OperationCanceledException(); }
            _edges.Add(gpu);
            if (chunk.Drawing) _bounds.Include(b);
        }
        Interlocked.Add(ref _gpuBytes, data.Length * 4L);
        ChunkAdded?.Invoke(this);
    }

    public void AddDirections(DirectionChunk chunk)
    {
        int n = chunk.Count;
        if (n == 0) return;

        // Position and direction are interleaved per arrow, 6 floats or 24 bytes. This must match
        // the structure stride below and the 24 bytes counted into the gauge.
        var data = new float[n * 6];
        for (int i = 0; i < n; i++)
        {
            data[i * 6] = chunk.Positions[i * 3]; data[i * 6 + 1] = chunk.Positions[i * 3 + 1]; data[i * 6 + 2] = chunk.Positions[i * 3 + 2];
            data[i * 6 + 3] = chunk.Directions[i * 3]; data[i * 6 + 4] = chunk.Directions[i * 3 + 1]; data[i * 6 + 5] = chunk.Directions[i * 3 + 2];
        }

        var buffer = _device.CreateBuffer<float>(data, BindFlags.ShaderResource,
            ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, structureByteStride: 24);
        var srv = _device.CreateShaderResourceView(buffer,
            new ShaderResourceViewDescription(buffer, Format.Unknown, 0, (uint)n));

        var gpu = new GpuArrows(buffer, srv, (uint)n);
        lock (_sync)
        {
            if (_disposed) { gpu.Dispose(); throw new OperationCanceledException(); }
            _arrows.Add(gpu);
            _directions.Add(chunk);
        }
        Interlocked.Add(ref _directionCount, n);
        Interlocked.Add(ref _gpuBytes, n * 24L);
        ChunkAdded?.Invoke(this);
    }

    public void AddPoints(PointChunk chunk)
    {
        int vertexCount = chunk.VertexCount;
        // An empty chunk returns before any buffer is made and raises no ChunkAdded.
        if (vertexCount == 0) return;

        var bounds = chunk.ComputeBounds();

        // One packed buffer holds everything the vertex shader needs, interleaved,
        // so the renderer doesn't have to produce an input layout signature for
        // the stream combinations it encounters at runtime.
        var data = PackedPoint.FromChunk(chunk, out ushort lo, out ushort hi);
        var colors = chunk.Colors;
        var intensity = chunk.Intensity;
        var classification = chunk.Classification;
        // Reorder for octree residency and prepare per-cell buffer views. The
        // vertex shader cannot address by cell because SV_VertexID is the
        // contiguous range that the draw call provides.
        var (ordered, cells) = PointCells.Organize(data);
        data = ordered;

        var buffer = _device.CreateBuffer(data, BindFlags.ShaderResource,
            ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured,
            structureByteStride: (uint)Marshal.SizeOf<PackedPoint>());

        var srv = _device.CreateShaderResourceView(buffer,
            new ShaderResourceViewDescription(buffer, Format.Unknown, 0, (uint)vertexCount));

        lock (_sync)
        {
            var cellViews = cells.Select(c => _device.CreateShaderResourceView(buffer,
                new ShaderResourceViewDescription(buffer, Format.Unknown, c.Start, c.Count))).ToArray();

            // Every part of the object under one lock, so the first read of it
            // has its whole bounds.
            var gpu = new GpuPoints(buffer, srv, (uint)vertexCount, cells, cellViews);
            if (_disposed) { gpu.Dispose(); throw new OperationCanceledException(); }
            _points.Add(gpu);
            _bounds.Include(bounds);
            if (colors is not null) HasColor = true;
            if (intensity is not null)
            {
                HasIntensity = true;
                // The minimum starts at 65535 and the maximum at 0, so the first chunk sets both.
                // Chunks spanning 100–900 and 50–400 give 50–900.
                IntensityMin = Math.Min(IntensityMin, lo);
                IntensityMax = Math.Max(IntensityMax, hi);
            }
            if (classification is not null) HasClassification = true;
        }
        Interlocked.Add(ref _pointCount, vertexCount);
        // This counts 20 bytes per point, so 10,000 points add 200,000 bytes to the gauge.
        Interlocked.Add(ref _gpuBytes, vertexCount * 20L);
        ChunkAdded?.Invoke(this);
    }

    public void Dispose()
    {
        // Cancel comes before the lock so readers stop early. Any Add call that reaches the lock
        // after this sees _disposed, frees its own buffers and throws OperationCanceledException.
        _cancel.Cancel();
        lock (_sync)
        {
            // This is set under the same lock the Add methods check, so nothing can be added after
            // this point.
            _disposed = true;
            Stream?.Dispose();
            Stream = null;
            foreach (var m in _meshes) m.Dispose();
            foreach (var p in _points) p.Dispose();
            foreach (var p in SelectedPoints) p?.Dispose();
            SelectedPoints = [];
            foreach (var a in _arrows) a.Dispose();
            _arrows.Clear();
            foreach (var e in _edges) e.Dispose();
            _edges.Clear();
            _directions.Clear();
            foreach (var (t, s) in _textures.Values) { s.Dispose(); t.Dispose(); }
            _textures.Clear();
            _meshes.Clear();
            _points.Clear();
        }
    }
}
