using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import.Csf;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>Receiver for streamed import chunks.</summary>
public interface IImportSink
{
    Vec3d Origin { get; }
    void SetOrigin(Vec3d origin);
    void AddMesh(MeshChunk chunk);
    void AddPoints(PointChunk chunk);
    void ReportProgress(double fraction);
    /// <summary>
    /// This and the following sink methods have empty default bodies, so a sink may ignore them.
    /// </summary>
    void ReportStatus(string text) { }
    /// <summary>A texture of the current import, referenced by <see cref="MeshChunk.TextureId"/>.</summary>
    void AddTexture(int id, TextureImage image) { }
    /// <summary>Principal directions for the current import.</summary>
    void AddDirections(DirectionChunk chunk) { }
    /// <summary>Feature polylines for the current import.</summary>
    void AddEdges(EdgeChunk chunk) { }
    CancellationToken Cancellation { get; }
}

/// <summary>An RGBA texture image decoded by a reader, passed on via <see cref="IImportSink.AddTexture"/>.</summary>
public sealed record TextureImage(int Width, int Height, uint[] Pixels);

/// <summary>Importer tuning parameters.</summary>
public sealed class ImportOptions
{
    /// <summary>Approximate number of points to display.</summary>
    public long PointBudget { get; init; }
    /// <summary>Conversion parameters for raster heightmaps (relevant for image files only).</summary>
    public DepthMapParameters? DepthMap { get; init; }
    public int? SubItem { get; init; }
    /// <summary>Pre-loaded data — type depends on the sub-importer.</summary>
    public object? Preloaded { get; init; }
}

/// <summary>Layout of a text point list: header line count, direction and the source file's length and write time.</summary>
public sealed record TextColumns(int HeaderLines, int Direction, long SourceLength, DateTime SourceWriteUtc);

/// <summary>Per-import information.</summary>
public sealed class ImportInfo
{
    public required string Format { get; init; }
    /// <summary>True when the view should color by height instead of the actual colors.</summary>
    public bool PreferHeightColors { get; init; }
    /// <summary>True when the scan was taken from the model cache.</summary>
    public bool FromCache { get; init; }
    /// <summary>True when the parts are layers.</summary>
    public bool PartsAreLayers { get; init; }
    /// <summary>True when the parts are boxes.</summary>
    public bool PartsAreBoxes { get; init; }
    /// <summary>For text point lists: the layout of the source.</summary>
    public TextColumns? TextColumns { get; init; }
    /// <summary>Scan result of the import.</summary>
    public CsfScan? Scan { get; init; }
    /// <summary>Signed vertex deviations (comparison import), with the side flags in <see cref="VertexOnOtherSide"/>.</summary>
    public float[]? VertexDeviations { get; init; }
    public bool[]? VertexOnOtherSide { get; init; }
    public double DeviationTolerance { get; init; }
    public double DeviationToleranceBelow { get; init; }
    public double DeviationRange { get; init; }
    /// <summary>
    /// These lists are created with the object and are never null.
    /// </summary>
    public List<string> Notes { get; } = new();
    public List<string> Parts { get; } = new();
    public List<PartStat> PartStats { get; } = new();
    public List<int> HiddenParts { get; } = new();
    /// <summary>Per part the face metadata.</summary>
    public List<FaceInfo[]> PartFaces { get; } = new();
    /// <summary>Per part a vertex index map.</summary>
    public List<int[]> VertexMaps { get; } = new();
}

public readonly record struct FaceInfo(int Index, int FirstTriangle, int Kind, float Radius, float Hole);

public readonly record struct PartStat(
    int Definition, int Faces, int Holes, double Area, double Volume,
    double SizeX, double SizeY, double SizeZ, double MinHole, double MinRadius)
{ public double Diagonal => Math.Sqrt(SizeX * SizeX + SizeY * SizeY + SizeZ * SizeZ); }

public sealed class ImportException : Exception
{
    public ImportException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Registry of all importers.</summary>
public static class ImporterRegistry
{
    /// <summary>The box list is not told by its extension but by its content.</summary>
    static readonly BoxListImporter Boxes = new();

    /// <summary>
    /// Find takes the first importer whose extensions match, so an earlier entry wins when two
    /// importers share an extension.
    /// </summary>
    public static IReadOnlyList<IImporter> All { get; } = new IImporter[]
    {
        new StlImporter(), new ObjImporter(), new PlyImporter(), new OffImporter(), new XyzImporter(),
        new LasImporter(), new E57Importer(), new StepImporter(),
        new DepthMapImporter(), new CsfImporter(), new CxProjImporter(), new XrlImporter(), new DwgImporter(), Boxes
    };

    public static IImporter? Find(string path)
    {
        // The content check runs before the extension lookup, so a box list is recognized whatever
        // its extension, and this path is the only way Boxes is returned.
        if (BoxListImporter.LooksLike(path)) return Boxes;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Boxes is skipped here, so its extensions alone never select it.
        return All.FirstOrDefault(i => i != Boxes && i.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This is also true for a file that only passes the box list content check.
    /// </summary>
    public static bool IsSupported(string path) => Find(path) != null;

    /// <summary>
    /// Extensions ".stl" and ".obj" give "*.stl;*.obj".
    /// </summary>
    public static string AllPatterns => string.Join(";", All.SelectMany(i => i.Extensions).Select(e => "*" + e));

    /// <summary>
    /// Each importer adds a "label|patterns" pair, for example "Desc (*.a, *.b)|*.a;*.b", matching
    /// the alternating display and pattern layout of dialog filters.
    /// </summary>
    public static string FormatFilters => string.Join("|", All.Select(i =>
        $"{i.Description} ({string.Join(", ", i.Extensions.Select(e => "*" + e))})|{string.Join(";", i.Extensions.Select(e => "*" + e))}"));

    /// <summary>
    /// The combined pattern comes first so the dialog opens on all supported formats, and the
    /// catch-all "*.*" comes last.
    /// </summary>
    public static string DialogFilter => L.T("Alle 3D-Dateien") + "|" + AllPatterns + "|" + FormatFilters + "|" + L.T("Alle Dateien (*.*)") + "|*.*";
}
