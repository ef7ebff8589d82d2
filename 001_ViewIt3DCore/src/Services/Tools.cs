/*
 * Choices for toolbar style, tolerance band theme and colour scale; each enum's first member is
 * its zero default.
 */
namespace ViewIt3D.Core.Services;

public enum ToolbarStyle
{
    SmallWithText,
    SmallIcons,
    LargeWithText,
}

/// <summary>
/// The chart-band colour theme.
/// </summary>
public enum ToleranceBand
{
    Green,
    GreenShades,
    None,
}

public enum ColorScale
{
    Turbo,
    Rainbow,
    Gray,
    Viridis,
    CoolWarm,
}
