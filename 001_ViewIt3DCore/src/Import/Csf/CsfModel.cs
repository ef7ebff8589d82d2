using System.Numerics;

namespace ViewIt3D.Core.Import.Csf;

/// <summary>Point positions plus packed colors, one entry per point of a scan path or laser cloud.</summary>
public sealed record CsfPointSet(float[] Positions, uint[] Colors);

/// <summary>One scan frame evaluated from a <c>.csf</c> trajectory.</summary>
/// <param name="Time">Time of the frame.</param>
/// <param name="Position">Position in the coordinates the scanner reports.</param>
/// <param name="Rotation">Rotation of the scanner at this frame.</param>
/// <param name="DeviceTemperature">Temperature of the laser scanner head.</param>
/// <param name="Camera0Temperature">Temperature of the first stereo camera.</param>
/// <param name="Camera1Temperature">Temperature of the second stereo camera.</param>
/// <param name="PointCount">Laser points that were captured during this frame.</param>
/// <param name="HasPose">Whether the frame carried a device pose.</param>
/// <param name="Block">Index of the recording block the frame belongs to.</param>
/// <param name="IsCopy">True when the frame belongs to a block the scanner wrote from a recording it had already finished.</param>
public readonly record struct CsfFrame(
    double Time,
    Vector3 Position,
    Vector3 Rotation,
    float DeviceTemperature,
    float Camera0Temperature,
    float Camera1Temperature,
    int PointCount,
    bool HasPose,
    int Block = 0,
    bool IsCopy = false);

/// <summary>
/// One block the scanner keeps. When the scanner cuts a long recording into several, it appends
/// a block that repeats an earlier one; <see cref="IsCopy"/> is how a scan is told apart from
/// such a copy.
/// </summary>
public sealed record CsfBlock(int Index, bool IsCopy, int FrameCount, string StartTime);
