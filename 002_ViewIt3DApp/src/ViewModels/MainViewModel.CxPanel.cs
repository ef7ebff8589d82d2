using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

using L = ViewIt3D.Core.Localization.L;
using System.Windows.Controls;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // ---------------------------------------------------------- Control X

    /// <summary>The first reading is the moment to look. The reader is not tested against the version
    /// of the file, so it has to be said plainly.</summary>
    public string CxFirstAttemptText
    {
        get
        {
            CxSession? cx = ActiveCx;
            // An empty version string selects the wording without a version number, so the note
            // never shows empty parentheses.
            return cx is not null && cx.FirstAttempt
                ? cx.Project.Version.Length > 0
                    ? L.F("Erster Leseversuch mit einer Datei aus Version {0}. Der Leser ist an dieser Version nicht geprüft: Ergebnis bitte kontrollieren.", cx.Project.Version)
                    : L.T("Erster Leseversuch mit einer Datei ohne Versionsangabe. Der Leser ist daran nicht geprüft: Ergebnis bitte kontrollieren.")
                : "";
        }
    }

    /// <summary>The root of an old sensor cannot be reordered or renamed; the line is the one
    /// way to tell the reader why the buttons are greyed out.</summary>
    public bool CxIsLegacy => ActiveCx?.Project.IsLegacy ?? false;

    public string CxLegacyText
    {
        get
        {
            CxSession? cx = ActiveCx;
            return cx is { Project.IsLegacy: true } ? LegacyFormatText(cx.Project) : "";
        }
    }

    /// <summary>The format note, also for a program without a window.</summary>
    internal static string LegacyFormatText(CxProjectInfo project)
    {
        string limits = L.T("Gelesen sind nur die Netze und das tessellierte CAD-Modell. Projektbaum, Maße, Farbkarten und Report stehen nicht zur Verfügung. Für die vollständige Auswertung die Datei in einer aktuellen Version von Control X öffnen und neu speichern.");
        return (project.Version.Length > 0 ? L.F("Altes Dateiformat (Control X {0}).", project.Version) : L.T("Altes Dateiformat.")) + " " + limits;
    }

    /// <summary>Control X node selected in the Control X tree.</summary>
    public CxNodeViewModel? CxSelectedNode
    {
        get => _cxSelected;
        set
        {
            if (!SetProperty(ref _cxSelected, value))
            {
                return;
            }

            // The picture is read only when the node has one and a project is open. The size is
            // taken only when decoding succeeded, so an undecodable picture leaves the info line
            // empty.
            byte[]? data = value is { HasImage: true } node && ActiveCx is { } cx
                ? CxProjectReader.ReadImage(cx.Project.Path, node.Node) : null;
            _cxImage = DecodeCxImage(data);
            _cxImageSize = data is not null && _cxImage is not null ? CxProjectReader.ImageSize(data) : null;
            OnPropertyChanged(nameof(CxImage));
            OnPropertyChanged(nameof(CxImageInfo));
            OnPropertyChanged(nameof(CxValuesText));
            OnPropertyChanged(nameof(CxHasValues));
            OnPropertyChanged(nameof(CxTextIsFromReport));
            RefreshCxCompare();
            OnPropertyChanged(nameof(CxHasImage));
            OnPropertyChanged(nameof(CxHasSelection));
            OnPropertyChanged(nameof(CxNodeTitle));
            OnPropertyChanged(nameof(CxNodeInfo));
            OnPropertyChanged(nameof(CxNodeText));
            OnPropertyChanged(nameof(CxHasText));
            OnPropertyChanged(nameof(CxTextIsTable));
            OnPropertyChanged(nameof(CxShowText));
            OnPropertyChanged(nameof(CxShowTable));
            OnPropertyChanged(nameof(CxTableText));

            // A mesh chosen in the tree is selected in the drawing area too, so that it shows where it is.
            if (value?.Node is { MeshIndex: >= 0 } &&
                ActiveCx is { } mapped &&
                mapped.MeshObjects.GetValueOrDefault(value.Node.MeshIndex) is { } inView &&
                Objects.Contains(inView) &&
                !ReferenceEquals(Selected, inView))
            {
                Selected = inView;
            }
        }
    }

    public bool CxHasSelection => _cxSelected is not null;

    /// <summary>The picture of the selected node. null when it has none.</summary>
    public BitmapSource? CxImage => _cxImage;

    public bool CxHasImage => _cxImage is not null;

    public string CxNodeTitle => _cxSelected?.Name ?? "";

    /// <summary>
    /// An empty Detail shows the kind alone. For meshes and curves the detail is labelled as points
    /// and triangles.
    /// </summary>
    public string CxNodeInfo => _cxSelected is not { } node ? ""
        : node.Detail.Length == 0 ? node.KindText
        : node.Node.Kind is CxNodeKind.CadMesh or CxNodeKind.ScanMesh ? node.KindText + " · " + L.F("Punkte · Dreiecke: {0}", node.Detail)
        : node.KindText + " · " + node.Detail;

    /// <summary>
    /// A resolution of 0 dpi or less is left out of the line.
    /// </summary>
    public string CxImageInfo => _cxImageSize is { } size
        ? size.Dpi > 0 ? L.F("{0} × {1} Bildpunkte · {2} dpi", size.Width, size.Height, size.Dpi)
                       : L.F("{0} × {1} Bildpunkte", size.Width, size.Height)
        : "";

    /// <summary>Target, actual, deviation and tolerance of the selected characteristic.</summary>
    public string CxValuesText
    {
        get
        {
            if (_cxSelected?.Node.Dimension is not { } d)
            {
                return "";
            }

            var rows = new List<(string, string)>
            {
                (L.T("CX::Soll"), d.Nominal.ToString("F4")),
                (L.T("CX::Ist"), d.Actual.ToString("F4")),
                (L.T("CX::Abweichung"), d.Deviation.ToString("+0.0000;-0.0000;0.0000"))
            };
            // The tolerance row appears only when both limits exist; a single limit is not shown.
            if (d.Lower is double lower && d.Upper is double upper)
            {
                rows.Add((L.T("CX::Toleranz"), $"{lower:+0.####;-0.####;0} … {upper:+0.####;-0.####;0}"));
            }

            // Values start two columns after the longest label in the current language. With
            // labels of 4 and 10 characters, every value starts at column 12.
            int width = rows.Max(r => r.Item1.Length);
            // A null InTolerance means no tolerance is linked, which is different from being out
            // of tolerance.
            string verdict = d.InTolerance is true ? L.T("CX::In Toleranz")
                : d.InTolerance is false ? L.T("CX::Außer Toleranz") : L.T("CX::Keine Toleranz verknüpft");
            return string.Join("\n", rows.Select(r => r.Item1.PadRight(width + 2) + r.Item2).Append(verdict));
        }
    }

    public bool CxHasValues => _cxSelected?.Node.Dimension is not null;

    /// <summary>Reading instructions and similar indicator text.</summary>
    public string CxNodeText => _cxSelected?.Node.Text ?? "";

    public bool CxHasText => CxNodeText.Length > 0;

    /// <summary>Whether the text contains a tab-separated report table.</summary>
    public bool CxTextIsTable => _cxSelected is { } cx
        && (cx.Node.Kind == CxNodeKind.Report || cx.Node.Text.Contains('\t'));

    /// <summary>Whether the report came from the print stream.</summary>
    public bool CxTextIsFromReport => CxHasText && _cxSelected?.Node.Kind is not CxNodeKind.Report;

    /// <summary>Reading instructions and similar indicator text as running text.</summary>
    public bool CxShowText => CxHasText && !CxTextIsTable;

    /// <summary>The same text as a table.</summary>
    public bool CxShowTable => CxHasText && CxTextIsTable;

    /// <summary>Report table in a fixed font with columns aligned to their widest cell.</summary>
    public string CxTableText
    {
        get
        {
            if (!CxShowTable)
            {
                return "";
            }

            var rows = CxNodeText.Split('\n').Select(r => r.Split('\t')).ToList();
            // There is one width per column of the row with the most cells; shorter rows pad only
            // the cells they have. For rows "a\tbb" and "ccc\td" the widths are 3 and 2, giving "a
            // bb" and "ccc  d". TrimEnd drops the padding after the last cell.
            int[] widths = new int[rows.Max(r => r.Length)];
            foreach (string[] row in rows)
            {
                for (int i = 0; i < row.Length; i++)
                {
                    widths[i] = Math.Max(widths[i], row[i].Length);
                }
            }

            return string.Join("\n", rows.Select(row =>
                string.Join("  ", row.Select((cell, i) => cell.PadRight(widths[i]))).TrimEnd()));
        }
    }

    public ICommand CxOpenImageCommand => _cxOpenImageCommand ??= new RelayCommand(() =>
    {
        // The stored bytes are read again, so the opened file is the picture as stored in the
        // project, not the bitmap decoded for display.
        if (_cxSelected is not { HasImage: true } node || ActiveCx is not { } cx || CxProjectReader.ReadImage(cx.Project.Path, node.Node) is not { } data)
        {
            return;
        }

        // A new name for each opening keeps a picture that is still open in another program from
        // being overwritten.
        string path = Path.Combine(Path.GetTempPath(), "ViewIt3D", "cx_" + Guid.NewGuid().ToString("N")[..8] + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        (CxOpenFileForTest ?? (p => Process.Start(new ProcessStartInfo(p) { UseShellExecute = true })))(path);
    });

    /// <summary>
    /// Pressing like the operator does, with the button down and up and the count of that press. A direct
    /// call to the handler would tell what the handler does, but not whether the event is registered.
    /// </summary>
    internal static void PressForTest(UIElement target, int clickCount)
    {
        // ClickCount has no public setter, so it is set through reflection.
        var count = typeof(MouseButtonEventArgs).GetProperty("ClickCount")!;
        // The preview event is raised before the bubbling one, as with real input.
        foreach (RoutedEvent routed in new[] { Mouse.PreviewMouseDownEvent, Mouse.MouseDownEvent })
        {
            var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = routed };
            count.SetValue(args, clickCount);
            target.RaiseEvent(args);
        }
    }

    /// <summary>Where the image is opened during the check.</summary>
    internal Action<string>? CxOpenFileForTest { get; set; }

    private async Task<string> CxImageDoubleClickForTestAsync(CxNodeViewModel node, Action<string, bool, string> check)
    {
        if (Application.Current.MainWindow is not { } window ||
            window.FindName("CxImageBorder") is not FrameworkElement border)
        {
            check("Doppelklick auf das Bild: Bild im Fenster gefunden", false, "");
            return "";
        }

        CxSelectedNode = node;
        border.BringIntoView();
        // The pause lets layout and scrolling settle before the hit test uses the border's
        // position.
        await Task.Delay(400);

        var opened = new List<string>();
        CxOpenFileForTest = opened.Add;
        try
        {
            // The presses go to whatever element lies uppermost at the middle of the image.
            Point center = border.TranslatePoint(new Point(border.ActualWidth / 2, border.ActualHeight / 2), window);
            var hit = window.InputHitTest(center) as UIElement;
            check("Mitte des Bilds liegt im Fenster obenauf",
                hit is not null && (ReferenceEquals(hit, border) || border.IsAncestorOf(hit)),
                hit?.GetType().Name ?? "nichts");
            // When nothing was hit, the failed check is already recorded and the presses go to the
            // border itself.
            hit ??= border;

            // The click count of every press that reaches the border, also of presses already handled.
            var counts = new List<int>();
            MouseButtonEventHandler record = (_, e) => counts.Add(e.ClickCount);
            // The final true also records presses that a handler has already marked as handled.
            border.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, record, true);

            // A single click must not open anything.
            PressForTest(hit, 1);
            // The pause gives a wrongly triggered open time to arrive before it is counted.
            await Task.Delay(50);
            check("Einfachklick auf das Bild öffnet nichts", opened.Count == 0, $"{opened.Count} geöffnet");

            // A real double click is a press with count 1 followed by one with count 2.
            PressForTest(hit, 1);
            PressForTest(hit, 2);
            await Task.Delay(200);
            border.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, record);
            string result = $"{opened.Count} geöffnet, Klickzähler am Bild {string.Join(" ", counts)}";

            bool full = false;
            if (opened.Count == 1 && File.Exists(opened[0]))
            {
                BitmapFrame frame = BitmapDecoder.Create(new Uri(opened[0]), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                // The opened file counts as full resolution only when its pixel size equals the
                // size read from the project.
                full = _cxImageSize is { } size && frame.PixelWidth == size.Width && frame.PixelHeight == size.Height;
                result += $", {frame.PixelWidth} × {frame.PixelHeight} Bildpunkte, in der Datei {node.Detail}";
                File.Delete(opened[0]);
            }
            check("Doppelklick auf das Bild öffnet es einmal, in voller Auflösung", opened.Count == 1 && full, result);
            return $"      Klickpunkt im Fenster {center.X:0}, {center.Y:0} (geräteunabhängig)";
        }
        finally
        {
            // The hook is cleared even after a failure, so later openings go to the shell again.
            CxOpenFileForTest = null;
        }
    }

    /// <summary>Show or hide the comparison of the selected node.</summary>
    public bool CxCompareShown
    {
        // The comparison counts as shown only while its mesh is visible in the scene.
        get => CxCompare is { Owner.Visible: true };
        set
        {
            // This guard keeps a repeated value from loading the comparison twice or hiding it
            // twice.
            if (value == CxCompareShown)
            {
                return;
            }

            if (value)
            {
                if (_cxSelected is { } node)
                {
                    // The load runs without waiting. The change notification below fires before it
                    // finishes, and ShowCxCompareAsync raises CxCompareShown again when it is
                    // done.
                    _cxShowing = ShowCxCompareAsync(node);
                }
            }
            else
            {
                HideCxCompare();
            }

            OnPropertyChanged();
        }
    }

    /// <summary>
    /// When there is no selection, the comparison is against null, which is false.
    /// </summary>
    public bool CxHasCompare => _cxSelected?.Node?.CompareIndex >= 0;

    /// <summary>Comparison of the selected Control X item, when it has one.</summary>
    private CxCompareResult? CxCompare =>
        _cxSelected?.Node?.CompareIndex >= 0 && ActiveCx?.CompareResults.GetValueOrDefault(_cxSelected.Node.CompareIndex) is { } r && Objects.Contains(r.Owner)
            ? r : null;

    /// <summary>Whether the selection has a comparison result.</summary>
    public bool CxHasCompareResult => CxCompare is not null;

    /// <summary>Color scale legend of the displayed comparison.</summary>
    public Brush CxCompareLegendBrush
    {
        get
        {
            CxCompareResult? r = CxCompare;
            if (r is null)
            {
                return Brushes.Transparent;
            }

            var stops = new GradientStopCollection();
            // LegendStops + 1 stops spread evenly from −Range to +Range. With 4 stops and Range
            // 0.5, the values are −0.5, −0.25, 0, 0.25 and 0.5 at offsets 0, 0.25, 0.5, 0.75 and
            // 1.
            for (int i = 0; i <= LegendStops; i++)
            {
                stops.Add(new GradientStop(DeviationColor(-r.Range + i / (double)LegendStops * 2 * r.Range, r.Above, r.Below, r.Range, r.Range, _settings.ToleranceBand), i / (double)LegendStops));
            }

            // An angle of 0 runs left to right, matching Min on the left and Max on the right.
            // Freezing makes the brush read-only, and each get builds a new one.
            var brush = new LinearGradientBrush(stops, 0);
            brush.Freeze();
            return brush;
        }
    }

    public string CxCompareLegendMin => CxCompare is { } r ? (-r.Range).ToString("0.###") : "";

    /// <summary>The tolerance between the two ends of the scale.</summary>
    public string CxCompareLegendMid => CxCompare is { } r ? ToleranceText(r.Above, r.Below) : "";

    /// <summary>A symmetric tolerance as ±, otherwise both amounts.</summary>
    private static string ToleranceText(float above, float below) =>
        above == below ? "±" + above.ToString("0.###") : "+" + above.ToString("0.###") + " / −" + below.ToString("0.###");

    public string CxCompareLegendMax => CxCompare is { } r ? "+" + r.Range.ToString("0.###") : "";

    /// <summary>Count, extremes, mean values and in-tolerance share for the toolbar.</summary>
    public string CxCompareStatsText
    {
        get
        {
            CxCompareResult? r = CxCompare;
            if (r is null)
            {
                return "";
            }

            ViewIt3D.Core.Analysis.DeviationStatistics s = r.Statistics;
            return string.Join("\n",
                r.HideOtherSide ? L.F("Netzpunkte mit Wert: {0:N0}, ohne die Gegenseite ({1:N0}); Werte begrenzt auf ±{2:0.###}", s.Valid, r.OtherSideCount, r.Limit)
                    : L.F("Netzpunkte mit Wert: {0:N0}, Werte begrenzt auf ±{1:0.###}", s.Valid, r.Limit),
                L.F("Min {0:+0.000;-0.000}   Max {1:+0.000;-0.000}", s.Min, s.Max),
                L.F("Mittel {0:+0.000;-0.000}   RMS {1:0.000}   Std.-Abw. {2:0.000}", s.Mean, s.Rms, s.StdDev),
                L.F("In Toleranz {0}: {1:0.0} %   darüber {2:0.0} %   darunter {3:0.0} %",
                    ToleranceText(r.ProjectAbove, r.ProjectBelow), s.InTolerancePercent, s.AbovePercent, s.BelowPercent));
        }
    }

    private void RefreshCxCompare()
    {
        OnPropertyChanged(nameof(CxHasCompare));
        OnPropertyChanged(nameof(CxHasCompareResult));
        OnPropertyChanged(nameof(CxCompareLegendBrush));
        OnPropertyChanged(nameof(CxCompareLegendMin));
        OnPropertyChanged(nameof(CxCompareLegendMid));
        OnPropertyChanged(nameof(CxCompareLegendMax));
        OnPropertyChanged(nameof(CxCompareStatsText));
        OnPropertyChanged(nameof(CxCompareShown));
        OnPropertyChanged(nameof(CxCompareAbove));
        OnPropertyChanged(nameof(CxCompareBelow));
        OnPropertyChanged(nameof(CxCompareRange));
        OnPropertyChanged(nameof(CxCompareHasOtherSide));
        OnPropertyChanged(nameof(CxCompareHideOtherSide));
        // Commands re-evaluate CanExecute, because the rotate command depends on the project
        // state.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Loads the comparison of the node once and shows it; the project's other visible objects
    /// are hidden until the comparison is hidden again.
    /// </summary>
    private async Task ShowCxCompareAsync(CxNodeViewModel node)
    {
        // An index outside the project's comparison list is ignored.
        if (ActiveCx is not { } cx || node.Node.CompareIndex < 0 || node.Node.CompareIndex >= cx.Project.Compares.Count)
        {
            return;
        }

        // Comparison meshes are keyed above the project's own meshes.
        int key = 100000 + node.Node.CompareIndex;
        SceneObjectViewModel? shown = cx.MeshObjects.GetValueOrDefault(key);

        // The comparison mesh is loaded only the first time; after that the mesh already in the
        // scene is reused.
        if (shown is null || !Objects.Contains(shown))
        {
            CxCompareEntry compare = cx.Project.Compares[node.Node.CompareIndex];
            await LoadAsync(cx.Project.Path, new LoadPart(key, Path.GetFileName(cx.Project.Path) + " · Vergleich: " + compare.Name, -1, null, false, null, cx, null));
            shown = cx.MeshObjects.GetValueOrDefault(key);
        }

        // The load may have produced no mesh, or the mesh may have been removed in the meantime.
        if (shown is null || !Objects.Contains(shown))
        {
            return;
        }

        CxCompareResult? result = cx.CompareResults.GetValueOrDefault(node.Node.CompareIndex);

        // Everything in the project that is not part of the comparison makes way for the map.
        foreach (SceneObjectViewModel other in Objects.Where(o => ReferenceEquals(o.ScanFile, cx.Row) && !ReferenceEquals(o, shown) && o.Visible))
        {
            other.Visible = false;
            if (result is not null && !result.HiddenForMap.Contains(other))
            {
                result.HiddenForMap.Add(other);
            }
        }

        shown.Visible = true;
        Selected = shown;
        cx.Row.RefreshVisible();
        RefreshCxCompare();
        _viewport.Invalidate();
    }

    /// <summary>Take the item off the map and restore what it hid.</summary>
    private void HideCxCompare()
    {
        // Report views are cleared even when there is no comparison to hide.
        ClearReportViews();
        if (CxCompare is not { } result || ActiveCx is not { } cx)
        {
            return;
        }

        result.Owner.Visible = false;
        // Objects removed from the scene meanwhile are not restored. The list is emptied before
        // restoring, so a second hide restores nothing.
        var restored = result.HiddenForMap.Where(Objects.Contains).ToList();
        result.HiddenForMap.Clear();
        foreach (SceneObjectViewModel other in restored)
        {
            other.Visible = true;
        }

        if (restored.Count > 0)
        {
            // Selection moves off the map, which has just been hidden.
            Selected = restored[0];
        }

        cx.Row.RefreshVisible();
        RefreshCxCompare();
        _viewport.Invalidate();
    }

    /// <summary>
    /// Rotates the active project's meshes by 90° about the scene's X, Y or Z axis (parameter).
    /// </summary>
    public ICommand CxRotateCommand => _cxRotateCommand ??= new RelayCommand(
        p => RotateCx(p as string), _ => ActiveCx is not null);

    private void RotateCx(string? axisName)
    {
        if (ActiveCx is not { } cx || axisName is not { Length: 1 })
        {
            return;
        }

        // The match ignores case, so "y" gives 1. Any other letter gives −1 and the rotation is
        // skipped.
        int axis = "XYZ".IndexOf(axisName, StringComparison.OrdinalIgnoreCase);
        var meshes = Objects.Where(o => ReferenceEquals(o.ScanFile, cx.Row)).ToList();
        if (axis < 0 || meshes.Count == 0)
        {
            return;
        }

        // The pivot is the middle of the shown comparison, else of all the project's meshes.
        var meshesInScene = CxCompare is { } compare ? new List<SceneObjectViewModel> { compare.Owner } : meshes;
        Bounds3d bounds = Bounds3d.Empty;
        foreach (SceneObjectViewModel mesh in meshesInScene)
        {
            bounds.Include(_scene.ToScene(mesh.Model, mesh.Model.LocalBounds));
        }

        // The bounds are in scene coordinates. Adding the origin gives the pivot in world
        // coordinates for RotationAbout, and WorldToScene turns the rotation back into the frame
        // the poses use.
        Vec3d pivot = bounds.Center + (_scene.Origin ?? Vec3d.Zero);
        RigidTransform inScene = WorldToScene(RigidTransform.RotationAbout(axis, 90, pivot));
        // The rotation is applied after each existing pose. All of the project's meshes turn,
        // hidden ones included, so their relative placement is kept even when the pivot comes from
        // the comparison.
        ChangePoses(pose => inScene.After(pose), L.F("Projekt um 90° um {0} gedreht", "XYZ"[axis]), fit: false, objects: meshes);
    }
}
