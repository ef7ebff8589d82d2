using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// One CPU mesh LOD resident on the GPU: vertex buffers and a triangle index buffer, plus
/// optional deviation, map-colour, texture, selection and coarse index buffers.
/// </summary>
internal sealed class GpuMesh : IDisposable
{
    public GpuMesh(ID3D11Buffer positions, ID3D11Buffer normals, ID3D11Buffer colors,
                   ID3D11Buffer indices, uint count, uint vertexCount)
    {
        VertexCount = vertexCount;
        Positions = positions;
        Normals = normals;
        Colors = colors;
        Indices = indices;
        Count = count;
        // Default for "no part"; an object initializer setting Part runs after this constructor,
        // so its value wins.
        Part = -1;
    }

    public uint VertexCount { get; }
    /// <summary>Per-vertex deviation values (float); null when no analysis is loaded.</summary>
    public ID3D11Buffer? Deviation { get; set; }
    /// <summary>Per-vertex map colours; null when none are built.</summary>
    public ID3D11Buffer? MapColors { get; set; }
    /// <summary>Reference-image UVs, one <c>float2</c> per vertex (textured sample meshes).</summary>
    public ID3D11Buffer? TexCoords { get; init; }
    /// <summary>The SRV of the mesh's reference image (non-owning; not released by this mesh).</summary>
    public ID3D11ShaderResourceView? Texture { get; init; }
    public ID3D11Buffer Positions { get; }
    public ID3D11Buffer? Normals { get; }
    public ID3D11Buffer Colors { get; }
    public ID3D11Buffer Indices { get; set; }
    public uint Count { get; set; }
    public ID3D11Buffer? SelectionIndices { get; set; }
    /// <summary>
    /// Pairs with SelectionIndices; they are set separately, so keep them in step.
    /// </summary>
    public uint SelectionCount { get; set; }
    public bool CoarseDisabled { get; set; }
    public ID3D11Buffer? CoarseIndices { get; init; }
    public uint CoarseCount { get; init; }
    /// <summary>The owning part; -1 when none is set.</summary>
    public int Part { get; init; }

    /// <summary>
    /// Dispose releases only the buffers held at this moment; assigning a new Deviation, MapColors,
    /// Indices or SelectionIndices does not release the one it replaces. Texture is left alone.
    /// </summary>
    public void Dispose()
    {
        Positions.Dispose();
        Deviation?.Dispose();
        MapColors?.Dispose();
        TexCoords?.Dispose();
        Normals?.Dispose();
        Colors?.Dispose();
        Indices?.Dispose();
        SelectionIndices?.Dispose();
        CoarseIndices?.Dispose();
    }
}
