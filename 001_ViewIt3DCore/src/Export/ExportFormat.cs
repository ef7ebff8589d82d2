using System.Numerics;

namespace ViewIt3D.Core.Export;

/// <summary>
/// StlBinary is 0 and is what a default-initialised format reads as.
/// </summary>
public enum ExportFormat
{
    StlBinary,
    PlyBinary,
    Xyz,
    Step,
}
