/*
 * Part of MainViewModel: a scripted self-test of how reference and measured roles are assigned for
 * the deviation analysis, followed by the scan panel's commands and properties.
 * RoleCheckForTestAsync drives the live view model and main window step by step. It sets roles,
 * panels, tree selection, groups and visibility, and after each step records an ok or FEHLER line.
 * It also saves screenshots named from a caller-given stem. The scan part builds three commands
 * whose CanExecute reads shared scan fields, and it exposes the active scan session and chosen
 * scan mesh, where changing the mesh shows or clears the map.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using Vortice.Mathematics;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Raises change notices for the four role-derived properties, then syncs the choice lists and
    /// finally asks WPF to requery commands, so buttons bound to DeviationCommand or AlignCommand
    /// update their enabled state for the new roles.
    /// </summary>
    private void NotifyRoles()
    {
        OnPropertyChanged(nameof(RolesLookSwapped));
        OnPropertyChanged(nameof(RolesHintText));
        OnPropertyChanged(nameof(RolesMissing));
        OnPropertyChanged(nameof(RolesMissingText));
        SyncRoleChoices();
        // Without this requery, command-bound buttons could keep a stale enabled or disabled state
        // until the next input event.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Returns a report whose first line is "Alles ok" or the number of failures, followed by one
    /// line per check. Step order matters: later checks compare against the baseline point count
    /// and statistics taken in the first step, and against the _followRuns counter snapshots.
    /// </summary>
    internal async Task<string> RoleCheckForTestAsync(string stem)
    {
        // The CAD side is the first object LooksLikeCad accepts, and the scan is the first other
        // object that has meshes. If either is missing, only this message comes back, without a
        // summary line.
        var cad = Objects.FirstOrDefault(LooksLikeCad);
        var scan = Objects.FirstOrDefault(o => !LooksLikeCad(o) && o.Model.HasMeshes);
        if (cad is null || scan is null) return "Rollenprüfung: braucht ein CAD-Modell und ein Scan-Netz";

        var text = new StringBuilder();
        int failed = 0;
        // Appends one report line with a fixed-width status column and adds the detail in
        // parentheses only when it is non-empty. For example, Check("x", false, "3") adds "
        // FEHLER   x (3)" and raises failed by one.
        void Check(string what, bool ok, string detail)
        {
            if (!ok) failed++;
            text.AppendLine($"  {(ok ? "ok      " : "FEHLER  ")} {what}{(detail.Length > 0 ? $" ({detail})" : "")}");
        }

        // main can be null. In that case Named is false for every name and all window screenshot
        // blocks are skipped.
        var main = System.Windows.Application.Current.MainWindow;
        // A named element of the window that is on screen.
        bool Named(string name) => main?.FindName(name) is FrameworkElement { IsVisible: true };
        // Each choice list holds its own role and lacks the other one.
        bool RoleChoicesExclusive() => Reference is { } r && Measured is { } m
            && ReferenceChoices.Contains(r) && !ReferenceChoices.Contains(m)
            && MeasuredChoices.Contains(m) && !MeasuredChoices.Contains(r);
        // Everything except the scan and the CAD model is hidden.
        bool AllButScanHidden() => Objects.Where(o => o != scan && o != cad).All(o => !o.Visible);
        // Everything except the reference is shown.
        bool EverythingButReferenceVisible() => Objects.Where(o => o != Reference).All(o => o.Visible);
        // Which objects are shown, for the report line of a failed check.
        string ExtraVisibility() => string.Join(", ", Objects.Select(o => o.Name + (o.Visible ? " an" : " aus")));

        // ----- Richtig herum: CAD ist Referenz, der Scan Messdaten -----
        ActivePanel = "Deviation";
        Tolerance = 0.5;
        // Starts from the intended orientation, CAD as reference and scan as measured, and aligns
        // before the first computation.
        Reference = cad;
        Measured = scan;
        await AlignAsync(null, null, false);
        // Awaiting the delay yields the UI thread, so queued binding and layout work runs before
        // the visibility of named elements is read.
        await Task.Delay(200);
        Check("Richtig herum: kein Hinweis im Panel",
            !RolesLookSwapped && !Named("RolesHint") && DeviationCommand.CanExecute(null), "");
        Check("Auswahllisten: Referenz fehlt bei den Messdaten, Messdaten fehlen bei der Referenz",
            RoleChoicesExclusive(),
            $"Referenz {ReferenceChoices.Count} zur Wahl, Messdaten {MeasuredChoices.Count}");
        await ComputeDeviationAsync();
        // These become the baseline. Every later computation with CAD as reference and the scan as
        // measured must give this same point count, and the mirror check at the end compares
        // against statsRight.
        long pointsRight = _stats?.Count ?? 0;
        var statsRight = _stats;
        Check("Richtig herum: Ergebnis da", HasDeviation, $"{pointsRight:N0} Punkte");
        _viewport.SaveScreenshot(stem + "_rollen_richtig.png");
        // Clears the result so the next step starts without a color map.
        ClearDeviationResult();

        // ----- Messdaten auf das andere Objekt stellen: Rollen tauschen von selbst -----
        Measured = cad;
        await Task.Delay(300);
        Check("Messdaten auf das Objekt der Referenz gestellt: Rollen tauschen von selbst, nichts ausgegraut",
            Reference == scan && Measured == cad
            && DeviationCommand.CanExecute(null) && AlignCommand.CanExecute(null)
            && !RolesMissing,
            $"Referenz {Reference?.Name}, Messdaten {Measured?.Name}");
        // The hint counts only if it is visible, the swap button is visible too, and the hint text
        // contains the CAD object's name.
        Check("Vertauscht: Hinweis und Knopf „Tauschen“ im Panel zu sehen",
            RolesLookSwapped && Named("RolesHint")
            && Named("SwapRolesButton")
            && RolesHintText.Contains(cad.Name),
            RolesHintText);
        Check("Auswahllisten nach dem Tausch: wieder je ohne das andere, Wahl steht in den echten Listen",
            RoleChoicesExclusive() && Named("SwapRolesSmallButton"), "");
        if (main is not null)
        {
            (main.FindName("RolesHint") as FrameworkElement)?.BringIntoView();
            await Task.Delay(300);
            RealWindowShot(main, stem + "_rollen_hinweis.png");
        }
        Check("Vertauscht: Berechnen bleibt wählbar",
            DeviationCommand.CanExecute(null), "");

        // ----- Berechnen mit vertauschten Rollen: ohne Rückfrage -----
        await ComputeDeviationAsync();
        long pointsSwapped = _stats?.Count ?? 0;
        // A point count different from the baseline shows the computation really used the swapped
        // pair, since the measured side is now the CAD model.
        Check("Vertauscht: rechnet ohne Rückfrage mit dem CAD als Messdaten",
            HasDeviation && Reference == scan && Measured == cad
            && pointsSwapped != pointsRight, $"{pointsSwapped:N0} Punkte");
        // Waits up to three seconds for full detail so the saved image is not a coarse frame.
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(3));
        _viewport.SaveScreenshot(stem + "_rollen_vertauscht.png");

        // ----- Der Knopf selbst -----
        var swapButton = (main as Window)?.FindName("SwapRolesButton") as Button;
        if (swapButton is not null)
        {
            var peer = new ButtonAutomationPeer(swapButton);
            (peer.GetPattern(PatternInterface.Invoke) as System.Windows.Automation.Provider.IInvokeProvider)?.Invoke();
        }
        await Task.Delay(300);
        Check("Knopf „Tauschen“: CAD ist Referenz, Scan Messdaten, altes Ergebnis weg, Hinweis weg",
            Reference == cad && Measured == scan
            && !HasDeviation && !RolesLookSwapped && !Named("RolesHint"), StatusText);
        await ComputeDeviationAsync();
        // After swapping back, the point count must match the baseline taken in the first step.
        Check("Nach dem Tauschen: Ergebnis wie richtig herum",
            HasDeviation && _stats?.Count == pointsRight,
            $"{_stats?.Count:N0} Punkte gegen {pointsSwapped:N0} mit vertauschten Rollen");

        // ----- Ohne Messdaten: Berechnen ist aus, das Panel sagt warum -----
        Measured = null;
        await Task.Delay(200);
        Check("Ohne Messdaten: Berechnen aus, das Panel nennt den Grund",
            !DeviationCommand.CanExecute(null) && RolesMissing && Named("RolesMissingNote"),
            RolesMissingText);
        Measured = scan;

        // ----- Die Wahl im Baum richtet die Rollen aus -----
        ActivePanel = "Align";
        // _followRuns counts the computations started automatically by a selection. It is
        // snapshotted here so the check near the group section can prove selection alone started
        // none.
        int runsBefore = _followRuns;
        ClearTreeSelection();
        SelectRows([cad]);
        // Selecting one row is not enough to change roles.
        Check("Ein Objekt allein gewählt: Rollen bleiben, wie sie sind",
            Reference == cad && Measured == scan, "");
        SelectRows([scan, cad]);
        Check("CAD und Scan zusammen gewählt: CAD ist Referenz, Scan Messdaten",
            Reference == cad && Measured == scan && !RolesLookSwapped, StatusText);
        // Von Hand vertauscht, dieselbe Auswahl wird noch einmal gemeldet:
        // Die Rollen bleiben, was der Nutzer eingestellt hat.
        Reference = scan;
        Measured = cad;
        SelectRows([scan, cad]);
        Check("Dieselbe Auswahl noch einmal gemeldet: von Hand vertauschte Rollen bleiben",
            Reference == scan && Measured == cad, "");
        // Empty selection and a cleared result reset the state before roles are set to null.
        SelectRows([]);
        ClearDeviationResult();
        // Ohne Rollen: die Auswahl setzt beide.
        Reference = null;
        Measured = null;
        SelectRows([cad, scan]);
        Check("Ohne Rollen: Auswahl von CAD und Scan setzt beide",
            Reference == cad && Measured == scan && DeviationCommand.CanExecute(null), "");

        // Von Hand gesetzt, Ergebnis im Bild: dieselbe Auswahl von CAD und Scan
        // behält, was der Nutzer eingestellt hat (Rollen und Farbkarte). Keine
        // Rückfrage: das Ergebnis bleibt im Bild.
        ClearTreeSelection();
        Reference = scan;
        Measured = cad;
        await ComputeDeviationAsync();
        SelectRows([cad, scan]);
        Check("Ergebnis im Bild, beide gewählt: Rollen und Farbkarte bleiben",
            HasDeviation && Reference == scan && Measured == cad, "");
        ClearDeviationResult();

        // ----- Mehr als zwei Objekte ausgewählt: nichts ändert sich -----
        // Einen dritten Scan gibt es in einer schlanken Szene oft nicht, dann nichts.
        var others = Objects.Where(o => o != cad && o != scan).ToList();
        var third = others.FirstOrDefault(LooksLikeScan);
        if (third is not null)
        {
            ClearTreeSelection();
            SelectRows([cad, scan, third]);
            Check("Ein CAD und zwei Scans gewählt: nicht eindeutig, Rollen bleiben",
                Reference == scan && Measured == cad, third.TreeName);
        }
        else
            text.AppendLine("      Zwei Scans neben dem CAD: kein drittes Objekt geladen, nicht geprüft");
        ClearTreeSelection();

        // ----- Eine Gruppe wie ein Einzelobjekt -----
        var pair = new SceneGroupViewModel(this, NextGroupName());
        cad.Group = pair;
        scan.Group = pair;
        SyncSceneRows();
        SelectedRow = pair;
        Check("Gruppe aus CAD und Scan gewählt: CAD ist Referenz, Scan Messdaten",
            Reference == cad && Measured == scan, StatusText);
        if (main is not null) { await Task.Delay(300); RealWindowShot(main, stem + "_rollen_gruppe.png"); }

        // Der Nutzer legt den Schalter von Hand um, der Baum wählt nicht neu.
        ActivePanel = "";
        Reference = scan;
        Measured = cad;
        ActivePanel = "Align";
        Check("Gruppe gewählt, „Ausrichten“ geöffnet: CAD ist Referenz, Scan Messdaten",
            Reference == cad && Measured == scan, StatusText);
        Reference = scan;
        Measured = cad;
        ActivePanel = "Deviation";
        Check("Wechsel von „Ausrichten“ zu „Abweichung“: von Hand vertauschte Rollen bleiben",
            Reference == scan && Measured == cad, "");
        ActivePanel = "";
        ActivePanel = "Deviation";
        Check("Gruppe gewählt, „Abweichung“ geöffnet: CAD ist Referenz, Scan Messdaten",
            Reference == cad && Measured == scan, StatusText);
        if (main is not null) { await Task.Delay(300); RealWindowShot(main, stem + "_rollen_gruppe_panel.png"); }

        // Bis hierher hat nichts gerechnet.
        Check("Bis hierher (Panel „Ausrichten“, Öffnen der Panels): Die Wahl hat nichts gerechnet",
            _followRuns == runsBefore && !HasDeviation, $"{_followRuns - runsBefore} Rechnungen");

        // Eine schon gewählte Gruppe wird nicht neu gewählt, deshalb erst abwählen.
        // Per Hand ins Gegenteil, die Wahl muss die Rollen selbst wieder richten.
        SelectedRow = null;
        Reference = scan;
        Measured = cad;
        int runs = _followRuns;
        // With Deviation open, selecting the group corrects the roles at once and starts one
        // computation, which is still busy before _followTask is awaited.
        SelectedRow = pair;
        Check("„Abweichung“ offen, Gruppe gewählt: Rollen sofort gestellt, Rechnung läuft",
            Reference == cad && Measured == scan && _followRuns == runs + 1
            && AnalysisBusy, StatusText);
        await _followTask;
        // With a result shown, the reference object is expected to be hidden.
        Check("Gruppe gewählt: Abweichung von selbst gerechnet, Ergebnis wie von Hand",
            HasDeviation && _stats?.Count == pointsRight && !cad.Visible,
            $"{_stats?.Count:N0} Punkte, {StatusText}");

        // Haken "Alle anderen ausblenden": gesetzt blendet die Wahl alles andere aus.
        var hideBox = (main as Window)?.FindName("HideOthersBox") as CheckBox;
        // The box must be visible and checked, and HideOthers must agree with it.
        Check("Haken „Alle anderen ausblenden“ im Panel zu sehen und gesetzt",
            hideBox is { IsVisible: true, IsChecked: true } && HideOthers, "");
        if (others.Count > 0)
        {
            // All objects besides CAD and scan are hidden, the scan is shown and the CAD reference
            // is hidden.
            Check("Nach dem Rechnen: alle anderen Objekte ausgeblendet, Messdaten zu sehen",
                AllButScanHidden() && scan.Visible && !cad.Visible, ExtraVisibility());
            if (main is not null)
            {
                await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(3));
                await Task.Delay(300);
                RealWindowShot(main, stem + "_rollen_folgt.png");
            }
            // Unchecking the control, rather than setting HideOthers, tests the path through the
            // binding.
            hideBox!.IsChecked = false;
            Check("Haken weg: die anderen sind wieder da, die Farbkarte bleibt",
                EverythingButReferenceVisible() && HasDeviation && scan.Visible && !cad.Visible, ExtraVisibility());
            hideBox.IsChecked = true;
            Check("Haken wieder gesetzt: die anderen sind wieder weg",
                AllButScanHidden() && HasDeviation, ExtraVisibility());
            ActivePanel = "";
            // With the panel closed, every object including the reference must be visible again.
            Check("Panel zu: die anderen und die Referenz sind wieder da",
                EverythingButReferenceVisible() && cad.Visible, ExtraVisibility());
            ActivePanel = "Deviation";
            Check("Panel wieder auf: wie vorher",
                AllButScanHidden() && !cad.Visible && scan.Visible
                && Reference == cad && Measured == scan, ExtraVisibility());
            // Ein von Hand eingeblendetes Objekt bleibt sichtbar, auch wenn das
            // Panel wechselt.
            others[0].Visible = true;
            ActivePanel = "Measure";
            ActivePanel = "Deviation";
            Check("Von Hand eingeblendetes Objekt bleibt beim Wechsel des Panels",
                others[0].Visible && others.Skip(1).All(o => !o.Visible), ExtraVisibility());
            others[0].Visible = false;
        }
        else
        {
            text.AppendLine("      Andere Objekte ausblenden: kein drittes Objekt geladen, nicht geprüft");
            if (main is not null)
            {
                await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(3));
                await Task.Delay(300);
                RealWindowShot(main, stem + "_rollen_folgt.png");
            }
        }

        // Wieder angeklickt: ein Ergebnis da, alles wie gewählt, nichts neu.
        SelectedRow = null;
        SelectedRow = pair;
        Check("Dieselbe Gruppe noch einmal gewählt, Ergebnis steht: keine neue Rechnung",
            _followRuns == runs + 1 && HasDeviation && !AnalysisBusy, "");

        // Einzelnes Objekt draus: kein Rollenzug.
        SelectedRow = scan;
        SelectRows([scan]);
        Check("Ein Objekt allein gewählt: Rollen und Ergebnis bleiben",
            _followRuns == runs + 1 && HasDeviation && Reference == cad
            && Measured == scan, "");
        SelectRows([]);
        SelectedRow = null;

        // Rollen vertauscht, Ergebnis im Bild, Gruppe gewählt: die Rollen zurück
        // gestellt, das Ergebnis weg, neu gerechnet.
        Reference = scan;
        Measured = cad;
        SelectedRow = pair;
        Check("Ergebnis im Bild, Rollen vertauscht, Gruppe gewählt: Rollen gestellt, altes Ergebnis weg, Rechnung läuft",
            Reference == cad && Measured == scan && _followRuns == runs + 2
            && AnalysisBusy && !HasDeviation && cad.Visible, StatusText);
        await _followTask;
        Check("Danach: neues Ergebnis für das gestellte Paar",
            HasDeviation && _stats?.Count == pointsRight
            && _deviationService.Reference == cad.Model && _deviationService.Measured == scan.Model, "");
        ClearDeviationResult();
        Check("Ergebnis gelöscht: alle Objekte wieder zu sehen",
            EverythingButReferenceVisible() && cad.Visible && scan.Visible, ExtraVisibility());

        // Selbe Gruppe nochmal gewählt: da kein Ergebnis mehr ist, wieder rechnen.
        SelectedRow = null;
        SelectedRow = pair;
        Check("Ergebnis gelöscht, Gruppe gewählt: rechnet wieder",
            _followRuns == runs + 3 && AnalysisBusy, "");

        // Reselecting while the third computation is busy must not start a fourth.
        SelectedRow = null;
        SelectedRow = pair;
        Check("Während der Rechnung gewählt: keine zweite Rechnung",
            _followRuns == runs + 3, "");
        await _followTask;
        Check("Rechnung zu Ende, Ergebnis da",
            HasDeviation && !AnalysisBusy, "");

        // Selecting the two rows directly, not the group, also restores the roles and starts a
        // computation, the fourth.
        SelectedRow = null;
        SelectRows([]);
        Reference = scan;
        Measured = cad;
        SelectRows([cad, scan]);
        Check("CAD und Scan zusammen gewählt: Rollen gestellt, Rechnung läuft",
            Reference == cad && Measured == scan && _followRuns == runs + 4
            && AnalysisBusy, StatusText);
        await _followTask;
        Check("Danach: Ergebnis da",
            HasDeviation && _stats?.Count == pointsRight, "");

        // Panel "Ausrichten": die Wahl rechnet nicht.
        ActivePanel = "Align";
        SelectRows([]);
        SelectedRow = null;
        SelectedRow = pair;
        Check("„Ausrichten“ offen, Gruppe gewählt: keine Rechnung",
            _followRuns == runs + 4 && !AnalysisBusy, "");
        ActivePanel = "Deviation";
        ClearDeviationResult();
        // Expanding the group and rebuilding the rows makes CAD and scan selectable on their own
        // as child rows.
        pair.IsExpanded = true;
        SyncSceneRows();
        SelectedRow = null;
        Measured = null;
        runs = _followRuns;
        // With measured empty, selecting the CAD that is already reference changes nothing.
        SelectedRow = cad;
        Check("CAD allein gewählt: nichts geschieht",
            _followRuns == runs && Measured is null && Reference == cad, "");
        // Selecting the scan fills the empty measured role and starts a computation.
        SelectedRow = scan;
        Check("Scan allein gewählt, CAD ist Referenz: Scan wird Messdaten, Rechnung läuft",
            Measured == scan && Reference == cad && _followRuns == runs + 1
            && AnalysisBusy, StatusText);
        await _followTask;
        Check("Danach: Ergebnis da",
            HasDeviation && _stats?.Count == pointsRight, "");

        // With no result, selecting the scan that is already measured again starts nothing, so the
        // counter stays at runs + 1.
        ClearDeviationResult();
        SelectedRow = cad;
        SelectedRow = scan;
        Check("Die eingestellten Messdaten noch einmal gewählt, ohne Ergebnis: keine Rechnung",
            _followRuns == runs + 1 && !AnalysisBusy, "");

        // Uses the same lookup as third, so both are the same object or both are null.
        var other = others.FirstOrDefault(LooksLikeScan);
        if (other is not null)
        {
            SelectedRow = other;
            Check("Anderer Scan gewählt: wird Messdaten, Rechnung läuft",
                Measured == other && Reference == cad && _followRuns == runs + 2 && AnalysisBusy, StatusText);
            // Während die Rechnung mit dem neuen Scan noch läuft, den vorigen
            // wieder wählen: die Wahl wird vorgemerkt, die letzte gilt.
            SelectedRow = scan;
            Check("Während der Rechnung anderer Scan gewählt: Wahl vorgemerkt, Rollen noch die alten",
                Measured == other && _followPending?.Item2 == scan, "");
            // After the wait, only the last choice is measured and computed. The detail line
            // reports how many computations ran.
            await _followTask;
            Check("Danach: Die letzte Wahl gilt und ist gerechnet",
                Measured == scan && Reference == cad && HasDeviation
                && _deviationService.Measured == scan.Model && !AnalysisBusy
                && _stats?.Count == pointsRight, $"{_followRuns - runs} Rechnungen, {StatusText}");
            // With Align open, selecting another scan leaves measured alone.
            ActivePanel = "Align";
            SelectedRow = other;
            Check("„Ausrichten“ offen, anderer Scan gewählt: Messdaten bleiben",
                Measured == scan && !AnalysisBusy, "");
            ActivePanel = "Deviation";
            Check("Nach dem Wechsel der Messdaten: nur die neuen zu sehen, die vorigen ausgeblendet",
                scan.Visible && !other.Visible && !cad.Visible && AllButScanHidden(), ExtraVisibility());
            // Resets the counter after reselecting the current scan. Selecting the hidden scan
            // then must compute once, show it and hide the previous scan.
            SelectedRow = scan;
            runs = _followRuns;
            SelectedRow = other;
            await _followTask;
            Check("Ausgeblendeten Scan gewählt: gerechnet, er ist zu sehen, der vorige ausgeblendet",
                _followRuns == runs + 1 && Measured == other && HasDeviation
                && other.Visible && !scan.Visible && !cad.Visible, ExtraVisibility());
            if (main is not null)
            {
                await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(3));
                await Task.Delay(300);
                RealWindowShot(main, stem + "_rollen_anderer_scan.png");
            }
            ClearDeviationResult();
            // Clearing the result makes every object visible again.
            Check("Ergebnis gelöscht: alle wieder zu sehen",
                Objects.All(o => o.Visible), ExtraVisibility());
        }
        else
            text.AppendLine("      Zweiter Scan als Messdaten und Wahl während der Rechnung: kein drittes Objekt geladen, nicht geprüft");

        // Gruppe wieder auflösen, Ausgangslage.
        ClearDeviationResult();
        Measured = scan;
        SelectedRow = null;
        cad.Group = null;
        scan.Group = null;
        SyncSceneRows();
        Check("Gruppe wieder aufgelöst", SceneGroups.Count == 0
            && Reference == cad && Measured == scan, "");

        // Die Raumlage geht nicht in die Abweichung ein: Dieselbe Lage für beide
        // gespiegelt, Mittel und Extreme müssen gleich bleiben.
        if (statsRight is not null)
        {
            // A diagonal of -1, 1, 1 with zero translation flips the x axis.
            var mirror = new RigidTransform(-1, 0, 0, 0, 1, 0, 0, 0, 1, Vec3d.Zero);
            // Saves both poses of each model so they are restored after the mirror check.
            var poses = (cad.Model.Pose, cad.Model.BasePose, scan.Model.Pose, scan.Model.BasePose);
            ClearDeviationResult();
            // The same mirror is composed with both poses, so reference and measured keep their
            // placement relative to each other and the deviation statistics should not change.
            cad.Model.Pose = mirror.After(cad.Model.Pose);
            scan.Model.Pose = mirror.After(scan.Model.Pose);
            cad.Refresh();
            scan.Refresh();
            Reference = cad;
            Measured = scan;
            await ComputeDeviationAsync();
            var statsMirrored = _stats;
            // The tolerance grows with the largest absolute extreme of the baseline. For Max 1.2
            // and Min -0.8, tol = 0.02 + 0.02 × 1.2 = 0.044.
            double tol = 0.02 + 0.02 * Math.Max(Math.Abs(statsRight.Max), Math.Abs(statsRight.Min));
            Check("Gespiegelte Lage (Referenz und Messdaten gemeinsam): Mittel, Min und Max der Abweichung wie ungespiegelt",
                statsMirrored is not null
                && Math.Abs(statsMirrored.Mean - statsRight.Mean) < tol
                && Math.Abs(statsMirrored.Min - statsRight.Min) < tol
                && Math.Abs(statsMirrored.Max - statsRight.Max) < tol,
                statsMirrored is null ? "kein Ergebnis" :
                    $"Mittel {statsMirrored.Mean:0.0000} / {statsRight.Mean:0.0000}, Min {statsMirrored.Min:0.000} / {statsRight.Min:0.000}, Max {statsMirrored.Max:0.000} / {statsRight.Max:0.000}");
            ClearDeviationResult();
            (cad.Model.Pose, cad.Model.BasePose, scan.Model.Pose, scan.Model.BasePose) = poses;
            cad.Refresh();
            scan.Refresh();
        }

        // Puts the summary line first, either "Alles ok" or, for example, "3 FEHLER".
        text.Insert(0, failed == 0 ? "Alles ok\n" : $"{failed} FEHLER\n");
        return text.ToString();
    }

    /// <summary>
    /// These three properties are assigned in InitScan, which must run before the bindings read
    /// them.
    /// </summary>
    public ICommand ScanAnalyzeCommand { get; private set; }
    public ICommand ScanCancelCommand { get; private set; }
    public ICommand ScanClearMapCommand { get; private set; }

    /// <summary>
    /// Builds the scan commands, each with a CanExecute predicate over shared scan fields. It also
    /// subscribes to L.Changed, so the result text and the map legend are rebuilt when that event
    /// fires.
    /// </summary>
    private void InitScan()
    {
        // Analyzing needs no scan running, no load in progress, a chosen scan mesh, and an enabled
        // scan panel.
        ScanAnalyzeCommand = new RelayCommand(async () => await AnalyzeScanAsync(),
            () => !_scanBusy && !IsLoading && _scanMesh is not null && ScanPanelEnabled, false);
        // Cancel is possible only while _scanCancel is set.
        ScanCancelCommand = new RelayCommand(() => _scanCancel?.Cancel(),
            () => _scanCancel is not null, false);
        // Clearing is possible only while a map is shown on some object.
        ScanClearMapCommand = new RelayCommand(ClearScanMap,
            () => _mapShownOn is not null, false);
        L.Changed += () =>
        {
            // The text is rebuilt only when the chosen mesh has a result, and the legend only when
            // a map and its values both exist.
            if (_scanMesh is { Result: not null } mesh)
                ScanResultText = DescribeResult(mesh);
            if (_mapShownOn is not null && _mapValues is { } values)
                UpdateScanLegend(values);
        };
    }

    /// <summary>
    /// Reading the property compares ActivePanel with "Scan". Setting false closes the panel only
    /// if Scan is the open one: with ActivePanel "Align", setting false leaves "Align" open.
    /// Setting true also runs SelectForPanel("Scan").
    /// </summary>
    public bool IsScanPanelOpen
    {
        get => ActivePanel == "Scan";
        set
        {
            ActivePanel = value ? "Scan" : ActivePanel == "Scan" ? "" : ActivePanel;
            if (value) SelectForPanel("Scan");
        }
    }

    /// <summary>
    /// Prefers a session tied to the current selection, either through a mesh it owns, its path
    /// object or its targets object. Otherwise it uses _lastScan if that is still in the list, and
    /// failing that the last session. It is null when there are none.
    /// </summary>
    public ScanSession? ActiveScan
    {
        get
        {
            var session = _scanSessions.FirstOrDefault(s => Selected is not null
                && (s.Meshes.Any(m => m.Owner == Selected)
                    || s.PathObject == Selected
                    || s.TargetsObject == Selected));
            if (session is null)
            {
                if (_lastScan is null || !_scanSessions.Contains(_lastScan))
                    return _scanSessions.LastOrDefault();
                session = _lastScan;
            }
            return session;
        }
    }

    /// <summary>
    /// HasNoScan is the negation of HasScan, for bindings that need the opposite flag.
    /// </summary>
    public bool HasScan => ActiveScan is not null;
    public bool HasNoScan => !HasScan;

    public ScanMeshEntry? ScanMesh
    {
        get => _scanMesh;
        set
        {
            // An unchanged value returns early, so the map is not redrawn or cleared for a
            // repeated assignment.
            if (!SetProperty(ref _scanMesh, value)) return;
            CommandManager.InvalidateRequerySuggested();
            // A mesh with a result shows its map. A mesh without one, or null, clears the map.
            if (value?.Result is not null)
                ShowScanMap();
            else
                ClearScanMap();
            OnPropertyChanged(nameof(ScanHasResult));
        }
    }

    public bool ScanHasResult => _scanMesh?.Result is not null;
}
