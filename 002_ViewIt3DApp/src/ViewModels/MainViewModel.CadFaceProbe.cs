/*
 * Tests geometry fitting against the exact faces of a loaded CAD model and returns a text report.
 * It takes the first scene object that has part faces, rebuilds its face mesh from the renderer's
 * meshes, and gets probe surfaces for it. For each face kind it fits the matching tool at a point
 * on up to perKind randomly chosen faces. It then compares the fitted radius, or the plane's
 * residual, with the CAD value and records pass counts, the worst error, the average time and up
 * to six failures.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Streaming;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private async Task<string> ProbeCadFacesAsync(int perKind)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder report = new();
        SceneObject? cad = _scene.Objects.FirstOrDefault(x => x.Info?.PartFaces is { Count: > 0 });
        if (cad == null) return "CadFaces: kein CAD-Objekt geladen\n";
        List<int> partOf;
        // Part numbers are copied under the object's lock, and the meshes from ReadMeshes are then
        // paired with them by index i.
        lock (cad.Sync) partOf = cad.Meshes.Select(m => m.Part).ToList();
        List<PartMesh> parts = _renderer.ReadMeshes(cad).Select((part, i) => new PartMesh(partOf[i], part.Item1, part.Item2)).ToList();
        FaceMesh mesh = FaceMesh.Build(parts, cad.Info!.PartFaces, null);
        // The pose's translation is replaced by the pose applied to the object's scene offset, so
        // mesh points map to where the object sits in the scene.
        RigidTransform pose = cad.Pose with { T = cad.Pose.Apply(_scene.OffsetOf(cad)) };
        Stopwatch watch = Stopwatch.StartNew();
        List<ProbeSurface> surfaces = await SurfacesOfAsync(cad, CancellationToken.None);
        report.AppendLine(string.Create(inv, $"CadFaces: {mesh.Faces.Length} Flächen, Lesen und Suchbaum {watch.Elapsed.TotalSeconds:0.0} s"));
        ProbeSurface surface = surfaces[0];
        // A fixed seed picks the same faces on each run over the same mesh.
        Random random = new(5);
        // Flächenart im CAD und passendes Messelement
        (int faceKind, GeometryKind tool)[] kinds =
        [
            (0, GeometryKind.Plane),
            (1, GeometryKind.Cylinder),
            (3, GeometryKind.Sphere),
            (4, GeometryKind.Torus)
        ];
        foreach ((int faceKind, GeometryKind tool) in kinds)
        {
            List<MeshFace> faces = mesh.Faces.Where(f => f.Kind == faceKind).OrderBy(_ => random.Next()).Take(perKind).ToList();
            int tested = 0;
            int passed = 0;
            double worst = 0;
            double seconds = 0;
            List<string> failures = new();
            foreach (MeshFace face in faces)
            {
                (Vector3 a, Vector3 b, Vector3 c) = mesh.Triangle(face.FirstTriangle + face.TriangleCount / 2);
                Vector3 center = (a + b + c) / 3f;
                Vec3d hit = pose.Apply(new Vec3d(center.X, center.Y, center.Z));
                watch.Restart();
                // The fit runs on a worker thread, and only this call is timed.
                ProbeResult result = await Task.Run(() => GeometryProbe.Fit(surface, tool, hit));
                seconds += watch.Elapsed.TotalSeconds;
                tested++;
                GeometryElement? element = result.Element;
                if (element == null)
                {
                    failures.Add(string.Create(inv, $"R {face.Radius:0.###}, {face.TriangleCount} Dr.: {result.Problem}"));
                    continue;
                }
                // A torus face is compared by its minor radius.
                double radius = faceKind == 4 ? element.MinorRadius : element.Radius;
                // A plane has no radius, so its fit RMS is the error. Example: CAD radius 5 and
                // fitted 5.004 give error 0.004, which passes.
                double error = faceKind == 0 ? element.Rms : Math.Abs(radius - face.Radius);
                worst = Math.Max(worst, error);
                if (error < 0.01)
                    passed++;
                else
                    failures.Add(string.Create(inv, $"Soll {face.Radius:0.####} Ist {radius:0.####} Rest {element.Rms:0.#####} Punkte {element.PointCount}"));
            }
            // The average time falls back to 0 when no face of this kind was tested, which avoids
            // dividing by zero.
            report.AppendLine(string.Create(inv, $"  {GeometryElement.KindName(tool)}: {passed}/{tested} unter 0,01 mm, größter Fehler {worst:0.######}, {(tested > 0 ? seconds / tested : 0):0.000} s je Fläche"));
            foreach (string line in failures.Take(6))
                report.AppendLine("    " + line);
        }
        return report.ToString();
    }
}
