/*
 * Imports a PLY file into an import sink as either a triangle mesh or a point cloud. The header is
 * read into elements with typed properties, and the declared counts are checked against the file
 * length. The elements are then walked in file order: the vertex element fills the position,
 * normal, colour and intensity arrays, a face element becomes a fan-triangulated index list, and
 * any other element is read and discarded. All reads share one buffered BinaryInput, so elements
 * are consumed strictly in header order. Positions are floats relative to an origin taken from the
 * first vertex.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Reads Stanford PLY point clouds and simple triangle meshes, in the ASCII format
/// and the little‑ and big‑endian binary formats.
///
/// PLY is a generic container: its vertex element may contain any number of
/// properties. Coordinates are looked up as x/y/z, vertex colours as red/green/blue
/// (or diffuse_*), intensity as intensity, scalar or reflectance, and normals as
/// nx/ny/nz. Faces may mix one‑ and two‑index records and have more than three
/// indices; each is fan‑triangulated, and faces with an index out of range are
/// dropped. Other elements are skipped. Texture coordinate, edge and material
/// elements may thus appear and are not read.
///
/// Coordinates are stored relative to an origin chosen from the first point;
/// binary vertex data without list properties is read in bulk blocks and decoded
/// in parallel.
/// </summary>
public sealed class PlyImporter : IImporter
{
    public string Description => "Stanford PLY";
    public IReadOnlyList<string> Extensions { get; } = [".ply"];

    /// <summary>
    /// Returns the format name and any notes, while the geometry goes to the sink. Progress runs up
    /// to 0.9 while elements are read, counted in records of elements that occupy data. It is set
    /// to 0.92 after reading, and the rest is left to the emit step. Cancellation is checked every
    /// 65536 records, and once per block on the bulk binary path.
    /// </summary>
    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        using var input = new BinaryInput(new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan));
        var (format, elements) = ReadHeader(input);
        // Fails early when the declared records cannot fit in the bytes left after the header,
        // before any array is sized from those counts.
        CheckCounts(format, elements, input.Remaining);

        // Only the first element named vertex is read as points; any later element of that name
        // falls to the skip branch.
        var vertex = elements.FirstOrDefault(e => e.Name == "vertex") ??
            throw new ImportException(L.T("Die PLY-Datei enthält keine Punkte (element vertex fehlt)."));
        // The limit is int.MaxValue / 3 rounded down, so count * 3 for the position and normal
        // arrays still fits an int.
        if (vertex.Count > 715827882L)
            throw new ImportException(L.T("Mehr als 700 Mio. Punkte in einer PLY-Datei werden noch nicht unterstützt."));
        int count = (int)vertex.Count;

        var properties = vertex.Properties;
        int xi = Find(properties, "x"), yi = Find(properties, "y"), zi = Find(properties, "z");
        if (xi < 0 || yi < 0 || zi < 0)
            throw new ImportException(L.T("Die PLY-Punkte haben keine x/y/z-Koordinaten."));
        int nx = Find(properties, "nx"), ny = Find(properties, "ny"), nz = Find(properties, "nz");
        // Each channel takes the first matching name in the listed order, ignoring case; colours
        // count only when all three channels are found, and likewise normals.
        int red = Find(properties, "red", "diffuse_red", "r"),
            green = Find(properties, "green", "diffuse_green", "g"),
            blue = Find(properties, "blue", "diffuse_blue", "b");
        int scalar = Find(properties, "intensity", "scalar_intensity", "reflectance",
            "scalar_reflectance", "i");
        bool hasNormals = nx >= 0 && ny >= 0 && nz >= 0;
        bool hasColors = red >= 0 && green >= 0 && blue >= 0;
        // The red channel's type alone sets the scale for all three channels. Float colours are
        // taken as already 0..1, 16-bit ones are divided by 65535 and all others by 255, so a
        // uchar 128 becomes about 0.502.
        bool normalizedColors = hasColors && properties[red].Type is PlyType.Float32 or PlyType.Float64;
        bool shortColors = hasColors && properties[red].Type is PlyType.UInt16 or PlyType.Int16;

        var positions = new float[count * 3];
        var normals = hasNormals ? new float[count * 3] : null;
        var colors = hasColors ? new uint[count] : null;
        var values = scalar >= 0 ? new float[count] : null;

        // Scratch row for one record on the per-record path, with one double per vertex property;
        // list properties leave 0 here.
        var values_ = new double[properties.Count];
        double cx = 0, cy = 0, cz = 0;
        // Progress denominator: the records of every element that occupies bytes, kept at least 1
        // so the division stays defined for an empty file.
        long totalItems = Math.Max(1, elements.Where(e => HasData(format, e)).Sum(e => e.Count));
        long doneItems = 0;
        uint[]? indices = null;
        int indexCount = 0;
        long badFaces = 0;
        foreach (var element in elements)
        {
            if (element == vertex)
            {
                // The bulk path needs fixed-size records, so ASCII data, zero vertices or any list
                // property in the vertex element send the import to the per-record loop below.
                if (format != PlyFormat.Ascii && count > 0 && properties.All(p => !p.IsList))
                {
                    var origin = ReadVerticesBinary(input, format, properties, count,
                        (xi, yi, zi), (nx, ny, nz), (red, green, blue), scalar,
                        normalizedColors ? 1 : shortColors ? 1.0 / 65535.0 : 1.0 / 255.0,
                        positions, normals, colors, values, sink,
                        v => 0.9 * (doneItems + v) / totalItems);
                    (cx, cy, cz) = (origin.X, origin.Y, origin.Z);
                    // The continue skips the count == 0 check, which can only apply on the
                    // per-record path.
                    doneItems += count;
                    continue;
                }
                for (int i = 0; i < count; i++)
                {
                    if ((i & 0xffff) == 0)
                    {
                        sink.Cancellation.ThrowIfCancellationRequested();
                        sink.ReportProgress(0.9 * (doneItems + i) / totalItems);
                    }
                    ReadRecord(input, format, properties, values_);
                    // The origin comes from the first vertex and reaches the sink before any
                    // position is emitted; subtracting it in double before narrowing keeps float
                    // precision for large absolute coordinates.
                    if (i == 0)
                    {
                        var o = MeshTools.ChooseOrigin(new Vec3d(values_[xi], values_[yi], values_[zi]));
                        (cx, cy, cz) = (o.X, o.Y, o.Z);
                        sink.SetOrigin(o);
                    }
                    positions[i * 3] = (float)(values_[xi] - cx);
                    positions[i * 3 + 1] = (float)(values_[yi] - cy);
                    positions[i * 3 + 2] = (float)(values_[zi] - cz);
                    if (normals != null)
                    {
                        normals[i * 3] = (float)values_[nx];
                        normals[i * 3 + 1] = (float)values_[ny];
                        normals[i * 3 + 2] = (float)values_[nz];
                    }
                    if (colors != null)
                    {
                        double scale = normalizedColors ? 1 : shortColors ? 1.0 / 65535.0 : 1.0 / 255.0;
                        colors[i] = Rgba.Pack(
                            Rgba.FromUnit(values_[red] * scale),
                            Rgba.FromUnit(values_[green] * scale),
                            Rgba.FromUnit(values_[blue] * scale), 255);
                    }
                    if (values != null) values[i] = (float)values_[scalar];
                }
                doneItems += count;
                // With no vertices no origin was chosen, so the sink gets the zero vector.
                if (count == 0) sink.SetOrigin(Vec3d.Zero);
            }
            else if (element.Name == "face" && element.Properties.Count > 0)
            {
                // Fan‑triangulate every face; faces whose index property is missing
                // or whose indices are out of range are dropped.
                int li = element.Properties.FindIndex(
                    p => p.IsList && p.Name is "vertex_indices" or "vertex_index");
                // Without a list named vertex_indices or vertex_index, the first list property of
                // any name is used. li stays -1 when the element has no list; every face is then
                // read, but none is kept.
                if (li < 0) li = element.Properties.FindIndex(p => p.IsList);
                // Initial capacity estimate: at most one face per largest remaining bytes (2 for
                // ASCII, 1 when there is no list), three indices each, capped at int.MaxValue / 2.
                int largest = format == PlyFormat.Ascii ? 2 : li < 0 ? 1 : Size(element.Properties[li].Type);
                var buffer = new GrowBuffer<uint>((int)Math.Min(Math.Min(element.Count,
                    input.Remaining / largest + 1) * 3, int.MaxValue / 2));
                // Holds the kept indices of one face and is reused across faces; a face is capped
                // at 256 indices, and the rest are read and dropped.
                var face = new long[256];
                for (long f = 0; f < element.Count; f++)
                {
                    if ((f & 0xffff) == 0)
                    {
                        sink.Cancellation.ThrowIfCancellationRequested();
                        sink.ReportProgress(0.9 * (doneItems + f) / totalItems);
                    }
                    for (int p = 0; p < element.Properties.Count; p++)
                    {
                        var prop = element.Properties[p];
                        // Non-list properties, and lists other than the index list, are still read
                        // so that the input stays aligned with the next record.
                        if (!prop.IsList) { ReadValue(input, format, prop.Type); continue; }
                        int n = (int)ReadValue(input, format, prop.CountType);
                        if (n < 0) throw new ImportException(L.T("Ungültige Eckenzahl in einer PLY-Fläche."));
                        int kept = 0;
                        for (int i = 0; i < n; i++)
                        {
                            long index = (long)ReadValue(input, format, prop.Type);
                            if (p == li && kept < face.Length) face[kept++] = index;
                        }
                        if (p != li) continue;
                        bool ok = true;
                        // A face with any index below 0, or at or above the vertex count, is
                        // dropped whole and counted for the note in the result.
                        for (int i = 0; i < kept; i++) ok &= face[i] >= 0 && face[i] < count;
                        if (!ok) { badFaces++; continue; }
                        // Fan triangulation from the first index: a face a,b,c,d gives (a,b,c) and
                        // (a,c,d). A face with fewer than three kept indices gives no triangle.
                        for (int i = 1; i + 1 < kept; i++)
                            buffer.Add((uint)face[0], (uint)face[i], (uint)face[i + 1]);
                    }
                }
                indexCount = buffer.Count;
                indices = buffer.RawArray;
                doneItems += element.Count;
            }
            else
            {
                // Skipped elements are still read to their end, so the next element starts at the
                // right byte.
                SkipElement(input, format, element, sink.Cancellation);
                if (HasData(format, element)) doneItems += element.Count;
            }
        }

        string description = format switch
        {
            PlyFormat.Ascii => "PLY ASCII",
            PlyFormat.BinaryLittle => L.T("PLY binär"),
            _ => L.T("PLY binär (big endian)"),
        };
        var info = new ImportInfo { Format = description };
        if (badFaces > 0) info.Notes.Add(L.F("{0:N0} fehlerhafte Flächen übergangen.", badFaces));

        sink.ReportProgress(0.92);
        // Any surviving triangle makes the result a mesh. A file with no faces, or with only
        // dropped ones, goes out as a point cloud, where intensity and thinning apply and normals
        // are not passed on.
        if (indices != null && indexCount > 0)
        {
            // No normals in the file: average the face normals so the surface
            // is lit smoothly.
            normals ??= MeshTools.SmoothNormals(positions, count, indices, indexCount);
            MeshTools.Emit(sink, positions, count, indices, indexCount, normals, colors,
                -1, null, null, -1);
        }
        else
        {
            // Raw intensities are normalised over all points, and a step above 1 adds a thinning
            // note to the result.
            var scalars = values == null ? null : PointCloudTools.NormalizeIntensity(values, count);
            double step = PointCloudTools.Step(count, options);
            if (step > 1) info.Notes.Add(PointCloudTools.ThinningNote(count, step));
            PointCloudTools.Emit(sink, positions, count, colors, scalars, null, options);
        }
        return info;
    }

    /// <summary>
    /// Names are tried in priority order, so x wins over any later alias; list properties never
    /// match, and -1 means none was found.
    /// </summary>
    private static int Find(List<Property> props, params string[] names)
    {
        foreach (var n in names)
        {
            int i = props.FindIndex(p => !p.IsList && string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Reads header lines up to end_header, leaving the input at the first data byte. Other
    /// keywords such as comment are ignored, as are property lines before any element and lines
    /// with too few words. A missing format fails only at end_header.
    /// </summary>
    private static (PlyFormat format, List<Element> elements) ReadHeader(BinaryInput input)
    {
        if (input.ReadLine() != "ply") throw new ImportException(L.T("Keine PLY-Datei (Kennung „ply“ fehlt)."));
        PlyFormat? format = null;
        var elements = new List<Element>();
        while (true)
        {
            var line = input.ReadLine() ?? throw new ImportException(L.T("Der PLY-Kopf ist unvollständig (end_header fehlt)."));
            // A null separator array splits on any whitespace, and removing empty entries keeps
            // repeated spaces from creating empty words.
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            switch (words[0])
            {
                case "format":
                    format = words.Length > 1 ? words[1] switch
                    {
                        "ascii" => PlyFormat.Ascii,
                        "binary_little_endian" => PlyFormat.BinaryLittle,
                        "binary_big_endian" => PlyFormat.BinaryBig,
                        _ => throw new ImportException(L.F("Unbekanntes PLY-Format „{0}“.", words[1])),
                    } : throw new ImportException(L.T("PLY-Format fehlt."));
                    break;
                case "element" when words.Length >= 3:
                    long count = Tokens.ParseLong(Encoding.ASCII.GetBytes(words[2]), "PLY");
                    if (count < 0) throw new ImportException(L.F("Ungültige Ganzzahl ({0}): „{1}“", "PLY", words[2]));
                    elements.Add(new Element(words[1], count));
                    break;
                case "property" when elements.Count > 0:
                    // A list line reads property list, then the count type, the item type and the
                    // name; plain properties carry Int8 as an unused count type.
                    if (words.Length >= 5 && words[1] == "list")
                        elements[^1].Properties.Add(new(words[4], ParseType(words[3]),
                            true, ParseType(words[2])));
                    else if (words.Length >= 3)
                        elements[^1].Properties.Add(new(words[2], ParseType(words[1]), false, PlyType.Int8));
                    break;
                case "end_header":
                    return (format ?? throw new ImportException(L.T("PLY-Format fehlt.")), elements);
            }
        }
    }

    private static PlyType ParseType(string t) => t switch
    {
        "char" or "int8" => PlyType.Int8,
        "uchar" or "uint8" => PlyType.UInt8,
        "short" or "int16" => PlyType.Int16,
        "ushort" or "uint16" => PlyType.UInt16,
        "int" or "int32" => PlyType.Int32,
        "uint" or "uint32" => PlyType.UInt32,
        "float" or "float32" => PlyType.Float32,
        "double" or "float64" => PlyType.Float64,
        _ => throw new ImportException(L.F("Unbekannter PLY-Datentyp „{0}“.", t)),
    };

    /// <summary>
    /// Byte width of a binary value; Int32, UInt32 and Float32 share the 4-byte default arm.
    /// </summary>
    private static int Size(PlyType t) => t switch
    {
        PlyType.Int8 or PlyType.UInt8 => 1,
        PlyType.Int16 or PlyType.UInt16 => 2,
        PlyType.Float64 => 8,
        _ => 4,
    };

    /// <summary>
    /// Fills values with one double per property for one record. An ASCII record is one
    /// whitespace-split line, and a binary record is decoded value by value. List contents are
    /// skipped in both cases and leave 0.
    /// </summary>
    private static void ReadRecord(BinaryInput input, PlyFormat format, List<Property> props, double[] values)
    {
        if (format == PlyFormat.Ascii)
        {
            var bytes = input.ReadAsciiLine();
            for (int p = 0; p < props.Count; p++)
            {
                if (!Tokens.NextWs(ref bytes, out var token))
                    throw new ImportException(L.T("PLY-Zeile hat zu wenige Werte."));
                if (props[p].IsList)
                {
                    int n = (int)Tokens.ParseDouble(token, "PLY");
                    for (int i = 0; i < n; i++) Tokens.NextWs(ref bytes, out _);
                    values[p] = 0;
                }
                else values[p] = Tokens.ParseDouble(token, "PLY");
            }
            return;
        }
        for (int p = 0; p < props.Count; p++)
        {
            var prop = props[p];
            if (prop.IsList)
            {
                int n = (int)ReadValue(input, format, prop.CountType);
                for (int i = 0; i < n; i++) ReadValue(input, format, prop.Type);
                values[p] = 0;
            }
            else values[p] = ReadValue(input, format, prop.Type);
        }
    }

    private sealed record Property(string Name, PlyType Type, bool IsList, PlyType CountType);
    private sealed class Element(string name, long count)
    {
        public string Name { get; } = name;
        public long Count { get; } = count;
        public List<Property> Properties { get; } = [];
    }

    // Block-buffered reader for element skipping and ASCII: a file read in small
    // chunks can turn into millions of system calls and dominate the import.
    private sealed class BinaryInput(Stream stream) : IDisposable
    {
        /// <summary>
        /// Bytes not yet consumed: what is left in the stream plus what is buffered but not yet
        /// taken.
        /// </summary>
        public long Remaining => stream.Length - stream.Position + (_end - _pos);
        private byte[] _buffer = new byte[1 << 20];
        private int _pos, _end;
        /// <summary>
        /// Unconsumed rest of the line that NextAsciiValue is reading, held in its own array.
        /// </summary>
        private ReadOnlyMemory<byte> _asciiLine;

        /// <summary>
        /// Makes at least count unread bytes contiguous from _pos. It moves unread bytes to the
        /// front, grows the buffer when count exceeds it, and reads until enough bytes arrive.
        /// False means the end of file came first; any partial bytes are kept.
        /// </summary>
        private bool Ensure(int count)
        {
            if (_end - _pos >= count) return true;
            int kept = _end - _pos;
            if (count > _buffer.Length) Array.Resize(ref _buffer, Math.Max(count, _buffer.Length * 2));
            Buffer.BlockCopy(_buffer, _pos, _buffer, 0, kept);
            _pos = 0;
            _end = kept;
            while (_end < count)
            {
                int read = stream.Read(_buffer, _end, _buffer.Length - _end);
                if (read == 0) return false;
                _end += read;
            }
            return true;
        }

        /// Reads exactly <paramref name="target"/>.Length bytes, going straight
        /// from the stream when the buffer is empty instead of through a copy.
        public void ReadExactly(Span<byte> target)
        {
            // Buffered bytes are used first so nothing read ahead by Ensure is lost; after that
            // the buffer is empty, and the rest comes straight from the stream.
            int fromBuffer = Math.Min(target.Length, _end - _pos);
            _buffer.AsSpan(_pos, fromBuffer).CopyTo(target);
            _pos += fromBuffer;
            var rest = target[fromBuffer..];
            while (rest.Length > 0)
            {
                int read = stream.Read(rest);
                if (read == 0) throw new ImportException(L.T("Die PLY-Datei ist kürzer als im Kopf angegeben."));
                rest = rest[read..];
            }
        }

        /// <summary>
        /// The span points into the internal buffer and is valid only until the next read, since
        /// Ensure moves the buffer contents and may reallocate the buffer.
        /// </summary>
        public ReadOnlySpan<byte> Take(int count)
        {
            if (!Ensure(count)) throw new ImportException(L.T("Die PLY-Datei ist kürzer als im Kopf angegeben."));
            var span = _buffer.AsSpan(_pos, count);
            _pos += count;
            return span;
        }

        public string? ReadLine()
        {
            var line = ReadAsciiLineCore(false);
            // Trimming also removes a carriage return before the line feed; null means end of
            // file.
            return line is { } l ? Encoding.ASCII.GetString(l.Span).Trim() : null;
        }

        public ReadOnlySpan<byte> ReadAsciiLine() => ReadAsciiLineCore(true)!.Value.Span;

        /// <summary>
        /// Scans the buffered bytes for a line feed. If there is none, it asks Ensure for one byte
        /// more than is buffered, which compacts and refills. At end of file a non-empty remainder
        /// is returned as the last line, and an empty one gives null or throws.
        /// </summary>
        private ReadOnlyMemory<byte>? ReadAsciiLineCore(bool throwAtEnd)
        {
            while (true)
            {
                int at = _buffer.AsSpan(_pos, _end - _pos).IndexOf((byte)'\n');
                if (at >= 0)
                {
                    var result = new ReadOnlyMemory<byte>(_buffer, _pos, at);
                    _pos += at + 1;
                    return result;
                }
                int kept = _end - _pos;
                if (!Ensure(kept + 1))
                {
                    if (kept == 0)
                    {
                        if (throwAtEnd)
                            throw new ImportException(L.T("Die PLY-Datei ist kürzer als im Kopf angegeben."));
                        return null;
                    }
                    var result = new ReadOnlyMemory<byte>(_buffer, _pos, kept);
                    _pos = _end;
                    return result;
                }
                // A line that fills the whole buffer from its start gets a doubled buffer, so the
                // next refill has room.
                if (_end == _buffer.Length && _pos == 0) Array.Resize(ref _buffer, _buffer.Length * 2);
            }
        }

        /// <summary>
        /// Returns the next whitespace-separated number, crossing line ends as needed, so ASCII
        /// face lists can be read value by value. Each new line is copied because later reads can
        /// move the shared buffer while its tokens remain.
        /// </summary>
        public double NextAsciiValue()
        {
            while (true)
            {
                var line = _asciiLine.Span;
                var cursor = line;
                if (Tokens.NextWs(ref cursor, out var token))
                {
                    // Advances past the consumed token by the number of bytes NextWs removed from
                    // the cursor.
                    _asciiLine = _asciiLine.Slice(line.Length - cursor.Length);
                    return Tokens.ParseDouble(token, "PLY");
                }
                _asciiLine = ReadAsciiLineCore(true)!.Value.ToArray();
            }
        }

        public void Dispose() => stream.Dispose();
    }

    /// <summary>
    /// ASCII values come from the token stream whatever their type; binary values take exactly
    /// Size(type) bytes.
    /// </summary>
    private static double ReadValue(BinaryInput input, PlyFormat format, PlyType type)
    {
        if (format == PlyFormat.Ascii) return input.NextAsciiValue();
        return Decode(input.Take(Size(type)), type, format == PlyFormat.BinaryLittle);
    }

    /// <summary>
    /// Every PLY type widens to double without loss; le selects little-endian reads, and otherwise
    /// big-endian reads are used.
    /// </summary>
    private static double Decode(ReadOnlySpan<byte> s, PlyType type, bool le) => type switch
    {
        PlyType.Int8 => unchecked((sbyte)s[0]),
        PlyType.UInt8 => s[0],
        PlyType.Int16 => le ? BinaryPrimitives.ReadInt16LittleEndian(s) : BinaryPrimitives.ReadInt16BigEndian(s),
        PlyType.UInt16 => le ? BinaryPrimitives.ReadUInt16LittleEndian(s) : BinaryPrimitives.ReadUInt16BigEndian(s),
        PlyType.Int32 => le ? BinaryPrimitives.ReadInt32LittleEndian(s) : BinaryPrimitives.ReadInt32BigEndian(s),
        PlyType.UInt32 => le ? BinaryPrimitives.ReadUInt32LittleEndian(s) : BinaryPrimitives.ReadUInt32BigEndian(s),
        PlyType.Float32 => le ? BinaryPrimitives.ReadSingleLittleEndian(s) : BinaryPrimitives.ReadSingleBigEndian(s),
        _ => le ? BinaryPrimitives.ReadDoubleLittleEndian(s) : BinaryPrimitives.ReadDoubleBigEndian(s),
    };

    /// <summary>
    /// A binary element without properties occupies no bytes, while an ASCII element still has one
    /// line per record.
    /// </summary>
    private static bool HasData(PlyFormat format, Element element) =>
        format == PlyFormat.Ascii || element.Properties.Count > 0;

    /// <summary>
    /// Throws when the declared records cannot fit in remaining, counting each record at its
    /// smallest size. In binary that is the fixed values plus the list counts of empty lists; for
    /// 100 bytes and a 13-byte vertex record, at most 7 vertices pass.
    /// </summary>
    private static void CheckCounts(PlyFormat format, List<Element> elements, long remaining)
    {
        // The extra byte lets the last ASCII record end without a line feed.
        long remainingBytes = remaining + 1;
        foreach (var element in elements)
        {
            // An ASCII record is at least a digit and a line feed.
            long minimum = 2;
            if (format != PlyFormat.Ascii)
            {
                minimum = 0;
                foreach (var property in element.Properties)
                    minimum += Size(property.IsList ? property.CountType : property.Type);
            }
            if (minimum == 0) continue;
            // Comparing against a division keeps Count * minimum from overflowing for huge
            // declared counts.
            if (element.Count > remainingBytes / minimum)
                throw new ImportException(ViewIt3D.Core.Localization.L.T("Die PLY-Datei ist kürzer als im Kopf angegeben."));
            remainingBytes -= element.Count * minimum;
        }
    }

    // The vertex data of a binary file is one fixed-length record per vertex,
    // read as large blocks and decoded by several threads in parallel.
    private static Vec3d ReadVerticesBinary(BinaryInput input, PlyFormat format, List<Property> props,
        int vertexCount, (int x, int y, int z) position, (int x, int y, int z) normal,
        (int r, int g, int b) color, int intensity, double colorScale,
        float[] positions, float[]? normals, uint[]? colors, float[]? intensityRaw,
        IImportSink sink, Func<long, double> progressAt)
    {
        // layout holds each property's byte offset within the record: x, y and z as float plus red
        // as uchar give offsets 0, 4, 8 and 12 and a 13-byte record.
        var layout = new int[props.Count];
        int recordSize = 0;
        for (int i = 0; i < props.Count; i++) { layout[i] = recordSize; recordSize += Size(props[i].Type); }
        var types = props.Select(p => p.Type).ToArray();
        bool le = format == PlyFormat.BinaryLittle;
        const int BlockVertices = 1 << 20;
        // A single buffer of up to 1 << 20 records is reused for every block; it is smaller when
        // the file has fewer vertices.
        var block = new byte[Math.Min((long)BlockVertices * recordSize, (long)vertexCount * recordSize)];
        double Coord(ReadOnlySpan<byte> record, int index) =>
            Decode(record.Slice(layout[index], Size(types[index])), types[index], le);
        var origin = default(Vec3d);
        for (int first = 0; first < vertexCount; first += BlockVertices)
        {
            sink.Cancellation.ThrowIfCancellationRequested();
            int count = Math.Min(BlockVertices, vertexCount - first);
            input.ReadExactly(block.AsSpan(0, count * recordSize));
            // The origin is chosen from the first record and sent to the sink before any position
            // is decoded, and it is returned to Import.
            if (first == 0)
            {
                var span = block.AsSpan(0, recordSize);
                origin = MeshTools.ChooseOrigin(
                    new Vec3d(Coord(span, position.x), Coord(span, position.y), Coord(span, position.z)));
                sink.SetOrigin(origin);
            }

            var o = origin;
            // Gives about one part per 16384 vertices, at least one and at most one per processor;
            // a full block of 1048576 vertices asks for 64, which is then clamped to the core
            // count.
            int parts = Math.Clamp(count / 16384, 1, Environment.ProcessorCount);
            Parallel.For(0, parts,
                new ParallelOptions { CancellationToken = sink.Cancellation }, part =>
                {
                    // 64-bit arithmetic splits the block evenly: 10 vertices in 3 parts give 0–3,
                    // 3–6 and 6–10. Each part writes only its own vertex slots, so the output
                    // arrays need no locking.
                    int begin = (int)((long)count * part / parts), end = (int)((long)count * (part + 1) / parts);
                    for (int i = begin; i < end; i++)
                    {
                        var record = block.AsSpan(i * recordSize, recordSize);
                        int v = first + i;
                        positions[v * 3] = (float)(Coord(record, position.x) - o.X);
                        positions[v * 3 + 1] = (float)(Coord(record, position.y) - o.Y);
                        positions[v * 3 + 2] = (float)(Coord(record, position.z) - o.Z);
                        if (normals != null)
                        {
                            normals[v * 3] = (float)Coord(record, normal.x);
                            normals[v * 3 + 1] = (float)Coord(record, normal.y);
                            normals[v * 3 + 2] = (float)Coord(record, normal.z);
                        }
                        if (colors != null)
                            colors[v] = Rgba.Pack(
                                Rgba.FromUnit(Coord(record, color.r) * colorScale),
                                Rgba.FromUnit(Coord(record, color.g) * colorScale),
                                Rgba.FromUnit(Coord(record, color.b) * colorScale), 255);
                        if (intensityRaw != null) intensityRaw[v] = (float)Coord(record, intensity);
                    }
                });
            // progressAt maps the number of vertices done into the 0 to 0.9 share of progress.
            sink.ReportProgress(progressAt(first + count));
        }
        return origin;
    }

    /// <summary>
    /// Consumes an element's records without keeping any values. ASCII records are dropped one line
    /// at a time. In binary, list items are passed over in chunks of at most 65536 bytes, since
    /// Take must hold them contiguously in the buffer.
    /// </summary>
    private static void SkipElement(BinaryInput input, PlyFormat format, Element element, CancellationToken cancel)
    {
        if (!HasData(format, element)) return;
        for (long e = 0; e < element.Count; e++)
        {
            if ((e & 0xffff) == 0) cancel.ThrowIfCancellationRequested();
            if (format == PlyFormat.Ascii) { input.ReadAsciiLine(); continue; }
            foreach (var prop in element.Properties)
            {
                if (prop.IsList)
                {
                    // Only the list count is decoded; the items then take the count times the item
                    // size in bytes.
                    long bytes = (long)ReadValue(input, format, prop.CountType) * Size(prop.Type);
                    while (bytes > 0) { int n = (int)Math.Min(bytes, 65536); input.Take(n); bytes -= n; }
                }
                else input.Take(Size(prop.Type));
            }
        }
    }

    private enum PlyFormat { Ascii, BinaryLittle, BinaryBig }
    private enum PlyType { Int8, UInt8, Int16, UInt16, Int32, UInt32, Float32, Float64 }
}
