namespace ViewIt3D.Core.Meshing;

/// <summary>
/// Fast is 0, so a default-initialised mode is the geometry-first reduction.
/// </summary>
public enum MeshReduceMode
{
    /// <summary>Geometry first: decimate whatever faces come out, then seal the holes.
    /// Keeps what the cloud can see all the way down. For comparing and measuring.</summary>
    Fast,

    /// <summary>Solid first: seal the views into a watertight hull, then decimate the
    /// sealed hull back down. For printing, porting and boolean operations.</summary>
    Print,
}
