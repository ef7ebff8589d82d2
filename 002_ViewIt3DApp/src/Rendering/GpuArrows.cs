using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// Arrow-glyph LOD on the GPU: a glyph buffer, its shader view and the glyph count.
/// </summary>
internal sealed class GpuArrows : IDisposable
{
    /// <summary>
    /// Owned here and reachable only through View; released after it in Dispose.
    /// </summary>
    private readonly ID3D11Buffer _buffer;

    public GpuArrows(ID3D11Buffer buffer, ID3D11ShaderResourceView view, uint count)
    {
        _buffer = buffer;
        View = view;
        Count = count;
    }

    public ID3D11ShaderResourceView View { get; }
    public uint Count { get; }

    public void Dispose()
    {
        View.Dispose();
        _buffer.Dispose();
    }
}
