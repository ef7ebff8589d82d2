using System;
using System.Collections.Generic;
using System.Linq;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Analysis
{
    /// <summary>
    /// Least-squares geometric fitting of five elementary shapes to a set of
    /// points: plane, sphere, circle, infinite cylinder and torus.
    ///
    /// Every fit follows the same phases: an algebraic closed-form solve in a
    /// centred, unit-scale frame, a bounded search over the parameters that do
    /// not linearize (a cylinder's axis, a torus's revolution axis), a
    /// Levenberg-Marquardt refinement of the geometric residuals, and a robust
    /// pass that drops points more than three robust sigmas (1.4826 x median
    /// absolute residual) from the model and refits.
    /// </summary>
    public static class GeometryFit
    {
        /// <summary>Fits run on at most this many points; larger clouds are
        /// thinned with a uniform stride.</summary>
        private const int MaxFitPoints = 8000;

        /// <summary>
        /// Lower bound on the robust cut, in the points' own units.
        /// </summary>
        private const double RoundingFloor = 0.0005;

        /// <summary>
        /// 400 directions over 2*pi steradians is about 0.0157 sr each, a spacing of roughly 7
        /// degrees between neighbouring axes.
        /// </summary>
        private static readonly Vec3d[] SearchDirections = Hemisphere(400);

        public static GeometryElement Fit(
            GeometryKind kind,
            IReadOnlyList<Vec3d> points,
            IReadOnlyList<Vec3d> normals = null,
            bool robust = true,
            GeometryElement start = null,
            double? knownRadius = null)
        {
            // Fewer points than the kind needs gives null, as does a failed first fit. A failed
            // later pass keeps the last model instead.
            int minimum = GeometryElement.MinimumPoints(kind);
            if (points.Count < minimum)
                return null;

            // An array argument is used as it is. Nothing below writes into p or n, and later
            // passes replace them with new arrays. Normals, when given, are read at the same index
            // as their points.
            Vec3d[] p = points as Vec3d[] ?? points.ToArray();
            Vec3d[] n = normals == null ? null : normals as Vec3d[] ?? normals.ToArray();
            GeometryElement model = FitOnce(kind, p, n, start, knownRadius);
            if (model == null)
                return null;

            // Robust refit: drop the points beyond three robust sigmas and fit
            // again, for up to three passes.
            if (robust && p.Length >= minimum * 3)
            for (int pass = 0; pass < 3; pass++)
            {
                var distances = new double[p.Length];
                for (int i = 0; i < p.Length; i++)
                    distances[i] = Math.Abs(model.Distance(p[i]));
                // sorted[Length / 2] is the median, the upper one for an even count. The cut is 3
                // x 1.4826 x median, so a median residual of 0.01 gives a cut of about 0.0445.
                double[] sorted = (double[])distances.Clone();
                Array.Sort(sorted);

                // the floor keeps an almost exact fit from shedding points over
                // rounding noise
                double cut = Math.Max(sorted[sorted.Length / 2] * 1.4826 * 3.0, RoundingFloor);
                // nothing lies beyond the cut
                if (sorted[sorted.Length - 1] <= cut)
                    break;
                var kept = new List<Vec3d>(p.Length);
                var keptNormals = n == null ? null : new List<Vec3d>(p.Length);
                for (int i = 0; i < p.Length; i++)
                    if (distances[i] <= cut)
                    {
                        kept.Add(p[i]);
                        keptNormals?.Add(n[i]);
                    }

                // A pass that keeps fewer than half the points, or fewer than the kind needs, is
                // refused, and the previous model stands.
                if (kept.Count < Math.Max(minimum, p.Length / 2))
                    break;
                // The refit is seeded with the current model, so the cylinder axis and the torus
                // centre and axis carry over between passes.
                GeometryElement next = FitOnce(
                    kind, kept.ToArray(), keptNormals?.ToArray(), model, knownRadius);
                if (next == null)
                    break;
                model = next;
                // The kept points become the working set, so the next pass and Finish see only
                // inliers. Finish still receives the original count as OfferedCount.
                p = kept.ToArray();
                n = keptNormals?.ToArray();
            }

            return Finish(model, p, points.Count);
        }

        /// <summary>Residual statistics plus the measured extents of the fitted
        /// body, taken over the inlier set.</summary>
        private static GeometryElement Finish(GeometryElement model, Vec3d[] points, int offered)
        {
            double sumSq = 0, worst = 0;
            foreach (Vec3d q in points)
            {
                // Rms and MaxError cover only the final inlier set, not every offered point.
                double e = Math.Abs(model.Distance(q));
                sumSq += e * e;
                worst = Math.Max(worst, e);
            }
            model = model with
            {
                Rms = Math.Sqrt(sumSq / points.Length),
                MaxError = worst,
                PointCount = points.Length,
                OfferedCount = offered,
            };

            switch (model.Kind)
            {
                case GeometryKind.Plane:
                    // take the in-plane direction whose bounding rectangle spans
                    // the least area, then recentre the rectangle on the
                    // extremes found along it
                    model = model with { U = TightestDirection(model, points) };
                    double minU = double.MaxValue, maxU = double.MinValue;
                    double minV = double.MaxValue, maxV = double.MinValue;
                    Vec3d planeV = model.V;
                    foreach (Vec3d q in points)
                    {
                        Vec3d d = q - model.Center;
                        double a = Vec3d.Dot(d, model.U), b = Vec3d.Dot(d, planeV);
                        minU = Math.Min(minU, a); maxU = Math.Max(maxU, a);
                        minV = Math.Min(minV, b); maxV = Math.Max(maxV, b);
                    }
                    // Example: u running from -1 to 3 moves the centre to u = 1 and gives HalfU =
                    // 2.
                    return model with
                    {
                        Center = model.Center + model.U * ((minU + maxU) / 2)
                            + planeV * ((minV + maxV) / 2),
                        HalfU = (maxU - minU) / 2,
                        HalfV = (maxV - minV) / 2,
                    };

                case GeometryKind.Cylinder:
                {
                    double minT = double.MaxValue, maxT = double.MinValue;
                    foreach (Vec3d q in points)
                    {
                        double t = Vec3d.Dot(q - model.Center, model.Axis);
                        minT = Math.Min(minT, t);
                        maxT = Math.Max(maxT, t);
                    }
                    // The centre slides along the axis to the middle of the axial extent, and
                    // Height is the full span. Arc receives the model from before this move, and
                    // an axial shift leaves every azimuth unchanged.
                    return model with
                    {
                        Center = model.Center + model.Axis * ((minT + maxT) / 2),
                        Height = maxT - minT,
                        ArcDegrees = Arc(model, points),
                    };
                }

                case GeometryKind.Circle:
                    return model with { ArcDegrees = Arc(model, points) };

                default:
                    return model;
            }
        }

        /// <summary>The in-plane direction minimizing the bounding-rectangle
        /// area over the inlier points: a scan over a quarter turn in
        /// half-degree steps.</summary>
        private static Vec3d TightestDirection(GeometryElement model, Vec3d[] points)
        {
            var (du, dv) = GeometryElement.Basis(model.Axis);
            // Large clouds are thinned to a sample of 3000 up to just under 6000 points. For
            // example, 9000 points give stride 3 and 3000 samples; clouds under 6000 points are
            // used whole.
            int stride = Math.Max(1, points.Length / 3000);
            var sample = new (double u, double v)[points.Length / stride];
            for (int i = 0; i < sample.Length; i++)
            {
                Vec3d d = points[i * stride] - model.Center;
                sample[i] = (Vec3d.Dot(d, du), Vec3d.Dot(d, dv));
            }

            double bestArea = double.MaxValue, bestAngle = 0, eu = 0, ev = 0;
            // A quarter turn is enough, because rotating a rectangle by 90 degrees only swaps its
            // sides. Angles of k x 0.5 degrees for k = 0..179 therefore cover every distinct
            // rectangle.
            for (int k = 0; k < 180; k++)
            {
                double a = k * Math.PI / 360, cs = Math.Cos(a), sn = Math.Sin(a);
                double minU = double.MaxValue, maxU = double.MinValue;
                double minV = double.MaxValue, maxV = double.MinValue;
                foreach (var (u, v) in sample)
                {
                    // (pu, pv) are the coordinates along du cos a + dv sin a and along its
                    // in-plane perpendicular.
                    double pu = u * cs + v * sn, pv = v * cs - u * sn;
                    minU = Math.Min(minU, pu); maxU = Math.Max(maxU, pu);
                    minV = Math.Min(minV, pv); maxV = Math.Max(maxV, pv);
                }
                double area = (maxU - minU) * (maxV - minV);
                // The relative margin keeps the earliest angle on ties, so areas that differ only
                // by rounding do not move the choice.
                if (area < bestArea * (1 - 1e-9)) { bestArea = area; bestAngle = a; eu = maxU - minU; ev = maxV - minV; }
            }

            double cos = Math.Cos(bestAngle), sin = Math.Sin(bestAngle);
            Vec3d direction = du * cos + dv * sin;
            // U runs along the longer side of the rectangle
            return (eu < ev ? Vec3d.Cross(model.Axis, direction) : direction).Normalized();
        }

        /// <summary>Azimuth the points cover around the axis, in degrees,
        /// counted in five-degree buckets.</summary>
        internal static double Arc(GeometryElement model, IReadOnlyList<Vec3d> points)
        {
            const int buckets = 72;
            var seen = new bool[buckets];
            var (u, v) = GeometryElement.Basis(model.Axis);
            foreach (Vec3d p in points)
            {
                Vec3d d = p - model.Center;
                double a = Math.Atan2(Vec3d.Dot(d, v), Vec3d.Dot(d, u));
                // Atan2 lies in (-pi, pi], so b runs from 0 to 72. The clamp folds the single case
                // a = pi into the last bucket.
                int b = (int)((a + Math.PI) / (2 * Math.PI) * buckets);
                seen[Math.Clamp(b, 0, buckets - 1)] = true;
            }
            int inArc = 0;
            for (int i = 0; i < buckets; i++)
                // a single empty bucket between two occupied ones is a sampling
                // gap and counts as covered
                if (seen[i] || (seen[(i + 1) % buckets] && seen[(i + buckets - 1) % buckets])) inArc++;
            // Example: points over half a circle fill 36 buckets and give 180 degrees. A full ring
            // missing one bucket still gives 360, and one missing two adjacent buckets gives 350.
            return inArc * 360.0 / buckets;
        }

        private static GeometryElement FitOnce(
            GeometryKind kind,
            Vec3d[] points,
            Vec3d[] normals,
            GeometryElement start = null,
            double? knownRadius = null)
        {
            Vec3d[] pts = points;
            Vec3d[] nrm = normals;
            if (points.Length > MaxFitPoints)
            {
                // The +1 keeps the sample at or under MaxFitPoints. For example, 8001 points give
                // stride 2 and 4000 samples, and 20000 give stride 3 and 6666.
                int stride = points.Length / MaxFitPoints + 1;
                pts = new Vec3d[points.Length / stride];
                nrm = normals == null ? null : new Vec3d[pts.Length];
                for (int i = 0; i < pts.Length; i++)
                {
                    pts[i] = points[i * stride];
                    if (normals != null) nrm[i] = normals[i * stride];
                }
            }

            // condition the data: the closed-form fits below sum powers of the
            // coordinates, so fit in a centred, unit-scale frame and map the
            // model back afterwards
            Vec3d mean = Vec3d.Zero;
            foreach (Vec3d q in pts) mean += q;
            mean /= pts.Length;
            double scale = 0;
            // Scale is the largest distance from the mean, so the conditioned points lie inside
            // the unit ball. A cloud whose points all coincide gives no fit.
            foreach (Vec3d q in pts) scale = Math.Max(scale, (q - mean).Length);
            if (scale < 1e-12) return null;

            Vec3d[] p = new Vec3d[pts.Length];
            for (int i = 0; i < p.Length; i++) p[i] = (pts[i] - mean) / scale;

            // a prior model of the same kind seeds the non-linear searches;
            // its centre is moved into the conditioned frame
            (Vec3d center, Vec3d axis)? seed = null;
            // Only the axis reaches the cylinder fit, while the torus takes both centre and axis.
            // The axis is a direction and needs no conditioning.
            if (start != null && start.Kind == kind)
                seed = ((start.Center - mean) / scale, start.Axis);

            // knownRadius is divided into conditioned units, and a null known radius stays null
            // through the division. Any kind other than the four named goes to the torus fit.
            GeometryElement model = kind switch
            {
                GeometryKind.Plane => FitPlane(p),
                GeometryKind.Sphere => FitSphere(p),
                GeometryKind.Circle => FitCircle(p),
                GeometryKind.Cylinder => FitCylinder(p, nrm, seed?.axis, knownRadius / scale),
                _ => FitTorus(p, nrm, seed),
            };
            if (model == null) return null;

            // undo the conditioning: centre and radii back to world units;
            // directions are unchanged by it
            return model with
            {
                Center = model.Center * scale + mean,
                Radius = model.Radius * scale,
                MinorRadius = model.MinorRadius * scale,
            };
        }

        /// <summary>Plane through the cloud: its normal is the least-variance
        /// eigenvector of the scatter matrix.</summary>
        private static GeometryElement FitPlane(Vec3d[] p)
        {
            var (lambda, basis) = Principal(p);
            // Eigenvalues come in descending order, so a near-zero second value means the points
            // are nearly collinear and the plane's orientation is undetermined. basis[2] is the
            // least-variance direction and serves as the normal.
            if (lambda[1] < 1e-14) return null;
            return new GeometryElement
            {
                Kind = GeometryKind.Plane,
                Center = Mean(p),
                Axis = basis[2].Normalized(),
                U = basis[0].Normalized(),
            };
        }

        /// <summary>Sphere: algebraic solve, then refined on the geometric
        /// residuals.</summary>
        private static GeometryElement FitSphere(Vec3d[] p)
        {
            // algebraic solve: |p|^2 = 2 c.p + (R^2 - |c|^2) is linear in the
            // centre and the constant term
            int count = p.Length;
            var lhs = new double[4, 4];
            var rhs = new double[4];
            foreach (Vec3d t in p)
            {
                var row = new[] { 2 * t.X, 2 * t.Y, 2 * t.Z, 1.0 };
                double target = t.LengthSquared;
                for (int i = 0; i < 4; i++)
                {
                    rhs[i] += row[i] * target;
                    for (int j = 0; j < 4; j++) lhs[i, j] += row[i] * row[j];
                }
            }
            double[] solution = Solve(lhs, rhs);
            if (solution == null) return null;

            var center = new Vec3d(solution[0], solution[1], solution[2]);
            // solution[3] holds R^2 - |c|^2, so adding |c|^2 back gives R^2. A non-positive value
            // has no real sphere.
            double r2 = solution[3] + center.LengthSquared;
            if (r2 <= 0) return null;
            double radius = Math.Sqrt(r2);

            // Four offsets: centre x, y, z and the radius.
            Minimize(4, count,
                (q, residuals) =>
                {
                    Vec3d c = center + new Vec3d(q[0], q[1], q[2]);
                    double rr = radius + q[3];
                    for (int i = 0; i < count; i++)
                        residuals[i] = (p[i] - c).Length - rr;
                },
                q =>
                {
                    center += new Vec3d(q[0], q[1], q[2]);
                    radius += q[3];
                });

            // Written as a negated test so that a NaN radius is rejected too.
            if (!(radius > 0))
                return null;
            return new GeometryElement { Kind = GeometryKind.Sphere, Center = center, Radius = radius };
        }

        /// <summary>Circle: fit in the plane's 2-D frame, refined around the
        /// algebraic solution.</summary>
        private static GeometryElement FitCircle(Vec3d[] p)
        {
            var (lambda, basis) = Principal(p);
            if (lambda[1] < 1e-12) return null;

            Vec3d mean = Mean(p);
            Vec3d axis = basis[2].Normalized();
            Vec3d u = basis[0].Normalized(), v = basis[1].Normalized();

            var xy = new (double X, double Y)[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                Vec3d d = p[i] - mean;
                xy[i] = (Vec3d.Dot(d, u), Vec3d.Dot(d, v));
            }

            // The 2-D frame is the principal plane through the mean. The fitted circle is mapped
            // back as mean + u*cx + v*cy.
            if (Circle2D(xy) is not (double cx, double cy, double radius))
                return null;

            Minimize(3, p.Length,
                (q, r) =>
                {
                    double x = cx + q[0], y = cy + q[1], qr = radius + q[2];
                    for (int i = 0; i < xy.Length; i++)
                    {
                        double dx = xy[i].X - x, dy = xy[i].Y - y;
                        r[i] = Math.Sqrt(dx * dx + dy * dy) - qr;
                    }
                },
                q => { cx += q[0]; cy += q[1]; radius += q[2]; });

            if (radius <= 0)
                return null;
            return new GeometryElement
            {
                Kind = GeometryKind.Circle,
                Center = mean + u * cx + v * cy,
                Axis = axis,
                U = u,
                Radius = radius,
            };
        }

        /// <summary>Directions on one half of the unit sphere, spread by a
        /// golden-angle spiral: antipodal axis pairs are the same line, so the
        /// hemisphere halves the directions to scan.</summary>
        private static Vec3d[] Hemisphere(int count)
        {
            var directions = new Vec3d[count];
            double golden = Math.PI * (3 - Math.Sqrt(5));
            for (int i = 0; i < count; i++)
            {
                // z is spaced evenly in (0, 1), and equal z-steps cut equal areas from a sphere,
                // so the directions are spread evenly by area. The golden angle of about 137.5
                // degrees keeps successive azimuths apart.
                double z = (i + 0.5) / count;
                double r = Math.Sqrt(1 - z * z);
                double theta = golden * i;
                directions[i] = new Vec3d(r * Math.Cos(theta), r * Math.Sin(theta), z);
            }
            return directions;
        }

        /// <summary>Cylinder: score the search directions by how circular the
        /// projected cross-section is, then refine centre, axis and radius
        /// jointly from the best few.</summary>
        private static GeometryElement FitCylinder(
            Vec3d[] p, Vec3d[] normals,
            Vec3d? known = null, double? fixedRadius = null)
        {
            // scan on a thinned cloud of about a thousand points; refinement
            // below works on the full one
            int stride = Math.Max(1, p.Length / 1000);
            // For example, 8000 points give stride 8 and 1000 samples.
            var sparse = new Vec3d[p.Length / stride];
            for (int i = 0; i < sparse.Length; i++) sparse[i] = p[i * stride];

            // score every search direction, plus the axis the normals suggest
            var ranked = new List<(double fit, Vec3d axis)>();
            foreach (Vec3d a in SearchDirections)
            {
                double? fit = CrossSection(sparse, a);
                if (fit is double f) ranked.Add((f, a));
            }
            Vec3d? normalAxis = NormalAxis(normals);
            if (normalAxis is Vec3d na)
            {
                double? fit = CrossSection(sparse, na);
                if (fit is double f) ranked.Add((f, na));
            }
            if (ranked.Count == 0) return null;

            // a normal axis that survives ranking, and one supplied by the
            // caller, are refined as well
            GeometryElement best = null;
            double bestRms = double.MaxValue;
            // The four best-scoring axes are refined, or the two best when the caller supplies an
            // axis, which is then refined as well.
            var starts = ranked.OrderBy(c => c.fit).Take(known == null ? 4 : 2).Select(c => c.axis).ToList();
            if (normalAxis is Vec3d na2 && ranked.Any(c => c.axis == na2)) starts.Add(na2);
            if (known is Vec3d given) starts.Add(given);

            foreach (Vec3d start in starts)
            {
                GeometryElement candidate = RefineCylinder(p, start, fixedRadius);
                if (candidate == null) continue;
                double rms = Rms(candidate, p);
                if (rms < bestRms)
                {
                    bestRms = rms;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>NormalAxis: the local normals of a point cloud as an axis.
        /// Every normal of a cylinder is perpendicular to its axis, so the
        /// eigenvector of the normals' scatter matrix with the smallest
        /// eigenvalue is the axis.</summary>
        private static Vec3d? NormalAxis(Vec3d[] normals)
        {
            if (normals == null || normals.Length < 3) return null;
            var m = new double[3, 3];
            foreach (Vec3d n in normals)
            {
                m[0, 0] += n.X * n.X; m[0, 1] += n.X * n.Y; m[0, 2] += n.X * n.Z;
                m[1, 1] += n.Y * n.Y; m[1, 2] += n.Y * n.Z; m[2, 2] += n.Z * n.Z;
            }
            m[1, 0] = m[0, 1]; m[2, 0] = m[0, 2]; m[2, 1] = m[1, 2];
            double[][] vectors = SymmetricEigen(m).Vectors;
            // Eigenvalues come in descending order, so index 2 is the direction along which the
            // normals spread least.
            var axis = new Vec3d(vectors[2][0], vectors[2][1], vectors[2][2]);
            return axis.Length > 0.5 ? axis.Normalized() : null;
        }

        /// <summary>Score a candidate axis: project onto the plane perpendicular
        /// to it, circle-fit, and return the mean squared radial deviation (smaller
        /// = sharper cross-section; the caller refines from the best-scoring
        /// candidates).</summary>
        private static double? CrossSection(Vec3d[] p, Vec3d axis)
        {
            // No centring is done first. Circle2D subtracts the mean itself, so the score does not
            // depend on where the cloud sits.
            var (u, v) = GeometryElement.Basis(axis);
            var xy = new (double X, double Y)[p.Length];
            for (int i = 0; i < p.Length; i++)
                xy[i] = (Vec3d.Dot(p[i], u), Vec3d.Dot(p[i], v));

            if (Circle2D(xy) is not (double cx, double cy, double radius))
                return null;

            double s = 0;
            foreach (var (px, py) in xy)
            {
                double dx = px - cx, dy = py - cy;
                double e = Math.Sqrt(dx * dx + dy * dy) - radius;
                s += e * e;
            }
            return s / xy.Length;
        }

        /// <summary>Joint least squares over axis tilt (2 params), centre
        /// offset (2) and radius, starting from the given axis direction.</summary>
        private static GeometryElement RefineCylinder(Vec3d[] p, Vec3d start,
                                                      double? fixedRadius = null)
        {
            Vec3d axis = start.Normalized();
            var (u0, v0) = GeometryElement.Basis(axis);
            var xy = new (double X, double Y)[p.Length];
            for (int i = 0; i < p.Length; i++)
                xy[i] = (Vec3d.Dot(p[i], u0), Vec3d.Dot(p[i], v0));
            if (Circle2D(xy) is not (double cx, double cy, double rFit))
                return null;

            // the 2-D circle centre back in world coordinates; with a known
            // radius the centre is placed that radius from the cloud's
            // projected mean, in the direction of the fitted centre
            Vec3d center = u0 * cx + v0 * cy;
            double radius = rFit;
            if (fixedRadius is double given)
            {
                Vec3d mean = Mean(p);
                Vec3d project = u0 * Vec3d.Dot(mean, u0) + v0 * Vec3d.Dot(mean, v0);
                Vec3d toAxis = center - project;
                if (toAxis.Length > 1e-12)
                    center = project + toAxis.Normalized() * given;
                radius = given;
            }

            // five parameters: the axis tilt and the centre offset, each in the
            // axis's own basis, and the radius; four when the radius is fixed
            Minimize(fixedRadius == null ? 5 : 4, p.Length,
                (q, residuals) =>
                {
                    var (du, dv) = GeometryElement.Basis(axis);
                    Vec3d d = (axis + du * q[0] + dv * q[1]).Normalized();
                    // The centre moves only across the axis. Sliding it along the axis describes
                    // the same infinite cylinder and would only add a zero Jacobian column.
                    Vec3d c = center + du * q[2] + dv * q[3];
                    double r = fixedRadius == null ? radius + q[4] : radius;
                    for (int i = 0; i < p.Length; i++)
                    {
                        Vec3d e = p[i] - c;
                        Vec3d axial = d * Vec3d.Dot(e, d);
                        residuals[i] = (e - axial).Length - r;
                    }
                },
                q =>
                {
                    // The basis is taken from the axis before the axis is updated, which matches
                    // what the residual callback used. Centre and tilt offsets are therefore
                    // applied in the same frame that was differentiated.
                    var (du, dv) = GeometryElement.Basis(axis);
                    Vec3d moved = center + du * q[2] + dv * q[3];
                    axis = (axis + du * q[0] + dv * q[1]).Normalized();
                    center = moved;
                    if (fixedRadius == null) radius += q[4];
                });

            if (radius <= 0 || double.IsNaN(radius))
                return null;
            return new GeometryElement
            {
                Kind = GeometryKind.Cylinder,
                Center = center,
                Axis = axis,
                Radius = radius,
            };
        }

        /// <summary>Torus: seeded from the prior model, from the revolution axes
        /// that the supplied and the estimated normals give, and from the
        /// cloud's principal frame; every seed is refined and the result with
        /// the lowest RMS is kept.</summary>
        private static GeometryElement FitTorus(Vec3d[] p, Vec3d[] normals,
                                                (Vec3d center, Vec3d axis)? known = null)
        {
            var seeds = new List<(Vec3d center, Vec3d axis)>();
            if (known is var knownSeed && knownSeed != null) seeds.Add(knownSeed.Value);
            if (RevolutionAxis(p, normals) is (Vec3d c, Vec3d a))
                seeds.Add((c, a));
            var estimated = RevolutionAxis(p, EstimateNormals(p));
            if (estimated is (Vec3d ec, Vec3d ea))
                seeds.Add((ec, ea));

            // the cloud's mean and least-variance direction make a further seed
            var (lambda, basis) = Principal(p);
            if (lambda[1] > 1e-12)
                seeds.Add((Mean(p), basis[2].Normalized()));

            GeometryElement best = null;
            double bestRms = double.MaxValue;
            foreach (var (seedCenter, seedAxis) in seeds)
            {
                GeometryElement candidate = RefineTorus(p, seedCenter, seedAxis);
                if (candidate == null) continue;
                double rms = Rms(candidate, p);
                if (rms < bestRms)
                {
                    bestRms = rms;
                    best = candidate;
                }
            }
            return best;
        }

        private static (Vec3d Center, Vec3d Axis)? RevolutionAxis(Vec3d[] p, Vec3d[] normals)
        {
            if (normals == null) return null;
            // every normal line of a surface of revolution meets its axis. in
            // line coordinates (direction, moment) that condition is linear in
            // the axis's coordinates, one row (p x n, n) per point
            var m = new double[6, 6];
            // The loop stops at the shorter of the two arrays. Normals of near-zero length, such
            // as those EstimateNormals leaves for sparse points, add no row.
            for (int i = 0; i < p.Length && i < normals.Length; i++)
            {
                Vec3d n = normals[i];
                if (n.LengthSquared < 1e-12) continue;
                n = n.Normalized();
                // (n, p x n) are the line coordinates of the normal line. It meets a line with
                // direction y and moment d exactly when (p x n).y + n.d = 0, which is this row
                // times the unknown vector.
                var o = Vec3d.Cross(p[i], n);
                var col = new[] { o.X, o.Y, o.Z, n.X, n.Y, n.Z };
                for (int a = 0; a < 6; a++)
                    for (int b = 0; b < 6; b++)
                        m[a, b] += col[a] * col[b];
            }
            // the axis is the eigenvector of the smallest eigenvalue: its first
            // half is the direction, its second the moment
            double[] vector = SymmetricEigen(m).Vectors[5];
            var y = new Vec3d(vector[0], vector[1], vector[2]);
            var d = new Vec3d(vector[3], vector[4], vector[5]);
            double howNull = y.Length;
            // A near-zero direction part means the near-null vector is almost pure moment and
            // gives no usable line, for instance when all normals are parallel.
            if (howNull < 1e-3) return null;
            Vec3d axis = y / howNull;

            // the point of the axis nearest the origin
            Vec3d center = Vec3d.Cross(y, d) / (howNull * howNull);
            return (center, axis);
        }

        /// <summary>Refine a torus from a seed point and axis.</summary>
        private static GeometryElement RefineTorus(Vec3d[] p, Vec3d point, Vec3d axisStart)
        {
            Vec3d axis = axisStart.Normalized();
            var xy = new (double X, double Y)[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                Vec3d d = p[i] - point;
                double h = Vec3d.Dot(d, axis);
                // Each point becomes (distance from the seed axis, height along it). A torus about
                // that axis maps to a circle in this half-plane.
                xy[i] = ((d - axis * h).Length, h);
            }
            // A tube centre at a non-positive distance from the axis gives no torus.
            if (Circle2D(xy) is not (double cx, double cy, double tube) || cx <= 0)
                return null;

            // the cross-section circle in (distance from axis, height) gives the
            // tube centre's distance from the axis as the major radius and its
            // own radius as the minor one
            Vec3d center = point + axis * cy;
            double major = cx;
            double minor = tube;

            // Seven offsets: axis tilt (2), centre (3, including along the axis), and the major
            // and minor radius.
            Minimize(7, p.Length,
                (q, residuals) =>
                {
                    var (du, dv) = GeometryElement.Basis(axis);
                    Vec3d d = (axis + du * q[0] + dv * q[1]).Normalized();
                    // Unlike the cylinder, the torus centre also moves along the axis through
                    // q[4], because its height changes where the body lies.
                    Vec3d c = center + du * q[2] + dv * q[3] + axis * q[4];
                    double r = major + q[5], rr = minor + q[6];
                    for (int i = 0; i < p.Length; i++)
                    {
                        Vec3d e = p[i] - c;
                        double h = Vec3d.Dot(e, d);
                        double a = (e - d * h).Length - r;
                        // a is the radial offset from the core circle of radius r and h is the
                        // height above its plane. Their hypotenuse minus the minor radius is the
                        // signed distance to the tube surface.
                        residuals[i] = Math.Sqrt(a * a + h * h) - rr;
                    }
                },
                q =>
                {
                    // The basis comes from the axis before it changes, matching the residual
                    // callback, so the offsets land in the frame they were differentiated in.
                    var (du, dv) = GeometryElement.Basis(axis);
                    Vec3d c = center + du * q[2] + dv * q[3] + axis * q[4];
                    axis = (axis + du * q[0] + dv * q[1]).Normalized();
                    center = c;
                    major += q[5];
                    minor += q[6];
                });

            if (major <= 0 || minor <= 0 || double.IsNaN(major))
                return null;
            return new GeometryElement
            {
                Kind = GeometryKind.Torus,
                Center = center,
                Axis = axis,
                Radius = major,
                MinorRadius = minor,
            };
        }

        /// <summary>Local normals from each point's neighbourhood: the
        /// least-variance direction of the points within one grid cell's
        /// distance. Points with fewer than five neighbours keep a zero
        /// normal.</summary>
        private static Vec3d[] EstimateNormals(Vec3d[] p)
        {
            // Fewer than 50 points gives no normals, and RevolutionAxis then yields no seed from
            // them.
            if (p.Length < 50) return null;

            var bounds = Bounds3d.Empty;
            foreach (Vec3d q in p) bounds.Include(q);
            // The cell grows with the cloud's diagonal and shrinks as points get denser. A
            // diagonal of 2 with 10000 points gives 2 / 100 x 2.5 = 0.05. The 1e-9 floor keeps
            // Cell from dividing by zero.
            double cell = Math.Max(bounds.Size.Length / Math.Sqrt(p.Length) * 2.5, 1e-9);

            var grid = new Dictionary<(int, int, int), List<int>>();
            for (int i = 0; i < p.Length; i++)
            {
                var key = Cell(p[i], cell);
                if (!grid.TryGetValue(key, out var list)) grid[key] = list = new();
                list.Add(i);
            }

            var normals = new Vec3d[p.Length];
            var around = new List<Vec3d>();
            for (int i = 0; i < p.Length; i++)
            {
                around.Clear();
                var (gx, gy, gz) = Cell(p[i], cell);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            // The search radius equals one cell edge, so the 27 surrounding cells
                            // hold every neighbour within it. The point itself is part of its own
                            // neighbourhood.
                            if (!grid.TryGetValue((gx + dx, gy + dy, gz + dz), out var list))
                                continue;
                            foreach (int j in list)
                                if ((p[j] - p[i]).LengthSquared <= cell * cell)
                                    around.Add(p[j]);
                        }
                // A point with fewer than five neighbours keeps the zero vector, which
                // RevolutionAxis skips.
                if (around.Count < 5) continue;
                Vec3d[] basis = Principal(around.ToArray()).Basis;
                normals[i] = basis[2].Normalized();
            }
            return normals;
        }

        private static double Rms(GeometryElement model, Vec3d[] p)
        {
            double sum = 0;
            foreach (Vec3d q in p)
            {
                double d = model.Distance(q);
                sum += d * d;
            }
            return Math.Sqrt(sum / p.Length);
        }

        private static (int X, int Y, int Z) Cell(Vec3d q, double cell)
            => ((int)Math.Floor(q.X / cell), (int)Math.Floor(q.Y / cell), (int)Math.Floor(q.Z / cell));

        private static Vec3d Mean(Vec3d[] p)
        {
            Vec3d sum = Vec3d.Zero;
            foreach (Vec3d q in p) sum += q;
            return sum / p.Length;
        }

        /// <summary>Moment matrix of the cloud about its mean, eigen-
        /// decomposed: eigenvalues are spreads along the eigenvectors.</summary>
        private static (double[] Values, Vec3d[] Basis) Principal(Vec3d[] p)
        {
            Vec3d mean = Mean(p);
            var m = new double[3, 3];
            foreach (Vec3d q in p)
            {
                Vec3d d = q - mean;
                m[0, 0] += d.X * d.X; m[0, 1] += d.X * d.Y; m[0, 2] += d.X * d.Z;
                m[1, 1] += d.Y * d.Y; m[1, 2] += d.Y * d.Z;
                m[2, 2] += d.Z * d.Z;
            }
            m[1, 0] = m[0, 1]; m[2, 0] = m[0, 2]; m[2, 1] = m[1, 2];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    m[i, j] /= p.Length;

            (double[] values, double[][] vectors) = SymmetricEigen(m);
            return (values, vectors.Select(v => new Vec3d(v[0], v[1], v[2])).ToArray());
        }

        /// <summary>2-D algebraic circle fit (Kasa).</summary>
        private static (double X, double Y, double Radius)? Circle2D((double X, double Y)[] p)
        {
            double sx = 0, sy = 0;
            foreach (var (x, y) in p)
            {
                sx += x;
                sy += y;
            }
            sx /= p.Length;
            sy /= p.Length;

            var m = new double[3, 3];
            var rhs = new double[3];
            foreach (var (x, y) in p)
            {
                // Sums run on mean-centred coordinates to limit cancellation. The unknowns are
                // (2a, 2b, k) in u^2 + v^2 = 2a u + 2b v + k, where k = r^2 - a^2 - b^2.
                double u = x - sx, v = y - sy;
                double w = u * u + v * v;
                m[0, 0] += u * u; m[0, 1] += u * v; m[0, 2] += u;
                m[1, 1] += v * v; m[1, 2] += v;
                m[2, 2] += 1;
                rhs[0] += u * w; rhs[1] += v * w; rhs[2] += w;
            }
            m[1, 0] = m[0, 1]; m[2, 0] = m[0, 2]; m[2, 1] = m[1, 2];

            // Collinear points, or too few distinct ones, make the system singular and give null.
            double[] sol = Solve(m, rhs);
            if (sol == null)
                return null;
            double cx = sol[0] / 2, cy = sol[1] / 2;
            double r2 = sol[2] + cx * cx + cy * cy;
            if (r2 <= 0 || double.IsNaN(r2))
                return null;
            return (cx + sx, cy + sy, Math.Sqrt(r2));
        }

        /// <summary>Solve a small linear system by Gaussian elimination with
        /// partial pivoting; null when singular.</summary>
        private static double[] Solve(double[,] a, double[] b)
        {
            int n = b.Length;
            // Works on copies, leaving a and b unchanged. Minimize relies on this when it solves
            // with the same gradient on each damping attempt.
            var m = (double[,])a.Clone();
            var r = (double[])b.Clone();

            double scale = 0;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    scale = Math.Max(scale, Math.Abs(m[i, j]));
            if (scale == 0) return null;

            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < n; row++)
                    if (Math.Abs(m[row, col]) > Math.Abs(m[pivot, col])) pivot = row;
                // The pivot threshold is relative to the largest entry, so the test does not
                // depend on the overall size of the matrix.
                if (Math.Abs(m[pivot, col]) < scale * 1e-14) return null;
                if (pivot != col)
                {
                    for (int k = 0; k < n; k++)
                        (m[col, k], m[pivot, k]) = (m[pivot, k], m[col, k]);
                    (r[col], r[pivot]) = (r[pivot], r[col]);
                }
                for (int row = col + 1; row < n; row++)
                {
                    double f = m[row, col] / m[col, col];
                    if (f == 0) continue;
                    for (int k = col; k < n; k++) m[row, k] -= f * m[col, k];
                    r[row] -= f * r[col];
                }
            }
            for (int i = n - 1; i >= 0; i--)
            {
                for (int k = i + 1; k < n; k++) r[i] -= m[i, k] * r[k];
                r[i] /= m[i, i];
            }
            return r;
        }

        /// <summary>Symmetric eigendecomposition by cyclic Jacobi rotations,
        /// eigenvalues descending with matching eigenvectors.</summary>
        internal static (double[] Values, double[][] Vectors) SymmetricEigen(double[,] input)
        {
            int n = input.GetLength(0);
            var a = (double[,])input.Clone();
            var v = new double[n, n];
            for (int i = 0; i < n; i++) v[i, i] = 1;

            for (int sweep = 0; sweep < 60; sweep++)
            {
                double off = 0;
                for (int i = 0; i < n; i++)
                    for (int j = i + 1; j < n; j++)
                        off += a[i, j] * a[i, j];
                // The threshold on the off-diagonal sum of squares is absolute, not relative. The
                // 60-sweep limit caps the work otherwise.
                if (off < 1e-30) break;

                for (int p = 0; p < n; p++)
                    for (int q = p + 1; q < n; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-300) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        // t is the smaller root of t^2 + 2 theta t - 1 = 0, which keeps the
                        // rotation at or under 45 degrees. Math.Sign(0) is 0, so theta = 0,
                        // meaning equal diagonal entries, is set to a 45-degree turn.
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        if (theta == 0) t = 1;
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;

                        for (int k = 0; k < n; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = c * vkp - s * vkq;
                            v[k, q] = s * vkp + c * vkq;
                        }
                    }
            }

            // Eigenvectors are the columns of v. Each is returned as its own array, in the same
            // descending order as its eigenvalue.
            int[] order = Enumerable.Range(0, n).OrderByDescending(i => a[i, i]).ToArray();
            return (order.Select(i => a[i, i]).ToArray(),
                    order.Select(i => Enumerable.Range(0, n).Select(k => v[k, i]).ToArray()).ToArray());
        }

        /// <summary>Levenberg-Marquardt minimization of sum of squared
        /// residuals, with a central-difference Jacobian. Normal equations:
        /// the systems are at most 7x7.</summary>
        private static void Minimize(int parameters, int count,
                                     Action<double[], double[]> residuals,
                                     Action<double[]> accept)
        {
            var param = new double[parameters];
            var r = new double[count];
            var probe = new double[count];
            var backProbe = new double[count];
            var trial = new double[count];
            var jacobian = new double[parameters][];
            for (int i = 0; i < parameters; i++) jacobian[i] = new double[count];

            const double step = 1e-6;
            double lambda = 1e-3;
            residuals(param, r);
            double cost = Sum(r);

            // Each parameter vector passed to the residual callback is an offset from the model's
            // current state, and accept folds an offset into that state. That is why the Jacobian
            // is always taken around zero, and why the cost is recomputed at zero after each
            // accepted step.
            for (int iter = 0; iter < 60; iter++)
            {
                // the model is expressed around its current state, so every
                // parameter vector is an offset from zero
                for (int j = 0; j < parameters; j++)
                {
                    // Central differences with a step of 1e-6 in the conditioned, unit-scale
                    // frame. The probe vector is fresh for each column, so only entry j is
                    // non-zero.
                    var saved = new double[parameters];
                    saved[j] = 1e-6;
                    residuals(saved, probe);
                    saved[j] = -1e-6;
                    residuals(saved, backProbe);
                    saved[j] = 0;
                    var column = jacobian[j];
                    for (int i = 0; i < count; i++)
                        column[i] = (probe[i] - backProbe[i]) / (2 * step);
                }

                // Normal equations J^T J with the negated gradient -J^T r, so the solved delta is
                // a step that should lower the summed squares.
                var normal = new double[parameters, parameters];
                var gradient = new double[parameters];
                for (int a = 0; a < parameters; a++)
                {
                    for (int b = a; b < parameters; b++)
                    {
                        double s = 0;
                        var colA = jacobian[a]; var colB = jacobian[b];
                        for (int i = 0; i < count; i++) s += colA[i] * colB[i];
                        normal[a, b] = normal[b, a] = s;
                    }
                    double g = 0;
                    for (int i = 0; i < count; i++) g += jacobian[a][i] * r[i];
                    gradient[a] = -g;
                }

                bool improved = false;
                double movement = 0;
                for (int attempt = 0; attempt < 12 && !improved; attempt++)
                {
                    // Marquardt damping scales each diagonal entry by itself. The 1e-12 floor
                    // still damps a parameter with no effect on the residuals, whose zero column
                    // would otherwise make the system singular.
                    var lhs = (double[,])normal.Clone();
                    for (int i = 0; i < parameters; i++)
                        lhs[i, i] += lambda * Math.Max(normal[i, i], 1e-12);

                    var delta = Solve(lhs, gradient);
                    if (delta != null)
                    {
                        residuals(delta, trial);
                        double c = Sum(trial);
                        if (c < cost && !double.IsNaN(c))
                        {
                            accept(delta);
                            movement = Math.Sqrt(delta.Sum(v => v * v));
                            double gain = cost - c;
                            // After accept, the callbacks see the moved state, so evaluating at
                            // zero gives the residuals at the new point for the next Jacobian.
                            residuals(param, r);
                            double before = cost;
                            cost = Sum(r);
                            lambda = Math.Max(lambda * 0.3, 1e-12);
                            improved = true;
                            // Because improved is now set, continue leaves the attempt loop. A
                            // gain of 1e-14 or less of the previous cost ends the whole
                            // minimization.
                            if (gain > before * 1e-14) continue;
                            return;
                        }
                    }
                    // A rejected or unsolvable step raises the damping eightfold, which shortens
                    // the step toward the gradient direction. After twelve rejections the outer
                    // test below stops the iteration.
                    lambda *= 8;
                }

                // Stops when no damping level lowered the cost, or when the accepted step is
                // shorter than 1e-11 in parameter space.
                if (!improved || movement < 1e-11)
                    return;
            }
        }

        private static double Sum(double[] r)
        {
            double s = 0;
            foreach (double v in r) s += v * v;
            return s;
        }
    }
}
