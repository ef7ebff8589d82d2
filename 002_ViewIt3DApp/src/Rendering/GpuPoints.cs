using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// Raw-point LOD on the GPU: a shared buffer and view, plus one view per point cell and
/// optional per-cell deviation views.
/// </summary>
internal sealed class GpuPoints : IDisposable
{
    public GpuPoints(ID3D11Buffer buffer, ID3D11ShaderResourceView view, uint count, PointCell[] cells,
                     ID3D11ShaderResourceView[] cellViews)
    {
        Cells = cells;
        CellViews = cellViews;
        Buffer = buffer;
        View = view;
        Count = count;
    }

    public PointCell[] Cells { get; }
    // Per-point deviation values when analysed; null when no analysis is loaded.
    public ID3D11Buffer? Deviation { get; set; }
    public ID3D11ShaderResourceView[]? DeviationViews { get; set; }
    public ID3D11ShaderResourceView[] CellViews { get; }
    public ID3D11Buffer Buffer { get; }
    public ID3D11ShaderResourceView View { get; }
    public uint Count { get; }

    public void Dispose()
    {
        // Views are released before the buffers they were created over.
        View.Dispose();
        foreach (var v in CellViews) v.Dispose();
        ClearDeviation();
        Buffer.Dispose();
    }

    /// <summary>Drops the deviation buffer and its views.</summary>
    public void ClearDeviation()
    {
        if (DeviationViews != null)
            foreach (var v in DeviationViews) v.Dispose();
        DeviationViews = null;
        Deviation?.Dispose();
        Deviation = null;
    }
}
