namespace ViewIt3D.Core.Import.Csf;

/// <summary>
/// Ein Dreiecksnetz aus einer CSF-Datei.
/// </summary>
public sealed class CsfMesh
{
    /// <summary>
    /// The arrays are stored as given, not copied, and their lengths are not checked against each
    /// other.
    /// </summary>
    public CsfMesh(string name, float[] positions, float[] normals, uint[] indices, int index = 0)
    {
        Name = name;
        Index = index;
        Positions = positions;
        Normals = normals;
        Indices = indices;
    }

    /// <summary>Name des Netzes.</summary>
    public string Name { get; }

    /// <summary>Nummer des Netzes.</summary>
    public int Index { get; }

    /// <summary>Punkte, je drei Koordinaten.</summary>
    public float[] Positions { get; }

    /// <summary>Punktnormalen, je drei Koordinaten.</summary>
    public float[] Normals { get; }

    /// <summary>Dreiecke, je drei Punktnummern.</summary>
    public uint[] Indices { get; }

    /// <summary>
    /// Integer division keeps whole points only; 10 floats give 3 points.
    /// </summary>
    public int VertexCount => Positions.Length / 3;
    public long TriangleCount => Indices.Length / 3;
}
