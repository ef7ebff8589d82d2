/*
 * Drives the grouping workflow of the scene list on the live main window and returns a text report
 * with one line per check. Each step acts through the view model, keyboard handling, checkbox
 * strokes or context menus. It then waits briefly so bindings and layout catch up, and calls
 * Check, which appends a RICHTIG or FEHLER line and counts failures. Rows renders the list as a
 * compact string so whole layouts can be compared: groups in brackets with their member count and
 * "zu" when none of their members is a row, grouped objects marked with a dot, and objects
 * numbered by their starting position. Most changes are undone with Ctrl+Z before the next step,
 * because each section expects the state the previous one left behind.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ViewIt3D.App.ViewModels;

namespace ViewIt3D.App.Views;

public partial class MainWindow
{
  // Prüft den Gruppen-Arbeitsablauf am echten Fenster, macht dabei Bilder
  // und gibt das Ergebnis als Text zurück.
  internal async Task<string> GroupsForTestAsync(string stem)
  {
    // Collects the report lines; the summary header is inserted in front of them at the end.
    var text = new System.Text.StringBuilder();
    var vm = _viewModel;
    // Snapshot of the starting objects. Positions in this list give the 1-based numbers used by
    // Rows, GroupSelected and VisibleNumbers, so numbers stay stable while objects are closed and
    // restored. The expected strings assume exactly five objects.
    var o = vm.Objects.ToList();
    int fails = 0;
    // Activating first matters because the focus checks need an active window; those checks print
    // IsActive so a failure caused by missing focus can be told apart.
    Activate();
    await Task.Delay(100);
    Check("Start: alle Objekte als Zeilen, keine Gruppe",
      vm.SceneRows.Count == o.Count && !vm.HasSceneGroups, Rows());

    // --- Gruppe bilden ------------------------------------------------
    await SelectAsync(o[1], o[3]);
    // With objects 2 and 4 selected, Ctrl+G is expected to yield "[Gruppe 1 2]": the default name,
    // two members, expanded, standing where object 2 was.
    vm.HandleKey(Key.G, ModifierKeys.Control);
    await Task.Delay(200);
    // Single throws unless exactly one group exists, so a missing group stops the run here rather
    // than producing later misleading checks.
    var a = vm.SceneGroups.Single();
    Check("Strg+G: Gruppe an der Stelle des ersten Objekts, Objekte darunter",
      Rows() == "1 | [Gruppe 1 2] | ·2 | ·4 | 3 | 5", Rows());
    Check($"Namensfeld offen und hat den Fokus (Fenster aktiv: {IsActive})",
      a.IsRenaming && Focused(Find<TextBox>(a)), "Tastatur: " + Keyboard.FocusedElement?.GetType().Name);
    Check("Gruppenzeile gewählt = ihre Objekte gewählt",
      SceneList.SelectedItem == a && GroupSelected() == "2,4", GroupSelected());
    RealWindowShot(stem + "_name.png");

    // --- Name: Enter übernimmt, Esc verwirft, F2 öffnet, leer ändert nichts, Strg+Z -
    TypeName(a, "Halter links", Key.Enter);
    Check("Enter übernimmt den Namen", a.Name == "Halter links" && !a.IsRenaming, a.Name);
    await Task.Delay(100);
    RealWindowShot(stem + "_gruppe.png");
    vm.RenameGroupCommand.Execute(a);
    await Task.Delay(100);
    TypeName(a, "verworfen", Key.Escape);
    Check("Esc verwirft", a.Name == "Halter links" && !a.IsRenaming, a.Name);
    vm.HandleKey(Key.F2, ModifierKeys.None);
    await Task.Delay(100);
    Check("F2 öffnet das Namensfeld mit Fokus",
      a.IsRenaming && Focused(Find<TextBox>(a)), "Tastatur: " + Keyboard.FocusedElement?.GetType().Name);
    // A name of only spaces is expected to close the field and keep the old name.
    TypeName(a, "   ", Key.Enter);
    Check("Leerer Name ändert nichts", a.Name == "Halter links" && !a.IsRenaming, a.Name);
    vm.RenameGroupCommand.Execute(a);
    await Task.Delay(100);
    TypeName(a, "Zwischenname", Key.Enter);
    // Only the last rename is undone, so "Zwischenname" goes back to "Halter links".
    Undo();
    Check("Strg+Z nimmt den neuen Namen zurück", a.Name == "Halter links", a.Name);

    // --- halb gesetzt: ein Klick macht alle an ---------------------------
    var groupBox = Find<CheckBox>(a);
    // Hiding one of two members should leave the group box indeterminate (IsChecked null) and
    // reach the model's Visible.
    o[1].Visible = false;
    await Task.Delay(60);
    Check("Ein Objekt aus: Haken der Gruppe halb gesetzt",
      groupBox.IsChecked == null && !o[1].Model.Visible && o[3].Model.Visible, "");
    RealWindowShot(stem + "_halb.png");

    // Erster Klick auf „halb": alle an.
    DragToggle.StrokeForTest(groupBox, [], ModifierKeys.None);
    await Task.Delay(60);
    Check("Klick auf halb: alle an",
      groupBox.IsChecked == true && o[1].Model.Visible && o[3].Model.Visible, "");
    // Zweiter Klick: alle aus, die anderen Objekte bleiben sichtbar.
    DragToggle.StrokeForTest(groupBox, [], ModifierKeys.None);
    await Task.Delay(60);
    Check("Klick: alle aus, die anderen bleiben",
      groupBox.IsChecked == false && !o[1].Model.Visible && !o[3].Model.Visible
        && o[0].Model.Visible && o[2].Model.Visible, "");
    RealWindowShot(stem + "_aus.png");

    // --- Zug von der Gruppe über ihre Objekte und zurück ---------------
    DragToggle.StrokeForTest(groupBox, [], ModifierKeys.None);
    await Task.Delay(60);
    var lastBox = Find<CheckBox>(o[3]);
    // Stroke points are in window coordinates, so the centre of object 4's box is translated
    // relative to this window.
    var target = lastBox.TranslatePoint(
      new Point(lastBox.ActualWidth / 2, lastBox.ActualHeight / 2), this);
    // Starting on the group, which is on, the stroke turns it off and carries "off" over object
    // 4's box; both members end up hidden.
    DragToggle.StrokeForTest(groupBox, [target], ModifierKeys.None);
    await Task.Delay(60);
    Check("Zug von der Gruppe über ihre Objekte: alle aus",
      !o[1].Visible && !o[3].Visible, $"{o[1].Visible} {o[3].Visible}");
    var origin = groupBox.TranslatePoint(
      new Point(groupBox.ActualWidth / 2, groupBox.ActualHeight / 2), this);
    // The reverse stroke starts on a member that is off and ends on the group, which turns both
    // back on.
    DragToggle.StrokeForTest(lastBox, [origin], ModifierKeys.None);
    await Task.Delay(60);
    Check("Zug vom Objekt zur Gruppe: alle wieder an",
      o[1].Visible && o[3].Visible, $"{o[1].Visible} {o[3].Visible}");

    // --- zuklappen ----------------------------------------------------
    await SelectAsync(o[3]);
    // Collapsing unchecks the group row's ToggleButton. The members leave SceneRows but stay in
    // Objects and visible in the view.
    Find<ToggleButton>(a).IsChecked = false;
    await Task.Delay(100);
    Check("Zuklappen: Objekte aus der Liste, im Bild bleiben sie",
      Rows() == "1 | [Halter links zu 2] | 3 | 5" && o[1].Model.Visible
      && vm.Objects.Count == o.Count, Rows());
    Check("War ein Objekt gewählt, ist jetzt die Gruppe gewählt",
      SceneList.SelectedItem == a && GroupSelected() == "2,4", GroupSelected());
    RealWindowShot(stem + "_zu.png");

    // --- Transformieren zielt auf die Gruppe --------------------------
    vm.ActivePanel = "Transform";
    await Task.Delay(100);
    Check("Transformieren zielt auf die Gruppe",
      vm.TransformTargetText == "2 gewählte Objekte", vm.TransformTargetText);
    // The factor text is saved and restored below so later steps see the original value. The check
    // assumes every pose starts as identity.
    var before = vm.ScaleFactorText;
    var outside = new[] { o[0], o[2], o[4] };
    vm.ScaleFactorText = "2";
    vm.ScaleCommand.Execute(null);
    // Objects 1, 3 and 5 stand outside the group, so their poses must stay identity.
    Check("×2 ändert beide und nur beide",
      !o[1].Model.Pose.IsIdentity && !o[3].Model.Pose.IsIdentity
      && outside.All(s => s.Model.Pose.IsIdentity), "");
    Undo();
    Check("Strg+Z: beide zurück", o[1].Model.Pose.IsIdentity
      && o[3].Model.Pose.IsIdentity, "");
    vm.ScaleFactorText = before;
    vm.ActivePanel = "";

    // --- Entfernen der Gruppe: die Objekte mit -------------------------
    vm.HandleKey(Key.Delete, ModifierKeys.None);
    await Task.Delay(100);
    Check("Entf auf der Gruppe: Objekte und Gruppe weg",
      Rows() == "1 | 3 | 5" && vm.Objects.Count == 3 && !vm.HasSceneGroups, Rows());
    Undo();
    await Task.Delay(100);
    Check("Strg+Z: Gruppe mit Name, zugeklappt, an ihrem Platz",
      Rows() == "1 | [Halter links zu 2] | 3 | 5", Rows());
    Check("Danach gewählt: die Gruppe", SceneList.SelectedItem == a,
      SceneList.SelectedItem?.ToString() ?? "nichts");

    // --- hinzufügen: Reihenfolge der Szene, Gruppe bleibt groß ---------
    await SelectAsync(o[2], o[4]);
    a.AddSelectionCommand.Execute(null);
    await Task.Delay(100);
    Check("Hinzufügen: Reihenfolge der Szene, Gruppe aufgeklappt",
      Rows() == "1 | [Halter links 4] | ·2 | ·3 | ·4 | ·5", Rows());
    Check("Hinzufügen: Auswahl bleibt",
      GroupSelected().Split(',').Order().SequenceEqual(new[] { "3", "5" }), GroupSelected());
    Undo();
    await Task.Delay(100);
    Check("Strg+Z: wieder draußen", Rows() == "1 | [Halter links 2] | ·2 | ·4 | 3 | 5", Rows());

    // --- eines der Objekte schließen: aus der Gruppe und zu -------------
    vm.RemoveCommand.Execute(o[1]);
    await Task.Delay(60);
    Check("Ein Objekt der Gruppe schließen", Rows() == "1 | 3 | [Halter links 1] | ·4 | 5", Rows());
    Undo();
    await Task.Delay(60);
    Check("Strg+Z: wieder in der Gruppe", Rows() == "1 | [Halter links 2] | ·2 | ·4 | 3 | 5", Rows());

    // --- Aus Gruppe nehmen: die Zeile bleibt und ist gewählt -----------
    await SelectAsync(o[1]);
    vm.LeaveGroupCommand.Execute(null);
    await Task.Delay(60);
    Check("Aus Gruppe nehmen: Objekt bleibt in der Szene, gewählt",
      Rows() == "1 | 2 | 3 | [Halter links 1] | ·4 | 5" && SceneList.SelectedItem == o[1], Rows());
    Undo();
    await Task.Delay(60);
    Check("Strg+Z: wieder drin", Rows() == "1 | [Halter links 2] | ·2 | ·4 | 3 | 5", Rows());

    // --- zweite Gruppe: Gruppen bleiben beisammen ----------------------
    await SelectAsync(o[0], o[2]);
    vm.NewGroupCommand.Execute(null);
    await Task.Delay(100);
    var b = vm.SceneGroups.First(g => g != a);
    TypeName(b, "Gruppe 7", Key.Enter);
    Check("Zweite Gruppe",
      vm.SceneGroups.Count == 2
      && Rows() == "[Gruppe 7 2] | ·1 | ·3 | [Halter links 2] | ·2 | ·4 | 5", Rows());

    // --- Gruppe + eines ihrer Objekte + anderes: jedes einmal ----------
    await SelectAsync(a, o[1], o[4]);
    Check("Gruppe + eines ihrer Objekte + anderes: jedes einmal",
      GroupSelected().Split(',').Order().SequenceEqual(new[] { "2", "4", "5" }), GroupSelected());

    // --- Gruppe aus einer Gruppe -------------------------------------
    await SelectAsync(a, b);
    vm.NewGroupCommand.Execute(null);
    await Task.Delay(100);
    var g = vm.SceneGroups.Single();
    Check("Zwei Gruppen gewählt, neue Gruppe: Eine Ebene, die alten gehen auf",
      g.Members.Count == 4 && g.Name == "Gruppe 1", Rows());
    TypeName(g, "Alle", Key.Escape);
    Undo();
    await Task.Delay(100);
    Check("Strg+Z: beide alten wieder da", vm.SceneGroups.Count == 2, Rows());

    // --- auflösen -----------------------------------------------------
    vm.DissolveGroupCommand.Execute(a);
    await Task.Delay(100);
    Check("Auflösen: Objekte bleiben, Gruppe weg",
      vm.SceneGroups.Single() == b && vm.Objects.Count == o.Count, Rows());
    Undo();
    await Task.Delay(100);
    Check("Strg+Z: Gruppe wieder da", vm.SceneGroups.Count == 2 && a.Members.Count == 2, Rows());

    // --- alles schließen, zurück --------------------------------------
    vm.ClearCommand.Execute(null);
    await Task.Delay(100);
    Check("Alles schließen: keine Zeile, keine Gruppe", vm.SceneRows.Count == 0
      && !vm.HasSceneGroups, "");
    Undo();
    await Task.Delay(200);
    Check("Strg+Z: alles samt Gruppen", vm.Objects.Count == o.Count
      && vm.SceneGroups.Count == 2, Rows());
    RealWindowShot(stem + "_zurueck.png");

    // --- Gruppe schließen: die Objekte mit ----------------------------
    vm.CloseGroupCommand.Execute(b);
    await Task.Delay(60);
    Check("Alle Objekte schließen",
      !vm.SceneGroups.Contains(b) && vm.Objects.Count == o.Count - 2, Rows());
    Undo();
    await Task.Delay(60);
    Check("Strg+Z", vm.SceneGroups.Contains(b) && vm.Objects.Count == o.Count, Rows());

    // --- das Menü des Objekts: Eintragen und Herausnehmen --------------
    await SelectAsync(o[4]);
    var objectMenu = await OpenMenuAsync(o[4]);
    Check("Menü Objekt ohne Gruppe: „Aus Gruppe nehmen“ gesperrt",
      !Entry(objectMenu, "Aus Gruppe nehmen").IsEnabled, "");
    var addTo = Entry(objectMenu, "Zu Gruppe hinzufügen");
    addTo.IsSubmenuOpen = true;
    await Task.Delay(200);
    // The submenu containers exist only after it opens and renders, hence the wait. The headers
    // are expected in this order, so idle[1] is "Halter links", which is group a.
    var idle = Enumerable.Range(0, addTo.Items.Count)
      .Select(i => (MenuItem)addTo.ItemContainerGenerator.ContainerFromIndex(i)).ToList();
    var names = string.Join(", ", idle.Select(i => (object?)i.Header));
    Check("Untermenü nennt die Gruppen", names == "Gruppe 7, Halter links", names);
    Click(idle[1]);
    await Task.Delay(300);
    // Clicking a submenu entry must also close the whole context menu.
    Check("Eintrag der Gruppe fügt hinzu", o[4].Group == a && !objectMenu.IsOpen, Rows());
    Undo();
    await SelectAsync(o[1]);
    objectMenu = await OpenMenuAsync(o[1]);
    var leave = Entry(objectMenu, "Aus Gruppe nehmen");
    Check("Menü Objekt in Gruppe: „Aus Gruppe nehmen“ frei", leave.IsEnabled, "");
    Click(leave);
    await Task.Delay(300);
    Check("„Aus Gruppe nehmen“ wirkt", o[1].Group == null, Rows());
    Undo();

    // --- das Menü der Gruppe -------------------------------------------
    await SelectAsync(o[4]);
    objectMenu = await OpenMenuAsync(o[4]);
    Click(Entry(objectMenu, "Neue Gruppe aus Auswahl"));
    await Task.Delay(400);
    var fresh = o[4].Group;
    Check("Neue Gruppe aus dem Menü: Namensfeld hat den Fokus, auch nachdem das Menü zu ist " +
      $"(Fenster aktiv: {IsActive})",
      fresh != null && fresh.IsRenaming && Focused(Find<TextBox>(fresh)), Rows());
    // fresh is null when the menu created no group; the guard keeps TypeName from running on it.
    // Escape with empty text ends renaming.
    if (fresh != null)
    {
      TypeName(fresh, "", Key.Escape);
    }
    Undo();
    await Task.Delay(100);
    // Each group menu entry is used once on b, and each effect is undone so b exists again for the
    // next entry.
    var groupMenu = await OpenMenuAsync(b);
    Click(Entry(groupMenu, "Umbenennen"));
    await Task.Delay(300);
    Check("Gruppenmenü: Umbenennen", b.IsRenaming, "");
    TypeName(b, "", Key.Escape);
    groupMenu = await OpenMenuAsync(b);
    Click(Entry(groupMenu, "Gruppe auflösen (Objekte bleiben)"));
    await Task.Delay(300);
    Check("Gruppenmenü: Auflösen", !vm.SceneGroups.Contains(b) && vm.Objects.Count == o.Count, Rows());
    Undo();
    await Task.Delay(100);
    groupMenu = await OpenMenuAsync(b);
    Click(Entry(groupMenu, "Alle Objekte schließen"));
    await Task.Delay(300);
    Check("Gruppenmenü: Alle Objekte schließen", vm.Objects.Count == o.Count - 2, Rows());
    Undo();
    await Task.Delay(100);

    // --- rechte Maustaste und Auswahl ----------------------------------
    await SelectAsync(o[0], o[4]);
    await RightClickAsync(o[4]);
    Check("Rechte Maustaste auf eine gewählte Zeile: Auswahl bleibt",
      GroupSelected().Split(',').Order().SequenceEqual(new[] { "1", "5" }), GroupSelected());
    // Right click on another row is only checked in an active window; otherwise a note is added
    // that does not count as a failure.
    if (IsActive)
    {
      await RightClickAsync(o[1]);
      Check("Rechte Maustaste auf eine andere Zeile: nur sie gewählt",
        GroupSelected() == "2", GroupSelected());
    }
    else
    {
      text.AppendLine("Rechte Maustaste auf eine andere Zeile nicht geprüft: Fenster ohne Fokus");
    }

    // --- Auswahl und Menü: Stichprobe über Sichtbar/Details/…/Schließen --
    await SelectAsync(o[0], o[4]);
    // "Sichtbar" on a selected row hides the whole selection, here objects 1 and 5, leaving 2,3,4.
    await ClickMenuAsync(o[4], "Sichtbar");
    Check("Zwei gewählt, „Sichtbar“ an einem davon: beide aus, die anderen bleiben",
      VisibleNumbers() == "2,3,4", VisibleNumbers());
    RealWindowShot(stem + "_mehrfach_aus.png");
    // With 1 shown and 5 hidden, the row under the mouse (5, hidden) decides, so both are turned
    // on.
    o[0].Visible = true;
    await ClickMenuAsync(o[4], "Sichtbar");
    Check("Gemischt: Die Zeile unter der Maus gibt den Zustand vor, beide an",
      VisibleNumbers() == "1,2,3,4,5", VisibleNumbers());
    // Object 2 lies outside the selection, so only it toggles, and the next call turns it back on.
    await ClickMenuAsync(o[1], "Sichtbar");
    Check("Zeile außerhalb der Auswahl: nur sie",
      VisibleNumbers() == "1,3,4,5", VisibleNumbers());
    await ClickMenuAsync(o[1], "Sichtbar");
    await SelectAsync(a, o[4]);
    // "Sichtbar" at a selected group acts on its members 2 and 4 plus object 5, leaving 1 and 3.
    await ClickMenuAsync(a, "Sichtbar");
    Check("Gruppe und Objekt gewählt, „Sichtbar“ an der Gruppe: Gruppe und Objekt aus",
      VisibleNumbers() == "1,3", VisibleNumbers());
    await ClickMenuAsync(o[4], "Sichtbar");
    Check("Und am Objekt wieder an", VisibleNumbers() == "1,2,3,4,5", VisibleNumbers());

    // "Details" switches IsExpanded for both selected objects and leaves object 2 alone.
    await SelectAsync(o[0], o[4]);
    await ClickMenuAsync(o[0], "Details");
    Check("„Details“ klappt beide auf",
      o[0].IsExpanded && o[4].IsExpanded && !o[1].IsExpanded, "");
    await ClickMenuAsync(o[0], "Details");
    Check("Und beide wieder zu", !o[0].IsExpanded && !o[4].IsExpanded, "");

    // Transparency is only tested when both objects can be transparent and start opaque; otherwise
    // a note line explains the skip.
    if (o[0].CanBeTransparent && o[4].CanBeTransparent && !o[0].Transparent && !o[4].Transparent)
    {
      await ClickMenuAsync(o[4], "Transparent");
      Check("„Transparent“ für beide", o[0].Transparent && o[4].Transparent
        && !o[1].Transparent, "");
      await ClickMenuAsync(o[4], "Transparent");
      Check("Und beide wieder deckend", !o[0].Transparent && !o[4].Transparent, "");
    }
    else
    {
      text.AppendLine("„Transparent“ nicht geprüft: Objekt 1 oder 5 hat keine Flächen");
    }

    // picked must differ from objects 2, 3 and 5, so the change on 5 is visible and cannot be
    // confused with 2 or 3 keeping their colours. First throws if the palette has no such colour.
    var colors = o.Select(s => s.Color).ToList();
    var picked = o[4].Palette.First(c => c != o[1].Color && c != o[2].Color && c != o[4].Color);
    o[4].SetColorCommand.Execute(picked);
    Check("Farbwahl an einem der beiden: beide in der Farbe, die anderen nicht",
      o[0].Color == picked && o[4].Color == picked && o[1].Color == colors[1]
      && o[2].Color == colors[2], "");
    await SelectAsync(o[1]);
    // With only object 2 selected, setting object 5's colour affects just object 5; object 1 keeps
    // picked until it is reset directly below.
    o[4].SetColorCommand.Execute(colors[4]);
    Check("Farbwahl außerhalb der Auswahl: nur dieses Objekt",
      o[4].Color == colors[4] && o[0].Color == picked && o[1].Color == colors[1], "");
    o[0].Color = colors[0];

    // Opening the transform panel from a selected row keeps both selected as target; from an
    // unselected row it selects that row alone.
    await SelectAsync(o[0], o[4]);
    await ClickMenuAsync(o[4], "Transformieren …");
    Check("„Transformieren“ behält die Auswahl", vm.ActivePanel == "Transform"
      && vm.TransformTargetText == "2 gewählte Objekte"
      && GroupSelected().Split(',').Order().SequenceEqual(new[] { "1", "5" }),
      vm.TransformTargetText + ", gewählt " + GroupSelected());
    await ClickMenuAsync(o[1], "Transformieren …");
    Check("„Transformieren“ außerhalb der Auswahl: wählt die Zeile",
      vm.Selected == o[1] && GroupSelected() == "2", GroupSelected());
    vm.ActivePanel = "";

    // Closing from a selected row closes both, and one undo must restore both in their original
    // order.
    await SelectAsync(o[0], o[4]);
    await ClickMenuAsync(o[4], "Schließen");
    Check("„Schließen“ schließt beide",
      vm.Objects.Count == o.Count - 2 && !vm.Objects.Contains(o[0]) && !vm.Objects.Contains(o[4]), Rows());
    Undo();
    await Task.Delay(100);
    Check("Ein Strg+Z holt beide zurück",
      vm.Objects.SequenceEqual(o), Rows());
    // Object 5 is not selected here, so only it closes.
    await SelectAsync(o[0], o[2]);
    await ClickMenuAsync(o[4], "Schließen");
    Check("„Schließen“ außerhalb der Auswahl: nur die Zeile",
      vm.Objects.Count == o.Count - 1 && !vm.Objects.Contains(o[4]), Rows());
    Undo();
    await Task.Delay(100);

    // --- Endzustand: Reihenfolge, Objekte und Gruppen wie am Anfang ---
    Check("Nach allen Menüs: Ausgangslage",
      Rows() == "[Gruppe 7 2] | ·1 | ·3 | [Halter links 2] | ·2 | ·4 | 5", Rows());
    Check("Reihenfolge der Objekte unverändert", vm.Objects.SequenceEqual(o), "");

    // The header line counts failures; notes for skipped checks are not counted.
    text.Insert(0, fails == 0 ? "ALLES RICHTIG\n" : $"{fails} FEHLER\n");
    return text.ToString();

    // -----------------------------------------------------------------
    string Rows() => string.Join(" | ", vm.SceneRows.Cast<object>().Select(r => r switch
    {
      SceneGroupViewModel group => "[" + group.Name
        + (group.Members.Any(m => vm.SceneRows.Cast<object>().Contains(m)) ? " " : " zu ")
        + group.Members.Count + "]",
      SceneObjectViewModel object6 => (object6.Group == null ? "" : "·") + (o.IndexOf(object6) + 1).ToString(),
      var other => other.ToString()!
    }));
    // Flattens the selected rows into object numbers: a group adds its members, an object itself,
    // and Distinct drops repeats. Numbers follow selection order, so callers sort when order is
    // not fixed. Example: a, object 2, object 5 gives 2,4,2,5, then 2,4,5.
    string GroupSelected() => string.Join(",", SceneList.SelectedItems.Cast<object>()
      .SelectMany(item => item switch
      {
        SceneGroupViewModel group => group.Members.Cast<SceneObjectViewModel>(),
        SceneObjectViewModel single => new[] { single },
        _ => Enumerable.Empty<SceneObjectViewModel>()
      })
      .Distinct()
      .Select(s => o.IndexOf(s) + 1));
    // Numbers of visible objects in the current Objects order.
    string VisibleNumbers() => string.Join(",",
      vm.Objects.Where(s => s.Visible).Select(s => o.IndexOf(s) + 1));
    // Replaces the ListBox selection with the given groups or objects, then waits so selection
    // handlers can run.
    async Task SelectAsync(params object[] items)
    {
      SceneList.SelectedItems.Clear();
      foreach (var item in items)
      {
        SceneList.SelectedItems.Add(item);
      }
      await Task.Delay(60);
    }
    void Undo()
    {
      // With a null target the routed command starts at the element with keyboard focus, so it
      // needs an Undo binding reachable from there.
      ApplicationCommands.Undo.Execute(null, null);
    }
    // Text ins Namensfeld schreiben und die Taste schicken.
    void TypeName(SceneGroupViewModel g, string text, Key key)
    {
      // Works only while the group is a realized row; otherwise Find yields null and setting Text
      // throws.
      var box = Find<TextBox>(g);
      box.Text = text;
      box.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
        PresentationSource.FromVisual(box)!, 0, key)
      { RoutedEvent = Keyboard.KeyDownEvent });
    }
    // Looks up the row container of a realized item and searches its visual tree for the first T.
    T Find<T>(object item) where T : DependencyObject
    {
      var container = (DependencyObject)SceneList
        .ItemContainerGenerator.ContainerFromItem(item);
      return Descendant<T>(container)!;
    }
    // Depth-first, in child order; a child matches only when its type is exactly T, not a
    // subclass. Returns null for a null parent or no match.
    static T? Descendant<T>(DependencyObject? parent) where T : DependencyObject
    {
      if (parent == null)
      {
        return null;
      }
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
      {
        var child = VisualTreeHelper.GetChild(parent, i);
        if (child.GetType() == typeof(T))
        {
          return (T)child;
        }
        var deeper = Descendant<T>(child);
        if (deeper != null)
        {
          return deeper;
        }
      }
      return null;
    }
    // Walks up the visual tree from the focused element, so focus on any part inside the control's
    // template also counts as focused.
    static bool Focused(Control? control)
    {
      var element = Keyboard.FocusedElement as DependencyObject;
      while (element != null)
      {
        if (ReferenceEquals(element, control))
        {
          return true;
        }
        element = VisualTreeHelper.GetParent(element);
      }
      return false;
    }
    // Raises only the right-button-down event on the row; the row's handlers decide the selection,
    // and no menu is opened here.
    async Task RightClickAsync(object item)
    {
      var row = (ListBoxItem)SceneList.ItemContainerGenerator.ContainerFromItem(item);
      row.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right)
      { RoutedEvent = UIElement.MouseRightButtonDownEvent, Source = row });
      await Task.Delay(100);
    }
    // Raises right button down first so the row's selection logic runs as for a real click, then
    // opens the row's own context menu placed at the row and waits for it to render.
    async Task<ContextMenu> OpenMenuAsync(object item)
    {
      var row = (ListBoxItem)((ItemsControl)SceneList)
        .ItemContainerGenerator.ContainerFromItem(item);
      var menu = row.ContextMenu!;
      row.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(
        System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Right)
      { RoutedEvent = UIElement.MouseRightButtonDownEvent, Source = row });
      menu.PlacementTarget = row;
      menu.IsOpen = true;
      await Task.Delay(250);
      return menu;
    }
    // Finds a top-level entry by header text; Single throws when none or more than one matches.
    static MenuItem Entry(ContextMenu menu, string header) =>
      (MenuItem)menu.Items.Cast<object>().Single(i => i is MenuItem m &&
        m.Header?.ToString() == header);
    // Invokes the entry through its automation peer, which runs its click as a user click would.
    static void Click(MenuItem item)
    {
      var peer = new MenuItemAutomationPeer(item);
      ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
    }
    // Opens the row's menu, clicks the entry and waits for its effect.
    async Task ClickMenuAsync(object item, string header)
    {
      var menu = await OpenMenuAsync(item);
      Click(Entry(menu, header));
      await Task.Delay(200);
    }
    // Appends the result line, with details after a bar when given, and counts each failure for
    // the header.
    void Check(string title, bool condition, string details)
    {
      bool ok = condition;
      text.AppendLine((ok ? "RICHTIG" : "FEHLER") + "  " + title +
        (string.IsNullOrEmpty(details) ? "" : " | " + details));
      if (!ok)
      {
        fails++;
      }
    }
  }
}
