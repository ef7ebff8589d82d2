using System.Numerics;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// Renderable objects in a shared, bounded frame that stays inside float range at any scale
/// (the offsets are applied on the GPU as camera-relative transforms).
/// The frame origin is fixed when the first object arrives, never moved afterwards, so an
/// analysis in progress can never see its origin jump — that caused the "floating point error"
/// and the scale drifting exponentially while parts were still loading.
/// </summary>
public sealed class Scene
{
    private readonly List<SceneObject> _objects = new();
    public IReadOnlyList<SceneObject> Objects
    {
        // Returns a copy taken under the lock, so callers can enumerate while other threads add or
        // remove objects.
        get { lock (_objects) { return _objects.ToArray(); } }
    }

    /// <summary>Shared, bounded origin frame (offsets are applied on the GPU, camera-relative).</summary>
    public Vec3d? Origin { get; private set; }

    /// <summary>Shows exactly one object on its own (staircase analysis part); null = show all.</summary>
    public int? FocusPart { get; private set; }

    /// <summary>World bounds of the focused part — the staircase bbox, so the camera fits that door.</summary>
    private Bounds3d _focusBounds = Bounds3d.Empty;

    /// <summary>
    /// Focus = staircase context: exactly this part, world bounds = exactly the staircase bbox
    /// (not the scene bounds), no grid. Only the part carries the audited pose, so no doors
    /// elsewhere and no drifting grid next to the localized thread.
    /// </summary>
    public void ShowPart(SceneObject obj, int part, Bounds3d bounds, Vec3d? origin)
    {
        // Replaces everything, including Origin, even with null. ShowHidden is left as it was.
        lock (_objects) { _objects.Clear(); _objects.Add(obj); Origin = origin; FocusPart = part; _focusBounds = bounds; }
    }

    /// <summary>Isolated viewer: only the objects on their own (carrier + audited part), hidden pieces included.</summary>
    public bool ShowHidden { get; private set; }

    /// <summary>Own labels (AGD): for these only the ShowHidden LOD filter applies — THE only LOD mechanism in the viewer.
    /// Persists across ShowOnly (label switch mid-analysis); additional GA2 overlays are claimed away per rebuild.</summary>
    public IReadOnlyList<FlagLabel>? OwnLabels { get; set; }

    /// <summary>Debug pivot marker (rotation pivot shown for verification) — attached once; moves with pivot changes.</summary>
    public Vector3? PivotMarker { get; set; }

    /// <summary>Only these objects, nothing else — e.g. carrier + audited part for the isolated
    /// mesh viewer, so the audited pose is not mixed up with other objects of the scene.</summary>
    public void ShowOnly(SceneObject obj, Vec3d? origin) => ShowOnly(new[] { obj }, origin);

    /// <summary>Isolated viewer with several objects (AGD: all model sections on the carrier).</summary>
    public void ShowOnly(IReadOnlyList<SceneObject> objects, Vec3d? origin)
    {
        lock (_objects)
        {
            _objects.Clear();
            _objects.AddRange(objects);
            Origin = origin;
            ShowHidden = true;  // Isolated = independent context, hidden draft pieces belong in it
        }
    }

    public void Add(SceneObject obj)
    {
        lock (_objects) _objects.Add(obj);
        // Origin stays fixed; a part that cannot be placed (no shared entity) rests at its
        // own native coordinates relative to that frame (offset 0). No retroactive
        // relocation — the frame always remains a bounded offset from the real locations.
    }

    /// <summary>Renders the first part after the origin is known (even if that part was not Add()-ed).</summary>
    public void OnOriginKnown(SceneObject obj)
    {
        // Only the first known origin is taken. It is kept until the scene becomes empty.
        lock (_objects) Origin ??= obj.Origin;
    }

    public void Remove(SceneObject obj)
    {
        lock (_objects)
        {
            _objects.Remove(obj);
            // An empty scene drops its origin, so the next Attach or OnOriginKnown starts a new
            // frame.
            if (_objects.Count == 0) Origin = null;
        }
        // Disposed after the lock is released, so teardown never blocks readers of Objects.
        obj.Dispose();
    }

    /// <summary>Removes an object from rendering WITHOUT disposing it (LRU eviction in the
    /// mesh workspace; the assembly cache keeps the resources for fast reuse).</summary>
    public void Detach(SceneObject obj)
    {
        lock (_objects)
        {
            _objects.Remove(obj);
            if (_objects.Count == 0) Origin = null;
        }
    }

    /// <summary>Counterpart of Detach: makes the cached object visible again in the scene.</summary>
    public void Attach(SceneObject obj)
    {
        lock (_objects)
        {
            _objects.Add(obj);
            Origin ??= obj.Origin;
        }
    }

    /// <summary>FIXED origin before the mesh load starts (Add would set it from the carrier
    /// and then lock it — surfaces drift away towards the carrier). Later objects rest at
    /// their own origin — independent of the hit box (&lt;200 mm is not a frame jump).</summary>
    public void PresetOrigin(Vec3d origin)
    {
        // Ignored once any object is present, so an established frame is never moved.
        lock (_objects) if (_objects.Count == 0) Origin = origin;
    }

    /// <summary>Vector to the shared origin as stored in the object (no transform).</summary>
    public Vec3d OffsetOf(SceneObject obj) => obj.Origin - (Origin ?? obj.Origin);

    /// <summary>Object-local coordinate (e.g. bbox) into scene coordinates (offset + pose).</summary>
    public Vec3d ToScene(SceneObject obj, Vec3d local) => obj.Pose.Apply(local + OffsetOf(obj));

    /// <summary>The object's TOTAL transform (pose ∘ offset) — the same one the GPU applies.
    /// For placing world-coordinate overlays (tolerance spheres, hit boxes) onto the parts:
    /// world = scene + Origin, so such overlays look up WITHOUT this matrix.</summary>
    public System.Numerics.Matrix4x4 WorldMatrix(SceneObject obj)
    {
        // Pose.Apply of the offset is R·offset + T, so the matrix maps x to pose(x + offset). That
        // is the same mapping ToScene uses for points.
        var t = obj.Pose with { T = obj.Pose.Apply(OffsetOf(obj)) };
        return t.ToMatrix(Vec3d.Zero);
    }

    /// <summary>Axis-aligned scene box of the object (all 8 corners under the pose).</summary>
    public Bounds3d ToScene(SceneObject obj, Bounds3d local)
    {
        if (local.IsEmpty) return local;
        // With no origin yet the offset is zero, so the object stays at its own coordinates.
        var o = OffsetOf(obj);
        // Without a pose the box only translates. Under a rotation all 8 corners must be
        // transformed, because the axis-aligned extent can grow.
        if (obj.Pose.IsIdentity) return local.Offset(o);
        var bb = Bounds3d.Empty;
        for (int i = 0; i < 8; i++)
            bb.Include(ToScene(obj, new Vec3d(
                (i & 1) == 0 ? local.Min.X : local.Max.X,
                (i & 2) == 0 ? local.Min.Y : local.Max.Y,
                (i & 4) == 0 ? local.Min.Z : local.Max.Z)));
        return bb;
    }

    /// <summary>Combined scene bounds; by default only visible objects (driver/bogie hidden).</summary>
    public Bounds3d Bounds(bool visibleOnly = true)
    {
        // While a part is focused, the object list is ignored entirely.
        if (FocusPart is not null) return _focusBounds;  // have the whole staircase, not the rest of the scene
        var bb = Bounds3d.Empty;
        // ShowHidden makes hidden objects count as well.
        foreach (var o in Objects)
            if (!visibleOnly || o.Visible || ShowHidden)
                bb.Include(ToScene(o, o.LocalBounds));
        return bb;
    }

    /// <summary>
    /// Inverse of the scene frame. A missing Origin counts as zero.
    /// </summary>
    public Vec3d ToWorld(Vec3d p) => p + (Origin ?? Vec3d.Zero);
}
