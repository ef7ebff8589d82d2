using System.Numerics;
using ViewIt3D.Core.Import.Csf;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// Lays the laser points of a scan onto one of its meshes and sums up per mesh vertex how the laser
/// saw it (<see cref="CsfAnalysisResult"/>).
/// </summary>
public static class CsfAnalysis
{
    /// <summary>How far a laser point may lie from the vertex it is given to, in mm.</summary>
    const float Radius = 2f;

    /// <summary>
    /// Gives every <paramref name="pointStep"/>-th laser point of the used frames to the nearest
    /// vertex within 2 mm. Angles and distances are taken at the laser point towards the laser
    /// source of its frame.
    /// </summary>
    /// <param name="positions">Mesh vertices in the file's coordinates.</param>
    /// <param name="normals">One normal per vertex.</param>
    /// <param name="block">Only the frames of this block; -1 for all frames outside copied blocks.</param>
    public static CsfAnalysisResult Run(CsfScan scan, Vector3[] positions, Vector3[] normals, int pointStep,
        Action<double>? progress = null, CancellationToken cancel = default, int block = -1)
    {
        var grid = new VertexGrid(positions, Radius);
        int n = positions.Length, step = Math.Max(1, pointStep), frames = 0, last = -1;
        var hits = new int[n];
        var angleSum = new double[n];
        var distanceSum = new double[n];
        var best = Enumerable.Repeat(float.NaN, n).ToArray();
        var first = Enumerable.Repeat(float.NaN, n).ToArray();
        // Without a plane table the scanner's origin stands in for the laser.
        var laser = scan.LaserSource ?? Vector3.Zero;
        long seen = 0, used = 0, matched = 0;
        double reported = 0;

        // A frame without a pose has no place to measure from, so its points are not read.
        var clouds = CsfScanReader.LaserClouds(scan, i => scan.Frames[i] is { HasPose: true } f
            && (block >= 0 ? f.Block == block : !f.IsCopy), cancel);
        foreach (var (index, points, share) in clouds)
        {
            var frame = scan.Frames[index];
            var source = Vector3.Transform(laser, Pose(frame));
            if (index != last) { frames++; last = index; }
            foreach (var p in points)
            {
                // The count runs on across frames, so small clouds are sampled too.
                if (seen++ % step != 0) continue;
                used++;
                int v = grid.Nearest(p);
                if (v < 0) continue;
                var toLaser = source - p;
                float distance = toLaser.Length();
                // 0° is a laser straight onto the face, 90° a grazing one, beyond 90° its back.
                float angle = float.RadiansToDegrees(MathF.Acos(
                    Math.Clamp(Vector3.Dot(Vector3.Normalize(normals[v]), toLaser / distance), -1f, 1f)));
                // A zero normal, or a point on the laser itself, gives no angle and no hit.
                if (!float.IsFinite(angle)) continue;
                matched++;
                hits[v]++;
                angleSum[v] += angle;
                distanceSum[v] += distance;
                // NaN compares false, so the first hit always takes its place.
                if (!(angle >= best[v])) best[v] = angle;
                if (!(frame.Time >= first[v])) first[v] = (float)frame.Time;
            }
            // About a hundred reports over the file.
            if (share - reported >= 0.01) { progress?.Invoke(share); reported = share; }
        }
        progress?.Invoke(1.0);

        var meanAngle = new float[n];
        var meanDistance = new float[n];
        for (int v = 0; v < n; v++)
        {
            meanAngle[v] = hits[v] > 0 ? (float)(angleSum[v] / hits[v]) : float.NaN;
            meanDistance[v] = hits[v] > 0 ? (float)(distanceSum[v] / hits[v]) : float.NaN;
        }
        return new CsfAnalysisResult(positions, grid, hits, meanAngle, best, meanDistance, first,
            frames, used, matched, step, scan.LaserSource is not null, laser, block);
    }

    /// <summary>
    /// Scanner to file coordinates at one frame. The file's pose is six numbers, position then
    /// angles (<see cref="CsfFrame.Rotation"/>): the angles are taken as degrees about the file's X,
    /// Y and Z axes, turned in that order, after which the scanner's origin sits at
    /// <see cref="CsfFrame.Position"/>, the point <see cref="CsfScan.ScanPath"/> shows for the frame.
    /// </summary>
    static Matrix4x4 Pose(CsfFrame frame) =>
        Matrix4x4.CreateRotationX(float.DegreesToRadians(frame.Rotation.X))
        * Matrix4x4.CreateRotationY(float.DegreesToRadians(frame.Rotation.Y))
        * Matrix4x4.CreateRotationZ(float.DegreesToRadians(frame.Rotation.Z))
        * Matrix4x4.CreateTranslation(frame.Position);
}
