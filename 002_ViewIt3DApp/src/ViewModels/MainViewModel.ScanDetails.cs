using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private string DescribeResult(ScanMeshEntry entry)
    {
        var result = entry.Result;
        // Vertices with at least one hit. The share is a lower bound, as the text says, and
        // Math.Max(1, …) makes an empty mesh read 0 %.
        long recorded = result.Hits.Count(h => h > 0);
        return string.Join("\n",
            L.F("Ausgewertet: {0}",
                    ActiveScan is { } session ? FramesUsed(session, entry) : L.F("{0:N0} Bilder", result.UsedFrames)),
            L.F("Laserpunkte: {0:0.0} % liegen auf diesem Netz (gezählt: jeder {1}.)",
                100.0 * result.MatchedPoints / Math.Max(1, result.UsedPoints), result.PointStep),
            L.F("Netzpunkte erfasst: {0:0.0} % (Untergrenze)", 100.0 * recorded / Math.Max(1, result.Vertices.Length)),
            L.F("Winkel über 60°: {0:0.0} % im Mittel, {1:0.0} % auch im besten Fall",
                CsfMaps.ShareAbove(result.MeanAngle, 60), CsfMaps.ShareAbove(result.BestAngle, 60)),
            L.F("Nie steiler als 45°: {0:0.0} %", CsfMaps.ShareAbove(result.BestAngle, 45)),
            result.ReferenceIsLaser
                ? L.F("Bezugspunkt: Laser im Scanner bei {0}, aus der Ebenentabelle der Datei", V(result.Reference))
                : L.T("Bezugspunkt: Ursprung des Scanners, die Datei hat keine auswertbare Ebenentabelle"));
    }

    /// <summary>The mesh map the scan panel is about. Coloured values are cached on the
    /// entry, so switching back is instant; everything else is one pass over the values.</summary>
    private void ShowScanMap()
    {
        var result = _scanMesh?.Result;
        if (result is null) return;
        // The values come first because the default range depends on them. The text and the
        // colours are then built from the new range.
        _mapValues = CsfMaps.Values(result, _scanMap);
        (_mapMin, _mapMax) = CsfMaps.DefaultRange(_scanMap, _mapValues);
        OnPropertyChanged(nameof(ScanMapMin));
        OnPropertyChanged(nameof(ScanMapMax));
        ScanResultText = DescribeResult(_scanMesh!);
        RecolorScanMap();
    }

    private void RecolorScanMap()
    {
        var entry = _scanMesh;
        if (entry?.Result is null || _mapValues is null) return;

        // A map left on another mesh lets go, so that mesh keeps its own colour afterwards.
        if (_mapShownOn is not null && _mapShownOn != entry) _mapShownOn.Owner.Model.ClearMap();

        var colors = CsfMaps.Colors(_scanMap, _mapValues, _mapMin, _mapMax);

        // One colour array per mesh piece, shown through the vertex map they were imported with.
        // Colour comes from the original grid, positions from the indexed mesh, nothing topological.
        var perMesh = entry.VertexMaps.Select(map => map is null ? colors
            : Array.ConvertAll(map, g => colors[g])).ToList();
        if (ScanMapDisplayed)
        {
            entry.Owner.Model.SetMapColors(perMesh);
            entry.Owner.Visible = true;
        }
        else entry.Owner.Model.ClearMap();

        // Recorded even when the map is hidden, so that a later switch to another mesh clears this
        // one.
        _mapShownOn = entry;
        UpdateScanLegend(_mapValues);
        CommandManager.InvalidateRequerySuggested();
        _viewport.Invalidate();
    }

    private void ClearScanMap()
    {
        _mapShownOn?.Owner.Model.ClearMap();
        _mapShownOn = null;
        _mapValues = null;
        ScanHistogram.Clear();
        ScanMapStatisticsText = "";

        // Back to the plain colour report.
        var entry = _scanMesh;
        ScanResultText = entry?.Result is null ? "" : DescribeResult(entry);
        CommandManager.InvalidateRequerySuggested();
        _viewport.Invalidate();
    }

    /// <summary>
    /// The packed value holds red in the lowest byte, then green, then blue; the top byte is
    /// ignored. For example, 0x00FF8040 gives R 0x40, G 0x80, B 0xFF.
    /// </summary>
    private static Color ToColor(uint rgba) => Color.FromRgb(
        (byte)(rgba & 0xff), (byte)((rgba >> 8) & 0xff), (byte)((rgba >> 16) & 0xff));

    private Color MapColorAt(double legend)
    {
        double value = CsfMaps.ValueAt(_scanMap, legend, _mapMin, _mapMax);
        return ToColor(CsfMaps.Color(_scanMap,
            CsfMaps.Position(_scanMap, (float)value, _mapMin, _mapMax)));
    }

    /// <summary>The legend gradient, its three range labels and the distribution of the shown
    /// values, so a threshold can be read off the real histogram.</summary>
    private void UpdateScanLegend(float[] values)
    {
        string Number(double v) => CsfMaps.Number(_scanMap, v);

        var legend = new GradientStopCollection();
        // 33 stops at i/32 cover the whole legend from 0 to 1 inclusive, each coloured as the map
        // would colour that value.
        for (int i = 0; i <= 32; i++) legend.Add(new GradientStop(MapColorAt(i / 32.0), i / 32.0));
        var gradient = new LinearGradientBrush(legend, 0);
        // The brush is frozen so it becomes read-only and can be handed to bindings without change
        // tracking.
        gradient.Freeze();
        ScanLegendBrush = gradient;

        OnPropertyChanged(nameof(ScanLegendBrush));
        OnPropertyChanged(nameof(ScanLegendMin));
        OnPropertyChanged(nameof(ScanLegendMid));
        OnPropertyChanged(nameof(ScanLegendMax));

        var stats = CsfMaps.Statistics(_scanMap, values, _mapMin, _mapMax);
        ScanMapStatisticsText = L.F("Median {0}   10 % {1}   90 % {2}",
                CsfMaps.Text(_scanMap, stats.Median), Number(stats.P10), Number(stats.P90)) + "\n"
            + L.F("Min {0}   Max {1}   ohne Wert {2:0.0} %",
                Number(stats.Min), Number(stats.Max), 100.0 * stats.Missing / Math.Max(1, values.Length));

        // Height is the bucket's count relative to the tallest bucket,
        // with a small minimum so that empty buckets still show.
        ScanHistogram.Clear();
        // At least 1, so an all-empty histogram divides by 1 and not by zero.
        int tallest = Math.Max(1, stats.Histogram.Max());
        for (int i = 0; i < stats.Histogram.Length; i++)
        {
            // Each bar takes the colour and value at its bucket's centre: with 20 buckets, bucket
            // 0 sits at 0.025.
            double legendValue = (i + 0.5) / stats.Histogram.Length;
            var brush = new SolidColorBrush(MapColorAt(legendValue));
            brush.Freeze();
            ScanHistogram.Add(new HistogramBar(
                Math.Max(0.02, (double)stats.Histogram[i] / tallest), brush,
                L.F("{0}: {1:N0} Netzpunkte ({2:0.0} %)",
                    CsfMaps.Text(_scanMap, CsfMaps.ValueAt(_scanMap, legendValue, _mapMin, _mapMax)),
                    stats.Histogram[i], 100.0 * stats.Histogram[i] / Math.Max(1, stats.Valid))));
        }
    }

    /// <summary>The value of the mesh point under the pointer. Meshes are not pickable,
    /// so the nearest value sample around the cursor stands in for the mesh point.</summary>
    private string ScanHoverText(Vec3d world)
    {
        var entry = _mapShownOn;
        if (entry?.Result is null || _mapValues is null) return "";
        var pose = entry.Owner.Model.Pose;
        // A posed mesh is not where its values were measured. The pointer is moved back through
        // the inverse pose around the scene origin; a pose that cannot be inverted shows no value.
        if (!pose.IsIdentity)
        {
            if (pose.Inverted() is not { } inv) return "";
            var origin = _scene.Origin ?? Vec3d.Zero;
            world = inv.Apply(world - origin) + origin;
        }
        // A negative index means no sample was found, and a non-finite value means the point has
        // none; both show nothing.
        int i = entry.Result.Grid.Nearest(new System.Numerics.Vector3((float)world.X, (float)world.Y, (float)world.Z));
        return i >= 0 && float.IsFinite(_mapValues[i])
            ? "   " + CsfMaps.Title(_scanMap) + " " + CsfMaps.Text(_scanMap, _mapValues[i]) : "";
    }

    /// <summary>Checks the scan file's row in the scene tree: selection, expanding, visibility,
    /// grouping, closing and undo. Returns the printed lines.</summary>
    private async Task<string> ScanTreeForTestAsync(string stem, ScanSession session)
    {
        var text = new System.Text.StringBuilder("Szenenbaum:\n");

        // A scan file is one row in the scene tree, collapsed by default, with its meshes beneath.
        var row = session.Row;
        var members = Objects.Where(o => session.Meshes.Any(m => ReferenceEquals(m.Owner, o))).ToList();
        var main = Application.Current.MainWindow;
        // Every scan mesh in the scene must belong to this session, so the check assumes only this
        // one scan file is open.
        Check("Alle Objekte der Datei gehören zu ihrer Zeile",
            members.Count == Objects.Count(o => _scanSessions.Any(s => s.Meshes.Any(m => ReferenceEquals(m.Owner, o))))
            && members.Count >= session.Meshes.Count, $"{members.Count} Objekte");
        Check("Eine Zeile für die Datei, zugeklappt, keine Objektzeilen",
            SceneRows.Count(r => r is SceneGroupViewModel g && g == row.Group) == 1
            && !row.IsExpanded
            && !SceneRows.Any(r => r != (object)row && r is SceneObjectViewModel o && session.Meshes.Any(m => ReferenceEquals(m.Owner, o))), Dump());
        Check("Mitglieder der Zeile = Objekte der Datei", row.Members.SequenceEqual(members), "");

        SelectedRow = row;
        Check("Zeile gewählt, Selected ist das erste Netz",
            SelectedRow == (object?)row && Selected == session.Meshes[0].Owner
            && ActiveScan == session, "");

        // The same for choosing an object directly in the scene: its row keeps its
        // selection, so the tree is where that can be seen and undone.
        Selected = members[^1];
        Check("Objekt gewählt (wie Klick ins Bild): Zeile der Datei zeigt die Wahl",
            SelectedRow == (object)row, "");

        // The row's checkbox is half ticked while only some of the meshes are shown.
        var visibleBefore = members.Select(m => m.Visible).ToArray();
        // Passes when the row is half ticked (null) or when its tick matches all meshes; a single
        // mesh cannot be half.
        Check("Haken der Zeile halb (Scanbahn und Targets sind aus)",
            members.Count == 1 || row.VisibleState is null || row.VisibleState == members.All(m => m.Visible), "");

        await For("zu");
        row.IsExpanded = true;                                      // the tree's expander
        // Gives the tree time to rebuild its rows before they are checked.
        await Task.Delay(100);
        int rowAt = SceneRows.IndexOf(row);
        Check("Aufgeklappt: Objekte eingerückt direkt unter der Zeile",
            SceneRows.Skip(rowAt + 1).Take(members.Count).SequenceEqual(members)
            && members.All(m => m.TreeIndent.Left == 16), Dump());

        // CSF meshes obey the tree's quick names; the scan file's own name is not repeated.
        Check("Namen im Baum ohne Dateinamen",
            members.All(m => !m.TreeName.Contains(stem)),
            string.Join(", ", members.Select(m => m.TreeName)));

        // Expanded, the file's row stays selected until an object is chosen, which then has its own row.
        Check("Aufgeklappt: Die Zeile der Datei bleibt gewählt",
            SelectedRow == (object)row, "");
        Selected = members[^1];
        Check("Aufgeklappt: Objekt gewählt hat eigene Zeile",
            SelectedRow == (object?)members[^1], "");

        await For("auf");
        row.IsExpanded = false;                                     // collapsed: objects are not rows
        await Task.Delay(100);
        Check("Zugeklappt: Wahl geht auf die Zeile",
            SelectedRow == (object?)row && !SceneRows.Any(r => r == (object)members[^1]), "");

        row.Visible = false;                                        // the Scan Row's checkbox is the switch
        Check("Haken der Zeile blendet alle aus",
            members.All(m => !m.Visible) && row.VisibleState == false, "");
        // Restores each mesh's own visibility, which the row switch overwrote, so the undo check
        // later compares against the start.
        for (int i = 0; i < members.Count; i++) members[i].Visible = visibleBefore[i];

        // And a group from one of the file's meshes keeps the file together.
        SelectedObjects = new[] { members[0] };
        Selected = members[0];
        NewGroupFromSelection();
        var fileGroup = members[0].Group;
        Check("Gruppe aus einem Netz nimmt alle Objekte der Datei",
            fileGroup is not null && members.All(m => m.Group == fileGroup), Dump());
        Check("In der Gruppe: CSF-Zeile eingerückt unter der Gruppe",
            fileGroup is not null && SceneRows.IndexOf(row) == SceneRows.IndexOf(fileGroup) + 1
            && row.TreeIndent.Left == 16, Dump());
        if (fileGroup is not null) fileGroup.IsRenaming = false;    // the test presses no key to leave editing
        UndoLast();
        Check("Strg+Z: keine Gruppe mehr", members.All(m => m.Group is null)
            && !SceneRows.OfType<SceneGroupViewModel>().Any(), Dump());

        // Closing takes the whole file, and one undo step takes all of it back.
        CloseScanFileCommand.Execute(row);
        Check("Schließen über die Zeile: alle Objekte der Datei weg",
            members.All(m => !Objects.Contains(m)) && !SceneRows.Contains(row)
            && !_scanSessions.Contains(session), Dump());
        UndoLast();
        // Gives the restored rows time to appear before they are checked.
        await Task.Delay(200);

        Check("Strg+Z: Zeile, Objekte und Scan wieder da",
            SceneRows.Contains(row) && members.All(Objects.Contains) && _scanSessions.Contains(session)
            && row.Members.Count == members.Count, Dump());
        Check("Sichtbarkeit wie vorher",
            members.Select(m => m.Visible).SequenceEqual(visibleBefore), "");
        SelectedRow = row;
        return text.ToString();

        void Check(string name, bool ok, string detail) =>
            text.AppendLine((ok ? "  ok      " : "  FEHLER  ") + name + (detail.Length > 0 ? "   " + detail : ""));
        // The tree's rows as they stand, one per line.
        System.Text.StringBuilder Lines() => new(Dump());
        string Dump() => string.Join("\n", SceneRows.Select(r => r switch
        {
            SceneObjectViewModel o => "   " + o.TreeName,
            SceneGroupViewModel g => g.Name + (g.IsRenaming ? "    (Namensfeld offen!)" : ""),
            _ => r.GetType().Name,
        }));
        // Records the menu's lines at this point, so the printout shows them for the collapsed and
        // expanded row.
        async Task For(string line) => text.AppendLine($"  --- nach {line} der Zeile (vom Menü) ---\n{Lines().ToString().TrimEnd()}");
    }

    /// <summary>The lazy detail pass has finished, for the panel's notice and photo list.</summary>
    public bool ScanDetailsReady => ActiveScan?.Scan?.DetailsLoaded == true;

    /// <summary>The panel's opt-out: the photos and the scanner path were left unread.</summary>
    public bool ScanDetailsMissing => ActiveScan?.Scan?.DetailsLoaded == false;

    /// <summary>Read in the background right now.</summary>
    public bool ScanDetailsLoading => ActiveScan?.DetailsLoad is not null;

    /// <summary>Missing and not being read: the one state where offering the read makes sense.</summary>
    public bool ScanDetailsIdle => ScanDetailsMissing && !ScanDetailsLoading;

    public double ScanDetailsProgress => ActiveScan?.DetailsProgress ?? 0;

    public ICommand ScanLoadDetailsCommand => _scanLoadDetailsCommand ??= new RelayCommand(
        row =>
        {
            // The tree passes its file row; from anywhere else the active scan is used. The task
            // is not awaited, because the pass reports through the status text and the panel.
            if (((row as ScanFileViewModel)?.Session ?? ActiveScan) is { } session) EnsureScanDetailsAsync(session);
        },
        row => ((row as ScanFileViewModel)?.Session ?? ActiveScan) is { Scan.DetailsLoaded: false } s && s.DetailsLoad is null);

    public ICommand ScanCancelDetailsCommand => _scanCancelDetailsCommand ??=
        new RelayCommand(() => ActiveScan?.DetailsCancel?.Cancel(), () => ActiveScan?.DetailsCancel is not null);

    private void RefreshScanDetailsState()
    {
        OnPropertyChanged(nameof(ScanDetailsReady));
        OnPropertyChanged(nameof(ScanDetailsMissing));
        OnPropertyChanged(nameof(ScanDetailsLoading));
        OnPropertyChanged(nameof(ScanDetailsIdle));
        OnPropertyChanged(nameof(ScanDetailsProgress));

        // Every Scan Row shows its file's detail state, including its own spinner.
        foreach (var session in _scanSessions) session.Row.RefreshDetails();
        // Lets the load and cancel buttons re-run their CanExecute now that the state has changed.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>When the Scan panel shows a scan whose details are missing, they are read;
    /// a pass that was declined stays declined for the file.</summary>
    private void LoadScanDetailsIfShown()
    {
        if (_activePanel != "Scan" || ActiveScan is not { } session) return;
        // A declined pass blocks only this automatic read; the load command can still start one.
        if (session.Scan is null || session.Scan.DetailsLoaded || session.DetailsDeclined || session.DetailsLoad is not null) return;
        EnsureScanDetailsAsync(session);
    }

    /// <summary>Starts the detail pass, or joins the one already running, and returns at its
    /// end whether the file's details are there. Never silence: success, cancel and failure
    /// all change what the Scan panel shows.</summary>
    internal Task<bool> EnsureScanDetailsAsync(ScanSession session)
    {
        if (session.Scan.DetailsLoaded) return Task.FromResult(true);
        return session.DetailsLoad ?? LoadScanDetailsAsync(session);
    }

    private async Task<bool> LoadScanDetailsAsync(ScanSession session)
    {
        var done = new TaskCompletionSource<bool>();
        // The task goes on the session before the first await, so a second EnsureScanDetailsAsync
        // call joins this pass instead of starting another reader.
        session.DetailsLoad = done.Task;
        var cancel = new CancellationTokenSource();
        session.DetailsCancel = cancel;
        // A new pass lifts an earlier decline; cancel or failure sets it again below.
        session.DetailsDeclined = false;
        session.DetailsProgress = 0;
        RefreshScanDetailsState();
        var file = Path.GetFileName(session.Scan.Path);
        StatusText = L.F("Lese Scan-Daten aus {0} … (Bilder, Scanbahn, Targets, Fotos)", file);
        var clock = Stopwatch.StartNew();
        bool complete = false;
        try
        {
            // The reader reports a fraction from 0 to 1, stored as a percentage: 0.25 becomes 25.
            // The handler raises the bound property only while this scan is the one on the panel.
            IProgress<double> progress = new Progress<double>(p =>
            {
                session.DetailsProgress = p * 100;
                if (ActiveScan == session) OnPropertyChanged(nameof(ScanDetailsProgress));
            });
            var token = cancel.Token;
            // The stream's position is never shared: the pass opens its own reader.
            var details = await Task.Run(() => ViewIt3D.Core.Import.Csf.CsfScanReader.ReadDetails(
                session.Scan.Path, p => progress.Report(p), token), token);
            // If the file was closed while reading, the result counts as a cancel and is never
            // adopted into the closed session.
            if (!_scanSessions.Contains(session)) throw new OperationCanceledException();

            session.Scan.Adopt(details);
            foreach (var entry in session.Meshes)
            {
                entry.Label = session.Scan.MeshLabel(entry.MeshIndex);       // the real target grids' names
                entry.Owner.RefreshTreeName();
            }
            AddScanExtras(session);                                          // the scanner path, now that its points are in
            _photosOf = null;                                                // the panel's photo list reads again
            complete = true;
            StatusText = L.F("Scan-Daten aus {0} gelesen in {1:0.0} s", file, clock.Elapsed.TotalSeconds);
        }
        catch (OperationCanceledException)
        {
            session.DetailsDeclined = true;
            StatusText = L.T("Lesen der Scan-Daten abgebrochen. Die Netze bleiben, die Creaform Scanfile-Analyse (CSF) braucht die Scan-Daten.");
        }
        catch (Exception ex) when (ex is ImportException or IOException or UnauthorizedAccessException)
        {
            session.DetailsDeclined = true;
            StatusText = L.F("Scan-Daten nicht gelesen: {0}", ex.Message);
        }
        catch (Exception ex)
        {
            session.DetailsDeclined = true;
            ErrorLog.Write("Scan-Daten", ex);
            StatusText = L.F("Scan-Daten nicht gelesen: {0}", ex.Message);
        }
        finally
        {
            session.DetailsLoad = null;
            session.DetailsCancel = null;
            // Disposed only after DetailsCancel is cleared, so the cancel command can no longer
            // reach this source.
            cancel.Dispose();
            // DetailsLoad and DetailsCancel are cleared first because SetResult can run the
            // continuations of joined callers inline, and these must already see the pass as
            // ended.
            done.SetResult(complete);
            RefreshScanPanel();
        }
        return complete;
    }

    /// <summary>Waits for every scan file's detail pass and then for the loading to end;
    /// true when all details are there.</summary>
    internal async Task<bool> ScanDetailsForTestAsync()
    {
        bool all = true;
        // The loop runs over a copy, because a file can be closed while one of its passes is
        // awaited.
        foreach (var session in _scanSessions.ToList())
            all &= await EnsureScanDetailsAsync(session);
        while (IsLoading) await Task.Delay(50);
        return all;
    }

    /// <summary>Replaces how a photo opens, for tests. Without it, the file goes to the
    /// system's viewer, like Windows' "Open" command.</summary>
    internal Action<string>? ScanOpenFileForTest { get; set; }

    public void OpenScanPhoto(ScanPhoto photo)
    {
        // An index outside the photo list is ignored.
        if (ActiveScan is not { } session || photo.Index < 0 || photo.Index >= session.Scan.Photos.Count) return;
        var bytes = session.Scan.Photos[photo.Index];

        var directory = Path.Combine(Path.GetTempPath(), "ViewIt3D");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory,
            Path.ChangeExtension(PhotoFileName(session.Scan.Path, photo.Index), PhotoExtension(bytes)));
        // The write can fail with an IOException, for example while a viewer still holds the
        // earlier copy. The retry then uses the same name with six hex characters of a new GUID
        // appended.
        try { File.WriteAllBytes(path, bytes); }
        catch (IOException)
        {
            path = Path.Combine(directory, Path.GetFileNameWithoutExtension(path)
                                           + "_" + Guid.NewGuid().ToString("N")[..6] + Path.GetExtension(path));
            File.WriteAllBytes(path, bytes);
        }
        try
        {
            (ScanOpenFileForTest ?? (f => Process.Start(new ProcessStartInfo(f) { UseShellExecute = true })))(path);
            StatusText = L.F("Foto geöffnet: {0}", Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            StatusText = L.F("Foto konnte nicht geöffnet werden: {0}", ex.Message);
        }
    }

    /// <summary>
    /// The extension follows the file signature: 0x89 "PNG" is PNG, "II*\0" and "MM\0*" are TIFF in
    /// either byte order, and "BM" is BMP. Anything else, including fewer than two bytes, is named
    /// .jpg.
    /// </summary>
    internal static string PhotoExtension(byte[] bytes) =>
        bytes is { Length: >= 2 } b
            ? b.Length >= 4 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G' ? ".png"
            : b.Length >= 4 && b[0] == (byte)'I' && b[1] == (byte)'I' && b[2] == 0x2a && b[3] == 0 ? ".tif"
            : b.Length >= 4 && b[0] == (byte)'M' && b[1] == (byte)'M' && b[2] == 0 && b[3] == 0x2a ? ".tif"
            : b[0] == (byte)'B' && b[1] == (byte)'M' ? ".bmp"
            : ".jpg"
            : ".jpg";
}
