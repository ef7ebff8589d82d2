// Accumulates line-vertex and triangle-vertex geometry for one source layer as we walk
// the DXF/DWG entities.
namespace ViewIt3D.Core.Import.Dwg;

internal sealed class LayerGeometry(string name)
{
    public string Name { get; } = name;

    public List<double> Lines { get; } = [];
    public List<uint> LineColors { get; } = [];
    public List<double> Triangles { get; } = [];
    public List<uint> TriangleColors { get; } = [];

    // Counts the entities encountered for this layer.
    public int Entities { get; set; }

    /// <summary>
    /// Entities can be nonzero while this is false, when a layer's entities produced no vertices.
    /// </summary>
    public bool HasGeometry => Lines.Count > 0 || Triangles.Count > 0;
}
