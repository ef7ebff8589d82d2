/*
 * Holds part of the main window's view model: a CSV log of part simplification results, test-run
 * helpers that switch panels, write STEP subsets and take window screenshots, a step that lets the
 * user drop parts from a large STEP file before it loads, and the transform panel for scaling,
 * moving and rotating. The transform commands act on TransformTargets, which is the
 * multi-selection or else the single selected object. A move records a FieldStep. When the move
 * fields are later changed and applied again, TakeBackFieldStep first restores the earlier poses
 * and drops that undo entry, so the new values replace the old ones instead of adding to them. The
 * scale text and the unit conversion selection clear each other, so only one of them holds the
 * factor.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Services;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// The main window's view model: STEP part selection, test runs and the transform panel.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Appends one line per simplified part to the CSV log, with a header for a new file.</summary>
    private static void AppendSimplifyLog(string path, IReadOnlyList<PartAnalysisRow> rows,
        IReadOnlyList<SimplifyResult> results)
    {
        // Creates the log folder if needed; on a folder that already exists this does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var culture = CultureInfo.CurrentCulture;
        var text = new StringBuilder();
        // The header goes in only when the log file does not exist yet, so appending to an
        // existing log never repeats it.
        if (!File.Exists(path))
            text.AppendLine(L.T("Zeit;Teil;Geschrieben;Flächen vorher;Flächen nachher;Volumen vorher mm³;Volumen nachher mm³;Abweichung Box mm;Abschnitte;Hinweis"));
        // Rows and results are matched by index, so rows must hold at least as many entries as
        // results.
        for (int i = 0; i < results.Count; i++)
        {
            var result = results[i];
            // Semicolons in the part name and the warning become commas so the columns cannot
            // shift. The numbers use the current culture, so German settings write 12,5, which is
            // why the separator is a semicolon.
            text.AppendLine(string.Join(';',
                DateTime.Now.ToString("g", culture),
                rows[i].Name.Replace(';', ','),
                result.Written ? L.T("ja") : L.T("nein"),
                result.FacesBefore,
                result.FacesAfter,
                result.VolumeBefore.ToString("0.#", culture),
                result.VolumeAfter.ToString("0.#", culture),
                result.BoxDeviation.ToString("0.##", culture),
                result.Segments,
                result.Warning.Replace(';', ',')));
        }
        // The encoding writes a byte order mark only when the file is new at this point.
        File.AppendAllText(path, text.ToString(), new UTF8Encoding(!File.Exists(path)));
    }

    /// <summary>Test path for the reduced STEP export with only the visible faces.</summary>
    internal async Task<string> VisibleFacesStepForTestAsync(string target)
    {
        ActivePanel = "PartList";
        if (PartListOwner is not { } owner) return "Keine Baugruppe";

        // The visible-faces flag is on only for this one export, and the finally block resets it
        // even when the write throws.
        ExportVisibleFacesOnly = true;
        try { return await WriteReducedStepAsync(owner, target); }
        finally { ExportVisibleFacesOnly = false; }
    }

    /// <summary>Test path for a very large STEP file: the tree without triangles, a cut
    /// subset on disk, and the subset reading back as a loadable model.</summary>
    internal async Task<string> StepSubsetForTestAsync(string source)
    {
        // Only the tree read is timed; the subset write and the reload are not part of
        // readSeconds.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var tree = await Task.Run(() => StepStructure.Read(source));
        if (tree == null) return "Nicht lesbar";
        var readSeconds = clock.Elapsed.TotalSeconds;

        // Keeps the leaves at even positions, roughly half of them; with 5 leaves it keeps
        // positions 0, 2 and 4, which is 3 parts.
        var keep = tree.Leaves.Where((_, i) => i % 2 == 0).ToList();
        var target = SubsetPath(source, keep.Count);
        tree.WriteSubset(target, keep);

        // Reads the written subset back so its leaf and instance counts can be reported; the code
        // assumes this read succeeds.
        var kept = StepStructure.Read(target);
        var text =
            $"Baum {readSeconds:0.0} s: {tree.Roots.Count} Wurzeln, {tree.Leaves.Count} Teile, {tree.TotalInstances} Instanzen. " +
            $"Teilmenge {new FileInfo(target).Length / 1048576.0:0.0} von {new FileInfo(source).Length / 1048576.0:0.0} MB: {kept!.Leaves.Count} Teile, {kept.TotalInstances} Instanzen";

        // Loading the subset must yield exactly its instance count, never the original's.
        var before = Objects.Count;
        // LoadFiles returns before loading ends, so the test waits 300 ms and then polls IsLoading
        // every 100 ms.
        LoadFiles([target], false);
        await Task.Delay(300);
        while (IsLoading) await Task.Delay(100);
        // The loaded model is taken as the first object past the count recorded before loading.
        var model = Objects.Skip(before).FirstOrDefault();
        text += $". Geladen: {model?.Counts} | {model?.Details}, {model?.Parts.Count} Bauteile (erwartet {kept.TotalInstances})";
        // Removes the test model and deletes the subset file, so the run leaves no model or file
        // behind.
        if (model != null) Remove(model);
        File.Delete(target);
        return text;
    }

    /// <summary>Simplifies the given number of parts of the open assembly for the test runs.</summary>
    internal async Task<string> SimplifyForTestAsync(int count)
    {
        ActivePanel = "PartList";
        if (PartListOwner is not { } owner) return "Keine Baugruppe";
        // Replacements are refreshed first so that HasReplacement is current for the filter below.
        RefreshReplacements();
        // Skips parts that already have a replacement or have no volume, then takes the count
        // parts with the highest DetailIndex.
        var rows = owner.AnalysisRows.Where(r => !r.HasReplacement && r.Stat.Volume > 0)
            .OrderByDescending(r => r.DetailIndex).Take(count).ToList();
        var result = await SimplifyAsync(owner, rows);
        // Each row's state is listed after simplifying, so the report shows whether a replacement
        // was created.
        return result + Environment.NewLine + string.Join(Environment.NewLine,
            rows.Select(r => $"{r.Name}: Ersatz {r.HasReplacement}, {r.Stat.Faces} Flächen"));
    }

    /// <summary>
    /// Lets the user drop single parts of a large STEP file before it loads.
    /// Answers with the path to load: the original, the subset just written, or
    /// null when the user cancelled. Anything that cannot be sure, no tree, one
    /// leaf, nothing removed, falls back to the original file silently.
    /// </summary>
    private async Task<string?> ChooseStepPartsAsync(string path)
    {
        try
        {
            // Lowercasing makes ".STEP" and ".Stp" count as STEP files.
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // Test runs and files that are not STEP load as they are.
            if (NonInteractive || extension is not (".step" or ".stp")) return path;
            // The threshold is given in MB and converted to bytes; with 50 MB, any file under
            // 52,428,800 bytes loads whole without the dialog.
            if (new FileInfo(path).Length < _settings.PartTreeThresholdMb * 1048576.0)
                return path;
            // A converted cache loads at once without asking.
            var key = Core.Import.StepMeshCache.KeyFor(path,
                Core.Import.StepImporter.Quality, Core.Import.StepImporter.SplitBodies);
            if (key != null && File.Exists(Core.Import.StepMeshCache.Default.EntryPath(key)))
                return path;

            StatusText = L.F("{0}: Teilebaum wird gelesen …", Path.GetFileName(path));
            // The tree is read on a worker thread so the window stays responsive; the status line
            // is cleared afterwards.
            var tree = await Task.Run(() => StepStructure.Read(path));
            StatusText = "";
            // With no tree or fewer than two leaves there is nothing to choose between.
            if (tree == null || tree.Leaves.Count < 2) return path;

            var dialog = new PartSelectDialog(path, tree) { Owner = Application.Current.MainWindow };
            // Cancel answers null, so the caller loads nothing; a null Removed means nothing was
            // removed, and the original file loads.
            if (dialog.ShowDialog() != true) return null;
            if (dialog.Removed is not { } removed) return path;

            StatusText = L.T("Auswahl wird geschrieben …");
            var target = SubsetPath(path, removed.Count);
            // The subset is written on a worker thread, and its path replaces the original for
            // loading.
            await Task.Run(() => tree.WriteSubset(target, removed));
            StatusText = "";
            return target;
        }
        catch (Exception e)
        {
            // Any failure is logged and reported in the status line, and the whole file loads
            // instead.
            ErrorLog.Write("Teilebaum", e);
            StatusText = L.F("Teilebaum nicht lesbar ({0}), die ganze Datei wird geladen.", e.Message);
            return path;
        }
    }

    /// <summary>
    /// Builds a file name in the "Auswahl" folder under the cache folder, stamped to the second.
    /// Two calls for the same source and count within the same second give the same name.
    /// </summary>
    private static string SubsetPath(string source, int removed)
    {
        var folder = Path.Combine(Core.Import.StepMeshCache.DefaultFolder, "Auswahl");
        Directory.CreateDirectory(folder);
        var stamp = $"{DateTime.Now:yyyyMMdd_HHmmss}";
        return Path.Combine(folder,
            $"{Path.GetFileNameWithoutExtension(source)}_Auswahl_ohne_{removed}_{stamp}.step");
    }

    /// <summary>
    /// The whole window as a PNG picture, rendered at 96 DPI.
    /// </summary>
    private static void WindowShot(Window window, string path)
    {
        // At 96 DPI one device-independent unit is one pixel; the window size is truncated to
        // whole pixels.
        var pixels = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)window.ActualWidth, (int)window.ActualHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        pixels.Render(window);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(pixels));
        // File.Create overwrites an existing picture at the same path.
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>
    /// Shows each panel in turn and waits 500 ms before each shot, then switches the language from
    /// en to uk, or from any other language to en, and shoots again. Last, it opens the part dialog
    /// for the source file and shoots that too.
    /// </summary>
    internal async Task UiShotsForTestAsync(string stem, string source)
    {
        var main = Application.Current.MainWindow!;

        foreach (var panel in new[] { "Planning", "PartList", "Measure", "Deviation", "Align", "Transform", "Scan", "Settings" })
        {
            ActivePanel = panel;
            await Task.Delay(500);
            WindowShot(main, stem + "_panel_" + panel + ".png");
        }
        Language = L.Current == "en" ? "uk" : "en";
        await Task.Delay(500);
        WindowShot(main, stem + "_panel_Settings_gewechselt_" + L.Current + ".png");

        // Here the tree is read on the calling thread, not on a worker thread.
        var tree = StepStructure.Read(source);
        if (tree == null) return;
        var dialog = new PartSelectDialog(source, tree) { Owner = main };
        dialog.Show();
        await Task.Delay(800);
        dialog.Background = System.Windows.Media.Brushes.Black;
        await Task.Delay(100);
        WindowShot(dialog, stem + "_dialog.png");
        dialog.Close();
    }

    public bool IsTransformPanelOpen
    {
        get => ActivePanel == "Transform";
        // Setting false closes the panel only when Transform is the active one; any other open
        // panel stays as it is.
        set => ActivePanel = value ? "Transform" : ActivePanel == "Transform" ? "" : ActivePanel;
    }

    public ICommand ShowTransformPanelCommand => _showTransformPanelCommand ??= new RelayCommand(p =>
    {
        // The clicked item becomes the selection only when its menu targets are exactly that one
        // item.
        if (p is SceneObjectViewModel item && MenuTargets(item).Count == 1) Selected = item;
        ActivePanel = "Transform";
    }, viewAction: false);

    /// <summary>The objects a transform applies to: the multi-selection, or the single selected object.</summary>
    private List<SceneObjectViewModel> TransformTargets
    {
        get
        {
            // With at most one entry in the multi-selection, the selected object is used, but only
            // if it is still in the scene. Otherwise every selected object that is still present
            // is used.
            if (SelectedObjects.Count <= 1)
                return Selected is { } one && Objects.Contains(one) ? [one] : [];
            return SelectedObjects.Where(Objects.Contains).ToList();
        }
    }

    public string TransformTargetText
    {
        get
        {
            var targets = TransformTargets;
            return targets.Count switch
            {
                0 => L.T("Bitte links ein Objekt wählen."),
                1 => targets[0].Name,
                _ => L.F("{0} gewählte Objekte", targets.Count),
            };
        }
    }

    public IReadOnlyList<UnitConversion> UnitConversions => UnitConversion.All;

    public UnitConversion? SelectedUnitConversion
    {
        get => _unitConversion;
        set
        {
            // Runs only for a real change to a non-null unit. It writes the field directly, not
            // through ScaleFactorText, so that setter does not clear the unit again.
            if (!SetProperty(ref _unitConversion, value, nameof(SelectedUnitConversion)) || value == null) return;
            _scaleFactorText = value.Factor.ToString("0.###########", CultureInfo.CurrentCulture);
            OnPropertyChanged(nameof(ScaleFactorText));
        }
    }

    public string ScaleFactorText
    {
        get => _scaleFactorText;
        set
        {
            // Typing a factor by hand clears the unit selection, because the text no longer has to
            // match any unit.
            if (!SetProperty(ref _scaleFactorText, value, nameof(ScaleFactorText))) return;
            _unitConversion = null;
            OnPropertyChanged(nameof(SelectedUnitConversion));
        }
    }

    public double MoveX
    {
        get => _moveX;
        set => SetProperty(ref _moveX, value, nameof(MoveX));
    }

    public double MoveY
    {
        get => _moveY;
        set => SetProperty(ref _moveY, value, nameof(MoveY));
    }

    public double MoveZ
    {
        get => _moveZ;
        set => SetProperty(ref _moveZ, value, nameof(MoveZ));
    }

    public double RotateX
    {
        get => _rotateX;
        set => SetProperty(ref _rotateX, value, nameof(RotateX));
    }

    public double RotateY
    {
        get => _rotateY;
        set => SetProperty(ref _rotateY, value, nameof(RotateY));
    }

    public double RotateZ
    {
        get => _rotateZ;
        set => SetProperty(ref _rotateZ, value, nameof(RotateZ));
    }

    public bool RotateAboutCenter
    {
        get => _rotateAboutCenter;
        set => SetProperty(ref _rotateAboutCenter, value, nameof(RotateAboutCenter));
    }

    /// <summary>
    /// The three transform commands are enabled only while at least one target exists.
    /// </summary>
    public ICommand ScaleCommand =>
        _scaleCommand ??= new RelayCommand(ApplyScale, () => TransformTargets.Count > 0, false);

    public ICommand MoveCommand =>
        _moveCommand ??= new RelayCommand(ApplyMove, () => TransformTargets.Count > 0, false);

    public ICommand RotateCommand =>
        _rotateCommand ??= new RelayCommand(ApplyRotate, () => TransformTargets.Count > 0, false);

    /// <summary>
    /// Reads a scale factor as a number or a fraction "a/b", with comma or point as
    /// decimal separator. Answers null for anything that is not a finite number above 0.
    /// </summary>
    internal static double? ParseFactor(string text)
    {
        // The comma becomes a point before parsing, so "25,4" and "25.4" both read as 25.4, and
        // "1,000" reads as 1.
        static double? One(string t) =>
            double.TryParse(t.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value) ? value : null;

        // "1/25,4" splits into two parts and gives 1 / 25.4 ≈ 0.03937. "1/0" and "2/3/4" both give
        // null.
        var parts = text.Split('/');
        double? factor = parts.Length switch
        {
            1 => One(parts[0]),
            2 when One(parts[0]) is { } numerator && One(parts[1]) is { } denominator && denominator != 0
                => numerator / denominator,
            _ => null,
        };
        // Zero, negative results and failed parses all answer null.
        return factor is > 0 ? factor : null;
    }

    private void ApplyScale()
    {
        if (ParseFactor(ScaleFactorText) is not { } factor)
        {
            StatusText = L.T("Der Skalierfaktor muss eine Zahl über 0 sein, zum Beispiel 25,4 oder 1/25,4.");
            return;
        }
        ApplyWorld(RigidTransform.Scale(factor), L.F("Skaliert mit {0:0.######}", factor), true, false);
    }

    private (double, double, double) FieldValues(bool move) =>
        move ? (MoveX, MoveY, MoveZ) : (RotateX, RotateY, RotateZ);

    private void RememberFieldStep(bool move,
        List<(SceneObjectViewModel Item, RigidTransform Pose, RigidTransform BasePose)> before, UndoStep undo)
    {
        // The poses after the step are stored with it, so any later change to those objects can be
        // detected.
        _fieldStep = new FieldStep(move, FieldValues(move), before,
            before.Select(b => b.Item.Model.Pose).ToList(), undo);
    }

    /// <summary>
    /// When the fields of the last step were changed and nothing else moved the same
    /// objects since, puts them back to where they were before that step, so the new
    /// values apply from there instead of adding up.
    /// </summary>
    private bool TakeBackFieldStep(bool move)
    {
        var step = _fieldStep;
        // There is nothing to take back when no step is stored, when the stored step is of the
        // other kind, or when the field values are unchanged.
        if (step == null || step.Move != move || FieldValues(move) == step.Values) return false;

        // The takeback is refused if any object has left the scene or has been moved since the
        // step.
        for (int i = 0; i < step.Before.Count; i++)
            if (!Objects.Contains(step.Before[i].Item1) || step.Before[i].Item1.Model.Pose != step.After[i])
                return false;

        var targets = TransformTargets;
        // The current targets must be the same set of objects as the stored step, checked in both
        // directions.
        if (targets.Count == 0
            || !targets.All(t => step.Before.Any(b => SameObject(b.Item1, t)))
            || !step.Before.All(b => targets.Any(t => SameObject(b.Item1, t))))
            return false;

        // Restores the pose and base pose, and for each pose mate drops its stored deviation and
        // redraws it.
        foreach (var (item, pose, basePose) in step.Before)
        {
            item.Model.Pose = pose;
            item.Model.BasePose = basePose;
            foreach (var mate in PoseMates(item))
            {
                ForgetDeviationOf(mate);
                mate.Refresh();
            }
        }
        // Removes the step's undo entry, so a later undo cannot restore that same position a
        // second time.
        _undo.DropLast(step.Undo);
        _fieldStep = null;
        return true;
    }

    private void FieldStepTakenBack()
    {
        StatusText = L.T("Der letzte Schritt ist zurückgenommen, die Lage ist wie davor.");
        AfterTransform(false);
    }

    private static string Corrected(string text) =>
        L.F("{0}, gerechnet ab der Lage vor dem letzten Schritt", text);

    private void ApplyMove()
    {
        var takenBack = TakeBackFieldStep(true);
        // A takeback with all move fields at zero is complete on its own, and no new move is
        // applied.
        if (takenBack && MoveX == 0 && MoveY == 0 && MoveZ == 0)
        {
            FieldStepTakenBack();
            return;
        }
        var text = L.F("Verschoben um {0} / {1} / {2}",
            MeasureFormat.Value(MoveX), MeasureFormat.Value(MoveY), MeasureFormat.Value(MoveZ));
        // ApplyWorld gives back the earlier poses and the undo step, or null. Only an applied move
        // is remembered for a later takeback.
        if (ApplyWorld(RigidTransform.Translation(new Vec3d(MoveX, MoveY, MoveZ)),
                takenBack ? Corrected(text) : text, false, true) is { } applied)
            RememberFieldStep(true, applied.Item1, applied.Item2);
    }
}
