/*
 * Reads a Control X project file without writing to it, and turns its chunks into a tree of CxNode
 * folders plus a list of compare entries. Read lets CxContainer and CxProject parse the container
 * and the mesh list, and legacy containers stop at that point. Otherwise each data chunk with a
 * recognisable header becomes an Obj with a name, an id, an optional PNG location and a byte
 * region. 3D GD&T payloads are also split into one object per dimension. A second pass collects
 * each object's 16-byte references to other objects, and BuildSection follows them by code to
 * build each Analysis branch, with saved views and the parsed report added as further branches.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import.Cx;

/// <summary>
/// Reads the project tree of a Control X file: Input Data, Scan Process, Analysis with Compare
/// and 3D GD&amp;Ts, the saved views and the report, with object references resolved to names.
/// Everything here is read-only and never changes the file.
/// </summary>
public static class CxProjectReader
{
    /// <summary>
    /// Limit passed to ReadPayload for ordinary chunks; BuildSection also creates a CxCompareEntry
    /// only for compare chunks larger than this.
    /// </summary>
    private const int MaxPayload = 4 * 1024 * 1024;
    /// <summary>
    /// Record types given to the objects ParseDimensions cuts out of a 3D GD&amp;T payload; RefCode
    /// maps them to reference codes 55, 54 and 57.
    /// </summary>
    private const uint DimensionType = 240001;
    private const uint GeometricToleranceType = 240002;
    private const uint DatumType = 240003;
    /// <summary>
    /// Offset from a dimension's region start of a length word; ReadDimensionValues skips that many
    /// bytes before probing DimensionActualAt.
    /// </summary>
    private const int DimensionTextAt = 147;
    /// <summary>
    /// Larger limit used only for type 240000 payloads, which carry every dimension record of a 3D
    /// GD&amp;T block.
    /// </summary>
    private const int MaxGdtPayload = 256 * 1024 * 1024;
    /// <summary>
    /// Offsets after a scan-data header where the lower and upper tolerance doubles sit;
    /// BuildSection uses them as the limits of plain dimensions.
    /// </summary>
    private const int ToleranceLowerAt = 41;
    private const int ToleranceUpperAt = 49;
    /// <summary>
    /// The eight-byte PNG file signature that FindPng searches for and ImageSize checks.
    /// </summary>
    private static ReadOnlySpan<byte> PngSignature => new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>Offsets of a dimension's actual value behind its text.</summary>
    private static ReadOnlySpan<int> DimensionActualAt => [0x225, 0x255];

    /// <summary>
    /// Maps a data-record type to the object-reference code other records use for it.
    /// </summary>
    private static uint RefCode(uint chunkType) => chunkType switch
    {
        40000 => 5,
        140000 => 40,
        150000 => 41,
        240000 => 48,
        230000 => 49,
        310000 => 77,
        320000 => 78,
        330000 => 79,
        340000 => 80,
        90014 => 82,
        CxType.ScanData => 51,
        DimensionType => 55,
        GeometricToleranceType => 54,
        DatumType => 57,
        _ => 0,
    };

    public static CxProjectInfo Read(string path)
    {
        // The stream is disposed when Read returns, so images are only located here and fetched
        // later by file offset through ReadImage.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
        var container = CxContainer.Read(file);
        var meshes = CxProject.ListMeshes(container);
        // Legacy containers get only the mesh list; no chunk is scanned and no references are
        // collected.
        if (container.IsLegacy)
            return LegacyProject(path, meshes, container);

        // pictures keeps saved views in chunk order; viewsByNumber keys them by their first
        // payload word so the report callback can name them.
        var objs = new List<Obj>();
        var pictures = new List<CxNode>();
        var viewsByNumber = new Dictionary<int, CxNode>();
        string reportXml = null;
        double? defaultTolerance = null, defaultRange = null;

        // Meshes enter as type 40000 objects, whose reference code is 5, carrying their mesh index
        // so AddMeshFolder can map code-5 targets back to mesh entries.
        foreach (var meshEntry in meshes)
            objs.Add(new Obj { Chunk = meshEntry.Chunk, Type = 40000, Name = meshEntry.Name, Id = meshEntry.Id, MeshIndex = meshEntry.Index });

        // the payload each object's references are read from
        var chunkGroups = new Dictionary<Obj, byte[]>();
        // Each chunk is visited once; chunkGroups keeps every payload until the second pass, and
        // dimension objects share their parent's array.
        foreach (var chunk in container.All)
        {
            if (chunk.IsContainer || chunk.PayloadLength < 16)
                continue;
            // Types 40000 to 69999, the mesh data type and 2000000000 are skipped without reading
            // their payloads, as are containers and payloads under 16 bytes.
            if (chunk.Type is >= 40000 and < 70000 or CxProject.MeshDataType or 2000000000)
                continue;
            var payload = container.ReadPayload(chunk, chunk.Type == 240000 ? MaxGdtPayload : MaxPayload);
            // a saved view with its name and image
            if (chunk.Type == 120003)
            {
                var view = ParseView(chunk, payload);
                if (view != null)
                {
                    pictures.Add(view);
                    // TryAdd keeps the first view when two views carry the same number.
                    viewsByNumber.TryAdd((int)U32(payload, 0), view);
                }

                continue;
            }

            // Default range and tolerance are found as a pair of doubles (v, -v) with 1e-6 < v <
            // 1000: the range is the first pair from the front with the negative value first, the
            // tolerance the last pair from the back with the positive value first. E.g. -0.5
            // followed by 0.5 gives DefaultRange 0.5.
            if (chunk.Type == 260000)
            {
                // Every byte offset is tried, not only multiples of 8, and the loop stops once a
                // range is found.
                for (var q = 0; q + 16 <= payload.Length && defaultRange == null; q++)
                {
                    var x = BitConverter.ToDouble(payload, q);
                    var y = BitConverter.ToDouble(payload, q + 8);
                    if (y is > 1e-6 and < 1000 && x == -y)
                        defaultRange = y;
                }

                // Scanning backwards makes the pair nearest the payload's end win.
                for (var q = payload.Length - 16; q >= 0 && defaultTolerance == null; q--)
                {
                    var x = BitConverter.ToDouble(payload, q);
                    var y = BitConverter.ToDouble(payload, q + 8);
                    if (x is > 1e-6 and < 1000 && y == -x)
                        defaultTolerance = x;
                }
            }
            else if (chunk.Type == 290002) // the report's xml
            {
                // The report text runs from the first XML declaration to the payload's end with
                // trailing NUL characters dropped; payloads above 4 MiB leave reportXml null.
                var xmlStart = payload.AsSpan().IndexOf("<?xml"u8);
                if (xmlStart >= 0 && chunk.PayloadLength <= 4 * 1024 * 1024)
                    reportXml = Encoding.UTF8.GetString(payload, xmlStart, payload.Length - xmlStart).TrimEnd('\0');
            }
            else if (ParseHeader(payload, out var first, out var name, out var id) is { } bodyStart)
            {
                // Chunks whose payload has no recognisable header are dropped and cannot be the
                // target of any reference.
                var obj = new Obj { Chunk = chunk, Type = chunk.Type, First = first, Name = name, Id = id };
                // Only the first complete PNG after the header is kept, stored as a file offset so
                // ReadImage can fetch it without the payload.
                var (at, length) = FindPng(payload, bodyStart);
                if (length > 0)
                {
                    obj.ImageOffset = chunk.PayloadOffset + at;
                    obj.ImageLength = length;
                }

                // Finite turns NaN, infinities and magnitudes of 1e9 or more into null, so
                // implausible tolerances stay unset.
                if (chunk.Type == CxType.ScanData && bodyStart + ToleranceUpperAt + 8 <= payload.Length)
                {
                    obj.Lower = Finite(BitConverter.ToDouble(payload, bodyStart + ToleranceLowerAt));
                    obj.Upper = Finite(BitConverter.ToDouble(payload, bodyStart + ToleranceUpperAt));
                }

                // Ordinary objects search for references from RegionStart, which defaults to 0, to
                // the end of their payload.
                obj.RegionEnd = payload.Length;
                // Only type 330000 objects get an explicit dimension list, which OwnDimensions
                // prefers over its adjacency rule.
                if (chunk.Type == 330000)
                    obj.OwnIds = OwnList(payload);
                objs.Add(obj);
                chunkGroups[obj] = payload;
                // Dimensions become separate objects that share this payload but search only their
                // own region for references.
                if (chunk.Type == 240000)
                    foreach (var dim in ParseDimensions(chunk, payload, bodyStart))
                    {
                        objs.Add(dim);
                        chunkGroups[dim] = payload;
                    }
            }
        }

        // On duplicate ids the first object wins, and mesh objects were added first.
        var byId = new Dictionary<int, Obj>();
        foreach (var o in objs)
            byId.TryAdd(o.Id, o);
        // References are checked against the target's type, so collection can only run once every
        // object is in byId.
        foreach (var (o, payload) in chunkGroups)
            CollectRefs(o, payload, byId);

        // The callback resolves code 0xFFFF0001 as a saved view's number; any other code names an
        // object only when that object's type maps to the same code, otherwise null.
        var report = reportXml == null ? null : CxReport.Parse(reportXml,
            (code, id) => code == 0xFFFF0001u
                ? viewsByNumber.GetValueOrDefault(id)?.Name
                : byId.TryGetValue(id, out var o) && RefCode(o.Type) == code ? o.Name : null);

        var analysis = new List<CxNode>();
        var compare = new List<CxCompareEntry>();
        // Each type 310000 object is one Analysis branch, and branches with no children are
        // dropped; compare entries are numbered consecutively across all branches.
        foreach (var section in objs.Where(o => o.Type == 310000))
            if (BuildSection(section, byId, meshes, report?.TablesByObject ?? new Dictionary<int, string>(), compare) is { } node)
                analysis.Add(node);

        if (pictures.Count > 0)
        {
            // All saved views go into one folder after the branches, in chunk order.
            var preview = new CxNode("Result Navigator", CxNodeKind.Folder);
            preview.Children.AddRange(pictures);
            analysis.Add(preview);
        }

        if (report != null)
            analysis.Add(report.Node);

        return new CxProjectInfo(path, meshes, analysis, compare)
        {
            DefaultTolerance = defaultTolerance,
            DefaultRange = defaultRange,
            Program = container.Program,
            Version = container.Version,
        };
    }

    /// <summary>
    /// The older format (up to Control X 2023): only the meshes are listed.
    /// </summary>
    private static CxProjectInfo LegacyProject(string path, IReadOnlyList<CxMeshEntry> meshes, CxContainer container)
    {
        // Every mesh is listed under one Input Data node with vertex and triangle counts; an empty
        // mesh list yields no tree at all.
        var tree = new CxNode("Input Data", CxNodeKind.InputData)
        {
            Detail = L.T("Älteres Format (bis Control X 2023): nur die Netze gelesen"),
        };
        foreach (var mesh in meshes)
            tree.Children.Add(new CxNode(mesh.Name, mesh.Kind == CxMeshKind.Cad ? CxNodeKind.CadMesh : CxNodeKind.ScanMesh)
            {
                MeshIndex = mesh.Index,
                Detail = $"{mesh.VertexCount:N0} · {mesh.TriangleCount:N0}",
            });
        return new CxProjectInfo(path,
            meshes,
            meshes.Count > 0 ? [tree] : [],
            [])
        {
            Program = container.Program,
            Version = container.Version,
            IsLegacy = true,
        };
    }

    /// <summary>
    /// Doubles read at a guessed offset come back null unless they are finite and below 1e9 in
    /// magnitude; e.g. 1e12 gives null and -0.05 stays.
    /// </summary>
    private static double? Finite(double value) =>
        double.IsFinite(value) && Math.Abs(value) < 1e9 ? value : null;

    /// <summary>The dimensions, geometric tolerances and datums of a 3D GD&amp;T payload.</summary>
    private static List<Obj> ParseDimensions(CxChunk chunk, byte[] b, int from)
    {
        var results = new List<Obj>();
        var kinds = new List<uint>();
        // Scans byte by byte for a record header: a kind word from 8 to 64, the word 28, an even
        // UTF-16 name length of 2 to 512 bytes, then [1][13][0] and the id.
        for (var p = from; p + 28 <= b.Length; p++)
        {
            var kind = U32(b, p);
            if (kind is not (>= 8 and <= 64) || U32(b, p + 4) != 28)
                continue;
            var nameLength = U32(b, p + 8);
            var framer = p + 12 + nameLength;
            if (nameLength is < 2 or > 512 || (nameLength & 1) != 0 || framer + 16 > b.Length)
                continue;
            var idAt = (int)framer;
            if (U32(b, idAt) != 1 || U32(b, idAt + 4) != 13 || U32(b, idAt + 8) != 0)
                continue;
            // A new header ends the previous record's region here, so each dimension reads values
            // and references only up to the next header.
            if (results.Count > 0)
                results[^1].RegionEnd = p;
            var iuaAt = idAt + 16;
            // Kinds 8, 16 and 17 become geometric tolerances, 22 a datum and any other accepted
            // kind a plain dimension; the region starts right after the 16-byte id marker.
            results.Add(new Obj
            {
                Chunk = chunk,
                Type = kind is 8 or 16 or 17 ? GeometricToleranceType : kind == 22 ? DatumType : DimensionType,
                First = 28,
                Name = Encoding.Unicode.GetString(b, p + 12, (int)nameLength),
                Id = (int)U32(b, idAt + 12),
                RegionStart = iuaAt,
                RegionEnd = b.Length,
            });
            kinds.Add(kind);
            // Setting p to iuaAt - 1 lets the loop's p++ resume exactly after the id marker.
            p = iuaAt - 1;
        }

        // Values are read only after the scan, because a record's RegionEnd is set when the next
        // header is found.
        for (var i = 0; i < results.Count; i++)
            if (results[i].Type != DatumType) // a datum is a reference; no value is stored
                ReadDimensionValues(results[i], kinds[i], b);
        return results;
    }

    /// <summary>Reads a dimension's or geometric tolerance's values from its own record region.</summary>
    private static void ReadDimensionValues(Obj o, uint kind, byte[] b)
    {
        var from = o.RegionStart;
        var end = o.RegionEnd;
        // A length word at DimensionTextAt that is even and at most 64 is skipped; otherwise
        // probes count from the region start. E.g. 12 moves both probes 12 bytes further.
        var fill = from + DimensionTextAt + 4 <= end ? U32(b, from + DimensionTextAt) : 0;
        var after = from + (fill <= 64 && (fill & 1) == 0 ? (int)fill : 0);
        var valueAt = -1;
        // A probe is taken when the kind sits 8 bytes before it and the words 4 and 1 sit at -21
        // and -25; zeros there with no point list behind marks the dimension as having no result.
        foreach (var d in DimensionActualAt)
        {
            var p = after + d;
            if (p + 8 > end)
                continue;
            if (U32(b, p - 8) == kind && U32(b, p - 21) == 4 && U32(b, p - 25) == 1)
            {
                valueAt = p;
                break;
            }

            if (U32(b, p - 25) == 0 && U32(b, p - 21) == 0 && PointLists(b, p + 8, end).Count == 0)
                o.NoResult = true;
        }

        // Without a finite value at an accepted probe nothing is set, and any NoResult from the
        // probes stands.
        if (valueAt < 0 || Finite(BitConverter.ToDouble(b, valueAt)) is not { } nominal)
            return;
        // A value was found, so an earlier no-result probe is overridden.
        o.NoResult = false;
        if (o.Type == GeometricToleranceType)
        {
            // The upper limit is the first positive finite double after a [10][word whose upper 24
            // bits are 4][0] marker; the found value becomes Actual against nominal and lower 0,
            // and nothing is set when no marker follows.
            for (var p = valueAt + 8; p + 20 <= end; p++)
                if (U32(b, p) == 10 && U32(b, p + 4) >> 8 == 4 && U32(b, p + 8) == 0 &&
                    Finite(BitConverter.ToDouble(b, p + 12)) is { } upper && upper > 0)
                {
                    o.Nominal = 0.0;
                    o.Actual = nominal;
                    o.Lower = 0.0;
                    o.Upper = upper;
                    return;
                }

            return;
        }

        // For a plain dimension a second double lies 26 bytes past the end of the last point list,
        // behind words 4, 34 and 0 at +13, +17 and +21; both values are set or neither.
        var lists = PointLists(b, valueAt + 8, end);
        if (lists.Count == 0 || lists[^1] + 34 > end || U32(b, lists[^1] + 13) != 4 ||
            U32(b, lists[^1] + 17) != 34 || U32(b, lists[^1] + 21) != 0 ||
            Finite(BitConverter.ToDouble(b, lists[^1] + 26)) is not { } actual)
            return;
        // The double after the point lists is stored as Nominal and the first value found as
        // Actual.
        o.Nominal = actual;
        o.Actual = nominal;
    }

    /// <summary>
    /// The ends of the measuring point lists that sit back to back behind a dimension value; each
    /// list starts with [9][1][12][0][9][801][size] and runs 24 + size bytes.
    /// </summary>
    private static List<int> PointLists(byte[] b, int from, int limit)
    {
        // IsList checks the six fixed header words and a size word from 1 to 0x3FFFFFFE within
        // limit.
        static bool IsList(byte[] b, int p, int limit) =>
            p + 28 <= limit && U32(b, p) == 9 && U32(b, p + 4) == 1 && U32(b, p + 8) == 12 &&
            U32(b, p + 12) == 0 && U32(b, p + 16) == 9 && U32(b, p + 20) == 801 &&
            U32(b, p + 24) is > 0 and < 0x3FFFFFFF;

        var results = new List<int>();
        var start = from;
        // The first list is looked for only within 512 bytes of from; after that lists must follow
        // back to back.
        while (start < Math.Min(from + 512, limit) && !IsList(b, start, limit))
            start++;
        for (var p = start; IsList(b, p, limit);)
        {
            // A list ends at its start plus 24 plus its size word; e.g. size 100 at p gives p +
            // 124, and a list running past limit ends the chain.
            var next = p + 24 + U32(b, p + 24);
            if (next > limit)
                break;
            p = (int)next;
            // Each recorded end is also where the next list would have to begin.
            results.Add(p);
        }

        return results;
    }

    /// <summary>
    /// The ids of the dimensions a print job lists at the very end of its payload
    /// (<c>[code][1][id][0]*</c> before the closing <c>[79][1][..][0][3]</c> record); null when
    /// no such list is recorded.
    /// </summary>
    private static List<int> OwnList(byte[] b)
    {
        // The closing record starts exactly 21 bytes before the payload's end; without words 79,
        // 1, 0 and 3 at +0, +4, +12 and +16 there is no list.
        var span = b.Length - 21;
        if (span < 4 || U32(b, span) != 79 || U32(b, span + 4) != 1 || U32(b, span + 12) != 0 ||
            U32(b, span + 16) != 3)
            return null;
        var ids = new List<int>();
        // Walks backwards over 16-byte entries with code 54, 55 or 57, inserting at the front so
        // the ids keep payload order.
        while (span - 16 >= 4 && U32(b, span - 16) is 54 or 55 or 57 &&
               U32(b, span - 12) == 1 && U32(b, span - 4) == 0)
        {
            span -= 16;
            ids.Insert(0, (int)U32(b, span + 8));
        }

        // The word just before the first entry must equal the entry count, e.g. 3 for three ids;
        // otherwise null lets OwnDimensions fall back to adjacency.
        return U32(b, span - 4) == ids.Count ? ids : null;
    }

    /// <summary>The record-framed PNG's bytes, or null when the node has none.</summary>
    public static byte[] ReadImage(string path, CxNode node)
    {
        // Image bytes already held on the node take precedence over the file offset.
        if (node.ImageData != null)
            return node.ImageData;
        if (!node.HasImage)
            return null;
        // The file is reopened for each call, so the path must be the one the node was read from.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A range past the end of the file yields null instead of a short read.
        if (node.ImageOffset + node.ImageLength > file.Length)
            return null;
        var png = new byte[node.ImageLength];
        file.Position = node.ImageOffset;
        file.ReadExactly(png);
        return png;
    }

    /// <summary>The pixel size and dpi of a PNG; the dpi is 0 when pHYs is absent.</summary>
    public static CxImageSize? ImageSize(ReadOnlySpan<byte> png)
    {
        // At least 33 bytes are needed: the 8-byte signature plus a 25-byte IHDR chunk, which must
        // come first.
        if (png.Length < 33 || !png[..8].SequenceEqual(PngSignature) || !png.Slice(12, 4).SequenceEqual("IHDR"u8))
            return null;
        var width = (int)BinaryPrimitives.ReadUInt32BigEndian(png[16..]);
        var height = (int)BinaryPrimitives.ReadUInt32BigEndian(png[20..]);
        var dpi = 0;
        // Walks chunks of 12 + length bytes up to IDAT, since PNG places pHYs before the image
        // data; p is a long so a huge length cannot overflow.
        for (long p = 8; p + 12 <= png.Length;)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(png[(int)p..]);
            var type = png.Slice((int)p + 4, 4);
            if (type.SequenceEqual("IDAT"u8))
                break;
            // Only unit 1, pixels per metre, is converted using the X density: e.g. 3780 × 0.0254
            // rounds to 96 dpi.
            if (type.SequenceEqual("pHYs"u8) && length >= 9 && p + 17 <= png.Length && png[(int)p + 16] == 1)
                dpi = (int)Math.Round(BinaryPrimitives.ReadUInt32BigEndian(png[((int)p + 8)..]) * 0.0254);
            p += 12 + length;
        }

        return new CxImageSize(width, height, dpi);
    }

    /// <summary>
    /// Builds one Analysis branch of the project tree: the files, reference and measured data,
    /// constructed geometries, compares and the 3D GD&amp;T list. Empty folders are omitted.
    /// </summary>
    private static CxNode BuildSection(Obj section, Dictionary<int, Obj> byId, IReadOnlyList<CxMeshEntry> meshes,
        Dictionary<int, string> reportTables, List<CxCompareEntry> compareEntries)
    {
        // The section's first code-80 target supplies the name that picks the node kind and is
        // where compares and more GD&T links are found; the node keeps the section's own name.
        var task = Targets(section, 80, byId).FirstOrDefault();
        var sectionName = task?.Name ?? section.Name;
        var sectionKind = sectionName.StartsWith("Result Data", StringComparison.Ordinal) ? CxNodeKind.ResultSet
            : sectionName == "Input Data" ? CxNodeKind.InputData
            : sectionName == "Scan Process" ? CxNodeKind.ScanProcess
            : CxNodeKind.Folder;
        var node = new CxNode(section.Name, sectionKind);
        // Codes 40 and 41 lead to the reference and measured data and 78 to the input files; only
        // the first data link of each kind is used.
        var reference = Targets(section, 40, byId).FirstOrDefault();
        var measured = Targets(section, 41, byId).FirstOrDefault();
        var inputs = Targets(section, 78, byId).ToList();
        if (inputs.Count > 0)
        {
            var files = new CxNode("Files", CxNodeKind.Folder);
            foreach (var input in inputs)
                files.Children.Add(new CxNode(input.Name, CxNodeKind.File));
            node.Children.Add(files);
        }

        // The reference folder keeps only CAD meshes and the measured folder only scan meshes.
        AddMeshFolder(node, "Reference Data", reference, byId, meshes, static m => m.Kind == CxMeshKind.Cad);
        AddMeshFolder(node, "Measured Data", measured, byId, meshes, static m => m.Kind == CxMeshKind.Scan);
        // Geometries come from the reference data, falling back to the measured data only when the
        // reference yields none.
        var geometries = Geometries(reference, byId);
        if (geometries.Count == 0)
            geometries = Geometries(measured, byId);
        if (geometries.Count > 0)
        {
            var cons = new CxNode("Constructed Geometries", CxNodeKind.Folder);
            foreach (var g in geometries)
                cons.Children.Add(Leaf(g, CxNodeKind.Geometry));
            node.Children.Add(cons);
        }

        var analysis = new CxNode("Analysis", CxNodeKind.Folder);
        // Compares are linked from the task, so a section without one has no Compare folder.
        var compares = task == null ? [] : Targets(task, 49, byId).ToList();
        if (compares.Count > 0)
        {
            var compareFolder = new CxNode("Compare", CxNodeKind.Folder);
            foreach (var cmp in compares)
            {
                var compareIndex = -1;
                // Only compares larger than MaxPayload get a CxCompareEntry, indexed by its
                // position across all sections, with the limits of its first linked scan-data
                // object; others keep CompareIndex -1.
                if (cmp.Chunk.PayloadLength > MaxPayload)
                {
                    var scan = Targets(cmp, 51, byId).FirstOrDefault(static a => a.Type == CxType.ScanData);
                    compareIndex = compareEntries.Count;
                    compareEntries.Add(new CxCompareEntry(compareIndex, cmp.Name, cmp.Chunk,
                        scan?.Lower, scan?.Upper, section.Name));
                }

                // The report table recorded for the compare's id is shown as its text, empty when
                // none exists.
                var path = reportTables.GetValueOrDefault(cmp.Id, "");
                compareFolder.Children.Add(new CxNode(cmp.Name, CxNodeKind.Compare)
                {
                    ImageOffset = cmp.ImageOffset,
                    ImageLength = cmp.ImageLength,
                    Text = path,
                    CompareIndex = compareIndex,
                });
            }

            analysis.Children.Add(compareFolder);
        }

        // Code-79 targets of section and task with First 109 and no code-40 reference act as
        // containers; their own code-79 targets that have one become the listed features, and
        // Distinct drops those reached twice.
        var gdtSource = Targets(section, 79, byId);
        if (task != null)
            gdtSource = gdtSource.Concat(Targets(task, 79, byId));
        var gdts = gdtSource
            .Where(static g => g.First == 109 && !ReferencesMesh(g))
            .SelectMany(g => Targets(g, 79, byId).Where(ReferencesMesh))
            .Distinct()
            .ToList();
        if (gdts.Count > 0)
        {
            var folder = new CxNode("3D GD&Ts", CxNodeKind.Folder);
            foreach (var g in gdts)
            {
                var node3d = Leaf(g, CxNodeKind.Gdt);
                foreach (var d in OwnDimensions(g, byId))
                {
                    // A plain dimension takes its limits from its linked scan-data analysis; a
                    // geometric tolerance keeps its own.
                    var limitSource = d.Type == DimensionType
                        ? Targets(d, 51, byId).FirstOrDefault(static a => a.Type == CxType.ScanData) ?? d
                        : d;
                    // A dimension gets values only when both Nominal and Actual were read;
                    // otherwise it carries null and its NoResult flag.
                    node3d.Children.Add(new CxNode(d.Name, CxNodeKind.Dimension)
                    {
                        Dimension = d.Nominal is { } nominal && d.Actual is { } actual
                            ? new CxDimension(nominal, actual, limitSource.Lower, limitSource.Upper)
                            : null,
                        NoResult = d.NoResult,
                    });
                }

                folder.Children.Add(node3d);
            }

            analysis.Children.Add(folder);
        }

        if (analysis.Children.Count > 0)
            node.Children.Add(analysis);
        // Sections that produced no folder return null and are left out of the tree.
        return node.Children.Count > 0 ? node : null;

        // Leaf copies the object's image range and the report table text recorded for its id.
        CxNode Leaf(Obj o, CxNodeKind leafKind) => new(o.Name, leafKind)
        {
            ImageOffset = o.ImageOffset,
            ImageLength = o.ImageLength,
            Text = reportTables.GetValueOrDefault(o.Id, ""),
        };
    }

    private static void AddMeshFolder(CxNode parent, string name, Obj data, Dictionary<int, Obj> byId, IReadOnlyList<CxMeshEntry> meshes, Func<CxMeshEntry, bool> wanted)
    {
        // Nothing is added when the data link is missing or none of its code-5 targets is a mesh
        // that passes the filter; the folder shows the data object's own image.
        if (data == null)
            return;
        var entries = Targets(data, 5, byId)
            .Where(static o => o.MeshIndex >= 0)
            .Select(o => meshes[o.MeshIndex])
            .Where(wanted)
            .ToList();
        if (entries.Count == 0)
            return;
        var folder = new CxNode(name, CxNodeKind.Folder)
        {
            ImageOffset = data.ImageOffset,
            ImageLength = data.ImageLength,
        };
        foreach (var e in entries)
            folder.Children.Add(new CxNode(e.Name, e.Kind == CxMeshKind.Cad ? CxNodeKind.CadMesh : CxNodeKind.ScanMesh)
            {
                MeshIndex = e.Index,
                Detail = e.VertexCount > 0 ? $"{e.VertexCount:N0} · {e.TriangleCount:N0}" : "",
            });
        parent.Children.Add(folder);
    }

    /// <summary>The first non-empty geometry set among the data's linked objects.</summary>
    private static List<Obj> Geometries(Obj data, Dictionary<int, Obj> byId)
    {
        if (data == null) return [];
        // Follows code-80 links from the data and then code-82 links from each, returning the
        // first non-empty set in reference order.
        foreach (var preview in Targets(data, 80, byId))
        {
            var geometries = Targets(preview, 82, byId).ToList();
            if (geometries.Count > 0)
                return geometries;
        }

        return [];
    }

    private static IEnumerable<Obj> Targets(Obj from, uint code, Dictionary<int, Obj> byId)
    {
        // Yields lazily, in payload order, the targets with the given code; a repeated id is
        // yielded once and ids without an object are skipped.
        var seen = new HashSet<int>();
        foreach (var (refCode, id, _) in from.Refs)
            if (refCode == code && seen.Add(id) && byId.TryGetValue(id, out var to))
                yield return to;
    }

    /// <summary>
    /// The dimensions a feature owns: its recorded list, or else those heading its last run of
    /// adjacent dimension references.
    /// </summary>
    private static List<Obj> OwnDimensions(Obj feature, Dictionary<int, Obj> byId)
    {
        static bool IsDimension(Obj o) => o.Type is DimensionType or GeometricToleranceType;
        // A recorded list wins, keeping its order and dropping ids that are missing or not
        // dimensions or geometric tolerances.
        if (feature.OwnIds is { } ids)
            return ids.Select(id => byId.GetValueOrDefault(id)).OfType<Obj>().Where(IsDimension).Distinct().ToList();

        // Otherwise code-54/55 references are taken in payload order and the run is walked back
        // while neighbours sit exactly 16 bytes apart; e.g. offsets 100, 300, 316, 332 start the
        // run at 300.
        var inRunOrder = feature.Refs.Where(static r => r.Code is 54 or 55).ToList();
        var start = inRunOrder.Count - 1;
        while (start > 0 && inRunOrder[start].At - inRunOrder[start - 1].At == 16)
            start--;
        var results = new List<Obj>();
        // Math.Max covers an empty list, where start is -1 and the loop then does nothing.
        for (var i = Math.Max(start, 0); i < inRunOrder.Count; i++)
            if (byId.TryGetValue(inRunOrder[i].Id, out var o) && IsDimension(o) && !results.Contains(o))
                results.Add(o);
        return results;
    }

    /// <summary>
    /// Reads a record's first value, its UTF-16 name and the data id that follows it as
    /// <c>[1][13][0][id]</c>, with the name's length at 8 or at 4.
    /// </summary>
    /// <returns>The region's start, or null.</returns>
    private static int? ParseHeader(byte[] b, out uint first, out string name, out int id)
    {
        // Outputs are reset first so a failed parse leaves empty values.
        first = 0;
        name = "";
        id = 0;
        if (b.Length < 24)
            return null;
        first = U32(b, 0);
        // The name length is tried at offset 8, only when word 4 is 1, then at 4; e.g. length 10
        // at 8 puts [1][13][0] at 22 and returns 38, the byte after the id.
        foreach (var offset in (ReadOnlySpan<int>)(stackalloc int[] { 8, 4 }))
        {
            if (offset == 8 && U32(b, 4) != 1)
                continue;
            var length = U32(b, offset);
            var p = offset + 4 + (int)length;
            if (length <= 1024 && (length & 1) == 0 && p + 16 <= b.Length &&
                U32(b, p) == 1 && U32(b, p + 4) == 13 && U32(b, p + 8) == 0)
            {
                name = Encoding.Unicode.GetString(b, offset + 4, (int)length);
                id = (int)U32(b, p + 12);
                return p + 16;
            }
        }

        return null;
    }

    /// <summary>
    /// Collects the 16-byte object references ([code][01 00 00 00][id][00 00 00 00]) in the
    /// object's region whose code matches the type of the object they name.
    /// </summary>
    private static void CollectRefs(Obj o, byte[] b, Dictionary<int, Obj> byId)
    {
        // A RegionEnd of 0 means the whole payload, and the end is clamped to the payload's
        // length.
        var end = Math.Min(o.RegionEnd > 0 ? o.RegionEnd : b.Length, b.Length);
        for (var p = o.RegionStart; p + 16 <= end; p++)
        {
            // The single byte at +4 is checked first as a cheap filter before the full words at +4
            // and +12 must be 1 and 0.
            if (b[p + 4] != 1 || U32(b, p + 4) != 1 || U32(b, p + 12) != 0)
                continue;
            var code = U32(b, p);
            var id = (int)U32(b, p + 8);
            // A candidate counts only with a code from 1 to 255, a target other than the object
            // itself, and a target whose type maps to exactly this code, which filters out chance
            // byte matches.
            if (code == 0 || code > 255 || id == o.Id || !byId.TryGetValue(id, out var to) || RefCode(to.Type) != code)
                continue;
            // The offset is kept so OwnDimensions can find back-to-back references.
            o.Refs.Add((code, id, p));
            // A match skips its remaining 15 bytes, so collected references never overlap.
            p += 15;
        }
    }

    /// <remarks>
    /// A view keeps its name's length at 16 and the UTF-16 name from 20, followed by the
    /// image's width, height and the PNG frame.
    /// </remarks>
    private static CxNode ParseView(CxChunk chunk, byte[] b)
    {
        if (b.Length < 40)
            return null;
        var length = U32(b, 16);
        // The name length must be even, at most 1024, and leave 16 more bytes in the payload.
        if (length > 1024 || (length & 1) != 0 || 20 + length + 16 > b.Length)
            return null;
        var name = Encoding.Unicode.GetString(b, 20, (int)length);
        var p = 20 + (int)length;
        var w = U32(b, p);
        var h = U32(b, p + 4);
        // The PNG search starts at the width word, and the size is shown only when both words lie
        // between 1 and 99999.
        var (at, len) = FindPng(b, p);
        return new CxNode(name, CxNodeKind.View)
        {
            ImageOffset = len > 0 ? chunk.PayloadOffset + at : 0,
            ImageLength = len,
            Detail = w is > 0 and < 100000 && h is > 0 and < 100000 ? $"{w} × {h}" : "",
        };
    }

    /// <summary>The first complete PNG frame in the payload: offset (payload-relative) and length.</summary>
    private static (int At, int Length) FindPng(byte[] b, int from)
    {
        // For each signature hit, chunks are walked by their big-endian lengths until IEND; a
        // chunk running past the payload drops that hit and the search resumes one byte later.
        // E.g. a hit at 40 ending at 1040 gives (40, 1000), and no complete frame gives (0, 0).
        while (from < b.Length)
        {
            var at = b.AsSpan(from).IndexOf(PngSignature);
            if (at < 0)
                break;
            at += from;
            long p = at + 8;
            while (p + 12 <= b.Length)
            {
                var end = p + 12 + BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan((int)p));
                if (end > b.Length)
                    break;
                var iend = b[p + 4] == 'I' && b[p + 5] == 'E' && b[p + 6] == 'N' && b[p + 7] == 'D';
                p = end;
                if (iend)
                    return (at, (int)(p - at));
            }

            from = at + 1;
        }

        return (0, 0);
    }

    /// <summary>
    /// Reads a little-endian word at a byte offset; the span read throws when fewer than 4 bytes
    /// remain, so callers check bounds first.
    /// </summary>
    private static uint U32(byte[] b, int p) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p));

    /// <summary>
    /// A GD&amp;T feature is a record with First 109 that holds a code-40 reference, the code
    /// BuildSection follows to reference data.
    /// </summary>
    private static bool ReferencesMesh(Obj o) => o.First == 109 && o.Refs.Any(static r => r.Code == 40);
    /// <summary>
    /// Mutable per-object state filled by the header parse, the dimension scan, the value reads and
    /// CollectRefs, and shared across all passes by reference.
    /// </summary>
    private sealed class Obj
    {
        public required CxChunk Chunk;
        public uint Type, First;
        public int Id;
        /// <summary>
        /// ImageOffset is a file offset, payload offset plus position; an ImageLength of 0 means no
        /// image.
        /// </summary>
        public long ImageOffset;
        public int ImageLength;
        public string Name = "";
        /// <summary>
        /// Stays -1 for every object that is not a mesh entry, which AddMeshFolder filters out.
        /// </summary>
        public int MeshIndex = -1;
        /// <summary>
        /// Each reference's code, target id and payload offset, in payload order.
        /// </summary>
        public readonly List<(uint Code, int Id, int At)> Refs = [];
        public double? Nominal, Actual, Lower, Upper;
        public bool NoResult;
        /// <summary>
        /// The dimension's own record region: from its value record to the start of the next
        /// dimension's record.
        /// </summary>
        public int RegionStart, RegionEnd;
        /// <summary>A print job's own measured objects; null when not recorded.</summary>
        public List<int> OwnIds;
    }
}
