using Vortice.Direct3D11;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// Off-screen render targets for one view: a multisampled colour + depth pair that the scene renders
/// into, plus its 1-sample MSAA resolve that is shown in the WPF window (architecture section 7.4).
/// </summary>
public sealed class RenderTargets : IDisposable
{
    public int Width { get; init; }
    public int Height { get; init; }
    internal ID3D11Texture2D? ColorMs;
    internal ID3D11RenderTargetView? ColorMsRtv;
    /// <summary>Depth-kind target with its shader view, read by later passes (architecture §20.2).</summary>
    internal ID3D11Texture2D? DepthKind;
    internal ID3D11RenderTargetView? DepthKindRtv;
    internal ID3D11ShaderResourceView? DepthKindSrv;
    internal ID3D11Texture2D? DepthStencil;
    internal ID3D11DepthStencilView? Dsv;
    /// <summary>PICK target (architecture section 21.1): the scene renders with an integer per-surface
    /// id into this texture through the same multisample depth buffer (depth-tested against
    /// the real scene), and a staging copy reads one pixel back for picking. Null until first use.</summary>
    internal ID3D11Texture2D? Pick;
    internal ID3D11RenderTargetView? PickRtv;
    /// <summary>
    /// A render target cannot be mapped by the CPU, so the picked pixel is copied here before it is
    /// read back.
    /// </summary>
    internal ID3D11Texture2D? PickStaging;
    internal ID3D11Texture2D? Resolved;
    internal ID3D11ShaderResourceView? ResolvedSrv;
    /// <summary>Set once the current camera has settled; cleared whenever the camera moves.</summary>
    internal bool Settled;
    /// <summary>Set when the OIT targets couldn't be created at this size so we stop re-allocating
    /// them every frame.</summary>
    internal bool OitFailed;
    /// <summary>Order-independent-transparency targets (architecture §7.4): the scene accumulates
    /// weighted premultiplied colour + a revealage factor here, then the composite resolves them over
    /// the opaque scene.</summary>
    internal ID3D11Texture2D? OitAccum;
    internal ID3D11Texture2D? OitReveal;
    internal ID3D11RenderTargetView? OitAccumRtv;
    internal ID3D11RenderTargetView? OitRevealRtv;
    internal ID3D11ShaderResourceView? OitAccumSrv;
    internal ID3D11ShaderResourceView? OitRevealSrv;

    internal void DisposeOit()
    {
        // Each view is released before the texture it was created from.
        OitAccumSrv?.Dispose(); OitAccumRtv?.Dispose(); OitAccum?.Dispose();
        OitRevealSrv?.Dispose(); OitRevealRtv?.Dispose(); OitReveal?.Dispose();
        // Clearing the fields lets the OIT set be dropped and re-created on its own, and makes a
        // repeated call dispose nothing twice.
        OitAccum = null; OitReveal = null; OitAccumRtv = null; OitRevealRtv = null;
        OitAccumSrv = null; OitRevealSrv = null;
    }

    public void Dispose()
    {
        // Any member may be null because the pick and OIT targets exist only after first use or
        // successful creation, so every release is null-conditional.
        ColorMsRtv?.Dispose(); ColorMs?.Dispose();
        DepthKindSrv?.Dispose(); DepthKindRtv?.Dispose(); DepthKind?.Dispose();
        Dsv?.Dispose(); DepthStencil?.Dispose();
        ResolvedSrv?.Dispose(); Resolved?.Dispose();
        PickRtv?.Dispose(); Pick?.Dispose(); PickStaging?.Dispose();
        DisposeOit();
    }
}
