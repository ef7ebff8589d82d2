/*
 * This part of the view model runs the floating selection tool window, fits geometry elements and
 * measurement planes to selected points or clicked surfaces, records plane-to-point and
 * plane-to-plane measurements, and handles the body-splitting, visible-face and
 * part-simplification actions. Plane measuring is a small state machine. SetPlaneMeasure picks the
 * mode and drops any held plane. Clicks go through HandlePlaneMeasureClick and PlaneAtClickAsync,
 * and selections go through PlaneFromSelectionAsync; both paths end in TakePlane, which holds the
 * first plane or, on completion, calls AddPlaneMeasurement. The _geometryBusy flag is shared by
 * the fits; it disables their commands and makes clicks and fit requests be swallowed while a fit
 * runs.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Services;
using ViewIt3D.Core.Localization;
using Application = System.Windows.Application;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Öffnet das eigene Auswahl-Fenster nahe der oberen linken Ecke
    /// des Szenenfensters; es ist nicht modal.</summary>
    private void ShowSelectionWindow()
    {
        var owner = Application.Current?.MainWindow;
        // Only one selection window exists at a time, and it needs the main window as its owner.
        if (_selectionWindow is not null || owner is null)
            return;
        var window = new Views.SelectionToolWindow(this) { Owner = owner };
        try
        {
            // PointToScreen yields device pixels, while Left and Top expect device-independent
            // units, so the point is converted back. For example, at 150 % scaling a screen point
            // of (300, 240) becomes (200, 160). PointToScreen throws InvalidOperationException
            // when the viewport is not connected to a presentation source, and the catch then
            // centres the window on its owner.
            var topLeft = _viewport.PointToScreen(new Point(16, 16));
            var source = PresentationSource.FromVisual(owner);
            if (source?.CompositionTarget is { } target)
                topLeft = target.TransformFromDevice.Transform(topLeft);
            window.Left = topLeft.X;
            window.Top = topLeft.Y;
        }
        catch (InvalidOperationException)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // The field is cleared only if it still refers to this window, so closing an older window
        // cannot forget a newer one.
        window.Closed += (_, _) => { if (ReferenceEquals(_selectionWindow, window)) _selectionWindow = null; };
        _selectionWindow = window;
        window.Show();
    }

    private void CloseSelectionWindow()
    {
        var window = _selectionWindow;
        // The field is cleared before Close, so the Closed handler finds it already null and
        // leaves it alone.
        _selectionWindow = null;
        window?.Close();
    }

    /// <summary>Größe des eigenständigen Auswahl-Fensters: 25 % … 100 %.</summary>
    public double SelectionToolScale
    {
        // The getter clamps as well, so an out-of-range stored setting is still reported within
        // 0.25 to 1.0.
        get => Math.Clamp(_settings.SelectionToolScale, 0.25, 1.0);
        set
        {
            value = Math.Clamp(value, 0.25, 1.0);
            // The comparison uses the clamped value. Setting 1.5 while 1.0 is stored clamps to 1.0
            // and returns without notifications.
            if (_settings.SelectionToolScale == value) return;
            _settings.SelectionToolScale = value;
            OnPropertyChanged(nameof(SelectionToolScale));
            // The percent property is derived from the scale, so both must be raised.
            OnPropertyChanged(nameof(SelectionToolPercent));
            _selectionWindow?.ApplyScale(value);
        }
    }

    /// <summary>Die Größe des Auswahl-Fensters als ganze Prozentzahl.</summary>
    public double SelectionToolPercent
    {
        // A scale of 0.374 reads as 37. Writing 37.6 rounds to 38 and stores 0.38, while writing
        // 10 gives 0.1, which the scale setter clamps to 0.25.
        get => Math.Round(SelectionToolScale * 100);
        set => SelectionToolScale = Math.Round(value) / 100.0;
    }

    /// <summary>Das eigene Auswahl-Fenster – für Tests ablesbar.</summary>
    internal Views.SelectionToolWindow SelectionWindowForTest => _selectionWindow;

    /// <summary>Öffnet die Auswahl-Werkzeuge – nicht im Test-/Automatikbetrieb
    /// und nicht bei gesperrten Funktionen.</summary>
    private void OfferSelectionTools()
    {
        if (!NonInteractive && !FunctionsLocked)
            SelectionToolsOpen = true;
    }

    /// <summary>
    /// CanExecute depends on _geometryBusy, which is why the fit's finally block calls
    /// InvalidateRequerySuggested to re-enable the button.
    /// </summary>
    public ICommand GeometryFromSelectionCommand => _geometryFromSelection ??= new RelayCommand(
        async () => await GeometryFromSelectionAsync(),
        () => _geometryTool is not null && HasSelection && !_geometryBusy && !_selectionBusy);

    /// <summary>Passt das gewählte Geometrie-Element an die selektierten
    /// Punkte an und legt es als Geometrie ab.</summary>
    internal async Task<bool> GeometryFromSelectionAsync()
    {
        if (_geometryTool is not { } kind || _geometryBusy) return false;
        var name = GeometryElement.KindName(kind);
        var selection = SelectedWorldPoints(200000);
        // The kind's minimum point count is checked before the busy flag is set, so an undersized
        // selection never blocks other fits.
        if (selection.Count < GeometryElement.MinimumPoints(kind))
        {
            StatusText = L.F("{0}: Die Selektion hat zu wenige Punkte (mindestens {1}).", name, GeometryElement.MinimumPoints(kind));
            return false;
        }
        _geometryBusy = true;
        try
        {
            var clock = Stopwatch.StartNew();
            StatusText = L.F("{0}: wird an die Selektion angepasst …", name);
            var origin = _scene.Origin ?? Vec3d.Zero;
            // Points are fitted relative to the scene origin (zero when the scene has none). The
            // fitted element is moved back by the same origin, so the stored geometry is in world
            // coordinates.
            var points = selection.Select(p => p - origin).ToList();
            var element = await Task.Run(() => GeometryFit.Fit(kind, points));
            if (element is null)
            {
                StatusText = L.F("{0}: Die Selektion ergibt keine solche Form.", name);
                return false;
            }
            AddGeometry(Oriented(element).Moved(origin), Thin(points.ToArray(), origin));
            // The name comes from the last GeometryItems entry, which relies on AddGeometry having
            // just appended the new item.
            StatusText = L.F("{0} {1} aus der Selektion: {2}, Rest {3} aus {4:N0} Punkten ({5:0.0} s).",
                GeometryItems[^1].Name, name, element.Values(),
                MeasureFormat.LengthText(element.Rms), element.PointCount, clock.Elapsed.TotalSeconds);
            return true;
        }
        finally
        {
            // This runs on early returns and exceptions too, so a failed fit never leaves the
            // commands disabled.
            _geometryBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Messmodus Ebene zu Punkt: erst eine Ebene erfassen, dann den
    /// Punkt anklicken.</summary>
    public bool MeasurePlanePoint
    {
        get => _planeMeasure == MeasureKind.PlanePoint;
        // Clearing the flag only falls back to point-to-point when this mode is the current one.
        // Clearing MeasurePlanePoint while plane-to-plane is active leaves plane-to-plane in
        // place.
        set => SetPlaneMeasure(value ? MeasureKind.PlanePoint
            : (_planeMeasure == MeasureKind.PlanePoint ? MeasureKind.PointPoint : _planeMeasure));
    }

    /// <summary>Messmodus Ebene zu Ebene: das Maß zwischen zwei Ebenen.</summary>
    public bool MeasurePlanePlane
    {
        get => _planeMeasure == MeasureKind.PlanePlane;
        set => SetPlaneMeasure(value ? MeasureKind.PlanePlane
            : (_planeMeasure == MeasureKind.PlanePlane ? MeasureKind.PointPoint : _planeMeasure));
    }

    /// <summary>Ob ein Ebenen-Messmodus aktiv ist.</summary>
    public bool PlaneMeasureActive => _planeMeasure != MeasureKind.PointPoint;

    private void SetPlaneMeasure(MeasureKind kind)
    {
        // Re-selecting the same mode does nothing. Any real switch discards a held first plane, so
        // a half-finished measurement never carries over into another mode.
        if (kind == _planeMeasure)
            return;
        _planeMeasure = kind;
        _firstPlane = null;
        if (kind != MeasureKind.PointPoint)
        {
            // The plane modes exclude point measuring, flag placing and the geometry tool, so
            // those are switched off on entry.
            MeasureMode = false;
            FlagMode = false;
            GeometryToolOff();
            StatusText = L.T("Messen: auf die erste Fläche klicken, daraus wird die Ebene. Oder Bereich selektieren und „Ebene aus Selektion“.");
            OfferSelectionTools();
        }
        // Any switch can change all three derived properties, so each is raised.
        OnPropertyChanged(nameof(MeasurePlanePoint));
        OnPropertyChanged(nameof(MeasurePlanePlane));
        OnPropertyChanged(nameof(PlaneMeasureActive));
        CommandManager.InvalidateRequerySuggested();
        PushFlags();
    }

    /// <summary>Schaltet die Ebenen-Messung aus.</summary>
    private void PlaneMeasureOff() => SetPlaneMeasure(MeasureKind.PointPoint);

    /// <summary>Passt an die selektierten Punkte eine Ebene an (mindestens
    /// drei Punkte).</summary>
    public ICommand PlaneFromSelectionCommand => _planeFromSelection ??= new RelayCommand(
        async () => await PlaneFromSelectionAsync(),
        () => PlaneMeasureActive && HasSelection && !_geometryBusy && !_selectionBusy);

    internal async Task<bool> PlaneFromSelectionAsync()
    {
        // Unlike the click path, a selection is refused outright while a fit runs, and at least
        // three points are needed for a plane.
        if (!PlaneMeasureActive || _geometryBusy)
            return false;
        var selection = SelectedWorldPoints(200000);
        if (selection.Count < 3)
        {
            StatusText = L.T("Messen: Die Selektion hat zu wenige Punkte für eine Ebene.");
            return false;
        }
        var origin = _scene.Origin ?? Vec3d.Zero;
        var points = selection.Select(p => p - origin).ToList();
        GeometryElement element;
        _geometryBusy = true;
        try
        {
            element = await Task.Run(() => GeometryFit.Fit(GeometryKind.Plane, points));
        }
        finally
        {
            // The busy flag is cleared right after the fit, before TakePlane consumes the result.
            _geometryBusy = false;
        }
        if (element is null)
        {
            StatusText = L.T("Messen: Aus der Selektion ergibt sich keine Ebene.");
            return false;
        }
        // TakePlane decides whether this plane becomes the held first plane, completes a
        // plane-to-plane measurement, or replaces the held plane.
        TakePlane(Oriented(element).Moved(origin));
        return true;
    }

    /// <summary>Klick im Ebenen-Messmodus. Liefert true, wenn der Klick
    /// verbraucht wurde.</summary>
    private bool HandlePlaneMeasureClick(Vec3d? world)
    {
        // Returning false hands the click back to the caller; every other branch reports the click
        // as consumed.
        if (!PlaneMeasureActive)
            return false;
        // While a fit runs, clicks are swallowed rather than starting a second probe.
        if (_geometryBusy)
            return true;
        if (world is not { } point)
        {
            StatusText = L.T("Messen: kein Punkt getroffen – bitte auf das Objekt klicken.");
            return true;
        }
        if (_planeMeasure == MeasureKind.PlanePoint && _firstPlane is { } flat)
        {
            // Zweiter Klick: der Punkt zur erfassten Ebene → sofort das Maß.
            AddPlaneMeasurement(flat, point, null);
            return true;
        }
        // The probe task is stored instead of awaited, so the click handler returns at once while
        // the surface is analysed.
        _lastProbe = PlaneAtClickAsync(point);
        return true;
    }

    /// <summary>Erfasst an der Klickstelle eine Ebene aus der getroffenen
    /// Fläche.</summary>
    private async Task PlaneAtClickAsync(Vec3d world)
    {
        // The busy flag and the cancellation source stay set until the finally block, which clears
        // both and disposes the source.
        _geometryBusy = true;
        var cancel = new CancellationTokenSource();
        _geometryCancel = cancel;
        var origin = _scene.Origin ?? Vec3d.Zero;
        // The probe works in origin-relative coordinates, like the selection fits.
        var hit = world - origin;
        try
        {
            StatusText = L.T("Messen: Ebene wird erfasst …");
            var surface = await SurfaceAtAsync(hit, cancel.Token);
            if (surface is null)
            {
                StatusText = L.T("Messen: Hier ist nichts, woraus sich eine Ebene bilden lässt.");
                return;
            }
            var result = await Task.Run(
                () => GeometryProbe.Fit(surface, GeometryKind.Plane, hit, cancel.Token),
                cancel.Token);
            if (result.Element is not { } flat)
            {
                // A problem text from the probe takes precedence over the generic message.
                StatusText = result.Problem ?? L.T("Messen: An dieser Stelle ergibt sich keine Ebene.");
                return;
            }
            // The mode is checked again because it may have been switched off while the probe was
            // awaited; in that case the plane is dropped.
            if (PlaneMeasureActive)
                TakePlane(Oriented(flat).Moved(origin));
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

    /// <summary>Die Ebene ist da: Beim Punkt-zu-Ebene-Messen wird sie als
    /// Bezug gehalten (der nächste Klick liefert den Punkt); bei Ebene-zu-Ebene
    /// beendet die zweite Ebene das Maß.</summary>
    private void TakePlane(GeometryElement plane)
    {
        // With no held plane, this plane becomes the reference, and its fit residual is shown so
        // the user can judge it.
        if (_firstPlane is null)
        {
            _firstPlane = plane;
            StatusText = _planeMeasure == MeasureKind.PlanePoint
                ? L.F("Messen: Ebene erfasst (Rest {0}). Jetzt den Punkt anklicken.", MeasureFormat.LengthText(plane.Rms))
                : L.F("Messen: erste Ebene erfasst (Rest {0}). Jetzt auf die zweite Fläche klicken oder „Ebene aus Selektion“.", MeasureFormat.LengthText(plane.Rms));
            PushFlags();
            return;
        }
        if (_planeMeasure == MeasureKind.PlanePlane)
        {
            // The measurement runs from the first plane to the second plane's centre, and the
            // second plane is passed along so the angle is added.
            AddPlaneMeasurement(_firstPlane, plane.Center, plane);
            return;
        }
        // Ebene-zu-Punkt: die neue Ebene ersetzt die erste.
        _firstPlane = plane;
        StatusText = L.F("Messen: Ebene ersetzt (Rest {0}). Jetzt den Punkt anklicken.", MeasureFormat.LengthText(plane.Rms));
        PushFlags();
    }

    /// <summary>Abstand Punkt ↔ Ebene: der lotrechte Abstand mit dem Fußpunkt
    /// auf der Ebene; mit einer zweiten Ebene auch der Winkel.</summary>
    private void AddPlaneMeasurement(GeometryElement plane, Vec3d point, GeometryElement second)
    {
        // The signed distance is the projection of point minus centre on the unit normal, and the
        // foot is the point moved back along the normal by that amount. For example, with axis
        // (0,0,2), centre (0,0,0) and point (1,2,5), the signed distance is 5 and the foot is
        // (1,2,0). The sign follows the normal's direction.
        var normal = plane.Axis.Normalized();
        var signed = Vec3d.Dot(point - plane.Center, normal);
        var foot = point - normal * signed;
        double? angle = null;
        if (second is not null)
        {
            // The absolute dot product keeps the angle between 0° and 90° whatever way the normals
            // face. Normals 120° apart give cos 0.5 and therefore 60°. The clamp keeps rounding
            // above 1 out of Acos.
            var cos = Math.Abs(Vec3d.Dot(normal, second.Axis.Normalized()));
            angle = Math.Acos(Math.Clamp(cos, 0, 1)) * 180 / Math.PI;
        }
        // The counter is never decremented, so a number removed by undo is not reused.
        var number = ++_measureCounter;
        var measurement = new Measurement(number, foot, point,
            second is null ? MeasureKind.PlanePoint : MeasureKind.PlanePlane, angle,
            second is null ? [plane] : [plane, second]);
        Measurements.Add(measurement);
        // The held plane is released, so the next click starts a fresh measurement.
        _firstPlane = null;
        // The undo step removes this exact measurement object and redraws the flags.
        _undo.Push(new UndoStep(L.F("Maß M{0} entfernt", measurement.Number),
            () => { Measurements.Remove(measurement); PushFlags(); }));
        StatusText = $"M{measurement.Number}: {measurement.DistanceText}" +
                     $"   {measurement.DetailText}";
        PushFlags();
    }

    /// <summary>Die Ebenen der Messungen in der Messfarbe, die gehaltene erste
    /// Ebene weiß.</summary>
    private void AppendPlaneMeasureLines(List<GeometryLine> lines, Func<Vec3d, System.Numerics.Vector3> toScene)
    {
        // The colour's byte channels are scaled to the 0–1 range, and the alpha is opaque.
        var hull = new System.Numerics.Vector4(
            MeasureColor.R / 255f, MeasureColor.G / 255f, MeasureColor.B / 255f, 1f);
        foreach (var measurement in Measurements)
        {
            foreach (var plane in measurement.Planes)
                foreach (var (from, to) in plane.Wire())
                    lines.Add(new GeometryLine(toScene(from), toScene(to), hull));
        }
        // A held first plane is drawn white, so the pending reference stays visible before its
        // measurement exists.
        var held = _firstPlane;
        if (held is not null)
            foreach (var (from, to) in held.Wire())
                lines.Add(new GeometryLine(toScene(from), toScene(to), new(1f, 1f, 1f, 1f)));
    }

    public ICommand AlignToSurfaceCommand => _alignToSurfaceCommand ??= new RelayCommand(() =>
    {
        // The viewport consumes the next click for alignment; this command only arms it and
        // prompts.
        _viewport.AlignOnNextClick = true;
        StatusText = L.T("Auf die Fläche klicken, auf die senkrecht geschaut werden soll.");
    }, null, true);

    /// <summary>Beim Laden die Teile in ihre einzelnen Körper zerlegen. Schon
    /// geladene Gegenstände mit Flächen werden entfernt und neu geladen.</summary>
    public bool SplitBodies
    {
        get => _settings.SplitBodies;
        set
        {
            if (_settings.SplitBodies == value)
                return;
            _settings.SplitBodies = value;
            // The static importer flag is updated before reloading, so the reload below already
            // uses the new setting.
            StepImporter.SplitBodies = value;
            OnPropertyChanged(nameof(SplitBodies));
            // The paths are collected before the objects are removed, and only objects with faces
            // are reloaded.
            var reload = Objects.Where(HasFaces).Select(o => o.Path).ToList();
            // ToList copies the matching objects, so Remove does not modify Objects while it is
            // being enumerated.
            foreach (var object3d in Objects.Where(HasFaces).ToList())
                Remove(object3d);
            if (reload.Count > 0)
                LoadFiles(reload, false);
        }
    }

    public bool ExportVisibleFacesOnly
    {
        get => _exportVisibleFacesOnly;
        set => SetProperty(ref _exportVisibleFacesOnly, value);
    }

    /// <summary>Je Teil-Definition ein Filter, welche ihrer Flächen sichtbar
    /// sind.</summary>
    private async Task<Dictionary<int, bool[]>> VisibleFaceFiltersAsync(SceneObjectViewModel owner)
    {
        StatusText = L.T("Sichtbarkeit je Fläche wird geprüft …");
        var analysis = await AnalyzeFacesAsync(owner, null);
        var stats = owner.Model.Info.PartStats;
        var filters = new Dictionary<int, bool[]>();
        // Für jedes Teil ein Filter, zunächst ohne sichtbare Flächen.
        foreach (var row in owner.AllAnalysisRows)
            filters[row.Stat.Definition] = new bool[row.Stat.Faces];
        for (var f = 0; f < analysis.Mesh.Faces.Length; f++)
            if (analysis.Seen[f] != 0)
            {
                var face = analysis.Mesh.Faces[f];
                // Faces whose definition has no row, or whose index lies past the row's face
                // count, are skipped.
                if (filters.TryGetValue(stats[face.Part].Definition, out var seen) && face.Index < seen.Length)
                    seen[face.Index] = true;
            }
        return filters;
    }

    public ICommand SimplifyPartCommand => _simplifyPartCommand ??= new RelayCommand(async () =>
    {
        if (PartListOwner is not { } owner || _selectedPartRow is not { } row) return;
        // An existing replacement file is never overwritten; it has to be deleted by hand before
        // the part is simplified again.
        if (row.HasReplacement)
        {
            StatusText = L.F("{0} hat schon ein Ersatzteil. Es wird nicht überschrieben; zum Neuberechnen im Ersatz-Ordner löschen.", row.Name);
            return;
        }
        await RunSimplifyAsync(owner, new[] { row });
    });

    /// <summary>Vereinfacht alle eingeblendeten Teile mit einem Vorschlag, der
    /// nicht das Entfernen ist, und ohne Ersatzteil.</summary>
    public ICommand SimplifyDetailedCommand => _simplifyDetailedCommand ??= new RelayCommand(async () =>
    {
        if (PartListOwner is not { } owner) return;
        // Replacements are refreshed first, so HasReplacement reflects the files currently in the
        // folder.
        RefreshReplacements();
        var rows = owner.AnalysisRows
            .Where(r => r.Visible && !r.HasReplacement && !r.SuggestRemove && r.Suggestion.Length > 0).ToList();
        if (rows.Count == 0)
        {
            StatusText = L.T("Keine eingeblendeten Teile mit dem Vorschlag „prüfen: sehr detailliert“ ohne Ersatz.");
            return;
        }
        await RunSimplifyAsync(owner, rows);
    });

    /// <summary>Startet das Vereinfachen und meldet das Ergebnis in der
    /// Statuszeile, Fehler in einem Hinweisfenster.</summary>
    private async Task RunSimplifyAsync(SceneObjectViewModel owner, IReadOnlyList<PartAnalysisRow> rows)
    {
        // Only I/O, import and access errors are caught and shown in a message box; any other
        // exception propagates.
        try
        {
            StatusText = await SimplifyAsync(owner, rows);
        }
        catch (Exception error) when (error is IOException or ImportException or UnauthorizedAccessException)
        {
            StatusText = "";
            MessageBox.Show(L.F("Das Vereinfachen ist fehlgeschlagen:\n{0}", error.Message),
                "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Vereinfacht die gewählten Teile. Das Ergebnis landet im Ordner
    /// „Ersatz“ des Teileordners, das Protokoll in „Vereinfachung.csv“.</summary>
    private async Task<string> SimplifyAsync(SceneObjectViewModel owner, IReadOnlyList<PartAnalysisRow> rows)
    {
        // Each row's first instance is simplified into the row's file in the replacement folder;
        // the jobs are copied on the UI thread before the work moves off it.
        var jobs = rows.Select(row => (row.Instances[0], ReplacementPath(owner, row))).ToList();
        // Like the jobs, these values are read on the UI thread before the work moves to the
        // thread pool.
        var source = owner.Path;
        var partCount = owner.Parts.Count;
        var cancel = owner.Model.Cancellation;
        var dispatcher = Application.Current.Dispatcher;
        var clock = Stopwatch.StartNew();
        // The active-load counter drives IsLoading and is decremented in finally, so a failure
        // never leaves the busy indicator on.
        _activeLoads++;
        OnPropertyChanged(nameof(IsLoading));
        try
        {
            StatusText = L.T("Vereinfachen: Quelldatei wird gelesen …");
            IReadOnlyList<SimplifyResult> results = await Task.Run(() =>
                StepImporter.Simplify(source, partCount, jobs, (stage, fraction) =>
                {
                    // The fraction from the importer is turned into a percentage.
                    var percent = fraction * 100;
                    var elapsed = clock.Elapsed;
                    // Linear estimate: after 30 s at 25 %, the remaining time is 30 × 75 / 25 = 90
                    // s. At 0 % no estimate is shown.
                    var eta = percent > 0
                        ? TimeSpan.FromSeconds(elapsed.TotalSeconds * (100 - percent) / percent) : TimeSpan.Zero;
                    // BeginInvoke posts the progress text to the UI thread without blocking the
                    // worker. Times of an hour or more use h:mm:ss, and shorter times use m:ss.
                    dispatcher.BeginInvoke(() => StatusText =
                        L.F("Vereinfachen: {0} · {1:0}%{2} …", stage, percent,
                            percent > 0 ? "  " + L.F("(noch {0})", eta.ToString(eta.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss")) : ""));
                }, cancel), cancel);
            // The log is appended in the parts folder's Ersatz subfolder once the whole batch has
            // returned.
            AppendSimplifyLog(Path.Combine(PartsFolder(owner), "Ersatz", "Vereinfachung.csv"), rows, results);
            RefreshReplacements();
            // Counts and face totals include only results that wrote a file, so skipped parts do
            // not distort the before-and-after sums.
            var replaced = results.Count(r => r.Written);
            var before = results.Where(r => r.Written).Sum(r => r.FacesBefore);
            var after = results.Where(r => r.Written).Sum(r => r.FacesAfter);
            // Only the first non-empty warning is reported.
            var warning = results.FirstOrDefault(r => r.Warning.Length > 0)?.Warning ?? "";
            return warning.Length > 0
                ? L.F("Vereinfacht: {0:N0} von {1:N0} Teilen, Flächen je Stück {2:N0} → {3:N0} (beim STEP-Export automatisch rot eingesetzt) · Hinweis: {4}", replaced, results.Count, before, after, warning)
                : L.F("Vereinfacht: {0:N0} von {1:N0} Teilen, Flächen je Stück {2:N0} → {3:N0} (beim STEP-Export automatisch rot eingesetzt)", replaced, results.Count, before, after);
        }
        finally
        {
            _activeLoads--;
            OnPropertyChanged(nameof(IsLoading));
        }
    }
}
