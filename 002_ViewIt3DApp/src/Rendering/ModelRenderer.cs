/*
 * FlagLabel holds text shown at a 3D scene position with a background color and an optional offset
 * and tag, while FlagPlacement holds a placed rectangle, its anchor point and an optional tag.
 */
using System.Numerics;
using System.Windows.Media;
using Vortice.Direct3D11;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.App.Rendering;

public sealed record FlagLabel(
    Vector3 ScenePosition,
    string Text,
    Color Background,
    Vector2? Offset = null,
    object? Tag = null);

public readonly record struct FlagPlacement(
    object? Tag,
    float X,
    float Y,
    float Width,
    float Height,
    float AnchorX,
    float AnchorY);
