
namespace ViewIt3D.Core.Analysis;

/// <summary>Everything the pipeline concluded — inputs, targets, placements and diagnostics, together with the configuration that produced them.</summary>
public sealed record PlanningResult(
    double VisibleAreaM2,
    IReadOnlyList<TargetRow> Targets,
    IReadOnlyList<MeshRow> Meshes,
    IReadOnlyList<PlacedTarget> Placed,
    double TooNarrowShare,
    double TooCurvedShare,
    int Candidates,
    IReadOnlyList<ResolutionClass> ResolutionClasses,
    IReadOnlyList<FinePart> FineParts,
    PlanningConfig Config)
{
    /// <summary>How many placed faces have a unit on the top surface.</summary>
    public int SeenFromTop => Placed.Count(t => t.Seen.HasFlag(FaceSeen.Top));

    /// <summary>How many placed faces have a unit on an outside facade.</summary>
    public int SeenFromSide => Placed.Count(t => t.Seen.HasFlag(FaceSeen.Side));

    /// <summary>How many placed faces have a unit behind them.</summary>
    public int SeenFromInside => Placed.Count(t => t.Seen.HasFlag(FaceSeen.Inside));
}
