/*
 * Shows a dialog for coarsening a mesh, prefilled with the object's name, triangle count, mode,
 * hole filling and tolerance. OnOk checks the tolerance and copies the choices into the result
 * properties, then closes with DialogResult true. Callers should read those properties only after
 * a true result, since until then they keep their defaults.
 */
using System.Globalization;
using System.Windows;
using ViewIt3D.App.Services;
using ViewIt3D.App.ViewModels;
using ViewIt3D.Core.Meshing;
using Wpf.Ui.Controls;
using L=ViewIt3D.Core.Localization.L;

namespace ViewIt3D.App.Views;

/// <summary>Vergröbern eines Netzes: schnell oder druckorientiert.</summary>
public partial class MeshReduceDialog : FluentWindow
{
    public MeshReduceDialog(string name, long triangles, MeshReduceMode mode, bool fillHoles, double tolerance)
    {
        InitializeComponent();
        Loaded += (_, _) => ThemeService.Apply(ThemeService.Current, this);
        ObjectName.Text = name;
        ObjectInfo.Text = L.F("{0} Dreiecke", SceneObjectViewModel.Number(triangles));
        ModeFast.IsChecked = mode == MeshReduceMode.Fast;
        ModePrint.IsChecked = mode == MeshReduceMode.Print;
        FillHoles.IsChecked = fillHoles;
        Tolerance.Text = tolerance.ToString("G6", CultureInfo.CurrentCulture);
    }

    public MeshReduceMode Mode { get; private set; }
    public bool FillHolesValue { get; private set; }
    public double ToleranceValue { get; private set; }

    void OnOk(object sender, RoutedEventArgs e)
    {
        // Commas become dots and the text is parsed invariantly, so "0,5" and "0.5" both give 0.5.
        // A value with both separators, such as "1,000.5", fails to parse.
        if (!double.TryParse(Tolerance.Text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value) || value <= 0)
        {
            // The dialog stays open so the value can be corrected.
            Error.Text = L.T("Die Toleranz muss eine Zahl über 0 sein.");
            return;
        }
        ToleranceValue = value;
        // Fast is the result whenever the Print option is not checked.
        Mode = ModePrint.IsChecked == true ? MeshReduceMode.Print : MeshReduceMode.Fast;
        FillHolesValue = FillHoles.IsChecked == true;
        DialogResult = true;
    }
}
