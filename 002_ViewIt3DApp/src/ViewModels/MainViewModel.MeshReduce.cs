/*
 * Adds to the main view model a mesh reduction flow, graphics and RAM memory gauges, enable flags
 * for the tool buttons, and test hooks that drive the measure and deviation panels through unit
 * and decimal changes. Reduction runs from the command through two dialogs to
 * ReduceMeshToFileAsync. That method reduces on a worker thread, writes an STL, stores the run
 * time for later estimates and loads the file back into the scene. The gauges are read once at
 * start and then every second by a dispatcher timer, and each refresh notifies all gauge
 * properties. The test methods set controls directly, wait briefly so bindings settle, and collect
 * one result line per check.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Export;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Meshing;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;
using MessageBox = System.Windows.MessageBox;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Runs the deviation part of the unit test on an existing deviation result and reports through
    /// the caller's Check delegate. Texts are captured in mm first, so each inch value can be
    /// compared with the mm value divided by 25.4 and the mm texts can be compared again at the
    /// end.
    /// </summary>
    private async System.Threading.Tasks.Task DeviationUnitChecksAsync(string stem, Window main, Action<string, bool, string> Check)
    {
        // All four controls must be found by name; if any is missing, one failing line is reported
        // and nothing else runs.
        if (main.FindName("DeviationUnitBox") is not System.Windows.Controls.ComboBox unitBox
            || main.FindName("DeviationDecimalsBox") is not System.Windows.Controls.ComboBox decimalsBox
            || main.FindName("ToleranceAboveBox") is not Wpf.Ui.Controls.NumberBox toleranceBox
            || main.FindName("ClearDeviationButton") is not FrameworkElement clearButton)
        {
            Check("Felder im Panel „Abweichung“", false, "fehlen");
            return;
        }
        ActivePanel = "Deviation";
        // The delays give the panel time to open and the bindings time to update before visibility
        // and texts are read.
        await System.Threading.Tasks.Task.Delay(300);
        Check("Abweichung: Einheit und Nachkommastellen im Panel zu sehen", unitBox.IsVisible && decimalsBox.IsVisible, "");
        Check("„Farbkarte ausblenden“ mit Text", clearButton.IsVisible && clearButton is System.Windows.Controls.ContentControl baseControl && baseControl.Content is string baseText && baseText.Length > 0, "");
        // Flags are created only when none exist, so the flag checks have a value; if there is
        // still no flag, the flag check below is skipped.
        if (DeviationFlags.Count == 0) MinMaxFlagsCommand.Execute(null);
        await System.Threading.Tasks.Task.Delay(200);
        // The mm snapshot is taken at four decimals, and decimals are not changed again, so the
        // final comparison uses the same precision.
        decimalsBox.SelectedItem = 4;
        var tolerance = ToleranceAbove;
        var legendMm = LegendTolMax;
        var summaryMm = DeviationSummary;
        var flagMm = DeviationFlags.FirstOrDefault()?.ValueText ?? "";
        var flagValue = DeviationFlags.FirstOrDefault()?.Value ?? 0;
        // From here on only the displayed values change to inches; the stored tolerance must stay
        // in mm, e.g. a 0.1 mm tolerance would show as about 0.003937 in.
        unitBox.SelectedItem = MeasureFormat.UnitOf("in");
        await System.Threading.Tasks.Task.Delay(200);
        Check("in: Legende umgerechnet", LegendTolMax == MeasureFormat.Signed(tolerance / 25.4), legendMm + " mm → " + LegendTolMax);
        Check("in: Ende der Legende nennt die Einheit", LegendMax.EndsWith(" in"), LegendMax);
        Check("in: Kennzahlen umgerechnet", DeviationSummary != summaryMm, DeviationSummary.Split('\n')[0]);
        if (DeviationFlags.FirstOrDefault() is { } convertedFlag)
            Check("in: Fahne umgerechnet", convertedFlag.ValueText == MeasureFormat.Signed(flagValue / 25.4), flagMm + " mm → " + convertedFlag.ValueText);
        Check("in: Toleranzfeld zeigt den Wert in Zoll, Toleranz selbst unverändert", toleranceBox.Value is { } zollTolerance && Math.Abs(zollTolerance - tolerance / 25.4) < 1e-9 && ToleranceAbove == tolerance, $"{toleranceBox.Value:0.######} in, {ToleranceAbove} mm");
        RealWindowShot(main, stem + "_abweichung_zoll.png");
        toleranceBox.Value = 0.01;
        // UpdateSource pushes the typed inch value to the view model at once, where it is expected
        // as mm: 0.01 × 25.4 = 0.254.
        toleranceBox.GetBindingExpression(Wpf.Ui.Controls.NumberBox.ValueProperty)?.UpdateSource();
        await System.Threading.Tasks.Task.Delay(200);
        Check("in: Eingabe 0,01 in ergibt 0,254 mm", Math.Abs(ToleranceAbove - 0.254) < 1e-9, $"{ToleranceAbove} mm");
        // Restores the original tolerance so the 0.254 mm test value does not spoil the final
        // comparison with the mm snapshot.
        ToleranceAbove = tolerance;
        clearButton.BringIntoView();
        await System.Threading.Tasks.Task.Delay(300);
        RealWindowShot(main, stem + "_abweichung_knoepfe.png");
        // Switches back to the first unit; legend, summary and first flag text must then equal the
        // texts captured before the switch.
        unitBox.SelectedItem = MeasureFormat.Units[0];
        await System.Threading.Tasks.Task.Delay(200);
        Check("Zurück in mm: Legende, Kennzahlen und Fahne wie vorher", LegendTolMax == legendMm && DeviationSummary == summaryMm && (DeviationFlags.FirstOrDefault()?.ValueText ?? "") == flagMm, LegendTolMax + " | " + DeviationSummary.Split('\n')[0]);
    }

    /// <summary>Prüft Einheit und Nachkommastellen der Maße und, falls ein Ergebnis vorliegt, der Abweichung. Liefert je Prüfung eine Zeile.</summary>
    internal async System.Threading.Tasks.Task<string> MeasureUnitForTestAsync(string stem)
    {
        var text = new StringBuilder();
        // Each check adds one line: "ok" or "FALSCH" padded to the same width, then the
        // description, then the detail only when the check failed and a detail is given.
        void Check(string c, bool ok, string d) => text.AppendLine((ok ? "ok     " : "FALSCH ") + c + (ok || d.Length == 0 ? "" : "   " + d));
        var main = Application.Current.MainWindow;
        // If the main window or either combo box is missing, the pattern fails and a single
        // failing line is returned.
        if (main?.FindName("MeasureUnitBox") is not System.Windows.Controls.ComboBox unitBox || main.FindName("MeasureDecimalsBox") is not System.Windows.Controls.ComboBox decimalsBox)
            return "FALSCH   Auswahlfelder fehlen";
        ActivePanel = "Measure";
        // The list is copied before removal so it is not changed while enumerated; MeasureForTest
        // must then leave at least one measurement, since Measurements[0] is read below.
        foreach (var m in Measurements.ToList()) Measurements.Remove(m);
        MeasureForTest();
        await System.Threading.Tasks.Task.Delay(300);
        Check("Auswahlfelder im offenen Mess-Panel zu sehen", unitBox.IsVisible && decimalsBox.IsVisible, "");
        Check("Einheiten zur Wahl: mm, cm, m, in", string.Join(" ", unitBox.Items.Cast<object>()) == "mm cm m in", string.Join(" ", unitBox.Items.Cast<object>()));
        Check("Zu Beginn mm", (unitBox.SelectedItem as MeasureFormat.LengthUnit)?.Symbol == "mm", "");
        // The decimals setting is saved here and restored at the very end; three decimals are used
        // for the expected strings.
        var decimalsBefore = MeasureDecimals;
        decimalsBox.SelectedItem = 3;
        await System.Threading.Tasks.Task.Delay(100);
        var mm = Measurements[0].Distance;
        var dx = Measurements[0].Dx;
        var inMm = Measurements[0].DistanceText;
        var deltaMm = Measurements[0].DeltaText;
        // The tolerance text for 0.1 is captured while mm is active, so each unit pass can check
        // that a unit change leaves it as it was.
        var tolerance = MeasureFormat.Limit(0.1);
        Check("In mm steht die Zahl allein", inMm == mm.ToString("0.000", CultureInfo.CurrentCulture), inMm);
        // Skips the first unit and goes through the rest in order, so the last one, "in", stays
        // selected for the decimals checks.
        foreach (var unit in MeasureFormat.Units.Skip(1))
        {
            unitBox.SelectedItem = unit;
            await System.Threading.Tasks.Task.Delay(150);
            var m = Measurements[0];
            // The expected text is the mm distance times the unit's factor at three decimals plus
            // the symbol; with a factor of 0.1, 12.5 mm would be expected as 1.250 cm.
            var expected = (mm * unit.PerMillimetre).ToString("0.000", CultureInfo.CurrentCulture) + " " + unit.Symbol;
            Check(unit.Symbol + ": Maß umgerechnet und mit Kürzel", m.DistanceText == expected, m.DistanceText + ", gerechnet " + expected);
            Check(unit.Symbol + ": Anteile umgerechnet", m.DeltaText.StartsWith("ΔX " + (dx * unit.PerMillimetre).ToString("+0.000;-0.000;0.000", CultureInfo.CurrentCulture)), m.DeltaText);
            Check(unit.Symbol + ": Beschriftung im Bild folgt", m.Label.Contains(expected), m.Label.Replace("\n", " | "));
            Check(unit.Symbol + ": Wert des Maßes unverändert, Schreibweise der Toleranz auch", m.Distance == mm && MeasureFormat.Limit(0.1) == tolerance, "");
        }
        // Tries 0, 5 and 4 decimals and counts the digits in the number part of the distance text.
        foreach (var n in new[] { 0, 5, 4 })
        {
            decimalsBox.SelectedItem = n;
            await System.Threading.Tasks.Task.Delay(100);
            var number = Measurements[0].DistanceText.Split(' ')[0];
            var sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // For "1.23450" with ".", IndexOf gives 1, so 7 − 1 − 1 = 5; with no separator, as at
            // zero decimals, the count is 0.
            var after = number.Contains(sep) ? number.Length - number.IndexOf(sep, StringComparison.Ordinal) - sep.Length : 0;
            Check($"{n} Nachkommastellen in Zoll", after == n && MeasureDecimals == n, Measurements[0].DistanceText);
        }
        Check("Einstellung merkt Zoll", _settings.MeasureUnit == "in", "");
        if (main is not null) { await System.Threading.Tasks.Task.Delay(300); RealWindowShot(main, stem + "_einheit_zoll.png"); }
        decimalsBox.SelectedItem = 3;
        unitBox.SelectedItem = MeasureFormat.Units[0];
        await System.Threading.Tasks.Task.Delay(150);
        // Back in mm at three decimals, both texts must equal the ones captured before any unit
        // change.
        Check("Zurück in mm: Texte wie vorher", Measurements[0].DistanceText == inMm && Measurements[0].DeltaText == deltaMm, Measurements[0].DistanceText + "   " + Measurements[0].DeltaText);
        decimalsBox.SelectedItem = decimalsBefore;
        // Runs only when a deviation result exists; those checks write into the same report
        // through Check.
        if (_deviationService.HasResult) await DeviationUnitChecksAsync(stem, main!, Check);
        return text.ToString();
    }

    private static string MemoryLegend => L.T("Orange ab 70 %, rot ab 90 % belegt.");

    /// <summary>
    /// Without a graphics gauge, text and tooltip are empty and the level is Normal.
    /// </summary>
    public string GpuMemoryText => _gpuMemory is { } gpu ? L.F("Grafik {0}", gpu.FreeText(CultureInfo.CurrentCulture)) : "";
    public MemoryLevel GpuMemoryLevel => _gpuMemory is { } gpu ? gpu.Level : MemoryLevel.Normal;
    public string GpuMemoryTip => _gpuMemory is { } gpu
        ? L.F("Grafikspeicher: {0}.\nGezählt wird, was Windows diesem Programm zuteilt; andere Programme verkleinern die Zuteilung.", gpu.UsedText(CultureInfo.CurrentCulture)) + "\n" + MemoryLegend
        : "";
    public string RamMemoryText => "RAM " + _ramMemory.FreeText(CultureInfo.CurrentCulture);
    public MemoryLevel RamMemoryLevel => _ramMemory.Level;
    public string RamMemoryTip => L.F("Arbeitsspeicher des ganzen Rechners: {0}.", _ramMemory.UsedText(CultureInfo.CurrentCulture)) + "\n" + MemoryLegend;

    private void StartMemoryGauges()
    {
        RefreshMemoryGauges();
        // This DispatcherTimer constructor starts the timer itself, so after the reading above the
        // gauges update every second at Background priority.
        _memoryTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => RefreshMemoryGauges(), Application.Current.Dispatcher);
    }

    private void RefreshMemoryGauges() => ShowMemoryGauges(_renderer.VideoMemoryGauge(), NativeMethods.PhysicalMemoryGauge());

    private void ShowMemoryGauges(MemoryGauge? gpu, MemoryGauge ram)
    {
        _gpuMemory = gpu;
        _ramMemory = ram;
        // Notifies every property derived from the two gauges so all bindings re-read them.
        foreach (var name in new[] { nameof(HasGpuMemory), nameof(GpuMemoryText), nameof(GpuMemoryLevel), nameof(GpuMemoryTip), nameof(RamMemoryText), nameof(RamMemoryLevel), nameof(RamMemoryTip) })
            OnPropertyChanged(name);
    }

    internal (MemoryGauge? Gpu, MemoryGauge Ram, long Used, long Free) MemoryForTest()
    {
        RefreshMemoryGauges();
        return (_gpuMemory, _ramMemory, Objects.Sum(o => o.Model.GpuBytes), _renderer.VideoMemory);
    }

    internal void SetMemoryForTest(MemoryGauge? gpu, MemoryGauge? ram)
    {
        // A RAM stub stops the timer first, or the next tick would replace the stubbed values; a
        // null ram returns to real readings and restarts the timer.
        if (ram is { } stub)
        {
            _memoryTimer?.Stop();
            ShowMemoryGauges(gpu, stub);
        }
        else
        {
            RefreshMemoryGauges();
            _memoryTimer?.Start();
        }
    }
    /// <summary>
    /// Created on first access. The target is the command parameter, else the selection, else the
    /// only object; a null target ends in a status hint.
    /// </summary>
    public ICommand ReduceMeshCommand => _reduceMeshCommand ??= new RelayCommand(
        async p => await ReduceMeshAsync(p as SceneObjectViewModel ?? Selected ?? (Objects.Count == 1 ? Objects[0] : null)),
        _ => HasObjects && !IsLoading && !IsReducing, false);

    public bool IsReducing
    {
        get => _isReducing;
        // Forces a requery when the flag changes, so CanExecute, which checks IsReducing, is
        // re-evaluated at once.
        private set { if (SetProperty(ref _isReducing, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public double ReducePercent
    {
        get => _reducePercent;
        private set => SetProperty(ref _reducePercent, value);
    }

    /// <summary>
    /// Key for reduction times in the load history; fast mode has one key, print mode one per
    /// fillHoles value.
    /// </summary>
    internal static string ReduceKey(MeshReduceMode mode, bool fillHoles)
        => mode == MeshReduceMode.Fast ? "#reduzieren-schnell"
            : fillHoles ? "#reduzieren-druck-fuellen" : "#reduzieren-druck";

    /// <summary>
    /// Seconds per triangle used when no history fits; fillHoles is ignored. One million triangles
    /// estimate 1.5 s fast and 8 s otherwise.
    /// </summary>
    private static double ReduceDefaultRate(MeshReduceMode mode, bool fillHoles)
    {
        return mode == MeshReduceMode.Fast ? 0.0000015 : 0.000008;
    }

    /// <summary>
    /// Linear up to 90 % of the estimate, then an exponential approach to 0.99 that never reaches
    /// it, so an underestimate keeps the bar moving. Example: 20 s elapsed on a 10 s estimate gives
    /// ratio 2 and 0.9 + 0.09 × (1 − e^−2.2) ≈ 0.98.
    /// </summary>
    internal static double ReduceFraction(double elapsed, double estimate)
    {
        if (estimate <= 0) return 0;
        var ratio = elapsed / estimate;
        return ratio <= 0.9 ? Math.Max(0, ratio)
            : 0.9 + 0.09 * (1 - Math.Exp(-(ratio - 0.9) * 2));
    }

    private async System.Threading.Tasks.Task ReduceMeshAsync(SceneObjectViewModel? vm)
    {
        if (vm is null || !vm.Model.HasMeshes)
        {
            StatusText = L.T("Zum Reduzieren ein Objekt mit Dreiecksnetz wählen.");
            return;
        }

        // The dialog starts with the previous choices, and confirmed ones are kept for the next
        // call; cancelling either dialog writes nothing.
        var dialog = new MeshReduceDialog(vm.Name, vm.Model.TriangleCount, _reduceMode, _reduceFillHoles, _reduceTolerance) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        _reduceMode = dialog.Mode;
        _reduceFillHoles = dialog.FillHolesValue;
        _reduceTolerance = dialog.ToleranceValue;

        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title = L.F("„{0}“ reduziert speichern", vm.Name),
            Filter = L.T("STL binär (*.stl)|*.stl"),
            FileName = FileNames.Clean(Path.GetFileNameWithoutExtension(vm.Name) + (_reduceMode == MeshReduceMode.Print ? "_druck.stl" : "_reduziert.stl"), "Datei"),
        };
        // The last folder is only suggested if it still exists; the chosen file's folder becomes
        // the new one.
        if (_settings.LastFolder is { } folder && Directory.Exists(folder)) save.InitialDirectory = folder;
        if (save.ShowDialog() != true) return;
        _settings.LastFolder = Path.GetDirectoryName(save.FileName);
        await ReduceMeshToFileAsync(vm, _reduceMode, _reduceFillHoles, _reduceTolerance, save.FileName);
    }

    internal async System.Threading.Tasks.Task<MeshReduceResult?> ReduceMeshToFileAsync(
        SceneObjectViewModel vm, MeshReduceMode mode, bool fillHoles, double tolerance, string path)
    {
        // Refuses a path already loaded as a scene object, compared without case, since the result
        // is loaded from that path below.
        if (Objects.Any(o => string.Equals(o.Model.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            ShowErrorMessage(L.T("Die Zieldatei ist in der Szene geladen. Bitte einen anderen Namen wählen."));
            return null;
        }
        var model = vm.Model;
        StatusText = L.F("Netz reduzieren: Geometrie von {0} wird geholt …", vm.Name);
        var parts = _renderer.ReadKeptMeshes(model).Select(m => new MeshPart(m.Positions, m.Indices)).ToList();
        var offset = _scene.OffsetOf(model);
        var origin = _scene.Origin ?? Vec3d.Zero;
        var pose = model.Pose;
        // The result counts as shifted when any origin coordinate is more than 100000 from zero.
        // Then the file keeps the scene's coordinates and the status text names the shift.
        var shifted = Math.Max(Math.Abs(origin.X), Math.Max(Math.Abs(origin.Y), Math.Abs(origin.Z))) > 100000;
        Func<Vec3d, Vec3d> toWorld = shifted ? p => p : p => new Vec3d(p.X + origin.X, p.Y + origin.Y, p.Z + origin.Z);
        var key = ReduceKey(mode, fillHoles);
        var triangles = parts.Sum(p => (long)p.Indices.Length / 3);
        // The estimate comes from earlier runs with the same key, else from the default rate; the
        // timer feeds it to ReduceFraction.
        var estimate = LoadTimeEstimator.Estimate(_settings.LoadHistory, key, triangles) ?? triangles * ReduceDefaultRate(mode, fillHoles);
        _reduceEstimate = estimate;
        var dispatcher = Application.Current.Dispatcher;
        var watch = Stopwatch.StartNew();
        var step = L.T("Netz reduzieren: Punkte zusammenführen …");
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Runs on the UI thread every 100 ms and shows whichever step text is current, since the
        // reducer's callback may replace it.
        timer.Tick += (_, _) => { ReducePercent = ReduceFraction(watch.Elapsed.TotalSeconds, estimate) * 100; StatusText = $"{step} {ReducePercent:0} %"; };
        ReducePercent = 0;
        IsReducing = true;
        timer.Start();
        // The tolerance is meant in the scene; the mesh is in model units, so a scaled pose scales
        // it back (a pose scaled by 2 halves the cell in model units).
        var scale = Math.Cbrt(Math.Abs(pose.Determinant));
        // A pose with determinant zero gives scale 0, and then the tolerance is used unchanged.
        var modelTolerance = scale > 0 ? tolerance / scale : tolerance;
        MeshReduceResult result;
        try
        {
            result = await System.Threading.Tasks.Task.Run(() =>
            {
                // The progress callback runs on the worker thread, sets the step text on the UI
                // dispatcher and waits for it before the reducer goes on. The merging text is used
                // only in print mode without hole filling.
                var reduced = MeshReducer.Reduce(parts, target =>
                    dispatcher.InvokeAsync(() => { var fill = mode != MeshReduceMode.Print || fillHoles; step = fill
                        ? L.F("Netz reduzieren: {0} von {1} Dreiecken …", target, triangles)
                        : L.T("Netz reduzieren: doppelte Punkte zusammenführen …"); }).Task.Wait(),
                    mode == MeshReduceMode.Print, modelTolerance, fillHoles);
                // Written as the object lies in the scene: pose and offset applied, and the origin
                // added back unless it is far from zero (as the STL export does).
                Exporter.WriteStl(path, reduced.Parts, p => toWorld(pose.Apply(p + offset)));
                return reduced;
            });
        }
        catch (Exception ex)
        {
            // On failure the timer stops and IsReducing is cleared so the command is available
            // again; the error is shown and null returned.
            timer.Stop();
            IsReducing = false;
            ShowErrorMessage(L.F("Das Netz ließ sich nicht reduzieren:\n{0}", ex.Message));
            return null;
        }
        timer.Stop();
        var seconds = watch.Elapsed.TotalSeconds;
        ReducePercent = 100;
        IsReducing = false;
        // The measured time is stored under the key so later estimates can use it.
        LoadTimeEstimator.Remember(_settings.LoadHistory, key, triangles, seconds);

        // Hides the source object and loads the written file as a new one, polling IsLoading every
        // 50 ms until loading ends.
        vm.Visible = false;
        LoadFiles(new[] { path }, false);
        while (IsLoading) await System.Threading.Tasks.Task.Delay(50);

        // Percentage kept: 200000 → 50000 triangles gives 25 %; Math.Max(1, …) avoids dividing by
        // zero for an empty source.
        var summary = L.F("{0} → {1} Dreiecke ({2:0.#} %) in {3:0.0} s", SceneObjectViewModel.Number(result.TrianglesBefore),
            SceneObjectViewModel.Number(result.Triangles), 100.0 * result.Triangles / Math.Max(1, result.TrianglesBefore), seconds);
        // Print mode reports whether the mesh is closed, worded by fillHoles, plus the Within99
        // distance when present; fast mode reports only edge counts.
        var shape = mode == MeshReduceMode.Print
            ? (result.Watertight ? L.T("Netz ist geschlossen") : fillHoles
                ? L.F("Netz ist nicht geschlossen: {0} offene Kanten, {1} Mehrfachkanten", result.OpenEdges, result.NonManifoldEdges)
                : L.F("Löcher bleiben offen: {0} offene Kanten, {1} Mehrfachkanten", result.OpenEdges, result.NonManifoldEdges))
              + (result.Within99 is { } d ? " · " + L.F("99 % der Punkte näher als {0:0.####}", d) : "")
            : L.F("{0} offene Kanten, {1} Mehrfachkanten (nicht bereinigt)", result.OpenEdges, result.NonManifoldEdges);
        var headline = mode == MeshReduceMode.Print ? L.T("Für den 3D-Druck reduziert") : L.T("Schnell reduziert");
        // When shifted, the status names the origin that was not added into the file.
        StatusText = $"{headline}: {summary} · {shape}" + (shifted ? " · " + L.F("verschoben um {0:0.###} / {1:0.###} / {2:0.###} (STL kann keine Landeskoordinaten genau speichern)", origin.X, origin.Y, origin.Z) : "");
        return result;
    }

    public bool PairAvailable => Objects.Count >= 2;
    public bool ScanAvailable => _scanSessions.Count > 0;
    public bool CxAvailable => Objects.Any(o => o.ScanFile?.Cx is not null);
    public bool PartListAvailable => Objects.Any(o => o.HasParts);
    public bool PlanningAvailable => Objects.Any(HasFaces);

    /// <summary>
    /// Each Missing flag is the negation of its Available counterpart.
    /// </summary>
    public bool PairMissing => !PairAvailable;
    public bool NothingLoaded => !HasObjects;
    public bool ScanMissing => !ScanAvailable;
    public bool CxMissing => !CxAvailable;
    public bool PartListMissing => !PartListAvailable;
    public bool PlanningMissing => !PlanningAvailable;

    /// <summary>
    /// A tool button is enabled while functions are enabled and either its precondition holds or
    /// its panel is open, so an open panel keeps its button enabled.
    /// </summary>
    public bool DeviationButtonEnabled => FunctionsEnabled && (PairAvailable || IsDeviationPanelOpen);
    public bool AlignButtonEnabled => FunctionsEnabled && (PairAvailable || IsAlignPanelOpen);
    public bool MeasureButtonEnabled => FunctionsEnabled && (HasObjects || IsMeasurePanelOpen);
    public bool SelectionButtonEnabled => FunctionsEnabled && (HasObjects || SelectionToolsOpen);
    public bool TransformButtonEnabled => FunctionsEnabled && (HasObjects || IsTransformPanelOpen);
    public bool PlanningButtonEnabled => FunctionsEnabled && (PlanningAvailable || IsPlanningPanelOpen);
    public bool ScanButtonEnabled => FunctionsEnabled && (ScanAvailable || IsScanPanelOpen);
}
