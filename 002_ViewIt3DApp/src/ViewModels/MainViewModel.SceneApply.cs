using System.IO;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Services;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>The data behind the whole window: the objects on screen, which one is selected, and everything the panels show.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private async Task<List<string>> ApplySceneObjectsAsync(SceneDocument document, List<(SceneObjectEntry Entry, string Found)> resolved)
    {
        var problems = new List<string>();
        var origin = _scene.Origin ?? Vec3d.Zero;
        var current = Objects.ToList();                   // what is on screen now
        var byEntry = new Dictionary<SceneObjectEntry, SceneObjectViewModel>();
        // Scan extras whose object is not on screen yet while their scan file has not been read in in detail
        // are left out here, so they cannot grab a plain object of the same file.
        // Everything else is looked for by file: first by file and name, then by file alone, so a name
        // typed anew does not give the same geometry twice.
        foreach (var (entry, found) in resolved)
        {
            if (IsScanExtra(entry.Name)
                && !current.Any(o => string.Equals(o.Path, found, StringComparison.OrdinalIgnoreCase) && o.Name == entry.Name)
                && _scanSessions.Any(s => !s.Scan.DetailsLoaded && string.Equals(s.Scan.Path, found, StringComparison.OrdinalIgnoreCase)))
                continue;
            var match = current.FirstOrDefault(o => string.Equals(o.Path, found, StringComparison.OrdinalIgnoreCase) && o.Name == entry.Name)
                        ?? current.FirstOrDefault(o => string.Equals(o.Path, found, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                problems.Add(L.F("Nicht geladen: {0}", entry.Name));
                continue;
            }
            current.Remove(match);
            byEntry[entry] = match;
        }
        foreach (var o in current) Remove(o);              // nothing of the old scene may linger

        // the groups first, so that the objects arrive in them straight away
        var groups = document.Groups.Select(e => new SceneGroupViewModel(this, e.Name)).ToList();
        for (var i = 0; i < groups.Count; i++) groups[i].SetExpandedQuietly(document.Groups[i].Expanded);

        // bring the objects into the order they were saved in, then give them their settings
        var index = 0;
        foreach (var entry in document.Objects)
        {
            if (!byEntry.TryGetValue(entry, out var vm)) continue;
            Objects.Move(Objects.IndexOf(vm), index++);
            ApplySceneObject(entry, vm, problems);
            if (entry.Group is { } gi && gi >= 0 && gi < groups.Count) vm.Group = groups[gi];
            if (entry.ScanExpanded is { } open) vm.ScanFile?.SetExpandedQuietly(open);
        }
        SyncSceneRows();

        _measureCounter = 0;
        Measurements.Clear();
        foreach (var m in document.Measurements)
            Measurements.Add(new Measurement(++_measureCounter, ToVec(m.A, default), ToVec(m.B, default),
                Enum.IsDefined((MeasureKind)m.Kind) ? (MeasureKind)m.Kind : default, m.Angle));
        ApplySceneGeometry(document.Geometry);

        _sectionViewNormal = ToVec(document.Section.ViewNormal, new Vec3d(0, 0, -1));
        _sectionAxis = Math.Clamp(document.Section.Axis, 0, 3);
        _sectionPosition = Math.Clamp(document.Section.Position, 0, 1);
        _sectionFlip = document.Section.Flip;
        _sectionEnabled = document.Section.Enabled;
        OnPropertyChanged(nameof(SectionAxis));
        OnPropertyChanged(nameof(SectionPosition));
        OnPropertyChanged(nameof(SectionFlip));
        OnPropertyChanged(nameof(SectionEnabled));
        SectionChanged();

        var deviation = document.Deviation;
        // Reference and measured data are stored as indices into the saved object list.
        SceneObjectViewModel? Saved(int? index) =>
            index is { } i && i >= 0 && i < document.Objects.Count && byEntry.TryGetValue(document.Objects[i], out var vm) ? vm : null;
        Reference = Saved(deviation.Reference);
        Measured = Saved(deviation.Measured);
        Range = deviation.Range;
        SetTolerances(deviation.Tolerance, deviation.ToleranceBelow ?? deviation.Tolerance);  // older files: one value for both sides
        Range = deviation.Range;
        if (deviation.RangeBelow is { } rb) RangeBelow = rb;
        ToleranceBand = deviation.Band;
        Prealign = deviation.Prealign;
        Locks = (AxisLocks)(deviation.Locks & 0x3F);
        FineRadius = deviation.FineRadius;
        FineMaxShift = deviation.FineMaxShift;
        FineMaxAngle = deviation.FineMaxAngle;
        ActivePanel = document.ActivePanel;

        if (Objects.Count > 0) Selected = Objects[0];
        AfterSceneChanged();

        if (deviation.Computed && CanAnalyse)
        {
            DeviationFlags.Clear();
            _flagCounter = 0;
            foreach (var vm in byEntry.Values) vm.Visible = true;  // ApplySceneObject hid some: the check must see everything
            await ComputeDeviationAsync();  // the saved tolerances stay
            foreach (var (entry, vm) in byEntry) vm.Visible = entry.Visible;  // applied after the check: it must see everything
            // the red marks go back up as well, with the texts and arrows the inspector had put on them; the
            // marks are remembered as scene coordinates, so they can measure again
            var flags = document.Deviation.FlagKinds;
            for (var i = 0; i < document.Deviation.Flags.Count; i++)
            {
                var point = ToVec(document.Deviation.Flags[i], default);
                var kind = (FlagKind)(i < flags.Count && Enum.IsDefined((FlagKind)flags[i]) ? flags[i] : 0);
                var deviationHere = _deviationService.DeviationAt(point - origin);
                if (deviationHere is not { } value) continue;
                DeviationFlags.Add(new DeviationFlag(++_flagCounter, point, value, DeviationColor(value), kind)
                {
                    Visible = i >= document.Deviation.FlagHidden.Count || !document.Deviation.FlagHidden[i],
                    Offset = i < document.Deviation.FlagOffsets.Count && document.Deviation.FlagOffsets[i] is { Length: 2 } o
                        ? new System.Numerics.Vector2((float)o[0], (float)o[1]) : null,
                });
            }
            UpdateDeviationDisplay();
        }
        else if (deviation.Computed)
            problems.Add(L.T("Abweichung nicht neu berechnet: Referenz oder Messdaten fehlen."));

        ApplySceneCamera(document.Camera, origin);
        RefreshPartList();
        RefreshScanPanel();
        return problems;
    }

    /// <summary>Bring the settings back onto one object: its placing, colour, look and visibility, and the
    /// settings of its parts.</summary>
    private void ApplySceneObject(SceneObjectEntry entry, SceneObjectViewModel o, List<string> problems)
    {
        var obj = o.Model;
        if (entry.OwnPose) obj.LeavePose();                       // the location it was saved at, not the shared one
        obj.Pose = ScenePose.FromArray(entry.Pose);
        obj.BasePose = ScenePose.FromArray(entry.BasePose);
        o.Color = PaletteColorOf(entry.Color);
        o.UseFileColors = !entry.UseOwnColor;
        obj.ColorByHeight = entry.ColorByHeight;
        obj.PointColors = entry.PointColors;
        obj.ColorScale = entry.ColorScale;
        o.RefreshPointColors();
        o.TransparencyPercent = entry.Transparency * 100;       // TransparencyPercent writes the whole
        o.Transparent = entry.Transparent;                      //   thing through to the triangle parts
        if (entry.ShowDirections is { } show && o.HasDirections) o.ShowDirections = show;
        o.IsExpanded = entry.Expanded;
        o.Visible = entry.Visible;
        // setting that is in the tree goes back onto the pieces the tree knows
        var missing = o.ApplySavedParts(entry.HiddenParts, entry.PartColors, entry.RemovedParts)
                    + o.ApplySavedPartTransparency(entry.PartTransparency);
        if (missing > 0)
            problems.Add(L.F("{0}: {1} Teilenummern gibt es nicht mehr, die Datei hat sich wohl geändert.",
                         entry.Name, missing));
        o.Refresh();
    }

    private static PaletteColor PaletteColorOf(string hex)
    {
        System.Windows.Media.Color color;
        try { color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); }
        catch (FormatException) { return ObjectPalette.Colors[0]; }
        return ObjectPalette.Colors.FirstOrDefault(p => p.Color.R == color.R && p.Color.G == color.G && p.Color.B == color.B)
               ?? new PaletteColor(hex, System.Windows.Media.Color.FromRgb(color.R, color.G, color.B)); // a colour of another program: still named
    }

    private void ApplySceneCamera(SceneCamera saved, Vec3d origin)
    {
        var camera = _viewport.Camera;
        Perspective = saved.Perspective;
        camera.SetBasis(ToVec(saved.Forward, camera.Forward), ToVec(saved.Up, camera.Up));
        camera.Eye = ToVec(saved.Eye, default) - origin;
        camera.FocusDistance = saved.FocusDistance;
        camera.OrthoHalfHeight = saved.OrthoHalfHeight;
        _viewport.UserMovedCamera = true;  // the view the project remembered: keep it even if a file gets
        _viewport.Invalidate();            //   loaded or shown afterwards
    }

    /// <summary>Builds a scene on screen and saves it, so the test can read the file exactly as the program
    /// wrote it and can reopen it.</summary>
    internal async Task<string> SceneFileForTestAsync(string stem)
    {
        var text = new System.Text.StringBuilder();
        var scenePath = stem + "_szene.vit3d";
        void check(string what, bool ok) => text.AppendLine((ok ? "  ja:    " : "  NEIN:  ") + what);
        if (Objects.Count < 3) return "Braucht mindestens 3 Objekte.";
        var blue = Objects[0];
        var imported = Objects[1];
        var hidden = Objects[2];

        blue.Color = ObjectPalette.Colors[3];
        var motion = imported.Model;
        motion.Pose = RigidTransform.FromSmall(0.2, 0.3, -0.1, new Vec3d(1.5, -2.5, 3.5))
                      .After(RigidTransform.Scale(1.25));
        imported.Model.BasePose = imported.Model.Pose;
        hidden.Visible = false;
        Selected = blue;
        SelectedObjects = [blue, imported];
        NewGroupFromSelection();
        var group = blue.Group!;
        RenameGroup(group, "Prüfgruppe");
        group.IsExpanded = false;
        Shading = ShadingMode.Shaded;
        PointSize = 6.5;
        ColorScale = ColorScale.Viridis;
        MeasureForTest();
        ActivePanel = "Measure";
        SectionAxis = 0; SectionPosition = 0.8; SectionEnabled = true;
        Tolerance = 0.25; Range = 2.0;
        Reference = blue; Measured = imported;
        var camera = _viewport.Camera;
        camera.Orbit(0.7, 0.3, camera.Eye + camera.Forward * camera.FocusDistance);
        _viewport.UserMovedCamera = true;
        _viewport.Invalidate();
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(10));
        _viewport.SaveScreenshot(stem + "_szene_vorher.png");

        var savedPose = imported.Model.Pose;
        var eye = camera.Eye; var forward = camera.Forward; var up = camera.Up; var focus = camera.FocusDistance;
        var names = Objects.Select(o => o.Name).ToArray();

        WriteSceneFile(scenePath);
        var sceneBytes = new FileInfo(scenePath).Length;
        text.AppendLine($"Szenendatei: {sceneBytes:N0} Byte, Geometrie zusammen {Objects.Sum(o => o.Model.GpuBytes):N0} Byte");
        check("Datei klein (unter 64 KB)", sceneBytes < 64 * 1024);

        // wipe the screen back first, then open the file again
        SectionEnabled = false; Shading = ShadingMode.Wireframe; PointSize = 2.5; ColorScale = ColorScale.Turbo;
        ActivePanel = ""; Tolerance = 0.1;               // nothing of what was set before may survive
        var notice = await OpenSceneAsync(scenePath);
        check("keine Hinweise beim Öffnen: „" + notice + "“", notice.Length == 0);
        check("Objekte und Reihenfolge", Objects.Select(o => o.Name).SequenceEqual(names));
        var blue2 = Objects[0]; var imported2 = Objects[1]; var hidden2 = Objects[2];
        check("Farbe: " + blue2.Color.Name, blue2.Color == ObjectPalette.Colors[3]);
        check("Lage auf die letzte Stelle genau", imported2.Model.Pose == savedPose && imported2.Model.BasePose == savedPose);
        check("Sichtbarkeit", blue2.Visible && imported2.Visible && !hidden2.Visible);
        check("Gruppe mit Name, zugeklappt, gleiche Objekte",
            blue2.Group is { Name: "Prüfgruppe", IsExpanded: false } && ReferenceEquals(blue2.Group, imported2.Group) && hidden2.Group is null);
        check("Zeilen im Baum: Gruppe und ein Objekt", SceneRows.Count == 2 && SceneRows[0] is SceneGroupViewModel && ReferenceEquals(SceneRows[1], hidden2));
        check("Darstellung", Shading == ShadingMode.Shaded && PointSize == 6.5 && ColorScale == ColorScale.Viridis);
        check("Maß", Measurements.Count == 1);
        check("Schnitt", SectionEnabled && SectionAxis == 0 && SectionPosition == 0.8);
        check("Panel", ActivePanel == "Measure");
        check("Referenz, Messdaten, Toleranz", ReferenceEquals(Reference, blue2) && ReferenceEquals(Measured, imported2) && Tolerance == 0.25 && Range == 2.0);
        check("Kamera", (camera.Eye - eye).Length < 1e-9 && (camera.Forward - forward).Length < 1e-9
                        && (camera.Up - up).Length < 1e-9 && camera.FocusDistance == focus);

        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(10));
        _viewport.SaveScreenshot(stem + "_szene_nachher.png");
        var diffPixels = DifferentPixels(stem + "_szene_vorher.png", stem + "_szene_nachher.png");
        check($"Bild davor und danach gleich: {diffPixels} abweichende Bildpunkte", diffPixels == 0);
        var afterCount = Objects.Count;
        UndoLast();
        check($"Strg+Z: vorherige Szene wieder da ({Objects.Count} Objekte)", Objects.Count == afterCount * 2);

        // a file that is gone: its own notice, and the objects that are there are shown
        foreach (var o in Objects.ToList()) Remove(o);
        var brokenScene = ViewIt3D.Core.Services.SceneFile.Read(scenePath);
        brokenScene.Objects[2].Path = Path.Combine(Path.GetDirectoryName(scenePath)!, "gibt_es_nicht", "weg.stl");
        var fehltPath = stem + "_szene_fehlt.vit3d";
        ViewIt3D.Core.Services.SceneFile.Write(fehltPath, brokenScene);
        notice = await OpenSceneAsync(fehltPath);
        check("fehlende Datei gemeldet: „" + notice + "“", notice.Contains("weg.stl"));
        check("die übrigen sind da", Objects.Count == 2);

        // a file that is not a scene: said so, and the screen stays clean
        foreach (var o in Objects.ToList()) Remove(o);
        var broken = stem + "_szene_kaputt.vit3d";
        File.WriteAllText(broken, "{ das ist keine Szene");
        notice = await OpenSceneAsync(broken);
        check("kaputte Datei gemeldet: „" + notice + "“", notice.Contains("nicht geöffnet") && Objects.Count == 0);

        // the file paths must carry the scene when it is moved. What is tested here is what the file now holds:
        // each object's own path and the same path counted from the scene, so the folder can be found again
        // wherever the scene is moved, renamed or carried to another computer.
        var root = stem + "_umzug";
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
        var project = Path.Combine(root, "projekt");
        Directory.CreateDirectory(Path.Combine(project, "daten"));
        var oldScene = ViewIt3D.Core.Services.SceneFile.Read(scenePath);
        foreach (var o in oldScene.Objects)
        {
            var target = Path.Combine(project, "daten", Path.GetFileName(o.Path));
            File.Copy(o.Path, target);
            o.Path = target;
        }
        var projectScene = Path.Combine(project, "szene.vit3d");
        ViewIt3D.Core.Services.SceneFile.Write(projectScene, oldScene);
        var written = File.ReadAllText(projectScene);
        check("Szene enthält absolute und relative Wege", written.Contains("\"path\":") && written.Contains("\"relativePath\": \"daten\\\\"));
        // 1: moved a directory deeper. 1b: renamed the whole project folder: the stored absolute path is gone,
        // so the relative path must find the folder on its own (the order of the two steps matters, otherwise
        // this tests nothing new).
        var deeper = Path.Combine(root, "anderswo", "tief");
        Directory.CreateDirectory(deeper);
        var projectTwo = Path.Combine(deeper, "szene.vit3d");
        File.Copy(projectScene, projectTwo);
        var step = await SceneFileForTestAsync2(projectTwo, Path.Combine(project, "daten"));
        check(projectTwo, step);
        var renamed = Path.Combine(root, "umbenannt");
        Directory.Move(project, renamed);
        step = await SceneFileForTestAsync2(Path.Combine(renamed, "szene.vit3d"), Path.Combine(renamed, "daten"));
        check(Path.Combine(renamed, "szene.vit3d"), step);
        Directory.Move(renamed, project);
        // 2: copied to another computer, the project folder under its own name somewhere else
        var moved = Path.Combine(root, "kopie");
        Directory.CreateDirectory(Path.Combine(moved, "daten"));
        foreach (var f in Directory.GetFiles(Path.Combine(project, "daten"))) File.Copy(f, Path.Combine(moved, "daten", Path.GetFileName(f)));
        File.Copy(projectScene, Path.Combine(moved, "szene.vit3d"));
        step = await SceneFileForTestAsync2(Path.Combine(moved, "szene.vit3d"), Path.Combine(moved, "daten"));
        check(Path.Combine(moved, "szene.vit3d"), step);

        // opening the same file again: the scene replaces what is on screen (it does not stack on top of it)
        LoadFiles([scenePath]);
        await Task.Delay(100);                                       // let the dispatcher start it
        while (_openingScene) await Task.Delay(50);
        check($"Öffnen über LoadFiles: {Objects.Count} Objekte", Objects.Count == 3);
        return text.ToString();
    }

    /// <summary>Opens a moved scene and tells whether it found every object in <paramref name="folder"/>
    /// without a notice.</summary>
    private async Task<bool> SceneFileForTestAsync2(string scenePath, string folder)
    {
        var notice = await OpenSceneAsync(scenePath);
        var expected = Path.GetFullPath(folder);
        return notice.Length == 0 && Objects.Count > 0 && Objects.All(o =>
            string.Equals(Path.GetDirectoryName(Path.GetFullPath(o.Path)), expected, StringComparison.OrdinalIgnoreCase));
    }
}
