/*
 * Reads a DWG or DXF drawing with ACadSharp, turns its model-space content into per-layer line
 * segments and triangles scaled to millimetres, and hands them to the import sink. Import drives
 * the steps in order: read the file, let DrawingCollector build the layer geometry, Emit it, then
 * fill ImportInfo with one part per layer, hidden layers, statistics and notes. Emit must run
 * after the collector, because it sets the sink's origin from the collected coordinates and
 * subtracts that origin from every vertex.
 */
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import.Dwg;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>DWG und DXF: Linien und Flächen der Zeichnung.
/// Jeder Layer ist ein Teil. Was sich nicht darstellen lässt, nennt die
/// Übersicht mit Anzahl statt es stillschweigend wegzulassen.</summary>
public sealed class DwgImporter : IImporter
{
    public IReadOnlyList<string> Extensions { get; } = [".dwg", ".dxf"];
    public string Description => "AutoCAD (DWG, DXF)";

    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        sink.ReportStatus(L.T("Zeichnung lesen …"));
        // Only the ".dwg" extension, in any letter case, picks the DWG reader; every other
        // extension goes to the DXF reader.
        var dwg = Path.GetExtension(path).Equals(".dwg", StringComparison.OrdinalIgnoreCase);

        var messages = new List<string>();
        ACadSharp.CadDocument document;
        try
        {
            document = dwg
                ? ACadSharp.IO.DwgReader.Read(path, (_, e) =>
                {
                    // Warnings and info notifications are dropped; only error texts are collected,
                    // and only the count and the first one reach the notes.
                    if (e.NotificationType == ACadSharp.IO.NotificationType.Error)
                        lock (messages) messages.Add(e.Message);
                })
                : ACadSharp.IO.DxfReader.Read(path, (_, e) =>
                {
                    if (e.NotificationType == ACadSharp.IO.NotificationType.Error)
                        lock (messages) messages.Add(e.Message);
                });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unwrapped; any other read failure becomes an
            // ImportException that carries the reader's message.
            throw new ImportException(L.F("Die Zeichnung ist nicht lesbar: {0}", ex.Message), ex);
        }
        // The read call is given no cancellation token, so a cancel request is only noticed once
        // the whole file is read.
        sink.Cancellation.ThrowIfCancellationRequested();
        sink.ReportProgress(0.4);

        double scale = UnitToMillimeter(document.Header.InsUnits, out bool unitKnown);
        // The value is at least 1, so the progress division below never divides by zero, even for
        // an empty drawing.
        long total = Math.Max(1, document.Entities.Count());
        // Collector progress fills the range from 0.4 to 0.8 against four times the entity count,
        // capped at 1. With 500 entities, n = 1000 gives 0.4 + 0.4 × 0.5 = 0.6.
        var collector = new DrawingCollector(document, sink.Cancellation)
        {
            Progress = n => sink.ReportProgress(0.4 + 0.4 * Math.Min(1, n / (double)(total * 4)))
        };
        sink.ReportStatus(L.T("Zeichnung aufbauen …"));
        // The same factor is used on all three axes, so every coordinate the collector produces is
        // already in millimetres.
        collector.Run(Affine.Scale(scale, scale, scale));
        var layers = collector.Layers;
        if (layers.Count == 0)
            throw new ImportException(L.T("Die Zeichnung enthält im Modellbereich nichts, was sich darstellen lässt."));

        // The format reads, for example, "DWG (AutoCAD 2018)"; versions without a name fall back
        // to the enum name.
        var info = new ImportInfo
        {
            Format = (dwg ? "DWG" : "DXF") + " (" + VersionName(document.Header.Version) + ")",
            PartsAreLayers = true
        };
        Emit(sink, layers);
        sink.ReportProgress(0.95);

        // Ausgeschaltete und gefrorene Layer sowie Layer mit negativem
        // Farbindex beginnen ausgeblendet.
        for (int i = 0; i < layers.Count; i++)
        {
            info.Parts.Add(layers[i].Name);
            info.PartStats.Add(Stat(i, layers[i]));
            // Layers are matched by name, and a collected layer with no table entry always starts
            // visible.
            if (document.Layers.TryGetValue(layers[i].Name, out var layer)
                && (!layer.IsOn || layer.Flags.HasFlag(ACadSharp.Tables.LayerFlags.Frozen) || layer.Color.Index < 0))
                info.HiddenParts.Add(i);
        }
        info.Notes.Add(L.F("{0:N0} Layer, {1:N0} Linienstücke, {2:N0} Dreiecke",
            layers.Count, layers.Sum(l => (long)l.LineColors.Count), layers.Sum(l => (long)l.TriangleColors.Count)));
        if (info.HiddenParts.Count > 0)
            info.Notes.Add(L.F("{0:N0} Layer sind in der Datei aus oder gefroren und beginnen ausgeblendet.",
                info.HiddenParts.Count));
        // A known unit of millimetres has scale 1 and gets no note.
        if (!unitKnown)
            info.Notes.Add(L.T("Die Zeichnung nennt keine Einheit, gelesen als Millimeter."));
        else if (scale != 1.0)
            info.Notes.Add(L.F("Einheit der Zeichnung: {0}, in Millimeter umgerechnet.", document.Header.InsUnits));
        // Skipped entity types are listed with the most frequent first.
        foreach (var (name, count) in collector.Skipped.OrderByDescending(s => s.Value))
            info.Notes.Add(L.F("Nicht dargestellt: {0:N0} × {1}", count, name));
        if (messages.Count > 0)
            info.Notes.Add(L.F("{0:N0} Fehler beim Lesen, erster: {1}", messages.Count, messages[0]));

        sink.ReportProgress(1.0);
        return info;
    }

    /// <summary>
    /// Computes only the bounding box size of the layer's line and triangle vertices; the other
    /// numbers are left at zero.
    /// </summary>
    private static PartStat Stat(int index, LayerGeometry layer)
    {
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        // Reads the list as x, y, z triples and ignores a trailing incomplete triple.
        void Include(List<double> v)
        {
            for (int i = 0; i + 2 < v.Count; i += 3)
            {
                minX = Math.Min(minX, v[i]); maxX = Math.Max(maxX, v[i]);
                minY = Math.Min(minY, v[i + 1]); maxY = Math.Max(maxY, v[i + 1]);
                minZ = Math.Min(minZ, v[i + 2]); maxZ = Math.Max(maxZ, v[i + 2]);
            }
        }
        Include(layer.Lines);
        Include(layer.Triangles);
        // Drawing-Layer können gemischt sein; die Flächenangabe bleibt
        // darum leer.
        return new PartStat(index, layer.Entities, 0, 0, 0,
            maxX - minX, maxY - minY, maxZ - minZ, 0, 0);
    }

    /// <summary>Linien gehen in Stücken als Kanten hinaus, je Layer ein Bereich;
    /// Dreiecke gehen je Layer als Netz hinaus, ihre Farbe auf allen drei Ecken.
    /// Dreiecke ohne Farbe werden grau.</summary>
    private static void Emit(IImportSink sink, List<LayerGeometry> layers)
    {
        // The origin is taken from the first vertex of the first layer that has lines, or else
        // triangles. Coordinates are later stored as floats relative to it, and subtracting in
        // double before the cast keeps precision for drawings far from zero.
        var origin0 = layers.Select(l => l.Lines.Count > 0 ? l.Lines : l.Triangles).First(v => v.Count > 0);
        sink.SetOrigin(MeshTools.ChooseOrigin(new Vec3d(origin0[0], origin0[1], origin0[2])));
        var origin = sink.Origin;

        // One record is one segment with one colour, so a chunk holds at most 262,144 segments.
        const int ChunkRecords = 262_144;
        var segments = new List<float>();
        var colors = new List<uint>();
        var ranges = new List<EdgeRange>();
        // Does nothing when no records are pending, so the final call adds no empty chunk.
        void Flush()
        {
            if (colors.Count == 0) return;
            sink.AddEdges(new EdgeChunk { Segments = segments.ToArray(), Colors = colors.ToArray(),
                Ranges = ranges.ToArray(), Drawing = true });
            segments.Clear(); colors.Clear(); ranges.Clear();
        }
        for (int layer = 0; layer < layers.Count; layer++)
        {
            var g = layers[layer];
            int total = g.LineColors.Count;
            int done = 0;
            while (done < total)
            {
                if (colors.Count >= ChunkRecords) Flush();
                // A layer can be split across chunks. If 262,000 records are pending and the layer
                // has 1,000 segments, 144 go in with range (layer, 262000, 144); after a flush,
                // the other 856 start a new chunk at (layer, 0, 856).
                int take = Math.Min(total - done, ChunkRecords - colors.Count);
                ranges.Add(new EdgeRange(layer, colors.Count, take));
                for (int j = done; j < done + take; j++)
                {
                    // Each segment takes six doubles, start then end point, so segment j starts at
                    // index j × 6.
                    int b = j * 6;
                    segments.Add((float)(g.Lines[b] - origin.X));
                    segments.Add((float)(g.Lines[b + 1] - origin.Y));
                    segments.Add((float)(g.Lines[b + 2] - origin.Z));
                    segments.Add((float)(g.Lines[b + 3] - origin.X));
                    segments.Add((float)(g.Lines[b + 4] - origin.Y));
                    segments.Add((float)(g.Lines[b + 5] - origin.Z));
                    colors.Add(g.LineColors[j]);
                }
                done += take;
            }
        }
        Flush();
        for (int layer = 0; layer < layers.Count; layer++)
        {
            var g = layers[layer];
            int tris = g.TriangleColors.Count;
            if (tris == 0) continue;
            // The triangles are not indexed. Every corner gets its own vertex, and the index list
            // is simply 0, 1, 2, and so on.
            var pos = new float[tris * 9];
            var col = new uint[tris * 3];
            var idx = new uint[tris * 3];
            for (int c = 0; c < tris * 3; c++)
            {
                pos[c * 3] = (float)(g.Triangles[c * 3] - origin.X);
                pos[c * 3 + 1] = (float)(g.Triangles[c * 3 + 1] - origin.Y);
                pos[c * 3 + 2] = (float)(g.Triangles[c * 3 + 2] - origin.Z);
                // There is one colour per triangle, found at corner index / 3 and repeated on all
                // three corners; 0 means no colour.
                uint t = g.TriangleColors[c / 3];
                col[c] = t == 0 ? DefaultFaceColor : t;   // ohne Farbe: grau
                idx[c] = (uint)c;
            }
            MeshTools.Emit(sink, pos, tris * 3, idx, idx.Length, null, col, layer, null, null, -1);
        }
    }

    private static readonly uint DefaultFaceColor = Rgba.Pack(190, 190, 190, 255);

    internal static double UnitToMillimeter(ACadSharp.Types.Units.UnitsType units, out bool known)
    {
        known = true;
        // The unit is matched by its enum name. A factor multiplies into millimetres: in a drawing
        // in feet, 10 units become 3,048 mm.
        switch (units.ToString())
        {
            case "Millimeters": return 1;
            case "Centimeters": return 10;
            case "Decimeters": return 100;
            case "Meters": return 1_000;
            case "Kilometers": return 1_000_000;
            case "Inches": return 25.4;
            case "Feet": return 304.8;
            case "Yards": return 914.4;
            case "Miles": return 1_609_344;
            case "Microns": return 0.001;
            case "Microinches": return 0.0000254;
            case "Mils": return 0.0254;
            // An unrecognised or absent unit is read as millimetres and marked unknown, so Import
            // adds a note about it.
            default: known = false; return 1;
        }
    }

    /// <summary>
    /// Maps the file version codes to release names; any other version shows its enum name.
    /// </summary>
    private static string VersionName(ACadSharp.ACadVersion version) => version switch
    {
        ACadSharp.ACadVersion.AC1009 => "R12",
        ACadSharp.ACadVersion.AC1012 => "R13",
        ACadSharp.ACadVersion.AC1014 => "R14",
        ACadSharp.ACadVersion.AC1015 => "AutoCAD 2000",
        ACadSharp.ACadVersion.AC1018 => "AutoCAD 2004",
        ACadSharp.ACadVersion.AC1021 => "AutoCAD 2007",
        ACadSharp.ACadVersion.AC1024 => "AutoCAD 2010",
        ACadSharp.ACadVersion.AC1027 => "AutoCAD 2013",
        ACadSharp.ACadVersion.AC1032 => "AutoCAD 2018",
        _ => version.ToString()
    };
}
