namespace ViewIt3D.Core.Analysis;

/// <summary>
/// Surface type of a CAD face, as the geometry bridge numbers it in <see cref="Import.FaceInfo.Kind"/>;
/// <see cref="Other"/> also stands for a part without face attribution.
/// </summary>
public enum FaceKind
{
    Plane,
    Cylinder,
    Cone,
    Sphere,
    Torus,
    Other,
}
