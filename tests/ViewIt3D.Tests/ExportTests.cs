/*
 * Round-trips exports through the importers. Meshes and point parts go out through Exporter with a
 * coordinate mapping, are read back with Open.File, and their world positions, colours and face
 * orientation are compared. Further tests pin the format chosen from an extension and the filter
 * text. They also show that Exporter.Atomic keeps the old file when the write callback throws, and
 * that TextPointRewriter transforms a text cloud while keeping its header, column widths and extra
 * columns. Each test writes into its own TempDir.
 */
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Export;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Tests;

public class ExportTests
{
    /// <summary>A triangle facing +z, and a second part whose index 0 must land on its own first vertex.</summary>
    private static readonly List<MeshPart> Parts =
    [
        new([0, 0, 0, 1, 0, 0, 0, 1, 0], [0, 1, 2]),
        new([5, 5, 5, 6, 5, 5, 5, 6, 5, 9, 9, 9], [0, 1, 2]),
    ];

    /// <summary>Every triangle of the sink as its three world corners.</summary>
    private static List<Vec3d[]> Triangles(CollectingSink sink)
    {
        var result = new List<Vec3d[]>();
        foreach (var m in sink.Meshes)
        {
            // At adds sink.Origin to the stored position, so the corners come out in world
            // coordinates.
            Vec3d At(uint i) => new Vec3d(m.Positions[i * 3], m.Positions[i * 3 + 1], m.Positions[i * 3 + 2]) + sink.Origin;
            // A mesh without indices is taken as consecutive vertex triples 0,1,2 / 3,4,5 …, and
            // the loop below drops a trailing incomplete triple.
            var idx = m.Indices ?? Enumerable.Range(0, m.VertexCount).Select(i => (uint)i).ToArray();
            for (int i = 0; i + 2 < idx.Length; i += 3)
                result.Add([At(idx[i]), At(idx[i + 1]), At(idx[i + 2])]);
        }
        return result;
    }

    private static void Near(Vec3d expected, Vec3d actual) => Assert.True((expected - actual).Length < 1e-4, $"{expected} != {actual}");

    [Fact]
    public void Meshes_written_as_stl_and_ply_read_back_moved_and_facing_the_same_side()
    {
        using var dir = new TempDir();
        var stl = Path.Combine(dir.Path, "a.stl");
        var ply = Path.Combine(dir.Path, "a.ply");
        // Mirrored in x and shifted: the winding must turn so the faces keep facing +z.
        Func<Vec3d, Vec3d> toOutput = p => new Vec3d(-p.X + 10, p.Y, p.Z);

        Assert.Equal(2, Exporter.WriteStl(stl, Parts, toOutput));
        Assert.Equal(2, Exporter.WritePlyMesh(ply, Parts, toOutput));

        foreach (var path in new[] { stl, ply })
        {
            var tris = Triangles(Open.File(path).Sink);
            Assert.Equal(2, tris.Count);
            // Corner (1, 0, 0) of the first part maps to (−1 + 10, 0, 0) = (9, 0, 0).
            Assert.Contains(tris[0], p => (p - new Vec3d(9, 0, 0)).Length < 1e-4);
            // (5, 5, 5) maps to (−5 + 10, 5, 5), which is itself. Finding it shows the second
            // part's index 0 was resolved against that part's own vertices, not the first part's.
            Assert.Contains(tris[1], p => (p - new Vec3d(5, 5, 5)).Length < 1e-4);
            // The mirror reverses orientation. Kept in order, the first triangle becomes (10,0,0),
            // (9,0,0), (10,1,0), whose edges (−1,0,0) × (0,1,0) give z = −1. A positive z here
            // therefore means the writer swapped the winding.
            foreach (var t in tris)
                Assert.True(Vec3d.Cross(t[1] - t[0], t[2] - t[0]).Z > 0, path);
        }
        Assert.False(File.Exists(stl + ".tmp"));
    }

    [Fact]
    public void Points_written_as_ply_and_xyz_read_back_with_colours_only_when_every_part_has_them()
    {
        using var dir = new TempDir();
        uint red = Open.Rgb(255, 0, 0), blue = Open.Rgb(0, 0, 255);
        var colored = new List<PointPart>
        {
            new([1, 2, 3, 4, 5, 6], [red, blue]),
            new([7, 8, 9], [blue]),
        };
        Func<Vec3d, Vec3d> shift = p => p + new Vec3d(0.5, 0, 0);

        foreach (var (name, write) in new (string, Func<string, IReadOnlyList<PointPart>, Func<Vec3d, Vec3d>, long>)[]
                 { ("p.ply", Exporter.WritePlyPoints), ("p.xyz", Exporter.WriteXyz) })
        {
            var path = Path.Combine(dir.Path, name);
            Assert.Equal(3, write(path, colored, shift));
            var (_, sink) = Open.File(path);
            var points = Open.World(sink, points: true);
            Assert.Equal(3, points.Count);
            // The shift adds 0.5 to x only: (1, 2, 3) becomes (1.5, 2, 3), and the second part's
            // (7, 8, 9) becomes (7.5, 8, 9) at index 2, after the first part's two points.
            Near(new Vec3d(1.5, 2, 3), points[0]);
            Near(new Vec3d(7.5, 8, 9), points[2]);
            Assert.Equal([red, blue, blue], sink.Points.SelectMany(p => p.Colors!).ToArray());

            // One part without colours drops them for all.
            write(path, [colored[0], new PointPart([7, 8, 9])], shift);
            Assert.All(Open.File(path).Sink.Points, p => Assert.Null(p.Colors));
        }
        // After the loop the .xyz file holds the uncoloured rewrite: three space-separated
        // coordinates per line ending in \n, with a whole number keeping one decimal (2 as "2.0").
        Assert.Equal("1.5 2.0 3.0\n4.5 5.0 6.0\n7.5 8.0 9.0\n", File.ReadAllText(Path.Combine(dir.Path, "p.xyz")));
    }

    [Fact]
    public void Format_follows_the_extension_and_the_filter_offers_step_only_for_cad()
    {
        // Matching ignores case ("a.STL"), ".stp" selects STEP, and a name without extension falls
        // back to Xyz.
        Assert.Equal(ExportFormat.Stl, Exporter.FormatOf("a.STL"));
        Assert.Equal(ExportFormat.Ply, Exporter.FormatOf("a.ply"));
        Assert.Equal(ExportFormat.Step, Exporter.FormatOf("a.stp"));
        Assert.Equal(ExportFormat.Xyz, Exporter.FormatOf("a"));
        // With two true arguments the filter text begins with STEP, with one it begins with STL,
        // and with false it offers no STL entry.
        Assert.StartsWith("STEP", Exporter.Filter(true, true));
        Assert.StartsWith("STL", Exporter.Filter(true));
        Assert.DoesNotContain("STL", Exporter.Filter(false));
    }

    [Fact]
    public void A_failed_write_leaves_the_old_file_and_no_temporary()
    {
        using var dir = new TempDir();
        var path = dir.File("keep.xyz", "old");
        // The callback gets a temporary path, writes part of a file there and then fails; Atomic
        // lets the IOException through.
        Assert.Throws<IOException>(() => Exporter.Atomic(path, temp =>
        {
            File.WriteAllText(temp, "half");
            throw new IOException("disk full");
        }));
        Assert.Equal("old", File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(dir.Path));
    }

    [Fact]
    public void Text_points_are_rewritten_in_their_own_layout()
    {
        using var dir = new TempDir();
        var source = dir.File("scan.txt",
            "# x y z nx ny nz i\n" +
            "  1.000   2.000   3.000 1 0 0  17\n" +
            "  4.500   0.000   1.000 0 1 0  18\n");
        var columns = Open.File(source).Info.TextColumns!;
        Assert.Equal((1, 3), (columns.HeaderLines, columns.Direction));
        var turn = RigidTransform.RotationAbout(2, 90, Vec3d.Zero) with { T = new Vec3d(10, 0, 0) };
        var target = Path.Combine(dir.Path, "out.txt");

        Assert.Equal(2, TextPointRewriter.Write(source, target, columns, turn.Apply, turn.TransformDirection, false));
        // The turn maps (x, y, z) to (−y, x, z) before adding 10 to x: (1, 2, 3) → (8, 1, 3) and
        // (4.5, 0, 1) → (10, 4.5, 1). Normals are turned but not moved, (1,0,0) → (0,1,0).
        // Coordinates keep their width and three decimals, normals get six, and the last column is
        // copied.
        Assert.Equal(
            "# x y z nx ny nz i\n" +
            "  8.000   1.000   3.000 0.000000 1.000000 0.000000 17\n" +
            " 10.000   4.500   1.000 -1.000000 0.000000 0.000000 18\n",
            File.ReadAllText(target));

        // Unchanged goes out byte for byte; a changed or missing source is refused.
        TextPointRewriter.Write(source, target, columns, turn.Apply, turn.TransformDirection, true);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
        File.AppendAllText(source, "7 8 9 0 0 1 19\n");
        Assert.Throws<InvalidOperationException>(() => TextPointRewriter.Write(source, target, columns, turn.Apply, turn.TransformDirection, false));
        File.Delete(source);
        Assert.Throws<InvalidOperationException>(() => TextPointRewriter.Write(source, target, columns, turn.Apply, turn.TransformDirection, false));
    }
}
