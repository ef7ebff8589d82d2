/*
 * Shows a notice after the previous run ended abnormally, filling its text fields from a
 * CrashReport in the constructor. Its buttons open the report folder, save the folder as a ZIP, or
 * hand the report to the mail program. The ZIP and mail actions go through Run, which writes the
 * outcome or an error message into Result and makes it visible, so a failed action leaves the
 * window open.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;
using Wpf.Ui.Controls;

namespace ViewIt3D.App.Views;

/// <summary>
/// Der Hinweis nach einem Absturz: was passiert ist, und die Mittel, es zu melden.
/// </summary>
public partial class CrashNoticeWindow : FluentWindow
{
    /// <summary>
    /// The report whose Folder the folder, ZIP and mail actions all work on.
    /// </summary>
    private readonly CrashReport _report;

    public CrashNoticeWindow(CrashReport report, int others, bool offerMail)
    {
        _report = report;
        InitializeComponent();
        Loaded += (_, _) => ThemeService.Apply(ThemeService.Current, this);

        // Kind selects the wording: Crash means an actual crash, and any other kind means the
        // previous run did not end cleanly.
        Headline.Text = report.Kind == CrashKind.Crash
            ? L.F("VIEW IT 3D ist beim letzten Mal abgestürzt ({0:g}).", report.Time)
            : L.F("VIEW IT 3D wurde beim letzten Mal nicht sauber beendet ({0:g}).", report.Time);
        // An empty Place falls back to a hint that there is no memory dump and the log shows what
        // ran last.
        Place.Text = report.Place.Length > 0
            ? L.F("Stelle: {0}", report.Place)
            : L.T("Ohne Speicherabbild: Das Protokoll zeigt, was zuletzt lief.");
        Build.Text = report.Build;
        // others counts further reports in the same folder; with zero the line is collapsed
        // instead of left blank.
        More.Text  = others > 0 ? L.F("Dazu {0} weitere Berichte im selben Ordner.", others) : "";
        More.Visibility = others > 0 ? Visibility.Visible : Visibility.Collapsed;
        MailButton.Visibility = offerMail ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Für den Beleg: liest den Text aus, anstatt ihn anzusehen.</summary>
    internal string DescribeForTest()
        => Headline.Text + " | " + Place.Text + " | " + Build.Text +
           " | Knöpfe: " + string.Join(", ", new[] { MailButton, FolderButton, ZipButton }
                                             .Where(b => b.Visibility == Visibility.Visible)
                                             .Select(b => b.Content));

    private void OnFolder(object sender, RoutedEventArgs e)
    {
        // The folder path is quoted so a path with spaces reaches explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _report.Folder + "\"")
                      { UseShellExecute = false });
    }

    private void OnZip(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = L.T("ZIP-Archiv (*.zip)|*.zip"),
            FileName = FileNames.Clean("ViewIt3D-Absturz-" + Path.GetFileName(_report.Folder) + ".zip", "Datei"),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };
        // Cancelling the dialog (false or null) returns here, so no Result text appears.
        if (dialog.ShowDialog(this) != true) return;

        Run(() =>
        {
            CrashStore.Zip(_report.Folder, dialog.FileName);
            return L.F("Gespeichert: {0}", dialog.FileName);
        });
    }

    private void OnMail(object sender, RoutedEventArgs e)
    {
        Run(() =>
        {
            // file is only dereferenced in the fallback branch, where the mail program did not
            // take the attachment.
            var (outcome, file) = CrashMail.Send(_report, new WindowInteropHelper(this).Handle);
            return outcome switch
            {
                CrashMail.Outcome.Handed    => L.T("Der Bericht ist als Anhang an das Mailprogramm übergeben."),
                CrashMail.Outcome.Cancelled => L.T("Nicht gesendet: Die Nachricht wurde im Mailprogramm verworfen."),
                _ => L.F("Das Mailprogramm nimmt keinen Anhang entgegen. Bitte die Datei {0} von Hand an die " +
                         "geöffnete Nachricht hängen, der Explorer zeigt sie.", Path.GetFileName(file!)),
            };
        });
    }

    /// <summary>
    /// Only these three exception types are caught; any other exception propagates to the caller.
    /// </summary>
    private void Run(Func<string> action)
    {
        // Hält ein anderer Prozess die Datei oder fehlt das Recht, wird das gemeldet,
        // statt die Anwendung zu beenden.
        try { Result.Text = action(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { Result.Text = L.F("Das ging nicht: {0}", ex.Message); }
        // Runs after both success and a caught failure.
        Result.Visibility = Visibility.Visible;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
