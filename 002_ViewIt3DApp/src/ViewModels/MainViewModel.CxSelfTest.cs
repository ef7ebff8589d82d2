/*
 * Runs a UI self-test of the CX measure table window and reports each result through the check
 * callback. It derives the expected row count from the CX tree and opens the window by invoking
 * its button's automation peer. It then exercises column sorting, search filtering, the
 * double-click jump into the tree and the two-step Escape close. Each step changes the live window
 * and then waits a fixed delay so bindings and layout settle before state is read. Later steps
 * depend on the window held in _cxMeasureWindow, so a missing button or window returns early, and
 * every path returns an empty string.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// check receives a label, a pass flag and detail text; stem prefixes every screenshot file
    /// name written here.
    /// </summary>
    private async Task<string> CxSelfTestAsync(Action<string, bool, string> check, string stem)
    {
        // Das Maßtabellen-Panel: ein Knopf am CX-Knoten, eine Zeile je Maß, der
        // Aufruf holt dasselbe Fenster ans Licht. Eine Zeile je Merkmal ohne
        // Maß: die Zahl stimmt gegen den Baum.
        var window = Application.Current.MainWindow;
        // The flattened tree is reused later, both for the row counts and for collapsing every
        // group before the jump test.
        var nodes = _cxRoots.SelectMany(r => r.Flatten()).ToList();
        // Expected rows are one per Dimension node plus one per Folder with no direct Dimension
        // child; folders A with two measures and B with none give 2 + 1 = 3. A childless folder
        // counts, because All on an empty set is true.
        int features = nodes.Count(n => n.Node.Kind == CxNodeKind.Dimension),
            orphans = nodes.Count(n => n.Node.Kind == CxNodeKind.Folder
                && n.Children.All(c => c.Node.Kind != CxNodeKind.Dimension));
        check("Maßtabelle: je Maß eine Zeile, dazu jedes Merkmal ohne Maß",
            CxMeasureRows.Count == features + orphans && CxMeasureRows.Count > 0,
            $"{CxMeasureRows.Count} Zeilen, {features} Maße, {orphans} Merkmale ohne Maß");
        // Rows without a Dimension pass the first condition automatically; rows with one must hold
        // exactly Actual − Nominal and the same InTolerance flag.
        check("Maßtabelle: Abweichung = Ist − Soll, Status nach der Toleranz",
            CxMeasureRows.All(r =>
                r.Node.Node.Dimension is { } dimension
                    ? r.Deviation == dimension.Actual - dimension.Nominal
                        && r.InTolerance == dimension.InTolerance
                    : true)
            && CxMeasureRows.All(r => r.Feature.Length > 0 && r.Section.Length > 0), "");

        // Without the button nothing else can be tested, so the method ends here.
        if (window?.FindName("CxMeasuresButton") is not Button button)
        { check("Maßtabelle: Knopf im Panel", false, "nicht gefunden"); return ""; }
        button.BringIntoView();
        // The pause lets BringIntoView finish before IsVisible is read.
        await Task.Delay(200);
        check("Maßtabelle: Knopf im Panel zu sehen und frei",
            button.IsVisible && button.IsEnabled, "");
        (new System.Windows.Automation.Peers.ButtonAutomationPeer(button)
            .GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke)
                as System.Windows.Automation.Provider.IInvokeProvider)?.Invoke();
        // The automation Invoke acts like a user click; the pause gives the command time to create
        // and show the window.
        await Task.Delay(600);

        var shown = _cxMeasureWindow;
        check("Maßtabelle: Fenster offen, alle Zeilen in der Tabelle",
            shown != null && shown.IsVisible && shown.Table.Items.Count == CxMeasureRows.Count,
            $"{shown?.Table.Items.Count} Zeilen");
        if (shown == null)
            return "";
        RealWindowShot(shown, stem + "_cx_masstabelle.png");
        // A second open through the command must reuse the stored window, so exactly one
        // CxMeasureWindow exists among the application's windows.
        CxOpenMeasuresCommand.Execute(null);
        check("Maßtabelle: zweites Öffnen holt dasselbe Fenster",
            ReferenceEquals(_cxMeasureWindow, shown)
                && Application.Current.Windows.OfType<CxMeasureWindow>().Count() == 1, "");
        // Strg+C bekommt den Kopf mit.
        check("Maßtabelle: Strg+C nimmt den Kopf mit",
            shown.Table.ClipboardCopyMode == DataGridClipboardCopyMode.IncludeHeader, "");

        // Die Abweichung sortiert beim ersten Klick aufsteigend, beim zweiten
        // absteigend.
        var deviationColumn = shown.Table.Columns.First(
            c => c.SortMemberPath == nameof(CxMeasureRow.Deviation));
        // The header is located by walking the visual tree for the one bound to the deviation
        // column.
        var header = FindVisual<System.Windows.Controls.Primitives.DataGridColumnHeader>(
            shown.Table,
            h => ReferenceEquals(h.Column, deviationColumn));
        // Clicks go through ButtonBase.OnClick, fetched by reflection; the automation Invoke
        // pattern is only looked up and reported in the detail text.
        var onClick = typeof(System.Windows.Controls.Primitives.ButtonBase)
            .GetMethod("OnClick", System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic);
        var invoke = header == null ? null
            : new System.Windows.Automation.Peers.DataGridColumnHeaderAutomationPeer(header)
                .GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke);
        check("Maßtabelle: Spaltenkopf „Abweichung“ gefunden", header != null,
            "Invoke über die Automatisierung: " + (invoke == null ? "keins" : "da"));
        if (header != null)
        {
            void click() => onClick?.Invoke(header, null);
            bool sorted(bool ascending)
            {
                // Null deviations become negative infinity, so they belong first when ascending
                // and last when descending; the table order must equal a sorted copy of itself.
                var keys = shown.Table.Items.Cast<CxMeasureRow>()
                    .Select(r => r.Deviation ?? double.NegativeInfinity).ToList();
                var expected = ascending
                    ? keys.OrderBy(k => k)
                    : keys.OrderByDescending(k => k);
                return keys.SequenceEqual(expected);
            }
            click();
            await Task.Delay(100);
            // The detail text lists the first six deviations with a sign, and a dash for null.
            check("Klick auf den Spaltenkopf: nach Abweichung aufsteigend",
                deviationColumn.SortDirection == ListSortDirection.Ascending && sorted(true),
                string.Join(" ", shown.Table.Items.Cast<CxMeasureRow>().Take(6)
                    .Select(r => r.Deviation?.ToString("+0.000;-0.000") ?? "–")));
            click();
            await Task.Delay(100);
            check("Zweiter Klick: absteigend",
                deviationColumn.SortDirection == ListSortDirection.Descending && sorted(false),
                string.Join(" ", shown.Table.Items.Cast<CxMeasureRow>().Take(6)
                    .Select(r => r.Deviation?.ToString("+0.000;-0.000") ?? "–")));
            RealWindowShot(shown, stem + "_cx_masstabelle_sortiert.png");
        }

        // Die Suche streicht, was nicht passt; geleert zeigt sie wieder alles.
        var searchRow = CxMeasureRows.First(r => r.Name.Length > 0 || r.Feature.Length > 0);
        // The search word is the first word of the row's name, or of its feature when the name is
        // empty.
        string word = (searchRow.Name.Length > 0 ? searchRow.Name : searchRow.Feature)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        // Typing it in lower case tests case-insensitive matching; Visible counts the rows whose
        // SearchText contains every word, which is what the filtered table must show.
        shown.SearchBox.Text = word.ToLowerInvariant();
        await Task.Delay(100);
        int Visible(string[] words) => CxMeasureRows
            .Count(row => words.All(w => row.SearchText.Contains(w, StringComparison.OrdinalIgnoreCase)));
        check($"Suche „{word.ToLowerInvariant()}“: nur passende Zeilen, Groß/Klein egal",
            shown.Table.Items.Count == Visible([word])
                && shown.Table.Items.Count > 0
                && shown.Table.Items.Cast<CxMeasureRow>().All(row => row.SearchText.Contains(
                    word.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase)),
            $"{shown.Table.Items.Count} Zeilen · {shown.CountText.Text}");
        string word2 = searchRow.Section.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        // Upper case plus the first section word requires both words to match in any case.
        shown.SearchBox.Text = word.ToUpperInvariant() + " " + word2;
        await Task.Delay(100);
        check("Suche mit zwei Wörtern: beide müssen vorkommen",
            shown.Table.Items.Count == Visible([word, word2]) && shown.Table.Items.Count > 0,
            $"„{shown.SearchBox.Text}“: {shown.Table.Items.Count} Zeilen");
        RealWindowShot(shown, stem + "_cx_masstabelle_suche.png");
        // A string expected to match nothing should empty the table, and the count text must begin
        // with the localized "0 of N rows".
        shown.SearchBox.Text = "xqzxqz";
        await Task.Delay(100);
        check("Suche ohne Treffer: leere Tabelle, Zahl sagt es",
            shown.Table.Items.Count == 0
                && shown.CountText.Text.StartsWith(L.F("{0:N0} von {1:N0} Zeilen", 0, CxMeasureRows.Count)),
            shown.CountText.Text);
        shown.SearchBox.Text = "";
        await Task.Delay(100);
        check("Suche geleert: alle Zeilen", shown.Table.Items.Count == CxMeasureRows.Count, "");

        // Ein Doppelklick auf eine Zeile springt zum Maß im Projektbaum; der
        // Baum ist vorher zugeklappt.
        var fallback = CxMeasureRows.FirstOrDefault(r => r.Node.Node.Dimension != null)
            ?? CxMeasureRows[0];
        // Every group is collapsed and the selection cleared, so the later check proves the
        // double-click itself expanded the path and selected the measure.
        foreach (var group in nodes.Where(n => n.HasChildren))
            group.IsExpanded = false;
        SyncCxRows();
        CxSelectedNode = null;
        // Scrolling and a layout pass realize the row container; without them ContainerFromItem
        // can return null.
        shown.Table.ScrollIntoView(fallback);
        shown.Table.UpdateLayout();
        // Der Doppelklick geht auf die erste Zelle der Zeile.
        if (shown.Table.ItemContainerGenerator.ContainerFromItem(fallback) is DataGridRow row
            && FindVisual<TextBlock>(row, _ => true) is { } cellText)
        {
            // Two presses with click counts 1 and 2 reproduce a double-click on the row's first
            // text cell.
            PressForTest(cellText, 1);
            PressForTest(cellText, 2);
            await Task.Delay(200);
            // The jump passes only if the window recorded the row, the tree selected its node,
            // that node is visible in CxRows and the CX panel is active.
            check("Doppelklick auf eine Zeile: Maß im Projektbaum gewählt und zu sehen",
                ReferenceEquals(shown.LastShown, fallback)
                    && ReferenceEquals(CxSelectedNode, fallback.Node)
                    && CxRows.Contains(fallback.Node)
                    && ActivePanel == "Cx",
                $"{fallback.Feature} · {fallback.Name}");
        }
        else
            check("Doppelklick auf eine Zeile: Zeile in der Tabelle gefunden", false, "");

        if (window != null)
            RealWindowShot(window, stem + "_cx_masstabelle_sprung.png");
        // Refilling the search sets up the first close command to clear it rather than close.
        shown.SearchBox.Text = word;
        CxMeasureCloseCommand.Execute(null);
        await Task.Delay(100);
        check("Esc leert die Suche, das Fenster bleibt",
            CxMeasureSearch.Length == 0 && shown.IsVisible
                && shown.Table.Items.Count == CxMeasureRows.Count, "");
        // With the search now empty, the same command closes the window and clears the stored
        // reference.
        CxMeasureCloseCommand.Execute(null);
        await Task.Delay(300);
        check("Zweites Esc schließt das Fenster",
            !shown.IsVisible && _cxMeasureWindow == null, "");
        return "";
    }
}
