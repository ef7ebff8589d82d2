/*
 * Keeps the reference and measured picks distinct and in step with their two choice lists, and
 * holds the asymmetric tolerance and colour range. Each range half is kept above its own
 * tolerance, and each change to band, steps or range restyles the view. InitDeviation must run
 * first: it creates the deviation service and every command the other members use. Clearing a
 * result, resetting an alignment and changing roles all lead to ClearDeviationResult, so the
 * overlay, hidden objects, statistics and legend are dropped together. It also writes the
 * colour-map PDF of a parsed comparison project and builds alignment reports from the poses before
 * and after a step.
 */
using System;
using System.Buffers;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Writes the deviation PDF of the parsed Control X project - the data
    /// is Control X' own, so the report matches its colour map.</summary>
    internal Task WriteCxReportAsync(string path)
    {
        // Throws unless a comparison colour map is shown, a session is active and a comparison
        // node is selected; the patterns also bind all three for the code below.
        if (CxCompare is not { } compare || ActiveCx is not { } session || _cxSelected is not { } node)
            throw new InvalidOperationException(L.T("Bitte zuerst die Farbkarte eines Vergleichs anzeigen."));
        var band = _settings.ToleranceBand;
        // Colour function for the report; it passes the same Range for the plus and the minus
        // half, so the report's map is symmetric.
        System.Windows.Media.Color T(double d) => DeviationColor(d, compare.Above, compare.Below,
            compare.Range, compare.Range, band);
        var stats = compare.Statistics;
        var properties = new List<(string Name, string Value)>
        {
            (L.T("Projekt"), Path.GetFileName(session.Project.Path)),
            (L.T("CX::Vergleich"), node.Name)
        };
        // The source line is added only when there is version text to show.
        if (CxVersionText.Length > 0)
            properties.Add((L.T("Quelle"), CxVersionText));
        properties.Add((L.T("Toleranz des Projekts"), ToleranceText(compare.ProjectAbove, compare.ProjectBelow)));
        properties.Add((L.T("Darstellung"), L.F("Band in Toleranz {0}      Farbbereich ± {1}",
            ToleranceText(compare.Above, compare.Below), MeasureFormat.Limit(compare.Range))));
        // When the other side is hidden, the points left out are counted separately next to the
        // valid ones.
        string presence = compare.HideOtherSide
            ? L.F("{0:N0} Netzpunkte, ohne die Gegenseite ({1:N0})", stats.Valid, compare.OtherSideCount)
            : L.F("{0:N0} Netzpunkte", stats.Valid);
        return WriteDeviationPdfAsync(path, new DeviationReportSource(
            L.F("Farbkarte {0}", Path.GetFileName(session.Project.Path)), L.T("FARBKARTE"),
            L.T("3D-Vergleich aus Control X"), properties,
            compare.Above, compare.Below, compare.Range, compare.Range, T,
            stats, presence, false,
            L.F("Die Abweichungen je Netzpunkt stammen aus der Projektdatei, gerechnet hat sie Control X; "
              + "die Werte sind dort auf ±{0:0.###} begrenzt. „In Toleranz“ zählt nach der Toleranz des "
              + "Projekts. Der Report von Control X kann leicht andere Zahlen nennen.", compare.Limit)));
    }

    /// <summary>
    /// Must run before any command, role or tolerance member is used: the ClearDeviationCommand
    /// check and ForgetDeviationOf both read _deviationService.
    /// </summary>
    private void InitDeviation()
    {
        _deviationService = new DeviationService(_renderer, _scene);
        MeasureFormat.Decimals = _settings.MeasureDecimals;
        MeasureFormat.Unit = MeasureFormat.UnitOf(_settings.MeasureUnit);
        // A stored step count of 0 or 1 means continuous and becomes 0; anything larger is clamped
        // to 2..20, so 25 becomes 20.
        DeviationColorSteps = _settings.DeviationSteps > 1 ? Math.Clamp(_settings.DeviationSteps, 2, 20) : 0;
        // The remembered count is clamped on its own, so leaving continuous mode always restores a
        // count from 2 to 20.
        _settings.DeviationStepsChosen = Math.Clamp(_settings.DeviationStepsChosen, 2, 20);
        InitFlags();

        AlignCommand = new RelayCommand(async () => await AlignAsync(),
            () => CanAnalyse);
        DeviationCommand = new RelayCommand(async () => await ComputeDeviationAsync(), () => CanAnalyse);
        // Enabled only while the service holds a result.
        ClearDeviationCommand = new RelayCommand(ClearDeviationResult, () => _deviationService.HasResult);
        ResetAlignmentCommand = new RelayCommand(() =>
        {
            var view = Measured;
            if (view is null) return;
            // The pose at the last analysis (or the very first one) comes back,
            // together with where the load put the model: with both the later
            // steps are taken out in full.
            var start = AlignStartOf(view);
            // Captured before anything is overwritten, so undo can restore the pose, the base pose
            // and the info text together.
            var previous = (view.Model.Pose, view.Model.BasePose, AlignmentInfo);
            // Records whether a start entry existed; the undo action puts it back only in that
            // case.
            bool known = _alignStart.Remove(view);
            view.Model.BasePose = start.Base;
            view.Model.Pose = start.Pose;
            // A result computed against the old pose no longer fits and is dropped.
            ForgetDeviationOf(view);
            // Each object returned by PoseMates is refreshed so that it shows the restored pose as
            // well.
            foreach (var mate in PoseMates(view))
                mate.Refresh();
            PushAlignmentUndo(view, previous.Pose, previous.BasePose,
                L.F("{0} wieder ausgerichtet", view.Name), previous.AlignmentInfo,
                () => { if (known) _alignStart[view] = start; });
            AlignmentInfo = L.T("Ausrichtung zurückgesetzt. Strg+Z holt sie zurück.");
            StatusText = AlignmentInfo;
            _stats = null;
            DeviationSummary = "";
            UpdateLegend();
            AfterTransform(fit: false);
        }, () => Measured is { } resetting && AlignStartOf(resetting).Pose != resetting.Model.Pose);
        SetAsReferenceCommand = new RelayCommand(p =>
        {
            // Objects without meshes are ignored here; only a meshed object can become the
            // reference.
            if (p is SceneObjectViewModel vm && vm.Model.HasMeshes)
            {
                Reference = vm;
                ActivePanel = "Deviation";
            }
        });
        SetAsMeasuredCommand = new RelayCommand(p =>
        {
            if (p is SceneObjectViewModel vm)
            {
                // Clearing the reference first means the Measured setter finds no clash, so the
                // reference pick stays empty and is not swapped.
                if (ReferenceEquals(Reference, vm))
                    Reference = null;
                Measured = vm;
                ActivePanel = "Deviation";
            }
        });
        // Any change to the object list rebuilds both choice lists.
        Objects.CollectionChanged += (_, _) => SyncRoleChoices();
        // After a language change the role labels and the statistics text are produced again in
        // the new language.
        L.Changed += () => { UpdateRoles(); ShowStatistics(); };
        UpdateLegend();
    }

    /// <summary>Drops the deviation and everything that belonged to it: the report
    /// overlay, brought-back parts and hidden objects - nothing is hidden any more.</summary>
    private void ClearDeviationResult()
    {
        // Report views are removed before the service result, so nothing is left showing stale
        // data.
        ClearReportViews();
        _deviationService.Clear();
        _referenceBroughtBack = null;
        // The reference is made visible in every case, whatever hid it during the result.
        if (Reference is { } kept)
            kept.Visible = true;
        // Other objects come back unless _keepOthersHidden is set.
        if (!_keepOthersHidden)
            ShowOtherObjects();
        _stats = null;
        DeviationSummary = "";
        UpdateLegend();
        _viewport.Invalidate();
    }

    private void ForgetDeviationOf(SceneObjectViewModel vm)
    {
        // Clears when vm is the measured object, or when it is the reference of an existing
        // result.
        if (ReferenceEquals(_deviationService.Measured, vm.Model)
            || (_deviationService.HasResult && ReferenceEquals(_deviationService.Reference, vm.Model)))
            ClearDeviationResult();
    }

    public ICommand AlignCommand { get; private set; }
    public ICommand DeviationCommand { get; private set; }
    public ICommand ClearDeviationCommand { get; private set; }
    public ICommand ResetAlignmentCommand { get; private set; }
    public ICommand SetAsReferenceCommand { get; private set; }
    public ICommand SetAsMeasuredCommand { get; private set; }

    private void UpdateRoles()
    {
        // The reference test comes first, so an object that is both reference and measured is
        // labelled as reference.
        foreach (var vm in Objects)
            vm.Role = ReferenceEquals(vm, _reference) ? L.T("Referenz")
                : ReferenceEquals(vm, _measured) ? L.T("Messdaten") : "";
    }

    /// Keeps the Reference and Measured picks in step with the objects: the
    /// reference stays in its list even without meshes, other parts need meshes
    /// of their own there; the measured list holds every part but the reference.
    private void SyncRoleChoices()
    {
        // Both wanted lists follow the order of Objects.
        Sync(ReferenceChoices,
            Objects.Where(o => ReferenceEquals(o, _reference) || (o.Model.HasMeshes && !ReferenceEquals(o, _measured))).ToList());
        Sync(MeasuredChoices,
            Objects.Where(o => ReferenceEquals(o, _measured) || !ReferenceEquals(o, _reference)).ToList());

        void Sync(ObservableCollection<SceneObjectViewModel> list, List<SceneObjectViewModel> wanted)
        {
            // Removes from the back so the indices still to be checked stay valid.
            for (int i = list.Count - 1; i >= 0; i--)
                if (!wanted.Contains(list[i]))
                    list.RemoveAt(i);
            // Moves or inserts until the list equals wanted with few changes; for list [A,C] and
            // wanted [A,B,C], i=0 matches, B is missing and is inserted at 1, and i=2 matches.
            for (int i = 0; i < wanted.Count; i++)
            {
                if (i < list.Count && ReferenceEquals(list[i], wanted[i]))
                    continue;
                int existing = list.IndexOf(wanted[i]);
                if (existing >= 0)
                    list.Move(existing, i);
                else
                    list.Insert(i, wanted[i]);
            }
        }
    }

    /// <summary>
    /// Appends at the end and ignores null; the next Sync puts the item in its proper place.
    /// </summary>
    private static void EnsureChoice(ObservableCollection<SceneObjectViewModel> list, SceneObjectViewModel value)
    {
        if (value is not null && !list.Contains(value))
            list.Add(value);
    }

    public SceneObjectViewModel Reference
    {
        get => _reference;
        set
        {
            // The part that leaves the reference pick stays available as measured data.
            var departing = _reference;
            // The new value is added even without meshes, so the current reference always appears
            // in its own list.
            EnsureChoice(ReferenceChoices, value);
            EnsureChoice(MeasuredChoices, departing);
            // When the new reference was the measured object, the old reference takes its place,
            // or else the first other object. The field is set directly so the Measured setter
            // does not run again, and the change is raised by hand. With reference A and measured
            // B, setting Reference to B makes A the measured object.
            if (SetProperty(ref _reference, value) && value is not null
                && ReferenceEquals(_measured, value))
            {
                _measured = departing ?? Objects.FirstOrDefault(o => !ReferenceEquals(o, value));
                OnPropertyChanged(nameof(Measured));
            }
            UpdateRoles();
            NotifyRoles();
        }
    }

    public SceneObjectViewModel Measured
    {
        get => _measured;
        set
        {
            var departing = _measured;
            EnsureChoice(MeasuredChoices, value);
            // The departing measured object is offered as a reference only if it has meshes.
            if (departing?.Model is { HasMeshes: true })
                EnsureChoice(ReferenceChoices, departing);
            if (SetProperty(ref _measured, value) && value is not null
                && ReferenceEquals(_reference, value))
            {
                // A part without meshes can be measured, not be the reference: there
                // the old measured object steps up, and where there is no such object
                // the Reference pick stays empty.
                _reference = departing is { Model.HasMeshes: true } ? departing : null;
                OnPropertyChanged(nameof(Reference));
            }
            UpdateRoles();
            NotifyRoles();
        }
    }

    /// <summary>
    /// Analysis needs two distinct picks and no running analysis or load.
    /// </summary>
    private bool CanAnalyse => !_analysisBusy && Reference is not null && Measured is not null
                               && !ReferenceEquals(Reference, Measured) && !IsLoading;

    /// <summary>Tolerance above zero; setting it applies the same value on both sides.</summary>
    public double Tolerance
    {
        get => _tolerance;
        set => SetTolerances(value, value);
    }
    public double ToleranceAbove
    {
        get => Math.Round(_tolerance, 6);
        // A positive value sets both sides to that value, so 0.2 gives +0.2 and -0.2. With 0 the
        // lower side is kept.
        set => SetTolerances(value, value > 0 ? value : _toleranceBelow);
    }
    public double ToleranceBelow
    {
        // Shown with its sign: negative below zero.
        get => _toleranceBelow > 0 ? -Math.Round(_toleranceBelow, 6) : 0;
        // The sign is dropped, so -0.1 and 0.1 both set a lower tolerance of 0.1.
        set => SetTolerances(_tolerance, Math.Abs(value));
    }
    public double ToleranceBelowMagnitude => _toleranceBelow;
    private bool TolerancesEqual => Math.Abs(_tolerance - _toleranceBelow) < 1e-9;

    private void SetTolerances(double above, double below)
    {
        // Rejects non-finite or negative input and the case where both sides are zero; one side
        // alone may be zero.
        if (!double.IsFinite(above) || !double.IsFinite(below) || above < 0 || below < 0
            || above + below <= 0)
        {
            // Notifies anyway so the box does not keep showing the rejected input.
            OnPropertyChanged(nameof(ToleranceAbove));
            OnPropertyChanged(nameof(ToleranceBelow));
            return;
        }
        // A value unchanged within 1e-12 raises no notifications and does no restyle.
        if (Math.Abs(above - _tolerance) < 1e-12 && Math.Abs(below - _toleranceBelow) < 1e-12)
            return;
        _tolerance = above;
        _toleranceBelow = below;
        OnPropertyChanged(nameof(Tolerance));
        OnPropertyChanged(nameof(ToleranceAbove));
        OnPropertyChanged(nameof(ToleranceBelow));
        OnPropertyChanged(nameof(ToleranceBelowMagnitude));

        // Equal ranges stay equal: the range is kept if it is at least 1.5 times the larger
        // tolerance, else it becomes five times that tolerance. With tolerance 0.1 and range 0.12,
        // 0.12 is below 0.15, so both halves become 0.5.
        if (RangesEqual)
        {
            var maximum = Math.Max(above, below);
            double range = _range >= maximum * 1.5 ? _range : maximum * 5;
            SetRanges(range, range);
        }
        else
            SetRanges(_range >= above * 1.5 ? _range : above * 5,
                _rangeBelow >= below * 1.5 ? _rangeBelow : below * 5);
        Restyle();
    }

    public double Range
    {
        get => _range;
        set
        {
            if (SetRanges(value, value))
                Restyle();
        }
    }
    public double RangeAbove
    {
        get => Math.Round(_range, 6);
        set
        {
            if (SetRanges(value, value))
                Restyle();
        }
    }
    public double RangeBelow
    {
        get => -Math.Round(_rangeBelow, 6);
        set
        {
            if (SetRanges(_range, Math.Abs(value)))
                Restyle();
        }
    }
    public double RangeBelowMagnitude => _rangeBelow;
    private bool RangesEqual => Math.Abs(_range - _rangeBelow) < 1e-9;

    private bool SetRanges(double above, double below)
    {
        // Non-finite input keeps the current half.
        if (!double.IsFinite(above)) above = _range;
        if (!double.IsFinite(below)) below = _rangeBelow;
        // Each half above its own tolerance: a value at or below the tolerance
        // would clamp to the legend and paint the edge of the tolerance as range.
        above = Math.Max(Math.Max(_tolerance * 1.01, 0.000001), above);
        below = Math.Max(Math.Max(_toleranceBelow * 1.01, 0.000001), below);
        // Compared before the fields are overwritten. Notifications are raised even without a
        // change, so a clamped entry is shown as its clamped value.
        bool changed = Math.Abs(above - _range) > 1e-12 || Math.Abs(below - _rangeBelow) > 1e-12;
        _range = above;
        _rangeBelow = below;
        OnPropertyChanged(nameof(Range));
        OnPropertyChanged(nameof(RangeAbove));
        OnPropertyChanged(nameof(RangeBelow));
        OnPropertyChanged(nameof(RangeBelowMagnitude));
        // Callers restyle only when this is true.
        return changed;
    }

    public IReadOnlyList<Choice<ToleranceBand>> ToleranceBands =>
    [
        new(ToleranceBand.Green, () => L.T("Grün")),
        new(ToleranceBand.GreenShades, () => L.T("Grün abgestuft: hell nach Plus, dunkel nach Minus")),
        new(ToleranceBand.None, () => L.T("Nicht zeigen: ohne Grün, Verlauf ab null")),
    ];

    public ToleranceBand ToleranceBand
    {
        get => _settings.ToleranceBand;
        set
        {
            // Setting the same band again does nothing; otherwise the band is stored in the
            // settings and views, statistics and comparison are redrawn.
            if (_settings.ToleranceBand == value) return;
            _settings.ToleranceBand = value;
            OnPropertyChanged();
            ApplyViewSettings();
            ShowStatistics();
            RefreshCxCompare();
            _viewport.Invalidate();
        }
    }

    /// <summary>Colour steps per side of the deviation map; 0 means continuous.</summary>
    internal static int DeviationColorSteps { get; private set; }

    public bool ColorsContinuous
    {
        get => _settings.DeviationSteps <= 1;
        // Turning continuous off restores the remembered step count.
        set => SetColorSteps(value ? 0 : _settings.DeviationStepsChosen);
    }
    public double ColorSteps
    {
        get => _settings.DeviationStepsChosen;
        set
        {
            // Rounded and clamped, so 1.4 gives 2 and 30 gives 20.
            int steps = (int)Math.Clamp(Math.Round(value), 2, 20);
            // Returns early only when the count is the same and colours are already stepped; the
            // same count while continuous still switches to stepped.
            if (steps == _settings.DeviationStepsChosen && !ColorsContinuous)
                return;
            _settings.DeviationStepsChosen = steps;
            SetColorSteps(steps);
        }
    }
    public string ColorStepsText => ColorsContinuous ? L.T("stufenlos") : L.F("{0} Farben je Seite", _settings.DeviationSteps);

    private void SetColorSteps(int steps)
    {
        // Only a count of 1 is raised to 2; 0 stays continuous.
        if (steps > 0 && steps < 2)
            steps = 2; // one step would be no gradation, only the tolerance band
        _settings.DeviationSteps = steps;
        DeviationColorSteps = steps;
        OnPropertyChanged(nameof(ColorsContinuous));
        OnPropertyChanged(nameof(ColorSteps));
        OnPropertyChanged(nameof(ColorStepsText));
        ApplyViewSettings();
        ShowStatistics();
        RefreshCxCompare();
        _viewport.Invalidate();
    }

    /// <summary>
    /// Whether the measurement is aligned to the reference before the comparison;
    /// off keeps the current placement.
    /// </summary>
    public bool Prealign
    {
        get => _prealign;
        set => SetProperty(ref _prealign, value);
    }

    /// <summary>Directions fixed on both sides for every alignment.</summary>
    public AxisLocks Locks
    {
        get => _locks;
        set
        {
            // On a real change every lock flag and the values derived from them are notified.
            if (!SetProperty(ref _locks, value)) return;
            foreach (var name in new[] { nameof(LockMoveX), nameof(LockMoveY), nameof(LockMoveZ),
                nameof(LockTurnX), nameof(LockTurnY), nameof(LockTurnZ), nameof(HasLocks), nameof(CanPrealign) })
                OnPropertyChanged(name);
        }
    }
    public bool HasLocks => Locks != 0;
    /// <summary>Prealignment needs every direction free.</summary>
    public bool CanPrealign => !HasLocks;
    /// <summary>
    /// Sets or clears the one bit and goes through the Locks setter for notification.
    /// </summary>
    private void SetLock(AxisLocks flag, bool on)
        => Locks = on ? Locks | flag : Locks & ~flag;
    public bool LockMoveX { get => (_locks & AxisLocks.MoveX) != 0; set => SetLock(AxisLocks.MoveX, value); }
    public bool LockMoveY { get => (_locks & AxisLocks.MoveY) != 0; set => SetLock(AxisLocks.MoveY, value); }
    public bool LockMoveZ { get => (_locks & AxisLocks.MoveZ) != 0; set => SetLock(AxisLocks.MoveZ, value); }
    public bool LockTurnX { get => (_locks & AxisLocks.TurnX) != 0; set => SetLock(AxisLocks.TurnX, value); }
    public bool LockTurnY { get => (_locks & AxisLocks.TurnY) != 0; set => SetLock(AxisLocks.TurnY, value); }
    public bool LockTurnZ { get => (_locks & AxisLocks.TurnZ) != 0; set => SetLock(AxisLocks.TurnZ, value); }

    /// <summary>Lists the locked shift and turn axes.</summary>
    private static string LockText(AxisLocks locks)
    {
        // Moved axes and turned axes form separate groups, and a group with no axes is left out,
        // so MoveX, MoveZ and TurnY give the move group "X Z" and the turn group "Y"; with no
        // locks the result is empty.
        var parts = new List<string>();
        string Join(AxisLocks mx, AxisLocks my, AxisLocks mz)
        {
            var axes = new List<string>();
            if ((locks & mx) != 0) axes.Add("X");
            if ((locks & my) != 0) axes.Add("Y");
            if ((locks & mz) != 0) axes.Add("Z");
            return string.Join(" ", axes);
        }
        var move = Join(AxisLocks.MoveX, AxisLocks.MoveY, AxisLocks.MoveZ);
        if (move is { Length: > 0 }) parts.Add(L.F("Verschiebung {0}", move));
        var turn = Join(AxisLocks.TurnX, AxisLocks.TurnY, AxisLocks.TurnZ);
        if (turn is { Length: > 0 }) parts.Add(L.F("Drehung {0}", turn));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Without a reference the identity gives the world axes.
    /// </summary>
    private Vec3d[] ReferenceAxes()
    {
        var rotation = Reference?.Model.Pose ?? RigidTransform.Identity;
        var x = rotation.Rotate(new Vec3d(1, 0, 0)).Normalized();
        var y = rotation.Rotate(new Vec3d(0, 1, 0));
        // Removes the part of y along x before normalising, and z comes from the cross product, so
        // the three axes are unit length and square to each other even if the pose is not purely
        // rigid.
        y = (y - x * Vec3d.Dot(x, y)).Normalized();
        return [x, y, Vec3d.Cross(x, y).Normalized()];
    }
    public double FineRadius
    {
        get => _fineRadius;
        // Each fine-alignment limit has a floor of 0.001.
        set => SetProperty(ref _fineRadius, Math.Max(0.001, value));
    }
    public double FineMaxShift
    {
        get => _fineMaxShift;
        set => SetProperty(ref _fineMaxShift, Math.Max(0.001, value));
    }
    public double FineMaxAngle
    {
        get => _fineMaxAngle;
        set => SetProperty(ref _fineMaxAngle, Math.Max(0.001, value));
    }

    /// <summary>
    /// Created on first use and then reused.
    /// </summary>
    public ICommand FineAlignCommand => _fineAlignCommand ??= new RelayCommand(
        async () => await AlignAsync(fineOnly: true), () => CanAnalyse);

    public bool AnalysisBusy
    {
        get => _analysisBusy;
        // Asks the command system to re-evaluate CanExecute, since CanAnalyse depends on the busy
        // flag.
        private set { SetProperty(ref _analysisBusy, value); CommandManager.InvalidateRequerySuggested(); }
    }

    public double AnalysisProgress
    {
        get => _analysisProgress;
        private set => SetProperty(ref _analysisProgress, value);
    }

    public string DeviationSummary
    {
        get => _deviationSummary;
        // HasDeviation reads _stats, and the code here clears _stats just before it clears the
        // summary, so its change is raised here.
        private set { SetProperty(ref _deviationSummary, value); OnPropertyChanged(nameof(HasDeviation)); }
    }

    public string AlignmentInfo
    {
        get => _alignmentInfo;
        // Any new info text clears the matrix text, so the matrix has to be set after the info.
        private set { SetProperty(ref _alignmentInfo, value); AlignmentMatrixText = ""; }
    }

    public string AlignmentMatrixText
    {
        get => _alignmentMatrixText;
        private set { if (SetProperty(ref _alignmentMatrixText, value)) OnPropertyChanged(nameof(HasAlignmentMatrix)); }
    }

    public bool HasAlignmentMatrix => _alignmentMatrixText.Length > 0;

    /// <summary>Inverse of an affine transform; the identity where its 3×3 part is singular.</summary>
    internal static RigidTransform InverseOf(RigidTransform m)
    {
        // Cofactors for the adjugate inverse of the 3×3 part.
        double a = m.M11 * m.M22 - m.M12 * m.M21, b = m.M12 * m.M20 - m.M10 * m.M22, c = m.M10 * m.M21 - m.M11 * m.M20;
        // Determinant by expansion along the first row with the cofactors a, b and c.
        double det = m.M00 * a + m.M01 * b + m.M02 * c;
        // A near-singular 3×3 part gives the identity instead of dividing by almost zero.
        if (Math.Abs(det) < 1e-300)
            return RigidTransform.Identity;
        var inverse = new RigidTransform(a / det, (m.M02 * m.M21 - m.M01 * m.M22) / det,
            (m.M01 * m.M12 - m.M02 * m.M11) / det, b / det, (m.M00 * m.M22 - m.M02 * m.M20) / det,
            (m.M02 * m.M10 - m.M00 * m.M12) / det, c / det, (m.M01 * m.M20 - m.M00 * m.M21) / det,
            (m.M00 * m.M11 - m.M01 * m.M10) / det, Vec3d.Zero);
        // The inverse translation is the inverted 3×3 part applied to the translation, negated; a
        // pure shift by (1,2,3) inverts to (-1,-2,-3).
        return inverse with { T = inverse.Rotate(m.T) * -1d };
    }

    /// <summary>Report of one alignment step: how far it moved the data and the matrices.</summary>
    private string AlignmentStepText(SceneObjectViewModel view, RigidTransform before, RigidTransform after)
    {
        // Poses taken about the scene origin give the matrices in file coordinates.
        var origin = _scene.Origin ?? Vec3d.Zero;
        // Wraps a pose between a shift to the origin and a shift back, which gives it in file
        // coordinates.
        RigidTransform World(RigidTransform pose)
            => RigidTransform.Translation(origin).After(pose).After(RigidTransform.Translation(origin * -1));
        // Combines the after pose with the inverse of the before pose, both in file coordinates,
        // to give the matrix of this step alone.
        var step = World(after).After(InverseOf(World(before)));
        var b = view.Model.LocalBounds;
        double moved = 0;
        // Bits 0, 1 and 2 of i pick the X, Y and Z bound, so i=5 is (Max.X, Min.Y, Max.Z). The
        // largest shift of the eight corners is reported.
        for (int i = 0; i < 8; i++)
        {
            var p = new Vec3d((i & 1) == 0 ? b.Min.X : b.Max.X,
                (i & 2) == 0 ? b.Min.Y : b.Max.Y, (i & 4) == 0 ? b.Min.Z : b.Max.Z);
            moved = Math.Max(moved, (after.Apply(p) - before.Apply(p)).Length);
        }
        // A shift below 1e-6 counts as no movement.
        string head = moved < 1e-6
            ? L.T("Lage unverändert: Dieser Schritt hat nichts bewegt.")
            : L.F("Dieser Schritt hat die Messdaten bewegt, an der Hülle bis zu {0} mm.",
                MeasureFormat.Value(moved));
        return head + "\n\n" + L.T("Matrix dieses Schritts (Dateikoordinaten):")
            + "\n" + AffineMatrixParser.Format(step)
            + "\n\n" + L.T("Lage danach (Dateikoordinaten):")
            + "\n" + AffineMatrixParser.Format(World(after));
    }

    public bool HasDeviation => _stats is not null;

    /// <summary>Lower legend label (minus side).</summary>
    public string LegendMin => MeasureFormat.SignedLimitLength(-_rangeBelow);
    public string LegendTolMin => MeasureFormat.SignedLimitLength(-_toleranceBelow);
    public string LegendTolMax => MeasureFormat.SignedLimitLength(_tolerance);
    public string LegendMax => MeasureFormat.SignedLimitLength(_range) + MeasureFormat.UnitSuffix;

    /// <summary>
    /// A deviation counts as displayed while the report overlay is up or one of the three panels is
    /// open.
    /// </summary>
    private bool DeviationDisplayed => _reportOverlay || ActivePanel is "Deviation" or "Measure" or "Settings";

    public bool HideOthers
    {
        get => _hideOthers;
        set
        {
            if (!SetProperty(ref _hideOthers, value)) return;
            // Hiding happens only while the deviation is displayed; switching the option off
            // always shows the objects again.
            if (value && DeviationDisplayed)
                HideOtherObjects();
            else if (!value)
                ShowOtherObjects();
            _viewport.Invalidate();
        }
    }

    private void HideOtherObjects()
    {
        // Does nothing unless the option is on and a result exists.
        if (!_hideOthers || !_deviationService.HasResult) return;
        foreach (var vm in Objects)
        {
            // The two compared objects are taken out of the hidden set so they are never hidden or
            // later restored by it.
            if (ReferenceEquals(vm.Model, _deviationService.Reference) ||
                ReferenceEquals(vm.Model, _deviationService.Measured))
            { _othersHidden.Remove(vm); continue; }
            // Only objects visible at this moment are recorded, so ShowOtherObjects restores just
            // the ones hidden here.
            if (vm.Visible) { vm.Visible = false; _othersHidden.Add(vm); }
        }
    }

    private void ShowOtherObjects()
    {
        // Objects removed from the scene since then are skipped, and the set is emptied
        // afterwards.
        foreach (var vm in _othersHidden.Where(Objects.Contains))
            vm.Visible = true;
        _othersHidden.Clear();
        _othersBroughtBack = null;
    }
}
