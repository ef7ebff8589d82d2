namespace ViewIt3D.Core.Import;

/// <summary>
/// Outcome of simplifying one part with <see cref="StepImporter.Simplify"/>: whether the file was
/// written, faces and volumes before and after, how far the result's box lies from the part's, the
/// number of sections, and the bridge's warning.
/// </summary>
public sealed record SimplifyResult(int Part, string Path, bool Written, int FacesBefore, int FacesAfter,
    double VolumeBefore, double VolumeAfter, double BoxDeviation, int Segments, string Warning);
