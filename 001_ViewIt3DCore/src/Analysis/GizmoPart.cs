/*
 * One gizmo handle, a move or rotate axis, or None at zero.
 */
namespace ViewIt3D.Core.Analysis;

public enum GizmoPart
{
    None,
    MoveX,
    MoveY,
    MoveZ,
    RotateX,
    RotateY,
    RotateZ,
}
