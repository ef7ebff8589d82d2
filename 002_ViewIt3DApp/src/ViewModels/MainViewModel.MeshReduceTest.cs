/*
 * Runs a self-test of mesh reduction on the first scene object, so Objects must hold at least one
 * entry because Objects[0] is read unchecked. It opens the reduce dialog once for a screenshot,
 * then reduces the object to an STL file in fast, print and filled print mode. During each run a
 * DispatcherTimer samples the progress value, and afterwards the returned result, the loaded copy,
 * the target file, visibility and edge counts are checked. Every check is ANDed into one flag, and
 * the log that is returned ends with the overall verdict.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Meshing;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// Selbsttest der Netzreduktion: reduziert das erste Objekt in allen Modi und prüft
    /// Fortschrittsbalken, Dreieckszahl, Kanten, Zieldatei und das erneute Laden.
    private async Task<string> TestMeshReduceAsync(string stem)
    {
        var log = new StringBuilder();
        Window main = Application.Current.MainWindow;
        SceneObjectViewModel source = Objects[0];
        long sourceTriangles = source.Model.TriangleCount;
        log.AppendLine($"Quelle: {sourceTriangles:N0} Dreiecke");

        var dialog = new MeshReduceDialog(source.Name, sourceTriangles, MeshReduceMode.Print, false, 0.02)
        {
            Owner = main
        };
        dialog.Show();
        // Waits before the screenshot so the dialog is actually on screen; it is closed again
        // without being used.
        await Task.Delay(800);
        RealWindowShot(dialog, stem + "_reduzieren_dialog.png");
        dialog.Close();

        bool ok = true;
        var cases = new (MeshReduceMode Mode, bool Fill, string Name)[]
        {
            (MeshReduceMode.Fast, false, "schnell"),
            (MeshReduceMode.Print, false, "druck"),
            (MeshReduceMode.Print, true, "druck_gefuellt")
        };

        foreach (var (mode, fill, name) in cases)
        {
            string target = stem + "_reduziert_" + name + ".stl";
            // Removing an old target means the later File.Exists checks only see output from this
            // run.
            if (File.Exists(target)) File.Delete(target);
            // The object count before the run is used to recognise exactly one newly loaded object
            // afterwards.
            int countBefore = Objects.Count;

            var samples = new List<double>();
            bool barSeen = false;
            bool shot = false;
            string midStatus = "";
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            timer.Tick += (_, _) =>
            {
                // Samples are taken only while a reduction is running, so a very short run can
                // leave the list empty.
                if (!IsReducing) return;
                samples.Add(ReducePercent);
                if (IsReducing) barSeen = true;
                // The third sample triggers a single mid-run screenshot and records the status
                // text at that moment.
                if (!shot && samples.Count >= 3)
                {
                    shot = true;
                    midStatus = StatusText;
                    if (main != null) RealWindowShot(main, stem + "_reduziert_" + name + "_laeuft.png");
                }
            };
            timer.Start();

            MeshReduceResult? result = await ReduceMeshToFileAsync(source, mode, fill, 0.02, target);
            timer.Stop();

            // Each consecutive pair must be non-decreasing; with zero or one sample Zip yields no
            // pairs and the result is true. For example, 10, 40, 40, 85 passes, while 10, 40, 30
            // fails.
            bool rising = samples.Zip(samples.Skip(1)).All(p => p.Second >= p.First);
            // Looks for a load-history entry whose key matches this mode and fill and whose size
            // equals the source triangle count.
            bool remembered = _settings.LoadHistory.Any((LoadRecord h) =>
                h.Key == ReduceKey(mode, fill) && h.Size == sourceTriangles);
            // A successful run must also have left such a history entry. If samples exist, a
            // reduction must have been seen and the progress must have stayed below 100.
            bool barOk = !IsReducing && rising
                && (samples.Count == 0 || barSeen && samples.Max() < 100)
                && (result is null || remembered);
            ok &= barOk;
            log.AppendLine($"{name}: Balken {barOk}: {samples.Count} Stände, {(samples.Count > 0 ? $"{samples.Min():0} bis {samples.Max():0} %" : "zu kurz für eine Probe")}, steigend {rising}, "
                + $"echter Balken zu sehen {barSeen}, Schätzung {_reduceEstimate:0.00} s, Dauer gemerkt {remembered}"
                + (midStatus.Length > 0 ? ", Status unterwegs „" + midStatus + "“" : ""));

            await Task.Delay(500);

            // A failed reduction fails the test and skips the remaining checks for this case.
            if (result is null)
            {
                log.AppendLine($"{name}: FEHLER, Status „{StatusText}“");
                ok = false;
                continue;
            }

            // Counts as loaded only if exactly one object was added; that object is taken as the
            // last one in the list.
            SceneObjectViewModel? loaded = Objects.Count == countBefore + 1 ? Objects[^1] : null;
            bool fewer = result.Triangles < result.TrianglesBefore && result.Triangles > 0;
            bool sameCount = loaded != null && loaded.Model.TriangleCount == result.Triangles;
            bool hidden = !source.Visible;
            // Fast mode skips the edge check. Filled output must be watertight, and unfilled print
            // output must have no non-manifold edges and still some open edges.
            bool edgesOk = mode == MeshReduceMode.Fast
                || (fill ? result.Watertight : result.NonManifoldEdges == 0 && result.OpenEdges > 0);
            ok &= fewer && sameCount && hidden && edgesOk && File.Exists(target);

            string within = result.Within99?.ToString("0.0000", CultureInfo.InvariantCulture) ?? "–";
            log.AppendLine($"{name}: {result.TrianglesBefore:N0} → {result.Triangles:N0} Dreiecke, offene Kanten {result.OpenEdgesBefore} → {result.OpenEdges}, "
                + $"Mehrfachkanten {result.NonManifoldEdges}, 99 % näher als {within}");
            log.AppendLine($"  weniger Dreiecke {fewer}, Datei {(File.Exists(target) ? new FileInfo(target).Length : 0L):N0} Byte, geladen mit gleicher Dreieckszahl {sameCount}, "
                + $"Original ausgeblendet {hidden}, geschlossen {result.Watertight}");
            log.AppendLine($"  Status „{StatusText}“");

            if (main != null)
                RealWindowShot(main, stem + "_reduziert_" + name + ".png");

            if (mode == MeshReduceMode.Fast)
            {
                // Die gerade geladene Zieldatei darf nicht noch einmal überschrieben werden.
                bool rejected = await ReduceMeshToFileAsync(source, mode, fill, 0.02, target) is null
                    && Objects.Count == countBefore + 1;
                ok &= rejected;
                log.AppendLine($"  geladene Zieldatei abgelehnt {rejected}");
            }

            // After every case except the last, the loaded copy is removed and the source is shown
            // again, so each case starts from the same scene.
            if (name != cases[^1].Name)
            {
                if (loaded != null) Remove(loaded);
                source.Visible = true;
                await Task.Delay(300);
            }
        }

        log.AppendLine(ok ? "ALLES IN ORDNUNG" : "FEHLER");
        return log.ToString();
    }
}
