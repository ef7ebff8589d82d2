namespace ViewIt3D.Core.Export;

/// <summary>
/// A triangle mesh for export: <paramref name="Positions"/> as x/y/z triples, <paramref name="Indices"/>
/// three per triangle.
/// </summary>
public sealed record MeshPart(float[] Positions, uint[] Indices);

/// <summary>
/// Points for export: <paramref name="Positions"/> as the x/y/z triples, <paramref name="Colors"/> the
/// 0x00bbggrr colors per point, or null when the points have none.
/// </summary>
public sealed record PointPart(float[] Positions, uint[]? Colors = null);
