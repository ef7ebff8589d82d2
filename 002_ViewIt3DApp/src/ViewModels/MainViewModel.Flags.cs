/*
 * Handles deviation flags on the model, automatic flags at the extreme deviation values, and the
 * choice and probing state of the geometry tools. InitFlags wires the viewport events to this
 * code, so it has to run before clicks or flag drags can reach it. A viewport click goes through
 * OnViewportClicked, which tries the active tools in turn; in flag mode it adds a DeviationFlag at
 * the hit point. Flags are stored in world coordinates. PushFlags shifts them by the scene origin
 * into scene-local labels, adds the measure and geometry overlays, and hands all of it to the
 * renderer. Most changes to flags or tools end with PushFlags, so the screen and the command
 * states stay current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel
{
    // ------------------------------------------------------------------
    // Fahnen am Modell
    // ------------------------------------------------------------------
    private void InitFlags()
    {
        // Holds the offset a flag had when its drag began, shared by the start and end handlers.
        // Null means the flag sat at its default place, or the dragged tag was not a flag.
        var before = (System.Numerics.Vector2?)null;
        _viewport.Clicked += OnViewportClicked;
        // The viewport calls this to learn whether clicks should pick points. Flag mode counts
        // only once a deviation result exists, because a flag needs a deviation value.
        _viewport.PickModeActive = () => _geometryTool != null || _measureMode || PlaneMeasureActive || _selectionToolsOpen || (_flagMode && _deviationService.HasResult);
        GeometryItems.CollectionChanged += (_, _) => RebuildGeometryRows();
        _viewport.FlagDragStarted += (tag, _) => before = (tag as DeviationFlag)?.Offset;
        // Each drag step writes the offset and redraws at once, so the label follows the cursor.
        _viewport.FlagDragChanged += (tag, offset) =>
        {
            if (tag is not DeviationFlag flag) return;
            flag.Offset = offset;
            PushFlags();
        };
        _viewport.FlagDragEnded += (tag, commit) =>
        {
            if (tag is not DeviationFlag flag) return;
            var old = before;
            var moved = flag.Offset;
            // A cancelled drag puts back the starting offset. A committed drag that ends where it
            // began adds no undo step.
            if (!commit)
            {
                flag.Offset = old;
            }
            else if (moved != old)
            {
                // The undo step finds the flag again by Id rather than keeping the object, because
                // RefreshFlags replaces the flag instances in the collection.
                _undo.Push(new UndoStep(L.F("Fahne {0} wieder an der alten Stelle", flag.Number),
                    () => SetFlagOffset(flag.Id, old)));
                StatusText = L.F("Fahne {0} verschoben. Doppelklick auf die Fahne setzt sie wieder von selbst, Strg+Z nimmt den Zug zurück.", flag.Number);
            }
            PushFlags();
        };
        _viewport.FlagDoubleClicked += tag =>
        {
            // A double-click only acts on a flag with a custom offset. Setting the offset to null
            // returns it to its default place, and the old offset is kept for undo.
            if (tag is not DeviationFlag flag || flag.Offset is not { } old) return;
            flag.Offset = null;
            _undo.Push(new UndoStep(L.F("Fahne {0} wieder an der alten Stelle", flag.Number),
                () => SetFlagOffset(flag.Id, old)));
            StatusText = L.F("Fahne {0} steht wieder an ihrer üblichen Stelle.", flag.Number);
            PushFlags();
        };
        // Only added items get the VisibleChanged hook. RefreshFlags re-adds every flag, so the
        // replacement instances are hooked again.
        DeviationFlags.CollectionChanged += (_, e) =>
        {
            if (e.NewItems == null) return;
            foreach (DeviationFlag flag in e.NewItems)
            {
                flag.VisibleChanged = _ => PushFlags();
            }
        };
    }

    /// <summary>Undo and redo of a moved text box.</summary>
    private void SetFlagOffset(long id, Vector2? offset)
    {
        var flag = DeviationFlags.FirstOrDefault(f => f.Id == id);
        // The flag may have been removed since the undo step was recorded; then nothing happens.
        if (flag == null) return;
        flag.Offset = offset;
        PushFlags();
    }

    /// <summary>
    /// Enabled only while at least one flag is hidden; Hide All is the mirror case.
    /// </summary>
    public ICommand ShowAllFlagsCommand => _showAllFlagsCommand ??= new RelayCommand(
        () => SetAllFlagsVisible(true), () => DeviationFlags.Any(f => !f.Visible));

    public ICommand HideAllFlagsCommand => _hideAllFlagsCommand ??= new RelayCommand(
        () => SetAllFlagsVisible(false), () => DeviationFlags.Any(f => f.Visible));

    private void SetAllFlagsVisible(bool visible)
    {
        foreach (var flag in DeviationFlags)
        {
            flag.Visible = visible;
        }
        // Setting Visible is no WPF input, so the show and hide commands are asked again about
        // their enabled state.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Tools are tried in a fixed order: geometry, plane measure, measure, then selection or part
    /// clicks. Each handler returns true when it has used the click, which ends the chain.
    /// </summary>
    private void OnViewportClicked(Vec3d? world)
    {
        if (HandleGeometryClick(world))
        {
            return;
        }
        if (HandlePlaneMeasureClick(world))
        {
            return;
        }
        if (HandleMeasureClick(world))
        {
            return;
        }
        // Outside flag mode a click selects parts of the model instead. Flag
        // mode keeps the whole model clickable so flags can be set on the deviation.
        if (!_flagMode && HandleSelectionClick())
        {
            return;
        }
        if (!_flagMode)
        {
            HandlePartClick();
            return;
        }
        // In flag mode a click on empty space, or before any deviation result exists, does
        // nothing.
        if (world is not { } point || !_deviationService.HasResult) return;
        // The deviation is looked up relative to the scene origin. With origin (10,0,0) and a hit
        // at (12,3,0), the query is (2,3,0), while the flag keeps the world point.
        var fixture = point - (_scene.Origin ?? Vec3d.Zero);
        if (_deviationService.DeviationAt(fixture) is not { } value)
        {
            StatusText = L.T("Keine Abweichung an dieser Stelle (außerhalb der Messdaten oder des Suchbereichs).");
            return;
        }
        // The counter is incremented first, so the first flag is numbered 1. It goes back to 0
        // only when RefreshFlags clears all flags.
        DeviationFlags.Add(new DeviationFlag(++_flagCounter, point, value, DeviationColor(value)));
        PushFlags();
    }

    // ------------------------------------------------------------------
    // Fahnen an den Extremwerten der Abweichung
    // ------------------------------------------------------------------
    public ICommand MinMaxFlagsCommand => _minMaxFlagsCommand ??= new RelayCommand(AddMinMaxFlags, () => _deviationService.HasResult);

    public ICommand RemoveFlagCommand => _removeFlagCommand ??= new RelayCommand(p =>
    {
        if (p is DeviationFlag f) RemoveFlagWithUndo(f);
    });

    public ICommand ClearFlagsCommand => _clearFlagsCommand ??= new RelayCommand(ClearFlagsWithUndo, () => HasFlags);

    private void AddMinMaxFlags()
    {
        var fixture = _scene.Origin ?? Vec3d.Zero;
        // The minimum distance passed to Extremes scales with the measured diagonal times
        // MinMaxSpacingShare.
        var spacing = _deviationService.MeasuredDiagonal() * MinMaxSpacingShare;
        // Read before any flag is added: the first pair sets no status text, and later pairs
        // report their labels.
        var first = !HasMinMaxFlags;
        var (storeMax, storeMin) = _deviationService.Extremes(
            MinMaxKinds(FlagKind.Max), MinMaxKinds(FlagKind.Min), spacing);

        var added = 0;
        foreach (var (found, kind) in new[] { (storeMax, FlagKind.Max), (storeMin, FlagKind.Min) })
        {
            // Each result is a nullable (point, value) pair; a missing extreme is skipped. The
            // point is relative to the origin, so the origin is added back to get a world
            // position.
            if (found is not (var point, var value)) continue;
            DeviationFlags.Add(new DeviationFlag(++_flagCounter, point + fixture, value, DeviationColor(value), kind));
            added++;
        }

        if (added == 0)
        {
            StatusText = L.T("Keine weiteren Extremwerte: Alle Stellen liegen nahe an schon gesetzten Fahnen.");
        }
        else if (!first)
        {
            // The new flags were appended last, so TakeLast(added) picks exactly those for the
            // message.
            StatusText = L.F("Nächste Extremwerte gesetzt: {0}", string.Join(", ", DeviationFlags.TakeLast(added).Select(f => f.Label)));
        }
        PushFlags();
    }

    /// <summary>Whether any automatic extreme flag is set.</summary>
    public bool HasMinMaxFlags => DeviationFlags.Any(f => f.Kind != FlagKind.Manual);

    /// <summary>The button shows "++" once extreme flags are set; the next click adds the next pair.</summary>
    public string MinMaxButtonText => HasMinMaxFlags ? L.T("Min / Max ++") : L.T("Min / Max");

    private void RefreshFlags()
    {
        if (!_deviationService.HasResult)
        {
            // Without a result all flags go and numbering restarts at 1 for the next deviation.
            if (DeviationFlags.Count > 0)
            {
                DeviationFlags.Clear();
                _flagCounter = 0;
            }
        }
        else
        {
            // Flags keep their place and take the value of the new deviation
            // there; where there is none they keep their old value.
            var fixture = _scene.Origin ?? Vec3d.Zero;
            var updated = DeviationFlags
                .Select(f =>
                {
                    // Each flag keeps its world position and gets the new deviation there. Where
                    // the new result has none, it keeps its old value, recoloured.
                    var value = _deviationService.DeviationAt(f.World - fixture) ?? f.Value;
                    return f.With(value, DeviationColor(value));
                })
                .ToList();
            DeviationFlags.Clear();
            foreach (var flag in updated)
            {
                DeviationFlags.Add(flag);
            }
        }
        PushFlags();
    }

    private void PushFlags()
    {
        var fixture = _scene.Origin ?? Vec3d.Zero;
        // When the deviation is not displayed, no flag labels reach the renderer at all; the
        // overlays below are still added.
        var labels = DeviationFlags
            .Where(f => DeviationDisplayed && f.Visible)
            .Select(f =>
            {
                // The renderer works in float coordinates local to the scene origin, so each world
                // point is shifted and narrowed here.
                var local = f.World - fixture;
                return new FlagLabel(
                    new Vector3((float)local.X, (float)local.Y, (float)local.Z), f.Label, f.Color, f.Offset, f);
            })
            .ToList();

        var segments = new List<(Vector3 From, Vector3 To)>();
        // The measure and geometry overlays append their labels and line segments to the same
        // lists, so one assignment draws everything.
        AppendMeasureOverlay(labels, segments);
        AppendGeometryOverlay(labels, segments);

        _renderer.Flags = labels;
        _renderer.Segments = segments;
        // These properties depend on the flag and measurement lists, which raise no notification
        // of their own.
        OnPropertyChanged(nameof(HasFlags));
        OnPropertyChanged(nameof(HasMinMaxFlags));
        OnPropertyChanged(nameof(MinMaxButtonText));
        OnPropertyChanged(nameof(HasMeasurements));
        // Clicks in the viewport are no WPF input, so the commands that follow measurements,
        // shapes and probe points (clear, copy, take over) are asked again here.
        CommandManager.InvalidateRequerySuggested();
        _viewport.Invalidate();
    }

    /// <summary>
    /// Sets the automatic flags and returns what is now on screen, for the tests.
    /// </summary>
    internal string AddMinMaxFlagsForTest()
    {
        AddMinMaxFlags();
        // One line per flag, with its label and coordinates, joined by newlines.
        return string.Join("\n", DeviationFlags.Select(f => $"Fahne {f.Label}  {f.Coordinates}"));
    }

    // ------------------------------------------------------------------
    // Erfassen: Flächen, Zylinder, Kreise, Kugeln, Tori
    // ------------------------------------------------------------------
    private GeometryKindGroup GeometryGroup(GeometryKind kind)
    {
        // Groups are created on first use and then reused, so a group keeps its expanded state
        // across rebuilds. Each group gets RebuildGeometryRows as its callback.
        if (!_geometryGroups.TryGetValue(kind, out var group))
        {
            _geometryGroups[kind] = group = new GeometryKindGroup(kind, RebuildGeometryRows);
        }
        return group;
    }

    /// <summary>
    /// Rebuilds the panel rows: one header per kind, its members below it
    /// while the header is expanded.
    /// </summary>
    private void RebuildGeometryRows()
    {
        var rows = new List<object>();
        foreach (var kind in GeometryKindOrder)
        {
            var members = GeometryItems.Where(i => i.Element.Kind == kind).ToList();
            var group = GeometryGroup(kind);
            // SetMembers runs even for an empty kind, so a group that has just lost its last
            // member is updated before it disappears from the rows.
            group.SetMembers(members);
            if (members.Count == 0) continue;
            rows.Add(group);
            if (group.IsExpanded)
            {
                rows.AddRange(members);
            }
        }
        // When the new row list equals the current one, the bound collection is left alone, so the
        // panel is not reset for nothing.
        if (rows.SequenceEqual(GeometryRows)) return;
        GeometryRows.Clear();
        foreach (var row in rows) GeometryRows.Add(row);
    }

    private void OnGeometryVisibleChanged(GeometryItem item)
    {
        GeometryGroup(item.Element.Kind).RefreshVisible();
        PushFlags();
    }

    public bool HasGeometry => GeometryItems.Count > 0;

    /// <summary>
    /// These five flags act like radio buttons over the single _geometryTool field.
    /// </summary>
    public bool GeometryPlane { get => _geometryTool == GeometryKind.Plane; set => SetGeometryTool(GeometryKind.Plane, value); }
    public bool GeometryCylinder { get => _geometryTool == GeometryKind.Cylinder; set => SetGeometryTool(GeometryKind.Cylinder, value); }
    public bool GeometryCircle { get => _geometryTool == GeometryKind.Circle; set => SetGeometryTool(GeometryKind.Circle, value); }
    public bool GeometrySphere { get => _geometryTool == GeometryKind.Sphere; set => SetGeometryTool(GeometryKind.Sphere, value); }
    public bool GeometryTorus { get => _geometryTool == GeometryKind.Torus; set => SetGeometryTool(GeometryKind.Torus, value); }

    /// <summary>
    /// Switches to probing single points. Switching drops the points
    /// collected so far.
    /// </summary>
    public bool GeometryByPoints
    {
        get => _geometryByPoints;
        set
        {
            // SetProperty returns false when the value did not change; the collected points are
            // then kept.
            if (!SetProperty(ref _geometryByPoints, value)) return;
            ClearProbe();
            AnnounceGeometryTool();
        }
    }

    public bool IsProbing => _probePoints.Count > 0;

    public string ProbeText
    {
        get
        {
            // Empty while nothing is probed. Below the minimum, say 2 points where MinimumPoints
            // gives 3, it reads "2 Punkte, mindestens 3". After that it shows the fit values and
            // their RMS, or says the shape is not yet found.
            if (_probePoints.Count == 0 || _geometryTool is not { } kind) return "";
            var need = GeometryElement.MinimumPoints(kind);
            var n = _probePoints.Count;
            if (n < need) return L.F("{0} Punkte, mindestens {1}", n, need);
            if (_probePreview is not { } preview) return L.F("{0} Punkte, die Form ist noch nicht bestimmt", n);
            return L.F("{0} Punkte: {1}, Rest {2}", n, preview.Values(), MeasureFormat.LengthText(preview.Rms));
        }
    }

    public bool CanFinishProbe => _probePreview != null;

    private void SetGeometryTool(GeometryKind kind, bool on)
    {
        // Turning a kind on selects it. Turning a kind off clears the tool only if that kind is
        // the active one. For example, with Plane active, clearing Cylinder leaves Plane, and the
        // method returns at the next line.
        GeometryKind? next = on ? kind : _geometryTool == kind ? null : _geometryTool;
        if (next == _geometryTool) return;
        _geometryTool = next;
        NotifyGeometryTool();
        ClearProbe();
        // A geometry tool excludes measuring, flag mode and plane measuring, so those are switched
        // off when it is activated.
        if (next != null)
        {
            MeasureMode = false;
            FlagMode = false;
            PlaneMeasureOff();
            OfferSelectionTools();
            AnnounceGeometryTool();
        }
        PushFlags();
    }

    private void GeometryToolOff()
    {
        // Returns early when no tool is active, so callers need not check first.
        if (_geometryTool == null) return;
        _geometryTool = null;
        NotifyGeometryTool();
        ClearProbe();
        PushFlags();
    }

    private void NotifyGeometryTool()
    {
        OnPropertyChanged(nameof(GeometryPlane));
        OnPropertyChanged(nameof(GeometryCylinder));
        OnPropertyChanged(nameof(GeometryCircle));
        OnPropertyChanged(nameof(GeometrySphere));
        OnPropertyChanged(nameof(GeometryTorus));
    }

    private void AnnounceGeometryTool()
    {
        // The hint depends on the mode. Point probing explains the keys, the circle tool explains
        // cylinder clicks, and the other kinds explain surface clicks.
        if (_geometryTool is not { } kind) return;
        var name = GeometryElement.KindName(kind);
        StatusText = _geometryByPoints
            ? L.F("{0}: Punkte auf dem Objekt anklicken, Enter übernimmt, Rücktaste nimmt den letzten zurück, Esc verwirft.", name)
            : kind == GeometryKind.Circle
                ? L.T("Kreis: auf eine Zylinderwand klicken, das ergibt den Querschnitt dort. An einer Kante: „Punkte einzeln antasten“.")
                : L.F("{0}: auf die Fläche klicken (Ziehen dreht weiterhin die Ansicht).", name);
    }

    public ICommand RemoveGeometryCommand => _removeGeometryCommand ??= new RelayCommand(p =>
    {
        if (p is GeometryItem item) RemoveGeometryWithUndo(item);
    });

    public ICommand ClearGeometryCommand => _clearGeometryCommand ??= new RelayCommand(ClearGeometryWithUndo, () => HasGeometry);

    public ICommand CopyGeometryCommand => _copyGeometryCommand ??= new RelayCommand(CopyGeometry, () => HasGeometry);

    public ICommand FinishProbeCommand => _finishProbeCommand ??= new RelayCommand(FinishProbe, () => CanFinishProbe);

    public ICommand DiscardProbeCommand => _discardProbeCommand ??= new RelayCommand(() => { ClearProbe(); PushFlags(); });

    /// <summary>
    /// Returns true when the key was used. Enter or Back with no collected points falls through and
    /// returns false.
    /// </summary>
    private bool HandleGeometryKey(System.Windows.Input.Key key)
    {
        // Esc cancels the measurement that is currently running.
        if (_geometryBusy && key == System.Windows.Input.Key.Escape)
        {
            // While a measurement runs, Esc only cancels it, whatever tool is active.
            _geometryCancel?.Cancel();
            return true;
        }
        if (_geometryTool is not { } kind) return false;
        switch (key)
        {
            case System.Windows.Input.Key.Enter:
                if (IsProbing) { FinishProbe(); return true; }
                break;
            case System.Windows.Input.Key.Back:
                if (IsProbing)
                {
                    // Back drops the last point and recomputes the preview, so the text and Finish
                    // state follow.
                    _probePoints.RemoveAt(_probePoints.Count - 1);
                    UpdateProbePreview();
                    return true;
                }
                break;
            case System.Windows.Input.Key.Escape:
                // Esc first throws away collected points; only a second Esc, with none left, ends
                // the tool.
                if (IsProbing) { ClearProbe(); PushFlags(); return true; }
                GeometryToolOff();
                StatusText = L.T("Erfassen beendet.");
                return true;
        }
        return false;
    }

    /// <summary>
    /// What a left click means while a geometry tool is active: the click
    /// measures at once at the point under the cursor.
    /// </summary>
    private bool HandleGeometryClick(Vec3d? world)
    {
        if (_geometryTool is not { } kind) return false;
        // The click is still reported as used, so it does not fall through to other tools while
        // the measurement runs.
        if (_geometryBusy) return true; // a measurement is running, ignore clicks
        if (world is not { } point)
        {
            StatusText = L.F("{0}: kein Punkt getroffen, bitte auf das Objekt klicken.", GeometryElement.KindName(kind));
            return true;
        }
        // The measurement is started without waiting, so the click handler returns at once;
        // ProbeClickAsync keeps the task.
        _ = ProbeClickAsync(kind, point);
        return true;
    }

    /// <summary>
    /// One click, one measurement at the point under the cursor. The task is
    /// kept so a test can wait until the result is in.
    /// </summary>
    private System.Threading.Tasks.Task ProbeClickAsync(GeometryKind kind, Vec3d world)
    {
        // Each click overwrites _lastProbe, so it always holds the most recently started
        // measurement.
        _lastProbe = RunProbeAsync(kind, world);
        return _lastProbe;
    }
}
