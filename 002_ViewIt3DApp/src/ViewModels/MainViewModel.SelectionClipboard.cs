/*
 * Removes, copies and pastes the selected triangles and points of the displayed models. A delete
 * rebuilds each affected chunk's index or point array without the selected entries, swaps it into
 * the model, and records closures that swap the old arrays back on undo or dispose them otherwise.
 * A copy gathers the selected geometry in world space, relative to one shared reference point, and
 * writes it to PLY files in the clip folder on a background thread. It then puts a marker text on
 * the Windows clipboard. A paste checks that marker, copies the clip files under fresh names and
 * loads them as new objects. `_selectionBusy`, `_selectionClip`, `_selectionClipMarker` and
 * `_pasteCounter` are the state shared by these steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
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
    /// Deletes the named part of the selected objects. Only the display is affected:
    /// the source files always keep the complete cloud.
    /// </summary>
    internal bool DeleteSelection(bool cut = false)
    {
        // Only selections that contain something take part. A running copy also sets
        // `_selectionBusy`, so a delete cannot start during its file writes.
        var selections = ReadySelections().Where(s => s.Any).ToList();
        if (selections.Count == 0 || _selectionBusy) return false;

        // Only objects that rule themselves out can be spared; nothing selected is
        // deleted just because it could not be safely re-exported later on.
        var skipped = selections.Select(DeleteBlocked).Where(b => b is not null).ToList();
        // The block messages are kept for the status line. Only the first one is ever shown.
        selections = selections.Where(s => DeleteBlocked(s) is null).ToList();
        if (selections.Count == 0)
        {
            // Every selection was blocked here, and the list was not empty before filtering, so
            // `skipped` holds at least one message.
            StatusText = skipped[0]!;
            return false;
        }

        // Everything is captured into closures, so undo cannot miss a step that was
        // afterwards consumed by some other edit.
        var restore = new List<System.Action>();
        var discard = new List<System.Action>();
        // `bytesBefore` adds up the size of the replaced arrays, counted at 4 bytes per index and
        // 20 per point, and is handed to the undo step.
        long bytesBefore = 0, triangles = 0, points = 0;
        foreach (var data in selections)
        {
            var vm = data.Owner;
            var model = vm.Model;
            // The report does not describe the surface any more - quietly dropping it
            // keeps the numbers honest, the file stays untouched until the next save.
            ForgetDeviationOf(vm);
            _deviationService.ForgetReference(model);

            // `data.Triangles` flags triangles across the whole mesh, and `ChunkStart[c]` to
            // `ChunkStart[c + 1]` is chunk c's range. With `ChunkStart` {0, 100, 250}, chunk 1
            // holds triangles 100 to 249.
            for (int c = 0; c < data.Chunks.Count; c++)
            {
                int from = data.Mesh.ChunkStart[c], to = data.Mesh.ChunkStart[c + 1];
                int removedHere = 0;
                for (int i = from; i < to; i++) if (data.Triangles[i]) removedHere++;
                if (removedHere == 0) continue;

                var (_, indices) = data.Chunks[c];
                // For example, 150 triangles with 10 flagged leave 140 * 3 = 420 indices.
                var kept = new uint[(to - from - removedHere) * 3];
                for (int i = from, o = 0; i < to; i++)
                {
                    if (data.Triangles[i]) continue;
                    // Indices are stored per chunk, so triangle 105 in a chunk starting at 100
                    // begins at local index 15.
                    int s = (i - from) * 3;
                    kept[o++] = indices[s];
                    kept[o++] = indices[s + 1];
                    kept[o++] = indices[s + 2];
                }

                // The loop variable is shared by all iterations, so the closures need this
                // per-iteration copy to address the right chunk.
                int chunk = c;
                var old = model.ReplaceMeshIndices(chunk, kept);
                triangles += removedHere;
                bytesBefore += indices.Length * 4L;
                // Undo swaps the old indices back in and disposes the reduced set that comes out.
                // If the step is discarded instead, the old indices are disposed.
                restore.Add(() => model.SwapMeshIndices(chunk, old).Indices?.Dispose());
                discard.Add(() => old.Indices?.Dispose());
            }

            bool wantDeviation = false;
            for (int c = 0; c < data.Points.Count; c++)
            {
                var flags = data.PointFlags[c];
                // A set flag marks a selected point, and here that means a removed one.
                int removedHere = flags.Count(s => s);
                if (removedHere == 0) continue;

                var points0 = data.Points[c];
                var kept = new PackedPoint[points0.Length - removedHere];
                for (int i = 0, o = 0; i < points0.Length; i++) if (!flags[i]) kept[o++] = points0[i];

                int chunk = c;
                var old = model.ReplacePoints(chunk, kept);
                points += removedHere;
                bytesBefore += points0.Length * 20L;
                // Only point removal clears a visible deviation display (see the check after this
                // loop).
                wantDeviation = true;
                restore.Add(() => model.SwapPoints(chunk, old, -1).Dispose());
                discard.Add(old.Dispose);
            }

            if (wantDeviation && model.DeviationVisible) model.ClearDeviation();
            // The selection flags describe the arrays before the edit, so they are dropped.
            DropSelectionData(vm);
            vm.Refresh();
        }

        // The owners are kept so that undo can refresh the same view models.
        var owners = selections.Select(s => s.Owner).ToList();
        var parts = new List<string>();
        if (triangles > 0) parts.Add(L.F("{0:N0} Dreiecke", triangles));
        if (points > 0) parts.Add(L.F("{0:N0} Punkte", points));
        string removed = string.Join(", ", parts);
        // Undo runs every restore in the order it was recorded. It then drops deviation results
        // and selection data again, because both refer to the reduced arrays.
        _undo.Push(new UndoStep(cut ? L.F("{0} ausgeschnitten", removed) : L.F("{0} gelöscht", removed),
            () =>
            {
                foreach (var step in restore) step();
                foreach (var vm in owners)
                {
                    ForgetDeviationOf(vm);
                    _deviationService.ForgetReference(vm.Model);
                    DropSelectionData(vm);
                    vm.Refresh();
                }
                RefreshSelectionSummary();
                AfterSceneChanged();
            },
            bytesBefore,
            () => { foreach (var step in discard) step(); }));

        RefreshSelectionSummary();
        AfterSceneChanged();
        // When some objects were skipped, the first skip message is appended to the success text.
        StatusText = (cut ? L.F("{0} ausgeschnitten. Strg+V setzt sie als neues Objekt ein, Strg+Z holt sie zurück.", removed)
                          : L.F("{0} gelöscht. Strg+Z holt sie zurück. Die Quelldatei bleibt unverändert.", removed))
                     + (skipped.Count > 0 ? " " + skipped[0] : "");
        return true;
    }

    /// <summary>
    /// Writes the selection as new mesh/point files inside the project folder. Copying while
    /// the project is dirty still copies the saved files - the message says so.
    /// </summary>
    internal async Task<bool> CopySelectionAsync()
    {
        var selections = ReadySelections().Where(s => s.Any).ToList();
        if (selections.Count == 0 || _selectionBusy) return false;
        // The busy flag stays set across the await and is cleared in `finally`, so no delete or
        // second copy runs while files are written.
        SelectionBusy = true;
        try
        {
            var origin = _scene.Origin ?? Vec3d.Zero;
            var meshJobs = new List<MeshPart>();
            var pointJobs = new List<PointPart>();
            Vec3d? reference = null;
            foreach (var data in selections)
            {
                var model = data.Owner.Model;
                var offset = _scene.OffsetOf(model);
                var pose = model.Pose;
                // A model-local position is moved by the scene offset, then through the pose, and
                // then by the scene origin.
                Vec3d ToWorld(Vec3d p) => pose.Apply(p + offset) + origin;

                for (int c = 0; c < data.Chunks.Count; c++)
                {
                    // `CompactChunk` returns null when the chunk has no selected triangle, and
                    // that chunk is skipped.
                    var part = CompactChunk(data, c);
                    if (part is null) continue;
                    // One reference for all parts: a mesh that spans several parts must
                    // not be shifted apart, only the object moves as a whole.
                    meshJobs.Add(part with { Positions = Rebase(part.Positions, ToWorld, ref reference) });
                }

                for (int c = 0; c < data.Points.Count; c++)
                {
                    var flags = data.PointFlags[c];
                    // Here the selected points are the ones kept for the copy.
                    int kept = flags.Count(s => s);
                    if (kept == 0) continue;
                    var points = data.Points[c];
                    var positions = new float[kept * 3];
                    // Colors are copied only when the model has them.
                    uint[]? colors = model.HasColor ? new uint[kept] : null;
                    for (int i = 0, o = 0; i < points.Length; i++)
                    {
                        if (!flags[i]) continue;
                        positions[o * 3] = points[i].X; positions[o * 3 + 1] = points[i].Y; positions[o * 3 + 2] = points[i].Z;
                        if (colors is not null) colors[o] = points[i].Color;
                        o++;
                    }
                    // Point parts use the same reference as mesh parts, so points and meshes stay
                    // aligned with each other.
                    pointJobs.Add(new PointPart(Rebase(positions, ToWorld, ref reference), colors));
                }
            }

            Directory.CreateDirectory(ClipFolder);
            // Hyphens instead of colons keep the time usable in a file name.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
            // A single selection is named after the last " · " segment of its owner's name without
            // extension, so "Scan · wall.ply" gives "wall". Several selections use the translated
            // word for selection.
            string id = selections.Count == 1
                ? Path.GetFileNameWithoutExtension(selections[0].Owner.Name.Split(" · ").Last())
                : L.T("Selektion");
            string name = id;
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');

            var files = new List<string>();
            // Positions were stored relative to the reference, and the exporter receives a
            // transform that adds it back. A selection without positions uses zero.
            var shift = reference ?? Vec3d.Zero;
            // `files` is filled on the worker thread and read only after the await.
            await Task.Run(() =>
            {
                if (meshJobs.Count > 0)
                {
                    string dest = Path.Combine(ClipFolder, $"{name} Ausschnitt {stamp}.ply");
                    Exporter.WritePlyMesh(dest, meshJobs, p => p + shift);
                    files.Add(dest);
                }
                if (pointJobs.Count > 0)
                {
                    string dest = Path.Combine(ClipFolder, $"{name} Ausschnitt {stamp} Punkte.ply");
                    Exporter.WritePlyPoints(dest, pointJobs, p => p + shift);
                    files.Add(dest);
                }
            });

            // A new copy replaces the previous clip and restarts paste numbering.
            _selectionClip = files;
            // The marker on the clipboard tells a paste whether the clipboard still
            // holds this clip or something copied elsewhere.
            _pasteCounter = 0;
            // The marker lists the written file names, so it differs from one copy to the next.
            _selectionClipMarker = "VIEW IT 3D · " + string.Join(" | ", files.Select(Path.GetFileName));
            try { System.Windows.Clipboard.SetText(_selectionClipMarker); }
            catch (ExternalException) { /* The clip also stays inside the program. */ }

            // Three indices make one triangle, and three floats make one point.
            long triangles = meshJobs.Sum(j => j.Indices.LongLength / 3);
            long points2 = pointJobs.Sum(j => j.Positions.LongLength / 3);
            var parts = new List<string>();
            if (triangles > 0) parts.Add(L.F("{0:N0} Dreiecke", triangles));
            if (points2 > 0) parts.Add(L.F("{0:N0} Punkte", points2));
            StatusText = L.F("{0} kopiert. Strg+V setzt sie als neues Objekt ein.", string.Join(", ", parts));
            // There is a clip to paste now, so the commands ask again whether they can run.
            CommandManager.InvalidateRequerySuggested();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file and access errors are turned into a status message; other exceptions
            // propagate, while `finally` still clears the busy flag.
            StatusText = L.F("Die Selektion konnte nicht kopiert werden: {0}", ex.Message);
            return false;
        }
        finally
        {
            SelectionBusy = false;
        }
    }

    /// <summary>Moves positions into world space, relative to the first point the selection met.</summary>
    private static float[] Rebase(float[] positions, System.Func<Vec3d, Vec3d> toWorld, ref Vec3d? reference)
    {
        // One reference for the whole selection keeps triangles that stretch across
        // several objects together - only the object as a whole moves, never a fan.
        var result = new float[positions.Length];
        // A trailing incomplete triple is left as zeros.
        for (int i = 0; i + 2 < positions.Length; i += 3)
        {
            var p = toWorld(new Vec3d(positions[i], positions[i + 1], positions[i + 2]));
            // The first point processed becomes the reference and is written back to the caller,
            // so later chunks and objects share it. If that point is (1000, 2000, 5), it is stored
            // as (0, 0, 0), and (1001, 2000, 5) becomes (1, 0, 0).
            var r = reference ?? (reference = p).Value;
            var local = p - r;
            result[i] = (float)local.X; result[i + 1] = (float)local.Y; result[i + 2] = (float)local.Z;
        }
        return result;
    }

    /// <summary>
    /// Builds a standalone mesh from the selected triangles of one chunk, copying each used vertex
    /// once and renumbering the indices.
    /// </summary>
    private static MeshPart? CompactChunk(ObjectSelection data, int chunk)
    {
        int from = data.Mesh.ChunkStart[chunk], to = data.Mesh.ChunkStart[chunk + 1];
        var (positions, indices) = data.Chunks[chunk];
        // `map` translates an old vertex number into a new one; -1 means the vertex is not copied
        // yet.
        var map = new int[positions.Length / 3];
        System.Array.Fill(map, -1);
        var kept = new List<float>();
        var keptIndices = new List<uint>();
        for (int i = from; i < to; i++)
        {
            if (!data.Triangles[i]) continue;
            for (int k = 0; k < 3; k++)
            {
                int v = (int)indices[(i - from) * 3 + k];
                if (map[v] < 0)
                {
                    // For example, triangles (5, 9, 2) and then (9, 4, 5) become (0, 1, 2) and (1,
                    // 3, 0).
                    map[v] = kept.Count / 3;
                    kept.Add(positions[v * 3]); kept.Add(positions[v * 3 + 1]); kept.Add(positions[v * 3 + 2]);
                }
                keptIndices.Add((uint)map[v]);
            }
        }

        return keptIndices.Count == 0 ? null : new MeshPart(kept.ToArray(), keptIndices.ToArray());
    }

    private bool TryPasteSelection()
    {
        // Without a clip the method returns false, leaving the paste to other handling.
        if (_selectionClip.Count == 0) return false;
        try
        {
            // Copies synchronize through Windows; anything copied outside the program
            // pastes as text instead of the copied clip.
            if (System.Windows.Clipboard.ContainsText() && System.Windows.Clipboard.GetText() != _selectionClipMarker)
                return false;
        }
        catch (ExternalException) { }
        return PasteSelection();
    }

    /// <summary>
    /// Loads the copied clip back in, as a new object.
    /// </summary>
    internal bool PasteSelection()
    {
        // Clip files deleted since the copy are skipped.
        var files = _selectionClip.Where(File.Exists).ToList();
        if (files.Count == 0)
        {
            StatusText = L.T("Es gibt nichts einzufügen: erst eine Selektion kopieren oder ausschneiden.");
            return false;
        }

        try
        {
            // The first paste after a copy yields "label eingefügt.ply", and the second "label
            // eingefügt 2.ply".
            _pasteCounter++;
            var pasted = new List<string>();
            foreach (string source in files)
            {
                string label = Path.GetFileNameWithoutExtension(source);
                string dir = Path.GetDirectoryName(source)!;
                string dest = Path.Combine(dir, _pasteCounter == 1 ? $"{label} eingefügt.ply" : $"{label} eingefügt {_pasteCounter}.ply");
                // If that name exists, a number from 2 upward is added in brackets, such as "label
                // eingefügt 2 (2).ply", until the name is free, so `File.Copy` never meets an
                // existing target.
                for (int n = 2; File.Exists(dest); n++) dest = Path.Combine(dir, $"{label} eingefügt {_pasteCounter} ({n}).ply");
                File.Copy(source, dest);
                pasted.Add(dest);
            }

            // The loaded copies become new objects while the clip files stay as they are for
            // further pastes.
            LoadFilesCore(pasted, false);
            StatusText = L.F("Ausschnitt als neues Objekt eingefügt: {0}", string.Join(", ", pasted.Select(Path.GetFileName)));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed copy leaves any files already copied in this paste on disk, and nothing is
            // loaded.
            StatusText = L.F("Der Ausschnitt konnte nicht eingefügt werden: {0}", ex.Message);
            return false;
        }
    }
}
