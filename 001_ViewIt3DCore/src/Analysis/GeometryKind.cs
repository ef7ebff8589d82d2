/*
 * Five primitive geometry kinds, from Plane at zero to Torus.
 */
namespace ViewIt3D.Core.Analysis;

public enum GeometryKind
{
    Plane,
    Cylinder,
    Circle,
    Sphere,
    Torus,
}
