/*
 * Lets the user select triangles and points of scene objects with screen-drawn shapes or clicks,
 * and records each selection change for undo. Per-object picking data is built lazily, cached in
 * _selectionData by view model and rebuilt once SelectionKey of the model no longer matches the
 * key it was built for. Viewport input gathers a path in _selectionPath; finishing it becomes a
 * ScreenMask for SelectByMaskAsync, while a click goes through SelectAtClickAsync to a remembered
 * live click that RunClickLiveAsync can recompute. Mask work runs through RunSelectionAsync, which
 * swaps in new arrays, redraws the overlay and pushes an undo step holding the replaced arrays.
 * _selectionBusy keeps these runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Export;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;
using ViewIt3D.Core.Streaming;

namespace ViewIt3D.App.ViewModels;

/// <summary>The whole application state and its commands.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    #region Selection data

    /// <summary>The cached selection data of a <c>SceneObject</c> if it is already being built or was built for its current geometry, the freshly started building otherwise.</summary>
    private Task<ObjectSelection?> SelectionDataAsync(SceneObjectViewModel vm)
    {
        // A running build is shared as it is. A finished one is reused only when it succeeded with
        // data whose Built key matches the model now; a faulted build, a null result or a stale
        // key is dropped and built again.
        if (_selectionData.TryGetValue(vm, out var entry))
        {
            if (!entry.IsCompleted)
                return entry;
            if (entry.IsCompletedSuccessfully && entry.Result is { } ready
                && ready.Built == SelectionKey(vm.Model))
                return entry;
            // Dropping also clears the overlay the old data drew, so the new build starts without
            // leftover highlighted triangles.
            DropSelectionData(vm); // built for an earlier state of the model
        }
        // The task goes into the cache before anyone awaits it, so callers asking for the same
        // object while it builds share this one build.
        var created = BuildSelectionDataAsync(vm);
        _selectionData[vm] = created;
        return created;
    }

    /// <summary>
    /// Builds the picking data of an object: its meshes and point chunks are read back from the
    /// graphics card (on the UI thread, where the renderer works), the triangle neighbourhood is
    /// built on the thread pool.
    /// </summary>
    private async Task<ObjectSelection?> BuildSelectionDataAsync(SceneObjectViewModel vm)
    {
        var model = vm.Model;
        var key = SelectionKey(model);
        // The meshes and points are read before the first await, so this happens on the calling
        // thread. Only the SelectionMesh construction moves to the thread pool.
        var chunks = _renderer.ReadMeshes(model).Select(m => (m.Positions, m.Indices)).ToList();
        List<int> parts;
        // The part list is copied under the model's lock. Entry c is read as the part of chunk c,
        // and a negative part means no part.
        lock (model.Sync) parts = model.Meshes.Select(m => m.Part).ToList();
        var points = _renderer.ReadPackedPoints(model);
        try
        {
            // Awaiting Task.Run rethrows an exception from the constructor here, so an
            // InvalidOperationException from building the mesh reaches the catch below.
            var mesh = await Task.Run(() => new SelectionMesh(chunks));
            return new ObjectSelection(vm)
            {
                Mesh = mesh,
                Chunks = [.. chunks],
                // One part index per chunk; AllowedTriangles hides the chunks of hidden parts.
                ChunkPart = [.. parts],
                Points = points,
                Built = key,
                Triangles = new bool[mesh.TriangleCount],
                PointFlags = points.Select(p => new bool[p.Length]).ToList(),
            };
        }
        catch (InvalidOperationException ex)
        {
            // A null result makes RunSelectionAsync skip the object, and SelectionDataAsync
            // rebuilds it on the next request because null fails its reuse check.
            StatusText = L.F("Selektion nicht möglich: {0}", ex.Message);
            return null;
        }
    }

    /// <summary>Removes a <c>SceneObject</c>'s selection data and clears its selection overlay.</summary>
    private void DropSelectionData(SceneObjectViewModel vm)
    {
        if (!_selectionData.Remove(vm, out var entry))
            return;
        // Only finished, non-null data can have drawn an overlay. A build still running is simply
        // forgotten in the cache without waiting for it.
        if (entry.IsCompletedSuccessfully && entry.Result is { } data)
            ClearOverlay(data);
    }

    /// <summary>Drops every selection data and refreshes the summary.</summary>
    private void ReleaseSelectionData()
    {
        // The keys are copied first because DropSelectionData removes entries from the dictionary
        // being iterated.
        foreach (var vm in _selectionData.Keys.ToList())
            DropSelectionData(vm);
        _liveOperation = LiveOperation.None;
        RefreshSelectionSummary();
    }

    // triangles of hidden parts are left out of every selection; null when none of
    // this object's triangles are hidden
    private static Func<int, bool>? AllowedTriangles(ObjectSelection data)
    {
        // ChunkStart has one entry more than there are chunks, and chunk c covers triangles
        // ChunkStart[c] up to ChunkStart[c + 1]. With ChunkStart {0, 4, 10} and chunk 1 in a
        // hidden part, triangles 4 to 9 are blocked.
        var hidden = data.Owner.Model.HiddenParts;
        if (hidden.Count == 0)
            return null;
        var blocked = new bool[data.Mesh.TriangleCount];
        var any = false;
        for (var c = 0; c < data.ChunkPart.Length; c++)
            if (data.ChunkPart[c] >= 0 && hidden.Contains(data.ChunkPart[c]))
            {
                Array.Fill(blocked, true, data.Mesh.ChunkStart[c], data.Mesh.ChunkStart[c + 1] - data.Mesh.ChunkStart[c]);
                any = true;
            }
        // Null is also returned when parts are hidden but none of them belongs to this object, so
        // callers can skip the per-triangle test entirely.
        return any ? t => !blocked[t] : null;
    }

    /// <summary>
    /// Replace returns hit itself, Add ORs it in and Remove clears the hit entries. With current
    /// [T,T,F] and hit [F,T,T], Add gives [T,T,T] and Remove gives [T,F,F]. Add and Remove always
    /// build a new array, which leaves current untouched for undo.
    /// </summary>
    private static bool[] Merge(bool[] current, bool[] hit, Combine how)
    {
        if (how == Combine.Replace)
            return hit;
        var result = new bool[current.Length];
        if (how == Combine.Add)
            for (var i = 0; i < result.Length; i++)
                result[i] = current[i] || hit[i];
        else
            for (var i = 0; i < result.Length; i++)
                result[i] = current[i] && !hit[i];
        return result;
    }

    /// <summary>Runs <paramref name="compute"/> on the thread pool for every object in scope, applies the triangle mask and point flags it returns and records one undo step for all of them. Null in a result means nothing changed there. Returns whether anything changed.</summary>
    private async Task<bool> RunSelectionAsync(string text, IReadOnlyList<SceneObjectViewModel> scope,
        Func<ObjectSelection, (bool[]? Triangles, List<bool[]>? Points)> compute, bool keepLive = false)
    {
        // A run already in progress or an empty scope returns false and leaves the live state as
        // it was.
        if (_selectionBusy || scope.Count == 0)
            return false;
        SelectionBusy = true;
        // A run that is not live forgets the live step, so a later live run cannot fold itself
        // into an older, unrelated step.
        if (!keepLive)
        {
            _liveOperation = LiveOperation.None;
            _liveStep = null;
            _liveBefore = null;
        }
        try
        {
            var before = new List<(ObjectSelection Data, bool[] Tris, List<bool[]> Pts)>();
            foreach (var vm in scope)
            {
                // Objects are handled one after another. Those whose selection data could not be
                // built are skipped.
                var entry = await SelectionDataAsync(vm);
                if (entry is not { } data)
                    continue;
                // compute runs on the thread pool. The assignments below run after the await, back
                // on the caller's context.
                var (triangles, points) = await Task.Run(() => compute(data));
                if (triangles is null && points is null)
                    continue;
                // before keeps references to the arrays being replaced, not copies, so compute has
                // to return new arrays rather than change the current ones in place.
                before.Add((data, data.Triangles, data.PointFlags));
                if (triangles is not null)
                    data.Triangles = triangles;
                if (points is not null)
                    data.PointFlags = points;
                ShowOverlay(data);
            }
            if (before.Count > 0)
            {
                var changed = before;
                // a live operation's step absorbs the new entries into what it recorded at
                // its first run and replaces itself by their combined edit under the same
                // text, so one undo turns back to where the selection stood before it
                if (keepLive && _liveStep is { } live && _liveBefore is { } merged
                    && _undo.DropLast(live))
                {
                    // Objects already recorded keep the arrays saved at the live operation's first
                    // run. Only objects touched for the first time add their state from just
                    // before this run.
                    foreach (var entry in before)
                        if (!merged.Exists(e => e.Data == entry.Data))
                            merged.Add(entry);
                    changed = merged;
                }
                // The pushed step is remembered only for live runs, so the next live run can
                // replace it.
                var step = PushSelectionUndo(text, changed);
                if (!keepLive)
                {
                    _liveStep = null;
                    _liveBefore = null;
                }
                else
                {
                    _liveStep = step;
                    _liveBefore = changed;
                }
            }
            // The summary and the viewport are refreshed even when nothing changed.
            RefreshSelectionSummary();
            _viewport.Invalidate();
            return before.Count > 0;
        }
        finally
        {
            // Busy is cleared in finally, so an exception from compute or from building the data
            // does not block later selections.
            SelectionBusy = false;
        }
    }

    private UndoStep PushSelectionUndo(string text, List<(ObjectSelection Data, bool[] Tris, List<bool[]> Pts)> before)
    {
        // The step's size counts one entry per saved flag. One object with 1000 triangles and two
        // runs of 500 points gives 2000. Each entry is summed as long.
        var bytes = before.Sum(e => (long)(e.Tris.Length + e.Pts.Sum(p => p.Length)));
        // Undo puts back the saved arrays, redraws each object's overlay and refreshes the summary
        // and the view.
        var step = new UndoStep(text, () =>
        {
            foreach (var entry in before)
            {
                entry.Data.Triangles = entry.Tris;
                entry.Data.PointFlags = entry.Pts;
                ShowOverlay(entry.Data);
            }
            RefreshSelectionSummary();
            _viewport.Invalidate();
        }, bytes);
        _undo.Push(step);
        return step;
    }

    private static void ShowOverlay(ObjectSelection data)
    {
        data.Count();
        var model = data.Owner.Model;
        var mesh = data.Mesh;
        // For each chunk, the three indices of every selected triangle are copied from the chunk's
        // index array into a compact blob. If a chunk starts at triangle 100 and triangle 102 is
        // selected, row is 6 and indices 6 to 8 are copied. A chunk with nothing selected gets
        // null, which clears its overlay.
        for (var c = 0; c < data.Chunks.Count; c++)
        {
            var from = mesh.ChunkStart[c];
            var count = mesh.ChunkStart[c + 1] - from;
            var selected = 0;
            for (var t = from; t < from + count; t++)
                if (data.Triangles[t])
                    selected++;
            if (selected == 0)
                model.SetMeshSelection(c, null);
            else
            {
                var source = data.Chunks[c].Idx;
                var blob = new uint[selected * 3];
                var j = 0;
                for (var t = from; t < from + count; t++)
                    if (data.Triangles[t])
                    {
                        var row = (t - from) * 3;
                        blob[j++] = source[row];
                        blob[j++] = source[row + 1];
                        blob[j++] = source[row + 2];
                    }
                model.SetMeshSelection(c, blob);
            }
        }
        // Selected points are copied in their original order into a blob sized by the flag count.
        // A run with none selected gets null.
        for (var r = 0; r < data.Points.Count; r++)
        {
            var flags = data.PointFlags[r];
            var source = data.Points[r];
            var count = flags.Count(f => f);
            if (count == 0)
                model.SetPointSelection(r, null);
            else
            {
                var blob = new PackedPoint[count];
                int j = 0, i = 0;
                for (; i < flags.Length; i++)
                    if (flags[i])
                        blob[j++] = source[i];
                model.SetPointSelection(r, blob);
            }
        }
    }

    /// <summary>
    /// Only the drawn overlay is cleared; the selection arrays stay as they are.
    /// </summary>
    private static void ClearOverlay(ObjectSelection data)
    {
        var model = data.Owner.Model;
        for (var c = 0; c < data.Chunks.Count; c++)
            model.SetMeshSelection(c, null);
        for (var r = 0; r < data.Points.Count; r++)
            model.SetPointSelection(r, null);
    }

    private void RefreshSelectionSummary()
    {
        // Objects with nothing selected are left out. With one object left the summary names it,
        // with several it gives their count, and with none it shows the nothing-selected text.
        var ready = ReadySelections().Where(d => d.Count() != (0, 0)).ToList();
        var triangles = ready.Sum(d => d.Count().Triangles);
        var points = ready.Sum(d => d.Count().Points);
        var parts = new List<string>();
        if (triangles > 0)
            parts.Add(L.F("{0:N0} Dreiecke", triangles));
        if (points > 0)
            parts.Add(L.F("{0:N0} Punkte", points));
        SelectionSummary = parts.Count == 0 ? L.T("Nichts gewählt")
            : ready.Count == 1 ? L.F("Gewählt: {0} in {1}", string.Join(", ", parts), ready[0].Owner.Name)
            : L.F("Gewählt: {0} in {1} Objekten", string.Join(", ", parts), ready.Count);
    }

    #endregion

    #region Selection tools

    private void OnSelectionInput(SelectionInput input)
    {
        // Input is ignored while the selection tools are closed.
        if (!_selectionToolsOpen)
            return;
        var p = new Vector2(input.X, input.Y);
        var stroked = _selectionTool is SelectionTool.FreeForm or SelectionTool.Brush;
        switch (input.Kind)
        {
            case SelectionInputKind.Down:
                _selectionDragging = true;
                _selectionDownAt = p;
                // The add or remove mode is taken only at the first press of a path, so a stroke
                // continued with ctrl keeps the mode it started with.
                if (_selectionPath.Count == 0)
                    _selectionRemove = input.Remove;
                // Rectangle is not a stroked tool, so this branch covers every non-stroked tool.
                // These start a fresh two-point path, while strokes append so a continued stroke
                // keeps growing.
                if (_selectionTool == SelectionTool.Rectangle || !stroked)
                {
                    _selectionPath.Clear();
                    _selectionPath.Add(p);
                    _selectionPath.Add(p); // the second point follows the mouse, the first stays
                }
                else
                    _selectionPath.Add(p);
                ShowSelectionPath();
                break;

            case SelectionInputKind.Move:
                if (!_selectionDragging || _selectionPath.Count == 0)
                    break;
                if (stroked)
                {
                    // A stroke point closer than 2 pixels to the last one is skipped. A move from
                    // (10,10) to (11,11) is about 1.41 pixels and adds nothing.
                    if ((p - _selectionPath[^1]).Length() >= 2)
                        _selectionPath.Add(p);
                }
                else
                    _selectionPath[^1] = p;
                ShowSelectionPath();
                break;

            case SelectionInputKind.Up:
                if (!_selectionDragging)
                    break;
                _selectionDragging = false;
                if (_selectionTool == SelectionTool.Rectangle)
                {
                    var from = _selectionPath[0];
                    var to = p;
                    CancelSelectionPath();
                    // A rectangle must span at least 3 pixels in both directions. A drag from
                    // (10,10) to (40,11) selects nothing.
                    if (Math.Abs(from.X - to.X) >= 3 && Math.Abs(from.Y - to.Y) >= 3)
                        _lastSelection = SelectByMaskAsync(ScreenMask.Rectangle(_viewport.PixelSize.Width,
                            _viewport.PixelSize.Height, from.X, from.Y, to.X, to.Y), _selectionRemove, L.T("Selektion mit Rechteck"));
                }
                else if (!stroked)
                {
                    // For click tools, a release within 5 pixels of the press counts as a click. A
                    // longer drag selects nothing.
                    var still = (p - _selectionDownAt).Length() <= 5;
                    CancelSelectionPath();
                    if (still)
                        _lastSelection = SelectAtClickAsync(input.X, input.Y, _selectionRemove);
                }
                else if (SelectionHoldForTest || !NonInteractive && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    // with ctrl held the stroke stays open and the next drag continues it
                    ShowSelectionPath();
                else
                    FinishSelectionPath();
                break;

            // Finish applies the path even while the mouse is still down.
            case SelectionInputKind.Finish:
                _selectionDragging = false;
                FinishSelectionPath();
                break;

            case SelectionInputKind.Cancel:
                CancelSelectionPath();
                break;
        }
    }

    /// <summary>Carries out a click of a click tool at the last clicked pixel of the scene; shift held removes from the selection.</summary>
    private bool HandleSelectionClick()
    {
        // Drawing tools return false here, so the caller deals with the click itself. Outside
        // interactive mode the keyboard is not read and the click always adds.
        if (!_selectionToolsOpen || FunctionsLocked
            || _selectionTool is SelectionTool.Rectangle or SelectionTool.FreeForm or SelectionTool.Brush)
            return false;
        var (x, y) = _viewport.LastClickPixel;
        _lastSelection = SelectAtClickAsync(x, y, !NonInteractive && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        return true;
    }

    private void FinishSelectionPath()
    {
        // The path, mode and tool are copied before CancelSelectionPath clears the shared state.
        var path = _selectionPath.ToList();
        var remove = _selectionRemove;
        var tool = _selectionTool;
        CancelSelectionPath();
        var (width, height) = _viewport.PixelSize;
        // A free form needs at least 3 points to make a polygon. A brush works from a single
        // point. A shorter path is dropped without a message.
        if (tool == SelectionTool.FreeForm && path.Count >= 3)
            _lastSelection = SelectByMaskAsync(ScreenMask.Polygon(width, height, path), remove, L.T("Selektion mit Freiform"));
        else if (tool == SelectionTool.Brush && path.Count >= 1)
            _lastSelection = SelectByMaskAsync(ScreenMask.Stroke(width, height, path, (float)_brushSize), remove, L.T("Selektion mit Pinsel"));
    }

    private void CancelSelectionPath()
    {
        _selectionDragging = false;
        // Returning early avoids a repaint when there is no path and no outline to remove.
        if (_selectionPath.Count == 0 && _viewport.SelectionOutline is null)
            return;
        _selectionPath.Clear();
        _viewport.SelectionOutline = null;
        _viewport.Invalidate();
    }

    private void ShowSelectionPath()
    {
        if (_selectionPath.Count == 0)
            return;
        // Click tools draw no outline, so the outline is null while their two-point path exists.
        var drawn = _selectionTool is SelectionTool.Rectangle or SelectionTool.FreeForm or SelectionTool.Brush;
        _viewport.SelectionOutline = drawn
            ? new SelectionOutline(_selectionPath.ToArray(), _selectionTool == SelectionTool.Rectangle, _selectionTool == SelectionTool.FreeForm,
                _selectionTool == SelectionTool.Brush ? (float)_brushSize : 0, _selectionRemove)
            : null;
        _viewport.Invalidate();
    }

    /// <summary>Escape discards a stroke in progress, Enter applies it, and the tools' keys work while the tools are open.</summary>
    private bool HandleSelectionKey(Key key, bool ctrl)
    {
        if (!_selectionToolsOpen)
            return false;
        switch (key)
        {
            // Escape and Enter act only while a stroke exists, and Enter also waits for the mouse
            // to be released. Keys the tools do not take return false so other handlers can use
            // them.
            case Key.Escape when _selectionPath.Count > 0:
                CancelSelectionPath();
                StatusText = L.T("Zug verworfen.");
                return true;
            case Key.Enter when _selectionPath.Count > 0 && !_selectionDragging:
                FinishSelectionPath();
                return true;
            case Key.A when ctrl:
                SelectAllCommand.Execute(null);
                return true;
            case Key.I when ctrl:
                InvertSelectionCommand.Execute(null);
                return true;
            case Key.Delete when HasSelection:
                DeleteSelectionCommand.Execute(null);
                return true;
            case Key.C when ctrl && HasSelection:
                CopySelectionCommand.Execute(null);
                return true;
            case Key.X when ctrl && HasSelection:
                CutSelectionCommand.Execute(null);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Renders a frame for the selection and captures the camera and the depth buffer a screen test needs; null when no depth image could be read.</summary>
    private ScreenTest? CaptureScreenTest(ScreenMask mask)
    {
        // A selection frame is rendered before the depth image is read. If no depth image comes
        // back, the caller gives up without selecting.
        _viewport.RenderForSelection();
        if (_viewport.ReadDepthImage() is not { } grab)
            return null;
        var (view, projection) = _viewport.ViewMatrices();
        var camera = _viewport.Camera;
        return new ScreenTest(mask, grab.Depth, grab.Width, grab.Height, view, projection,
            CurrentClipPlane(), V(camera.Eye), V(camera.Forward), camera.Perspective, _selectThrough, _selectBackface);

        // The double-precision camera vectors are narrowed to float for the screen test.
        static Vector3 V(Vec3d p) => new((float)p.X, (float)p.Y, (float)p.Z);
    }

    /// <summary>Selects what the stroke or the rectangle covers in all objects in scope, meshes and points alike. The work runs on the thread pool. A triangle counts when it faces the viewer and its centroid or any of its vertices is hit.</summary>
    private async Task SelectByMaskAsync(ScreenMask mask, bool remove, string text)
    {
        // Returning early while busy avoids capturing a frame that RunSelectionAsync would refuse
        // anyway.
        if (mask.IsEmpty || _selectionBusy)
            return;
        var scope = SelectionScope();
        if (scope.Count == 0)
        {
            StatusText = L.T("Selektion: Hier ist nichts, das sich wählen lässt.");
            return;
        }
        // The screen test and the world matrices are captured here, on the calling thread, so the
        // compute lambda on the thread pool reads only these captured values.
        var test = CaptureScreenTest(mask);
        if (test is null)
            return;
        var worlds = scope.ToDictionary(vm => vm, vm => _scene.WorldMatrix(vm.Model));
        var how = remove ? Combine.Remove : Combine.Add;
        await RunSelectionAsync(text, scope, data =>
        {
            var world = worlds[data.Owner];
            var mesh = data.Mesh;
            bool[]? triangles = null;
            if (mesh.TriangleCount > 0)
            {
                var allowed = AllowedTriangles(data);
                var hit = new bool[mesh.TriangleCount];
                // any is written from many threads but only ever set to 1, and it is read after
                // Parallel.For has finished.
                int any = 0;
                Parallel.For(0, hit.Length, t =>
                {
                    // Triangles of hidden parts and those failing the facing test are never hit.
                    if (allowed is not null && !allowed(t))
                        return;
                    var centroid = Vector3.Transform(mesh.Centroids[t], world);
                    if (!test.Facing(centroid, Vector3.TransformNormal(mesh.Normals[t], world)))
                        return;
                    var (a, b, c) = mesh.Triangle(t);
                    // A triangle counts when its centroid or any of its three vertices, moved into
                    // world space, falls inside the mask.
                    if (test.Hit(centroid) || test.Hit(Vector3.Transform(mesh.Positions[a], world))
                        || test.Hit(Vector3.Transform(mesh.Positions[b], world))
                        || test.Hit(Vector3.Transform(mesh.Positions[c], world)))
                    {
                        hit[t] = true;
                        any = 1;
                    }
                });
                // Without a hit the triangle result stays null, which leaves the object's triangle
                // selection as it was.
                if (any != 0)
                    triangles = Merge(data.Triangles, hit, how);
            }
            List<bool[]>? points = null;
            for (var run = 0; run < data.Points.Count; run++)
            {
                var source = data.Points[run];
                var hit = new bool[source.Length];
                int any = 0;
                Parallel.For(0, hit.Length, i =>
                {
                    if (!test.Hit(Vector3.Transform(new Vector3(source[i].X, source[i].Y, source[i].Z), world)))
                        return;
                    hit[i] = true;
                    any = 1;
                });
                if (any != 0)
                    (points ??= [.. data.PointFlags])[run] = Merge(data.PointFlags[run], hit, how);
            }
            return (triangles, points);
        });
    }

    /// <summary>Finds the triangle nearest to the clicked scene point among the shown meshes, on the thread pool, and runs the current click tool from it.</summary>
    private async Task SelectAtClickAsync(int x, int y, bool remove)
    {
        if (_selectionBusy)
            return;
        if (_viewport.PickScene(x, y, 3) is not { } hit)
        {
            StatusText = L.T("Selektion: kein Dreieck getroffen, bitte auf ein Netz klicken.");
            return;
        }
        // The tool is captured before the awaits, so switching tools during the search does not
        // change what this click does.
        var tool = _selectionTool;
        var point = new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z);
        SelectionBusy = true;
        (ObjectSelection Data, int Triangle, float DistanceSquared)? best = null;
        try
        {
            // The clicked scene point is moved into each object's local space with the inverse
            // world matrix. Objects whose matrix cannot be inverted are skipped.
            foreach (var vm in SelectionScope().Where(o => o.Model.HasMeshes))
                if (await SelectionDataAsync(vm) is { } data && data.Mesh is { } mesh
                    && mesh.TriangleCount > 0
                    && Matrix4x4.Invert(_scene.WorldMatrix(vm.Model), out var inverse))
                {
                    var local = Vector3.Transform(point, inverse);
                    var allowed = AllowedTriangles(data);
                    var triangle = await Task.Run(() => data.Mesh.Nearest(local, allowed));
                    if (triangle >= 0)
                    {
                        var (a, b, c) = data.Mesh.Triangle(triangle);
                        var distance = SelectionMesh.DistanceSquared(local,
                            data.Mesh.Positions[a], data.Mesh.Positions[b], data.Mesh.Positions[c]);
                        // Across objects, the triangle with the smallest squared distance wins.
                        // Distances of 0.04 and 0.01 pick the second.
                        if (best is null || distance < best.Value.DistanceSquared)
                            best = (data, triangle, distance);
                    }
                }
        }
        finally
        {
            // Busy is cleared before the click is applied below.
            SelectionBusy = false;
        }
        if (best is { } found)
        {
            var how = remove ? Combine.Remove : Combine.Add;
            var name = tool switch
            {
                SelectionTool.Connect => L.T("Selektion: zusammenhängend"),
                SelectionTool.SuddenChange => L.T("Selektion: bis zum Knick"),
                SelectionTool.SimilarCurvature => L.T("Selektion: ähnliche Krümmung"),
                SelectionTool.SimilarNormal => L.T("Selektion: ähnliche Normale"),
                _ => L.T("Selektion: einzelnes Dreieck"),
            };
            // The click's object, triangle, tool, mode and undo text are remembered, so
            // RunClickLiveAsync can recompute it when the tolerances change.
            _liveClick = (found.Data, found.Triangle, tool, how, name);
            await RunClickLiveAsync(fresh: true);
        }
        else
            StatusText = L.T("Selektion: Diese Werkzeuge brauchen ein Dreiecksnetz. Für Punktwolken gibt es Rechteck, Freiform und Pinsel.");
    }

    /// <summary>Recomputes the last click's selection with the current tolerances. A no-op when there was no click.</summary>
    private Task RunClickLiveAsync(bool fresh)
    {
        if (_liveClick is not { } click)
            return Task.CompletedTask;
        return RunLiveAsync(LiveOperation.Click, click.Name, new[] { click.Data.Owner }, data =>
        {
            // If the owner's selection data was rebuilt since the click, the stored triangle index
            // does not belong to it, so an all-false mask is returned.
            if (data != click.Data)
                return new bool[data.Mesh.TriangleCount];
            var allowed = AllowedTriangles(data);
            // Angle-based tools use SelectionToleranceAngle. Curvature uses the percent tolerance
            // as a fraction, so 25 becomes 0.25.
            var tolerance = SelectionToleranceAngle;
            var fraction = _selectionTolerance / 100d;
            return click.Tool switch
            {
                SelectionTool.Connect => data.Mesh.Connected(click.Triangle, allowed),
                SelectionTool.SuddenChange => data.Mesh.UntilSuddenChange(click.Triangle, tolerance, allowed),
                SelectionTool.SimilarCurvature => data.Mesh.SimilarCurvature(click.Triangle, fraction, allowed),
                SelectionTool.SimilarNormal => data.Mesh.SimilarNormal(click.Triangle, tolerance, allowed),
                _ => Single(data.Mesh.TriangleCount, click.Triangle),
            };
        }, click.How, fresh);
    }

    /// <summary>
    /// An index outside the mesh gives a mask with nothing selected.
    /// </summary>
    private static bool[] Single(int count, int index)
    {
        var tris = new bool[count];
        if (index >= 0 && index < count)
            tris[index] = true;
        return tris;
    }

#endregion
}
