/*
 * Holds the state that the main view model's partial pieces share: the renderer, scene, viewport
 * and settings it drives, then, for each feature area, the flags, counters, progress values,
 * cancellation sources, tool windows and remembered objects that those pieces read and write. Each
 * command field stays null until something fills it. The CX commands show the pattern:
 * `_cxOpenMeasuresCommand ??= new RelayCommand(...)` makes the command object on the first read
 * and hands back that same object afterwards. A few fields live beside the code that uses them
 * rather than here, such as `_cxRowsOf` and the CX command fields in the projects piece.
 */
using System.Numerics;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import.Csf;
using ViewIt3D.Core.Meshing;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

/// <summary>The state of the main view model that its pieces share.</summary>
public sealed partial class MainViewModel
{
    // The parts of the program the view model drives.
    private readonly Renderer _renderer;
    private readonly Scene _scene;
    /// <summary>
    /// `RestyleCxCompare` and the `CxCompareHideOtherSide` setter call `Invalidate` on this after
    /// changing a comparison's colours. Without that call the new style would not be drawn until
    /// something else redraws the view.
    /// </summary>
    private readonly Viewport3D _viewport;
    private readonly SettingsStore _store;
    private readonly AppSettings _settings;
    private DeviationService _deviationService = null!;
    /// <summary>
    /// This timer is readonly, so it is fixed for the life of the view model. The memory timer and
    /// the GPU gauge below are nullable, so code that reads them must allow for their absence. The
    /// RAM gauge is declared non-nullable.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    private DispatcherTimer? _memoryTimer;
    private MemoryGauge? _gpuMemory;
    private MemoryGauge _ramMemory;

    // Scene, selection and loading.
    private SceneObjectViewModel? _selected;
    private ISceneContainer? _selectedContainer;
    /// <summary>
    /// `StartXrlSessionAsync` reads this before its first await. After that await it sets the value
    /// it read back just while it starts its loads, and then restores whatever was here before.
    /// This way the loads join the group the drop chose, even though they start after the drop has
    /// ended.
    /// </summary>
    private SceneGroupViewModel? _dropGroup;
    private int _colorCounter;
    private int _activeLoads;
    private double _loadPercent;
    private bool _openingScene;
    private string? _sceneFile;
    private bool _expiryWarningDismissed;
    private bool _statusAccent;
    private bool _displayMenuOpen;
    private bool _alignSectionExpanded;
    private bool _globalTransparent;
    private string? _exportManyFolder;
    private int _filmFrame;

    // Panels that were available at the last check, so a panel whose prerequisite goes away closes.
    private bool _scanWasAvailable, _cxWasAvailable, _partListWasAvailable, _planningWasAvailable;
    private SceneObjectViewModel? _lastPartOwner, _lastPlanningOwner;
    private ScanSession? _lastScan;
    private CxSession? _lastCx;

    // Deviation and alignment.
    private SceneObjectViewModel? _reference, _measured;
    private DeviationStatistics? _stats;
    /// <summary>
    /// This holds the struct's default value until something assigns it.
    /// </summary>
    private AxisLocks _locks;
    private bool _analysisBusy;
    private double _analysisProgress;
    private CancellationTokenSource? _analysisCancel;
    private bool _followRunning;
    private int _followRuns;
    private (SceneObjectViewModel?, SceneObjectViewModel?) _followPair;
    private (SceneObjectViewModel, SceneObjectViewModel, Func<string>)? _followPending;
    private bool _keepOthersHidden;
    private SceneObjectViewModel? _referenceBroughtBack;
    private List<SceneObjectViewModel>? _othersBroughtBack;
    private bool _flagMode;
    private int _flagCounter;
    private bool _reportOverlay;

    // Measuring and geometry.
    private bool _measureMode;
    private int _measureCounter;
    private Vec3d? _pendingPoint;
    /// <summary>
    /// Until it is assigned, this holds the enum's first member, `MeasureKind.PointPoint`, because
    /// that member's value is 0.
    /// </summary>
    private MeasureKind _planeMeasure;
    private GeometryElement? _firstPlane;
    private GeometryKind? _geometryTool;
    private bool _geometryByPoints;
    private bool _geometryBusy;
    private CancellationTokenSource? _geometryCancel;
    private int _geometryCounter;
    private GeometryElement? _probePreview;
    private GeometryRelation? _geometryRelation;

    // Section.
    private bool _sectionEnabled;
    private bool _sectionFlip;

    // Transform and gizmo.
    private double _moveX, _moveY, _moveZ, _rotateX, _rotateY, _rotateZ;
    private UnitConversion? _unitConversion;
    private ParsedMatrix? _parsedMatrix;
    private FieldStep? _fieldStep;
    private List<(SceneObjectViewModel, RigidTransform, RigidTransform)>? _gizmoBefore;
    private Vec3d _gizmoPivot;
    private double _gizmoValue;
    private bool _gizmoMove;
    private (double, double, double, double, double, double) _gizmoFields;

    // Selection tools.
    private SelectionToolWindow? _selectionWindow;
    private bool _selectionToolsOpen;
    private bool _selectionHooked;
    /// <summary>
    /// This starts as `SelectionTool.Rectangle` and the parameter row below starts as
    /// `SelectionParameter.None`. Both follow from the enums' first members having the value 0.
    /// </summary>
    private SelectionTool _selectionTool;
    private SelectionParameter _selectionParameter;
    private bool _selectThrough;
    private bool _selectBackface;
    private bool _selectionBusy;
    private bool _selectionDragging;
    private Vector2 _selectionDownAt;
    private bool _selectionRemove;
    private SceneObjectViewModel? _selectionBoxSource;
    private LiveOperation _liveOperation;
    private bool _livePending;
    private (ObjectSelection Data, int Triangle, SelectionTool Tool, Combine How, string Name)? _liveClick;
    private UndoStep? _liveStep;
    private List<(ObjectSelection Data, bool[] Tris, List<bool[]> Pts)>? _liveBefore;
    private int _pasteCounter;

    // Part list, visibility and planning.
    private PartAnalysisRow? _selectedPartRow;
    private bool _applyingMarks;
    private bool _isIsolated;
    private bool _exportVisibleFacesOnly;
    private bool _isCheckingVisibility;
    private double _visibilityProgress;
    private FaceAnalysis? _faceAnalysis;
    private PlanningResult? _planning;
    private bool _isPlanning;
    private double? _planningSpacing;
    private double _planningProgress;
    private bool _isReducing;
    private double _reducePercent;
    private double _reduceEstimate;
    private MeshReduceMode _reduceMode;
    /// <summary>
    /// This is the only bool field in the list with an initializer, so it starts true while every
    /// other flag here starts false.
    /// </summary>
    private bool _reduceFillHoles = true;

    // CSF scan analysis.
    private ScanMeshEntry? _scanMesh;
    private ScanMeshEntry? _mapShownOn;
    private ScanSession? _photosOf;
    private bool _scanBusy;
    private double _scanProgress;
    private CancellationTokenSource? _scanCancel;
    /// <summary>
    /// Like the other enum fields here, this starts as the member whose value is 0.
    /// </summary>
    private CsfMapKind _scanMap;
    private float[]? _mapValues;
    private double _mapMin;
    private bool _scanReportOverlay;

    // CX project analysis.
    private CxNodeViewModel? _cxSelected;
    private BitmapSource? _cxImage;
    private ViewIt3D.Core.Import.Cx.CxImageSize? _cxImageSize;
    /// <summary>
    /// `CxOpenMeasuresCommand` only makes a new window while this is null. Otherwise it brings the
    /// open window to the front. The window's `Closed` handler clears this field only when it still
    /// refers to that same window. `CxMeasureCloseCommand` closes the window through this field
    /// once the search text is empty.
    /// </summary>
    private CxMeasureWindow? _cxMeasureWindow;

    // Commands built on first use.
    private ICommand? _alignToSurfaceCommand;
    /// <summary>
    /// Each of these is null until its command property is first read. From then on the property
    /// returns the same command object every time.
    /// </summary>
    private ICommand? _applyMatrixCommand;
    private ICommand? _applyMatrixInverseCommand;
    private ICommand? _applySuggestionsCommand;
    private ICommand? _autoColorPartsCommand;
    private ICommand? _cancelAnalysisCommand;
    private ICommand? _checkVisibilityCommand;
    private ICommand? _clearFlagsCommand;
    private ICommand? _clearGeometryCommand;
    private ICommand? _clearMarksCommand;
    private ICommand? _clearMeasurementsCommand;
    private ICommand? _clearSelection;
    private ICommand? _closeGroupCommand;
    private ICommand? _closeRowsCommand;
    private ICommand? _closeScanFileCommand;
    private ICommand? _colorByVisibilityCommand;
    private ICommand? _copyGeometryCommand;
    private ICommand? _copyMatrixCommand;
    private ICommand? _copySelection;
    private ICommand? _cutSelection;
    private ICommand? _cxOpenImageCommand;
    private ICommand? _cxProjectReportCommand;
    private ICommand? _cxReportCommand;
    private ICommand? _cxRotateCommand;
    private ICommand? _deleteSelection;
    private ICommand? _discardProbeCommand;
    private ICommand? _dissolveGroupCommand;
    private ICommand? _editInCadCommand;
    private ICommand? _exportCommand;
    private ICommand? _exportPartListCommand;
    private ICommand? _exportReducedStepCommand;
    private ICommand? _fineAlignCommand;
    private ICommand? _finishProbeCommand;
    private ICommand? _geometryFromSelection;
    private ICommand? _growSelection;
    private ICommand? _hideAllFlagsCommand;
    private ICommand? _hideAllPartsCommand;
    private ICommand? _hideMarkedPartsCommand;
    private ICommand? _hideOccludedCommand;
    private ICommand? _invertSelection;
    private ICommand? _leaveGroupCommand;
    private ICommand? _loadMatrixCommand;
    private ICommand? _markSearchHitsCommand;
    private ICommand? _minMaxFlagsCommand;
    private ICommand? _moveCommand;
    private ICommand? _newGroupCommand;
    private ICommand? _openReplacementFolderCommand;
    private ICommand? _openSceneCommand;
    private PartWindow? _partWindow;
    private ICommand? _pasteMatrixCommand;
    private ICommand? _pastePoseCommand;
    private ICommand? _pasteSelection;
    private ICommand? _planeFromSelection;
    private ICommand? _pointAlignCommand;
    private ICommand? _reduceMeshCommand;
    private ICommand? _removeFlagCommand;
    private ICommand? _removeGeometryCommand;
    private ICommand? _removeMarkedPartsCommand;
    private ICommand? _removeMeasurementCommand;
    private ICommand? _renameGroupCommand;
    private ICommand? _resetToOriginalCommand;
    private ICommand? _resetTransformCommand;
    private ICommand? _restoreRemovedPartsCommand;
    private ICommand? _rotateCommand;
    private ICommand? _saveMatrixCommand;
    private ICommand? _saveSceneAsCommand;
    private ICommand? _saveSceneCommand;
    private ICommand? _scaleCommand;
    private ICommand? _scanCancelDetailsCommand;
    private ICommand? _scanExportImagesCommand;
    private ICommand? _scanLoadDetailsCommand;
    private ICommand? _scanReportCommand;
    private ICommand? _sectionFromViewCommand;
    private ICommand? _sectionOffCommand;
    private ICommand? _selectAll;
    private ICommand? _selectBoundary;
    private ICommand? _selectCurvature;
    private ICommand? _selectInBoxes;
    private ICommand? _selectIsolated;
    private ICommand? _selectPanelObjectCommand;
    private ICommand? _showAllFlagsCommand;
    private ICommand? _showAllPartsCommand;
    private ICommand? _showMarkedPartsCommand;
    private ICommand? _showTransformPanelCommand;
    private ICommand? _shrinkSelection;
    private ICommand? _simplifyDetailedCommand;
    private ICommand? _simplifyPartCommand;
    private ICommand? _swapRolesCommand;
    private ICommand? _toggleDetailsCommand;
    private ICommand? _toggleIsolateCommand;
    private ICommand? _toggleTransparentCommand;
    private ICommand? _toggleVisibleCommand;
    private ICommand? _zoomToPartCommand;
    private ICommand? _exportSummaryCommand;
    private ICommand? _exportTargetsCommand;
    private ICommand? _exportVisibleStlCommand;
    private ICommand? _runPlanningCommand;
}
