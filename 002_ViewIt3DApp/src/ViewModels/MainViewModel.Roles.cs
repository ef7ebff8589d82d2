/*
 * Builds the PDF deviation report and picks which scene objects act as reference and measured
 * data. WriteDeviationPdfAsync lays out A4 pages from top to bottom, tracking one running y
 * position shared with its local helpers. It captures its own viewport image when no report views
 * were collected, then saves the document on a worker thread. Role choice starts at
 * AssignRolesFromSelection or AssignMeasuredFrom, goes through TakeRoles and ApplyRoles, and in
 * follow mode FollowAsync recomputes in a loop. Pairs that arrive during a run are parked in
 * _followPending, and _followPair records the pair being computed so repeats are ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// Main application state: the 3D viewport and its scene, loading workflow and status line.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Writes the deviation report: object, viewport capture, colour chart with its limit lines, results with
    /// the colour-coded histogram, flags and measures, further views, and how to read the figures
    /// (flags restated per view when several views are combined).
    /// Taking the viewport image needs the UI thread, writing the document happens off it.
    /// </summary>
    private async Task WriteDeviationPdfAsync(string path, DeviationReportSource s)
    {
        var stats = s.Stats;
        // When no report views were collected, a single viewport capture is made into a temporary
        // PNG, and it is deleted again after saving.
        var ownImage = ReportViews.Count == 0;
        List<string> images;
        if (ownImage)
        {
            images = new(1);
            // The colour map, flags and measures are shown for the picture whatever panel is open.
            _reportOverlay = true;
            UpdateDeviationDisplay();
            try
            {
                images.Add(await CaptureReportViewAsync(
                    Path.Combine(Path.GetTempPath(), $"viewit3d_report_{Environment.ProcessId}.png")));
            }
            finally
            {
                // The overlay flag is reset in finally, so a failed capture does not leave the
                // viewport stuck in report mode.
                _reportOverlay = false;
                UpdateDeviationDisplay();
            }
        }
        else { images = ReportViews.Select(v => v.File).ToList(); }
        // images always holds at least one entry: the capture above, or one file per report view
        // when ReportViews is not empty.
        var imagePath = images[0];
        // flagSets has one entry per image so flagSets[i] lines up with images[i]; without flags
        // and measures every entry is empty and PdfFlagBlock skips it.
        List<IReadOnlyList<ReportFlag>> flagSets = s.WithFlagsAndMeasures
            ? (ownImage ? [VisibleReportFlags()] : ReportViews.Select(v => v.Flags).ToList())
            : images.Select(_ => (IReadOnlyList<ReportFlag>)Array.Empty<ReportFlag>()).ToList();

        PdfFontResolver.Install();
        var ci = CultureInfo.CurrentCulture;
        var doc = new PdfDocument();
        doc.Info.Title = s.Title;
        doc.Info.Creator = "VIEW IT 3D · SCAN IT 3D";
        var fTitle = new XFont("Segoe UI", 17, XFontStyleEx.Bold);
        var fHead = new XFont("Segoe UI", 10.5, XFontStyleEx.Bold);
        var fText = new XFont("Segoe UI", 9, XFontStyleEx.Regular);
        var fSmall = new XFont("Segoe UI", 7.5, XFontStyleEx.Regular);
        var fMono = new XFont("Consolas", 8.5, XFontStyleEx.Regular);
        var accent = XColor.FromArgb(255, 46, 155, 214);
        var grey = XColor.FromArgb(255, 110, 118, 128);
        var line = XColor.FromArgb(255, 210, 215, 222);
        int pageNo = 0;
        // page, g and y are captured by the local functions below and replaced by DrawTop; y is
        // the current baseline in points.
        PdfPage page = null; XGraphics g = null; double y = 0;

        // Disposes the previous page's graphics before opening a new page. The header spans x 40
        // to 555 (515 pt of the 595 pt A4 width), and the body starts at y = 72.
        void DrawTop()
        {
            g?.Dispose();
            page = doc.AddPage();            // A4 portrait
            g = XGraphics.FromPdfPage(page);
            g.DrawString(s.Title, fTitle, XBrushes.Black, 40, 28);
            var now = DateTime.Now.ToString("g", ci);
            g.DrawString(now, fSmall, new XSolidBrush(grey), new XRect(40, 32, 515, 14), XStringFormats.TopRight);
            g.DrawLine(new XPen(accent, 0.8), 40, 52, 555, 52);
            pageNo++;
            y = 72;
        }
        void Section(string title)
        {
            // A heading is not started below 790 pt; it moves to a fresh page instead.
            if (y > 790) DrawTop();
            g.DrawString(title, fHead, XBrushes.Black, 40, y);
            y += 13;
            g.DrawLine(new XPen(line, 0.6), 40, y, 555, y);
            y += 8;
        }
        // A label in grey, its value beside it, wrapped up to maxRight; a new page when the row
        // would run past the body.
        void DrawRow(string label, string value, double labelWidth, XFont? valueFont, double maxRight)
        {
            var font = valueFont ?? fText;
            // The wrap width is whatever remains right of the label column, e.g. 555 − 40 − 120 =
            // 395 pt.
            var lines = WrapPdfText(g, value, font, maxRight - 40 - labelWidth);
            // A row is kept whole: with 13 pt per line, a 3-line value at y = 770 needs 809 > 800
            // and so starts a new page.
            if (y + 13 * lines.Count > 800) DrawTop();
            g.DrawString(label, fText, new XSolidBrush(grey), 40, y);
            foreach (var text in lines)
            {
                g.DrawString(text, font, XBrushes.Black, 40 + labelWidth, y);
                y += 13;
            }
        }
        // The x position of a deviation on the legend strip (40 … 555), clamped to the strip.
        double Map(double value) =>
            40 + 515 * Math.Clamp((value + s.RangeBelow) / Math.Max(1e-12, s.RangeAbove + s.RangeBelow), 0, 1);
        // The flags of one view: number in the flag's colour, value and place.
        void PdfFlagBlock(IReadOnlyList<ReportFlag> flags, string title)
        {
            // No heading is written for a view without flags.
            if (flags.Count == 0) return;
            Section(title);
            foreach (var flag in flags)
            {
                if (y > 790) DrawTop();
                g.DrawString(flag.Number.ToString(ci), fHead, new XSolidBrush(XColor.FromArgb(255, flag.Color.R, flag.Color.G, flag.Color.B)), 40, y);
                g.DrawString(SignedLength(flag.Value), fMono, XBrushes.Black, 74, y);
                g.DrawString(string.Create(ci, $"X {flag.World.X:0.###}   Y {flag.World.Y:0.###}   Z {flag.World.Z:0.###}"), fSmall, new XSolidBrush(grey), 170, y);
                y += 13;
            }
            y += 4;
        }

        DrawTop();

        // Test object
        Section(L.T("Prüfobjekt"));
        // One label column width is shared by all rows, so the values line up.
        var lw = PdfLabelWidth(g, s.Rows.Select(r => r.Item1), fText, 120.0, 8.0);
        foreach (var (lab, val) in s.Rows) DrawRow(lab, val, lw, null, 555.0);
        y += 6;

        // Viewport image, drawn with its own aspect ratio (bounded by width and height) and centred
        using (var img = XImage.FromFile(imagePath))
        {
            // Height is capped at 300 pt, otherwise set by the full 515 pt width. A 1600×900 image
            // gives 289.7 × 515; a square one gives 300 × 300, centred at x0 = 147.5.
            var imgH = Math.Min(300.0, 515.0 * img.PixelHeight / img.PixelWidth);
            var imgW = imgH * img.PixelWidth / img.PixelHeight;
            var x0 = 40 + (515 - imgW) / 2;
            g.DrawImage(img, x0, y, imgW, imgH);
            g.DrawRectangle(new XPen(line, 0.6), x0, y, imgW, imgH);
            y += imgH + 10;
        }

        // Colour legend with the limit lines underneath, each line reaching its value on the strip.
        var legY = y;
        const double legH = 10;
        const int legendStops = LegendStops;
        for (int i = 0; i < legendStops; i++)
        {
            // Each stop is coloured by the deviation at its centre. The extra 0.4 pt of width
            // makes neighbouring rectangles overlap, so no hairline gaps show between them.
            var v = -s.RangeBelow + (s.RangeAbove + s.RangeBelow) * (i + 0.5) / legendStops;
            var c = s.Color(v);
            g.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, c.R, c.G, c.B)), 40 + 515.0 * i / legendStops, legY, 515.0 / legendStops + 0.4, legH);
        }
        g.DrawRectangle(new XPen(line, 0.5), 40, legY, 515, legH);
        var linesTop = legY + legH;
        // Strip position of each mark; the tolerance marks keep at least 5 pt clear of the zero point.
        var zero = Map(0);
        // Each tuple is (value, label, x of the label). Min keeps the lower tolerance mark left of
        // zero and Max keeps the upper one right of it.
        var endEnds = new[]
        {
            (-s.RangeBelow, ViewIt3D.Core.Analysis.MeasureFormat.SignedLimitLength(-s.RangeBelow), Map(-s.RangeBelow)),
            (-s.ToleranceBelow, ViewIt3D.Core.Analysis.MeasureFormat.SignedLimitLength(-s.ToleranceBelow), Math.Min(Map(-s.ToleranceBelow), zero - 5)),
            (s.ToleranceAbove, ViewIt3D.Core.Analysis.MeasureFormat.SignedLimitLength(s.ToleranceAbove), Math.Max(Map(s.ToleranceAbove), zero + 5)),
            (s.RangeAbove, ViewIt3D.Core.Analysis.MeasureFormat.SignedLimitLength(s.RangeAbove), Map(s.RangeAbove))
        };
        // Labels are rotated, so their width becomes vertical extent. This estimate of 0.7 × font
        // size per character for the longest label reserves that space at y.
        var lineEndLabelWidth = endEnds.Max(e => e.Item2.Length * fSmall.Size * 0.7);
        var labelFloor = linesTop + 8 + 2;        // just under the lowest mark
        foreach (var (value, labelText, mark) in endEnds)
        {
            // A short tick marks the true value, then a slanted leader runs to the label position,
            // which can differ for the shifted tolerance marks.
            var x = Map(value);
            g.DrawLine(new XPen(XColors.Black, 0.5), x, linesTop, x, linesTop + 3);
            g.DrawLine(new XPen(XColors.Black, 0.4), x, linesTop + 3, mark, linesTop + 8);
            var gs = g.Save();
            // Rotating −90° about (mark, labelFloor) turns the label so its end sits at the pivot
            // and its text extends downward by its width. Save/Restore confines the rotation to
            // this label.
            g.RotateAtTransform(-90, new XPoint(mark, labelFloor));
            var lw2 = g.MeasureString(labelText, fSmall).Width;
            // Adding 0.35 × font size centres the rotated text across the leader's end.
            g.DrawString(labelText, fSmall, XBrushes.Black, mark - lw2, labelFloor + fSmall.Size * 0.35);
            g.Restore(gs);
        }
        y = labelFloor + lineEndLabelWidth + 12;

        // Results with the colour-coded histogram beside them
        Section(L.T("Ergebnis"));
        // The histogram is drawn beside the table starting from this y, not below it.
        var resultTop = y;
        List<(string, string)> entries = [
            (L.T("Mittelwert"), SignedLength(stats.Mean)),
            (L.T("Standardabw. σ"), MeasureFormat.Length(stats.StdDev)),
            ("RMS", MeasureFormat.Length(stats.Rms)),
            (L.T("Minimum"), SignedLength(stats.Min)),
            (L.T("Maximum"), SignedLength(stats.Max)),
            (L.T("In Toleranz"), $"{stats.InTolerancePercent:0.0} %"),
            (L.T("Darüber / darunter"), $"{stats.AbovePercent:0.0} % / {stats.BelowPercent:0.0} %"),
            (L.T("Punkte"), s.PointsText)];
        var resLabW = PdfLabelWidth(g, entries.Select(r => r.Item1), fText, 95.0, 8.0);
        // Values wrap at 300 pt so the table stays clear of the histogram that starts at x = 310.
        foreach (var (lab, val) in entries) DrawRow(lab, val, resLabW, fMono, 300.0);
        var barX = 310.0; var barW = 245.0; var barH = 90.0; var barY = resultTop - 4;
        var binCount = stats.Histogram.Length;
        // The tallest bin fills the full 90 pt; the floor of 1 avoids dividing by zero when every
        // bin is empty.
        var maxCount = Math.Max(1, stats.Histogram.Max());
        for (int b = 0; b < binCount; b++)
        {
            // A bar is coloured by its bin centre. With HistogramMin −0.2, HistogramMax 0.2 and 20
            // bins, bin 0 is coloured at −0.19.
            var v = stats.HistogramMin + (b + 0.5) * (stats.HistogramMax - stats.HistogramMin) / binCount;
            var c = s.Color(v);
            var h = barH * stats.Histogram[b] / maxCount;
            // 0.3 pt is trimmed on each side of every bar, leaving a thin gap between neighbours.
            g.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, c.R, c.G, c.B)), barX + barW * b / binCount + 0.3, barY + barH - h, barW / binCount - 0.6, h);
        }
        g.DrawLine(new XPen(line, 0.6), barX, barY + barH, barX + barW, barY + barH);
        g.DrawString(SignedLength(stats.HistogramMin), fSmall, new XSolidBrush(grey), barX, barY + barH + 9);
        g.DrawString(SignedLength(stats.HistogramMax), fSmall, new XSolidBrush(grey), new XRect(barX, barY + barH + 2, barW, 10), XStringFormats.TopRight);
        g.DrawString(L.T("Häufigkeit"), fSmall, new XSolidBrush(grey), barX, barY - 2);
        // Continues below whichever ends lower: the result rows, or the histogram with its axis
        // labels.
        y = Math.Max(y, barY + barH + 16) + 6;
        // Note from the analysis setup, shown as it was typed (no translation of user text)
        var note = s.Note;
        if (!string.IsNullOrEmpty(note))
        {
            foreach (var nl in WrapPdfText(g, note, fSmall, 515))
            {
                // Note lines are 10 pt apart, so they may run down to 805 before a page break.
                if (y > 805) DrawTop();
                g.DrawString(nl, fSmall, new XSolidBrush(grey), 40, y);
                y += 10;
            }
        }

        // Flags
        PdfFlagBlock(flagSets[0], images.Count > 1 ? L.F("Fahnen in Ansicht {0}", 1) : L.T("Fahnen"));

        // Measures
        if (s.WithFlagsAndMeasures && Measurements.Count > 0)
        {
            Section(L.T("Maße"));
            foreach (var m in Measurements)
            {
                if (y > 790) DrawTop();
                g.DrawString("M" + m.Number, fHead, new XSolidBrush(XColor.FromArgb(255, 200, 140, 0)), 40, y);
                g.DrawString(m.DistanceText, fMono, XBrushes.Black, 74, y);
                g.DrawString(m.DetailText, fMono, XBrushes.Black, 150, y);
                y += 13;
            }
        }

        if (images.Count > 1)
        {
            using (var first = XImage.FromFile(images[1]))
            {
                // Reserves about the heading height plus the first extra image's height. If both
                // do not fit, the page breaks before the heading so the heading is not left alone.
                var reserve = 24 + Math.Min(300.0, 515.0 * first.PixelHeight / first.PixelWidth);
                if (y + reserve > 790) DrawTop();            // do not orphan the heading below
            }
            Section(L.T("Weitere Ansichten"));
            for (int i = 1; i < images.Count; i++)
            {
                using (var img = XImage.FromFile(images[i]))
                {
                    var imgH = Math.Min(300.0, 515.0 * img.PixelHeight / img.PixelWidth);
                    var imgW = imgH * img.PixelWidth / img.PixelHeight;
                    // Each further image moves to a new page when it would run past 790 pt.
                    if (y + imgH > 790) DrawTop();
                    var x0 = 40 + (515 - imgW) / 2;
                    g.DrawImage(img, x0, y, imgW, imgH);
                    g.DrawRectangle(new XPen(line, 0.6), x0, y, imgW, imgH);
                    // Captions count from 1 for the main image, so the loop's i = 1 is "view 2 of
                    // n".
                    g.DrawString(L.F("Ansicht {0} von {1}", i + 1, images.Count), fSmall, new XSolidBrush(grey), 40, y + imgH + 9);
                    y += imgH + 18;
                    PdfFlagBlock(flagSets[i], L.F("Fahnen in Ansicht {0}", i + 1));
                }
            }
        }

        // How to read the figures
        var sinns = new[]
        {
            (L.T("Vorzeichen"), L.T("Plus heißt: Die Messdaten liegen außerhalb der Referenzfläche (Material zu viel). Minus heißt: innerhalb (Material zu wenig).")),
            (L.T("Mittelwert"), L.T("Durchschnitt aller Abweichungen mit Vorzeichen. Liegt er deutlich neben null, ist das Bauteil insgesamt größer oder kleiner als die Referenz oder gegen sie versetzt. Plus und Minus heben sich dabei gegenseitig auf.")),
            (L.T("Standardabw. σ"), L.T("Wie stark die Abweichungen um den Mittelwert streuen. Bei annähernd normal verteilten Werten liegen rund 68 % der Punkte innerhalb von ± 1 σ um den Mittelwert, rund 95 % innerhalb von ± 2 σ.")),
            ("RMS", L.T("Quadratischer Mittelwert: die typische Größe der Abweichung ohne Vorzeichen. Plus und Minus heben sich hier nicht auf, große Abweichungen zählen stärker. Ist der Mittelwert null, sind RMS und σ gleich.")),
            (L.T("Minimum / Maximum"), L.T("Größte Abweichung nach innen und nach außen, jeweils an einem einzigen Punkt. Mit Vorsicht zu lesen: Meist zeigen diese Werte nicht das Bauteil, sondern Fehler im Scan, etwa an Kanten, an nicht oder nur streifend erfassten Bereichen oder an Artefakten, weil die Oberfläche nicht sauber war (Schmutz, Spray, Spiegelungen). Für die Beurteilung taugen Mittelwert, σ, RMS und der Anteil in Toleranz besser. Auffällige Extremwerte an ihrer Stelle im Bild prüfen.")),
            (L.T("In Toleranz"), L.T("Anteil der Punkte innerhalb der Toleranz. „Darüber“ und „darunter“ sind die Anteile oberhalb der Plus-Toleranz und unterhalb der Minus-Toleranz."))
        };
        // The explanations start on a new page when less than about 100 pt of body remains.
        if (y > 700) DrawTop();
        Section(L.T("So liest man die Kennzahlen"));
        var sinnLabW = PdfLabelWidth(g, sinns.Select(e => e.Item1), fText, 95.0, 8.0);
        // Each explanation wraps at the full width in the small font, with 3 pt added between
        // entries.
        foreach (var (lab, body) in sinns) { DrawRow(lab, body, sinnLabW, fSmall, 555.0); y += 3; }   // generous gap, the texts are long

        // The last page's graphics are disposed before saving. Only doc.Save runs on the thread
        // pool; everything above ran on the calling thread.
        g.Dispose();
        await Task.Run(() => doc.Save(path));
        // Only the temporary capture made here is deleted. An IOException is swallowed so a locked
        // file does not fail an already saved report.
        if (ownImage) { try { File.Delete(imagePath); } catch (IOException) { } }
    }

    /// <summary>
    /// Counts as CAD when the object has meshes and either carries part faces from import or has "
    /// · CAD" in its name.
    /// </summary>
    internal static bool LooksLikeCad(SceneObjectViewModel o) =>
        o.Model.HasMeshes && (o.Model.Info?.PartFaces is { Count: > 0 }          // imported 3D file
            || o.Name.Contains(" · CAD", StringComparison.Ordinal));             // derived face model

    /// <summary>Does the current setup put the CAD model on the measured side and the scan as reference? That
    /// is legal, but the deviation then takes one distance per CAD point (a snapshot of the shape can hold
    /// more points than the CAD model), so the chart comes out coarse. Said out loud instead of silently
    /// drawing something different from the usual layout.</summary>
    public bool RolesLookSwapped => Reference is { } a && Measured is { } b && a != b
        && LooksLikeCad(b) && !LooksLikeCad(a);

    /// <summary>
    /// Only evaluated when RolesLookSwapped is true, which already guarantees that both Measured
    /// and Reference are set.
    /// </summary>
    public string RolesHintText => RolesLookSwapped
        ? L.F("Gerade ist das CAD-Modell „{0}“ die Messdaten und der Scan „{1}“ die Referenz. So bekommt nur jeder Netzpunkt des CAD-Modells einen Wert, und die Farbkarte wird grob. Vorgesehen ist es umgekehrt: CAD als Referenz, Scan als Messdaten. Berechnen geht trotzdem.", Measured.Name, Reference.Name) : "";

    /// <summary>What exactly is missing, for the analysis card's heading. Empty while loading, before any
    /// role is chosen, and once two different objects are assigned.</summary>
    public string RolesMissingText
    {
        get
        {
            // Order matters: loading or no roles at all gives no text, then a missing reference,
            // then missing measured data, and last the same object in both roles.
            if (IsLoading || (Reference == null && Measured == null))
                return "";
            if (Reference == null)
                return L.T("Es fehlt die Referenz: oben ein Netz wählen (CAD-Modell oder Scan-Netz).");
            if (Measured == null)
                return L.T("Es fehlen die Messdaten: oben das Objekt wählen, das geprüft werden soll.");
            return Reference == Measured ? L.T("Referenz und Messdaten sind dasselbe Objekt. Bitte zwei verschiedene wählen.") : "";
        }
    }

    public bool RolesMissing => RolesMissingText.Length > 0;

    /// <summary>
    /// Swaps reference and measured data; available when two different objects are set, the measured one is a
    /// mesh and no analysis is running.
    /// </summary>
    public ICommand SwapRolesCommand => _swapRolesCommand ??= new RelayCommand(
        () =>
        {
            // SwapRoles checks its own conditions again; the status line changes only when the
            // swap actually happened.
            if (!SwapRoles()) return;
            StatusText = L.F("Referenz und Messdaten getauscht: Referenz ist jetzt {0}.", Reference.Name);
        },
        () => !_analysisBusy && Reference != null && Measured?.Model is { HasMeshes: true } && Reference != Measured,
        false);

    /// <summary>
    /// Broader than LooksLikeCad: a mesh whose tree name starts with "CAD" also counts as project
    /// CAD.
    /// </summary>
    private static bool IsProjectCad(SceneObjectViewModel o) =>
        o.Model.HasMeshes && (LooksLikeCad(o) || o.TreeName.StartsWith("CAD", StringComparison.Ordinal));

    private void AssignRolesFrom(ScanFileViewModel file, bool follow = false)
    {
        if (BusyForRoles(follow))
            return;
        // OrderByDescending on a bool puts true first, and the stable sort keeps member order
        // among ties. A visible CAD object wins, or the current reference while a deviation is
        // shown.
        var cad = file.Members.Where(IsProjectCad)
            .OrderByDescending(o => o.Visible || HasDeviation && o == Reference)
            .FirstOrDefault();
        // A scan must be a non-CAD mesh whose tree name starts with "Scan: "; a visible one is
        // preferred.
        var scan = file.Members
            .Where(o => o.Model.HasMeshes && !IsProjectCad(o) && o.TreeName.StartsWith("Scan: ", StringComparison.Ordinal))
            .OrderByDescending(o => o.Visible)
            .FirstOrDefault();
        // Roles stay as they are unless the file offers both a CAD object and a scan.
        if (cad == null || scan == null)
            return;
        TakeRoles(cad, scan, follow,
            () => L.F("Abweichung: Referenz „{0}“ und Messdaten „{1}“ aus {2} gewählt", cad.TreeName, scan.TreeName, file.Name));
    }

    /// <summary>
    /// Roles follow the selection only while the deviation panel is open.
    /// </summary>
    private bool RolesFollowSelection => _activePanel == "Deviation";

    /// <summary>Takes over reference and measured in one go and calculates. While a follow run is going, the
    /// pair is queued and picked up by that run instead of starting a second one.</summary>
    private void TakeRoles(SceneObjectViewModel reference, SceneObjectViewModel measured, bool follow, Func<string> status)
    {
        if (follow && _followRunning)
        {
            // A repeat of the pair already being computed, with nothing queued, is ignored.
            if (_followPending == null && _followPair.Item1 == reference && _followPair.Item2 == measured)
                return;
            // Only the latest pair is kept, replacing any earlier queued one. Cancelling the
            // current analysis lets FollowAsync reach the queued pair sooner.
            _followPending = (reference, measured, status);
            CancelAnalysis();
            return;
        }
        // ApplyRoles returns true only in follow mode when something needs computing; the loop
        // task is kept in _followTask.
        if (ApplyRoles(reference, measured, follow, status))
        {
            _followTask = FollowAsync();
            return;
        }
        // Outside follow mode, or when no computation starts, other objects are shown again if no
        // result exists.
        if (!_deviationService.HasResult)
            ShowOtherObjects();
    }

    /// <summary>
    /// Any running analysis blocks new role choices, except follow requests that arrive during a
    /// follow run; TakeRoles queues those.
    /// </summary>
    private bool BusyForRoles(bool follow) => _analysisBusy && (!follow || !_followRunning);

    /// <summary>
    /// Computes the current pair, then keeps taking queued pairs until none is left. A queued pair
    /// is applied only if the deviation panel is still open and both objects are still in the
    /// scene.
    /// </summary>
    private async Task FollowAsync()
    {
        _followRunning = true;
        try
        {
            (SceneObjectViewModel, SceneObjectViewModel, Func<string>) next;
            do
            {
                _followRuns++;
                // Recorded before computing so TakeRoles can recognise a repeat of this pair.
                _followPair = (Reference, Measured);
                await ComputeDeviationAsync();
                if (_followPending is not { } pending)
                    break;
                next = pending;
                _followPending = null;
            }
            while (RolesFollowSelection && Objects.Contains(next.Item1) && Objects.Contains(next.Item2)
                && ApplyRoles(next.Item1, next.Item2, true, next.Item3));
        }
        finally
        {
            // Runs even when a computation throws. A pair still queued at this point is dropped.
            _followRunning = false;
            _followPending = null;
            if (!_deviationService.HasResult)
                ShowOtherObjects();
        }
    }

    /// <summary>
    /// A single selected object becomes the measured data against the current reference, or against
    /// the queued one when a pair is pending.
    /// </summary>
    private void AssignMeasuredFrom(SceneObjectViewModel one)
    {
        // A pending pair takes precedence, so quick successive selections compare against the
        // latest queued reference.
        var (reference, measured) = _followPending is { } pending
            ? (pending.Item1, pending.Item2)
            : (Reference, Measured);
        // Skipped unless the reference is project CAD, the clicked object looks like a scan, and
        // it is not already one of the two roles.
        if (BusyForRoles(true) || reference == null || one == reference || one == measured
            || !IsProjectCad(reference) || !LooksLikeScan(one))
            return;
        TakeRoles(reference, one, true,
            () => L.F("Abweichung: Referenz „{0}“ und Messdaten „{1}“ aus der Auswahl gewählt", reference.TreeName, one.TreeName));
    }

    private bool ApplyRoles(SceneObjectViewModel reference, SceneObjectViewModel measured, bool follow, Func<string> status)
    {
        var changed = Reference != reference || Measured != measured;
        if (changed)
        {
            // In follow mode the old result is cleared while other objects stay hidden, and only
            // the object whose model was the previous result's reference is made visible again.
            if (follow && HasDeviation)
            {
                var shown = Objects.FirstOrDefault(o => o.Model == _deviationService.Reference);
                _keepOthersHidden = true;
                ClearDeviationResult();
                _keepOthersHidden = false;
                if (shown != null)
                    shown.Visible = true;
            }
            Reference = reference;
            Measured = measured;
            // status is a Func, so its text is built only when the roles really change.
            StatusText = status();
        }
        // Example: follow with the same pair and a shown deviation gives changed false and
        // HasDeviation true, so false is returned and nothing is recomputed.
        return follow && (changed || !HasDeviation) && CanAnalyse;
    }

    /// <summary>
    /// A scan is any non-CAD mesh, or a point cloud that does not belong to a scan file.
    /// </summary>
    private static bool LooksLikeScan(SceneObjectViewModel o) =>
        !IsProjectCad(o) && (o.Model.HasMeshes || o.Model.HasPoints && o.ScanFile == null);

    private void AssignRolesAmong(IReadOnlyCollection<SceneObjectViewModel> objects, bool follow = false)
    {
        // Calls outside follow mode never replace an existing result, and fewer than two objects
        // can give no pair.
        if (BusyForRoles(follow) || HasDeviation && !follow || objects.Count < 2)
            return;
        // Take(2) is enough to tell exactly one from several. A group with two CAD parts and one
        // scan yields a count of 2 and assigns nothing.
        var cads = objects.Where(IsProjectCad).Take(2).ToList();
        var scans = objects.Where(LooksLikeScan).Take(2).ToList();
        if (cads.Count != 1 || scans.Count != 1)
            return;
        TakeRoles(cads[0], scans[0], follow,
            () => L.F("Abweichung: Referenz „{0}“ und Messdaten „{1}“ aus der Auswahl gewählt", cads[0].TreeName, scans[0].TreeName));
    }

    /// <summary>
    /// Precedence: a selected Geomagic project file, then a selected group, then a selection of at
    /// least two rows.
    /// </summary>
    private void AssignRolesFromSelection()
    {
        if (_selectedContainer is ScanFileViewModel file && file.IsGeomagicProject)
        {
            AssignRolesFrom(file);
            return;
        }
        if (_selectedContainer is SceneGroupViewModel group)
        {
            AssignRolesAmong(group.Members);
            return;
        }
        if (_selectedRows.Count >= 2)
            AssignRolesAmong(_selectedObjects);
    }

    /// <summary>Swaps reference and measured data in one step; the open result is cleared.</summary>
    private bool SwapRoles()
    {
        var oldReference = Reference;
        var newReference = Measured;
        // Refuses when either side is missing, both are the same object, or the new reference has
        // no mesh.
        if (oldReference == null || newReference == null || oldReference == newReference || !newReference.Model.HasMeshes)
            return false;

        ClearDeviationResult();        // Roles changed: the open result belongs to the old setup

        // Each side can only offer what is also loaded: swap the entries between the two choice lists
        EnsureChoice(ReferenceChoices, newReference);
        EnsureChoice(MeasuredChoices, oldReference);

        // Both fields are assigned before any notification is raised, so handlers of either change
        // already see the complete swap.
        _reference = newReference;
        _measured = oldReference;
        OnPropertyChanged(nameof(Reference));
        OnPropertyChanged(nameof(Measured));
        UpdateRoles();
        NotifyRoles();

        return true;
    }
}
