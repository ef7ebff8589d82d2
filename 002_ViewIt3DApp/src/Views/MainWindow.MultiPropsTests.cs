/*
 * Runs self-tests against the live main window and returns each test's findings as a text report,
 * one line per check. The multi-selection test drives the scene list and its row context menus
 * through UI automation peers and routed mouse events. It checks that colour and transparency
 * reach exactly the selected objects, then puts the colours and transparency back. The load-cancel
 * test polls the view model while a file loads and then presses the status-bar cancel button. The
 * toolbar test measures the toolbar stages through a ToolbarCheck helper and captures help
 * addresses instead of opening them. All tests touch WPF elements and await on the window's
 * thread, so they must be called from the window's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ViewIt3D.App.ViewModels;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;
using Key = System.Windows.Input.Key;

namespace ViewIt3D.App.Views;

public partial class MainWindow
{
    /// <summary>Die Kontrolle der Mehrfachauswahl am laufenden Fenster (Testlauf): zwei Zeilen
    /// markiert, Farbe und Transparenz aus dem Farbfenster wirken auf beide gewählten und auf
    /// keine andere; ein einzeln markiertes Objekt bekommt nur seine eigene Einstellung; danach
    /// die Menüs der Gruppe und der Datei, und am Ende sieht die Szene aus wie zu Beginn.</summary>
    internal async Task<string> MultiPropsForTestAsync(string stem)
    {
        StringBuilder? text = new();
        MainViewModel? vm = _viewModel;
        int fails = 0;
        List<SceneObjectViewModel>? all = vm.Objects.ToList();
        // Takes the first three objects that can be transparent and do not belong to a project
        // file. o[0] and o[2] become the selected pair, and o[1] stays unselected as the control
        // row and as the extra object for the row menus.
        List<SceneObjectViewModel>? o = all.Where(s => s.CanBeTransparent && s.ScanFile == null)
            .Take(3).ToList();
        if (o.Count < 3)
        {
            return "Mehrfachauswahl: braucht mindestens 3 einzelne Objekte mit Flächen (STL, STEP)";
        }

        // Activating and waiting lets the window take focus and settle its layout before synthetic
        // input arrives.
        Activate();
        await Task.Delay(150);

        // Transparency is cleared before the colours are recorded, so every check starts from
        // opaque objects. `before` is indexed by each object's position in `all`.
        foreach (SceneObjectViewModel add in all)
        {
            add.Transparent = false;
        }
        List<PaletteColor> before = all.Select(s => s.Color).ToList();

        // `others` is everything except the selected pair, o[1] included. It is the set that
        // CellColorsMatch and the transparency check require to stay unchanged.
        List<SceneObjectViewModel> others = all.Except(new[] { o[0], o[2] }).ToList();
        await SelectCells(o[0], o[2]);
        Check("Zwei Zeilen gewählt", vm.SelectedObjects.Count == 2, CellSelects());
        // The colour window is opened from o[2], one of the two selected rows, so its settings are
        // expected to act on both.
        FrameworkElement? colors = await OpenColorWindow(o[2]);
        Check("Menüeintrag „Farbe …“ öffnet das Farbfenster der Zeile, Auswahl bleibt",
            colors != null && vm.SelectedObjects.Count == 2, CellSelects());
        if (colors == null)
        {
            // Early exit: the report gets the error line at the top instead of a summary, and the
            // remaining checks are skipped.
            return text.Insert(0, "FEHLER: Farbfenster nicht zu öffnen\n").ToString();
        }
        RealWindowShot(stem + "_mehrfach_farbfenster.png");

        // Ein Mausklick ins Farbfenster darf die Auswahl im Baum nicht ändern
        CheckBox? box = SeparateBox(colors);
        if (box != null)
        {
            // Only raw mouse down and up routed events are raised on the check box, not a Click,
            // so the test sees whether a press in the popup reaches the tree's selection.
            // Transparency is reset afterwards in case the press toggled it.
            box.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount,
                MouseButton.Left) { RoutedEvent = Mouse.MouseDownEvent });
            box.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount,
                MouseButton.Left) { RoutedEvent = Mouse.MouseUpEvent });
            await Task.Delay(80);
            Check("Mausklick im Farbfenster: Auswahl im Baum bleibt", vm.SelectedObjects.Count == 2,
                CellSelects());
            foreach (SceneObjectViewModel g in all)
            {
                g.Transparent = false;
            }
        }
        // The chosen colour is the first entry of o[2]'s palette that no object had at the start,
        // so the change is visible. First throws InvalidOperationException if every palette colour
        // is already in use.
        PaletteColor picked = o[2].Palette.First(c => !before.Contains(c));

        // Farbtabelle im Farbfenster
        Button? colorButton = All<Button>(colors).FirstOrDefault(
            b => b.Content is Grid g && g.Children.OfType<Border>().Any(p => p.Background == picked.Brush));
        Check("Farbtabelle im Farbfenster", colorButton != null, "");
        if (colorButton != null)
        {
            ((IInvokeProvider)new ButtonAutomationPeer(colorButton)
                .GetPattern(PatternInterface.Invoke)).Invoke();
            await Task.Delay(200);
            Check("Farbe aus der Farbtabelle: beide gewählten in der Farbe, die anderen nicht",
                o[0].Color == picked && o[2].Color == picked && CellColorsMatch(),
                o[0].Color.Key + ", " + o[2].Color.Key);
        }

        // Der Schalter „Transparent“ im Farbfenster
        colors = await OpenColorWindow(o[2]);
        if (colors != null && (box = SeparateBox(colors)) != null)
        {
            Toggle(box);
            await Task.Delay(150);
            Check("Haken „Transparent“ im Farbfenster: beide gewählten durchsichtig, " +
                "die anderen nicht",
                o[0].Transparent && o[2].Transparent && others.All(s => !s.Transparent),
                "durchsichtig: " + Names(all.Where(s => s.Transparent)));
            // The first Slider found in the window is taken as the transparency control.
            Slider? slider = All<Slider>(colors).FirstOrDefault();
            Check("Transparenzregler im Farbfenster", slider != null, "");
            if (slider != null)
            {
                ((IRangeValueProvider)new SliderAutomationPeer(slider)
                    .GetPattern(PatternInterface.RangeValue)).SetValue(40);
                await Task.Delay(150);
                Check("Transparenzregler auf 40 %: beide gewählten 40 %",
                    o[0].TransparencyPercent == 40 && o[2].TransparencyPercent == 40,
                    $"{o[0].TransparencyPercent} %, {o[2].TransparencyPercent} %");
                Check("Regler und Haken der anderen Zeile zeigen dasselbe",
                    box.IsChecked == true && slider.Value == 40, "");
            }
            // A longer pause comes before the screenshot so the rendered scene already shows the
            // transparency.
            await Task.Delay(300);
            RealWindowShot(stem + "_mehrfach_transparent.png");
            Toggle(box);
            await Task.Delay(150);
            Check("Haken wieder aus: beide deckend", !o[0].Transparent && !o[2].Transparent,
                "durchsichtig: " + Names(all.Where(s => s.Transparent)));
        }
        else
        {
            Check("Haken „Transparent“ im Farbfenster zu finden", false, "");
        }
        await PickEndFloat(o[2]);

        // Ein nicht gewähltes Objekt allein markiert: nur dieses wird durchsichtig
        await SelectCells(o[1]);
        colors = await OpenColorWindow(o[2]);
        CheckBox? single;
        if (colors != null && (single = SeparateBox(colors)) != null)
        {
            Toggle(single);
            await Task.Delay(150);
            Check("Farbfenster einer nicht gewählten Zeile: nur dieses Objekt durchsichtig",
                o[2].Transparent && all.Count(s => s.Transparent) == 1,
                "durchsichtig: " + Names(all.Where(s => s.Transparent)));
            Toggle(single);
            await Task.Delay(100);
        }
        await PickEndFloat(o[2]);

        // Farben zurück, dann die Gruppe aus den zwei gewählten Objekten
        o[0].Color = before[all.IndexOf(o[0])];
        o[2].Color = before[all.IndexOf(o[2])];
        await SelectCells(o[0], o[2]);
        vm.NewGroupCommand.Execute(null);
        await Task.Delay(200);
        // The last group in SceneGroups is taken as the one just created from the selected pair.
        SceneGroupViewModel? group = vm.SceneGroups.LastOrDefault();
        if (group != null)
        {
            group.IsRenaming = false;
            // The members are spread into a new list before the group is dissolved. o[1] is passed
            // as the extra object outside the group.
            await CheckRowMenu("Gruppe", group, [.. group.Members], o[1]);
            vm.DissolveGroupCommand.Execute(group);
            await Task.Delay(150);
        }
        else
        {
            Check("Gruppe aus zwei Objekten angelegt", false, "");
        }

        // Die Zeile einer Projektdatei
        ScanFileViewModel? file = vm.SceneScanFiles.FirstOrDefault(f => f.Members.Count > 0);
        if (file != null)
        {
            await CheckRowMenu("Datei", file, [.. file.Members], o[1]);
        }
        else
        {
            text.AppendLine("         Dateizeile nicht geprüft: kein Projekt (CXProj, XRL, CSF) geladen");
        }

        // A positional comparison with `before`; it holds only if every step above restored what
        // it changed.
        Check("Am Ende: Farben und Transparenz wie zu Beginn",
            all.Select(s => s.Color).SequenceEqual(before) && all.All(s => !s.Transparent), "");
        // The summary goes to the top only after all checks, so the failure count is final.
        text.Insert(0, fails == 0 ? "ALLES RICHTIG\n" : $"{fails} FEHLER\n");
        return text.ToString();

        // Captures `text` and `fails`. The detail follows " | " only when it is not empty; for
        // example, Check("X", false, "") adds "FEHLER   X" and raises fails by one.
        void Check(string what, bool ok, string detail)
        {
            if (!ok) fails++;
            text.AppendLine((ok ? "RICHTIG  " : "FEHLER   ") + what + (detail.Length > 0 ? " | " + detail : ""));
        }

        // Rows of the scene tree chosen the way a user does, with the list's selection.
        async Task SelectCells(params object[] rows)
        {
            // Clearing first makes the given rows replace the old selection. The 80 ms pause comes
            // before the checks read vm.SelectedObjects.
            SceneList.SelectedItems.Clear();
            foreach (object row in rows) SceneList.SelectedItems.Add(row);
            await Task.Delay(80);
        }

        string CellSelects() => "gewählt: " + Names(vm.SelectedObjects);

        string Names(IEnumerable<SceneObjectViewModel> objects) => string.Join(", ", objects.Select(s => s.Name));

        // Only the objects outside the selection must still have their starting colour.
        bool CellColorsMatch() => others.All(s => s.Color == before[all.IndexOf(s)]);

        async Task<ContextMenu> OpenRowMenu(object row)
        {
            // The row must already have a generated ListBoxItem. For an item without a container
            // the cast yields null and the next line throws NullReferenceException.
            // PlacementTarget is set because the menu is opened from code rather than by a
            // right-click.
            var item = (ListBoxItem)SceneList.ItemContainerGenerator.ContainerFromItem(row);
            ContextMenu menu = item.ContextMenu!;
            menu.PlacementTarget = item;
            menu.IsOpen = true;
            await Task.Delay(200);
            return menu;
        }

        async Task ClickRowMenu(object row, string header)
        {
            ContextMenu menu = await OpenRowMenu(row);
            // If no entry has that header, nothing is clicked and no error is reported; the menu
            // is closed either way.
            if (ItemOrNull(menu, header) is { } entry) Click(entry);
            menu.IsOpen = false;
            await Task.Delay(150);
        }

        // The row's entry „Farbe …“ opens its colour window; answers the window's content.
        async Task<FrameworkElement?> OpenColorWindow(SceneObjectViewModel row)
        {
            await ClickRowMenu(row, L.T("Farbe …"));
            var item = (ListBoxItem)SceneList.ItemContainerGenerator.ContainerFromItem(row);
            // Returns the child of the first Popup inside the row's container, or null when the
            // row reports its colour picker closed.
            return row.ColorPickerOpen ? All<Popup>(item).FirstOrDefault()?.Child as FrameworkElement : null;
        }

        // Picks a colour in the submenu „Farbe“ of a group or file row.
        async Task<bool> PickRowColor(object row, PaletteColor color)
        {
            ContextMenu menu = await OpenRowMenu(row);
            MenuItem? colorItem = ItemOrNull(menu, L.T("Farbe"));
            bool found = false;
            if (colorItem != null)
            {
                // The submenu is opened and given time first, because ContainerFromIndex only
                // returns containers after they have been generated.
                colorItem.IsSubmenuOpen = true;
                await Task.Delay(200);
                // Items that are not RowColorEntry are skipped, and the loop stops at the first
                // entry with the wanted colour.
                for (int i = 0; i < colorItem.Items.Count && !found; i++)
                {
                    if (colorItem.Items[i] is RowColorEntry { } entry && entry.Color == color
                        && colorItem.ItemContainerGenerator.ContainerFromIndex(i) is MenuItem pick)
                    {
                        Click(pick);
                        found = true;
                    }
                }
            }
            menu.IsOpen = false;
            await Task.Delay(150);
            return found;
        }

        // The menu of a group or file row: colour, transparency and details act on every object
        // below it (and on the other chosen rows), on nothing else.
        async Task CheckRowMenu(string kind, object row, IReadOnlyList<SceneObjectViewModel> members, SceneObjectViewModel extra)
        {
            // `rest` holds every object outside the row, which must stay untouched by all of the
            // row's entries.
            List<SceneObjectViewModel> rest = all.Except(members).ToList();
            // Transparency and expansion are reset so RestUnchanged compares against a known state
            // together with the recorded colours.
            foreach (SceneObjectViewModel s in all)
            {
                s.Transparent = false;
                s.IsExpanded = false;
            }
            List<PaletteColor> start = all.Select(s => s.Color).ToList();

            bool RestUnchanged() =>
                rest.All(s => s.Color == start[all.IndexOf(s)] && !s.Transparent && !s.IsExpanded);

            await SelectCells(row);
            ContextMenu menu = await OpenRowMenu(row);
            MenuItem? colorItem = ItemOrNull(menu, L.T("Farbe"));
            // The detail lists the headers found, with "?" for any header that is not a string.
            Check(kind + ": Menü der Zeile hat „Farbe“, „Transparent“ und „Details“",
                colorItem != null && ItemOrNull(menu, L.T("Transparent")) != null && ItemOrNull(menu, L.T("Details")) != null,
                string.Join(", ", menu.Items.OfType<MenuItem>().Select(i => i.Header as string ?? "?")));
            menu.IsOpen = false;
            await Task.Delay(100);
            if (colorItem == null)
            {
                // Without a colour entry the remaining checks are skipped; nothing besides the
                // reset above has been changed.
                return;
            }

            // The colour comes from ObjectPalette and is unused by any object at the start, so a
            // change is detectable.
            PaletteColor color = ObjectPalette.Colors.First(c => !start.Contains(c));
            bool picked = await PickRowColor(row, color);
            Check($"{kind}: Farbe im Untermenü gewählt: alle {members.Count} Objekte darunter in der Farbe, die anderen nicht",
                picked && members.All(s => s.Color == color) && RestUnchanged(),
                string.Join(", ", members.Select(s => s.Color.Key)));
            if (kind == "Datei")
            {
                RealWindowShot(stem + "_mehrfach_datei.png");
            }

            // Only members with faces are expected to become transparent; the check fails if the
            // row has none.
            List<SceneObjectViewModel> withFaces = members.Where(s => s.CanBeTransparent).ToList();
            await ClickRowMenu(row, L.T("Transparent"));
            Check(kind + ": „Transparent“: alle Objekte mit Flächen darunter durchsichtig, die anderen nicht",
                withFaces.Count > 0 && withFaces.All(s => s.Transparent) && RestUnchanged(),
                "durchsichtig: " + Names(all.Where(s => s.Transparent)));

            // The menu is reopened just to read the check mark. It is closed without a pause
            // because ClickRowMenu reopens it at once.
            ContextMenu secondMenu = await OpenRowMenu(row);
            MenuItem? transparentItem = ItemOrNull(secondMenu, L.T("Transparent"));
            Check(kind + ": Eintrag „Transparent“ zeigt den Haken", transparentItem != null && transparentItem.IsChecked, "");
            secondMenu.IsOpen = false;

            await ClickRowMenu(row, L.T("Transparent"));
            Check(kind + ": „Transparent“ noch einmal: alle wieder deckend", members.All(s => !s.Transparent), "");

            await ClickRowMenu(row, L.T("Details"));
            // The row must implement ISceneContainer and be expanded itself, or the check fails.
            Check(kind + ": „Details“ klappt die Zeile und alle Objekte darunter auf",
                row is ISceneContainer container && container.IsExpanded && members.All(s => s.IsExpanded) && RestUnchanged(),
                "");

            await ClickRowMenu(row, L.T("Details"));
            Check(kind + ": „Details“ noch einmal: Objekte wieder zu", members.All(s => !s.IsExpanded), "");

            if (extra != null)
            {
                // With the row and the extra object both selected, a second colour is used that
                // differs from the first and from every starting colour. Objects outside the row
                // other than the extra one must keep their start colour.
                await SelectCells(row, extra);
                PaletteColor second = ObjectPalette.Colors.First(c => c != color && !start.Contains(c));
                bool pickedSecond = await PickRowColor(row, second);
                Check(kind + " und ein weiteres Objekt gewählt, Farbe an der Zeile: alle gewählten",
                    pickedSecond
                        && members.Append(extra).All(s => s.Color == second)
                        && all.Except(members).Where(s => s != extra).All(s => s.Color == start[all.IndexOf(s)]),
                    CellSelects());

                await ClickRowMenu(row, L.T("Transparent"));
                Check(kind + " und ein weiteres Objekt gewählt, „Transparent“ an der Zeile: alle gewählten",
                    withFaces.All(s => s.Transparent)
                        && extra.Transparent
                        && all.Except(members).Where(s => s != extra).All(s => !s.Transparent),
                    "durchsichtig: " + Names(all.Where(s => s.Transparent)));
            }

            // Every object gets back its starting colour, opacity and collapsed state, so the
            // caller's final comparison can hold.
            foreach (SceneObjectViewModel s in all)
            {
                s.Transparent = false;
                s.IsExpanded = false;
                s.Color = start[all.IndexOf(s)];
            }
        }
    }

    private void RealWindowShot(string path)
    {
        // Delegates the screenshot of this window to the view model's static helper.
        MainViewModel.RealWindowShot(this, path);
    }

    /// <summary>Der Abbruch eines laufenden Ladevorgangs über den Knopf in der Statuszeile:
    /// während des Lesens lässt sich das Objekt weder entfernen noch schließen, der Klick bricht
    /// das Laden ab, das Objekt verschwindet und der Knopf fällt wieder weg.</summary>
    internal async Task<string> LoadCancelForTestAsync(string file, string stem)
    {
        StringBuilder? text = new();
        MainViewModel? vm = _viewModel;
        Stopwatch? clock = Stopwatch.StartNew();
        vm.LoadFiles([file], false);
        // Die Zeilen der Statuszeile, die dabei erscheinen
        List<string> statuses = [];
        SceneObjectViewModel? loading = null;
        // Polls every 100 ms for at most ten minutes until the load reaches the point where
        // cancelling is tested.
        while ((clock.Elapsed.TotalMinutes) < 10)
        {
            // ??= keeps the first object ever seen loading, even after it stops loading.
            loading ??= vm.Objects.FirstOrDefault(o => o.IsLoading);
            string entry = $"{vm.LoadPercent,3:0} %  {vm.StatusText}";
            // A line is added only when the text after the time prefix changes. For example, "  5
            // %  …" repeated is recorded once, with the time it first appeared.
            if (statuses.Count == 0 || !statuses[^1].EndsWith(entry))
            {
                statuses.Add($"{clock.Elapsed.TotalSeconds,6:0.0} s  {entry}");
            }
            // Stops once the object is still loading with at least 2 % and a status containing
            // "gelesen", or once it has finished. If no loading object ever appears, the loop runs
            // out the full ten minutes.
            if (loading != null
                ? (loading.IsLoading && vm.LoadPercent >= 2 && vm.StatusText.Contains("gelesen"))
                  || !loading.IsLoading
                : false)
            {
                break;
            }
            await Task.Delay(100);
        }
        // Only the last eight recorded status lines go into the report.
        text.AppendLine(string.Join(Environment.NewLine, statuses.TakeLast(8)));
        // No loading object or one that already finished means there is nothing to cancel; one
        // failure is reported and the test ends.
        if (loading is not { IsLoading: true })
        {
            Check("Datei lädt noch, wenn abgebrochen werden soll", false);
            return text.ToString();
        }
        Check($"Fortschritt schon beim Lesen der Datei: {vm.LoadPercent:0} % nach " +
            $"{clock.Elapsed.TotalSeconds:0.0} s", vm.LoadPercent > 0);
        // UpdateLayout runs before IsVisible is read, so the visibility reflects the current
        // state.
        UpdateLayout();
        Check($"Knopf „Abbrechen“ in der Statuszeile sichtbar: {StatusCancelButton.IsVisible}",
            StatusCancelButton.IsVisible);
        RealWindowShot(stem + "_abbruch_laden.png");
        Check($"X der Zeile gesperrt: {!vm.RemoveCommand.CanExecute(loading)}", !vm.RemoveCommand.CanExecute(loading));
        // The loading object is selected and Delete is sent, which must keep the object and leave
        // a hint mentioning "Abbrechen".
        vm.Selected = loading;
        vm.HandleKey(Key.Delete, ModifierKeys.None);
        Check($"Entf: Objekt bleibt ({vm.Objects.Contains(loading)}), Hinweis „{vm.StatusText}“",
            vm.Objects.Contains(loading) && vm.StatusText.Contains("Abbrechen"));
        vm.ClearCommand.Execute(null);
        Check($"Alles schließen: Objekt bleibt ({vm.Objects.Contains(loading)}), lädt weiter " +
            $"({loading.IsLoading})", vm.Objects.Contains(loading) && loading.IsLoading);
        // Der Abbruch von Hand, wie man ihn als Anwender auslöst
        Stopwatch? cancel = Stopwatch.StartNew();
        ((IInvokeProvider)new ButtonAutomationPeer(StatusCancelButton)
            .GetPattern(PatternInterface.Invoke)).Invoke();
        // The status right after the click is the baseline. Each distinct later status is
        // collected every 10 ms until the view model stops loading or ten minutes pass.
        string? before = vm.StatusText;
        List<string>? after = [];
        while (vm.IsLoading && cancel.Elapsed.TotalMinutes < 10)
        {
            if (vm.StatusText != before && (after.Count == 0 || after[^1] != vm.StatusText))
            {
                after.Add(vm.StatusText);
            }
            await Task.Delay(10);
        }
        double stopped = cancel.Elapsed.TotalSeconds;
        // The final status is appended when it differs from the last one collected, including when
        // nothing changed at all.
        if (after.Count == 0 || after[^1] != vm.StatusText)
        {
            after.Add(vm.StatusText);
        }
        text.AppendLine("        Status nach dem Klick: " +
            string.Join(" → ", after.Select(s => $"„{s}“")));
        Check("Nach dem Klick Rückmeldung „abgebrochen“",
            after.Count > 0 && after[0].Contains("abgebrochen"));
        // The loader must have stopped, and within 15 seconds of the click.
        Check($"Lader fertig {stopped:0.0} s nach dem Klick", !vm.IsLoading && stopped < 15);
        Check($"Objekt entfernt: {!vm.Objects.Contains(loading)}, Meldung „{vm.StatusText}“",
            !vm.Objects.Contains(loading) && vm.StatusText.Contains("abgebrochen"));
        // Die Anzeige fällt wieder weg
        await Task.Delay(300);
        UpdateLayout();
        Check($"Knopf wieder weg: {!StatusCancelButton.IsVisible}", !StatusCancelButton.IsVisible);
        RealWindowShot(stem + "_abbruch_danach.png");
        return text.ToString();

        // "  OK    " and "  FEHLER" are both eight characters wide, so the check texts line up in
        // the report.
        void Check(string what, bool ok) => text.AppendLine((ok ? "  OK    " : "  FEHLER") + what);
    }

    /// <summary>Die Textzeilen im Werkzeugstreifen, am laufenden Fenster: die Stufen mit Text,
    /// ohne Text, ohne Text mit Schnitt-Bereich und groß, das offene Menü „Darstellung“, dieselben
    /// Stufen am schmalen Fenster, und zuletzt, was der Knopf „Hilfe“ öffnet.</summary>
    internal async Task<string> ToolbarLabelsForTestAsync(string stem)
    {
        StringBuilder? text = new();
        // Opened help addresses are collected here instead of being launched.
        List<string> opened = [];
        // The helper shares the window, the report, the file stem and the list of help addresses;
        // each MeasureToolbarAsync call names one stage.
        ToolbarCheck check = new() { window = this, text = text, stem = stem, opened = opened };
        // The original style is put back after the narrow stages.
        ToolbarStyle before = _viewModel.ToolbarStyle;
        _viewModel.ToolbarStyle = ToolbarStyle.SmallWithText;
        await check.MeasureToolbarAsync("mit_text");
        _viewModel.ToolbarLabels = false;
        await check.MeasureToolbarAsync("ohne_text");
        // The section area is switched on only for this one stage.
        _viewModel.SectionEnabled = true;
        await check.MeasureToolbarAsync("ohne_text_schnitt");
        _viewModel.SectionEnabled = false;
        _viewModel.ToolbarStyle = ToolbarStyle.LargeWithText;
        await check.MeasureToolbarAsync("gross");
        _viewModel.DisplayMenuOpen = true;
        await Task.Delay(400);
        // The parent of DisplayMenu is rendered. An ActualWidth of 0 means it was never laid out,
        // which is reported as the menu not having opened.
        FrameworkElement? visual = DisplayMenu.Parent as FrameworkElement;
        if (visual is not null && visual.ActualWidth > 0)
        {
            // A bitmap at 192 dpi has twice the pixel size; for example, a 300 × 200 menu becomes
            // a 600 × 400 PNG.
            RenderTargetBitmap? png = new((int)(visual.ActualWidth * 2), (int)(visual.ActualHeight * 2),
                192, 192, PixelFormats.Pbgra32);
            png.Render(visual);
            PngBitmapEncoder? encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(png));
            using (FileStream? file = File.Create(stem + "_leiste_menue.png"))
            {
                encoder.Save(file);
                text.AppendLine($"Menü „Darstellung“ offen: {visual.ActualWidth:0} × " +
                    $"{visual.ActualHeight:0} px, {DisplayMenu.Children.Count} Zeilen");
            }
        }
        else
        {
            text.AppendLine("FALSCH  Menü „Darstellung“ ist nicht aufgegangen");
        }
        _viewModel.DisplayMenuOpen = false;

        (double width, double height, WindowState state) = (Width, Height, WindowState);
        // Size and state are saved first. The state is set to Normal before Width, so the narrow
        // stages measure a normal window 1280 wide.
        WindowState = WindowState.Normal;
        Width = 1280;
        _viewModel.ToolbarStyle = ToolbarStyle.SmallWithText;
        await check.MeasureToolbarAsync("schmal_mit_text");
        _viewModel.ToolbarLabels = false;
        await check.MeasureToolbarAsync("schmal_ohne_text");
        _viewModel.ToolbarStyle = ToolbarStyle.LargeWithText;
        await check.MeasureToolbarAsync("schmal_gross");
        (Width, Height, WindowState) = (width, height, state);
        _viewModel.ToolbarStyle = before;

        // Der Knopf „Hilfe“: er öffnet nur http(s)-Adressen, sonst die Vorgabe
        _viewModel.HelpOpenForTest = opened.Add;
        UpdateLayout();
        check.Note($"Knopf „Hilfe“ sichtbar ({HelpButton.IsVisible}) und wählbar ({HelpButton.IsEnabled})",
            HelpButton.IsVisible && HelpButton.IsEnabled);
        _viewModel.HelpUrlForTest = null;
        string? openedNow = await check.InvokeHelpAsync();
        // The default is compared in its Uri.AbsoluteUri form, which adds the trailing slash to an
        // address that is only a host.
        check.Note($"Ohne Eintrag öffnet er die Vorgabe: {openedNow}",
            openedNow == new Uri("https://hersteller.example/").AbsoluteUri);
        _viewModel.HelpUrlForTest = "https://example.com/software/viewit3d";
        openedNow = await check.InvokeHelpAsync();
        check.Note($"Mit Eintrag helpUrl öffnet er diesen: {openedNow}",
            openedNow == "https://example.com/software/viewit3d");
        // A local program path as the entry must not be started; the default is expected instead.
        _viewModel.HelpUrlForTest = @"C:\Windows\System32\calc.exe";
        openedNow = await check.InvokeHelpAsync();
        check.Note($"Eintrag ohne http(s) wird nicht gestartet, sondern die Vorgabe: {openedNow}",
            openedNow == new Uri("https://hersteller.example/").AbsoluteUri);
        // Both hooks are cleared so later use of the help button acts normally again.
        _viewModel.HelpUrlForTest = null;
        _viewModel.HelpOpenForTest = null;
        return text.ToString();
    }

    /// <summary>Zahl der sichtbaren Textzeilen unter einer Wurzel (zum Zählen der Knöpfe)</summary>
    private static int VisibleLabels(DependencyObject root)
    {
        // Text?.Length > 2 is false for null text. A two-character text such as "OK" is not
        // counted either, while nested TextBlocks are counted through the recursion below.
        int n = root is TextBlock t && t.IsVisible && t.Text?.Length > 2 ? 1 : 0;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            n += VisibleLabels(VisualTreeHelper.GetChild(root, i));
        }
        return n;
    }
}
