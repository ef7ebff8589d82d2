/*
 * Runs a scripted test of the geometry tools and returns a report string. It reads cases from a
 * text file: each case is a CAD face probe, a click at the viewport centre, or a click at a
 * projected model point, and it logs timing, status and fitted distances and saves one screenshot
 * per case. Afterwards it checks panel toggling, removal with Ctrl+Z, a plane built by hand from
 * clicked points, and a write/read round trip of the scene file, including hidden state. Each step
 * reads and changes GeometryItems, _lastProbe, StatusText and the renderer's line lists, so the
 * steps depend on the order they run in.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Text;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Testlauf der Geometriewerkzeuge: Fälle aus einer Datei, Bilder
    /// unter <paramref name="stem"/>, Ergebnis als Bericht.
    /// </summary>
    public async Task<string> GeometryForTestAsync(string casesFile, string stem)
    {
        // Invariant culture makes case numbers parse, and report numbers print, with a dot
        // whatever the system locale is.
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        ActivePanel = "Measure";
        await Task.Delay(300);
        var origin = _scene.Origin ?? Vec3d.Zero;
        var (w, h) = _viewport.PixelSize;
        var camera = _viewport.Camera;
        var bounds = _scene.Bounds(true);
        // The floor of 1 keeps later spans from collapsing for a tiny or empty scene: a radius of
        // 0.2 still gives dist 1.
        double dist = Math.Max(bounds.Radius, 1);
        int total = 0;
        var rows = await File.ReadAllLinesAsync(casesFile);
        foreach (var raw in rows)
        {
            string cols = raw.Trim();
            // Blank and #-lines are skipped before total is counted, so case numbers and
            // screenshot names count only real cases.
            if (cols.Length == 0 || cols.StartsWith('#')) continue;
            total++;
            var f = cols.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Too few fields or non-numeric text throws here and ends the whole run.
            double Num(int i) => double.Parse(f[i], ci);
            // A CadFaces case appends the probe's own report and takes no screenshot.
            if (f[0] == "CadFaces") { sb.Append(await ProbeCadFacesAsync(int.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture))); continue; }
            if (f[0] == "Mitte")
            {
                SetGeometryTool(Enum.Parse<GeometryKind>(f[1]), true);
                GeometryByPoints = false;
                _viewport.FitAll();
                await Task.Delay(300);
                // The stopwatch covers the click, the 20 ms wait and the awaited probe, so the
                // reported seconds include that wait.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                _viewport.ClickForTest(w / 2, h / 2);
                await Task.Delay(20);
                await _lastProbe;
                sb.AppendLine(string.Create(ci, $"Fall {total} {cols}: {watch.Elapsed.TotalSeconds:0.00} s, {StatusText}"));
                await Task.Delay(150);
                _viewport.SaveScreenshot($"{stem}_geo{total}.png");
                continue;
            }
            // Any other case names a GeometryKind in field 0, which Enum.Parse rejects by
            // throwing. Fields 1–3 are a model point shifted by origin, and fields 4–6 a second
            // vector passed unchanged to ClickObject.
            var kind = Enum.Parse<GeometryKind>(f[0]);
            var a = new Vec3d(Num(1), Num(2), Num(3)) - origin;
            var b = new Vec3d(Num(4), Num(5), Num(6));
            SetGeometryTool(kind, true);
            GeometryByPoints = false;
            // Ausschnitt: 0.8 × Halbmesser, doch mindestens 20.
            double span = Math.Max(dist * 0.8, 20);
            var clicked = ClickObject(a, b, span);
            await Task.Delay(250);
            // Distances are reported only if the probe added an item, which is detected by
            // comparing counts.
            int before = GeometryItems.Count;
            var probeWatch = System.Diagnostics.Stopwatch.StartNew();
            // The click is sent only when ClickObject returned a pixel and a pick with tolerance 3
            // hits the scene. Otherwise the miss is logged with the pixel, which is empty when
            // none was found.
            if (clicked is { } xy && _viewport.PickScene(xy.Item1, xy.Item2, 3) is not null)
            {
                _viewport.ClickForTest(xy.Item1, xy.Item2);
                await Task.Delay(20);
                await _lastProbe;
            }
            else
                sb.AppendLine($"Fall {total}: Nichts unter dem Punkt, Bildpunkt {clicked}");
            sb.AppendLine($"Fall {total} {cols}");
            sb.AppendLine(string.Create(ci, $"  {probeWatch.Elapsed.TotalSeconds:0.00} s, Status: {StatusText}"));
            if (GeometryItems.Count > before)
                sb.AppendLine("  " + Distances(GeometryItems[^1].Element));
            // _geometryRelation is not reset per case, so whatever relation is held at this point
            // is printed.
            if (_geometryRelation is { } rr)
                sb.AppendLine($"  Abstand {GeometryRelationTitle}: {rr.DistanceText} Winkel {rr.AngleText}");
            await Task.Delay(150);
            _viewport.SaveScreenshot($"{stem}_geo{total}.png");
        }
        GeometryToolOff();
        _viewport.FitAll();
        await Task.Delay(300);
        _viewport.SaveScreenshot(stem + "_geo_alle.png");
        if (Application.Current.MainWindow is { } real)
            RealWindowShot(real, stem + "_geo_fenster.png");
        // The count is taken before closing the panel, so the report can compare items and drawn
        // lines across close and reopen.
        int pick = GeometryItems.Count;
        sb.AppendLine($"Formen {pick}, Linien im Bild {_renderer.GeometryLines.Count}, Punkte {_renderer.GeometryDots.Count}");
        ActivePanel = "";
        await Task.Delay(100);
        sb.AppendLine($"Panel zu: Formen {GeometryItems.Count}, Linien im Bild {_renderer.GeometryLines.Count}");
        ActivePanel = "Measure";
        await Task.Delay(100);
        sb.AppendLine($"Panel auf: Linien im Bild {_renderer.GeometryLines.Count}");
        if (GeometryItems.Count > 0)
        {
            sb.Append(await GeometryVisibilityForTestAsync(stem));
        }
        // Strg+Z geht der Reihe nach zurück.
        if (GeometryItems.Count > 0)
        {
            // Removes the first item, then undoes. The name list shows where the restored item
            // lands in the order. Clear-all is then undone once.
            RemoveGeometryCommand.Execute(GeometryItems[0]);
            sb.AppendLine($"Entfernt: {GeometryItems.Count}");
            HandleKey(Key.Z, ModifierKeys.Control);
            sb.AppendLine($"Strg+Z: {GeometryItems.Count}, Reihenfolge {string.Join(" ", GeometryItems.Select(i => i.Name))}");
            ClearGeometryCommand.Execute(null);
            sb.AppendLine($"Alle entfernt: {GeometryItems.Count}, Linien {_renderer.GeometryLines.Count}");
            HandleKey(Key.Z, ModifierKeys.Control);
            sb.AppendLine($"Strg+Z: {GeometryItems.Count}, Linien {_renderer.GeometryLines.Count}");
        }
        // The hand-built test needs a plane left after the undo steps, and is skipped if there is
        // none.
        var first = GeometryItems.FirstOrDefault(i => i.Element.Kind == GeometryKind.Plane);
        if (first is not null)
        {
            GeometryByPoints = true;
            SetGeometryTool(GeometryKind.Plane, true);
            var ef = first.Element;
            var fo = ef.Center - origin;
            // For example, HalfU 5, HalfV 3 and dist 10 give min(1.8, 3) = 1.8, and the view span
            // max(7.2, 20) = 20.
            double he = Math.Min(Math.Min(ef.HalfU, ef.HalfV) * 0.6, dist * 0.3);
            ClickObject(fo, ef.Axis, Math.Max(he * 4, 20));
            await Task.Delay(250);
            int fresh = 0;
            // The points are four corners of a square of side 2·he around the centre in the
            // plane's U,V axes, plus one at 0.5·he along V. Points that do not project are skipped
            // and not counted.
            foreach (var (u, v) in ((double, double)[])[(-1, -1), (1, -1), (1, 1), (-1, 1), (0, 0.5)])
            {
                var at = fo + ef.U * (he * u) + ef.V * (he * v);
                var screen = camera.GizmoView(w, h).Project(at);
                if (screen is { } p2)
                {
                    _viewport.ClickForTest((int)Math.Round(p2.Item1), (int)Math.Round(p2.Item2));
                    await Task.Delay(20);
                    await _lastProbe;
                    if (++fresh == 1) sb.AppendLine($"Von Hand nach 1 Punkt: {ProbeText}");
                }
            }
            sb.AppendLine($"Von Hand: {ProbeText}");
            // Backspace, Enter and Escape are sent in that order. GeometryItems[^1] cannot be
            // empty here, because the plane found above is still in the list.
            HandleKey(Key.Back, ModifierKeys.None);
            sb.AppendLine($"Rücktaste: {ProbeText}");
            _viewport.SaveScreenshot(stem + "_geo_hand.png");
            HandleKey(Key.Enter, ModifierKeys.None);
            var ah = GeometryItems[^1].Element;
            sb.AppendLine($"Übernommen: {Distances(ah)}");
            // Compares the hand-built plane with the plane from the clicked case.
            sb.AppendLine(string.Create(ci, $"Gegen die Ebene aus dem Klick: Abstand {GeometryRelation.Between(ef, ah).Distance:0.00000}, Winkel {GeometryRelation.Between(ef, ah).AngleDegrees:0.0000}°"));
            HandleKey(Key.Escape, ModifierKeys.None);
            sb.AppendLine($"Esc: Werkzeug {(_geometryTool is null ? "aus" : "an")}");
            GeometryByPoints = false;
        }
        // Wie die gewählten Formen auf die Platte und wieder herein kommen.
        var list = DescribeGeometry();
        // saved captures the elements before ApplySceneGeometry replaces the items, so the
        // comparison checks what came back from the file.
        string sceneFile = stem + "_geo.vit3d";
        SceneFile.Write(sceneFile, BuildSceneDocument());
        var back = SceneFile.Read(sceneFile);
        var saved = GeometryItems.Select(i => i.Element).ToList();
        ApplySceneGeometry(back.Geometry);
        // same holds only for an equal count with each element equal at the same position.
        bool same = saved.Count == GeometryItems.Count &&
            saved.Zip(GeometryItems).All(p => p.First == p.Second.Element);
        sb.AppendLine($"Szenendatei: {list.Count} Formen geschrieben, zurück {GeometryItems.Count}, gleich {same}, gewählt {GeometryItems.Count(i => i.Picked)}");
        // Ausblenden überlebt das Schreiben und Lesen.
        if (GeometryItems.Count > 0)
        {
            // Hides the first item, round-trips it through the file, and reports whether it came
            // back hidden and the group's VisibleState, printing "gemischt" when that is null. The
            // reloaded item is then made visible again.
            GeometryItems[0].Visible = false;
            SceneFile.Write(sceneFile, BuildSceneDocument());
            ApplySceneGeometry(SceneFile.Read(sceneFile).Geometry);
            sb.AppendLine($"Szenendatei mit {GeometryItems[0].Name} aus: zurück aus {!GeometryItems[0].Visible}, Knoten {GeometryGroup(GeometryItems[0].Element.Kind).VisibleState?.ToString() ?? "gemischt"}, Linien {_renderer.GeometryLines.Count}");
            GeometryItems[0].Visible = true;
        }
        return sb.ToString();
    }
}
