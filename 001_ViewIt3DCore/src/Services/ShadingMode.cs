using System.Text.Json;

namespace ViewIt3D.Core.Services;

/// <summary>
/// Shading + grid setting, ordered simpler→more as three distinct modes so the
/// user can switch through them with the <c>,</c>/<c>.</c> keys.
/// • <see cref="Shaded"/> — flat shading, grid off (the simplest mode, default).
/// • <see cref="ShadedEdges"/> — the same shading with every triangle wire over it.
/// • <see cref="Wireframe"/> — only the lines: feature edges, or the triangle wires without them.
/// </summary>
public enum ShadingMode
{
    /// <summary>
    /// Shaded is 0, so a default-initialised setting is the simplest mode.
    /// </summary>
    Shaded,
    ShadedEdges,
    /// <summary>
    /// Technical-drawing style: faces leave no colour, only their lines are drawn (CAD edges where
    /// the object has them, otherwise the triangle wires), in the drawing colours.
    /// </summary>
    Wireframe,
}
