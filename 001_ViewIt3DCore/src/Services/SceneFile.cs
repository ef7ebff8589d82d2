using System.Text.Json;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Services;

/// <summary>
/// Reads and writes scene files (*.vit3d): JSON with the objects' source paths and settings, the
/// camera, view, section, deviation, measurements and geometry elements. The geometry itself is
/// not stored; opening a scene loads the source files again.
/// </summary>
public static class SceneFile
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public const string Extension = ".vit3d";

    public static string DialogFilter => L.T("Szenen (*.vit3d)|*.vit3d");

    public static bool IsSceneFile(string path) =>
        Path.GetExtension(path).Equals(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes <paramref name="document"/>; each object also gets its path counted from the scene's
    /// folder, so a moved or copied project folder is found again.
    /// </summary>
    public static void Write(string path, SceneDocument document)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        foreach (var entry in document.Objects)
            entry.RelativePath = entry.Path.Length == 0 ? null : Path.GetRelativePath(folder, entry.Path);
        File.WriteAllText(path, JsonSerializer.Serialize(document, Json));
    }

    /// <summary>Reads a scene; a file that is no scene gives an <see cref="InvalidDataException"/>.</summary>
    public static SceneDocument Read(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<SceneDocument>(File.ReadAllText(path), Json)
                   ?? throw new InvalidDataException(L.T("Die Datei enthält keine Szene."));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(L.F("Keine gültige Szenendatei: {0}", ex.Message), ex);
        }
    }

    /// <summary>
    /// The file of <paramref name="entry"/>: first beside the scene by its relative path, then at
    /// its stored absolute path; null when neither exists.
    /// </summary>
    public static string? Resolve(SceneObjectEntry entry, string scenePath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(scenePath))!;
        if (entry.RelativePath is { Length: > 0 } relative)
        {
            var near = Path.GetFullPath(Path.Combine(folder, relative));
            if (File.Exists(near)) return near;
        }
        return entry.Path.Length > 0 && File.Exists(entry.Path) ? Path.GetFullPath(entry.Path) : null;
    }
}

/// <summary>The content of a scene file. Positions are world coordinates.</summary>
public sealed class SceneDocument
{
    public DateTime SavedUtc { get; set; }
    public double[] Origin { get; set; } = [0, 0, 0];
    public bool SplitBodies { get; set; }
    public string ActivePanel { get; set; } = "";
    public SceneCamera Camera { get; set; } = new();
    public SceneView View { get; set; } = new();
    public SceneSection Section { get; set; } = new();
    public SceneDeviation Deviation { get; set; } = new();
    public List<SceneMeasurement> Measurements { get; set; } = [];
    public List<SceneGeometry> Geometry { get; set; } = [];
    public List<SceneGroupEntry> Groups { get; set; } = [];
    public List<SceneObjectEntry> Objects { get; set; } = [];
}

public sealed class SceneCamera
{
    public double[] Eye { get; set; } = [0, 0, 0];
    public double[] Forward { get; set; } = [0, 0, -1];
    public double[] Up { get; set; } = [0, 1, 0];
    public bool Perspective { get; set; } = true;
    public double FocusDistance { get; set; } = 10;
    public double OrthoHalfHeight { get; set; } = 5;
}

/// <summary>The display settings of the whole view.</summary>
public sealed class SceneView
{
    public ShadingMode Shading { get; set; }
    public bool FlatShading { get; set; }
    public bool HighlightBackfaces { get; set; }
    public bool BackfaceComplementary { get; set; }
    public bool CadEdges { get; set; }
    public bool CadHiddenEdges { get; set; }
    public bool MeshLines { get; set; }
    public bool CadTriangles { get; set; }
    public bool Transparent { get; set; }
    /// <summary>A fraction, 0.35 for 35 %.</summary>
    public double Transparency { get; set; }
    public PointColorMode PointColors { get; set; }
    public ColorScale ColorScale { get; set; }
    public double PointSize { get; set; }
    public double ArrowLength { get; set; }
    public bool EyeDomeLighting { get; set; }
    public double EdlStrength { get; set; }
    public double PointBudgetMillions { get; set; }
}

public sealed class SceneSection
{
    public bool Enabled { get; set; }
    public int Axis { get; set; }
    public double Position { get; set; }
    public bool Flip { get; set; }
    public double[] ViewNormal { get; set; } = [0, 0, -1];
}

/// <summary>The compare settings; reference and measured object as indices into the object list.</summary>
public sealed class SceneDeviation
{
    public double Tolerance { get; set; }
    /// <summary>Null in older files: the same as <see cref="Tolerance"/>.</summary>
    public double? ToleranceBelow { get; set; }
    public double Range { get; set; }
    /// <summary>Null when both ranges are equal.</summary>
    public double? RangeBelow { get; set; }
    public ToleranceBand Band { get; set; }
    public bool Prealign { get; set; }
    public int Locks { get; set; }
    public double FineRadius { get; set; }
    public double FineMaxShift { get; set; }
    public double FineMaxAngle { get; set; }
    public int? Reference { get; set; }
    public int? Measured { get; set; }
    public bool Computed { get; set; }
    public List<double[]> Flags { get; set; } = [];
    public List<int> FlagKinds { get; set; } = [];
    public List<bool> FlagHidden { get; set; } = [];
    public List<double[]?> FlagOffsets { get; set; } = [];
}

public sealed class SceneMeasurement
{
    public double[] A { get; set; } = [0, 0, 0];
    public double[] B { get; set; } = [0, 0, 0];
    public int Kind { get; set; }
    public double? Angle { get; set; }
}

/// <summary>A fitted geometry element with its values.</summary>
public sealed class SceneGeometry
{
    public GeometryKind Kind { get; set; }
    public double[]? Center { get; set; }
    public double[]? Axis { get; set; }
    public double[]? U { get; set; }
    public double Radius { get; set; }
    public double MinorRadius { get; set; }
    public double HalfU { get; set; }
    public double HalfV { get; set; }
    public double Height { get; set; }
    public double ArcDegrees { get; set; }
    public double Rms { get; set; }
    public double MaxError { get; set; }
    public int PointCount { get; set; }
    public int OfferedCount { get; set; }
    public bool Picked { get; set; }
    public bool Hidden { get; set; }
}

public sealed class SceneGroupEntry
{
    public string Name { get; set; } = "";
    public bool Expanded { get; set; } = true;
}

/// <summary>One object: its source file and its settings. Empty lists and identity poses are null.</summary>
public sealed class SceneObjectEntry
{
    public string Path { get; set; } = "";
    /// <summary>The path counted from the scene's folder; set on writing.</summary>
    public string? RelativePath { get; set; }
    public string Name { get; set; } = "";
    public bool Visible { get; set; } = true;
    /// <summary>#RRGGBB.</summary>
    public string Color { get; set; } = "";
    public bool UseOwnColor { get; set; }
    public bool ColorByHeight { get; set; }
    public PointColorMode? PointColors { get; set; }
    public ColorScale? ColorScale { get; set; }
    public bool Transparent { get; set; }
    public double Transparency { get; set; }
    public bool? ShowDirections { get; set; }
    public bool Expanded { get; set; }
    public double[]? Pose { get; set; }
    public double[]? BasePose { get; set; }
    /// <summary>The object was placed on its own, not with the shared pose of its scan.</summary>
    public bool OwnPose { get; set; }
    public int? Group { get; set; }
    public bool? ScanExpanded { get; set; }
    public List<int>? HiddenParts { get; set; }
    public List<int>? RemovedParts { get; set; }
    public List<ScenePartColor>? PartColors { get; set; }
    public List<ScenePartTransparency>? PartTransparency { get; set; }
    public DepthMapParameters? DepthMap { get; set; }
}

public sealed class ScenePartColor
{
    public int Part { get; set; }
    /// <summary>Red, green, blue, alpha, each 0..1.</summary>
    public float[]? Rgba { get; set; }
}

public sealed class ScenePartTransparency
{
    public int Part { get; set; }
    public double Transparency { get; set; }
}

/// <summary>A pose as twelve numbers: the 3×3 matrix by rows, then the translation.</summary>
public static class ScenePose
{
    public static double[] ToArray(RigidTransform t) =>
        [t.M00, t.M01, t.M02, t.M10, t.M11, t.M12, t.M20, t.M21, t.M22, t.T.X, t.T.Y, t.T.Z];

    /// <summary>Null or a wrong length gives the identity.</summary>
    public static RigidTransform FromArray(double[]? a) => a is { Length: 12 }
        ? new RigidTransform(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], new Geometry.Vec3d(a[9], a[10], a[11]))
        : RigidTransform.Identity;
}
