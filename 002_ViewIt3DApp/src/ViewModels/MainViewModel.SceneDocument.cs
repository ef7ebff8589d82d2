/*
 * Saves the main view model's scene state to a SceneDocument and restores it. BuildSceneDocument
 * captures the camera, view options, section, deviation setup, measurements, groups and objects,
 * with object-to-object links saved as list indices. OpenSceneAsync first reads the file and
 * clears the current objects. It then applies the saved view, resolves and loads the object files,
 * waits for loading to end, and finally hands the per-object state to ApplySceneObjectsAsync.
 * During an open, _openingScene, StepImporter.SplitBodies and _sceneDepthMaps hold temporary
 * state, and all three are reset in a finally block.
 */
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The camera eye is saved as c.Eye + g, which moves it out of the scene-local frame by the
    /// scene origin. Forward and Up are directions, so they are stored without the shift. A null
    /// origin counts as zero.
    /// </summary>
    private SceneDocument BuildSceneDocument()
    {
        var g = _scene.Origin ?? Vec3d.Zero;
        var c = _viewport.Camera;

        // Groups are frozen here because DescribeObject stores each object's group as an index
        // into this same list, in the same order as the Groups entries.
        var groups = SceneGroups.ToList();
        // Sammlung einmal eingefroren: die Dateiliste ist die Referenz für die
        // im Baum angezeigte Reihenfolge aller Objekte.
        var objects = Objects.ToList();
        // RangeBelow is null when both ranges are equal. Transparency is stored as a fraction, so
        // 35 percent becomes 0.35. Flags, FlagKinds, FlagHidden and FlagOffsets are parallel lists
        // with one item per flag, in the same order. FlagHidden holds the inverse of Visible, and
        // a flag with no offset gets null.
        var document = new SceneDocument
        {
            SavedUtc = DateTime.UtcNow,
            Origin = ToArray(g),
            SplitBodies = StepImporter.SplitBodies,
            ActivePanel = ActivePanel,
            Camera = new SceneCamera
            {
                Eye = ToArray(c.Eye + g),
                Forward = ToArray(c.Forward),
                Up = ToArray(c.Up),
                Perspective = c.Perspective,
                FocusDistance = c.FocusDistance,
                OrthoHalfHeight = c.OrthoHalfHeight,
            },
            View = new SceneView
            {
                Shading = Shading,
                FlatShading = FlatShading,
                HighlightBackfaces = HighlightBackfaces,
                BackfaceComplementary = BackfaceComplementary,
                CadEdges = CadEdges,
                CadHiddenEdges = CadHiddenEdges,
                // Die Dreiecksdarstellung gilt für alle Netze und ist kein Werkzeug einzelner Objekte.
                MeshLines = _settings.MeshLines,
                CadTriangles = _settings.CadTriangles,
                Transparent = GlobalTransparent,
                Transparency = GlobalTransparencyPercent / 100d,
                PointColors = PointColors,
                ColorScale = ColorScale,
                PointSize = PointSize,
                ArrowLength = ArrowLength,
                EyeDomeLighting = EyeDomeLighting,
                EdlStrength = EdlStrength,
                PointBudgetMillions = PointBudgetMillions
            },
            Section = new SceneSection
            {
                Enabled = _sectionEnabled, Axis = _sectionAxis, Position = _sectionPosition,
                Flip = _sectionFlip, ViewNormal = ToArray(_sectionViewNormal)
            },
            Deviation = new SceneDeviation
            {
                Tolerance = _tolerance, ToleranceBelow = _toleranceBelow, Range = _range,
                RangeBelow = RangesEqual ? null : _rangeBelow, Band = ToleranceBand, Prealign = _prealign, Locks = (int)_locks,
                FineRadius = _fineRadius, FineMaxShift = _fineMaxShift, FineMaxAngle = _fineMaxAngle,
                // Index, kein Pfad: dieselbe Datei darf mehrfach geladen sein.
                Reference = Reference == null ? null : (int?)objects.IndexOf(Reference),
                Measured = Measured == null ? null : (int?)objects.IndexOf(Measured),
                Computed = _deviationService.HasResult,
                Flags = DeviationFlags.Select(f => ToArray(f.World)).ToList(),
                FlagKinds = DeviationFlags.Select(f => (int)f.Kind).ToList(),
                FlagHidden = DeviationFlags.Select(f => !f.Visible).ToList(),
                FlagOffsets = DeviationFlags.Select(f =>
                    f.Offset is { } o ? new[] { (double)o.X, (double)o.Y } : null).ToList()
            },
            Measurements = Measurements.Select(m => new SceneMeasurement
            {
                A = ToArray(m.A), B = ToArray(m.B), Kind = (int)m.Kind, Angle = m.AngleDegrees
            }).ToList(),
            Geometry = DescribeGeometry(),
            Groups = groups.Select(g => new SceneGroupEntry { Name = g.Name, Expanded = g.IsExpanded }).ToList(),
            Objects = objects.Select(o => DescribeObject(o, groups)).ToList()
        };
        return document;
    }

    /// <summary>
    /// The colour is written as #RRGGBB without alpha, so R=255, G=128, B=0 becomes "#FF8000".
    /// Identity poses, empty part collections and ShowDirections on models without directions are
    /// written as null. Part lists are sorted by key so the output order is stable. The path is
    /// made absolute.
    /// </summary>
    private SceneObjectEntry DescribeObject(SceneObjectViewModel o, List<SceneGroupViewModel> groups)
    {
        var m = o.Model;
        var c = o.Color.Color;
        var entry = new SceneObjectEntry
        {
            Path = Path.GetFullPath(o.Path), Name = o.Name, Visible = o.Visible, Color = $"#{c.R:X2}{c.G:X2}{c.B:X2}",
            UseOwnColor = m.UseOwnColor, ColorByHeight = m.ColorByHeight, PointColors = m.PointColors,
            ColorScale = m.ColorScale, Transparent = m.Transparent, Transparency = Math.Round(m.Transparency, 2),
            ShowDirections = m.HasDirections ? m.ShowDirections : null, Expanded = o.IsExpanded,
            Pose = m.Pose.IsIdentity ? null : ScenePose.ToArray(m.Pose),
            BasePose = m.BasePose.IsIdentity ? null : ScenePose.ToArray(m.BasePose),
            OwnPose = m.PoseGroup == null && _scanSessions.Any(s => s.Meshes.Any(e => e.Owner == o)),
            Group = o.Group is { } g ? groups.IndexOf(g) : null, ScanExpanded = o.ScanFile?.IsExpanded,
            HiddenParts = m.HiddenParts.Count > 0 ? m.HiddenParts.OrderBy(x => x).ToList() : null,
            RemovedParts = m.RemovedParts.Count > 0 ? m.RemovedParts.OrderBy(x => x).ToList() : null,
            PartColors = m.PartColors.Count > 0
                ? m.PartColors.OrderBy(p => p.Key)
                    .Select(p => new ScenePartColor { Part = p.Key, Rgba = [p.Value.X, p.Value.Y, p.Value.Z, p.Value.W] }).ToList()
                : null,
            PartTransparency = m.PartTransparency.Count > 0
                ? m.PartTransparency.OrderBy(p => p.Key)
                    .Select(p => new ScenePartTransparency { Part = p.Key, Transparency = Math.Round(p.Value, 2) }).ToList()
                : null,
            DepthMap = o.DepthMap
        };
        return entry;
    }

    private static double[] ToArray(Vec3d v) => [v.X, v.Y, v.Z];

    /// <summary>
    /// Returns the fallback when the array is null or does not hold exactly three values.
    /// </summary>
    private static Vec3d ToVec(double[] a, Vec3d fallback = default) =>
        a == null || a.Length != 3 ? fallback : new Vec3d(a[0], a[1], a[2]);
    internal async Task<string> OpenSceneAsync(string path)
    {
        // The method awaits while loading, so a second call during an open only gets this message
        // and leaves the scene untouched.
        if (_openingScene)
        {
            StatusText = L.T("Es wird gerade schon eine Szene geöffnet.");
            return StatusText;
        }
        // Only IO, access and invalid-data errors are reported here; other exceptions from Read
        // are not caught. The read comes before _openingScene is set, so a failed read never
        // leaves that flag set.
        SceneDocument document;
        try { document = SceneFile.Read(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            StatusText = L.F("Szene nicht geöffnet: {0}", ex.Message);
            if (!NonInteractive) MessageBox.Show(L.F("{0} lässt sich nicht öffnen.\n\n{1}", Path.GetFileName(path), ex.Message),
                "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            return StatusText;
        }
        _openingScene = true;
        // The document's SplitBodies value applies only to this load; the finally block puts the
        // previous value back.
        var previousSplit = StepImporter.SplitBodies;
        var problems = new List<string>();
        try
        {
            if (HasObjects) RemoveWithUndo(Objects.ToList(), true);
            StepImporter.SplitBodies = document.SplitBodies;
            // The origin is preset before any file loads. A missing or malformed array falls back
            // to ToVec's default.
            _scene.PresetOrigin(ToVec(document.Origin));
            ApplySceneView(document.View);
            var resolved = new List<(SceneObjectEntry entry, string file)>();
            // Entries whose file cannot be resolved are reported as missing and skipped. The
            // resolved list keeps document order.
            foreach (var entry in document.Objects)
            {
                var file = SceneFile.Resolve(entry, path);
                if (file is not null) resolved.Add((entry, file));
                else problems.Add(L.F("Fehlt: {0}", entry.Path));
            }
            // Depth maps are keyed by resolved file, so if two entries share a file, the last one
            // wins. The map exists only during this open, because the finally block clears it
            // again.
            _sceneDepthMaps.Clear();
            foreach (var (entry, file) in resolved)
                if (entry.DepthMap is { } depthMap) _sceneDepthMaps[file] = depthMap;
            // So viele Einträge, wie der Lauf danach wieder einliest: eine Mehrobjektdatei
            // bekommt ihren eigenen Eintrag nicht noch einmal obendrauf.
            var loadList = new List<string>();
            // Files are grouped case-insensitively. For example, two entries for part.stl load the
            // file twice, while three entries for scan.e57 load it once.
            foreach (var group in resolved.GroupBy(r => r.file, StringComparer.OrdinalIgnoreCase))
            {
                var copies = IsMultiObjectFile(group.Key) ? 1 : group.Count();
                for (int i = 0; i < copies; i++) loadList.Add(group.Key);
            }
            StatusText = L.F("Szene {0}: {1} Datei(en) werden geladen …", Path.GetFileName(path), loadList.Count);
            // The loop polls IsLoading every 50 ms until loading has finished.
            LoadFilesCore(loadList, false);
            while (IsLoading) await Task.Delay(50);
            // Scan details are loaded only for sessions that lack them and only when a visible
            // scan-path or targets entry points to that scan's file. Each detail load is also
            // waited out.
            foreach (var session in _scanSessions.Where(s => !s.Scan.DetailsLoaded).ToList())
                if (resolved.Any(r => r.entry.Visible && IsScanExtra(r.entry.Name)
                                      && string.Equals(r.file, session.Scan.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    await EnsureScanDetailsAsync(session);
                    while (IsLoading) await Task.Delay(50);
                }
            // Per-object state is applied only after every file has loaded.
            var appliedProblems = await ApplySceneObjectsAsync(document, resolved);
            problems.AddRange(appliedProblems);
            // The scene path, recent list and settings are updated only when loading reached this
            // point without an exception.
            _sceneFile = path;
            RememberRecent(path);
            Save();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorLog.Write("Szene öffnen", ex);
            problems.Add(ex.Message);
        }
        finally
        {
            _openingScene = false;
            StepImporter.SplitBodies = previousSplit;
            _sceneDepthMaps.Clear();
        }
        // The status line shows the count and only the first problem; for example, three problems
        // give "3 Hinweis(e)" followed by the first message. The full joined text is returned, and
        // it is empty when nothing went wrong.
        var full = string.Join(Environment.NewLine, problems);
        StatusText = problems.Count == 0 ? L.F("Szene geöffnet: {0}", Path.GetFileName(path))
                   : L.F("Szene geöffnet, {0} Hinweis(e): {1}", problems.Count, problems[0]);
        if (problems.Count > 0 && !NonInteractive)
            MessageBox.Show(L.F("{0} wurde geöffnet, aber nicht vollständig:\n\n{1}", Path.GetFileName(path), full),
                "VIEW IT 3D", MessageBoxButton.OK, MessageBoxImage.Information);
        return full;
    }

    /// <summary>
    /// The suffix match is ordinal, so it is case-sensitive.
    /// </summary>
    private static bool IsScanExtra(string name) =>
        name.EndsWith(" · Scanbahn", StringComparison.Ordinal)
        || name.EndsWith(" · Targets", StringComparison.Ordinal);

    /// <summary>
    /// ToLowerInvariant makes the extension check case-insensitive, so ".E57" also matches.
    /// </summary>
    private static bool IsMultiObjectFile(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".csf" or ".e57" or ".cxproj" or ".xrl";

    private void ApplySceneView(SceneView view)
    {
        // Die Dreieckslinien sind ein globaler Anwenderzustand.
        _settings.MeshLines = view.MeshLines;
        _settings.CadTriangles = view.CadTriangles;

        // MeshLines and CadTriangles were written directly into _settings above, so their change
        // notifications are raised by hand here.
        Shading = view.Shading;
        OnPropertyChanged(nameof(MeshLines));
        OnPropertyChanged(nameof(CadTriangles));
        FlatShading = view.FlatShading;
        HighlightBackfaces = view.HighlightBackfaces;
        BackfaceComplementary = view.BackfaceComplementary;
        CadEdges = view.CadEdges;
        CadHiddenEdges = view.CadHiddenEdges;
        // This reverses the save step, so a stored 0.35 becomes 35 percent.
        GlobalTransparencyPercent = view.Transparency * 100;
        GlobalTransparent = view.Transparent;
        PointColors = view.PointColors;
        ColorScale = view.ColorScale;
        PointSize = view.PointSize;
        ArrowLength = view.ArrowLength;
        EyeDomeLighting = view.EyeDomeLighting;
        EdlStrength = view.EdlStrength;
        PointBudgetMillions = view.PointBudgetMillions;
    }
}
