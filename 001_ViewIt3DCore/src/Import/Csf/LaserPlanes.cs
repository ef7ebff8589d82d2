/*
 * Estimates the laser scan's origin: Intersection finds the least-squares point nearest a table's
 * planes, each a unit normal and offset, and Median combines those per-table points
 * component-wise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ViewIt3D.Core.Import.Csf;

/// <summary>
/// The laser scan's origin as the least-squares meeting point of the planes in a table of rows.
/// </summary>
internal static class LaserPlanes
{
    /// <summary>
    /// Each row's first three doubles are the normal and the fourth is its offset; the rest go
    /// unread.
    /// </summary>
    const int RowDoubles = 6;
    const double Wasted = 1e-9, AgreeCos = 0.01;
    public static Vector3? Intersection(double[] table)
    {
        double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0, bx = 0, by = 0, bz = 0;
        int rows = 0;
        for (int i = 0; i + RowDoubles <= table.Length; i += RowDoubles) {
            double nx = table[i], ny = table[i + 1], nz = table[i + 2], offset = table[i + 3];
            // Skips rows with a non-finite offset or a squared normal length more than 0.01 away
            // from 1.
            if (!double.IsFinite(offset) || Math.Abs(nx * nx + ny * ny + nz * nz - 1) > AgreeCos) continue;
            // Accumulates the normal equations of minimising Σ(n·p + offset)²: the matrix Σ n nᵀ
            // and the right side −Σ offset·n.
            xx += nx * nx; xy += nx * ny; xz += nx * nz;
            yy += ny * ny; yz += ny * nz; zz += nz * nz;
            bx -= offset * nx; by -= offset * ny; bz -= offset * nz;
            rows++;
        }
        if (rows < 3) return null;
        double cxx = yy * zz - yz * yz, cxy = xz * yz - xy * zz, cxz = xy * yz - xz * yy,
            determinant = xx * cxx + xy * cxy + xz * cxz;
        // Entries grow with the row count, so the threshold scales with its cube; near-parallel
        // planes give null.
        if (Math.Abs(determinant) < Wasted * rows * rows * rows) return null;
        double cyy = xx * zz - xz * xz, cyz = xy * xz - xx * yz, czz = xx * yy - xy * xy;
        // Solves by the symmetric cofactors divided by the determinant.
        return new Vector3(
            (float)((cxx * bx + cxy * by + cxz * bz) / determinant),
            (float)((cxy * bx + cyy * by + cyz * bz) / determinant),
            (float)((cxz * bx + cyz * by + czz * bz) / determinant));
    }

    // The component-wise median of the points, or null without any.
    public static Vector3? Median(List<Vector3> points)
    {
        // An even count takes the upper middle value, e.g. index 2 of 4.
        static float Mid(IEnumerable<float> values) { var v = values.Order().ToArray(); return v[v.Length / 2]; }
        return points.Count is 0 ? null : new(Mid(points.Select(p => p.X)), Mid(points.Select(p => p.Y)), Mid(points.Select(p => p.Z)));
    }
}
