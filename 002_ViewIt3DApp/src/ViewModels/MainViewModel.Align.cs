/*
 * Aligns the measured object onto the reference through the deviation service and reports the
 * result, as one part of the view model. The start pose is captured first, the options are built
 * from the panel's fields, and the service call is awaited. After the await, the result is dropped
 * and the start pose restored if the reference or measured object changed in the meantime. On
 * success the method reports RMS, steps, pairs and movement, records an undo step when no
 * preceding step was named, clears cached statistics and refits the view.
 */
using System.Globalization;
using System.Windows;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Aligns the measured data onto the reference: <paramref name="prealign"/> overrides the
    /// panel's prealignment, <paramref name="before"/> is the text of a step that ran just before
    /// (then no own undo step is recorded), and <paramref name="fineOnly"/> runs the fine
    /// alignment within the panel's radius and movement limits.
    /// </summary>
    public async Task AlignAsync(bool? prealign = null, string? before = null, bool fineOnly = false)
    {
        var fine = fineOnly;
        if (Reference is null || Measured is null)
            return;
        // HasFlag with combined flags is true only when every flag is set, so this returns only
        // when all six axes are locked; locking MoveX, MoveY, MoveZ and TurnZ still aligns.
        if (_locks.HasFlag(AxisLocks.MoveX | AxisLocks.MoveY | AxisLocks.MoveZ) &&
            _locks.HasFlag(AxisLocks.TurnX | AxisLocks.TurnY | AxisLocks.TurnZ))
        {
            StatusText = L.T("Alle Achsen gesperrt, es gibt nichts auszurichten.");
            return;
        }
        var measured = Measured;
        // Captures the object and both poses before anything moves; later steps use them to
        // restore after a discard, to build the step text and to record undo.
        var start = (Object: measured, Pose: measured.Model.Pose, BasePose: measured.Model.BasePose);
        DetachFromReferencePose();
        // TryAdd leaves an existing entry in place, so repeated alignments keep the first start
        // pose for this object.
        _alignStart.TryAdd(Measured, (start.Pose, start.BasePose));
        var cancel = BeginAnalysis(L.F("Richte {0} auf {1} aus … (Esc bricht ab)", Measured.Name, Reference.Name));
        try
        {
            // The service reports fractions, so 0.25 shows as 25.
            var progress = new Progress<double>(p => AnalysisProgress = p * 100.0);
            // Outside fine mode the radius and limits are passed as 0; in fine mode a panel angle
            // of 5 degrees becomes about 0.0873 radians.
            var opts = new AlignmentOptions
            {
                Prealign = !fine && (prealign ?? Prealign),
                Locks = _locks,
                Axes = ReferenceAxes(),
                SearchRadius = fine ? _fineRadius : 0,
                MaxShift = fine ? _fineMaxShift : 0,
                // The panel's angle is in degrees, the Core's limit in radians.
                MaxAngle = fine ? _fineMaxAngle * Math.PI / 180 : 0,
                Method = fine ? L.T("Feinausrichtung") : null,
            };
            // These locals pin the pair being aligned, so the check after the await can detect a
            // swap.
            var reference = Reference;
            var aligned = Measured;
            var r = await _deviationService.AlignAsync(reference.Model, aligned.Model,
                opts, progress, cancel);
            // Swapping either property or removing either object during the await discards the
            // result, and the captured poses are written back.
            if (!ReferenceEquals(Reference, reference) || !ReferenceEquals(Measured, aligned) ||
                !Objects.Contains(reference) || !Objects.Contains(aligned))
            {
                aligned.Model.Pose = start.Pose;
                aligned.Model.BasePose = start.BasePose;
                // Only an object still in the scene is refreshed.
                if (Objects.Contains(aligned))
                    aligned.Refresh();
                StatusText = L.T("Ausrichten verworfen: Referenz oder Messdaten wurden während der Rechnung geändert. Die Lage ist unverändert.");
                return;
            }
            var method = r.Method;
            if (_locks != AxisLocks.None)
                method = L.F("{0} (gesperrt: {1})", method, LockText(_locks));
            var moved = L.F("verschoben {0} mm, gedreht {1}°",
                MeasureFormat.Value(r.Shift), r.Angle.ToString("0.000", CultureInfo.CurrentCulture));
            if (r.Pairs == 0)
            {
                AlignmentInfo = L.F("{0}: keine gültige Lage gefunden, nichts übernommen.", method);
                StatusText = AlignmentInfo;
                return;
            }
            // With a finite shift and angle, the message reports the movement that was refused;
            // otherwise it is treated like finding no valid pose.
            if (r.Exceeded)
            {
                AlignmentInfo = double.IsFinite(r.Shift) && double.IsFinite(r.Angle)
                    ? L.F("{0}: Lage nicht übernommen, sie hätte sich mehr bewegt als erlaubt ({1}). Mit „Ausrichten“ geht es ohne Grenze.", method, moved)
                    : L.F("{0}: keine gültige Lage gefunden, nichts übernommen.", method);
                StatusText = AlignmentInfo;
                AlignmentMatrixText = AlignmentStepText(Measured, start.Pose, Measured.Model.Pose);
                return;
            }
            var info = L.F("{0}: RMS {1} mm, {2} Schritte, {3:N0} Punktpaare", method,
                MeasureFormat.Value(r.Rms), r.Iterations, r.Pairs) + ", " + moved;
            // With a preceding step, its text comes first and this result is chained after it.
            AlignmentInfo = before is null ? info : L.F("{0}, dann {1}", before, info);
            AlignmentMatrixText = AlignmentStepText(Measured, start.Pose, Measured.Model.Pose);
            StatusText = L.F("Ausgerichtet – {0}", AlignmentInfo);
            // A preceding step records its own undo, so one is recorded here only when no
            // preceding step was named.
            if (before is null)
            {
                var (o, p, bp) = start;
                StatusText = L.F("{0}. Strg+Z nimmt es zurück.", StatusText);
                PushAlignmentUndo(o, p, bp, L.F("Lage von {0} wie vor dem Ausrichten", o.Name), "");
            }
            // The pose changed, so the cached statistics and summary are cleared.
            _stats = null;
            DeviationSummary = "";
            UpdateLegend();
            _viewport.FitAll();
        }
        catch (OperationCanceledException)
        {
            StatusText = L.T("Ausrichten abgebrochen, die Lage ist unverändert.");
        }
        catch (Exception ex)
        {
            StatusText = L.T("Ausrichten fehlgeschlagen");
            // The dialog appears only in interactive runs; otherwise only the status text shows
            // the failure.
            if (!NonInteractive)
                MessageBox.Show(ex.Message, L.T("Ausrichten"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The finally block also runs after early returns inside the try block, so busy state
            // and progress are always reset.
            AnalysisBusy = false;
            AnalysisProgress = 0;
            _viewport.Invalidate();
        }
    }
}
