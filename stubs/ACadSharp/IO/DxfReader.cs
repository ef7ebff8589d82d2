// Stand-in for the ACadSharp package (ACadSharp.IO.DxfReader), written from ViewIt3D's callers
// (Import/DwgImporter.cs, Import/Dwg/DrawingCollector.cs) and the public DXF group codes; not the
// real library. A small reader of ASCII DXF: header version and units, the layer table, blocks and
// the entity kinds the collector handles. Binary DXF is not read.
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.IO;

/// <summary>
/// Reads an ASCII DXF file into a CadDocument. It splits the text into group-0 records and sorts
/// them by section, reading the header and layers as they come. Block and model-space entities are
/// built only after every block is known. Unlike ACadSharp, it reads no OBJECTS section and no
/// tables but LAYER. It builds only the entity kinds named in Create, so other drawing data is
/// lost.
/// </summary>
public sealed class DxfReader
{
    private readonly CadDocument _document = new();
    private readonly NotificationEventHandler? _notification;
    private readonly Dictionary<string, BlockRecord> _blocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _unread = [];

    private DxfReader(NotificationEventHandler? notification) => _notification = notification;

    /// <summary>Reads an ASCII DXF file. A broken group structure throws; an entity that can't be
    /// read is left out with an error notification, a kind the reader doesn't know with a warning.</summary>
    public static CadDocument Read(string path, NotificationEventHandler? notification = null)
    {
        var bytes = File.ReadAllBytes(path);
        // Binary DXF throws here, unlike ACadSharp, which reads binary DXF as well as ASCII.
        if (bytes.AsSpan().StartsWith("AutoCAD Binary DXF"u8))
            throw new NotSupportedException("Binary DXF is not read by this build (ACadSharp stand-in); save the drawing as ASCII DXF.");
        string text;
        // DXF from AutoCAD 2007 on is UTF-8; older files use the ANSI code page, read here as Latin-1.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); }
        return new DxfReader(notification).Parse(Records(text));
    }

    /// <summary>Splits the group pairs into records, each starting at a group 0.</summary>
    private static List<Rec> Records(string text)
    {
        var records = new List<Rec>();
        using var reader = new StringReader(text);
        Rec? current = null;
        int line = 0;
        while (reader.ReadLine() is { } codeLine)
        {
            line++;
            if (codeLine.Trim().Length == 0 && reader.Peek() < 0) break;
            if (!int.TryParse(codeLine, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                throw new InvalidDataException($"DXF line {line}: group code expected, found '{codeLine.Trim()}'.");
            var value = reader.ReadLine()?.Trim() ?? throw new InvalidDataException($"DXF line {line}: value missing.");
            line++;
            if (code == 0) records.Add(current = new Rec(value));
            else current?.Groups.Add((code, value));
        }
        return records;
    }

    private CadDocument Parse(List<Rec> records)
    {
        string? section = null;
        var model = new List<Rec>();
        var blocks = new List<(BlockRecord Block, List<Rec> Body)>();
        List<Rec>? body = null;
        bool paper = false;
        foreach (var r in records)
        {
            if (r.Type == "SECTION")
            {
                section = r.S(2);
                if (section == "HEADER") ReadHeader(r);
                continue;
            }
            if (r.Type == "ENDSEC") { section = null; continue; }
            switch (section)
            {
                case "TABLES" when r.Type == "LAYER":
                    Guard(r, () => ReadLayer(r));
                    break;
                case "BLOCKS" when r.Type == "BLOCK":
                    var block = new BlockRecord(new Block(r.P(10)));
                    _blocks[r.S(2) ?? ""] = block;
                    blocks.Add((block, body = []));
                    break;
                case "BLOCKS" when r.Type == "ENDBLK":
                    body = null;
                    break;
                case "BLOCKS":
                    body?.Add(r);
                    break;
                // Group 67 = 1 marks paper space; vertices, attributes and SEQEND go with their owner.
                case "ENTITIES":
                    if (r.Type is not ("VERTEX" or "ATTRIB" or "SEQEND")) paper = r.I(67) == 1;
                    if (!paper) model.Add(r);
                    break;
            }
        }
        // Entities are built once every block is known, so an insert may name a later block.
        foreach (var (block, recs) in blocks) Build(recs, block.Entities);
        Build(model, _document.Entities);
        return _document;
    }

    /// <summary>
    /// Only $ACADVER and $INSUNITS are taken from the header. ACadSharp also fills in the other
    /// header variables.
    /// </summary>
    private void ReadHeader(Rec r)
    {
        string? variable = null;
        foreach (var (code, value) in r.Groups)
        {
            if (code == 9) variable = value;
            else if (variable == "$ACADVER" && code == 1)
                _document.Header.Version = Enum.TryParse<ACadVersion>(value, out var v) && Enum.IsDefined(v) ? v : ACadVersion.Unknown;
            else if (variable == "$INSUNITS" && code == 70)
                _document.Header.InsUnits = (UnitsType)Int(value);
        }
    }

    /// <summary>A negative colour means the layer is off; group 70 bit 1 means frozen.</summary>
    private void ReadLayer(Rec r)
    {
        int index = r.I(62, 7);
        _document.Layers.Add(new Layer(r.S(2) ?? "0")
        {
            IsOn = index >= 0,
            Flags = (LayerFlags)(r.I(70) & (int)LayerFlags.Frozen),
            Color = r.S(420) is { } rgb ? new Color((short)Math.Abs(index), Int(rgb)) : new Color((short)Math.Abs(index))
        });
    }

    /// <summary>Builds the entities of one record list. A POLYLINE takes the VERTEX records that follow
    /// it, an INSERT its ATTRIB records; both then take their SEQEND.</summary>
    private void Build(List<Rec> recs, List<Entity> target)
    {
        for (int i = 0; i < recs.Count; i++)
        {
            var r = recs[i];
            var followers = new List<Rec>();
            if (r.Type is "POLYLINE" or "INSERT")
            {
                while (i + 1 < recs.Count && recs[i + 1].Type is "VERTEX" or "ATTRIB") followers.Add(recs[++i]);
                if (i + 1 < recs.Count && recs[i + 1].Type == "SEQEND") i++;
            }
            Guard(r, () =>
            {
                if (Create(r, followers) is not { } entity) return;
                entity.Layer = _document.Layers.Add(new Layer(r.S(8) ?? "0"));
                short index = (short)r.I(62, 256);
                entity.Color = r.S(420) is { } rgb ? new Color(index, Int(rgb)) : new Color(index);
                entity.IsInvisible = r.I(60) == 1;
                target.Add(entity);
            });
        }
    }

    private Entity? Create(Rec r, List<Rec> followers)
    {
        switch (r.Type)
        {
            // A LINE gets only its two end points here. ACadSharp's Line also reads its thickness
            // and normal from the file.
            case "LINE": return new Line { StartPoint = r.P(10), EndPoint = r.P(11) };
            case "CIRCLE": return new Circle { Center = r.P(10), Radius = r.D(40), Normal = r.Normal };
            case "ARC":
                return new Arc
                {
                    Center = r.P(10), Radius = r.D(40), Normal = r.Normal,
                    StartAngle = Rad(r.D(50)), EndAngle = Rad(r.D(51))
                };
            case "ELLIPSE":
                return new Ellipse
                {
                    Center = r.P(10), MajorAxisEndPoint = r.P(11), Normal = r.Normal, RadiusRatio = r.D(40, 1),
                    StartParameter = r.D(41), EndParameter = r.D(42, 2 * Math.PI)
                };
            case "LWPOLYLINE":
            {
                var lw = new LwPolyline { IsClosed = (r.I(70) & 1) != 0, Elevation = r.D(38), Normal = r.Normal };
                foreach (var (code, value) in r.Groups)
                    if (code == 10) lw.Vertices.Add(new LwPolyline.Vertex { Location = new XY(Num(value), 0) });
                    else if (code == 20 && lw.Vertices.Count > 0) lw.Vertices[^1].Location = lw.Vertices[^1].Location with { Y = Num(value) };
                    else if (code == 42 && lw.Vertices.Count > 0) lw.Vertices[^1].Bulge = Num(value);
                return lw;
            }
            case "POLYLINE": return Polyline(r, followers);
            case "3DFACE":
                return new Face3D
                {
                    FirstCorner = r.P(10), SecondCorner = r.P(11), ThirdCorner = r.P(12), FourthCorner = r.P(13, r.P(12))
                };
            case "SOLID" or "TRACE":
                return new Solid
                {
                    FirstCorner = r.P(10), SecondCorner = r.P(11), ThirdCorner = r.P(12), FourthCorner = r.P(13, r.P(12)),
                    Normal = r.Normal
                };
            case "MESH": return Mesh(r);
            case "SPLINE":
            {
                var s = new Spline { Degree = r.I(71, 3), IsClosed = (r.I(70) & 1) != 0 };
                foreach (var (code, value) in r.Groups)
                    if (code == 40) s.Knots.Add(Num(value));
                    else if (code == 41) s.Weights.Add(Num(value));
                s.ControlPoints.AddRange(r.Points(10));
                s.FitPoints.AddRange(r.Points(11));
                return s;
            }
            case "INSERT":
                return new Insert
                {
                    Block = BlockNamed(r.S(2)), InsertPoint = r.P(10), Normal = r.Normal, Rotation = Rad(r.D(50)),
                    XScale = r.D(41, 1), YScale = r.D(42, 1), ZScale = r.D(43, 1),
                    ColumnCount = r.I(70, 1), RowCount = r.I(71, 1), ColumnSpacing = r.D(44), RowSpacing = r.D(45)
                };
            case "DIMENSION": return new Dimension { Block = BlockNamed(r.S(2)) };
            case "HATCH": return Hatch(r);
            // TEXT, MTEXT and the kinds below come out as empty objects, with none of their groups
            // read. ACadSharp fills them in: for instance, a TEXT gets its value, insertion point
            // and height, and a POINT gets its location.
            case "TEXT": return new TextEntity();
            case "MTEXT": return new MText();
            case "MULTILEADER": return new MultiLeader();
            case "TOLERANCE": return new Tolerance();
            case "3DSOLID" or "BODY" or "REGION": return new ModelerGeometry();
            case "POINT": return new Point();
            case "VIEWPORT": return new Viewport();
            case "XLINE": return new XLine();
            case "RAY": return new Ray();
            case "SEQEND": return new Seqend();
            default:
                if (_unread.Add(r.Type)) Notify($"{r.Type} entities are not read by this build (ACadSharp stand-in).", NotificationType.Warning);
                return null;
        }
    }

    /// <summary>POLYLINE flags: 8 = 3-D polyline, 16 = polygon mesh, 64 = polyface mesh, 1 = closed.
    /// Polyface face records are vertices with flag 128 but not 64; spline frame points (16) are left out.</summary>
    private static Polyline Polyline(Rec r, List<Rec> vertices)
    {
        int flags = r.I(70);
        Polyline p = (flags & 64) != 0 ? new PolyfaceMesh()
            : (flags & 16) != 0 ? new PolygonMesh { MVertexCount = r.I(71), NVertexCount = r.I(72) }
            : (flags & 8) != 0 ? new Polyline3D()
            : new Polyline2D();
        p.IsClosed = (flags & 1) != 0;
        p.Normal = r.Normal;
        p.Elevation = r.D(30);
        foreach (var v in vertices.Where(v => v.Type == "VERTEX"))
        {
            int vf = v.I(70);
            if (p is PolyfaceMesh pface && (vf & 192) == 128)
                pface.Faces.Add(new VertexFaceRecord
                {
                    Index1 = (short)v.I(71), Index2 = (short)v.I(72), Index3 = (short)v.I(73), Index4 = (short)v.I(74)
                });
            else if ((vf & 16) == 0)
                p.Vertices.Add(new Vertex { Location = v.P(10), Bulge = v.D(42) });
        }
        return p;
    }

    /// <summary>MESH: vertices at 10/20/30; after 93 the face list of 90s (a count, then that many
    /// indices); 94 starts the edge list.</summary>
    private static Mesh Mesh(Rec r)
    {
        var mesh = new Mesh();
        mesh.Vertices.AddRange(r.Points(10));
        bool faces = false;
        List<int>? face = null;
        int left = 0;
        foreach (var (code, value) in r.Groups)
        {
            if (code is 93 or 94) faces = code == 93;
            else if (code == 90 && faces)
            {
                if (left == 0) { left = Int(value); face = new List<int>(left); }
                else
                {
                    face!.Add(Int(value));
                    if (--left == 0) mesh.Faces.Add([.. face]);
                }
            }
        }
        return mesh;
    }

    /// <summary>HATCH: elevation point, normal, solid flag (70), the boundary paths after 91 and, for a
    /// pattern fill, the pattern lines after 78. Read in order with a cursor.</summary>
    private Hatch Hatch(Rec r)
    {
        var hatch = new Hatch { Normal = r.Normal, Elevation = r.D(30), IsSolid = r.I(70) == 1 };
        var c = new Cursor(r.Groups);
        int paths = c.I(91);
        for (int p = 0; p < paths; p++)
        {
            var path = new Hatch.BoundaryPath();
            hatch.Paths.Add(path);
            if ((c.I(92) & 2) != 0)
            {
                bool bulges = c.I(72) != 0;
                var lw = new LwPolyline { IsClosed = c.I(73) != 0 };
                int n = c.I(93);
                for (int v = 0; v < n; v++)
                    lw.Vertices.Add(new LwPolyline.Vertex { Location = new XY(c.D(10), c.D(20)), Bulge = bulges ? c.D(42) : 0 });
                path.Edges.Add(new Hatch.BoundaryPath.Edge(lw));
            }
            else
            {
                int edges = c.I(93);
                for (int e = 0; e < edges; e++)
                    path.Edges.Add(new Hatch.BoundaryPath.Edge(HatchEdge(c)));
            }
            int sources = c.I(97);
            for (int s = 0; s < sources; s++) c.S(330);
        }
        if (!hatch.IsSolid && c.Has(78))
        {
            int lines = c.I(78);
            for (int l = 0; l < lines; l++)
            {
                double angle = Rad(c.D(53));
                var origin = new XY(c.D(43), c.D(44));
                var offset = new XY(c.D(45), c.D(46));
                var dashes = new double[c.I(79)];
                for (int d = 0; d < dashes.Length; d++) dashes[d] = c.D(49);
                hatch.Pattern.Add(new PatternLine(angle, origin, offset, dashes));
            }
        }
        return hatch;
    }

    /// <summary>Edge types 1 line, 2 arc, 3 elliptic arc, 4 spline. A clockwise arc (73 = 0) stores
    /// mirrored angles; it becomes the counterclockwise arc over the same points.</summary>
    private Entity HatchEdge(Cursor c)
    {
        switch (c.I(72))
        {
            case 1: return new Line { StartPoint = c.XY(10), EndPoint = c.XY(11) };
            case 2:
            {
                var (center, radius, start, end) = (c.XY(10), c.D(40), Rad(c.D(50)), Rad(c.D(51)));
                return c.I(73) != 0
                    ? new Arc { Center = center, Radius = radius, StartAngle = start, EndAngle = end }
                    : new Arc { Center = center, Radius = radius, StartAngle = -end, EndAngle = -start };
            }
            case 3:
            {
                var (center, major, ratio, start, end) = (c.XY(10), c.XY(11), c.D(40), Rad(c.D(50)), Rad(c.D(51)));
                bool ccw = c.I(73) != 0;
                return new Ellipse
                {
                    Center = center, MajorAxisEndPoint = major, RadiusRatio = ratio,
                    StartParameter = ccw ? start : -end, EndParameter = ccw ? end : -start
                };
            }
            case 4:
            {
                var s = new Spline { Degree = c.I(94) };
                bool rational = c.I(73) != 0;
                c.I(74);
                int knots = c.I(95), controls = c.I(96);
                for (int k = 0; k < knots; k++) s.Knots.Add(c.D(40));
                for (int k = 0; k < controls; k++)
                {
                    s.ControlPoints.Add(c.XY(10));
                    if (rational) s.Weights.Add(c.D(42));
                }
                // From AutoCAD 2010 on a spline edge also carries fit points and end tangents.
                if (_document.Header.Version >= ACadVersion.AC1024 && c.Peek == 97)
                {
                    int fit = c.I(97);
                    for (int k = 0; k < fit; k++) s.FitPoints.Add(c.XY(11));
                    if (c.Peek == 12) { c.XY(12); }
                    if (c.Peek == 13) { c.XY(13); }
                }
                return s;
            }
            default: throw new InvalidDataException("unknown hatch edge type");
        }
    }

    private BlockRecord? BlockNamed(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (_blocks.TryGetValue(name, out var block)) return block;
        Notify($"Block '{name}' is not defined.", NotificationType.Error);
        return null;
    }

    /// <summary>Runs one record's reading; a failure leaves the record out and reports an error.</summary>
    private void Guard(Rec r, Action read)
    {
        try { read(); }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidDataException or ArgumentException)
        {
            Notify($"{r.Type} {r.S(5)}: {ex.Message}", NotificationType.Error);
        }
    }

    private void Notify(string message, NotificationType type) =>
        _notification?.Invoke(this, new NotificationEventArgs(message, type));

    private static double Rad(double degrees) => degrees * Math.PI / 180;

    private static double Num(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static int Int(string value) => checked((int)Num(value));

    /// <summary>One record: its type (the group 0 value) and its groups in file order.</summary>
    private sealed class Rec(string type)
    {
        public string Type { get; } = type;
        public List<(int Code, string Value)> Groups { get; } = [];

        public string? S(int code)
        {
            foreach (var g in Groups)
                if (g.Code == code) return g.Value;
            return null;
        }

        public double D(int code, double fallback = 0) => S(code) is { } v ? Num(v) : fallback;
        public int I(int code, int fallback = 0) => S(code) is { } v ? Int(v) : fallback;
        public XYZ P(int code, XYZ fallback = default) => new(D(code, fallback.X), D(code + 10, fallback.Y), D(code + 20, fallback.Z));
        public XYZ Normal => P(210, XYZ.AxisZ);

        /// <summary>Every point of a repeated group (code, code + 10, code + 20), in order.</summary>
        public List<XYZ> Points(int code)
        {
            var points = new List<XYZ>();
            foreach (var (c, v) in Groups)
                if (c == code) points.Add(new XYZ(Num(v), 0, 0));
                else if (c == code + 10 && points.Count > 0) points[^1] = points[^1] with { Y = Num(v) };
                else if (c == code + 20 && points.Count > 0) points[^1] = points[^1] with { Z = Num(v) };
            return points;
        }
    }

    /// <summary>Reads a record's groups in order: each read moves past the next group of the code asked for.</summary>
    private sealed class Cursor(List<(int Code, string Value)> groups)
    {
        private int _pos;

        public int Peek => _pos < groups.Count ? groups[_pos].Code : -1;
        public bool Has(int code) => groups.Skip(_pos).Any(g => g.Code == code);

        public string S(int code)
        {
            while (_pos < groups.Count && groups[_pos].Code != code) _pos++;
            if (_pos >= groups.Count) throw new InvalidDataException($"group {code} missing");
            return groups[_pos++].Value;
        }

        public double D(int code) => Num(S(code));
        public int I(int code) => Int(S(code));
        public XYZ XY(int code) => new(D(code), D(code + 10), 0);
    }
}
