/*
 * Builds small files of each supported import format in memory, opens them through Open.File and
 * ImporterRegistry, and checks the reported format, counts, world positions, colours, notes and
 * the localized error messages. ImportTests covers STL, OBJ, PLY, OFF, text points, box lists,
 * depth maps and DXF. StepTests reads STEP and IGES with their mesh cache, CxXrlGeoTiffTests
 * hand-encodes TIFF, LZW and rfz data, and LasTests writes LAS 1.2 clouds. Tests that need files
 * write them into temporary folders removed when the test ends.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Import.Xrl;
using System.Text;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Tests;

public class ImportTests
{
    /// <summary>
    /// Binary STL layout: an 80-byte header, the declared triangle count as uint32 at byte 80, then
    /// 50-byte records of normal, three vertices and a 2-byte attribute. The declared count may
    /// differ from the records actually written. Triangle t gets corners (0,0,0), (1 + t, 0, 0),
    /// (0,1,0), with normals left zero.
    /// </summary>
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
        // Triangle 1 reaches x = 1 + 1 = 2, which the world-point check below looks for.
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
        // Each v line carries three coordinates then a colour where 1 becomes 255; the quad face
        // splits into two triangles.
        var path = dir.File("m.obj", "v 0 0 0 1 0 0\nv 1 0 0 1 0 0\nv 1 1 0 1 0 0\nv 0 1 0 1 0 0\nf 1 2 3 4\n");
        var (_, sink) = Open.File(path);
        Assert.Equal(2, sink.TriangleCount);
        Assert.Contains(Open.World(sink), p => p == new Vec3d(1, 1, 0));
        Assert.Equal([Open.Rgb(255, 0, 0)], sink.Meshes.SelectMany(m => m.Colors ?? []).Distinct());

        Assert.Equal("Die OBJ-Datei enthält keine Punkte.",
            Assert.Throws<ImportException>(() => Open.File(dir.File("e.obj", "# nothing\n"))).Message);
    }

    [Fact]
    public void Obj_with_textured_and_plain_materials_binds_each_face_to_its_texture()
    {
        using var dir = new TempDir();
        dir.File("t.png", [0]);
        dir.File("m.mtl", "newmtl wood\nmap_Kd t.png\nnewmtl green\nKd 0 1 0\n");
        var path = dir.File("m.obj", "mtllib m.mtl\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\n" +
                                     "usemtl wood\nf 1/1 2/2 3/3\nusemtl green\nf 1/1 3/3 4/2\n");
        // ColorReader is static and shared by all tests, so the previous value is kept and put
        // back in finally.
        var before = DepthImageReaders.ColorReader;
        // The App registers the image reader; here a 2 × 1 image stands in for the decoded file.
        DepthImageReaders.ColorReader = file => (2, 1, [0xFF0000FFu, 0xFFFF0000u]);
        try
        {
            var (info, sink) = Open.File(path);
            Assert.Equal("Wavefront OBJ mit Textur", info.Format);
            Assert.Equal(2, sink.TriangleCount);
            Assert.Equal((2, 1), (sink.Textures[0].Width, sink.Textures[0].Height));
            // The plain material gets a one-pixel texture of its colour; each face keeps its uv.
            Assert.Equal([Open.Rgb(0, 255, 0)], sink.Textures[1].Pixels);
            // The two materials give one mesh each, bound to texture 0 (the image) and texture 1
            // (the one-pixel green).
            Assert.Equal([0, 1], sink.Meshes.Select(m => m.Texture).Order());
            Assert.All(sink.Meshes, m => Assert.Equal(m.VertexCount * 2, m.TexCoords!.Length));
        }
        finally { DepthImageReaders.ColorReader = before; }
    }

    [Fact]
    public void Ply_ascii_mesh_and_binary_cloud_open()
    {
        using var dir = new TempDir();
        // The face line "3 0 1 2" is a vertex count followed by that many indices; each vertex
        // carries uchar red, green and blue after its position.
        var ascii = "ply\nformat ascii 1.0\nelement vertex 3\nproperty float x\nproperty float y\nproperty float z\n" +
                    "property uchar red\nproperty uchar green\nproperty uchar blue\nelement face 1\nproperty list uchar int vertex_indices\nend_header\n" +
                    "0 0 0 255 0 0\n2 0 0 255 0 0\n0 2 0 255 0 0\n3 0 1 2\n";
        var (info, sink) = Open.File(dir.File("a.ply", ascii));
        Assert.Equal("PLY ASCII", info.Format);
        Assert.Equal(1, sink.TriangleCount);
        Assert.Equal(Open.Rgb(255, 0, 0), sink.Meshes[0].Colors![0]);

        var header = Encoding.ASCII.GetBytes("ply\nformat binary_little_endian 1.0\nelement vertex 2\nproperty float x\nproperty float y\nproperty float z\nend_header\n");
        // With no face element, the two vertices of three little-endian floats each (24 bytes)
        // open as a point cloud rather than a mesh.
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
        // The header promises 5 vertices × 3 floats = 60 bytes, but only the 3 bytes "abc" follow.
        var shortBody = "ply\nformat binary_little_endian 1.0\nelement vertex 5\nproperty float x\nproperty float y\nproperty float z\nend_header\nabc";
        Assert.Equal("Die PLY-Datei ist kürzer als im Kopf angegeben.",
            Assert.Throws<ImportException>(() => Open.File(dir.File("s.ply", shortBody))).Message);
        // A face that points past the vertices is passed over and noted.
        var bad = "ply\nformat ascii 1.0\nelement vertex 3\nproperty float x\nproperty float y\nproperty float z\nelement face 2\n" +
                  "property list uchar int vertex_indices\nend_header\n0 0 0\n1 0 0\n0 1 0\n3 0 1 2\n3 0 1 7\n";
        // The second face names vertex 7 of 3. PLY skips it and counts it in the notes, while OFF
        // further below refuses the whole file for the same fault.
        var (info, sink) = Open.File(dir.File("b.ply", bad));
        Assert.Equal(1, sink.TriangleCount);
        Assert.Contains("1 fehlerhafte Flächen übergangen.", info.Notes);
    }

    [Fact]
    public void Off_opens_with_colours_and_reports_bad_index()
    {
        using var dir = new TempDir();
        // COFF adds RGB after each position and allows comment lines; the header says 4 vertices,
        // 2 faces, 0 edges. The quad face splits into two triangles and the second face adds one,
        // giving 3.
        var (info, sink) = Open.File(dir.File("a.off", "COFF\n# comment\n4 2 0\n0 0 0 255 0 0\n1 0 0 255 0 0\n1 1 0 255 0 0\n0 1 0 255 0 0\n4 0 1 2 3\n3 0 1 3\n"));
        Assert.Equal("Object File Format", info.Format);
        Assert.Equal(3, sink.TriangleCount);
        Assert.Equal(Open.Rgb(255, 0, 0), sink.Meshes[0].Colors![3]);

        Assert.Equal("Keine OFF-Datei (Kennung „OFF“ fehlt).",
            Assert.Throws<ImportException>(() => Open.File(dir.File("b.off", "PLY\n1 0 0\n"))).Message);
        Assert.Equal("OFF-Fläche verweist auf Punkt 5, die Datei hat nur 3.",
            Assert.Throws<ImportException>(() => Open.File(dir.File("c.off", "OFF\n3 1 0\n0 0 0\n1 0 0\n0 1 0\n3 0 1 5\n"))).Message);
        // The header promises 3 vertices and a face, but the file ends after the first vertex.
        Assert.Equal("Die OFF-Datei ist kürzer als im Kopf angegeben.",
            Assert.Throws<ImportException>(() => Open.File(dir.File("d.off", "OFF\n3 1 0\n0 0 0\n"))).Message);
    }

    [Fact]
    public void Xyz_text_with_colours_opens_and_empty_list_fails()
    {
        using var dir = new TempDir();
        // The first line holds no numbers and is counted as a header line; the three columns after
        // x y z are read as a colour.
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
        // Two complete boxes, one in "Key: value;" form and one as JSON, then a lone "XMin: 9"
        // line that Parse counts as a fragment instead of a box.
        var text = "Name: A; XMin: 0; XMax: 1; YMin: 0; YMax: 2; ZMin: 0; ZMax: 3\n{\"Name\": \"B\", \"XMin\": 5, \"XMax\": 6, \"YMin\": 0, \"YMax\": 1, \"ZMin\": 0, \"ZMax\": 1}\nXMin: 9\n";
        var path = dir.File("boxes.txt", text);
        // A .txt is routed by content: this one goes to BoxListImporter, while a .txt of plain
        // numbers goes to XyzImporter at the end of the test.
        Assert.IsType<BoxListImporter>(ImporterRegistry.Find(path));
        var (info, sink) = Open.File(path);
        Assert.True(info.PartsAreBoxes);
        Assert.Equal(["A", "B"], info.Parts);
        // Two boxes of 12 triangles each give 24; (6, 1, 1) is box B's maximum corner.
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
        // Pf is a one-channel PFM of 3 × 2 pixels, and the negative scale marks little-endian
        // floats, here 10 to 15.
        var header = Encoding.ASCII.GetBytes("Pf\n3 2\n-1\n");
        var body = new byte[6 * 4];
        for (int i = 0; i < 6; i++) BitConverter.TryWriteBytes(body.AsSpan(i * 4), 10f + i);
        var path = dir.File("d.pfm", [.. header, .. body]);
        var options = new ImportOptions { DepthMap = new DepthMapParameters() };
        var (info, sink) = Open.File(path, options);
        Assert.Equal(6, sink.PointCount);
        Assert.StartsWith("Tiefenbild 3 × 2", info.Format);
        // Six pixels give six points, one of them with |z| = 15, the last pixel's value.
        Assert.Contains(Open.World(sink, points: true), p => Math.Abs(p.Z) == 15);

        Assert.Equal("Für Tiefenbilder fehlen die Umrechnungsparameter.",
            Assert.Throws<ImportException>(() => Open.File(path)).Message);
        Assert.Equal("Keine PFM-Datei (Kennung Pf/PF fehlt).",
            Assert.Throws<ImportException>(() => Open.File(dir.File("x.pfm", "P5\n1 1\n"), options)).Message);
    }

    [Fact]
    public void Depth_map_npy_in_fortran_order_reads_the_first_channel()
    {
        // Shape (2, 3, 2) stored column by column, channel after channel: the first channel holds
        // 10 · row + column, the second 99.
        using var dir = new TempDir();
        // NPY 1.0 layout: the magic 0x93 "NUMPY", version bytes 1 and 0, a little-endian 2-byte
        // header length (under 256 here, so its high byte is 0), then the header text and raw
        // float32 data.
        var header = Encoding.ASCII.GetBytes("{'descr': '<f4', 'fortran_order': True, 'shape': (2, 3, 2), }\n");
        var body = new float[12];
        // Fortran order puts element (row, column, channel) at row + 2·column + 6·channel. For
        // example, row 1, column 2 of channel 0 goes to body[5] with value 12.
        for (int row = 0; row < 2; row++)
            for (int column = 0; column < 3; column++)
                (body[row + column * 2], body[6 + row + column * 2]) = (10 * row + column, 99);
        var path = dir.File("d.npy", [0x93, .. "NUMPY"u8, 1, 0, (byte)header.Length, 0, .. header,
            .. body.SelectMany(BitConverter.GetBytes)]);
        // The reader returns channel 0 in row-by-row order, 0 1 2 then 10 11 12, and drops the
        // 99s.
        Assert.Equal([0f, 1, 2, 10, 11, 12], DepthImageReaders.Read(path).Values);
    }

    [Fact]
    public void Point_count_estimate_reads_the_ply_header()
    {
        using var dir = new TempDir();
        Assert.Equal(7, PointCountEstimator.Estimate(dir.File("c.ply", "ply\nformat ascii 1.0\nelement vertex 7\nend_header\n")));
        // The second header has no format line and adds a face element; for it the estimator
        // reports -1 instead of a count.
        Assert.Equal(-1, PointCountEstimator.Estimate(dir.File("m.ply", "ply\nelement vertex 7\nelement face 2\nend_header\n")));
    }

    /// <summary>A DXF from space-separated code/value pairs (no value here holds a space).</summary>
    private static string Dxf(TempDir dir, params string[] records) =>
        dir.File("drawing.dxf", string.Join("\n", records.SelectMany(r => r.Split(' '))) + "\n");

    [Fact]
    public void Dxf_layers_are_parts_and_the_frozen_one_starts_hidden()
    {
        using var dir = new TempDir();
        // Group codes follow DXF. Code 0 starts a record, 8 names the layer, and 10/20/30 and
        // 11/21/31 are coordinates. Code 62 is the layer's colour index and 70 its flags, with
        // value 1 marking Frozen as frozen. The INSERT places block Door, based at x 5, at x 20
        // with scale 2 on all axes.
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
        // Parts are the layers in table order, and the frozen layer, index 1, starts hidden.
        Assert.Equal(["Walls", "Frozen"], info.Parts);
        Assert.Equal([1], info.HiddenParts);
        Assert.Contains("2 Layer, 6 Linienstücke, 2 Dreiecke", info.Notes);
        // Line 1 + closed square 4 + the block's line 1, all in the layer's red, on part 0.
        var edges = Assert.Single(sink.Edges);
        // All six segments fall into one range. At six coordinates per segment, the last segment's
        // end x sits at index 5·6 + 3 = 33, stored relative to sink.Origin.
        Assert.Equal(new EdgeRange(0, 0, 6), Assert.Single(edges.Ranges));
        // Colour index 1 of Walls is red, packed with red in the low byte and alpha in the high
        // byte.
        Assert.All(edges.Colors!, c => Assert.Equal(0xFF0000FFu, c));
        // The block's line (5..6 from base point 5, scale 2, inserted at x 20) ends at x 22.
        Assert.Equal(22, edges.Segments[33] + sink.Origin.X, 3);
        var mesh = Assert.Single(sink.Meshes);
        // The 3DFACE's four corners on Frozen give one mesh of two triangles, assigned to part 1.
        Assert.Equal((1, 2), (mesh.Part, mesh.TriangleCount));
    }

    [Fact]
    public void Dxf_with_nothing_drawable_gives_the_importers_error()
    {
        using var dir = new TempDir();
        // The file holds only a TEXT and a POINT, which give neither lines nor triangles.
        var path = Dxf(dir, "0 SECTION 2 ENTITIES 0 TEXT 8 0 10 0 20 0 40 1 1 Note 0 POINT 8 0 10 1 20 1 0 ENDSEC 0 EOF");
        Assert.Equal("Die Zeichnung enthält im Modellbereich nichts, was sich darstellen lässt.",
            Assert.Throws<ImportException>(() => Open.File(path)).Message);
    }
}

/// <summary>STEP through the bridge (the stand-in libViewIt3DOcct.so on Linux) and its mesh cache.</summary>
public sealed class StepTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, deleted with its
    /// contents in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("vit3d-step-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Write(string name, string data)
    {
        var path = Path.Combine(_folder, name);
        // Wraps the given DATA records in a fixed header and a product named Bracket in records #1
        // to #3, so callers number their own records from #4 on.
        File.WriteAllText(path, "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('Test'),'2;1');\nFILE_NAME('t','',(''),(''),'','','');\n"
            + "FILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\nDATA;\n#1=APPLICATION_CONTEXT('mechanical design');\n"
            + "#2=PRODUCT_CONTEXT('',#1,'mechanical');\n#3=PRODUCT('Bracket','Bracket','',(#2));\n" + data + "ENDSEC;\nEND-ISO-10303-21;\n");
        return path;
    }

    /// <summary>
    /// Three points spanning x 0..10, y -2.5..7 and z -1..4 (-1.E0 written with an exponent).
    /// AssertBox expects a 12-triangle box with exactly these bounds and 12 edges.
    /// </summary>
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
        // The key is taken before opening, so the finally block can delete the cached mesh even
        // when an assertion fails, and later tests read the file afresh.
        var key = StepMeshCache.KeyFor(path, StepImporter.Quality, StepImporter.SplitBodies);
        try
        {
            var (info, sink) = Open.File(path);
            Assert.IsType<StepImporter>(ImporterRegistry.Find(path));
            Assert.False(info.FromCache);
            Assert.Equal(L.F("{0}, 1 Teil (mm)", "STEP"), info.Format);
            Assert.Contains(L.T("Datei wird gelesen …"), sink.Statuses);
            AssertBox(sink);

            // The second open of the unchanged file is served from the cache and skips the reading
            // status.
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
        // DATA holds only the three fixed records, with no points.
        var path = Write("empty.stp", "");
        var error = Assert.Throws<ImportException>(() => Open.File(path));
        Assert.Equal(L.T("Die CAD-Datei lässt sich nicht lesen."), error.Message);
    }

    [Fact]
    public void ReducedStepHoldsTheKeptPart()
    {
        var target = Path.Combine(_folder, "reduced.stp");
        // One flag for the one part, set to keep. WriteReduced returns 1, and the result's only
        // leaf is named "reduced", like the target file, rather than Bracket.
        Assert.Equal(1, StepImporter.WriteReduced(Box(), [true], target));
        var structure = StepStructure.Read(target)!;
        Assert.Equal("reduced", Assert.Single(structure.Leaves).Name);
        var (_, sink) = Open.File(target);
        AssertBox(sink);
    }

    [Fact]
    public void SubsetWritesTheRecordsAKeptPresentationShowsThoughTheyStandEarlier()
    {
        // The pin is removed; the presentation after its point still shows the kept bracket, so the
        // point stays and is written where it stands.
        var path = Write("pair.stp", "#4=PRODUCT_DEFINITION_FORMATION('','',#3);\n#5=PRODUCT_DEFINITION('','',#4,#1);\n"
            + "#6=PRODUCT('Pin','Pin','',(#2));\n#7=PRODUCT_DEFINITION_FORMATION('','',#6);\n#8=PRODUCT_DEFINITION('','',#7,#1);\n"
            + "#9=CARTESIAN_POINT('',(1.,2.,3.));\n#10=SHAPE_DEFINITION_REPRESENTATION(#8,#9);\n"
            + "#11=MECHANICAL_DESIGN_GEOMETRIC_PRESENTATION_REPRESENTATION('',(#9,#5),#1);\n");
        var structure = StepStructure.Read(path)!;
        var target = Path.Combine(_folder, "subset.stp");
        // The leaves passed are the ones left out: passing Pin leaves Bracket as the file's only
        // leaf.
        structure.WriteSubset(target, [structure.Leaves.Single(p => p.Name == "Pin")]);
        var text = File.ReadAllText(target);
        Assert.Contains("#9=CARTESIAN_POINT", text);
        Assert.Contains("#11=MECHANICAL_DESIGN_GEOMETRIC_PRESENTATION_REPRESENTATION('',(#9,#5),#1)", text);
        Assert.DoesNotContain("#8=", text);
        Assert.Equal("Bracket", Assert.Single(StepStructure.Read(target)!.Leaves).Name);
    }

    [Fact]
    public void IgesPointAndLineEntitiesOpenAsOnePartOfTheirBox()
    {
        // IGES card layout: 72 columns of data, the section letter in column 73 and a seven-digit
        // sequence number.
        static string Record(string data, char section, int number) => data.PadRight(72) + section + $"{number,7}\n";
        // Each entity takes two directory records: type and parameter line on the first, and the
        // number of parameter lines on the second.
        static string Entry(int type, int data, int lines, int number)
            => Record($"{type,8}{data,8}{0,8}{0,8}{0,8}{0,8}{0,8}{0,8}00000000", 'D', number)
             + Record($"{type,8}{0,8}{0,8}{lines,8}{0,8}{"",24}{0,8}", 'D', number + 1);
        // Redefined delimiters; the line's parameters run over two records, with D exponents.
        var global = "1H//1H$/6HHalter/11Hbracket.igs/4HTest/3H1.0/32/38/6/308/15/6HHalter/1./2/2HMM/1/0.01/"
            + "15H20250101.120000/0.001/100./4HTest/4HTest/11/0/15H20250101.120000$";
        var path = Path.Combine(_folder, "bracket.igs");
        // Entity 116 is a point at (1.5, -2, 4), and entity 110 a line from (0, 0, 0) to (0.1D2,
        // 7, -1) = (10, 7, -1), with its parameters spread over two P records. The T record gives
        // the record count of each section.
        File.WriteAllText(path, Record("Testteil", 'S', 1) + Record(global[..72], 'G', 1) + Record(global[72..], 'G', 2)
            + Entry(116, 1, 1, 1) + Entry(110, 2, 2, 3)
            + Record($"{"116/1.5D0/-2./4./0$",-64}{1,8}", 'P', 1)
            + Record($"{"110/0./0./0./",-64}{3,8}", 'P', 2) + Record($"{"0.1D2/7./-1.D0$",-64}{3,8}", 'P', 3)
            + Record("S      1G      2D      4P      3", 'T', 1));
        var key = StepMeshCache.KeyFor(path, StepImporter.Quality, StepImporter.SplitBodies);
        try
        {
            var (info, sink) = Open.File(path);
            Assert.IsType<StepImporter>(ImporterRegistry.Find(path));
            Assert.Equal(L.F("{0}, 1 Teil (mm)", "IGES"), info.Format);
            var bounds = Assert.Single(sink.Meshes).ComputeBounds();
            // Mesh positions are stored relative to sink.Origin, so the origin is added back. The
            // bounds span the point and both line ends.
            Assert.Equal(new Vec3d(0, -2, -1), bounds.Min + sink.Origin);
            Assert.Equal(new Vec3d(10, 7, 4), bounds.Max + sink.Origin);
            var part = Path.Combine(_folder, "part.stp");
            StepImporter.WritePart(path, 1, 0, part);
            // The written part's leaf carries the name Halter from the global section, not the
            // file name.
            Assert.Equal("Halter", Assert.Single(StepStructure.Read(part)!.Leaves).Name);
        }
        finally { StepMeshCache.Default.Delete(key!); }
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

public class CxXrlGeoTiffTests
{
    // ---------------------------------------------------------------- GeoTIFF

    /// <summary>A little-endian one-strip TIFF (8-bit integers unless told) with a tie point at (1000, 2000) and 0.5 pixels.</summary>
    private static byte[] Tiff(int width, int height, byte[] strip, int compression, int bits = 8, int format = 1)
    {
        // Byte layout: an 8-byte header, then the directory (2-byte count, 11 entries of 12 bytes,
        // 4-byte next offset) ending at 146. Three scale doubles sit there, six tie-point doubles
        // start at 170 and the strip at 218.
        const int entries = 11, scaleAt = 8 + 2 + entries * 12 + 4, tieAt = scaleAt + 24, stripAt = tieAt + 48;
        var data = new byte[stripAt + strip.Length];
        "II*\0"u8.CopyTo(data);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), 8);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8), entries);
        (int Tag, int Type, int Count, int Value)[] tags =
        [
            (256, 3, 1, width), (257, 3, 1, height), (258, 3, 1, bits), (259, 3, 1, compression), (273, 4, 1, stripAt),
            (277, 3, 1, 1), (278, 3, 1, height), (279, 4, 1, strip.Length), (339, 3, 1, format), (33550, 12, 3, scaleAt), (33922, 12, 6, tieAt),
        ];
        // Each entry stores tag, type, count and a 4-byte value. The scale and tie-point arrays of
        // doubles don't fit there, so their value is the offset scaleAt or tieAt.
        for (int i = 0; i < tags.Length; i++)
        {
            var entry = data.AsSpan(10 + i * 12);
            BinaryPrimitives.WriteUInt16LittleEndian(entry, (ushort)tags[i].Tag);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[2..], (ushort)tags[i].Type);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[4..], (uint)tags[i].Count);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], (uint)tags[i].Value);
        }
        // Scale 0.5 × 0.5, and a tie point mapping raster (0, 0, 0) to model (1000, 2000, 0). Both
        // are written as one run because tieAt follows scaleAt by 24 bytes.
        double[] geo = [0.5, 0.5, 0, 0, 0, 0, 1000, 2000, 0];
        for (int i = 0; i < geo.Length; i++) BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(scaleAt + i * 8), geo[i]);
        strip.CopyTo(data, stripAt);
        return data;
    }

    /// <summary>TIFF LZW as libtiff writes it: codes highest bit first, one width step early, a clear code when the table is full.</summary>
    private static byte[] Lzw(byte[] data)
    {
        var output = new List<byte>();
        long buffer = 0;
        // Codes start 9 bits wide, with 256 as the clear code and 257 as end of information, so
        // new entries start at 258. Each string is a known prefix code plus one byte.
        int bits = 0, width = 9, next = 258, prefix = data[0];
        void Put(int code)
        {
            // Codes are appended below the buffer's bits and full bytes are taken from the top, so
            // each code's highest bit goes out first.
            buffer = buffer << width | (uint)code;
            for (bits += width; bits >= 8; bits -= 8) output.Add((byte)(buffer >> (bits - 8)));
        }
        var table = new Dictionary<(int, byte), int>();
        Put(256);
        foreach (var b in data.Skip(1))
        {
            if (table.TryGetValue((prefix, b), out var code)) { prefix = code; continue; }
            Put(prefix);
            table[(prefix, b)] = next++;
            // At 4094 the encoder emits a clear code and starts over at 9 bits. Otherwise the
            // width grows as soon as next exceeds the largest code of the current width, so after
            // entry 511 is added (next = 512) it becomes 10.
            if (next == 4094) { Put(256); table.Clear(); next = 258; width = 9; }
            else if (next > (1 << width) - 1) width++;
            prefix = b;
        }
        Put(prefix);
        // The final prefix also counts as an added entry, which can widen the code before the end
        // code.
        if (++next > (1 << width) - 1 && width < 12) width++;
        Put(257);
        if (bits > 0) output.Add((byte)(buffer << (8 - bits)));
        return output.ToArray();
    }

    private static byte[] Pixels(int count)
    {
        // Pseudo-random values, so the LZW table fills, clears and passes every code width.
        var pixels = new byte[count];
        for (int i = 0, x = 1; i < count; i++) pixels[i] = (byte)((x = x * 1103515245 + 12345) >> 16);
        return pixels;
    }

    [Fact]
    public void Registry_finds_the_importers_of_geotiff_xrl_and_cxproj()
    {
        Assert.IsType<DepthMapImporter>(ImporterRegistry.Find("a.tif"));
        Assert.IsType<DepthMapImporter>(ImporterRegistry.Find("a.TIFF"));
        Assert.IsType<XrlImporter>(ImporterRegistry.Find("a.xrl"));
        Assert.IsType<CxProjImporter>(ImporterRegistry.Find("a.CXProj"));
    }

    [Fact]
    public void GeoTiff_uncompressed_and_lzw_give_the_same_raster()
    {
        using var dir = new TempDir();
        var pixels = Pixels(128 * 64);
        // The same 128 × 64 pixels stored raw (compression 1) and LZW-packed (compression 5) must
        // give identical values and georeference.
        foreach (var (name, data) in new[] { ("raw.tif", Tiff(128, 64, pixels, 1)), ("lzw.tif", Tiff(128, 64, Lzw(pixels), 5)) })
        {
            var path = dir.File(name, data);
            Assert.True(TiffReader.IsGeoReferenced(path));
            var image = TiffReader.TryRead(path)!;
            Assert.Equal((128, 64), (image.Width, image.Height));
            Assert.Equal(pixels.Select(p => (float)p), image.Values);
            // The first pixel's centre lies half a pixel from the tie point: 1000 + 0.5·0.5 =
            // 1000.25 in x and 2000 − 0.25 = 1999.75 in y.
            Assert.Equal((1000.25, 1999.75), image.Geo!.PixelCenter(0, 0));
        }
    }

    [Fact]
    public void GeoTiff_with_half_floats_gives_their_values()
    {
        using var dir = new TempDir();
        var strip = new byte[4];
        // 16 bits with sample format 3 reads the strip as two half floats.
        BinaryPrimitives.WriteHalfLittleEndian(strip, (Half)1.5);
        BinaryPrimitives.WriteHalfLittleEndian(strip.AsSpan(2), (Half)(-2.25));
        Assert.Equal([1.5f, -2.25f], TiffReader.TryRead(dir.File("half.tif", Tiff(2, 1, strip, 1, 16, 3)))!.Values);
    }

    [Fact]
    public void GeoTiff_with_broken_lzw_is_refused()
    {
        using var dir = new TempDir();
        // After the clear code, 0x3FF as a nine-bit code lies far beyond the table.
        var path = dir.File("bad.tif", Tiff(4, 4, [0x80, 0x7F, 0xFF, 0xFF], 5));
        // The decoding failure reaches the caller as an AggregateException wrapping the
        // ImportException.
        var error = Assert.Throws<AggregateException>(() => TiffReader.TryRead(path));
        Assert.IsType<ImportException>(error.InnerException);
    }

    // ---------------------------------------------------------------- Rfz / XRL

    /// <summary>An rfz block: "rfz", unpacked and packed length, then a zlib stream whose first byte is 'H' (4-KiB window).</summary>
    private static byte[] RfzBlock(byte[] plain, CompressionLevel level = CompressionLevel.SmallestSize)
    {
        // Block layout: "rfz", a zero byte, the plain length at 4, the payload length at 8, four
        // zero bytes, then the payload from 16.
        var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, level, leaveOpen: true)) zlib.Write(plain);
        var payload = packed.ToArray();
        payload[0] = (byte)'H';
        payload[1] = 0x0D;                                                     // 0x480D is a multiple of 31
        var block = new byte[16 + payload.Length];
        "rfz"u8.CopyTo(block);
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(4), plain.Length);
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(8), payload.Length);
        payload.CopyTo(block, 16);
        return block;
    }

    private static byte[] Le(params int[] values) => values.SelectMany(v => BitConverter.GetBytes(v)).ToArray();

    private static byte[] Floats(IEnumerable<float> values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    [Fact]
    public void Rfz_run_and_blocks_decode()
    {
        // 300 short repeating phrases compress well, and 5000 zero bytes follow as a second block.
        var text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 300).Select(i => $"Punkt {i % 17};")));
        var zeros = new byte[5000];
        byte[] data = [.. RfzBlock(text), .. RfzBlock(zeros), .. "rfz?"u8];
        // DecodeRun joins consecutive blocks and stops at "rfz?", which is no block; end is the
        // offset of that trailer, 4 bytes before the data end.
        Assert.Equal([.. text, .. zeros], Rfz.DecodeRun(data, 0, out var end));
        Assert.Equal(data.Length - 4, end);
        // Stored blocks do not shrink, so they are decoded block by block.
        var stored = RfzBlock(text[..100], CompressionLevel.NoCompression);
        Assert.Equal(text[..100], Rfz.DecodeBlock(stored.AsSpan(16), 100));
    }

    [Fact]
    public void Rfz_block_with_wrong_checksum_or_header_is_refused()
    {
        var block = RfzBlock(new byte[1000]);
        // The last payload byte belongs to zlib's Adler-32 trailer, so flipping one bit breaks the
        // checksum.
        block[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => Rfz.DecodeBlock(block.AsSpan(16), 1000));
        block = RfzBlock(new byte[1000]);
        // With the kept second byte 0x0D, 'x' fails the header check, since 0x780D = 30733 is no
        // multiple of 31.
        block[16] = (byte)'x';
        Assert.Throws<InvalidDataException>(() => Rfz.DecodeBlock(block.AsSpan(16), 1000));
    }

    /// <summary>An old Design X file: a named CAD mesh of 8 × 8 points as four rfz runs, then a Parasolid transport file.</summary>
    private static byte[] Xrl()
    {
        var head = new byte[256];
        "XRL Format"u8.CopyTo(head);
        // The version text is stored as UTF-16 from offset 16 of the 256-byte head.
        Encoding.Unicode.GetBytes("Geomagic Design X Build Version: 2024.1").CopyTo(head, 16);
        // An 8 × 8 grid in the z = 0 plane: point i sits at (i mod 8, i / 8, 0).
        var points = Floats(Enumerable.Range(0, 64).SelectMany(i => new float[] { i % 8, i / 8, 0 }));
        // Each of the 49 cells c starts at grid index c + c/7, which skips the last column, and
        // gives two triangles. The +1 shifts indices to start at 1, and 49 · 2 = 98 triangles.
        var faces = Le(Enumerable.Range(0, 49).SelectMany(c => new[] { c + c / 7, c + c / 7 + 1, c + c / 7 + 9, c + c / 7, c + c / 7 + 9, c + c / 7 + 8 })
            .Select(i => i + 1).ToArray());
        var partition = Encoding.ASCII.GetBytes("B\0\0\0\0: TRANSMIT FILE (partition) " + new string('x', 200));
        var tail = Encoding.ASCII.GetBytes(new string('y', 100));
        byte[] name = [.. Le(6), 1, .. Le(1, 8), .. Encoding.Unicode.GetBytes("Teil")];
        // After the head and the name record, each rfz run is preceded by a count: 64 points, 64 ×
        // 12 and 64 × 2 zero bytes, and 98 faces. Then one block holds the length-prefixed
        // partition and tail.
        return [.. head, .. name, .. Le(1, 1, 64, 98),
            .. Le(64), .. RfzBlock(points), .. Le(64), .. RfzBlock(new byte[768]), .. Le(64), .. RfzBlock(new byte[128]),
            .. Le(98), .. RfzBlock(faces), .. Le(1), .. RfzBlock([.. Le(partition.Length), .. partition, .. Le(tail.Length), .. tail])];
    }

    [Fact]
    public void Xrl_mesh_opens_and_its_cad_partition_is_found()
    {
        using var dir = new TempDir();
        var path = dir.File("p.xrl", Xrl());
        var mesh = Assert.Single(XrlImporter.ListMeshes(path));
        Assert.Equal(("Teil", CxMeshKind.Cad, true), (mesh.Name, mesh.Kind, mesh.Rfz));
        var (info, sink) = Open.File(path);
        Assert.Equal("Design X XRL", info.Format);
        Assert.Equal(98, sink.TriangleCount);
        Assert.Contains(Open.World(sink), p => p == new Vec3d(7, 7, 0));

        var content = XrlFile.Read(path);
        Assert.Equal("Geomagic Design X 2024.1", content.Version);
        var cad = Assert.Single(content.Cad).Partition;
        Assert.StartsWith("B\0\0\0\0: TRANSMIT FILE (partition) xx", Encoding.ASCII.GetString(cad));
        // The partition is the partition text followed directly by the tail's 100 'y' bytes, with
        // no 4-byte length between them. Cutting off 99 bytes therefore leaves one y after the
        // last x.
        Assert.EndsWith("xy", Encoding.ASCII.GetString(cad[..^99]));
    }

    [Fact]
    public void Xrl_with_a_broken_mesh_block_is_refused()
    {
        using var dir = new TempDir();
        var data = Xrl();
        // The last byte of the points' block is its checksum.
        var points = data.AsSpan().IndexOf("rfz"u8);
        // The payload length stored at offset 8 of the block locates its last byte.
        data[points + 16 + BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(points + 8)) - 1] ^= 1;
        var error = Assert.Throws<ImportException>(() => Open.File(dir.File("b.xrl", data)));
        Assert.Equal("Das ist keine lesbare Projektdatei von Design X (XRL).", error.Message);
    }
}

/// <summary>LAS and LAZ point clouds, written by the tests as LAS 1.2, point format 2 (with colour).</summary>
public sealed class LasTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("las").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Las_OpensWithScaleOffsetAndColours()
    {
        var path = WriteLas("cloud.las", 1000, 2);
        var (_, sink) = Open.File(path);
        AssertPoints(sink, 1000);
    }

    [Fact]
    public void Laz_ReadsInSeveralRanges()
    {
        // 500,000 points give LazReader two ranges of 250,000 (on three or more processors).
        var path = WriteLas("cloud.laz", 500_000, 2);
        var (_, sink) = Open.File(path);
        AssertPoints(sink, 500_000);
    }

    [Fact]
    public void Laz_CompressedData_GivesImportError()
    {
        // 0x80 in the point format byte marks compressed point data, which the reader refuses with
        // a message naming LAZ.
        var path = WriteLas("packed.laz", 10, 2 | 0x80);
        var e = Assert.Throws<ImportException>(() => Open.File(path));
        Assert.Contains("LAZ", e.Message);
    }

    // Point i: X = i, Y = i % 1000, Z = -i (scale 0.01, offset 500000/5400000/100), 16-bit colour ((i & 255) << 8, 0x8000, 0).
    private string WriteLas(string name, int count, byte format)
    {
        // A 227-byte LAS 1.2 header followed by 26-byte format-2 records, with the size computed
        // in long.
        var bytes = new byte[227 + 26L * count];
        var h = bytes.AsSpan();
        "LASF"u8.CopyTo(h);
        (h[24], h[25], h[104]) = (1, 2, format);
        // Header size at 94, offset to point data at 96, record length at 105 and point count at
        // 107; scale, offset and bounds follow as doubles from 131.
        BinaryPrimitives.WriteUInt16LittleEndian(h[94..], 227);
        BinaryPrimitives.WriteUInt32LittleEndian(h[96..], 227);
        BinaryPrimitives.WriteUInt16LittleEndian(h[105..], 26);
        BinaryPrimitives.WriteUInt32LittleEndian(h[107..], (uint)count);
        // top is the largest scaled X increment. Y's maximum is capped at 9.99 because Y repeats i
        // % 1000, and Z runs down to 100 − top.
        double top = (count - 1) * 0.01;
        // Scale, offset, then max/min per axis.
        double[] fields = [0.01, 0.01, 0.01, 500000, 5400000, 100,
            500000 + top, 500000, 5400000 + Math.Min(top, 9.99), 5400000, 100, 100 - top];
        for (int f = 0; f < fields.Length; f++) BinaryPrimitives.WriteDoubleLittleEndian(h[(131 + 8 * f)..], fields[f]);
        for (int i = 0; i < count; i++)
        {
            var r = h.Slice(227 + 26 * i, 26);
            // Record layout: X, Y and Z as int32 at 0, 4 and 8; red and green as 16-bit values at
            // 20 and 22; blue left zero.
            BinaryPrimitives.WriteInt32LittleEndian(r, i);
            BinaryPrimitives.WriteInt32LittleEndian(r[4..], i % 1000);
            BinaryPrimitives.WriteInt32LittleEndian(r[8..], -i);
            BinaryPrimitives.WriteUInt16LittleEndian(r[20..], (ushort)((i & 255) << 8));
            BinaryPrimitives.WriteUInt16LittleEndian(r[22..], 0x8000);
        }
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Every point once, in world coordinates, with its colour reduced to the high bytes; progress within 0..1.</summary>
    private static void AssertPoints(CollectingSink sink, int count)
    {
        var seen = new bool[count];
        foreach (var c in sink.Points)
            for (int k = 0; k < c.VertexCount; k++)
            {
                // i comes back from world x. For i = 250, Origin.X plus local x is 500002.5, and
                // (500002.5 − 500000) / 0.01 = 250.
                int i = (int)Math.Round((sink.Origin.X + c.Positions[3 * k] - 500000) / 0.01);
                // Each index must be seen once: no duplicates here, and no gaps in the check after
                // the loop.
                Assert.False(seen[i]);
                seen[i] = true;
                Assert.Equal(5400000 + i % 1000 * 0.01, sink.Origin.Y + c.Positions[3 * k + 1], 3);
                Assert.Equal(100 - i * 0.01, sink.Origin.Z + c.Positions[3 * k + 2], 3);
                // Only high bytes are kept: red (i & 255) << 8 gives i & 255, green 0x8000 gives
                // 128, blue gives 0, with alpha 255 in the top byte and red in the lowest.
                Assert.Equal((uint)((i & 255) | 128 << 8 | 255 << 24), c.Colors![k]);
            }
        Assert.DoesNotContain(false, seen);
        Assert.InRange(sink.Progress, 0, 1);
    }
}
