/*
 * Runs a self-test of part picking in the viewport and returns a text report. It fits the view,
 * probes a pixel grid for distinct clickable parts, and clicks up to twelve of them to check
 * selection, highlight and depth. The depth checks redraw with other objects and parts hidden. It
 * then checks a click into empty space, measure mode and selection from the tree, with an optional
 * repeat run. Every state change is followed by NextFrame, so depth and pick reads see the updated
 * picture. A shared fail counter feeds the header line inserted at the end.
 */
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Klickt ein Raster über das Bild und prüft Teilewahl, Aufhellung und Tiefe.</summary>
    public async Task<string> RunPartPickTestAsync(string stem)
    {
        var text = new StringBuilder();
        int fails = 0;

        // Writes one OK/FEHLER line and counts failures; fails decides the header added at the
        // end.
        void Check(string name, bool ok, string detail)
        {
            if (!ok)
                fails++;
            text.Append(ok ? "OK      " : "FEHLER  ").Append(name);
            if (!string.IsNullOrEmpty(detail))
                text.Append(" (").Append(detail).Append(')');
            text.AppendLine();
        }

        // Completes once the viewport has drawn the next picture.
        Task NextFrame()
        {
            var drawn = new TaskCompletionSource();
            void OnFrame()
            {
                // The handler removes itself so the task completes on one frame only, and it is
                // attached before Invalidate so the frame that call triggers cannot be missed.
                _viewport.FrameRendered -= OnFrame;
                drawn.TrySetResult();
            }
            _viewport.FrameRendered += OnFrame;
            _viewport.Invalidate();
            return drawn.Task;
        }

        // Waiting a frame after FitAll makes PixelSize and the pick and depth reads reflect the
        // fitted view.
        _viewport.FitAll();
        await NextFrame();
        (int width, int height) = _viewport.PixelSize;
        _viewport.SaveScreenshot(stem + "_teil_vorher.png", 1d, false);

        var samples = new List<(int X, int Y, SceneObjectViewModel Owner, int Part)>();
        Stopwatch watch = Stopwatch.StartNew();
        int probes = 0;
        for (int row = 1; row < 12; row++)
        {
            for (int col = 1; col < 16; col++)
            {
                // The grid covers 15 × 11 interior points and skips the border. For example, width
                // 1600 gives x from 100 to 1500 in steps of 100, for 165 probes.
                int x = width * col / 16;
                int y = height * row / 12;
                probes++;
                if (_viewport.PartAt(x, y) is not { } hit)
                    continue;
                SceneObjectViewModel? owner = Objects.FirstOrDefault(o => ReferenceEquals(o.Model, hit.Item1));
                // A hit is kept only for a known object, and only once per object and part. All
                // four neighbours 2 pixels away must hit the same thing, so clicks at part edges
                // are not used.
                if (owner != null
                    && !samples.Any(s => s.Owner == owner && s.Part == hit.Item2)
                    && !new[] { (2, 0), (-2, 0), (0, 2), (0, -2) }.Any(d => _viewport.PartAt(x + d.Item1, y + d.Item2) != hit))
                    samples.Add((x, y, owner, hit.Item2));
            }
        }
        // The time per probe also includes up to four neighbour probes, because only grid points
        // are counted.
        text.AppendLine($"Raster {probes} Bildpunkte, {samples.Count} verschiedene Teile getroffen, {watch.Elapsed.TotalMilliseconds / Math.Max(1, probes):0.0} ms je Abfrage");
        Check("Überhaupt Teile getroffen", samples.Count > 0, "");

        int checkedParts = 0;
        // The camera is snapshotted because the sample pixels are valid only for this exact view.
        Vec3d eye = _viewport.Camera.Eye;
        Vec3d forward = _viewport.Camera.Forward;
        foreach ((int x, int y, SceneObjectViewModel owner, int part) in samples.Take(12))
        {
            if ((_viewport.Camera.Eye - eye).Length > 1e-06 || (_viewport.Camera.Forward - forward).Length > 1e-09)
            {
                Check("Ansicht während des Tests unverändert", false, "wurde von außen bewegt (Mausrad, SpaceMouse?), übrige Klicks übersprungen");
                break;
            }

            await NextFrame();
            _viewport.ClickForTest(x, y);
            // A short wait before reading selection state, which the click updates.
            await Task.Delay(60);
            string partName = part >= 0 && part < owner.Parts.Count ? owner.Parts[part].Name : "(ohne Bauteile)";
            // For a part, the object must be selected, have that part selected and be expanded. A
            // negative part means an object without parts, where no part may be selected.
            bool selected = Selected == owner && (part >= 0
                ? owner.SelectedPart?.Index == part && owner.IsExpanded
                : owner.SelectedPart == null);
            int? expected = part < 0 ? null : part;
            // At most one object may have a selected part, and the model's PickedPart must match
            // (null when there is no part).
            bool highlighted = Objects.Count(o => o.SelectedPart != null) <= 1
                && owner.Model.PickedPart == expected;
            Check($"Klick ({x}, {y}) → {owner.Name} / {partName}", selected & highlighted,
                "gewählt " + Selected?.Name + " / " + (Selected?.SelectedPart?.Name ?? "-"));
            if (part < 0)
                continue;

            // Screenshots are taken only for the first part with an index.
            if (checkedParts == 0)
            {
                await NextFrame();
                _viewport.SaveScreenshot(stem + "_teil_gewaehlt.png", 1d, false);
                Window? window = Application.Current.MainWindow;
                if (window != null)
                {
                    await Task.Delay(300);
                    RealWindowShot(window, stem + "_teil_fenster.png");
                }
            }

            // Depth read right after the click is compared with depth after a fresh frame. A note
            // is written if it was missing or the picture size changed.
            double? depthAtClick = _viewport.DepthAtForTest(x, y);
            (int, int) sizeAtClick = _viewport.PixelSize;
            await NextFrame();
            double? depthAll = _viewport.DepthAtForTest(x, y);
            if (depthAtClick == null || sizeAtClick != (width, height))
                text.AppendLine($"  Hinweis: gleich nach dem Klick Tiefe {depthAtClick?.ToString("0.###") ?? "keine"}, Bildgröße {sizeAtClick}, nach frischem Bild {depthAll?.ToString("0.###") ?? "keine"}");

            // Hidden parts are snapshotted so the isolation below can be undone exactly.
            HashSet<int> hiddenBefore = owner.Model.HiddenParts.ToHashSet();
            List<SceneObjectViewModel> others = Objects.Where(o => o != owner).ToList();
            // Only the clicked part is left visible; its depth at the pixel must equal depthAll.
            foreach (SceneObjectViewModel other in others)
                other.Model.Visible = false;
            for (int i = 0; i < owner.Parts.Count; i++)
            {
                if (i != part)
                    owner.Model.HiddenParts.Add(i);
            }
            await NextFrame();
            double? depthPartOnly = _viewport.DepthAtForTest(x, y);

            // Restores the hidden set and then hides just the clicked part, so the pixel must show
            // something farther away or nothing.
            owner.Model.HiddenParts.Clear();
            owner.Model.HiddenParts.UnionWith(hiddenBefore);
            owner.Model.HiddenParts.Add(part);
            foreach (SceneObjectViewModel other in others)
                other.Model.Visible = true;
            await NextFrame();
            double? depthWithoutPart = _viewport.DepthAtForTest(x, y);

            // Final restore; each part view model refreshes its visibility flag afterwards.
            owner.Model.HiddenParts.Clear();
            owner.Model.HiddenParts.UnionWith(hiddenBefore);
            foreach (PartViewModel p in owner.Parts)
                p.RefreshVisible();
            await NextFrame();

            // Tolerances are relative with a floor. For all=10, only must be within 0.02; for
            // front=10, the depth without the part must exceed 10.001.
            bool sameDepth = depthAll is double all && depthPartOnly is double only
                && Math.Abs(all - only) <= Math.Max(all * 0.002, 1e-06);
            bool behind = depthWithoutPart == null
                || (depthAll is double front && depthWithoutPart > front + Math.Max(front * 0.0001, 1e-06));
            Check("  Bild bestätigt " + partName, sameDepth & behind,
                $"Tiefe alle {depthAll:0.###}, nur das Teil {depthPartOnly:0.###}, ohne das Teil {depthWithoutPart?.ToString("0.###") ?? "nichts"}");
            checkedParts++;
        }

        (int X, int Y)? empty = null;
        // A finer 31 × 23 grid looks for the first pixel with no depth and stops there.
        for (int row = 1; row < 24 && empty == null; row++)
        {
            for (int col = 1; col < 32 && empty == null; col++)
            {
                int x = width * col / 32;
                int y = height * row / 24;
                if (_viewport.DepthAtForTest(x, y) == null)
                    empty = (x, y);
            }
        }
        if (empty is { } blank)
        {
            _viewport.ClickForTest(blank.X, blank.Y);
            await Task.Delay(60);
            Check("Klick ins Leere hebt die Wahl auf", Objects.All(o => o.SelectedPart == null && o.Model.PickedPart == null), "");
        }
        else
        {
            text.AppendLine("Kein leerer Bildpunkt gefunden, Klick ins Leere übersprungen");
        }

        var withPart = samples.FirstOrDefault(s => s.Part >= 0);
        // With no sample that has a part, the default tuple has a null Owner, and these checks are
        // skipped.
        if (withPart.Owner != null)
        {
            // Clears the selection first, so any selected part afterwards would come from the
            // measure-mode click.
            PickPart(null, -1);
            MeasureMode = true;
            _viewport.ClickForTest(withPart.X, withPart.Y);
            await Task.Delay(60);
            Check("Mit Messwerkzeug wählt der Klick kein Teil", Objects.All(o => o.SelectedPart == null), "");
            MeasureMode = false;
            // Selecting in the tree must set PickedPart without a click, and clearing it must
            // reset it.
            withPart.Owner.SelectedPart = withPart.Owner.Parts[withPart.Part];
            await NextFrame();
            Check("Wahl im Baum hellt das Teil im Bild auf", withPart.Owner.Model.PickedPart == withPart.Part, "");
            withPart.Owner.SelectedPart = null;
            await NextFrame();
            Check("Abwahl im Baum nimmt die Aufhellung weg", withPart.Owner.Model.PickedPart == null, "");
        }

        if (Environment.GetCommandLineArgs().Contains("--partpickrepeat") && samples.Count > 0)
        {
            int[] missing = new int[2];
            int[] clicks = new int[2];
            for (int i = 0; i < 40; i++)
            {
                int mode = i % 2;
                // The 40 clicks alternate between part picking and measure mode. Each sample is
                // used once per mode, cycling through samples; missing counts clicks with no depth
                // right after them.
                var sample = samples[i / 2 % samples.Count];
                MeasureMode = mode == 1;
                await NextFrame();
                _viewport.ClickForTest(sample.X, sample.Y);
                await Task.Delay(60);
                clicks[mode]++;
                if (_viewport.DepthAtForTest(sample.X, sample.Y) == null)
                    missing[mode]++;
                MeasureMode = false;
                // Each round resets measure mode, measurements and selection so rounds do not
                // influence each other.
                ClearMeasurementsForTest();
                PickPart(null, -1);
            }
            text.AppendLine($"Tiefe fehlt gleich nach dem Klick: mit Teilewahl {missing[0]} von {clicks[0]}, mit Messwerkzeug {missing[1]} von {clicks[1]}");
        }

        _viewport.SaveScreenshot(stem + "_teil_nachher.png", 1d, false);
        // The header goes in front so the overall result is the first line.
        text.Insert(0, fails == 0 ? "ALLES RICHTIG\n" : $"{fails} FEHLER\n");
        return text.ToString();
    }
}
