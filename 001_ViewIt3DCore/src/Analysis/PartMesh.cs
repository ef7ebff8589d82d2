namespace ViewIt3D.Core.Analysis;

/// <summary>
/// One part's triangles in project units: vertex-referenced (no per-triangle
/// duplicates) and shared by everything that triangulates, so they agree.
/// <see cref="Positions"/> is xyz packed, <see cref="Indices"/> index triples.
/// Both arrays are the part's own canonical copies, handed over whole and
/// never resized, so buffers and caches may hold them without defending
/// (the project's mutate-whole-list-never-elements rule). Nothing mutates them.
/// </summary>
public readonly record struct PartMesh(
    int Part, float[] Positions, uint[] Indices);
