/*
 * Exports several scene objects, each into its own file, with shared settings. The flow runs from
 * a dialog through a list of export plans and an overwrite confirmation to the writer, which
 * reloads any source files it replaced. A self-test drives that same path in suffix, folder and
 * overwrite mode and checks the resulting files and scene. The film helpers move the camera frame
 * by frame, saving a screenshot for each frame while running analysis steps. A flag-mode property
 * switches off competing tools when it is turned on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Export;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Die gewählten STL-Objekte in je eine eigene Datei schreiben, alle mit denselben Einstellungen.
    /// </summary>
    private async Task ExportManyAsync(IReadOnlyList<SceneObjectViewModel> views)
    {
        // While functions are locked, the method returns before any dialog is shown.
        if (FunctionsLocked) return;
        // The dialog's folder comes from a folder remembered earlier in this session; failing
        // that, from the settings' last folder if it still exists; otherwise it is an empty
        // string.
        var folder = _exportManyFolder ?? (_settings.LastFolder is { } last && Directory.Exists(last) ? last : "");
        var dialog = new Views.ExportManyDialog(
            views.Select(v => v.Name).ToList(), _exportManyMode, _exportManySuffix, folder)
        {
            Owner = Application.Current.MainWindow
        };
        // Cancelling or closing the dialog (a result of false or null) leaves the remembered mode,
        // suffix and folder untouched.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // Mode and suffix are remembered in every mode, but the folder only in Folder mode, where
        // it is also written to the settings.
        _exportManyMode = dialog.Mode;
        _exportManySuffix = dialog.SuffixValue;
        if (dialog.Mode == ExportManyMode.Folder)
        {
            _exportManyFolder = _settings.LastFolder = dialog.FolderValue;
        }

        var plans = PlanExport(views, dialog.Mode, dialog.SuffixValue, dialog.FolderValue);
        // Skipped plans have no target, so only plans that would really write onto an existing
        // file count here.
        var present = plans.Where(p => p.Target is not null && File.Exists(p.Target!)).ToList();
        if (present.Count > 0)
        {
            // At most 12 names are listed; with 15 existing files the message shows 12 names and a
            // line with an ellipsis, while the count still says 15.
            var names = string.Join("\n", present.Take(12).Select(p => Path.GetFileName(p.Target!)))
                + (present.Count > 12 ? "\n…" : "");
            // No is the default button, so anything other than an explicit Yes aborts before a
            // single file is written.
            if (MessageBox.Show(L.F("{0} vorhandene Dateien werden überschrieben, davon {1} Quelldateien "
                    + "geladener Objekte. Das lässt sich nicht rückgängig machen.\n\n{2}\n\nFortfahren?",
                    present.Count, present.Count(p => p.ReplacesSource), names),
                    L.T("Exportieren"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        var problems = await RunExportPlansAsync(plans);
        if (problems.Count > 0)
        {
            MessageBox.Show(L.T("Nicht alles wurde exportiert:") + "\n\n"
                + string.Join("\n\n", problems), L.T("Exportieren"), MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Plans mit Ziel schreiben; überschriebene Quellen werden aus der Szene entfernt und neu geladen.
    /// Liefert alle Probleme mit Objektnamen.
    /// </summary>
    internal async Task<List<string>> RunExportPlansAsync(IReadOnlyList<ExportPlan> plans)
    {
        // Skipped plans are reported up front as "name: reason" although nothing is attempted for
        // them, so the result covers every object that was not exported.
        var problems = plans.Where(p => p.Skip is not null)
                            .Select(p => p.View.Name + ": " + p.Skip).ToList();
        var targets = plans.Where(p => p.Target is not null).ToList();
        var clock = Stopwatch.StartNew();
        var replaced = new List<SceneObjectViewModel>();
        int written = 0;
        // Each target is handled on its own; a failed write is recorded and the loop moves on to
        // the next one.
        foreach (var plan in targets)
        {
            ExportOutcome outcome;
            try
            {
                // The target directory is created first, which does nothing if it already exists;
                // the null-forgiving operator relies on the target having a directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(plan.Target)!);
                outcome = await WriteObjectAsync(plan.View, plan.Target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors become a failed outcome; any other exception type ends
                // the whole run.
                outcome = new ExportOutcome(false, ex.Message);
            }
            if (!outcome.Ok)
            {
                // Newlines are flattened so each problem stays one paragraph in the final message,
                // where problems are separated by blank lines.
                problems.Add(plan.View.Name + ": " + outcome.Text.Replace('\n', ' '));
                continue;
            }
            written++;
            // Only sources that were actually written are queued for reload; a failed write leaves
            // the old object in the scene.
            if (plan.ReplacesSource)
            {
                replaced.Add(plan.View);
            }
        }
        // Objects are removed and reloaded only after every write has finished, so no write runs
        // against an object that has already left the scene.
        if (replaced.Count > 0)
        {
            foreach (var view in replaced)
            {
                Remove(view);
            }
            // Paths are deduplicated without regard to case, so if several replaced objects share
            // a source file it is loaded once.
            LoadFiles(replaced.Select(v => v.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                false);
            // loading is asynchronous; wait until the objects are back
            await Task.Delay(100);
            while (IsLoading)
            {
                await Task.Delay(50);
            }
        }
        // The count of written files is measured against all plans, skipped ones included: 5 plans
        // with 1 skip and 1 failure give "3 von 5". The time includes waiting for the reload.
        StatusText = L.F("Exportiert: {0} von {1} Objekten in je eine Datei ({2:0.0} s)",
            written, plans.Count, clock.Elapsed.TotalSeconds)
            + (replaced.Count > 0 ? " · " + L.F("{0} überschriebene Dateien neu geladen", replaced.Count) : "");
        return problems;
    }

    /// <summary>
    /// Returns a text report whose first line gives the pass or failure count. It refuses to run on
    /// objects loaded from a path containing Testfiles, because the overwrite step replaces source
    /// files.
    /// </summary>
    internal async Task<string> ExportManyForTestAsync(string stem)
    {
        var text = new StringBuilder();
        int failures = 0;
        if (Objects.Any(o => o.Path.Contains("Testfiles", StringComparison.OrdinalIgnoreCase)))
        {
            return "Abgebrochen: Der Test überschreibt seine Quelldateien und läuft darum nur auf "
                + "Kopien außerhalb von Testfiles.";
        }
        // On success the label is appended; on failure an error line with the observed value is
        // appended and the counter rises. The tuple assignment updates both captured locals.
        void ExpectEq(string label, bool ok, string got) =>
            (text, failures) = (ok ? text.AppendLine($"  {label}")
                : text.AppendLine($"FEHLER: {label} -> {got}"), ok ? failures : failures + 1);
        var all = Objects.ToList();

        // which rows the menu exports for which row
        SelectedObjects = all;
        // With everything selected, a selected row must yield the whole selection; then, with only
        // the first row selected, the last row must yield just itself. The second check is only
        // meaningful with at least two objects.
        ExpectEq("Zeile in der Auswahl: alle gewählten", MenuTargets(all[0]).Count == all.Count, "");
        SelectedObjects = all.Take(1).ToList();
        ExpectEq("Zeile außerhalb der Auswahl: nur diese", MenuTargets(all[^1]).Count == 1, "");
        SelectedObjects = all;

        // the dialog itself at its default size
        var dialog = new Views.ExportManyDialog(all.Select(o => o.Name).ToList(),
            ExportManyMode.Suffix, "_export", Path.GetTempPath())
        { Owner = Application.Current.MainWindow };
        // The dialog is shown without blocking so the test can go on; the 800 ms pause lets it
        // render before the screenshot, and it is closed without a result.
        dialog.Show();
        await Task.Delay(800);
        RealWindowShot(dialog, stem + "_exportmany_dialog.png");
        dialog.Close();

        // suffix, with objects that are not from STL in the selection
        var exportable = all.Count(IsStlObject);
        text.AppendLine($"  {exportable} Objekte aus STL, {all.Count - exportable} andere");
        ExpectEq("mindestens zwei Objekte aus STL", exportable >= 2, "");
        // Running with an empty folder tests suffix mode; requiring the problem count to equal the
        // non-STL count makes any unexpected write failure show up as a mismatch.
        var plans = PlanExport(all, ExportManyMode.Suffix, "_probe", "");
        var problems = await RunExportPlansAsync(plans);
        ExpectEq("Nicht-STL ausgelassen und gemeldet",
            plans.Where(p => !IsStlObject(p.View)).All(p => p.Target is null && p.Skip is not null)
            && problems.Count == all.Count - exportable, "");
        // Each STL target must exist, sit in its source's directory, have a name ending in _probe
        // and leave its source alone.
        foreach (var plan in plans.Where(p => IsStlObject(p.View)))
        {
            ExpectEq("Erweiterung: " + Path.GetFileName(plan.Target ?? plan.View.Name),
                plan.Target is not null && File.Exists(plan.Target) && !plan.ReplacesSource
                && SamePath(Path.GetDirectoryName(plan.Target)!, Path.GetDirectoryName(plan.View.Path)!)
                && Path.GetFileNameWithoutExtension(plan.Target)!.EndsWith("_probe", StringComparison.Ordinal),
                plan.Skip ?? "");
        }
        // Because no source is replaced in suffix mode, the scene must keep the same objects in
        // the same order.
        ExpectEq("Erweiterung: Objekte bleiben", Objects.SequenceEqual(all), string.Join(" | ", problems));
        text.AppendLine($"  Status „{StatusText}“");

        // each object in its own file in one folder
        var folder = stem + "_exportmany";
        // The folder is emptied first so files left by an earlier run cannot make the checks pass.
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
        plans = PlanExport(all, ExportManyMode.Folder, "", folder);
        problems = await RunExportPlansAsync(plans);
        var folderPlans = plans.Where(p => IsStlObject(p.View)).ToList();
        // A distinct, case-insensitive target count equal to the plan count proves that no two
        // objects were given the same file name in the folder.
        ExpectEq("Verzeichnis: je Objekt eine eigene Datei",
            folderPlans.All(p => p.Target is not null) && folderPlans.Select(p => p.Target).Distinct(StringComparer.OrdinalIgnoreCase).Count() == folderPlans.Count
                && problems.Count == all.Count - exportable, string.Join(" | ", problems));
        text.AppendLine($"  {string.Join(", ", folderPlans.Select(p => Path.GetFileName(p.Target)))}");

        // overwriting: every STL object is moved first, then each file replaces its source; the
        // reloaded object must sit where the moved one was in the scene
        var before = new Dictionary<string, (Bounds3d Hull, long Tris, DateTime Date)>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in all.Where(IsStlObject))
        {
            // The centre of the local bounds, mapped into scene coordinates, serves as the pivot
            // of the rotation.
            var moved = _scene.ToScene(v.Model, v.Model.LocalBounds).Center;
            // The object gets a non-identity pose built from its old pose, a rotation about that
            // centre and a translation by (12, -7, 5), so the overwrite has a real transform to
            // write.
            v.Model.Pose = RigidTransform.Translation(new Vec3d(12, -7, 5))
                .After(RigidTransform.RotationAbout(2, 20, moved))
                .After(v.Model.Pose);
            var (hull, _, tris) = WorldStats(v.Model);
            before[v.Path] = (hull, tris, File.GetLastWriteTimeUtc(v.Path));
        }
        plans = PlanExport(all, ExportManyMode.Overwrite, "", "");
        // The replacing plans are counted from the plans themselves, because the run removes those
        // views from Objects.
        int replacing = plans.Count(p => p.ReplacesSource);
        text.AppendLine($"  Überschreiben: {replacing} von {plans.Count} ersetzen ihre Quelle"
            + string.Concat(plans.Where(p => p.Skip is not null).Select(p => "\n    ausgelassen " + p.View.Name + ": " + p.Skip)));
        problems = await RunExportPlansAsync(plans);
        // An unchanged object count shows that every object removed for reload came back.
        ExpectEq("Überschreiben: mindestens eine Quelle ersetzt, Zahl der Objekte gleich",
            replacing > 0 && Objects.Count == all.Count, $"{Objects.Count} Objekte");
        foreach (var p in plans.Where(p => p.ReplacesSource))
        {
            // The reloaded object is found by its source path, and the old view must no longer be
            // in the scene.
            var fresh = Objects.FirstOrDefault(o => SamePath(o.Path, p.View.Path));
            ExpectEq(Path.GetFileName(p.View.Path) + ": neu geladen, altes Objekt weg",
                fresh is not null && !Objects.Contains(p.View), "");
            if (fresh is not null && before.TryGetValue(p.View.Path, out var was))
            {
                var now = WorldStats(fresh.Model);
                double diag = was.Hull.Size.Length;
                // Drift is the larger of the distances between the min and max corners. The
                // tolerance scales with the old diagonal: a 200 mm diagonal allows 0.1 mm. The
                // file must be newer and the reloaded pose identity.
                double drift = Math.Max((now.Bounds.Min - was.Hull.Min).Length, (now.Bounds.Max - was.Hull.Max).Length);
                // the export writes the object as it lies in the scene, so the reloaded object's hull
                // matches the old one and it has no pose of its own
                ExpectEq(Path.GetFileName(p.View.Path)
                    + ": Datei neu geschrieben, Hülle wie vorher in der Szene, ohne eigene Lage",
                    File.GetLastWriteTimeUtc(p.View.Path) > was.Date && drift <= 0.0005 * diag
                    && fresh.Model.Pose.IsIdentity,
                    $"{drift:0.####} mm daneben bei {diag:0.#} mm Diagonale, Dreiecke {now.Triangles:N0} gegen {was.Tris:N0}");
            }
        }
        // After overwriting, only skipped plans may appear as problems.
        ExpectEq("Überschreiben: keine unerwarteten Probleme",
            problems.Count == plans.Count(p => p.Skip is not null), string.Join(" | ", problems));
        text.AppendLine($"  Status „{StatusText}“");
        if (Application.Current.MainWindow is { } mw)
        {
            RealWindowShot(mw, stem + "_exportmany.png");
        }
        // The summary line is inserted at the start only now, because the failure count is known
        // only at the end.
        text.Insert(0, "Export mehrerer Objekte: " + (failures == 0 ? "alles bestanden" : failures + " Fehler") + "\n");
        return text.ToString();
    }

    /// <summary>
    /// Waits up to a second for full detail, then for the dispatcher to go idle so the frame is
    /// drawn, then saves it as 00000.png, 00001.png and so on.
    /// </summary>
    private async Task FilmFrameAsync()
    {
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(1));
        await Application.Current.Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.ApplicationIdle);
        RealWindowShot(Application.Current.MainWindow!, Path.Combine(_filmDir,
            (_filmFrame++).ToString("00000") + ".png"));
    }

    private async Task FilmMoveAsync(double seconds, double yaw = 0, double pitch = 0, double zoom = 1,
        Vec3d? pivot = null)
    {
        // At 30 frames per second, 2 seconds give 60 frames; if seconds times 30 rounds to zero,
        // no frame is produced.
        int count = (int)Math.Round(seconds * 30);
        var camera = _viewport.Camera;
        // Without a pivot, the camera orbits the centre of the scene bounds.
        var center = pivot ?? _scene.Bounds(true).Center;
        double previous = 0;
        for (int i = 1; i <= count; i++)
        {
            // ease in and out: a linear walk stops dead at every joint between two
            // legs, which reads as a broken move rather than a slower one
            double t = (double)i / count;
            double eased = t * t * (3 - 2 * t);
            // Each frame applies only the growth of the eased value, and these steps add up to 1.
            // So yaw and pitch end at their full degrees, and the eye distance ends at zoom to the
            // power 1; with zoom 0.72 it ends at 72%.
            double step = eased - previous;
            previous = eased;
            camera.Orbit(yaw * step * Math.PI / 180, pitch * step * Math.PI / 180, center);
            camera.Eye = center + (camera.Eye - center) * Math.Pow(zoom, step);
            _viewport.UserMovedCamera = true;
            await FilmFrameAsync();
        }
    }

    private void FilmView(double yaw, double pitch)
    {
        // The view angles are set and the scene is fitted before each scene's move starts, so each
        // clip opens on a known framing.
        _viewport.Camera.SetView(yaw, pitch);
        _viewport.FitAll();
    }

    private async Task FilmTerrainAsync(StringBuilder text)
    {
        FilmView(205, -24);
        text.AppendLine(SceneSummary);
        text.AppendLine(CoordinatesInfo);
        // Seven seconds give 210 frames, turning 42° in yaw and 5° in pitch while closing to 72%
        // of the distance.
        await FilmMoveAsync(7, 42, 5, 0.72);
    }

    private async Task FilmTextureAsync()
    {
        FilmView(120, -14);
        await FilmMoveAsync(4.5, 70, 0, 0.85);
    }

    private async Task FilmAssemblyAsync(StringBuilder text)
    {
        // First throws if no object has parts; the same holds in the planning and deviation
        // scenes.
        var head = Objects.First(o => o.HasParts);
        Selected = head;
        FilmView(55, -24);
        await FilmMoveAsync(1, 10);
        text.AppendLine(AutoColorPartsForTest());
        await FilmMoveAsync(1.2, 10);
        // the section moving through the part
        SectionAxis = 1;
        SectionPosition = 0.05;
        SectionEnabled = true;
        // The section plane travels on axis 1 from 0.05 to 0.55 over 60 frames, and each frame
        // turns the camera by 0.1°, 6° in all.
        for (int i = 1; i <= 60; i++)
        {
            SectionPosition = 0.05 + 0.5 * i / 60.0;
            _viewport.Camera.Orbit(0.1 * Math.PI / 180, 0, _scene.Bounds(true).Center);
            await FilmFrameAsync();
        }
        await FilmMoveAsync(0.6, 4);
        head.ToggleAutoColors();
        ActivePanel = "PartList";
        await CheckVisibilityAsync();
        text.AppendLine(head.VisibilitySummary);
        await FilmMoveAsync(2, 6);
        head.ToggleVisibilityColors();
        await FilmMoveAsync(1.5, 6);
        head.ToggleVisibilityColors();
        head.HideOccludedParts();
        await FilmMoveAsync(2.2, 8);
        SectionEnabled = false;
        await FilmMoveAsync(0.8, 4);
    }

    private async Task FilmPlanningAsync(StringBuilder text)
    {
        Selected = Objects.First(o => o.HasParts);
        FilmView(235, -28);
        ActivePanel = "Planning";
        await Task.Delay(300);
        await FilmMoveAsync(0.7, 5);
        await RunPlanningAsync();
        text.AppendLine(PlanningSummary);
        await FilmMoveAsync(5.5, 55, -6, 0.9);
    }

    private async Task FilmDeviationAsync(StringBuilder text, string folder)
    {
        // The measured object is the first one that is not the reference, so at least two objects
        // are needed.
        Reference = Objects.First(o => o.HasParts);
        Measured = Objects.First(o => o != Reference);
        Prealign = true;
        ActivePanel = "Deviation";
        Range = 1.0;
        Tolerance = 0.1;
        FilmView(235, -26);
        await FilmMoveAsync(1.8, 10);
        var clock = Stopwatch.StartNew();
        await AlignAsync(null, null, false);
        text.AppendLine($"Ausrichten {clock.Elapsed.TotalSeconds:0.0} s: {AlignmentInfo}");
        FilmView(245, -26);
        await FilmMoveAsync(1.8, 10);
        clock.Restart();
        await ComputeDeviationAsync();
        text.AppendLine($"Abweichung {clock.Elapsed.TotalSeconds:0.0} s: {DeviationSummary}");
        FilmView(255, -26);
        await FilmMoveAsync(4.5, 70, -8);
        text.AppendLine(AddMinMaxFlagsForTest());
        await FilmMoveAsync(3, 25);
        string report = Path.Combine(folder, "bericht.pdf");
        await WriteReportAsync(report);
        text.AppendLine("Bericht: " + report);
    }

    private async Task FilmTerrainCompareAsync(StringBuilder text, string folder)
    {
        // Indexing the first two objects needs at least two loaded; otherwise it throws.
        Reference = Objects[0];
        Measured = Objects[1];
        ActivePanel = "Deviation";
        Range = 15.0;
        Tolerance = 1.0;
        FilmView(235, -32);
        await FilmMoveAsync(1.2, 6, 0);
        var clock = Stopwatch.StartNew();
        await ComputeDeviationAsync();
        text.AppendLine($"Abweichung {clock.Elapsed.TotalSeconds:0.0} s: {DeviationSummary}");
        FilmView(241, -32);
        await FilmMoveAsync(6, 60, -8);
        text.AppendLine(AddMinMaxFlagsForTest());
        await FilmMoveAsync(2.5, 15);
        string report = Path.Combine(folder, "bericht.pdf");
        await WriteReportAsync(report);
        text.AppendLine("Bericht: " + report);
    }

    private async Task FilmCsfAsync(StringBuilder text)
    {
        // Without an active scan, the scene fails at once with an exception instead of filming an
        // empty panel.
        var session = ActiveScan ?? throw new InvalidOperationException("Keine CSF geladen");
        await ScanDetailsForTestAsync();
        ActivePanel = "Scan";
        ScanMesh = session.Meshes[0];
        await FilmMoveAsync(1, 8);
        await AnalyzeScanAsync();
        text.AppendLine(ScanResultText);
        // Each map kind is shown for 2.5 seconds (75 frames) while the camera turns 20°.
        foreach (var kind in new[] { CsfMapKind.Coverage, CsfMapKind.Distance })
        {
            ScanMap = kind;
            await FilmMoveAsync(2.5, 20);
        }
        ScanShowPath = true;
        await FilmMoveAsync(2.5, 20);
    }

    /// <summary>
    /// Computed on read from DeviationFlags; this property raises no change notice of its own.
    /// </summary>
    public bool HasFlags => DeviationFlags.Count > 0;

    public bool FlagMode
    {
        get => _flagMode;
        set
        {
            // Only a real change to true switches off measuring and the geometry tool; setting
            // false or the same value changes nothing else.
            if (!SetProperty(ref _flagMode, value) || !value)
            {
                return;
            }
            MeasureMode = false;
            GeometryToolOff();
        }
    }
}
