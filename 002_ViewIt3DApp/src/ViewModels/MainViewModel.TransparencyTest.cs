using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// Main window: the scene objects with their parts and the viewport.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Testing helper. Runs the transparency checks, saves the screenshots
    /// under <c>stem</c> and returns the outcome as text.
    /// </summary>
    public async Task<string> RunTransparencyChecksForTest(string stem)
    {
        var text = new System.Text.StringBuilder();
        var failed = 0;
        void Check(string what, bool ok)
        {
            if (!ok) failed++;
            text.AppendLine((ok ? "  ok      " : "  FEHLER  ") + what);
        }
        // Each picture waits for the full detail, so two pictures of the same scene are equal.
        async Task<string> Shot(string name)
        {
            _viewport.Invalidate();
            await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(10));
            return ViewportShot(stem + "_transparenz_" + name);
        }
        // Only objects with surfaces can be made transparent.
        var panels = Objects.Where(o => o.CanBeTransparent).ToList();
        text.AppendLine($"{Objects.Count} Objekte, davon {panels.Count} mit Flächen");
        Check($"Schalter „Transparent“ nur bei Objekten mit Flächen",
              Objects.All(o => !o.Transparent || o.CanBeTransparent));
        if (panels.Count == 0)
            return text.AppendLine("Kein Objekt mit Flächen, Rest übersprungen").ToString();
        _viewport.FitAll();
        // Every check below compares screenshots pixel by pixel against the opaque shot, so the
        // camera has to stay where FitAll put it for the whole run.
        _viewport.UserMovedCamera = true;
        var panel = panels[0];
        var opaque = await Shot("deckend");
        // Taking a second shot with nothing changed has to give zero differing pixels. If it
        // doesn't, rendering varies from frame to frame, and no "== 0" check below means anything.
        var first = await Shot("kontrolle");
        Check("Zweites Bild ohne Änderung: "
              + $"{DifferentPixels(opaque, first):N0} Bildpunkte geändert",
              DifferentPixels(opaque, first) == 0);
        panel.Transparent = true;
        var half = await Shot("objekt_50");
        var changed = DifferentPixels(opaque, half);
        Check($"Objekt durchsichtig 50 %: {changed:N0} Bildpunkte geändert",
              changed > 0);
        
        panel.TransparencyPercent = 90;
        var last = await Shot("objekt_90");
        Check($"Objekt 90 % gegen 50 %: "
              + $"{DifferentPixels(half, last):N0} Bildpunkte geändert",
              DifferentPixels(half, last) > 0);
        // The model stores a fraction, so 90 % must show up as 0.9f, allowing a float tolerance of
        // 1e-6.
        Check($"Regler: {panel.TransparencyPercent} %, Modell "
              + $"{panel.Model.Transparency:0.00}",
              panel.TransparencyPercent == 90
              && Math.Abs(panel.Model.Transparency - 0.9f) < 0.000001f);
        /// Turning the switch off must fall back to opaque again.
        panel.Transparent = false;
        var back = await Shot("objekt_aus");
        Check($"Wieder deckend: "
              + $"{DifferentPixels(opaque, back):N0} Bildpunkte geändert",
              DifferentPixels(opaque, back) == 0);
        /// The slider switches the transparency on by itself.
        panel.TransparencyPercent = 50;
        Check($"Regler schaltet „Transparent“ mit ein",
              panel.Transparent);
        // The object is switched off so that the global shot shows global transparency alone.
        panel.Transparent = false;
        GlobalTransparencyPercent = 50;
        GlobalTransparent = true;
        var global = await Shot("global_50");
        var differs = DifferentPixels(opaque, global);
        Check($"Global 50 %: {differs:N0} Bildpunkte geändert", differs > 0);
        /// With a single object, global 50 % must look like the object
        /// at 50 %.
        if (panels.Count == 1)
        {
            var same = DifferentPixels(half, global);
            Check($"Global wie Objekt bei einem Objekt: {same:N0} "
                  + $"Bildpunkte verschieden", same == 0);
        }
        /// Both at once at the same value: no difference to global alone.
        panel.Transparent = true;
        var onBoth = await Shot("global_und_objekt_gleich");
        var mix = DifferentPixels(global, onBoth);
        Check($"Objekt 50 % bei global 50 %: {mix:N0} Bildpunkte verschieden",
              mix == 0);
        /// The object value wins when both are on.
        panel.TransparencyPercent = 90;
        var winner = await Shot("global_und_objekt");
        var other = DifferentPixels(global, winner);
        Check($"Objekt 90 % bei global 50 %: {other:N0} Bildpunkte geändert",
              other > 0);
        // Set back to 50 % so that the frame time rounds run with both values at 50 %.
        panel.TransparencyPercent = 50;
        /// Frame times, everything transparent against opaque, five rounds.
        var idle = new List<double>();
        var measured = new List<double>();
        // Within each round, idle is taken with everything transparent, left on from the previous
        // steps or from the end of the last round. Measured is taken opaque. Each switch waits for
        // full detail first, and the report uses the minimum of the five rounds.
        for (int run = 0; run < 5; run++)
        {
            idle.Add(_viewport.MeasureFrameMsForTest(10));
            GlobalTransparent = false;
            panel.Transparent = false;
            await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(10));
            measured.Add(_viewport.MeasureFrameMsForTest(10));
            GlobalTransparent = true;
            panel.Transparent = true;
            await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(10));
        }
        text.AppendLine("        Bildzeit deckend "
            + $"{measured.Min():0.0} ms (Reihe "
            + $"{string.Join(" ", measured.Select(d => d.ToString("0.0")))}), "
            + "alles durchsichtig " + $"{idle.Min():0.0} ms (Reihe "
            + $"{string.Join(" ", idle.Select(d => d.ToString("0.0")))})");
        /// Visualisation modes with transparency: edges, hidden edges and
        /// the triangle lines.
        var edge = CadEdges;
        CadEdges = true;
        await Shot("global_und_objekt_kanten");
        CadHiddenEdges = true;
        await Shot("global_und_objekt_verdeckte_kanten");
        CadHiddenEdges = false;
        MeshLines = true;
        Shading = ShadingMode.ShadedEdges;
        await Shot("global_und_objekt_dreiecke");
        Shading = ShadingMode.Shaded;
        MeshLines = false;
        // The edge setting is restored to whatever it was before the mode shots.
        CadEdges = edge;
        GlobalTransparent = false;
        panel.Transparent = false;
        /// Wait until the picture is complete.
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(10));
        /// A pixel on the model: with everything transparent, no point is
        /// picked there, but the part still is.
        var hit = _viewport.HitPixelForTest();
        // Without a pixel on the model, the check fails and the picking checks are skipped.
        if (hit is null)
        {
            Check("Bildpunkt auf dem Modell gefunden", false);
        }
        else
        {
            var point = hit.Value;
            // Item1 is the object and Item2 is the part index within it.
            var part = _viewport.PartAtForTest(point.Item1, point.Item2);
            text.AppendLine($"        Bildpunkt {point.Item1}, {point.Item2}: deckend "
                + $"{(part is null ? "kein Teil" : $"{part.Value.Item1.Name} Teil {part.Value.Item2}")}");
            GlobalTransparent = true;
            panel.Transparent = true;
            await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(10));
            var under = _viewport.PickAtForTest(point.Item1, point.Item2);
            Check($"Punkt dort, alles durchsichtig: "
                  + $"{(under is null ? "nichts, Klick geht durch" : "Punkt")}",
                  under is null);
            var beneath = _viewport.PartAtForTest(point.Item1, point.Item2);
            Check($"Teil dort, alles durchsichtig: "
                  + $"{(beneath is null ? "nichts" : $"{beneath.Value.Item1.Name} Teil {beneath.Value.Item2}")}"
                  + " (sonst nichts wählbar)", beneath is not null);
        }
        GlobalTransparent = true;
        panel.Transparent = true;
        RealWindowShot(Application.Current.MainWindow, $"{stem}_transparenz_fenster.png");
        /// The color picker, captured while it is open.
        panel.ColorPickerOpen = true;
        // Gives the color picker popup time to open and lay out before it is captured.
        await Task.Delay(600);
        int frozen = 0;
        // Popups are found by the type name PopupRoot because that WPF type is not public. The
        // width filter skips popups that are not laid out yet.
        foreach (var popup in PresentationSource.CurrentSources
                 .OfType<HwndSource>().Select(s => s.RootVisual as FrameworkElement)
                 .Where(r => r is not null && r.GetType().Name == "PopupRoot"
                             && r.ActualWidth >= 1))
        {
            // The size is rounded up so that fractional sizes don't cut off the border. At 96 dpi
            // one device-independent unit is one pixel.
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(popup!.ActualWidth),
                (int)Math.Ceiling(popup.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(popup);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // The pre-increment numbers the files from 1, and the final count is used by the check
            // below.
            using var f = File.Create($"{stem}_transparenz_farbwahl_{++frozen}.png");
            enc.Save(f);
        }
        Check($"Farbwahl offen: {frozen} Popup", frozen > 0);
        panel.ColorPickerOpen = false;
        /// Back to opaque for the rest.
        GlobalTransparent = false;
        panel.Transparent = false;
        var gone = await Shot("alles_aus");
        /// Off for every value at once; Global still sits at 50 %.
        Check($"Alles aus wieder deckend: "
              + $"{DifferentPixels(opaque, gone):N0} Bildpunkte geändert",
              DifferentPixels(opaque, gone) == 0);
        // Without an assembly, index stays -1 and every part step below is skipped.
        var assembly = Objects.FirstOrDefault(o => o.IsAssembly);
        int index = -1;
        if (assembly is null)
            text.AppendLine("        Keine Baugruppe, Teile übersprungen");
        else
        {
            lock (assembly.Model.Sync)
            {
                // Reads the meshes under the model's Sync lock. Meshes with a negative PartIndex
                // belong to no part and are left out. Index counts are summed as long so that
                // large parts cannot overflow int.
                index = assembly.Model.Meshes.Where(m => m.Part >= 0)
                    .GroupBy(m => m.Part)
                    .OrderByDescending(g => g.Sum(m => (long)m.Count))
                    .First().Key;
            }
            var part = assembly.Parts[index];
            text.AppendLine($"        Baugruppe {assembly.Name}: {assembly.Parts.Count} Teile, "
                            + $"geprüft an Teil {index}");
            /// The part with the most triangles is checked.
            part.TransparencyPercent = 80;
            var eighty = await Shot("teil_80");
            Check($"Teil 80 %: {DifferentPixels(opaque, eighty):N0} Bildpunkte geändert, "
                  + $"eigener Wert {part.HasOwnTransparency}",
                  DifferentPixels(opaque, eighty) > 0 && part.HasOwnTransparency);
            /// An explicit zero looks opaque.
            part.TransparencyPercent = 0;
            var nullOwn = await Shot("teil_0");
            Check($"Teil ausdrücklich deckend: "
                  + $"{DifferentPixels(opaque, nullOwn):N0} Bildpunkte gegen deckend",
                  DifferentPixels(opaque, nullOwn) == 0);
            /// The explicit zero keeps the part opaque under global transparency.
            GlobalTransparent = true;
            // The explicit zero must change the picture compared with global-only, because the
            // part stays opaque while global transparency is on.
            var partGlobal = await Shot("global_teil_deckend");
            Check($"Global an, Teil deckend gegen nur global: "
                  + $"{DifferentPixels(global, partGlobal):N0} Bildpunkte geändert",
                  DifferentPixels(global, partGlobal) > 0);
            GlobalTransparent = false;
            // Reset drops the part's own value and reports 0 %, which is different from an
            // explicit 0 that is still its own value.
            part.ResetTransparencyCommand.Execute(null);
            Check($"Zurücksetzen entfernt den eigenen Wert", !part.HasOwnTransparency
                  && part.TransparencyPercent == 0);
            /// Multiple selection. Both parts start out opaque, so a value
            /// that shows on both picked parts was the selection's own doing.
            var otherPart = assembly.Parts[index == 0 ? 1 : 0];
            part.IsSelected = otherPart.IsSelected = true;
            part.TransparencyPercent = 60;
            Check($"Mehrfachwahl: beide Teile 60 % ({part.TransparencyPercent}, "
                + $"{otherPart.TransparencyPercent})",
                part.TransparencyPercent == 60 && otherPart.TransparencyPercent == 60);
            /// Only the checked part keeps its 60 %.
            part.IsSelected = otherPart.IsSelected = false;
            otherPart.ResetTransparencyCommand.Execute(null);
            await Shot("teil_60");
            /// Expanded, so the window capture shows the parts.
            bool expandedBefore = assembly.IsExpanded;
            assembly.IsExpanded = true;
            // Part 0 gets a visible value so that the window capture shows a transparent part in
            // the list. When it is the checked part, its 60 % already shows.
            if (index != 0)
                assembly.Parts[0].TransparencyPercent = 40;
            await Task.Delay(800);
            RealWindowShot(Application.Current.MainWindow, $"{stem}_transparenz_teile_fenster.png");
            // When the checked part is index 0, it is left as it is.
            if (index != 0)
                assembly.Parts[0].ResetTransparencyCommand.Execute(null);
            assembly.IsExpanded = expandedBefore;
        }
        /// Save and reopen the scene, and check that each transparency value
        /// comes back from the file.
        string scene = Path.Combine(Path.GetTempPath(),
            $"ViewIt3D_transparenz_{Environment.ProcessId}.vit3d");
        panel.TransparencyPercent = 35;
        panel.Transparent = true;
        GlobalTransparencyPercent = 70;
        GlobalTransparent = true;
        WriteSceneFile(scene);
        /// Everything off again, so a value that is still present after the
        /// reopen had to come from the file.
        panel.Transparent = false;
        GlobalTransparent = false;
        // The global value is set to 20 so that only the file can bring back 70.
        GlobalTransparencyPercent = 20;
        // The checked part's 60 % is cleared, so after the reopen it can only come from the file.
        if (assembly is not null)
            assembly.Parts[index].ResetTransparencyCommand.Execute(null);
        string opened = await OpenSceneAsync(scene);
        text.AppendLine("        Szene geöffnet: "
                        + (opened.Length > 0 ? opened : "ohne Meldung"));
        var restored = Objects.FirstOrDefault(o => o.CanBeTransparent);
        Check("Szenendatei Objekt: durchsichtig "
              + $"{restored?.Transparent}, {restored?.TransparencyPercent} %",
              restored is not null && restored.Transparent
              && restored.TransparencyPercent == 35);
        Check($"Szenendatei global: {GlobalTransparent}, "
              + $"{GlobalTransparencyPercent} %",
              GlobalTransparent && GlobalTransparencyPercent == 70);
        if (assembly is not null)
        {
            // The objects are looked up again after the reopen, so the values checked are those of
            // the loaded scene.
            var sceneParts = Objects.FirstOrDefault(o => o.IsAssembly)
                ?.Parts[index];
            Check($"Szenendatei Teil {index}: eigener Wert "
                  + $"{sceneParts?.HasOwnTransparency}, "
                  + $"{sceneParts?.TransparencyPercent} %",
                  sceneParts is not null && sceneParts.HasOwnTransparency
                  && sceneParts.TransparencyPercent == 60);
            /// Back to opaque, so the mode checks below run against a
            /// model that is still unchanged.
            sceneParts?.ResetTransparencyCommand.Execute(null);
        }
        File.Delete(scene);
        // restored may be null if the reopened scene has no object with surfaces.
        if (restored is not null) restored.Transparent = false;
        GlobalTransparent = false;
        await Shot("nach_szene_deckend");
        /// The crosshair cursor shows only in the picking modes.
        Check($"Ohne Pick-Modus: {_viewport.CursorForTest()}",
              _viewport.CursorForTest() != "Fadenkreuz");
        MeasureMode = true;
        Check($"Messen: {_viewport.CursorForTest()}",
              _viewport.CursorForTest() == "Fadenkreuz");
        MeasureMode = false;
        GeometryPlane = true;
        Check($"Antasten Ebene: {_viewport.CursorForTest()}",
              _viewport.CursorForTest() == "Fadenkreuz");
        GeometryPlane = false;
        // The command arms the align mode, and the crosshair has to show right away.
        AlignToSurfaceCommand.Execute(null);
        Check($"Senkrecht auf Fläche: {_viewport.CursorForTest()}",
              _viewport.CursorForTest() == "Fadenkreuz");
        // The flag is cleared directly to leave align mode without a click.
        _viewport.AlignOnNextClick = false;
        Check($"Wieder aus: {_viewport.CursorForTest()}",
              _viewport.CursorForTest() != "Fadenkreuz");
        text.Insert(0, failed == 0 ? "Alles ok\n" : $"{failed} FEHLER\n");
        return text.ToString();
    }
}
