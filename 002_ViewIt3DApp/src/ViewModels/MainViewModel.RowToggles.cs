/*
 * Part of the main view model that covers the row menu commands (visibility, transparency,
 * details, colour, closing), the state and parameters of the surface-selection tools, and a
 * round-trip check of the scene file. Each row command resolves its targets through MenuTargets
 * and applies one computed value to all of them, so a group and its members end up alike.
 * Selection state reaches the viewport through delegates and an event installed once by
 * HookSelection. Parameter setters round and clamp their input and rerun a live operation of the
 * matching kind. Selection results are cached per object as tasks, and a result only counts once
 * its task has completed and its owner is still listed.
 */
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// The program itself: the object list, its visibility and the deviation pipeline.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Internal: the scene-saving test drives the private open path to prove that it pays attention.</summary>
    internal async Task<string> SceneRealForTestAsync(string stem)
    {
        // Collects one line per measurement or check; the finished text is the method's result.
        var report = new System.Text.StringBuilder();

        // Own colours and hidden parts have to survive a round trip; every third part is hidden.
        foreach (var obj in Objects.Where(o => o.HasParts))
        {
            // Every third part index is hidden, counting from zero: with 7 parts, indices 0, 3 and
            // 6 are hidden.
            obj.ToggleAutoColors();
            obj.SetPartsVisible(Enumerable.Range(0, obj.Parts.Count).Where(i => i % 3 == 0), false);
        }

        // Objects[^1] requires at least one object in the list.
        var newest = Objects[^1];
        // The newest object is moved only when there are several objects and no deviation result
        // exists. It is moved by 20 % of its width, 10 % of its depth and its full height; a
        // bounds size of (100, 50, 20) gives a shift of (20, 5, 20).
        if (Objects.Count > 1 && !_deviationService.HasResult)
        {
            var s = newest.Model.LocalBounds.Size;
            newest.Model.Pose = RigidTransform.Translation(new Vec3d(s.X * 0.2, s.Y * 0.1, s.Z))
                .After(newest.Model.Pose);
            // BasePose receives the moved pose too, so both hold the same value when the scene is
            // written.
            newest.Model.BasePose = newest.Model.Pose;
        }
        var camera = _viewport.Camera;
        // The camera orbits around the point at focus distance in front of the eye, and the
        // viewport is flagged as user-moved and redrawn before waiting up to 30 s for full detail,
        // so the screenshot shows the fully refined image.
        camera.Orbit(0.5, 0.2, camera.Eye + camera.Forward * camera.FocusDistance);
        _viewport.UserMovedCamera = true;
        _viewport.Invalidate();
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(30));
        _viewport.SaveScreenshot(stem + "_echt_vorher.png");

        var scenePath = stem + "_echt.vit3d";
        report.AppendLine($"Darstellung vorher: {_viewport.Settings}");
        report.AppendLine($"Objekte vorher: {string.Join(" | ", Objects.Select(o => $"{o.Format} {o.Model.TriangleCount} {o.Model.PointCount} Höhe {o.Model.ColorByHeight} eigen {o.Model.UseOwnColor}"))}");
        // The deviation flag and the statistics are captured before opening, because opening the
        // scene replaces _stats.
        var computed = _deviationService.HasResult;
        var stats = _stats;
        WriteSceneFile(scenePath);
        report.AppendLine($"Szenendatei {new FileInfo(scenePath).Length:N0} Byte, {Objects.Count} Objekte, {Objects.Sum(o => o.Model.HiddenParts.Count)} Teile aus, Ursprung {_scene.Origin}");
        // Per-object counts are kept in list order and compared with SequenceEqual after
        // reopening, so a changed order or count fails the check.
        var hidden = Objects.Select(o => o.Model.HiddenParts.Count).ToArray();
        var colors = Objects.Select(o => o.Model.PartColors.Count).ToArray();

        var timer = System.Diagnostics.Stopwatch.StartNew();
        var message = await OpenSceneAsync(scenePath);
        report.AppendLine($"Geöffnet in {timer.Elapsed.TotalSeconds:0.0} s");
        report.AppendLine($"Darstellung danach: {_viewport.Settings}");
        report.AppendLine($"Objekte danach: {string.Join(" | ", Objects.Select(o => $"{o.Format} {o.Model.TriangleCount} {o.Model.PointCount} Höhe {o.Model.ColorByHeight} eigen {o.Model.UseOwnColor}"))}");
        // An empty message from OpenSceneAsync means the open produced no hints.
        Air($"keine Hinweise: „{message}“", message.Length == 0);
        Air("Teile aus", Objects.Select(o => o.Model.HiddenParts.Count).SequenceEqual(hidden));
        Air("Teilefarben", Objects.Select(o => o.Model.PartColors.Count).SequenceEqual(colors));
        // These checks run only when a deviation existed before saving: it must be recomputed, and
        // its RMS must match within 1e-6 with the same Valid flag.
        if (computed)
        {
            Air("Abweichung neu berechnet", _deviationService.HasResult);
            Air($"gleiche Kennzahlen: RMS {stats?.Rms} / {_stats?.Rms}",
                stats is not null && _stats is not null && Math.Abs(stats.Rms - _stats.Rms) < 1e-6 && stats.Valid == _stats.Valid);
        }
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(30));
        _viewport.SaveScreenshot(stem + "_echt_nachher.png");
        // The before and after images must not differ in any pixel beyond the tolerance of
        // DifferentPixels.
        var different = DifferentPixels(stem + "_echt_vorher.png", stem + "_echt_nachher.png");
        Air($"Bild gleich: {different} abweichende Bildpunkte", different == 0);

        // The same scene with the object list in reverse order, so object 0 becomes the last one.
        if (Objects.Count > 1)
        {
            // The written file is read back, its object list reversed and the deviation indices
            // mirrored as last − index. With 3 objects, reference 0 becomes 2 and measured 2
            // becomes 0; a null index stays null.
            var reversed = Core.Services.SceneFile.Read(scenePath);
            var last = reversed.Objects.Count - 1;
            reversed.Objects.Reverse();
            reversed.Deviation.Reference = reversed.Deviation.Reference is { } ri ? last - ri : null;
            reversed.Deviation.Measured = reversed.Deviation.Measured is { } mi ? last - mi : null;
            var backwards = stem + "_echt_umgekehrt.vit3d";
            Core.Services.SceneFile.Write(backwards, reversed);
            // The origin before opening is logged beside the new one, and the pixel difference of
            // the reversed scene is reported without being judged ok or wrong.
            var originBefore = _scene.Origin;
            message = await OpenSceneAsync(backwards);
            Air($"umgekehrt: keine Hinweise: „{message}“", message.Length == 0);
            report.AppendLine($"Ursprung vorher {originBefore}, jetzt {_scene.Origin}");
            await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(30));
            _viewport.SaveScreenshot(stem + "_echt_umgekehrt.png");
            var back = DifferentPixels(stem + "_echt_vorher.png", stem + "_echt_umgekehrt.png");
            report.AppendLine($"Umgekehrte Reihenfolge: {back} abweichende Bildpunkte");
        }
        return report.ToString();

        // Appends a line marked as passed or failed, depending on ok, to the shared report.
        void Air(string what, bool ok)
        {
            report.AppendLine((ok ? "   ok " : "!! falsch ") + what);
        }
    }

    /// <summary>
    /// Counts pixels whose blue, green or red bytes differ by more than 2; the fourth byte of each
    /// 4-byte pixel is not compared. Buffers of different length give int.MaxValue.
    /// </summary>
    private static int DifferentPixels(string pathA, string pathB)
    {
        var a = LoadBgraPixels(pathA, out _, out var heightA);
        var b = LoadBgraPixels(pathB, out _, out var heightB);
        if (a.Length != b.Length)
            return int.MaxValue;
        var different = 0;
        for (var i = 0; i < a.Length; i += 4)
        {
            if (Math.Abs(a[i] - b[i]) > 2 || Math.Abs(a[i + 1] - b[i + 1]) > 2 || Math.Abs(a[i + 2] - b[i + 2]) > 2)
                different++;
        }
        return different;
    }

    /// <summary>
    /// The new state is the negation of the clicked item's own state, and it is applied to every
    /// menu target, so mixed members all end with the same value instead of each flipping.
    /// </summary>
    public ICommand ToggleVisibleCommand => _toggleVisibleCommand ??= new RelayCommand(p =>
    {
        // Any parameter that is not an IVisibilityItem is ignored.
        if (p is not IVisibilityItem item) return;
        var visible = !item.Visible;
        foreach (var target in MenuTargets(p))
            target.Visible = visible;
    });

    public ICommand ToggleTransparentCommand => _toggleTransparentCommand ??= new RelayCommand(p =>
    {
        bool next;
        // A single object flips its own flag. For a group, the result is false only when every
        // member that can be transparent already is; with no such member AllTransparent is false,
        // so next is true but no member receives it.
        if (p is SceneObjectViewModel target)
            next = !target.Transparent;
        else if (p is ISceneContainer group)
            next = !AllTransparent(group.Members);
        else
            return;

        // Members that cannot be transparent are left out.
        foreach (var member in MenuTargets(p).Where(o => o.CanBeTransparent))
            member.Transparent = next;
    });

    public ICommand ToggleDetailsCommand => _toggleDetailsCommand ??= new RelayCommand(p =>
    {
        bool next;
        if (p is SceneObjectViewModel target)
            next = !target.IsExpanded;
        else if (p is ISceneContainer group)
        {
            next = !AllExpanded(group.Members);
            // Opening the members also opens the group row, while closing them leaves the group
            // row as it is.
            if (next) group.IsExpanded = true;
        }
        else
            return;

        // An object's new state is applied to all targets from MenuTargets, not only to the object
        // itself.
        foreach (var member in MenuTargets(p))
            member.IsExpanded = next;
    });

    /// <summary>
    /// The Any check keeps a group with no transparency-capable member from counting as all
    /// transparent, which All alone would report for an empty sequence.
    /// </summary>
    internal static bool AllTransparent(IReadOnlyList<SceneObjectViewModel> members)
        => members.Any(m => m.CanBeTransparent) && members.Where(m => m.CanBeTransparent).All(m => m.Transparent);

    /// <summary>
    /// An empty group counts as not expanded, so toggling it sets next to true.
    /// </summary>
    internal static bool AllExpanded(IReadOnlyList<SceneObjectViewModel> members)
        => members.Count > 0 && members.All(m => m.IsExpanded);

    /// <summary>
    /// One entry per palette colour. MenuTargets is called when an entry's command runs, not when
    /// the menu is built, so it uses the row's targets at that moment.
    /// </summary>
    internal IReadOnlyList<RowColorEntry> RowColorMenu(object row)
    {
        var entries = new List<RowColorEntry>();
        entries.AddRange(ObjectPalette.Colors.Select(c => new RowColorEntry(c,
            new RelayCommand(() => { foreach (var target in MenuTargets(row)) target.Color = c; }))));
        return entries;
    }

    public ICommand CloseRowsCommand => _closeRowsCommand ??= new RelayCommand(p =>
    {
        var objects = MenuTargets(p);
        // Nothing is removed when the row resolves to no objects; otherwise the targets are copied
        // to an array for RemoveWithUndo.
        if (objects.Count > 0) RemoveWithUndo([.. objects], false);
    }, viewAction: false);

    internal bool SelectionHoldForTest { get; set; }

    public bool SelectionToolsOpen
    {
        get => _selectionToolsOpen;
        set
        {
            // While functions are locked, a request to open the tools becomes a request to close
            // them; an unchanged value returns at once without touching any state.
            if (value && FunctionsLocked) value = false;
            if (!SetProperty(ref _selectionToolsOpen, value)) return;
            RefreshPanelRules();
            // Called on every change, but it installs its hooks only on the first call.
            HookSelection();
            if (value) ShowSelectionWindow();
            // On close, the window shuts first, then any open path is cancelled, the selection
            // cleared and the cached selection data released.
            if (!value)
            {
                CloseSelectionWindow();
                CancelSelectionPath();
                ClearSelection();
                ReleaseSelectionData();
            }
            else
            {
                RefreshSelectionSummary();
                StatusText = L.T("Selektion: Flächen im Bild mit Strg + linker Maustaste ziehen, Werkzeuge „ab Dreieck“ mit einem Klick auf das Netz. Umschalt nimmt wieder heraus, Esc verwirft einen offenen Zug.");
            }
            // The scope text is raised in both directions, and the viewport is redrawn to show or
            // drop the selection overlay.
            OnPropertyChanged(nameof(SelectionScopeText));
            _viewport.Invalidate();
        }
    }

    private void HookSelection()
    {
        if (_selectionHooked) return;
        _selectionHooked = true;
        // The delegates read the fields each time they are called, so the viewport always sees the
        // current open and locked state and whether a path is pending.
        _viewport.SelectionActive = () => _selectionToolsOpen && !FunctionsLocked;
        _viewport.SelectionPending = () => _selectionPath.Count > 0 && !_selectionDragging;
        _viewport.SelectionInput += OnSelectionInput;
        // On any list change, cached data for removed objects is dropped; ToList copies the keys
        // first because dropping changes the dictionary during enumeration.
        Objects.CollectionChanged += (_, _) =>
        {
            foreach (var stale in _selectionData.Keys.Where(k => !Objects.Contains(k)).ToList())
                DropSelectionData(stale);
            OnPropertyChanged(nameof(SelectionScopeText));
            OnPropertyChanged(nameof(SelectionBoxSources));
            OnPropertyChanged(nameof(SelectionBoxSource));
            RefreshSelectionSummary();
        };
    }

    public SelectionTool SelectionTool
    {
        get => _selectionTool;
        set
        {
            // Switching tools cancels an open path, picks the parameter panel for the new tool and
            // raises every property derived from the tool.
            if (!SetProperty(ref _selectionTool, value)) return;
            CancelSelectionPath();
            ShowParameter(value switch
            {
                SelectionTool.Rectangle or SelectionTool.FreeForm or SelectionTool.Connect or SelectionTool.Triangle => SelectionParameter.None,
                SelectionTool.Brush => SelectionParameter.Brush,
                SelectionTool.SuddenChange or SelectionTool.SimilarCurvature or SelectionTool.SimilarNormal => SelectionParameter.Tolerance,
                _ => SelectionParameter.None,
            });
            StatusText = SelectionToolHint;
            foreach (var p in new[] { nameof(SelectRectangle), nameof(SelectFreeForm), nameof(SelectBrush),
                nameof(SelectConnect), nameof(SelectSuddenChange), nameof(SelectSimilarCurvature),
                nameof(SelectSimilarNormal), nameof(SelectTriangle), nameof(SelectionUsesBrush),
                nameof(SelectionUsesTolerance), nameof(SelectionToolHint) })
                OnPropertyChanged(p);
        }
    }

    /// <summary>
    /// These radio-button properties ignore false, so unchecking a button leaves the tool
    /// unchanged; only checking another one switches it.
    /// </summary>
    public bool SelectRectangle { get => _selectionTool == SelectionTool.Rectangle; set { if (value) SelectionTool = SelectionTool.Rectangle; } }
    public bool SelectFreeForm { get => _selectionTool == SelectionTool.FreeForm; set { if (value) SelectionTool = SelectionTool.FreeForm; } }
    public bool SelectBrush { get => _selectionTool == SelectionTool.Brush; set { if (value) SelectionTool = SelectionTool.Brush; } }
    public bool SelectConnect { get => _selectionTool == SelectionTool.Connect; set { if (value) SelectionTool = SelectionTool.Connect; } }
    public bool SelectSuddenChange { get => _selectionTool == SelectionTool.SuddenChange; set { if (value) SelectionTool = SelectionTool.SuddenChange; } }
    public bool SelectSimilarCurvature { get => _selectionTool == SelectionTool.SimilarCurvature; set { if (value) SelectionTool = SelectionTool.SimilarCurvature; } }
    public bool SelectSimilarNormal { get => _selectionTool == SelectionTool.SimilarNormal; set { if (value) SelectionTool = SelectionTool.SimilarNormal; } }
    public bool SelectTriangle { get => _selectionTool == SelectionTool.Triangle; set { if (value) SelectionTool = SelectionTool.Triangle; } }

    public bool SelectionUsesBrush => _selectionTool == SelectionTool.Brush;
    public SelectionParameter SelectionParameter => _selectionParameter;

    private void ShowParameter(SelectionParameter parameter)
    {
        // An unchanged parameter returns early, so the visibility flags of the panels are raised
        // only on a real switch.
        if (!SetProperty(ref _selectionParameter, parameter, nameof(SelectionParameter))) return;
        foreach (var p in new[] { nameof(ShowBrushParameter), nameof(ShowToleranceParameter), nameof(ShowIsolatedParameter),
            nameof(ShowCurvatureParameter), nameof(ShowBoxParameter), nameof(ShowNoParameter) })
            OnPropertyChanged(p);
    }

    public bool ShowBrushParameter => _selectionParameter == SelectionParameter.Brush;
    public bool ShowToleranceParameter => _selectionParameter == SelectionParameter.Tolerance;
    public bool ShowIsolatedParameter => _selectionParameter == SelectionParameter.Isolated;
    public bool ShowCurvatureParameter => _selectionParameter == SelectionParameter.Curvature;
    public bool ShowBoxParameter => _selectionParameter == SelectionParameter.Boxes;
    public bool ShowNoParameter => _selectionParameter == SelectionParameter.None;
    public bool SelectionUsesTolerance => _selectionTool is SelectionTool.SuddenChange or SelectionTool.SimilarCurvature or SelectionTool.SimilarNormal;

    public string SelectionToolHint => _selectionTool switch
    {
        SelectionTool.Rectangle => L.T("Rechteck: Strg halten und mit der linken Maustaste aufziehen."),
        SelectionTool.FreeForm => L.T("Freiform: Strg + Klick setzt Ecken, Strg + Ziehen zeichnet frei. Rechtsklick oder Strg loslassen schließt ab."),
        SelectionTool.Brush => L.T("Pinsel: Strg + Ziehen malt, Strg + Klick setzt gerade Stücke. Rechtsklick oder Strg loslassen schließt ab."),
        SelectionTool.Connect => L.T("Zusammenhängend: Klick auf das Netz wählt alle Dreiecke, die mit dem angeklickten verbunden sind. Umschalt + Klick nimmt sie heraus."),
        SelectionTool.SuddenChange => L.T("Bis zum Knick: Klick wählt, bis die Fläche stärker knickt, als die Toleranz erlaubt. Der Schieber wirkt danach weiter."),
        SelectionTool.SimilarCurvature => L.T("Ähnliche Krümmung: Klick wählt verbundene Dreiecke mit ähnlicher Krümmung. Der Schieber wirkt danach weiter."),
        SelectionTool.SimilarNormal => L.T("Ähnliche Normale: Klick wählt verbundene Dreiecke, die ähnlich ausgerichtet sind. Der Schieber wirkt danach weiter."),
        _ => L.T("Einzelnes Dreieck: Klick wählt genau das angeklickte Dreieck. Umschalt + Klick nimmt es heraus."),
    };
    public bool SelectThrough
    {
        get => _selectThrough;
        // SelectBackfaceEnabled is the negation of SelectThrough, so it is raised whenever
        // SelectThrough changes.
        set { if (SetProperty(ref _selectThrough, value)) OnPropertyChanged(nameof(SelectBackfaceEnabled)); }
    }
    public bool SelectBackface { get => _selectBackface; set => SetProperty(ref _selectBackface, value); }
    public bool SelectBackfaceEnabled => !_selectThrough;
    public double BrushSize
    {
        get => _brushSize;
        // Rounded first, then clamped to 4–200: 3.4 gives 4, and 250.6 rounds to 251 and gives
        // 200. The path is redrawn only when the stored size changes.
        set { if (SetProperty(ref _brushSize, Math.Clamp(Math.Round(value), 4, 200))) ShowSelectionPath(); }
    }
    public double SelectionTolerance
    {
        get => _selectionTolerance;
        set
        {
            // Rounded and clamped to 0–100; an unchanged value neither updates the text nor reruns
            // anything.
            if (!SetProperty(ref _selectionTolerance, Math.Clamp(Math.Round(value), 0, 100))) return;
            OnPropertyChanged(nameof(SelectionToleranceText));
            // The slider changes the selection of the last click tool live.
            if (_liveOperation == LiveOperation.Click
                && _liveClick is { Tool: SelectionTool.SuddenChange or SelectionTool.SimilarCurvature or SelectionTool.SimilarNormal })
                RunClickLiveAsync(fresh: false);
        }
    }

    /// <summary>
    /// The tolerance as an angle between a triangle and its neighbour: from 1° at 0 to 60° at 100.
    /// </summary>
    internal double SelectionToleranceAngle => 1 + 59 * _selectionTolerance / 100.0;
    /// <summary>
    /// A tolerance of 25 gives 1 + 59 × 0.25 = 15.75°, shown as "16°".
    /// </summary>
    public string SelectionToleranceText => L.F("{0:0}°", SelectionToleranceAngle);
    public double IsolatedPercent
    {
        get => _isolatedPercent;
        set
        {
            // Rounded and clamped to 0–100; the isolated selection reruns only while it is the
            // live operation.
            if (!SetProperty(ref _isolatedPercent, Math.Clamp(Math.Round(value), 0, 100))) return;
            if (_liveOperation == LiveOperation.Isolated) SelectIsolatedAsync();
        }
    }
    public double CurvatureRadius
    {
        get => _curvatureRadius;
        set
        {
            // Rounded to one decimal before clamping, so 0.04 becomes 0.0 and then 0.1; values
            // above 500 are cut to 500.
            if (!SetProperty(ref _curvatureRadius, Math.Clamp(Math.Round(value, 1), 0.1, 500))) return;
            if (_liveOperation == LiveOperation.Curvature) SelectCurvatureAsync();
        }
    }

    public string SelectionSummary
    {
        get => _selectionSummary;
        private set
        {
            // A changed summary also raises HasSelection and asks command bindings to query their
            // CanExecute again.
            if (!SetProperty(ref _selectionSummary, value)) return;
            OnPropertyChanged(nameof(HasSelection));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// True as soon as any ready selection reports Any; unfinished, faulted or empty tasks do not
    /// count.
    /// </summary>
    public bool HasSelection => ReadySelections().Any(s => s.Any);
    public bool SelectionBusy
    {
        get => _selectionBusy;
        // A change in the busy flag makes command bindings query their CanExecute again.
        private set { if (SetProperty(ref _selectionBusy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public string SelectionScopeText
    {
        get
        {
            // Three cases: nothing selectable, the one selected or only selectable object by name,
            // or the count of all selectable objects.
            var chosen = SelectionScope();
            return chosen.Count == 0
                ? L.T("Wirkt auf: nichts (kein sichtbares Netz und keine Punktwolke)")
                : chosen.Count == 1
                    ? L.F("Wirkt auf: {0}", chosen[0].Name)
                    : L.F("Wirkt auf: alle {0} sichtbaren Objekte", chosen.Count);
        }
    }

    /// <summary>
    /// What a selection may reach: visible, fully loaded objects without a stream and without part boxes
    /// that show a mesh or points.
    /// </summary>
    private static bool Selectable(SceneObjectViewModel o)
        => o.Visible && !o.IsLoading && o.Model.Stream == null && o.Model.Info?.PartsAreBoxes != true
            && (o.Model.HasMeshes || o.Model.HasPoints);

    /// <summary>
    /// What a selection acts on: the selected object, if it can be selected;
    /// otherwise every object that can be selected.
    /// </summary>
    private List<SceneObjectViewModel> SelectionScope()
    {
        // The selected object is used only if it is still in the list and selectable; otherwise
        // every selectable object is used, which may be an empty list.
        var selected = Selected;
        if (selected is not null && Objects.Contains(selected) && Selectable(selected))
            return [selected];
        return Objects.Where(Selectable).ToList();
    }

    /// <summary>
    /// Only tasks that completed successfully with a non-null result count, and only if their owner
    /// is still in Objects.
    /// </summary>
    private IEnumerable<ObjectSelection> ReadySelections()
        => _selectionData.Values.Where(t => t.IsCompletedSuccessfully && t.Result is not null)
            .Select(t => t.Result).Where(s => Objects.Contains(s.Owner));

    /// <summary>
    /// Built from triangle, point, mesh and chunk counts alone, so two models with equal counts
    /// give equal keys.
    /// </summary>
    private static (long triangles, long points, int meshes, int chunks) SelectionKey(SceneObject model)
        => (model.TriangleCount, model.PointCount, model.Meshes.Count, model.PointChunks.Count);
}
