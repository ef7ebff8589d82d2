/*
 * Handles probing shapes in the scene and managing the fitted shapes that result. A probe click
 * does one of two things. In point mode it adds a snapped point to _probePoints, refits a live
 * preview, and FinishProbe later commits that preview. Otherwise it finds the nearest surface of
 * the visible, non-streamed objects and fits a shape to it on a worker thread. Fitting works in
 * scene coordinates, which are world minus the scene origin, and AddGeometry stores each element
 * back in world coordinates with an undo step. At most two picked items are kept in _pickOrder,
 * and the relation between them feeds the properties, the copied text and the render overlay.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private async Task RunProbeAsync(GeometryKind kind, Vec3d world)
    {
        // The busy flag and the stored token source let other members see and cancel the running
        // probe; the finally block resets both on every exit, including the early returns and
        // cancellation.
        _geometryBusy = true;
        var cancel = new CancellationTokenSource();
        _geometryCancel = cancel;
        var origin = _scene.Origin ?? Vec3d.Zero;
        // Surfaces and fits use scene coordinates, which are world coordinates minus the origin;
        // without an origin the two coincide.
        var hit = world - origin;
        string name = GeometryElement.KindName(kind);
        var clock = Stopwatch.StartNew();
        try
        {
            if (_geometryByPoints)
            {
                // In point mode the click is snapped onto the nearest surface when one exists;
                // otherwise the raw hit point is kept.
                var near = await SurfaceAtAsync(hit, cancel.Token);
                _probePoints.Add(near != null ? near.Snap(hit) : hit);
                // Tool or mode may have changed during the await, in which case the collected
                // points are dropped instead of previewed.
                if (_geometryTool == kind && _geometryByPoints)
                    UpdateProbePreview();
                else
                    _probePoints.Clear();
                return;
            }

            StatusText = L.F("{0}: Fläche wird erfasst …", name);
            var surface = await SurfaceAtAsync(hit, cancel.Token);
            if (surface == null)
            {
                // SurfaceAtAsync skips streamed objects, so a visible streamed object gets its own
                // message pointing to manual point mode.
                StatusText = _scene.Objects.Any(o => o.Visible && o.Stream != null)
                    ? L.T("Nachgeladene Riesenwolken lassen sich nicht automatisch erfassen. „Punkte einzeln antasten“ geht auch dort.")
                    : L.F("{0}: Hier ist nichts zum Erfassen.", name);
                return;
            }

            // The fit runs off the UI thread with the same token, so a cancel surfaces as
            // OperationCanceledException and is caught below.
            var result = await Task.Run(() => GeometryProbe.Fit(surface, kind, hit, cancel.Token), cancel.Token);
            var element = result.Element;
            if (element == null)
            {
                StatusText = result.Problem ?? L.F("{0}: Das hat nicht geklappt.", name);
                return;
            }

            // The element is turned toward the camera and moved back to world coordinates, and its
            // support points are thinned and shifted the same way.
            AddGeometry(Oriented(element).Moved(origin), Thin(result.Points, origin));
            // The new item is the last entry because AddGeometry appends it.
            StatusText = L.F("{0} {1}: {2}, Rest {3} aus {4:N0} Punkten ({5:0.0} s).",
                             GeometryItems[GeometryItems.Count - 1].Name, name, element.Values(),
                             MeasureFormat.LengthText(element.Rms), element.PointCount,
                             clock.Elapsed.TotalSeconds);
        }
        catch (OperationCanceledException)
        {
            StatusText = L.T("Abgebrochen.");
        }
        finally
        {
            _geometryBusy = false;
            _geometryCancel = null;
            cancel.Dispose();
        }
    }

    // Ebenen und Kreise zeigen mit ihrer Achse zur Kamera.
    private GeometryElement Oriented(GeometryElement e)
    {
        // Only when the axis points along the camera's forward direction is it flipped, with U
        // negated together with it. Written as !(dot > 0), a NaN dot product also leaves the
        // element unchanged.
        bool flat = e.Kind == GeometryKind.Plane || e.Kind == GeometryKind.Circle;
        if (!flat || !(Vec3d.Dot(e.Axis, _viewport.Camera.Forward) > 0))
            return e;
        return e with { Axis = e.Axis * -1, U = e.U * -1 };
    }

    private static Vec3d[] Thin(Vec3d[] points, Vec3d origin)
    {
        // Keeps every step-th point. For example, 1,250 points with a limit of 500 give step 2 and
        // 625 kept points (indices 0, 2, 4, …). With fewer points than the limit, step is 1 and
        // all are kept. Integer division can drop up to step−1 trailing points, and an empty array
        // stays empty.
        int step = Math.Max(1, points.Length / ShownPointsPerForm);
        var thin = new Vec3d[points.Length / step];
        for (int i = 0; i < thin.Length; i++)
            thin[i] = points[i * step] + origin;
        return thin;
    }

    private void AddGeometry(GeometryElement worldElement, Vec3d[] worldPoints)
    {
        // Numbers only increase, and the color is chosen cyclically from them, so item 1 takes
        // color 0 and the palette repeats after GeometryColors.Length items.
        int number = ++_geometryCounter;
        var item = new GeometryItem(number, worldElement, worldPoints,
                                    GeometryColors[(number - 1) % GeometryColors.Length],
                                    OnGeometryPicked, OnGeometryVisibleChanged);
        // Expands the group for this kind so the new item is visible in its list.
        GeometryGroup(worldElement.Kind).IsExpanded = true;
        GeometryItems.Add(item);
        item.Picked = true;
        OnPropertyChanged(nameof(HasGeometry));
        // Undo removes the item and recomputes the relation but leaves the counter alone, so the
        // next shape still gets a fresh number.
        _undo.Push(new UndoStep(L.F("{0} entfernt", item.Name), () =>
        {
            GeometryItems.Remove(item);
            _pickOrder.Remove(item);
            OnPropertyChanged(nameof(HasGeometry));
            UpdateGeometryRelation();
        }, 0, null));
        PushFlags();
    }

    private void FinishProbe()
    {
        // Nothing is committed without a preview fit.
        var preview = _probePreview;
        if (preview == null)
            return;
        var origin = _scene.Origin ?? Vec3d.Zero;
        // Points are converted to world coordinates before ClearProbe empties the list they come
        // from.
        var points = _probePoints.Select(p => p + origin).ToArray();
        ClearProbe();
        AddGeometry(Oriented(preview).Moved(origin), points);
        var item = GeometryItems[GeometryItems.Count - 1];
        StatusText = L.F("{0} {1}: {2}, Rest {3} aus {4} Punkten.",
                         item.Name, item.KindText, item.ValuesText,
                         MeasureFormat.LengthText(preview.Rms), preview.PointCount);
    }

    private void ClearProbe()
    {
        _probePoints.Clear();
        _probePreview = null;
        NotifyProbe();
    }

    private void NotifyProbe()
    {
        OnPropertyChanged(nameof(IsProbing));
        OnPropertyChanged(nameof(ProbeText));
        OnPropertyChanged(nameof(CanFinishProbe));
    }

    private void UpdateProbePreview()
    {
        // The preview is refit from all collected points on every change and is cleared when no
        // tool is active.
        _probePreview = _geometryTool is { } tool
            ? GeometryFit.Fit(tool, _probePoints, null, false, null, null)
            : null;
        NotifyProbe();
        // The status shows the probe text only while points exist.
        if (_probePoints.Count > 0)
            StatusText = ProbeText;
        PushFlags();
    }

    private async Task<ProbeSurface?> SurfaceAtAsync(Vec3d hit, CancellationToken cancel)
    {
        var candidates = new List<SceneObject>();
        foreach (var o in _scene.Objects)
        {
            if (!o.Visible || o.Stream != null)
                continue;
            var bounds = _scene.ToScene(o, o.LocalBounds);
            if (bounds.IsEmpty)
                continue;
            // The margin is 1% of the bounds radius but at least 0.1. For example, radius 50 gives
            // 0.5 and radius 5 gives 0.1; a hit outside the widened box skips the object.
            double margin = Math.Max(bounds.Radius * 0.01, 0.1);
            if (hit.X < bounds.Min.X - margin || hit.Y < bounds.Min.Y - margin || hit.Z < bounds.Min.Z - margin
                || hit.X > bounds.Max.X + margin || hit.Y > bounds.Max.Y + margin || hit.Z > bounds.Max.Z + margin)
                continue;
            candidates.Add(o);
        }

        // Cached surfaces whose object has left the scene are dropped before the lookup.
        _surfaces.RemoveAll(s => !_scene.Objects.Contains(s.Object));

        ProbeSurface? best = null;
        double bestDistance = double.MaxValue;
        foreach (var o in candidates)
        {
            foreach (var surface in await SurfacesOfAsync(o, cancel))
            {
                // Each distance query runs on a worker thread, with a reach of the surface
                // diagonal but at least 1. A null result means nothing within reach and is
                // ignored, and the smallest distance over all candidate surfaces wins.
                var distance = await Task.Run(() => surface.DistanceTo(hit, Math.Max(surface.Diagonal, 1)), cancel);
                if (distance is double d && d < bestDistance)
                {
                    bestDistance = d;
                    best = surface;
                }
            }
        }
        return best;
    }

    private static int HiddenKey(SceneObject o)
    {
        // Part ids are added in sorted order, so the same set of hidden parts yields the same key
        // whatever its order.
        var hash = new HashCode();
        foreach (int part in o.HiddenParts.Order())
            hash.Add(part);
        return hash.ToHashCode();
    }

    private static List<ProbeSurface> BuildSurfaces(List<(float[], uint[])> meshes, List<int> parts,
                                                    List<System.Numerics.Vector3[]> points, RigidTransform full,
                                                    HashSet<int> hiddenParts, List<FaceInfo[]>? partFaces,
                                                    CancellationToken cancel)
    {
        // Merges the shown meshes into one transformed triangle mesh and all point blocks into one
        // transformed cloud, so the result holds zero, one or two surfaces.
        var surfaces = new List<ProbeSurface>(2);
        // Meshes whose part id is hidden are left out entirely.
        var shown = Enumerable.Range(0, meshes.Count).Where(i => !hiddenParts.Contains(parts[i])).ToList();
        if (shown.Count > 0)
        {
            var vertices = new float[shown.Sum(i => meshes[i].Item1.Length)];
            var indices = new uint[shown.Sum(i => meshes[i].Item2.Length)];
            // Each merged triangle gets a global face number, but only when face info was
            // supplied.
            int[]? faceOfTriangle = partFaces == null ? null : new int[indices.Length / 3];
            var radii = new Dictionary<int, double>();
            var nextTriangle = new Dictionary<int, int>();
            var currentFace = new Dictionary<int, int>();
            var faceBase = new Dictionary<int, int>();
            int faceCount = 0;
            int vertexOffset = 0;
            int indexOffset = 0;
            foreach (int mesh in shown)
            {
                var (meshVertices, meshIndices) = meshes[mesh];
                // Vertices are flat xyz triples. vertexOffset counts vertices, so it is multiplied
                // by 3 to place this mesh's floats after those of earlier meshes.
                for (int s = 0; s + 2 < meshVertices.Length; s += 3)
                {
                    var p = full.Apply(new Vec3d(meshVertices[s], meshVertices[s + 1], meshVertices[s + 2]));
                    vertices[vertexOffset * 3 + s] = (float)p.X;
                    vertices[vertexOffset * 3 + s + 1] = (float)p.Y;
                    vertices[vertexOffset * 3 + s + 2] = (float)p.Z;
                }
                // Indices are shifted by the vertices already written. If the first mesh had 100
                // vertices, index 5 of the second mesh becomes 105.
                for (int u = 0; u < meshIndices.Length; u++)
                    indices[indexOffset + u] = meshIndices[u] + (uint)vertexOffset;

                if (faceOfTriangle != null)
                {
                    int part = parts[mesh];
                    var faces = part >= 0 && part < partFaces!.Count ? partFaces[part] : Array.Empty<FaceInfo>();
                    // On its first mesh, a part reserves a contiguous block of global face
                    // numbers. A part without face info still takes one slot, so all its triangles
                    // share a face. Faces of kind 1 with a positive radius record that radius
                    // under their global number.
                    if (!faceBase.TryGetValue(part, out int first))
                    {
                        faceBase[part] = first = faceCount;
                        faceCount += Math.Max(faces.Length, 1);
                        for (int f = 0; f < faces.Length; f++)
                            if (faces[f].Kind == 1 && faces[f].Radius > 0f)
                                radii[first + f] = faces[f].Radius;
                    }
                    // A part can span several meshes, so its triangle counter and face cursor
                    // carry over between them. The cursor advances while the next face starts at
                    // or before the current triangle. With faces starting at 0 and 4, triangles
                    // 0–3 map to first+0 and later ones to first+1.
                    int triangle = nextTriangle.GetValueOrDefault(part);
                    int face = currentFace.GetValueOrDefault(part);
                    for (int t = 0; t < meshIndices.Length / 3; t++)
                    {
                        while (face + 1 < faces.Length && triangle >= faces[face + 1].FirstTriangle)
                            face++;
                        faceOfTriangle[indexOffset / 3 + t] = first + face;
                        triangle++;
                    }
                    nextTriangle[part] = triangle;
                    currentFace[part] = face;
                }
                vertexOffset += meshVertices.Length / 3;
                indexOffset += meshIndices.Length;
            }
            // Cancellation is checked once after the copy, before the mesh surface is built.
            cancel.ThrowIfCancellationRequested();
            surfaces.Add(new MeshProbeSurface(vertices, indices, faceOfTriangle, radii, cancel));
        }

        // Counts are summed as long, and a cloud is built only when it is non-empty and fits a
        // single array.
        long total = points.Sum(p => (long)p.Length);
        if (total > 0 && total < int.MaxValue)
        {
            var cloud = new System.Numerics.Vector3[total];
            int next = 0;
            foreach (var block in points)
            {
                foreach (var point in block)
                {
                    var w = full.Apply(new Vec3d(point.X, point.Y, point.Z));
                    cloud[next++] = new System.Numerics.Vector3((float)w.X, (float)w.Y, (float)w.Z);
                }
            }
            cancel.ThrowIfCancellationRequested();
            surfaces.Add(new CloudProbeSurface(cloud, cancel));
        }
        return surfaces;
    }

    public bool HasGeometryRelation => _geometryRelation != null;

    /// <summary>
    /// Empty unless exactly two items are picked, listed in pick order.
    /// </summary>
    public string GeometryRelationTitle =>
        _geometryRelation is { } relation && _pickOrder.Count == 2
            ? $"{_pickOrder[0].Name} – {_pickOrder[1].Name}: {relation.Description}"
            : "";

    public string GeometryRelationDistance => _geometryRelation?.DistanceText ?? "";

    public string GeometryRelationAngle => _geometryRelation?.AngleText ?? "";

    public string GeometryRelationDelta => _geometryRelation?.DeltaText ?? "";

    private void OnGeometryPicked(GeometryItem item)
    {
        // A newly picked item moves to the end of the pick order. Older items beyond two are
        // unpicked silently so their callbacks do not re-enter here. Picking A, B, then C leaves B
        // and C and unpicks A.
        if (item.Picked)
        {
            _pickOrder.Remove(item);
            _pickOrder.Add(item);
            while (_pickOrder.Count > 2)
            {
                _pickOrder[0].SetPickedSilently(false);
                _pickOrder.RemoveAt(0);
            }
        }
        else
        {
            _pickOrder.Remove(item);
        }
        UpdateGeometryRelation();
    }

    private void UpdateGeometryRelation()
    {
        // A relation exists only for exactly two picks and is computed from the earlier pick to
        // the later one.
        _geometryRelation = _pickOrder.Count == 2
            ? GeometryRelation.Between(_pickOrder[0].Element, _pickOrder[1].Element)
            : null;
        OnPropertyChanged(nameof(HasGeometryRelation));
        OnPropertyChanged(nameof(GeometryRelationTitle));
        OnPropertyChanged(nameof(GeometryRelationDistance));
        OnPropertyChanged(nameof(GeometryRelationAngle));
        OnPropertyChanged(nameof(GeometryRelationDelta));
        PushFlags();
    }

    private void RemoveGeometryWithUndo(GeometryItem item)
    {
        // The index is kept so undo can reinsert at the same place, clamped to the current length
        // if the list has shrunk meanwhile.
        int index = GeometryItems.IndexOf(item);
        if (index < 0)
            return;
        bool picked = item.Picked;
        GeometryItems.RemoveAt(index);
        _pickOrder.Remove(item);
        // Unpicked silently because the pick order and relation were already updated by hand just
        // above.
        item.SetPickedSilently(false);
        OnPropertyChanged(nameof(HasGeometry));
        UpdateGeometryRelation();
        _undo.Push(new UndoStep(L.F("{0} wieder da", item.Name), () =>
        {
            GeometryItems.Insert(Math.Min(index, GeometryItems.Count), item);
            OnPropertyChanged(nameof(HasGeometry));
            // The pick state is restored through Picked rather than the silent setter.
            if (picked)
                item.Picked = true;
            PushFlags();
        }, 0, null));
        StatusText = L.F("{0} entfernt. Strg+Z holt es zurück.", item.Name);
    }

    private void ClearGeometryWithUndo()
    {
        // Items, pick order and counter are snapshotted for undo. The counter resets to 0 so
        // numbering restarts.
        var all = GeometryItems.ToList();
        var picked = _pickOrder.ToList();
        int counter = _geometryCounter;
        GeometryItems.Clear();
        _pickOrder.Clear();
        foreach (var item in all)
            item.SetPickedSilently(false);
        _geometryCounter = 0;
        // Also discards any manual probe points and preview.
        ClearProbe();
        OnPropertyChanged(nameof(HasGeometry));
        UpdateGeometryRelation();
        _undo.Push(new UndoStep(L.F("{0} Formen wieder da", all.Count), () =>
        {
            foreach (var item in all)
                GeometryItems.Add(item);
            // Taking the larger counter keeps numbers issued after clearing from being reused once
            // the old items return.
            _geometryCounter = Math.Max(_geometryCounter, counter);
            OnPropertyChanged(nameof(HasGeometry));
            foreach (var item in picked)
                item.Picked = true;
            PushFlags();
        }, 0, null));
        StatusText = L.F("{0} Formen entfernt. Strg+Z holt sie zurück.", all.Count);
    }

    private string GeometryAsText()
    {
        // Each shape gets a block of name, values, details and quality lines, followed by the
        // relation if one exists.
        var text = new StringBuilder();
        foreach (var item in GeometryItems)
        {
            text.AppendLine($"{item.Name} {item.KindText}: {item.ValuesText}");
            text.AppendLine(item.DetailsText);
            text.AppendLine(item.QualityText);
            text.AppendLine();
        }
        var relation = _geometryRelation;
        if (relation != null)
        {
            text.AppendLine(GeometryRelationTitle);
            text.AppendLine(L.F("Abstand {0}   Winkel {1}   {2}",
                                relation.DistanceText, relation.AngleText, relation.DeltaText));
        }
        return text.ToString();
    }

    private void CopyGeometry()
    {
        try
        {
            // Clipboard.SetText throws ExternalException when the clipboard cannot be opened,
            // which is reported in the status line instead.
            Clipboard.SetText(GeometryAsText());
            StatusText = L.T("Formen in die Zwischenablage kopiert.");
        }
        catch (ExternalException ex)
        {
            StatusText = L.F("Zwischenablage nicht verfügbar: {0}", ex.Message);
        }
    }

    private void RefreshGeometryTexts()
    {
        // Texts are rebuilt for every item and then for the relation, for example after formatting
        // settings change.
        foreach (var item in GeometryItems)
            item.RefreshTexts();
        UpdateGeometryRelation();
    }

    private void AppendGeometryOverlay(List<FlagLabel> labels,
                                       List<(System.Numerics.Vector3 A, System.Numerics.Vector3 B)> segments)
    {
        // Converts 0–255 channels to 0–1 floats with full opacity.
        System.Numerics.Vector4 VectorOf(Color color) =>
            new System.Numerics.Vector4(color.R / 255f, color.G / 255f, color.B / 255f, 1f);

        var lines = new List<GeometryLine>();
        var dots = new List<GeometryDot>();

        // Shapes are drawn only while the measure panel or report overlay is on. Otherwise the
        // empty lists below clear earlier lines and dots from the renderer.
        if (IsMeasurePanelOpen || _reportOverlay)
        {
            var origin = _scene.Origin ?? Vec3d.Zero;
            System.Numerics.Vector3 ToRender(Vec3d world)
            {
                // Render coordinates are world minus origin, as single precision.
                var p = world - origin;
                return new System.Numerics.Vector3((float)p.X, (float)p.Y, (float)p.Z);
            }

            foreach (var item in GeometryItems)
            {
                if (!item.Visible)
                    continue;
                var color = VectorOf(item.Color);
                foreach (var (from, to) in item.Wire)
                    lines.Add(new GeometryLine(ToRender(from), ToRender(to), color));
                // Support points appear only for picked items and never in the report overlay.
                if (!_reportOverlay && item.Picked)
                    foreach (var point in item.Points)
                        dots.Add(new GeometryDot(ToRender(point), color, Large: false));
                labels.Add(new FlagLabel(ToRender(item.Element.Center), item.Label, item.Color));
            }

            // Abstand und Winkel der beiden gewählten Formen, solange beide sichtbar sind.
            var relation = _geometryRelation;
            // The relation line and label show only while every picked item is visible.
            if (relation != null && _pickOrder.All(i => i.Visible))
            {
                segments.Add((ToRender(relation.From), ToRender(relation.To)));
                var middle = (relation.From + relation.To) * 0.5;
                // The label holds whichever of distance and angle exist. Trim removes the gap when
                // only the angle is present.
                string distance = relation.Distance.HasValue ? relation.DistanceText ?? "" : "";
                string text = distance + (relation.AngleDegrees.HasValue ? "   " + relation.AngleText : "");
                labels.Add(new FlagLabel(ToRender(middle), text.Trim(), MeasureColor));
            }

            var previewColor = new System.Numerics.Vector4(1, 1, 1, 1);
            // Probe points are stored in scene coordinates, so the origin is added back before
            // ToRender subtracts it again; they are drawn large in a fixed yellow-orange.
            foreach (var point in _probePoints)
                dots.Add(new GeometryDot(ToRender(point + origin),
                                         new System.Numerics.Vector4(1, 0.78f, 0.15f, 1), true));

            var preview = _probePreview;
            if (preview != null)
                foreach (var (from, to) in preview.Wire())
                    lines.Add(new GeometryLine(ToRender(from + origin), ToRender(to + origin), previewColor));

            AppendPlaneMeasureLines(lines, ToRender);
        }

        // Assigned on every call, so the renderer always gets the current lists.
        _renderer.GeometryLines = lines;
        _renderer.GeometryDots = dots;
    }

    /// <summary>
    /// Flattens each item into a SceneGeometry with plain component arrays, carrying over the fit
    /// quality, pick state and visibility.
    /// </summary>
    private List<SceneGeometry> DescribeGeometry() =>
        GeometryItems.Select(item =>
        {
            var e = item.Element;
            return new SceneGeometry
            {
                Kind = e.Kind,
                Center = new[] { e.Center.X, e.Center.Y, e.Center.Z },
                Axis = new[] { e.Axis.X, e.Axis.Y, e.Axis.Z },
                U = new[] { e.U.X, e.U.Y, e.U.Z },
                Radius = e.Radius,
                MinorRadius = e.MinorRadius,
                HalfU = e.HalfU,
                HalfV = e.HalfV,
                Height = e.Height,
                ArcDegrees = e.ArcDegrees,
                Rms = e.Rms,
                MaxError = e.MaxError,
                PointCount = e.PointCount,
                OfferedCount = e.OfferedCount,
                Picked = item.Picked,
                Hidden = !item.Visible,
            };
        }).ToList();
}
