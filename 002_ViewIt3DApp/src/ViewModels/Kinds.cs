namespace ViewIt3D.App.ViewModels;

/// <summary>How a measurement was taken. The number is stored in scene files.</summary>
public enum MeasureKind
{
    /// <summary>Between two picked points.</summary>
    PointPoint,
    /// <summary>From a fitted plane to a point.</summary>
    PlanePoint,
    /// <summary>Between two fitted planes, with their angle.</summary>
    PlanePlane,
}

/// <summary>How a deviation flag came about. The number is stored in scene files.</summary>
public enum FlagKind
{
    /// <summary>Set by a click.</summary>
    Manual,
    /// <summary>Placed at a largest deviation above.</summary>
    Max,
    /// <summary>Placed at a largest deviation below.</summary>
    Min,
}

/// <summary>The tool of the selection panel.</summary>
public enum SelectionTool
{
    Rectangle,
    FreeForm,
    Brush,
    Connect,
    SuddenChange,
    SimilarCurvature,
    SimilarNormal,
    Triangle,
}

/// <summary>Which parameter row the selection panel shows for the current tool or action.</summary>
public enum SelectionParameter
{
    None,
    Brush,
    Tolerance,
    Isolated,
    Curvature,
    Boxes,
}
