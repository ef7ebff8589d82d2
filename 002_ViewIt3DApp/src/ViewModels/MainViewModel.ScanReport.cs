/*
 * Exports a scan's analysis as a PDF report or as a folder of PNG maps plus the stored photos, and
 * runs a UI check of the photo list's double-click behaviour. Both user commands follow the same
 * path: confirm the current 3D view, pick a target, run the analysis if the selected mesh has no
 * result yet, set ScanBusy, then write. Both writers depend on CaptureReportMapsAsync, which
 * temporarily changes object visibility, the deviation display and the active map kind to
 * screenshot each CsfMapKind into a temporary PNG, and restores that state in its finally block.
 * Callers must delete those temporary images themselves. ScanImageNames builds the same file names
 * that WriteScanImagesAsync writes, so existing files can be found before they are overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Returns one line per photo, marked "richtig" or "FEHLER", and drives the real WPF photo
    /// list. ScanOpenFileForTest is pointed at opened.Add, so any file the list would open is
    /// recorded instead; the finally block sets it back to null.
    /// </summary>
    internal async Task<string> ScanPhotoDoubleClickForTestAsync(string stem)
    {
        var result = new System.Text.StringBuilder();
        await ScanDetailsForTestAsync();
        var session = ActiveScan;
        if (session == null || session.Scan.Photos.Count == 0)
        {
            return "Fotos: keine in der Datei\n";
        }
        var main = System.Windows.Application.Current.MainWindow;
        if (main == null)
        {
            return "Fotos: kein Fenster\n";
        }
        ActivePanel = "Scan";
        // Gives the Scan panel time to render before its visual tree is searched for the list
        // bound to ScanPhotos.
        await Task.Delay(400);
        var list = FindVisual<System.Windows.Controls.ItemsControl>(main,
            c => c.ItemsSource == ScanPhotos);
        if (list == null)
        {
            return "FEHLER  Fotos: Liste im Panel nicht gefunden\n";
        }
        var opened = new List<string>();
        ScanOpenFileForTest = opened.Add;
        try
        {
            foreach (var photo in ScanPhotos)
            {
                // Items whose container has not been generated yield null and are skipped, so they
                // get no result line.
                var container = list.ItemContainerGenerator.ContainerFromItem(photo)
                    as System.Windows.FrameworkElement;
                if (container == null)
                {
                    continue;
                }
                container.BringIntoView();
                await Task.Delay(250);
                // Hit-tests the item's centre. onTop is true only when the element found there is
                // the container or lies inside it; otherwise the presses go to the container
                // itself, so the click handling is still exercised.
                var center = container.TranslatePoint(
                    new System.Windows.Point(container.ActualWidth / 2, container.ActualHeight / 2), main);
                var hit = main.InputHitTest(center) as System.Windows.UIElement;
                var onTop = hit != null && (hit == container || container.IsAncestorOf(hit));
                hit = onTop ? hit : container;

                // A single press must open nothing (afterSingle == 0). A following press with
                // click count 2 must open exactly one file.
                opened.Clear();
                PressForTest(hit, 1);
                await Task.Delay(50);
                var afterSingle = opened.Count;
                PressForTest(hit, 1);
                PressForTest(hit, 2);
                await Task.Delay(200);
                var detail = $"Foto {photo.Index + 1}: Mitte obenauf {onTop}, Einfachklick öffnet {afterSingle}, " +
                             $"Doppelklick öffnet {opened.Count}";
                var correct = onTop && afterSingle == 0 && opened.Count == 1;
                // Compares the written file byte for byte with the stored photo, then decodes it
                // to check that it is at least as wide as the preview image.
                if (opened.Count == 1 && File.Exists(opened[0]))
                {
                    var written = File.ReadAllBytes(opened[0]).AsSpan()
                        .SequenceEqual(session.Scan.Photos[photo.Index].AsSpan());
                    var saved = System.Windows.Media.Imaging.BitmapDecoder.Create(new Uri(opened[0]),
                        System.Windows.Media.Imaging.BitmapCreateOptions.None,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
                    detail += $", {Path.GetFileName(opened[0])}, byte-gleich {written}, " +
                              $"{saved.PixelWidth} × {saved.PixelHeight} (Vorschau {photo.Image.PixelWidth} breit)";
                    correct &= written && saved.PixelWidth >= photo.Image.PixelWidth;
                    // The window screenshot is taken only for the first photo.
                    if (photo.Index == 0)
                    {
                        WindowShot(main, stem + "_foto_panel.png");
                    }
                    File.Delete(opened[0]);
                }
                result.AppendLine($"{(correct ? "richtig" : "FEHLER ")}  {detail}");
            }
        }
        finally
        {
            ScanOpenFileForTest = null;
        }
        return result.ToString();
    }

    /// <summary>
    /// Created once on first access. The command is enabled only while no scan job or load is
    /// running and a mesh is selected.
    /// </summary>
    public ICommand ScanReportCommand => _scanReportCommand ??= new RelayCommand(async () =>
    {
        await CreateScanReportAsync();
    }, () => !_scanBusy && !IsLoading && _scanMesh != null);

    public ICommand ScanExportImagesCommand => _scanExportImagesCommand ??= new RelayCommand(async () =>
    {
        await ExportScanImagesAsync();
    }, () => !_scanBusy && !IsLoading && _scanMesh != null);

    /// <summary>
    /// Returns true only when the user presses OK. The report flag selects the report wording or
    /// the image-export wording of the same message.
    /// </summary>
    private static bool ConfirmCurrentView(bool report)
    {
        return System.Windows.MessageBox.Show(
            (report
                 ? L.T("Der Bericht zeigt die Karten aus der aktuellen Ansicht: genau so, wie das Bauteil gerade im "
                       + "3D-Fenster steht, mit derselben Drehung und demselben Zoom.")
                 : L.T("Der Bild-Export zeigt die Karten aus der aktuellen Ansicht: genau so, wie das Bauteil gerade im "
                       + "3D-Fenster steht, mit derselben Drehung und demselben Zoom.")) + "\n\n"
            + L.T("OK: mit dieser Ansicht weitermachen.\nAbbrechen: zurück, um die Ansicht vorher einzustellen."),
            L.T("Aktuelle Ansicht verwenden?"), System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Information) == System.Windows.MessageBoxResult.OK;
    }

    /// <summary>
    /// Returns without doing anything if the view is not confirmed, the folder dialog is cancelled,
    /// or the analysis still yields no result.
    /// </summary>
    private async Task ExportScanImagesAsync()
    {
        if (ActiveScan == null || _scanMesh is not { } entry)
        {
            return;
        }
        if (!ConfirmCurrentView(report: false))
        {
            return;
        }
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L.T("Ordner für die Bilder wählen") };
        if (_settings.LastFolder is { Length: > 0 } last && Directory.Exists(last))
        {
            dialog.InitialDirectory = last;
        }
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // Runs the analysis on demand. The second check returns quietly when the analysis
            // produced no result.
            if (entry.Result == null)
            {
                await AnalyzeScanAsync();
            }
            if (entry.Result == null)
            {
                return;
            }
            // Uses the same names that WriteScanImagesAsync writes, so the warning counts exactly
            // the files that would be replaced.
            var existing = ScanImageNames().Select(n => Path.Combine(dialog.FolderName, n))
                .Where(File.Exists).ToList();
            if (existing.Count > 0
                && System.Windows.MessageBox.Show(
                    L.F("{0} Bilder aus einem früheren Export liegen schon in diesem Ordner und würden ersetzt.\n\nErsetzen?",
                        existing.Count),
                    L.T("Bilder exportieren"), System.Windows.MessageBoxButton.OKCancel,
                    System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK)
            {
                return;
            }
            ScanBusy = true;
            StatusText = L.T("Bilder werden erstellt …");
            var count = await WriteScanImagesAsync(dialog.FolderName);
            // The folder is remembered only after every file has been written.
            _settings.LastFolder = dialog.FolderName;
            StatusText = L.F("{0} Bilder gespeichert: {1}", count, dialog.FolderName);
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FolderName)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // Kein Dateimanager verfügbar: der Ordner ist trotzdem gespeichert.
            }
        }
        catch (Exception ex)
        {
            StatusText = L.T("Bild-Export fehlgeschlagen");
            System.Windows.MessageBox.Show(L.F("Die Bilder konnten nicht gespeichert werden:\n{0}", ex.Message),
                "VIEW IT 3D", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            // Also runs on the early returns inside try, where ScanBusy was never set; setting it
            // to false there has no effect.
            ScanBusy = false;
        }
    }

    /// <summary>
    /// Requires ActiveScan and _scanMesh to be non-null. Example: a scan file named part.abc with
    /// MeshIndex 0 gives "part_Netz1".
    /// </summary>
    private string ScanImagePrefix()
    {
        var name = Path.GetFileNameWithoutExtension(ActiveScan.Scan.Path);
        var taken = _scanMesh.MeshIndex + 1;
        return $"{name}_Netz{taken}";
    }

    /// <summary>
    /// Any kind not named in the switch gets the label "Abstand". Example: prefix "part_Netz1" with
    /// Coverage gives "part_Netz1_Abdeckung.png".
    /// </summary>
    private static string MapFileName(string prefix, CsfMapKind kind)
    {
        var label = kind switch
        {
            CsfMapKind.MeanAngle => "Mittlerer_Winkel",
            CsfMapKind.BestAngle => "Bester_Winkel",
            CsfMapKind.Coverage => "Abdeckung",
            CsfMapKind.FirstSeen => "Reihenfolge",
            _ => "Abstand"
        };
        return $"{prefix}_{label}.png";
    }

    /// <summary>
    /// The number in the name is one-based: index 0 gives "part_Foto_1.jpg".
    /// </summary>
    private static string PhotoFileName(string scanPath, int index) =>
        $"{Path.GetFileNameWithoutExtension(scanPath)}_Foto_{index + 1}.jpg";

    /// <summary>
    /// Returns the map names first, one per CsfMapKind value, followed by one name per stored
    /// photo.
    /// </summary>
    private List<string> ScanImageNames()
    {
        var prefix = ScanImagePrefix();
        var names = Enum.GetValues<CsfMapKind>().Select(k => MapFileName(prefix, k)).ToList();
        names.AddRange(ActiveScan.Scan.Photos.Select((_, i) => PhotoFileName(ActiveScan.Scan.Path, i)));
        return names;
    }

    /// <summary>Schreibt alle Karten des aktiven Netzes und alle Fotos; gibt die Zahl der Dateien zurück.</summary>
    internal async Task<int> WriteScanImagesAsync(string folder)
    {
        // Throws when there is no analysis result. Maps are captured at scale 2, larger than the
        // 1.5 used for the PDF report.
        if (ActiveScan is not { } session
            || _scanMesh is not { Result: { } result } entry)
        {
            throw new InvalidOperationException(L.T("Bitte zuerst die Laserpunkte auswerten."));
        }
        var prefix = ScanImagePrefix();
        var caption = Path.GetFileName(session.Scan.Path) + " · " + entry.ShortName;
        var maps = await CaptureReportMapsAsync(entry, result, 2);
        var count = 0;
        // The temporary captures are deleted even if writing one of the PNGs fails. In that case
        // the photos are not written.
        try
        {
            foreach (var map in maps)
            {
                WriteMapImage(map, caption, Path.Combine(folder, MapFileName(prefix, map.Kind)));
                count++;
            }
        }
        finally
        {
            DeleteReportImages(maps);
        }
        for (var i = 0; i < session.Scan.Photos.Count; i++)
        {
            // Photos are written as their stored bytes, without re-encoding.
            await File.WriteAllBytesAsync(Path.Combine(folder, PhotoFileName(session.Scan.Path, i)),
                session.Scan.Photos[i]);
            count++;
        }
        return count;
    }

    /// <summary>Writes a captured map as a PNG with a band below it holding the title, the caption and the
    /// colour scale with its values.</summary>
    private static void WriteMapImage(ReportMap map, string caption, string path)
    {
        // The capture is copied into memory, and OnLoad decodes it completely during EndInit, so
        // the file stream is not held open.
        using var capture = new MemoryStream(File.ReadAllBytes(map.Image));
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.StreamSource = capture;
        bitmap.EndInit();
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        // Legend band below the image; it grows with the image height so scale and text stay readable.
        var band = Math.Max(90, height / 9);
        // Every size below is multiplied by unit. For a 1800-pixel-high capture the band is 200
        // and unit is about 2.22; for any capture up to 810 pixels high the band stays 90 and unit
        // is 1.
        var unit = band / 90.0;
        var background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 28, 38));
        var captionType = new System.Windows.Media.Typeface("Segoe UI");
        var boldType = new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
            System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold,
            System.Windows.FontStretches.Normal);
        // Local helper that scales the font size by unit, trims overflowing text with an ellipsis,
        // and passes 1.25 as pixels-per-dip.
        System.Windows.Media.FormattedText text(string value, System.Windows.Media.Typeface type, double size,
            System.Windows.Media.Brush brush) =>
            new(value, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                type, size * unit, brush, 1.25) { Trimming = System.Windows.TextTrimming.CharacterEllipsis };
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(bitmap, new System.Windows.Rect(0, 0, width, height));
            context.DrawRectangle(background, null, new System.Windows.Rect(0, height, width, band));
            var margin = 20 * unit;
            var x = margin;
            var barWidth = width - 2 * margin;
            var barY = height + 40 * unit;
            var barHeight = 16 * unit;
            var title = text(CsfMaps.Title(map.Kind), boldType, 18, System.Windows.Media.Brushes.White);
            context.DrawText(title, new System.Windows.Point(margin, height + 8 * unit));
            // The caption must fit beside the title; it is made smaller until it does.
            var captionSize = 13.0;
            var rangeText = text(caption, captionType, captionSize, System.Windows.Media.Brushes.LightGray);
            // The caption shrinks in 0.5 steps from 13 and stops once it fits or its base size
            // reaches 7, even if it still does not fit.
            while (rangeText.Width > width - 3 * margin - title.Width && captionSize > 7)
            {
                rangeText = text(caption, captionType, captionSize -= 0.5, System.Windows.Media.Brushes.LightGray);
            }
            context.DrawText(rangeText, new System.Windows.Point(width - margin - rangeText.Width, height + 12 * unit));
            // Each legend colour fills an equal slice of the bar. Each slice is one pixel wider
            // than its share, so rounding leaves no gaps between neighbours.
            for (var i = 0; i < map.Legend.Length; i++)
            {
                var c = map.Legend[i];
                var fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
                context.DrawRectangle(fill, null,
                    new System.Windows.Rect(x + barWidth * i / map.Legend.Length, barY,
                        barWidth / map.Legend.Length + 1, barHeight));
            }
            var labelY = barY + barHeight + 1 * unit;
            // The labels show the values at 0, 0.5 and 1 of the map range. They are aligned left,
            // centred and right under the bar.
            var low = text(CsfMaps.Text(map.Kind, CsfMaps.ValueAt(map.Kind, 0, map.Min, map.Max)), captionType,
                12, System.Windows.Media.Brushes.White);
            var mid = text(CsfMaps.Text(map.Kind, CsfMaps.ValueAt(map.Kind, 0.5, map.Min, map.Max)), captionType, 12,
                System.Windows.Media.Brushes.White);
            var high = text(CsfMaps.Text(map.Kind, CsfMaps.ValueAt(map.Kind, 1, map.Min, map.Max)), captionType, 12,
                System.Windows.Media.Brushes.White);
            context.DrawText(low, new System.Windows.Point(x, labelY));
            context.DrawText(mid, new System.Windows.Point(x + (barWidth - mid.Width) / 2, labelY));
            context.DrawText(high, new System.Windows.Point(x + barWidth - high.Width, labelY));
        }
        // Rendering at 96 dpi makes one drawing unit one pixel. The output height includes the
        // legend band.
        var bitmapOut = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height + band, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmapOut.Render(visual);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapOut));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Takes the same steps as ExportScanImagesAsync, but saves one PDF whose default name carries
    /// the scan name and today's date.
    /// </summary>
    private async Task CreateScanReportAsync()
    {
        if (ActiveScan is not { } scan || _scanMesh is not { } entry)
        {
            return;
        }
        if (!ConfirmCurrentView(report: true))
        {
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = L.T("Scan-Bericht speichern"),
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = FileNames.Clean(
                L.F("Scanbericht_{0}_{1:yyyy-MM-dd}.pdf", Path.GetFileNameWithoutExtension(scan.Scan.Path),
                    DateTime.Now), "Datei")
        };
        if (_settings.LastFolder is { Length: > 0 } last && Directory.Exists(last))
        {
            dialog.InitialDirectory = last;
        }
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            if (entry.Result == null)
            {
                await AnalyzeScanAsync();
            }
            if (entry.Result == null)
            {
                return;
            }
            ScanBusy = true;
            StatusText = L.T("Scan-Bericht wird erstellt …");
            await WriteScanReportAsync(dialog.FileName);
            // The directory of the saved file is remembered for the next dialog.
            _settings.LastFolder = Path.GetDirectoryName(dialog.FileName);
            StatusText = L.F("Scan-Bericht gespeichert: {0}", dialog.FileName);
            try
            {
                // Opens the PDF with the shell's default program. A failure to open it is ignored
                // because the file is already saved.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception) { }
        }
        catch (Exception ex)
        {
            StatusText = L.T("Scan-Bericht fehlgeschlagen");
            System.Windows.MessageBox.Show(
                L.F("Der Scan-Bericht konnte nicht erstellt werden:\n{0}", ex.Message),
                "VIEW IT 3D", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            ScanBusy = false;
        }
    }

    /// <summary>Captures every map kind from the current view as a temporary PNG, together with its value
    /// range, legend colours and statistics. Visibility, map and range are restored afterwards; the caller
    /// deletes the images.</summary>
    private async Task<List<ReportMap>> CaptureReportMapsAsync(ScanMeshEntry entry, CsfAnalysisResult result,
        double scale = 1.5)
    {
        // Records everything the capture changes (map kind, whether the map is shown on this
        // entry, range, deviation display, visibility of each object), so that the finally block
        // can put it back.
        var savedKind = _scanMap;
        var wasShown = ReferenceEquals(_mapShownOn, entry);
        var savedMin = _mapMin;
        var savedMax = _mapMax;
        var deviation = entry.Owner.Model.DeviationVisible;
        var visible = Objects.ToDictionary(o => o, o => o.Visible);
        var maps = new List<ReportMap>();
        try
        {
            // Set for the length of the capture and cleared in finally.
            _scanReportOverlay = true;
            // Only the object that owns the measured mesh stays visible in the screenshots.
            foreach (var other in Objects)
            {
                other.Visible = ReferenceEquals(other, entry.Owner);
            }
            entry.Owner.Model.DeviationVisible = false;
            // If the map was not shown on this entry, it is shown for the capture and cleared
            // again in finally.
            if (!wasShown)
            {
                ShowScanMap();
            }
            foreach (var kind in Enum.GetValues<CsfMapKind>())
            {
                ScanMap = kind;
                // For the kind the user was viewing, the user's own range is put back, so that map
                // matches what was on screen.
                if (kind == savedKind && wasShown)
                {
                    _mapMin = savedMin;
                    _mapMax = savedMax;
                    RecolorScanMap();
                }
                // The surface is first drawn in a fast preview; wait for it in full detail before the
                // capture, with a time limit so a machine that is still catching up cannot hang the report.
                await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(15));
                // The process id and the kind in the name keep the temporary files of different
                // kinds and processes apart.
                var image = Path.Combine(Path.GetTempPath(),
                    $"viewit3d_scanbericht_{Environment.ProcessId}_{kind}.png");
                _viewport.SaveScreenshot(image, scale, false);
                // Samples 120 colours at slice centres. The first is taken at 0.5/120, about
                // 0.0042, and the last at about 0.9958.
                var legend = new PdfSharp.Drawing.XColor[120];
                for (var i = 0; i < legend.Length; i++)
                {
                    legend[i] = ToXColor(MapColorAt((i + 0.5) / legend.Length));
                }
                // Relies on _mapValues being set once a map is shown.
                var statistics = CsfMaps.Statistics(kind, _mapValues!, _mapMin, _mapMax);
                var histogram = new PdfSharp.Drawing.XColor[statistics.Histogram.Length];
                for (var i = 0; i < histogram.Length; i++)
                {
                    histogram[i] = ToXColor(MapColorAt((i + 0.5) / histogram.Length));
                }
                // The shares of values above 60 and above 45 are computed only for the two angle
                // maps; other kinds get null.
                var valueScale = kind is CsfMapKind.MeanAngle or CsfMapKind.BestAngle;
                maps.Add(new ReportMap(kind, image, statistics, _mapMin, _mapMax, legend, histogram,
                    valueScale ? CsfMaps.ShareAbove(_mapValues!, 60f) : null,
                    valueScale ? CsfMaps.ShareAbove(_mapValues!, 45f) : null));
            }
        }
        catch
        {
            // On failure, images captured so far are deleted and the exception is rethrown; the
            // finally block still restores the view.
            DeleteReportImages(maps);
            throw;
        }
        finally
        {
            _scanReportOverlay = false;
            ScanMap = savedKind;
            if (wasShown)
            {
                _mapMin = savedMin;
                _mapMax = savedMax;
                OnPropertyChanged(nameof(ScanMapMin));
                OnPropertyChanged(nameof(ScanMapMax));
                RecolorScanMap();
            }
            else
            {
                ClearScanMap();
            }
            entry.Owner.Model.DeviationVisible = deviation;
            foreach (var (o, v) in visible)
            {
                o.Visible = v;
            }
            // Requests a redraw after visibility and colouring have been restored.
            _viewport.Invalidate();
        }
        return maps;
    }

    /// <summary>
    /// Alpha is always 255, so legend and histogram colours are opaque.
    /// </summary>
    private static PdfSharp.Drawing.XColor ToXColor(System.Windows.Media.Color c) =>
        PdfSharp.Drawing.XColor.FromArgb(255, c.R, c.G, c.B);

    /// <summary>
    /// Only IOException is swallowed, so a file that cannot be deleted does not stop the cleanup of
    /// the rest. Other exceptions propagate.
    /// </summary>
    private static void DeleteReportImages(IEnumerable<ReportMap> maps)
    {
        foreach (var map in maps)
        {
            try
            {
                File.Delete(map.Image);
            }
            catch (IOException) { }
        }
    }

    /// <summary>Writes the scan report for the active object and its measured mesh as a PDF file.</summary>
    internal async Task WriteScanReportAsync(string path)
    {
        // Throws when there is no analysis result. CreateScanReportAsync runs the analysis before
        // calling this.
        if (ActiveScan is not { } session
            || _scanMesh is not { Result: { } result } entry)
        {
            throw new InvalidOperationException(L.T("Bitte zuerst die Laserpunkte auswerten."));
        }
        var maps = await CaptureReportMapsAsync(entry, result, 1.5);
        PdfSharp.Pdf.PdfDocument doc;
        try
        {
            doc = ComposeScanReport(session, entry, result, maps);
            // Saves on a thread-pool thread, after the document has been composed on the calling
            // thread.
            await Task.Run(() => doc.Save(path));
        }
        finally
        {
            // The temporary map images are deleted whether composing or saving succeeded or
            // failed.
            DeleteReportImages(maps);
        }
    }
}
