/*
 * Shows the license state held by LicenseState: the machine code, and a status line for licensed,
 * trial or locked use. The user can copy the machine code to the clipboard or import a license
 * file, after which the status is rebuilt. Outcomes of both actions go to ResultText through Show,
 * which colours them by success or error. The EULA opens as a modal child window.
 */
using System.Windows;
using Microsoft.Win32;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Services;
using L = ViewIt3D.Core.Localization.L;

namespace ViewIt3D.App.Views;

/// <summary>
/// Lizenz-Anzeige: Status, Maschinen-Code zum Kopieren und Übernehmen einer
/// Lizenzdatei.
/// </summary>
public partial class LicenseWindow
{
    public LicenseWindow()
    {
        InitializeComponent();
        MachineBox.Text = LicenseState.MachineCode;
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Four cases: licensed with an expiry date, licensed without one, trial expired (view
        // only), or trial still running until LastDay; dates use the short date format "d".
        StatusText.Text = LicenseState.Licensed
            ? LicenseState.CertExpiry is { } expiry
                ? L.F("Freigeschaltet bis {0:d}.", expiry)
                : L.T("Freigeschaltet (unbefristet).")
            : LicenseState.FunctionsLocked
                ? L.T("Nicht freigeschaltet – Testzeitraum abgelaufen, nur Ansicht.")
                : L.F("Nicht freigeschaltet – Testzeitraum bis {0:d}.", LicenseState.LastDay);
    }

    private void CopyMachine_Click(object sender, RoutedEventArgs e)
    {
        // With an empty code nothing is copied and no message appears.
        if (MachineBox.Text.Length > 0)
        {
            Clipboard.SetText(MachineBox.Text);
            Show(ResultText, L.T("Maschinen-Code kopiert."), error: false);
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = L.T("Lizenzdatei importieren …"),
            Filter = L.T("Lizenzdatei (*.json)|*.json") + "|" + L.T("Alle Dateien (*.*)|*.*"),
            FileName = "ViewIT3D-Lizenz.json",
        };
        // Cancelling the picker leaves the status and message untouched.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The status is refreshed only on success, so it reflects the newly imported license.
        if (LicenseState.ImportLicense(dialog.FileName))
        {
            UpdateStatus();
            Show(ResultText, L.T("Lizenzdatei übernommen. Vielen Dank!"), error: false);
        }
        else
        {
            Show(ResultText, L.T("Lizenzdatei ungültig oder für einen anderen Rechner."), error: true);
        }
    }

    private void Eula_Click(object sender, RoutedEventArgs e)
    {
        // Owned by this window and centred over it; ShowDialog blocks until the EULA window
        // closes.
        EulaWindow window = new(false, (AppTheme?)null)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        window.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Shared by copy and import: SeaGreen marks success, IndianRed marks an error.
    /// </summary>
    private static void Show(System.Windows.Controls.TextBlock target, string text, bool error)
    {
        target.Text = text;
        target.Foreground = error ? System.Windows.Media.Brushes.IndianRed : System.Windows.Media.Brushes.SeaGreen;
    }
}
