using ViewIt3D.Core.Import;

namespace ViewIt3D.Core.Services;

/// <summary>
/// The user's settings, kept by <see cref="SettingsStore"/>. The initial values are the defaults
/// of a first start and of a missing or damaged settings file.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Language code; null follows the system.</summary>
    public string? Language { get; set; }
    public AppTheme Theme { get; set; }
    public ToolbarStyle? ToolbarStyle { get; set; }
    /// <summary>Read when <see cref="ToolbarStyle"/> is unset.</summary>
    public bool ToolbarLabels { get; set; } = true;
    public double ScenePanelWidth { get; set; } = 280;
    public double ToolPanelWidth { get; set; } = 360;
    public double PartListWidth { get; set; } = 480;
    /// <summary>Left, top, width, height of the main window in normal state; empty until it was closed once.</summary>
    public double[] MainWindowBounds { get; set; } = [];
    public bool MainWindowMaximized { get; set; }
    public double[] PartWindowBounds { get; set; } = [];
    public double SelectionToolScale { get; set; } = 0.75;
    public string? HelpUrl { get; set; }

    public ShadingMode Shading { get; set; }
    public bool FlatShading { get; set; }
    public bool HighlightBackfaces { get; set; } = true;
    public bool BackfaceComplementary { get; set; }
    public bool CadEdges { get; set; }
    public bool CadHiddenEdges { get; set; }
    public bool CadTriangles { get; set; }
    public bool MeshLines { get; set; }
    public bool Perspective { get; set; } = true;
    public PointColorMode PointColors { get; set; }
    public ColorScale ColorScale { get; set; }
    public double PointSize { get; set; } = 2.5;
    public double ArrowLength { get; set; } = 16;
    /// <summary>Gizmo scale as a fraction, 1 = 100 %.</summary>
    public double GizmoSize { get; set; } = 1;
    public bool EyeDomeLighting { get; set; } = true;
    public double EdlStrength { get; set; } = 1;

    /// <summary>Points drawn per frame, in millions.</summary>
    public double PointBudgetMillions { get; set; } = 20;
    /// <summary>Clouds above this many million points are streamed through the octree cache.</summary>
    public double StreamThresholdMillions { get; set; } = 50;
    public double GpuCacheGigabytes { get; set; } = 2;
    /// <summary>STEP files from this size on are offered the part tree first.</summary>
    public double PartTreeThresholdMb { get; set; } = 200;
    public bool SplitBodies { get; set; }

    public ToleranceBand ToleranceBand { get; set; }
    /// <summary>Colours per side of the deviation map; 1 or less means continuous.</summary>
    public int DeviationSteps { get; set; }
    /// <summary>The step count restored when continuous colours are switched off.</summary>
    public int DeviationStepsChosen { get; set; } = 10;
    public int MeasureDecimals { get; set; } = 3;
    public string MeasureUnit { get; set; } = "mm";

    public double SpaceMouseTranslationSpeed { get; set; } = 1;
    public double SpaceMouseRotationSpeed { get; set; } = 1;

    /// <summary>Newest first, at most 20 (kept so by the caller).</summary>
    public List<string> RecentFiles { get; set; } = [];
    public bool ShowRecentFiles { get; set; } = true;
    public string? LastFolder { get; set; }
    /// <summary>The parameters of the last accepted depth-map dialog.</summary>
    public DepthMapParameters DepthMap { get; set; } = new();
    /// <summary>Durations of earlier loads and reductions, for <see cref="LoadTimeEstimator"/>.</summary>
    public List<LoadRecord> LoadHistory { get; set; } = [];
}
