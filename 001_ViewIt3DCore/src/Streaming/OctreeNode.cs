/*
 * Describes one octree node as an immutable value: a float bounding box, cube size, point offset
 * and count, subtree count, depth and eight child indices.
 */
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Streaming;

/// One node of the streamable point-cloud octree.
/// Child0..Child7 are -1 where no child exists.
public readonly record struct OctreeNode(
    float MinX,
    float MinY,
    float MinZ,
    float MaxX,
    float MaxY,
    float MaxZ,
    float CubeSize,
    long Offset,
    int Count,
    long SubtreeCount,
    int Depth,
    int Child0,
    int Child1,
    int Child2,
    int Child3,
    int Child4,
    int Child5,
    int Child6,
    int Child7) {

    /// <summary>
    /// Leaf only when all eight child indices are negative.
    /// </summary>
    public bool IsLeaf => Child0 < 0 && Child1 < 0 && Child2 < 0 && Child3 < 0
                        && Child4 < 0 && Child5 < 0 && Child6 < 0 && Child7 < 0;

    /// <summary>
    /// Any index outside 0 to 6, negatives included, returns Child7.
    /// </summary>
    public int Child(int i) => i switch {
        0 => Child0,
        1 => Child1,
        2 => Child2,
        3 => Child3,
        4 => Child4,
        5 => Child5,
        6 => Child6,
        _ => Child7,
    };

    public Vec3d Center => new((MinX + MaxX) * 0.5, (MinY + MaxY) * 0.5, (MinZ + MaxZ) * 0.5);
    /// <summary>
    /// Half the box diagonal: a 2x2x1 box gives sqrt(9) * 0.5 = 1.5.
    /// </summary>
    public double Radius {
        get {
            double dx = MaxX - MinX, dy = MaxY - MinY, dz = MaxZ - MinZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) * 0.5;
        }
    }

    /// <summary>
    /// Field bytes: 7 floats (28), long, int, long, int (24) and 8 ints (32) total 84.
    /// </summary>
    public const int RecordSize =
          7 * sizeof(float) + 8 + 4 + 8 + 4
        + 8 * sizeof(int)
        ;
}
