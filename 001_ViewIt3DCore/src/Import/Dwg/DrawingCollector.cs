/*
 * Walks a CadDocument's entity tree from its top-level entities and turns each visible entity into
 * world-space line segments and triangles, collected per layer. Block inserts and dimension blocks
 * recurse through Walk with a new Context that carries the composed transform, the inherited layer
 * and color, and the nesting depth. Curve-like entities are flattened by the static Curves
 * helpers, meshes and solid hatches become triangles, and walls become boxes; all output goes
 * through AddSegment and AddTriangle, which also feed the shared piece budget. Call Run first,
 * then read Layers and Skipped.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Entities.AecEntities;
using ACadSharp.Tables;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Import.Dwg;

/// <summary>
/// Recursively converts the entities of an AutoCAD drawing into per-layer
/// world-space geometry. What cannot be shown is reported instead of silently
/// dropped.
///
/// Every known entity kind is handled explicitly; the rest fall through to
/// curve flattening, and an entity that is no curve is counted as skipped.
/// </summary>
internal sealed class DrawingCollector
{
    /// <summary>
    /// Nesting limit for inserts and dimension blocks: a Context at depth 32 no longer expands
    /// nested blocks, so a block that references itself stops there.
    /// </summary>
    private const int MaxDepth = 32;
    /// <summary>
    /// Lower bound on segments for a full circle whose radius times drawing scale exceeds 1000; see
    /// Segments.
    /// </summary>
    private const int SegmentsPerCircle = 96;

    private readonly CadDocument _doc;
    private readonly CancellationToken _cancel;
    /// <summary>
    /// Keyed case-insensitively, so "Wall" and "WALL" merge into one LayerGeometry named by
    /// whichever spelling arrived first.
    /// </summary>
    private readonly Dictionary<string, LayerGeometry> _layers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts per label; keys are either localized texts or entity type names, compared ordinally.
    /// </summary>
    public Dictionary<string, int> Skipped { get; } = new(StringComparer.Ordinal);

    public DrawingCollector(CadDocument doc, CancellationToken cancel)
    {
        _doc = doc;
        _cancel = cancel;
    }

    /// <summary>
    /// Recomputed on every read: layers that received no geometry are left out, the rest follow
    /// their index in the document's layer table, and names not found there go last, ordered by
    /// name.
    /// </summary>
    public List<LayerGeometry> Layers
    {
        get
        {
            var order = _doc.Layers
                .Select((l, i) => (l.Name, i))
                .ToDictionary(x => x.Name, x => x.i, StringComparer.OrdinalIgnoreCase);
            return _layers.Values
                .Where(l => l.HasGeometry)
                .OrderBy(l => order.TryGetValue(l.Name, out var o) ? o : int.MaxValue)
                .ThenBy(l => l.Name)
                .ToList();
        }
    }

    /// <summary>
    /// Called on the walking thread with the running count of visited entities, once every 1024
    /// entities.
    /// </summary>
    public Action<long>? Progress { get; init; }

    /// <summary>Insert expansion is capped so a cyclic or hostile block graph
    /// cannot stall the pass. The budgets are on expanded block cells and emitted
    /// pieces, not insert count, and the walk polls for cancellation either way.</summary>
    internal long BlockCellBudget { get; init; } = 5_000_000;
    internal long PieceBudget { get; init; } = 20_000_000;
    /// <summary>
    /// Shared by the whole recursion and never reset: _visited counts every entity seen (invisible
    /// ones too), _cells counts expanded insert cells, and _pieces counts emitted segments and
    /// triangles.
    /// </summary>
    private long _visited, _cells, _pieces;

    /// <summary>
    /// Top-level entities start with no block layer, block color 0 and depth 0, so a ByBlock color
    /// at the top resolves to 0.
    /// </summary>
    public void Run(Affine root) => Walk(_doc.Entities, new Context(root, null, 0, 0));

    private void Walk(IEnumerable<Entity> entities, Context ctx)
    {
        foreach (var entity in entities)
        {
            // The mask makes this true on every 1024th entity (1024, 2048, ...), which keeps the
            // cancellation check and progress call cheap.
            if ((++_visited & 0x3FF) == 0)
            {
                _cancel.ThrowIfCancellationRequested();
                Progress?.Invoke(_visited);
            }
            if (entity.IsInvisible) continue;
            // Because Visit recurses, the innermost Walk catches the failure; geometry already
            // emitted for the entity before it threw stays in its layer.
            try { Visit(entity, ctx); }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                Skip(Localization.L.T("fehlerhafte Objekte"));
            }
        }
    }

    private void Skip(string kind)
    {
        // GetValueOrDefault yields 0 for a new label, so the first occurrence stores 1.
        Skipped[kind] = Skipped.GetValueOrDefault(kind) + 1;
    }

    private string LayerName(Entity entity, Context ctx)
    {
        // An entity without a layer is treated as layer "0"; inside a block, layer "0" members
        // take the insert's layer, while at the top level BlockLayer is null and "0" stays.
        var name = entity.Layer?.Name ?? "0";
        return name == "0" ? ctx.BlockLayer ?? name : name;
    }

    private LayerGeometry Layer(string name)
    {
        if (!_layers.TryGetValue(name, out var layer))
            _layers[name] = layer = new LayerGeometry(name);
        return layer;
    }

    /// <summary>
    /// ByBlock returns the already packed color of the enclosing insert or dimension; ByLayer looks
    /// up the resolved layer name, so a layer-0 member of a block gets the insert layer's color,
    /// and an unknown name falls back to ByLayer, which ToRgba maps to 0.
    /// </summary>
    private uint ColorOf(Entity entity, string layerName, Context ctx)
    {
        var color = entity.Color;
        if (color.IsByBlock) return ctx.BlockColor;
        if (color.IsByLayer)
            color = _doc.Layers.TryGetValue(layerName, out var layer) ? layer.Color : Color.ByLayer;
        return ToRgba(color);
    }

    /// <summary>
    /// True colors are packed opaque; index colors are looked up in the ACI table after dropping
    /// their sign, e.g. index 1 packs GetIndexRGB(1) with alpha 255.
    /// </summary>
    internal static uint ToRgba(Color c)
    {
        if (c.IsTrueColor)
            return Rgba.Pack((byte)c.R, (byte)c.G, (byte)c.B, 255);
        int index = Math.Abs((int)c.Index);
        // 0 = ByBlock (the caller decides), 256 = ByLayer, 7 = AutoCAD white/black.
        if (index is <= 0 or >= 256 or 7) return 0;
        var rgb = Color.GetIndexRGB((byte)index);
        return Rgba.Pack(rgb[0], rgb[1], rgb[2], 255);
    }

    private void Visit(Entity entity, Context ctx)
    {
        // Inserts and dimensions recurse, text-like kinds and shapeless ACIS bodies are counted as
        // skipped, walls are built as boxes, and everything else is emitted on its resolved layer.
        switch (entity)
        {
            case Insert insert:
                VisitInsert(insert, ctx);
                break;
            case Dimension dim:
            {
                // Dimension text and lines live in an anonymous block; a dimension
                // without it is geometry-less. Not counted as skipped.
                if (dim.Block is { } block && ctx.Depth < MaxDepth)
                {
                    var name = LayerName(dim, ctx);
                    // The dimension's block is walked with the current transform unchanged; only
                    // layer, color and depth change for its members.
                    Walk(block.Entities, new Context(ctx.M, name, ColorOf(dim, name, ctx), ctx.Depth + 1));
                }
                break;
            }
            case TextEntity or MText or MultiLeader or Tolerance:
                Skip(Localization.L.T("Texte")); // no font engine; the geometry pane is legible without
                break;
            case ModelerGeometry body:
                if (!AddWires(body, ctx))
                    Skip(Localization.L.T("3D-Körper (ACIS)")); // ACIS solid: no kernel, name the loss
                break;
            case Wall wall:
                AddWall(wall, ctx);
                break;
            // These kinds are ignored without being counted as skipped.
            case Point or Viewport or Seqend or XLine or Ray:
                break;
            default:
            {
                var layerName = LayerName(entity, ctx);
                var color = ColorOf(entity, layerName, ctx);
                var target = Layer(layerName);
                // Line and triangle counts are taken before emitting so that Entities grows only
                // when this entity actually added geometry.
                var before = target.Lines.Count;
                var triBefore = target.Triangles.Count;

                switch (entity)
                {
                    case Solid solid:
                    {
                        // Solid corners are OCS coordinates, so the normal's frame is applied
                        // before the current transform; the second triangle uses corners 1, 3, 2
                        // because a solid's fourth corner pairs with the second and third, and
                        // equal third and fourth corners mean a single triangle.
                        var ocs = ctx.M.Then(Ocs(solid.Normal));
                        var v = new[] { solid.FirstCorner, solid.SecondCorner, solid.ThirdCorner, solid.FourthCorner }
                            .Select(v => ocs.Apply(v.X, v.Y, v.Z)).ToArray();
                        AddTriangle(target, v[0], v[1], v[2], color);
                        if (v[3] != v[2]) AddTriangle(target, v[1], v[3], v[2], color);
                        break;
                    }
                    case Face3D face:
                    {
                        // 3D face corners are already world coordinates, so only the current
                        // transform applies; the quad is split as a fan from corner 0.
                        var v = new[] { face.FirstCorner, face.SecondCorner, face.ThirdCorner, face.FourthCorner }
                            .Select(v => ctx.M.Apply(v.X, v.Y, v.Z)).ToArray();
                        AddTriangle(target, v[0], v[1], v[2], color);
                        if (v[3] != v[2]) AddTriangle(target, v[0], v[2], v[3], color);
                        break;
                    }
                    case PolyfaceMesh pface:
                    {
                        // Vertex indices in faces are 1-based, so Math.Abs(i) - 1 maps them to the
                        // array; a 0 becomes -1 and, like any out-of-range index, is filtered out,
                        // e.g. (1, -2, 3, 0) yields corners 0, 1, 2 and one triangle.
                        var vertices = pface.Vertices.Select(v => ctx.M.Apply(
                            v.Location.X, v.Location.Y, v.Location.Z)).ToArray();
                        foreach (var face in pface.Faces)
                        {
                            // Positive index = corner with edge visibility, negative hides it; 0 terminates.
                            var corners = new[] { face.Index1, face.Index2, face.Index3, face.Index4 }
                                .Select(i => Math.Abs(i) - 1).Where(i => i >= 0 && i < vertices.Length).ToArray();
                            for (int i = 1; i + 1 < corners.Length; i++)
                                AddTriangle(target, vertices[corners[0]], vertices[corners[i]], vertices[corners[i + 1]], color);
                        }
                        break;
                    }
                    case PolygonMesh mesh:
                    {
                        var v = mesh.Vertices.Select(v => ctx.M.Apply(v.Location.X, v.Location.Y, v.Location.Z)).ToArray();
                        // Vertices are read row-major as m rows of n, index i*n + j; e.g. m = 3, n
                        // = 4 needs 12 vertices and yields 2*3 cells, i.e. 12 triangles. Too few
                        // vertices or fewer than 2 rows or columns draw the vertices as an open
                        // polyline instead.
                        int m = mesh.MVertexCount, n = mesh.NVertexCount;
                        if (m * n > v.Length || m < 2 || n < 2)
                        {
                            AddPolyline(target, v, false, color);
                            break;
                        }
                        for (int i = 0; i + 1 < m; i++)
                            for (int j = 0; j + 1 < n; j++)
                            {
                                var a = v[i * n + j];
                                var b = v[i * n + j + 1];
                                var c = v[(i + 1) * n + j + 1];
                                var d = v[(i + 1) * n + j];
                                AddTriangle(target, a, b, c, color);
                                AddTriangle(target, a, c, d, color);
                            }
                        break;
                    }
                    case Mesh sub:
                    {
                        // Each face is a list of vertex indices; invalid ones are dropped and the
                        // remainder is fan-triangulated from its first corner, so faces with fewer
                        // than three valid corners emit nothing.
                        var v = sub.Vertices.Select(v => ctx.M.Apply(v.X, v.Y, v.Z)).ToArray();
                        foreach (var face in sub.Faces)
                        {
                            var corners = face.Where(i => i >= 0 && i < v.Length).ToArray();
                            for (int i = 1; i + 1 < corners.Length; i++)
                                AddTriangle(target, v[corners[0]], v[corners[i]], v[corners[i + 1]], color);
                        }
                        break;
                    }
                    case Hatch hatch:
                        AddHatch(target, hatch, color, ctx);
                        break;
                    default:
                    {
                        // Everything else: flatten as a curve, or count it as skipped.
                        var pieces = Curves(entity, ctx.M.ApproxScale);
                        if (pieces == null)
                        {
                            Skip(entity.GetType().Name);
                            break;
                        }
                        foreach (var (points, closed) in pieces)
                            AddPolyline(target, points.Select(ctx.M.Apply).ToArray(), closed, color);
                        break;
                    }
                }

                // Counts entities, not pieces: one wall or one circle adds 1 however many segments
                // it produced.
                if (target.Lines.Count != before || target.Triangles.Count != triBefore) target.Entities++;
                break;
            }
        }
    }

    private void VisitInsert(Insert insert, Context ctx)
    {
        var block = insert.Block;
        // A missing block or reaching MaxDepth drops the insert without counting it as skipped.
        if (block == null || ctx.Depth >= MaxDepth) return;
        if (!block.Entities.Any()) return;

        var layerName = LayerName(insert, ctx);
        var color = ColorOf(insert, layerName, ctx);

        var basePoint = block.BlockEntity?.BasePoint ?? CSMath.XYZ.Zero;
        // Counts below 1 become 1, so a plain insert is a single cell; a 3 by 2 array walks the
        // block 6 times.
        int rows = Math.Max(1, insert.RowCount), cols = Math.Max(1, insert.ColumnCount);

        // Composed from the outer transform inward as written: outer transform, insert normal's
        // OCS, insertion point, rotation; each cell then adds its array offset, the scale and the
        // base-point shift.
        var frame = ctx.M
            .Then(Ocs(insert.Normal))
            .Then(Affine.Translation(insert.InsertPoint.X, insert.InsertPoint.Y, insert.InsertPoint.Z))
            .Then(Affine.RotationZ(insert.Rotation));
        var cell = Affine.Scale(insert.XScale, insert.YScale, insert.ZScale)
            .Then(Affine.Translation(-basePoint.X, -basePoint.Y, -basePoint.Z));

        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                // Checked before each cell; once a budget is hit, the rest of this insert's cells
                // are dropped with one skipped count, and each later insert reaching this point is
                // counted the same way. _pieces includes pieces from every entity walked so far,
                // not just this insert's.
                if (_cells >= BlockCellBudget || _pieces >= PieceBudget)
                {
                    Skip(Localization.L.T("Blockeinfügungen über der Obergrenze"));
                    return;
                }
                _cells++;
                _cancel.ThrowIfCancellationRequested();
                // Cell (r, c) is shifted by c times ColumnSpacing in X and r times RowSpacing in
                // Y, e.g. column 2 with spacing 10 shifts by 20; in the chain it sits after the
                // rotation and before the scale.
                var offset = Affine.Translation(c * insert.ColumnSpacing, r * insert.RowSpacing, 0);
                Walk(block.Entities, new Context(frame.Then(offset).Then(cell), layerName, color, ctx.Depth + 1));
            }
    }

    // ---- curve flattening ------------------------------------------------

    private static Affine Ocs(CSMath.XYZ normal) => Affine.Ocs(normal.X, normal.Y, normal.Z);

    /// <summary>
    /// World-space pieces of a curve entity. OCS entities (arcs, circles, 2-D
    /// polylines) are flattened here in their own frame and lifted once, because
    /// their coordinates are local. Splines go through ACadSharp's own
    /// polygonalisation, with fit or control points as fallback.
    /// Returns null for an entity that is no curve.
    /// </summary>
    internal static List<(Vec3d[], bool)>? Curves(Entity e, double scale)
    {
        // Line endpoints are world coordinates and are returned untransformed; the caller applies
        // the current transform.
        if (e is Line ln) return new() { (new[] { V(ln.StartPoint), V(ln.EndPoint) }, false) };

        if (e is Arc a)
        {
            // The sweep is normalized into (0, 2π], so equal start and end angles give a full
            // circle, and start 6.0 with end 0.5 gives 0.5 - 6.0 + 2π ≈ 0.78.
            double sweep = a.EndAngle - a.StartAngle;
            while (sweep <= 0) sweep += 2 * Math.PI;
            return new() { (ArcPoints(Ocs(a.Normal), a.Center, a.Radius, a.StartAngle, sweep, scale), false) };
        }

        if (e is Circle c)
        {
            var ring = ArcPoints(Ocs(c.Normal), c.Center, c.Radius, 0, 2 * Math.PI, scale);
            // A full ring has n + 1 points with the last repeating the first; it is dropped and
            // the piece marked closed so AddPolyline adds the closing segment.
            return new() { (ring[..^1], true) };
        }

        if (e is Ellipse el) return new() { EllipsePoints(el) };

        if (e is LwPolyline lw)
        {
            var ocs = Ocs(lw.Normal);
            var pts = BulgePoints(lw.Vertices.Select(v =>
                    ((double)v.Location.X, (double)v.Location.Y, (double)v.Bulge)).ToList(),
                lw.IsClosed, lw.Elevation, scale);
            // Bulge points are in the polyline's OCS with the elevation as z and are lifted once
            // through the normal's frame; closure is honored only with more than two points.
            return new() { (pts.Select(p => ocs.Apply(p)).ToArray(), lw.IsClosed && pts.Count > 2) };
        }

        if (e is Polyline2D p2)
        {
            var ocs = Ocs(p2.Normal);
            var pts = BulgePoints(p2.Vertices.Select(v =>
                    ((double)v.Location.X, (double)v.Location.Y, (double)v.Bulge)).ToList(),
                p2.IsClosed, p2.Elevation, scale);
            return new() { (pts.Select(p => ocs.Apply(p)).ToArray(), p2.IsClosed && pts.Count > 2) };
        }
        // 3D polyline vertices are world coordinates and carry no bulges, so they pass through as
        // they are.
        if (e is Polyline3D p3) return new() { (p3.Vertices.Select(v => V(v.Location)).ToArray(), p3.IsClosed) };

        if (e is Spline s)
        {
            // The vertex cap is 8 per control or fit point, clamped to 32..2000, e.g. 10 control
            // points allow 80. If polygonalisation fails, fit points and then control points are
            // used as the polyline; with none of these an empty list is returned, so the spline
            // emits nothing yet is not counted as skipped.
            int cap = Math.Clamp(Math.Max(s.ControlPoints.Count, s.FitPoints.Count) * 8, 32, 2000);
            if (s.TryPolygonalVertexes(cap, out var poly) && poly.Count > 1)
                return new() { (poly.Select(V).ToArray(), false) };
            if (s.FitPoints.Count > 1) return new() { (s.FitPoints.Select(V).ToArray(), s.IsClosed) };
            if (s.ControlPoints.Count > 1) return new() { (s.ControlPoints.Select(V).ToArray(), s.IsClosed) };
            return new();
        }

        return null;
    }

    private static Vec3d V(CSMath.XYZ p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// Subdivision count from the radius at drawing scale: a small radius stays
    /// legible with a floor of 16 segments per circle, and a large one gets at
    /// least <see cref="SegmentsPerCircle"/>.
    /// </summary>
    private static int Segments(double sweep, double radius, double scale)
    {
        // Segments per full circle are radius*scale/2 clamped to 16..360, then scaled by the sweep
        // fraction; e.g. radius 100 at scale 1 gives 50 per circle and 13 for a quarter arc, and
        // radius 10 gives the floor 16, so 8 for a half circle. The sweep's sign is ignored and
        // the result is at least 2.
        var n = Math.Clamp(radius * scale / 2, 16, 360);
        if (radius * scale > 1000)
            n = Math.Max(n, SegmentsPerCircle);
        return Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (2 * Math.PI) * n));
    }

    // OCS arcs and circles: flattened here in their own frame, lifted once.
    private static Vec3d[] ArcPoints(Affine ocs, CSMath.XYZ center, double radius, double start, double sweep,
        double scale)
    {
        // n segments need n + 1 points, so both arc ends are included; center.Z serves as the
        // height within the OCS.
        int n = Segments(sweep, radius, scale);
        var points = new Vec3d[n + 1];
        for (int i = 0; i <= n; i++)
        {
            double a = start + sweep * i / n;
            points[i] = ocs.Apply(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a), center.Z);
        }
        return points;
    }

    /// <summary>WCS ellipses, flattened with the parametric angle swept
    /// uniformly; a zero-length normal falls back to +Z.</summary>
    private static (Vec3d[], bool) EllipsePoints(Ellipse el)
    {
        var center = V(el.Center);
        var major = V(el.MajorAxisEndPoint);
        var normal = V(el.Normal);
        // The normal is normalized before the cross product, so when it is perpendicular to the
        // major axis the minor axis has length RadiusRatio times the major axis length.
        double nl = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
        normal = nl < 1e-12
            ? Vec3d.UnitZ
            : new Vec3d(normal.X / nl, normal.Y / nl, normal.Z / nl);
        // minor axis = normal x major, scaled by the ratio
        var minor = new Vec3d(
            normal.Y * major.Z - normal.Z * major.Y,
            normal.Z * major.X - normal.X * major.Z,
            normal.X * major.Y - normal.Y * major.X);
        minor = new Vec3d(minor.X * el.RadiusRatio, minor.Y * el.RadiusRatio, minor.Z * el.RadiusRatio);

        // Same sweep normalization as arcs; a sweep of exactly 2π (within 1e-9) is closed and gets
        // n points without the repeated endpoint, any other gets n + 1.
        double t0 = el.StartParameter, sweep = el.EndParameter - el.StartParameter;
        while (sweep <= 0) sweep += 2 * Math.PI;
        bool closed = Math.Abs(sweep - 2 * Math.PI) < 1e-9;
        double reach = Math.Sqrt(major.X * major.X + major.Y * major.Y + major.Z * major.Z);
        // Density uses the major-axis length at scale 1, so it does not grow with the insert scale
        // the ellipse is drawn at.
        int n = Segments(sweep, reach, 1);
        var points = new Vec3d[closed ? n : n + 1];
        for (int i = 0; i < points.Length; i++)
        {
            double t = t0 + sweep * i / n;
            double cos = Math.Cos(t), sin = Math.Sin(t);
            points[i] = new Vec3d(
                center.X + cos * major.X + sin * minor.X,
                center.Y + cos * major.Y + sin * minor.Y,
                center.Z + cos * major.Z + sin * minor.Z);
        }
        return (points, closed);
    }

    // CAD polylines carry per-segment bulges: tan(theta/4) of the included arc
    // angle; positive bulges bow left of travel. Converted explicitly so the
    // renderer needs no second curve kind, and every vertex lifted at once.
    internal static List<Vec3d> BulgePoints(List<(double X, double Y, double Bulge)> v, bool closed, double z,
        double scale)
    {
        // Each segment contributes its start vertex and the arc's interior points; the end vertex
        // comes from the next segment, or from the final add when open. Closed polylines wrap to
        // v[0] without repeating it, a single vertex yields one point, and an empty list yields
        // none.
        var points = new List<Vec3d>(v.Count * 2);
        int segments = closed ? v.Count : v.Count - 1;
        if (v.Count == 1) points.Add(new Vec3d(v[0].X, v[0].Y, z));
        for (int i = 0; i < segments; i++)
        {
            var (ax, ay, bulge) = v[i];
            var (bx, by, _) = v[(i + 1) % v.Count];
            points.Add(new Vec3d(ax, ay, z));
            if (Math.Abs(bulge) < 1e-12) continue;

            double dx = bx - ax, dy = by - ay;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            // Coincident vertices with a bulge have no defined arc and keep only their start
            // point.
            if (chord < 1e-12) continue;

            // Example: bulge 1 gives theta = π, a semicircle, so radius = chord/2 and d =
            // chord/2/tan(π/2) ≈ 0, which puts the center at the chord midpoint. A negative bulge
            // gives a negative theta and sweeps clockwise.
            double theta = 4 * Math.Atan(bulge);
            double radius = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
            double d = chord / 2 / Math.Tan(theta / 2); // signed offset, center to chord midpoint
            // The center is the chord midpoint moved by d along the chord's left normal (-dy,
            // dx)/chord.
            double mx = (ax + bx) / 2 - dy / chord * d;
            double my = (ay + by) / 2 + dx / chord * d;
            double start = Math.Atan2(ay - my, ax - mx);
            int n = Segments(theta, radius, scale);
            for (int k = 1; k < n; k++)
            {
                double a = start + theta * k / n;
                points.Add(new Vec3d(mx + radius * Math.Cos(a), my + radius * Math.Sin(a), z));
            }
        }
        // Open polylines end with their last vertex, which no segment adds as a start point.
        if (!closed && v.Count > 1) points.Add(new Vec3d(v[^1].X, v[^1].Y, z));
        return points;
    }

    private void AddHatch(LayerGeometry target, Hatch hatch, uint color, Context ctx)
    {
        // Pattern hatches become their pattern lines; solid hatches are triangulated
        // from their boundary loops.
        var ocs = ctx.M.Then(Ocs(hatch.Normal));
        var world = ocs.Then(Affine.Translation(0, 0, hatch.Elevation)); // elevation is along the hatch's own normal, i.e. the OCS z

        if (!hatch.IsSolid)
        {
            // Pattern lines are 2D in the hatch plane, so each endpoint gets z = 0 before the
            // hatch frame lifts it.
            foreach (var line in hatch.ExplodePattern())
                AddSegment(target, world.Apply(line.StartPoint.X, line.StartPoint.Y, 0),
                    world.Apply(line.EndPoint.X, line.EndPoint.Y, 0), color);
            return;
        }

        var loops = new List<(List<double> X, List<double> Y)>();
        foreach (var path in hatch.Paths)
        {
            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var edge in path.Edges)
            {
                // Each boundary edge is rebuilt as an entity and flattened with Curves; only X and
                // Y of its points are kept, and a point within 1e-9 of the previous one is
                // dropped. Edges that yield no entity or no curve are left out of the loop.
                var entity = edge.ToEntity();
                var pieces = entity == null ? null : Curves(entity, world.ApproxScale);
                if (pieces == null) continue;

                foreach (var (pts, _) in pieces)
                {
                    foreach (var p in pts)
                        if (xs.Count == 0 || Math.Abs(xs[^1] - p.X) > 1e-9 || Math.Abs(ys[^1] - p.Y) > 1e-9)
                        {
                            xs.Add(p.X);
                            ys.Add(p.Y);
                        }
                }
            }
            // A loop whose last point repeats its first loses the repeat; loops with fewer than
            // three points are discarded.
            if (xs.Count > 2 && Math.Abs(xs[0] - xs[^1]) < 1e-9 && Math.Abs(ys[0] - ys[^1]) < 1e-9)
            {
                xs.RemoveAt(xs.Count - 1);
                ys.RemoveAt(ys.Count - 1);
            }
            if (xs.Count >= 3) loops.Add((xs, ys));
        }
        if (loops.Count == 0) return;

        // Very large loops: the clipping below is quadratic or worse, so the
        // boundaries are drawn as outlines instead.
        if (loops.Sum(l => (long)l.X.Count) > 2500)
        {
            foreach (var (pxs, pys) in loops)
            {
                var points = new Vec3d[pxs.Count];
                for (int k = 0; k < points.Length; k++)
                    points[k] = world.Apply(pxs[k], pys[k], 0);
                AddPolyline(target, points, closed: true, color);
            }
            return;
        }

        // More than one loop goes through EarClipping.Bridge before triangulation, a single loop
        // is triangulated directly; the result is read as index triples into px and py, and a
        // trailing incomplete triple is ignored.
        var (px, py) = loops.Count == 1 ? loops[0] : EarClipping.Bridge(loops, _cancel);
        var tri = EarClipping.Triangulate(px, py, _cancel);
        for (int e = 0; e + 2 < tri.Count; e += 3)
            AddTriangle(target, world.Apply(px[tri[e]], py[tri[e]], 0),
                world.Apply(px[tri[e + 1]], py[tri[e + 1]], 0),
                world.Apply(px[tri[e + 2]], py[tri[e + 2]], 0), color);
    }

    /// <summary>
    /// Extrudes the wall baseline into a box: the side vector is the baseline direction turned a
    /// quarter turn left, and the justification picks the span across it.
    /// </summary>
    private void AddWall(Wall wall, Context ctx)
    {
        var layerName = LayerName(wall, ctx);
        uint color = ColorOf(wall, layerName, ctx);
        var target = Layer(layerName);

        double dx = wall.EndPoint.X - wall.StartPoint.X;
        double dy = wall.EndPoint.Y - wall.StartPoint.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length baseline or a non-positive height or width cannot form a box and is
        // counted as skipped.
        if (length < 1e-9 || wall.Height <= 0 || wall.Width <= 0)
        {
            Skip(Localization.L.T("Wände ohne Maße"));
            return;
        }
        double ux = dx / length, uy = dy / length; // along the baseline
        double sx = -uy, sy = ux;                  // across it

        // Right spans from -Width to 0, Left from 0 to Width, any other justification is centered;
        // e.g. width 0.3 centered spans -0.15 to 0.15.
        var (reach, far) = wall.Justification switch
        {
            WallJustification.Right => (-wall.Width, 0.0),
            WallJustification.Left => (0.0, wall.Width),
            _ => (-wall.Width / 2, wall.Width / 2),
        };

        var ocs = ctx.M.Then(Ocs(wall.Normal));
        Vec3d P(double along, double side, double z) => ocs.Apply(
            wall.StartPoint.X + ux * along + sx * side,
            wall.StartPoint.Y + uy * along + sy * side, z);

        double z0 = wall.StartPoint.Z, z1 = z0 + wall.Height;
        var bottom = new Vec3d[] { P(0, reach, z0), P(length, reach, z0), P(length, far, z0), P(0, far, z0) };
        var top = new Vec3d[] { P(0, reach, z1), P(length, reach, z1), P(length, far, z1), P(0, far, z1) };

        // The bottom corners are passed in reverse order so its winding is opposite to the top's;
        // the loop then adds the four sides and the twelve box edges as segments.
        AddQuad(target, bottom[3], bottom[2], bottom[1], bottom[0], color);
        AddQuad(target, top[0], top[1], top[2], top[3], color);
        for (int i = 0; i < 4; i++)
        {
            int j = (i + 1) % 4;
            AddQuad(target, bottom[i], bottom[j], top[j], top[i], color);
            AddSegment(target, bottom[i], bottom[j], color);
            AddSegment(target, top[i], top[j], color);
            AddSegment(target, bottom[i], top[i], color);
        }
        target.Entities++;
    }

    private bool AddWires(ModelerGeometry body, Context ctx)
    {
        // Wires with fewer than two points cannot draw a line; returning false lets Visit count
        // the body as an ACIS solid it could not show.
        var wires = body.Wires.Where(w => w.Points.Count > 1).ToList();
        if (wires.Count == 0) return false;
        var layerName = LayerName(body, ctx);
        uint color = ColorOf(body, layerName, ctx);
        var target = Layer(layerName);
        foreach (var w in wires)
            AddPolyline(target, w.Points.Select(p => ctx.M.Apply(p.X, p.Y, p.Z)).ToArray(), false, color);
        target.Entities++;
        return true;
    }

    // ---- emitters --------------------------------------------------------

    private void AddSegment(LayerGeometry layer, Vec3d a, Vec3d b, uint color)
    {
        // A zero-length segment is dropped and does not count toward the piece budget.
        if (a == b) return;
        _pieces++;
        // Lines holds six doubles per segment (two xyz points) and LineColors one color per
        // segment, so the two lists stay in step.
        layer.Lines.Add(a.X); layer.Lines.Add(a.Y); layer.Lines.Add(a.Z);
        layer.Lines.Add(b.X); layer.Lines.Add(b.Y); layer.Lines.Add(b.Z);
        layer.LineColors.Add(color);
    }

    private void AddPolyline(LayerGeometry layer, Vec3d[] points, bool closed, uint color)
    {
        for (int i = 0; i + 1 < points.Length; i++)
            AddSegment(layer, points[i], points[i + 1], color);
        // The closing segment is added only for more than two points, since for two it would
        // retrace the only segment.
        if (closed && points.Length > 2)
            AddSegment(layer, points[^1], points[0], color);
    }

    private void AddTriangle(LayerGeometry layer, Vec3d a, Vec3d b, Vec3d c, uint color)
    {
        // Triangles with any two exactly equal corners are dropped; distinct but collinear corners
        // are still emitted.
        if (a == b || b == c || a == c) return;
        _pieces++;
        layer.Triangles.Add(a.X); layer.Triangles.Add(a.Y); layer.Triangles.Add(a.Z);
        layer.Triangles.Add(b.X); layer.Triangles.Add(b.Y); layer.Triangles.Add(b.Z);
        layer.Triangles.Add(c.X); layer.Triangles.Add(c.Y); layer.Triangles.Add(c.Z);
        layer.TriangleColors.Add(color);
    }

    private void AddQuad(LayerGeometry layer, Vec3d a, Vec3d b, Vec3d c, Vec3d d, uint color)
    {
        AddTriangle(layer, a, b, c, color);
        AddTriangle(layer, a, c, d, color);
    }

    /// <summary>
    /// M maps the current block space to world space, BlockLayer and BlockColor are what layer-0
    /// and ByBlock members inherit, and Depth counts block nesting against MaxDepth.
    /// </summary>
    private readonly record struct Context(Affine M, string? BlockLayer, uint BlockColor, int Depth);
}
