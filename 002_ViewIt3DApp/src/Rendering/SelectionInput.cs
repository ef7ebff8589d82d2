using System.Numerics;

namespace ViewIt3D.App.Rendering;

/// <summary>What the selection tools do with a completed stroke (plan §4.1).</summary>
public sealed record SelectionOutline(
    IReadOnlyList<Vector2> Points,
    bool Rectangle,
    bool Closed,
    float BrushWidth,
    bool Remove);

/// <summary>A selection gesture in view-pixel coordinates, fed in from the view's mouse handling
/// while a selection tool is active (architecture section 21 / plan section 4.1).</summary>
public readonly record struct SelectionInput(SelectionInputKind Kind, int X, int Y, bool Remove);
