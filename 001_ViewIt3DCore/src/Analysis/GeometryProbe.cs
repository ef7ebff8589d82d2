using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Analysis;

/// <summary>Fits an analytic shape around one clicked point: a measuring probe.
/// It takes the clicked CAD face, or else a neighbourhood grown around the point
/// (<see cref="ProbeSurface.Seed"/>).</summary>
public static class GeometryProbe
{
    /// <summary>Smallest neighbourhood size asked for.</summary>
    const int FirstTarget = 16;

    /// <summary>Neighbourhoods from this size on are judged against the plane and the gate.</summary>
    const int GateFrom = 64;

    /// <summary>Most points one seed may reach for.</summary>
    const int LastTarget = 65536;

    /// <summary>How much worse than the best measure so far a larger neighbourhood may fit.</summary>
    const double GateRise = 1.7;

    /// <summary>A radius beyond this multiple of the chart's extent reads as flat.</summary>
    const double FlatRatio = 20;

    /// <summary>How much worse than the flattest patch a plane may fit and still count as flat.</summary>
    const double FlatNoise = 1.3;

    /// <summary>How far the growth tolerance may rise above the first fit's bound.</summary>
    const double ToleranceGrowth = 10;

    /// <summary>
    /// Upper bound on growth rounds. The loop usually stops earlier, once a grown region's vertex
    /// count settles or a fit fails.
    /// </summary>
    const int GrowRounds = 12;

    /// <summary>Largest residue allowed, relative to the radius measured.</summary>
    const double MaxRestOfShape = 0.03;

    /// <summary>A plane that fits the chart within this multiple of the shape's residue
    /// makes the shape read as flat.</summary>
    const double PlaneExplains = 1.5;

    /// <summary>
    /// Returns the fitted element with its chart points, or a null element, an empty chart and a
    /// localized reason. A circle is fitted as a cylinder and then cut at the click.
    /// </summary>
    public static ProbeResult Fit(ProbeSurface surface, GeometryKind kind, Vec3d hit, CancellationToken cancel = default)
    {
        GeometryKind sought = kind == GeometryKind.Circle ? GeometryKind.Cylinder : kind;
        // Residue floor in mm that grows with the model. A diagonal of 10000 gives 0.005, and
        // anything below 4000 keeps 0.002.
        double noise = Math.Max(0.002, surface.Diagonal * 5e-7);
        GeometryElement? best = null;
        ProbeRegion? bestRegion = null;
        double? bestRadius = null;

        var face = surface.FaceAt(hit);
        if (face is not null)
        {
            // The clicked face's own chart, and nothing grown.
            var points = surface.Points(face);
            var directions = surface.Normals(face);
            var extent = Size(points);
            GeometryElement? exact = null;
            // When the surface reports a cylinder radius at the click, that radius is tried as
            // fixed first. If it is accepted, bestRadius keeps it pinned through the growth rounds
            // too.
            if (sought == GeometryKind.Cylinder && surface.CylinderRadiusAt(hit) is { } topology)
            {
                exact = GeometryFit.Fit(sought, points, directions, false, knownRadius: topology);
                // The tolerance scales with the face. A 50 mm face allows an RMS of 0.1 mm.
                if (exact is null || exact.Rms > Math.Max(noise, extent * 0.002)) exact = null;
                else bestRadius = topology;
            }
            exact ??= GeometryFit.Fit(sought, points, directions);
            // A clicked face is judged once and never grown, so a miss returns here.
            if (exact is null || exact.Rms > Math.Max(noise, extent * 0.002))
                return new(null, [], kind == GeometryKind.Circle
                    ? L.T("Für einen Kreis mit einem Klick auf eine Zylinderwand klicken, sonst den Kreis einzeln antasten.")
                    : NotThisFace(kind, exact));
            best = exact;
            bestRegion = face;
        }
        else
        {
            // Neighbourhoods are seeded at doubling sizes. While they stay flat only
            // the flattest measure is kept; a fit that is refused twice in a row ends
            // the seeding.
            double greatest = double.MaxValue, extent = double.MaxValue;
            int reached = 0;
            int refused = 0;
            var flatOnly = sought == GeometryKind.Plane;
            ProbeRegion? furthest = null;
            for (int target = FirstTarget; target <= LastTarget; target *= 2)
            {
                cancel.ThrowIfCancellationRequested();
                var region = surface.Seed(hit, target);
                // A null seed or a seed with no new vertices means the surface around the click is
                // exhausted.
                if (region is null || region.Vertices.Length == reached) break;
                reached = region.Vertices.Length;
                furthest = region;
                var points = surface.Points(region);
                if (!flatOnly)
                {
                    // Curved kinds ignore small neighbourhoods until one has at least GateFrom
                    // vertices. For a plane, flatOnly is already set and every size is fitted.
                    if (region.Vertices.Length < GateFrom) continue;
                    if (GeometryFit.Fit(GeometryKind.Plane, points) is { } flat)
                    {
                        // A patch still counts as flat within 1.3 times the flattest plane residue
                        // so far. The noise/4 floor keeps a near-zero residue from making that
                        // test impossible to pass.
                        if (flat.Rms <= Math.Max(extent * FlatNoise, noise)) { extent = Math.Min(extent, Math.Max(flat.Rms, noise / 4)); continue; }
                        extent = Math.Min(extent, flat.Rms);
                    }
                    // Once a plane fails, curved fitting stays on for every larger neighbourhood.
                    flatOnly = true;
                }
                if (GeometryFit.Fit(sought, points, surface.Normals(region), false, best) is not { } local) continue;
                // A fit worse than 1.7 times the best residue is refused. With 0.01 mm kept,
                // anything above 0.017 mm is refused. A second refusal in a row ends the seeding.
                if (region.Vertices.Length >= GateFrom && best is not null
                    && local.Rms > Math.Max(greatest * GateRise, noise))
                {
                    if (++refused < 2) continue;
                    break;
                }
                refused = 0;
                best = local;
                bestRegion = region;
                if (region.Vertices.Length >= GateFrom) greatest = Math.Min(greatest, Math.Max(local.Rms, noise / 4));
            }
            // Every neighbourhood stayed flat: the furthest one decides.
            if (!flatOnly && furthest is not null)
            {
                var furthestPoints = surface.Points(furthest);
                if (GeometryFit.Fit(GeometryKind.Plane, furthestPoints) is { } whole
                    && whole.Rms <= Math.Max(extent * FlatNoise, noise))
                    return new(null, [], FlatMessage(kind));
                best = GeometryFit.Fit(sought, furthestPoints, surface.Normals(furthest));
                bestRegion = furthest;
            }
        }
        if (best is null || bestRegion is null)
            return new(null, [], TooFewPoints(kind));

        double greatestRms = Math.Max(best.Rms * 3, noise);
        var chartRegion = bestRegion;
        var chart = surface.Points(chartRegion);
        for (int round = 0; round < GrowRounds; round++)
        {
            cancel.ThrowIfCancellationRequested();
            var greatestHere = Math.Min(Math.Max(best.Rms * 3, noise), greatestRms * ToleranceGrowth);
            var grown = surface.Grow(hit, bestRegion, best, greatestHere, cancel);
            if (grown.Vertices.Length < GeometryElement.MinimumPoints(sought)) break;
            var grownPoints = surface.Points(grown);
            var fit = GeometryFit.Fit(sought, grownPoints, surface.Normals(grown), true, best, knownRadius: bestRadius);
            if (fit is null) break;
            // Settled means the vertex count moved by at most 0.5%, for example ±5 of 1000.
            // Integer division makes the allowance 0 below 200 vertices.
            var covered = Math.Abs(grown.Vertices.Length - chartRegion.Vertices.Length) <= chartRegion.Vertices.Length / 200;
            best = fit;
            chartRegion = grown;
            chart = grownPoints;
            // The first round never ends the loop on this test. The grown fit is kept before
            // breaking.
            if (covered && round > 0) break;
        }
        var extent2 = Size(chart);
        // A radius beyond 20 times the chart diagonal reads as flat. For a 10 mm chart that is any
        // radius over 200 mm.
        if (sought is GeometryKind.Cylinder or GeometryKind.Sphere && best.Radius > extent2 * FlatRatio)
            return new(null, [], FlatMessage(kind));
        if (sought == GeometryKind.Torus
            && (best.Radius > extent2 * FlatRatio || best.MinorRadius > extent2 * FlatRatio))
            return new(null, [], FlatMessage(kind));
        // A plane that explains the chart about as well as the curved shape wins.
        if (sought != GeometryKind.Plane
            && GeometryFit.Fit(GeometryKind.Plane, chart) is { } plane
            && plane.Rms <= Math.Max(best.Rms * PlaneExplains, noise))
            return new(null, [], FlatMessage(kind));
        double measure = sought == GeometryKind.Torus ? best.MinorRadius : best.Radius;
        // The residue may be at most 3% of the radius, or of the minor radius for a torus. A
        // radius of 5 mm allows 0.15 mm.
        if (sought != GeometryKind.Plane && best.Rms > Math.Max(measure * MaxRestOfShape, noise))
            return new(null, [], DoesNotFit(kind, best.Rms));
        if (kind == GeometryKind.Circle)
        {
            // The click's height along the axis. The circle is placed there with zero height.
            double along = Vec3d.Dot(hit - best.Center, best.Axis);
            var xDirection = GeometryElement.Basis(best.Axis).Item1;
            best = best with { Kind = GeometryKind.Circle, Center = best.Center + best.Axis * along, U = xDirection, Height = 0 };
        }
        return new(best, chart, null);
    }

    /// <summary>
    /// Length of the bounding box diagonal.
    /// </summary>
    static double Size(Vec3d[] points)
    {
        var bounds = Bounds3d.Empty;
        foreach (var p in points) bounds.Include(p);
        return bounds.Size.Length;
    }

    /// <summary>The surface is nearly flat where a curved kind was clicked.</summary>
    static string FlatMessage(GeometryKind kind) => kind switch
    {
        GeometryKind.Sphere => L.T("Das sieht nicht nach einer Kugel aus: Die Fläche ist hier fast eben."),
        GeometryKind.Circle => L.T("Das sieht nicht nach einem Kreis aus: Die Fläche ist hier fast eben."),
        GeometryKind.Torus => L.T("Das sieht nicht nach einem Torus aus: Die Fläche ist hier fast eben."),
        _ => L.T("Das sieht nicht nach einem Zylinder aus: Die Fläche ist hier fast eben."),
    };

    /// <summary>The clicked CAD face is not of the clicked kind, with the residue where a fit exists.</summary>
    static string NotThisFace(GeometryKind kind, GeometryElement? fit) => (kind, fit) switch
    {
        (GeometryKind.Plane, null) => L.T("Diese CAD-Fläche ist keine Ebene."),
        (GeometryKind.Plane, { } plane) => L.F("Diese CAD-Fläche ist keine Ebene (Rest {0} mm).", MeasureFormat.Value(plane.Rms)),
        (GeometryKind.Sphere, null) => L.T("Diese CAD-Fläche ist keine Kugel."),
        (GeometryKind.Sphere, { } sphere) => L.F("Diese CAD-Fläche ist keine Kugel (Rest {0} mm).", MeasureFormat.Value(sphere.Rms)),
        (GeometryKind.Torus, null) => L.T("Diese CAD-Fläche ist kein Torus."),
        (GeometryKind.Torus, { } torus) => L.F("Diese CAD-Fläche ist kein Torus (Rest {0} mm).", MeasureFormat.Value(torus.Rms)),
        (_, null) => L.T("Diese CAD-Fläche ist kein Zylinder."),
        (_, { } cylinder) => L.F("Diese CAD-Fläche ist kein Zylinder (Rest {0} mm).", MeasureFormat.Value(cylinder.Rms)),
    };

    /// <summary>A neighbourhood too small for the clicked kind.</summary>
    static string TooFewPoints(GeometryKind kind) => kind switch
    {
        GeometryKind.Plane => L.T("Hier lässt sich keine Ebene einpassen: zu wenig Punkte um den Klick."),
        GeometryKind.Sphere => L.T("Hier lässt sich keine Kugel einpassen: zu wenig Punkte um den Klick."),
        GeometryKind.Circle => L.T("Hier lässt sich kein Kreis einpassen: zu wenig Punkte um den Klick."),
        GeometryKind.Torus => L.T("Hier lässt sich kein Torus einpassen: zu wenig Punkte um den Klick."),
        _ => L.T("Hier lässt sich kein Zylinder einpassen: zu wenig Punkte um den Klick."),
    };

    /// <summary>The clicked kind fits, but with too large a residue.</summary>
    static string DoesNotFit(GeometryKind kind, double rms) => kind switch
    {
        GeometryKind.Sphere => L.F("Hier passt keine Kugel: Rest {0} mm.", MeasureFormat.Value(rms)),
        GeometryKind.Circle => L.F("Hier passt kein Kreis: Rest {0} mm.", MeasureFormat.Value(rms)),
        GeometryKind.Torus => L.F("Hier passt kein Torus: Rest {0} mm.", MeasureFormat.Value(rms)),
        _ => L.F("Hier passt kein Zylinder: Rest {0} mm.", MeasureFormat.Value(rms)),
    };
}
