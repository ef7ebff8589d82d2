/*
 * Triangulates a polygon given as parallel x and y lists, optionally after merging its holes into
 * one ring. Bridge takes the ring with the largest area as the outline and orients it
 * counter-clockwise, turns each hole clockwise, and splices the hole in through a two-way cut from
 * its rightmost vertex to a reachable outline vertex. Triangulate then clips ears from that single
 * ring and returns vertex indices in triples. Both return empty lists above MaxPoints, and both
 * can be stopped through the cancellation token.
 */
namespace ViewIt3D.Core.Import.Dwg;

/// <summary>
/// Triangulierung mit Bruecken-Verfahren: Jeder innere Rand wird durch einen
/// doppelt verlaufenden Schnitt an den aeusseren angekoppelt, danach klassisches
/// Ear Clipping.
/// </summary>
internal static class EarClipping
{
    /// <summary>
    /// Upper bound on vertices. Above it both methods return nothing, which limits the repeated
    /// all-vertex scans.
    /// </summary>
    public const int MaxPoints = 2500;

    /// <summary>Index-Tripel, CCW in kartesischen Koordinaten.</summary>
    public static List<int> Triangulate(IReadOnlyList<double> xs, IReadOnlyList<double> ys,
        CancellationToken cancel = default)
    {
        int n = xs.Count;
        if (n < 3 || n > MaxPoints) return new();
        var tris = new List<int>((n - 2) * 3);

        double area2 = 0;
        // Shoelace sum giving twice the signed area, positive for counter-clockwise order.
        for (int i = 0, j = n - 1; i < n; j = i++) area2 += xs[j] * ys[i] - xs[i] * ys[j];
        var idx = new List<int>(n);
        // Clockwise input is walked in reverse. The indices still refer to the caller's points,
        // but the triangles come out counter-clockwise.
        for (int i = 0; i < n; i++) idx.Add(area2 >= 0 ? i : n - 1 - i);   // CCW erzwingen

        int guard = 0;
        // guard counts degenerate-point drops since the last clip and resets on every clip; the
        // loop gives up once it reaches twice the remaining count.
        while (idx.Count > 3 && guard < idx.Count * 2)
        {
            cancel.ThrowIfCancellationRequested();
            bool clipped = false;
            for (int i = 0; i < idx.Count; i++)
            {
                int ia = idx[(i - 1 + idx.Count) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                // Cross product of ab and ac. Zero or negative means a reflex or flat corner,
                // which cannot be an ear in counter-clockwise order.
                if ((xs[ib] - xs[ia]) * (ys[ic] - ys[ia]) - (ys[ib] - ys[ia]) * (xs[ic] - xs[ia]) <= 0)
                    continue;   // reflexiv
                bool empty = true;
                foreach (int ip in idx)
                {
                    if (ip == ia || ip == ib || ip == ic) continue;
                    // Points equal to an ear corner are skipped because bridged rings repeat the
                    // outline and hole vertices at each cut.
                    if (xs[ip] == xs[ia] && ys[ip] == ys[ia]) continue;
                    if (xs[ip] == xs[ib] && ys[ip] == ys[ib]) continue;
                    if (xs[ip] == xs[ic] && ys[ip] == ys[ic]) continue;
                    if (InTriangle(xs[ip], ys[ip], xs[ia], ys[ia], xs[ib], ys[ib], xs[ic], ys[ic])) { empty = false; break; }
                }
                if (!empty) continue;
                // Only the first valid ear of each pass is clipped; the scan then restarts from
                // the beginning.
                tris.Add(ia); tris.Add(ib); tris.Add(ic);
                idx.RemoveAt(i);
                clipped = true;
                guard = 0;
                break;
            }
            if (!clipped)
            {
                // einfaches Degenerat (kollineare Ecke): Punkt fallen lassen
                int drop = -1;
                for (int i = 0; i < idx.Count && drop < 0; i++)
                {
                    int ia = idx[(i - 1 + idx.Count) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                    // A corner with a near-zero cross product adds no area, so removing it keeps
                    // the shape. If no such corner exists, the loop ends and the triangles found
                    // so far are returned.
                    if (Math.Abs((xs[ib] - xs[ia]) * (ys[ic] - ys[ia]) - (ys[ib] - ys[ia]) * (xs[ic] - xs[ia])) < 1e-12)
                        drop = i;
                }
                if (drop < 0) break;
                idx.RemoveAt(drop);
                guard++;
            }
        }
        // The last three indices form a triangle only if they are strictly counter-clockwise; a
        // flat remainder adds nothing.
        if (idx.Count == 3)
        {
            int a = idx[0], b = idx[1], c = idx[2];
            if ((xs[b] - xs[a]) * (ys[c] - ys[a]) - (ys[b] - ys[a]) * (xs[c] - xs[a]) > 0)
            { tris.Add(a); tris.Add(b); tris.Add(c); }
        }
        return tris;
    }

    private static bool InTriangle(double px, double py, double ax, double ay, double bx, double by, double cx, double cy)
    {
        double d1 = (bx - ax) * (py - ay) - (by - ay) * (px - ax);
        double d2 = (cx - bx) * (py - by) - (cy - by) * (px - bx);
        double d3 = (ax - cx) * (py - cy) - (ay - cy) * (px - cx);
        // Points on an edge count as inside, since all three edge tests accept zero.
        return d1 >= 0 && d2 >= 0 && d3 >= 0;   // CCW
    }

    /// <summary>
    /// Verbindet alle inneren Raender durch Brücken mit dem äußeren.
    /// Ein Ring = keine Brücke.
    /// </summary>
    public static (List<double> xs, List<double> ys) Bridge(
        List<(List<double> xs, List<double> ys)> rings, CancellationToken cancel = default)
    {
        // The point count is summed as long so that many large rings cannot overflow it.
        if (rings.Sum(r => (long)r.xs.Count) > MaxPoints)
            return (new List<double>(), new List<double>());
        // Rings with fewer than three points are dropped; the ring with the largest absolute area
        // becomes the outline.
        var ordered = rings.Where(r => r.xs.Count >= 3)
                           .OrderByDescending(r => Math.Abs(SignedArea(r.xs, r.ys)))
                           .ToList();
        if (ordered.Count == 0) return (new(), new());
        var xs = new List<double>(ordered[0].xs); var ys = new List<double>(ordered[0].ys);
        if (SignedArea(xs, ys) < 0) { xs.Reverse(); ys.Reverse(); }

        // Holes are processed from the largest maximum x downward, each against the outline that
        // already contains the earlier holes.
        foreach (var hole in ordered.Skip(1).OrderByDescending(h => h.xs.Max()))
        {
            cancel.ThrowIfCancellationRequested();
            var hx = new List<double>(hole.xs); var hy = new List<double>(hole.ys);
            // Holes are oriented clockwise, opposite to the outline, so the spliced ring keeps a
            // consistent interior side.
            if (SignedArea(hx, hy) > 0) { hx.Reverse(); hy.Reverse(); }
            // rechtester Punkt des Lochs
            int m = 0;
            for (int i = 1; i < hx.Count; i++) if (hx[i] > hx[m]) m = i;
            // nächster Punkt des äußeren Rings, der ohne Kantenschnitt erreichbar ist
            int best = -1; double bestD = double.MaxValue;
            for (int i = 0; i < xs.Count; i++)
            {
                double d = (xs[i] - hx[m]) * (xs[i] - hx[m]) + (ys[i] - hy[m]) * (ys[i] - hy[m]);
                if (d >= bestD) continue;
                // The cut must not properly cross the current outline or the hole's own edges;
                // Crosses lets it touch at endpoints.
                if (Crosses(xs, ys, hx[m], hy[m], xs[i], ys[i])) continue;
                if (Crosses(hx, hy, hx[m], hy[m], xs[i], ys[i])) continue;
                best = i; bestD = d;
            }
            if (best < 0) continue;     // unzusammenhängendes Loch, überspringen
            var nx = new List<double>(xs.Count + hx.Count + 2);
            var ny = new List<double>(xs.Count + hx.Count + 2);
            for (int i = 0; i <= best; i++) { nx.Add(xs[i]); ny.Add(ys[i]); }
            // The hole is copied from m round to m again (Count + 1 points), and outline vertex
            // best appears twice. For example, a 4-point outline and a 3-point hole give 4 + 3 + 2
            // = 9 points.
            for (int k = 0; k <= hx.Count; k++) { int j = (m + k) % hx.Count; nx.Add(hx[j]); ny.Add(hy[j]); }
            for (int i = best; i < xs.Count; i++) { nx.Add(xs[i]); ny.Add(ys[i]); }
            xs = nx; ys = ny;
        }
        return (xs, ys);
    }

    private static bool Crosses(List<double> xs, List<double> ys, double ax, double ay, double bx, double by)
    {
        for (int i = 0, j = xs.Count - 1; i < xs.Count; j = i++)
        {
            double x3 = xs[j], y3 = ys[j], x4 = xs[i], y4 = ys[i];
            double d1 = (bx - ax) * (y3 - ay) - (by - ay) * (x3 - ax);
            double d2 = (bx - ax) * (y4 - ay) - (by - ay) * (x4 - ax);
            double d3 = (x4 - x3) * (ay - y3) - (y4 - y3) * (ax - x3);
            double d4 = (x4 - x3) * (by - y3) - (y4 - y3) * (bx - x3);
            // A proper crossing needs strictly opposite signs beyond 1e-12 on both segments, so
            // shared endpoints and collinear overlaps do not count.
            if ((d1 > 1e-12 && d2 < -1e-12 || d1 < -1e-12 && d2 > 1e-12)
                && (d3 > 1e-12 && d4 < -1e-12 || d3 < -1e-12 && d4 > 1e-12))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Shoelace area, positive for counter-clockwise rings in cartesian axes.
    /// </summary>
    internal static double SignedArea(List<double> xs, List<double> ys)
    {
        double a = 0;
        for (int i = 0, j = xs.Count - 1; i < xs.Count; j = i++) a += xs[j] * ys[i] - xs[i] * ys[j];
        return a / 2;
    }
}
