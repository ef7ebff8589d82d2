using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// Geometrie-Elemente, das Gizmo im Bild und die Gruppen im Szenenbaum, dazu Testhilfen.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Baut die Elementliste aus dem Arbeitsstand : Einträge ohne vollständige Vektoren
    /// fallen weg. <c>Picked</c> aus der Arbeit bleibt erhalten, abgeschaltete Elemente
    /// bleiben abgeschaltet.
    /// </summary>
    private void ApplySceneGeometry(List<SceneGeometry> entries)
    {
        GeometryItems.Clear();
        _pickOrder.Clear();
        _geometryCounter = 0;

        foreach (var entry in entries)
        {
            // An entry needs all three vectors with exactly three components, otherwise it is
            // skipped. A skipped entry uses no ordinal, so numbers and colours stay gapless.
            if (entry.Center is not { Length: 3 } || entry.Axis is not { Length: 3 }
                || entry.U is not { Length: 3 })
            {
                continue;
            }

            var element = new GeometryElement
            {
                Kind = entry.Kind,
                Center = new Vec3d(entry.Center[0], entry.Center[1], entry.Center[2]),
                Axis = new Vec3d(entry.Axis[0], entry.Axis[1], entry.Axis[2]),
                U = new Vec3d(entry.U[0], entry.U[1], entry.U[2]),
                Radius = entry.Radius,
                MinorRadius = entry.MinorRadius,
                HalfU = entry.HalfU,
                HalfV = entry.HalfV,
                Height = entry.Height,
                ArcDegrees = entry.ArcDegrees,
                Rms = entry.Rms,
                MaxError = entry.MaxError,
                PointCount = entry.PointCount,
                OfferedCount = entry.OfferedCount
            };

            // Ordinals start at 1, and colours wrap with ordinal - 1 modulo the palette length.
            // With a palette of 6, element 7 reuses the first colour.
            var ordinal = ++_geometryCounter;
            var item = new GeometryItem(ordinal, element, Array.Empty<Vec3d>(),
                GeometryColors[(ordinal - 1) % GeometryColors.Length],
                OnGeometryPicked, OnGeometryVisibleChanged);
            item.SetVisibleSilently(!entry.Hidden);
            GeometryItems.Add(item);
            // Picked is only assigned when it is true, and only after the item is already in
            // GeometryItems. _pickOrder was emptied above, so restored picks come back in entry
            // order.
            if (entry.Picked)
            {
                item.Picked = true;
            }
        }

        // Group visibility is refreshed only after every item exists, so each group sees its full
        // membership.
        foreach (var group in _geometryGroups.Values)
        {
            group.RefreshVisible();
        }
        OnPropertyChanged(nameof(HasGeometry));
        UpdateGeometryRelation();
    }

    /// <summary>
    /// A group is shown as "[Name zu 3 an]", with "halb" when VisibleState is null. An item gets
    /// "-aus" when hidden and "*" when picked.
    /// </summary>
    private string GeometryRowsText() => string.Join(" ", GeometryRows.Select(r => r switch
    {
        GeometryKindGroup group =>
            $"[{group.Name}{(group.IsExpanded ? "" : " zu")} {group.Members.Count} {(group.VisibleState is { } on ? (on ? "an" : "aus") : "halb")}]",
        GeometryItem item => item.Name + (item.Visible ? "" : "-aus") + (item.Picked ? "*" : ""),
        _ => "?"
    }));

    private async Task<string> GeometryVisibilityForTestAsync(string stem)
    {
        var text = new StringBuilder();
        var window = Application.Current.MainWindow as MainWindow;
        text.AppendLine($"Baum: {GeometryRowsText()}");
        var all = AllElementsOnText();
        text.AppendLine($"Alle an: {all}");

        var first = GeometryItems[0];
        // The line count is taken while the element is still visible.
        var ownLines = first.Wire.Count;

        // Element aus : die Linien dieses Elements gehen weg, die anderen bleiben.
        first.Visible = false;
        await Task.Delay(100);
        text.AppendLine($"{first.Name} aus (eigene Linien {ownLines}): {AllElementsOnText()}; Baum {GeometryRowsText()}");
        _viewport.SaveScreenshot(stem + "_geo_aus.png");

        // Element wieder an — und nichts anderes ist anders als vorher.
        first.Visible = true;
        // The result is compared against the all-on text captured before anything was hidden.
        text.AppendLine($"{first.Name} wieder an: {AllElementsOnText()}, gleich {AllElementsOnText() == all}");

        // Die Art weg : Element und Knoten gehen mit, die anderen Arten bleiben stehen.
        var plane = GeometryGroup(first.Element.Kind);
        plane.VisibleState = false;
        text.AppendLine($"Knoten {plane.Name} aus: {AllElementsOnText()}; Baum {GeometryRowsText()}");

        // Wieder an, auch den Knoten.
        plane.VisibleState = true;

        // Den Knoten ausklappen/zuklappen verändert das Bild nicht — es ist nur die Ansicht.
        plane.IsExpanded = false;
        text.AppendLine($"Knoten {plane.Name} zu: Baum {GeometryRowsText()}, Bild {AllElementsOnText()}");
        plane.IsExpanded = true;

        // Die Zeile des Elements überstreichen und anklicken.
        if (window is not null)
        {
            await Task.Delay(100);
            text.Append(window.GeometryListForTest());
            text.AppendLine($"Nach Überstreichen und Zeilenwahl: Baum {GeometryRowsText()}, {AllElementsOnText()}");
            if (_geometryRelation is { } relation)
            {
                text.AppendLine($"Gewählt per Zeile: {GeometryRelationTitle}, Abstand {relation.DistanceText}, Winkel {relation.AngleText}");
            }
            RealWindowShot(window, stem + "_geo_liste.png");
        }

        // Every item is switched back on at the end, whatever the earlier steps left behind.
        foreach (var item in GeometryItems)
        {
            item.Visible = true;
        }
        return text.ToString();
    }

    /// <summary>
    /// Das Gizmo wird im Bild gezogen, der Mittelpunkt kommt aus den gewählten Objekten.
    /// </summary>
    private void InitGizmo()
    {
        _viewport.GizmoCenter = GizmoCenterNow;
        _viewport.GizmoDragStarted += OnGizmoStarted;
        _viewport.GizmoDragChanged += OnGizmoChanged;
        _viewport.GizmoDragEnded += OnGizmoEnded;
    }

    /// <summary>Wohin das Gizmo jetzt am Objekt gehen soll, 3D-Koordinaten, sonst <c>null</c>.</summary>
    private Vec3d? GizmoCenterNow()
    {
        // The gizmo has a centre only while the Transform panel is open.
        if (_activePanel != "Transform")
        {
            return null;
        }
        var bounds = Bounds3d.Empty;
        foreach (var o in TransformTargets)
        {
            // Ausgeblendete Objekte haben keinen Griff und geben dem Gizmo keinen Mittelpunkt.
            if (!o.Visible)
            {
                continue;
            }
            var local = _scene.ToScene(o.Model, o.Model.LocalBounds);
            bounds.Include(local);
        }
        // When no target is visible, there is no centre.
        return bounds.IsEmpty ? null : bounds.Center;
    }

    /// <summary>Das Ziehen fängt an : der Stand vor der Bewegung kommt fest.</summary>
    private void OnGizmoStarted(GizmoPart part, Vec3d center)
    {
        // Only visible targets are captured, so hidden objects are never moved by the drag. Pose
        // is kept for cancelling and BasePose travels along with it.
        _gizmoBefore = TransformTargets
            .Where(t => t.Visible)
            .Select(t => (t, t.Model.Pose, t.Model.BasePose))
            .ToList();
        _gizmoPivot = center;
        _gizmoValue = 0;
        _gizmoText = "";
        // The fields are captured here because ShowGizmoInFields overwrites them during the drag,
        // and RestoreGizmoFields needs the old values back on cancel.
        _gizmoFields = (MoveX, MoveY, MoveZ, RotateX, RotateY, RotateZ);
    }

    /// <summary>
    /// Die Zahl zum Mitlesen in den Lagefeldern, gerundet.
    /// Das Gizmo greift eine Achse, die anderen zwei Felder stehen auf null.
    /// </summary>
    private void ShowGizmoInFields(bool move, int axis, double value)
    {
        // A move rounds to the display decimals, clamped to 0..4, and a rotation always rounds to
        // 2. With 3 decimals, 12.34567 shows as 12.346 for a move and 12.35 for a rotation.
        var digits = move ? Math.Clamp(MeasureFormat.Decimals, 0, 4) : 2;
        double At(int a) => a == axis ? Math.Round(value, digits) : 0;
        if (move)
        {
            MoveX = At(0);
            MoveY = At(1);
            MoveZ = At(2);
        }
        else
        {
            RotateX = At(0);
            RotateY = At(1);
            RotateZ = At(2);
        }
    }

    /// <summary>Die Felder vor dem Ziehen herholen, sonst bliebe die letzte Zahl dort stehen wenn die Bewegung verworfen wird.</summary>
    private void RestoreGizmoFields()
    {
        (MoveX, MoveY, MoveZ, RotateX, RotateY, RotateZ) = _gizmoFields;
    }

    /// <summary>
    /// Die Zahl während des Ziehens geht aus dem Stand vor dem Ziehen hervor und ersetzt ihn, eine Mausbewegung ist ein einziger Schritt.
    /// </summary>
    private void OnGizmoChanged(GizmoPart part, double value)
    {
        if (_gizmoBefore is null)
        {
            return;
        }
        _gizmoValue = value;
        var axis = TransformGizmo.AxisIndex(part);
        var move = _gizmoMove = TransformGizmo.IsMove(part);
        // Each change rebuilds the pose from the snapshot taken at drag start instead of adding to
        // the current pose, because value is the total since the drag began. Moving to 2 and then
        // to 5 puts the object at start + 5, not start + 7.
        var step = move
            ? RigidTransform.Translation(TransformGizmo.AxisVector(axis) * value)
            : RigidTransform.RotationAbout(axis, value, _gizmoPivot);
        foreach (var (t, before, _) in _gizmoBefore)
        {
            t.Model.Pose = step.After(before);
        }
        _gizmoText = move
            ? L.F("In {0} verschoben um {1}", "XYZ"[axis], MeasureFormat.Value(value))
            : L.F("Um {0} gedreht um {1:0.##}°", "XYZ"[axis], value);
        StatusText = _gizmoText;
        ShowGizmoInFields(move, axis, value);
        OnPropertyChanged(nameof(CurrentMatrixText));
    }

    /// <summary>
    /// bleibt der Stand stehen, wird er Teil der Arbeit und kommt in den Verlauf, Escape oder eine Bewegung von null lässt das alte Gespeicherte bzw. den Stand vor dem Ziehen stehen.
    /// </summary>
    private void OnGizmoEnded(bool commit)
    {
        // The snapshot is cleared before anything else, so a second end or a late change event for
        // the same drag finds null and does nothing.
        var before = _gizmoBefore;
        _gizmoBefore = null;
        if (before is null)
        {
            return;
        }

        // A drag that ends at exactly 0 is handled like a cancel: it restores the poses and the
        // fields and pushes no undo step. Only a real cancel sets the status message.
        if (!commit || _gizmoValue == 0)
        {
            foreach (var (t, pose, _) in before)
            {
                t.Model.Pose = pose;
            }
            RestoreGizmoFields();
            if (!commit)
            {
                StatusText = L.T("Abgebrochen, die Lage ist wie zuvor.");
            }
            // Die Deviation nach dem Ziehen rechnen, sonst steht der Zweig nach dem Loslassen kurz auf leer 
            // und füllt sich erst beim nächstne Umschalten nach.
            AfterTransform(false);
            return;
        }

        // The pose is read before ForgetDeviationOf and written back after it, so the dragged pose
        // survives that call. BasePose is then set to the same pose, which makes the dragged
        // position the new base.
        foreach (var (t, _, base0) in before)
        {
            var pose = t.Model.Pose;
            // Der Stand vor dem Ziehen zählte nicht als Arbeit, also auch keine Abweichung davon.
            ForgetDeviationOf(t);
            t.Model.Pose = pose;
            t.Model.BasePose = pose;
            t.Refresh();
        }
        RememberAlignStart(before);
        // Verschieben und drehen können sich am selben Objekt abwechseln : was null ist, wird zum Schritt vom Anfang, 
        // sonst ist die Marke veraltet und die letzte Zahl steht im Bild, bis im Menü erneut gewählt wird.
        RememberFieldStep(_gizmoMove, before, PushPoseUndo(before, _gizmoText, false));
        StatusText = L.F("{0}. Strg+Z nimmt es zurück.", _gizmoText);
        AfterTransform(false);
    }

    /// <summary>
    /// Ein Durchlauf : das Gizmo einblenden, auf die Verschieben-Achse X klicken, wieder raus, alles rückgängig.
    /// Protokolliert nur Zahlen, die sich nachrechnen lassen.
    /// </summary>
    internal async Task<string> GizmoForTestAsync(string stem)
    {
        var text = new StringBuilder();
        var window = Application.Current.MainWindow as MainWindow;

        // Ein Objekt, das links gewählt ist und eines, das nebenbei gewählt wird.
        var picked = Objects.FirstOrDefault(o => o.Visible) ?? Objects[0];
        Selected = picked;
        var second = Objects.Count > 1 ? Objects[1] : null;
        if (second is not null)
        {
            SelectRows([picked, second]);
        }
        text.AppendLine($"Ausgewählt: {string.Join(", ", SelectedObjects.Select(o => o.Name))} (links: {picked.Name})");

        // The Transform panel has to be open, otherwise GizmoCenterNow returns null.
        ActivePanel = "Transform";
        await Task.Delay(200);
        if (window is not null)
        {
            window.ShowGizmoForTest(GizmoPart.MoveX);
            window.ClickGizmoForTest(duringHover: true);
            text.Append(window.GizmoForTest());
            RealWindowShot(window, stem + "_gizmo_move.png");

            window.ShowGizmoForTest(GizmoPart.RotateZ);
            window.ClickGizmoForTest(duringHover: true);
            text.Append(window.GizmoForTest());
            RealWindowShot(window, stem + "_gizmo_rotate.png");
        }

        // Two undos, one for the move click and one for the rotation click.
        UndoLast();
        UndoLast();
        text.AppendLine($"Zurückgenommen: {StatusText}");

        // The poses after the undos: both objects are back where they started.
        foreach (var o in SelectedObjects)
        {
            text.AppendLine($"{o.Name}: Lage {(o.Model.Pose.IsIdentity ? "wie in der Datei" : AffineMatrixParser.Format(o.Model.Pose))}");
        }
        window?.ShowGizmoForTest(null);
        SelectRows([]);
        ActivePanel = "";
        return text.ToString();
    }

    /// <summary>Schon eine Gruppe in der Szene  ?</summary>
    public bool HasSceneGroups => SceneGroups.Count > 0;

    /// <summary>
    /// Die gewählte Zeile
    /// </summary>
    public object? SelectedRow
    {
        get => (object?)_selectedContainer ?? Selected;
        set
        {
            var wasContainer = _selectedContainer;
            var wasObject = Selected;
            _selectedContainer = value as ISceneContainer;
            // A container row selects its first member, and an empty container selects nothing.
            SetSelected(_selectedContainer is { } container ? container.Members.FirstOrDefault() : value as SceneObjectViewModel);
            // Roles are assigned when a different object is picked, and also when the same object
            // is picked again coming from a container row.
            if (value is SceneObjectViewModel picked && (!ReferenceEquals(picked, wasObject) || wasContainer is not null) && RolesFollowSelection)
            {
                AssignMeasuredFrom(picked);
            }
            // Roles from a file or group are reassigned only when the selected container actually
            // changes.
            if (ReferenceEquals(wasContainer, _selectedContainer))
            {
                return;
            }
            // Eine CAD-Datei ist die Vorlage ihrer Teile — wird sie ausgewählt, rücken die Objekte in die Rollen .
            if (_selectedContainer is ScanFileViewModel file && file.IsGeomagicProject)
            {
                AssignRolesFrom(file, RolesFollowSelection);
            }
            else if (_selectedContainer is SceneGroupViewModel group)
            {
                AssignRolesAmong(group.Members, RolesFollowSelection);
            }
        }
    }

    /// <summary>Der zugeklappte Kasten, zu dem ein Objekt gehört, wenn es überhaupt einer ist.</summary>
    private static ISceneContainer? CollapsedRowOf(SceneObjectViewModel? o)
    {
        // A collapsed group wins over a collapsed scan file for the same object.
        var group = o?.Group;
        if (group is not null && !group.IsExpanded)
        {
            return group;
        }
        var file = o?.ScanFile;
        return file is not null && !file.IsExpanded ? file : null;
    }

    /// <summary>
    /// Die im Baum markierten Zeilen übernehmen : ein Kasten zählt als alle seine Objekte.
    /// </summary>
    internal void SelectRows(IEnumerable<object> rows)
    {
        var list = rows.ToList();
        var before = _selectedObjects;
        _selectedRows = list;
        SelectedObjects = ObjectsOf(list);
        // The row count decides this, not the object count. A single container row, however large,
        // never reassigns roles, and neither does a selection whose objects did not change.
        if (list.Count >= 2 && !before.SequenceEqual(_selectedObjects))
        {
            AssignRolesAmong(_selectedObjects, RolesFollowSelection);
        }
    }

    /// <summary>
    /// Containers expand to their members. Duplicates are dropped, keeping the first occurrence, so
    /// the order follows the rows.
    /// </summary>
    private static List<SceneObjectViewModel> ObjectsOf(IEnumerable<object> rows) => rows
        .SelectMany<object, SceneObjectViewModel>(r => r switch
        {
            ISceneContainer container => container.Members,
            SceneObjectViewModel o => [o],
            _ => [],
        })
        .Distinct()
        .ToList();

    /// <summary>Die Mitglieder des Kastens haben sich geändert, folgt wer an ihm hing.</summary>
    internal void ContainerMembersChanged(ISceneContainer container)
    {
        // A container that is among the marked rows takes precedence. The single selected
        // container is followed only when no rows are marked.
        if (_selectedRows.Contains(container))
        {
            SelectedObjects = ObjectsOf(_selectedRows);
        }
        else if (ReferenceEquals(_selectedContainer, container) && _selectedRows.Count == 0)
        {
            SelectedObjects = container.Members.ToList();
        }
    }

    public ICommand CloseScanFileCommand => _closeScanFileCommand ??= new RelayCommand(p =>
    {
        if (p is ScanFileViewModel file)
        {
            RemoveWithUndo(file.Members.ToList());
        }
    }, viewAction: true);

    /// <summary>Den gewählten Objekten im Baum einen Rahmen geben, immer über alle gewählten.</summary>
    public ICommand NewGroupCommand => _newGroupCommand ??= new RelayCommand(
        NewGroupFromSelection,
        () => GroupTargets().Count > 0, false);

    /// <summary>Gewählte Objekte wieder aus ihrer Gruppe nehmen.</summary>
    public ICommand LeaveGroupCommand => _leaveGroupCommand ??= new RelayCommand(LeaveGroup, viewAction: false);

    /// <summary>Gruppe auflösen (Rahmen ist fort, die Objekte bleiben).</summary>
    public ICommand DissolveGroupCommand => _dissolveGroupCommand ??= new RelayCommand(p =>
    {
        if (p is SceneGroupViewModel group)
        {
            DissolveGroup(group);
        }
    }, viewAction: false);

    /// <summary>Gruppe samt ihrer Objekte aus der Szene.</summary>
    public ICommand CloseGroupCommand => _closeGroupCommand ??= new RelayCommand(p =>
    {
        if (p is SceneGroupViewModel group)
        {
            RemoveWithUndo(group.Members.ToList());
        }
    }, viewAction: true);

    /// <summary>Doppelklick darauf macht den Namen einzeln änderbar.</summary>
    public ICommand RenameGroupCommand => _renameGroupCommand ??= new RelayCommand(p =>
    {
        if (p is SceneGroupViewModel group)
        {
            group.IsRenaming = true;
        }
    }, viewAction: false);

    /// <summary>
    /// Was gruppiert wird: die gewählten Objekte, oder das links gewählte, wenn es nicht
    /// dazugehört; ein Objekt aus einer Datei bringt alle Objekte dieser Datei mit.
    /// </summary>
    private List<SceneObjectViewModel> GroupTargets()
    {
        var selected = Selected;
        // If the left-selected object is not part of the multi-selection, only that object is
        // grouped.
        IReadOnlyList<SceneObjectViewModel> source = selected is null || SelectedObjects.Contains(selected)
            ? SelectedObjects
            : [selected];
        return source
            .SelectMany(o =>
            {
                var scan = o.ScanFile;
                return scan is null
                    ? new[] { o }
                    : Objects.Where(x => x.ScanFile == scan);
            })
            .Where(Objects.Contains)
            .Distinct()
            .ToList();
    }

    private void NewGroupFromSelection()
    {
        var targets = GroupTargets();
        if (targets.Count == 0)
        {
            // Ohne Meldung wäre der Knopf stumm.
            StatusText = L.T("Erst links Objekte wählen (Strg, Shift), dann gruppieren.");
            return;
        }
        // The undo snapshot is taken before any Group is changed, so undoing restores the previous
        // membership of every object.
        PushGroupUndo(L.T("Gruppierung zurückgenommen"));
        var group = new SceneGroupViewModel(this, NextGroupName());
        foreach (var o in targets)
        {
            o.Group = group;
        }
        SyncSceneRows();
        SelectedRow = group;
        group.IsRenaming = true;
        StatusText = L.F("{0}: {1}. Namen eingeben, Enter übernimmt.", group.Name, group.MemberCountText);
    }

    /// <summary>
    /// Die gewählten Objekte in eine bestehende Gruppe legen.
    /// </summary>
    internal void AddSelectionToGroup(SceneGroupViewModel group)
    {
        // Objects already in this group are skipped. When none remain, no undo step is pushed.
        var targets = GroupTargets().Where(o => !ReferenceEquals(o.Group, group)).ToList();
        if (targets.Count == 0)
        {
            return;
        }
        PushGroupUndo(L.F("Zuordnung zu „{0}“ zurückgenommen", group.Name));
        foreach (var o in targets)
        {
            o.Group = group;
        }
        group.IsExpanded = true;
        SyncSceneRows();
        StatusText = group.Name + ": " + group.MemberCountText + ".";
    }

    private void LeaveGroup()
    {
        var targets = GroupTargets().Where(o => o.Group is not null).ToList();
        if (targets.Count == 0)
        {
            return;
        }
        PushGroupUndo(L.T("Objekte wieder in der Gruppe"));
        foreach (var o in targets)
        {
            o.Group = null;
        }
        SyncSceneRows();
    }

    private void DissolveGroup(SceneGroupViewModel group)
    {
        // The members are copied first. The copy is still needed for members[0] after the group
        // has been emptied.
        var members = group.Members.ToList();
        PushGroupUndo(L.F("Gruppe „{0}“ wieder da", group.Name));
        foreach (var o in members)
        {
            o.Group = null;
        }
        SyncSceneRows();
        if (members.Count > 0)
        {
            SelectedRow = members[0];
        }
        StatusText = L.F("Gruppe „{0}“ aufgelöst, die Objekte bleiben. Strg+Z stellt sie wieder her.", group.Name);
    }

    internal void RenameGroup(SceneGroupViewModel group, string name)
    {
        group.IsRenaming = false;
        // The name is trimmed. An empty or unchanged name leaves everything as it was and pushes
        // no undo, but the rename mode still ends.
        name = name.Trim();
        if (name.Length == 0 || name == group.Name)
        {
            return;
        }
        var old = group.Name;
        group.Name = name;
        _undo.Push(new UndoStep(L.F("Gruppe heißt wieder „{0}“", old), () => group.Name = old));
    }

    /// <summary>Kopfzeile einer Gruppe auf- oder zugeklappt.</summary>
    internal void GroupExpansionChanged(SceneGroupViewModel group) => ContainerExpansionChanged(group);

    internal void ContainerExpansionChanged(ISceneContainer container)
    {
        // Nur ein Umfaltern des angezeigten Kastens bewegt die Markierung.
        var showing = _selectedContainer is null
            || _selectedContainer is ScanFileViewModel file && ReferenceEquals(file.Group, container);
        if (!container.IsExpanded && Selected is { } o && container.Members.Contains(o) && showing)
        {
            SelectedRow = container;
        }
        SyncSceneRows();
    }

    /// <summary>Nächste freie Nummer nach dem Muster „Gruppe 2“; eine frei gewordene Nummer wird wieder vergeben.</summary>
    private string NextGroupName()
    {
        var taken = SceneGroups.Select(g => g.Name).ToHashSet();
        // Numbering starts at 1, so with taken {Gruppe 1, Gruppe 3} the result is Gruppe 2. The
        // loop ends because the taken set is finite.
        for (var number = 1; ; number++)
        {
            var name = L.F("Gruppe {0}", number);
            if (!taken.Contains(name))
            {
                return name;
            }
        }
    }

    /// <summary>Der getippte Name, doppelt , bekommt eine laufende Nummer dahinter.</summary>
    private string UniqueGroupName(string name)
    {
        // An empty name falls back to the default numbered name.
        if (name.Length == 0)
        {
            return NextGroupName();
        }
        var taken = SceneGroups.Select(g => g.Name).ToHashSet();
        if (!taken.Contains(name))
        {
            return name;
        }
        int number;
        // The suffix starts at 2. If both "A" and "A (2)" exist, the result is "A (3)".
        for (number = 2; taken.Contains($"{name} ({number})"); number++)
        {
        }
        return $"{name} ({number})";
    }

    private void PushGroupUndo(string text)
    {
        // All objects are recorded, including those whose group is null, so undo also takes
        // objects out of groups they joined.
        var before = Objects.Select(o => (o, o.Group)).ToList();
        _undo.Push(new UndoStep(text, () =>
        {
            foreach (var (o, group) in before)
            {
                o.Group = group;
            }
            SyncSceneRows();
        }));
    }
}
