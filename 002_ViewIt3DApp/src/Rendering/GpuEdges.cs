using Vortice.Direct3D11;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// Edges/cross-sections on the GPU: one buffer of edge records with their ranges.
/// </summary>
internal sealed class GpuEdges : IDisposable
{
    /// <summary>
    /// Byte size of one edge record; for example, 100 records take 2800 bytes.
    /// </summary>
    public const uint Stride = 28u;

    public GpuEdges(ID3D11Buffer buffer, uint count, EdgeRange[] ranges, bool drawing)
    {
        Buffer = buffer;
        Drawing = drawing;
        Count = count;
        Ranges = ranges;
    }

    public ID3D11Buffer Buffer { get; }
    public bool Drawing { get; }
    public uint Count { get; }
    public EdgeRange[] Ranges { get; }

    /// <summary>
    /// Only the GPU buffer is released; Ranges is a plain array.
    /// </summary>
    public void Dispose() => Buffer.Dispose();
}
