/*
 * Defines private records that MainViewModel keeps as undo data: one for an edit to X/Y/Z values
 * across scene objects, one for a removed object's snapshot.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each affected view is paired with its RigidTransform before and after the edit, alongside a
    /// separate After list and the UndoStep recorded for it.
    /// </summary>
    private sealed record FieldStep(bool Move, (double X, double Y, double Z) Values,
        List<(SceneObjectViewModel View, RigidTransform Before, RigidTransform After)> Before,
        List<RigidTransform> After, UndoStep Undo);

    // Snapshot of everything Remove destroys, so Undo can put it back.
    private sealed record RemovedObject(SceneObjectViewModel View, int Index, bool WasReference, bool WasMeasured,
        ScanSession? Session, ScanMeshEntry? Entry, int EntryIndex);
}
