using System.Text;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Tests;

public class ImportTests
{
    private static byte[] BinaryStl(int triangles, int declared)
    {
        var data = new byte[84 + triangles * 50];
        BitConverter.TryWriteBytes(data.AsSpan(80), (uint)declared);
        for (int t = 0; t < triangles; t++)
        {
            float[] v = [0, 0, 0, 1 + t, 0, 0, 0, 1, 0];
            for (int k = 0; k < 9; k++) BitConverter.TryWriteBytes(data.AsSpan(84 + t * 50 + 12 + k * 4), v[k]);
        }
        return data;
    }

    [Fact]
    public void Stl_binary_and_ascii_open_through_the_registry()
    {
        using var dir = new TempDir();
        var (info, sink) = Open.File(dir.File("a.stl", BinaryStl(2, 2)));
        Assert.Equal("STL binär", info.Format);
        Assert.Equal(2, sink.TriangleCount);
        Assert.Contains(Open.World(sink), p => p == new Vec3d(2, 0, 0));

        var ascii = "solid t\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 5 0 0\nvertex 0 5 0\nendloop\nendfacet\nendsolid t\n";
        (info, sink) = Open.File(dir.File("b.stl", ascii));
        Assert.Equal("STL ASCII", info.Format);
        Assert.Equal(1, sink.TriangleCount);
        Assert.Contains(Open.World(sink), p => p == new Vec3d(5, 0, 0));
    }

    [Fact]
    public void Stl_errors()
    {
        using var dir = new TempDir();
        Assert.Equal("Die STL-Datei ist leer.",
            Assert.Throws<ImportException>(() => Open.File(dir.File("e.stl", "solid"))).Message);
        // The header promises more triangles than the file holds, and without "solid" it is no ASCII either.
        Assert.Equal("Die STL-Datei enthält keine Dreiecke.",
            Assert.Throws<ImportException>(() => Open.File(dir.File("t.stl", BinaryStl(1, 1)[..100]))).Message);
    }

    [Fact]
    public void Obj_with_vertex_colours_opens()
    {
        using var dir = new TempDir();
        var path = dir.File("m.obj", "v 0 0 0 1 0 0\nv 1 0 0 1 0 0\nv 1 1 0 1 0 0\nv 0 1 0 1 0 0\nf 1 2 3 4\n");
        var (_, sink) = Open.File(path);
        Assert.Equal(2, sink.TriangleCount);
        Assert.Contains(Open.World(sink), p => p == new Vec3d(1, 1, 0));
        Assert.Equal([Open.Rgb(255, 0, 0)], sink.Meshes.SelectMany(m => m.Colors ?? []).Distinct());

        Assert.Equal("Die OBJ-Datei enthält keine Punkte.",
            Assert.Throws<ImportException>(() => Open.File(dir.File("e.obj", "# nothing\n"))).Message);
    }

    [Fact]
    public void Ply_ascii_mesh_and_binary_cloud_open()
    {
        using var dir = new TempDir();
        var ascii = "ply\nformat ascii 1.0\nelement vertex 3\nproperty float x\nproperty float y\nproperty float z\n" +
                    "property uchar red\nproperty uchar green\nproperty uchar blue\nelement face 1\nproperty list uchar int vertex_indices\nend_header\n" +
                    "0 0 0 255 0 0\n2 0 0 255 0 0\n0 2 0 255 0 0\n3 0 1 2\n";
        var (info, sink) = Open.File(dir.File("a.ply", ascii));
        Assert.Equal("PLY ASCII", info.Format);
        Assert.Equal(1, sink.TriangleCount);
        Assert.Equal(Open.Rgb(255, 0, 0), sink.Meshes[0].Colors![0]);

        var header = Encoding.ASCII.GetBytes("ply\nformat binary_little_endian 1.0\nelement vertex 2\nproperty float x\nproperty float y\nproperty float z\nend_header\n");
        var body = new byte[24];
        float[] xyz = [1, 2, 3, 4, 5, 6];
        for (int i = 0; i < 6; i++) BitConverter.TryWriteBytes(body.AsSpan(i * 4), xyz[i]);
        (info, sink) = Open.File(dir.File("b.ply", [.. header, .. body]));
        Assert.Equal("PLY binär", info.Format);
        Assert.Equal(2, sink.PointCount);
        Assert.Contains(Open.World(sink, points: true), p => p == new Vec3d(4, 5, 6));
    }

    [Fact]
    public void Ply_errors_and_bad_faces()
    {
        using var dir = new TempDir();
        Assert.Equal("Keine PLY-Datei (Kennung „ply“ fehlt).",
            Assert.Throws<ImportException>(() => Open.File(dir.File("x.ply", "plx\n"))).Message);
        var shortBody = "ply\nformat binary_little_endian 1.0\nelement vertex 5\nproperty float x\nproperty float y\nproperty float z\nend_header\nabc";
        Assert.Equal("Die PLY-Datei ist kürzer als im Kopf angegeben.",
            Assert.Throws<ImportException>(() => Open.File(dir.File("s.ply", shortBody))).Message);
        // A face that points past the vertices is passed over and noted.
        var bad = "ply\nformat ascii 1.0\nelement vertex 3\nproperty float x\nproperty float y\nproperty float z\nelement face 2\n" +
                  "property list uchar int vertex_indices\nend_header\n0 0 0\n1 0 0\n0 1 0\n3 0 1 2\n3 0 1 7\n";
        var (info, sink) = Open.File(dir.File("b.ply", bad));
        Assert.Equal(1, sink.TriangleCount);
        Assert.Contains("1 fehlerhafte Flächen übergangen.", info.Notes);
    }

    [Fact]
    public void Off_opens_with_colours_and_reports_bad_index()
    {
        using var dir = new TempDir();
        var (info, sink) = Open.File(dir.File("a.off", "COFF\n# comment\n4 2 0\n0 0 0 255 0 0\n1 0 0 255 0 0\n1 1 0 255 0 0\n0 1 0 255 0 0\n4 0 1 2 3\n3 0 1 3\n"));
        Assert.Equal("Object File Format", info.Format);
        Assert.Equal(3, sink.TriangleCount);
        Assert.Equal(Open.Rgb(255, 0, 0), sink.Meshes[0].Colors![3]);

        Assert.Equal("Keine OFF-Datei (Kennung „OFF“ fehlt).",
            Assert.Throws<ImportException>(() => Open.File(dir.File("b.off", "PLY\n1 0 0\n"))).Message);
        Assert.Equal("OFF-Fläche verweist auf Punkt 5, die Datei hat nur 3.",
            Assert.Throws<ImportException>(() => Open.File(dir.File("c.off", "OFF\n3 1 0\n0 0 0\n1 0 0\n0 1 0\n3 0 1 5\n"))).Message);
        Assert.Equal("Die OFF-Datei ist kürzer als im Kopf angegeben.",
            Assert.Throws<ImportException>(() => Open.File(dir.File("d.off", "OFF\n3 1 0\n0 0 0\n"))).Message);
    }

    [Fact]
    public void Xyz_text_with_colours_opens_and_empty_list_fails()
    {
        using var dir = new TempDir();
        var (info, sink) = Open.File(dir.File("p.xyz", "x y z r g b\n1.5 2 3 255 0 0\n4 5 6 0 255 0\n7 8 9 0 0 255\n"));
        Assert.Equal(3, sink.PointCount);
        Assert.Equal(1, info.TextColumns!.HeaderLines);
        Assert.Contains(Open.World(sink, points: true), p => p == new Vec3d(1.5, 2, 3));
        Assert.Contains(Open.Rgb(0, 255, 0), sink.Points.SelectMany(p => p.Colors ?? []));

        Assert.Equal("In der Datei wurden keine Zeilen mit mindestens drei Zahlen gefunden.",
            Assert.Throws<ImportException>(() => Open.File(dir.File("e.txt", "nur Text\n"))).Message);
    }

    [Fact]
    public void Box_list_is_found_by_content_and_opens_one_part_a_box()
    {
        using var dir = new TempDir();
        var text = "Name: A; XMin: 0; XMax: 1; YMin: 0; YMax: 2; ZMin: 0; ZMax: 3\n{\"Name\": \"B\", \"XMin\": 5, \"XMax\": 6, \"YMin\": 0, \"YMax\": 1, \"ZMin\": 0, \"ZMax\": 1}\nXMin: 9\n";
        var path = dir.File("boxes.txt", text);
        Assert.IsType<BoxListImporter>(ImporterRegistry.Find(path));
        var (info, sink) = Open.File(path);
        Assert.True(info.PartsAreBoxes);
        Assert.Equal(["A", "B"], info.Parts);
        Assert.Equal(24, sink.TriangleCount);
        Assert.Contains(Open.World(sink), p => p == new Vec3d(6, 1, 1));

        Assert.Single(BoxListImporter.Parse(text, out var fragments), b => b.Name == "A" && b.YMax == 2);
        Assert.Equal(1, fragments);
        // A written list parses back to the same boxes, and prose without numbers holds none.
        Assert.Equal(BoxListImporter.Parse(text, out _), BoxListImporter.Parse(BoxListImporter.Format(BoxListImporter.Parse(text, out _)), out _));
        Assert.Empty(BoxListImporter.Parse("nur ein Satz ohne Grenzen, XMin fehlt die Zahl", out _));
        Assert.IsType<XyzImporter>(ImporterRegistry.Find(dir.File("p.txt", "1 2 3\n4 5 6\n")));
    }

    [Fact]
    public void Depth_map_pfm_opens_as_height_points()
    {
        using var dir = new TempDir();
        var header = Encoding.ASCII.GetBytes("Pf\n3 2\n-1\n");
        var body = new byte[6 * 4];
        for (int i = 0; i < 6; i++) BitConverter.TryWriteBytes(body.AsSpan(i * 4), 10f + i);
        var path = dir.File("d.pfm", [.. header, .. body]);
        var options = new ImportOptions { DepthMap = new DepthMapParameters() };
        var (info, sink) = Open.File(path, options);
        Assert.Equal(6, sink.PointCount);
        Assert.StartsWith("Tiefenbild 3 × 2", info.Format);
        Assert.Contains(Open.World(sink, points: true), p => Math.Abs(p.Z) == 15);

        Assert.Equal("Für Tiefenbilder fehlen die Umrechnungsparameter.",
            Assert.Throws<ImportException>(() => Open.File(path)).Message);
        Assert.Equal("Keine PFM-Datei (Kennung Pf/PF fehlt).",
            Assert.Throws<ImportException>(() => Open.File(dir.File("x.pfm", "P5\n1 1\n"), options)).Message);
    }

    [Fact]
    public void Point_count_estimate_reads_the_ply_header()
    {
        using var dir = new TempDir();
        Assert.Equal(7, PointCountEstimator.Estimate(dir.File("c.ply", "ply\nformat ascii 1.0\nelement vertex 7\nend_header\n")));
        Assert.Equal(-1, PointCountEstimator.Estimate(dir.File("m.ply", "ply\nelement vertex 7\nelement face 2\nend_header\n")));
    }

    /// <summary>A DXF from space-separated code/value pairs (no value here holds a space).</summary>
    private static string Dxf(TempDir dir, params string[] records) =>
        dir.File("drawing.dxf", string.Join("\n", records.SelectMany(r => r.Split(' '))) + "\n");

    [Fact]
    public void Dxf_layers_are_parts_and_the_frozen_one_starts_hidden()
    {
        using var dir = new TempDir();
        var path = Dxf(dir,
            "0 SECTION 2 HEADER 9 $ACADVER 1 AC1015 9 $INSUNITS 70 4 0 ENDSEC",
            "0 SECTION 2 TABLES 0 TABLE 2 LAYER 0 LAYER 2 Walls 70 0 62 1 0 LAYER 2 Frozen 70 1 62 3 0 ENDTAB 0 ENDSEC",
            "0 SECTION 2 BLOCKS 0 BLOCK 8 0 2 Door 70 0 10 5 20 0 30 0 0 LINE 8 0 10 5 20 0 30 0 11 6 21 0 31 0 0 ENDBLK 0 ENDSEC",
            "0 SECTION 2 ENTITIES",
            "0 LINE 8 Walls 10 0 20 0 30 0 11 10 21 0 31 0",
            "0 LWPOLYLINE 8 Walls 90 4 70 1 10 0 20 0 10 4 20 0 10 4 20 4 10 0 20 4",
            "0 3DFACE 8 Frozen 10 0 20 0 30 1 11 1 21 0 31 1 12 1 22 1 32 1 13 0 23 1 33 1",
            "0 INSERT 8 Walls 2 Door 10 20 20 0 30 0 41 2 42 2 43 2",
            "0 ENDSEC 0 EOF");
        var (info, sink) = Open.File(path);
        Assert.Equal(["Walls", "Frozen"], info.Parts);
        Assert.Equal([1], info.HiddenParts);
        Assert.Contains("2 Layer, 6 Linienstücke, 2 Dreiecke", info.Notes);
        // Line 1 + closed square 4 + the block's line 1, all in the layer's red, on part 0.
        var edges = Assert.Single(sink.Edges);
        Assert.Equal(new EdgeRange(0, 0, 6), Assert.Single(edges.Ranges));
        Assert.All(edges.Colors!, c => Assert.Equal(0xFF0000FFu, c));
        // The block's line (5..6 from base point 5, scale 2, inserted at x 20) ends at x 22.
        Assert.Equal(22, edges.Segments[33] + sink.Origin.X, 3);
        var mesh = Assert.Single(sink.Meshes);
        Assert.Equal((1, 2), (mesh.Part, mesh.TriangleCount));
    }

    [Fact]
    public void Dxf_with_nothing_drawable_gives_the_importers_error()
    {
        using var dir = new TempDir();
        var path = Dxf(dir, "0 SECTION 2 ENTITIES 0 TEXT 8 0 10 0 20 0 40 1 1 Note 0 POINT 8 0 10 1 20 1 0 ENDSEC 0 EOF");
        Assert.Equal("Die Zeichnung enthält im Modellbereich nichts, was sich darstellen lässt.",
            Assert.Throws<ImportException>(() => Open.File(path)).Message);
    }
}

/// <summary>STEP through the bridge (the stand-in libViewIt3DOcct.so on Linux) and its mesh cache.</summary>
public sealed class StepTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("vit3d-step-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Write(string name, string data)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('Test'),'2;1');\nFILE_NAME('t','',(''),(''),'','','');\n"
            + "FILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\nDATA;\n#1=APPLICATION_CONTEXT('mechanical design');\n"
            + "#2=PRODUCT_CONTEXT('',#1,'mechanical');\n#3=PRODUCT('Bracket','Bracket','',(#2));\n" + data + "ENDSEC;\nEND-ISO-10303-21;\n");
        return path;
    }

    private string Box() => Write("bracket.stp",
        "#10=CARTESIAN_POINT('',(0.,0.,0.));\n#11=CARTESIAN_POINT('',(10.,-2.5,4.));\n#12=CARTESIAN_POINT('',(3.,7.,-1.E0));\n");

        private static void AssertBox(CollectingSink sink)
    {
        var mesh = Assert.Single(sink.Meshes);
        Assert.Equal(12, mesh.TriangleCount);
        var bounds = mesh.ComputeBounds();
        Assert.Equal(new Vec3d(0, -2.5, -1), bounds.Min);
        Assert.Equal(new Vec3d(10, 7, 4), bounds.Max);
        Assert.Equal(12, Assert.Single(sink.Edges).SegmentCount);
    }

    [Fact]
    public void StepOpensAsOnePartAndAgainFromTheCache()
    {
        var path = Box();
        var key = StepMeshCache.KeyFor(path, StepImporter.Quality, StepImporter.SplitBodies);
        try
        {
            var (info, sink) = Open.File(path);
            Assert.IsType<StepImporter>(ImporterRegistry.Find(path));
            Assert.False(info.FromCache);
            Assert.Equal(L.F("{0}, 1 Teil (mm)", "STEP"), info.Format);
            Assert.Contains(L.T("Datei wird gelesen …"), sink.Statuses);
            AssertBox(sink);

            var (again, cached) = Open.File(path);
            Assert.True(again.FromCache);
            Assert.DoesNotContain(L.T("Datei wird gelesen …"), cached.Statuses);
            AssertBox(cached);
        }
        finally { StepMeshCache.Default.Delete(key!); }
    }

    [Fact]
    public void StepWithoutPointsGivesTheImportersMessage()
    {
        var path = Write("empty.stp", "");
        var error = Assert.Throws<ImportException>(() => Open.File(path));
        Assert.Equal(L.T("Die CAD-Datei lässt sich nicht lesen."), error.Message);
    }

    [Fact]
    public void ReducedStepHoldsTheKeptPart()
    {
        var target = Path.Combine(_folder, "reduced.stp");
        Assert.Equal(1, StepImporter.WriteReduced(Box(), [true], target));
        var structure = StepStructure.Read(target)!;
        Assert.Equal("reduced", Assert.Single(structure.Leaves).Name);
        var (_, sink) = Open.File(target);
        AssertBox(sink);
    }

    [Fact]
    public void LicenceStatusFallsBackWithoutTheBridgesLicence()
    {
        Assert.True(OcctNative.IsAvailable);
        Assert.False(StepImporter.TryLicenseStatus(false, out var locked, out _, out _, out var licensed, out _));
        Assert.True(locked);
        Assert.False(licensed);
    }
}
