using System.Numerics;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.Rendering;

/// <summary>The per-view display state, isolated in one place for multi-view support (architecture §19).</summary>
public sealed record ViewSettings
{
    /// <summary>
    /// As a record with init-only members, settings are changed through a with-expression that
    /// yields a new instance, and equality compares every property.
    /// </summary>
    public ShadingMode Shading { get; init; } = ShadingMode.Shaded;
    /// <summary>Section plane (ax + by + cz + d); keep = ax+by+cz+d ≥ 0. The default (0, 0, 0, 1) keeps everything.</summary>
    public Vector4 ClipPlane { get; init; } = new(0, 0, 0, 1);
    public bool FlatShading { get; init; }
    public bool HighlightBackfaces { get; init; } = true;
    public bool BackfaceComplementary { get; init; }
    public bool CadTriangles { get; init; }
    public ToleranceBand ToleranceBand { get; init; }
    public int DeviationSteps { get; init; }
    public PointColorMode PointColors { get; init; }
    public ColorScale ColorScale { get; init; }
    public float PointSize { get; init; } = 2.5f;
    public float ArrowLength { get; init; } = 16f;
    public bool EyeDomeLighting { get; init; } = true;
    public float EdlStrength { get; init; } = 1.0f;
    public bool DarkBackground { get; init; } = true;
    public bool CadEdges { get; init; }
    /// <summary>Draw CAD edges that are hidden behind other geometry — the "k" (concealed) style — instead of only the visible ones.</summary>
    public bool CadHiddenEdges { get; init; }
    public bool MeshLines { get; init; }
    /// <summary>Multiply every surface's alpha by this factor (architecture §20, "Buildings 60 %").</summary>
    public float GlobalTransparency { get; init; } = 1f;
    public float EdgeWidth { get; init; } = 1.5f;
    /// <summary>Maximum points drawn in LOD mode (octree sampling, architecture §3.3).</summary>
    public long PointBudget { get; init; } = 20_000_000;
    /// <summary>Bypass LOD entirely and draw every vertex.</summary>
    public bool FullDetail { get; init; }
}
