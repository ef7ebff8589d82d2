using System.Numerics;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// What the laser points of a scan say about one of its meshes: per mesh vertex the hit count, the
/// mean and best (steepest) angle between normal and direction to the laser in degrees, the mean
/// distance to the laser in mm and the time of the first hit in seconds (NaN where never hit).
/// </summary>
public sealed record CsfAnalysisResult(
    Vector3[] Vertices,
    VertexGrid Grid,
    int[] Hits,
    float[] MeanAngle,
    float[] BestAngle,
    float[] MeanDistance,
    float[] FirstSeen,
    int UsedFrames,
    long UsedPoints,
    long MatchedPoints,
    int PointStep,
    bool ReferenceIsLaser,
    Vector3 Reference,
    int Block);
