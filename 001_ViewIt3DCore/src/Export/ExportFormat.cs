using System.Numerics;

namespace ViewIt3D.Core.Export;

/// <summary>
/// Stl (binary) is 0 and is what a default-initialised format reads as.
/// </summary>
public enum ExportFormat
{
    Stl,
    Ply,
    Xyz,
    Step,
}
