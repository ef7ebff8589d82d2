/*
 * Display and view options are exposed here as bindable properties backed by the persisted
 * settings object, and files are opened here as well. Each option change is pushed to the viewport
 * through ApplyViewSettings, which builds a fresh ViewSettings snapshot and also updates the part
 * window when one is open. The open dialog, dropped paths and pasted bounding-box text all lead to
 * LoadFiles. LoadFiles opens a scene file if one is among the paths; otherwise LoadFilesCore
 * expands folders, reports unsupported formats, skips files already loaded and starts one load per
 * file or per scan. Removing an object clears its roles and deviations and removes it from the
 * scene, then AfterSceneChanged refreshes the derived state.
 */
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public string SupportedFormats => L.T("STL · OBJ · PLY · OFF · XYZ · TXT · CSV · PTS · ASC · LAS · Creaform CSF · Control X CXProj · Design X XRL · Bounding Boxes (JSON · TXT) · Tiefenbilder (PNG · TIFF · PFM · NPY)");
    /// <summary>
    /// The setter also raises change notifications for the derived flags, because the MeshLines and
    /// CadTriangles getters read the shading mode. The early return avoids rebuilding the viewport
    /// settings when the mode is unchanged.
    /// </summary>
    public ShadingMode Shading
    {
        get => _settings.Shading;
        set
        {
            if (_settings.Shading == value)
                return;
            _settings.Shading = value;
            OnPropertyChanged(nameof(Shading));
            OnPropertyChanged(nameof(IsShaded));
            OnPropertyChanged(nameof(ShadingIndex));
            OnPropertyChanged(nameof(IsShadedEdges));
            OnPropertyChanged(nameof(IsWireframe));
            OnPropertyChanged(nameof(IsSolid));
            OnPropertyChanged(nameof(MeshLines));
            OnPropertyChanged(nameof(CadTriangles));
            ApplyViewSettings();
        }
    }
    /// <summary>
    /// These behave like radio buttons: assigning false is ignored, so unchecking one option never
    /// changes the mode.
    /// </summary>
    public bool IsShaded { get => Shading == ShadingMode.Shaded; set { if (value) Shading = ShadingMode.Shaded; } }
    public bool IsShadedEdges { get => Shading == ShadingMode.ShadedEdges; set { if (value) Shading = ShadingMode.ShadedEdges; } }
    public bool IsWireframe { get => Shading == ShadingMode.Wireframe; set { if (value) Shading = ShadingMode.Wireframe; } }
    /// <summary>
    /// Assigning true only switches Wireframe to Shaded; an existing ShadedEdges mode is kept as it
    /// is.
    /// </summary>
    public bool IsSolid { get => Shading != ShadingMode.Wireframe; set { if (value && Shading == ShadingMode.Wireframe) Shading = ShadingMode.Shaded; } }
    public bool DisplayMenuOpen { get => _displayMenuOpen; set => SetProperty(ref _displayMenuOpen, value); }
    public IReadOnlyList<Choice<ToolbarStyle>> ToolbarStyles =>
    [
        new(ToolbarStyle.SmallWithText, () => L.T("Kleine Symbole mit Text daneben")),
        new(ToolbarStyle.SmallIcons, () => L.T("Kleine Symbole ohne Text")),
        new(ToolbarStyle.LargeWithText, () => L.T("Große Symbole mit Text darunter"))
    ];
    /// <summary>
    /// When no explicit style is stored, the getter falls back to the older ToolbarLabels flag:
    /// true gives SmallWithText and false gives SmallIcons.
    /// </summary>
    public ToolbarStyle ToolbarStyle
    {
        get => _settings.ToolbarStyle
            ?? (_settings.ToolbarLabels ? ToolbarStyle.SmallWithText : ToolbarStyle.SmallIcons);
        set
        {
            // The null check lets a value equal to the fallback still be written, which turns the
            // derived style into an explicit one.
            if (ToolbarStyle == value && _settings.ToolbarStyle is not null)
                return;
            _settings.ToolbarStyle = value;
            // Keeps the older flag in step with the style: only SmallIcons clears it.
            _settings.ToolbarLabels = value != ToolbarStyle.SmallIcons;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ToolbarLabels));
            OnPropertyChanged(nameof(ToolbarLarge));
            OnPropertyChanged(nameof(AddButtonText));
        }
    }
    public bool ToolbarLabels
    {
        get => ToolbarStyle != ToolbarStyle.SmallIcons;
        // Setting true while the style is LargeWithText changes nothing, because labels are
        // already shown. Setting false always gives SmallIcons.
        set { if (value != ToolbarLabels) ToolbarStyle = value ? ToolbarStyle.SmallWithText : ToolbarStyle.SmallIcons; }
    }
    public bool ToolbarLarge => ToolbarStyle == ToolbarStyle.LargeWithText;
    public string? AddButtonText => ToolbarLabels ? L.T("Hinzufügen") : null;
    public bool FlatShading { get => _settings.FlatShading; set { _settings.FlatShading = value; OnPropertyChanged(); ApplyViewSettings(); } }
    public bool HighlightBackfaces
    {
        get => _settings.HighlightBackfaces;
        set { _settings.HighlightBackfaces = value; OnPropertyChanged(); ApplyViewSettings(); }
    }
    public IReadOnlyList<Choice<bool>> BackfaceColors =>
    [
        new(false, () => L.T("Orange")),
        new(true, () => L.T("Komplementärfarbe"))
    ];
    public bool BackfaceComplementary
    {
        get => _settings.BackfaceComplementary;
        set { _settings.BackfaceComplementary = value; OnPropertyChanged(); ApplyViewSettings(); }
    }
    public bool CadEdges { get => _settings.CadEdges; set { _settings.CadEdges = value; OnPropertyChanged(); ApplyViewSettings(); } }
    public bool CadHiddenEdges { get => _settings.CadHiddenEdges; set { _settings.CadHiddenEdges = value; OnPropertyChanged(); ApplyViewSettings(); } }
    public bool MeshLines
    {
        // In ShadedEdges both triangle flags read as true, whatever the stored values are.
        get => _settings.MeshLines || Shading == ShadingMode.ShadedEdges;
        set => SetTriangles(value, CadTriangles);
    }
    public bool CadTriangles
    {
        get => _settings.CadTriangles || Shading == ShadingMode.ShadedEdges;
        set => SetTriangles(MeshLines, value);
    }

    /// <summary>
    /// In ShadedEdges both flags read as true, so a write that keeps both true is a no-op. Any
    /// other write stores the flags and drops the mode to Shaded. The Shading setter then raises
    /// every notification and applies the settings, which is why the method returns early there.
    /// Example: in ShadedEdges, setting MeshLines to false calls SetTriangles(false, true); this
    /// stores MeshLines = false and CadTriangles = true, and the mode becomes Shaded.
    /// </summary>
    private void SetTriangles(bool mesh, bool cad)
    {
        if (Shading == ShadingMode.ShadedEdges && mesh && cad)
            return;
        _settings.MeshLines = mesh;
        _settings.CadTriangles = cad;
        if (Shading == ShadingMode.ShadedEdges)
        {
            Shading = ShadingMode.Shaded;
            return;
        }
        OnPropertyChanged(nameof(MeshLines));
        OnPropertyChanged(nameof(CadTriangles));
        ApplyViewSettings();
    }
    public bool GlobalTransparent
    {
        get => _globalTransparent;
        set { if (SetProperty(ref _globalTransparent, value)) ApplyViewSettings(); }
    }

    public double GlobalTransparencyPercent
    {
        get => _globalTransparencyPercent;
        // The value is rounded to a whole percent and clamped to 0–95; for example, 97.6 becomes
        // 98 and then 95. SetProperty reports no change for an equal value, which skips the
        // viewport rebuild.
        set { if (SetProperty(ref _globalTransparencyPercent, Math.Clamp(Math.Round(value), 0, 95))) ApplyViewSettings(); }
    }

    public IReadOnlyList<Choice<PointColorMode>> PointColorModes =>
    [
        new(PointColorMode.Auto, () => L.T("Automatisch")),
        new(PointColorMode.Rgb, () => L.T("Farbe (RGB)")),
        new(PointColorMode.Intensity, () => L.T("Intensität")),
        new(PointColorMode.Height, () => L.T("Höhe")),
        new(PointColorMode.Classification, () => L.T("Klassifikation")),
        new(PointColorMode.Uniform, () => L.T("Einheitlich")),
        new(PointColorMode.Depth, () => L.T("Tiefe (nah warm, fern kalt)")),
        new(PointColorMode.HeightContours, () => L.T("Höhe mit Höhenlinien")),
        new(PointColorMode.IntensityColored, () => L.T("Intensität in Farbe"))
    ];
    public PointColorMode PointColors
    {
        get => _settings.PointColors;
        set { _settings.PointColors = value; OnPropertyChanged(); ApplyViewSettings(); }
    }
    public IReadOnlyList<Choice<ColorScale>> ColorScales =>
    [
        new(ColorScale.Turbo, "Turbo"),
        new(ColorScale.Rainbow, () => L.T("Regenbogen (Messtechnik)")),
        new(ColorScale.Viridis, "Viridis"),
        new(ColorScale.CoolWarm, () => L.T("Kalt – Warm")),
        new(ColorScale.Gray, () => L.T("Graustufen"))
    ];
    public ColorScale ColorScale
    {
        get => _settings.ColorScale;
        set { _settings.ColorScale = value; OnPropertyChanged(); ApplyViewSettings(); }
    }
    public double PointSize
    {
        get => _settings.PointSize;
        // Stored to one decimal place.
        set { _settings.PointSize = Math.Round(value, 1); OnPropertyChanged(); ApplyViewSettings(); }
    }
    public double ArrowLength
    {
        get => _settings.ArrowLength;
        // Stored as a whole number.
        set { _settings.ArrowLength = Math.Round(value); OnPropertyChanged(); ApplyViewSettings(); }
    }
    public double GizmoSizePercent
    {
        get => _settings.GizmoSize * 100;
        // The percent is snapped to steps of 5 and stored as a fraction. Example: 37 / 5 = 7.4,
        // which rounds to 7, giving 35 and a stored value of 0.35. Math.Round rounds halves to
        // even, so 12.5 gives 2.5, which rounds to 2, giving 10.
        set { _settings.GizmoSize = Math.Round(value / 5) * 5 / 100; OnPropertyChanged(); ApplyViewSettings(); }
    }
    public bool EyeDomeLighting
    {
        get => _settings.EyeDomeLighting;
        set { _settings.EyeDomeLighting = value; OnPropertyChanged(); ApplyViewSettings(); }
    }
    public double EdlStrength
    {
        get => _settings.EdlStrength;
        // Stored to two decimal places.
        set { _settings.EdlStrength = Math.Round(value, 2); OnPropertyChanged(); ApplyViewSettings(); }
    }
    /// <summary>
    /// The projection is set directly on the main viewport and on the part window's viewport,
    /// because ViewSettings carries no perspective field.
    /// </summary>
    public bool Perspective
    {
        get => _settings.Perspective;
        set
        {
            _settings.Perspective = value;
            _viewport.SetPerspective(value);
            _partWindow?.Viewport.SetPerspective(value);
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<Choice<AppTheme>> Themes =>
    [
        new(AppTheme.Dark, () => L.T("SCAN IT 3D Dunkel")),
        new(AppTheme.Light, () => L.T("SCAN IT 3D Hell")),
        new(AppTheme.System, () => L.T("Wie Windows"))
    ];
    /// <summary>
    /// ApplyViewSettings is not called here; DarkBackground is read from ThemeService.IsDark
    /// whenever ApplyViewSettings next runs.
    /// </summary>
    public AppTheme Theme
    {
        get => _settings.Theme;
        set
        {
            if (_settings.Theme == value)
                return;
            _settings.Theme = value;
            OnPropertyChanged(nameof(Theme));
            ThemeChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler? ThemeChanged;

    /// <summary>
    /// A new ViewSettings object is assigned on every call instead of changing the current one.
    /// Global transparency is 0 when switched off, otherwise the percent as a fraction (40 gives
    /// 0.4). The point budget is converted from millions, so 2.5 gives 2,500,000. The part window
    /// receives its own PartViewSettings.
    /// </summary>
    public void ApplyViewSettings()
    {
        _viewport.GizmoFactor = _settings.GizmoSize;
        _viewport.Settings = new ViewSettings
        {
            Shading = _settings.Shading,
            FlatShading = _settings.FlatShading,
            HighlightBackfaces = _settings.HighlightBackfaces,
            BackfaceComplementary = _settings.BackfaceComplementary,
            CadTriangles = _settings.CadTriangles,
            ToleranceBand = _settings.ToleranceBand,
            DeviationSteps = _settings.DeviationSteps,
            CadEdges = _settings.CadEdges,
            CadHiddenEdges = _settings.CadHiddenEdges,
            MeshLines = _settings.MeshLines,
            GlobalTransparency = _globalTransparent ? (float)(_globalTransparencyPercent / 100.0) : 0f,
            PointColors = _settings.PointColors,
            ColorScale = _settings.ColorScale,
            PointBudget = (long)(_settings.PointBudgetMillions * 1_000_000),
            PointSize = (float)_settings.PointSize,
            ArrowLength = (float)_settings.ArrowLength,
            EyeDomeLighting = _settings.EyeDomeLighting,
            EdlStrength = (float)_settings.EdlStrength,
            DarkBackground = Services.ThemeService.IsDark,
            ClipPlane = CurrentClipPlane()
        };
        if (_partWindow is { } part)
            part.Viewport.Settings = PartViewSettings;
    }

    public ICommand OpenCommand { get; }
    public ICommand OpenRecentCommand { get; }
    public ICommand FitCommand { get; }
    public ICommand ViewCommand { get; }
    public ICommand TogglePerspectiveCommand { get; }
    public ICommand ScreenshotCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand CycleShadingCommand { get; }
    public ICommand ClearCacheCommand { get; }

    private void Open()
    {
        // Slicing after the first '|' keeps the registry filter's patterns without its first
        // description. The combined first entry therefore lists *.vit3d together with the first
        // importer patterns, followed by the registry's remaining entries and then the scene
        // filter.
        var importers = ImporterRegistry.DialogFilter;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("3D-Dateien oder Szene öffnen"),
            Filter = L.T("3D-Dateien und Szenen") + "|*.vit3d;"
                     + importers[(importers.IndexOf('|') + 1)..]
                     + "|" + SceneFile.DialogFilter,
            Multiselect = true
        };
        // The last folder is used only while it still exists on disk.
        var folder = _settings.LastFolder;
        if (folder is not null && Directory.Exists(folder))
            dialog.InitialDirectory = folder;
        if (dialog.ShowDialog() == true)
            LoadFiles(dialog.FileNames);
    }

    /// <summary>
    /// Any name that is not listed falls through to the default view angles.
    /// </summary>
    public void SetView(string name)
    {
        switch (name)
        {
            case "front": _viewport.SetStandardView(90, 0); break;
            case "back": _viewport.SetStandardView(-90, 0); break;
            case "right": _viewport.SetStandardView(180, 0); break;
            case "left": _viewport.SetStandardView(0, 0); break;
            case "top": _viewport.SetStandardView(90, -90); break;
            case "bottom": _viewport.SetStandardView(90, 90); break;
            default: _viewport.SetStandardView(135, -35.264); break;
        }
    }

    /// <summary>
    /// Exceptions from waiting and saving are caught inside the method, so none escape this async
    /// void method. The default file name comes from the first object's name without its extension,
    /// or from a fallback label when the scene is empty.
    /// </summary>
    private async void Screenshot()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = L.T("Bild speichern"),
            Filter = L.T("PNG-Bild (*.png)|*.png"),
            FileName = FileNames.Clean(Path.GetFileNameWithoutExtension(Objects.FirstOrDefault()?.Name
                       ?? L.T("Ansicht")) + ".png", "Datei")
        };
        var folder = _settings.LastFolder;
        if (folder is not null && Directory.Exists(folder))
            dialog.InitialDirectory = folder;
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            StatusText = L.T("Bild wird in voller Dichte erstellt …");
            // Waits up to 15 seconds for full detail before capturing the image.
            await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(15));
            _viewport.SaveScreenshot(dialog.FileName);
            StatusText = L.F("Bild gespeichert (doppelte Auflösung): {0}", dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(L.F("Das Bild konnte nicht gespeichert werden:\n{0}", ex.Message), "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Loading is cancelled and the deviation links and roles are cleared before the object leaves
    /// the collection and the scene. This way no role keeps pointing at a removed object.
    /// </summary>
    private void Remove(SceneObjectViewModel? vm)
    {
        if (vm is null)
            return;
        vm.Model.Cancel();
        ForgetDeviationOf(vm);
        _deviationService.ForgetReference(vm.Model);
        if (Reference == vm)
            Reference = null;
        if (Measured == vm)
            Measured = null;
        Objects.Remove(vm);
        _scene.Remove(vm.Model);
        AfterSceneChanged();
    }

    private void AfterSceneChanged()
    {
        NotifyRoles();
        OnPropertyChanged(nameof(HasObjects));
        OnPropertyChanged(nameof(SceneSummary));
        OnPropertyChanged(nameof(CoordinatesInfo));
        // If the part window shows an object that is no longer in the scene, isolation is switched
        // off.
        if (_partWindow is { ShownObject: { } shown } && Objects.All(o => o.Model != shown))
            IsIsolated = false;
        // An empty scene releases any pinned pivot.
        if (!HasObjects)
            _viewport.UnpinPivot();
        ForgetPlanningIfGone();
        ForgetScansIfGone();
        RefreshPanelRules();
        _viewport.Invalidate();
    }

    /// <summary>
    /// A scene file takes priority: only the first existing scene file is opened, and all other
    /// paths in the same call are ignored.
    /// </summary>
    public void LoadFiles(IEnumerable<string> paths, bool dropped = false)
    {
        var all = paths.ToList();
        var scene = all.FirstOrDefault(p => SceneFile.IsSceneFile(p) && File.Exists(p));
        if (scene is not null)
        {
            OpenSceneAsync(scene);
            return;
        }
        LoadFilesCore(all, dropped);
    }

    /// <summary>
    /// Non-interactive runs write to a folder under the temp path instead of the user's local
    /// application data.
    /// </summary>
    private static string DroppedTextFolder => NonInteractive
        ? Path.Combine(Path.GetTempPath(), "ViewIt3D-Test", "Bounding Boxes")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ViewIt3D", "Bounding Boxes");

    /// <summary>
    /// Returns false when no box is found or when the file cannot be written, and reports either
    /// case in the status text. On success, the parsed boxes are written out in normalized form and
    /// loaded like any other file. Exceptions other than IO or access errors are not caught.
    /// </summary>
    public bool LoadBoxText(string text)
    {
        var boxes = BoxListImporter.Parse(text, out int ignored);
        if (boxes.Count == 0)
        {
            StatusText = L.T("Im Text wurden keine Bounding Boxes gefunden (je Box XMin, XMax, YMin, YMax, ZMin, ZMax).");
            return false;
        }
        try
        {
            Directory.CreateDirectory(DroppedTextFolder);
            var baseName = "Bounding Boxes " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss",
                System.Globalization.CultureInfo.InvariantCulture);
            var path = Path.Combine(DroppedTextFolder, baseName + ".txt");
            // On a name collision, " (2)", " (3)" and so on are appended until a free name is
            // found.
            for (var n = 2; File.Exists(path); n++)
                path = Path.Combine(DroppedTextFolder, $"{baseName} ({n}).txt");
            File.WriteAllText(path, BoxListImporter.Format(boxes));
            LoadFilesCore([path], false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = L.F("Die Bounding Boxes konnten nicht abgelegt werden: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Clipboard access can throw ExternalException, for example while another process holds the
    /// clipboard; this is reported in the status text.
    /// </summary>
    private void PasteBoxText()
    {
        try
        {
            if (Clipboard.ContainsText())
                LoadBoxText(Clipboard.GetText());
            else
                StatusText = L.T("In der Zwischenablage ist kein Text.");
        }
        catch (ExternalException ex)
        {
            StatusText = L.F("Zwischenablage nicht verfügbar: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Paths are materialized once, because they are read again later for Count and First. Folders
    /// are searched recursively, skipping system files and reparse points. Paths that are neither a
    /// file nor a folder are dropped without a message.
    /// </summary>
    private void LoadFilesCore(IEnumerable<string> paths, bool grouped = false)
    {
        paths = paths.ToList();
        var expanded = new List<string>();
        foreach (var path in paths)
            if (Directory.Exists(path))
            {
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
                };
                try
                {
                    expanded.AddRange(Directory.EnumerateFiles(path, "*", options)
                        // Aus Ordnern nur unterstützte Dateien; Tiefenbilder nur, wenn georeferenziert.
                        .Where(f => ImporterRegistry.Find(f) is { } importer
                                    && (importer is not DepthMapImporter || TiffReader.IsGeoReferenced(f))));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The error is only reported in the status text; the remaining paths are still
                    // processed.
                    StatusText = L.F("Ordner nicht vollständig lesbar: {0}", ex.Message);
                }
            }
            else if (File.Exists(path))
                expanded.Add(path);

        // Files found in folders were already filtered to supported ones, so this list can only
        // contain files that were given directly.
        var unsupported = expanded
            .Where(f => !ImporterRegistry.IsSupported(f)).ToList();
        if (unsupported.Count > 0)
            MessageBox.Show(
                L.F("Dieses Format wird (noch) nicht unterstützt:\n{0}\n\nUnterstützt: {1}",
                    string.Join("\n", unsupported.Select(Path.GetFileName)), SupportedFormats),
                "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Information);

        // A group is created only when grouping was requested, more than one new file remains and
        // functions are not locked. A single input path names the group after its last segment;
        // otherwise the next group name is used.
        var files = SkipAlreadyLoaded(expanded.Where(ImporterRegistry.IsSupported).ToList());
        _dropGroup = grouped && files.Count > 1 && !LicenseState.FunctionsLocked
            ? new SceneGroupViewModel(this, paths.Count() == 1
                ? UniqueGroupName(Path.GetFileName(Path.TrimEndingDirectorySeparator(paths.First())))
                : NextGroupName())
            : null;
        try
        {
            // A .cxproj whose session does not start, meaning StartCxSession returns false, falls
            // through the remaining checks to a plain LoadAsync. A .csf is loaded as part 0 with a
            // point count of -1.
            foreach (var file in files)
            {
                SessionLog.Write($"Laden: {file} ({new FileInfo(file).Length / 1048576.0:0.0} MB)");
                // Eine E57-Datei kann nach Scanpositionen gegliedert sein: dann wird
                // jede einzeln geladen, sonst lägen alle Scans ineinander.
                if (System.IO.Path.GetExtension(file).Equals(".e57", System.StringComparison.OrdinalIgnoreCase))
                {
                    // If the scans cannot be listed, the error is swallowed and the file is loaded
                    // whole, as if it held a single scan. With several scans, each one is loaded
                    // separately with its index, a combined name and its point count.
                    IReadOnlyList<(string Name, long PointCount)> scans = System.Array.Empty<(string Name, long PointCount)>();
                    try { scans = E57Importer.ListScans(file); } catch (System.Exception) { }
                    if (scans.Count > 1)
                        for (var i = 0; i < scans.Count; i++)
                            LoadAsync(file, new LoadPart(i, System.IO.Path.GetFileName(file) + " · " + scans[i].Name, scans[i].PointCount, null));
                    else
                        LoadAsync(file, null);
                }
                else if (System.IO.Path.GetExtension(file).Equals(".cxproj", System.StringComparison.OrdinalIgnoreCase) && StartCxSession(file))
                {
                }
                else if (System.IO.Path.GetExtension(file).Equals(".xrl", System.StringComparison.OrdinalIgnoreCase))
                    StartXrlSessionAsync(file);
                else if (System.IO.Path.GetExtension(file).Equals(".csf", System.StringComparison.OrdinalIgnoreCase))
                    LoadAsync(file, new LoadPart(0, System.IO.Path.GetFileName(file) + " · Netz 1", -1L, null));
                else
                    LoadAsync(file);
            }
        }
        finally
        {
            // _dropGroup is set only while this loop runs and is cleared even if starting a load
            // throws.
            _dropGroup = null;
        }
    }
}
