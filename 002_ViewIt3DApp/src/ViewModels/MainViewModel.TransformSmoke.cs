/*
 * Runs a smoke test of the transform features on the main view model through the same properties
 * and commands the UI uses, and returns a German text report. It selects the first scene object
 * and renders arrow images with CountArrowPixelsAsync under changed arrow settings, rotation,
 * scaling and matrices. Each change is reversed with UndoLast so the next step starts again from
 * the file pose. Exports are written beside the given stem, and one is compared byte for byte with
 * the source file. With a second object it also copies, pastes, saves and rereads a pose, then
 * restores or clears the clipboard.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // Prüft am ersten Objekt Pfeile, Drehen, Skalieren, Matrix und Export, mit einem
    // zweiten Objekt auch Kopieren und Einfügen der Lage; liefert einen Bericht.
    public async Task<string> TransformSmokeAsync(string stem)
    {
        var report = new StringBuilder();
        var invariant = CultureInfo.InvariantCulture;
        // Objects[0] throws when nothing is loaded, so the test needs at least one object with at
        // least one direction chunk.
        SceneObjectViewModel first = Objects[0];
        SceneObject model = first.Model;
        Selected = first;
        ActivePanel = "Transform";
        // The 300 ms await comes after selecting the object and opening the panel, before any
        // command runs.
        await Task.Delay(300);

        report.AppendLine($"Punkte {model.PointCount:N0}, Richtungen {model.DirectionCount:N0}, vollständig {model.DirectionsComplete}, Pfeile an {model.ShowDirections}");
        report.AppendLine($"Hinweise: {first.Notes}");
        report.AppendLine($"Farben aus Datei: {model.HasColor}");
        DirectionChunk chunk = model.DirectionChunks[0];
        // The first three values of the first chunk are the direction of point 1 in file
        // coordinates; each pose is applied to it with TransformDirection to show what that pose
        // does to directions.
        Vec3d direction = new(chunk.Directions[0], chunk.Directions[1], chunk.Directions[2]);
        _viewport.FitAll();

        int arrowsOn = await CountArrowPixelsAsync(stem, "pfeile_an");
        report.AppendLine($"Pfeilpixel an: {arrowsOn:N0}");
        first.ShowDirections = false;
        // Each count uses its own image name built from stem, so the on, off and longer-arrow
        // renders can be compared.
        int arrowsOff = await CountArrowPixelsAsync(stem, "pfeile_aus");
        report.AppendLine($"Pfeilpixel aus: {arrowsOff:N0}");
        first.ShowDirections = true;

        double arrowLength = ArrowLength;
        ArrowLength = arrowLength * 2;
        int doubled = await CountArrowPixelsAsync(stem, "pfeile_lang");
        report.AppendLine($"Doppelte Länge: {doubled:N0} Pfeilpixel");
        // The saved length is put back so later counts use the normal arrow length.
        ArrowLength = arrowLength;

        RotateX = 90;
        RotateY = 0;
        RotateZ = 0;
        RotateAboutCenter = false;
        RotateCommand.Execute(null);
        Vec3d transformed = model.Pose.TransformDirection(direction);
        report.AppendLine(string.Create(invariant,
            $"Nach 90° um X, Richtung Punkt 1: {direction.X:0.####} {direction.Y:0.####} {direction.Z:0.####} → {transformed.X:0.####} {transformed.Y:0.####} {transformed.Z:0.####}"));
        _viewport.FitAll();
        report.AppendLine($"Gedreht: {await CountArrowPixelsAsync(stem, "pfeile_gedreht"):N0} Pfeilpixel");
        UndoLast();
        // IsIdentity after the undo is reported as the pose being back to where it started.
        report.AppendLine($"Strg+Z: Lage wie am Anfang {model.Pose.IsIdentity}");

        // The factor is set as text, as it would be typed in the panel.
        ScaleFactorText = "2";
        ScaleCommand.Execute(null);
        transformed = model.Pose.TransformDirection(direction);
        int scaled = await CountArrowPixelsAsync(stem, "pfeile_skaliert");
        report.AppendLine(string.Create(invariant,
            $"×2: Richtung {transformed.X:0.####} {transformed.Y:0.####} {transformed.Z:0.####}, Pfeilpixel {scaled:N0}"));
        UndoLast();

        // The rows give a 90° turn about Z in the upper 3×3 block, for example (1,0,0) to (0,1,0),
        // and a translation of (10.5, -20.25, 30) in the last column.
        ReadMatrix("0 -1 0 10.5\n1 0 0 -20.25\n0 0 1 30\n0 0 0 1", "Beispiel");
        ApplyMatrixCommand.Execute(null);
        report.AppendLine($"Matrix: {MatrixStatus}");
        string exportPath = stem + "_export.txt";
        // The export runs while the matrix pose is applied, so CheckExport checks transformed
        // output against the model.
        report.AppendLine(await ExportForTestAsync(0, exportPath));
        report.AppendLine(CheckExport(exportPath, model));
        report.AppendLine($"Bild mit Matrix: {await CountArrowPixelsAsync(stem, "pfeile_matrix"):N0} Pfeilpixel");
        UndoLast();

        string[] args = Environment.GetCommandLineArgs();
        int matrixArg = Array.IndexOf(args, "--matrix");
        if (matrixArg >= 0 && matrixArg + 1 < args.Length)
        {
            ReadMatrix(File.ReadAllText(args[matrixArg + 1]), "Matrix-Datei");
            report.AppendLine($"{MatrixStatus}; Warnungen: {(MatrixWarnings.Length == 0 ? "keine" : MatrixWarnings)}");
            ApplyMatrixCommand.Execute(null);
            string matrixExport = stem + "_export_matrixdatei.txt";
            report.AppendLine(await ExportForTestAsync(0, matrixExport));
            report.AppendLine(CheckExport(matrixExport, model));
            _viewport.FitAll();
            report.AppendLine($"Bild mit Matrix-Datei: {await CountArrowPixelsAsync(stem, "pfeile_matrixdatei"):N0} Pfeilpixel");
            UndoLast();
        }

        // This matrix negates only X, so a direction (a,b,c) should be reported as (-a,b,c).
        ReadMatrix("-1 0 0 0\n0 1 0 0\n0 0 1 0\n0 0 0 1", "Beispiel");
        ApplyMatrixCommand.Execute(null);
        transformed = model.Pose.TransformDirection(direction);
        report.AppendLine(string.Create(invariant,
            $"Gespiegelt in X: Richtung {transformed.X:0.####} {transformed.Y:0.####} {transformed.Z:0.####}"));
        UndoLast();

        string sameExport = stem + "_export_gleich.txt";
        await ExportForTestAsync(0, sameExport);
        // After all the undos the pose should be the file pose again, so the export is compared
        // byte for byte with model.Path.
        report.AppendLine($"Lage wie in der Datei, Export gleich der Quelle: {File.ReadAllBytes(sameExport).AsSpan().SequenceEqual(File.ReadAllBytes(model.Path))}");

        if (Objects.Count > 1)
        {
            // Clipboard text is saved here because the copy and paste steps overwrite it.
            string? savedClipboard = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            SceneObjectViewModel second = Objects[1];
            // The pose combines a rotation with a translation that has many decimal digits, to
            // test that exact formatting survives copy, paste and saving.
            ReadMatrix(AffineMatrixParser.FormatExact(
                RigidTransform.Translation(new Vec3d(123.456789012345, -7.5, 42))
                    .After(RigidTransform.RotationAbout(1, 33.3, Vec3d.Zero))), "Beispiel");
            ApplyMatrixCommand.Execute(null);
            RigidTransform copied = PoseOf(first);
            CopyMatrixCommand.Execute(null);
            report.AppendLine($"Kopiert: {StatusText}");

            Selected = second;
            await Task.Delay(100);
            // Moving the second object first gives it a non-identity pose for the paste to
            // replace, and adds an undo step.
            MoveX = 500;
            MoveY = 500;
            MoveZ = 500;
            MoveCommand.Execute(null);
            PastePoseCommand.Execute(null);
            report.AppendLine(string.Create(invariant,
                $"Eingefügt auf das zweite Objekt: Unterschied {PoseDifference(PoseOf(second), copied):0.000000000000}; {StatusText}"));

            string posePath = stem + "_lage.trm";
            SavePoseFile(second, posePath);
            // The parsed! access below throws if the saved file cannot be parsed.
            ParsedMatrix? parsed = AffineMatrixParser.Parse(File.ReadAllText(posePath));
            report.AppendLine(string.Create(invariant,
                $"Gespeichert und gelesen: {parsed?.Layout}, Warnungen {parsed?.Warnings.Count}, Unterschied {PoseDifference(parsed!.Transform, copied):0.000000000000}"));
            // The first undo removes the paste, so the printed distance from (500,500,500) should
            // be 0; the second undo removes the move.
            UndoLast();
            report.AppendLine(string.Create(invariant,
                $"Strg+Z: zurück auf die Verschiebung {(second.Model.Pose.T - new Vec3d(500, 500, 500)).Length:0.000000}"));
            UndoLast();
            report.AppendLine($"Strg+Z: Lage wie in der Datei {second.Model.Pose.IsIdentity}");

            Selected = first;
            UndoLast();
            // Non-numeric text checks that a failed paste leaves the pose unchanged.
            Clipboard.SetText("keine Zahlen");
            RigidTransform before = first.Model.Pose;
            PastePoseCommand.Execute(null);
            report.AppendLine($"Keine Matrix in der Zwischenablage: Lage bleibt {first.Model.Pose == before}; {StatusText}");

            if (savedClipboard != null)
                Clipboard.SetText(savedClipboard);
            else
                Clipboard.Clear();
        }

        await Task.Delay(300);
        // The final screenshot is skipped when no main window exists.
        Window? window = Application.Current.MainWindow;
        if (window != null)
            RealWindowShot(window, stem + "_fenster.png");
        return report.ToString();
    }
}
