
namespace ViewIt3D.Core.Analysis;

/// <summary>
///     Result of a rigid alignment between paired points, with per-pair residuals and overall RMS error.
/// </summary>
public sealed record PointPairAlignment(RigidTransform Transform, double[] Residuals, double Rms, double Size)
{
    // RMS error above 5% of the size
    public bool Suspicious => Rms > Size * 0.05;
}
