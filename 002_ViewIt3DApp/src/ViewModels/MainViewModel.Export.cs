/*
 * Exports scene objects to files from the main view model. The export command picks its targets
 * from the tree menu argument or from the selection, sends several to the batch path and sends one
 * to ExportAsync. ExportAsync asks for a file name and passes the write to WriteObjectAsync, which
 * routes STEP to ExportStepAsync and writes STL, PLY, XYZ or a rewritten text source on a worker
 * thread. Geometry is read back from the renderer and mapped to world coordinates through the
 * object's scene offset, its pose and the scene origin. PlanExport works out STL batch targets and
 * skip reasons without writing, and ExportForTestAsync runs the single-object path without a
 * dialog.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Export;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;
using ViewIt3D.Core.Streaming;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// With a parameter, MenuTargets decides the targets; without one, selected objects no longer
    /// in Objects are dropped. More than one target goes to ExportManyAsync. For a single export
    /// the fallback chain is the parameter itself, the sole target, Selected, then the scene's only
    /// object; if all are null, ExportAsync shows a hint. The command can run only while objects
    /// exist and nothing is loading.
    /// </summary>
    public ICommand ExportCommand => _exportCommand ??= new RelayCommand(async p =>
    {
        // ein Treffer im Baum schlägt Haken und Auswahl
        var targets = p is not null ? MenuTargets(p) : SelectedObjects.Where(Objects.Contains).ToList();
        if (targets.Count > 1)
            await ExportManyAsync(targets);
        else
            await ExportAsync(p as SceneObjectViewModel ?? (targets.Count == 1 ? targets[0] : null)
                              ?? Selected ?? (Objects.Count == 1 ? Objects[0] : null));
    }, _ => HasObjects && !IsLoading, false);

    /// <summary>
    /// The default file name follows the same priority as the format choice: a CAD source gives
    /// _export.step, meshes give _export.stl, a text point source keeps its own extension, and
    /// anything else gives _export.ply.
    /// </summary>
    private async Task ExportAsync(SceneObjectViewModel? vm)
    {
        if (FunctionsLocked) return;
        if (vm is null)
        {
            MessageBox.Show(L.T("Bitte zuerst in der Szene das Objekt auswählen, das exportiert werden soll."), "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var obj = vm.Model;
        // Objects backed by a stream are refused before the dialog opens.
        if (obj.Stream is not null)
        {
            MessageBox.Show(L.T("Nachgeladene Riesenwolken (Octree-Cache) lassen sich noch nicht exportieren."), "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var meshes = obj.HasMeshes;
        var cad = IsCadSource(vm);
        // A text source is a pure point object whose Info has TextColumns with a non-negative
        // Direction; it gets the text filter so its columns can be passed through.
        var textSource = !meshes && obj.Info?.TextColumns is { Direction: >= 0 };
        var d = new SaveFileDialog
        {
            Title = L.F("„{0}“ exportieren", vm.Name),
            Filter = textSource ? Exporter.TextSourceFilter : Exporter.Filter(meshes, cad),
            FileName = FileNames.Clean(Path.GetFileNameWithoutExtension(vm.Name)
                                       + (cad ? "_export.step" : meshes ? "_export.stl" : textSource ? "_export" + Path.GetExtension(vm.Name) : "_export.ply"), "Datei"),
        };
        // The last folder is used only if it still exists; otherwise the dialog keeps its own
        // default.
        if (_settings.LastFolder is { } folder && Directory.Exists(folder))
            d.InitialDirectory = folder;
        if (d.ShowDialog() is not true) return;
        var ex = await WriteObjectAsync(vm, d.FileName);
        // The folder is remembered only after a successful write; a failure clears the status line
        // and shows the message instead.
        if (ex.Ok)
        {
            _settings.LastFolder = Path.GetDirectoryName(d.FileName);
            StatusText = ex.Text;
        }
        else
        {
            StatusText = "";
            MessageBox.Show(ex.Text, "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The format comes from the path's extension, not from the dialog filter. Any exception during
    /// the write becomes a failed ExportOutcome instead of propagating.
    /// </summary>
    private async Task<ExportOutcome> WriteObjectAsync(SceneObjectViewModel vm, string path)
    {
        var obj = vm.Model;
        var meshes = obj.HasMeshes;
        var cad = IsCadSource(vm);
        var textSource = !meshes && obj.Info?.TextColumns is { Direction: >= 0 };
        if (Exporter.FormatOf(path) == ExportFormat.Step)
            return await ExportStepAsync(vm, path, cad);
        StatusText = L.F("Exportiere {0}: Geometrie wird geholt …", vm.Name);
        // Mesh parts are read only for mesh objects, while point parts are always read. For XYZ on
        // a mesh object the point parts are replaced by the mesh vertex positions, so the vertices
        // are written and the message counts points.
        var meshParts = meshes ? _renderer.ReadKeptMeshes(obj).Select(m => new MeshPart(m.Positions, m.Indices)).ToList() : [];
        var pointParts = ReadPointParts(obj);
        if (meshes && Exporter.FormatOf(path) == ExportFormat.Xyz)
            pointParts = meshParts.Select(m => new PointPart(m.Positions)).ToList();
        var offset = _scene.OffsetOf(obj);
        var origin = _scene.Origin ?? Vec3d.Zero;
        var pose = obj.Pose;
        // World position is the local point plus the scene offset, then the object's pose, then
        // the scene origin.
        Func<Vec3d, Vec3d> toWorld = p => pose.Apply(p + offset) + origin;
        // Ein STL kann Landeskoordinaten nicht genau speichern, das Netz zerfällt am Dreieck im
        // Flackern. Wer sagt, er will diese Datei, bekommt sie in der Gegend, in der sie geladen
        // wurde - nur dann nicht, wenn die Zahlen so groß sind, dass STL schon hier falsch liegt.
        var note = "";
        // Example: origin (512000, 5400000, 300) exceeds 100000 in X and Y, so for STL the origin
        // is left out and the message reports the shift; smaller origins keep full coordinates.
        if (Exporter.FormatOf(path) is ExportFormat.Stl && Math.Max(
            Math.Abs(origin.X), Math.Max(Math.Abs(origin.Y), Math.Abs(origin.Z))) > 100000)
        {
            toWorld = p => pose.Apply(p + offset);
            note = " – " + L.F("verschoben um {0:0.###} / {1:0.###} / {2:0.###} (STL kann keine Landeskoordinaten genau speichern)", origin.X, origin.Y, origin.Z);
        }
        try
        {
            StatusText = L.F("Exportiere {0} …", vm.Name);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The order of the cases matters: PLY of a mesh writes triangles and PLY otherwise
            // writes points. Any other non-STL format of a text source goes through
            // Exporter.Atomic, which hands WriteTextSource a temporary path, before the XYZ
            // fallback.
            var written = await Task.Run(() => Exporter.FormatOf(path) switch
            {
                ExportFormat.Stl => Exporter.WriteStl(path, meshParts, toWorld, "VIEW IT 3D"),
                ExportFormat.Ply when meshes => Exporter.WritePlyMesh(path, meshParts, toWorld),
                ExportFormat.Ply => Exporter.WritePlyPoints(path, pointParts, toWorld),
                _ when textSource => Exporter.Atomic(path, temp => WriteTextSource(obj, temp)),
                _ => Exporter.WriteXyz(path, pointParts, toWorld),
            });
            // STL and PLY of a mesh report triangles; XYZ and point formats report points, and the
            // STL shift note is appended.
            return new ExportOutcome(true, (meshes && Exporter.FormatOf(path) is not ExportFormat.Xyz
                ? L.F("Exportiert: {0} Dreiecke → {1} ({2:0.0} s)", SceneObjectViewModel.Number(written), path, sw.Elapsed.TotalSeconds)
                : L.F("Exportiert: {0} Punkte → {1} ({2:0.0} s)", SceneObjectViewModel.Number(written), path, sw.Elapsed.TotalSeconds)) + note);
        }
        catch (Exception e)
        {
            return new ExportOutcome(false, L.F("Der Export ist fehlgeschlagen:\n{0}", e.Message));
        }
    }

    /// <summary>Die Datei wird wie sie ist gelesen und gibt ihre Spalten unverändert weiter -
    /// nur die Lage wird mitgegeben.</summary>
    private long WriteTextSource(SceneObject obj, string path)
    {
        var pose = obj.Pose;
        var origin = _scene.Origin ?? Vec3d.Zero;
        // The rewriter reads coordinates from obj.Path itself, so the shift is the scene offset
        // minus obj.Origin rather than the offset used for renderer buffers. Directions go through
        // the pose's rotation, and the identity flag is passed along. This path keeps the scene
        // origin even when it is large.
        var shift = _scene.OffsetOf(obj) - obj.Origin;
        return TextPointRewriter.Write(obj.Path, path, obj.Info!.TextColumns!,
            // die Gegend, in der die Datei im Tool gelegen hat
            p => pose.Apply(p + shift) + origin,
            pose.TransformDirection,
            pose.IsIdentity);
    }

    /// <summary>
    /// Copies each non-empty point chunk back from the renderer while holding obj.Sync, giving one
    /// PointPart per chunk in local coordinates. Positions are interleaved, so two points yield six
    /// floats X0 Y0 Z0 X1 Y1 Z1. Colors are copied only when the object has color; otherwise the
    /// part's color array is null.
    /// </summary>
    private List<PointPart> ReadPointParts(SceneObject obj)
    {
        var result = new List<PointPart>();
        lock (obj.Sync)
        {
            var chunks = obj.PointChunks.Where(c => !obj.IsEmptyChunk(c)).ToList();
            foreach (var pts in _renderer.ReadBuffers<PackedPoint>(chunks.Select(c => (c.Buffer, (int)c.Count)).ToList()))
            {
                var xyz = new float[pts.Length * 3];
                var cols = obj.HasColor ? new uint[pts.Length] : null;
                for (var i = 0; i < pts.Length; i++)
                {
                    xyz[i * 3] = pts[i].X;
                    xyz[i * 3 + 1] = pts[i].Y;
                    xyz[i * 3 + 2] = pts[i].Z;
                    if (cols is not null) cols[i] = pts[i].Color;
                }
                result.Add(new PointPart(xyz, cols));
            }
        }
        return result;
    }

    /// <summary>In ein CAD-Format schreibt der Viewer nur, wenn die Datei aus einem geladen ist.</summary>
    private static bool IsCadSource(SceneObjectViewModel vm) =>
        vm.Model.HasMeshes && vm.IsAssembly && vm.Model.Info?.PartFaces is { Count: > 0 } &&
        Path.GetExtension(vm.Path).ToLowerInvariant() is ".step" or ".stp" or ".igs" or ".iges";

    /// <summary>Die Lage, mit der ein Objekt als Teil der geladenen Geometrie geschrieben wird.</summary>
    private RigidTransform? FilePose(SceneObject obj)
    {
        var pose = obj.Pose;
        // An identity pose gives null, so the STEP writer receives no pose.
        if (pose.IsIdentity) return null;
        var origin = _scene.Origin ?? Vec3d.Zero;
        // Moves the rotation centre to coordinates that already include the origin: R(q − origin)
        // + T + origin equals Rq + T′ with T′ = T + origin − R·origin. Example: 180° about Z,
        // origin (1000,0,0) and zero T give T′ (2000,0,0), and q (1000,0,0) stays at (1000,0,0) as
        // before.
        return pose with { T = pose.T + origin - pose.Rotate(origin) };
    }

    private async Task<ExportOutcome> ExportStepAsync(SceneObjectViewModel vm, string path, bool cad)
    {
        // The checks run in order. Only a CAD source may be written as STEP, the source file
        // itself may not be the target, and the pose must pass StepImporter.PoseIsWritable. The
        // first failing check is returned as the reason and nothing is written.
        var reason = !cad
            ? L.T("Als STEP lässt sich nur exportieren, was aus einer STEP- oder IGES-Datei geladen wurde. Bitte STL, PLY oder XYZ wählen.")
            : SamePath(path, vm.Path)
            ? L.T("Die Quelldatei kann nicht überschrieben werden. Bitte einen anderen Namen wählen.")
            : !Core.Import.StepImporter.PoseIsWritable(vm.Model.Pose)
                ? L.T("Die Lage spiegelt oder verzerrt das Objekt. Das lässt sich nicht als STEP schreiben; bitte als Netz (STL, PLY) exportieren.")
                : null;
        if (reason is not null) return new ExportOutcome(false, reason);
        // Only IOException and ImportException become a failed outcome; other exceptions reach the
        // caller. The message reports how many of the kept parts were written.
        try
        {
            var w = await WriteStepAsync(vm, path, null, FilePose(vm.Model));
            return new ExportOutcome(true, L.F("Exportiert: {0} von {1} Teilen als STEP → {2} ({3:0.0} s)",
                SceneObjectViewModel.Number(w.Written), SceneObjectViewModel.Number(w.Keep.Length), path, w.Seconds));
        }
        catch (Exception e) when (e is IOException or Core.Import.ImportException)
        {
            return new ExportOutcome(false, L.F("Der Export ist fehlgeschlagen:\n{0}", e.Message));
        }
    }

    /// <summary>Umriss samt Mittelpunkt der Eckpunkte in Weltkoordinaten und Dreieckszahl
    /// der behaltenen Netze.</summary>
    private (Bounds3d Bounds, Vec3d Centroid, long Triangles) WorldStats(SceneObject obj)
    {
        var offset = _scene.OffsetOf(obj);
        var origin = _scene.Origin ?? Vec3d.Zero;
        var pose = obj.Pose;
        var box = Bounds3d.Empty;
        var weighted = Vec3d.Zero;
        long tris = 0, kept = 0;
        // kept counts triangles from the index arrays, while tris counts vertices, stepping three
        // floats at a time. Example: 9 positions and 6 indices give three vertices and two
        // triangles. The centroid is the mean of all vertices and is Zero when there are none; in
        // that case the box stays Bounds3d.Empty.
        foreach (var (positions, indices) in _renderer.ReadKeptMeshes(obj))
        {
            kept += indices.Length / 3;
            for (var i = 0; i + 2 < positions.Length; i += 3)
            {
                var local = new Vec3d(positions[i], positions[i + 1], positions[i + 2]) + offset;
                var w = pose.Apply(local) + origin;
                box.Include(w);
                weighted += w;
                tris++;
            }
        }
        return (box, tris == 0 ? Vec3d.Zero : weighted * (1.0 / tris), kept);
    }

    /// <summary>Schreibt ein Objekt ohne Speicher-Dialog in die angegebene Datei.</summary>
    internal async Task<string> ExportForTestAsync(int index, string path)
    {
        // Runs without a dialog or status updates, and STEP goes to SelfTestStepExportAsync. Mesh
        // parts are read regardless of HasMeshes, and the scene origin is always kept in toWorld.
        // A text source is written straight to the target without Exporter.Atomic, and exceptions
        // propagate. The returned line carries the file name and the written count.
        if (Exporter.FormatOf(path) == ExportFormat.Step) return await SelfTestStepExportAsync(Objects[index], path);
        var obj = Objects[index].Model;
        var meshParts = _renderer.ReadKeptMeshes(obj).Select(m => new MeshPart(m.Positions, m.Indices)).ToList();
        var pointParts = ReadPointParts(obj);
        var offset = _scene.OffsetOf(obj);
        var origin = _scene.Origin ?? Vec3d.Zero;
        var pose = obj.Pose;
        Func<Vec3d, Vec3d> toWorld = p => pose.Apply(p + offset) + origin;
        var format = Exporter.FormatOf(path);
        if (obj.HasMeshes && format == ExportFormat.Xyz)
            pointParts = meshParts.Select(m => new PointPart(m.Positions)).ToList();
        var n = await Task.Run(() => format switch
        {
            ExportFormat.Stl => Exporter.WriteStl(path, meshParts, toWorld, "VIEW IT 3D"),
            ExportFormat.Ply when obj.HasMeshes => Exporter.WritePlyMesh(path, meshParts, toWorld),
            ExportFormat.Ply => Exporter.WritePlyPoints(path, pointParts, toWorld),
            _ when obj.Info?.TextColumns is { Direction: >= 0 } => WriteTextSource(obj, path),
            _ => Exporter.WriteXyz(path, pointParts, toWorld),
        });
        return $"Export {Path.GetFileName(path)}: {n:N0}";

    }

    /// <summary>
    /// Compares full paths ordinally and ignoring case, so relative and absolute forms of the same
    /// file match.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Invalid file name characters become underscores, then surrounding whitespace and trailing
    /// dots are removed: "a:b. " gives "a_b".
    /// </summary>
    private static string CleanFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Trim().TrimEnd('.');
    }

    /// <summary>Zieldateien ohne zu schreiben. Vorerst nur für STL-Objekte; wer die Quelle bei
    /// Landeskoordinaten überschreiben oder eine in der Szene geladene Datei treffen würde,
    /// wird begründet übersprungen.</summary>
    internal List<ExportPlan> PlanExport(IReadOnlyList<SceneObjectViewModel> views, ExportManyMode mode,
        string suffix, string folder)
    {
        // Only objects with meshes whose source has the .stl extension get a target; all others
        // get a null target and a reason. The used set holds targets from this call only, so names
        // are unique among the planned files but are not checked against the disk.
        var plans = new List<ExportPlan>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var origin = _scene.Origin ?? Vec3d.Zero;
        // Uses the same threshold as the single STL export: any origin component above 100000 in
        // magnitude.
        var beyond = Math.Max(Math.Abs(origin.X), Math.Max(Math.Abs(origin.Y), Math.Abs(origin.Z))) > 100000;
        foreach (var vm in views)
        {
            if (!vm.Model.HasMeshes
                || !string.Equals(Path.GetExtension(vm.Path), ".stl", StringComparison.OrdinalIgnoreCase))
                plans.Add(new ExportPlan(vm, null,
                    L.T("Der Export mehrerer Objekte auf einmal geht vorerst nur für STL-Dateien. Dieses Objekt bitte einzeln exportieren."), false));
            else
            {
                var file = Path.GetFileNameWithoutExtension(vm.Path);
                // Body2 ist nicht Body3: zwei Objekte mit demselben Vorbild werden beide
                // geschrieben, aber nicht in dieselbe Datei
                if (Objects.Count(o => string.Equals(o.Path, vm.Path, StringComparison.OrdinalIgnoreCase)) > 1)
                    file += "_" + CleanFileName(vm.Name);
                // Example in Suffix mode with suffix _new: parts/pin.stl plans parts/pin_new.stl.
                // Folder mode keeps the name and changes the directory, and any other mode targets
                // the source path itself.
                if (mode == ExportManyMode.Suffix) file += suffix;
                // Die Endung kommt wieder dran, eine eigene Endung im Suffix ersetzt sie nicht
                var dir = mode == ExportManyMode.Folder ? folder : Path.GetDirectoryName(Path.GetFullPath(vm.Path))!;
                var target = Path.Combine(dir, file + ".stl");
                var k = 2;
                // A repeated target gets _2, then _3 and so on before the extension. Names stay
                // taken even when their plan is later skipped.
                while (!used.Add(target))
                {
                    target = Path.Combine(dir, $"{file}_{k}{".stl"}");
                    k++;
                }
                // Overwriting the source is refused only when the origin is beyond the threshold,
                // and writing onto another file loaded in the scene is always refused. The plan's
                // overwrite flag is true only for an accepted overwrite of the source.
                var overwrite = SamePath(target, vm.Path);
                var reason = overwrite && beyond
                    ? L.T("Nicht überschrieben: STL kann Landeskoordinaten nicht genau speichern, die Datei würde verschoben. Bitte mit Erweiterung oder in ein anderes Verzeichnis exportieren.")
                    : !overwrite && Objects.Any(o => SamePath(o.Path, target))
                        ? L.T("Die Zieldatei ist in der Szene geladen. Bitte einen anderen Namen wählen.")
                        : null;
                plans.Add(new ExportPlan(vm, reason is null ? target : null, reason!, reason is null && overwrite));
            }
        }
        return plans;
    }
}
