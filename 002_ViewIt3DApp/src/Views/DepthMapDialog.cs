/*
 * Configures how a loaded depth image is turned into a 3D scene and returns the chosen settings as
 * DepthMapParameters. The constructor computes the image's valid value range once, shows it, and
 * prefills every field from the previous parameters. Radio buttons switch between camera
 * (perspective) and grid (orthographic) cards, and text edits refresh a live preview of the
 * resulting depth range. OnOk validates only the fields of the active mode, builds Result and sets
 * DialogResult; on cancel Result stays null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.Views;

/// <summary>Wie wird eine in der Tiefenkarte gespeicherte Tiefe auf die Bühne übertragen?</summary>
public partial class DepthMapDialog : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>Ein Schritt für jede gewünschte Bildgröße (1, ½, ⅓, ¼, ⅛).</summary>
    private static readonly int[] Steps = { 1, 2, 3, 4, 8 };

    private readonly DepthImage _image;
    /// <summary>
    /// Minimum, maximum and count of valid pixels from image.Range(); a Valid of 0 suppresses both
    /// the value info and the range preview.
    /// </summary>
    private readonly (float Min, float Max, long Valid) _range;

    public DepthMapDialog(string path, DepthImage image, DepthMapParameters last)
    {
        _image = image;
        _range = image.Range();
        InitializeComponent();
        Loaded += (_, _) => ThemeService.Apply(ThemeService.Current, this);

        FileName.Text = Path.GetFileName(path);
        ImageInfo.Text = _range.Valid == 0
            ? L.F("{0} × {1} Pixel · {2} · keine gültigen Werte", image.Width, image.Height, L.T(image.DataType))
            : L.F("{0} × {1} Pixel · {2} · Werte {3:G6} … {4:G6} · {5:N0} gültige Pixel",
                image.Width, image.Height, L.T(image.DataType), _range.Min, _range.Max, _range.Valid);

        ModeCamera.IsChecked = last.Projection == DepthProjection.Perspective;
        ModeGrid.IsChecked = last.Projection == DepthProjection.Orthographic;
        DepthScale.Text = Fmt(last.DepthScale);
        DepthOffset.Text = Fmt(last.DepthOffset);
        // A zero limit is shown as an empty box, and OnOk reads an empty box back as 0, so the
        // value survives a round trip.
        MinDepth.Text = last.MinDepth != 0 ? Fmt(last.MinDepth) : "";
        MaxDepth.Text = last.MaxDepth != 0 ? Fmt(last.MaxDepth) : "";
        ZeroInvalid.IsChecked = last.ZeroIsInvalid;

        // A positive Fx selects focal-length mode; otherwise the field of view is used, matching
        // how OnOk stores Fx as 0 in FOV mode.
        UseFocal.IsChecked = last.Fx > 0;
        UseFov.IsChecked = last.Fx <= 0;
        Fov.Text = Fmt(last.FieldOfViewDegrees);
        Fx.Text = last.Fx > 0 ? Fmt(last.Fx) : "";
        Fy.Text = last.Fy > 0 ? Fmt(last.Fy) : "";
        // A negative principal point means unset and is shown as the image centre, e.g. width 640
        // gives 319.5.
        Cx.Text = last.Cx >= 0 ? Fmt(last.Cx) : Fmt((image.Width - 1) / 2.0);
        Cy.Text = last.Cy >= 0 ? Fmt(last.Cy) : Fmt((image.Height - 1) / 2.0);
        PixelX.Text = Fmt(last.PixelSizeX);
        PixelY.Text = Fmt(last.PixelSizeY);

        // IndexOf returns -1 for a step not in Steps, which Math.Max turns into index 0 (full
        // size).
        Step.SelectedIndex = Math.Max(0, Array.IndexOf(Steps, last.Step));
        // The long cast keeps the product from overflowing int; e.g. 5000 × 5000 = 25,000,000
        // exceeds the limit, so index 1 (step 2, half size) is preselected.
        if (last.Step <= 1 && (long)image.Width * image.Height > 20_000_000)
        {
            Step.SelectedIndex = 1; // großes Bild: im Zweifel reduzieren
        }

        UpdateMode();
        UpdateRange();
    }

    /// <summary>Die verwendeten Einstellungen; <c>null</c> bei Abbruch.</summary>
    public DepthMapParameters? Result { get; private set; }

    private static string Fmt(double v) => v.ToString("G10", CultureInfo.CurrentCulture);

    /// <summary>
    /// Empty text yields false with 0. Otherwise the current culture is tried first, then commas
    /// become dots under the invariant culture, so "1,5" under en-US (no thousands separators
    /// allowed by Float) still parses as 1.5.
    /// </summary>
    private static bool TryNumber(string text, out double value)
    {
        text = text.Trim();
        if (text.Length == 0)
        {
            value = 0;
            return false;
        }

        return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
               || double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private void OnModeChanged(object sender, RoutedEventArgs e) => UpdateMode();

    private void UpdateMode()
    {
        // These handlers can run while InitializeComponent is still building the window, before
        // the named controls are assigned.
        if (CameraCard == null || GridCard == null)
        {
            return;
        }

        bool camera = ModeCamera.IsChecked == true;
        CameraCard.Visibility = camera ? Visibility.Visible : Visibility.Collapsed;
        GridCard.Visibility = camera ? Visibility.Collapsed : Visibility.Visible;
        Fov.IsEnabled = UseFov.IsChecked == true;
        FocalGrid.IsEnabled = UseFocal.IsChecked == true;
    }

    private void OnInputChanged(object sender, TextChangedEventArgs e) => UpdateRange();

    private void UpdateRange()
    {
        if (DepthRange == null)
        {
            return;
        }

        // Preview of the linear mapping raw × scale + offset, e.g. raw 500…4000 with scale 0.001
        // and offset 0 gives 0.5 to 4; an unparsable offset counts as 0.
        if (_range.Valid > 0 && TryNumber(DepthScale.Text, out double scale))
        {
            TryNumber(DepthOffset.Text, out double offset);
            DepthRange.Text = L.F("Ergibt Tiefen von {0:G6} bis {1:G6}",
                _range.Min * scale + offset, _range.Max * scale + offset);
        }
        else
        {
            DepthRange.Text = "";
        }
    }

    /// <summary>Vorgaben für unterschiedlich gespeicherte Tiefenwerte.</summary>
    private void OnPreset(object sender, RoutedEventArgs e)
    {
        // The Tag holds an invariant-culture number, so it is reformatted in the current culture
        // before being shown.
        if (sender is FrameworkElement { Tag: string tag })
        {
            DepthScale.Text = Fmt(double.Parse(tag, CultureInfo.InvariantCulture));
        }
    }

    private void OnPickColor(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("Farbbild wählen"),
            Filter = L.T("Bilder (*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp)|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp|Alle Dateien (*.*)|*.*"),
        };
        if (dialog.ShowDialog(this) == true)
        {
            ColorImage.Text = dialog.FileName;
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        Error.Text = "";

        // Only the scale is mandatory; offset and limits fall back to 0 when empty or unparsable.
        if (!TryNumber(DepthScale.Text, out double depthScale) || depthScale == 0)
        {
            Error.Text = L.T("Bitte einen Faktor ungleich 0 angeben.");
            return;
        }

        TryNumber(DepthOffset.Text, out double depthOffset);
        TryNumber(MinDepth.Text, out double minDepth);
        TryNumber(MaxDepth.Text, out double maxDepth);

        bool camera = ModeCamera.IsChecked == true;
        // Defaults for values of the inactive mode: fx 0 and cx/cy -1 are the same "unset" markers
        // the constructor reads back.
        double fov = 60.0, fx = 0, fy = 0, cx = -1, cy = -1;
        double pixelX = 1, pixelY = 1;

        if (camera)
        {
            if (UseFov.IsChecked == true)
            {
                if (!TryNumber(Fov.Text, out fov) || fov is <= 0 or >= 180)
                {
                    Error.Text = L.T("Der Öffnungswinkel muss zwischen 0 und 180° liegen.");
                    return;
                }
            }
            else
            {
                if (!TryNumber(Fx.Text, out fx) || fx <= 0)
                {
                    Error.Text = L.T("Bitte die Brennweite fx in Pixeln angeben.");
                    return;
                }

                // A missing or non-positive fy falls back to fx, i.e. square pixels.
                if (!TryNumber(Fy.Text, out fy) || fy <= 0)
                {
                    fy = fx;
                }

                // An unparsable principal point becomes -1, which the constructor shows as the
                // image centre next time.
                if (!TryNumber(Cx.Text, out cx))
                {
                    cx = -1;
                }

                if (!TryNumber(Cy.Text, out cy))
                {
                    cy = -1;
                }
            }
        }
        else if (!TryNumber(PixelX.Text, out pixelX) || pixelX <= 0
                 || !TryNumber(PixelY.Text, out pixelY) || pixelY <= 0)
        {
            // Grid mode requires both pixel sizes to be positive numbers.
            Error.Text = L.T("Bitte die Pixelgröße in X und Y angeben.");
            return;
        }

        string colorImage = ColorImage.Text.Trim();
        // The colour image is optional; an empty box becomes a null path, but a non-empty one must
        // exist.
        if (colorImage.Length > 0 && !File.Exists(colorImage))
        {
            Error.Text = L.T("Das Farbbild wurde nicht gefunden.");
            return;
        }

        Result = new DepthMapParameters
        {
            Projection = camera ? DepthProjection.Perspective : DepthProjection.Orthographic,
            DepthScale = depthScale,
            DepthOffset = depthOffset,
            MinDepth = minDepth,
            MaxDepth = maxDepth,
            ZeroIsInvalid = ZeroInvalid.IsChecked == true,
            FieldOfViewDegrees = fov,
            Fx = fx,
            Fy = fy,
            Cx = cx,
            Cy = cy,
            PixelSizeX = pixelX,
            PixelSizeY = pixelY,
            Step = Steps[Math.Max(0, Step.SelectedIndex)],
            ColorImagePath = colorImage.Length > 0 ? colorImage : null,
        };

        // Setting DialogResult closes the modal dialog with success after Result has been set.
        DialogResult = true;
    }
}
