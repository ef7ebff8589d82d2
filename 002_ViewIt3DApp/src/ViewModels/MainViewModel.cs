/*
 * Ties the scan and CX analysis panels to the scene selection and includes two test routines that
 * drive the window and return a text report. The panel properties are derived from Selected.
 * FollowSelectionWithAnalysis re-raises them after each selection change and may start a follow-up
 * analysis, which it stores in _followed so callers can await it. UpdateMapDisplay shows or hides
 * the scan and CX colour maps depending on ActivePanel. It parks hidden CX compares in
 * _cxMapsSuspended until a panel that keeps the map returns. The test methods set Selected or
 * simulate drops and key presses, then compare the resulting state with expectations, one "ok" or
 * "FALSCH" line per check.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// Hauptviewmodel. Hält Szene, Auswahl, Filter, Analysezustände und die Befehle.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// With nothing selected the panel stays usable. Otherwise the selection must belong to a scan
    /// session.
    /// </summary>
    public bool ScanPanelEnabled => Selected is null || ScanSessionOf(Selected) is not null;

    /// <summary>
    /// Locked only matters once a scan is loaded: with HasScan false the panel is neither enabled
    /// by a selection nor shown as locked.
    /// </summary>
    public bool ScanPanelLocked => HasScan && !ScanPanelEnabled;

    /// <summary>
    /// Empty when nothing is selected, because ScanPanelEnabled is then true and no lock text is
    /// shown.
    /// </summary>
    public string ScanPanelLockedText => Selected is { } chosen
        ? L.F("„{0}“ gehört zu keiner Creaform-Sitzung und lässt sich hier nicht auswerten. Wähle im Szenenbaum ein Objekt aus einer CSF-Datei, dann ist die Creaform Scanfile-Analyse (CSF) wieder aktiv.", chosen.Name)
        : "";

    /// <summary>
    /// Same rule as the scan panel, but membership means the selection's scan file carries a CX
    /// session.
    /// </summary>
    public bool CxPanelEnabled => Selected is null || Selected.ScanFile?.Cx is not null;

    public bool CxPanelLocked => HasCx && !CxPanelEnabled;

    public string CxPanelLockedText => Selected is { } chosen
        ? L.F("„{0}“ gehört zu keinem Control-X-Projekt. Wähle im Szenenbaum ein Objekt aus einer CXProj-Datei, dann ist CX Analyze wieder aktiv.", chosen.Name)
        : "";

    private void FollowSelectionWithAnalysis(
        ScanMeshEntry? scanMeshBefore,
        CxSession? cxBefore)
    {
        // The six panel properties have no setters and depend on Selected, so they are re-raised
        // here by hand after each selection change.
        OnPropertyChanged(nameof(ScanPanelEnabled));
        OnPropertyChanged(nameof(ScanPanelLocked));
        OnPropertyChanged(nameof(ScanPanelLockedText));
        OnPropertyChanged(nameof(CxPanelEnabled));
        OnPropertyChanged(nameof(CxPanelLocked));
        OnPropertyChanged(nameof(CxPanelLockedText));
        // Lets WPF re-query CanExecute, so commands such as ScanAnalyzeCommand grey out as soon as
        // a foreign object is chosen.
        CommandManager.InvalidateRequerySuggested();

        var chosen = Selected;
        if (chosen is null || IsLoading || FunctionsLocked)
            return;

        if (IsScanPanelOpen)
        {
            var session = ScanSessionOf(chosen);
            if (session is not null)
            {
                // Prefers the mesh owned by the selection. Otherwise it keeps the current mesh if
                // it is in the same session, otherwise it takes the session's first mesh.
                // Selecting a scan path, which owns no mesh, therefore keeps the current mesh. The
                // reference check below then sees no change.
                var entry = session.Meshes.FirstOrDefault(m => ReferenceEquals(m.Owner, chosen))
                            ?? (session.Meshes.Contains(_scanMesh) ? _scanMesh : session.Meshes.FirstOrDefault());
                // Nothing is started when no mesh was shown before (scanMeshBefore null) or the
                // chosen mesh is already the shown one.
                if (entry is not null && scanMeshBefore is not null && !ReferenceEquals(entry, scanMeshBefore))
                {
                    ScanMesh = entry;
                    _followed = FollowScanAsync(entry);
                }
                // Returning here skips the CX branch even when the scan mesh did not change, as
                // long as the selection belongs to a scan session.
                return;
            }
        }

        if (IsCxPanelOpen)
        {
            var session = chosen.ScanFile?.Cx;
            // Reacts only to a switch between two CX projects; with no project shown before,
            // nothing is loaded.
            if (session is not null && cxBefore is not null && !ReferenceEquals(session, cxBefore))
            {
                var node = FirstCxCompare();
                if (node is not null)
                {
                    CxSelectedNode = node;
                    // The same task goes into _cxShowing and into _followed, so tests can await
                    // the compare display.
                    _followed = _cxShowing = ShowCxCompareAsync(node);
                }
            }
        }
    }

    private async Task FollowScanAsync(ScanMeshEntry entry)
    {
        // Runs synchronously before any await, so the report is updated in the same call as the
        // selection change.
        RefreshScanReport();
        // A mesh with a result is only redisplayed and not computed again.
        if (entry.Result is not null)
            return;
        // Skips the analysis if the shown mesh has changed since this follow started, or another
        // analysis is running.
        if (!ScanMesh.Equals(entry) || ScanBusy)
            return;
        await AnalyzeScanAsync();
    }

    /// <summary>
    /// Finds the first node with a compare in depth-first order and expands its ancestors so that
    /// node becomes visible. It returns null when no root has one.
    /// </summary>
    private CxNodeViewModel? FirstCxCompare()
    {
        var path = new List<CxNodeViewModel>();
        bool Find(CxNodeViewModel node)
        {
            // path works as a stack holding the chain from the root to the current node. Any stops
            // at the first hit, so on success path ends at the match.
            path.Add(node);
            if (node.HasCompare || node.Children.Any(Find))
                return true;
            // Pops nodes whose subtree has no compare, so a failed root leaves path empty for the
            // next one.
            path.RemoveAt(path.Count - 1);
            return false;
        }

        if (!_cxRoots.Any(Find))
            return null;
        // Example: roots A, and A → B → C, where only C has a compare, give path [A, B, C]. A and
        // B are expanded and C is returned.
        foreach (var node in path.Take(path.Count - 1))
            node.SetExpandedQuietly(true);
        // Rebuilds the displayed rows after the quiet expansion, which raises no updates of its
        // own.
        SyncCxRows();
        return path[^1];
    }

    /// <summary>Baut den deterministischen Test durch und prüft, was das System tut, nicht was ich davon halte.</summary>
    internal async Task<string> FollowForTestAsync(string stem)
    {
        // The report collects one line per check; the summary line is inserted at the top at the
        // end.
        var text = new System.Text.StringBuilder();
        var failed = 0;
        var main = Application.Current.MainWindow;
        void Check(string what, bool ok, string detail = "")
        {
            text.AppendLine((ok ? "ok     " : "FALSCH ") + what
                            + (detail.Length > 0 ? "   " + detail : ""));
            if (!ok) failed++;
        }
        async Task Shot(string name)
        {
            // Gives the window 200 ms to render before the screenshot.
            await Task.Delay(200);
            if (main is not null)
                RealWindowShot(main, stem + "_" + name + ".png");
        }
        // Looks up a named element in the main window and counts it as shown only if it is
        // visible.
        bool Shows(string name) => main?.FindName(name) is FrameworkElement { IsVisible: true };

        await ScanDetailsForTestAsync();
        // The first object without a scan file serves as the foreign object for the lock checks.
        var foreign = Objects.FirstOrDefault(o => o.ScanFile is null);
        text.AppendLine($"Objekte: {Objects.Count}, " +
                        $"davon ohne Datei-Zeile: {Objects.Count(o => o.ScanFile is null)}");

        // Scan: ganz ohne unser Zutun.
        if (_scanSessions.Count >= 2)
        {
            var first = _scanSessions[0];
            var second = _scanSessions[1];
            ActivePanel = "Scan";
            Selected = first.Meshes[0].Owner;
            // Awaits the follow-up stored by the selection change. If that change started none,
            // this awaits the previous, possibly finished, task.
            await _followed!;
            Check("Scan: Wahl in der ersten Datei wertet ihr Netz aus",
                first.Meshes[0].Result is not null && ScanMesh == first.Meshes[0] && ScanHasResult);

            Selected = second.Meshes[0].Owner;
            // Checked before awaiting: the mesh switch happens synchronously inside the selection
            // change.
            Check("Scan: Wahl in der zweiten Datei stellt das Panel um", ActiveScan == second
                && ScanMesh == second.Meshes[0]);
            await _followed!;
            Check("Scan: Auswertung der zweiten Datei lief von selbst",
                second.Meshes[0].Result is not null && ScanHasResult && _mapShownOn == second.Meshes[0],
                StatusText);
            await Shot("scan_zweite");
            if (second.Meshes.Count > 1)
            {
                Selected = second.Meshes[1].Owner;
                await _followed!;
                Check("Scan: anderes Netz derselben Datei wird ausgewertet",
                    ScanMesh == second.Meshes[1] && second.Meshes[1].Result is not null);
            }

            var path = second.PathObject;
            if (path is not null)
            {
                var before = ScanMesh;
                Selected = path;
                await _followed!;
                Check("Scan: Scanbahn gewählt lässt Netz und Panel, wie sie sind",
                    ScanMesh == before && ScanPanelEnabled);
            }
            // Locking is checked after a fixed delay instead of awaiting _followed, because a
            // foreign object starts no follow-up.
            if (foreign is not null)
            {
                Selected = foreign;
                await Task.Delay(200);
                Check("Scan: fremdes Objekt graut das Panel aus",
                    !ScanPanelEnabled && ScanPanelLocked && !Shows("ScanPanelContent")
                    && !ScanAnalyzeCommand.CanExecute(null), ScanPanelLockedText);
                await Shot("scan_grau");
                Selected = first.Meshes[0].Owner;
                await _followed!;
                await Task.Delay(200);
                Check("Scan: zurück auf eine CSF ist das Panel wieder aktiv",
                    ScanPanelEnabled && Shows("ScanPanelContent")
                    && ScanMesh == first.Meshes[0]
                    && _mapShownOn == first.Meshes[0]);
            }
        }
        else if (_scanSessions.Count == 1 && _scanSessions[0].Meshes.Count >= 2)
        {
            var session = _scanSessions[0];
            ActivePanel = "Scan";
            Selected = session.Meshes[0].Owner;
            await _followed!;
            if (session.Meshes[0].Result is null)
                await AnalyzeScanAsync();
            Check("Scan: erstes Netz ausgewertet", session.Meshes[0].Result is not null
                && ScanMesh == session.Meshes[0], StatusText);

            Selected = session.Meshes[1].Owner;
            // Checked before awaiting _followed. The analysis is then either still running or
            // already done.
            Check("Scan: Wahl des zweiten Netzes stellt das Panel um und startet die Auswertung",
                ScanMesh == session.Meshes[1]
                && (ScanBusy || session.Meshes[1].Result is not null), StatusText);
            await _followed!;
            Check("Scan: Auswertung des zweiten Netzes lief von selbst",
                session.Meshes[1].Result is not null && ScanHasResult
                && _mapShownOn == session.Meshes[1], StatusText);
            await Shot("scan_zweites_netz");
            var path = session.PathObject;
            if (path is not null)
            {
                Selected = path;
                await _followed!;
                Check("Scan: Scanbahn gewählt lässt Netz und Panel, wie sie sind",
                    ScanMesh == session.Meshes[1] && ScanPanelEnabled);
            }
            Selected = session.Meshes[0].Owner;
            await _followed!;
            Check("Scan: zurück zum ersten Netz zeigt dessen fertiges Ergebnis ohne neue Rechnung",
                ScanMesh == session.Meshes[0] && _mapShownOn == session.Meshes[0], StatusText);
            if (foreign is not null)
            {
                Selected = foreign;
                await Task.Delay(200);
                Check("Scan: fremdes Objekt graut das Panel aus",
                    !ScanPanelEnabled && ScanPanelLocked && !Shows("ScanPanelContent")
                    && !ScanAnalyzeCommand.CanExecute(null), ScanPanelLockedText);
                await Shot("scan_grau");
                Selected = session.Meshes[0].Owner;
                await _followed!;
                await Task.Delay(200);
                Check("Scan: zurück auf die CSF ist das Panel wieder aktiv",
                    ScanPanelEnabled && Shows("ScanPanelContent")
                    && ScanAnalyzeCommand.CanExecute(null));
            }
        }
        else
        {
            text.AppendLine("Scan: keine CSF mit mehreren Netzen und keine zwei CSF geladen, übersprungen");
        }

        // CX: mehrere Projekte.
        var cxProjects = SceneScanFiles.Where(s => s.IsCx).Select(s => s.Cx!).ToList();
        if (cxProjects.Count >= 2)
        {
            var withCompare = cxProjects.Where(p => p.Project.Compares.Count > 0).ToList();
            ActivePanel = "Cx";
            // Picks a first project other than the last project with compares, so the later switch
            // to that one is a real change that loads its map.
            var first = cxProjects.First(p =>
                withCompare.Count == 0 || !ReferenceEquals(p, withCompare[^1]));
            Selected = Objects.First(o => ReferenceEquals(o.ScanFile?.Cx, first));
            await _followed!;
            Check("CX: Panel zeigt das gewählte Projekt", ActiveCx == first && CxPanelEnabled);

            if (withCompare.Count > 0)
            {
                var second = withCompare[^1];
                Selected = Objects.First(o => ReferenceEquals(o.ScanFile?.Cx, second));
                await _followed!;
                // Extra delay beyond the compare task before the window state is checked.
                await Task.Delay(300);
                Check("CX: Wahl im anderen Projekt lädt seine Farbkarte von selbst", ActiveCx == second
                    && CxHasCompareResult && CxCompareShown,
                    Path.GetExtension(second.Project.Path) + ", gewählt " + CxSelectedNode?.Name);
                await Shot("cx_zweite");
            }
            else
            {
                text.AppendLine("CX: kein Projekt mit Vergleich, Farbkarte übersprungen");
            }
            if (foreign is not null)
            {
                Selected = foreign;
                await Task.Delay(200);
                Check("CX: fremdes Objekt graut das Panel aus",
                    !CxPanelEnabled && CxPanelLocked
                    && !Shows("CxPanelContent"), CxPanelLockedText);
                await Shot("cx_grau");
                Selected = Objects.First(o => ReferenceEquals(o.ScanFile?.Cx, first));
                await Task.Delay(200);
                Check("CX: zurück auf ein Projekt ist das Panel wieder aktiv",
                    CxPanelEnabled && Shows("CxPanelContent")
                    && ReferenceEquals(ActiveCx, first));
            }
        }
        else
        {
            text.AppendLine("CX: keine zwei Projekte geladen, übersprungen");
        }

        // Example: two failed checks produce "2 FEHLER" as the first line.
        text.Insert(0, failed == 0 ? "Alles ok\n" : $"{failed} FEHLER\n");
        return text.ToString();
    }

    /// <summary>
    /// Ob die Farbkarte des Panels <paramref name="own"/> stehen bleibt: im eigenen Panel sowie beim Messen und in
    /// den Einstellungen.
    /// </summary>
    private bool PanelKeepsMap(string own) =>
        ActivePanel == own || ActivePanel is "Measure" or "Settings";

    /// <summary>
    /// The scan report overlay keeps the scan map on in any panel.
    /// </summary>
    private bool ScanMapDisplayed => _scanReportOverlay || PanelKeepsMap("Scan");

    /// <summary>
    /// Blendet die Farbkarten von Scan und CX je nach aktivem Panel ein oder aus.
    /// </summary>
    private void UpdateMapDisplay()
    {
        var changed = false;
        var scanShown = _mapShownOn;
        if (scanShown is not null && _mapValues is not null)
        {
            // Recolours when the map should be visible, otherwise clears it on the model of the
            // mesh it was shown on. Either way the display counts as changed.
            if (ScanMapDisplayed)
                RecolorScanMap();
            else
                scanShown.Owner.Model.ClearMap();
            changed = true;
        }

        // Restores the compares hidden earlier. It skips those whose object has left the scene,
        // yet clears the whole list.
        if (PanelKeepsMap("Cx"))
        {
            foreach (var (cxSession, compare) in _cxMapsSuspended)
            {
                if (!Objects.Contains(compare.Owner))
                    continue;
                compare.Owner.Visible = true;
                // Hides the meshes that the compare object replaces while its map is shown.
                foreach (var mesh in compare.HiddenForMap.Where(Objects.Contains))
                    mesh.Visible = false;
                cxSession.Row.RefreshVisible();
                changed = true;
            }
            _cxMapsSuspended.Clear();
        }
        else
        {
            // Jede geöffnete CX-Datei, nicht nur die aktive.
            foreach (var row in SceneRows.OfType<ScanFileViewModel>().Where(r => r.Cx is not null).ToList())
            {
                foreach (var compare in row.Cx!.CompareResults.Values
                                           .Where(r => r.Owner.Visible && Objects.Contains(r.Owner)).ToList())
                {
                    compare.Owner.Visible = false;
                    foreach (var mesh in compare.HiddenForMap.Where(Objects.Contains))
                        mesh.Visible = true;
                    _cxMapsSuspended.Add((row.Cx, compare));
                    changed = true;
                }
                // Refreshes each CX row's visibility state, even for rows where no compare was
                // hidden.
                row.RefreshVisible();
            }
        }

        // Without any change the compare display, status text and viewport are left alone.
        if (!changed)
            return;
        RefreshCxCompare();
        OnPropertyChanged(nameof(CxCompareShown));
        // The hint is shown while the scan map is hidden but still assigned, or while any CX map
        // is parked.
        if ((!ScanMapDisplayed && _mapShownOn is not null) || _cxMapsSuspended.Count > 0)
            StatusText = L.T("Farbkarte ausgeblendet. Ihr Panel zeigt sie wieder.");
        _viewport.Invalidate();
    }

    internal async Task<string> BoxTextForTestAsync(string file, string stem,
        Func<IDataObject, bool> accepts, Action<IDataObject> drop)
    {
        var text = new System.Text.StringBuilder();
        void Check(string what, bool ok) => text.AppendLine((ok ? "ok       " : "FALSCH   ") + what);
        async Task SettleAsync()
        {
            do
                await Task.Delay(100);
            while (IsLoading);
        }

        var source = File.ReadAllText(file);
        // The parser reports complete boxes and, through fragments, how many were incomplete. The
        // same parse serves as the reference for all later checks.
        var expected = BoxListImporter.Parse(source, out var fragments);
        text.AppendLine($"Im Text: {expected.Count} Quader, {fragments} unvollständig");
        if (expected.Count == 0)
        {
            return text + "FALSCH   der Text enthält keine Quader";
        }

        // Ohne Quader soll Einfügen genau das tun, was es vorher tat: als Text einfügen.
        var prose = new DataObject(DataFormats.UnicodeText, "nur ein Satz ohne Grenzen, XMin fehlt die Zahl");
        Check("Text ohne Quader wird als Text angenommen", accepts(prose));
        drop(prose);
        await SettleAsync();
        Check("… und lädt nichts (" + StatusText + ")", Objects.Count == 0);

        var data = new DataObject(DataFormats.UnicodeText, source);
        Check("Text mit Quadern wird angenommen", accepts(data));
        drop(data);
        await SettleAsync();

        Check("Ein Objekt in der Szene", Objects.Count == 1);
        if (Objects.Count != 1)
        {
            return text.ToString();
        }

        var loaded = Objects[0];
        text.AppendLine($"{loaded.Name}: {loaded.Format}, {loaded.Model.TriangleCount} Dreiecke");

        Check("Datei abgelegt und vorhanden (" + Path.GetFileName(loaded.Path) + ")",
            File.Exists(loaded.Path));
        // Each box becomes 12 triangles, two per face. Three boxes must give 36.
        Check($"Je Quader 12 Dreiecke ({expected.Count * 12})",
            loaded.Model.TriangleCount == expected.Count * 12);
        if (expected.Count > 1)
        {
            // Each part takes the box name or, when empty, the localized "Box n" with a 1-based
            // index. An unnamed second box becomes "Box 2".
            Check("Je Quader ein Teil mit seinem Namen",
                loaded.Parts.Select(p => p.Name)
                      .SequenceEqual(Enumerable.Select(expected, (b, i) => b.Name.Length > 0
                          ? b.Name : L.F("Box {0}", i + 1))));
        }

        Check("Keine Vorschläge, kein Prüfen, kein STEP",
            !loaded.IsAssembly && loaded.AnalysisRows.All(r => !r.SuggestRemove));

        var size = _scene.Bounds(true).Size;
        // The text's extent runs from the smallest minimum to the largest maximum. Boxes at X 0–10
        // and 5–20 give 20, which must match the scene bounds within 0.001.
        var extentX = expected.Max(b => b.XMax) - expected.Min(b => b.XMin);
        var extentY = expected.Max(b => b.YMax) - expected.Min(b => b.YMin);
        var extentZ = expected.Max(b => b.ZMax) - expected.Min(b => b.ZMin);
        Check(FormattableString.Invariant(
                $"Hülle {size.X:0.0000} × {size.Y:0.0000} × {size.Z:0.0000}, aus dem Text {extentX:0.0000} × {extentY:0.0000} × {extentZ:0.0000}"),
            Math.Abs(size.X - extentX) < 0.001
            && Math.Abs(size.Y - extentY) < 0.001 && Math.Abs(size.Z - extentZ) < 0.001);

        _viewport.FitAll();
        await Task.Delay(500);
        var main = Application.Current.MainWindow;
        if (main is not null)
        {
            RealWindowShot(main, stem + "_boxtext.png");
        }

        // Strg+V wie der Benutzer es tut.
        string? before = null;
        try
        {
            // Saves the previous clipboard text so the finally block can put it back.
            before = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            Clipboard.SetText(source);
            // Goes through the same key handler as the user. A false return means Ctrl+V was not
            // handled.
            Check("Strg+V wird behandelt", HandleKey(Key.V, ModifierKeys.Control));
            await SettleAsync();
            Check("Zweites Objekt mit gleich vielen Dreiecken", Objects.Count == 2
                && Objects[1].Model.TriangleCount == loaded.Model.TriangleCount);
            // A second paste must write its own file; paths are compared case-insensitively.
            Check("Eigene Datei für das zweite Objekt", Objects.Count == 2
                && !string.Equals(Objects[1].Path, loaded.Path, StringComparison.OrdinalIgnoreCase));
        }
        catch (System.Runtime.InteropServices.ExternalException e)
        {
            // Clipboard access throws ExternalException when the clipboard is busy. The paste
            // checks are then skipped and noted instead of failing.
            text.AppendLine($"Zwischenablage nicht verfügbar, Strg+V nicht geprüft: {e.Message}");
        }
        finally
        {
            try
            {
                if (before is not null)
                {
                    Clipboard.SetText(before);
                }
                else
                {
                    // With no previous text the clipboard is emptied so the test text does not
                    // remain. Errors while restoring are ignored.
                    Clipboard.Clear();
                }
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
            }
        }

        return text.ToString();
    }
}
