using System.Numerics;

namespace ViewIt3D.Core.Import.Cx;

/// <summary>
/// Ordinals follow declaration order, and inserting members shifts later values.
/// </summary>
public enum CxNodeKind
{
    Section, InputData, ScanProcess, ResultSet, Folder, File,
    CadMesh, ScanMesh, Geometry, Compare, Gdt, Dimension,
    View, Report, ReportText, ReportTable, ReportImage,
}

public enum CxMeshKind { Scan, Cad }

/// <summary>Chunk types of the project's data records, as other records compare them.</summary>
public static class CxType
{
    /// <summary>The scan data record with its tolerance limits; references name it with code 51.</summary>
    public const uint ScanData = 170000;
}
