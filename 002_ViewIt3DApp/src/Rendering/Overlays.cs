/*
 * Immutable overlay primitives: a line segment between two points and a dot with a size flag, each
 * with a Vector4 color.
 */
using System.Numerics;

using Vortice.Direct3D11;

namespace ViewIt3D.App.Rendering;

public readonly record struct GeometryLine(Vector3 A, Vector3 B, Vector4 Color);

public readonly record struct GeometryDot(Vector3 Position, Vector4 Color, bool Large);
