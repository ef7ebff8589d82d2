/*
 * Implements the selection commands of the main view model: select all, clear, invert, grow and
 * shrink, boundary, isolated islands, high curvature and selection inside another object's part
 * boxes, plus the command entries for copy, cut, delete and paste. Most operations hand
 * RunSelectionAsync a list of scene objects and a per-object function returning new triangle flags
 * and, optionally, point flags. The commands are disabled while _selectionBusy is set. Live
 * operations (islands, curvature) store each object's selection from when the operation began in
 * _liveBase and recompute from that baseline, so changing a parameter replaces the previous result
 * instead of adding to it.
 */
using System.Buffers;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Export;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Streaming;
using Wpf.Ui.Controls;

namespace ViewIt3D.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        // ------------------------------------------------------ Selektions-Suite

        public ICommand SelectAllCommand => _selectAll ??= new RelayCommand(async () => await SelectAllAsync(), () => !_selectionBusy);
        /// <summary>
        /// Commands are created once on first access and cached in their backing fields; the
        /// CanExecute lambdas read _selectionBusy and HasSelection each time WPF requeries.
        /// </summary>
        public ICommand ClearSelectionCommand => _clearSelection ??= new RelayCommand(() => ClearSelection(true), () => HasSelection && !_selectionBusy);
        public ICommand InvertSelectionCommand => _invertSelection ??= new RelayCommand(async () => await InvertSelectionAsync(), () => !_selectionBusy);
        public ICommand GrowSelectionCommand => _growSelection ??= new RelayCommand(async () => await GrowSelectionAsync(true), () => HasSelection && !_selectionBusy);
        public ICommand ShrinkSelectionCommand => _shrinkSelection ??= new RelayCommand(async () => await GrowSelectionAsync(false), () => HasSelection && !_selectionBusy);
        public ICommand SelectBoundaryCommand => _selectBoundary ??= new RelayCommand(async () => await SelectBoundaryAsync(), () => !_selectionBusy);

        // Isolierte Inseln und stark gekrümmte Bereiche nehmen die Stufen live mit:
        // der Steller dreht, die Selektion folgt.
        public ICommand SelectIsolatedCommand => _selectIsolated ??= new RelayCommand(async () =>
        {
            ShowParameter(ViewIt3D.App.ViewModels.SelectionParameter.Isolated);
            // The command path passes fresh: true, so a click always starts a new baseline, while
            // SelectIsolatedAsync with fresh: false continues the running one.
            await RunLiveAsync(LiveOperation.Isolated, L.T("Isolierte Inseln selektiert"), MeshScope(),
                data => data.Mesh.IsolatedPatches(_isolatedPercent), fresh: true);
        }, () => !_selectionBusy);
        public ICommand SelectCurvatureCommand => _selectCurvature ??= new RelayCommand(async () =>
        {
            ShowParameter(ViewIt3D.App.ViewModels.SelectionParameter.Curvature);
            await RunLiveAsync(LiveOperation.Curvature, L.T("Stark gekrümmte Bereiche selektiert"), MeshScope(),
                data => data.Mesh.HighCurvature(_curvatureRadius, AllowedTriangles(data)), fresh: true);
        }, () => !_selectionBusy);

    public ICommand SelectInBoxesCommand =>
            _selectInBoxes ??= new RelayCommand(async () =>
            {
                ShowParameter(ViewIt3D.App.ViewModels.SelectionParameter.Boxes);
                // Without a box source there is nothing to test against, so only a status hint is
                // shown.
                if (SelectionBoxSource == null)
                {
                    StatusText = L.T("Selektion: Erst das Objekt wählen, dessen Quader gelten sollen.");
                    return;
                }
                await SelectInBoxesAsync();
            }, () => !_selectionBusy);

        internal async Task SelectAllAsync()
        {
            await RunSelectionAsync(L.T("Alles selektiert"), SelectionScope(), data =>
            {
                // AllowedTriangles may return null, meaning every triangle is allowed.
                var allowed = AllowedTriangles(data);
                bool[] triangles = new bool[data.Mesh.TriangleCount];
                for (int i = 0; i < triangles.Length; i++) triangles[i] = allowed == null || allowed(i);
                // Every point of every point set is selected; the allowed filter applies to
                // triangles only.
                return (triangles, data.Points.Select(p => Enumerable.Repeat(true, p.Length).ToArray()).ToList());
            });
        }

        internal async Task InvertSelectionAsync()
        {
            await RunSelectionAsync(L.T("Selektion umgekehrt"), SelectionScope(), data =>
            {
                var allowed = AllowedTriangles(data);
                bool[] triangles = new bool[data.Triangles.Length];
                // A triangle ends up selected only if it was unselected before and is allowed, so
                // disallowed triangles are dropped rather than flipped on.
                for (int i = 0; i < triangles.Length; i++) triangles[i] = !data.Triangles[i] && (allowed == null || allowed(i));
                // Point flags are negated one by one, with no allowed filter.
                return (triangles, data.PointFlags.Select(f => Array.ConvertAll(f, s => !s)).ToList());
            });
        }

        internal async Task GrowSelectionAsync(bool grow)
        {
            // Only objects that already have selected triangles are processed; growing respects
            // the allowed triangles, shrinking does not take them.
            await RunSelectionAsync(grow ? L.T("Selektion vergrößert") : L.T("Selektion verkleinert"), ReadySelections().Where(s => s.SelectedTriangles > 0).Select(s => s.Owner).ToList(), data =>
                (grow ? data.Mesh.Grow(data.Triangles, AllowedTriangles(data)) : data.Mesh.Shrink(data.Triangles), null));
        }

        internal async Task SelectBoundaryAsync()
        {
            // The boundary result is merged into the existing selection with Combine.Add rather
            // than replacing it.
            await RunSelectionAsync(L.T("Randdreiecke selektiert"), SelectionScope().Where(o => o.Model.HasMeshes).ToList(),
                data => (Merge(data.Triangles, data.Mesh.Boundary(AllowedTriangles(data)), Combine.Add), null));
        }

        internal async Task SelectIsolatedAsync()
        {
            await RunLiveAsync(LiveOperation.Isolated, L.T("Isolierte Inseln selektiert"), MeshScope(),
                data => data.Mesh.IsolatedPatches(_isolatedPercent), fresh: false);
        }

        internal async Task SelectCurvatureAsync()
        {
            await RunLiveAsync(LiveOperation.Curvature, L.T("Stark gekrümmte Bereiche selektiert"), MeshScope(),
                data => data.Mesh.HighCurvature(_curvatureRadius, AllowedTriangles(data)), fresh: false);
        }

        /// <summary>
        /// Live operations work on triangles, so objects without meshes are left out.
        /// </summary>
        private List<SceneObjectViewModel> MeshScope()
        {
            return SelectionScope().Where(o => o.Model.HasMeshes).ToList();
        }

        /// <summary>
        /// For a given operation, hits computes the raw result for one object and how merges it
        /// into that object's baseline selection.
        /// </summary>
        private async Task RunLiveAsync(LiveOperation operation, string text,
            IReadOnlyList<SceneObjectViewModel> scope, Func<ObjectSelection, bool[]> hits,
            Combine how = Combine.Add, bool fresh = false)
        {
            // A request arriving while busy is not queued per call: it only sets _livePending, and
            // only when it continues the same operation, so several parameter changes during one
            // run lead to a single rerun with the latest values.
            if (_selectionBusy)
            {
                if (!fresh && _liveOperation == operation) _livePending = true;
                return;
            }
            // A fresh start or a switch to another operation discards the old baseline and the
            // _liveStep and _liveBefore state, so the new result starts from the selection as it
            // is now.
            if (fresh || _liveOperation != operation)
            {
                _liveBase = new Dictionary<ObjectSelection, bool[]>();
                _liveStep = null;
                _liveBefore = null;
            }
            // The dictionary is captured locally so the callback keeps using this run's baseline
            // even if _liveBase is replaced meanwhile.
            var baseline = _liveBase;
            _liveOperation = operation;
            await RunSelectionAsync(text, scope, data =>
            {
                bool[] from;
                // The lock guards the shared dictionary in case the callback runs for several
                // objects at once.
                lock (baseline)
                {
                    // The first time an object is seen in this live operation its current
                    // triangles become its baseline; later reruns reuse that array, so e.g.
                    // raising the island percentage from 5 to 10 merges with the original
                    // selection, not with the 5 % result.
                    if (!baseline.TryGetValue(data, out from))
                        baseline[data] = from = data.Triangles;
                }
                return (Merge(from, hits(data), how), null);
            }, keepLive: true);
            // After the run finishes, one pending request is replayed through RerunLiveAsync,
            // which reads the current parameter fields.
            if (_livePending)
            {
                _livePending = false;
                await RerunLiveAsync();
            }
        }

        /// <summary>
        /// Dispatches on the stored operation; LiveOperation.None and any other value do nothing.
        /// </summary>
        private Task RerunLiveAsync() => _liveOperation switch
        {
            LiveOperation.Isolated => SelectIsolatedAsync(),
            LiveOperation.Curvature => SelectCurvatureAsync(),
            LiveOperation.Click => RunClickLiveAsync(false),
            _ => Task.CompletedTask,
        };

        private void ClearSelection(bool undo = false)
        {
            var affected = ReadySelections().Where(s => s.Any).ToList();
            if (affected.Count == 0) return;
            // The old arrays are kept as the undo snapshot; they stay intact because the loop
            // assigns new arrays instead of clearing them in place.
            var before = affected.Select(s => (sel: s, before: s.Triangles, points: s.PointFlags)).ToList();
            foreach (var s in affected)
            {
                s.Triangles = new bool[s.Triangles.Length];
                s.PointFlags = s.PointFlags.Select(f => new bool[f.Length]).ToList();
                ShowOverlay(s);
            }
            // Resetting the live operation makes the next live call build a new baseline from the
            // now empty selection.
            _liveOperation = LiveOperation.None;
            // Undo is recorded only when requested; the clear command passes true.
            if (undo) PushSelectionUndo(L.T("Selektion aufgehoben"), before.Select(t => (t.sel, t.before, t.points)).ToList());
            RefreshSelectionSummary();
            _viewport.Invalidate();
        }

        public IReadOnlyList<SceneObjectViewModel> SelectionBoxSources
        {
            get
            {
                // Objects still loading, without meshes or with a stream are excluded; sorting
                // descending on the PartsAreBoxes test puts those models first because true sorts
                // above false.
                return [.. Objects
                    .Where(o => !o.IsLoading && o.Model.HasMeshes && o.Model.Stream == null)
                    .OrderByDescending(o => o.Model.Info is { PartsAreBoxes: true })];
            }
        }

        public SceneObjectViewModel? SelectionBoxSource
        {
            get
            {
                // A stored choice counts only while the object is still in the scene; otherwise
                // the first source whose parts are boxes is returned, or null if there is none.
                if (_selectionBoxSource != null && Objects.Contains(_selectionBoxSource))
                    return _selectionBoxSource;
                // sonst das erste aus einem CAD-Modell — die sind die Bauteile.
                return SelectionBoxSources.FirstOrDefault(o => o.Model.Info is { PartsAreBoxes: true });
            }
            set
            {
                // Asks WPF to re-evaluate CanExecute of all commands when the source changes.
                if (SetProperty(ref _selectionBoxSource, value))
                    CommandManager.InvalidateRequerySuggested();
            }
        }

        internal async Task SelectInBoxesAsync()
        {
            var source = SelectionBoxSource;
            if (source == null || _selectionBusy) return;
            SceneObject model = source.Model;
            var geometry = _renderer.ReadMeshes(model);
            int[] parts;
            // Part numbers are read under the model lock and matched to the renderer's meshes by
            // index.
            lock (model.Sync) parts = model.Meshes.Select(m => m.Part).ToArray();

            // je Bauteil das zusammengesetzte Maß in Weltkoordinaten
            var boxes = new Dictionary<int, (Vector3 min, Vector3 max)>();
            for (int i = 0; i < geometry.Count; i++)
            {
                // Meshes of hidden parts are skipped; part numbers below zero are never treated as
                // hidden and all share one box.
                if (parts[i] >= 0 && model.HiddenParts.Contains(parts[i])) continue;
                var (v, _) = geometry[i];
                if (v.Length < 3) continue;
                // Starting with min at float.MaxValue and max at float.MinValue lets the first
                // vertex set both corners.
                var box = boxes.GetValueOrDefault(parts[i],
                    (min: new Vector3(float.MaxValue), max: new Vector3(float.MinValue)));
                // Vertices are packed as x, y, z floats, so the loop reads them in triples.
                for (int j = 0; j + 2 < v.Length; j += 3)
                {
                    var p = new Vector3(v[j], v[j + 1], v[j + 2]);
                    box = (Vector3.Min(box.min, p), Vector3.Max(box.max, p));
                }
                boxes[parts[i]] = box;
            }
            // If every part was hidden or empty, no box remains and the command stops with a
            // message.
            if (boxes.Count == 0)
            {
                StatusText = L.F("Selektion: {0} hat keine sichtbaren Quader.", source.Name);
                return;
            }

            var list = boxes.Values.ToArray();

            // When nothing is in the selection scope, all scene objects are used instead, which
            // can include the source itself.
            var targets = SelectionScope().Where(vm => vm != null).ToList();
            // gibt es außer den Quadern nichts Sichtbares, wird das Objekt selbst genommen
            if (targets.Count == 0)
                targets = Objects.Where(vm => vm != null).ToList();
            if (targets.Count == 0)
            {
                StatusText = L.T("Selektion: Außer den Quadern ist nichts sichtbar, das sich wählen lässt.");
                return;
            }
            // If the source's world matrix cannot be inverted, the command stops without a
            // message.
            if (!Matrix4x4.Invert(_scene.WorldMatrix(model), out var toSource)) return;
            // With System.Numerics row vectors, target world times inverse source world maps a
            // target's local points into the source's frame, where the boxes were built.
            var transforms = targets.ToDictionary(vm => vm!, vm => _scene.WorldMatrix(vm!.Model) * toSource);

            if (await RunSelectionAsync(L.F("Selektion in den Quadern von {0}", source.Name), targets, data =>
            {
                var m = transforms[data.Owner];
                var triangles = new bool[data.Triangles.Length];
                // Triangles are tested in parallel; a triangle is selected when it touches at
                // least one box.
                Parallel.For(0, data.Mesh.TriangleCount, () => new List<int>(64), (i, _, box) =>
                {
                    var (ia, ib, ic) = data.Mesh.Triangle(i);
                    Vector3 a = Vector3.Transform(data.Mesh.Positions[ia], m), b = Vector3.Transform(data.Mesh.Positions[ib], m),
                        c = Vector3.Transform(data.Mesh.Positions[ic], m);
                    bool hit = false;
                    foreach ((Vector3 min, Vector3 max) in list)
                        if (TriangleTouchesBox(a, b, c, min, max)) { hit = true; break; }
                    // Writes to the shared flag array are taken under a lock on the selection
                    // object.
                    if (hit) { lock (data) triangles[i] = true; }
                    return box;
                }, _ => { });
                return (triangles, null);
            }))
            {
                // The status line is updated only when RunSelectionAsync reports success and then
                // names how many boxes were used.
                StatusText = L.F("{0} ({1} Quader). {2}", L.F("Selektion in den Quadern von {0}", source.Name), list.Length, SelectionSummary);
            }
        }

        /// <summary>
        /// Collects the vertices of selected triangles and all selected points of every ready
        /// selection as world positions.
        /// </summary>
        internal List<Vec3d> SelectedWorldPoints(int max = 200000)
        {
            Vec3d origin = _scene.Origin ?? Vec3d.Zero;
            var all = new List<Vec3d>();
            foreach (var data in ReadySelections().Where(s => s.Any))
            {
                Matrix4x4 world = _scene.WorldMatrix(data.Owner.Model);
                if (data.SelectedTriangles > 0)
                    foreach (var v in data.Mesh.SelectedVertices(data.Triangles))
                        add(v);
                for (int i = 0; i < data.Points.Count; i++)
                {
                    var f = data.PointFlags[i]; var p = data.Points[i];
                    for (int j = 0; j < f.Length; j++) if (f[j]) add(new Vector3(p[j].X, p[j].Y, p[j].Z));
                }

                // The transform runs in float into scene coordinates; the scene origin is then added
                // in double (world = scene + origin). Without an origin, zero is used.
                void add(Vector3 v) { all.Add(Vec((Vector3.Transform(v, world))) + origin); }
            }
            // Above max the list is thinned evenly: with 500000 points and max 200000 the step is
            // 2.5 and indices 0, 2, 5, 7, 10 and so on are kept, always including the first point.
            if (all.Count <= max) return all;
            var keep = new List<Vec3d>(max);
            double step = (double)all.Count / max;
            for (int i = 0; i < max; i++) keep.Add(all[(int)(i * step)]);
            return keep;
        }

        public ICommand DeleteSelectionCommand =>
            _deleteSelection ??= new RelayCommand(() => DeleteSelection(false), () => HasSelection && !_selectionBusy, false);

        public ICommand CopySelectionCommand =>
            _copySelection ??= new RelayCommand(async () => await CopySelectionAsync(), () => HasSelection && !_selectionBusy);

        /// <summary>
        /// Cutting deletes only after the copy reports success.
        /// </summary>
        public ICommand CutSelectionCommand =>
            _cutSelection ??= new RelayCommand(async () => { if (await CopySelectionAsync()) DeleteSelection(true); }, () => HasSelection && !_selectionBusy, false);

        /// <summary>
        /// Pasting is enabled as soon as the clip list holds an entry, independent of the current
        /// selection.
        /// </summary>
        public ICommand PasteSelectionCommand =>
            _pasteSelection ??= new RelayCommand(() => PasteSelection(), () => _selectionClip.Count > 0, false);

        // ------------------------------------------------------ Zwischenablage

        private static string ClipFolder => NonInteractive
            ? Path.Combine(Path.GetTempPath(), "ViewIt3D-Test", "Ausschnitte")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ViewIt3D", "Ausschnitte");

        // Worauf sich das Löschen nicht anwenden lässt — Punkte, deren Richtungen
        // pro Punkt gespeichert sind. Eine CAD-Datei bleibt, wie sie ist.
        private static string? DeleteBlocked(ObjectSelection data)
        {
            var vm = data.Owner;
            // Returns a message when deletion is refused, or null when it may proceed; models with
            // part faces refuse triangle deletion.
            if (data.SelectedTriangles > 0)
            {
                if (vm.Model.Info is { } info && info.PartFaces is { Count: > 0 })
                    return L.F("{0} ist ein CAD-Modell und bleibt, wie es ist. Bauteile entfernt man in der Teileliste.", vm.Name);
            }
            // Points are refused only when the model stores per-point directions; because
            // triangles are checked first, the CAD message wins when both apply.
            if (data.SelectedPoints > 0 && vm.Model.HasDirections)
                return L.F("{0} hat Richtungen je Punkt; Punkte lassen sich dort nicht einzeln löschen.", vm.Name);
            return null;
        }
    }
}
