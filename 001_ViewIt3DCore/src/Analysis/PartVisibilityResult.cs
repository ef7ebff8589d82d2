namespace ViewIt3D.Core.Analysis;

/// <summary>
/// Roll-up of a per-part visibility probe. Shared by inspection highlight and
/// comparison: the same geometric answer, rendered differently by each tool.
/// Samples partition into visible (reaches a camera) and hidden (inside
/// geometry); visible splits again into Outside (open sky) and Inside (inside
/// occupied space, seen through a gap).
/// </summary>
public readonly record struct PartVisibilityResult(int Samples, int Outside, int Inside)
{
    public int Visible => Outside + Inside;

    /// <summary>
    /// Zero samples yields 0 rather than dividing; 40 visible of 160 gives 25.
    /// </summary>
    public double Percent => Samples == 0 ? 0 : 100d * Visible / Samples;

    /// <summary>Probed and nothing reaches a camera.</summary>
    public bool Hidden => Samples > 0 && Visible == 0;
}
