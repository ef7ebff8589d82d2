/*
 * Runs a scripted check of deferred scan-detail loading and returns a plain-text report with one
 * "OK:" or "FEHLER:" line per check, plus timing lines. It works on the most recent scan session:
 * it opens the scan panel, cancels the load that starts there, and restarts the load through the
 * panel command. It then checks the new objects, the panel controls and the shared pose group.
 * Last, it writes two scene files and reopens them, once with the scan path hidden and once with
 * it shown.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Import.Csf;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// stem is the path prefix for every screenshot and scene file written here; with no scan
    /// session the result is an empty string.
    /// </summary>
    private async Task<string> AuditScanSessionDetailLoadAsync(string stem)
    {
        StringBuilder text = new StringBuilder();
        ScanSession? session = _scanSessions.LastOrDefault();
        if (session is null)
        {
            return "";
        }

        Window? main = Application.Current.MainWindow;
        // Indexing Meshes[0] needs the session to hold at least one mesh; that mesh's owner is the
        // object selected before the panel opens.
        SceneObjectViewModel first = session.Meshes[0].Owner;
        text.AppendLine($"Erstes Netz geladen in {first.LoadTime.TotalSeconds:0.0} s; Scan-Daten schon da: {session.Scan.DetailsLoaded}");

        // With details already loaded there is nothing deferred to test, so the report holds only
        // the timing line and a skip note.
        if (session.Scan.DetailsLoaded)
        {
            return text.AppendLine("Die Datei ließ sich nicht anspringen (ein Durchgang wie früher) oder das Nachlesen ist aus: Prüfung übersprungen").ToString();
        }

        // Clearing the active panel and selecting the first mesh sets a known state before the
        // scan panel is opened.
        ActivePanel = "";
        Selected = first;

        await Task.Delay(200);
        // Counts the objects in the scene. Later checks compare against this baseline.
        int before = Objects.Count;
        Check("Nur Netze: so viele Objekte wie Netze, keine Scanbahn, keine Targets",
            before == session.Scan.MeshCount && session.PathObject is null && session.TargetsObject is null && session.Scan.Frames.Length == 0,
            $"{before} Objekte, {session.Scan.MeshCount} Netze");
        Check("Menü der Dateizeile bietet „Scan-Daten lesen“",
            session.Row.DetailsMissing && ScanLoadDetailsCommand.CanExecute(session.Row), "");
        Check("Knopf der Scan-Analyse ist frei", ScanButtonEnabled, "");

        IsScanPanelOpen = true;
        await Task.Delay(700);
        Check("Panel geöffnet: liest von selbst nach, Hinweis und Abbrechen zu sehen, Inhalt nicht",
            ScanDetailsLoading && HasControl("ScanDetailsNote") && HasControl("ScanCancelDetailsButton")
            && !HasControl("ScanPanelContent") && !HasControl("ScanLoadDetailsButton"), StatusText);
        if (main is not null)
        {
            RealWindowShot(main, stem + "_scandaten_lesen.png");
        }
        // The running load task is captured before cancelling; awaiting it makes the cancelled
        // load finish before the next checks read state.
        Task<bool>? inFlight = session.DetailsLoad;
        ScanCancelDetailsCommand.Execute(null);
        if (inFlight is not null)
        {
            await inFlight;
        }

        await Task.Delay(300);
        Check("Abbrechen: Netze bleiben, nichts gelesen, Knopf „Scan-Daten lesen“ zu sehen",
            !session.Scan.DetailsLoaded && !ScanDetailsLoading && Objects.Count == before
            && HasControl("ScanLoadDetailsButton") && !HasControl("ScanCancelDetailsButton"), StatusText);

        // Setting each value away and back makes a real change, so the check below shows whether
        // reopening the panel starts another automatic load.
        Selected = null;
        Selected = first;
        ActivePanel = "";
        ActivePanel = "Scan";
        await Task.Delay(300);
        Check("Nach dem Abbruch liest das Panel nicht von selbst noch einmal", !ScanDetailsLoading && session.DetailsLoad is null, "");
        if (main is not null)
        {
            RealWindowShot(main, stem + "_scandaten_abgebrochen.png");
        }
        // The timer covers the command and the awaited details load, but not the IsLoading wait
        // that follows.
        Stopwatch timer = Stopwatch.StartNew();
        ScanLoadDetailsCommand.Execute(null);
        Check("Knopf im Panel startet das Lesen", session.DetailsLoad is not null, "");
        bool loaded = await EnsureScanDetailsAsync(session);
        text.AppendLine($"Scan-Daten gelesen in {timer.Elapsed.TotalSeconds:0.0} s: {StatusText}");
        // Polls every 50 ms until IsLoading clears, so the object checks run only after loading
        // has ended.
        while (IsLoading)
        {
            await Task.Delay(50);
        }

        await Task.Delay(300);
        // Example: with 3 meshes, before is 3, and the path and targets objects must raise
        // Objects.Count to exactly 5.
        Check("Scan-Daten da: Bilder, Scanbahn und Targets als Objekte unter der Datei, ausgeblendet",
            loaded && session.Scan.DetailsLoaded && session.Scan.Frames.Length > 0
            && session.PathObject is { Visible: false } && session.TargetsObject is { Visible: false }
            && session.PathObject.ScanFile == session.Row && Objects.Count == before + 2,
            $"{session.Scan.Frames.Length:N0} Bilder, {Objects.Count} Objekte");
        Check("Panel zeigt jetzt seinen Inhalt, Hinweis weg, Menüeintrag weg",
            HasControl("ScanPanelContent") && !HasControl("ScanDetailsNote") && !session.Row.DetailsMissing
            && !ScanLoadDetailsCommand.CanExecute(session.Row) && ScanSummaryText.Length > 0, "");
        Check("Scanbahn und Targets teilen die Lage der Netze",
            session.PathObject?.Model.PoseGroup is not null && session.PathObject.Model.PoseGroup == first.Model.PoseGroup, "");
        text.AppendLine("Netze nach dem Lesen: " + string.Join(", ", session.Meshes.Select(m => m.ShortName)));

        ActivePanel = "";
        // Mesh visibility is recorded in order before saving, so the reopened scene can be
        // compared flag by flag with SequenceEqual.
        List<bool> meshesVisible = session.Meshes.Select(m => m.Owner.Visible).ToList();

        string mesh = stem + "_nurnetze.vit3d";
        WriteSceneFile(mesh);
        // The returned string carries notes from opening; an empty string counts as a clean open.
        string cleanOpen = await OpenSceneAsync(mesh);
        ScanSession? reopened = _scanSessions.LastOrDefault();
        Check("Szene mit ausgeblendeter Scanbahn: öffnet nur mit den Netzen, ohne Hinweis, Sichtbarkeit wie gespeichert",
            cleanOpen.Length == 0 && reopened is not null && reopened.Scan is not null && !reopened.Scan.DetailsLoaded
            && reopened.PathObject is null && !ReferenceEquals(reopened, session) && Objects.Count == reopened.Scan.MeshCount
            && reopened.Meshes.Select(m => m.Owner.Visible).SequenceEqual(meshesVisible),
            $"Hinweise „{cleanOpen}“, {Objects.Count} Objekte");
        // The second round runs only when details load for the reopened session; making the path
        // visible means the second saved scene records a shown scan path.
        if (reopened is not null && await EnsureScanDetailsAsync(reopened))
        {
            while (IsLoading)
            {
                await Task.Delay(50);
            }
            if (reopened.PathObject is { } path)
            {
                path.Visible = true;
            }

            string sceneFile = stem + "_mitbahn.vit3d";
            WriteSceneFile(sceneFile);
            string bahnOpen = await OpenSceneAsync(sceneFile);
            ScanSession? platformSession = _scanSessions.LastOrDefault();
            Check("Szene mit sichtbarer Scanbahn: liest die Scan-Daten gleich mit, Scanbahn sichtbar, Targets aus",
                bahnOpen.Length == 0 && platformSession is not null && platformSession.Scan is { DetailsLoaded: true }
                && platformSession.PathObject is { Visible: true } && platformSession.TargetsObject is { Visible: false },
                $"Hinweise „{bahnOpen}“, {Objects.Count} Objekte");
            // Hiding the path again leaves the last opened scene with its scan path hidden.
            if (platformSession?.PathObject is { } bahnObjekt)
            {
                bahnObjekt.Visible = false;
            }
        }

        return text.ToString();

        // Appends one report line; the detail is added in parentheses only when it is not empty.
        void Check(string name, bool ok, string detail)
        {
            text.AppendLine((ok ? "OK: " : "FEHLER: ") + name + (detail.Length > 0 ? " (" + detail + ")" : ""));
        }

        bool HasControl(string name)
        {
            // A control counts only when the main window finds it by name and it is visible; with
            // no main window every lookup gives false.
            return main?.FindName(name) is FrameworkElement { IsVisible: true };
        }
    }
}
