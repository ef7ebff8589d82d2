/*
 * Holds the in-memory result of an import: a tree of nodes, a list of compare entries, and
 * project-level info that owns the root nodes and the mesh list. Nodes link through Children, and
 * AllNodes walks every root's tree in order. Optional fields use -1, 0 or null to mean absent.
 */
using System.IO.Compression;

namespace ViewIt3D.Core.Import.Cx;

// Image resolution + dots-per-inch
public readonly record struct CxImageSize(int Width, int Height, int Dpi);

public sealed class CxNode
{
    public CxNode(string name, CxNodeKind kind)
    {
        Name = name;
        Kind = kind;
        // The list starts empty and can still be filled after construction, because only the
        // property reference is fixed.
        Children = [];
        MeshIndex = -1;
        Text = "";
        Detail = "";
        CompareIndex = -1;
    }

    public string Name { get; }
    public CxNodeKind Kind { get; }
    public List<CxNode> Children { get; }
    public long ImageOffset { get; init; }
    public int ImageLength { get; init; }          // image byte length (0 = none)
    public byte[]? ImageData { get; init; }
    public int MeshIndex { get; init; }            // -1 = none
    public string Text { get; init; }
    public string Detail { get; init; }
    public CxDimension? Dimension { get; init; }
    public bool NoResult { get; init; }
    public int CompareIndex { get; init; }         // -1 = none

    /// <summary>
    /// An image counts as present when either a positive length or inline bytes exist; length 0
    /// with null data means none.
    /// </summary>
    public bool HasImage => ImageLength > 0 || ImageData is not null;

    /// <summary>
    /// Depth-first pre-order: for A with children B (child C) and D, this yields A, B, C, D.
    /// </summary>
    public IEnumerable<CxNode> Flatten()
    {
        yield return this;
        foreach (var child in Children)
            foreach (var node in child.Flatten())
                yield return node;
    }
}

public sealed record CxCompareEntry(int Index, string Name, CxChunk? Chunk, double? Lower, double? Upper, string Section);

public sealed class CxProjectInfo
{
    public CxProjectInfo(
        string path,
        IReadOnlyList<CxMeshEntry> meshes,
        IReadOnlyList<CxNode> roots,
        IReadOnlyList<CxCompareEntry> compares)
    {
        Path = path;
        Meshes = meshes;
        Compares = compares;
        Roots = roots!;
        Program = "";
        Version = "";
    }

    public string Path { get; }
    public IReadOnlyList<CxMeshEntry> Meshes { get; }
    public IReadOnlyList<CxCompareEntry> Compares { get; }
    public double? DefaultTolerance { get; init; }
    public double? DefaultRange { get; init; }
    public IReadOnlyList<CxNode> Roots { get; }
    /// <summary>
    /// This is rebuilt on every enumeration and is not cached.
    /// </summary>
    public IEnumerable<CxNode> AllNodes => Roots.SelectMany(r => r.Flatten());
    public string Program { get; init; }
    public string Version { get; init; }
    public bool IsLegacy { get; init; }
}
