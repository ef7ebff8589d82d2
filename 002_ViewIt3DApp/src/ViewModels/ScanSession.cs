using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Import.Csf;

namespace ViewIt3D.App.ViewModels;

// one imported scan — the file's own meshes and their scan points, kept whole so a further mesh
// can come once needed, shared by every model the file delivered
public sealed class ScanSession
{
    public ScanSession(CsfScan scan) { Scan = scan; Meshes = []; Pose = new SharedPose(); }

    public CsfScan Scan { get; }
    public ObservableCollection<ScanMeshEntry> Meshes { get; }

    public SceneObjectViewModel? PathObject { get; private set; }
    public SceneObjectViewModel? TargetsObject { get; private set; }

    // the path and the photo sites share this; a mesh is placed later through its own collar's
    // pose (its pivot differs, so it cannot share)
    public SharedPose Pose { get; }

    // the file in the Files navigator, telling its meshes on expanding
    public ScanFileViewModel? Row { get; internal set; }

    internal void AddObject(SceneObjectViewModel vm, object? preloaded,
        IReadOnlyList<int[]> vertexMaps)
    {
        // Every added object joins the shared pose first, whatever kind it turns out to be.
        vm.Model.JoinPose(Pose);

        if (preloaded is CsfMesh csf)
        {
            var entry = new ScanMeshEntry(vm, vertexMaps, csf.Index, Scan.MeshLabel(csf.Index));
            // Keeps Meshes ordered by MeshIndex; with 0, 2, 5 present, index 3 goes in at position
            // 2, and an equal index goes before the existing one.
            var at = 0;
            while (at < Meshes.Count && Meshes[at].MeshIndex < csf.Index) at++;
            Meshes.Insert(at, entry);
        }
        else if (ReferenceEquals(preloaded, PathPoints))
            PathObject = vm;
        else if (ReferenceEquals(preloaded, TargetPoints))
            TargetsObject = vm;

        // Row may still be null here; the tree name is refreshed after ScanFile is set so it can
        // use it.
        vm.ScanFile = Row;
        vm.RefreshTreeName();
    }

    internal CsfPointSet? PathPoints { get; set; }
    internal CsfPointSet? TargetPoints { get; set; }

    // the settings' full point loading over every mesh — started with the scan, shown for
    // when expanded or read out by the report
    internal Task<bool>? DetailsLoad { get; set; }
    internal CancellationTokenSource? DetailsCancel { get; set; }
    internal double DetailsProgress { get; set; }
    internal bool DetailsDeclined { get; set; }
}
