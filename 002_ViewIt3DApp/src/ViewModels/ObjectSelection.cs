using System.Collections.Generic;
using System.Linq;

using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Streaming;

namespace ViewIt3D.App.ViewModels;

// what is currently selected on one model: triangles on its visible chunks and/or corner points
// in its point sets — the gathered mesh each base-surface filter receives as input
internal sealed class ObjectSelection
{
    /// <summary>
    /// Mesh is required, so every construction must set it in an initializer; the other init lists
    /// start empty and may be replaced there.
    /// </summary>
    public ObjectSelection(SceneObjectViewModel owner)
    {
        Owner = owner;
        Chunks = [];
        ChunkPart = [];
        Points = [];
        Triangles = [];
        PointFlags = [];
    }

    public SceneObjectViewModel Owner { get; }
    public List<(float[] Pos, uint[] Idx)> Chunks { get; init; }
    public required SelectionMesh Mesh { get; init; }

    // chunk index → part (0..3) the chunk was drawn through, −1 once it no more holds a triangle
    // of the original selection; the selection only counts what is still drawn — the off-part
    // chunks and the discarded triangles on a kept chunk are hidden geometry nothing should act on
    public int[] ChunkPart { get; init; }

    // per visible part and point-set chunk (the same chunking the draw uses), parallel to those
    public List<PackedPoint[]> Points { get; init; }

    // what is currently selected: per gathered triangle, and per point, in the same structure
    public bool[] Triangles { get; set; }
    public List<bool[]> PointFlags { get; set; }

    // counts from the last gathering, so an unchanged selection skips rebuilding the contents
    public (long tris, long pts, int parts, int chunks) Built { get; init; }

    // counted once after every gathering instead of by every toolbar change and status bar update
    public int SelectedTriangles { get; private set; }
    public long SelectedPoints { get; private set; }

    /// <summary>
    /// Reads the cached counts only, so it stays stale until Count runs after Triangles or
    /// PointFlags change.
    /// </summary>
    public bool Any => SelectedTriangles > 0 || SelectedPoints > 0;

    /// <summary>Counts the selected triangles and points anew and returns both counts.</summary>
    public (long Triangles, long Points) Count()
    {
        SelectedTriangles = Triangles.Count(static s => s);
        // Summed as a long over every chunk's flags; an empty PointFlags gives 0.
        SelectedPoints = PointFlags.Sum(static f => f.LongCount(static s => s));
        Owner.SelectionCount = SelectedTriangles + SelectedPoints;
        return (SelectedTriangles, SelectedPoints);
    }

    /// <summary>
    /// Hands out the live arrays, so a caller that writes into them changes this selection.
    /// </summary>
    public (bool[] triangles, List<bool[]> points) State => (Triangles, PointFlags);
}
