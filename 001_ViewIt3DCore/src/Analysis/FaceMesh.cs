using System.Numerics;
using ViewIt3D.Core.Import;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// FirstTriangle and TriangleCount count triangles in the combined Indices, not within a part.
/// </summary>
public readonly record struct MeshFace(int Part, int Index, int Kind, float Radius, float Hole,
                                       double Area, int FirstTriangle, int TriangleCount);

/// <summary>The loaded model flattened back to the CAD faces it came from, so a pick can be located on its face
/// no matter how many triangles the exchange format split it into, and an analysis map has one value per face.</summary>
public sealed class FaceMesh
{
    private FaceMesh(float[] positions, uint[] indices, MeshFace[] faces)
    { Positions = positions; Indices = indices; Faces = faces; }

    public float[] Positions { get; }
    public uint[] Indices { get; }
    public MeshFace[] Faces { get; }

    public int TriangleCount => Indices.Length / 3;
    public (Vector3 A, Vector3 B, Vector3 C) Triangle(int t) =>
        (Vertex(Indices[t * 3]), Vertex(Indices[t * 3 + 1]), Vertex(Indices[t * 3 + 2]));
    public Vector3 Vertex(uint i) => new(Positions[i * 3], Positions[i * 3 + 1], Positions[i * 3 + 2]);

    public static FaceMesh Build(IReadOnlyList<PartMesh> meshes, IReadOnlyList<FaceInfo[]> partFaces,
                                 IReadOnlySet<int>? hiddenParts = null)
    {
        // Hidden parts are dropped before the arrays are sized, so they take no slots.
        var kept = meshes.Where(m => hiddenParts is null || !hiddenParts.Contains(m.Part)).ToList();
        var positions = new float[kept.Sum(m => m.Positions.Length)];
        var indices = new uint[kept.Sum(m => m.Indices.Length)];
        var faces = new List<MeshFace>();

        // A face with no triangles gets no entry, so Faces can be shorter than the face list.
        void Close(int end, IGrouping<int, PartMesh> g, FaceInfo[] infos,
                   int current, int currentStart, double area)
        {
            var f = infos[current];
            if (end > currentStart)
                faces.Add(new MeshFace(g.Key, f.Index, f.Kind, f.Radius, f.Hole, area, currentStart, end - currentStart));
        }

        int vertex = 0, tri = 0;
        // All meshes of one part are merged in list order, and tri − first counts triangles across
        // all of them.
        foreach (var group in kept.GroupBy(m => m.Part))
        {
            var infos = group.Key >= 0 && group.Key < partFaces.Count && partFaces[group.Key].Length > 0
                ? partFaces[group.Key]
                // A part without any face attribution — one whole face, as far as this map knows.
                : [new FaceInfo(0, 0, 5, 0, 0)];
            var first = tri;
            var current = 0;
            var currentStart = tri;
            double area = 0;
            foreach (var m in group)
            {
                Array.Copy(m.Positions, 0, positions, vertex * 3, m.Positions.Length);
                // Leftover indices beyond a multiple of 3 are ignored. The trimmed slice at the
                // end then drops the unused slots.
                for (int i = 0; i + 2 < m.Indices.Length; i += 3)
                {
                    // Offsets by the vertices (not floats) already copied, so indices point into
                    // the combined positions.
                    var (a, b, c) = (m.Indices[i] + (uint)vertex, m.Indices[i + 1] + (uint)vertex, m.Indices[i + 2] + (uint)vertex);
                    indices[tri * 3] = a; indices[tri * 3 + 1] = b; indices[tri * 3 + 2] = c;
                    // The face list gives each face's first triangle within the part, so a new face starts
                    // once that triangle is reached.
                    while (current + 1 < infos.Length && tri - first >= infos[current + 1].FirstTriangle)
                    {
                        Close(tri, group, infos, current, currentStart, area);
                        current++; currentStart = tri; area = 0;
                    }
                    var va = At(positions, a); var vb = At(positions, b); var vc = At(positions, c);
                    // Half the cross product's length is the area. For example, (0,0,0), (2,0,0),
                    // (0,3,0) give 3.
                    area += Vector3.Cross(vb - va, vc - va).Length() / 2;
                    tri++;
                }
                vertex += m.Positions.Length / 3;
            }
            // Closes the part's last face only after all of its meshes have been read.
            Close(tri, group, infos, current, currentStart, area);
        }
        return new FaceMesh(positions, indices[..(tri * 3)], faces.ToArray());
    }

    private static Vector3 At(float[] p, uint i) => new(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
}
