using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using Microsoft.Win32;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private void ApplyRotate()
    {
        // Re-typing the angles replaces the previous rotation instead of
        // stacking a new one on top of it.
        bool retyping = TakeBackFieldStep(false);
        // Re-typing all angles to zero leaves the earlier rotation taken back, and nothing new is
        // applied or recorded.
        if (retyping && RotateX == 0 && RotateY == 0 && RotateZ == 0)
        {
            FieldStepTakenBack();
            return;
        }

        List<SceneObjectViewModel> targets = TransformTargets;

        // Default pivot: the data origin; the option rotates about the
        // center of the targets instead.
        Vec3d origin = _scene.Origin ?? Vec3d.Zero;
        Vec3d pivot = Vec3d.Zero;
        if (RotateAboutCenter)
        {
            Bounds3d box = Bounds3d.Empty;
            foreach (SceneObjectViewModel target in targets)
            {
                box.Include(_scene.ToScene(target.Model, target.Model.LocalBounds));
            }
            // With no targets, or no bounds among them, the pivot stays at world zero.
            if (!box.IsEmpty)
            {
                // The world pivot is the scene center plus the data origin.
                pivot = box.Center + origin;
            }
        }

        RigidTransform world = RigidTransform.Identity;
        List<string> parts = [];
        foreach ((int axis, double degrees) in new (int axis, double degrees)[]
                    { (0, RotateX), (1, RotateY), (2, RotateZ) })
        {
            if (degrees == 0)
            {
                continue;
            }
            RigidTransform turn = RigidTransform.RotationAbout(axis, degrees, pivot);
            // Turns are chained in X, then Y, then Z order, each applied after the previous ones.
            // Rotations do not commute, so X 90° then Y 90° ends in a different pose than Y then
            // X.
            world = turn.After(world);
            parts.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1}°", "XYZ"[axis],
                degrees.ToString("0.###", CultureInfo.CurrentCulture)));
        }
        // This is reached only when not re-typing and every angle is zero.
        if (parts.Count == 0)
        {
            StatusText = L.T("Bitte einen Winkel eintragen.");
            return;
        }

        string text = L.F("Gedreht um {0}", string.Join(L.T(", dann "), parts));
        // A null result means there were no targets, so no field step is remembered.
        if (ApplyWorld(world, retyping ? Corrected(text) : text, aligning: true) is (var before, var step))
        {
            RememberFieldStep(false, before, step);
        }
    }

    // Rotates, moves, and levels count as alignment; moving scene objects
    // around does not.

    private (List<(SceneObjectViewModel Target, RigidTransform Pose, RigidTransform Base)> Before, UndoStep Step)?
        ApplyWorld(RigidTransform world, string text, bool fit = false, bool aligning = false)
    {
        // The result is composed on top of the existing pose rather than replacing it, and the
        // conversion is the inverse of WorldPose.
        return ChangePoses(pose => WorldToScene(world).After(pose), text, fit, aligning: aligning);
    }

    // A matrix or pose is in the app's world coordinates, which include
    // the data-origin shift. Transformations run in the scene's own
    // coordinates, so the scene origin is folded in.
    private RigidTransform WorldToScene(RigidTransform world)
    {
        Vec3d origin = _scene.Origin ?? Vec3d.Zero;
        // The world transformation is conjugated into scene coordinates: T(-origin) * world *
        // T(origin). With origin (100,0,0), a turn about world zero becomes a turn about scene
        // point (-100,0,0).
        RigidTransform shiftOut = RigidTransform.Translation(origin * -1);
        shiftOut = shiftOut.After(world);
        return shiftOut.After(RigidTransform.Translation(origin));
    }

    // Puts one pose on every object a command hit, as a single undo step.
    private (List<(SceneObjectViewModel Target, RigidTransform Pose, RigidTransform Base)> Before, UndoStep Step)?
        ChangePoses(Func<RigidTransform, RigidTransform> next, string text,
            bool fit, bool aligning = false,
            List<SceneObjectViewModel>? objects = null)
    {
        List<SceneObjectViewModel> targets = objects ?? TransformTargets;
        if (targets.Count == 0)
        {
            return null;
        }

        // Rows that share one position are moved once; objects without a
        // shared position stand for themselves.
        targets = targets.DistinctBy(t => (object)(t.Model.PoseGroup ?? (object)t)).ToList();

        // Poses are captured before anything moves. The undo step and the align start both need
        // the old values.
        List<(SceneObjectViewModel, RigidTransform, RigidTransform)> before
            = targets.Select(t => (t, t.Model.Pose, t.Model.BasePose)).ToList();

        // Arranging in a drawing is not alignment, so it never raises the
        // warning about a moved measurement.
        if (aligning)
        {
            // This must run before the poses change, because it receives the old poses.
            RememberAlignStart(before);
        }
        else
        {
            ForgetAlignStart(targets);
        }

        foreach (SceneObjectViewModel target in targets)
        {
            target.Model.Pose = next(target.Model.Pose);
            target.Model.BasePose = target.Model.Pose;
            // The copies share the one position, so the deviation of each is
            // measured anew.
            foreach (SceneObjectViewModel mate in PoseMates(target))
            {
                ForgetDeviationOf(mate);
                mate.Refresh();
            }
        }

        // The undo step is pushed only after every pose has been set, so undo restores the state
        // captured in before.
        UndoStep step = PushPoseUndo(before, text, fit);
        StatusText = L.F("{0}. Strg+Z nimmt es zurück.", text);
        AfterTransform(fit);
        return (before, step);
    }

    // The rows that hold one position together, and only the object itself
    // for the rest.
    private IEnumerable<SceneObjectViewModel> PoseMates(SceneObjectViewModel o)
    {
        SharedPose? group = o.Model.PoseGroup;
        // Group membership is tested with == against every row in Objects, so the target itself is
        // included.
        return group is null
            ? [o]
            : Objects.Where(x => x.Model.PoseGroup == group);
    }

    private UndoStep PushPoseUndo(
        List<(SceneObjectViewModel, RigidTransform, RigidTransform)> before,
        string text, bool fit)
    {
        UndoStep step = new(text, () =>
        {
            foreach ((SceneObjectViewModel target, RigidTransform pose, RigidTransform bs) in before)
            {
                target.Model.Pose = pose;
                target.Model.BasePose = bs;
                foreach (SceneObjectViewModel mate in PoseMates(target))
                {
                    ForgetDeviationOf(mate);
                }
                target.Refresh();
            }
            AfterTransform(fit);
        });
        _undo.Push(step);
        return step;
    }

    private void AfterTransform(bool fit)
    {
        RefreshTransformPanel();
        OnPropertyChanged(nameof(CoordinatesInfo));
        OnPropertyChanged(nameof(SceneSummary));
        if (fit)
        {
            _viewport.FitAll();
        }
        _viewport.Invalidate();
        CommandManager.InvalidateRequerySuggested();
    }

    private void RefreshTransformPanel()
    {
        _viewport.Invalidate();
        OnPropertyChanged(nameof(TransformTargetText));
        OnPropertyChanged(nameof(CurrentMatrixText));
        CommandManager.InvalidateRequerySuggested();
    }

    // The pose of the single transform target in the matrix text format.
    public string CurrentMatrixText
    {
        get
        {
            // With no target or several targets there is no single pose to show.
            if (TransformTargets is not [var o])
            {
                return "";
            }

            return AffineMatrixParser.Format(WorldPose(o));
        }
    }

    // The object's transformation in world coordinates, with the data
    // origin folded in: T(origin) * pose * T(-origin).
    private RigidTransform WorldPose(SceneObjectViewModel o)
    {
        Vec3d origin = _scene.Origin ?? Vec3d.Zero;
        RigidTransform shift = RigidTransform.Translation(origin);
        shift = shift.After(o.Model.Pose);
        return shift.After(RigidTransform.Translation(origin * -1));
    }

    /// <summary>
    /// Identity is the pose from the file, so reset is offered only when some target has moved away
    /// from it.
    /// </summary>
    public ICommand ResetTransformCommand => _resetTransformCommand ??= new RelayCommand(
        () => ResetToFilePose(TransformTargets),
        () => TransformTargets.Any(t => !t.Model.Pose.IsIdentity));

    // Puts the measured object back in the position of its file.
    public ICommand ResetToOriginalCommand => _resetToOriginalCommand ??= new RelayCommand(() =>
    {
        if (Measured is not { } measured)
        {
            return;
        }
        ResetToFilePose([measured]);
        AlignmentInfo = L.T("Messdaten liegen wieder wie in der Datei. Strg+Z nimmt es zurück.");
        StatusText = AlignmentInfo;
    },
    () => Measured is { } measured && !measured.Model.Pose.IsIdentity);

    private void ResetToFilePose(IReadOnlyList<SceneObjectViewModel> targets)
    {
        List<(SceneObjectViewModel, RigidTransform, RigidTransform)> before
            = targets.Select(t => (t, t.Model.Pose, t.Model.BasePose)).ToList();

        // Back in the file's position means no alignment to warn about.
        ForgetAlignStart(targets);
        foreach (SceneObjectViewModel target in targets)
        {
            // A deviation reading that described the old position would no
            // longer fit once the object moved back.
            ForgetDeviationOf(target);
            target.Model.Pose = RigidTransform.Identity;
            target.Model.BasePose = RigidTransform.Identity;
            target.Refresh();
        }

        _undo.Push(new UndoStep(L.T("Lage wieder wie zuvor"), () =>
        {
            foreach ((SceneObjectViewModel target, RigidTransform pose, RigidTransform bs) in before)
            {
                target.Model.Pose = pose;
                target.Model.BasePose = bs;
                foreach (SceneObjectViewModel mate in PoseMates(target))
                {
                    ForgetDeviationOf(mate);
                }
                target.Refresh();
            }
            // Undo refits the view just as the reset did.
            AfterTransform(true);
        }));
        StatusText = L.T("Lage wie in der Datei. Strg+Z nimmt es zurück.");
        AfterTransform(true);
    }

    public ICommand CopyMatrixCommand => _copyMatrixCommand ??= new RelayCommand(
        () =>
        {
            if (TransformTargets is not [var o])
            {
                return;
            }

            try
            {
                // The exact format is copied rather than the display format, so a paste reproduces
                // the pose without rounding. Clipboard.SetText throws ExternalException while
                // another process holds the clipboard.
                Clipboard.SetText(AffineMatrixParser.FormatExact(WorldPose(o)));
                StatusText = L.F("Lage von {0} kopiert. Anderes Objekt wählen und „Lage einfügen“.", o.Name);
            }
            catch (ExternalException)
            {
                StatusText = L.T("Die Zwischenablage ist gerade belegt, bitte noch einmal kopieren.");
            }
        },
        () => TransformTargets.Count == 1);

    // Pastes a copied pose onto every selected object: copying from one and
    // pasting to another puts the second exactly where the first was when
    // it was copied.
    public ICommand PastePoseCommand => _pastePoseCommand ??= new RelayCommand(
        () =>
        {
            string text;
            try
            {
                text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            }
            catch (ExternalException)
            {
                StatusText = L.T("Die Zwischenablage ist gerade belegt, bitte noch einmal einfügen.");
                return;
            }

            ParsedMatrix? parsed = AffineMatrixParser.Parse(text);
            if (parsed == null)
            {
                StatusText = L.T("In der Zwischenablage steht keine Matrix. Erst bei einem Objekt „Kopieren“ drücken.");
                return;
            }

            // The clipboard text is a world pose T(origin) * P * T(-origin), and converting it
            // back gives exactly P. So the copied pose is put in place of the current one instead
            // of being stacked on it, and the result does not depend on the data origin.
            RigidTransform world = WorldToScene(parsed.Transform);
            ChangePoses(_ => world, TransformTargets is [var t]
                ? L.F("Lage auf {0} eingefügt", t.Name)
                : L.F("Lage auf {0} Objekte eingefügt", TransformTargets.Count),
                fit: true);
        },
        () => TransformTargets.Count > 0);

    // Saves the pose of the single transform target as a .trm or text file.
    public ICommand SaveMatrixCommand => _saveMatrixCommand ??= new RelayCommand(
        () =>
        {
            if (TransformTargets is not [var o])
            {
                return;
            }

            SaveFileDialog dlg = new()
            {
                Title = L.T("Lage speichern"),
                Filter = L.T("Transformationsmatrix (*.trm)|*.trm|Text (*.txt)|*.txt"),
                FileName = FileNames.Clean(L.F("{0}_Lage.trm", Path.GetFileNameWithoutExtension(o.Name)), "Datei"),
            };
            // A remembered folder is used only if it still exists.
            if (_settings.LastFolder is { } folder && Directory.Exists(folder))
            {
                dlg.InitialDirectory = folder;
            }

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                StatusText = L.F("Lage gespeichert: {0}", SavePoseFile(o, dlg.FileName));
                // The folder is remembered only after the file was written.
                _settings.LastFolder = Path.GetDirectoryName(dlg.FileName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(L.F("Die Lage ließ sich nicht speichern:\n{0}", ex.Message), "VIEW IT 3D",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        },
        () => TransformTargets.Count == 1);

    // The pose in the same coordinates the matrix formats are read in, so a
    // saved file matches what went in and what the field shows.
    private string SavePoseFile(SceneObjectViewModel o, string path)
    {
        File.WriteAllText(path,
            AffineMatrixParser.FormatTrm(WorldPose(o), o.Name));
        return path;
    }

    public ICommand LoadMatrixCommand => _loadMatrixCommand ??= new RelayCommand(() =>
    {
        OpenFileDialog dlg = new()
        {
            Title = L.T("Matrix laden"),
            Filter = L.T("Matrix-Dateien (*.trm;*.txt;*.csv;*.mat;*.tfm;*.xml;*.json)|*.trm;*.txt;*.csv;*.mat;*.tfm;*.xml;*.json|Alle Dateien (*.*)|*.*"),
        };
        if (_settings.LastFolder is { } folder && Directory.Exists(folder))
        {
            dlg.InitialDirectory = folder;
        }

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // A matrix file is a dozen numbers; refuse a file that clearly is not.
        try
        {
            // The limit is 4 * 1024 * 1024 = 4,194,304 bytes. If the file vanished after the
            // dialog closed, the FileNotFoundException is an IOException and is caught below.
            if (new FileInfo(dlg.FileName).Length > 4 * 1024 * 1024)
            {
                ShowMatrixResult(null, L.T("Die Datei ist für eine Matrix zu groß."));
                return;
            }

            ReadMatrix(File.ReadAllText(dlg.FileName), Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowMatrixResult(null, L.F("Die Datei ließ sich nicht lesen: {0}", ex.Message));
        }
    });

    public ICommand PasteMatrixCommand => _pasteMatrixCommand ??= new RelayCommand(() =>
    {
        string text;
        try
        {
            if (!Clipboard.ContainsText())
            {
                ShowMatrixResult(null, L.T("In der Zwischenablage steht kein Text."));
                return;
            }
            text = Clipboard.GetText();
        }
        catch (ExternalException)
        {
            StatusText = L.T("Die Zwischenablage ist gerade belegt, bitte noch einmal einfügen.");
            return;
        }

        ReadMatrix(text, L.T("Zwischenablage"));
    });

    // Parses a matrix text and shows the result in the panel.
    internal void ReadMatrix(string text, string source)
    {
        ParsedMatrix? parsed = AffineMatrixParser.Parse(text);
        if (parsed == null)
        {
            ShowMatrixResult(null, L.F("{0}: Darin ist keine Matrix zu erkennen. Gesucht werden 16 oder 12 Zahlen mit Drehanteil und 0 0 0 1 am Ende.", source));
            return;
        }

        ShowMatrixResult(parsed, source + ": " + parsed.Layout);
    }

    private void ShowMatrixResult(ParsedMatrix? parsed, string status)
    {
        // Fields are set before the notifications so that bindings read the new values.
        _parsedMatrix = parsed;
        _matrixStatus = status;
        OnPropertyChanged(nameof(MatrixStatus));
        OnPropertyChanged(nameof(MatrixPreview));
        OnPropertyChanged(nameof(MatrixWarnings));
        OnPropertyChanged(nameof(HasMatrixPreview));
        CommandManager.InvalidateRequerySuggested();
    }

    public string MatrixStatus => _matrixStatus;

    public string MatrixPreview => _parsedMatrix is { } p ? AffineMatrixParser.Format(p.Transform) : "";

    public string MatrixWarnings => _parsedMatrix is { } p ? string.Join("\n", p.Warnings) : "";

    public bool HasMatrixPreview => _parsedMatrix is not null;

    public ICommand ApplyMatrixCommand => _applyMatrixCommand ??= new RelayCommand(
        () =>
        {
            if (_parsedMatrix is { } parsed)
            {
                // aligning stays false, so ChangePoses forgets the align start of these targets
                // instead of recording one.
                ApplyWorld(parsed.Transform, L.T("Matrix angewandt"), fit: true);
            }
        },
        () => _parsedMatrix is not null && TransformTargets.Count > 0);

    public ICommand ApplyMatrixInverseCommand => _applyMatrixInverseCommand ??= new RelayCommand(
        () =>
        {
            if (_parsedMatrix is { } parsed && parsed.Transform.Inverted() is { } inverse)
            {
                // Conjugation keeps the inverse, so applying a matrix and then its inverse brings
                // every target back to the pose it had before.
                ApplyWorld(inverse, L.T("Matrix invertiert angewandt"), fit: true);
            }
            else if (_parsedMatrix is not null)
                StatusText = L.T("Diese Matrix lässt sich nicht umkehren.");
        },
        () => _parsedMatrix is not null && TransformTargets.Count > 0);

    private void UndoLast()
    {
        UndoStep? step = _undo.Pop();
        // When Pop yields no step, only the status says so.
        StatusText = step is null
            ? L.T("Nichts zum Rückgängigmachen.")
            : L.F("Rückgängig: {0}", step.Text);
    }
}
