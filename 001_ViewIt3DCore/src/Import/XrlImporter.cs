/*
 * Imports a Design X project as either one scan mesh or its CAD model, chosen by options.SubItem.
 * CadSubItem leads to ImportCad, which reads the whole project through XrlFile and passes the
 * Parasolid partitions to StepImporter. Any other value indexes the mesh list from CxLegacyFile
 * after a signature check. The chosen payload is read straight from its offset, decoded, given
 * smoothed normals and emitted to the sink. Invalid-data and end-of-stream failures become
 * ImportException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Import.Xrl;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Design-X-Projekt (.xrl). Die Netze stecken in denselben Chunks wie .cx2,
/// die CAD-Teile in Parasolid-Paketen.
/// </summary>
public sealed class XrlImporter : IImporter
{
    /// <summary>Unterbereich der Datei, hinter dem das gesamte CAD-Modell steckt.</summary>
    public const int CadSubItem = 100_000;

    public string Description => L.T("Design-X-Projekt");
    public IReadOnlyList<string> Extensions { get; } = new[] { ".xrl" };

    public static bool HasSignature(System.ReadOnlySpan<byte> start) => XrlFile.HasSignature(start);

    /// <summary>Netze aus einer Projektdatei.</summary>
    public static IReadOnlyList<CxMeshEntry> ListMeshes(string path)
    {
        // The overload taking a path opens and disposes its own stream.
        using var file = Open(path);
        return ListMeshes(file);
    }

    private static IReadOnlyList<CxMeshEntry> ListMeshes(FileStream file)
    {
        // The signature is checked on the first 200 bytes, and the stream is left at position 200
        // when handed to CxLegacyFile.
        var start = new byte[200];
        if (file.Length < start.Length) throw new System.IO.InvalidDataException("Datei zu kurz.");
        file.ReadExactly(start);
        if (!HasSignature(start)) throw new System.IO.InvalidDataException("Keine XRL-Signatur.");
        return CxLegacyFile.ListMeshes(file);
    }

    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        sink.ReportStatus(L.T("Lese Design-X-Projekt …"));
        // A SubItem equal to CadSubItem selects the CAD model rather than mesh index 100000.
        if (options.SubItem == CadSubItem) return ImportCad(path, sink);
        CxMesh decoded;
        string note;
        try
        {
            using var file = Open(path);
            var start = new byte[(int)System.Math.Min(file.Length, 4096)];
            file.ReadExactly(start);
            // The version note comes from at most the first 4096 bytes; the position is reset
            // because ListMeshes reads the signature from offset 0.
            note = XrlFile.FindVersion(start);
            file.Position = 0;
            var entries = ListMeshes(file);
            if (entries.Count == 0)
                throw new ImportException(L.T("Dieses Design-X-Projekt enthält keine Netze."));
            // A missing SubItem means the first mesh.
            int index = options.SubItem.GetValueOrDefault();
            if (index < 0 || index >= entries.Count)
                throw new ImportException(L.T("Dieses Netz gibt es im Design-X-Projekt nicht mehr."));
            var chunk = entries[index].Chunk;
            // A byte array cannot exceed Array.MaxLength, so larger payloads are rejected before
            // allocating.
            if (chunk.PayloadLength > System.Array.MaxLength)
                throw new System.IO.InvalidDataException("Netz größer als 2 GB.");
            // Progress reaches 0.05 before and 0.40 after reading the payload; the decoders report
            // further progress through the same callback.
            sink.ReportProgress(0.05);
            var payload = new byte[chunk.PayloadLength];
            file.Position = chunk.PayloadOffset;
            file.ReadExactly(payload);
            sink.ReportProgress(0.40);
            // Meshes written as rfz runs have their own decoder, as in CxProject.ReadMesh.
            decoded = entries[index].Rfz
                ? CxLegacyFile.DecodeRfz(entries[index], payload, sink.ReportProgress, sink.Cancellation)
                : CxProject.Decode(entries[index].Name, payload, sink.ReportProgress, sink.Cancellation);
        }
        catch (System.Exception ex) when (ex is System.IO.InvalidDataException or System.IO.EndOfStreamException)
        {
            throw new ImportException(L.T("Das ist keine lesbare Projektdatei von Design X (XRL)."), ex);
        }
        sink.SetOrigin(decoded.Origin);
        var info = new ImportInfo { Format = "Design X XRL" };
        info.Notes.Add(L.T("Scandaten (Messdaten)."));
        if (note.Length > 0) info.Notes.Add(note);
        if (decoded.DoublePrecision) info.Notes.Add(L.T("Punkte in doppelter Genauigkeit gespeichert."));
        // Normals are computed from the decoded positions and the full index list.
        var n = MeshTools.SmoothNormals(decoded.Positions, decoded.VertexCount,
            decoded.Indices, decoded.Indices.Length);
        MeshTools.Emit(sink, decoded.Positions, decoded.VertexCount, decoded.Indices,
            decoded.Indices.Length, n, null, -1, info.VertexMaps, null, -1);
        sink.ReportProgress(1);
        return info;
    }

    /// <summary>
    /// Reads the whole project, then hands every CAD partition to the Parasolid importer in one
    /// call. The body count and version go into the first note, with "Design X" used when no
    /// version was found.
    /// </summary>
    private static ImportInfo ImportCad(string path, IImportSink sink)
    {
        XrlContent content;
        try { content = XrlFile.Read(path, sink.Cancellation); }
        catch (System.Exception ex) when (ex is System.IO.InvalidDataException or System.IO.EndOfStreamException)
        {
            throw new ImportException(L.T("Das ist keine lesbare Projektdatei von Design X (XRL)."), ex);
        }
        if (content.Cad.Count == 0)
            throw new ImportException(L.T("Dieses Design-X-Projekt enthält kein CAD-Modell."));
        var info = StepImporter.ImportParasolid(
            content.Cad.Select(c => c.Partition).ToList(), sink, out var bodies);
        info.Notes.Insert(0, L.F("CAD-Modell aus {0}: {1:N0} Körper.",
            content.Version.Length > 0 ? content.Version : "Design X", bodies));
        return info;
    }

    /// <summary>
    /// Read-only with read sharing, a 64 KiB buffer and a random-access hint, since mesh reads jump
    /// to chunk offsets.
    /// </summary>
    private static FileStream Open(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.RandomAccess);
}
