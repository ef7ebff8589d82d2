/*
 * Collects how several objects are exported as one file each. The constructor seeds the radio
 * buttons and text boxes from the given mode, suffix and folder. It also shows a sample name built
 * from the first object's name and the current suffix, and this sample updates as text changes.
 * OnOk reads the checked mode and the trimmed inputs into Mode, SuffixValue and FolderValue, then
 * checks only the selected mode. The properties are written before that check, so they hold
 * accepted input only once DialogResult is true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ViewIt3D.App.Services;
using ViewIt3D.App.ViewModels;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.Views;

/// <summary>
/// Optionen für den Export mehrerer Objekte, je eine Datei – in
/// dasselbe Verzeichnis (Dateien überschreiben), in dasselbe Verzeichnis mit angehängter
/// Erweiterung, oder in ein frei wählbares Verzeichnis.
/// </summary>
public partial class ExportManyDialog
{
    /// <summary>
    /// Base name of the first object, used only for the sample; it stays empty when no names are
    /// passed, which hides the sample.
    /// </summary>
    private readonly string _firstName;

    public ExportManyDialog(IReadOnlyList<string> names, ExportManyMode mode, string suffix, string folder)
    {
        InitializeComponent();
        Loaded += (_, _) => ThemeService.Apply(ThemeService.Current, this);
        // For example, "Teil.stl" becomes "Teil".
        _firstName = names.Count > 0 ? Path.GetFileNameWithoutExtension(names[0]) : "";
        CountText.Text = L.F("{0} Objekte, je eine Datei", names.Count);
        NamesText.Text = string.Join(", ", names);
        ModeOverwrite.IsChecked = mode == ExportManyMode.Overwrite;
        ModeSuffix.IsChecked = mode == ExportManyMode.Suffix;
        ModeFolder.IsChecked = mode == ExportManyMode.Folder;
        Suffix.Text = suffix;
        Folder.Text = folder;
        ShowExample();
    }

    public ExportManyMode Mode { get; private set; }

    public string SuffixValue { get; private set; } = "";

    public string FolderValue { get; private set; } = "";

    /// <summary>
    /// The suffix is trimmed here the same way as in OnOk, so a first name "Teil" and suffix " _neu
    /// " show "Teil_neu".
    /// </summary>
    private void ShowExample() =>
        Example.Text = _firstName.Length > 0
            ? L.F("z. B. {0}", _firstName + Suffix.Text.Trim())
            : "";

    private void OnChanged(object sender, TextChangedEventArgs e)
    {
        // Guards against the handler running before the Example control is assigned.
        if (Example is not null)
        {
            ShowExample();
        }
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new() { Title = L.T("Verzeichnis für den Export wählen") };
        // An existing directory is used as the start folder; otherwise the picker keeps its
        // default.
        if (Directory.Exists(Folder.Text.Trim()))
        {
            dialog.InitialDirectory = Folder.Text.Trim();
        }

        if (dialog.ShowDialog(this) == true)
        {
            Folder.Text = dialog.FolderName;
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Suffix is the fallback whenever neither Overwrite nor Folder is checked.
        Mode = ModeOverwrite.IsChecked == true ? ExportManyMode.Overwrite
             : ModeFolder.IsChecked == true ? ExportManyMode.Folder
             : ExportManyMode.Suffix;
        SuffixValue = Suffix.Text.Trim();
        FolderValue = Folder.Text.Trim();
        // A suffix must be non-empty and free of invalid file-name characters; on failure the
        // dialog stays open with the message.
        if (Mode == ExportManyMode.Suffix &&
            (SuffixValue.Length == 0 || SuffixValue.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            Error.Text = L.T("Bitte eine Erweiterung für den Namen angeben, ohne Zeichen wie \\ / : * ? \" < > |.");
            return;
        }

        // IsPathFullyQualified rejects relative paths, so "C:\Export" passes while "Export" fails;
        // Overwrite mode needs no check.
        if (Mode == ExportManyMode.Folder &&
            (FolderValue.Length == 0 || !Path.IsPathFullyQualified(FolderValue) ||
             FolderValue.IndexOfAny(Path.GetInvalidPathChars()) >= 0))
        {
            Error.Text = L.T("Bitte ein Verzeichnis mit vollständigem Pfad angeben.");
            return;
        }

        // Setting DialogResult closes the modal dialog with a positive result.
        DialogResult = true;
    }
}
