/*
 * Runs three async tasks for the main view model. The first exports the object to STEP in several
 * poses, reloads each file through the normal loader and builds a pass/fail report. It sets the
 * object's pose and part visibility back at the end. The second resizes the main window,
 * dispatches to a film scene by name and reports the frame count kept in shared fields. The third
 * cancels a running scan analysis, polls until it ends and restarts it only if the same entry is
 * still shown.
 */
using System.IO;
using System.Text;
using System.Windows;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Export;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;

namespace ViewIt3D.App.ViewModels;
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Writes the object as STEP in several poses, loads each file again and compares its hull,
    /// vertex centroid, triangle count and parts with the original.
    /// </summary>
    public async Task<string> SelfTestStepExportAsync(SceneObjectViewModel vm, string path)
    {
        var text = new StringBuilder();
        int failures = 0;
        // Counts each failed check and appends one line per check, starting "ok" or "FEHLER", with
        // the detail after a colon only when it is not empty.
        void Check(string name, bool ok, string detail)
        {
            if (!ok) failures++;
            text.Append(ok ? "ok      " : "FEHLER  ").Append(name);
            if (detail.Length > 0) text.Append(": ").Append(detail);
            text.Append('\n');
        }

        SceneObject model = vm.Model;
        Check("Objekt gilt als CAD, STEP steht im Dialog vorn",
            IsCadSource(vm) && Exporter.Filter(true, true).StartsWith("STEP", StringComparison.Ordinal), "");
        // Derived files reuse the folder and base name with a suffix, e.g. "C:\a\teil.step" gives
        // the stem "C:\a\teil" and the file "C:\a\teil_lage.step".
        string stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileNameWithoutExtension(path));
        RigidTransform original = model.Pose;

        // The scene-space bounds centre is the pivot for the 30° turn about axis index 2, so the
        // turn happens in place before the shift by (10, -20, 30). The tolerances are fractions of
        // the hull diagonal, e.g. 0.0005 × 200 mm allows 0.1 mm.
        var center = _scene.ToScene(model, model.LocalBounds).Center;
        var moved = RigidTransform.Translation(new Vec3d(10d, -20d, 30d))
            .After(RigidTransform.RotationAbout(2, 30d, center))
            .After(original);
        (string Label, string File, RigidTransform Pose, double Tolerance)[] cases =
        {
            ("wie in der Datei", path, original, 0.0005),
            ("30° um Z gedreht und verschoben", stem + "_lage.step", moved, 0.0005),
            ("dazu doppelt so groß", stem + "_skaliert.step", moved.After(RigidTransform.Scale(2d)), 0.003),
        };

        foreach (var (label, file, pose, tolerance) in cases)
        {
            model.Pose = pose;
            // Reference statistics come from the pose just set, so the reloaded file is compared
            // against the original in that same pose.
            var (bounds, centroid, triangles) = WorldStats(model);
            StepWritten written;
            try
            {
                // Only IO and import errors are recorded as a failure and skip the case. Any other
                // exception ends the whole test.
                written = await WriteStepAsync(vm, file, null, FilePose(model));
            }
            catch (Exception ex) when (ex is IOException or ImportException)
            {
                Check($"{label}: geschrieben", false, ex.Message);
                continue;
            }

            // The reloaded object is taken as the first entry appended after this count.
            int count = Objects.Count;
            LoadFiles([file], false);
            // The first wait gives the load time to raise IsLoading before the 100 ms polling
            // starts.
            await Task.Delay(300);
            while (IsLoading)
                await Task.Delay(100);

            var loaded = Objects.Skip(count).FirstOrDefault();
            if (loaded == null)
            {
                Check($"{label}: wieder geladen", false, "");
                continue;
            }

            var (loadedBounds, loadedCentroid, loadedTriangles) = WorldStats(loaded.Model);
            double diagonal = bounds.Size.Length;
            // The offset is the larger of the distances between the two minimum corners and
            // between the two maximum corners.
            double offset = Math.Max((loadedBounds.Min - bounds.Min).Length, (loadedBounds.Max - bounds.Max).Length);
            Check($"{label}: Hülle wie das Original in dieser Lage", offset <= tolerance * diagonal,
                $"{offset:0.####} mm daneben bei {diagonal:0.#} mm Diagonale; Schwerpunkt der Eckpunkte {(loadedCentroid - centroid).Length:0.####} mm, Dreiecke {loadedTriangles:N0} gegen {triangles:N0}");
            Check($"{label}: alle Teile",
                written.Written == written.Keep.Length && loaded.Parts.Count == vm.Parts.Count,
                $"{written.Written} von {written.Keep.Length} geschrieben, geladen {loaded.Parts.Count}, Original {vm.Parts.Count}");
            // Removing the reload keeps Objects.Count as it was, so the next case finds its own
            // file.
            Remove(loaded);
        }

        // M00 = -1 mirrors the x axis. The check expects such a pose to be rejected and the write
        // to throw ImportException without leaving a file.
        model.Pose = RigidTransform.Identity with { M00 = -1d };
        Check("Gespiegelte Lage gilt als nicht schreibbar", !StepImporter.PoseIsWritable(model.Pose), "");
        try
        {
            await WriteStepAsync(vm, stem + "_gespiegelt.step", null, FilePose(model));
            Check("Gespiegelte Lage: Brücke lehnt ab", false, "Datei geschrieben");
        }
        catch (ImportException ex)
        {
            Check("Gespiegelte Lage: Brücke lehnt ab", !File.Exists(stem + "_gespiegelt.step"), ex.Message);
        }
        // Restores the original pose before the visibility check writes with FilePose(model).
        model.Pose = original;

        // Needs at least two parts, so that one visible part remains after the first is hidden.
        if (vm.Parts.Count > 1)
        {
            vm.SetPartsVisible([0], false);
            var withoutFirst = await WriteStepAsync(vm, stem + "_ohne.step", null, FilePose(model));
            Check("Ausgeblendetes Teil fehlt im STEP", withoutFirst.Written == vm.Parts.Count - 1,
                $"{withoutFirst.Written} von {withoutFirst.Keep.Length}");
            vm.SetPartsVisible([0], true);
        }

        // The header goes in front only once the failure count is final.
        text.Insert(0, $"STEP-Export {Path.GetFileName(path)}: {(failures == 0 ? "alles bestanden" : $"{failures} Fehler")}\n");
        return text.ToString();
    }

    /// <summary>Sizes the main window for recording and plays one of the film scenes into the folder.</summary>
    public async Task<string> FilmAsync(string folder, string scene)
    {
        _filmDir = folder;
        _filmFrame = 0;
        Directory.CreateDirectory(folder);
        Window window = Application.Current.MainWindow;
        PresentationSource source = PresentationSource.FromVisual(window);
        // The scale is device pixels per DIP, so the window becomes 2134×1200 device pixels. For
        // example, at 1.5 the width is about 1422.7 DIP.
        double scale = source is null ? 1d : source.CompositionTarget.TransformToDevice.M11;
        window.WindowState = WindowState.Normal;
        window.Left = 0d;
        window.Top = 0d;
        window.Width = 2134d / scale;
        window.Height = 1200d / scale;
        ActivePanel = "";
        await Task.Delay(800);
        _viewport.FitAll();

        var log = new StringBuilder();
        switch (scene)
        {
            case "gelaende":
                await FilmTerrainAsync(log);
                break;
            case "textur":
                await FilmTextureAsync();
                break;
            case "baugruppe":
                await FilmAssemblyAsync(log);
                break;
            case "planung":
                await FilmPlanningAsync(log);
                break;
            case "abweichung":
                await FilmDeviationAsync(log, folder);
                break;
            case "vergleich":
                await FilmTerrainCompareAsync(log, folder);
                break;
            case "csf":
                await FilmCsfAsync(log);
                break;
            default:
                // Unknown names throw only after the folder has been created and the window
                // resized.
                throw new ArgumentException("Unbekannte Szene: " + scene);
        }
        // _filmFrame starts at zero for each call, so this counts the frames of this scene only.
        log.AppendLine($"Bilder: {_filmFrame}");
        return log.ToString();
    }

    /// <summary>Stops a running scan analysis, waits for it to end and analyzes again if the entry is still shown.</summary>
    private async Task ReanalyzeScanAsync(ScanMeshEntry entry)
    {
        // Cancel only requests a stop. The loop polls every 50 ms until the running analysis
        // clears _scanBusy.
        if (_scanBusy)
        {
            _scanCancel?.Cancel();
            while (_scanBusy)
                await Task.Delay(50);
        }
        // Restarts only if this entry is still the current scan mesh, the panel is open and its
        // owner is still loaded.
        if (ReferenceEquals(_scanMesh, entry) && IsScanPanelOpen && Objects.Contains(entry.Owner))
            await AnalyzeScanAsync();
    }
}
