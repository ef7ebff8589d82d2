/*
 * Handles the deviation analysis between a reference object and a measured object: computing it,
 * showing its colour map, statistics, histogram and legend, and aligning the measured part to the
 * reference through the point-pair dialog with undo. ComputeDeviationAsync starts the work through
 * BeginAnalysis and stores the result of _deviationService.ComputeAsync in _stats. ShowStatistics
 * and UpdateLegend then turn _stats and the four tolerance and range fields into text, bars and a
 * gradient, all coloured by DeviationColor. Shared state ties these steps together: _alignStart
 * keeps the pose of each part before alignment for the dialog and undo, and _othersHidden,
 * _othersBroughtBack and _referenceBroughtBack track which objects were hidden or shown for the
 * colour map. Changing the measure unit or decimals reformats every displayed value.
 */
using System.IO;
using System.Text;
using System.Windows.Input;
using System.Windows.Media;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Schaltet die Farbkarte je nach Anzeige an oder aus. Ist sie aus, kommen die Referenz
    /// und die für die Karte ausgeblendeten Objekte zurück; wird sie wieder gezeigt, verschwinden
    /// genau diese wieder.</summary>
    private void UpdateDeviationDisplay()
    {
        // Without a deviation service nothing runs, not even the flag push or the viewport redraw
        // further down.
        if (_deviationService is null)
            return;
        bool shown = DeviationDisplayed;
        _deviationService.SetSuspended(!shown);
        if (_deviationService.HasResult)
        {
            // When the map is hidden, the reference object is shown only if it was hidden, and
            // only then is it remembered. Showing the map again therefore hides exactly that
            // object and leaves alone a reference the user had made visible.
            if (!shown && _deviationService.Reference is { } model
                && Objects.FirstOrDefault(o => ReferenceEquals(o.Model, model)) is { Visible: false } back)
            {
                back.Visible = true;
                _referenceBroughtBack = back;
            }
            else if (shown && _referenceBroughtBack is { } broughtBack)
            {
                broughtBack.Visible = false;
                _referenceBroughtBack = null;
            }

            // The null check keeps a second hide from overwriting the list. Only objects that are
            // still hidden and still in the scene are brought back, so objects removed in the
            // meantime are not touched.
            if (!shown && _othersBroughtBack is null)
            {
                _othersBroughtBack = _othersHidden.Where(o => !o.Visible && Objects.Contains(o)).ToList();
                foreach (var o in _othersBroughtBack)
                    o.Visible = true;
            }
            else if (shown && _othersBroughtBack is { } others)
            {
                // Objects that have left the scene since they were brought back are skipped.
                foreach (var o in others.Where(Objects.Contains))
                    o.Visible = false;
                _othersBroughtBack = null;
            }

            if (!shown)
                StatusText = L.T("Farbkarte und Fahnen ausgeblendet. Das Panel „Abweichung“ zeigt sie wieder.");
        }
        // Flags and redraw happen whether or not a result exists, so the viewport follows the
        // suspended state.
        PushFlags();
        _viewport.Invalidate();
    }

    /// <summary>Prüfpfad: schaltet die Panels durch und hält Zustand und Bildschirmfotos fest.</summary>
    internal async Task<string> PanelHideForTestAsync(string stem)
    {
        // Switches panels with short delays so bindings and rendering can catch up. It logs the
        // panel state after each switch and saves screenshots with names derived from stem, then
        // returns the collected log.
        var text = new StringBuilder();
        // The open panel, whether the colour map shows, and which objects are shown.
        string PanelStateText() =>
            $"Panel „{ActivePanel}“, Farbkarte {(DeviationDisplayed ? "an" : "aus")}, sichtbar: "
            + string.Join(", ", Objects.Where(o => o.Visible).Select(o => o.Name));
        ActivePanel = "Deviation";
        await Task.Delay(300);
        text.AppendLine(PanelStateText());
        _viewport.SaveScreenshot(stem + "_panel_offen.png", 1, false);
        ActivePanel = "";
        await Task.Delay(300);
        text.AppendLine(PanelStateText());
        text.AppendLine("Status: " + StatusText);
        _viewport.SaveScreenshot(stem + "_panel_zu.png", 1, false);
        ActivePanel = "Measure";
        await Task.Delay(200);
        text.AppendLine(PanelStateText());
        ActivePanel = "Scan";
        await Task.Delay(200);
        text.AppendLine(PanelStateText());
        ActivePanel = "Deviation";
        await Task.Delay(300);
        text.AppendLine(PanelStateText());
        _viewport.SaveScreenshot(stem + "_panel_wieder.png", 1, false);
        await Task.Delay(300);
        // The full window shot is taken only when a main window exists.
        if (System.Windows.Application.Current.MainWindow is { } window)
            RealWindowShot(window, stem + "_panel.png");
        return text.ToString();
    }

    public int MeasureDecimals
    {
        get => _settings.MeasureDecimals;
        set
        {
            // An unchanged value returns early, which avoids a full reformat of all measurements.
            if (_settings.MeasureDecimals == value)
                return;
            // The value goes both to the settings and to MeasureFormat, which the rest of the
            // formatting reads.
            _settings.MeasureDecimals = value;
            MeasureFormat.Decimals = value;
            OnPropertyChanged(nameof(MeasureDecimals));
            OnDecimalsChanged();
        }
    }

    public IReadOnlyList<MeasureFormat.LengthUnit> MeasureUnits => MeasureFormat.Units;

    public MeasureFormat.LengthUnit MeasureUnit
    {
        get => MeasureFormat.Unit;
        set
        {
            // Null and the current unit are ignored. The settings store only the unit's Symbol.
            if (value is null || value == MeasureFormat.Unit)
                return;
            _settings.MeasureUnit = value.Symbol;
            MeasureFormat.Unit = value;
            OnPropertyChanged(nameof(MeasureUnit));
            // Tolerance and range values are shown in the current unit, so their bindings are
            // refreshed as well.
            foreach (var name in new[] { nameof(ToleranceAbove), nameof(ToleranceBelow), nameof(ToleranceBelowMagnitude), nameof(RangeAbove), nameof(RangeBelow), nameof(RangeBelowMagnitude) })
                OnPropertyChanged(name);
            OnDecimalsChanged();
        }
    }

    /// <summary>Formatiert alle angezeigten Maße neu, nachdem Nachkommastellen oder Einheit wechseln.</summary>
    private void OnDecimalsChanged()
    {
        // Each measurement is replaced by its Copy(), and the collection is refilled in the same
        // order. This makes bound lists render the entries again with the new format.
        var copies = Measurements.Select(m => m.Copy()).ToList();
        Measurements.Clear();
        foreach (var m in copies)
            Measurements.Add(m);
        RefreshGeometryTexts();
        ShowStatistics();
        OnPropertyChanged(nameof(SectionValueText));
        OnPropertyChanged(nameof(CoordinatesInfo));
        foreach (var o in Objects)
            o.Refresh();
        _viewport.Invalidate();
    }

    /// <summary>
    /// The command is enabled only while CanAnalyse is true.
    /// </summary>
    public ICommand PointAlignCommand => _pointAlignCommand ??= new RelayCommand(
        OpenPointAlign, () => CanAnalyse);

    /// <summary>Öffnet den Ausrichte-Dialog. Für von der Platte nachgeladene Riesenwolken erscheint
    /// stattdessen nur ein Hinweis.</summary>
    private void OpenPointAlign()
    {
        if (Reference == null || Measured == null) return;
        // Models loaded as a stream from disk get only an information box instead of the dialog.
        if (Reference.Model.Stream != null || Measured.Model.Stream != null)
        {
            System.Windows.MessageBox.Show(L.T(
                "Für von der Platte nachgeladene Riesenwolken gibt es die Ausrichtung noch nicht."),
                L.T("Ausrichten"), System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }
        // ShowDialog blocks until the dialog closes. Only then are the view fitted and command
        // states re-queried.
        CreatePointAlignWindow().ShowDialog();
        _viewport.FitAll();
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Meldet den geöffneten Ausrichte-Dialog, beim Schließen null.</summary>
    public event Action<Views.PointAlignWindow> PointAlignWindowChanged;

    /// <summary>Baut den Ausrichte-Dialog. Zurücknehmen stellt den Stand vor dem letzten Schritt her;
    /// beim Schließen kommt die Lage vor dem Öffnen in den Rückgängig-Verlauf.</summary>
    private Views.PointAlignWindow CreatePointAlignWindow()
    {
        // Measured is captured once, so the callbacks act on the object that was measured when the
        // dialog opened, even if the selection changes later.
        var moved = Measured;
        var reference = Reference!;
        (RigidTransform op, bool refOn, string info) saved = (moved.Model.Pose, reference.Visible, AlignmentInfo);
        // So tritt auch die Bewegung in den Rückgängig-Verlauf ein, die der Dialog selbst durchführt.
        var opened = (op: moved.Model.Pose, basePose: moved.Model.BasePose);
        // Der Ausgangsstand überlebt den Schließversuch.
        _alignStart.TryAdd(moved, opened);
        var wnd = new Views.PointAlignWindow(_renderer, this, reference.Model,
            moved.Model, _scene.Origin, _viewport.Camera, PartViewSettings,
            async (result, refine) =>
            {
                // The state is taken before each apply, so "take back" restores only the state
                // before the latest step, not the state at opening.
                saved = (moved.Model.Pose, reference.Visible, AlignmentInfo); // Stand für Zurücknehmen & Schließen merken
                await ApplyPointAlignmentAsync(result, refine);
                return AlignmentInfo;
            },
            () => // Zurücknehmen
            {
                // Taking back also drops the statistics and summary, because they belonged to the
                // pose just undone.
                moved.Model.Pose = saved.op;
                reference.Visible = saved.refOn;
                AlignmentInfo = saved.info;
                _stats = null;
                DeviationSummary = "";
                UpdateLegend();
                _viewport.Invalidate();
            })
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
        // On closing, listeners are told that no dialog is open. If the object still exists and
        // its pose differs from the pose at opening, one undo step restores the opening pose and
        // base pose, however many steps the dialog applied.
        wnd.Closed += (_, _) =>
        {
            PointAlignWindowChanged?.Invoke(null);
            if (Objects.Contains(moved) && moved.Model.Pose != opened.op)
            {
                PushAlignmentUndo(moved, opened.op, opened.basePose,
                    L.F("Lage von {0} wie vor dem Ausrichten", moved.Name));
                // The status text already set is extended with the Ctrl+Z hint.
                StatusText = L.F("{0}. Strg+Z nimmt es zurück.", StatusText);
            }
        };
        PointAlignWindowChanged?.Invoke(wnd);
        return wnd;
    }

    /// <summary>Löst die Messung aus der Lagegruppe der Referenz, damit sie sich allein bewegen lässt.</summary>
    private void DetachFromReferencePose()
    {
        // The measured part leaves the group only when it shares the very same pose group object
        // as the reference.
        var group = Reference?.Model.PoseGroup;
        if (group is null) return;
        if (ReferenceEquals(Measured?.Model.PoseGroup, group))
            Measured!.Model.LeavePose();
    }

    private async Task ApplyPointAlignmentAsync(PointPairAlignment result, bool refine)
    {
        // The start is recorded before detaching, so it holds the pose the part had while still in
        // its assembly.
        _alignStart.TryAdd(Measured!,
            (Measured!.Model.Pose, Measured!.Model.BasePose)); // Ausgangsstand noch über die Baugruppe
        DetachFromReferencePose(); // ein Teil aus einer Baugruppe löst sich heraus
        // The transform is applied through the deviation service, not set on the model directly.
        _deviationService.ApplyTransform(Measured.Model, result.Transform);
        Reference!.Visible = true;
        // The RMS of the three point pairs is formatted with MeasureFormat.Value.
        string info = L.F("3 Punkte: RMS {0} mm", MeasureFormat.Value(result.Rms));
        AlignmentInfo = info;
        StatusText = L.F("Ausgerichtet – {0}", info);
        _stats = null;
        DeviationSummary = "";
        UpdateLegend();
        _viewport.FitAll();
        _viewport.Invalidate();
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        // With refine set, the point alignment is followed by AlignAsync without prealignment, and
        // the point result is passed as the earlier info.
        if (refine)
            await AlignAsync(prealign: false, before: info);
    }

    /// <summary>
    /// The command is enabled only while an analysis is running.
    /// </summary>
    public ICommand CancelAnalysisCommand => _cancelAnalysisCommand ??= new RelayCommand(
        CancelAnalysis, () => _analysisBusy);

    /// <summary>
    /// Bricht eine laufende Berechnung ab.
    /// </summary>
    public void CancelAnalysis() => _analysisCancel?.Cancel();

    /// <summary>Startet eine Berechnung: neue Abbruchquelle, Fortschritt auf null, Statuszeile gesetzt.</summary>
    private CancellationToken BeginAnalysis(string status)
    {
        // The previous source is disposed before it is replaced, so every analysis gets a fresh
        // token.
        _analysisCancel?.Dispose();
        _analysisCancel = new CancellationTokenSource();
        AnalysisBusy = true;
        AnalysisProgress = 0;
        StatusText = status;
        return _analysisCancel.Token;
    }

    /// <summary>Für jedes Teil die Ausgangslage vor einer Ausrichtung merken (erste Verschiebung
    /// gewinnt) – das Zurücknehmen im Dialog und der Schließversuch sehen so den Anfang des
    /// Verlaufs.</summary>
    private void RememberAlignStart(IEnumerable<(SceneObjectViewModel Part, RigidTransform Op, RigidTransform Base)> before)
    {
        // Every pose mate of each part gets the same start. TryAdd lets the first recorded start
        // win, and ToList takes a snapshot of the mates before the dictionary changes.
        foreach (var b in before)
            foreach (var m in PoseMates(b.Part).ToList())
                _alignStart.TryAdd(m, (b.Op, b.Base));
    }

    private void ForgetAlignStart(IEnumerable<SceneObjectViewModel> targets)
    {
        foreach (var t in targets)
            foreach (var m in PoseMates(t).ToList())
                _alignStart.Remove(m);
    }

    /// <summary>
    /// A stored start counts only while the object is still in the scene. Otherwise the base pose
    /// serves as both pose and base.
    /// </summary>
    private (RigidTransform Pose, RigidTransform Base) AlignStartOf(SceneObjectViewModel o) =>
        _alignStart.TryGetValue(o, out var s) && Objects.Contains(o)
            ? s : (o.Model.BasePose, o.Model.BasePose);

    private void PushAlignmentUndo(SceneObjectViewModel view, RigidTransform pose, RigidTransform basePose, string text,
        string info = "", Action also = null)
    {
        // Undoing restores pose and base pose, runs the optional extra action, then discards the
        // deviation of this object. It also clears the statistics, since they belonged to the old
        // pose.
        _undo.Push(new UndoStep(text, () =>
        {
            view.Model.Pose = pose;
            view.Model.BasePose = basePose;
            also?.Invoke();
            ForgetDeviationOf(view);
            view.Refresh();
            AlignmentInfo = info;
            _stats = null;
            DeviationSummary = "";
            UpdateLegend();
            AfterTransform(false);
            _viewport.Invalidate();
        }));
    }

    private async Task ComputeDeviationAsync()
    {
        if (Reference is null || Measured is null)
            return;
        // A new result must not inherit the reference remembered for the previous colour map.
        _referenceBroughtBack = null;
        // Referenz und Messung zählen nicht zu den ausgeblendeten anderen Objekten
        foreach (var m in new[] { Reference, Measured })
            if (_othersHidden.Remove(m))
                m.Visible = true;
        // The returned token is the one that CancelAnalysis cancels.
        var ct = BeginAnalysis(L.F("Berechne Abweichung {0} ↔ {1} … (Esc bricht ab)",
            Measured.Name, Reference.Name));
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Progress arrives as a fraction from 0 to 1 and is shown as a percentage.
            var progress = new Progress<double>(p => AnalysisProgress = p * 100);
            // Paarung merken: ändert sie sich während der Rechnung, wird das Ergebnis verworfen.
            var reference0 = Reference;
            var measured0 = Measured;
            // Report views are cleared before the computation starts.
            ClearReportViews();   // ein Schnittbild der alten Paarung wäre jetzt unkenntlich
            // Tolerances and ranges are kept as double but passed to the service as float.
            _stats = await _deviationService.ComputeAsync(reference0.Model, measured0.Model,
                (float)_tolerance, (float)_toleranceBelow, (float)_range, (float)_rangeBelow, progress, ct);
            // If the pair was swapped or either object was removed while awaiting, the result is
            // thrown away.
            if (!ReferenceEquals(Reference, reference0) || !ReferenceEquals(Measured, measured0)
                || !Objects.Contains(reference0) || !Objects.Contains(measured0))
            {
                ClearDeviationResult();
                StatusText = L.T(
                    "Abweichung verworfen: Referenz oder Messdaten wurden während der Rechnung geändert.");
                return;
            }
            // With a result, the reference is hidden. Other objects are hidden only while the map
            // is displayed.
            Reference.Visible = false;          // die Referenzfläche liegt jetzt unter der Farbkarte
            if (DeviationDisplayed)
                HideOtherObjects();             // die Karte zeigt nur Referenz + Messung
            // The view is fitted to the reference bounds, converted to scene coordinates.
            _viewport.FitTo(_scene.ToScene(Reference.Model, Reference.Model.LocalBounds));
            ShowStatistics();
            RefreshFlags();
            StatusText = L.F("Abweichung berechnet in {0:0.0} s ({1:N0} Punkte)",
                sw.Elapsed.TotalSeconds, _stats!.Valid);
            Measured.Refresh();
        }
        catch (OperationCanceledException)
        {
            StatusText = L.T("Abweichung abgebrochen.");
        }
        catch (Exception ex)
        {
            StatusText = L.T("Abweichung fehlgeschlagen");
            if (!NonInteractive)
                System.Windows.MessageBox.Show(ex.Message, L.T("Abweichung"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            AnalysisBusy = false;
            AnalysisProgress = 0;
            // Runs after success, cancellation and failure alike. Hidden objects come back when no
            // result exists and no follow-up is pending.
            if (!_deviationService.HasResult && _followPending is null)
                ShowOtherObjects();
            _viewport.Invalidate();
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    private void Restyle()
    {
        // A null result leaves the previous statistics in place and only updates the legend.
        var recolored = _deviationService.Restyle((float)_tolerance, (float)_toleranceBelow, (float)_range,
            (float)_rangeBelow);
        if (recolored is not null)
        {
            _stats = recolored;       // Statistik zeigt dieselbe Verteilung wie die Farbkarte
            ShowStatistics();
        }
        UpdateLegend();
        _viewport.Invalidate();
    }

    // ---- Anzeige ---------------------------------------------------------

    private void ShowStatistics()
    {
        UpdateLegend();
        if (_stats is null)
        {
            DeviationSummary = "";
            return;
        }
        var s = _stats;
        // The summary has four lines: mean, σ and RMS; min and max; tolerance shares; and valid
        // points against all points.
        DeviationSummary = string.Join('\n',
            L.F("Mittel {0}   σ {1}   RMS {2}", DeviationText(s.Mean), MeasureFormat.Length(s.StdDev), MeasureFormat.Length(s.Rms)),
            L.F("Min {0}   Max {1}", DeviationText(s.Min), DeviationText(s.Max)),
            L.F("In Toleranz {0:0.0} %   darüber {1:0.0} %   darunter {2:0.0} %",
                s.InTolerancePercent, s.AbovePercent, s.BelowPercent),
            L.F("{0:N0} von {1:N0} Punkten mit Referenz in Reichweite", s.Valid, s.Count));

        Histogram.Clear();
        // Max(1, …) keeps the division below from failing when every bin is zero.
        int maxCount = Math.Max(1, s.Histogram.Max());
        for (int i = 0; i < s.Histogram.Length; i++)
        {
            // Bin centre. For example, HistogramMin −1, HistogramMax 1 and 20 bins give bin 0 the
            // centre −1 + 0.5·2/20 = −0.95.
            double center = s.HistogramMin + (i + 0.5) * (s.HistogramMax - s.HistogramMin) / s.Histogram.Length;
            var brush = new SolidColorBrush(DeviationColor(center));
            brush.Freeze();
            Histogram.Add(new HistogramBar(
                Math.Max(0.02, (double)s.Histogram[i] / maxCount), brush,
                L.F("{0}: {1:N0} Punkte ({2:0.0} %)", MeasureFormat.SignedLength(center), s.Histogram[i],
                    100.0 * s.Histogram[i] / Math.Max(1, s.Valid))));
        }
    }

    private void UpdateLegend()
    {
        RefreshFlags();
        var stops = new GradientStopCollection();
        // Gives LegendStops + 1 stops spread from −rangeBelow to +rangeAbove. For example,
        // rangeBelow 0.5 and range 1 with 10 stops put offset 0 at −0.5 and offset 1 at 1.0.
        for (int i = 0; i <= LegendStops; i++)
        {
            double t = i / (double)LegendStops;
            double d = -_rangeBelow + t * (_range + _rangeBelow);
            stops.Add(new GradientStop(DeviationColor(d), t));
        }
        // Horizontal gradient from left to right, frozen so it can be shared with the bound view.
        var brush = new LinearGradientBrush(stops, new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
        brush.Freeze();
        LegendBrush = brush;
        OnPropertyChanged(nameof(LegendBrush));
        OnPropertyChanged(nameof(LegendMin));
        OnPropertyChanged(nameof(LegendTolMin));
        OnPropertyChanged(nameof(LegendTolMax));
        OnPropertyChanged(nameof(LegendMax));
        OnPropertyChanged(nameof(HasDeviation));
    }

    /// <summary>
    /// Uses the current tolerances and ranges and the tolerance band from the settings.
    /// </summary>
    private Color DeviationColor(double d) => DeviationColor(d,
        _tolerance, _toleranceBelow, _range, _rangeBelow, _settings.ToleranceBand);

    /// <inheritdoc cref="DeviationColor(double,double,double,double,double,ToleranceBand)"/>
    internal static Color DeviationColor(double d, double tolerance, double colorRange)
        => DeviationColor(d, tolerance, tolerance, colorRange);

    /// <summary>Wie <see cref="DeviationColor(double,double,double,double,double,ToleranceBand)"/>,
    /// aber mit unabhängiger Toleranz nach außen und nach innen – ein Guss darf einen Zehntel mehr haben
    /// als er fehlen.</summary>
    internal static Color DeviationColor(double d, double toleranceAbove, double toleranceBelow, double colorRange)
        => DeviationColor(d, toleranceAbove, toleranceBelow, colorRange, colorRange, ToleranceBand.Green);

    /// <summary>Heatmap-Farbe je Abweichung: innerhalb der Toleranz Grüntöne (bei
    /// <see cref="ToleranceBand.Green"/> ein einheitlicher Ton), darüber von Gelb über Orange nach Rot,
    /// darunter von Mintgrün über Blau nach Navy. Mit <see cref="ToleranceBand.None"/> entfällt
    /// das Toleranzband. Toleranz und Bereich lassen sich je Seite getrennt setzen;
    /// <c>DeviationColorSteps</c> stuft den Verlauf außerhalb der Toleranz ab.</summary>
    internal static Color DeviationColor(double d, double toleranceAbove, double toleranceBelow,
        double rangeAbove, double rangeBelow, ToleranceBand band)
    {
        // Colours as RGB triples between 0 and 1.
        var rauch = (0.20, 0.78, 0.32);
        var gelb = (0.98, 0.93, 0.20);
        var orange = (1.00, 0.55, 0.10);
        var rot = (0.88, 0.10, 0.10);
        var mintgruen = (0.25, 0.90, 0.95);
        var blau = (0.15, 0.55, 0.95);
        var navy = (0.12, 0.18, 0.80);

        bool threeColor = band == ToleranceBand.None;
        // The floor of 1e-9 keeps d/tol and d/tolB away from division by zero.
        double tol = Math.Max(toleranceAbove, 1e-9), tolB = Math.Max(toleranceBelow, 1e-9);
        // Without a band both edges are zero, so every value takes the graded colours, and 0 falls
        // on the low end of the below-side gradient.
        if (threeColor)
            tol = tolB = 0;
        else if (d <= tol && d >= -tolB)
            return band == ToleranceBand.Green
                ? Lerp(rauch, rauch, 0)
                : d >= 0
                    ? Lerp(rauch, (0.74, 0.96, 0.60), d / tol)
                    : Lerp(rauch, (0.04, 0.36, 0.14), -d / tolB);
        var tole = d > 0 ? tol : tolB;                // die eigene Kante je Seite
        // The range is forced just above the edge so the denominator stays positive. For example,
        // tol 0.1, rangeAbove 0.5 and d 0.3 give t = 0.2/0.4 = 0.5, which is exactly orange.
        var range = Math.Max(d > 0 ? rangeAbove : rangeBelow, tole * 1.001 + 1e-9);
        double t = Math.Clamp((Math.Abs(d) - tole) / (range - tole), 0, 1);
        // Stepping quantises t. With 5 steps, t 0.5 becomes floor(2.5) = 2, so 2/4 = 0.5, and t 1
        // is capped at 4/4 = 1.
        if (DeviationColorSteps > 1)
            t = Math.Min(Math.Floor(t * DeviationColorSteps), DeviationColorSteps - 1)
                / (DeviationColorSteps - 1);
        // The variable neg holds the yellow-orange-red gradient for positive values and the
        // mint-blue-navy gradient for the rest.
        var neg = d > 0
            ? (lo: gelb, mid: orange, hi: rot)
            : (lo: mintgruen, mid: blau, hi: navy);
        // Two linear halves: low to mid for t below 0.5, then mid to high.
        return t < 0.5 ? Lerp(neg.lo, neg.mid, t * 2) : Lerp(neg.mid, neg.hi, (t - 0.5) * 2);
    }

    /// <summary>Abweichung am Punkt unter dem Cursor als Zusatz für die Statuszeile – nur, solange
    /// die Farbkarte zu sehen ist.</summary>
    private string DeviationHoverText(Vec3d world)
    {
        // No text while the colour map is not displayed.
        if (!DeviationDisplayed)               // auch mit gezogenem Regler nichts annehmen, was nicht zu sehen ist
            return "";
        // World coordinates are made local by subtracting the scene origin, or nothing when no
        // origin is set.
        var local = world - (_scene.Origin ?? Vec3d.Zero);
        if (_deviationService.DeviationAt(local) is not { } dev)
            return "";
        // Leading spaces separate the value from the rest of the status line.
        return "   " + L.F("Abw. {0}", MeasureFormat.SignedLength(dev));
    }
}
