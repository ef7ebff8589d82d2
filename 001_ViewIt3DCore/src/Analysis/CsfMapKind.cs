/*
 * Five map kinds, picked by value; MeanAngle is the zero default.
 */
namespace ViewIt3D.Core.Analysis;

public enum CsfMapKind
{
    MeanAngle,
    BestAngle,
    Coverage,
    FirstSeen,
    Distance,
}
