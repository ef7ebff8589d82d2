/*
 * Turns an opened scan file into a session, feeds the side panel with summary facts, settings,
 * usage shares, a temperature curve and photo thumbnails, and runs the laser-point analysis on one
 * mesh. StartScanSession creates the ScanSession, attaches the already loaded first mesh and
 * queues the remaining meshes, the scan path and the targets as separate loads. RefreshScanPanel
 * then raises change notifications, so bindings reread the computed properties, which all read
 * ActiveScan when they are fetched. AnalyzeScanAsync reads vertex positions and normals back from
 * the GPU through ReadScanGeometry and runs CsfAnalysis on a worker thread with progress and
 * cancellation. It stores the result on the mesh entry and shows the map. ForgetScansIfGone drops
 * entries whose owner left the scene and removes sessions with no meshes left.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import.Csf;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>Das Hauptfenster.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    // Was der umgefaerbte Scan zeigt: die Fassung oder die Temperaturverteilung auf ihr CSF liegt
    // auf dem Netz auf, es nimmt in der Szene weiter teil
    public IReadOnlyList<Choice<CsfMapKind>> ScanMapKinds =>
        Enum.GetValues<CsfMapKind>().Select(k => new Choice<CsfMapKind>(k, () => CsfMaps.Title(k))).ToList();

    /// <summary>
    /// SetProperty returns false for an equal value, so only a real change updates the description
    /// and re-shows the map.
    /// </summary>
    public CsfMapKind ScanMap { get => _scanMap; set { if (SetProperty(ref _scanMap, value)) { OnPropertyChanged("ScanMapDescription"); ShowScanMap(); } } }
    public string ScanMapDescription => CsfMaps.Description(_scanMap);
    /// <summary>
    /// A changed range only recolors the map that is already shown; it does not rebuild it.
    /// </summary>
    public double ScanMapMin { get => _mapMin; set { if (SetProperty(ref _mapMin, value)) RecolorScanMap(); } }
    public double ScanMapMax { get => _mapMax; set { if (SetProperty(ref _mapMax, value)) RecolorScanMap(); } }

    /// <summary>
    /// Requery runs on every assignment, even an unchanged one, so command CanExecute states are
    /// re-evaluated whenever a run starts or ends.
    /// </summary>
    public bool ScanBusy { get => _scanBusy; private set { SetProperty(ref _scanBusy, value); CommandManager.InvalidateRequerySuggested(); } }
    public double ScanProgress { get => _scanProgress; private set => SetProperty(ref _scanProgress, value); }
    public string? ScanResultText { get => _scanResultText; private set => SetProperty(ref _scanResultText, value); }
    /// <summary>Die Kennzahlen der Karte.</summary>
    public string? ScanMapStatisticsText { get => _mapStatisticsText; private set => SetProperty(ref _mapStatisticsText, value); }

    public string ScanLegendMin => LegendValue(0);
    public string ScanLegendMid => LegendValue(0.5);
    public string ScanLegendMax => LegendValue(1);
    /// <summary>
    /// Maps a fraction of the color range to a value with the current min and max, then formats it
    /// for that map kind; 0, 0.5 and 1 give the bottom, middle and top labels.
    /// </summary>
    private string LegendValue(double t) => CsfMaps.Text(_scanMap, CsfMaps.ValueAt(_scanMap, t, _mapMin, _mapMax));

    public bool ScanShowPath
    {
        // False when there is no scan or no path object. The setter notifies even without an
        // object, so a bound checkbox snaps back to false.
        get => ActiveScan?.PathObject?.Visible ?? false;
        set { if (ActiveScan?.PathObject is { } o) o.Visible = value; OnPropertyChanged("ScanShowPath"); }
    }
    public bool ScanShowTargets
    {
        get => ActiveScan?.TargetsObject?.Visible ?? false;
        set { if (ActiveScan?.TargetsObject is { } o) o.Visible = value; OnPropertyChanged("ScanShowTargets"); }
    }
    public bool ScanHasTargets => ActiveScan?.TargetsObject != null;

    public string ScanSummaryText
    {
        get
        {
            var s = ActiveScan;
            return s == null ? "" : Summarize(s);
        }
    }

    /// <summary>
    /// Pads every label to the longest label plus one, so values line up in a monospace column;
    /// labels of 5 and 11 characters give a pad of 12. The 10 from DefaultIfEmpty only applies when
    /// there are no facts, and then the join is empty anyway.
    /// </summary>
    internal static string Summarize(ScanSession session)
    {
        var facts = ScanFacts(session);
        int pad = facts.Select(f => f.Item1.Length).DefaultIfEmpty(10).Max() + 1;
        return string.Join("\n", facts.Select(f => f.Item1.PadRight(pad) + f.Item2));
    }

    internal static List<(string, string)> ScanFacts(ScanSession session)
    {
        var scan = session.Scan;
        var frames = scan.OwnFrames();
        var facts = new List<(string, string)>();

        if (scan.StartTime is { } t) facts.Add((L.T("Aufnahme"), t));
        // Copy blocks belong to the merged scan, so they are left out of the count; the line
        // appears only when the file has more than one block.
        int scans = scan.Blocks.Count(b => !b.IsCopy);
        if (scan.Blocks.Length > 1)
            facts.Add((L.T("Scans"), scan.HasMergedScan ? L.F("{0} + zusammengeführt", scans) : $"{scans}"));

        if (frames.Length > 0)
        {
            double scanned = 0;
            float walked = 0;
            Vector3? last = null;
            for (int i = 0; i < frames.Length; i++)
            {
                // Only gaps under 2 between consecutive frames count as scanning time, so pauses
                // are left out; times 0, 1, 1.5, 10, 10.5 add up to 2.
                if (i > 0 && frames[i].Time - frames[i - 1].Time < 2) scanned += frames[i].Time - frames[i - 1].Time;
                // Der unbelegte Vorspann hat nur Nullen, wer den als Ausgangspunkt nimmt, zaehlt den
                // Weg vom Ursprung zum Aufnahmestandort mit dazu
                if (frames[i].HasPose && frames[i].PointCount != 0)
                {
                    // The distance runs between consecutive frames that have a pose and points;
                    // frames without them are skipped rather than breaking the path.
                    if (last is { } prev) walked += Vector3.Distance(prev, frames[i].Position);
                    last = frames[i].Position;
                }
            }
            // Duration is the time stamp of the last frame, not last minus first.
            facts.Add((L.T("Dauer"), Minutes(frames[^1].Time)));
            facts.Add((L.T("Gescannt"), Minutes(scanned)));
            // The walked length is divided by 1000 and shown in metres.
            facts.Add((L.T("Scanweg"), $"{walked / 1000:N1} m"));
            facts.Add((L.T("Scan::Bilder"), $"{frames.Length:N0}"));
            facts.Add((L.T("Laserpunkte"), SceneObjectViewModel.Number(scan.LaserPoints)));

            // A device temperature of zero or below counts as missing. Start and end are the first
            // and last valid readings, not the first and last frames.
            var device = frames.Where(f => f.DeviceTemperature > 0).Select(f => f.DeviceTemperature).ToArray();
            if (device.Length > 0)
                facts.Add((L.T("Gerät"), L.F("{0:0.0} → {1:0.0} °C (max. {2:0.0})",
                    device[0], device[^1], device.Max())));
            // Each frame contributes the warmer of its two cameras; frames where both read zero
            // are dropped.
            var tCam = frames.Select(f => Math.Max(f.Camera0Temperature, f.Camera1Temperature)).Where(t => t > 0).ToArray();
            if (tCam.Length > 0)
                facts.Add((L.T("Kameras"), L.F("{0:0.0} → {1:0.0} °C (max. {2:0.0})", tCam[0], tCam[^1], tCam.Max())));
        }
        // Targets is a flat coordinate array with three values per target, so the count is the
        // length divided by three.
        if (scan.Targets.Length > 0)
            facts.Add((L.T("Targets"), $"{scan.Targets.Length / 3:N0}"));
        if (scan.Photos.Count > 0)
            facts.Add((L.T("Fotos"), $"{scan.Photos.Count:N0}"));
        return facts;
    }

    /// <summary>
    /// Both parts are truncated, not rounded: 125.7 seconds gives "2:05 min".
    /// </summary>
    private static string Minutes(double seconds) => L.F("{0}:{1:00} min", (int)(seconds / 60), (int)(seconds % 60));

    // Der Hinweis, an dem die Grenze der Auswertung steht, und die eigenen Einstellungen daneben.
    public static string ScanSettingsNote => L.T(
        "Aus den Bildern der Datei, über den ganzen Scan zusammengefasst. Das Format ist nicht von Creaform dokumentiert, Werte ohne Einheit sind darum ohne belegte Einheit. Ein Auflösungswert in mm steht nicht im Klartext der Datei.");

    public string ScanSettingsNoteText => ScanSettingsNote;

    /// <summary>
    /// An empty list when no scan is active, so the table binds to nothing rather than to null.
    /// </summary>
    public IReadOnlyList<ScanSettingRow> ScanSettings =>
        ActiveScan?.Scan.Settings.Facts().Select(f => new ScanSettingRow(f.Item1, f.Item2)).ToList()
        ?? [];

    public IReadOnlyList<ScanSettingRow> ScanRawSettings =>
        ActiveScan?.Scan.Settings.RawFacts().Select(f => new ScanSettingRow(f.Item1, f.Item2)).ToList()
        ?? [];
    /// <summary>
    /// With no active scan the comparison is against null and yields false.
    /// </summary>
    public bool ScanHasSettings => ActiveScan?.Scan.Settings.Facts().Count > 0;

    // Eine Tabelle statt Balken je Abschnitt: die Balken muessten je Zeile in sich skalieren, und
    // dann sagte die Breite wieder nur was innerhalb einer Zeile aufeinander stand
    public IReadOnlyList<ScanSettingRow> ScanUsage =>
        ActiveScan?.Scan.Usage.Facts().Select(f => new ScanSettingRow(f.Item1, f.Item2)).ToList() ?? [];
    /// <summary>
    /// Usage shows only when the unpacked content has a byte total above zero.
    /// </summary>
    public bool ScanHasUsage => (ActiveScan?.Scan.Usage.TotalBytes ?? 0) > 0;
    public static string ScanUsageNote => L.T(
        "Anteile am entpackten Inhalt der Datei. Wie stark die einzelnen Teile gepackt sind, lässt sich nicht trennen.");
    public string ScanUsageNoteText => ScanUsageNote;

    // Die Temperatur der Geraetemitte ueber die Aufnahmezeit.
    public System.Windows.Media.PointCollection ScanTemperaturePoints
    {
        get
        {
            var points = new System.Windows.Media.PointCollection();
            var frames = ActiveScan?.Scan.OwnFrames();
            if (frames == null || frames.Length <= 1) return points;
            // Thins the curve to keep its points bounded: under 800 frames every frame is used,
            // and 1000 frames give a step of 2 and 500 samples.
            int step = Math.Max(1, frames.Length / 400);
            for (int i = 0; i < frames.Length; i += step)
                if (frames[i].DeviceTemperature > 0)
                    points.Add(new System.Windows.Point(frames[i].Time, -frames[i].DeviceTemperature));
            // A frozen collection is read-only and can be handed to the binding without change
            // tracking.
            points.Freeze();
            return points;
        }
    }
    public string ScanTemperatureMax => TemperatureLabel(t => t.Max());
    public string ScanTemperatureMin => TemperatureLabel(t => t.Min());
    /// <summary>
    /// Reads the valid device temperatures afresh on each call and returns an empty string when
    /// there are none.
    /// </summary>
    private string TemperatureLabel(Func<IEnumerable<float>, float> pick)
    {
        var temperatures = ActiveScan?.Scan.OwnFrames().Select(f => f.DeviceTemperature).Where(t => t > 0).ToList();
        return temperatures is { Count: > 0 } ? pick(temperatures).ToString("0.0", CultureInfo.CurrentCulture) + " °C" : "";
    }

    // Cachet und nur neu, wenn ein anderer Scan gewaehlt wird: die Bindung liest das sonst bei
    // jedem Durchlauf, und jedesmal entstehen die Miniaturen neu
    public IReadOnlyList<ScanPhoto> ScanPhotos
    {
        get
        {
            var s = ActiveScan;
            // The cache is keyed by session reference; a photo that fails to decode is dropped,
            // but the others keep their position in the file as their index.
            if (!ReferenceEquals(s, _photosOf))
            {
                _photosOf = s;
                _scanPhotos = s == null ? [] : s.Scan.Photos.Select((bytes, i) =>
                {
                    var image = Decode(bytes);
                    return image == null ? null : new ScanPhoto(image, i);
                }).OfType<ScanPhoto>().ToList();
            }
            return _scanPhotos!;
        }

    }

    /// <summary>
    /// Returns null for bytes that WPF cannot decode as an image, and exceptions of other types
    /// pass through. OnLoad reads the whole stream during EndInit, so the stream is not needed
    /// afterwards. DecodePixelWidth 640 decodes a reduced thumbnail with its height scaled to keep
    /// the aspect ratio.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource? Decode(byte[] jpeg)
    {
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 640;
            image.StreamSource = new MemoryStream(jpeg);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or FileFormatException) { return null; }
    }

    private void StartScanSession(SceneObjectViewModel first, CsfScan scan,
        IReadOnlyList<int[]?> vertexMaps)
    {
        // The session takes the first model's pose and base pose and joins it, so all meshes of
        // the file are meant to move together.
        var session = new ScanSession(scan);
        session.Row = new ScanFileViewModel(this, session);
        session.Pose.Pose = first.Model.Pose;
        session.Pose.BasePose = first.Model.BasePose;
        first.Model.JoinPose(session.Pose);
        // The first mesh is entry 0 and has its vertex maps; the other meshes join the session
        // through their own loads.
        session.Meshes.Add(new ScanMeshEntry(first, vertexMaps, 0, scan.MeshLabel(0)));
        first.ScanFile = session.Row;
        _scanSessions.Add(session);
        SyncSceneRows();
        if (ReferenceEquals(Selected, first)) Selected = first;

        string source = Path.GetFileName(scan.Path);
        // Als Einzelstuecke: ein von Hand zusammengehaengtes Netz liesse sich nicht mehr auseinandernehmen.
        for (int k = 1; k < scan.Meshes.Count; k++)
            LoadAsync(scan.Path, new LoadPart(k, source + " · " + scan.Meshes[k].Name, -1L, scan.Meshes[k], Session: session));
        // Die Punkte wandern in die Szene, der Scan haelt am Auszug fest (seine Bloecke
        // bleiben fuer den Pfad-Scan und das Auslesen der Roboterdaten zugaenglich)
        scan.Meshes.Clear();
        // Path and targets are added here only if the frame details are already read.
        if (scan.DetailsLoaded) AddScanExtras(session);
        ScanMesh = session.Meshes[0];
        RefreshScanPanel();
    }

    /// <summary>Scanbahn und Targets als je ein eigenes Objekt der Datei, abgesetzt vom Scan.</summary>
    private void AddScanExtras(ScanSession session)
    {
        var scan = session.Scan;
        string source = Path.GetFileName(scan.Path);
        // The path is stored on the session and loaded as part -1 only when it has positions;
        // targets follow as part -2.
        session.PathPoints = scan.ScanPath();
        if (session.PathPoints.Positions.Length > 0)
            LoadAsync(scan.Path, new LoadPart(-1, source + " · Scanbahn", -1L, session.PathPoints, Session: session));
        if (scan.Targets.Length > 0)
        {
            // One tag per target, each set to uint.MaxValue.
            var tags = new uint[scan.Targets.Length / 3];
            Array.Fill(tags, uint.MaxValue);
            session.TargetPoints = new CsfPointSet(scan.Targets, tags);
            LoadAsync(scan.Path, new LoadPart(-2, source + " · Targets", -1L, session.TargetPoints, Session: session));
        }
    }

    // Zeigen, was gerade offen ist: ein Scan kann verschwunden sein (Datei geloescht) oder die
    // Auswahl springen; das Panel und die Geometrie sollen dann zusammenstimmen
    private void RefreshScanPanel()
    {
        var session = ActiveScan;
        // Keeps the current mesh entry if it still belongs to the active session; otherwise takes
        // that session's first mesh, or null when no scan is active.
        ScanMeshEntry? first = _scanMesh is { } cur && (session?.Meshes.Contains(cur) ?? false)
            ? cur
            : (ScanMeshEntry?)session?.Meshes.FirstOrDefault();
        if (_scanMesh == null && session != null) first = session.Meshes.FirstOrDefault();
        ScanMesh = first;
        // Every computed panel property reads ActiveScan on demand, so each one has to be raised
        // here or its binding keeps showing the old scan.
        OnPropertyChanged("ActiveScan");
        OnPropertyChanged("HasScan");
        OnPropertyChanged("HasNoScan");
        OnPropertyChanged("ScanSummaryText");
        OnPropertyChanged("ScanSettings");
        OnPropertyChanged("ScanRawSettings");
        OnPropertyChanged("ScanHasSettings");
        OnPropertyChanged("ScanUsage");
        OnPropertyChanged("ScanHasUsage");
        OnPropertyChanged("ScanTemperaturePoints");
        OnPropertyChanged("ScanTemperatureMax");
        OnPropertyChanged("ScanTemperatureMin");
        OnPropertyChanged("ScanPhotos");
        OnPropertyChanged("ScanShowPath");
        OnPropertyChanged("ScanShowTargets");
        OnPropertyChanged("ScanHasTargets");
        RefreshScanDetailsState();
        LoadScanDetailsIfShown();
    }

    // Geloeschte Objekte aus den Sitzungen streichen
    private void ForgetScansIfGone()
    {
        bool changed = false;
        // Both loops iterate over copies, so entries and sessions can be removed while looping.
        foreach (var session in _scanSessions.ToList())
        {
            foreach (var entry in session.Meshes.Where(m => !Objects.Contains(m.Owner)).ToList())
            {
                session.Meshes.Remove(entry);
                // The shown map is released when its entry goes, so it is not tied to a removed
                // mesh.
                if (ReferenceEquals(_mapShownOn, entry)) _mapShownOn = null;
                changed = true;
            }
            // A session without meshes cancels its pending detail load before it is removed.
            if (session.Meshes.Count == 0) { session.DetailsCancel?.Cancel(); _scanSessions.Remove(session); changed = true; }
        }
        if (changed) RefreshScanPanel();
    }

    /// <summary>Die Geometrie eines Scans aus dem GPU lesen: je Mesh ein Stueck, die wirksamen
    /// Normalen in das nach dem Zusammenfuehren gemeinsame Eckenfeld gelegt. Positionen inklusive
    /// Ursprung der Datei, wie die Scankameras sie haben.</summary>
    private (Vector3[] Positions, Vector3[] Normals) ReadScanGeometry(ScanMeshEntry entry)
    {
        var model = entry.Owner.Model;
        var origin = model.Origin;
        // Holding the model lock keeps the mesh list and its buffers fixed while they are read
        // back.
        lock (model.Sync)
        {
            var meshes = model.Meshes;
            int total = 0;
            for (int k = 0; k < meshes.Count; k++)
                total = Math.Max(total, entry.VertexMaps[k] is { } m ? m.Max() + 1 : (int)meshes[k].VertexCount);
            var positions = new Vector3[total];
            var normals = new Vector3[total];
            // All buffers are read in one call: positions, then normals, for each mesh in turn, so
            // mesh k finds them at k*2 and k*2+1.
            var buffers = _renderer.ReadBuffers<float>(meshes.SelectMany(m =>
                new (Vortice.Direct3D11.ID3D11Buffer, int)[] {
                    (m.Positions, (int)m.VertexCount * 3), (m.Normals, (int)m.VertexCount * 3) }).ToList());
            for (int k = 0; k < meshes.Count; k++)
            {
                int count = (int)meshes[k].VertexCount;
                var p = buffers[k * 2];
                var n = buffers[k * 2 + 1];
                var map = entry.VertexMaps[k];
                for (int v = 0; v < count; v++)
                {
                    // The vertex map sends each GPU vertex to its slot in the merged array; where
                    // several vertices share a slot, the last one written stays.
                    int index = map != null ? map[v] : v;
                    // The model origin is added back and the sum cast to float, so positions are
                    // in file coordinates rather than relative to the model.
                    positions[index] = new Vector3(
                        (float)(p[v * 3] + origin.X), (float)(p[v * 3 + 1] + origin.Y), (float)(p[v * 3 + 2] + origin.Z));
                    normals[index] = new Vector3(n[v * 3], n[v * 3 + 1], n[v * 3 + 2]);
                }
            }
            return (positions, normals);
        }
    }

    private async Task AnalyzeScanAsync()
    {
        var entry = _scanMesh;
        // Entry and session are captured before the await; if the user picks another mesh or scan
        // while the details load, the run is dropped.
        if (entry is null || ActiveScan is not { } session) return;
        // Die Auswertung rechnet am ganzen Scan, die Geraeteschrift und ihre Diagnose stecken
        // aber in den Bildern: ohne deren Auszug rechnete sie an einem gekuerzten, wuerde sich
        // bei unvollstaendiger Datei anstelle des Abbruchs falsch vollenden
        if (!await EnsureScanDetailsAsync(session) || !ReferenceEquals(_scanMesh, entry)
            || !ReferenceEquals(ActiveScan, session)) return;
        // Liegt das Ergebnis schon vor, wird nur die Karte wieder gezeigt
        if (_scanBusy) return;
        // A stored result is reused: only the visibility of the meshes changes and the map is
        // shown again.
        if (entry.Result != null)
        {
            // Only the analyzed mesh stays visible, so its colored map is not hidden under the
            // others.
            foreach (var m in session.Meshes) m.Owner.Visible = ReferenceEquals(m, entry);
            ShowScanMap();
            return;
        }
        ScanBusy = true;
        ScanProgress = 0;
        StatusText = L.F("Werte Laserpunkte für {0} aus …", entry.Owner.Name);
        var cancel = new CancellationTokenSource();
        _scanCancel = cancel;
        var token = cancel.Token;
        try
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var (positions, normals) = ReadScanGeometry(entry);
            // Progress created on the UI thread posts its callbacks back there, so ScanProgress is
            // set safely for binding; fractions 0 to 1 become percent.
            IProgress<double> progress = new Progress<double>(p => ScanProgress = p * 100);
            int block = session.Scan.MeshBlock(entry.MeshIndex);
            // The token goes to Task.Run as well, so a cancel before the task starts throws
            // OperationCanceledException without running the analysis.
            var result = await Task.Run(
                () => CsfAnalysis.Run(session.Scan, positions, normals, 3, progress.Report, token, block), token);

            entry.Result = result;
            foreach (var m in session.Meshes) m.Owner.Visible = ReferenceEquals(m, entry);
            OnPropertyChanged("ScanHasResult");
            ScanResultText = DescribeResult(entry);
            ShowScanMap();
            StatusText = L.F("Scan ausgewertet in {0:0} s", clock.Elapsed.TotalSeconds);
        }
        catch (OperationCanceledException) { StatusText = L.T("Auswertung abgebrochen"); }
        catch (Exception ex)
        {
            StatusText = L.T("Auswertung fehlgeschlagen");
            // Interactive runs show the message; non-interactive runs put the full exception text
            // into the result text instead.
            if (!NonInteractive)
                MessageBox.Show(ex.Message, L.T("Creaform Scanfile-Analyse (CSF)"), MessageBoxButton.OK, MessageBoxImage.Warning);
            else ScanResultText = ex.ToString();
        }
        finally
        {
            ScanBusy = false;
            ScanProgress = 0;
            cancel.Dispose();
            // Only clears the field if it still holds this run's source, so a newer run's source
            // is kept.
            if (ReferenceEquals(_scanCancel, cancel)) _scanCancel = null;
            // The viewport redraws whether the run succeeded, failed or was cancelled.
            _viewport.Invalidate();
        }
    }

    /// <summary>
    /// Requires a stored result. A block of zero or more means the analysis used one block, either
    /// the merged copy or a single scan; a negative block means all single scans.
    /// </summary>
    internal static string FramesUsed(ScanSession session, ScanMeshEntry entry)
    {
        var result = entry.Result!;
        var scan = session.Scan;
        if (result.Block >= 0)
            return scan.Blocks[result.Block].IsCopy
                ? L.F("{0:N0} Bilder des zusammengeführten Scans", result.UsedFrames)
                : L.F("{0:N0} Bilder, nur von {1} (jeder Scan hat sein eigenes Koordinatensystem)", result.UsedFrames, scan.BlockLabel(result.Block));
        return scan.HasMergedScan
            ? L.F("{0:N0} Bilder aller Einzelscans, ohne die Kopien im zusammengeführten Scan", result.UsedFrames)
            : L.F("{0:N0} Bilder", result.UsedFrames);
    }
}
