/*
 * Test routines of the main view model that drive the live application state and windows. They
 * report their findings as German text lines and write screenshots under a file stem given by the
 * caller. The point alignment test gets a true pose from AlignAsync and moves the measured object
 * away by a known rigid transform. It then steers the point alignment window through picks,
 * clicks, injected point sets, apply, revert and undo, and compares each pose with the ones it
 * recorded. The texture and deviation tests set Reference, Measured and the deviation settings
 * before calling ComputeDeviationAsync. The static helpers capture a window through GDI, check an
 * exported point file against its source, and count pixels in one color range.
 */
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
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Services;
using Key = System.Windows.Input.Key;
using MouseButton = System.Windows.Input.MouseButton;
using Cursors = System.Windows.Input.Cursors;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Wpf.Ui.Appearance;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
#pragma warning disable CS1998
    /// <summary>
    /// Returns a report that has one line per check. It also saves screenshots named stem plus a
    /// suffix. The object ends at the pose it had in the file, because the final step runs
    /// ResetAlignmentCommand.
    /// </summary>
    internal async Task<string> PointAlignForTestAsync(string stem)
    {
        var text = new System.Text.StringBuilder();
        // Reference and Measured are the first two distinct objects that have meshes.
        Reference = Objects.FirstOrDefault(o => o.Model.HasMeshes);
        Measured = Objects.FirstOrDefault(o => !ReferenceEquals(o, Reference) && o.Model.HasMeshes);
        if (Reference is null || Measured is null) return "Punkt-Ausrichtung: zu wenige Netze";

        var inFile = Measured.Model.Pose;
        await AlignAsync(true);                        // die wahre Lage fürs Prüfen
        var truth = Measured.Model.Pose;
        text.AppendLine($"Wahre Lage: {AlignmentInfo}");

        // Composing known after truth means that known.Apply maps any point on the truly aligned
        // measured object to where it now lies. For this reason the exact measured points later
        // are known.Apply of the reference points.
        var known = ViewIt3D.Core.Analysis.RigidTransform.FromSmall(
            0.9, -0.6, 1.7, new ViewIt3D.Core.Geometry.Vec3d(800, -1500, 300));
        Measured.Model.Pose = known.After(truth);
        Reference.Visible = false;
        var atOpen = Measured.Model.Pose;
        // This baseline is used at the end to check that the whole window adds exactly one undo
        // step.
        var undoAtOpen = _undo.Count;

        var window = CreatePointAlignWindow();
        window.Show();                                 // die Ansichten brauchen ein sichtbares Fenster
        // Gives the window time to lay out and render before PixelSize and ResultSummary are read.
        await Task.Delay(1500);
        var (w, h) = window.ReferenceViewport.PixelSize;
        text.AppendLine($"Fenster offen, Ansichten {w}×{h} und "
            + $"{window.MeasuredViewport.PixelSize.Item1}×{window.MeasuredViewport.PixelSize.Item2}");
        text.AppendLine("Ohne Punkte: " + window.ResultSummary);

        var main0 = System.Windows.Application.Current.MainWindow as ViewIt3D.App.Views.MainWindow;

        // Names the viewport that holds the SpaceMouse now. Any other target, or a missing main
        // window, yields "falsch".
        string SpaceMouseOwner()
        {
            var target = main0?.SpaceMouseTarget;
            return ReferenceEquals(target, window.ReferenceViewport) ? "Referenz"
                : ReferenceEquals(target, window.MeasuredViewport) ? "Messdaten"
                : ReferenceEquals(target, _viewport) ? "Hauptansicht" : "falsch";
        }
        text.AppendLine($"SpaceMouse beim Öffnen: {SpaceMouseOwner()}");
        window.MeasuredViewport.MouseMoveForTest(40, 40);
        await Task.Delay(100);
        text.AppendLine($"SpaceMouse nach Maus rechts: {SpaceMouseOwner()}");

        var before = window.MeasuredViewport.Camera.Eye;
        // Feeds one six-axis input to the current target. The eye displacement shows whether the
        // right camera moved. FitAll then restores a full view for the screenshot.
        main0?.SpaceMouseTarget?.ApplySixDof(0.3, 0, 0, 0, 1, 0, 0.5, 0.1);
        var moved = (window.MeasuredViewport.Camera.Eye - before).Length;
        window.MeasuredViewport.FitAll();
        text.AppendLine($"Kappe bewegt die rechte Kamera um {moved:0} mm");
        await Task.Delay(100);

        RealWindowShot(window, stem + "_rahmen.png");

        // Both viewports get a leave before the left one is hovered, so the owner reported next
        // comes from that hover.
        window.MeasuredViewport.LeaveForTest();
        window.ReferenceViewport.LeaveForTest();

        // Links gilt dasselbe.
        window.ReferenceViewport.MouseMoveForTest(40, 40);
        await Task.Delay(100);
        text.AppendLine($"SpaceMouse nach Maus links: {SpaceMouseOwner()}");
        window.ReferenceViewport.FitAll();
        await Task.Delay(300);

        // Treffer wählen, die weit auseinanderliegen.
        var pixels = new List<(int X, int Y)>();
        var hits = new List<ViewIt3D.Core.Geometry.Vec3d>();
        // Probes the central two thirds in 12 px steps. For a 600×450 view, x runs 100..496 and y
        // runs 75..363, which gives 34×25 = 850 probes. The 400 limit is checked only before each
        // row, so the last row can add more.
        for (int y = h / 6; y < h * 5 / 6 && hits.Count < 400; y += 12)
            for (int x = w / 6; x < w * 5 / 6; x += 12)
                if (window.ReferenceViewport.PickScene(x, y) is { } hit)
                {
                    pixels.Add((x, y));
                    hits.Add(hit);
                }
        // With fewer than three hits no triangle can be formed, so the window is closed and the
        // report ends here.
        if (hits.Count < 3) { window.Close(); return text.AppendLine($"Zu wenige Treffer auf der Referenz: {hits.Count}").ToString(); }
        // a is the first hit and b is the one farthest from it. c maximizes the smaller of its
        // squared distances to a and b, which gives a wide, non-degenerate triangle. Squared
        // distances pick the same maxima without a square root.
        int a = 0, b = hits.Select((p, i) => (Vec3d.DistanceSquared(p, hits[0]), i)).MaxBy(t => t.Item1).i;
        // Unit direction from a to b. Later it serves as a probe: a residual transform moves it by
        // 0 when the pose matches the truth.
        var axis = (hits[b] - hits[a]).Normalized();
        int c = hits.Select((p, i) => (
            System.Math.Min(Vec3d.DistanceSquared(p, hits[a]), Vec3d.DistanceSquared(p, hits[b])), i)).MaxBy(t => t.Item1).i;

        foreach (var i in new[] { a, b, c })
        {
            window.ReferenceViewport.ClickForTest(pixels[i].X, pixels[i].Y);
            await Task.Delay(150);
        }
        text.AppendLine($"Nach 3 Klicks links: {window.ReferenceCount} Punkte");

        // A fourth click at a known hit tests the limit of three reference points. The count is
        // expected to stay 3.
        window.ReferenceViewport.ClickForTest(pixels[a].X, pixels[a].Y);
        text.AppendLine($"Vierter Klick links wird ignoriert: {window.ReferenceCount} Punkte");

        var (i2, j2) = window.MeasuredViewport.PixelSize;
        // Scans the middle third in 8 px steps and stops at the first pickable pixel, so it clicks
        // at most once. If nothing is pickable, the count stays 0.
        for (int y = j2 / 3; y < j2 * 2 / 3 && window.MeasuredCount == 0; y += 8)
            for (int x = i2 / 3; x < i2 * 2 / 3 && window.MeasuredCount == 0; x += 8)
                if (window.MeasuredViewport.PickScene(x, y) is not null)
                    window.MeasuredViewport.ClickForTest(x, y);
        text.AppendLine($"Klick rechts: {window.MeasuredCount} Punkt");

        // Die Punkte so einsetzen, als habe jemand sie angeklickt.
        var reference = new[] { hits[a], hits[b], hits[c] };
        // Sets perfect correspondences: each measured point is the exact image of its reference
        // point under known.
        window.SetPointsForTest(reference, reference.Select(known.Apply).ToArray());
        // Die Vorschau rechnet im Hintergrund.
        await Task.Delay(500);
        text.AppendLine("Anzeige: " + window.ResultSummary);

        window.ReferenceViewport.SaveScreenshot(stem + "_links.png");
        window.MeasuredViewport.SaveScreenshot(stem + "_rechts.png");
        RealWindowShot(window, stem + "_fenster.png");

        // Swaps the first two measured points, so the pairs no longer correspond. The summary
        // shows how the preview reacts.
        window.SetPointsForTest(reference,
            new[] { reference[1], reference[0], reference[2] }.Select(known.Apply).ToArray());
        text.AppendLine("Vertauscht: " + window.ResultSummary);
        await Task.Delay(300);
        RealWindowShot(window, stem + "_vertauscht.png");
        // The pose after the previews. The next check expects that setting points alone leaves it
        // unchanged.
        var moved0 = Measured.Model.Pose;

        window.SetPointsForTest(reference, reference.Select(known.Apply).ToArray());
        text.AppendLine($"Punkte gesetzt, Lage unverändert: {Measured.Model.Pose == moved0}");

        // Exakt angeklickt: die Ausrichtung ergibt die wahre Lage zurück.
        window.Refine = false;
        // With Refine off, the alignment comes from the three point pairs alone.
        await window.ApplyAsync();
        text.AppendLine($"Exakte Punkte: größter Versatz gegen die wahre Lage "
            + $"{(Measured.Model.Pose.After(truth.Inverted() ?? RigidTransform.Identity).Apply(axis) - axis).Length:0.0000} mm");
        text.AppendLine("Anzeige danach: " + window.ResultSummary);
        await Task.Delay(800);
        RealWindowShot(window, stem + "_ergebnis.png");

        // Revert is expected to bring back moved0, and the point counts show what it left in the
        // window.
        window.Revert();
        text.AppendLine($"Rückgängig: Lage wie vorher {Measured.Model.Pose == moved0}, "
            + $"Punkte {window.ReferenceCount}/{window.MeasuredCount}");
        text.AppendLine("Anzeige danach: " + window.ResultSummary);
        await Task.Delay(300);

        // Klick-Ungenauigkeit: ein Millimeter daneben, ohne und mit Best-Fit ausgerichtet.
        var slip = new[] { new Vec3d(0.8, -0.5, 0.3), new Vec3d(-0.6, 0.7, -0.4), new Vec3d(0.5, 0.6, 0.7) };
        // The slip is added before known is applied, so each measured point is off its true image
        // by the rotated slip.
        window.SetPointsForTest(reference, reference.Select((p, i) => known.Apply(p + slip[i])).ToArray());
        text.AppendLine("Mit 1 mm Klick-Fehler: " + window.ResultSummary);
        await window.ApplyAsync();
        text.AppendLine($"1 mm Klick-Fehler, ohne Best-Fit: Versatz bis "
            + $"{(Measured.Model.Pose.After(truth.Inverted() ?? RigidTransform.Identity).Apply(axis) - axis).Length:0.000} mm");
        // Reverting between the two runs makes the refined alignment start from the same pose as
        // the unrefined one.
        window.Revert();
        window.Refine = true;
        await window.ApplyAsync();
        text.AppendLine($"1 mm Klick-Fehler, mit Best-Fit: Versatz bis "
            + $"{(Measured.Model.Pose.After(truth.Inverted() ?? RigidTransform.Identity).Apply(axis) - axis).Length:0.000} mm");
        text.AppendLine("Anzeige danach: " + window.ResultSummary);

        window.Close();
        await Task.Delay(200);
        // Once the window closes, the SpaceMouse target is expected to return to the main
        // viewport.
        text.AppendLine($"SpaceMouse nach dem Schließen: {(ReferenceEquals(main0?.SpaceMouseTarget, _viewport) ? "Hauptansicht" : "falsch")}");
        text.AppendLine($"Referenz wieder sichtbar: {Reference.Visible}");
        // Waits up to five seconds for full detail so the screenshot does not catch a reduced
        // level of detail.
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(5));
        _viewport.SaveScreenshot(stem + "_ausgerichtet.png");

        ActivePanel = "Deviation";
        await Task.Delay(500);
        if (System.Windows.Application.Current.MainWindow is { } mainWin)
            RealWindowShot(mainWin, stem + "_panel.png");

        text.AppendLine($"Ein Rückgängig-Schritt für das ganze Fenster: {_undo.Count == undoAtOpen + 1}");
        { var key = Key.Z; var mod = ModifierKeys.Control; HandleKey(key, mod); }
        text.AppendLine($"Strg+Z nach dem Schließen: Lage wie vor dem Fenster {Measured.Model.Pose == atOpen}");

        text.AppendLine($"Zurücksetzen wählbar: {ResetAlignmentCommand.CanExecute(null)}");
        // Resetting is expected to bring back inFile, the pose read from the file before any
        // alignment.
        ResetAlignmentCommand.Execute(null);
        text.AppendLine($"Ausrichtung zurückgesetzt: Lage wie in der Datei {Measured.Model.Pose == inFile}");
        return text.ToString();
    }
#pragma warning restore CS1998

    /// <summary>
    /// Needs an object with a texture and returns early otherwise. Saves views with file colors off
    /// and on for every object, then runs a deviation check if a second mesh object exists.
    /// </summary>
    internal async Task<string> TextureForTestAsync(string stem)
    {
        var text = new System.Text.StringBuilder();
        var first = Objects.FirstOrDefault(o => o.Model.HasTexture);
        if (first is null) return "Kein Objekt mit Textur";
        text.AppendLine($"Farben aus der Datei wählbar: {first.HasFileColors}, an: {first.UseFileColors}");

        foreach (var o in Objects) o.UseFileColors = false;
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(3));
        _viewport.SaveScreenshot(stem + "_ohne_textur.png");

        foreach (var o in Objects) o.UseFileColors = true;
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(3));
        _viewport.SaveScreenshot(stem + "_mit_textur.png");

        var measured = Objects.FirstOrDefault(o => !ReferenceEquals(o, first) && o.Model.HasMeshes);
        if (measured is not null)
        {
            // The textured object becomes the reference. Tolerance 0.5 and range 5 set the
            // deviation computation before it runs.
            Reference = first;
            Measured = measured;
            Tolerance = 0.5;
            Range = 5;
            await ComputeDeviationAsync();
            text.AppendLine(DeviationSummary);
            await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(3));
            _viewport.SaveScreenshot(stem + "_abweichung.png");
        }
        return text.ToString();
    }

    /// <summary>
    /// Captures the window as the screen shows it, through a GDI memory bitmap, and saves it as
    /// PNG.
    /// </summary>
    internal static void RealWindowShot(Window window, string path)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        var src = PresentationSource.FromVisual(window);
        // Converts device-independent units to pixels. At 150% scaling, M11 is 1.5, so an
        // ActualWidth of 1000 gives a 1500 px bitmap.
        double s = src?.CompositionTarget is { } c ? c.TransformToDevice.M11 : 1;
        int w = (int)(window.ActualWidth * s), h = (int)(window.ActualHeight * s);
        nint screen = ViewIt3D.App.Rendering.NativeMethods.GetDC(nint.Zero);
        nint dc = ViewIt3D.App.Rendering.NativeMethods.CreateCompatibleDC(screen);
        nint bmp = ViewIt3D.App.Rendering.NativeMethods.CreateCompatibleBitmap(screen, w, h);
        // The previous object is saved so it can be selected back before the bitmap is read and
        // deleted.
        nint old = ViewIt3D.App.Rendering.NativeMethods.SelectObject(dc, bmp);
        ViewIt3D.App.Rendering.NativeMethods.PrintWindow(hwnd, dc, 2);
        ViewIt3D.App.Rendering.NativeMethods.SelectObject(dc, old);
        var rendered = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
            bmp, nint.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rendered));
        using (var f = File.Create(path)) encoder.Save(f);
        // Frees the GDI bitmap, the memory DC and the screen DC after the PNG has been written.
        ViewIt3D.App.Rendering.NativeMethods.DeleteObject(bmp);
        ViewIt3D.App.Rendering.NativeMethods.DeleteDC(dc);
        ViewIt3D.App.Rendering.NativeMethods.ReleaseDC(nint.Zero, screen);
    }

    /// <summary>
    /// Prefers a mesh object whose name ends in ".step" as reference and falls back to the first
    /// mesh object. It aligns, computes the deviation and returns the names, the alignment info and
    /// the summary.
    /// </summary>
    public async Task<string> RunDeviationTestAsync()
    {
        Reference = Objects.FirstOrDefault(o => o.Model.HasMeshes && o.Name.EndsWith(".step", StringComparison.OrdinalIgnoreCase))
                    ?? Objects.FirstOrDefault(o => o.Model.HasMeshes);
        // The measured object is the first one other than Reference, and it is not required to
        // have meshes.
        Measured = Objects.FirstOrDefault(o => !ReferenceEquals(o, Reference));
        if (Reference is null || Measured is null) return "Abweichungstest: zu wenige Objekte";
        ActivePanel = "Deviation";
        await AlignAsync();
        // AlignmentInfo is read before ComputeDeviationAsync runs.
        string align = AlignmentInfo;
        await ComputeDeviationAsync();
        return $"Referenz {Reference.Name}, Messdaten {Measured.Name}\n{align}\n{DeviationSummary}";
    }

    /// <summary>
    /// Compares an exported point file with its source line by line and reports the largest
    /// position and direction errors. It then reads the export back with the XYZ importer.
    /// </summary>
    private string CheckExport(string path, SceneObject model)
    {
        // Parses with the invariant culture, so a comma is never a decimal mark here. The comma is
        // already a field separator.
        double D(string x) => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture);
        var pose = model.Pose;
        var origin = _scene.Origin ?? Vec3d.Zero;
        // The offset that is added to raw source coordinates before the pose. The scene origin is
        // added after it.
        var offset = _scene.OffsetOf(model) - model.Origin;
        char[] sep = { ' ', '\t', ',', ';', '\r' };
        var src = System.IO.File.ReadAllLines(model.Path, System.Text.Encoding.Latin1);
        var dst = System.IO.File.ReadAllLines(path, System.Text.Encoding.Latin1);
        long points = 0, spalten = 0, anders = 0, fremd = 0;
        double maxPos = 0, maxDir = 0;
        // Only indices present in both files are compared, so extra lines in either file are not
        // examined.
        for (int i = 0; i < System.Math.Min(src.Length, dst.Length); i++)
        {
            var a = src[i].Split(sep, StringSplitOptions.RemoveEmptyEntries);
            var b = dst[i].Split(sep, StringSplitOptions.RemoveEmptyEntries);
            // A point line has at least six fields and the same field count in both files. Its
            // first six fields must parse as numbers, or D throws.
            if (a.Length >= 6 && b.Length == a.Length)
            {
                points++;
                // Expected export position: the pose applied to source xyz plus offset, then the
                // scene origin added. Directions get only the pose's direction transform.
                var p = pose.Apply(new Vec3d(D(a[0]), D(a[1]), D(a[2])) + offset) + origin;
                var n = pose.TransformDirection(new Vec3d(D(a[3]), D(a[4]), D(a[5])));
                maxPos = System.Math.Max(maxPos, (new Vec3d(D(b[0]), D(b[1]), D(b[2])) - p).Length);
                maxDir = System.Math.Max(maxDir, (new Vec3d(D(b[3]), D(b[4]), D(b[5])) - n).Length);
                // Columns beyond the sixth are compared as text and must match exactly.
                for (int j = 6; j < a.Length; j++) { spalten++; if (a[j] != b[j]) anders++; }
                // Counts point lines whose raw length differs. For example, "1.5" written as
                // "1.50" changes the length even though the numbers match.
                if (src[i].Length != dst[i].Length) fremd++;
            }
        }
        // Mit unserer Schreibweise muss diese Datei wieder einlesbar sein.
        var probe = new ExportProbe();
        new ViewIt3D.Core.Import.XyzImporter().Import(path, probe, new ViewIt3D.Core.Import.ImportOptions());
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Rückprobe: {src.Length:N0} Zeilen Quelle, {dst.Length:N0} Ausgabe, {points:N0} Punktzeilen, größter Abstand {maxPos:0.00000000}, Richtung {maxDir:0.000000}; "
            + $"weitere Spalten {spalten:N0}, davon anders {anders:N0}; Zeilen anderer Länge {fremd:N0}; wieder eingelesen {probe.Points:N0} Punkte, {probe.Directions:N0} Richtungen");
    }

    /// <summary>
    /// Counts the pixels of a saved image whose color falls in one fixed box.
    /// </summary>
    private static int ArrowPixels(string path)
    {
        using var s = File.OpenRead(path);
        var frame = new FormatConvertedBitmap(BitmapDecoder.Create(
            s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Bgra32, null, 0);
        // Bgra32 has four bytes per pixel, so a row needs width×4 bytes and byte order is blue,
        // green, red, alpha.
        int stride = frame.PixelWidth * 4;
        var px = new byte[stride * frame.PixelHeight];
        frame.CopyPixels(px, stride, 0);
        int n = 0;
        // A pixel counts when red > 230, green is between 110 and 170 and blue < 60. For example,
        // (R 255, G 140, B 20) counts.
        for (int i = 0; i < px.Length; i += 4)
            if (px[i + 2] > 230 && px[i + 1] > 110 && px[i + 1] < 170 && px[i] < 60) n++;
        return n;
    }
}
