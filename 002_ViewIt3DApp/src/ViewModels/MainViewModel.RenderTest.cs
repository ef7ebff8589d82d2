/*
 * Two async self-tests drive the viewport and the scene rows, pause with fixed delays so rendering
 * can catch up, and return a German text report. RenderTest finds a surface point near the screen
 * centre, turns the camera onto its normal, and reports the remaining angle. It then saves a
 * screenshot, takes a section and resets the section settings. XrlInspectAsync compares the
 * design-X row's members with the file's meshes and CAD partitions and checks the
 * reference/measured swap and expand/collapse. It then saves window and CAD-only pictures, and
 * each failed check is counted into the final line.
 */
using System.Windows;
using Microsoft.Win32;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Import.Xrl;
using System.Text;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private enum Combine
    {
        Add,
        Remove,
        Replace,
    }

    private enum LiveOperation
    {
        None,
        Isolated,
        Curvature,
        Click,
    }

    /// <summary>
    /// Renders the scene from several angles and saves the images -- a
    /// self-test for the viewer and for whoever needs to see what it makes.
    /// </summary>
    public async Task<string> RenderTest(string stem)
    {
        var text = new StringBuilder();
        _viewport.FitAll();
        // The pause gives the viewport time to redraw after FitAll, so the pick below sees the
        // fitted camera.
        await Task.Delay(300);
        int centerX = (int)(_viewport.ActualWidth * 0.5);
        int centerY = (int)(_viewport.ActualHeight * 0.5);
        // The pivot on the surface; slide downwards until the ray hits it.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            if (_viewport.PickScene(centerX, centerY, 0) is not null)
                break;
            // A miss at the centre moves the pick row to 30 % of the height, then 31 %, 32 % and
            // so on; with height 600 the picks run 300, 180, 186, … The value set in the last pass
            // is never picked, so the loop can end off the surface.
            centerY = (int)(_viewport.ActualHeight * (0.30 + attempt * 0.01));
        }
        var normal = _viewport.SurfaceNormal(centerX, centerY);
        var aligned = _viewport.LookAtSurface(centerX, centerY);
        await Task.Delay(700);
        var forward = _viewport.Camera.Forward;
        // The dot product's absolute value is capped at 1 so rounding cannot push Acos to NaN. 0°
        // means looking straight along the normal, and a missing normal counts as dot 0 and reads
        // 90°.
        text.AppendLine($"Senkrecht: ausgeführt {aligned}, Normale {normal}, " +
                        $"Blick {forward}, Winkel zur Normale {Math.Acos(Math.Min(1, normal is { } n ? Math.Abs(Vec3d.Dot(n, forward)) : 0)) * 180 / Math.PI:0.000}°");
        var afterwards = _viewport.SurfaceNormal(centerX, centerY);
        // A value of −1 marks that no surface normal was found after the camera moved.
        text.AppendLine($"Normale danach {afterwards}: Winkel zum Blick " +
                        $"{(afterwards is { } g ? Math.Acos(Math.Min(1, Math.Abs(Vec3d.Dot(g, forward)))) * 180 / Math.PI : -1.0):0.000}°");
        _viewport.SaveScreenshot(stem + "_senkrecht.png");
        _viewport.Camera.SetView(120, -25);
        _viewport.FitAll();
        // Section through the middle of what is on screen.
        SectionFromViewCommand.Execute(null);
        await Task.Delay(400);
        text.AppendLine($"Schnitt: {SectionValueText}, Achse {SectionAxis}, an {SectionEnabled}");
        _viewport.SaveScreenshot(stem + "_schnitt.png");
        // Turns the section off and resets the axis so the test leaves no section active in the
        // scene.
        SectionEnabled = false;
        SectionAxis = 2;
        return text.ToString();
    }

    /// <summary>
    /// Checks the loaded design-X file with both a mesh and a CAD part, expands
    /// and collapses its row, saves a picture of the window, shows only the
    /// design and saves a picture of that.
    /// </summary>
    public async Task<string> XrlInspectAsync(string stem)
    {
        var text = new StringBuilder();
        int failed = 0;
        // Each check appends one ok/FEHLER line and raises the failure count that the report ends
        // with.
        void Check(string label, bool result, string detail)
        {
            if (!result) failed++;
            text.AppendLine($"{(result ? "ok     " : "FEHLER ")} {label}" + (detail.Length > 0 ? ": " + detail : ""));
        }

        var row = SceneRows.OfType<ScanFileViewModel>().FirstOrDefault(r => r.IsXrl);
        // Passes only when exactly one scan-file row exists in the whole scene and it is the
        // design-X one.
        Check("Eine Zeile für die Design-X-Datei", row is not null && SceneRows.OfType<ScanFileViewModel>().Count() == 1, "");
        if (row is null)
            return text.Append($"Fehler: {failed}").ToString();

        // What went in, read straight from the file.
        var content = XrlFile.Read(row.Path);
        var members = row.Members.ToList();
        foreach (var member in members)
            text.AppendLine($"{member.Name}: {member.Counts} | {member.Format} | {member.Notes.Replace('\n', ' ')}");
        // The CAD part counts as present only if its partitions hold at least one Parasolid body,
        // so the expected member count is one per mesh plus one.
        bool hasCad = StepImporter.CountParasolidBodies(
            content.Cad.Select(c => c.Partition).ToList()) > 0;
        Check("Je Netz ein Objekt und eins für das CAD-Modell",
              members.Count == content.Meshes.Count + (hasCad ? 1 : 0), members.Count.ToString());
        foreach (var mesh in content.Meshes)
        {
            // Members are matched by name suffix; if none matches, the null count never equals the
            // mesh's count and the check fails.
            var member = members.FirstOrDefault(m => m.Name.EndsWith("Scan: " + mesh.Name));
            Check($"Netz „{mesh.Name}“ mit allen Dreiecken",
                  member?.Model.TriangleCount == mesh.TriangleCount,
                  $"{member?.Model.TriangleCount:N0} von {mesh.TriangleCount:N0}");
        }
        if (hasCad)
        {
            var cad = members.FirstOrDefault(m => m.Name.EndsWith("· CAD"));
            // The parts condition passes when the member has parts, or when its notes never
            // mention parts at all.
            Check("CAD-Modell geladen", cad is not null && cad.Model.TriangleCount > 0
                  && (cad.HasParts || !cad.Notes.Contains("Teile:")), cad?.Counts ?? "fehlt");

            // Selecting the file's row should make the CAD part the reference
            // and the scan the measured data.
            if (cad is not null)
            {
                var scanMember = members.FirstOrDefault(m => m.TreeName.StartsWith("Scan: "));
                if (scanMember is not null)
                {
                    // Clearing the selection first makes the assignment to row a real change. The
                    // two roles are set the wrong way round on purpose, so the check only passes
                    // if selecting the row puts them right.
                    SelectedRow = null;
                    Reference = scanMember;
                    Measured = cad;
                    SelectedRow = row;
                    Check("Zeile der Datei gewählt: CAD ist Referenz, Scan sind Messdaten",
                          Reference == cad && Measured is { } m && m.TreeName.StartsWith("Scan: "),
                          $"Referenz {Reference?.TreeName}, Messdaten {Measured?.TreeName}");
                }
            }

            // Whether the boxes of the CAD part and another member overlap in
            // the scene.
            if (cad is not null)
            {
                var scanMember = members.FirstOrDefault(m => m != cad);
                if (scanMember is not null)
                {
                    var cadBox = _scene.ToScene(cad.Model, cad.Model.LocalBounds);
                    var scanBox = _scene.ToScene(scanMember.Model, scanMember.Model.LocalBounds);
                    // Open-interval test on all three axes: boxes that merely touch count as
                    // separate, e.g. CAD X 0…10 and scan X 10…20 fail at 10 < 10.
                    bool overlap = cadBox.Min.X < scanBox.Max.X && scanBox.Min.X < cadBox.Max.X
                                && cadBox.Min.Y < scanBox.Max.Y && scanBox.Min.Y < cadBox.Max.Y
                                && cadBox.Min.Z < scanBox.Max.Z && scanBox.Min.Z < cadBox.Max.Z;
                    text.AppendLine($"Info CAD und Scan {(overlap ? "überlappen" : "liegen getrennt")}: CAD {cadBox.Min}…{cadBox.Max}, Scan {scanBox.Min}…{scanBox.Max}");
                }
            }
        }

        row.IsExpanded = true;
        await Task.Delay(100);
        // Expanding is expected to insert every member into SceneRows, and collapsing to remove
        // them all while keeping the file row.
        Check("Aufgeklappt: Objekte unter der Zeile", members.All(SceneRows.Contains), "");
        row.IsExpanded = false;
        await Task.Delay(100);
        Check("Zugeklappt: nur die Zeile", members.All(m => !SceneRows.Contains(m)) && SceneRows.Contains(row), "");

        row.IsExpanded = true;
        await Task.Delay(400);
        var window = Application.Current.MainWindow;
        if (window is not null) RealWindowShot(window, stem + "_xrl_fenster.png");

        var cad2 = members.FirstOrDefault(m => m.Name.EndsWith("· CAD"));
        if (cad2 is not null)
        {
            // Visibility is saved per member and restored after the screenshot, so the CAD-only
            // view does not outlive the test.
            var visibility = members.ToDictionary(m => m, m => m.Visible);
            foreach (var member in members)
                member.Visible = member == cad2;
            _viewport.FitAll();
            await Task.Delay(400);
            _viewport.SaveScreenshot(stem + "_xrl_cad.png");
            foreach (var (item, value) in visibility)
                item.Visible = value;
        }

        return text.Append($"Fehler: {failed}").ToString();
    }
}
