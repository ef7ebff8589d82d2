using System.Numerics;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using Extreme = (ViewIt3D.Core.Geometry.Vec3d Position, float Value);

namespace ViewIt3D.App.Rendering;

/// <summary>
/// Glue between the analysis library and the rest of the viewer. It owns the
/// reference acceleration structure and the two searches, and it knows where
/// an object's faces and points come from.
///
/// The BVH is kept so that recomputing re-runs only the search, not the
/// build.
/// </summary>
public sealed class DeviationService
{
    private readonly Renderer _renderer;
    private readonly Scene _scene;

    private TriangleBvh? _bvh;

    /// <summary>The reference BVH that the current result was computed against.</summary>
    private TriangleBvh? _resultBvh;

    /// <summary>
    /// The reference as the search sees it, with the object's own mirror
    /// already applied. Kept so that the alignment can sample the reference
    /// surface without reading it back out again.
    /// </summary>
    private float[]? _bvhPositions;
    private uint[]? _bvhIndices;

    /// <summary>
    /// What the current <see cref="_bvh"/> was built from, so that it is
    /// rebuilt only when the reference has changed.
    /// </summary>
    private SceneObject? _bvhObject;
    private RigidTransform _bvhPose;
    private Vec3d _bvhOffset;
    private long _bvhTriangles;
    private long _bvhRemoved;

    /// <summary>Per part of the measured object, in the ORIGINAL part order.</summary>
    private readonly List<float[]> _meshValues;
    private readonly List<float[]> _pointValues;
    private float _searchDistance;

    public DeviationService(Renderer renderer, Scene scene)
    {
        _renderer = renderer;
        _scene = scene;
        _meshValues = new List<float[]>();
        _pointValues = new List<float[]>();
    }

    public SceneObject? Reference { get; private set; }
    public SceneObject? Measured { get; private set; }

    /// <summary>
    /// The measured object currently carries a deviation result.
    /// </summary>
    public bool HasResult => Measured is { DeviationVisible: true };

    /// <summary>
    /// An object's full transform: the placement position and its own pose
    /// in the scene.
    /// </summary>
    private RigidTransform FullTransform(SceneObject obj)
    {
        // The placement offset is applied before the pose: the result maps x to Pose(x + offset),
        // because the pose's rotation also turns the offset.
        return obj.Pose with { T = obj.Pose.Apply(_scene.OffsetOf(obj)) };
    }

    /// <summary>
    /// The reference's triangles with its pose and mirror applied, plus the
    /// BVH over them. Recomputed only when the reference itself changes.
    /// </summary>
    private async Task<(TriangleBvh bvh, float[] pos, uint[] idx)> ReferenceAsync(SceneObject reference, CancellationToken cancel)
    {
        var offset = _scene.OffsetOf(reference);
        // The BVH is reused only when the same object has the same pose, offset, triangle count
        // and removed parts.
        if (_bvh != null && _bvhPositions != null && _bvhIndices != null
            && ReferenceEquals(_bvhObject, reference) && _bvhPose == reference.Pose && _bvhOffset == offset
            && _bvhTriangles == reference.TriangleCount && _bvhRemoved == RemovedKey(reference))
        {
            return (_bvh, _bvhPositions, _bvhIndices);
        }

        // These are read on the calling thread before the work moves to the thread pool. The
        // triangle count and removed key are taken here so the stored key describes what was
        // actually read.
        var meshes = _renderer.ReadKeptMeshes(reference);
        var removedKey = RemovedKey(reference);
        var full = FullTransform(reference);
        // A negative determinant means the transform mirrors. Swapping two indices of each
        // triangle below restores the winding, so the side that counts as outside stays the same
        // and signed distances keep their sign.
        bool mirrored = full.Determinant < 0;
        long triangles = reference.TriangleCount;

        return await Task.Run(() =>
        {
            int vertexCount = meshes.Sum(m => m.Positions.Length / 3);
            int indexCount = meshes.Sum(m => m.Indices.Length);
            var positions = new float[vertexCount * 3];
            var indices = new uint[indexCount];

            // Each part writes its own block, so they go in parallel.
            var starts = new (int vertex, int index)[meshes.Count];
            {
                int vertex = 0, index = 0;
                for (int m = 0; m < meshes.Count; m++)
                {
                    // These are prefix sums. For example, parts with 4 and 6 vertices start at
                    // vertex 0 and vertex 4.
                    starts[m] = (vertex, index);
                    vertex += meshes[m].Positions.Length / 3;
                    index += meshes[m].Indices.Length;
                }
            }

            System.Threading.Tasks.Parallel.For(0, meshes.Count,
                new System.Threading.Tasks.ParallelOptions { CancellationToken = cancel },
                m =>
            {
                var (ps, idxs) = meshes[m];
                var (vertexStart, indexStart) = starts[m];

                for (int i = 0; i < ps.Length; i += 3)
                {
                    var p = full.Apply(new Vec3d(ps[i], ps[i + 1], ps[i + 2]));
                    positions[(vertexStart * 3) + i + 0] = (float)p.X;
                    positions[(vertexStart * 3) + i + 1] = (float)p.Y;
                    positions[(vertexStart * 3) + i + 2] = (float)p.Z;
                }
                for (int i = 0; i < idxs.Length; i++)
                {
                    // Each part's indices are local to that part, so they are shifted by the
                    // part's first vertex in the combined array.
                    indices[indexStart + i] = (uint)(idxs[i] + vertexStart);
                }
                if (mirrored)
                {
                    // A trailing incomplete triangle is left as it is.
                    for (int i = 0; i + 2 < idxs.Length; i += 3)
                    {
                        (indices[indexStart + i + 1], indices[indexStart + i + 2])
                            = (indices[indexStart + i + 2], indices[indexStart + i + 1]);
                    }
                }
            });
            // This catches a cancellation that arrives after the last iteration of Parallel.For
            // has finished.
            cancel.ThrowIfCancellationRequested();

            var bvh = new TriangleBvh(positions, indices);
            cancel.ThrowIfCancellationRequested();

            // The cache is stored only after a build that was not cancelled, so a cancelled run
            // leaves the previous cache untouched.
            _bvh = bvh; _bvhPositions = positions; _bvhIndices = indices;
            _bvhObject = reference; _bvhPose = reference.Pose; _bvhOffset = offset; _bvhTriangles = triangles;
            _bvhRemoved = removedKey;
            return (bvh, positions, indices);
        }, cancel);
    }

    /// <summary>
    /// A cheap stamp of which parts are deleted, so that deleting or
    /// restoring one part invalidates the reference BVH that was built from
    /// the old set.
    /// </summary>
    private static long RemovedKey(SceneObject obj)
    {
        long key = obj.RemovedParts.Count;
        // The sum does not depend on the order of the removed parts, and the +1 lets part 0 count.
        // For example, parts {0, 2} give 2 + 1·2654435761 + 3·2654435761.
        foreach (int part in obj.RemovedParts) key += (part + 1L) * 2654435761L;
        return key;
    }

    /// <summary>How large the reference currently is as the search sees it.</summary>
    internal long ReferenceTriangles => _bvhIndices is { } i ? i.Length / 3 : 0;

    /// <summary>Drops the reference BVH so the next alignment or deviation run
    /// rebuilds it from the reference's CURRENT state.</summary>
    public void ForgetReference(SceneObject reference)
    {
        // Only the cached object clears the cache. With _bvh null the check in ReferenceAsync
        // always fails, so the remaining fields need no reset.
        if (!ReferenceEquals(_bvhObject, reference)) return;
        _bvh = null;
        _bvhPositions = null;
        _bvhIndices = null;
        _bvhObject = null;
    }

    private (List<Vector3[]> meshes, List<Vector3[]> points) MeasuredLocal(SceneObject measured)
    {
        var removed = _renderer.RemovedMeshes(measured);
        var meshes = _renderer.ReadMeshes(measured)
            .Select((m, index) =>
            {
                var verts = new Vector3[m.Positions.Length / 3];
                // A deleted part has no geometry, so its slot carries NaN,
                // and the values handed back line up with the ORIGINAL part
                // indices as the renderer expects.
                if (index < removed.Length && removed[index])
                {
                    Array.Fill(verts, new Vector3(float.NaN, float.NaN, float.NaN));
                    return verts;
                }
                for (int i = 0; i < verts.Length; i++)
                {
                    verts[i] = new Vector3(m.Positions[i * 3], m.Positions[i * 3 + 1], m.Positions[i * 3 + 2]);
                }
                return verts;
            })
            .ToList();

        return (meshes, _renderer.ReadPoints(measured));
    }

    /// <summary>
    /// Aligns the measured object onto the reference and applies the result.
    /// A deviation shown on the object is cleared, since it no longer matches
    /// the new pose.
    /// </summary>
    public Task<AlignmentResult> AlignAsync(SceneObject reference, SceneObject measured, bool prealign,
        IProgress<double>? progress, CancellationToken cancel)
    {
        return AlignAsync(reference, measured, new AlignmentOptions { Prealign = prealign }, progress, cancel);
    }

    public async Task<AlignmentResult> AlignAsync(SceneObject reference, SceneObject measured, AlignmentOptions options,
        IProgress<double>? progress, CancellationToken cancel)
    {
        Validate(reference, measured);

        var (bvh, pos, idx) = await ReferenceAsync(reference, cancel);
        var (meshes, points) = MeasuredLocal(measured);
        var full = FullTransform(measured);

        var result = await Task.Run(() =>
        {
            // The measured data is thinned evenly to at most 200,000 points
            // across all parts.
            var cloud = meshes.Concat(points).ToList();
            long total = cloud.Sum(p => p.LongLength);
            // An empty cloud would leave nothing to fit.
            if (total == 0) throw new InvalidOperationException(L.T("Die Messdaten enthalten keine Punkte."));

            var list = new List<Vector3>(200_000);
            // For example, 500,000 points give a stride of 2.5 and keep indices 0, 3, 5, 8, 10 and
            // so on, which is 200,000 in all. Below 200,000 the stride is 1 and every point is
            // kept.
            double stride = Math.Max(1, total / 200_000.0);
            double next = 0;
            long n = 0;
            foreach (var part in cloud)
                foreach (var v in part)
                {
                    if (n++ >= next)
                    {
                        // Measured points are moved into scene space, where the reference
                        // triangles already are.
                        list.Add(full.Apply(v));
                        next += stride;
                    }
                }

            // The reference is sampled from the kept scene-space triangles rather than read back
            // from the renderer.
            var local = Alignment.SampleSurface(pos, idx, 50_000, 7);
            return Alignment.BestFit(bvh, local, list.ToArray(), options, cancel, progress);
        }, cancel);

        // A restart that was worse than the alignment started from. Nothing
        // is applied: the object stays where it was.
        if (result.Exceeded) return result;

        // The measured object's own pose moves in front of whatever pose it
        // already had.
        measured.Pose = result.Transform.After(measured.Pose);
        if (measured.DeviationVisible) measured.ClearDeviation();
        return result;
    }

    /// <summary>
    /// Applies a transform to a measured object in scene space.
    /// </summary>
    public void ApplyTransform(SceneObject measured, RigidTransform transform)
    {
        measured.Pose = transform.After(measured.Pose);
        if (measured.DeviationVisible) measured.ClearDeviation();
    }

    public Task<DeviationStatistics> ComputeAsync(SceneObject reference, SceneObject measured,
        float tolerance, float range, IProgress<double>? progress, CancellationToken cancel)
    {
        return ComputeAsync(reference, measured, tolerance, tolerance, range, range, progress, cancel);
    }

    public async Task<DeviationStatistics> ComputeAsync(SceneObject reference, SceneObject measured,
        float toleranceAbove, float toleranceBelow, float range, float rangeBelow,
        IProgress<double>? progress, CancellationToken cancel)
    {
        Validate(reference, measured);

        // Computing for a second object clears the first one's colours, so
        // only one object carries a deviation at a time.
        if (Measured != null && !ReferenceEquals(Measured, measured)) Measured.ClearDeviation();

        var (bvh, _, _) = await ReferenceAsync(reference, cancel);
        var (meshes, points) = MeasuredLocal(measured);
        var full = FullTransform(measured);

        // The search has to be far enough to tell by how much a point misses,
        // but no farther than the colour ranges, or points that say nothing
        // are paid for in distance evaluations. The wider of the two sides
        // decides, and three ranges keeps the full colour gradient.
        float maxDistance = SearchDistance(Math.Max(range, rangeBelow), toleranceAbove, toleranceBelow);

        var (meshValues, pointValues) = await Task.Run(() =>
        {
            long total = meshes.Sum(m => m.LongLength) + points.Sum(p => p.LongLength);
            long done = 0;
            List<float[]> Compute(List<Vector3[]> parts) => parts.Select(part =>
            {
                var values = Deviation.Compute(bvh, part, full, maxDistance, cancel);
                // Parts run one after another, so the shared counter is only touched by one
                // thread. Max(1, total) keeps an empty input from dividing 0 by 0.
                progress?.Report((double)(done += part.Length) / Math.Max(1, total));
                return values;
            }).ToList();

            // Meshes go first, then points. Progress runs on across both lists toward a single
            // total.
            return (Compute(meshes), Compute(points));
        }, cancel);

        // Stored values are replaced only after every part has finished. A cancellation throws
        // before this point and keeps the old result.
        _meshValues.Clear();
        _meshValues.AddRange(meshValues);
        _pointValues.Clear();
        _pointValues.AddRange(pointValues);
        // DeviationAt and Extremes search with this same distance.
        _searchDistance = maxDistance;
        _resultBvh = bvh;

        measured.DeviationTolerance = toleranceAbove;
        measured.DeviationToleranceBelow = toleranceBelow;
        measured.DeviationRange = range;
        measured.DeviationRangeBelow = rangeBelow;
        measured.SetDeviation(meshValues, pointValues);
        // A new result is shown even if shading was suspended before.
        measured.DeviationSuspended = false;
        Reference = reference;
        Measured = measured;

        return Statistics(toleranceAbove, toleranceBelow, range, rangeBelow);
    }

    /// <summary>
    /// The search reaches three times the wider colour range, or ten times
    /// the wider tolerance if that is farther, so a wide tolerance band is
    /// not cut off.
    /// </summary>
    private static float SearchDistance(float range, float toleranceAbove, float toleranceBelow) =>
        Math.Max(range * 3f, Math.Max(toleranceAbove, toleranceBelow) * 10f);

    public DeviationStatistics Statistics(float tolerance, float range)
    {
        return Statistics(tolerance, tolerance, range, range);
    }

    public DeviationStatistics Statistics(float toleranceAbove, float toleranceBelow, float range, float rangeBelow)
    {
        return Deviation.Statistics(_meshValues.Concat(_pointValues),
            toleranceAbove, toleranceBelow, range, rangeBelow, 40);
    }

    /// <summary>
    /// Redraws with new scale settings without recomputing distances.
    /// Returns null when there is no result to restyle.
    /// </summary>
    public DeviationStatistics? Restyle(float tolerance, float range)
        => Restyle(tolerance, tolerance, range, range);

    /// <summary>
    /// As above for both sides of the bar.
    /// </summary>
    public DeviationStatistics? Restyle(float toleranceAbove, float toleranceBelow,
        float range, float rangeBelow)
    {
        // Only the scale settings change here. The stored distances stay as they are.
        if (Measured is not { DeviationVisible: true }) return null;

        Measured.DeviationTolerance = toleranceAbove;
        Measured.DeviationToleranceBelow = toleranceBelow;
        Measured.DeviationRange = range;
        Measured.DeviationRangeBelow = rangeBelow;
        return Statistics(toleranceAbove, toleranceBelow, range, rangeBelow);
    }

    /// <summary>
    /// Stops shading without losing the result, so toggling it back on is
    /// instant.
    /// </summary>
    public void SetSuspended(bool suspended)
    {
        if (Measured is { } m) m.DeviationSuspended = suspended;
    }

    /// <summary>
    /// The deviation at one scene-space point on the measured object, for
    /// reading values off with the probe. Null when there is no result or
    /// nothing is near enough to measure.
    /// </summary>
    public double? DeviationAt(Vec3d scenePoint)
    {
        // The BVH holds scene-space triangles, so the probe point is searched directly. A NaN
        // result means nothing was found within the search distance.
        if ((_resultBvh, Measured) is not (not null, { DeviationVisible: true })) return null;

        float value = _resultBvh.SignedDistance(
            new Vector3((float)scenePoint.X, (float)scenePoint.Y, (float)scenePoint.Z), _searchDistance);
        return float.IsNaN(value) ? null : value;
    }

    /// <summary>
    /// The points of the result with the largest deviation on each side.
    /// Positions are returned in scene space so the caller can go straight to
    /// them, and the values are the deviations themselves. Null where there
    /// is no result.
    /// </summary>
    public (Extreme? Max, Extreme? Min) Extremes()
        => Extremes(Array.Empty<Vec3d>(), Array.Empty<Vec3d>(), 0);

    /// <summary>
    /// As above, for the second, third, ... read-off, which must not pick
    /// the same spot again. Each point found is kept at least
    /// <paramref name="spacing"/> from the ones already taken.
    /// </summary>
    public (Extreme? Max, Extreme? Min) Extremes(IReadOnlyList<Vec3d> takenMax, IReadOnlyList<Vec3d> takenMin, double spacing)
    {
        if (Measured is not { DeviationVisible: true }) return (null, null);

        var (meshes, points) = MeasuredLocal(Measured);
        Extreme? max = null;
        Extreme? min = null;
        var full = FullTransform(Measured);

        // Squared lengths are compared to avoid square roots. A spacing of 0 never rejects a
        // point.
        double spacingSq = spacing * spacing;
        // Values at or beyond 98% of the search distance count as not found. For example, a search
        // distance of 2.0 gives a limit of 1.96. ExtremeLimit uses the same factor.
        float limit = _searchDistance * 0.98f;
        static bool Free(Vec3d p, IReadOnlyList<Vec3d> taken, double spacingSq)
        {
            foreach (var q in taken) if ((p - q).LengthSquared < spacingSq) return false;
            return true;
        }

        void Scan(List<Vector3[]> parts, List<float[]> values)
        {
            // Both counts bound the loop, so parts and values of different lengths stop at the
            // shorter one without reading past an array.
            for (int m = 0; m < parts.Count && m < values.Count; m++)
            {
                for (int i = 0; i < parts[m].Length && i < values[m].Length; i++)
                {
                    float d = values[m][i];
                    // Points the search could not place are not deviation
                    // either. Letting their magnitude in would make every
                    // hole the extremes.
                    if (float.IsNaN(d) || Math.Abs(d) >= limit) continue;

                    // A point is transformed only once it beats the current best. A point rejected
                    // by the spacing test leaves the best unchanged, so a smaller value elsewhere
                    // can still win. A value of exactly zero goes to neither side.
                    if (d > 0 && (max is null || d > max.Value.Value))
                    {
                        var p = full.Apply(new Vec3d(parts[m][i].X, parts[m][i].Y, parts[m][i].Z));
                        if (Free(p, takenMax, spacingSq)) max = (p, d);
                    }
                    else if (d < 0 && (min is null || d < min.Value.Value))
                    {
                        var p = full.Apply(new Vec3d(parts[m][i].X, parts[m][i].Y, parts[m][i].Z));
                        if (Free(p, takenMin, spacingSq)) min = (p, d);
                    }
                }
            }
        }

        Scan(meshes, _meshValues);
        Scan(points, _pointValues);
        return (max, min);
    }

    /// <summary>Every stored value.</summary>
    internal IEnumerable<float> AllValues() => _meshValues.Concat(_pointValues).SelectMany(v => v);

    /// <summary>The search limit, so callers can tell measured values from ones that were never found.</summary>
    internal float ExtremeLimit() => _searchDistance * 0.98f;

    /// <summary>
    /// The diagonal of the measured object's own bounding box. Zero when
    /// there is no measured object.
    /// </summary>
    public double MeasuredDiagonal()
    {
        if (Measured is null) return 0;
        var b = Measured.LocalBounds;
        double d = (b.Max - b.Min).Length;
        // Infinite or NaN extents report 0, the same as having no object.
        return double.IsFinite(d) ? d : 0;
    }

    /// <summary>Removes the shading and forgets the measured object.</summary>
    public void Clear()
    {
        Measured?.ClearDeviation();
        Measured = null;
        _meshValues.Clear();
        _pointValues.Clear();
    }

    /// <summary>Puts an object back into the position it was loaded at.</summary>
    public void ResetPose(SceneObject measured)
    {
        measured.Pose = measured.BasePose;
        // Only the current measured object loses its result, because its stored values no longer
        // match the loaded pose.
        if (ReferenceEquals(measured, Measured)) Clear();
    }

    private static void Validate(SceneObject reference, SceneObject measured)
    {
        if (ReferenceEquals(reference, measured))
            throw new InvalidOperationException(L.T("Referenz und Messdaten müssen verschiedene Objekte sein."));
        if (!reference.HasMeshes)
            throw new InvalidOperationException(L.T("Die Referenz muss ein Dreiecksnetz sein (STL, PLY, OBJ, STEP …)."));
        if (reference.Stream != null || measured.Stream != null)
            throw new InvalidOperationException(L.T("Für von der Platte nachgeladene Riesenwolken folgt die Abweichung in einer späteren Stufe."));
        if (reference.TriangleCount == 0)
            throw new InvalidOperationException(L.T("Die Referenz hat keine Dreiecke."));
    }
}
