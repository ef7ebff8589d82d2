/*
 * Supports file loading in the main view model. It filters out files that are already loaded,
 * opens or builds the octree caches used for streamed point clouds, and clears or measures the
 * cache folder. It also asks for depth-map parameters, turns per-object load progress into status
 * text with a time estimate, keeps the recent-file list, maps keyboard shortcuts and summarizes
 * the active Cx project. Most members read or write the shared `_settings`, which only reach disk
 * through `Save` (skipped when `NonInteractive`). `Objects` is the source for load progress, cache
 * usage and duplicate checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Streaming;
using ViewIt3D.Core.Services;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Returns the input list unchanged or a new list without paths already loaded, compared
    /// case-insensitively. For example, with a.ply loaded, [a.ply, b.ply] and a "No" answer give
    /// [b.ply] and the status "a.ply ist schon geladen.".
    /// </summary>
    private List<string> SkipAlreadyLoaded(List<string> files)
    {
        var present = Objects.Select(o => o.Model.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var duplicates = files.Where(present.Contains).ToList();
        // Non-interactive runs and scene opening never ask, so duplicates are loaded again without
        // a prompt.
        if (duplicates.Count == 0 || NonInteractive || _openingScene) return files;
        var list = string.Join("\n", duplicates.Select(Path.GetFileName));
        var ask = duplicates.Count == 1 ? L.F("Diese Datei ist schon geladen:\n{0}\n\nTrotzdem noch einmal laden?", list)
                                       : L.F("Diese Dateien sind schon geladen:\n{0}\n\nTrotzdem noch einmal laden?", list);
        // The default button is No, so just confirming the dialog skips the duplicates.
        if (MessageBox.Show(ask, L.T("Schon geladen"), MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) == MessageBoxResult.Yes)
            return files;
        StatusText = duplicates.Count == 1 ? L.F("{0} ist schon geladen.", list) : L.F("{0} Dateien sind schon geladen.", duplicates.Count);
        var skip = duplicates.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return files.Where(f => !skip.Contains(f)).ToList();
    }

    /// <summary>
    /// Returns the cache plus whether it was built just now. An existing cache for the path and
    /// sub-item is reused; otherwise the importer streams every point into a builder (PointBudget
    /// 0) and the builder writes the cache.
    /// </summary>
    private (OctreeCache Cache, bool Built) OpenOrBuildCache(string path, int? subItem, IImporter importer, SceneObject model, SceneObjectViewModel vm)
    {
        // Each sub-item gets its own cache key, so sub-item 2 uses "scan2" and scans of one file
        // don't share a cache; without a sub-item the key is null.
        var cacheKey = subItem is int index ? $"scan{index}" : null;
        var cache = OctreeCache.TryOpenFor(path, null, cacheKey);
        if (cache is not null) return (cache, false);
        // The builder is disposed when the method returns, after Build has produced the cache.
        using var builder = new OctreeBuilder(path, model.Cancellation, (phase, fraction) =>
        {
            // Progress is written straight to the object view model, while the status text is
            // posted to the UI dispatcher; if there is no current Application, the status update
            // is skipped.
            vm.Progress = fraction * 100;
            Application.Current?.Dispatcher.BeginInvoke(() => StatusText = $"{model.Name}: {phase} … {fraction:P0}");
        }, null, cacheKey);
        var info = importer.Import(path, builder, new ImportOptions { PointBudget = 0, SubItem = subItem });
        return (builder.Build(info.Format), true);
    }

    /// <summary>
    /// Deletes every file in the default cache folder except those backing an object that is still
    /// streaming. Files that fail with IO or access errors are skipped silently and are not
    /// counted.
    /// </summary>
    private void ClearCache()
    {
        long freed = 0;
        var deleted = 0;
        var inUse = Objects.Select(o => o.Model.Stream?.Cache.Path).Where(p => p != null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(OctreeCache.DefaultFolder))
        {
            foreach (var file in Directory.EnumerateFiles(OctreeCache.DefaultFolder))
            {
                if (inUse.Contains(file)) continue;
                try
                {
                    // The length is read before deleting, and freed space and the count grow only
                    // after a delete succeeds.
                    var length = new FileInfo(file).Length;
                    File.Delete(file);
                    freed += length;
                    deleted++;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        // Converts bytes at 1048576 per MB, so 524288000 freed bytes show as 500 MB.
        StatusText = L.F("{0} Cache-Dateien gelöscht, {1:N0} MB frei.", deleted, freed / 1048576.0);
        // CacheInfo is computed on demand, so the view must be told to read it again.
        OnPropertyChanged(nameof(CacheInfo));
    }

    /// <summary>
    /// Scans the disk on every read and counts only .svoc files, converting at 1073741824 bytes per
    /// GB with one decimal.
    /// </summary>
    public string CacheInfo
    {
        get
        {
            if (!Directory.Exists(OctreeCache.DefaultFolder)) return L.T("Cache leer");
            var files = Directory.GetFiles(OctreeCache.DefaultFolder, "*.svoc");
            var bytes = files.Sum(f => new FileInfo(f).Length);
            return L.F("{0} Cache-Dateien, {1:N1} GB · {2}", files.Length, bytes / 1073741824.0, OctreeCache.DefaultFolder);
        }
    }

    public double StreamThresholdMillions
    {
        get => _settings.StreamThresholdMillions;
        set
        {
            // Stored as a whole number of millions, so 2.6 becomes 3.
            _settings.StreamThresholdMillions = Math.Round(value);
            OnPropertyChanged(nameof(StreamThresholdMillions));
        }
    }

    /// <summary>
    /// Changing the value updates the budget of every object that is already streaming, not just
    /// later loads.
    /// </summary>
    public double GpuCacheGigabytes
    {
        get => _settings.GpuCacheGigabytes;
        set
        {
            // The stored value is rounded to 0.1 GB, but the streams get the unrounded input. For
            // example, 2.37 is stored as 2.4, while each budget becomes (long)(2.37 × 1073741824)
            // = 2544768122 bytes.
            _settings.GpuCacheGigabytes = Math.Round(value, 1);
            foreach (var item in Objects)
            {
                if (item.Model.Stream is { } stream) stream.BudgetBytes = (long)(value * 1073741824.0);
            }
            OnPropertyChanged(nameof(GpuCacheGigabytes));
        }
    }

    /// <summary>
    /// Returns depth-image parameters, or null when reading fails or the dialog is cancelled, which
    /// callers treat as a reason not to load.
    /// </summary>
    private DepthMapParameters AskDepthMap(string path)
    {
        // Geo-referenced TIFFs skip the dialog and use orthographic projection with the file's
        // georeference and a scale of 1.
        if (TiffReader.IsGeoReferenced(path))
            return new DepthMapParameters { Projection = DepthProjection.Orthographic, UseGeoReference = true, ZeroIsInvalid = false, DepthScale = 1 };
        if (NonInteractive) return _settings.DepthMap;
        DepthImage image;
        try
        {
            // The image is read first so the dialog can show it; a read failure ends here with a
            // message box.
            image = DepthImageReaders.Read(path);
        }
        catch (Exception exception)
        {
            MessageBox.Show(L.F("{0} kann nicht als Tiefenbild gelesen werden.\n\n{1}", Path.GetFileName(path), exception.Message),
                "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        var dialog = new DepthMapDialog(path, image, _settings.DepthMap) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true || dialog.Result is null) return null;
        // A confirmed result becomes the default for the next depth image and for non-interactive
        // runs.
        _settings.DepthMap = dialog.Result;
        return dialog.Result;
    }

    public double LoadPercent
    {
        get => _loadPercent;
        private set => SetProperty(ref _loadPercent, value);
    }

    /// <summary>
    /// LoadPercent is the mean progress of all loading objects, so objects at 40 and 80 give 60.
    /// The status text describes only the first one, for example "2 Dateien, name · phase · 1:05 ·
    /// noch ca. 30 s".
    /// </summary>
    private void UpdateLoadProgress()
    {
        var loading = Objects.Where(o => o.IsLoading).ToList();
        // With nothing loading, LoadPercent and StatusText keep their last values.
        if (loading.Count == 0) return;
        LoadPercent = loading.Average(o => o.Progress);
        var first = loading[0];
        var parts = new List<string> { loading.Count == 1 ? first.Name : L.F("{0} Dateien, {1}", loading.Count, first.Name) };
        if (first.LoadStatus.Length > 0) parts.Add(first.LoadStatus);
        var elapsed = first.LoadClock.Elapsed;
        // Elapsed time switches to an hours format once it reaches one hour.
        parts.Add(elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"m\:ss"));
        var remaining = RemainingText(first);
        if (remaining != null) parts.Add(remaining);
        StatusText = string.Join(" · ", parts);
    }

    /// <summary>
    /// Returns a rounded remaining-time text, a note that the estimate is exceeded, or null. For a
    /// non-CAD file at 20 % after 30 s, 30 × 0.8 / 0.2 = 120 s gives "noch ca. 2 min".
    /// </summary>
    private static string RemainingText(SceneObjectViewModel o)
    {
        var elapsed = o.LoadClock.Elapsed.TotalSeconds;
        var fraction = o.Progress / 100;
        // Nothing is shown during the first two seconds, when extrapolation would swing too much.
        if (elapsed < 2) return null;
        double? remaining = null;
        // STEP and IGES files, like any file still at or below 5 %, skip early extrapolation. They
        // use the estimate while it is not yet exceeded, extrapolate only above 55 %, and then
        // report that the estimate has been passed.
        var isCad = o.Path.EndsWith(".step", StringComparison.OrdinalIgnoreCase)
            || o.Path.EndsWith(".stp", StringComparison.OrdinalIgnoreCase)
            || o.Path.EndsWith(".iges", StringComparison.OrdinalIgnoreCase)
            || o.Path.EndsWith(".igs", StringComparison.OrdinalIgnoreCase);
        if (!isCad && fraction > 0.05)
            remaining = elapsed * (1 - fraction) / fraction;
        else if (o.EstimatedSeconds is double estimate && estimate > elapsed)
            remaining = estimate - elapsed;
        else if (fraction > 0.55)
            remaining = elapsed * (1 - fraction) / fraction;
        else if (o.EstimatedSeconds.HasValue)
            return L.T("dauert länger als geschätzt");
        if (remaining is not double seconds) return null;
        // Times under a minute are rounded to 5 s steps with a floor of 5, so 12 s shows 10 s and
        // 1 s shows 5 s. Longer times round up to whole minutes.
        if (seconds < 60) return L.F("noch ca. {0:0} s", Math.Max(5, Math.Round(seconds / 5) * 5));
        return L.F("noch ca. {0:0} min", Math.Ceiling(seconds / 60));
    }

    /// <summary>
    /// Runs repeatedly while loading. The camera keeps refitting to the growing scene until the
    /// user moves it; after that the view is only redrawn.
    /// </summary>
    private void RefreshWhileLoading()
    {
        foreach (var item in Objects)
        {
            if (item.IsLoading) item.Refresh();
        }
        UpdateLoadProgress();
        if (!_viewport.UserMovedCamera) _viewport.FitAll();
        else _viewport.Invalidate();
        OnPropertyChanged(nameof(SceneSummary));
    }

    /// <summary>
    /// Opens a recent entry. A path that is missing but whose drive is reachable is removed from
    /// the list; an unreachable drive leaves the entry in place.
    /// </summary>
    private void OpenRecent(string path)
    {
        var now = Environment.TickCount64;
        // Both values are in milliseconds, so a second click on the same entry within the system
        // double-click time is ignored and a double-click opens the file only once.
        if (string.Equals(path, _recentOpened, StringComparison.OrdinalIgnoreCase) && now - _recentOpenedAt < NativeMethods.GetDoubleClickTime()) return;
        _recentOpened = path;
        _recentOpenedAt = now;
        if (File.Exists(path) || Directory.Exists(path))
        {
            LoadFiles([path], false);
            return;
        }
        if (!RecentFileList.RootReachable(path, Directory.Exists))
        {
            StatusText = L.F("Laufwerk nicht erreichbar: {0}", path);
            if (!NonInteractive)
                MessageBox.Show(L.F("Das Laufwerk dieser Datei ist gerade nicht erreichbar:\n{0}", path), "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ForgetRecent([path]);
        StatusText = L.F("Nicht mehr vorhanden, aus der Liste entfernt: {0}", path);
    }

    /// <summary>
    /// Removes entries case-insensitively and saves at once, unlike RememberRecent.
    /// </summary>
    private void ForgetRecent(IReadOnlyCollection<string> paths)
    {
        var remove = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _settings.RecentFiles.RemoveAll(remove.Contains);
        OnPropertyChanged(nameof(RecentFiles));
        OnPropertyChanged(nameof(RecentFilesStart));
        OnPropertyChanged(nameof(HasRecentFiles));
        Save();
    }

    /// <summary>
    /// Checks a snapshot of the list on a worker thread so the file-system checks don't block the
    /// caller; the list is changed only after the await.
    /// </summary>
    internal async Task PruneRecentAsync()
    {
        var paths = _settings.RecentFiles.ToList();
        if (paths.Count == 0) return;
        var missing = await Task.Run(() => RecentFileList.Missing(paths, p => File.Exists(p) || Directory.Exists(p), Directory.Exists));
        if (missing.Count > 0) ForgetRecent(missing);
    }

    /// <summary>
    /// Replaces the list without saving.
    /// </summary>
    internal void SetRecentForTest(params string[] paths)
    {
        _settings.RecentFiles = paths.ToList();
        OnPropertyChanged(nameof(RecentFiles));
        OnPropertyChanged(nameof(RecentFilesStart));
        OnPropertyChanged(nameof(HasRecentFiles));
    }

    internal IReadOnlyList<string> RecentFilesRaw => [.. _settings.RecentFiles];

    public bool ShowRecentFiles
    {
        get => _settings.ShowRecentFiles;
        set
        {
            // Returns early when nothing changes, so no change notifications are raised for the
            // same value.
            if (_settings.ShowRecentFiles == value) return;
            _settings.ShowRecentFiles = value;
            OnPropertyChanged(nameof(ShowRecentFiles));
            OnPropertyChanged(nameof(RecentFiles));
            OnPropertyChanged(nameof(RecentFilesStart));
            OnPropertyChanged(nameof(HasRecentFiles));
        }
    }

    /// <summary>
    /// Moves the path to the front and keeps at most 20 entries; it is persisted only by a later
    /// Save.
    /// </summary>
    private void RememberRecent(string path)
    {
        if (NonInteractive) return;
        // While a scene is opening, only the scene file itself is recorded, not the files it
        // loads.
        if (_openingScene && !SceneFile.IsSceneFile(path)) return;
        _settings.LastFolder = Path.GetDirectoryName(path);
        _settings.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _settings.RecentFiles.Insert(0, path);
        // For example, 21 entries after the insert lose the one at index 20.
        if (_settings.RecentFiles.Count > 20) _settings.RecentFiles.RemoveRange(20, _settings.RecentFiles.Count - 20);
        OnPropertyChanged(nameof(RecentFiles));
        OnPropertyChanged(nameof(RecentFilesStart));
        OnPropertyChanged(nameof(HasRecentFiles));
    }

    public (double Translation, double Rotation) SpaceMouseSpeeds => (_settings.SpaceMouseTranslationSpeed, _settings.SpaceMouseRotationSpeed);

    public void ShowStatus(string text) => StatusText = text;

    public (double[] Bounds, bool Maximized) MainWindowPlacement => (_settings.MainWindowBounds, _settings.MainWindowMaximized);

    public void RememberMainWindow(Rect normal, bool maximized)
    {
        // Empty rectangles or ones smaller than 100×100 are ignored, so they never replace a
        // usable saved placement. Bounds are stored as Left, Top, Width, Height.
        if (normal.IsEmpty || normal.Width < 100 || normal.Height < 100) return;
        _settings.MainWindowBounds = new[] { normal.Left, normal.Top, normal.Width, normal.Height };
        _settings.MainWindowMaximized = maximized;
    }

    public void Save()
    {
        // Part-window state is captured even in non-interactive runs; only the disk write is
        // skipped.
        RememberPartWindow();
        if (NonInteractive) return;
        _store.Save(_settings);
    }

    /// <summary>
    /// Returns true when the key was consumed. Selection keys, then geometry keys (only without
    /// Ctrl), get the first chance unless the license locks functions.
    /// </summary>
    public bool HandleKey(Key key, ModifierKeys mods)
    {
        var ctrl = (mods & ModifierKeys.Control) != 0;
        var locked = LicenseState.FunctionsLocked;
        if (!locked && HandleSelectionKey(key, ctrl)) return true;
        if (!ctrl && !locked && HandleGeometryKey(key)) return true;
        switch (key)
        {
            case Key.O when ctrl:
                Open();
                return true;
            case Key.S when ctrl:
                SaveScene((mods & ModifierKeys.Shift) != 0);
                return true;
            case Key.B when ctrl:
                if (HasObjects) Screenshot();
                return true;
            case Key.Home:
            case Key.F:
                FitCommand.Execute(null);
                return true;
            case Key.D1:
            case Key.NumPad1:
                // Ctrl selects the opposite view on keys 1, 3 and 7.
                SetView(ctrl ? "back" : "front");
                return true;
            case Key.D3:
            case Key.NumPad3:
                SetView(ctrl ? "left" : "right");
                return true;
            case Key.D7:
            case Key.NumPad7:
                SetView(ctrl ? "bottom" : "top");
                return true;
            case Key.D0:
            case Key.NumPad0:
                SetView("iso");
                return true;
            case Key.D5:
            case Key.P:
            case Key.NumPad5:
                Perspective = !Perspective;
                return true;
            case Key.W:
                CycleShadingCommand.Execute(null);
                return true;
            // Escape cancels a running load or analysis first, then clears marks; with neither, it
            // returns false.
            case Key.Escape:
                if (IsLoading || AnalysisBusy)
                {
                    CancelCommand.Execute(null);
                    return true;
                }
                if (!HasMarkedParts) break;
                ClearMarks();
                return true;
            // Case guards are checked in order, so Ctrl+Z always undoes before plain Z can zoom to
            // the marked part.
            case Key.Z when ctrl:
                UndoLast();
                return true;
            case Key.Z when HasMarkedParts:
                ZoomToSelectedPart();
                return true;
            case Key.V when ctrl:
                // When functions are locked or no selection could be pasted, the clipboard is read
                // as box text.
                if (locked || !TryPasteSelection()) PasteBoxText();
                return true;
            case Key.G when ctrl && !locked:
                NewGroupFromSelection();
                return true;
            case Key.F2 when !locked && _selectedContainer is SceneGroupViewModel group:
                group.IsRenaming = true;
                return true;
            case Key.N when !ctrl:
                if (!_viewport.LookAtSurfaceUnderCursor())
                    StatusText = L.T("Mauszeiger über eine Fläche halten, dann N drücken.");
                return true;
            case Key.Delete:
                // Marked parts in the open part list are removed before any scene object.
                if (!locked && IsPartListPanelOpen && HasMarkedParts)
                {
                    RemoveMarkedParts();
                    return true;
                }
                if (locked || Selected == null) break;
                // The whole multi-selection is removed only if it contains Selected; otherwise
                // only Selected is removed.
                RemoveWithUndo(SelectedObjects.Count > 1 && SelectedObjects.Contains(Selected) ? SelectedObjects : [Selected], false);
                return true;
            case Key.Add:
            case Key.OemPlus:
                // Point size moves in 0.5 steps between 1 and 20.
                PointSize = Math.Min(20, PointSize + 0.5);
                return true;
            case Key.Subtract:
            case Key.OemMinus:
                PointSize = Math.Max(1, PointSize - 0.5);
                return true;
        }
        return false;
    }

    private static string Fmt(double v) => MeasureFormat.Coordinate(v);

    public bool IsCxPanelOpen
    {
        get => ActivePanel == "Cx";
        set
        {
            // Setting false closes the panel only if Cx is the open panel, leaving any other panel
            // open.
            ActivePanel = value ? "Cx" : ActivePanel == "Cx" ? "" : ActivePanel;
            if (value) SelectForPanel("Cx");
        }
    }

    /// <summary>
    /// Prefers the selected object's Cx, then the last used one if it still belongs to a scan file
    /// in the scene, then the last Cx scan file in the scene.
    /// </summary>
    public CxSession ActiveCx
    {
        get
        {
            var cx = Selected?.ScanFile?.Cx;
            if (cx != null) return cx;
            // The reference check drops a remembered session whose scan file has left the scene.
            if (_lastCx != null && SceneScanFiles.Any(s => ReferenceEquals(s.Cx, _lastCx))) return _lastCx;
            return SceneScanFiles.LastOrDefault(s => s.IsCx)?.Cx;
        }
    }

    public bool HasCx => ActiveCx != null;

    public bool HasNoCx => !HasCx;

    public string CxSummaryText
    {
        get
        {
            var cx = ActiveCx;
            // Returns an empty text when there is no Cx, so bound controls show nothing.
            if (cx == null) return "";
            var nodes = cx.Project.AllNodes.ToList();
            return string.Join("\n",
                Path.GetFileName(cx.Project.Path),
                CxVersionText,
                L.F("Netze: {0} aus dem CAD-Modell, {1} aus Scandaten",
                    cx.Project.Meshes.Count(m => m.Kind == CxMeshKind.Cad),
                    cx.Project.Meshes.Count(m => m.Kind == CxMeshKind.Scan)),
                L.F("Abschnitte: {0}, davon Result Sets: {1}",
                    cx.Project.Roots.Count(r => r.Kind <= CxNodeKind.ResultSet),
                    cx.Project.Roots.Count(r => r.Kind == CxNodeKind.ResultSet)),
                L.F("Konstruierte Geometrien: {0}", nodes.Count(n => n.Kind == CxNodeKind.Geometry)),
                L.F("Maße mit Werten: {0}", nodes.Count(n => n.Dimension is not null)),
                L.F("Ansichten: {0}", nodes.Count(n => n.Kind == CxNodeKind.View)),
                L.F("Bilder zu Einträgen: {0}", nodes.Count(n => n.HasImage)));
        }
    }

    public string CxVersionText
    {
        get
        {
            var cx = ActiveCx;
            if (cx == null) return "";
            // An empty version means the file header had no build information; an empty program
            // name falls back to a fixed name.
            if (cx.Project.Version.Length == 0) return L.T("Geschrieben mit: im Dateikopf nicht gefunden");
            return L.F("Geschrieben mit: {0}, Build {1}", cx.Project.Program.Length > 0 ? cx.Project.Program : "Control X", cx.Project.Version);
        }
    }

    /// <summary>
    /// False when no Cx session is active.
    /// </summary>
    public bool CxIsFirstAttempt => ActiveCx?.FirstAttempt ?? false;
}
