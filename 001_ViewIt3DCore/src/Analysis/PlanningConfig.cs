namespace ViewIt3D.Core.Analysis;

/// <summary>Knobs of the placement planning.</summary>
public sealed record PlanningConfig
{
    /// <summary>Diameter the pattern spacing is laid for unless said otherwise.</summary>
    public double TargetDiameter { get; init; } = 6;

    /// <summary>Spacing fixed explicitly: wins over <see cref="SpacingPresets"/> at its diameter.</summary>
    public double? TargetSpacing { get; init; }

    /// <summary>Pattern spacing per diameter.</summary>
    public IReadOnlyDictionary<double, double> SpacingPresets { get; init; } = new Dictionary<double, double>
    {
        [3] = 100, [6] = 300, [12] = 500,
    };

    /// <summary>Spacing of the pattern for <paramref name="diameter"/>.</summary>
    public double SpacingFor(double diameter) =>
        diameter == TargetDiameter && TargetSpacing is { } fixedSpacing
            ? fixedSpacing
            : SpacingPresets.TryGetValue(diameter, out var spacing)
                ? spacing
                : SpacingPresets.MinBy(p => Math.Abs(p.Key - diameter)).Value;

    /// <summary>Width of the contact band (mm).</summary>
    public double Ring { get; init; } = 3.0;

    /// <summary>Minimum placement radius = factor * limit diameter / 2.</summary>
    public double MinRadiusFactor { get; init; } = 10;

    /// <summary>Largest allowed spread of normal directions inside a neighbourhood (degrees).</summary>
    public double MaxNormalSpreadDegrees { get; init; } = 2;

    /// <summary>Target number of candidates per planning cell.</summary>
    public double CandidatesPerCell { get; init; } = 8;

    /// <summary>Lower cap for candidates (total, all components).</summary>
    public int MinCandidates { get; init; } = 200_000;

    /// <summary>Upper cap for candidates (total, all components).</summary>
    public int MaxCandidates { get; init; } = 2_000_000;

    /// <summary>Extension of the pattern planning area around the part, as a fraction of its
    /// lateral extent.</summary>
    public double PlacementFactor { get; init; } = 0.85;

    public int Seed { get; init; } = 1;

    /// <summary>Candidate mesh lengths the required grid must land on (mm).</summary>
    public IReadOnlyList<double> MeshResolutions { get; init; } = [0.2, 0.5, 1, 2, 3, 5];

    /// <summary>Finest grid scanned for holes.</summary>
    public double ScanResolution { get; init; } = 1;

    /// <summary>A hole's size divided by this bounds the required resolution.</summary>
    public double HoleResolutionFactor { get; init; } = 5;

    /// <summary>Resolution steps of the required-resolution report (mm).</summary>
    public IReadOnlyList<double> ResolutionSteps { get; init; } = [0.1, 0.2, 0.3, 0.5, 1, 2];

    /// <summary>Coarsest step of <see cref="ResolutionSteps"/> that resolves <paramref name="hole"/>,
    /// or the finest step if none does.</summary>
    public double? RequiredResolution(double? hole)
    {
        if (hole is null) return null;
        // Sorted ascending, so the configured order does not matter and steps[0] is the finest. An
        // empty list throws there.
        var steps = ResolutionSteps.Order().ToList();
        // Hole 2 mm with factor 5 gives 0.4, which keeps 0.1, 0.2 and 0.3, so 0.3 is returned.
        // Hole 0.3 mm keeps none and falls back to 0.1.
        var fine = steps.Where(s => s <= hole.Value / HoleResolutionFactor).ToList();
        return fine.Count > 0 ? fine[^1] : steps[0];
    }
}
