using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>What a row of the scene tree acts on, and removing objects so that Ctrl+Z brings them back.</summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// The objects a menu or a button of a row acts on: the row's own objects (a group or file
    /// counts as all its members), or the whole selection when the row belongs to it.
    /// </summary>
    internal IReadOnlyList<SceneObjectViewModel> MenuTargets(object? row)
    {
        List<SceneObjectViewModel> own = row switch
        {
            SceneObjectViewModel o => [o],
            ISceneContainer container => [.. container.Members],
            _ => [],
        };
        var selected = SelectedObjects.Where(Objects.Contains).ToList();
        return own.Count > 0 && own.All(selected.Contains) ? selected : own;
    }

    /// <summary>The CSF scan session an object belongs to: a mesh, the scan path or the targets.</summary>
    private ScanSession? ScanSessionOf(SceneObjectViewModel o) =>
        o.ScanFile?.Session
        ?? _scanSessions.FirstOrDefault(s => s.Meshes.Any(m => ReferenceEquals(m.Owner, o))
                                             || ReferenceEquals(s.PathObject, o) || ReferenceEquals(s.TargetsObject, o));

    /// <summary>Forgets the rows marked in the tree; the selected object stays.</summary>
    private void ClearTreeSelection() => SelectRows([]);

    /// <summary>
    /// Takes the objects out of the scene as one undo step: Ctrl+Z puts them back at their places,
    /// with their roles and their scan session. Objects still loading are removed for good.
    /// <paramref name="quiet"/> leaves the status line alone (a scene being opened reports itself).
    /// </summary>
    private void RemoveWithUndo(IReadOnlyList<SceneObjectViewModel> items, bool quiet = false)
    {
        var targets = items.Where(Objects.Contains).Distinct().ToList();
        if (targets.Count == 0)
            return;
        foreach (var loading in targets.Where(o => o.IsLoading).ToList())
        {
            Remove(loading);
            targets.Remove(loading);
        }
        if (targets.Count == 0)
            return;

        var removed = targets
            .Select(vm =>
            {
                var session = ScanSessionOf(vm);
                var entry = session?.Meshes.FirstOrDefault(m => ReferenceEquals(m.Owner, vm));
                return new RemovedObject(vm, Objects.IndexOf(vm), ReferenceEquals(Reference, vm),
                    ReferenceEquals(Measured, vm), session, entry, entry is null ? -1 : session!.Meshes.IndexOf(entry));
            })
            .OrderBy(r => r.Index)
            .ToList();
        foreach (var r in removed)
        {
            var vm = r.View;
            ForgetDeviationOf(vm);
            _deviationService.ForgetReference(vm.Model);
            DropSelectionData(vm);
            if (r.WasReference) Reference = null;
            if (r.WasMeasured) Measured = null;
            Objects.Remove(vm);
            // Detached, not disposed: the step keeps the geometry for Ctrl+Z.
            _scene.Detach(vm.Model);
        }
        AfterSceneChanged();

        var name = removed.Count == 1 ? removed[0].View.Name : L.F("{0} Objekte", removed.Count);
        _undo.Push(new UndoStep(L.F("{0} wieder da", name), () => RestoreRemoved(removed),
            removed.Sum(r => r.View.Model.GpuBytes),
            () =>
            {
                // Dropped from the history: what is not back in the scene is let go.
                foreach (var r in removed.Where(r => !Objects.Contains(r.View)))
                    r.View.Model.Dispose();
            }));
        if (!quiet)
            StatusText = L.F("{0} entfernt. Strg+Z holt es zurück.", name);
    }

    /// <summary>Puts removed objects back at their places, with roles and scan sessions.</summary>
    private void RestoreRemoved(IReadOnlyList<RemovedObject> removed)
    {
        foreach (var r in removed)
        {
            var vm = r.View;
            if (Objects.Contains(vm))
                continue;
            _scene.Attach(vm.Model);
            Objects.Insert(Math.Min(r.Index, Objects.Count), vm);
            if (r.Session is { } session)
            {
                if (!_scanSessions.Contains(session))
                    _scanSessions.Add(session);
                if (r.Entry is { } entry && !session.Meshes.Contains(entry))
                    session.Meshes.Insert(Math.Clamp(r.EntryIndex, 0, session.Meshes.Count), entry);
            }
            if (r.WasReference) Reference = vm;
            if (r.WasMeasured) Measured = vm;
        }
        AfterSceneChanged();
        RefreshScanPanel();
    }
}
