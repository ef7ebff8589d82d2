/*
 * Lets the user pick three matching points on a reference object and on measured data in two
 * side-by-side viewports. It computes a point-pair alignment from them and hands it to a
 * caller-supplied delegate to apply, with a second delegate to undo it. Each viewport's Clicked
 * event goes to AddPoint, which stores the point relative to the shared origin and calls Refresh.
 * Refresh rebuilds hints and flags and, once both sides hold three points, tries
 * Alignment.FromPointPairs. ApplyAsync awaits the apply delegate and on success ShowResult
 * switches the right view to both objects, while Revert goes back to picking. Two flags, _running
 * and _applied, gate clicks, language refresh, apply, revert and closing.
 */
using ViewIt3D.App.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ViewIt3D.App.Services;
using ViewIt3D.App.ViewModels;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using L = ViewIt3D.Core.Localization.L;
using Viewport3D = ViewIt3D.App.Rendering.Viewport3D;
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;

namespace ViewIt3D.App.Views;

/// <summary>
/// Manual rough alignment by corresponding point pairs: the user clicks the same
/// point on the reference model and on the measured data, three times. The
/// measured data only moves when the user clicks "Ausrichten", and the move can
/// be taken back.
/// </summary>
public partial class PointAlignWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Points per side: AddPoint accepts no more than this, Hint and Refresh count down from it,
    /// and PairColors holds one colour per index below it.
    /// </summary>
    private const int Needed = 3;

    /// <summary>Flag colours: one colour per pair, so the six flags say which belong together.</summary>
    private static readonly WpfColor[] PairColors = { WpfColor.FromRgb(235, 70, 60), WpfColor.FromRgb(70, 200, 90), WpfColor.FromRgb(70, 140, 245) };

    private readonly SceneObject _reference;
    private readonly SceneObject _measured;
    /// <summary>
    /// Kept nullable so the scenes can be rebuilt in ShowResult and Revert with the same argument
    /// the constructor passed to ShowOnly.
    /// </summary>
    private readonly Vec3d? _sceneOrigin;
    /// <summary>
    /// Non-null form subtracted from every clicked point; with no origin given, points are stored
    /// exactly as clicked.
    /// </summary>
    private readonly Vec3d _origin;
    /// <summary>
    /// Receives the alignment and the refine flag and returns a summary text; an exception it
    /// throws is shown by ApplyAsync.
    /// </summary>
    private readonly Func<PointPairAlignment, bool, Task<string>> _apply;
    private readonly Action _revert;
    /// <summary>
    /// Points in click order; index i here pairs with index i in _measuredPoints.
    /// </summary>
    private readonly List<Vec3d> _referencePoints = new();
    private readonly List<Vec3d> _measuredPoints = new();
    /// <summary>
    /// True while ApplyAsync awaits the apply delegate; blocks picking, language refresh, a second
    /// apply, revert and closing.
    /// </summary>
    private bool _running;
    /// <summary>
    /// True from a successful apply until Revert; stops picking and keeps the result view from
    /// being overwritten by Refresh.
    /// </summary>
    private bool _applied;
    private Viewport3D? _activeViewport;

    internal PointAlignWindow(Renderer renderer, MainViewModel viewModel, SceneObject reference, SceneObject measured,
        Vec3d? origin, Camera mainCamera, ViewSettings settings,
        Func<PointPairAlignment, bool, Task<string>> apply, Action revert)
    {
        _reference = reference;
        _measured = measured;
        _sceneOrigin = origin;
        _apply = apply;
        _revert = revert;
        _origin = origin ?? Vec3d.Zero;
        InitializeComponent();
        ReferenceName.Text = L.F("Referenz: {0}", reference.Name);
        MeasuredName.Text = MeasuredTitle;
        _referenceScene.ShowOnly(reference, origin);
        _measuredScene.ShowOnly(measured, origin);
        // CreateViewport copies the main camera's orientation and projection into each camera, so
        // both sides start seen from the same direction.
        ReferenceViewport = CreateViewport(renderer, _referenceScene, mainCamera, settings, ReferenceHost);
        MeasuredViewport = CreateViewport(renderer, _measuredScene, mainCamera, settings, MeasuredHost);
        // AddPoint ignores a null world point, so only clicks that deliver a point add anything.
        ReferenceViewport.Clicked += world => AddPoint(_referencePoints, world);
        MeasuredViewport.Clicked += world => AddPoint(_measuredPoints, world);
        // The highlighted frame follows the last viewport the pointer entered.
        ReferenceViewport.PointerEntered += () => ActiveViewport = ReferenceViewport;
        MeasuredViewport.PointerEntered += () => ActiveViewport = MeasuredViewport;
        // Set only after both viewport properties exist, because the setter compares against both
        // to pick the highlighted frame.
        ActiveViewport = ReferenceViewport;
        // Held in a local so the very same delegate instance can be removed from ThemeChanged when
        // the window closes.
        EventHandler onTheme = (_, _) => ThemeService.Apply(ThemeService.Current, this);
        viewModel.ThemeChanged += onTheme;
        Loaded += (_, _) => ThemeService.Apply(ThemeService.Current, this);
        ContentRendered += (_, _) => FitBoth();
        L.Changed += OnLanguageChanged;
        // Detaches from the view model and the static L.Changed event, so neither keeps reaching
        // this window after it closes.
        Closed += (_, _) =>
        {
            viewModel.ThemeChanged -= onTheme;
            L.Changed -= OnLanguageChanged;
            ReferenceViewport.Shutdown();
            MeasuredViewport.Shutdown();
        };
        // Produces the starting hints, empty flag sets, the countdown text and a disabled Apply
        // button.
        Refresh();
    }

    private void OnLanguageChanged()
    {
        // While applying the text shows progress, and after applying it shows the result view;
        // Refresh would replace both with the picking state, so a language change is skipped then.
        if (_running || _applied)
        {
            return;
        }
        ReferenceName.Text = L.F("Referenz: {0}", _reference.Name);
        MeasuredName.Text = MeasuredTitle;
        Refresh();
    }

    /// <summary>The viewport the pointer entered last; its frame is highlighted.</summary>
    public Viewport3D ActiveViewport
    {
        get => _activeViewport!;
        private set
        {
            _activeViewport = value;
            // Accent frame shows which side is active.
            Brush active = (Brush)FindResource("ScanAccentLineBrush");
            // Only the frame whose viewport equals the new value gets the accent brush; the other
            // becomes transparent.
            ReferenceFrame.BorderBrush = ReferenceViewport == value ? active : Brushes.Transparent;
            MeasuredFrame.BorderBrush = MeasuredViewport == value ? active : Brushes.Transparent;
        }
    }

    /// <summary>The alignment computed from the three pairs; null while points are missing or unusable.</summary>
    public PointPairAlignment? Result { get; private set; }

    public bool Refine
    {
        // Read by ApplyAsync when it starts and passed to the apply delegate as its second
        // argument.
        get => RefineBox.IsChecked == true;
        set => RefineBox.IsChecked = value;
    }

    public string ResultSummary => ResultText.Text;

    public int ReferenceCount => _referencePoints.Count;
    public int MeasuredCount => _measuredPoints.Count;

    public Viewport3D ReferenceViewport { get; }
    public Viewport3D MeasuredViewport { get; }

    private readonly Scene _referenceScene = new();
    private readonly Scene _measuredScene = new();

    /// <summary>The measured object's name, refreshed on language change.</summary>
    private string MeasuredTitle => L.F("Messdaten: {0}", _measured.Name);

    private Viewport3D CreateViewport(Renderer renderer, Scene scene, Camera mainCamera, ViewSettings settings,
        ContentControl host)
    {
        // Picking is permanently on in both viewports, and hovering gives a viewport focus so it
        // receives keys.
        var viewport = new Viewport3D(renderer, scene)
        {
            Settings = settings,
            FocusOnHover = true,
            PickModeActive = () => true
        };
        viewport.Camera.CopyOrientationFrom(mainCamera);
        viewport.Camera.Perspective = mainCamera.Perspective;
        // Keys arriving in a viewport go to the same HandleKey as the window's PreviewKeyDown.
        viewport.KeyPressed += (key, _) => HandleKey(key);
        // Starts without flags; Refresh fills them from the point lists.
        scene.OwnLabels = Array.Empty<FlagLabel>();
        host.Content = viewport;
        return viewport;
    }

    private void FitBoth()
    {
        ReferenceViewport.FitAll();
        MeasuredViewport.FitAll();
    }

    private void AddPoint(List<Vec3d> points, Vec3d? world)
    {
        // Ignored when no point came in, during or after apply, or when this side already has
        // three points; extra clicks never replace earlier ones.
        if (world is not { } p || _running || _applied || points.Count >= Needed)
        {
            return;
        }
        // Stored without the scene's common origin offset.
        points.Add(p - _origin);
        Refresh();
    }

    /// <summary>Test entry point: the six points of a completed alignment without clicking.</summary>
    internal void SetPointsForTest(IReadOnlyList<Vec3d> reference, IReadOnlyList<Vec3d> measured)
    {
        // Lists are replaced without a count check, then Refresh computes Result and the text just
        // as clicking would.
        _referencePoints.Clear();
        _referencePoints.AddRange(reference);
        _measuredPoints.Clear();
        _measuredPoints.AddRange(measured);
        Refresh();
    }

    /// <summary>
    /// Does nothing to an empty list but still refreshes; removing a point clears Result, so Apply
    /// is disabled until both sides are full again.
    /// </summary>
    private void RemoveLast(List<Vec3d> points)
    {
        if (points.Count > 0)
        {
            points.RemoveAt(points.Count - 1);
        }
        Refresh();
    }

    /// <summary>Per-pair hint text for one side.</summary>
    private static string Hint(int count) => count < Needed
        ? L.F("Punkt {0} von {1} anklicken", count + 1, Needed)
        : L.T("Alle 3 Punkte gesetzt");

    /// <summary>One numbered, pair-coloured flag per picked point.</summary>
    private static List<FlagLabel> Labels(List<Vec3d> points) => points
        .Select((p, i) => new FlagLabel(
            new Vector3((float)p.X, (float)p.Y, (float)p.Z),
            (i + 1).ToString(CultureInfo.InvariantCulture),
            PairColors[i]))
        .ToList();

    private void Refresh()
    {
        // Example: with one point picked, Hint gives "Punkt 2 von 3 anklicken".
        ReferenceHint.Text = Hint(_referencePoints.Count);
        MeasuredHint.Text = Hint(_measuredPoints.Count);
        ReferenceUndo.IsEnabled = _referencePoints.Count > 0;
        MeasuredUndo.IsEnabled = _measuredPoints.Count > 0;
        _referenceScene.OwnLabels = Labels(_referencePoints);
        _measuredScene.OwnLabels = Labels(_measuredPoints);
        ReferenceViewport.Invalidate();
        MeasuredViewport.Invalidate();

        // Cleared on every refresh so an alignment from older points can never be applied; the
        // foreground reset removes an earlier warning colour.
        Result = null;
        ResultText.ClearValue(TextBlock.ForegroundProperty);
        // Example: three reference points and one measured point give referenceLeft 0 and
        // measuredLeft 2, which selects the right-only message.
        int referenceLeft = Needed - _referencePoints.Count;
        int measuredLeft = Needed - _measuredPoints.Count;
        if (referenceLeft > 0 && measuredLeft > 0)
        {
            ResultText.Text = L.F("Noch {0} links und {1} rechts anklicken. Die Messdaten bewegen sich erst, wenn du auf „Ausrichten“ klickst.",
                referenceLeft, measuredLeft);
        }
        else if (referenceLeft > 0)
        {
            ResultText.Text = L.F("Noch {0} links anklicken. Die Messdaten bewegen sich erst, wenn du auf „Ausrichten“ klickst.",
                referenceLeft);
        }
        else if (measuredLeft > 0)
        {
            ResultText.Text = L.F("Noch {0} rechts anklicken. Die Messdaten bewegen sich erst, wenn du auf „Ausrichten“ klickst.",
                measuredLeft);
        }
        else
        {
            // Measured points go first and reference points second, paired by index; a null result
            // is reported as points lying almost on a line.
            var alignment = Alignment.FromPointPairs(_measuredPoints, _referencePoints);
            if (alignment is null)
            {
                ResultText.Text = L.T("Die drei Punkte einer Seite liegen fast auf einer Linie. Bitte weiter auseinander wählen, sonst ist die Drehung nicht bestimmt.");
                ResultText.Foreground = Brushes.OrangeRed;
            }
            else
            {
                Result = alignment;
                // One residual per pair, numbered from 1 in pair order and separated by three
                // spaces.
                string residuals = string.Join("   ", alignment.Residuals.Select((r, i) => $"{i + 1}: {MeasureFormat.Value(r)}"));
                // Suspicious changes only the wording and the colour; Result stays set, so Apply
                // remains possible.
                ResultText.Text = alignment.Suspicious
                    ? L.F("Rest je Punkt {0} mm. Das ist viel: Sind die Punkte in derselben Reihenfolge und an denselben Stellen? Noch ist nichts verschoben.", residuals)
                    : L.F("Rest je Punkt {0} mm. Noch ist nichts verschoben: Klicke auf „Ausrichten“.", residuals);
                if (alignment.Suspicious)
                {
                    ResultText.Foreground = Brushes.OrangeRed;
                }
            }
        }
        ApplyButton.IsEnabled = Result is not null;
    }

    /// <summary>
    /// Executes the move through the caller. On failure the message is shown and
    /// the controls come back, so the user can try again.
    /// </summary>
    internal async Task ApplyAsync()
    {
        // Result is read once here, so the same alignment is used throughout the await.
        PointPairAlignment? alignment = Result;
        // Stops a second click while running and a repeated apply after success.
        if (alignment is null || _running || _applied)
        {
            return;
        }
        // Controls are disabled before the await so points, the refine choice and Cancel cannot
        // change while the delegate runs; OnClosing blocks other ways of closing.
        _running = true;
        ApplyButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        ReferenceUndo.IsEnabled = false;
        MeasuredUndo.IsEnabled = false;
        RefineBox.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        ResultText.ClearValue(TextBlock.ForegroundProperty);
        ResultText.Text = Refine
            ? L.T("Messdaten werden ausgerichtet und mit Best-Fit verfeinert …")
            : L.T("Messdaten werden ausgerichtet …");
        try
        {
            string summary = await _apply(alignment, Refine);
            _applied = true;
            ShowResult(summary);
        }
        catch (Exception exception)
        {
            // _applied stays false and the points and Result are kept, so Apply can be pressed
            // again with the same alignment.
            ResultText.Text = L.F("Ausrichten fehlgeschlagen: {0}", exception.Message);
            ResultText.Foreground = Brushes.OrangeRed;
            ApplyButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
            RefineBox.IsEnabled = true;
        }
        finally
        {
            // Runs on success and on failure alike, so Revert and closing work again afterwards.
            _running = false;
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Switches the right pane onto the aligned result: reference and the moved
    /// measured data together, both flag sets removed, and Done/Revert offered.
    /// </summary>
    private void ShowResult(string summary)
    {
        // The right scene now holds both objects with the original origin; the left scene keeps
        // only the reference.
        _measuredScene.ShowOnly([_reference, _measured], _sceneOrigin);
        _referenceScene.OwnLabels = Array.Empty<FlagLabel>();
        _measuredScene.OwnLabels = Array.Empty<FlagLabel>();
        MeasuredName.Text = L.T("Ergebnis: Messdaten auf der Referenz");
        ReferenceHint.Text = "";
        MeasuredHint.Text = "";
        Instruction.Text = L.T("Die Messdaten sind ausgerichtet. Rechts liegen beide übereinander. „Fertig“ behält die Lage, „Rückgängig“ legt die Messdaten zurück, die Punkte bleiben dann zum Korrigieren.");
        ResultText.Text = L.F("Ausgerichtet. {0}", summary);
        ApplyButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        RefineBox.Visibility = Visibility.Collapsed;
        ReferenceUndo.Visibility = Visibility.Collapsed;
        MeasuredUndo.Visibility = Visibility.Collapsed;
        DoneButton.Visibility = Visibility.Visible;
        RevertButton.Visibility = Visibility.Visible;
        // Refit because the right scene's content has changed; the left viewport is only redrawn
        // so its removed flags disappear.
        MeasuredViewport.FitAll();
        ReferenceViewport.Invalidate();
    }

    /// <summary>Puts the measured data back to where it was; the points stay, so a mis-clicked pair can be redone.</summary>
    internal void Revert()
    {
        // Only possible after a successful apply and never while an apply is still running.
        if (!_applied || _running)
        {
            return;
        }
        // The caller's undo runs first, then the state flag is cleared and the right scene shows
        // the measured data alone again.
        _revert();
        _applied = false;
        _measuredScene.ShowOnly(_measured, _sceneOrigin);
        MeasuredName.Text = MeasuredTitle;
        Instruction.ClearValue(TextBlock.TextProperty);
        Instruction.Text = L.T("Die Messdaten liegen wieder an ihrer vorigen Stelle. Punkte korrigieren: „Letzten Punkt entfernen“ und neu anklicken, dann wieder „Ausrichten“.");
        ApplyButton.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Visible;
        CancelButton.IsEnabled = true;
        RefineBox.Visibility = Visibility.Visible;
        RefineBox.IsEnabled = true;
        ReferenceUndo.Visibility = Visibility.Visible;
        MeasuredUndo.Visibility = Visibility.Visible;
        DoneButton.Visibility = Visibility.Collapsed;
        RevertButton.Visibility = Visibility.Collapsed;
        MeasuredViewport.FitAll();
        // The unchanged points give the same Result again, so flags reappear and Apply is enabled
        // at once.
        Refresh();
    }

    private void ReferenceUndo_Click(object sender, RoutedEventArgs e) => RemoveLast(_referencePoints);
    private void MeasuredUndo_Click(object sender, RoutedEventArgs e) => RemoveLast(_measuredPoints);
    /// <summary>
    /// Exceptions from the apply delegate are caught inside ApplyAsync, so none escape this async
    /// void handler.
    /// </summary>
    private async void Apply_Click(object sender, RoutedEventArgs e) => await ApplyAsync();
    private void Revert_Click(object sender, RoutedEventArgs e) => Revert();
    private void Done_Click(object sender, RoutedEventArgs e) => Close();
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Done, Cancel and Escape all call Close and end up here.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Never close while the alignment runs.
        if (_running)
        {
            e.Cancel = true;
        }
    }

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // With Alt held WPF reports Key.System and puts the real key in SystemKey, so Alt+F also
        // fits both views.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (HandleKey(key))
        {
            // Marked handled only for keys HandleKey recognised; all other keys keep travelling to
            // the controls.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Escape closes, F or Home fits both views.
    /// </summary>
    private bool HandleKey(Key key)
    {
        switch (key)
        {
            case Key.Escape:
                Close();
                return true;
            case Key.F or Key.Home:
                FitBoth();
                return true;
            default:
                return false;
        }
    }
}
