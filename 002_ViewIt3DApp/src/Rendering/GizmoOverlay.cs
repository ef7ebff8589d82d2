/*
 * Immutable gizmo state: its center point, the hovered and active parts, and a scale.
 */
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.App.Rendering;

public sealed record GizmoOverlay(Vec3d Center, GizmoPart Hover, GizmoPart Active, double Scale);
