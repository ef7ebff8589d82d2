using System.Numerics;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Analysis;

/// The result is the part's own data: the element, the probed points and
/// any problem met. Nothing rasterised.
public sealed record ProbeResult(GeometryElement Element, Vec3d[] Points, string? Problem);
