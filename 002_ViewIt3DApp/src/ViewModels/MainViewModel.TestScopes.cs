/*
 * Nested helper classes for MainViewModel's in-app self-tests, each holding the state one test
 * step needs and exposing small predicates, measurements and actions over it. Several scopes keep
 * a StringBuilder log and a Check method that appends one result line per assertion, some also
 * counting failures. Others compare poses and anchor points, drive the UI (key presses, header
 * clicks, screenshots), or filter CX import nodes and measure rows. Some scopes reach shared state
 * through links to another scope, such as OwnerScope to CompareScope to CxTestScope, or PoseScope
 * to AlignTestScope. Fields are public and read without null checks, so each one a method uses has
 * to be set before that method is called.
 */
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Import.Cx;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private sealed partial class la
    {
        public MainViewModel ebf;
        public string stem;
        /// <summary>
        /// Invoked anew on every DistanceError call, so each check recomputes the full dictionary
        /// rather than reusing a cached one.
        /// </summary>
        public Func<Dictionary<SceneObjectViewModel, double>> ebm;
        /// <summary>
        /// Baseline distances per object. DistanceError returns the absolute difference from the
        /// current value: current 12.5 against stored 12.0 gives 0.5.
        /// </summary>
        public Dictionary<SceneObjectViewModel, double> distances;
        /// <summary>
        /// Keyed by object identity. Looking up an object that was never stored throws
        /// KeyNotFoundException.
        /// </summary>
        public Dictionary<SceneObjectViewModel, Vec3d> saved, anchors;
        /// <summary>
        /// Both are keyed by object name, not identity, so two objects sharing a name share one
        /// entry.
        /// </summary>
        public Dictionary<string, Vec3d> names, anchorsByName;

        /// <summary>
        /// Fits the view first and waits 400 ms so the rendered frame reflects the fit before
        /// saving stem_name.png. If a main window exists, a whole-window shot is also saved as
        /// stem_name_fenster.png.
        /// </summary>
        internal async Task TakeShotAsync(string name)
        {
            ebf._viewport.FitAll();
            await Task.Delay(400);
            ebf._viewport.SaveScreenshot(stem + "_" + name + ".png", 1.0, false);
            var w = System.Windows.Application.Current.MainWindow;
            if (w is not null) MainViewModel.RealWindowShot(w, stem + "_" + name + "_fenster.png");
        }

        internal double DistanceError(SceneObjectViewModel o)
        {
            return Math.Abs(ebm()[o] - distances[o]);
        }

        internal Vec3d SavedAnchor(SceneObjectViewModel o)
        {
            return saved[o];
        }

        /// <summary>
        /// Matches by name, so any object whose Name is a key counts, whichever instance it is.
        /// </summary>
        internal bool IsNamed(SceneObjectViewModel o)
        {
            return names.ContainsKey(o.Name);
        }

        internal bool IsNamedAgain(SceneObjectViewModel o)
        {
            return names.ContainsKey(o.Name);
        }

        internal Vec3d AnchorOf(SceneObjectViewModel o)
        {
            return anchors[o];
        }

        /// <summary>
        /// Maps the local anchor stored under the object's name into scene coordinates through its
        /// model, then measures the distance to the expected scene point in names. Both name-keyed
        /// dictionaries must hold the name, or the lookup throws.
        /// </summary>
        internal double AnchorDrift(SceneObjectViewModel o)
        {
            return (ebf._scene.ToScene(o.Model, anchorsByName[o.Name]) - names[o.Name]).Length;
        }

        internal Vec3d AnchorInScene(SceneObjectViewModel o)
        {
            return ebf._scene.ToScene(o.Model, anchorsByName[o.Name]);
        }
    }

    private sealed class MoveScope
    {
        public Dictionary<SceneObjectViewModel, Vec3d> before;
        public MainViewModel.la outer;

        internal double ShiftError(SceneObjectViewModel o)
        {
            // Expects the anchor to have moved exactly +5 along Y. With before (1,2,3), the target
            // is (1,7,3), and an actual position of (1,7.1,3) gives an error of 0.1.
            return (outer.ebf._scene.ToScene(o.Model, outer.anchorsByName[o.Name]) - (before[o] + new Vec3d(0.0, 5.0, 0.0))).Length;
        }
    }

    private sealed class UiTestScope
    {
        public int failed;
        public System.Text.StringBuilder text;
        public MainViewModel owner;
        public List<Vec3d> corners;
        public System.Globalization.CultureInfo ci;
        public System.Windows.Window main;
        public List<Wpf.Ui.Controls.Button> buttons;
        public Wpf.Ui.Controls.Button reset;

        /// <summary>
        /// Counts only failures. The marker is "ok    " or "FEHLER", both six characters wide, so
        /// result names line up. The detail is added after a colon only when non-empty, and a null
        /// detail would throw on Length.
        /// </summary>
        internal void Check(string what, bool ok, string detail = "")
        {
            if (!ok) failed++;
            text.AppendLine($"  {(ok ? "ok    " : "FEHLER")} {what}{(detail.Length > 0 ? ": " + detail : "")}");
        }

        internal bool IsNotReference(SceneObjectViewModel o)
        {
            return !object.ReferenceEquals(o, this.owner.Reference);
        }

        internal void PressUndo()
        {
            // Sends Ctrl+Z through HandleKey, so undo is exercised along the same path as a real
            // key press.
            owner.HandleKey(System.Windows.Input.Key.Z, System.Windows.Input.ModifierKeys.Control);
        }

        internal double MaxCornerDistance(RigidTransform a, RigidTransform b)
        {
            // Largest displacement of any stored corner between the two transforms. An empty
            // corners list makes Max throw InvalidOperationException.
            return corners.Max(c => (a.Apply(c) - b.Apply(c)).Length);
        }

        internal string Format(double v)
        {
            // Up to six decimals with trailing zeros dropped, using ci's separator: 1.50 gives
            // "1.5", and 0.1234567 rounds to "0.123457".
            return v.ToString("0.######", ci);
        }

        internal bool IsShown(string name)
        {
            // False when no element has that name, when it is not a FrameworkElement, or when
            // IsVisible is false, which also happens if an ancestor is hidden.
            return main.FindName(name) is System.Windows.FrameworkElement e && e.IsVisible;
        }

        internal bool HasButton(ICommand c)
        {
            return buttons.Any(b => ReferenceEquals(b.Command, c));
        }

        internal bool IsDeviationGroupButton(Wpf.Ui.Controls.Button b)
        {
            // Treats the deviation, report and clear-deviation commands as one group, matched by
            // command identity.
            return ReferenceEquals(b.Command, owner.DeviationCommand)
                                          || ReferenceEquals(b.Command, owner.ReportCommand)
                                          || ReferenceEquals(b.Command, owner.ClearDeviationCommand);
        }

        internal bool IsAlignButton(Wpf.Ui.Controls.Button b)
        {
            return ReferenceEquals(b.Command, owner.AlignCommand);
        }

        internal bool IsDeviationButton(Wpf.Ui.Controls.Button b)
        {
            return ReferenceEquals(b.Command, owner.DeviationCommand);
        }

        internal bool CanReset()
        {
            // Asks the command with a null parameter, so the result depends only on the command's
            // own state.
            return reset.Command.CanExecute(null);
        }
    }

    private sealed class ClickScope
    {
        public List<int> counts;
        public System.Windows.UIElement hit;

        internal void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Records one ClickCount per mouse-down event, letting the test compare what arrived
            // against the counts given to Press.
            counts.Add(e.ClickCount);
        }

        internal void Press(int count)
        {
            MainViewModel.PressForTest(hit, count);
        }
    }

    private sealed class CxTestScope
    {
        public int failed;
        public System.Text.StringBuilder text;
        public string stem;
        public ScanFileViewModel row;
        public CxSession cx;
        public CxNodeViewModel section;
        public MainViewModel owner;

        internal void Check(string what, bool ok, string detail = "")
        {
            if (!ok) failed++;
            // Same rule as the UI check but without the two-space indent.
            text.AppendLine($"{(ok ? "ok    " : "FEHLER")} {what}{(detail.Length > 0 ? ": " + detail : "")}");
        }

        internal async Task ShotAsync(string name)
        {
            // Unlike TakeShotAsync there is no FitAll, only the 400 ms wait before the window shot
            // stem_cx_name.png.
            await Task.Delay(400);
            var w = System.Windows.Application.Current.MainWindow;
            if (w is not null) MainViewModel.RealWindowShot(w, stem + "_cx_" + name + ".png");
        }

        internal bool BelongsToRow(SceneObjectViewModel o)
        {
            return ReferenceEquals(o.ScanFile, row);
        }

        internal bool TriangleCountMatches(CxMeshEntry m)
        {
            // An entry count of 0 is accepted as a match. Otherwise the loaded mesh at m.Index
            // must have exactly that many triangles, so 1200 against 1200 passes and 1199 against
            // 1200 fails.
            return m.TriangleCount == 0 || (cx.MeshObjects[m.Index].Model.TriangleCount == m.TriangleCount);
        }

        internal string TriangleCountText(CxMeshEntry m)
        {
            // Prints "loaded/expected" with thousands separators of the current culture.
            return $"{cx.MeshObjects[m.Index].Model.TriangleCount:N0}/{m.TriangleCount:N0}";
        }

        internal bool IsInSection(CxNodeViewModel r)
        {
            // Skips the first element Flatten yields before searching.
            return section.Flatten().Skip(1).Contains(r);
        }
    }

    private sealed class KindScope
    {
        public CxNodeKind kind;

        internal bool HasKind(CxNodeViewModel n)
        {
            return n.Node.Kind == kind;
        }
    }

    private sealed class ResultSetScope
    {
        public List<CxNode> resultSets;

        internal bool IsInsideSecondSet(CxNodeViewModel n)
        {
            // Requires at least two result sets, or indexing [1] throws. The set node itself is
            // excluded explicitly, whatever Flatten returns.
            return (!object.ReferenceEquals(n.Node, resultSets[1])) && resultSets[1].Flatten().Contains(n.Node);
        }

        internal bool IsSecondSet(CxNodeViewModel n)
        {
            return object.ReferenceEquals(n.Node, resultSets[1]);
        }

        internal bool IsOtherImageNode(CxNode n)
        {
            // Selects image-bearing nodes other than the second result set, leaving out
            // ScanProcess nodes.
            return (!object.ReferenceEquals(n, resultSets[1])) && (n.Kind != CxNodeKind.ScanProcess) && n.HasImage;
        }
    }

    private sealed class CompareScope
    {
        public CxCompareResult result;
        public MainViewModel.CxTestScope test;
        internal bool IsWithinTolerance(float v)
        {
            // Inclusive band from -ProjectBelow to ProjectAbove. With above 0.5 and below 0.3,
            // both 0.5 and -0.3 pass, and -0.31 fails.
            return (v <= result.ProjectAbove) && (v >= -result.ProjectBelow);
        }
    }

    private sealed class OwnerScope
    {
        public SceneObjectViewModel owner;
        public RigidTransform poseBefore;
        public MainViewModel.CompareScope compare;

        internal bool IsSiblingOfOwner(SceneObjectViewModel o)
        {
            // Reaches the scan-file row through compare.test, so that chain must be set. Returns
            // objects from the same row other than the owner.
            return ReferenceEquals(o.ScanFile, compare.test.row) && (!object.ReferenceEquals(o, this.owner));
        }

        internal Bounds3d OwnerBounds()
        {
            // Maps the owner's local bounds into scene coordinates through its model.
            return compare.test.owner._scene.ToScene(owner.Model, owner.Model.LocalBounds);
        }

        internal bool HasOwnerPose(SceneObjectViewModel o)
        {
            return o.Model.Pose.Equals(owner.Model.Pose);
        }

        internal bool HasPoseBefore(SceneObjectViewModel o)
        {
            return o.Model.Pose.Equals(poseBefore);
        }
    }

    private sealed class MeasureWindowScope
    {
        public System.Windows.Controls.DataGridColumn deviationColumn;
        public ViewIt3D.App.Views.CxMeasureWindow window;
        public System.Reflection.MethodInfo onClick;
        public System.Windows.Controls.Primitives.DataGridColumnHeader header;
        public MainViewModel owner;
        public string word;

        internal bool IsDeviationHeader(System.Windows.Controls.Primitives.DataGridColumnHeader h)
        {
            return object.ReferenceEquals(h.Column, this.deviationColumn);
        }

        internal bool IsSorted(bool ascending)
        {
            // Reads the table's items in their displayed order, keeps only rows with a deviation
            // (filter before reading, since cvv forces the value), and checks every adjacent pair.
            // Ties pass either way: [1,2,2,5] is ascending. Zero or one value yields no pairs and
            // therefore counts as sorted.
            var values = window.Table.Items.Cast<CxMeasureRow>().Where(r => MainViewModel.eo.bub.cvu(r)).Select(r => MainViewModel.eo.bub.cvv(r)).ToList();
            return values.Zip(values.Skip(1), (a, b) => ascending ? a <= b : a >= b).All(p => p);
        }

        internal void ClickHeader()
        {
            // Reflective call with no arguments, so the target method must take none, or Invoke
            // throws TargetParameterCountException.
            onClick.Invoke(header, null);
        }

        internal int CountMatches(params string[] words)
        {
            // A row counts only when every word occurs in its SearchText, ignoring case by the
            // current culture. An empty word list matches every row.
            return owner.CxMeasureRows.Count(r => words.All(w => r.SearchText.Contains(w, StringComparison.CurrentCultureIgnoreCase)));
        }

        internal bool Matches(CxMeasureRow r)
        {
            return r.SearchText.Contains(word, StringComparison.CurrentCultureIgnoreCase);
        }

        internal void PressEscape()
        {
            // Without a PresentationSource, for example before the window is shown, there is no
            // key event to build and nothing happens.
            var presentation = System.Windows.PresentationSource.FromVisual(window);
            if (presentation is null) return;
            // Raised as PreviewKeyDown directly on the window, so Escape handlers on it run
            // without real keyboard input.
            var args = new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice, presentation, Environment.TickCount, System.Windows.Input.Key.Escape) { RoutedEvent = System.Windows.Input.Keyboard.PreviewKeyDownEvent };
            window.RaiseEvent(args);
        }
    }

    /// <summary>The measure table's sort check: only rows with a deviation take part, compared by it.</summary>
    private sealed class eo
    {
        /// <summary>
        /// One shared instance. cvv uses the null-forgiving Value, which throws on a row without
        /// deviation, so cvu must be checked first.
        /// </summary>
        public static readonly eo bub = new();

        internal bool cvu(CxMeasureRow r) => r.Deviation.HasValue;

        internal double cvv(CxMeasureRow r) => r.Deviation!.Value;
    }

    private sealed class SortScope
    {
        public bool ascending;

        internal bool InOrder(ValueTuple<double, double> p)
        {
            // Same tie rule as IsSorted: equal neighbours count as in order in both directions.
            return ascending ? p.Item1 <= p.Item2 : p.Item1 >= p.Item2;
        }
    }

    private sealed class WordsScope
    {
        public string[] words;

        internal bool MatchesAll(CxMeasureRow r)
        {
            return words.All(w => r.SearchText.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        }
    }

    private sealed class LockScope
    {
        public AxisLocks locks;

        internal string LockedAxes(AxisLocks x, AxisLocks y, AxisLocks z)
        {
            // Tests each flag against locks and joins the letters in fixed X, Y, Z order: locks of
            // X and Z give "X Z", and no locks give "".
            return string.Join(" ", new[] { (x, "X"), (y, "Y"), (z, "Z") }.Where(t => (locks & t.Item1) != 0).Select(t => t.Item2));
        }
    }

    private sealed class AlignTestScope
    {
        public MainViewModel owner;
        public RigidTransform truth;
        public ViewIt3D.App.Views.MainWindow mainWindow;
        public ViewIt3D.App.Views.PointAlignWindow window;
        public List<Vec3d> hits;
        public int index;
        public Vec3d axis;
        public RigidTransform known;
        public Vec3d[] slip;

        internal bool IsMeasuredCandidate(SceneObjectViewModel o)
        {
            return (!object.ReferenceEquals(o, owner.Reference)) && o.Model.HasMeshes;
        }

        internal double PoseError()
        {
            // Der Messteil soll an die Soll-Lage herangerückt sein — nicht an den bloßen
            // Mittelpunktsabstand: um einen großen Teil exakt kippt er zwangsläufig.
            var pose = this.owner.Measured.Model.Pose;
            // Compares both poses at the origin and at 3000 units along each axis, taking the
            // worst case. A rotation error of 0.001 rad therefore shows up as about 3 units even
            // when the origin matches.
            return new[] { new Vec3d(0, 0, 0), new Vec3d(3000, 0, 0), new Vec3d(0, 3000, 0), new Vec3d(0, 0, 3000) }.Max(p => (pose.Apply(p) - truth.Apply(p)).Length);
        }

        internal string SpaceMouseSide()
        {
            // Names which viewport currently takes the SpaceMouse, returning "links" for the
            // reference view, "rechts" for the measured view and "anderes Fenster" otherwise.
            return ReferenceEquals(this.mainWindow?.SpaceMouseTarget, window.ReferenceViewport) ? "links"
                                       : ReferenceEquals(this.mainWindow?.SpaceMouseTarget, window.MeasuredViewport) ? "rechts" : "anderes Fenster";
        }

        internal ValueTuple<double, int> DistanceToFirstHit(Vec3d p, int i)
        {
            // Pairs the distance with i so the caller keeps the point's index alongside its
            // distance.
            return ((p - hits[0]).Length, i);
        }

        internal ValueTuple<double, int> DistanceToAxis(Vec3d p, int i)
        {
            // The cross product's length equals the distance from the line through hits[index]
            // only for a unit axis. With axis (0,0,1) and offset (3,4,7) it is 5, and a longer
            // axis scales the result.
            return (Vec3d.Cross(p - hits[index], axis).Length, i);
        }

        internal Vec3d Slipped(Vec3d p, int i)
        {
            // Applies the known transform first, then adds the per-index offset, so slip needs an
            // entry for every i used.
            return known.Apply(p) + slip[i];
        }
    }

    private sealed class PoseScope
    {
        public RigidTransform pose;
        public MainViewModel.AlignTestScope test;

        internal double PointError(Vec3d p)
        {
            return (pose.Apply(p) - test.truth.Apply(p)).Length;
        }
    }

    private sealed class ArrowTestScope
    {
        public MainViewModel owner;
        public string stem;

        internal async Task<int> ArrowPixelsAsync(string name)
        {
            // Waits up to 3 s for full detail before saving, then counts arrow pixels in the saved
            // file.
            await owner._viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(3));
            var file = stem + "_" + name + ".png";
            owner._viewport.SaveScreenshot(file, 1.0, false);
            return MainViewModel.ArrowPixels(file);
        }

        internal void PressUndo()
        {
            owner.HandleKey(System.Windows.Input.Key.Z, System.Windows.Input.ModifierKeys.Control);
        }

        internal RigidTransform WorldPoseOf(SceneObjectViewModel v)
        {
            return owner.WorldPose(v);
        }
    }

    private sealed class RenderTestScope
    {
        public int fails;
        public System.Text.StringBuilder text;
        public MainViewModel owner;
        public string stem;

        internal void Check(string what, bool ok, string detail = "")
        {
            if (!ok) fails++;
            // Marker is "richtig" or "FALSCH ", padded to the same seven characters.
            text.AppendLine($"{(ok ? "richtig" : "FALSCH ")}  {what}{(detail.Length > 0 ? ": " + detail : "")}");
        }

        internal async Task<string> ShotAsync(string name)
        {
            await owner._viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(10));
            var file = stem + "_" + name + ".png";
            owner._viewport.SaveScreenshot(file, 1.0, false);
            return file;
        }
    }

    private sealed class GroupTestScope
    {
        public System.Text.StringBuilder text;
        public MainViewModel owner;
        public SceneGroupViewModel group;
        public int at;

        /// <summary>
        /// Only appends the line. Unlike the other Check methods it keeps no failure count.
        /// </summary>
        internal void Check(string what, bool ok, string detail = "")
        {
            text.AppendLine($"{(ok ? "richtig" : "FALSCH ")}  {what}{(detail.Length > 0 ? ": " + detail : "")}");
        }

        /// <summary>
        /// The first 200 ms gives loading a chance to start before IsLoading is polled every 50 ms
        /// for at most 120 s. It returns normally even if loading is still running, after a further
        /// 300 ms.
        /// </summary>
        internal async Task WaitForLoadAsync()
        {
            await Task.Delay(200);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (owner.IsLoading && watch.Elapsed.TotalSeconds < 120)
                await Task.Delay(50);
            await Task.Delay(300);
        }

        internal string RowsText()
        {
            // Groups appear as "[name count]", grouped objects get a "·" prefix, and unknown rows
            // show "?": for example "[G 2] | ·a | ·b | c".
            return string.Join(" | ", owner.SceneRows.Select(r => r is SceneGroupViewModel g ? $"[{g.Name} {g.Members.Count}]" : (r is SceneObjectViewModel o ? $"{(o.Group is null ? "" : "·")}{o.Name}" : "?")));
        }

        internal bool IsInGroup(SceneObjectViewModel o)
        {
            return object.ReferenceEquals(o.Group, group);
        }

        internal bool FollowsGroup(SceneObjectViewModel o)
        {
            var i = owner.SceneRows.IndexOf(o);
            // True only for the two rows right after position at. With at = 3, rows 4 and 5
            // qualify.
            return i > at && i <= at + 2;
        }
    }

    private sealed class PerformanceScope
    {
        public System.Text.StringBuilder text;
        public MainViewModel owner;
        public string stem;

        internal void Check(string what, bool ok)
        {
            text.AppendLine($"{(ok ? "richtig" : "FALSCH ")}  {what}");
        }

        internal async Task<ValueTuple<string, double>> ShotAsync(string name)
        {
            await owner._viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(10));
            var file = stem + "_" + name + ".png";
            owner._viewport.SaveScreenshot(file, 1.0, false);
            // Frame time is measured after the screenshot, averaged over 10 frames, and logged
            // with one decimal.
            var ms = owner._viewport.MeasureFrameMsForTest(10);
            text.AppendLine($"        {name}: {ms:0.0} ms je Bild");
            return (file, ms);
        }
    }

    private sealed class ExportTestScope
    {
        public int failures;
        public System.Text.StringBuilder text;
        public string folder;

        internal void Check(string what, bool ok, string detail = "")
        {
            if (!ok) failures++;
            text.AppendLine($"  {(ok ? "ok    " : "FEHLER")} {what}{(detail.Length > 0 ? ": " + detail : "")}");
        }

        internal bool IsExportedHere(MainViewModel.ExportPlan p)
        {
            // Requires a non-null target that exists on disk and whose directory is the test
            // folder as compared by SamePath.
            return (p.Target is not null) && System.IO.File.Exists(p.Target) && MainViewModel.SamePath(System.IO.Path.GetDirectoryName(p.Target), folder);
        }
    }

    private sealed class FlagScope
    {
        public MainViewModel owner;
        public Vec3d origin;

        internal List<Vec3d> FlagsOf(FlagKind kind)
        {
            // Filters flags by kind and returns their positions relative to origin.
            return this.owner.DeviationFlags.Where(f => f.Kind == kind).Select(f => f.World - origin).ToList();
        }

        internal Vec3d Relative(DeviationFlag f)
        {
            return f.World - origin;
        }
    }

    private sealed class FlagKindScope
    {
        public FlagKind kind;

        internal bool HasKind(DeviationFlag f)
        {
            return f.Kind == kind;
        }
    }

    private sealed class SurfaceScope
    {
        public SceneObject sceneObject;
        public List<ValueTuple<float[], uint[]>> meshes;
        public List<int> parts;
        public List<System.Numerics.Vector3[]> points;
        public RigidTransform full;
        public HashSet<int> hiddenParts;
        public List<FaceInfo[]> partFaces;
        public System.Threading.CancellationToken cancel;

        internal bool IsForObject(SurfaceEntry s)
        {
            return ReferenceEquals(s.Object, sceneObject);
        }

        internal List<ProbeSurface> Build()
        {
            // Forwards all stored inputs to BuildSurfaces in a fixed order, including the
            // cancellation token.
            return MainViewModel.BuildSurfaces(this.meshes, this.parts, this.points, this.full, this.hiddenParts, this.partFaces, this.cancel);
        }
    }

    private sealed class PartScope
    {
        public HashSet<int> hiddenParts;
        public List<int> parts;
        public List<ValueTuple<float[], uint[]>> meshes;

        internal bool IsVisiblePart(int i)
        {
            // The same index i is used into parts and meshes. The part id at i is what gets
            // checked against hiddenParts.
            return !this.hiddenParts.Contains(this.parts[i]);
        }

        internal int VertexFloatCount(int i)
        {
            return this.meshes[i].Item1.Length;
        }

        internal int IndexCount(int i)
        {
            return this.meshes[i].Item2.Length;
        }
    }

    private sealed class OriginScope
    {
        public Vec3d origin;

        internal System.Numerics.Vector3 ToLocal(Vec3d p)
        {
            // Subtracts in double before narrowing to float, so large world coordinates keep their
            // fine detail relative to origin.
            var d = p - origin;
            return new System.Numerics.Vector3((float)d.X, (float)d.Y, (float)d.Z);
        }
    }

    private sealed class ProbeScope
    {
        public SceneObject sceneObject;
        public Random random;
        public ProbeSurface surface;

        internal PartMesh ToPartMesh(ValueTuple<float[], uint[]> d, int i)
        {
            // The part is taken from the scene object's mesh at the same index i as the data.
            return new ViewIt3D.Core.Analysis.PartMesh(this.sceneObject.Meshes[i].Part, d.Item1, d.Item2);
        }

        internal int RandomKey(MeshFace face)
        {
            // The result depends only on random's state, never on the face passed in.
            return random.Next();
        }
    }

    private sealed class FaceKindScope
    {
        public int faceKind;
        public GeometryKind tool;
        public MainViewModel.ProbeScope probe;

        internal bool HasFaceKind(MeshFace x)
        {
            return x.Kind == this.faceKind;
        }
    }

    private sealed class HitScope
    {
        public Vec3d hit;
        public MainViewModel.FaceKindScope faceScope;

        internal ProbeResult Fit()
        {
            // Fits the probe surface reached through faceScope, using its tool at the hit point,
            // with no cancellation.
            return GeometryProbe.Fit(this.faceScope.probe.surface, this.faceScope.tool, this.hit, default(System.Threading.CancellationToken));
        }
    }
}
