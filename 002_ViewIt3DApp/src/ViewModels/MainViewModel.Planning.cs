/*
 * Drives scan planning for the current planning object and the exports built on it.
 * AnalyzeFacesAsync first works out which mesh faces can be seen. The result is cached by owner,
 * hidden-part set and inside flag. ScanPlanning.Plan then runs on that analysis on a background
 * thread. The fields _faceAnalysis and _planning hold the shared state that the bindable
 * properties, the viewport markers and the export commands read. Target and summary exports do
 * nothing until a planning run has finished. The visibility STL export needs only an owner and
 * reuses or computes the analysis itself. ForgetPlanningIfGone drops both fields once their object
 * is no longer loaded.
 */
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Text;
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

public sealed partial class MainViewModel : ObservableObject
{
    // --- Zielvorgabe -------------------------------------------------------

    /// <summary>Abstand in mm – ergänzt den gewählten Durchmesser.</summary>
    public double? PlanningSpacing
    {
        get => _planningSpacing;
        // Zero, negative and null values are all stored as null, so a spacing of -5 or 0 means the
        // same as no spacing given.
        set => SetProperty(ref _planningSpacing, value is > 0 ? value : null);
    }

    /// <summary>Auflösung des Scans in mm.</summary>
    public double PlanningScanResolution
    {
        get => _planningScanResolution;
        // Clamped to at least 0.01 mm, so an entry of 0 is stored as 0.01.
        set => SetProperty(ref _planningScanResolution, Math.Max(0.01, value));
    }

    public bool IsPlanning
    {
        get => _isPlanning;
        // CanPlan has no backing field, so it is notified here, and only when SetProperty reports
        // an actual change.
        private set { if (SetProperty(ref _isPlanning, value)) OnPropertyChanged(nameof(CanPlan)); }
    }

    public bool CanPlan => !_isPlanning;

    public double PlanningProgress
    {
        get => _planningProgress;
        private set => SetProperty(ref _planningProgress, value);
    }

    public bool HasPlanning => _planning != null;

    public string PlanningSummary
    {
        get
        {
            var p = _planning;
            if (p == null) return L.T("Noch nicht berechnet. Grundlage ist die von außen und aus Hohlräumen sichtbare Oberfläche der eingeblendeten Teile.");
            // Relies on the planning result marking at least one target row as Selected, because
            // First throws when none matches.
            var best = p.Targets.First(t => t.Selected);
            var sb = new StringBuilder();
            sb.AppendLine(L.F("Sichtbare Fläche: {0:0.00} m²", p.VisibleAreaM2));
            sb.AppendLine(L.F("Ø {0:0.#} mm alle {1:0.#} mm: rund {2:N0} Targets, platziert {3:N0}",
                best.Diameter, best.Spacing, best.Estimate, best.Placed));
            sb.AppendLine(L.F("Von oben {0:N0}, rundherum {1:N0}, nur von innen {2:N0}",
                p.SeenFromTop, p.SeenFromSide, p.SeenFromInside));
            sb.Append(L.F("Nicht nutzbar: {0:P0} zu schmal oder zu randnah, {1:P0} zu stark gekrümmt",
                p.TooNarrowShare, p.TooCurvedShare));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Before any planning these lists return empty arrays rather than null, so bound lists simply
    /// show nothing.
    /// </summary>
    public IReadOnlyList<TargetRow> PlanningTargets => _planning?.Targets ?? Array.Empty<TargetRow>();
    public IReadOnlyList<MeshRow> PlanningMeshes => _planning?.Meshes ?? Array.Empty<MeshRow>();
    public IReadOnlyList<ResolutionClass> PlanningClasses => _planning?.ResolutionClasses ?? Array.Empty<ResolutionClass>();
    public IReadOnlyList<FinePart> PlanningFineParts => _planning?.FineParts ?? Array.Empty<FinePart>();

    public string PlanningFineText
    {
        get
        {
            var p = _planning;
            if (p == null) return "";
            // Uses the resolution stored in the result's Config, so the text reflects the settings
            // of the last run, not the current PlanningScanResolution.
            return p.FineParts.Count == 0
                ? L.F("Keine Teile brauchen eine feinere Auflösung als {0:0.0#} mm.", p.Config.ScanResolution)
                : L.F("{0:N0} Teile brauchen eine feinere Auflösung als {1:0.0#} mm:", p.FineParts.Count, p.Config.ScanResolution);
        }
    }

    /// <summary>Markierungen an den Target-Stellen im Ansichtsfenster anzeigen.</summary>
    public bool ShowTargets
    {
        get => _showTargets;
        // Markers are rebuilt only when the toggle really changes.
        set { if (SetProperty(ref _showTargets, value)) UpdateTargetMarkers(); }
    }

    private void UpdateTargetMarkers()
    {
        List<Vector3> points;
        // Markers appear only when the toggle is on, the Planning panel is active and both a
        // planning and its analysis exist. In every other case an empty list clears them.
        if (_showTargets && ActivePanel == "Planning" && _planning is { } p && _faceAnalysis is { } fa)
        {
            points = p.Placed.Select(t =>
            {
                // Placed positions are in model coordinates of the analysed object. They are
                // mapped into scene space for that model and then narrowed to float for the
                // renderer.
                var s = _scene.ToScene(fa.Owner.Model, new Vec3d(t.Position.X, t.Position.Y, t.Position.Z));
                return new Vector3((float)s.X, (float)s.Y, (float)s.Z);
            }).ToList();
        }
        else points = new List<Vector3>();

        _renderer.Markers = points;
        // The viewport is invalidated so the new marker list is drawn.
        _viewport.Invalidate();
    }

    /// <summary>Die Planung bleibt beim Objektwechsel stehen – ist ihr Objekt nicht mehr
    /// geladen, wird sie abgeräumt.</summary>
    private void ForgetPlanningIfGone()
    {
        // Raised on every call because the planning owner can change with the object selection
        // even when the planning is kept.
        OnPropertyChanged(nameof(PlanningOwner));

        // The planning survives object switches and is discarded only when its owner has been
        // removed from Objects.
        if (_faceAnalysis is { } fa && !Objects.Contains(fa.Owner))
        {
            _faceAnalysis = null;
            _planning = null;
            // This list of dependent properties matches the one in RunPlanningAsync, and both must
            // be kept in step.
            foreach (var p in new[] { nameof(HasPlanning), nameof(PlanningSummary), nameof(PlanningTargets),
                nameof(PlanningMeshes), nameof(PlanningClasses), nameof(PlanningFineParts), nameof(PlanningFineText) })
                OnPropertyChanged(p);
            UpdateTargetMarkers();
        }
    }

    /// <summary>
    /// Falls back to a single entry, the object's name, when the model info lists no parts.
    /// </summary>
    private IReadOnlyList<string> PartNames(SceneObjectViewModel owner)
        => owner.Model.Info is { Parts.Count: > 0 } info ? info.Parts : new List<string> { owner.Name };

    /// <summary>Definition der einzelnen Teile.</summary>
    private static IReadOnlyList<int> PartDefinitions(SceneObjectViewModel owner)
        => owner.Model.Info is { PartStats.Count: > 0 } info
            ? info.PartStats.Select(s => s.Definition).ToList()
            : new List<int> { 0 };

    /// <summary>
    /// Returns the cached analysis when owner, hidden parts and inside mode are unchanged.
    /// Otherwise it builds the face mesh and computes visibility on the thread pool.
    /// </summary>
    private async Task<FaceAnalysis> AnalyzeFacesAsync(SceneObjectViewModel owner, IProgress<double> progress)
    {
        // Sorting makes the key independent of hiding order, so hidden parts {5, 2} and {2, 5}
        // both give "2,5".
        var hiddenKey = string.Join(',', owner.Model.HiddenParts.Order());
        // Captured once so the background computation and the cache key use the same value even if
        // the setting changes mid-run.
        bool inside = _visibilityInside;

        // Was bereits geprüft wurde, nicht noch einmal prüfen. Der Planungs- und der
        // STL-Export benutzen denselben Rechenlauf.
        if (_faceAnalysis is { } cached && ReferenceEquals(cached.Owner, owner)
            && cached.HiddenKey == hiddenKey && cached.Inside == inside)
            return cached;

        var model = owner.Model;
        List<int> parts;
        // The part index of each mesh is copied under the model's lock before the renderer is
        // asked for the geometry.
        lock (model.Sync) parts = model.Meshes.Select(m => m.Part).ToList();

        var raw = _renderer.ReadMeshes(model);
        // Pairs renderer data with parts by index, so ReadMeshes must return meshes in the same
        // order and count as model.Meshes.
        var meshes = raw.Select((d, i) => new PartMesh(parts[i], d.Item1, d.Item2)).ToList();

        // The null-forgiving operators assume the model carries part face information, which the
        // planning owner is expected to have.
        var faces = model.Info!.PartFaces!;
        var hidden = new HashSet<int>(model.HiddenParts);

        // Mesh building and visibility run off the UI thread, and progress comes back through the
        // supplied IProgress.
        var result = await Task.Run(() =>
        {
            var mesh = FaceMesh.Build(meshes, faces, hidden);
            var seen = FaceVisibility.Compute(mesh, inside, progress);
            return new FaceAnalysis(owner, hiddenKey, inside, mesh, seen);
        });
        // The cache is written after the await, so a run that throws leaves the previous analysis
        // in place. While a planning exists, its own analysis stays in place.
        if (_planning == null) _faceAnalysis = result;
        return result;
    }

    /// <summary>
    /// Created lazily on first access. Any failure except cancellation clears the status text and
    /// is shown in a warning box, while cancellation is not caught here.
    /// </summary>
    public ICommand RunPlanningCommand => _runPlanningCommand
        ??= new RelayCommand(async () =>
        {
            try { await RunPlanningAsync(); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                StatusText = "";
                MessageBox.Show(L.F("Die Planung konnte nicht berechnet werden:\n{0}", ex.Message),
                    "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });

    private async Task RunPlanningAsync()
    {
        // Guards against a second run starting while one is in progress.
        if (_isPlanning) return;
        var owner = PlanningOwner;
        if (owner == null) { StatusText = L.T("Für die Planung bitte eine STEP- oder IGES-Datei laden."); return; }

        // Setting IsPlanning disables CanPlan. The finally block resets it even when analysis or
        // planning throws.
        IsPlanning = true;
        PlanningProgress = 0;
        var clock = Stopwatch.StartNew();
        try
        {
            StatusText = L.T("Planung: Sichtbarkeit je Fläche wird geprüft …");
            var analysis = await AnalyzeFacesAsync(owner,
                new Progress<double>(v => PlanningProgress = v * 0.7));

            StatusText = L.T("Planung: Targets werden gesetzt …");
            var config = new PlanningConfig
            {
                TargetDiameter = _planningDiameter,
                TargetSpacing = _planningSpacing,
                ScanResolution = _planningScanResolution,
            };
            var names = PartNames(owner);
            var definitions = PartDefinitions(owner);
            var progress = new Progress<double>(v => PlanningProgress = 0.7 + v * 0.3);

            // Plan receives the names and definitions gathered on the UI thread and runs on the
            // thread pool.
            _planning = await Task.Run(() => ScanPlanning.Plan(analysis.Mesh, analysis.Seen, names, definitions, config, progress));
            // Stored after planning so markers and exports use exactly the analysis that produced
            // this planning. While a planning exists, AnalyzeFacesAsync no longer replaces it.
            _faceAnalysis = analysis;

            foreach (var p in new[] { nameof(HasPlanning), nameof(PlanningSummary), nameof(PlanningTargets),
                nameof(PlanningMeshes), nameof(PlanningClasses), nameof(PlanningFineParts), nameof(PlanningFineText) })
                OnPropertyChanged(p);
            UpdateTargetMarkers();

            StatusText = L.F("Planung fertig in {0:0.0} s: {1:N0} Targets auf {2:0.00} m² sichtbarer Fläche",
                clock.Elapsed.TotalSeconds, _planning.Placed.Count, _planning.VisibleAreaM2);
        }
        finally
        {
            IsPlanning = false;
        }
    }

    /// <summary>
    /// Opens in the last used folder when that folder still exists. The path is assigned even when
    /// the dialog is cancelled, so callers must check the return value.
    /// </summary>
    private bool AskSave(string title, string filter, string fileName, out string path)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = FileNames.Clean(fileName, "Datei"),
        };
        if (_settings.LastFolder is { } dir && Directory.Exists(dir)) dialog.InitialDirectory = dir;
        var ok = dialog.ShowDialog() == true;
        path = dialog.FileName;
        return ok;
    }

    public ICommand ExportTargetsCommand => _exportTargetsCommand
        ??= new RelayCommand(() =>
        {
            // Needs both a planning and its analysis, because the target files combine the
            // placements with the analysed mesh and part names.
            if (_planning == null || _faceAnalysis is not { } fa) return;
            if (!AskSave(L.T("Targets speichern"), "CSV (*.csv)|*.csv",
                L.F("Targets_{0}.csv", Path.GetFileNameWithoutExtension(fa.Owner.Name)), out var csv)) return;
            try
            {
                // Writes the CSV and an XYZ point file next to it and returns the XYZ path for the
                // status message.
                var xyz = WriteTargetFiles(csv);
                StatusText = L.F("Targets gespeichert: {0} und {1} (Punktwolke für Control X / VXelements)",
                    Path.GetFileName(csv), Path.GetFileName(xyz));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(L.F("Die Targets konnten nicht gespeichert werden:\n{0}", ex.Message),
                    "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });

    /// <summary>CSV für die Auswertung, XYZ als Punktwolke für Control X / VXelements.</summary>
    private string WriteTargetFiles(string csv)
    {
        // Safe to dereference only because the command checked both fields before calling.
        var fa = _faceAnalysis!;
        // Same folder and name with a different extension, so Targets_A.csv gets Targets_A.xyz.
        var xyz = Path.ChangeExtension(csv, ".xyz");
        ScanPlanning.WriteTargets(csv, xyz, _planning!, fa.Mesh, PartNames(fa.Owner),
            fa.Owner.Model.Origin);
        return xyz;
    }

    /// <summary>Das auf Sichtbarkeit geprüfte Netz in zwei STL-Dateien: die Flächen, die von
    /// außen oder aus einem Hohlraum zu sehen sind, und die, die unsichtbar im Inneren liegen.</summary>
    public ICommand ExportVisibleStlCommand => _exportVisibleStlCommand
        ??= new RelayCommand(async () =>
        {
            // Needs only an owner, not a planning, because the analysis is reused from the cache
            // or computed on demand.
            if (PlanningOwner is not { } owner) return;
            var baseName = Path.GetFileNameWithoutExtension(owner.Name);
            if (!AskSave(L.T("Sichtbare und verdeckte Flächen speichern"), "STL (*.stl)|*.stl",
                baseName + L.T("Dateiname::_sichtbar") + ".stl", out var stl)) return;
            try { StatusText = await WriteVisibilityStlAsync(owner, stl); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MessageBox.Show(L.F("Die STL-Dateien konnten nicht gespeichert werden:\n{0}", ex.Message),
                    "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });

    private async Task<string> WriteVisibilityStlAsync(SceneObjectViewModel owner, string visiblePath)
    {
        StatusText = L.T("Sichtbarkeit je Fläche wird geprüft …");
        // Here the analysis uses the whole progress range, since no placement step follows.
        var analysis = await AnalyzeFacesAsync(owner, new Progress<double>(v => PlanningProgress = v));

        var baseName = Path.GetFileNameWithoutExtension(visiblePath);
        // Übersetzte und deutsche Endung abschneiden, sonst entstünde Name_sichtbar_verdeckt.stl.
        foreach (var marker in new[] { L.T("Dateiname::_sichtbar"), "_sichtbar" })
            if (baseName.EndsWith(marker, StringComparison.OrdinalIgnoreCase))
            { baseName = baseName[..^marker.Length]; break; }
        // GetDirectoryName can return null, and the empty fallback then gives a path relative to
        // the working directory.
        var hiddenPath = Path.Combine(Path.GetDirectoryName(visiblePath) ?? "", baseName + L.T("Dateiname::_verdeckt") + ".stl");

        var origin = owner.Model.Origin;
        // Both files are written one after the other in one background task. The predicates are
        // complements, so every face goes to exactly one file. The returned counts feed the status
        // message.
        var (visible, hidden) = await Task.Run(() =>
            (ScanPlanning.WriteFacesStl(visiblePath, analysis.Mesh, f => analysis.Seen[f] != FaceSeen.None, origin, "VIEW IT 3D sichtbar"),
             ScanPlanning.WriteFacesStl(hiddenPath, analysis.Mesh, f => analysis.Seen[f] == FaceSeen.None, origin, "VIEW IT 3D verdeckt")));

        return L.F("{0}: {1:N0} Dreiecke sichtbar · {2}: {3:N0} Dreiecke verdeckt",
            Path.GetFileName(visiblePath), visible, Path.GetFileName(hiddenPath), hidden);
    }

    public ICommand ExportSummaryCommand => _exportSummaryCommand
        ??= new RelayCommand(() =>
        {
            // Requires a finished planning. The size-class section below additionally uses the
            // owner's analysis rows.
            if (_planning == null || PlanningOwner is not { } owner) return;
            if (!AskSave(L.T("Prognose speichern"), "CSV (*.csv)|*.csv",
                L.F("Prognose_{0}.csv", Path.GetFileNameWithoutExtension(owner.Name)), out var csv)) return;
            try { WriteSummary(owner, _planning, csv); StatusText = L.F("Prognose gespeichert: {0}", csv); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(L.F("Die Prognose konnte nicht gespeichert werden:\n{0}", ex.Message),
                    "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });

    private static void WriteSummary(SceneObjectViewModel owner, PlanningResult p, string path)
    {
        // Rows built through Row are formatted with the current culture, matching the localized
        // header lines.
        var c = System.Globalization.CultureInfo.CurrentCulture;
        var sb = new StringBuilder();
        // Formats the interpolated row with the captured culture, so decimal separators follow the
        // user's settings.
        void Row(FormattableString line) => sb.AppendLine(line.ToString(c));

        // Semicolons in the object name become commas so the name stays in one CSV column.
        sb.AppendLine(L.F("Datei;{0}", owner.Name.Replace(';', ',')));
        sb.AppendLine(L.F("Sichtbare Fläche m²;{0:0.000}", p.VisibleAreaM2));
        sb.AppendLine(L.F("Zu schmal oder zu randnah;{0:P1}", p.TooNarrowShare));
        sb.AppendLine(L.F("Zu stark gekrümmt;{0:P1}", p.TooCurvedShare));
        sb.AppendLine();
        sb.AppendLine(L.T("Targets"));
        sb.AppendLine(L.T("Durchmesser mm;Außen mm;Abstand mm;Nutzbare Fläche m²;Schätzung;Platziert;Gewählt"));
        var yesNo = L.T("ja");
        foreach (var t in p.Targets)
            Row($"{t.Diameter:0.#};{t.OuterDiameter:0.#};{t.Spacing:0.#};{t.UsableAreaM2:0.000};{t.Estimate};{t.Placed};{(t.Selected ? yesNo : "")}");
        sb.AppendLine();
        sb.AppendLine(L.T("Netzgröße"));
        sb.AppendLine(L.T("Auflösung mm;Punkte;Dreiecke;STL MB"));
        foreach (var m in p.Meshes)
            Row($"{m.Resolution:0.0#};{m.Points};{m.Triangles};{m.StlMb:0.0}");
        sb.AppendLine();
        sb.AppendLine(L.T("Nötige Scan-Auflösung (kleinstes sichtbares Loch)"));
        sb.AppendLine(L.T("Auflösung;Teile;Instanzen;Sichtbare Fläche m²"));
        foreach (var c2 in p.ResolutionClasses)
            Row($"{c2.RequiredText};{c2.Parts};{c2.Instances};{c2.AreaM2:0.000}");
        sb.AppendLine();
        sb.AppendLine(L.T("Teile feiner als die Scan-Auflösung"));
        sb.AppendLine(L.T("Name;Instanzen;Kleinstes Loch mm;Nötige Auflösung mm;Sichtbare Fläche m²"));
        foreach (var f in p.FineParts)
            Row($"{f.Name.Replace(';', ',')};{f.Instances};{f.MinHole:0.##};{f.Required:0.0#};{f.AreaM2:0.0000}");

        // The size-class section is written only when the object has analysis rows.
        if (owner.AnalysisRows.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(L.T("Größenklassen (Raumdiagonale)"));
            sb.AppendLine(L.T("Diagonale mm;Teile;Instanzen;Flächen gesamt"));
            double low = 0;
            // Classes are half-open [low, high), so a diagonal of exactly 25 counts in "25 to 50".
            // The last class has an infinite upper bound and is labelled "from 1000".
            foreach (var high in new[] { 10.0, 25, 50, 100, 250, 500, 1000, double.PositiveInfinity })
            {
                var cls = owner.AnalysisRows.Where(r => r.Diagonal >= low && r.Diagonal < high).ToList();
                var label = double.IsInfinity(high) ? L.F("ab {0:0}", low) : L.F("{0:0} bis {1:0}", low, high);
                // Faces are summed as long so large assemblies cannot overflow an int total.
                Row($"{label};{cls.Count};{cls.Sum(r => r.Count)};{cls.Sum(r => (long)r.Faces)}");
                low = high;
            }
        }

        // The UTF8Encoding(true) argument writes a byte order mark at the start of the file.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }
}
