/*
 * Reads one part of a Control X project and passes it to the import sink as a mesh. `Import`
 * chooses the path from `options.SubItem`: values from `CompareSubItemBase` up select a comparison
 * colour map, and anything lower, or null, selects a mesh. In both paths the reader's
 * `InvalidDataException` and `EndOfStreamException` become an `ImportException` with a localized
 * message. Each path sets the sink origin, emits the triangles with `MeshTools.Emit` and returns
 * an `ImportInfo` with its notes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Control X project files (.CXProj) hold the CAD model and the scanned
/// meshes of a measurement run.
/// </summary>
public sealed class CxProjImporter : IImporter
{
    public string Description => L.T("Control-X-Projekt");
    public IReadOnlyList<string> Extensions { get; } = [".cxproj"];

    /// <summary>
    /// A `SubItem` at or above this value is a comparison index shifted by this offset, so 100002
    /// selects comparison 2.
    /// </summary>
    public const int CompareSubItemBase = 100_000;

    /// <summary>Names of the meshes, for pre-selecting one in the dialog.</summary>
    public static IReadOnlyList<string> ListMeshes(string path) =>
        CxProject.ListMeshes(path).Select(m => m.Name).ToList();

    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        sink.ReportStatus(L.T("Lese Control-X-Projekt …"));

        // The relational pattern is false for a null `SubItem`, so a missing value falls through
        // to the mesh path.
        if (options.SubItem is >= CompareSubItemBase)
            return ImportCompare(path, sink, options.SubItem.Value - CompareSubItemBase);

        CxMesh mesh;
        CxMeshKind kind;
        bool legacy;
        try
        {
            var meshes = CxProject.ListMeshes(path);
            if (meshes.Count == 0)
                throw new ImportException(L.T("Dieses Control-X-Projekt enthält keine Netze. Gelesen werden bisher nur Dreiecksnetze."));
            // A null `SubItem` picks the first mesh, and an index outside the current list (for
            // example one from an earlier listing of a changed file) is rejected before any mesh
            // data is read.
            int index = options.SubItem ?? 0;
            if (index < 0 || index >= meshes.Count)
                throw new ImportException(L.T("Dieses Netz gibt es im Control-X-Projekt nicht mehr."));
            // Kind and legacy flag come from the listing, and `ReadMesh` is given the same index,
            // so the notes describe the mesh that is read.
            kind = meshes[index].Kind;
            legacy = meshes[index].Legacy;
            mesh = CxProject.ReadMesh(path, index, sink.ReportProgress, sink.Cancellation);
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException)
        {
            // Only these two exception types get this message; any other exception, including an
            // `ImportException` from inside the try, propagates as it was thrown.
            throw new ImportException(L.T("Das ist keine lesbare Projektdatei von Control X (CXProj)."), ex);
        }
        return Emit(mesh, kind, legacy, sink);
    }

    /// <summary>
    /// A colour map control X computed, given to the viewer as what it was:
    /// the deviation of the measured data from the reference at every vertex,
    /// with the tolerances the comparison allowed either side.
    /// </summary>
    private static ImportInfo ImportCompare(string path, IImportSink sink, int index)
    {
        CxProjectInfo info;
        CxCompareEntry entry;
        CxCompareMesh map;
        try
        {
            // The project info is read first for its comparison list and default tolerance and
            // range; `ReadCompare` then reads only that entry's chunk.
            info = CxProjectReader.Read(path);
            if (index < 0 || index >= info.Compares.Count)
                throw new ImportException(L.T("Diesen Vergleich gibt es im Control-X-Projekt nicht mehr."));
            entry = info.Compares[index];
            map = CxProject.ReadCompare(path, entry.Chunk, entry.Name, sink.ReportProgress, sink.Cancellation);
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException)
        {
            throw new ImportException(L.T("Die Farbkarte dieses Vergleichs lässt sich nicht lesen."), ex);
        }

        sink.SetOrigin(map.Origin);

        // The entry's own bounds are used only when both are present, and then as magnitudes:
        // Lower -0.2 and Upper 0.3 give 0.3 above and 0.2 below. Otherwise both sides take the
        // project default, or 0 when it has none.
        var result = new ImportInfo
        {
            Format = "Control X CXProj",
            VertexDeviations = map.Deviations,
            VertexOnOtherSide = map.OtherSide,
            DeviationTolerance = entry.Lower is not null && entry.Upper is not null
                ? Math.Abs(entry.Upper.Value) : info.DefaultTolerance ?? 0,
            DeviationToleranceBelow = entry.Lower is not null && entry.Upper is not null
                ? Math.Abs(entry.Lower.Value) : info.DefaultTolerance ?? 0,
            DeviationRange = info.DefaultRange ?? default,
        };
        result.Notes.Add(L.F("Farbkarte aus Control X: Abweichung der Messdaten an jedem Punkt der Referenz, Result Set „{0}“.", entry.Section));
        result.Notes.Add(L.T("Koordinaten wie gespeichert, ohne die Ausrichtung aus dem Projekt."));

        // Normals come with the colour map here, whereas the mesh path computes its own.
        MeshTools.Emit(sink, map.Positions, map.VertexCount, map.Indices, map.Indices.Length, map.Normals,
            null, -1, result.VertexMaps, null, -1);
        sink.ReportProgress(1);
        return result;
    }

    private static ImportInfo Emit(CxMesh mesh, CxMeshKind kind, bool legacy, IImportSink sink)
    {
        sink.SetOrigin(mesh.Origin);
        var result = new ImportInfo { Format = "Control X CXProj" };
        result.Notes.Add(kind == CxMeshKind.Cad ? L.T("Aus dem CAD-Modell tesselliert (Referenz).") : L.T("Scandaten (Messdaten)."));
        if (mesh.DoublePrecision) result.Notes.Add(L.T("Punkte in doppelter Genauigkeit gespeichert."));
        if (legacy) result.Notes.Add(L.T("Altes Format"));
        result.Notes.Add(L.T("Koordinaten wie gespeichert, ohne die Ausrichtung aus dem Projekt."));

        // Smooth normals are derived from the positions and triangle indices before emitting.
        var normals = MeshTools.SmoothNormals(mesh.Positions, mesh.VertexCount, mesh.Indices, mesh.Indices.Length);
        MeshTools.Emit(sink, mesh.Positions, mesh.VertexCount, mesh.Indices, mesh.Indices.Length, normals,
            null, -1, result.VertexMaps, null, -1);
        sink.ReportProgress(1);
        return result;
    }
}
