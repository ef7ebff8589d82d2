using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using ViewIt3D.Core.Geometry;
using Lf = ViewIt3D.Core.Localization.L;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// Planen, womit eine Teilefläche gescannt wird. Beantwortet drei Fragen: wie groß das Netz je
/// Auflösung würde, welche Zieldurchmesser auf der sichtbaren Fläche unterkommen, und wo die Ziele sitzen.
/// </summary>
public static class ScanPlanning
{
    /// <summary>Bytes pro STL-Dreieck: Normale und drei Ecken als 32-Bit-Gleitkomma plus zwei
    /// Attributbytes.</summary>
    private const double StlBytesPerTriangle = 50.0;

    public static PlanningResult Plan(FaceMesh mesh, FaceSeen[] seen, IReadOnlyList<string> partNames,
        IReadOnlyList<int> partDefinitions, PlanningConfig config,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        // Nur was zu sehen ist, zählt; verdeckte Flächen bleiben außen vor.
        var faces = mesh.Faces;
        double visibleArea = 0;
        for (int f = 0; f < faces.Length; f++)
            if (seen[f] != FaceSeen.None) visibleArea += faces[f].Area;

        // Netzgröße je Auflösung: Punkte, etwa doppelt so viele Dreiecke, und die STL-Größe in MB.
        var mesh_ = config.MeshResolutions.Select(r => {
            // Points are the visible area divided by r², and triangles are about twice that. STL
            // size is 84 bytes of header and count plus 50 per triangle. For example, area
            // 1,000,000 with r = 0.5 gives 4,000,000 points, 8,000,000 triangles and 400.0 MB.
            double pixels = 2 * visibleArea / (r * r);
            return new MeshRow(r, (long)(visibleArea / (r * r)), (long)pixels,
                Math.Round((84 + StlBytesPerTriangle * pixels) / 1e6, 1));
        }).ToList();

        var (resolutionClasses, fine) = ResolutionTables(mesh, seen, partNames, partDefinitions, config);

        double selectedDiameter = config.TargetDiameter;
        double spacing = config.SpacingFor(selectedDiameter);

        // Alle Durchmesser, die der Auftrag nennt — der gewählte sowieso.
        var diameters = config.SpacingPresets.Keys.Append(selectedDiameter).Distinct().Order().ToList();

        // Flächen-Gewichtung: große Flächen bekommen proportional viele Kandidaten.
        var areas = new List<double>();
        var triangles = new List<int>();
        var faceOfEntry = new List<int>();
        double sum = 0;
        for (int f = 0; f < faces.Length; f++)
        {
            if (seen[f] == FaceSeen.None) continue;
            for (int t = faces[f].FirstTriangle; t < faces[f].FirstTriangle + faces[f].TriangleCount; t++)
            {
                var (a, b, c) = mesh.Triangle(t);
                double area = Vector3.Cross(b - a, c - a).Length() / 2;
                // Skipping zero-area triangles means they are never drawn, and the normal below
                // never normalizes a zero vector.
                if (area <= 0) continue;
                sum += area;
                triangles.Add(t); faceOfEntry.Add(f); areas.Add(sum);
            }
        }
        // With no usable triangle there is nothing to sample and count would be zero. Only the
        // selected row reports 0 placed targets.
        if (triangles.Count == 0)
            return new PlanningResult(visibleArea / 1e6,
                diameters.Select(d => new TargetRow(d, d + 2 * config.Ring, config.SpacingFor(d),
                    0, 0, d == selectedDiameter ? 0 : null, d == selectedDiameter)).ToList(),
                mesh_, Array.Empty<PlacedTarget>(), 0, 0, 0, resolutionClasses, fine, config);

        var radius = EffectiveRadius(mesh, seen, config);
        progress?.Report(0.1);

        // Anzahl der Kandidaten aus sichtbarer Fläche und Zielabstand, nach unten und oben begrenzt.
        int count = (int)Math.Clamp(config.CandidatesPerCell * visibleArea / (spacing * spacing),
            config.MinCandidates, config.MaxCandidates);
        var rng = new Random(config.Seed);

        // Flächen-gewichtete Kandidaten, zufällig über das Dreieck verteilt. Die Normale kommt mit.
        var points = new Vector3[count];
        var normals = new Vector3[count];
        var faceOfPoint = new int[count];
        for (int k = 0; k < count; k++)
        {
            // Dreieck nach Fläche wählen (binäre Suche im kumulierten Array).
            int e = areas.BinarySearch(rng.NextDouble() * sum);
            if (e < 0) e = ~e;
            // This keeps the index in range if the draw falls past the last running sum.
            e = Math.Min(e, triangles.Count - 1);
            var (a, b, c) = mesh.Triangle(triangles[e]);
            // The square root makes the points uniform over the triangle's area. Without it they
            // would crowd towards corner a.
            float u = MathF.Sqrt(rng.NextSingle()), v = rng.NextSingle();
            points[k] = a * (1 - u) + b * (u * (1 - v)) + c * (u * v);
            normals[k] = Vector3.Normalize(Vector3.Cross(b - a, c - a));
            faceOfPoint[k] = faceOfEntry[e];
        }
        cancel.ThrowIfCancellationRequested();
        progress?.Report(0.2);

        // Kleinster Randabstand, den irgendein Durchmesser verlangt: Liegt ein Kandidat näher am Rand,
        // taugt er für keinen, und die Suche nach dem genauen Abstand darf abbrechen.
        double enough = diameters.Min(d => (d + 2 * config.Ring) / 2);
        var edge = EdgeDistances(mesh, points, faceOfPoint, enough, progress, cancel);

        var rows = new List<TargetRow>();
        bool[]? selectedOk = null;
        double extra = selectedDiameter + 2 * config.Ring;
        foreach (var d in diameters)
        {
            double dExtra = d + 2 * config.Ring;
            var ok = new bool[count];
            int good = 0;
            for (int k = 0; k < count; k++)
                if (edge[k] >= dExtra / 2 && radius[faceOfPoint[k]] >= config.MinRadiusFactor * dExtra)
                { ok[k] = true; good++; }
            double st = config.SpacingFor(d);
            // The share of usable candidates estimates the usable area. For example, 300 of 400 on
            // 10,000 gives 7,500, and with spacing 10 that is 75 targets.
            double area = visibleArea * good / count;
            rows.Add(new TargetRow(d, dExtra, st, area / 1e6, (int)Math.Round(area / (st * st)),
                null, d == selectedDiameter));
            if (d == selectedDiameter) selectedOk = ok;
        }

        // Anteil der Kandidaten, die für den gewählten Zieldurchmesser zu nah am Rand oder auf zu
        // enger Krümmung liegen.
        int cornerHit = 0, rimHit = 0;
        for (int k = 0; k < count; k++)
        {
            // Edge failures are counted first, so each candidate counts at most once and the two
            // fractions sum to no more than 1.
            if (edge[k] < extra / 2) cornerHit++;
            else if (radius[faceOfPoint[k]] < config.MinRadiusFactor * extra) rimHit++;
        }

        // The selected diameter is always in diameters, so selectedOk is set by now.
        var order = Enumerable.Range(0, count).Where(i => selectedOk![i]).ToArray();
        // Place keeps the first candidate of each close group, so this order decides the winners.
        // The seeded generator makes the result repeat for the same Seed and input.
        rng.Shuffle(order);
        var placed = new List<PlacedTarget>();
        foreach (var k in Place(points, order, config.PlacementFactor * spacing))
            placed.Add(new PlacedTarget(points[k], normals[k], faceOfPoint[k], seen[faceOfPoint[k]]));
        // Diameters are distinct, so at most one row is marked Selected.
        int idx = rows.FindIndex(r => r.Selected);
        if (idx >= 0) rows[idx] = rows[idx] with { Placed = placed.Count };
        progress?.Report(1);
        return new PlanningResult(visibleArea / 1e6, rows, mesh_, placed,
            (double)cornerHit / count, (double)rimHit / count, count, resolutionClasses, fine, config);
    }

    /// <summary>Sichtbare Fläche und kleinstes Loch je Teil, daraus zwei Tabellen: die Teile je nötiger
    /// Auflösung, und die Teile, die feiner verlangen als die gewählte Scanauflösung — je Teildefinition
    /// eine Zeile, geordnet nach dem kleinsten Loch und dem Namen.</summary>
    private static (List<ResolutionClass> Classes, List<FinePart> Fine) ResolutionTables(FaceMesh mesh, FaceSeen[] seen,
        IReadOnlyList<string> names, IReadOnlyList<int> definitions, PlanningConfig config)
    {
        // Je Teil: sichtbare Fläche und kleinstes Loch (0 = keins).
        var parts = new Dictionary<int, (double Area, double Hole)>();
        foreach (var f in Enumerable.Range(0, mesh.Faces.Length))
        {
            if (seen[f] == FaceSeen.None) continue;
            var face = mesh.Faces[f];
            parts.TryGetValue(face.Part, out var p);
            // 0 means no hole, so it never replaces a real one. The smallest nonzero hole wins.
            double hole = face.Hole > 0 && (p.Hole == 0 || face.Hole < p.Hole) ? face.Hole : p.Hole;
            parts[face.Part] = (p.Area + face.Area, hole);
        }
        // A part with no entry in the definition list counts under its own index.
        double Definition(int part) => part >= 0 && part < definitions.Count ? definitions[part] : part;
        double? Requirement(KeyValuePair<int, (double Area, double Hole)> p) =>
            config.RequiredResolution(p.Value.Hole > 0 ? p.Value.Hole : null);

        // Parts with no requirement sort last, and the others sort by ascending resolution.
        var classes = parts.GroupBy(Requirement)
            .OrderBy(g => g.Key is null).ThenBy(g => g.Key ?? 0)
            .Select(g => new ResolutionClass(g.Key,
                g.Select(p => Definition(p.Key)).Distinct().Count(),
                g.Count(), g.Sum(p => p.Value.Area) / 1e6))
            .ToList();

        // Teile unter der gewählten Abstufung, je Definition eine Zeile
        var fine = parts.Where(p => p.Value.Hole > 0
                     && config.RequiredResolution(p.Value.Hole) is { } r && r < config.ScanResolution)
            .GroupBy(p => Definition(p.Key))
            .Select(g =>
            {
                int part = g.First().Key;
                // Every part here passed the filter, so the smallest hole also has a requirement
                // and the Value below is present.
                double hole = g.Min(p => p.Value.Hole);
                return new FinePart(part >= 0 && part < names.Count ? names[part] : Lf.F("Teil {0}", part + 1),
                    g.Count(), hole, config.RequiredResolution(hole)!.Value,
                    g.Sum(p => p.Value.Area) / 1e6);
            })
            .OrderBy(p => p.MinHole).ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .ToList();
        return (classes, fine);
    }

    /// <summary>Krümmungsradius je sichtbarer Fläche: eben ist unendlich, sonst der Radius der Fläche,
    /// und 0, wo er unbekannt ist und die Dreiecksnormalen weiter streuen als erlaubt.</summary>
    private static double[] EffectiveRadius(FaceMesh mesh, FaceSeen[] seen, PlanningConfig config)
    {
        var result = new double[mesh.Faces.Length];
        // This is the cosine of the allowed spread. For example, 10° gives about 0.985, and a
        // triangle whose dot product falls below it makes the face count as curved.
        double limit = Math.Cos(config.MaxNormalSpreadDegrees * Math.PI / 180);
        // Each iteration writes only its own slot, so no locking is needed.
        Parallel.For(0, mesh.Faces.Length, f =>
        {
            var face = mesh.Faces[f];
            // Unseen faces, degenerate faces and faces whose normals spread too far keep radius 0.
            // That fails every positive MinRadiusFactor check.
            if (seen[f] == FaceSeen.None) return;
            if (face.Kind == (int)FaceKind.Plane) { result[f] = double.PositiveInfinity; return; }
            if (face.Radius > 0) { result[f] = face.Radius; return; }
            // Flächengewichtete Normale der Fläche; weicht keine Dreiecksnormale weiter davon ab als
            // erlaubt, gilt die Fläche als eben.
            var normal = Vector3.Zero;
            for (int t = face.FirstTriangle; t < face.FirstTriangle + face.TriangleCount; t++)
            {
                var (a, b, c) = mesh.Triangle(t);
                normal += Vector3.Cross(b - a, c - a);
            }
            if (normal.LengthSquared() <= 0) return;
            normal = Vector3.Normalize(normal);
            for (int t = face.FirstTriangle; t < face.FirstTriangle + face.TriangleCount; t++)
            {
                var (a, b, c) = mesh.Triangle(t);
                var tn = Vector3.Cross(b - a, c - a);
                if (tn.LengthSquared() > 0 && Vector3.Dot(Vector3.Normalize(tn), normal) < limit) return;
            }
            result[f] = double.PositiveInfinity;
        });
        return result;
    }

    /// <summary>Abstand jedes Kandidaten zur nächsten Randkante seiner Fläche. Liegt er schon unter
    /// <paramref name="enough"/>, endet die Suche früh.</summary>
    private static double[] EdgeDistances(FaceMesh mesh, Vector3[] points, int[] pointFace,
        double enough, IProgress<double>? progress, CancellationToken cancel)
    {
        var distance = new double[points.Length];
        var byFace = new Dictionary<int, List<int>>();
        for (int k = 0; k < points.Length; k++)
        {
            // Grouping by face means boundary edges are built once per face, not once per
            // candidate.
            if (!byFace.TryGetValue(pointFace[k], out var list)) byFace[pointFace[k]] = list = new();
            list.Add(k);
        }
        var groups = byFace.ToList();
        int done = 0;
        Parallel.ForEach(groups, new ParallelOptions { CancellationToken = cancel }, group =>
        {
            var face = mesh.Faces[group.Key];
            // Randkanten = Kanten, die nur zu einem Dreieck der Fläche gehören
            var multiplicity = new Dictionary<(uint, uint), int>();
            for (int t = face.FirstTriangle; t < face.FirstTriangle + face.TriangleCount; t++)
                for (int s = 0; s < 3; s++)
                {
                    uint i = mesh.Indices[t * 3 + s], j = mesh.Indices[t * 3 + (s + 1) % 3];
                    // Ordering the pair makes both directions of an edge hit the same key.
                    var key = i < j ? (i, j) : (j, i);
                    multiplicity[key] = multiplicity.GetValueOrDefault(key) + 1;
                }
            var edges = new List<(Vector3 A, Vector3 D, float Inv)>();
            foreach (var (key, uses) in multiplicity)
                if (uses == 1)
                {
                    var a = mesh.Vertex(key.Item1);
                    var b = mesh.Vertex(key.Item2);
                    // The third value is the squared edge length, floored so zero-length edges
                    // don't divide by zero.
                    edges.Add((a, b - a, MathF.Max((b - a).LengthSquared(), 1e-12f)));
                }
            // A face without boundary edges has no edge to be near.
            if (edges.Count == 0)
            {
                foreach (int k in group.Value) distance[k] = double.PositiveInfinity;
                return;
            }
            float threshold = (float)(enough * enough);
            foreach (int k in group.Value)
            {
                var p = points[k];
                var best = float.MaxValue;
                foreach (var (a, d, inv) in edges)
                {
                    var ap = p - a;
                    // Clamping to 0..1 measures to the segment, not to the infinite line.
                    var s = Math.Clamp(Vector3.Dot(ap, d) / inv, 0, 1);
                    var diff = ap - d * s;
                    var squared = diff.LengthSquared();
                    if (squared < best)
                    {
                        best = squared;
                        // Below the threshold the candidate already fails every diameter, so the
                        // search stops.
                        if (best < threshold) break;
                    }
                }
                distance[k] = Math.Sqrt(best);
            }
            int n = Interlocked.Increment(ref done);
            // Progress is reported every 256 faces and spans 0.2 to 0.9.
            if (n % 256 == 0) progress?.Report(0.2 + 0.7 * n / groups.Count);
        });
        return distance;
    }

    /// <summary>Wählt die Kandidaten in der gegebenen Reihenfolge, jeden nur mit Mindestabstand zu allen
    /// schon gewählten. Die Zellen des Suchgitters sind so groß wie der Mindestabstand.</summary>
    private static List<int> Place(Vector3[] points, int[] order, double minDistance)
    {
        var keep = new List<int>();
        var cells = new Dictionary<(int, int, int), List<int>>();
        double minSq = minDistance * minDistance;
        (int, int, int) Cell(Vector3 p) => ((int)Math.Floor(p.X / minDistance),
            (int)Math.Floor(p.Y / minDistance), (int)Math.Floor(p.Z / minDistance));
        foreach (int k in order)
        {
            var (cx, cy, cz) = Cell(points[k]);
            bool free = true;
            for (int dx = -1; dx <= 1 && free; dx++)
                for (int dy = -1; dy <= 1 && free; dy++)
                    for (int dz = -1; dz <= 1 && free; dz++)
                        if (cells.TryGetValue((cx + dx, cy + dy, cz + dz), out var list))
                            foreach (int o in list)
                                if (Vector3.DistanceSquared(points[o], points[k]) < minSq) { free = false; break; }
            if (!free) continue;
            if (!cells.TryGetValue((cx, cy, cz), out var here)) cells[(cx, cy, cz)] = here = new();
            here.Add(k);
            keep.Add(k);
        }
        return keep;
    }

    public static string SeenText(FaceSeen seen)
    {
        var parts = new List<string>();
        if (seen.HasFlag(FaceSeen.Top)) parts.Add(Lf.T("Planung::oben"));
        if (seen.HasFlag(FaceSeen.Side)) parts.Add(Lf.T("Planung::rundherum"));
        if (seen.HasFlag(FaceSeen.Inside)) parts.Add(Lf.T("Planung::innen"));
        return string.Join(", ", parts);
    }

    /// <summary>Zielliste als CSV (Semikolon zwischen den Spalten, Zahlen in der Sprache des Benutzers) und
    /// als X Y Z NX NY NZ mit Punkt. Koordinaten im Koordinatensystem der Datei.</summary>
    public static void WriteTargets(string csvPath, string xyzPath, PlanningResult result,
        FaceMesh mesh, IReadOnlyList<string> partNames, Vec3d origin)
    {
        var culture = CultureInfo.CurrentCulture;
        var csv = new StringBuilder(Lf.T("Nr;X;Y;Z;NX;NY;NZ;Zu sehen von;Teil") + "\r\n");
        var xyz = new StringBuilder();
        var invariant = CultureInfo.InvariantCulture;
        int number = 0;
        foreach (var t in result.Placed)
        {
            // Positions are stored relative to origin, and adding it back gives file coordinates.
            double x = t.Position.X + origin.X, y = t.Position.Y + origin.Y, z = t.Position.Z + origin.Z;
            int part = mesh.Faces[t.Face].Part;
            // Semicolons in names would split CSV columns.
            string name = part >= 0 && part < partNames.Count ? partNames[part].Replace(';', ',') : "";
            // The user's culture may use a decimal comma, which is why columns are separated by
            // semicolons.
            csv.Append($"{++number};{x.ToString("0.00", culture)};{y.ToString("0.00", culture)};{z.ToString("0.00", culture)};" +
                $"{t.Normal.X.ToString("0.0000", culture)};{t.Normal.Y.ToString("0.0000", culture)};{t.Normal.Z.ToString("0.0000", culture)};" +
                $"{SeenText(t.Seen)};{name}\r\n");
            // The invariant culture always writes a decimal point, so space-separated XYZ stays
            // parseable.
            xyz.Append($"{x.ToString("0.000", invariant)} {y.ToString("0.000", invariant)} {z.ToString("0.000", invariant)} " +
                $"{t.Normal.X.ToString("0.0000", invariant)} {t.Normal.Y.ToString("0.0000", invariant)} {t.Normal.Z.ToString("0.0000", invariant)}\r\n");
        }
        // The CSV carries a UTF-8 byte order mark and the XYZ file does not.
        File.WriteAllText(csvPath, csv.ToString(), new UTF8Encoding(true));
        File.WriteAllText(xyzPath, xyz.ToString(), new UTF8Encoding(false));
    }

    /// <summary>Binäres STL der gewählten Flächen, in den Koordinaten der Datei.</summary>
    public static long WriteFacesStl(string path, FaceMesh mesh, Func<int, bool> include, Vec3d origin, string header)
    {
        // Erst in eine temporäre Datei, die fertige ersetzt dann das Ziel.
        return Export.Exporter.Atomic(path, temp => WriteFacesStlTo(temp, mesh, include, origin, header));
    }

    private static long WriteFacesStlTo(string path, FaceMesh mesh, Func<int, bool> include, Vec3d origin, string header)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        using var output = new BinaryWriter(stream);
        var head = new byte[80];
        // 80 Bytes Kopf, wie das STL-Binärformat ihn festlegt.
        System.Text.Encoding.ASCII.GetBytes(header, 0, Math.Min(header.Length, 80), head, 0);
        output.Write(head);
        // The count sits right after the header, at offset 80.
        long countPosition = output.BaseStream.Position;
        long written = 0;
        output.Write((uint)0); // Zählung nach dem Schreiben, die gewählten Flächen entscheiden
        var o = new Vector3((float)origin.X, (float)origin.Y, (float)origin.Z);
        for (int f = 0; f < mesh.Faces.Length; f++)
        {
            if (!include(f)) continue;
            var face = mesh.Faces[f];
            for (int t = face.FirstTriangle; t < face.FirstTriangle + face.TriangleCount; t++)
            {
                var (a, b, c) = mesh.Triangle(t);
                var n = Vector3.Cross(b - a, c - a);
                void Put(Vector3 v) { output.Write(v.X); output.Write(v.Y); output.Write(v.Z); }
                // Degenerate triangles get a zero normal.
                Put(n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.Zero);
                Put(a + o); Put(b + o); Put(c + o); output.Write((ushort)0);
                written++;
            }
        }
        // Anzahl der tatsächlich geschriebenen Dreiecke nachtragen (Offset 80, uint LE).
        output.Flush();
        output.BaseStream.Position = countPosition;
        output.Write((uint)written);
        return written;
    }
}
