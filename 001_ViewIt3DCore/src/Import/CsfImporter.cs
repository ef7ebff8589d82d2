using System;
using System.Collections.Generic;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import.Csf;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Creaform sessions (`.csf`): the meshes of a scan, or a point set or mesh
/// that was read beforehand.
/// </summary>
public sealed class CsfImporter : IImporter
{
    /// <summary>
    /// When set, the meshes of a scan are read first, falling back to reading
    /// the whole scan when that yields nothing.
    /// </summary>
    public static bool DetailsLater { get; set; } = true;

    public string Description => L.T("Creaform-Sitzung");
    public IReadOnlyList<string> Extensions { get; } = [".csf"];

    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        // Data read beforehand is emitted as it is.
        switch (options.Preloaded)
        {
            case CsfMesh preMesh:
                // A preloaded mesh has no scan attached, so the returned info carries no Scan.
                return EmitMesh(preMesh, sink, new ImportInfo { Format = "Creaform CSF" });
            case CsfPointSet prePoints:
                return EmitPoints(prePoints, sink);
        }

        sink.ReportStatus(L.T("Lese Creaform-Sitzung …"));
        // A null from ReadMeshes means that pass found nothing, and the whole scan is read
        // instead. With DetailsLater off, only the full read runs.
        var scan = (DetailsLater ? CsfScanReader.ReadMeshes(path, sink.ReportProgress, sink.Cancellation) : null)
            ?? CsfScanReader.Read(path, sink.ReportProgress, sink.Cancellation);
        CsfMesh mesh;

        if (scan.Meshes.Count == 0)
            throw new ImportException(L.T(
                "Diese CSF-Datei enthält keine Netze. Bitte in VXelements oder Creaform.OS erst ein Netz erzeugen und die Sitzung speichern."));

        mesh = scan.Meshes[0];
        var info = new ImportInfo { Format = "Creaform CSF", Scan = scan };
        EmitMesh(mesh, sink, info);

        // Release the arrays of the emitted mesh; the rest stay in the scan.
        scan.Meshes[0] = new CsfMesh(mesh.Name, [], [], [], mesh.Index);
        return info;
    }

    private static ImportInfo EmitMesh(CsfMesh mesh, IImportSink sink, ImportInfo info)
    {
        // The first vertex picks the origin; an empty mesh uses zero.
        var origin = MeshTools.ChooseOrigin(mesh.VertexCount > 0
            ? new Vec3d(mesh.Positions[0], mesh.Positions[1], mesh.Positions[2]) : Vec3d.Zero);
        sink.SetOrigin(origin);
        MeshTools.Emit(sink, Shift(mesh.Positions, origin), mesh.VertexCount, mesh.Indices, mesh.Indices.Length,
            mesh.Normals, null, -1, info.VertexMaps, null, -1);
        return info;
    }

    private static ImportInfo EmitPoints(CsfPointSet points, IImportSink sink)
    {
        // Only complete x, y, z triples count as points.
        int n = points.Positions.Length / 3;
        var origin = MeshTools.ChooseOrigin(n > 0 ? new Vec3d(points.Positions[0], points.Positions[1], points.Positions[2]) : Vec3d.Zero);
        sink.SetOrigin(origin);
        if (n > 0)
            sink.AddPoints(new PointChunk { Positions = Shift(points.Positions, origin), Colors = points.Colors });
        return new ImportInfo { Format = "Creaform CSF" };
    }

    private static float[] Shift(float[] positions, Vec3d origin)
    {
        // With no shift, the input array itself is returned, not a copy.
        if (origin == Vec3d.Zero) return positions;
        var shifted = new float[positions.Length];
        // Subtracting in double before narrowing keeps small offsets exact. For example, x =
        // 1000.25 with an origin of 1000 gives 0.25.
        for (int i = 0; i + 2 < positions.Length; i += 3)
        {
            shifted[i] = (float)(positions[i] - origin.X);
            shifted[i + 1] = (float)(positions[i + 1] - origin.Y);
            shifted[i + 2] = (float)(positions[i + 2] - origin.Z);
        }
        return shifted;
    }
}
