using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Numerics;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Views;

using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;
using L = ViewIt3D.Core.Localization.L;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// When not isolated, this closes the part window. When isolated, it shows the selected row's
    /// part there and creates the window on first use.
    /// </summary>
    void ApplyIsolation()
    {
        if (!_isIsolated)
        {
            _partWindow?.Close();
            return;
        }
        // Without a selected row or part list, the call returns and an open window keeps its
        // content.
        if (_selectedPartRow is null || PartListOwner is not { } owner) return;
        // The first instance stands for all copies of this definition.
        int instance = _selectedPartRow.Instances[0];
        // With no vertices for this instance, nothing changes and an open window keeps the part it
        // showed.
        if (PartBounds(owner.Model, instance) is not { } bounds) return;

        // This is taken before the ??= so that Show and PartWindowChanged run only for a new
        // window. An open window just switches to the new part and keeps its place.
        bool opening = _partWindow is null;
        _partWindow ??= CreatePartWindow();
        _partWindow.ShowPart(owner.Model, instance, bounds, _scene.Origin, _selectedPartRow.Name);
        if (opening)
        {
            _partWindow.Show();
            PartWindowChanged?.Invoke(_partWindow);
        }
    }

    /// <summary>View settings of the part window: no clip plane, no transparency.</summary>
    ViewSettings PartViewSettings => _viewport.Settings with
    {
        ClipPlane = new Vector4(0f, 0f, 0f, 1f),
        GlobalTransparency = 0f,
    };

    /// <summary>Fired after the part window was created (the window) or closed (null).</summary>
    public event Action<PartWindow?>? PartWindowChanged;

    /// <summary>Puts <paramref name="window"/> at saved bounds (Left, Top, Width, Height) that are still on screen.</summary>
    public static void PlaceWindow(Window window, double[] bounds)
    {
        if (bounds is [var x, var y, var w, var h]
            && x + w > SystemParameters.VirtualScreenLeft + 40
            && x < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 40
            && y >= SystemParameters.VirtualScreenTop
            && y < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 40)
        {
            // This runs only with exactly four saved values and a rectangle that reaches at least
            // 40 px into the virtual screen horizontally. Its top edge must not be above the
            // screen and must sit at least 40 px above its bottom. Example: with screen left 0 and
            // width 1920, x = 1900 fails (1900 ≥ 1880), while x = −500 with w = 600 passes (100 >
            // 40). Otherwise the default start location stays.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = x;
            window.Top = y;
            window.Width = w;
            window.Height = h;
        }
    }

    PartWindow CreatePartWindow()
    {
        var window = new PartWindow(_renderer, this, _viewport.Camera, PartViewSettings)
        {
            Owner = Application.Current.MainWindow,
        };
        // Restore the position of the last session.
        PlaceWindow(window, _settings.PartWindowBounds);
        // Saving runs on Closing, not Closed. RememberPartWindow reads _partWindow, which the
        // Closed handler sets to null, so from Closed it would return without saving.
        window.Closing += (_, _) => RememberPartWindow();
        window.Closed += (_, _) =>
        {
            // _partWindow is cleared before the event fires and before IsIsolated changes. Nothing
            // that runs from them reaches the closed window, and the next isolation creates a new
            // one.
            _partWindow = null;
            PartWindowChanged?.Invoke(null);
            // A closed window ends the isolation; the position above stays saved.
            IsIsolated = false;
        };
        return window;
    }

    void RememberPartWindow()
    {
        if (_partWindow is not { } window) return;
        // Remember the normal window rectangle, not the maximized one.
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : window.RestoreBounds;
        // In Normal state, Left, Top and the actual size are current. Otherwise RestoreBounds
        // holds the rectangle the window returns to.
        _settings.PartWindowBounds = [bounds.Left, bounds.Top, bounds.Width, bounds.Height];
    }

    /// <summary>Selects the neighbour row of the current row in the view's order.</summary>
    public void SelectNeighbourPart(int step)
    {
        if (PartListOwner is not { } owner) return;
        // The default view gives the grid's current sort and filter order, so stepping follows
        // what the user sees.
        var rows = CollectionViewSource.GetDefaultView(owner.AnalysisRows).Cast<PartAnalysisRow>().ToList();
        if (rows.Count == 0) return;
        // The index is -1 when nothing is selected or the row is filtered out. Clamping stops at
        // the ends instead of wrapping: with 5 rows, index 4 and step +1 give 4 again, and index
        // -1 with step +1 gives the first row.
        int index = _selectedPartRow is null ? -1 : rows.IndexOf(_selectedPartRow);
        SelectedPartRow = rows[Math.Clamp(index + step, 0, rows.Count - 1)];
    }

    /// <summary>World-space bounds of a part, read from the uploaded GPU vertex buffers.</summary>
    Bounds3d? PartBounds(SceneObject model, int part)
    {
        var bounds = Bounds3d.Empty;
        var world = _scene.WorldMatrix(model);
        // The lock keeps model.Meshes from changing while the buffers are read.
        lock (model.Sync)
            foreach (var gpu in model.Meshes.Where(m => m.Part == part))
            {
                // There are three floats per vertex (x, y, z) in model space. The world matrix
                // moves them to scene coordinates.
                float[] positions = _renderer.ReadBuffer<float>(gpu.Positions, (int)gpu.VertexCount * 3);
                // The i + 2 < Length test skips an incomplete trailing triple.
                for (int i = 0; i + 2 < positions.Length; i += 3)
                {
                    var world4 = Vector3.Transform(new Vector3(positions[i], positions[i + 1], positions[i + 2]), world);
                    bounds.Include(new Vec3d(world4.X, world4.Y, world4.Z));
                }
            }
        // The result is null when the part has no meshes or no vertices.
        return bounds.IsEmpty ? null : bounds;
    }

    /// <summary>File name part of a table row, also used for the replacement file name.</summary>
    static string SafeFileName(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    /// <summary>
    /// This is a sibling folder of the source: C:\x\Motor.step gives C:\x\Motor_Teile. A path
    /// without a directory part gives "" and thus a relative folder.
    /// </summary>
    static string PartsFolder(SceneObjectViewModel owner) => Path.Combine(Path.GetDirectoryName(owner.Path) ?? "", Path.GetFileNameWithoutExtension(owner.Path) + "_Teile");

    /// <summary>
    /// For example, C:\x\Motor_Teile\Ersatz\Bolt M8.step.
    /// </summary>
    static string ReplacementPath(SceneObjectViewModel owner, PartAnalysisRow row) =>
        Path.Combine(PartsFolder(owner), "Ersatz", SafeFileName(row.Name) + ".step");

    /// <summary>Marks the table rows that have a replacement file under Ersatz, without reparsing.</summary>
    public void RefreshReplacements()
    {
        if (PartListOwner is not { } owner) return;
        HashSet<string> names;
        try
        {
            string folder = Path.Combine(PartsFolder(owner), "Ersatz");
            // A missing folder gives an empty set, which clears every row's flag. File names match
            // case-insensitively. An I/O or access error returns and leaves the flags as they
            // were.
            names = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.step").Select(Path.GetFileName).OfType<string>()
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        foreach (var row in owner.AnalysisRows)
            row.SetHasReplacement(names.Contains(SafeFileName(row.Name) + ".step"));
    }

    /// <summary>Opens the replacement folder and creates it if needed.</summary>
    public ICommand OpenReplacementFolderCommand => _openReplacementFolderCommand ??= new RelayCommand(() =>
    {
        if (PartListOwner is not { } owner) return;
        string folder = Path.Combine(PartsFolder(owner), "Ersatz");
        try
        {
            // The shell cannot open a folder that does not exist. CreateDirectory does nothing if
            // it already exists.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(L.F("Der Ordner lässt sich nicht öffnen:\n{0}", ex.Message), "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    });

    /// <summary>Writes one part as a standalone STEP and opens it in the default STEP application.</summary>
    public ICommand EditInCadCommand => _editInCadCommand ??= new RelayCommand(async () =>
    {
        if (PartListOwner is not { } owner || _selectedPartRow is not { } row)
            return;
        try
        {
            string file = await WritePartCopyAsync(owner, row);
            string target = ReplacementPath(owner, row);
            // The folder is created before its path goes to the clipboard, so "Save as" in the CAD
            // program can land there directly.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Clipboard.SetText(target);
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            StatusText = L.F("Teil vereinfachen, Lage zum Ursprung nicht ändern, dann „Speichern unter“ als STEP: {0} (Pfad in der Zwischenablage)", target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ImportException or System.ComponentModel.Win32Exception)
        {
            StatusText = "";
            MessageBox.Show(L.F("Das Teil konnte nicht geöffnet werden:\n{0}\n\nIst in Windows ein Programm für STEP-Dateien eingerichtet und der Ordner neben der Quelldatei beschreibbar?", ex.Message), "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    });

    /// <summary>Existing edit files are reused. Otherwise the STEP importer writes the part.</summary>
    async Task<string> WritePartCopyAsync(SceneObjectViewModel owner, PartAnalysisRow row)
    {
        string file = Path.Combine(PartsFolder(owner), SafeFileName(row.Name) + ".step");
        // An existing copy is returned as is, so edits made in it survive. Only a deleted file is
        // written again.
        if (File.Exists(file)) return file;
        Directory.CreateDirectory(PartsFolder(owner));
        string source = owner.Path;
        // Read the count on the UI thread with the tree; the background task gets it as a value.
        int partCount = owner.Parts.Count;
        int part = row.Instances[0];
        var dispatcher = Application.Current.Dispatcher;
        var clock = Stopwatch.StartNew();
        // This is a counter, not a flag, so IsLoading stays true while any load runs. The finally
        // block lowers it even when WritePart throws.
        _activeLoads++;
        OnPropertyChanged(nameof(IsLoading));
        try
        {
            StatusText = L.T("Einzelteil wird erzeugt: Quelldatei wird gelesen …");
            // Progress arrives on the worker thread. BeginInvoke moves the property updates to the
            // UI thread without blocking the writer. Elapsed time shows as m:ss, so 75 s reads
            // "1:15".
            await Task.Run(() => StepImporter.WritePart(source, partCount, part, file, (text, fraction) => dispatcher.BeginInvoke(() =>
            {
                LoadPercent = fraction * 100;
                StatusText = L.F("Einzelteil wird erzeugt: {0} · {1}", text, clock.Elapsed.ToString(@"m\:ss"));
            })));
            return file;
        }
        finally
        {
            _activeLoads--;
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    /// <summary>Test hook: edit copy plus reduced STEP. Returns full status text.</summary>
    internal async Task<string> PartEditForTestAsync(string reducedTarget)
    {
        ActivePanel = "PartList";
        if (PartListOwner is not { } owner) return "Keine Baugruppe";
        var row = owner.AnalysisRows[0];
        string part = await WritePartCopyAsync(owner, row);
        string file = ReplacementPath(owner, row);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The edit copy serves as its own replacement, so RefreshReplacements has a file to find.
        File.Copy(part, file, overwrite: true);
        RefreshReplacements();
        string line = $"Einzelteil {new FileInfo(part).Length / 1024} KB, Anteil {row.FacesSharePercent:0.0} %, Ersatz erkannt: {row.HasReplacement}" + Environment.NewLine;
        line += await WriteReducedStepAsync(owner, reducedTarget);
        SelectedPartRow = row;
        IsIsolated = true;
        return line;
    }

    // ---- part list: analysis and simplification ------------------------

    /// <summary>Bounding box threshold: smaller parts are suggested for removal.</summary>
    public double MinPartDiagonal
    {
        get => _minPartDiagonal;
        // Negative values become 0. Suggestions are recomputed only when the stored value actually
        // changed.
        set { if (SetProperty(ref _minPartDiagonal, Math.Max(0, value))) PartListOwner?.UpdateSuggestions(_minPartDiagonal); }
    }

    /// <summary>Removes every part the current analysis suggests for removal.</summary>
    public ICommand ApplySuggestionsCommand => _applySuggestionsCommand ??= new RelayCommand(
        RemoveSuggestedParts, () => PartListOwner is { HasParts: true }, false);

    /// <summary>Right click on an unmarked row marks only that row; a click inside the marks keeps them.</summary>
    public void PreparePartContextMenu(PartAnalysisRow? row)
    {
        if (row is null || _marks.Contains(row)) return;
        _marks.Only(row);
        ShowMarks();
    }

    /// <summary>Removes the marked parts. Their instances leave the scene and the face count.</summary>
    public void RemoveMarkedParts() => RemovePartRows([.. _marks.Items], false);
    public ICommand RemoveMarkedPartsCommand => _removeMarkedPartsCommand ??= new RelayCommand(
        RemoveMarkedParts, () => _marks.Any, false);
    public ICommand RestoreRemovedPartsCommand => _restoreRemovedPartsCommand ??= new RelayCommand(
        RestoreRemovedParts, () => PartListOwner?.HasRemovedParts == true);

    void RemoveSuggestedParts()
    {
        if (PartListOwner is not { } owner) return;
        RemovePartRows(owner.AnalysisRows.Where(r => r.SuggestRemove).ToArray(), true);
    }

    /// <summary>
    /// Removes parts from the scene, including the bookkeeping around it: the isolation
    /// of a removed selection, the mark set, and the undo/redo step. Works for every
    /// selection size: one row, the marks or a suggestion's parts. The status message
    /// names the row for exactly one and counts parts for several.
    /// </summary>
    void RemovePartRows(IReadOnlyList<PartAnalysisRow> rows, bool suggestions)
    {
        if (PartListOwner is not { } owner || rows.Count == 0) return;
        var parts = rows.SelectMany(r => r.Instances).Where(p => p >= 0).ToList();   // -1 = no scene part
        if (parts.Count == 0) return;

        // Hidden state is captured before removal, so undo brings these instances back still
        // hidden.
        var hiddenBefore = parts.Where(owner.Model.HiddenParts.Contains).ToHashSet();
        // Isolation ends first, so the part window does not keep showing a removed part.
        if (_isIsolated && _selectedPartRow is { } selected && rows.Contains(selected))
            IsIsolated = false;
        ClearMarks();
        owner.RemoveParts(parts);

        // Faces of all instances, as the removed and suggestion summaries count them.
        long faces = rows.Sum(r => r.FacesTotal);
        bool one = rows.Count == 1;
        // This is the name for one row and the count for several. The format strings use {0} or
        // {0:N0} to match. Example: rows with 4, 1 and 2 instances report 3 parts with 7
        // instances.
        object name = one ? rows[0].Name : rows.Count;
        string undoText = one
            ? (suggestions ? L.F("Vorschläge ({0}) wieder da", name) : L.F("{0} wieder da", name))
            : (suggestions ? L.F("Vorschläge ({0:N0} Teile) wieder da", name) : L.F("{0:N0} Teile wieder da", name));
        _undo.Push(new UndoStep(undoText,
            () => owner.RestoreParts(parts, hiddenBefore), 0L, null));
        _viewport.Invalidate();
        string fm;
        fm = one
            ? (suggestions
                ? L.F("Vorschläge ({0}) entfernt ({1:N0} Instanzen, {2:N0} Flächen). Strg+Z holt es zurück, „Als STEP speichern“ lässt sie weg.", name, parts.Count, faces)
                : L.F("{0} entfernt ({1:N0} Instanzen, {2:N0} Flächen). Strg+Z holt es zurück, „Als STEP speichern“ lässt sie weg.", name, parts.Count, faces))
            : (suggestions
                ? L.F("Vorschläge ({0:N0} Teile) entfernt ({1:N0} Instanzen, {2:N0} Flächen). Strg+Z holt sie zurück, „Als STEP speichern“ lässt sie weg.", name, parts.Count, faces)
                : L.F("{0:N0} Teile entfernt ({1:N0} Instanzen, {2:N0} Flächen). Strg+Z holt sie zurück, „Als STEP speichern“ lässt sie weg.", name, parts.Count, faces));
        StatusText = fm;
    }

    /// <summary>Puts the removed instances back. Reversible itself, too.</summary>
    void RestoreRemovedParts()
    {
        if (PartListOwner is not { } owner || !owner.HasRemovedParts) return;
        var parts = owner.Model.RemovedParts.ToList();
        var hiddenBefore = parts.ToHashSet();
        owner.RestoreParts(parts, null);
        _undo.Push(new UndoStep(L.T("Teile wieder entfernt"),
            () => owner.RemoveParts(parts.Where(hiddenBefore.Contains)), 0L, null));
        _viewport.Invalidate();
        StatusText = L.F("{0:N0} entfernte Instanzen sind zurück. Strg+Z entfernt sie wieder.", parts.Count);
    }

    static bool SetVisibleBack(SceneObjectViewModel owner, int part)
    {
        owner.Parts[part].Visible = true;
        return !owner.Model.HiddenParts.Contains(part);
    }

    // Shows or hides the instances of the marked rows.
    void SetMarkedVisible(bool visible)
        => PartListOwner?.SetPartsVisible(_marks.Items.SelectMany(r => r.Instances).ToList(), visible);

    public ICommand HideMarkedPartsCommand => _hideMarkedPartsCommand ??= new RelayCommand(() => SetMarkedVisible(false), () => _marks.Any, true);
    public ICommand ShowMarkedPartsCommand => _showMarkedPartsCommand ??= new RelayCommand(() => SetMarkedVisible(true), () => _marks.Any, true);

    /// <summary>Writes the reduced assembly as a new STEP. The source file stays unchanged.</summary>
    public ICommand ExportReducedStepCommand => _exportReducedStepCommand ??= new RelayCommand(async () =>
    {
        if (PartListOwner is not { IsAssembly: true } owner) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = L.T("Ausgedünntes STEP speichern"),
            Filter = "STEP (*.step)|*.step",
            FileName = FileNames.Clean(L.F("{0}_reduziert.step", Path.GetFileNameWithoutExtension(owner.Name)), "Datei"),
        };
        if (_settings.LastFolder is { } folder && Directory.Exists(folder)) dialog.InitialDirectory = folder;
        if (dialog.ShowDialog() != true) return;
        // Full paths are compared case-insensitively, so relative forms and other casings of the
        // source file are caught too.
        if (string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(owner.Path), StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(L.T("Die Quelldatei kann nicht überschrieben werden. Bitte einen anderen Namen wählen."), "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            StatusText = await WriteReducedStepAsync(owner, dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ImportException)
        {
            StatusText = "";
            MessageBox.Show(L.F("Das ausgedünnte STEP konnte nicht geschrieben werden:\n{0}", ex.Message), "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    });

    /// <summary>Writes the instances the analysis keeps to target and returns the status text.</summary>
    async Task<string> WriteReducedStepAsync(SceneObjectViewModel owner, string target)
    {
        // Optional reduction: only the visible faces are written.
        Dictionary<int, bool[]>? faceFilters = _exportVisibleFacesOnly
            ? await VisibleFaceFiltersAsync(owner)
            : null;
        long total = owner.AnalysisRows.Sum(r => r.Faces);          // faces before reduction
        long visible = owner.AnalysisRows.Sum(r => r.Faces);        // faces the definitions account for before reduction
        var done = await WriteStepAsync(owner, target, faceFilters, null);
        // With a face filter only the faces it keeps count. Without one, both figures stay equal.
        if (faceFilters is not null)
            visible = owner.AnalysisRows.Sum(r => faceFilters.TryGetValue(r.Stat.Definition, out var seen) ? seen.Count(f => f) : r.Faces);
        // MB is bytes / 1048576, so 5,242,880 bytes show as 5.0 MB.
        return L.F("{0} geschrieben: {1:N0} von {2:N0} Instanzen, {3:N0} Ersatzteile, {4:N0} von {5:N0} Flächen (ohne Ersatz gerechnet), {6:0.0} MB, {7:0} s", Path.GetFileName(target), done.Written, done.Keep.Length, done.Replacements, visible, total, new FileInfo(target).Length / 1048576.0, done.Seconds);
    }
}
