/*
 * Saves and opens scene files through lazily built commands, and composes a multi-page A4 PDF scan
 * report with PDFsharp. Saving writes the scene file first. Only if that write succeeds does it
 * adopt the new path, record it as recent, persist settings and report the result.
 * ComposeScanReport draws on one page at a time through local functions that share the current
 * graphics object, the page counter and a vertical cursor y in points. The report runs in this
 * order: scan facts, file layout, temperature chart, settings, result figures and method notes.
 * Then come one block per colour map, starting on a new page, and finally the embedded photos.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Export;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Import.Csf;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;
using PdfSharpPage = PdfSharp.Pdf.PdfPage;
using PdfSharpColor = PdfSharp.Drawing.XColor;
using PdfSharpFont = PdfSharp.Drawing.XFont;
using PdfSharpStyle = PdfSharp.Drawing.XFontStyleEx;
using PdfSharpImage = PdfSharp.Drawing.XImage;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each command is created once on first access through ??=. Plain save reuses the known scene
    /// file and is enabled only while the scene has objects.
    /// </summary>
    public ICommand SaveSceneCommand =>
        _saveSceneCommand ??= new RelayCommand(() => SaveScene(false), () => HasObjects);

    /// <summary>
    /// Passing true discards the current path, so the file dialog is always shown.
    /// </summary>
    public ICommand SaveSceneAsCommand =>
        _saveSceneAsCommand ??= new RelayCommand(() => SaveScene(true), () => HasObjects);

    /// <summary>
    /// Disabled while a scene is being opened, so a second open cannot start in parallel.
    /// </summary>
    public ICommand OpenSceneCommand =>
        _openSceneCommand ??= new RelayCommand(OpenSceneWithDialog, () => !_openingScene);

    /// <summary>
    /// When set, the next open uses this path instead of showing a dialog.
    /// </summary>
    internal string? OpenScenePathForTest { get; set; }

    private void OpenSceneWithDialog()
    {
        // Die Automatik öffnet einmal die angegebene Szene, statt noch einmal ein
        // Fenster anzubieten.
        if (OpenScenePathForTest is { } forTest)
        {
            // Cleared before use, so only one open is automated and later calls show the dialog
            // again.
            OpenScenePathForTest = null;
            OpenSceneAsync(forTest);
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = L.T("Szene öffnen"),
            Filter = SceneFile.DialogFilter
        };
        // The start folder comes from the current scene file's folder if it still exists,
        // otherwise the remembered last folder, otherwise the dialog's own default.
        if (_sceneFile is { } current && Path.GetDirectoryName(current) is { } folder &&
            Directory.Exists(folder))
        {
            dialog.InitialDirectory = folder;
        }
        else if (_settings.LastFolder is { } last && Directory.Exists(last))
        {
            dialog.InitialDirectory = last;
        }
        // Opens only when the user confirms the dialog; cancelling does nothing.
        if (dialog.ShowDialog() == true) OpenSceneAsync(dialog.FileName);
    }

    private void SaveScene(bool saveAs)
    {
        if (!HasObjects)
        {
            StatusText = L.T("Die Szene ist leer, es gibt nichts zu speichern.");
            return;
        }

        // Eine noch angebissene Datei ergibt ein Protokoll, das beim Öffnen seine Lücken
        // fand. Erst wenn das Laden fertig ist, steht die Szene für den Betrachter da.
        if (IsLoading)
        {
            StatusText = L.T("Es wird noch geladen. Danach lässt sich die Szene speichern.");
            return;
        }

        // A null path means the dialog is needed: on Save As, or on a plain save of a scene that
        // has never been saved.
        string? path = saveAs ? null : _sceneFile;
        if (path is null)
        {
            var dialog = new SaveFileDialog
            {
                Title = L.T("Szene speichern"),
                Filter = SceneFile.DialogFilter,
                FileName = FileNames.Clean(
                    Path.GetFileNameWithoutExtension(_sceneFile ?? Objects[0].Name.Split(" · ")[0])
                    + ".vit3d", "Datei")
            };
            if (_settings.LastFolder is { } last && Directory.Exists(last))
            {
                dialog.InitialDirectory = last;
            }
            // Cancelling leaves the scene path and status unchanged.
            if (dialog.ShowDialog() != true) return;
            path = dialog.FileName;
        }

        try
        {
            // The file is written before _sceneFile changes, so a failed write keeps the previous
            // path and recent list.
            WriteSceneFile(path);
            _sceneFile = path;
            RememberRecent(path);
            Save();
            StatusText = L.F("Szene gespeichert: {0}", path) + TemporarySourcesNote();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = L.T("Die Szene wurde nicht gespeichert.");
            // In non-interactive runs only the status text reports the failure.
            if (!NonInteractive)
            {
                MessageBox.Show(L.F("Die Szene konnte nicht gespeichert werden:\n{0}", ex.Message),
                    "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private string TemporarySourcesNote()
    {
        // Counts objects whose source path lies under the STEP mesh cache folder, ignoring case.
        // Zero yields an empty note; for example, 2 yields the warning with "2".
        int temporary = Objects.Count(o => o.Path.StartsWith(StepMeshCache.DefaultFolder,
            StringComparison.OrdinalIgnoreCase));
        return temporary == 0 ? ""
            : " · " + L.F("Achtung: {0} Datei(en) liegen nur im Temp-Ordner (STEP-Auswahl).",
                temporary);
    }

    private void WriteSceneFile(string path) => SceneFile.Write(path, BuildSceneDocument());

    // PDFsharp schreibt PDF mit eingebetteter Schrift, das reicht fuer einen Bericht, den
    // niemand in einem PDF-Editor weiterbearbeiten soll.
    private static PdfSharpDocument ComposeScanReport(
        ScanSession session, ScanMeshEntry entry, CsfAnalysisResult result,
        List<ReportMap> maps)
    {
        // Installed before the first XFont is created, so the fonts below can be resolved.
        PdfFontResolver.Install();
        var doc = new PdfSharpDocument();
        doc.Info.Title = L.F("Scan-Bericht {0}", Path.GetFileName(session.Scan.Path));
        doc.Info.Creator = "VIEW IT 3D · SCAN IT 3D";

        var fTitle = new PdfSharpFont("Segoe UI", 17, PdfSharpStyle.Bold);
        var fHead = new PdfSharpFont("Segoe UI", 10.5, PdfSharpStyle.Bold);
        var fText = new PdfSharpFont("Segoe UI", 9);
        var fSmall = new PdfSharpFont("Segoe UI", 7.5);
        var fMono = new PdfSharpFont("Consolas", 8.5);
        var accent = PdfSharpColor.FromArgb(46, 155, 214);
        var grey = new PdfSharp.Drawing.XSolidBrush(PdfSharpColor.FromArgb(110, 118, 128));
        var line = PdfSharpColor.FromArgb(210, 215, 222);

        // pageNo, g and y are captured by the local functions below. y is the drawing cursor from
        // the top of the page, and content spans x = 40 to 555.
        int pageNo = 0;
        PdfSharp.Drawing.XGraphics? g = null;
        double y = 0;

        void NewPage()
        {
            // The previous page gets its footer before switching. On the first call g is null, so
            // no footer is drawn.
            if (g is not null) Footer(g, doc, ref pageNo, fSmall, grey);
            pageNo++;
            var page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            g = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            // Every new page starts its content 40 pt from the top.
            y = 40;
        }

        void Section(string head, double need)
        {
            // The heading (16 pt) plus the estimated need must fit above 800 pt, otherwise a new
            // page starts. For example, y = 700 with need 130 gives 846, so it breaks. The
            // estimate only keeps a heading with its content; nothing later re-checks overflow.
            if (y + need + 16.0 > 800)
            {
                NewPage();
            }
            y += 4;
            g!.DrawString(head, fHead, PdfSharp.Drawing.XBrushes.Black, 40, y);
            y += 16;
        }

        // Der Schlüssel mit einer Breite in der ganzen Tabelle, damit die Werte in eine
        // Spalte fallen.
        double Row(string key, string value, double x, double width, PdfSharpFont? valueFont,
            double rightMargin, bool next)
        {
            // The key is drawn grey at x and the value at x + width, wrapped within the space up
            // to rightMargin.
            g!.DrawString(key, fText, grey, x, y);
            if (!string.IsNullOrWhiteSpace(value))
            {
                Write(value, x + width, y, rightMargin - x - width, valueFont ?? fText,
                    PdfSharp.Drawing.XBrushes.Black);
            }
            if (next)
            {
                // With next set, y advances one line of the value font, for example 9 × 1.35 + 2 =
                // 14.15 pt. Callers that pass false move y themselves.
                y += (valueFont ?? fText).Size * 1.35 + 2;
            }
            return width;
        }

        // Callers assign the result to y, treating it as the position below the wrapped text.
        double Write(string text, double x, double top, double width, PdfSharpFont font,
            PdfSharp.Drawing.XBrush brush) => PdfWrite(g!, text, font, brush, x, top, width);

        // The first page must exist before any drawing, since every later call dereferences g.
        NewPage();
        Section(L.T("Scan"), 40);

        var rows = ScanFacts(session);
        // "Datei" is included in the width measurement because its row is drawn in addition to the
        // scan facts.
        double labelW = PdfLabelWidth(g!, rows.Select(r => r.Item1).Append(L.T("Datei")), fText, 120, 8);
        Row(L.T("Datei"), Path.GetFileName(session.Scan.Path), 40, labelW, null, 555, true);
        foreach (var (k, v) in rows)
        {
            Row(k, v, 40, labelW, null, 555, true);
        }
        y += 8;

        // Wie der Scan aufgebaut ist: Kamera und Projektor, vor allem die Anzahl der
        // Orientierungen, an der man erkennt, ob die Messung reichte.
        var usage = session.Scan.Usage.Facts();
        // The section is skipped when the file yields no layout facts. The space estimate is 13 pt
        // per row plus 40.
        if (usage.Count > 0)
        {
            Section(L.T("Aufbau der Datei"), usage.Count * 13 + 40);
            double useW = PdfLabelWidth(g!, usage.Select(u => u.Item1), fText, 150, 8);
            foreach (var (k, v) in usage)
            {
                Row(k, v, 40, useW, null, 555, true);
            }
            y = Write(ScanUsageNote, 40, y + 2, 515, fSmall, grey) + 8;
        }

        // Temperatur über die Zeit aus den Daten der Datei: daran sieht man, ob der
        // Scanner beim Scan schon warm war, und das ist vor allem bei Eigenaufnahmen ohne
        // Kal.-Satz der Hinweis auf das thermische Verhalten.
        var withTemp = session.Scan.OwnFrames().Where(f => f.DeviceTemperature > 0).ToArray();
        // Only frames reporting a positive temperature count, and at least two are needed to draw
        // a line.
        if (withTemp.Length > 1)
        {
            Section(L.T("Temperatur des Geräts über die Zeit"), 40);
            // The chart box spans x = 82 to 555 and is 70 pt high. The left 40 to 82 pt holds the
            // temperature labels.
            const double L0 = 82, W0 = 473, H0 = 70;
            double top = y - 6;
            float lo = withTemp.Min(f => f.DeviceTemperature), hi = withTemp.Max(f => f.DeviceTemperature);
            // The last frame's time sets the x scale, floored at 1e-6 to avoid dividing by zero.
            // The temperature span is floored at 0.1 °C, so a constant temperature plots along the
            // bottom edge.
            double t1 = System.Math.Max(1e-6, withTemp[^1].Time);
            double spanT = System.Math.Max(0.1, hi - lo);
            // Thins the series by an integer step. For example, 1200 frames give step 2 and 600
            // points, while fewer than 1000 frames keep every point.
            int step = System.Math.Max(1, withTemp.Length / 500);
            var pts = new List<PdfSharp.Drawing.XPoint>();
            for (int i = 0; i < withTemp.Length; i += step)
            {
                // Time runs left to right, and higher temperature is drawn higher, because PDF y
                // grows downward.
                pts.Add(new PdfSharp.Drawing.XPoint(
                    L0 + W0 * withTemp[i].Time / t1,
                    top + H0 - H0 * (withTemp[i].DeviceTemperature - lo) / spanT));
            }
            g!.DrawRectangle(new PdfSharp.Drawing.XPen(line, .5), L0, top, W0, H0);
            if (pts.Count > 1)
            {
                g!.DrawLines(new PdfSharp.Drawing.XPen(accent, 1.1), pts.ToArray());
            }
            g!.DrawString(hi.ToString("0.0", CultureInfo.CurrentCulture) + " °C", fSmall,
                PdfSharp.Drawing.XBrushes.Black, 40, top + 7);
            g!.DrawString(lo.ToString("0.0", CultureInfo.CurrentCulture) + " °C", fSmall,
                PdfSharp.Drawing.XBrushes.Black, 40, top + H0);
            g!.DrawString(L.T("0 min"), fSmall, grey, L0, top + H0 + 10);
            g!.DrawString(Minutes(t1), fSmall, grey,
                new PdfSharp.Drawing.XRect(L0, top + H0 + 2, W0, 10), PdfSharp.Drawing.XStringFormats.TopRight);
            // Leaves room below the box for the time axis labels.
            y = top + H0 + 26;
        }

        var settings = session.Scan.Settings.Facts();
        var raw = session.Scan.Settings.RawFacts();
        if (settings.Count > 0)
        {
            // The raw values are split into two columns with the extra one on the left. For
            // example, 7 values give 4 on the left and 3 on the right.
            int half = (raw.Count + 1) / 2;
            Section(L.T("Scan-Einstellungen"), settings.Count * 13 + half * 13 + 80);
            double setW = PdfLabelWidth(g!, settings.Select(s => s.Key), fText, 150, 8);
            foreach (var (k, v) in settings)
            {
                Row(k, v, 40, setW, null, 555, true);
            }
            y += 4;
            if (raw.Count > 0)
            {
                y = Write(L.T("Weitere Werte unter ihrem Namen in der Datei, Bedeutung nicht belegt"),
                    40, y, 515, fSmall, grey) - fSmall.Size * 1.35 + 11;
                double rawTop = y;
                const double rawW = 125;
                for (int i = 0; i < raw.Count; i++)
                {
                    // At the halfway index, y jumps back to the column top and rows continue at x
                    // = 297.5.
                    if (i == half) y = rawTop;
                    Row(raw[i].Key, raw[i].Value, i < half ? 40 : 297.5, rawW, null, 555, false);
                    y += 13;
                }
                // Places y below the left column, which is the longer or equal one, plus 2 pt.
                y = rawTop + half * 13 + 2;
            }
            y = Write(ScanSettingsNote, 40, y, 515, fSmall, grey) + 8;
        }

        Section(L.F("Ergebnis für {0}", entry), 130);
        // A mesh point counts as captured when it has at least one hit.
        long wellCaptured = result.Hits.Count(h => h > 0);
        var grades = new (string, string)[]
        {
            (L.T("Ausgewertet"), FramesUsed(session, entry)),
            (L.T("Netz"), L.F("{0}, {1:N0} Punkte", entry.Owner.Counts, result.Vertices.Length)),
            (L.T("Laserpunkte auf dem Netz"),
                $"{100.0 * result.MatchedPoints / Math.Max(1, result.UsedPoints):0.0} %"),
            (L.T("Netzpunkte erfasst"),
                L.F("{0:0.0} % (Untergrenze)", 100.0 * wellCaptured / Math.Max(1, result.Vertices.Length))),
            (L.T("Mittlerer Winkel über 60°"),
                L.F("{0:0.0} % der erfassten Netzpunkte", CsfMaps.ShareAbove(result.MeanAngle, 60))),
            (L.T("Bester Winkel über 60°"),
                L.F("{0:0.0} % der erfassten Netzpunkte", CsfMaps.ShareAbove(result.BestAngle, 60))),
            (L.T("Nie steiler als 45°"),
                L.F("{0:0.0} % der erfassten Netzpunkte", CsfMaps.ShareAbove(result.BestAngle, 45)))
        };
        double gradeW = PdfLabelWidth(g!, grades.Select(r => r.Item1), fText, 150, 8);
        foreach (var (k, v) in grades)
        {
            Row(k, v, 40, gradeW, null, 555, true);
        }
        y += 8;

        Section(L.T("So ist gerechnet"), 110);
        string where = result.ReferenceIsLaser
            ? L.F("Winkel und Abstände beziehen sich auf den Laser. Seine Lage im Scanner " +
                "({0:0}, {1:0}, {2:0} mm) ist aus der Ebenentabelle der Datei gerechnet. " +
                "Die Kameras sind nicht berücksichtigt.",
                result.Reference.X, result.Reference.Y, result.Reference.Z)
            : L.T("Winkel und Abstände beziehen sich auf den Ursprung des Scanners, weil die " +
                "Datei keine auswertbare Ebenentabelle enthält. Die Kameras sind nicht berücksichtigt.");
        // Named line2 because line already holds the border colour. Each paragraph is wrapped in
        // grey with a 3 pt gap.
        foreach (string line2 in new[]
        {
            L.F("Gezählt wurde jeder {0}. Laserpunkt und dem nächsten Netzpunkt im Umkreis " +
                "von {1:0} mm zugeordnet. Trefferzahlen und der erfasste Anteil sind deshalb " +
                "Untergrenzen.", result.PointStep, 2f),
            where,
            L.T("Das Dateiformat ist nicht von Creaform dokumentiert, sondern aus den Dateien " +
                "ermittelt. Die Karten zeigen, wie der Scan entstanden ist. Sie sind keine " +
                "Messunsicherheit und ersetzen keine Prüfung gegen eine Referenz.")
        })
        {
            y = Write(line2, 40, y, 515, fText, grey) + 3;
        }

        // The maps start on a fresh page. Each needs 340 pt, which covers an image of at most 300
        // pt plus its legend.
        NewPage();
        foreach (var map in maps)
        {
            Section(CsfMaps.Title(map.Kind), 340);
            double top = y;
            double imageBottom;
            // The image is disposed as soon as it has been drawn.
            using (var img = PdfSharpImage.FromFile(map.Image))
            {
                double w = 306;
                // The image fills the 306 pt column left of the text column at x = 356 unless its
                // height would exceed 300 pt. In that case the width is recomputed from the pixel
                // aspect ratio and the image is centred in the column.
                double h = System.Math.Min(300, w * img.PixelHeight / img.PixelWidth);
                // For example, 1000×500 px gives h = 153 and w = 306 at x = 40. 500×1000 px gives
                // h = 300, w = 150, centred at x = 118.
                w = h * img.PixelWidth / img.PixelHeight;
                double x = 40 + (306 - w) / 2;
                g!.DrawImage(img, x, top - 6, w, h);
                g!.DrawRectangle(new PdfSharp.Drawing.XPen(line, .6), x, top - 6, w, h);
                imageBottom = top - 6 + h;
            }

            double stripTop = imageBottom + 5;
            for (int i = 0; i < map.Legend.Length; i++)
            {
                // One cell per legend colour along the 306 pt strip. Each cell is 0.4 pt wider
                // than its slot, so neighbours overlap slightly.
                g!.DrawRectangle(
                    new PdfSharp.Drawing.XSolidBrush(map.Legend[i]),
                    40 + 306.0 * i / map.Legend.Length,
                    stripTop,
                    306.0 / map.Legend.Length + .4,
                    9);
            }
            g!.DrawRectangle(new PdfSharp.Drawing.XPen(line, .5), 40, stripTop, 306, 9);
            // Values at the start, middle and end of the colour range are labelled left, centred
            // and right under the strip.
            g!.DrawString(CsfMaps.Text(map.Kind, CsfMaps.ValueAt(map.Kind, 0, map.Min, map.Max)),
                fSmall, PdfSharp.Drawing.XBrushes.Black, 40, stripTop + 9 + 9);
            g!.DrawString(CsfMaps.Text(map.Kind, CsfMaps.ValueAt(map.Kind, .5, map.Min, map.Max)),
                fSmall, PdfSharp.Drawing.XBrushes.Black,
                new PdfSharp.Drawing.XRect(40, stripTop + 10, 306, 10),
                PdfSharp.Drawing.XStringFormats.TopCenter);
            g!.DrawString(CsfMaps.Text(map.Kind, CsfMaps.ValueAt(map.Kind, 1, map.Min, map.Max)),
                fSmall, PdfSharp.Drawing.XBrushes.Black,
                new PdfSharp.Drawing.XRect(40, stripTop + 10, 306, 10),
                PdfSharp.Drawing.XStringFormats.TopRight);

            // The text column runs from x = 356 with width 199, ending at the 555 margin.
            double colW = 356;
            double colW2 = 199;
            // The description starts level with the image top.
            y = Write(CsfMaps.Description(map.Kind), colW, top, colW2, fSmall, grey) + 6;
            var stat = map.Statistics;
            var statRows = new List<(string, string)>
            {
                (L.T("Median"), CsfMaps.Text(map.Kind, stat.Median)),
                ("10 % / 90 %", $"{ CsfMaps.Number(map.Kind, stat.P10) } / { CsfMaps.Number(map.Kind, stat.P90) }"),
                (L.T("Min / Max"), $"{ CsfMaps.Number(map.Kind, stat.Min) } / { CsfMaps.Number(map.Kind, stat.Max) }"),
                (L.T("Ohne Wert"), $"{100.0 * stat.Missing / Math.Max(1, stat.Valid + stat.Missing):0.0} %")
            };
            // The angle shares are listed only for maps that provide them.
            if (map.Above60 is { } above60)
            {
                statRows.Add((L.T("Über 60°"), $"{above60:0.0} %"));
            }
            if (map.Above45 is { } above45)
            {
                statRows.Add((L.T("Über 45°"), $"{above45:0.0} %"));
            }
            double statW = PdfLabelWidth(g!, statRows.Select(r => r.Item1), fText, 62, 6);
            foreach (var (k, v) in statRows)
            {
                // The values are set in the monospace font so the numbers line up.
                Row(k, v, colW, statW, fMono, 555, true);
            }

            double barW = colW2;
            double barTop = y + 2;
            double barH = 56;
            // Bars are scaled to the tallest bin. The floor of 1 keeps an all-zero histogram from
            // dividing by zero.
            int maxCount = Math.Max(1, stat.Histogram.Max());
            for (int i = 0; i < stat.Histogram.Length; i++)
            {
                double hh = barH * stat.Histogram[i] / maxCount;
                // Each bar is inset 0.2 pt on both sides, leaving a 0.4 pt gap between bars.
                g!.DrawRectangle(
                    new PdfSharp.Drawing.XSolidBrush(map.Bars[i]),
                    colW + barW * i / stat.Histogram.Length + .2,
                    barTop + barH - hh,
                    barW / stat.Histogram.Length - .4,
                    hh);
            }
            g!.DrawLine(new PdfSharp.Drawing.XPen(line, .6), colW, barTop + barH, 555, barTop + barH);
            double histEnd = Write(L.T("Häufigkeit über dem Farbbereich"), colW, barTop + barH + 9, barW, fSmall, grey);
            // The next map starts below whichever is lowest: the legend labels, the histogram axis
            // or its caption.
            y = Math.Max(stripTop + 30, Math.Max(barTop + barH + 18, histEnd + 6));
        }

        // Photos get their own page only when the file contains any.
        if (session.Scan.Photos.Count > 0)
        {
            NewPage();
            Section(L.T("Fotos aus der Datei"), 40);
            double imgW = 515;
            foreach (var photo in session.Scan.Photos)
            {
                using var ms = new MemoryStream(photo);
                using var img = PdfSharpImage.FromStream(ms);
                double w = imgW;
                // A photo fills the 515 pt width unless it would exceed 320 pt in height. For
                // example, 4000×3000 px gives 386.25, so it is capped to 320 × 426.7 and centred.
                double h = w * img.PixelHeight / img.PixelWidth;
                if (h > 320)
                {
                    h = 320;
                    w = h * img.PixelWidth / img.PixelHeight;
                }
                // A photo that would pass 800 pt moves to a new page, without a repeated heading.
                if (y + h > 800)
                {
                    NewPage();
                }
                g!.DrawImage(img, 40 + (imgW - w) / 2, y, w, h);
                y += h + 10;
            }
        }

        // Releases the last page's graphics. The caller receives the document unsaved.
        g!.Dispose();
        return doc;
    }
}
