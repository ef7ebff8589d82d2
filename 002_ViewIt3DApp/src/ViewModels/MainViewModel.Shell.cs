/*
 * Sets up the main view model's shell: the constructor loads settings, pushes them into the
 * importer and camera, subscribes to viewport hover, frame and pivot events, starts a 200 ms
 * refresh timer and builds the core commands before the deviation, scan and gizmo parts
 * initialise. Panel state is one string, ActivePanel, from which every IsXxxPanelOpen flag is
 * derived, and each change to it resets tools and refreshes displays. License state gates function
 * panels both when a panel is chosen and when the license changes. Selection changes fan out into
 * panel refreshes and analysis following.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private Task _followed = Task.CompletedTask;
    private readonly List<(CxSession, CxCompareResult)> _cxMapsSuspended = new();
    private string _status = L.T("Bereit");
    private string _hover = "";

    public ObservableCollection<SceneObjectViewModel> Objects { get; } = new();
    private IReadOnlyList<SceneObjectViewModel> _selectedObjects = [];
    private string _activePanel = "";
    private double _globalTransparencyPercent = 50;
    private string _loadFinishedText = "";
    /// <summary>
    /// Half of long.MinValue rather than the minimum itself, so subtracting it from any value
    /// between 0 and 2^62 stays within the long range.
    /// </summary>
    private long _recentOpenedAt = long.MinValue / 2;
    private string _recentOpened = "";
    public ObservableCollection<CxNodeViewModel> CxRows { get; } = [];
    private List<CxNodeViewModel> _cxRoots = [];
    private Task _cxShowing = Task.CompletedTask;
    public ObservableCollection<CxMeasureRow> CxMeasureRows { get; } = new();
    private string _cxMeasureSearch = "";
    private double _tolerance = 0.1;
    private double _toleranceBelow = 0.1;
    private double _range = 1;
    private double _rangeBelow = 1;
    private bool _prealign = true;
    private string _deviationSummary = "";
    private string _alignmentInfo = "";
    public ObservableCollection<SceneObjectViewModel> ReferenceChoices { get; } = new();
    public ObservableCollection<SceneObjectViewModel> MeasuredChoices { get; } = new();
    private double _fineRadius = 2;
    private double _fineMaxShift = 1;
    private double _fineMaxAngle = 0.5;
    private string _alignmentMatrixText = "";
    public ObservableCollection<HistogramBar> Histogram { get; } = new();
    public Brush LegendBrush { get; private set; } = Brushes.Transparent;
    private bool _hideOthers = true;
    private readonly List<SceneObjectViewModel> _othersHidden = new();
    public IReadOnlyList<int> DecimalChoices { get; } = [0, 1, 2, 3, 4, 5];
    private readonly Dictionary<SceneObjectViewModel, (RigidTransform, RigidTransform)> _alignStart = new();
    private ExportManyMode _exportManyMode = ExportManyMode.Suffix;
    private string _exportManySuffix = "_export";
    private string _filmDir = "";
    public ObservableCollection<DeviationFlag> DeviationFlags { get; } = new();
    private readonly List<Vec3d> _probePoints = new();
    private readonly List<GeometryItem> _pickOrder = new();
    private readonly List<SurfaceEntry> _surfaces = new();
    public ObservableCollection<GeometryItem> GeometryItems { get; } = new();
    public ObservableCollection<object> GeometryRows { get; } = new();
    private readonly Dictionary<GeometryKind, GeometryKindGroup> _geometryGroups = new();
    private Task _lastProbe = Task.CompletedTask;
    private string _gizmoText = "";
    public ObservableCollection<object> SceneRows { get; } = new();
    public IReadOnlyList<SceneGroupViewModel> SceneGroups { get; private set; } = [];
    public IReadOnlyList<ScanFileViewModel> SceneScanFiles { get; private set; } = [];
    private List<object> _selectedRows = new();
    private int _sectionAxis = 2;
    private double _sectionPosition = 0.5;
    public ObservableCollection<Measurement> Measurements { get; } = new();
    private Vec3d _sectionViewNormal = new(0, 0, -1);
    private double _reduceTolerance = 0.02;
    private string _orphanedPanel = "";
    private readonly MarkedSet<PartAnalysisRow> _marks = new();
    private readonly List<PartAnalysisRow> _shownMarks = new();
    private string _partSearchText = "";
    private double _minPartDiagonal = 25;
    private bool _visibilityInside = true;
    private bool _showTargets = true;
    private double _planningDiameter = 6;
    private double _planningScanResolution = 1;
    public IReadOnlyList<double> PlanningDiameters { get; } = [3, 6, 12];
    public ObservableCollection<ReportView> ReportViews { get; } = new();
    private Task _followTask = Task.CompletedTask;
    private readonly List<ScanSession> _scanSessions = new();
    private double _mapMax = 1;
    private string _scanResultText = "";
    private string _mapStatisticsText = "";
    private IReadOnlyList<ScanPhoto> _scanPhotos = [];
    public ObservableCollection<HistogramBar> ScanHistogram { get; } = new();
    public Brush ScanLegendBrush { get; private set; } = Brushes.Transparent;
    /// <summary>
    /// Keys are compared ignoring case, so two paths that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, DepthMapParameters> _sceneDepthMaps = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<SceneObjectViewModel, Task<ObjectSelection>> _selectionData = new();
    private double _brushSize = 28;
    private double _selectionTolerance = 35;
    private double _isolatedPercent = 20;
    private double _curvatureRadius = 5;
    private string _selectionSummary = "";
    private readonly List<Vector2> _selectionPath = new();
    private Task _lastSelection = Task.CompletedTask;
    private Dictionary<ObjectSelection, bool[]> _liveBase = new();
    private List<string> _selectionClip = new();
    private string _selectionClipMarker = "";
    private string _scaleFactorText = "1";
    private bool _rotateAboutCenter = true;
    private string _matrixStatus = "";
    /// <summary>
    /// The L suffix makes 4 × 1024 × 1024 × 1024 = 4,294,967,296 evaluate as long; in int
    /// arithmetic the product would overflow.
    /// </summary>
    private readonly UndoStack _undo = new(30, 4L * 1024 * 1024 * 1024);

    public MainViewModel(Renderer renderer, Scene scene, Viewport3D viewport, SettingsStore store)
    {
        _renderer = renderer;
        _scene = scene;
        _viewport = viewport;
        _store = store;
        // Settings must be loaded before the next three lines, which read them.
        _settings = store.Load();
        // SplitBodies is set through the type name, so the value is shared process-wide rather
        // than held per view model.
        StepImporter.SplitBodies = _settings.SplitBodies;
        _viewport.Camera.Perspective = _settings.Perspective;
        ApplyViewSettings();

        // A null hover point clears the text; otherwise the coordinates get the deviation and scan
        // hover texts appended.
        _viewport.HoverChanged += p => HoverText = p is Vec3d point
            ? $"X {Fmt(point.X)}   Y {Fmt(point.Y)}   Z {Fmt(point.Z)}{DeviationHoverText(point)}{ScanHoverText(point)}"
            : "";
        // FrameText is computed from the viewport's last frame, so it is re-announced after every
        // rendered frame for bindings to re-read it.
        _viewport.FrameRendered += () => OnPropertyChanged(nameof(FrameText));
        // A non-null point means the pivot was pinned; null means it was released.
        _viewport.PivotPinned += p => StatusText = p is Vec3d pivot
            ? L.F("Drehpunkt fest bei X {0}  Y {1}  Z {2}. Rechtsklick → „Drehpunkt lösen“ dreht wieder um den Punkt unter der Maus.", Fmt(pivot.X), Fmt(pivot.Y), Fmt(pivot.Z))
            : L.T("Drehpunkt gelöst: Gedreht wird wieder um den Punkt unter der Maus.");

        // Calls RefreshWhileLoading every 200 ms on the application dispatcher, so it runs on the
        // UI thread at Background priority, behind input and rendering work.
        _refreshTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background,
            (_, _) => RefreshWhileLoading(), Application.Current.Dispatcher);
        StartMemoryGauges();

        OpenCommand = new RelayCommand(Open);
        OpenRecentCommand = new RelayCommand(p => { if (p is string path) OpenRecent(path); });
        FitCommand = new RelayCommand(() =>
        {
            _viewport.FitAll();
            _viewport.UserMovedCamera = true;
        });
        ViewCommand = new RelayCommand(p => SetView(p as string));
        TogglePerspectiveCommand = new RelayCommand(() => Perspective = !Perspective);
        // The screenshot command can execute only while at least one object is loaded.
        ScreenshotCommand = new RelayCommand(Screenshot, () => HasObjects);
        // Removes the object passed as parameter, or the current selection when the parameter is
        // not an object; can-execute is false only for an object still loading.
        RemoveCommand = new RelayCommand(
            p =>
            {
                var target = p as SceneObjectViewModel ?? Selected;
                if (target != null) RemoveWithUndo([target], false);
            },
            p => p is not SceneObjectViewModel { IsLoading: true }, false);
        // Passes a copied list, so the argument does not follow later changes to Objects.
        ClearCommand = new RelayCommand(() => RemoveWithUndo(Objects.ToList(), false), () => HasObjects, false);
        CancelCommand = new RelayCommand(
            () =>
            {
                // The loading objects are collected first; the status message appears only if at
                // least one load was cancelled, but CancelAnalysis always runs.
                var loading = Objects.Where(static o => o.IsLoading).ToList();
                foreach (var o in loading) o.Model.Cancel();
                if (loading.Count > 0) StatusText = L.T("Laden wird abgebrochen …");
                CancelAnalysis();
            },
            () => IsLoading || AnalysisBusy);
        ClearCacheCommand = new RelayCommand(ClearCache);

        InitDeviation();
        InitScan();
        InitGizmo();
        PruneRecentAsync();

        // These three handlers run in subscription order; recent files are pruned only when the
        // last object has left the scene.
        Objects.CollectionChanged += (_, _) => { if (Objects.Count == 0) PruneRecentAsync(); };
        Objects.CollectionChanged += (_, _) => SyncSceneRows();
        Objects.CollectionChanged += (_, _) => RefreshPanelRules();

        // Cycles through three shading modes: index 2 plus 1 wraps to 0 through the modulo.
        CycleShadingCommand = new RelayCommand(() => Shading = (ShadingMode)(((int)Shading + 1) % 3));

        // A license change re-announces every license-dependent property and closes the open panel
        // if it is a function panel and functions are now locked.
        LicenseState.Changed += () =>
        {
            OnPropertyChanged(nameof(FunctionsLocked));
            OnPropertyChanged(nameof(FunctionsEnabled));
            OnPropertyChanged(nameof(LicenseBannerText));
            OnPropertyChanged(nameof(ExpiryWarningVisible));
            OnPropertyChanged(nameof(LicenseStatusText));
            RefreshPanelRules();
            if (LicenseState.FunctionsLocked && IsFunctionPanel(_activePanel)) ActivePanel = "";
        };
    }

    public bool FunctionsLocked => LicenseState.FunctionsLocked;

    public bool FunctionsEnabled => !LicenseState.FunctionsLocked;

    /// <summary>
    /// The eight panels that a locked license keeps closed; Settings is not among them.
    /// </summary>
    private static bool IsFunctionPanel(string panel) =>
        panel is "Deviation" or "Transform" or "Align" or "Measure" or "Planning" or "PartList" or "Scan" or "Cx";

    public string LicenseBannerText =>
        L.T("Testversion abgelaufen – nur Ansicht. Dateien lassen sich öffnen und ansehen; Ausrichten, Analyse, Transformieren und Export sind gesperrt. Bitte bei BEISPIEL AG eine Lizenz anfordern.");

    /// <summary>
    /// Expression-bodied, so each read of the property creates a new command instance.
    /// </summary>
    public ICommand ShowLicenseDialogCommand => new RelayCommand(() =>
    {
        if (NonInteractive) return;
        Window window = new Views.LicenseWindow();
        window.Owner = Application.Current.MainWindow;
        window.ShowDialog();
    });

    internal Action<string>? HelpOpenForTest { get; set; }

    internal string HelpUrlForTest
    {
        set => _settings.HelpUrl = value;
    }

    /// <summary>
    /// The test hook takes precedence over the NonInteractive check, so tests still receive the
    /// resolved URL in non-interactive runs.
    /// </summary>
    public ICommand HelpCommand => new RelayCommand(() =>
    {
        string url = HelpLink.Resolve(_settings.HelpUrl);
        var open = HelpOpenForTest;
        if (open != null)
        {
            open(url);
            return;
        }
        if (NonInteractive) return;
        try
        {
            // Shell execution hands the URL to the system's default handler; only Win32Exception
            // and InvalidOperationException are turned into a status message, and other exceptions
            // propagate.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
        {
            StatusText = L.F("Die Hilfeseite ließ sich nicht öffnen: {0}", url);
        }
    });

    public string LicenseStatusText
    {
        get
        {
            // Unlicensed: locked shows the expired text, otherwise the trial end date. Licensed:
            // the certificate expiry date, or the unlimited text when there is none.
            if (!LicenseState.Licensed)
            {
                return LicenseState.FunctionsLocked
                    ? L.T("Testzeitraum abgelaufen – nur Ansicht.")
                    : L.F("Testzeitraum bis {0:d}.", LicenseState.LastDay);
            }
            return LicenseState.CertExpiry is DateTime expiry
                ? L.F("Freigeschaltet bis {0:d}.", expiry)
                : L.T("Freigeschaltet (unbefristet).");
        }
    }

    public bool ExpiryWarningVisible => LicenseState.ExpiryWarning && !_expiryWarningDismissed;

    public string ExpiryWarningText =>
        L.F("VIEW IT 3D läuft am {0:d} ab und lässt sich danach nur noch zum Ansehen nutzen. Bitte rechtzeitig bei BEISPIEL AG eine Lizenz anfordern.", LicenseState.LastDay);

    public ICommand DismissExpiryWarningCommand => new RelayCommand(() =>
    {
        _expiryWarningDismissed = true;
        OnPropertyChanged(nameof(ExpiryWarningVisible));
    });

    /// <summary>
    /// Static, so one switch governs dialogs and external processes for every instance.
    /// </summary>
    public static bool NonInteractive { get; set; }

    /// <summary>
    /// Returns a copied array, and an empty list when recent files are turned off in settings.
    /// </summary>
    public IReadOnlyList<string> RecentFiles => _settings.ShowRecentFiles
        ? _settings.RecentFiles.ToArray()
        : [];

    /// <summary>
    /// The start view lists at most the first 10 recent files.
    /// </summary>
    public IReadOnlyList<string> RecentFilesStart => _settings.ShowRecentFiles
        ? _settings.RecentFiles.Take(10).ToList()
        : [];

    public bool HasRecentFiles => _settings.ShowRecentFiles && _settings.RecentFiles.Count > 0;

    public SceneObjectViewModel? Selected
    {
        get => _selected;
        set
        {
            // The collapsed container row is recorded before SetSelected runs, so it is already
            // set when the change notifications fire.
            _selectedContainer = CollapsedRowOf(value);
            SetSelected(value);
        }
    }

    private void SetSelected(SceneObjectViewModel? value)
    {
        // The previous scan mesh and Cx are captured before SetProperty replaces _selected, so
        // FollowSelectionWithAnalysis can compare the old state with the new one.
        var previousMesh = _scanMesh;
        var previousCx = _selected?.ScanFile?.Cx;
        // Both the old and the new object are remembered, and this happens even when the value
        // does not change.
        RememberPanelObjects(_selected); RememberPanelObjects(value);
        if (SetProperty(ref _selected, value))
        {
            RefreshPartList();
            RefreshScanPanel();
            RefreshCxPanel();
            RefreshTransformPanel();
            // The selection tools act on the selected object, so their "Wirkt auf" line follows it.
            OnPropertyChanged(nameof(SelectionScopeText));
            FollowSelectionWithAnalysis(previousMesh, previousCx);
            RefreshPanelRules();
        }
        // Raised even when the selection is unchanged, so a row binding gets re-synced after a
        // container change.
        OnPropertyChanged(nameof(SelectedRow));
    }

    public IReadOnlyList<SceneObjectViewModel> SelectedObjects
    {
        get => _selectedObjects;
        // Raises no change notification of its own; it only refreshes the transform panel.
        set
        {
            _selectedObjects = value;
            RefreshTransformPanel();
        }
    }

    public bool HasObjects => Objects.Count > 0;

    // Which left-side panel is open – exactly one at a time, "" = none.
    public string ActivePanel
    {
        get => _activePanel;
        set
        {
            // Null is normalised to "", meaning no panel.
            string next = value ?? "";
            // When the license has run out, no function panel opens.
            if (LicenseState.FunctionsLocked && IsFunctionPanel(next)) next = "";
            // Captured before the change so that roles are assigned only on a transition from
            // closed to open; switching from Deviation to Align does not reassign them.
            bool wasAnalysisOpen = IsAnalysisPanelOpen;
            // Setting the same panel again returns here without any refresh.
            if (!SetProperty(ref _activePanel, next)) return;
            OnPropertyChanged(nameof(IsDeviationPanelOpen));
            OnPropertyChanged(nameof(IsAlignPanelOpen));
            OnPropertyChanged(nameof(IsAnalysisPanelOpen));
            OnPropertyChanged(nameof(AlignSectionShown));
            // Opening an analysis panel takes reference and measured parts from the selection.
            if (IsAnalysisPanelOpen && !wasAnalysisOpen) AssignRolesFromSelection();
            OnPropertyChanged(nameof(IsSettingsPanelOpen));
            OnPropertyChanged(nameof(IsMeasurePanelOpen));
            OnPropertyChanged(nameof(IsPlanningPanelOpen));
            OnPropertyChanged(nameof(IsScanPanelOpen));
            OnPropertyChanged(nameof(IsCxPanelOpen));
            OnPropertyChanged(nameof(IsTransformPanelOpen));
            OnPropertyChanged(nameof(PlanningOwner));
            // Leaving the Measure panel switches off measuring, the geometry tool and plane
            // measuring; only the section stays active, with a status hint.
            if (_activePanel != "Measure") { MeasureMode = false; GeometryToolOff(); PlaneMeasureOff(); }
            if (_activePanel != "Deviation") FlagMode = false;
            UpdateDeviationDisplay();
            UpdateMapDisplay();
            if (_activePanel != "Measure" && SectionEnabled)
                StatusText = L.T("Der Schnitt bleibt aktiv. Ausschalten: oben neben „Schnitt aktiv“.");
            UpdateTargetMarkers();
            OnPropertyChanged(nameof(IsPanelOpen));
            RefreshPartList();
            RefreshPanelRules();
            _viewport.Invalidate();
        }
    }

    public bool IsPanelOpen => _activePanel.Length > 0;

    public bool IsDeviationPanelOpen
    {
        get => _activePanel == "Deviation";
        // True opens this panel. False closes it only if it is the current one, so setting it to
        // false while "Align" is open keeps "Align" open.
        set => ActivePanel = value ? "Deviation" : _activePanel == "Deviation" ? "" : _activePanel;
    }

    public bool IsAlignPanelOpen
    {
        get => _activePanel == "Align";
        set => ActivePanel = value ? "Align" : _activePanel == "Align" ? "" : _activePanel;
    }

    // Open when either analysis panel is open.
    public bool IsAnalysisPanelOpen => _activePanel == "Deviation" || _activePanel == "Align";

    public bool AlignSectionExpanded
    {
        get => _alignSectionExpanded;
        set { if (SetProperty(ref _alignSectionExpanded, value)) OnPropertyChanged(nameof(AlignSectionShown)); }
    }

    /// <summary>
    /// The align section shows while the Align panel is open, or when it is expanded from another
    /// panel.
    /// </summary>
    public bool AlignSectionShown => IsAlignPanelOpen || _alignSectionExpanded;

    public bool IsSettingsPanelOpen
    {
        get => _activePanel == "Settings";
        set => ActivePanel = value ? "Settings" : _activePanel == "Settings" ? "" : _activePanel;
    }

    public ICommand ClosePanelCommand => new RelayCommand(() => ActivePanel = "");

    /// <summary>
    /// The int is cast straight to ShadingMode, with no range check on the value.
    /// </summary>
    public int ShadingIndex { get => (int)Shading; set => Shading = (ShadingMode)value; }

    public bool IsLoading => _activeLoads > 0;

    public string StatusText
    {
        get => _status;
        // CrashGuard receives the text only when it actually changes, while the accent is cleared
        // on every write, even when the text is the same.
        private set { if (SetProperty(ref _status, value)) Services.CrashGuard.Status(value); StatusAccent = false; }
    }

    // Status messages with computed content show in the accent colour. The very next
    // status write returns to the normal tone, whatever it is.
    public bool StatusAccent { get => _statusAccent; private set => SetProperty(ref _statusAccent, value); }

    /// <summary>
    /// The text is written first because the StatusText setter clears the accent; the reverse order
    /// would lose it.
    /// </summary>
    private void Notice(string text)
    {
        StatusText = text;
        StatusAccent = true;
    }

    public string HoverText { get => _hover; private set => SetProperty(ref _hover, value); }

    // Frame time and how much of the dataset shows, so a slow frame can be attributed.
    public string FrameText => _viewport.LastPointsTotal > 0
        ? L.F("{0:0} ms · {1} von {2} Punkten", _viewport.LastFrameMs, SceneObjectViewModel.Number(_viewport.LastPointsDrawn), SceneObjectViewModel.Number(_viewport.LastPointsTotal))
        : $"{_viewport.LastFrameMs:0} ms";

    public double PointBudgetMillions
    {
        get => _settings.PointBudgetMillions;
        // Stored as whole millions: 2.6 becomes 3, and Math.Round's default rounding to even turns
        // 2.5 into 2.
        set { _settings.PointBudgetMillions = Math.Round(value); OnPropertyChanged(nameof(PointBudgetMillions)); ApplyViewSettings(); }
    }

    /// <summary>
    /// Video memory in bytes divided by 2^30 with one optional decimal, so 8,589,934,592 bytes
    /// shows as "8 GB".
    /// </summary>
    public string GpuText => _renderer.AdapterName + (_renderer.IsSoftware ? " " + L.T("(Software)") : "")
                             + $" · {_renderer.VideoMemory / (1024.0 * 1024 * 1024):0.#} GB · {_renderer.Samples}× MSAA";

    public string SceneSummary
    {
        get
        {
            // Sums over all objects; each part is left out when its total is zero, and the
            // fallback text appears only when all three are zero.
            long tris = Objects.Sum(static o => o.Model.TriangleCount);
            long points = Objects.Sum(static o => o.Model.PointCount);
            long bytes = Objects.Sum(static o => o.Model.GpuBytes);
            var parts = new List<string>();
            if (tris > 0) parts.Add(L.F("{0} Dreiecke", SceneObjectViewModel.Number(tris)));
            if (points > 0) parts.Add(L.F("{0} Punkte", SceneObjectViewModel.Number(points)));
            // Divided by 1,048,576 to give megabytes: 52,428,800 bytes shows as "50 MB".
            if (bytes > 0) parts.Add(L.F("{0:N0} MB Grafikspeicher", bytes / 1048576.0));
            return parts.Count > 0 ? string.Join(" · ", parts) : L.T("Keine Dateien geladen");
        }
    }

    public string CoordinatesInfo
    {
        get
        {
            Bounds3d b = _scene.Bounds();
            // An empty scene gives an empty string rather than zero sizes.
            if (b.IsEmpty) return "";
            // Min and max are converted into world coordinates, while the size comes directly from
            // the scene bounds.
            Vec3d min = _scene.ToWorld(b.Min), max = _scene.ToWorld(b.Max), s = b.Size;
            return L.F("Größe  {0} × {1} × {2}", SceneObjectViewModel.Length(s.X), SceneObjectViewModel.Length(s.Y), SceneObjectViewModel.Length(s.Z))
                 + "\n" + L.F("Min    {0} / {1} / {2}", Fmt(min.X), Fmt(min.Y), Fmt(min.Z))
                 + "\n" + L.F("Max    {0} / {1} / {2}", Fmt(max.X), Fmt(max.Y), Fmt(max.Z));
        }
    }
}
