using System.Text;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;

// Some tests switch the language; the others expect the German source texts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ViewIt3D.Tests;

/// <summary>The tests read the German source texts, whatever the machine's language.</summary>
internal static class GermanTexts
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => ViewIt3D.Core.Localization.L.SetLanguage("de");
}

/// <summary>Collects what an importer hands to its sink.</summary>
public sealed class CollectingSink : IImportSink
{
    public Vec3d Origin { get; private set; }
    public List<MeshChunk> Meshes { get; } = [];
    public List<PointChunk> Points { get; } = [];
    public List<EdgeChunk> Edges { get; } = [];
    public List<DirectionChunk> Directions { get; } = [];
    public Dictionary<int, TextureImage> Textures { get; } = [];
    public List<string> Statuses { get; } = [];
    public CancellationToken Cancellation => CancellationToken.None;

    public int TriangleCount => Meshes.Sum(m => m.TriangleCount);
    public int VertexCount => Meshes.Sum(m => m.VertexCount);
    public int PointCount => Points.Sum(p => p.VertexCount);

    public void SetOrigin(Vec3d origin) => Origin = origin;
    public void AddMesh(MeshChunk chunk) { lock (Meshes) Meshes.Add(chunk); }
    public void AddPoints(PointChunk chunk) { lock (Points) Points.Add(chunk); }
    public void AddEdges(EdgeChunk chunk) { lock (Edges) Edges.Add(chunk); }
    public void AddDirections(DirectionChunk chunk) { lock (Directions) Directions.Add(chunk); }
    public void AddTexture(int id, TextureImage image) => Textures[id] = image;
    /// <summary>The highest progress reported.</summary>
    public double Progress { get; private set; }
    public void ReportProgress(double fraction) { lock (Points) Progress = Math.Max(Progress, fraction); }
    public void ReportStatus(string text) => Statuses.Add(text);
}

/// <summary>A temp folder per test, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("viewit3d-test-").FullName;

    public string File(string name, string text)
    {
        var path = System.IO.Path.Combine(Path, name);
        System.IO.File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    public string File(string name, byte[] data)
    {
        var path = System.IO.Path.Combine(Path, name);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

public static class Open
{
    /// <summary>Opens a file as the App does: the registry finds the importer, which streams into a sink.</summary>
    public static (ImportInfo Info, CollectingSink Sink) File(string path, ImportOptions? options = null)
    {
        var importer = ImporterRegistry.Find(path) ?? throw new InvalidOperationException("no importer for " + path);
        var sink = new CollectingSink();
        return (importer.Import(path, sink, options ?? new ImportOptions()), sink);
    }

    /// <summary>An opaque colour as the importers pack it: red in the low byte.</summary>
    public static uint Rgb(byte r, byte g, byte b) => (uint)(r | g << 8 | b << 16 | 255 << 24);

    /// <summary>All positions of the sink's meshes or points in world coordinates.</summary>
    public static List<Vec3d> World(CollectingSink sink, bool points = false)
    {
        var result = new List<Vec3d>();
        foreach (var positions in points ? sink.Points.Select(p => p.Positions) : sink.Meshes.Select(m => m.Positions))
            for (int i = 0; i + 2 < positions.Length; i += 3)
                result.Add(new Vec3d(positions[i], positions[i + 1], positions[i + 2]) + sink.Origin);
        return result;
    }
}
