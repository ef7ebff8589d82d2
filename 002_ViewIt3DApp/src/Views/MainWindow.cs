/*
 * Self-test routines and input handlers for the main window. The tests find check boxes in the
 * visual tree, fake strokes and clicks on them through DragToggle.StrokeForTest, and call
 * view-model members directly. Each test writes its results as text lines that end in "richtig" or
 * "FALSCH" and returns that report. Check states are written as strings of '0' and '1', one digit
 * per box. After most steps the tests restore visibility, check marks, marks or objects, so later
 * steps start from a known state. The remaining handlers forward wheel events, route part-row
 * clicks and right-clicks, and cap the header height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ViewIt3D.App.ViewModels;

namespace ViewIt3D.App.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Die Hakenliste der Geometrie: Überstreichen der Haken, Haken am
        /// Knoten, Zeilenwahl.
        /// </summary>
        internal string GeometryListForTest()
        {
            var text = new StringBuilder();
            // Bringing the list into view and forcing layout first means its item containers exist
            // and have real sizes, which Collect and Center depend on.
            GeometryList.BringIntoView();
            UpdateLayout();
            var boxes = new List<CheckBox>();
            // A depth-first walk adds boxes in visual-tree order, and every CheckState string
            // follows that order, group boxes included.
            Collect(GeometryList);
            var items = boxes.Where(b => b.DataContext is GeometryItem).ToList();
            var groups = boxes.Where(b => b.DataContext is GeometryKindGroup).ToList();
            text.AppendLine($"Liste: {groups.Count} Knoten, {items.Count} Formen mit Haken");

            if (items.Count >= 2)
            {
                string before = CheckState();
                DragToggle.StrokeForTest(items[0], [Center(items[items.Count - 1])]);
                string after = CheckState();
                // The verdict needs every collected box, group nodes included, to read unchecked
                // after one stroke from the first item box to the last.
                text.AppendLine($"Überstreichen aller Formen: {before} → {after}, {(after.All(c => c == '0') ? "richtig" : "FALSCH")}");
                // This stroke starts at the last box, sweeps to the first and comes back, so every
                // box is crossed twice; all '1' afterwards means each box toggled once per stroke,
                // for example "0000" to "1111".
                DragToggle.StrokeForTest(items[items.Count - 1],
                    [Center(items[0]), Center(items[items.Count - 1])]);
                text.AppendLine($"Zurück und wieder hin im selben Zug: {CheckState()}, {(CheckState().All(c => c == '1') ? "jeder nur einmal, richtig" : "FALSCH")}");
            }

            if (groups.Count >= 1)
            {
                var kind = (GeometryKindGroup)groups[0].DataContext;
                // An empty path acts as a plain click; the check expects only this kind's members
                // hidden and every other item still visible.
                DragToggle.StrokeForTest(groups[0], []);
                text.AppendLine($"Haken am Knoten {kind.Name}: {CheckState()}, " +
                    $"{(kind.Members.All(m => !m.Visible) && _viewModel.GeometryItems.Except(kind.Members).All(m => m.Visible) ? "nur diese Art aus, richtig" : "FALSCH")}");
                if (groups.Count >= 2)
                {
                    // Dragging from the first node across to the last is expected to show the
                    // first kind's members again and hide every other item.
                    DragToggle.StrokeForTest(groups[0], [Center(groups[groups.Count - 1])]);
                    text.AppendLine($"Über alle Knoten gezogen: {CheckState()}, {(kind.Members.All(m => m.Visible) && _viewModel.GeometryItems.Except(kind.Members).All(m => !m.Visible) ? "richtig" : "FALSCH")}");
                }
                // Makes every item visible again so the row-selection step and the window are not
                // left with items hidden.
                foreach (GeometryItem item in _viewModel.GeometryItems) item.Visible = true;
            }

            // Zeile wählen: die erste, dann die letzte dazu.
            var rows = _viewModel.GeometryRows.OfType<GeometryItem>().ToList();
            // GeometryRows mixes kind groups and items, so only GeometryItem rows are candidates,
            // and two are needed for a first and a last.
            if (rows.Count >= 2)
            {
                GeometryList.SelectedItem = rows[0];
                text.AppendLine($"Zeile {rows[0].Name} gewählt: gewählt {string.Join(" ", _viewModel.GeometryItems.Where(i => i.Picked).Select(i => i.Name))}");
                // Adding to SelectedItems extends the selection; the report then shows which items
                // have Picked set and the relation title for the pair.
                GeometryList.SelectedItems.Add(rows[rows.Count - 1]);
                text.AppendLine($"Dazu {rows[rows.Count - 1].Name}: gewählt {string.Join(" ", _viewModel.GeometryItems.Where(i => i.Picked).Select(i => i.Name))}, {_viewModel.GeometryRelationTitle}");
            }
            return text.ToString();

            void Collect(DependencyObject parent)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                    if (child is CheckBox box) boxes.Add(box);
                    Collect(child);
                }
            }

            // Gives the box centre in window coordinates, the space the stroke path points use.
            Point Center(CheckBox box) =>
                box.TranslatePoint(new Point(box.ActualWidth / 2, box.ActualHeight / 2), this);

            // For example, boxes that are checked, unchecked, checked give "101"; an indeterminate
            // (null) box counts as '0'.
            string CheckState() =>
                string.Concat(boxes.Select(b => b.IsChecked == true ? '1' : '0'));
        }

        internal async Task<string> DragToggleForTestAsync()
        {
            var text = new StringBuilder();
            // Expands every object and opens the part list, then waits 800 ms so bindings and
            // layout can create the containers before the whole window is searched.
            foreach (var obj in _viewModel.Objects) obj.IsExpanded = true;
            _viewModel.ActivePanel = "PartList";
            await Task.Delay(800);
            UpdateLayout();
            var boxes = new List<CheckBox>();
            Collect(this);
            // Boxes are grouped by the type name of their DataContext ("?" when it is null), so
            // each group is treated as one column of boxes of the same kind.
            var groups = boxes.GroupBy(b => b.DataContext?.GetType().Name ?? "?");
            foreach (var group in groups)
            {
                // Only boxes that are visible and pass FullyShown are used, ordered top to bottom
                // by their Y position in the window.
                var column = group.Where(b => b.IsVisible && FullyShown(b))
                    .OrderBy(b => b.TranslatePoint(new Point(0, 0), this).Y).ToList();
                string CheckState() =>
                    string.Concat(column.Select(b => b.IsChecked == true ? '1' : '0'));
                // Later steps use column[2], so columns with fewer than three boxes are reported
                // and skipped.
                if (column.Count < 3) { text.AppendLine($"{group.Key}: nur {column.Count} sichtbar, übersprungen"); continue; }
                // Unchecks every second box from index 1, giving an alternating pattern; five
                // checked boxes become "10101".
                for (int i = 1; i < column.Count; i += 2) column[i].IsChecked = false;
                await Task.Delay(100);
                string before = CheckState();
                var end = column[column.Count - 1].TranslatePoint(
                    new Point(column[column.Count - 1].ActualWidth / 2, column[column.Count - 1].ActualHeight / 2), this);
                DragToggle.StrokeForTest(column[0], [end]);
                await Task.Delay(150);
                string full = CheckState();
                // A stroke from the first box to the last should flip each box once, so "10101" is
                // expected to become "01010".
                string expected = new string(before.Select(c => c == '1' ? '0' : '1').ToArray());
                text.AppendLine($"{group.Key}, {column.Count} Haken: {before} → {full}, " +
                    $"{(full == expected ? "richtig" : "FALSCH, erwartet " + expected)}");
                // Hin und wieder zurück im selben Zug: jeder genau einmal.
                var start = column[0].TranslatePoint(
                    new Point(column[0].ActualWidth / 2, column[0].ActualHeight / 2), this);
                // The path runs to the end, back to the start, and to the end again; each box
                // should still flip only once, which brings the state back to before.
                DragToggle.StrokeForTest(column[0], [end, start, end]);
                await Task.Delay(150);
                text.AppendLine($"Hin und her im selben Zug: {(CheckState() == before ? "jeder einmal, wieder wie vorher" : "FALSCH " + CheckState())}");
                // Every box is checked again so the click tests start from all '1'.
                foreach (var b in column) b.IsChecked = true;
                await Task.Delay(50);

                // Klick, Shift+Klick und Strg+Klick.
                DragToggle.StrokeForTest(column[0], []);
                // After a click on the first box and a Shift+click on the last, the verdict
                // expects every box unchecked.
                DragToggle.StrokeForTest(column[column.Count - 1], [], ModifierKeys.Shift);
                await Task.Delay(100);
                text.AppendLine($"Shift+Klick letzter: {CheckState()}, {(CheckState().All(c => c == '0') ? "richtig" : "FALSCH")}");
                // A Ctrl+click on the second box is then expected to check every box again.
                DragToggle.StrokeForTest(column[1], [], ModifierKeys.Control);
                await Task.Delay(100);
                text.AppendLine($"Strg+Klick: {CheckState()}, {(CheckState().All(c => c == '1') ? "richtig" : "FALSCH")}");

                // Die erste und die dritte markieren, den Haken der dritten
                // klicken: beide markierten schalten um, die mittlere bleibt.
                object[] marked = { column[0].DataContext, column[2].DataContext };
                // Part rows are marked through the view model; for other columns the two items are
                // selected in the ListBox that owns the first box's container.
                if (column[0].DataContext is PartAnalysisRow a && column[2].DataContext is PartAnalysisRow c)
                {
                    _viewModel.ClearMarks();
                    _viewModel.MarkParts(new[] { a, c });
                }
                else
                {
                    var list = (ItemsControl.ItemsControlFromItemContainer(FindItem(column[0])!) as ListBox)!;
                    list.SelectedItems.Clear();
                    foreach (object item in marked) list.SelectedItems.Add(item);
                }
                await Task.Delay(100);
                // Clicking the third box while the first and third are marked should flip both
                // marked boxes from '1' to '0' and leave the middle one at '1'.
                DragToggle.StrokeForTest(column[2], []);
                await Task.Delay(100);
                string afterInMarked = CheckState();
                text.AppendLine($"Zwei gewählt, Haken der einen: {afterInMarked}, " +
                    $"{(afterInMarked[0] == '0' && afterInMarked[1] == '1' && afterInMarked[2] == '0' ? "richtig" : "FALSCH")}");
                // Clears marks and checks all boxes so the next column starts from the same state.
                _viewModel.ClearMarks();
                foreach (var b in column) b.IsChecked = true;
            }

            // Teileliste: der Shift-Bereich markiert vier Zeilen.
            var parts = PartListGrid.Items.OfType<PartAnalysisRow>().ToList();
            if (parts.Count >= 4)
            {
                _viewModel.ClearMarks();
                HandlePartRowClick(parts[0], 1, ModifierKeys.None);
                // A plain click on row 0 and then a Shift+click on row 3 should mark rows 0 to 3
                // inclusive, which is four rows.
                HandlePartRowClick(parts[3], 1, ModifierKeys.Shift);
                text.AppendLine($"Teileliste, Shift-Bereich: {parts.Count(r => r.IsMarked)} markiert (erwartet 4)");
                _viewModel.ClearMarks();
            }

            // Szene: zwei gewählt, Entf, dann Strg+Z.
            if (_viewModel.Objects.Count >= 3)
            {
                int all = _viewModel.Objects.Count;
                SceneList.SelectedItems.Clear();
                SceneList.SelectedItems.Add(_viewModel.Objects[0]);
                SceneList.SelectedItems.Add(_viewModel.Objects[1]);
                await Task.Delay(100);
                // Delete and Ctrl+Z go through HandleKey like real key presses; with five objects
                // the report should read 3 of 5 and then 5 of 5.
                _viewModel.HandleKey(Key.Delete, ModifierKeys.None);
                text.AppendLine($"Zwei gewählt, Entf: {_viewModel.Objects.Count} von {all} übrig");
                _viewModel.HandleKey(Key.Z, ModifierKeys.Control);
                text.AppendLine($"Strg+Z: {_viewModel.Objects.Count} von {all}");
            }
            return text.ToString();

            void Collect(DependencyObject parent)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                    if (child is CheckBox box) boxes.Add(box);
                    Collect(child);
                }
            }
        }

        /// <summary>
        /// Null when no space mouse is attached.
        /// </summary>
        internal Rendering.Viewport3D? SpaceMouseTarget => _spaceMouse?.Target;

        private void PlanningGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The grid never handles the wheel itself; a new MouseWheelEvent is raised on its
            // parent so the surrounding container scrolls instead. The parent must be a UIElement
            // or the cast throws.
            e.Handled = true;
            var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender
            };
            ((UIElement)((FrameworkElement)sender).Parent).RaiseEvent(forwarded);
        }

        private void PartList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on controls inside a row keep their normal behaviour, and clicks outside any
            // part row are ignored.
            if (e.OriginalSource is not DependencyObject source || IsInsideControl(source)) return;
            if (FindRow(source)?.Item is not PartAnalysisRow row) return;
            // The event is marked handled only when HandlePartRowClick reports that it took the
            // click.
            if (HandlePartRowClick(row, e.ClickCount, null)) e.Handled = true;
        }

        #region Suche in der Baugruppenliste

        /// <summary>
        /// Die Suche in der Teileliste: Treffer, Trefferanzeige, Pfeil zum
        /// nächsten Treffer, Markieren, Entfernen und Rückgängig.
        /// </summary>
        internal async Task<string> PartSearchForTestAsync(string stem)
        {
            MainViewModel vm = _viewModel;
            StringBuilder text = new StringBuilder();
            int failures = 0;
            vm.ActivePanel = "PartList";
            SceneObjectViewModel? owner = vm.PartListOwner;
            // Without a part list owner there is nothing to search, so the test ends at once.
            if (owner == null) return "Keine Baugruppe";
            await Task.Delay(400);
            // These row objects are read once, before any filter, so later IsMarked counts cover
            // every row and not just the visible hits.
            List<PartAnalysisRow> rows = PartListGrid.Items.OfType<PartAnalysisRow>().ToList();
            int all = owner.AnalysisRows.Count;

            // Breit, dann klein machen.
            RealWindowShot(stem + "_breit.png");
            double wide = vm.RightPanelWidth;
            vm.ResizeRightPanel(wide, WorkArea.ActualWidth);
            await Task.Delay(300);
            RealWindowShot(stem + "_schmal.png");
            // Screenshots are taken before and after the resize, and both widths are reported
            // rounded to whole numbers.
            text.AppendLine($"Panel breit {wide:0}, schmal {vm.RightPanelWidth:0}");
            vm.ResizeRightPanel(vm.RightPanelWidth - wide, WorkArea.ActualWidth);
            await Task.Delay(300);

            // Das Wort, das in den meisten Benennungen steht, aber nicht in allen.
            string word = owner.AnalysisRows
                .SelectMany(r => r.Name.Split('_', '-', ' '))
                .Where(w => w.Length >= 3)
                .GroupBy(w => w, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => g.Key)
                .Select(w => (Word: w, Hits: owner.AnalysisRows.Count(r =>
                    r.Name.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0)))
                .Where(x => x.Hits >= 2 && x.Hits < all)
                .OrderByDescending(x => x.Hits)
                .Select(x => x.Word)
                .FirstOrDefault() ?? "";
            int expected = owner.AnalysisRows.Count(r =>
                r.Name.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0);
            // Searching in lower case checks that matching ignores case.
            await Search(word.ToLowerInvariant());
            void Check(string scenario, bool ok, string evidence)
            {
                if (!ok) failures++;
                text.AppendLine($"[{(ok ? "  OK  " : "FEHLER")}] {scenario} — {evidence}");
            }
            Check($"Suche „{word.ToLowerInvariant()}“ (klein geschrieben): Tabelle zeigt genau die Treffer",
                VisibleRows().Count == expected && VisibleRows().All(r =>
                    r.Name.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0),
                $"{VisibleRows().Count} Zeilen, erwartet {expected}");
            // The expected display is "hits von total", with thousands separators from the current
            // culture.
            Check($"Treffer-Anzeige", owner.SearchHitsText == $"{expected:N0} von {all:N0}", owner.SearchHitsText);
            RealWindowShot(stem + "_suche.png");

            // Zwei Wörter.
            string first = VisibleRows()[0].Name;
            // The second term is the last two characters of the first hit's name, so at least that
            // row should match both terms.
            string second = first.Length >= 2 ? first.Substring(first.Length - 2) : first;
            await Search((word + " " + second).ToLowerInvariant());
            int expectedTwo = owner.AnalysisRows.Count(r =>
                r.Name.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0
                && r.Name.IndexOf(second, StringComparison.CurrentCultureIgnoreCase) >= 0);
            Check($"Zwei Wörter klein geschrieben „{(word + " " + second).ToLowerInvariant()}“",
                VisibleRows().Count == expectedTwo && expectedTwo >= 1,
                $"{VisibleRows().Count} Zeilen, erwartet {expectedTwo}");

            // Die Auswahl und das Markieren der Treffer.
            await Search(word);
            vm.SelectedPartRow = VisibleRows()[0];
            // Moving one row down should land on the second hit; the search word was chosen with
            // at least two hits, so that row exists.
            vm.SelectNeighbourPart(1);
            Check("Pfeil runter springt zum nächsten Treffer",
                ReferenceEquals(vm.SelectedPartRow, VisibleRows()[1]), vm.SelectedPartRow?.Name ?? "nichts");
            vm.ClearMarks();
            vm.MarkSearchHitsCommand.Execute(null);
            Check("Treffer markieren markiert alle Treffer",
                VisibleRows().All(r => r.IsMarked)
                && rows.Count(r => r.IsMarked) == expected,
                $"{rows.Count(r => r.IsMarked)} markiert");

            // Entfernen: die Treffer weg, der Filter gilt weiter.
            vm.RemoveMarkedPartsCommand.Execute(null);
            await Task.Delay(250);
            // After removal the filter should still apply: no rows visible and a display of "0
            // von" the smaller total.
            Check("Entfernen: Treffer weg, Suche gilt weiter",
                owner.AnalysisRows.Count == all - expected && VisibleRows().Count == 0
                    && owner.SearchHitsText == $"0 von {all - expected:N0}",
                $"{owner.AnalysisRows.Count} Zeilen, Anzeige {owner.SearchHitsText}");
            vm.HandleKey(Key.Z, ModifierKeys.Control);
            await Task.Delay(250);
            // Undo should bring back the removed rows, and they should match the active filter
            // again.
            Check("Strg+Z: Treffer wieder da und gefiltert",
                owner.AnalysisRows.Count == all && VisibleRows().Count == expected, $"{VisibleRows().Count} Zeilen");
            vm.ClearMarks();

            // Das Räumen: ohne Suche alle Zeilen, die Anzeige weg.
            await Search("");
            Check("Suche leer: alle Zeilen, keine Anzeige",
                VisibleRows().Count == all && owner.SearchHitsText == "", $"{VisibleRows().Count} Zeilen");
            RealWindowShot(stem + "_ende.png");

            // The summary line goes first so the overall result is read before the details.
            text.Insert(0, failures == 0 ? "Alles bestanden\n" : $"{failures} Fehler\n");
            return text.ToString();

            // Items reflect the active search filter, so this returns only the rows currently
            // shown.
            List<PartAnalysisRow> VisibleRows() =>
                PartListGrid.Items.OfType<PartAnalysisRow>().ToList();

            // Typed into the search box, as the user does.
            Task Search(string query) => SetPartSearchAsync(query);
        }

        private void PartListPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The header gets 60 percent of the panel height but never less than 160; a 200-high
            // panel gives 160, a 500-high panel gives 300.
            PartListHeader.MaxHeight = Math.Max(160, PartListPanel.ActualHeight * 0.6);
        }

        #endregion

        #region Rechtsklick

        private void PartList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-clicks on controls inside a row are left alone.
            if (e.OriginalSource is not DependencyObject source || IsInsideControl(source)) return;
            if (FindRow(source)?.Item is PartAnalysisRow row)
            {
                // Prepares the context menu for the clicked row and stores that row in
                // _lastPartRow; the event is not marked handled, so normal right-click processing
                // continues.
                _viewModel.PreparePartContextMenu(row);
                _lastPartRow = row;
            }
        }

        #endregion
    }
}
