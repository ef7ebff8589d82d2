/*
 * Buckets vertex positions into cubic cells of side cell so that Nearest only scans the 27 cells
 * around a query point. The constructor packs each vertex's cell coordinates into one key and
 * sorts the keys together with the vertex indices, so the vertices of each cell form one
 * contiguous run. A dictionary maps each key to the first position of its run, and Nearest walks
 * those runs comparing squared distances.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// Spatial hash over vertex positions.
/// </summary>
public sealed class VertexGrid
{
    private readonly Dictionary<long, int> _start = new();
    private readonly Vector3[] _vertices;
    private readonly float _cell;
    private readonly int[] _order;
    private readonly long[] _keys;

    public VertexGrid(Vector3[] vertices, float cell)
    {
        _vertices = vertices;
        _cell = cell;
        _keys = new long[vertices.Length];
        _order = new int[vertices.Length];

        for (var i = 0; i < vertices.Length; i++)
        {
            _keys[i] = Key(
                (int)MathF.Floor(vertices[i].X / cell),
                (int)MathF.Floor(vertices[i].Y / cell),
                (int)MathF.Floor(vertices[i].Z / cell));
            _order[i] = i;
        }

        // Array.Sort with two arrays reorders _order alongside _keys, so _order[i] stays the
        // vertex whose key is _keys[i].
        Array.Sort(_keys, _order);

        _start.EnsureCapacity(vertices.Length / 2);
        for (var i = 0; i < _keys.Length; i++)
            if (i == 0 || _keys[i] != _keys[i - 1])
                _start[_keys[i]] = i;
    }

    /// <summary>
    /// Offsets each cell index by 2^20 and gives it 21 bits, so indices from -1048576 to 1048575
    /// map to distinct keys.
    /// </summary>
    private static long Key(int x, int y, int z) =>
        ((long)(x + 1_048_576) << 42) | ((long)(y + 1_048_576) << 21) | (long)(z + 1_048_576);

    /// <summary>Returns the vertex index of the closest point within one cell, or -1.</summary>
    public int Nearest(Vector3 p)
    {
        var cx = (int)MathF.Floor(p.X / _cell);
        var cy = (int)MathF.Floor(p.Y / _cell);
        var cz = (int)MathF.Floor(p.Z / _cell);

        var best = -1;
        // Starting at one cell squared, with a strict comparison, rejects any vertex at one cell
        // length or farther, even inside a neighbouring cell.
        var bestD = _cell * _cell;

        for (var dx = -1; dx <= 1; dx++)
        for (var dy = -1; dy <= 1; dy++)
        for (var dz = -1; dz <= 1; dz++)
        {
            if (!_start.TryGetValue(Key(cx + dx, cy + dy, cz + dz), out var i)) continue;
            for (; i < _keys.Length && _keys[i] == Key(cx + dx, cy + dy, cz + dz); i++)
            {
                var v = _order[i];
                var d = Vector3.DistanceSquared(p, _vertices[v]);
                if (d < bestD) { bestD = d; best = v; }
            }
        }

        return best;
    }
}
