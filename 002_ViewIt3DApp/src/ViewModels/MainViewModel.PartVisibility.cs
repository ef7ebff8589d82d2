/*
 * Handles the part-level work of the main view model. It writes a reduced STEP file that leaves
 * out hidden parts, runs a visibility check on part meshes in a background task and passes the
 * results to the owning object's analysis rows, saves those rows as a semicolon-separated CSV,
 * turns viewport clicks into part selection, and offers bulk colour and show/hide commands plus a
 * scripted pivot-pin check. Long jobs share StatusText. STEP writing raises IsLoading through the
 * _activeLoads counter, and the _isCheckingVisibility flag stops a second visibility check from
 * starting while one runs. The reduced export first checks visibility, then removes suggested
 * parts, then writes the file.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Collects everything the writer needs on the UI thread (keep mask, replacements, source
    /// path), then runs the writer in Task.Run. Progress callbacks from the worker are sent back to
    /// the dispatcher.
    /// </summary>
    async Task<StepWritten> WriteStepAsync(SceneObjectViewModel owner, string target, IReadOnlyDictionary<int, bool[]>? faceFilters, RigidTransform? pose)
    {
        // Uses the part list when there is one, otherwise the face-group count, and never less
        // than 1. With no parts and Info null the count is 1, and with zero PartFaces it is Max(1,
        // 0) = 1.
        int count = owner.Parts.Count > 0 ? owner.Parts.Count : Math.Max(1, owner.Model.Info?.PartFaces.Count ?? 1);
        // keep[i] is false for hidden parts. With 4 parts and part 1 hidden the mask is [true,
        // false, true, true].
        bool[] keep = Enumerable.Range(0, count).Select(i => !owner.Model.HiddenParts.Contains(i)).ToArray();
        string source = owner.Path;
        // Runs before the rows are read, so HasReplacement below reflects the refreshed state.
        RefreshReplacements();
        // Keyed by the row's Stat.Definition. Two rows with the same Definition would make
        // ToDictionary throw an ArgumentException.
        Dictionary<int, string> replacements = owner.AnalysisRows
            .Where(r => r.HasReplacement)
            .ToDictionary(r => r.Stat.Definition, r => ReplacementPath(owner, r));
        // Captured here because the report callback is invoked on the worker thread, where
        // Application.Current.Dispatcher is not the thread to touch bindings from.
        Dispatcher dispatcher = Application.Current.Dispatcher;
        var clock = Stopwatch.StartNew();
        // Counter rather than flag, so overlapping loads keep IsLoading raised until the last one
        // ends. The finally block lowers it even when the writer throws.
        _activeLoads++;
        OnPropertyChanged(nameof(IsLoading));
        try
        {
            StatusText = L.T("STEP wird geschrieben: Quelldatei wird gelesen …");
            Action<string, double> report = (text, fraction) =>
            {
                // BeginInvoke queues the update without blocking the writer thread.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    // The fraction is expected in 0..1, so 0.25 shows as 25 percent.
                    LoadPercent = fraction * 100;
                    // Elapsed time is formatted as minutes:seconds, so 83 seconds reads "1:23".
                    StatusText = L.F("STEP wird geschrieben: {0} · {1}", text, clock.Elapsed.ToString(@"m\:ss"));
                }));
            };

            // Without face filters the whole-part writer runs and receives the pose. With filters
            // the face-level writer runs and the pose is not passed.
            int written = await Task.Run(() => faceFilters is null
                ? StepImporter.WriteReduced(source, keep, target, replacements, report, pose)
                : StepImporter.WriteReducedFaces(source, keep, target, replacements, faceFilters, report));
            return new StepWritten(written, keep, replacements.Count, clock.Elapsed.TotalSeconds);
        }
        finally
        {
            _activeLoads--;
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    /// <summary>
    /// Checks visibility first so the suggestions exist, reads the summary before
    /// RemoveSuggestedParts changes the model, then writes the reduced file. Returns "Keine
    /// Baugruppe" when no object is available.
    /// </summary>
    internal async Task<string> ExportReducedForTestAsync(string target)
    {
        ActivePanel = "PartList";
        SceneObjectViewModel? owner = PartListOwner;
        if (owner is null)
        {
            return "Keine Baugruppe";
        }

        await CheckVisibilityAsync();
        string summary = owner.SuggestionSummary;
        RemoveSuggestedParts();
        string newLine = Environment.NewLine;
        string written = await WriteReducedStepAsync(owner, target);
        return summary + newLine + written;
    }

    public bool VisibilityInside
    {
        get => _visibilityInside;
        set => SetProperty(ref _visibilityInside, value);
    }

    public bool IsCheckingVisibility
    {
        get => _isCheckingVisibility;
        private set
        {
            // SetProperty reports true only on an actual change, and only then is the derived
            // CanCheckVisibility notified.
            if (SetProperty(ref _isCheckingVisibility, value))
            {
                OnPropertyChanged(nameof(CanCheckVisibility));
            }
        }
    }

    public bool CanCheckVisibility => !_isCheckingVisibility;

    public double VisibilityProgress
    {
        get => _visibilityProgress;
        private set => SetProperty(ref _visibilityProgress, value);
    }

    /// <summary>
    /// Created once on first access. Any error other than cancellation clears the status line and
    /// is shown in a warning box; cancellation is not caught here.
    /// </summary>
    public ICommand CheckVisibilityCommand => _checkVisibilityCommand ??= new RelayCommand(async () =>
    {
        try
        {
            await CheckVisibilityAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StatusText = "";
            MessageBox.Show(L.F("Die Sichtbarkeit konnte nicht geprüft werden:\n{0}", ex.Message), "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    });

    public ICommand ColorByVisibilityCommand => _colorByVisibilityCommand ??= new RelayCommand(() =>
    {
        PartListOwner?.ToggleVisibilityColors();
    });

    public ICommand HideOccludedCommand => _hideOccludedCommand ??= new RelayCommand(() =>
    {
        PartListOwner?.HideOccludedParts();
    });

    async Task CheckVisibilityAsync()
    {
        // Returns at once if a check is already running or no part-list owner exists, so repeated
        // clicks do not start parallel ray tests.
        if (_isCheckingVisibility || PartListOwner is not { } owner)
        {
            return;
        }

        IsCheckingVisibility = true;
        VisibilityProgress = 0;
        StatusText = L.T("Sichtbarkeit wird geprüft …");
        var clock = Stopwatch.StartNew();
        try
        {
            SceneObject model = owner.Model;
            List<int> parts;
            // Locks model.Sync while taking a snapshot of each mesh's part index, so the list is
            // not read while another thread changes the mesh collection.
            lock (model.Sync)
            {
                parts = model.Meshes.Select(m => m.Part).ToList();
            }

            // The renderer's vertex and index arrays are paired by position with parts[i], so both
            // lists must follow the same mesh order.
            List<(float[], uint[])> data = _renderer.ReadMeshes(model);
            // Removed parts are filtered only after pairing, so the positional indexes stay
            // aligned.
            HashSet<int> removed = model.RemovedParts.ToHashSet();
            List<PartMesh> meshes = data
                .Select((d, i) => new PartMesh(parts[i], d.Item1, d.Item2))
                .Where(m => !removed.Contains(m.Part))
                .ToList();
            // Progress<T> created on the UI thread posts each report back to that thread, which
            // makes setting VisibilityProgress from the worker possible.
            var progress = new Progress<double>(v => VisibilityProgress = v);
            // Field values are copied into locals so the background computation does not read
            // view-model state.
            bool inside = _visibilityInside;
            int partCount = owner.Parts.Count;
            // CancellationToken.None means a started check runs to completion.
            PartVisibilityResult[] results = await Task.Run(() => PartVisibility.Compute(meshes, partCount, inside, progress, CancellationToken.None));
            owner.SetVisibility(results);
            // Suggestions are rebuilt after the new visibility results are in place, using the
            // current minimum part diagonal.
            owner.UpdateSuggestions(_minPartDiagonal);
            StatusText = L.F("Sichtbarkeit geprüft in {0:0.0} s: {1}", clock.Elapsed.TotalSeconds, owner.VisibilitySummary);
        }
        finally
        {
            // Reset in finally so the command becomes available again even after an exception.
            IsCheckingVisibility = false;
        }
    }

    internal async Task<string> VisibilityForTestAsync()
    {
        ActivePanel = "PartList";
        var clock = Stopwatch.StartNew();
        await CheckVisibilityAsync();
        // The time covers the whole check, including mesh readback.
        string result = $"Raytest {clock.Elapsed.TotalSeconds:0.0} s: {PartListOwner?.VisibilitySummary}";
        PartListOwner?.ToggleVisibilityColors();
        return result;
    }

    /// <summary>
    /// The suggested file name is run through FileNames.Clean, with "Datei" as the second argument.
    /// The last used folder is applied only if it still exists.
    /// </summary>
    public ICommand ExportPartListCommand => _exportPartListCommand ??= new RelayCommand(() =>
    {
        SceneObjectViewModel? owner = PartListOwner;
        if (owner is null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = L.T("Teileliste speichern"),
            Filter = "CSV (*.csv)|*.csv",
            FileName = FileNames.Clean(L.F("Teileliste_{0}.csv", Path.GetFileNameWithoutExtension(owner.Name)), "Datei"),
        };
        string? folder = _settings.LastFolder;
        if (folder is not null && Directory.Exists(folder))
        {
            dialog.InitialDirectory = folder;
        }

        // ShowDialog returns a nullable bool, and anything but true (cancel or close) ends the
        // command.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            WritePartList(owner, dialog.FileName);
            StatusText = L.F("Teileliste gespeichert: {0}", dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(L.F("Die Teileliste konnte nicht gespeichert werden:\n{0}", ex.Message), "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    });

    /// <summary>
    /// Builds one header line and one line per analysis row, joined with ';'. Numbers use the
    /// current culture, so a German culture writes 12.3456 with "0.###" as "12,346".
    /// </summary>
    static void WritePartList(SceneObjectViewModel owner, string path)
    {
        CultureInfo ci = CultureInfo.CurrentCulture;
        // A null value gives an empty cell rather than "0".
        string Number(double? value, string format) => value?.ToString(format, ci) ?? "";

        var text = new StringBuilder();
        // The 22 header columns must stay in the same order as the 22 values in each row below.
        text.AppendLine(L.T("Name;Anzahl;Flächen je Stück;Flächen gesamt;Anteil an allen Flächen %;Größe X;Größe Y;Größe Z;Diagonale;Detail-Index;Löcher;Kleinstes Loch Ø;Kleinster Radius;Oberfläche cm²;Volumen cm³;Eingeblendet;Sichtbarer Anteil %;Verdeckte Instanzen;Zu sehen von;Klasse;Vorschlag;Ersatz"));
        string yes = L.T("ja");
        string no = L.T("nein");
        foreach (PartAnalysisRow row in owner.AnalysisRows)
        {
            // string.Join renders a null element as an empty string, so the values that are
            // already strings end up as plain cell text.
            text.AppendLine(string.Join(';', new object?[]
            {
                row.Name.Replace(';', ','),
                row.Count,
                row.Faces,
                row.FacesTotal,
                Number(row.FacesSharePercent, "0.0"),
                Number(row.Stat.SizeX, "0.###"),
                Number(row.Stat.SizeY, "0.###"),
                Number(row.Stat.SizeZ, "0.###"),
                Number(row.Diagonal, "0.###"),
                Number(row.DetailIndex, "0.00"),
                row.Holes,
                Number(row.MinHole, "0.###"),
                Number(row.MinRadius, "0.###"),
                Number(row.AreaCm2, "0.##"),
                Number(row.VolumeCm3, "0.##"),
                row.Visible ? yes : no,
                Number(row.VisiblePercent, "0.#"),
                row.HiddenInstances?.ToString(ci) ?? "",
                row.SeenFromText,
                row.ClassificationText,
                row.SuggestionText,
                row.HasReplacement ? yes : "",
            }));
        }

        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Writes the CSV, selects the first row (or null if there are none) and returns the
    /// visible-face text.
    /// </summary>
    internal string PartListForTest(string path)
    {
        ActivePanel = "PartList";
        SceneObjectViewModel? owner = PartListOwner;
        if (owner is null)
        {
            return "Keine Baugruppe";
        }

        WritePartList(owner, path);
        SelectedPartRow = owner.AnalysisRows.FirstOrDefault();
        return "Teileliste: " + owner.VisibleFacesText;
    }

    public event Action<SceneObjectViewModel>? PartPickedInScene;

    /// <summary>
    /// The hit gives the model and the part index. The owner is found by reference equality on
    /// Model, and a miss passes null and -1, which clears every part selection.
    /// </summary>
    void HandlePartClick()
    {
        var (x, y) = _viewport.LastClickPixel;
        var hit = _viewport.PartAt(x, y);
        SceneObjectViewModel? owner = hit is { } h ? Objects.FirstOrDefault(o => ReferenceEquals(o.Model, h.Item1)) : null;
        PickPart(owner, hit?.Item2 ?? -1);
    }

    /// <summary>
    /// Expands the owner's collapsed group and selects the owner. A part index inside the range
    /// selects that part; any other index clears selected parts on all objects. The event fires
    /// only when an owner exists.
    /// </summary>
    internal void PickPart(SceneObjectViewModel? owner, int part)
    {
        if (owner is null)
        {
            foreach (var o in Objects) { o.SelectedPart = null; }
            return;
        }

        if (owner.Group is { } group && !group.IsExpanded)
        {
            group.IsExpanded = true;
        }

        Selected = owner;
        if (part >= 0 && part < owner.Parts.Count)
        {
            owner.IsExpanded = true;
            owner.SelectedPart = owner.Parts[part];
            StatusText = owner.Name + ": " + owner.Parts[part].Name;
        }
        else
        {
            foreach (var o in Objects) { o.SelectedPart = null; }
            StatusText = owner.Name;
        }

        PartPickedInScene?.Invoke(owner);
    }

    internal Bounds3d SceneBoundsForTest() => _scene.Bounds(true);

    /// <summary>
    /// Also drops the pending first point of an unfinished measurement before pushing the flags.
    /// </summary>
    void ClearMeasurementsForTest()
    {
        Measurements.Clear();
        _pendingPoint = null;
        PushFlags();
    }

    /// <summary>
    /// Keeps at most one selected part across all objects by clearing it everywhere except on the
    /// owner.
    /// </summary>
    void OnPartSelected(SceneObjectViewModel owner)
    {
        foreach (var other in Objects)
        {
            if (!ReferenceEquals(other, owner))
            {
                other.SelectedPart = null;
            }
        }
    }

    /// <summary>
    /// The new state is the opposite of the clicked object's state and is applied only to targets
    /// that differ. If the clicked object is uncoloured, every uncoloured target is toggled and
    /// already coloured targets are skipped, so a mixed selection ends up in one state.
    /// </summary>
    public ICommand AutoColorPartsCommand => _autoColorPartsCommand ??= new RelayCommand(p =>
    {
        SceneObjectViewModel? clicked = p as SceneObjectViewModel ?? Selected;
        if (clicked is null || !clicked.HasParts)
        {
            return;
        }

        bool colored = !clicked.PartsColored;
        foreach (var target in MenuTargets(clicked).Where(o => o.HasParts && o.PartsColored != colored))
        {
            target.ToggleAutoColors();
        }
    });

    public ICommand ShowAllPartsCommand => _showAllPartsCommand ??= new RelayCommand(p =>
    {
        SceneObjectViewModel? clicked = p as SceneObjectViewModel ?? Selected;
        if (clicked is not null && clicked.HasParts)
        {
            clicked.SetAllPartsVisible(true);
        }
    }, viewAction: true);

    public ICommand HideAllPartsCommand => _hideAllPartsCommand ??= new RelayCommand(p =>
    {
        SceneObjectViewModel? clicked = p as SceneObjectViewModel ?? Selected;
        if (clicked is not null && clicked.HasParts)
        {
            clicked.SetAllPartsVisible(false);
        }
    }, viewAction: true);

    /// <summary>
    /// Toggles every object with parts, whatever its current state, and counts all their parts.
    /// </summary>
    internal string AutoColorPartsForTest()
    {
        int colored = 0;
        foreach (var owner in Objects.Where(o => o.HasParts))
        {
            owner.ToggleAutoColors();
            colored += owner.Parts.Count;
        }

        return $"Teile eingefärbt: {colored}";
    }

    /// <summary>The entries of the viewport's pivot menu.</summary>
    private enum PivotItem { Set, Clear }

    /// <summary>
    /// Drives the viewport through a sequence: pin the pivot at a picked point, rotate by mouse and
    /// by six-degree input, pan with a right drag, then unpin. Each step is recorded as OK or
    /// FEHLER, and the number of failures heads the report.
    /// </summary>
    internal async Task<string> PivotPinForTestAsync(string stem)
    {
        var text = new StringBuilder();
        int failures = 0;
        void Check(string what, bool ok, string detail = "")
        {
            if (!ok)
            {
                failures++;
            }

            // Failed lines put the optional detail in front of the description.
            text.AppendLine((ok ? "  OK    " : "  FEHLER " + (detail == "" ? "" : detail + "  ·  ")) + what);
        }
        // A right click opens the viewport's menu; its entries are read from the menu it shows.
        async Task<List<MenuItem>> OpenContextMenu(int x, int y)
        {
            _viewport.RightClickForTest(x, y);
            // The delay gives the menu time to open before its items are read; with no menu the
            // list is empty.
            await Task.Delay(300);
            return _viewport.LastContextMenu?.Items.OfType<MenuItem>().ToList() ?? [];
        }
        // Clicks an entry of the menu (set comes first, clear second) and closes the menu.
        async Task ClickMenu(List<MenuItem> items, PivotItem item)
        {
            // Relies on the menu order: set is item 0, clear is item 1.
            items[item == PivotItem.Set ? 0 : 1].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            if (_viewport.LastContextMenu is { } menu) menu.IsOpen = false;
            await Task.Delay(200);
        }
        // How far a scene point moved on screen since it was at <before>, in pixels.
        double ScreenShift(Vec3d point, (double X, double Y)? before) =>
            _viewport.ProjectForTest(point) is { } now && before is { } was
                ? Math.Sqrt((now.X - was.X) * (now.X - was.X) + (now.Y - was.Y) * (now.Y - was.Y))
                : double.PositiveInfinity;

        // Fits the view and waits up to 20 seconds for full detail, so picks hit the finished
        // geometry.
        _viewport.FitAll();
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(20));
        await Task.Delay(300);

        var (w, h) = _viewport.PixelSize;
        int hits = 0;
        int tried = 0;
        // Samples a 9 × 9 grid at tenths of the image. With w = 1000 the x positions run from 100
        // to 900.
        for (int j = 1; j < 10; j++)
        {
            for (int i = 1; i < 10; i++)
            {
                if (_viewport.PickScene(w * i / 10, h * j / 10, 0).HasValue)
                {
                    hits++;
                }

                tried++;
            }
        }

        text.AppendLine($"Bild {w} × {h}, Treffer im 9 × 9-Raster: {hits} von {tried}");

        int px = w * 3 / 10;
        int py = h * 6 / 10;
        // The pin target is the point under 30 percent of the width and 60 percent of the height;
        // without a hit the report is returned marked as aborted.
        Vec3d? target = _viewport.PickScene(px, py, 3);
        Check("Unter dem gewählten Bildpunkt liegt Gelände", target is not null);
        if (target is null)
        {
            return text.Insert(0, "Abgebrochen\n").ToString();
        }

        List<MenuItem> items = await OpenContextMenu(px, py);
        text.AppendLine($"Menü: {string.Join(" | ", items.Select(i => $"{i.Header}{(i.IsEnabled ? "" : " (aus)")}"))}");
        // Checks the set entry by its exact header text and requires it to be enabled.
        Check("Rechtsklick öffnet das Menü mit „Drehpunkt hier setzen“", items.Any(i => (string)i.Header == "Drehpunkt hier setzen" && i.IsEnabled));

        await ClickMenu(items, PivotItem.Set);

        Vec3d? pinned = _viewport.PinnedPivot;
        // The pinned pivot must lie within 1e-6 of the picked point.
        Check("Drehpunkt gesetzt, am angeklickten Punkt", pinned is { } p && (p - target.Value).Length < 1e-6, StatusText);

        await Task.Delay(300);
        _viewport.SaveScreenshot(stem + "_gesetzt.png", 1, false);
        Window? window = Application.Current.MainWindow;
        if (window is not null)
        {
            RealWindowShot(window, stem + "_gesetzt_fenster.png");
        }

        (double, double)? before = _viewport.ProjectForTest(pinned.Value);
        // The drag starts near the upper-right corner, far from the pivot, so a drift under one
        // pixel shows the rotation centres on the pin.
        _viewport.DragForTest(w * 0.85, h * 0.15, w * 0.85 + 160, h * 0.15 + 60, false, true);
        await Task.Delay(300);
        double drift = ScreenShift(pinned.Value, before);
        Check("Drehen mit der Maus, Griff weit weg vom Drehpunkt: Drehpunkt bleibt im Bild stehen", drift < 1.0, $"{drift:0.00} Pixel");
        _viewport.SaveScreenshot(stem + "_gedreht.png", 1, false);

        before = _viewport.ProjectForTest(pinned.Value);
        _viewport.BeginSixDof();
        // Fifteen steps of 1/30 s feed half a second of rotation input.
        for (int i = 0; i < 15; i++)
        {
            _viewport.ApplySixDof(0, 0, 0, 0, 1, 0, 1, 1.0 / 30);
        }

        drift = ScreenShift(pinned.Value, before);
        Check("SpaceMouse dreht um den festen Drehpunkt", drift < 1.0, $"{drift:0.00} Pixel");

        ContextMenu? menuBefore = _viewport.LastContextMenu;
        var eyeBefore = _viewport.Camera.Eye;
        // A right drag of 60 by 30 pixels must move the camera eye and leave LastContextMenu as
        // the same object, meaning no new menu opened.
        _viewport.RightClickForTest(w / 2, h / 2, 60, 30);
        await Task.Delay(300);
        Check("Rechts ziehen verschiebt, ohne Menü", ReferenceEquals(_viewport.LastContextMenu, menuBefore) && (_viewport.Camera.Eye - eyeBefore).Length > 0);

        int hx = -1;
        int hy = -1;
        // Searches a 20 × 20 grid, offset by 2 pixels, for the first pixel with no scene hit; both
        // loops stop once one is found.
        for (int j = 0; j < 20 && hx < 0; j++)
        {
            for (int i = 0; i < 20 && hx < 0; i++)
            {
                int x = w * i / 20 + 2;
                int y = h * j / 20 + 2;
                if (_viewport.PickScene(x, y, 3) is null)
                {
                    hx = x;
                    hy = y;
                }
            }
        }

        if (hx >= 0)
        {
            items = await OpenContextMenu(hx, hy);
            Check("Rechtsklick ins Leere: Setzen gesperrt, Lösen frei", !items.First(i => ((string)i.Header).StartsWith("Drehpunkt hier", StringComparison.Ordinal)).IsEnabled && items.First(i => ((string)i.Header).StartsWith("Drehpunkt lösen", StringComparison.Ordinal)).IsEnabled);
            await ClickMenu(items, PivotItem.Clear);
        }
        else
        {
            // Without an empty pixel the pivot is cleared through the menu at the pinned point.
            text.AppendLine("  Kein leerer Bildpunkt gefunden, Lösen über den Punkt");
            items = await OpenContextMenu(px, py);
            await ClickMenu(items, PivotItem.Clear);
        }

        Check("Gelöst: kein fester Drehpunkt, kein Fadenkreuz", _viewport.PinnedPivot is null, StatusText);

        _viewport.FitAll();
        await Task.Delay(300);
        // Repeats the same drag after unpinning and only reports how far the point moves, with no
        // pass or fail.
        before = _viewport.ProjectForTest(target.Value);
        _viewport.DragForTest(w * 0.85, h * 0.15, w * 0.85 + 160, h * 0.15 + 60, false, true);
        await Task.Delay(300);
        double free = ScreenShift(target.Value, before);
        text.AppendLine($"  Gegenprobe ohne festen Drehpunkt: der Punkt wandert {free:0.0} Pixel");
        _viewport.SaveScreenshot(stem + "_geloest.png", 1, false);

        return (failures == 0 ? "Alles bestanden\n" : $"{failures} Fehler\n") + text;
    }

    public bool IsPlanningPanelOpen
    {
        get => ActivePanel == "Planning";
        set
        {
            // Setting false closes the panel only if Planning is the active one; another open
            // panel stays. Setting true also selects an object for it.
            ActivePanel = value ? "Planning" : ActivePanel == "Planning" ? "" : ActivePanel;
            if (value)
            {
                SelectForPanel("Planning");
            }
        }
    }

    /// <summary>
    /// Prefers the selection, then the last planning owner if it is still in Objects, then the
    /// first object with faces; null if none has faces.
    /// </summary>
    public SceneObjectViewModel? PlanningOwner
    {
        get
        {
            if (Selected is { } owner && HasFaces(owner))
            {
                return owner;
            }

            if (_lastPlanningOwner is { } last && HasFaces(last) && Objects.Contains(last))
            {
                return last;
            }

            return Objects.FirstOrDefault(HasFaces);
        }
    }

    public double PlanningDiameter
    {
        get => _planningDiameter;
        set
        {
            // A changed diameter resets PlanningSpacing to null; setting the same value keeps it.
            if (SetProperty(ref _planningDiameter, value))
            {
                PlanningSpacing = null;
            }
        }
    }

    /// <summary>
    /// True only when Info exists and holds at least one face group.
    /// </summary>
    static bool HasFaces(SceneObjectViewModel o) => o.Model.Info?.PartFaces is { Count: > 0 };
}
