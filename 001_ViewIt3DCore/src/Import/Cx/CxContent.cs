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
