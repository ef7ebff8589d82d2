using System.Globalization;
using System.Numerics;
using System.Text;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Import.Csf;
using ViewIt3D.Core.Localization;
using ZstdSharp;

namespace ViewIt3D.Tests;

public class CsfAnalysisTests
{
    /// <summary>
    /// A small CSF file: optionally a plane table putting the laser at (10, 0, 0) in the scanner,
    /// then per frame its frame record, its cloud (pose "x y z ax ay az", or none) and its points.
    /// </summary>
    private static byte[] Csf(bool planes, params (string? Pose, float[] Points)[] frames)
    {
        // Both sections go into one buffer, which is compressed as a whole at the end.
        using var raw = new MemoryStream();
        using var w = new BinaryWriter(raw);
        void Section(uint section, List<(uint Kind, byte[] Data)> records)
        {
            // A section is the fixed leading constant, its number and its record count; each
            // record then carries its index, kind, byte length and bytes.
            w.Write(83625212u); w.Write(section); w.Write((ulong)records.Count);
            for (int i = 0; i < records.Count; i++)
            {
                w.Write((uint)i); w.Write(records[i].Kind); w.Write((ulong)records[i].Data.Length); w.Write(records[i].Data);
            }
        }
        // The values' bytes as they sit in memory, so in the machine's byte order, with no length
        // prefix.
        byte[] Bytes<T>(T[] values) where T : unmanaged => System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan()).ToArray();

        // Rows n·x + offset = 0 for the planes x = 10, y = 0 and z = 0, six doubles each.
        if (planes) Section(0, [(2, Bytes(new double[] { 1, 0, 0, -10, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0 }))]);
        var records = new List<(uint, byte[])>();
        for (int i = 0; i < frames.Length; i++)
        {
            var (pose, points) = frames[i];
            // Frame i has timestamp i · 1000 and counter i, so the first frame is at time 0, which
            // FirstSeen is checked against.
            records.Add((1, Encoding.ASCII.GetBytes($"<FrameInformation><Timestamp>{i * 1000}</Timestamp><FrameCounter>{i}</FrameCounter></FrameInformation>")));
            // Count is the number of points, three floats each; a null pose leaves the SensorPose
            // element out.
            records.Add((1, Encoding.ASCII.GetBytes($"<ScanCloud>{(pose is null ? "" : $"<SensorPose>{pose}</SensorPose>")}<Count>{points.Length / 3}</Count></ScanCloud>")));
            records.Add((2, Bytes(points)));
        }
        Section(1, records);
        // The reader is handed the whole section stream as one Zstandard frame.
        return new Compressor().Wrap(raw.ToArray()).ToArray();
    }

    /// <summary>A flat mesh in z = 0, from −5 to 5 mm in 1 mm steps, facing +z; (x, y) is vertex (y + 5)·11 + x + 5.</summary>
    private static (Vector3[] Positions, Vector3[] Normals) Flat()
    {
        var positions = new List<Vector3>();
        // 11 × 11 = 121 vertices: vertex 60 is (0, 0), 61 and 62 are (1, 0) and (2, 0), 63 is (3,
        // 0), and vertex 0 is the corner (−5, −5).
        for (int y = -5; y <= 5; y++)
            for (int x = -5; x <= 5; x++)
                positions.Add(new Vector3(x, y, 0));
        return ([.. positions], Enumerable.Repeat(Vector3.UnitZ, positions.Count).ToArray());
    }

    private static float Degrees(double rise, double run) => (float)(Math.Atan2(rise, run) * 180 / Math.PI);

    [Fact]
    public void Laser_points_are_given_to_the_mesh_seen_from_the_posed_laser()
    {
        using var dir = new TempDir();
        // Frame 0: (0, 0, 0.5) lands on vertex 60, (3, 0, 0) on 63, and (50, 50, 0) lies off the
        // mesh; frame 1 adds one more point at vertex 60. That makes 4 points used and 3 matched.
        var path = dir.File("scan.csf", Csf(true,
            ("0 0 100 0 0 0", [0, 0, 0.5f, 3, 0, 0, 50, 50, 0]),
            ("0 0 100 0 90 0", [0, 0, 0])));
        var scan = CsfScanReader.ReadDetails(path);
        var (positions, normals) = Flat();
        var reports = new List<double>();

        var r = CsfAnalysis.Run(scan, positions, normals, 1, reports.Add, CancellationToken.None, -1);

        Assert.True(r.ReferenceIsLaser);
        Assert.Equal(new Vector3(10, 0, 0), r.Reference);
        Assert.Equal((2, 4L, 3L), (r.UsedFrames, r.UsedPoints, r.MatchedPoints));
        // (0, 0): from (10, 0, 100) at 0 s, then, turned 90° about y, from straight above at (0, 0, 90).
        Assert.Equal(2, r.Hits[60]);
        // The laser at (10, 0, 100) sees (0, 0, 0.5) at atan(10 / 99.5) from the normal; the
        // second frame adds 0°, so the mean is half of that.
        Assert.Equal(Degrees(10, 99.5) / 2, r.MeanAngle[60], 3);
        Assert.Equal(0, r.BestAngle[60], 3);
        // 10² + 99.5² = 10000.25 for the first frame, 90 for the second.
        Assert.Equal((MathF.Sqrt(10000.25f) + 90) / 2, r.MeanDistance[60], 3);
        Assert.Equal(0f, r.FirstSeen[60]);
        Assert.Equal((1, 0f), (r.Hits[63], r.FirstSeen[63]));
        // From (10, 0, 100) to (3, 0, 0) is 7 across and 100 down.
        Assert.Equal(Degrees(7, 100), r.MeanAngle[63], 3);
        Assert.Equal(0, r.Hits[0]);
        Assert.True(float.IsNaN(r.MeanAngle[0]) && float.IsNaN(r.FirstSeen[0]));
        Assert.Equal(1.0, reports[^1]);
    }

    [Fact]
    public void Without_plane_table_the_scanner_origin_is_the_reference_and_frames_without_pose_are_left_out()
    {
        using var dir = new TempDir();
        var path = dir.File("scan.csf", Csf(false,
            ("0 0 100 0 0 0", [0, 0, 0, 1, 0, 0]),
            (null, [2, 0, 0])));
        var scan = CsfScanReader.ReadDetails(path);
        var (positions, normals) = Flat();

        var r = CsfAnalysis.Run(scan, positions, normals, 2, null, CancellationToken.None, -1);

        Assert.False(r.ReferenceIsLaser);
        Assert.Equal(Vector3.Zero, r.Reference);
        // Every second point: (0, 0, 0) counts, (1, 0, 0) is skipped, the frame without pose is not read.
        Assert.Equal((1, 1L, 1L, 2), (r.UsedFrames, r.UsedPoints, r.MatchedPoints, r.PointStep));
        // The posed scanner at (0, 0, 100) is 100 straight above vertex 60, hence angle 0.
        Assert.Equal((1, 0f, 100f), (r.Hits[60], r.BestAngle[60], r.MeanDistance[60]));
        Assert.Equal(0, r.Hits[61] + r.Hits[62]);
    }
}

/// <summary>Meshes and samples the analysis tests share.</summary>
internal static class Shapes
{
    /// <summary>A flat n × n grid of 1 mm squares in z = 0, facing +z.</summary>
    public static (float[] Positions, uint[] Indices) Grid(int n) =>
        (Enumerable.Range(0, (n + 1) * (n + 1)).SelectMany(v => new float[] { v % (n + 1), v / (n + 1), 0 }).ToArray(),
         Enumerable.Range(0, n * n).SelectMany(q =>
         {
             // a is the lower-left corner of square q and c the one above it; the square splits
             // along a to c + 1. For n = 10, square (3, 5) is q = 53, with triangles 106 and 107.
             uint a = (uint)(q / n * (n + 1) + q % n), c = a + (uint)n + 1;
             return new[] { a, a + 1, c + 1, a, c + 1, c };
         }).ToArray());

    /// <summary>A box, wound outward, two triangles a side in the order −z, +z, −y, +y, −x, +x.</summary>
    public static (float[] Positions, uint[] Indices) Box(Vector3 min, Vector3 max) =>
        (Enumerable.Range(0, 8).SelectMany(v => new[] { (v & 1) != 0 ? max.X : min.X, (v & 2) != 0 ? max.Y : min.Y, (v & 4) != 0 ? max.Z : min.Z }).ToArray(),
         [0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5]);

    /// <summary>The six sides of a box as plane faces of one part.</summary>
    public static FaceInfo[] BoxFaces() => Enumerable.Range(0, 6).Select(f => new FaceInfo(f, f * 2, 0, 0, 0)).ToArray();

    /// <summary>n points spread evenly over the unit sphere.</summary>
    public static IEnumerable<Vec3d> Sphere(int n) => Enumerable.Range(0, n).Select(i =>
    {
        // Golden-angle spiral: z steps evenly with half a step's margin at each pole, and the turn
        // a grows by π(3 − √5) per point.
        double z = 1 - 2 * (i + 0.5) / n, r = Math.Sqrt(1 - z * z), a = i * Math.PI * (3 - Math.Sqrt(5));
        return new Vec3d(r * Math.Cos(a), r * Math.Sin(a), z);
    });

    public static void Near(Vec3d expected, Vec3d actual, double tolerance = 1e-6) =>
        Assert.True((expected - actual).Length < tolerance, $"{expected} != {actual}");

    /// <summary>Equal lines, whichever way they point.</summary>
    public static void Parallel(Vec3d expected, Vec3d actual, double tolerance = 1e-6) =>
        Assert.True(1 - Math.Abs(Vec3d.Dot(expected.Normalized(), actual.Normalized())) < tolerance, $"{expected} ∦ {actual}");
}

public class GeometryFitTests
{
    [Fact]
    public void Plane_sphere_cylinder_circle_and_torus_are_found_from_their_points()
    {
        var tilted = new List<Vec3d>();
        for (int x = -5; x <= 5; x++)
            for (int y = -3; y <= 3; y++)
                tilted.Add(new Vec3d(x, y, 0.5 * x + 2));
        // The plane z = 0.5x + 2 has normal (−0.5, 0, 1), and (4, 9, 4) lies on it. Across x =
        // −5..5 it runs 10 · √1.25 = √125, so HalfU is √125 / 2; y = −3..3 gives HalfV 3.
        var plane = GeometryFit.Fit(GeometryKind.Plane, tilted)!;
        Shapes.Parallel(new Vec3d(-0.5, 0, 1), plane.Axis);
        Assert.Equal(0, plane.Distance(new Vec3d(4, 9, 4)), 6);
        Assert.Equal((Math.Sqrt(125) / 2, 3), (plane.HalfU, plane.HalfV), new ToleranceComparer(1e-6));

        var sphere = GeometryFit.Fit(GeometryKind.Sphere, Shapes.Sphere(400).Select(p => p * 5 + new Vec3d(1, 2, 3)).ToList())!;
        Shapes.Near(new Vec3d(1, 2, 3), sphere.Center);
        Assert.Equal(5, sphere.Radius, 6);

        // A cylinder of radius 2 about the line through (1, 0, 0) along (0, 1, 1), 10 long.
        var axis = new Vec3d(0, 1, 1).Normalized();
        var (u, v) = GeometryElement.Basis(axis);
        var tube = new List<Vec3d>();
        for (int i = 0; i < 72; i++)
            for (int h = 0; h <= 10; h++)
                tube.Add(new Vec3d(1, 0, 0) + axis * (h - 5) + (u * Math.Cos(i * Math.PI / 36) + v * Math.Sin(i * Math.PI / 36)) * 2);
        var cylinder = GeometryFit.Fit(GeometryKind.Cylinder, tube)!;
        Shapes.Parallel(axis, cylinder.Axis);
        Shapes.Near(new Vec3d(1, 0, 0), cylinder.Center, 1e-5);
        Assert.Equal((2, 10, 360), (cylinder.Radius, cylinder.Height, cylinder.ArcDegrees), new ToleranceComparer(1e-5));

        // Half a circle gives half the arc.
        var arc = Enumerable.Range(0, 19).Select(i => (i + 0.25) * Math.PI / 18).Select(a => new Vec3d(3 * Math.Cos(a), 3 * Math.Sin(a), 7)).ToList();
        // The 19 points run 10° apart from 2.5° to 182.5°, which is 180° between the end points.
        var circle = GeometryFit.Fit(GeometryKind.Circle, arc)!;
        Shapes.Near(new Vec3d(0, 0, 7), circle.Center);
        Assert.Equal(3, circle.Radius, 6);
        Assert.InRange(circle.ArcDegrees, 180, 190);

        var ring = new List<Vec3d>();
        for (int i = 0; i < 60; i++)
            for (int j = 0; j < 24; j++)
            {
                double a = i * Math.PI / 30, b = j * Math.PI / 12;
                ring.Add(new Vec3d((10 + 2 * Math.Cos(b)) * Math.Cos(a), (10 + 2 * Math.Cos(b)) * Math.Sin(a), 2 * Math.Sin(b) + 1));
            }
        // Major radius 10, tube radius 2, centre lifted to z = 1.
        var torus = GeometryFit.Fit(GeometryKind.Torus, ring)!;
        Shapes.Parallel(Vec3d.UnitZ, torus.Axis);
        Shapes.Near(new Vec3d(0, 0, 1), torus.Center, 1e-5);
        Assert.Equal((10, 2), (torus.Radius, torus.MinorRadius), new ToleranceComparer(1e-5));
    }

    [Fact]
    public void Outliers_are_dropped_and_too_few_or_collinear_points_give_nothing()
    {
        var points = Enumerable.Range(0, 100).Select(i => new Vec3d(i % 10, i / 10, 0)).ToList();
        // Two points 2 off the plane are the outliers the robust pass drops.
        points.AddRange([new Vec3d(3, 3, 2), new Vec3d(6, 2, -2)]);
        var plane = GeometryFit.Fit(GeometryKind.Plane, points)!;
        Assert.Equal((100, 102), (plane.PointCount, plane.OfferedCount));
        Assert.Equal(0, plane.Rms, 9);
        // Without the robust pass the outliers stay in.
        Assert.Equal(102, GeometryFit.Fit(GeometryKind.Plane, points, robust: false)!.PointCount);

        Assert.Null(GeometryFit.Fit(GeometryKind.Sphere, points.Take(3).ToList()));
        // Points 0 to 9 all share y = 0 and z = 0, so they lie on one line.
        Assert.Null(GeometryFit.Fit(GeometryKind.Plane, points.Take(10).ToList()));
    }

    [Fact]
    public void Relations_measure_between_two_elements()
    {
        GeometryElement Plane(double z) => new() { Kind = GeometryKind.Plane, Center = new Vec3d(0, 0, z) };
        GeometryElement Cylinder(Vec3d at, Vec3d axis) => new() { Kind = GeometryKind.Cylinder, Center = at, Axis = axis, Radius = 1 };
        GeometryElement Sphere(Vec3d at) => new() { Kind = GeometryKind.Sphere, Center = at, Radius = 1 };

        var planes = GeometryRelation.Between(Plane(1), Plane(6));
        Assert.Equal((5.0, 0.0), (planes.Distance!.Value, planes.AngleDegrees!.Value));
        // The cylinder comes second whatever the order given; its axis lies in a plane 3 above.
        var along = GeometryRelation.Between(Cylinder(new Vec3d(7, 0, 4), Vec3d.UnitX), Plane(1));
        Assert.Equal((3.0, 0.0), (along.Distance!.Value, along.AngleDegrees!.Value));
        // The first axis is the x axis at z = 0 and the second runs along y at z = 4. They cross
        // at 90°, 4 apart, and the nearest point on the first is the origin.
        var skew = GeometryRelation.Between(Cylinder(new Vec3d(5, 0, 0), Vec3d.UnitX), Cylinder(new Vec3d(0, 8, 4), Vec3d.UnitY));
        Assert.Equal((4, 90), (skew.Distance!.Value, skew.AngleDegrees!.Value), new ToleranceComparer(1e-9));
        Shapes.Near(new Vec3d(0, 0, 0), skew.From);
        // (0, 3, 0) to (4, 0, 0) is a 3-4-5 triangle; spheres have no direction, so no angle is
        // given.
        var centres = GeometryRelation.Between(Sphere(new Vec3d(0, 3, 0)), Sphere(new Vec3d(4, 0, 0)));
        Assert.Equal(5, centres.Distance);
        Assert.Null(centres.AngleDegrees);
    }
}

/// <summary>Compares pairs and triples of doubles within a tolerance.</summary>
internal sealed class ToleranceComparer(double tolerance) : IEqualityComparer<(double, double)>, IEqualityComparer<(double, double, double)>
{
    public bool Equals((double, double) a, (double, double) b) => Equals((a.Item1, a.Item2, 0), (b.Item1, b.Item2, 0));
    public bool Equals((double, double, double) a, (double, double, double) b) =>
        Math.Abs(a.Item1 - b.Item1) <= tolerance && Math.Abs(a.Item2 - b.Item2) <= tolerance && Math.Abs(a.Item3 - b.Item3) <= tolerance;
    /// <summary>
    /// A constant hash sends every comparison to Equals; values that are equal only within the
    /// tolerance could not be given matching hashes otherwise.
    /// </summary>
    public int GetHashCode((double, double) obj) => 0;
    public int GetHashCode((double, double, double) obj) => 0;
}

public class ProbeTests
{
    [Fact]
    public void A_click_on_a_flat_mesh_probes_its_plane_and_refuses_a_sphere()
    {
        // Grid(20) has 21 × 21 = 441 vertices over 20 mm, so the half extents are 10.
        var (positions, indices) = Shapes.Grid(20);
        var surface = new MeshProbeSurface(positions, indices);
        var hit = new Vec3d(10.3, 9.6, 0);

        var plane = GeometryProbe.Fit(surface, GeometryKind.Plane, hit);
        Assert.Null(plane.Problem);
        Shapes.Parallel(Vec3d.UnitZ, plane.Element.Axis);
        Assert.Equal(441, plane.Points.Length);
        Assert.Equal((10, 10), (plane.Element.HalfU, plane.Element.HalfV), new ToleranceComparer(1e-6));

        var sphere = GeometryProbe.Fit(surface, GeometryKind.Sphere, hit);
        Assert.Null(sphere.Element);
        Assert.NotNull(sphere.Problem);
        Assert.Equal(0.5, surface.DistanceTo(new Vec3d(3, 3, 0.5), 10)!.Value, 6);
        Shapes.Near(new Vec3d(3, 3, 0), surface.Snap(new Vec3d(3, 3, 0.5)));
    }

    [Fact]
    public void A_click_on_a_sampled_ball_probes_its_sphere()
    {
        var cloud = Shapes.Sphere(20000).Select(p => p * 25 + new Vec3d(5, 0, 0))
            .Select(p => new Vector3((float)p.X, (float)p.Y, (float)p.Z)).ToArray();
        var surface = new CloudProbeSurface(cloud);

        var result = GeometryProbe.Fit(surface, GeometryKind.Sphere, new Vec3d(5, 0, 25));

        Assert.Null(result.Problem);
        Assert.Equal(25, result.Element.Radius, 2);
        Shapes.Near(new Vec3d(5, 0, 0), result.Element.Center, 0.01);
    }

    [Fact]
    public void A_cad_face_is_taken_whole_with_its_known_radius()
    {
        // A half tube of radius 4 along y (face 0) and a flat strip beside it (face 1), in strips of two triangles.
        var rim = Enumerable.Range(0, 19).Select(i => (X: -4 * MathF.Cos(i * MathF.PI / 18), Z: 4 * MathF.Sin(i * MathF.PI / 18))).Append((X: 10f, Z: 0f));
        // Each rim point appears twice, at y = 0 and y = 20: 19 points on the half circle from
        // (−4, 0) over the top to (4, 0), then (10, 0).
        float[] p = [.. rim.SelectMany(r => new float[] { r.X, 0, r.Z, r.X, 20, r.Z })];
        uint[] idx = [.. Enumerable.Range(0, 19).SelectMany(i => new[] { 0, 1, 2, 2, 1, 3 }.Select(k => (uint)(i * 2 + k)))];
        // t / 36 puts triangles 0–35 (18 strips on the tube) in face 0, and 36–37, the flat strip,
        // in face 1; face 0 gets the radius 4.
        var surface = new MeshProbeSurface(p, idx, [.. Enumerable.Range(0, 38).Select(t => t / 36)], new Dictionary<int, double> { [0] = 4 });
        var onTube = new Vec3d(4 * Math.Cos(1), 10, 4 * Math.Sin(1));

        Assert.Equal(4, surface.CylinderRadiusAt(onTube));
        var cylinder = GeometryProbe.Fit(surface, GeometryKind.Cylinder, onTube);
        // Face 0 uses 19 rim points × 2 = 38 vertices.
        Assert.Equal(38, cylinder.Points.Length);
        Assert.Equal(4, cylinder.Element.Radius, 6);
        Shapes.Parallel(Vec3d.UnitY, cylinder.Element.Axis);
        // A circle is cut from it at the click; the flat face is no cylinder.
        Assert.Equal(10, GeometryProbe.Fit(surface, GeometryKind.Circle, onTube).Element.Center.Y, 6);
        Assert.Null(GeometryProbe.Fit(surface, GeometryKind.Cylinder, new Vec3d(7, 10, 0)).Element);
    }
}

public class PickingTests
{
    [Fact]
    public void The_bvh_picks_the_triangle_under_a_point_and_along_a_ray()
    {
        // Grid(10) has 121 vertices and 10 × 10 squares of two triangles each, 200 in all.
        var (positions, indices) = Shapes.Grid(10);
        // A degenerate first triangle is dropped but the indices stay those of the mesh.
        indices = [0, 0, 1, .. indices];
        var bvh = new TriangleBvh(positions, indices);
        Assert.Equal(200, bvh.TriangleCount);

        // (3.7, 5.2) lies in square (3, 5), in its triangle a, b, d: mesh triangle 1 + 2 · (5 · 10 + 3).
        Assert.Equal(107, bvh.ClosestTriangle(new Vector3(3.7f, 5.2f, 2), 5, out var closest, out float distance));
        Assert.Equal((new Vector3(3.7f, 5.2f, 0), 2f), (closest, distance));
        Assert.Equal(-2f, bvh.SignedDistance(new Vector3(3.7f, 5.2f, -2), 5));
        // Straight down from z = 4, the ray meets the grid 4 along, on its facing side.
        Assert.True(bvh.FirstHit(new Vector3(3, 3, 4), -Vector3.UnitZ, 10, out float along, out bool front));
        Assert.Equal((4f, true), (along, front));
        Assert.False(bvh.Occluded(new Vector3(3, 3, 4), Vector3.UnitZ, 10));
        // Nothing within reach, or no number at all.
        Assert.Equal(-1, bvh.ClosestTriangle(new Vector3(3, 3, 9), 5, out _, out _));
        Assert.True(float.IsNaN(bvh.SignedDistance(new Vector3(float.NaN, 0, 0), 5)));
    }

    [Fact]
    public void Selection_tools_grow_over_the_welded_mesh()
    {
        // A floor of 2 × 2 squares with a wall at x = 0, every triangle with its own corners,
        // and an island triangle in a second chunk.
        var (floor, floorIdx) = Shapes.Grid(2);
        // The floor's 8 triangles are written out with their own 24 corners, then come two wall
        // triangles in x = 0, from z = 0 to 1.
        var inline = floorIdx.SelectMany(i => floor.Skip((int)i * 3).Take(3)).ToList();
        inline.AddRange([0, 0, 0, 0, 0, 1, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0, 1, 0]);
        var island = new float[] { 9, 9, 9, 10, 9, 9, 9, 10, 9 };
        var mesh = new SelectionMesh([([.. inline], Enumerable.Range(0, inline.Count / 3).Select(i => (uint)i).ToArray()), (island, [0, 1, 2])]);

        // Welded, that is 9 floor corners, 2 new wall corners (0, 0, 1) and (0, 1, 1) and 3 island
        // corners, 14 in all; 8 + 2 + 1 = 11 triangles.
        Assert.Equal((11, 14), (mesh.TriangleCount, mesh.VertexCount));
        Assert.Equal(10, mesh.Connected(0).Count(t => t));
        // The wall meets the floor at 90°, so this growth stops at the 8 floor triangles.
        Assert.Equal(8, mesh.UntilSuddenChange(0, 30).Count(t => t));
        // Triangle 10 is the first triangle of the second chunk.
        Assert.Equal((1, 0), mesh.Locate(10));
        Assert.Equal(10, mesh.Nearest(new Vector3(9.2f, 9.2f, 12)));
        Assert.True(mesh.IsolatedPatches(50)[10]);
        Assert.Equal(1, mesh.IsolatedPatches(50).Count(t => t));
        var one = new bool[11];
        one[0] = true;
        var grown = mesh.Grow(one);
        Assert.True(grown.Count(t => t) > 1 && !grown[10]);
        // Shrinking drops what touches the unselected wall corner (0, 1, 0).
        var shrunk = mesh.Shrink(grown);
        Assert.True(shrunk[0] && !shrunk[1] && !shrunk[8]);
    }
}

public class TransformTests
{
    private static readonly RigidTransform Pose =
        RigidTransform.Translation(new Vec3d(123.456789012345, -7.5, 42)).After(RigidTransform.RotationAbout(1, 33.3, new Vec3d(1, 2, 3)));

    private static void Same(RigidTransform expected, RigidTransform actual)
    {
        foreach (var p in new[] { Vec3d.Zero, Vec3d.UnitX, Vec3d.UnitY, Vec3d.UnitZ })
            Shapes.Near(expected.Apply(p), actual.Apply(p), 1e-9);
    }

    [Fact]
    public void Poses_compose_turn_about_their_pivot_and_invert()
    {
        Shapes.Near(new Vec3d(1, 2, 3), RigidTransform.RotationAbout(2, 90, new Vec3d(1, 2, 3)).Apply(new Vec3d(1, 2, 3)));
        // A quarter turn about z takes (1, 2, 0) to (−2, 1, 0).
        Shapes.Near(new Vec3d(-2, 1, 0), RigidTransform.FromSmall(0, 0, Math.PI / 2, Vec3d.Zero).Apply(new Vec3d(1, 2, 0)));
        Same(RigidTransform.Identity, Pose.After(Pose.Inverted()!.Value));
        // A scale moves points but leaves directions of unit length; a flat matrix has no inverse.
        var scale = RigidTransform.Scale(2);
        // (3, 4, 0) has length 5, so its unit direction is (0.6, 0.8, 0) whatever the scale.
        Shapes.Near(new Vec3d(0.6, 0.8, 0), scale.TransformDirection(new Vec3d(3, 4, 0)));
        // A scale of 1e-5 shrinks volumes by a factor of 1e-15, which the test expects to count as
        // having no inverse.
        Assert.Null(RigidTransform.Scale(1e-5).Inverted());
    }

    [Fact]
    public void A_saved_matrix_file_reads_back_as_the_same_pose()
    {
        var parsed = AffineMatrixParser.Parse(AffineMatrixParser.FormatTrm(Pose, "Teil"))!;
        Same(Pose, parsed.Transform);
        Assert.Empty(parsed.Warnings);
        Assert.Equal(L.T("4 × 4, Verschiebung rechts"), parsed.Layout);
    }

    [Fact]
    public void Matrix_text_in_other_layouts_is_read_with_its_warnings()
    {
        // Translation in the bottom row, German decimal commas, brackets.
        var columns = AffineMatrixParser.Parse("[0;1;0;0]\n[-1;0;0;0]\n[0;0;1;0]\n[2,5;0;-1,25;1]")!;
        Same(RigidTransform.FromSmall(0, 0, Math.PI / 2, new Vec3d(2.5, 0, -1.25)), columns.Transform);
        Assert.Equal(L.T("4 × 4, Verschiebung unten"), columns.Layout);
        // Without translation rows and columns can't be told apart; a mirror and a scale are named.
        var bare = AffineMatrixParser.Parse("0 -2 0 0\n2 0 0 0\n0 0 -2 0\n0 0 0 1")!;
        Assert.Equal(3, bare.Warnings.Count);
        Assert.Contains(L.F("Die Matrix enthält eine Skalierung um {0:0.######}.", 2.0), bare.Warnings);
        // An anchor off zero and a second matrix are pointed out.
        var two = AffineMatrixParser.Parse("[ANCHOR] 5 0 0\n" + AffineMatrixParser.FormatExact(RigidTransform.Identity) + AffineMatrixParser.FormatExact(RigidTransform.Identity))!;
        Assert.Equal(2, two.Warnings.Count);
        // Three numbers and a non-orthogonal 3 × 3 make no matrix.
        Assert.Null(AffineMatrixParser.Parse("1 2 3"));
        Assert.Null(AffineMatrixParser.Parse("1 1 0\n0 1 0\n0 0 1"));
        Assert.Null(AffineMatrixParser.Parse(" "));
    }

    [Fact]
    public void The_gizmo_is_hit_on_its_arrow_and_dragged_along_it()
    {
        // Looking down −z from 10 above, 90° field of view, 1000 × 1000 pixels.
        var view = new GizmoView(new Vec3d(0, 0, 10), -Vec3d.UnitZ, Vec3d.UnitX, Vec3d.UnitY, true, 1, 0, 1000, 1000);
        var strokes = TransformGizmo.Strokes(view, Vec3d.Zero);
        Assert.Equal(5, strokes.Count); // z points at the eye: no arrow, three rings
        var tip = strokes.Single(s => s.Part == GizmoPart.MoveX).Points[1];
        Assert.Equal(GizmoPart.MoveX, TransformGizmo.Hit(strokes, tip.X - 20, tip.Y + 3));
        // 55.2 px along each screen axis puts the pointer about 78 px from the centre pixel
        // (499.5, 499.5), at 45°, where the test expects the z ring.
        Assert.Equal(GizmoPart.RotateZ, TransformGizmo.Hit(strokes, 499.5 + 55.2, 499.5 - 55.2));
        Assert.Equal(GizmoPart.None, TransformGizmo.Hit(strokes, 10, 10));

        // 50 pixels to the right at 0.02 world units a pixel move the centre by 1.
        var drag = new GizmoDrag(GizmoPart.MoveX, Vec3d.Zero, view, tip.X, tip.Y);
        Assert.Equal(1, drag.Value(view, tip.X + 50, tip.Y), 6);
        Assert.Equal(5, TransformGizmo.Snap(GizmoPart.RotateZ, 7.4));
        // A quarter turn of the pointer from +x to +y about the centre turns the z ring by 90°.
        var turn = new GizmoDrag(GizmoPart.RotateZ, Vec3d.Zero, view, 599.5, 499.5);
        turn.Value(view, 570.2, 428.8);
        Assert.Equal(90, turn.Value(view, 499.5, 399.5), 6);
    }

    [Fact]
    public void Marks_keep_one_active_item_and_toggle()
    {
        var marks = new MarkedSet<string>();
        // Adding "a" again moves it to the end instead of adding it twice.
        foreach (var item in new[] { "a", "b", "a" }) marks.Add(item);
        Assert.Equal(["b", "a"], marks.Items);
        // Toggle removes "a" and returns false; the active item falls back to "b".
        Assert.False(marks.Toggle("a"));
        Assert.Equal("b", marks.Active);
        marks.Only("c");
        Assert.Equal(["c"], marks.Items);
    }
}

public class NumberTests
{
    [Fact]
    public void Typed_numbers_read_in_either_habit()
    {
        double Read(string text) => NumberInput.TryParse(text, out var v) ? v : double.NaN;
        // Comma and dot each serve as either decimal or thousands separator: "1,5" reads as 1.5,
        // while the repeated dots in "1.234.567" group thousands.
        Assert.Equal(1234.5, Read("1.234,5"));
        Assert.Equal(1234.5, Read("1,234.5"));
        Assert.Equal(1.5, Read("1,5"));
        Assert.Equal(1234567, Read("1.234.567"));
        Assert.Equal(-2000, Read("−2 000"));
        // 1e400 lies beyond the range of double.
        Assert.All(new[] { "", "abc", "1e400", "1,2,3.4.5" }, t => Assert.False(NumberInput.TryParse(t, out _)));
    }

    [Fact]
    public void Lengths_show_in_the_chosen_unit_and_conversions_pair_up()
    {
        var culture = CultureInfo.CurrentCulture;
        // The expected texts use '.', so the invariant culture is set; Unit is shared static state
        // and is reset in finally for the other tests.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("12.500", MeasureFormat.LengthText(12.5));
            Assert.Equal("0.0125", MeasureFormat.Limit(0.0125));
            Assert.Equal("+1.000", MeasureFormat.Signed(1));
            MeasureFormat.Unit = MeasureFormat.UnitOf("in");
            Assert.Equal("1.000 in", MeasureFormat.LengthText(25.4));
        }
        finally
        {
            MeasureFormat.Unit = MeasureFormat.Units[0];
            CultureInfo.CurrentCulture = culture;
        }
        // Every conversion has its way back.
        foreach (var c in UnitConversion.All)
        {
            var parts = c.Name.Split(" → ");
            // Conversion names read "A → B"; the one named "B → A" must carry the reciprocal
            // factor.
            Assert.Equal(1, c.Factor * UnitConversion.All.Single(b => b.Name == parts[1] + " → " + parts[0]).Factor, 12);
        }
    }
}

public class VisibilityPlanningTests
{
    [Fact]
    public void A_box_inside_another_is_hidden_and_the_outer_one_seen()
    {
        var (outer, outerIdx) = Shapes.Box(Vector3.Zero, new Vector3(100));
        var (inner, innerIdx) = Shapes.Box(new Vector3(40), new Vector3(60));
        var parts = PartVisibility.Compute([new PartMesh(0, outer, outerIdx), new PartMesh(1, inner, innerIdx)], 3, false);

        Assert.Equal(100, parts[0].Percent);
        Assert.True(parts[1].Hidden);
        Assert.Equal(0, parts[2].Samples);

        var mesh = FaceMesh.Build([new PartMesh(0, outer, outerIdx), new PartMesh(1, inner, innerIdx)], [Shapes.BoxFaces(), Shapes.BoxFaces()]);
        var seen = FaceVisibility.Compute(mesh, false);
        Assert.Equal(12, seen.Length);
        // In Box order, the outer bottom (−z) is seen only from the side and the top from above
        // and the side; the inner box's six faces are not seen.
        Assert.Equal([FaceSeen.Side, FaceSeen.Top | FaceSeen.Side], seen[..2]);
        Assert.All(seen[6..], s => Assert.Equal(FaceSeen.None, s));
    }

    [Fact]
    public void Planning_a_box_places_spaced_targets_away_from_its_edges()
    {
        // The top has a 2 mm hole, which asks for a 0.3 mm scan.
        var (box, idx) = Shapes.Box(Vector3.Zero, new Vector3(100));
        var faces = Shapes.BoxFaces();
        faces[1] = faces[1] with { Hole = 2 };
        var mesh = FaceMesh.Build([new PartMesh(0, box, idx)], [faces]);
        var seen = FaceVisibility.Compute(mesh, false);
        var config = new PlanningConfig { TargetSpacing = 40, MinCandidates = 20000 };

        var plan = ScanPlanning.Plan(mesh, seen, ["Kiste"], [0], config);

        // Six 100 mm sides make 6 × 0.01 m² = 0.06 m².
        Assert.Equal(0.06, plan.VisibleAreaM2, 9);
        // At 1 mm resolution, 60000 mm² gives 60000 points and twice as many triangles.
        Assert.Equal((60000L, 120000L), (plan.Meshes.Single(m => m.Resolution == 1).Points, plan.Meshes.Single(m => m.Resolution == 1).Triangles));
        // A 6 mm target needs 6 mm to each edge: 1 − 0.88² of the area is too near.
        Assert.Equal(1 - 0.88 * 0.88, plan.TooNarrowShare, 2);
        Assert.Equal(0, plan.TooCurvedShare);
        Assert.InRange(plan.Placed.Count, 6, 60);
        Assert.Equal(plan.Placed.Count, plan.Targets.Single(t => t.Selected).Placed);
        Assert.Equal(new FinePart("Kiste", 1, 2, 0.3, 0.06), plan.FineParts.Single());
        Assert.Equal(0.3, plan.ResolutionClasses.Single().RequiredMm);
        foreach (var t in plan.Placed)
        {
            var inPlane = Enumerable.Range(0, 3).Where(a => Math.Abs(t.Normal[a]) < 0.5).Select(a => t.Position[a]);
            Assert.All(inPlane, c => Assert.InRange(c, 6, 94));
            Assert.All(plan.Placed, o => Assert.True(o == t || Vector3.Distance(o.Position, t.Position) >= 34));
        }

        using var dir = new TempDir();
        var csv = Path.Combine(dir.Path, "t.csv");
        ScanPlanning.WriteTargets(csv, Path.ChangeExtension(csv, ".xyz"), plan, mesh, ["Kiste"], new Vec3d(1000, 0, 0));
        Assert.Equal(plan.Placed.Count, Open.File(Path.ChangeExtension(csv, ".xyz")).Sink.PointCount);
        // One CSV line per target, plus a header line.
        Assert.Equal(plan.Placed.Count + 1, File.ReadAllLines(csv).Length);
        // The faces seen go out in file coordinates; only the bottom is seen from the sides alone.
        var stl = Path.Combine(dir.Path, "s.stl");
        // Only the bottom is seen from the side alone, so its two triangles are written, shifted
        // by 1000 in x and all at z = 0.
        Assert.Equal(2, ScanPlanning.WriteFacesStl(stl, mesh, f => seen[f] == FaceSeen.Side, new Vec3d(1000, 0, 0), "x"));
        Assert.All(Open.World(Open.File(stl).Sink), p => Assert.Equal((1000, 0), (Math.Min(p.X, 1000), p.Z)));
    }

    [Fact]
    public void A_plan_without_visible_faces_places_nothing()
    {
        var (box, idx) = Shapes.Box(Vector3.Zero, new Vector3(100));
        var mesh = FaceMesh.Build([new PartMesh(0, box, idx)], [Shapes.BoxFaces()]);
        var plan = ScanPlanning.Plan(mesh, new FaceSeen[6], ["Kiste"], [0], new PlanningConfig());
        Assert.Equal((0, 0), (plan.VisibleAreaM2, plan.Placed.Count));
        Assert.Equal(0, plan.Targets.Single(t => t.Selected).Placed);
    }
}

public class CsfMapTests
{
    [Fact]
    public void Maps_colour_and_count_the_values_of_an_analysis()
    {
        // Hits of 0, 1, 10 and 100 for four vertices.
        var result = new CsfAnalysisResult([], new VertexGrid([], 1), [0, 1, 10, 100], [], [], [], [], 0, 0, 0, 1, false, Vector3.Zero, 0);
        var coverage = CsfMaps.Values(result, CsfMapKind.Coverage);
        // A vertex with no hit gives NaN, which is left out of the range.
        Assert.True(float.IsNaN(coverage[0]));
        var (min, max) = CsfMaps.DefaultRange(CsfMapKind.Coverage, coverage);
        Assert.Equal((1, 10), (min, max));
        var colors = CsfMaps.Colors(CsfMapKind.Coverage, coverage, min, max);
        // Unscanned shows as missing; coverage runs reversed, the most hit at the good end.
        Assert.Equal(CsfMaps.NoData, colors[0]);
        Assert.Equal(CsfMaps.Rainbow(1), colors[1]);
        // 100 hits lie beyond the maximum of 10 and take the good end, Rainbow(0).
        Assert.Equal(CsfMaps.Rainbow(0), colors[3]);
        Assert.Equal(50, CsfMaps.ValueAt(CsfMapKind.Distance, 0.5, 0, 100));
        Assert.Equal(10, CsfMaps.ValueAt(CsfMapKind.Coverage, 1, min, max), 9);

        float[] angles = [10, 20, 30, 40, float.NaN];
        var stats = CsfMaps.Statistics(CsfMapKind.MeanAngle, angles, 0, 40);
        // The NaN counts as missing; min and max come from the four valid values.
        Assert.Equal((4L, 1L, 10.0, 40.0), (stats.Valid, stats.Missing, stats.Min, stats.Max));
        Assert.Equal(30, stats.Median, 1);
        Assert.Equal([1, 1, 1, 1], stats.Histogram.Where(b => b > 0));
        // 30 and 40, two of the four valid values, exceed 25, which gives 50 %.
        Assert.Equal(50, CsfMaps.ShareAbove(angles, 25));
    }
}

public class PointPairTests
{
    [Fact]
    public void Point_pairs_give_the_pose_between_them_and_flag_a_poor_match()
    {
        // A 30° rotation about z around (5, 5, 0), then the translation replaced by (1, 2, 3).
        var pose = RigidTransform.RotationAbout(2, 30, new Vec3d(5, 5, 0)) with { T = new Vec3d(1, 2, 3) };
        Vec3d[] measured = [new(0, 0, 0), new(10, 0, 0), new(0, 10, 0), new(0, 0, 10)];
        var alignment = Alignment.FromPointPairs(measured, measured.Select(pose.Apply).ToList())!;
        Shapes.Near(pose.Apply(new Vec3d(3, 4, 5)), alignment.Transform.Apply(new Vec3d(3, 4, 5)), 1e-9);
        Assert.False(alignment.Suspicious);

        // The last target is 20 away where 10 was measured, so no rigid pose fits all four pairs.
        var poor = Alignment.FromPointPairs(measured, [new(0, 0, 0), new(10, 0, 0), new(0, 10, 0), new(0, 0, 20)])!;
        Assert.True(poor.Suspicious);
        // The three targets lie on one line and so give no pose.
        Assert.Null(Alignment.FromPointPairs(measured.Take(3).ToList(), [new(0, 0, 0), new(1, 0, 0), new(2, 0, 0)]));
    }
}
