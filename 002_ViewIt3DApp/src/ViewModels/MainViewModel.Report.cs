using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

/// <summary>The deviation report (PDF) and the views kept for it.</summary>
public sealed partial class MainViewModel
{
    private ICommand? _reportCommand, _addReportViewCommand, _openReportViewCommand, _restoreReportViewCommand;

    /// <summary>Writes the PDF report of the computed deviation to a file the user chooses.</summary>
    public ICommand ReportCommand => _reportCommand ??= new RelayCommand(async () =>
    {
        var dialog = new SaveFileDialog
        {
            Title = L.T("Bericht speichern"),
            Filter = L.T("PDF-Dokument (*.pdf)|*.pdf"),
            FileName = FileNames.Clean(L.F("Abweichung {0}", Measured?.Name ?? "") + ".pdf", "Bericht"),
        };
        if (_settings.LastFolder is { } folder && Directory.Exists(folder)) dialog.InitialDirectory = folder;
        if (dialog.ShowDialog() != true) return;
        try
        {
            await WriteReportAsync(dialog.FileName);
            StatusText = L.F("Bericht gespeichert: {0}", dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowErrorMessage(L.F("Der Bericht konnte nicht gespeichert werden:\n{0}", ex.Message));
        }
    }, () => _stats is not null && !_analysisBusy);

    /// <summary>The report of the deviation between reference and measured data, with the
    /// prepared views (or the current view), flags and measurements.</summary>
    private Task WriteReportAsync(string path)
    {
        if (_stats is not { } stats || Reference is not { } reference || Measured is not { } measured)
            throw new InvalidOperationException(L.T("Bitte zuerst die Abweichung berechnen."));
        var rows = new List<(string, string)>
        {
            (L.T("Referenz"), reference.Name),
            (L.T("Messdaten"), measured.Name),
            (L.T("Toleranz"), L.F("+{0} / −{1}", MeasureFormat.Length(_tolerance), MeasureFormat.Length(_toleranceBelow))),
            (L.T("Farbbereich"), L.F("+{0} / −{1}", MeasureFormat.Length(_range), MeasureFormat.Length(_rangeBelow))),
        };
        if (AlignmentInfo.Length > 0)
            rows.Add((L.T("Ausrichtung"), AlignmentInfo));
        var band = _settings.ToleranceBand;
        return WriteDeviationPdfAsync(path, new DeviationReportSource(
            L.F("Abweichung {0}", measured.Name), L.T("ABWEICHUNG"), L.T("Soll-Ist-Vergleich"), rows,
            _tolerance, _toleranceBelow, _range, _rangeBelow,
            d => DeviationColor(d, _tolerance, _toleranceBelow, _range, _rangeBelow, band),
            stats, L.F("{0:N0} Punkte, davon {1:N0} mit Wert", stats.Count, stats.Valid), true));
    }

    /// <summary>The flags shown now, as the report lists them.</summary>
    private IReadOnlyList<ReportFlag> VisibleReportFlags() =>
        DeviationFlags.Where(f => f.Visible).Select(f => new ReportFlag(f.Number, f.Value, f.Color, f.World)).ToList();

    /// <summary>Saves the current view for the report at <paramref name="path"/> and returns it.</summary>
    private async Task<string> CaptureReportViewAsync(string path)
    {
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(10));
        _viewport.SaveScreenshot(path, 2);
        return path;
    }

    /// <summary>Keeps the current view, with its camera and flags, for the report.</summary>
    public ICommand AddReportViewCommand => _addReportViewCommand ??= new RelayCommand(async () =>
    {
        var number = ReportViews.Count + 1;
        var file = Path.Combine(Path.GetTempPath(), $"viewit3d_ansicht_{Environment.ProcessId}_{number}.png");
        await CaptureReportViewAsync(file);
        var origin = _scene.Origin ?? Vec3d.Zero;
        var c = _viewport.Camera;
        var view = new ReportView
        {
            Number = number,
            Flags = VisibleReportFlags(),
            Camera = new SceneCamera
            {
                Eye = ToArray(c.Eye + origin), Forward = ToArray(c.Forward), Up = ToArray(c.Up),
                Perspective = c.Perspective, FocusDistance = c.FocusDistance, OrthoHalfHeight = c.OrthoHalfHeight,
            },
        };
        var thumbnail = new BitmapImage();
        thumbnail.BeginInit();
        thumbnail.CacheOption = BitmapCacheOption.OnLoad;
        thumbnail.DecodePixelWidth = 192;
        thumbnail.UriSource = new Uri(file);
        thumbnail.EndInit();
        thumbnail.Freeze();
        view.SetImage(file, thumbnail);
        ReportViews.Add(view);
        StatusText = L.F("Ansicht {0} für den Bericht gemerkt.", number);
    }, () => _stats is not null);

    /// <summary>Brings the camera back to where the view was taken.</summary>
    public ICommand RestoreReportViewCommand => _restoreReportViewCommand ??= new RelayCommand(p =>
    {
        if (p is not ReportView { Camera: { } camera } view) return;
        foreach (var other in ReportViews) other.IsActive = ReferenceEquals(other, view);
        ApplySceneCamera(camera, _scene.Origin ?? Vec3d.Zero);
    });

    /// <summary>Opens the picture of the view in the system's image viewer.</summary>
    public ICommand OpenReportViewCommand => _openReportViewCommand ??= new RelayCommand(p =>
    {
        if (p is not ReportView { File.Length: > 0 } view || !File.Exists(view.File)) return;
        try { Process.Start(new ProcessStartInfo(view.File) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ShowErrorMessage(ex.Message);
        }
    });

    /// <summary>Drops the kept views and their pictures; they belong to a result that is gone.</summary>
    private void ClearReportViews()
    {
        foreach (var view in ReportViews)
            if (view.File.Length > 0)
                try { File.Delete(view.File); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        ReportViews.Clear();
    }
}
