using System.Numerics;
using System.Text;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Import.Csf;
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
        using var raw = new MemoryStream();
        using var w = new BinaryWriter(raw);
        void Section(uint section, List<(uint Kind, byte[] Data)> records)
        {
            w.Write(83625212u); w.Write(section); w.Write((ulong)records.Count);
            for (int i = 0; i < records.Count; i++)
            {
                w.Write((uint)i); w.Write(records[i].Kind); w.Write((ulong)records[i].Data.Length); w.Write(records[i].Data);
            }
        }
        byte[] Bytes<T>(T[] values) where T : unmanaged => System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan()).ToArray();

        // Rows n·x + offset = 0 for the planes x = 10, y = 0 and z = 0, six doubles each.
        if (planes) Section(0, [(2, Bytes(new double[] { 1, 0, 0, -10, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0 }))]);
        var records = new List<(uint, byte[])>();
        for (int i = 0; i < frames.Length; i++)
        {
            var (pose, points) = frames[i];
            records.Add((1, Encoding.ASCII.GetBytes($"<FrameInformation><Timestamp>{i * 1000}</Timestamp><FrameCounter>{i}</FrameCounter></FrameInformation>")));
            records.Add((1, Encoding.ASCII.GetBytes($"<ScanCloud>{(pose is null ? "" : $"<SensorPose>{pose}</SensorPose>")}<Count>{points.Length / 3}</Count></ScanCloud>")));
            records.Add((2, Bytes(points)));
        }
        Section(1, records);
        return new Compressor().Wrap(raw.ToArray()).ToArray();
    }

    /// <summary>A flat mesh in z = 0, from −5 to 5 mm in 1 mm steps, facing +z; (x, y) is vertex (y + 5)·11 + x + 5.</summary>
    private static (Vector3[] Positions, Vector3[] Normals) Flat()
    {
        var positions = new List<Vector3>();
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
        Assert.Equal(Degrees(10, 99.5) / 2, r.MeanAngle[60], 3);
        Assert.Equal(0, r.BestAngle[60], 3);
        Assert.Equal((MathF.Sqrt(10000.25f) + 90) / 2, r.MeanDistance[60], 3);
        Assert.Equal(0f, r.FirstSeen[60]);
        Assert.Equal((1, 0f), (r.Hits[63], r.FirstSeen[63]));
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
        Assert.Equal((1, 0f, 100f), (r.Hits[60], r.BestAngle[60], r.MeanDistance[60]));
        Assert.Equal(0, r.Hits[61] + r.Hits[62]);
    }
}
