namespace ViewIt3D.Core.Import.Xrl;

/// <summary>Ein Facettensatz in einer .XRL-Datei. Von Datei-Offset <paramref name="Start"/> bis
/// <paramref name="End"/> liegt sein CX-Block.</summary>
public sealed record XrlMeshEntry(int Index, string Name, int Start, int End, int VertexCount, int TriangleCount);
