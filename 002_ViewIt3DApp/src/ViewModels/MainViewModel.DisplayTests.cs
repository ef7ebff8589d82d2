/*
 * Runs the main view model through scripted display checks and returns a text report headed by a
 * verdict. Each check sets view-model properties, captures the viewport to an image file and
 * compares images with DifferentPixels. A switch counts as working only if pixels change, and
 * switching it back must restore the earlier image exactly. All three methods follow the same
 * pattern: a local Must helper writes a line prefixed with FALSCH on failure, settings are put
 * back before returning, and scene files are written and read back to show that switches survive
 * the round trip. Drops go through a delegate supplied by the caller, and the test waits on
 * IsLoading.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // Die Darstellungsfunktionen einmal durchschalten: beide Rückseitenmodi, die
    // Punktfärbungen für Parallel- und Perspektive sowie Band und Bereich der Abweichung
    // im Fenster aufnehmen und nach dem Zurückschalten noch einmal vergleichen.
    internal async Task<string> DisplayForTestAsync(string stem)
    {
        var text = new System.Text.StringBuilder();
        var fails = 0;
        // Each check writes one report line. A failing check is prefixed FALSCH and raises fails,
        // which decides the header inserted at the end.
        void Must(string what, bool ok, string detail) { text.AppendLine($"{(ok ? "      " : "FALSCH")}   {what}  {detail}"); if (!ok) fails++; }
        // Every shot first waits for the viewport to finish full-detail rendering, so a comparison
        // never sees a partly refined frame. The returned value is the image path that
        // DifferentPixels takes.
        async Task<string> Shot(string name) { await SettleAsync(); return ViewportShot(stem + "_display_" + name); }
        async Task SettleAsync()
        {
            _viewport.Invalidate();
            await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(5));
        }

        // The pixel comparisons need the same framing in every shot, so the view is fitted once
        // here and the camera is flagged as moved by the user.
        _viewport.FitAll();
        _viewport.UserMovedCamera = true;
        var perspectiveBefore = Perspective;

        // Netz: orange, dann komplementär.
        var mesh = Objects.FirstOrDefault(o => o.Model.HasMeshes);
        if (mesh is not null)
        {
            // Orange ist die Vorgabe; eine bunte Farbe macht jede Änderung sichtbar.
            var colorBefore = mesh.Color;
            // Picks the first palette entry whose largest and smallest RGB channels differ by more
            // than 90. For example, 255,128,0 gives 255 − 0 = 255 and qualifies, while a grey of
            // 128,128,128 gives 0 and is skipped.
            mesh.Color = mesh.Palette.First(c => Math.Max(c.Color.R, Math.Max(c.Color.G, c.Color.B)) - Math.Min(c.Color.R, Math.Min(c.Color.G, c.Color.B)) > 90);
            // Geschnitten, Rückseiten zur seitlichen Kante: Die Schnittflächen zeigen
            // das, was hier hinfällt.
            SectionAxis = 0;
            SectionPosition = 0.5;
            SectionFlip = true;
            SectionEnabled = true;
            HighlightBackfaces = false;
            // Three shots follow in a row: highlighting off, highlighting in orange, and
            // highlighting in the complementary colour. Each neighbouring pair must differ.
            var off = await Shot("rueckseiten_aus");
            HighlightBackfaces = true;
            BackfaceComplementary = false;
            var orange = await Shot("rueckseiten_orange");
            BackfaceComplementary = true;
            var complementary = await Shot("rueckseiten_komplementaer");
            var toOrange = DifferentPixels(off, orange);
            var toComplementary = DifferentPixels(orange, complementary);
            Must("Rückseiten orange ändern das Bild", toOrange > 0, $"{toOrange:N0} Bildpunkte, Objektfarbe {mesh.Color.Name}");
            Must("Komplementärfarbe ändert das Bild gegenüber Orange", toComplementary > 0, $"{toComplementary:N0} Bildpunkte");
            BackfaceComplementary = false;
            HighlightBackfaces = false;
            // Turning both switches back must reproduce the first shot with zero differing pixels,
            // which shows the modes leave no visible state behind.
            Must("Wieder aus: bildpunktgleich", DifferentPixels(off, await Shot("rueckseiten_wieder_aus")) == 0, "");
            SectionEnabled = false;
            SectionFlip = false;
            // The mesh gets its earlier colour back and is then set to file colours.
            mesh.Color = colorBefore;
            mesh.UseFileColors = true;
        }
        else text.AppendLine("Kein Netz: Rückseiten nicht geprüft");

        var cloud = Objects.FirstOrDefault(o => o.Model.HasPoints);
        if (cloud is not null)
        {
            text.AppendLine($"Punktwolke: Farbe {cloud.Model.HasColor}, Intensität {cloud.Model.HasIntensity}, Klassifikation {cloud.Model.HasClassification}");
            text.AppendLine("Wahl im Baum: " + string.Join(" | ", cloud.PointColorChoices.Select(c => c.Value)));
            // The tree's choice list and the menu must name the same entries in the same order,
            // because SequenceEqual compares them position by position.
            Must("Menü hat dieselben Einträge wie das Auswahlfeld", cloud.PointColorMenu.Select(m => m.Name).SequenceEqual(cloud.PointColorChoices.Select(c => c.Value)), "");

            // Jede einzelne Färbung, je Kameraart mit dem Zwischenspeicher zusammen.
            foreach (var perspective in (bool[])[true, false])
            {
                Perspective = perspective;
                _viewport.FitAll();
                var name = perspective ? "perspektive" : "parallel";
                // Choice −1 is the entry the report labels Einstellung. Its shot is the reference
                // for this camera mode.
                cloud.PointColorChoice = -1;
                var off = await Shot($"punkte_{name}_einstellung");
                // Maps each distinct shot path to the label that produced it, starting with the
                // reference shot.
                var seen = new Dictionary<string, string> { [off] = "Einstellung" };
                foreach (var c in cloud.PointColorChoices.Where(c => c.Key >= 0))
                {
                    cloud.PointColorChoice = c.Key;
                    var shot = await Shot($"punkte_{name}_{(PointColorMode)c.Key}");
                    // Compares the new shot with every image seen so far. When none matches,
                    // keyPair is the default and its Value is null.
                    var keyPair = seen.FirstOrDefault(s => DifferentPixels(s.Key, shot) == 0);
                    var same = keyPair.Value;
                    // A colouring passes if its image is new or equals only the reference. If two
                    // modes give identical images, the second one fails and the report names the
                    // first one's label after "gleich wie".
                    Must(name + ": „" + c.Value + "“ ergibt ein eigenes Bild", same is null or "Einstellung",
                        same is null ? $"{DifferentPixels(off, shot):N0} Bildpunkte anders als die Einstellung" : "gleich wie " + same);
                    // Only new images are added to seen, so each later choice is compared once
                    // against each distinct picture.
                    if (same is null) seen[shot] = c.Value;
                    // Single requires exactly one checked menu item, and its name must match the
                    // current choice.
                    Must(name + ": Haken im Menü steht bei „" + c.Value + "“", cloud.PointColorMenu.Single(m => m.IsChecked).Name == c.Value, "");
                }
                // Die Farbskala ändert die Färbung, wenn eine gewählt ist.
                cloud.PointColorChoice = 3;
                // With choice 3 active, the shots before and after setting colour scale 2 must
                // differ.
                var scaleOff = await Shot($"punkte_{name}_skala_einstellung");
                cloud.ColorScaleChoice = 2;
                Must(name + ": eigene Farbskala ändert das Bild", DifferentPixels(scaleOff, await Shot($"punkte_{name}_skala_grau")) > 0, "");
                cloud.ColorScaleChoice = -1;
                // Scale and choice both go back to −1 before the last shot, which must match this
                // camera mode's first reference shot.
                cloud.PointColorChoice = -1;
                Must(name + ": zurück auf die Einstellung ist bildpunktgleich", DifferentPixels(off, await Shot($"punkte_{name}_wieder")) == 0, "");
            }
            // Restores the camera mode saved before the loop.
            Perspective = perspectiveBefore;

            // Eine von Hand gewählte Farbe überdeckt die Dateifärbung und nimmt sie zurück.
            cloud.Color = cloud.Palette[3];
            // Picking a palette colour must switch the model to one uniform colour. Choosing a
            // colouring afterwards must switch it back to colours from the data.
            Must("Objektfarbe gewählt: einheitlich", cloud.Model.UseOwnColor, "");
            cloud.PointColorChoice = 6;
            Must("Färbung gewählt: wieder Farben aus den Daten", !cloud.Model.UseOwnColor && cloud.UseFileColors, "");
            cloud.ColorScaleChoice = 3;
            // These settings are written to the scene file and then reset, so only reading the
            // file can bring them back.
            BackfaceComplementary = true;
            var sceneFile = stem + "_darstellung.vit3d";
            WriteSceneFile(sceneFile);
            cloud.PointColorChoice = -1;
            cloud.ColorScaleChoice = -1;
            BackfaceComplementary = false;
            // An empty string from OpenSceneAsync counts as success. Any other text appears in the
            // report detail.
            var read = await OpenSceneAsync(sceneFile);
            // The point-cloud object is looked up again after opening, so the check reads the
            // objects the scene now holds.
            var again = Objects.FirstOrDefault(o => o.Model.HasPoints);
            Must("Szenendatei behält Färbung, Farbskala und Rückseitenfarbe",
                read.Length == 0 && again?.Model is { PointColors: PointColorMode.Intensity, ColorScale: ColorScale.Viridis } && BackfaceComplementary,
                $"„{read}“ {again?.Model.PointColors} {again?.Model.ColorScale}");
            // Das Panel mit der Farbwahl einmal echt belauchen; die Schaltfläche bleibt zu.
            if (again is not null)
            {
                again.ColorPickerOpen = true;
                // The delay gives the opened colour panel time to appear before the real window is
                // captured.
                await Task.Delay(600);
                if (Application.Current.MainWindow is { } windowObj) RealWindowShot(windowObj, stem + "_farbwahl.png");
                again.ColorPickerOpen = false;
                again.PointColorChoice = -1;
                again.ColorScaleChoice = -1;
            }
            BackfaceComplementary = false;
        }
        else text.AppendLine("Keine Punktwolke: Färbung nicht geprüft");

        // Band und zweiseitiger Bereich der Abweichungsfarbe.
        if (HasDeviation && Measured is { } measured)
        {
            ActivePanel = "Deviation";
            // Holds the saved tolerances, ranges and band, which are put back at the end of this
            // block.
            var before = (_tolerance, _toleranceBelow, _range, _rangeBelow, ToleranceBand);
            // A tolerance of 0.3 on each side and a range of 1.0 give fixed values that the colour
            // checks below rely on.
            SetTolerances(0.3, 0.3);
            Range = 1.0;
            ToleranceBand = ToleranceBand.Green;
            var off = await Shot("band_gruen");
            // The in-tolerance percentage is read once here and must stay the same under every
            // band style.
            var within = _stats.InTolerancePercent;
            ToleranceBand = ToleranceBand.GreenShades;
            var orange = await Shot("band_abgestuft");
            ToleranceBand = ToleranceBand.None;
            var none = await Shot("band_ohne");
            Must("Abgestuftes Band ändert das Bild", DifferentPixels(off, orange) > 0, $"{DifferentPixels(off, orange):N0} Bildpunkte");
            Must("Ohne Band ändert das Bild", DifferentPixels(off, none) > 0 && DifferentPixels(orange, none) > 0, $"{DifferentPixels(off, none):N0} Bildpunkte");
            Must("„In Toleranz“ bleibt bei jeder Bandfarbe gleich", Math.Abs(_stats.InTolerancePercent - within) < 1e-9, $"{_stats.InTolerancePercent:0.00} %");
            // Just below and just above zero with no band, the code expects a bluish colour below
            // (blue over 200, red under 100) and a reddish one above (red over 200, blue under
            // 100).
            var below = DeviationColor(-1e-6);
            var above = DeviationColor(1e-6);
            Must("Ohne Band: kein Grün, bei null wechselt Cyan hart auf Gelb", below.B > 200 && below.R < 100 && above.R > 200 && above.B < 100, $"{below} | {above}");
            // Mit Band liegt die Tönung zwischen Hellgrün und dem, was der Band-Farbwähler verlangt.
            ToleranceBand = ToleranceBand.Green;
            // The colour at zero under the plain green band is the reference for the shaded band.
            var centre = DeviationColor(0.0);
            ToleranceBand = ToleranceBand.GreenShades;
            // The values ±0.29 stay inside the ±0.3 tolerance. Brightness is compared as the sum
            // R+G+B, which must be higher above zero and lower below it, while zero must still
            // give the reference colour.
            var heller = DeviationColor(0.29);
            var dunkler = DeviationColor(-0.29);
            Must(
                "Abgestuft: nach Plus heller, nach Minus dunkler, bei null das übliche Grün",
                heller.R + heller.G + heller.B > centre.R + centre.G + centre.B
                    && dunkler.R + dunkler.G + dunkler.B < centre.R + centre.G + centre.B
                    && DeviationColor(0.0) == centre,
                $"−0,29 {dunkler}  0 {centre}  +0,29 {heller}");
            // The short wait lets the panel settle before the real window is captured.
            await Task.Delay(300);
            if (Application.Current.MainWindow is { } mainBand) RealWindowShot(mainBand, stem + "_band_panel.png");
            ToleranceBand = ToleranceBand.Green;

            // Oberer und unterer Bereich unabhängig: Anzeige, Shader, Legende, Datei.
            RangeBelow = 2;
            Must("Bereich nach unten: Betrag, Anzeige mit Minus", Math.Abs(_rangeBelow - 2) < 1e-12 && RangeBelow == -2 && Math.Abs(_range - 1) < 1e-12, $"{RangeBelow} / {RangeAbove}");
            // The model must receive both ranges as floats, 1 and 2, compared within 1e-6.
            Must("Shader bekommt beide Bereiche", Math.Abs(measured.Model.DeviationRange - 1f) < 1e-6 && Math.Abs(measured.Model.DeviationRangeBelow - 2f) < 1e-6, $"{measured.Model.DeviationRange} / {measured.Model.DeviationRangeBelow}");
            // After the change, legend and histogram must both span −2 to 1.
            Must("Legende und Histogramm folgen", LegendMin == MeasureFormat.SignedLimit(-2) && LegendMax == MeasureFormat.SignedLimit(1) && _stats.HistogramMin == -2 && _stats.HistogramMax == 1,
                $"{LegendMin} … {LegendMax}, Histogramm {_stats.HistogramMin} … {_stats.HistogramMax}");
            // With a lower range of 2, the values −1 and −2 land at different points of the scale.
            // Above zero the range is 1, so 1 and 2 both reach its end and give the same colour.
            Must("Farbe je Seite nach eigenem Bereich", DeviationColor(-1) != DeviationColor(-2) && DeviationColor(1) == DeviationColor(2), "");
            // off is the green-band shot taken with range 1 on both sides, so it stands as the
            // symmetric picture.
            var biggerSide = off; var unsymmetric = await Shot("bereich_unsymmetrisch");
            Must("Unsymmetrisch ändert das Bild", DifferentPixels(biggerSide, unsymmetric) > 0, "");
            // A lower range of 0.1 lies inside the 0.3 tolerance, and the check expects the stored
            // value to end up above the lower tolerance.
            RangeBelow = 0.1;
            Must("Bereich bleibt über der Toleranz", _rangeBelow > _toleranceBelow, $"{RangeBelow}");
            RangeBelow = -2;
            await Task.Delay(300);
            if (Application.Current.MainWindow is { } mainWindow) RealWindowShot(mainWindow, stem + "_bereich_panel.png");
            var rangeFile = stem + "_bereich.vit3d";
            ToleranceBand = ToleranceBand.GreenShades;
            WriteSceneFile(rangeFile);
            // The file is read directly without being applied, so the scene in view stays as it
            // is.
            var rangeRead = SceneFile.Read(rangeFile);
            // The file holds the lower range as the magnitude 2, not −2.
            Must("Szenendatei schreibt Bereich und Band", rangeRead.Deviation.Range == 1 && rangeRead.Deviation.RangeBelow == 2 && rangeRead.Deviation.Band == ToleranceBand.GreenShades, "");
            // „Range“ gilt für beide Seiten gleich und löscht eine abweichende Einstellung wieder.
            Range = 1;
            Must("„Range“ setzt beide Seiten gleich", RangeBelow == -1 && RangeAbove == 1, "");
            WriteSceneFile(rangeFile);
            // With equal sides, the file carries no separate lower range, so RangeBelow reads as
            // null.
            Must("Symmetrisch: kein eigener Bereich in der Datei", SceneFile.Read(rangeFile).Deviation.RangeBelow is null, "");
            SetTolerances(before.Item1, before.Item2);
            SetRanges(before.Item3, before.Item4);
            ToleranceBand = before.Item5;
            // Restyle is called once all saved values are back in place.
            Restyle();
        }
        else text.AppendLine("Keine Abweichung berechnet (--deviation): Band und Bereich nicht geprüft");

        // The verdict line goes on top only now, once fails holds the result of every check.
        text.Insert(0, fails == 0 ? "ALLES RICHTIG\n" : $"{fails} FEHLER\n");
        return text.ToString();
    }

    /// <summary>Fallen lassen: eine Datei allein ergibt keine Gruppe, zwei auf einmal genau eine,
    /// ein Ordner eine mit seinem Namen; danach Schließen der Gruppe und Strg+Z.</summary>
    internal async Task<string> DropGroupForTestAsync(string stem, Action<IDataObject> drop)
    {
        var text = new System.Text.StringBuilder();
        // Two distinct paths of loaded objects, compared without regard to case, serve as drop
        // sources. With fewer than two, the test ends at once.
        var paths = Objects.Select(o => o.Model.Path).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
        if (paths.Length < 2) return "FALSCH   braucht zwei geladene Dateien";
        // In the locked state the expected outcome differs: the objects appear but no group may
        // form.
        var locked = FunctionsLocked;
        text.AppendLine(locked ? "Nur-Ansicht-Zustand: Es darf keine Gruppe entstehen" : "Freigeschaltet");
        // Fixes the object count that Newest skips, so report details list only objects added by
        // this test.
        var before = Objects.ToList();

        bool Must(string what, bool ok, string detail) { text.AppendLine($"{(ok ? "      " : "FALSCH")}   {what}  {detail}"); return ok; }
        // The drop starts its loads on the dispatcher; this waits until they have started and ended.
        async Task DropFilesAsync()
        {
            // The loop pauses before it reads IsLoading, so each call waits at least 100 ms.
            do
                await Task.Delay(100);
            while (IsLoading);
        }

        Must("Zu Beginn keine Gruppe", !HasSceneGroups, string.Empty);
        // Eine Datei allein: keine Gruppe.
        drop(new DataObject(DataFormats.FileDrop, new[] { paths[0] }));
        await DropFilesAsync();
        // A single path must add exactly one object and create no group.
        Must("Eine Datei allein: ein Objekt mehr, keine Gruppe", Objects.Count == before.Count + 1 && !HasSceneGroups, Newest());
        // Zwei auf einmal: eine Gruppe aus genau diesen beiden.
        var single = Objects.ToList();
        drop(new DataObject(DataFormats.FileDrop, paths));
        await DropFilesAsync();
        var added = Objects.Except(single).ToList();
        Must("Zwei Dateien zusammen: zwei Objekte mehr", added.Count == 2, Newest());
        if (locked)
        {
            // When locked, both new objects must stay ungrouped, and the test ends here.
            Must("Nur Ansicht: keine Gruppe", !HasSceneGroups && added.All(o => o.Group is null), Newest());
            return text.ToString();
        }
        var group = added.FirstOrDefault()?.Group;
        // The scene must hold exactly one group containing both new objects, while the object from
        // the single drop stays ungrouped.
        Must("Beide in einer neuen Gruppe, sonst keines", group is not null && SceneGroups.Count == 1
            && added.All(o => o.Group == group) && single.All(o => o.Group is null), Newest());
        if (group is null) return text.ToString();
        // Position of the group row in SceneRows. The group's objects must appear at later
        // indices.
        var row = SceneRows.IndexOf(group);
        Must("Gruppe aufgeklappt, ihre Objekte stehen als Zeilen darunter", group.IsExpanded && row >= 0
            && row + 2 < SceneRows.Count + 1 && added.All(o => SceneRows.IndexOf(o) > row), Newest());
        // The name is compared with the localized pattern filled with 1, for the first group.
        Must("Name nach der Vorgabe", group.Name == L.F("Gruppe {0}", 1), group.Name);
        // Ein echter Schnappschuss vom Operationsbereich mit der aufgeklappten Gruppe.
        if (Application.Current.MainWindow is { } main)
        {
            await Task.Delay(300);
            RealWindowShot(main, stem + "_fallen_gruppe.png");
        }

        // Ein Ordner mit zwei Dateien nimmt den Namen des Ordners an.
        var folder = Path.Combine(Path.GetTempPath(), "ViewIt3D-Test", "Fallprobe");
        // A folder left from an earlier run is deleted with its contents, so the folder holds only
        // the two copies.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        foreach (var path in paths) File.Copy(path, Path.Combine(folder, Path.GetFileName(path)));
        var withGroup = Objects.ToList();
        drop(new DataObject(DataFormats.FileDrop, new[] { folder }));
        await DropFilesAsync();
        // The objects added by the folder drop, found against the snapshot taken just before it.
        var fromFolder = Objects.Except(withGroup).ToList();
        // Both objects must share one group named after the folder, distinct from the first group,
        // for two groups in total.
        Must("Ordner mit zwei Dateien: zwei Objekte in einer Gruppe mit dem Namen des Ordners",
            fromFolder.Count == 2 && fromFolder[0].Group is SceneGroupViewModel folderGroup
            && folderGroup.Name == "Fallprobe" && fromFolder[1].Group == folderGroup && folderGroup != group
            && SceneGroups.Count == 2, Newest());
        // The group is closed through its command, and the result is checked after a short wait.
        CloseGroupCommand.Execute(group);
        await Task.Delay(100);
        Must("Gruppe schließen: ihre zwei Objekte sind weg", !SceneGroups.Contains(group) && !Objects.Intersect(added).Any(), Newest());
        // Ctrl+Z is sent through HandleKey and must bring back the group together with both of its
        // objects.
        HandleKey(Key.Z, ModifierKeys.Control);
        await Task.Delay(200);
        Must("Strg+Z: Objekte samt Gruppe wieder da", SceneGroups.Contains(group) && added.All(Objects.Contains), Newest());
        return text.ToString();

        // Lists the names of objects beyond the initial count. It is a local function, so it can
        // be declared after the returns that use it.
        string Newest() => string.Join(", ", Objects.Skip(before.Count).Select(o => o.Name));
    }

    /// <summary>Kanten, verdeckte Kanten und Netzlinien: geänderte Bildpunkte und Kosten je Bild,
    /// mit Teilen und Schnitt, die Schalter in der Szenendatei und Kanten aus dem Zwischenspeicher.</summary>
    internal async Task<string> EdgesForTestAsync(string stem)
    {
        var text = new System.Text.StringBuilder();
        void Must(string what, bool ok) => text.AppendLine($"{(ok ? "      " : "FALSCH")}   {what}");
        // hasCad and hasMesh decide whether the edge and mesh-line switches must change pixels or
        // leave the image exactly unchanged.
        var hasCad = Objects.Any(o => o.Model.HasEdges);
        var hasMesh = Objects.Any(o => o.Model.HasMeshes && !o.Model.HasEdges);
        var segments = Objects.Sum(o => o.Model.EdgeSegmentCount);
        var triangles = Objects.Sum(o => o.Model.TriangleCount);
        // Edge memory is estimated at 24 bytes per segment and divided by 1,048,576 to give MB.
        // For example, 100,000 segments give 2,400,000 bytes, about 2.3 MB.
        text.AppendLine($"CAD {hasCad}, Netz {hasMesh}, {segments:N0} Kantenstücke ({segments * 24 / 1048576.0:N1} MB), {triangles:N0} Dreiecke, Bild {_viewport.ActualWidth:0} × {_viewport.ActualHeight:0}");

        // Baseline: every line switch is off and shading is on.
        CadEdges = false;
        CadHiddenEdges = false;
        MeshLines = false;
        Shading = ShadingMode.Shaded;
        _viewport.FitAll();
        _viewport.UserMovedCamera = true;

        // Times only the viewport capture and returns the path with its milliseconds, which feed
        // the cost line. Unlike Shot, it does not wait for full detail first.
        async Task<(string Path, double Ms)> Stufe(string name)
        {
            var stopwatch = Stopwatch.StartNew();
            var path = ViewportShot(stem + "_" + name);
            stopwatch.Stop();
            return (path, stopwatch.Elapsed.TotalMilliseconds);
        }

        var (basePath, baseMs) = await Stufe("kanten_aus");
        // A second shot with nothing changed must be identical. Otherwise later differences could
        // not be credited to the switches.
        var copy = await Stufe("kontrolle");
        var unchanged = DifferentPixels(basePath, copy.Path);
        Must($"Zweites Bild ohne Änderung: {unchanged:N0} Bildpunkte geändert", unchanged == 0);

        CadEdges = true;
        var (edgesPath, edgesMs) = await Stufe("kanten_an");
        var edgeChange = DifferentPixels(basePath, edgesPath);
        // Without CAD objects, the edge switch must leave the image exactly as it was.
        Must($"Kanten an: {edgeChange:N0} Bildpunkte geändert", hasCad ? edgeChange > 0 : edgeChange == 0);

        CadHiddenEdges = true;
        var (edgesHiddenPath, edgesHiddenMs) = await Stufe("kanten_verdeckt");
        var hidden = DifferentPixels(edgesPath, edgesHiddenPath);
        // The effect of hidden edges is only reported, not checked.
        text.AppendLine($"        Verdeckte dazu: {hidden:N0} Bildpunkte geändert");

        // Nur Kanten, ohne und mit verdeckten.
        CadHiddenEdges = false;
        Shading = ShadingMode.Wireframe;
        var (lineOnly, lineMs) = await Stufe("nur_kanten");
        CadHiddenEdges = true;
        var (lineHidden, lineHiddenMs) = await Stufe("nur_kanten_verdeckt");
        text.AppendLine($"        Nur Kanten, verdeckte dazu: {DifferentPixels(lineOnly, lineHidden):N0} Bildpunkte geändert");
        Shading = ShadingMode.Shaded;
        CadHiddenEdges = false;

        // Jedes zweite Teil aus, ein Teil hervorgehoben, Schnitt mit Kanten.
        var assembly = Objects.FirstOrDefault(o => o.HasParts);
        if (assembly is not null)
        {
            // Takes the even part indices 0, 2, 4 and so on. With five parts, parts 0, 2 and 4 are
            // hidden and then shown again.
            var before = Enumerable.Range(0, assembly.Parts.Count).Where(i => i % 2 == 0).ToList();
            assembly.SetPartsVisible(before, false);
            // These shots are only saved and timed, and no pixel check follows them.
            await Stufe("teile_aus");
            assembly.SetPartsVisible(before, true);
            // Highlights the middle part, Count / 2, for example part 2 of five.
            assembly.Model.HighlightedParts.Add(assembly.Parts.Count / 2);
            await Stufe("teil_gewaehlt");
            assembly.Model.HighlightedParts.Clear();
        }
        SectionAxis = 0;
        SectionPosition = 0.5;
        SectionEnabled = true;
        await Stufe("kanten_schnitt");
        SectionEnabled = false;
        CadEdges = false;
        var back = await Stufe("kanten_wieder_aus");
        // After everything is switched off, the image must match the first baseline exactly.
        Must("Alles aus: bildpunktgleich zum Ausgangsbild", DifferentPixels(basePath, back.Path) == 0);

        // Die Netzlinien sind ein eigener Zug.
        MeshLines = true;
        var (meshPath, meshMs) = await Stufe("netz_an");
        var meshChange = DifferentPixels(basePath, meshPath);
        // Mesh lines must change pixels only if a mesh without CAD edges is loaded.
        Must($"Netzlinien an: {meshChange:N0} Bildpunkte geändert", hasMesh ? meshChange > 0 : meshChange == 0);
        MeshLines = false;

        text.AppendLine($"Kosten je Bild: aus {baseMs:0.0} ms, Kanten {edgesMs:0.0} ms, mit verdeckten {edgesHiddenMs:0.0} ms, nur Kanten {lineMs:0.0} ms, nur Kanten mit verdeckten {lineHiddenMs:0.0} ms, Netzlinien {meshMs:0.0} ms");

        // Zwischenspeicher und Szene: Kanten und Verdeckt-Schalter ziehen mit der Ansicht um.
        CadEdges = true;
        CadHiddenEdges = true;
        var sceneFile = stem + "_kanten.vit3d";
        WriteSceneFile(sceneFile);
        CadEdges = false;
        CadHiddenEdges = false;
        var read = await OpenSceneAsync(sceneFile);
        Must("Szene behält die Schalter: „" + read + "“", read.Length == 0 && CadEdges && CadHiddenEdges && !MeshLines);
        // When CAD is present, every object whose format starts with STEP or IGES must have edges
        // after the scene is reopened.
        Must("Aus dem Zwischenspeicher mit Kanten", !hasCad || Objects.Where(o => o.Format.StartsWith("STEP") || o.Format.StartsWith("IGES")).All(o => o.Model.HasEdges));
        CadEdges = false;
        CadHiddenEdges = false;
        return text.ToString();
    }
}
