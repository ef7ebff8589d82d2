/*
 * Imports E57 point clouds. The paged file is opened and its XML description parsed into one Scan
 * record per data3D child, then each selected scan's binary section is decoded in parallel, with a
 * separate PagedFile per scan. PagedFile maps logical offsets onto pages and skips each page's
 * last four bytes. FieldDecoder carries each field's bit stream across data packets, and ReadScan
 * turns the decoded values into posed, origin-relative float positions with optional intensity and
 * color. The sink's origin must be set before any scan is read, because every position is stored
 * relative to it.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Import;

/// <summary>
/// E57-Punktwolken – das verbreitete Austauschformat professioneller 3D-Laserscanner. Eine Datei enthält
/// beliebig viele Einzelscans, jeder mit eigener Pose. Ohne Positionierung würden alle Scans am selben Ort
/// landen, und die Datei wäre unbrauchbar.
///
/// E57 ist ein paginierter Binärcontainer: die XML-Beschreibung und die Punktdaten werden in Seiten aufgeteilt,
/// deren letzte 4 Bytes die (ungenutzte) CRC sind. Die Punkte bestehen aus bitgepackten Feldern – Gleitkomma und
/// ganze Zahlen beliebig vieler Bits, ohne Byteausrichtung –, jedes Feld in einem eigenen Datenstrom, der über
/// die Datenpakete hinweg fortgesetzt wird.
///
/// Die Punkte werden in Blöcken von höchstens 4194304 Punkten an die Ablage weitergereicht: speicherbegrenzt,
/// egal wie groß die Datei ist.
/// </summary>
public sealed class E57Importer : IImporter
{
    public string Description => Localization.L.T("E57-Punktwolke");
    public IReadOnlyList<string> Extensions { get; } = new[] { ".e57" };

    /// <summary>
    /// Parses every data3D child before the selection is applied. A malformed scan therefore fails
    /// the import even when a different scan is selected.
    /// </summary>
    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        using var file = new PagedFile(path);
        var xml = file.ReadXml();
        var root = xml.Root!;
        var data3D = root.Elements().FirstOrDefault(e => e.Name.LocalName == "data3D")?.Elements().ToList()
                     ?? new();
        if (data3D.Count == 0) throw new ImportException(Localization.L.T("Die E57-Datei enthält keine Punktwolken (data3D ist leer)."));

        var scans = data3D.Select(ParseScan).ToList();
        // SubItem is a zero-based scan index, while the error message shows it one-based. For
        // example, SubItem 3 in a file with 3 scans reports scan 4.
        if (options.SubItem is { } sel)
        {
            if (sel < 0 || sel >= scans.Count)
                throw new ImportException(Localization.L.F("E57: Scan {0} gibt es nicht.", sel + 1));
            scans = new() { scans[sel] };
        }
        // The total is summed over the selected scans only. It drives both the thinning step and
        // the progress fraction, so progress reaches 1.0 only when every record of every selected
        // scan has been decoded.
        var total = scans.Sum(s => s.RecordCount);
        if (total == 0) throw new ImportException(Localization.L.T("Die E57-Datei enthält keine Punkte."));

        // Ursprung bestimmt der erste *verwendete* Scan – nicht der Scan 0 der Datei, der bei Auswahl der einzige
        // importierte sein kann: dadurch werden dessen Koordinaten klein, und die Genauigkeit gewinnt.
        var first = scans[0];
        // Prefers the posed bounds center and falls back to the scan's translation when the XML
        // has no cartesianBounds.
        sink.SetOrigin(MeshTools.ChooseOrigin(first.BoundsCenter ?? first.Translation));
        var origin = sink.Origin;
        // Rounds the thinning step up to a whole stride. For example, a step of 2.3 keeps every
        // 3rd record.
        var keepEvery = (int)Math.Ceiling(PointCloudTools.Step(total, options));
        long done = 0;

        // Die Scans parallel lesen, jeder mit eigenem Dateizugriff; der Fortschritt zählt über alle Scans.
        Parallel.ForEach(scans, new() { CancellationToken = sink.Cancellation }, scan =>
        {
            // Each scan opens its own PagedFile because ReadLogical moves the stream position. A
            // shared stream read from several threads would mix up their reads.
            using var own = new PagedFile(path);
            // Progress uses a counter shared by all scans and advanced with Interlocked.Add. The
            // reported fraction counts all decoded records, including ones dropped by thinning or
            // the invalid flag.
            ReadScan(own, scan, origin, keepEvery, sink, n => { var d = Interlocked.Add(ref done, n); sink.ReportProgress((double)d / total); });
        });

        ImportInfo info = new()
        {
            Format = data3D.Count == 1
                ? Localization.L.T("E57, 1 Scan")
                : Localization.L.F("E57, {0} Scans", data3D.Count),
        };
        if (scans.Any(s => s.Spherical)) info.Notes.Add(Localization.L.T("Sphärische Koordinaten umgerechnet."));
        if (keepEvery > 1) info.Notes.Add(PointCloudTools.ThinningNote(total, keepEvery));
        return info;
    }

    /// <summary>Die Scans einer Datei in der Reihenfolge, mit der sie ausgewählt wird (zur Auswahlliste).</summary>
    public static IReadOnlyList<(string Name, long Points)> ListScans(string path)
    {
        using var file = new PagedFile(path);
        // Lists the scans in file order, so position i matches the SubItem index that Import
        // expects. Unnamed or blank-named scans are shown as "Scan i+1".
        return (file.ReadXml().Root!.Elements().FirstOrDefault(e => e.Name.LocalName == "data3D")?.Elements().ToList()
                ?? new List<XElement>())
            .Select((s, i) => { var scan = ParseScan(s); return (string.IsNullOrWhiteSpace(scan.Name) ? Localization.L.F("Scan {0}", i + 1) : scan.Name.Trim(), scan.RecordCount); })
            .ToList();
    }

    // ---- Beschreibung ------------------------------------------------------------------------

    internal enum FieldKind { Float32, Float64, Integer, ScaledInteger }
    /// <summary>
    /// One prototype entry. Min and Max bound the raw integer, and ScaledInteger values decode as
    /// raw * Scale + Offset.
    /// </summary>
    internal sealed record Field(string Name, FieldKind Kind, long Min, long Max, double Scale, double Offset)
    {
        /// <summary>Breite im Datenstrom in Bit. Die E57-Grammatik kennt konstante Felder: Breite 0, der Wert
        ///  steckt in den Grenzen.</summary>
        public int Bits => Kind switch
        {
            FieldKind.Float32 => 32,
            FieldKind.Float64 => 64,
            _ => Max <= Min ? 0 : 64 - System.Numerics.BitOperations.LeadingZeroCount((ulong)(Max - Min)),
        };
    }

    /// <summary>
    /// Spherical is true only when the prototype has no cartesianX. Intensity and color limits are
    /// already resolved here, including their fallbacks.
    /// </summary>
    internal sealed record Scan(string Name, long FileOffset, long RecordCount, List<Field> Fields,
        bool Spherical, Quaternion Rotation, Vec3d Translation, Vec3d? BoundsCenter,
        double IntensityMin, double IntensityMax, double ColorMin, double ColorMax);

    /// <summary>
    /// Returns the fallback for a missing element or one whose text does not parse with the
    /// invariant culture, so "1,5" falls back rather than reading as 1.5.
    /// </summary>
    private static double Num(XElement? e, double fallback) =>
        e is not null && double.TryParse(e.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d : fallback;
    /// <summary>
    /// Null-propagating, so lookups can be chained through optional elements such as pose and
    /// rotation without checks.
    /// </summary>
    private static XElement? Child(XElement? e, string name) =>
        e?.Elements().FirstOrDefault(c => c.Name.LocalName == name);
    private static string? Attr(XElement e, string name) => e.Attribute(name)?.Value;
    private static long LongAttr(XElement e, string name, long fallback) =>
        long.TryParse(Attr(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : fallback;
    private static double DoubleAttr(XElement e, string name, double fallback) =>
        double.TryParse(Attr(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;

    internal static Scan ParseScan(XElement scan)
    {
        var pts = Child(scan, "points") ?? throw new ImportException(Localization.L.T("E57: Scan ohne Punkte."));
        var type = Attr(pts, "type");
        if (type != "CompressedVector") throw new ImportException(Localization.L.T("E57: unerwarteter Punkttyp."));
        // A missing fileOffset becomes −1 and a missing recordCount becomes 0. A scan with 0
        // records is skipped by ReadScan before the offset is used.
        var offset = LongAttr(pts, "fileOffset", -1);
        var count = LongAttr(pts, "recordCount", 0);

        var fields = new List<Field>();
        var prototype = Child(pts, "prototype") ?? throw new ImportException(Localization.L.T("E57: Punktbeschreibung (prototype) fehlt."));
        foreach (var f in prototype.Elements())
        {
            // Float defaults to double precision unless precision is exactly "single". Any other
            // type, including a missing one, aborts the import.
            var kind = Attr(f, "type") switch
            {
                "Float" => Attr(f, "precision") == "single" ? FieldKind.Float32 : FieldKind.Float64,
                "Integer" => FieldKind.Integer,
                "ScaledInteger" => FieldKind.ScaledInteger,
                var other => throw new ImportException(Localization.L.F("E57: Feldtyp {0} wird nicht unterstützt.", other)),
            };
            // Fields keep prototype order. ReadScan relies on this, because the packet's stream i
            // belongs to field i.
            fields.Add(new(f.Name.LocalName, kind,
                LongAttr(f, "minimum", long.MinValue), LongAttr(f, "maximum", long.MaxValue),
                DoubleAttr(f, "scale", 1), DoubleAttr(f, "offset", 0)));
        }
        // Entweder kartesisch *oder* sphärisch. Sind beide vorhanden, wird kartesisch gelesen.
        // Ohne beides fehlt die Lage der Punkte.
        var cartesian = fields.Any(f => f.Name == "cartesianX");
        var spherical = fields.Any(f => f.Name == "sphericalRange");
        if (!cartesian && !spherical) throw new ImportException(Localization.L.T("E57: Scan ohne Koordinaten."));

        // Pose: Rotation als Quaternion, dazu eine Translation. Fehlt sie, wird der Scan hingelegt, wie er kommt.
        var pose = Child(scan, "pose");
        var rot = Child(pose, "rotation");
        var tr = Child(pose, "translation");
        // Missing quaternion components default to x, y, z = 0 and w = 1, so a rotation element
        // with no children yields identity. Normalizing makes the matrix built in ReadScan a pure
        // rotation.
        var rotation = rot is null ? Quaternion.Identity
            : Quaternion.Normalize(new((float)Num(Child(rot, "x"), 0), (float)Num(Child(rot, "y"), 0), (float)Num(Child(rot, "z"), 0), (float)Num(Child(rot, "w"), 1)));
        // With no pose or translation, Child returns null and every component falls back to 0.
        var translation = new Vec3d(Num(Child(tr, "x"), 0), Num(Child(tr, "y"), 0), Num(Child(tr, "z"), 0));

        // Mittelpunkt der Begrenzung – falls vorhanden – dient der Wahl des Ursprungs (s. MeshTools).
        Vec3d? boundsCenter = null;
        var bounds = Child(scan, "cartesianBounds");
        if (bounds is not null)
        {
            // Bounds are given in the scan's own frame. The center is rotated and translated so it
            // lands in the same frame as the posed points. The rotation is done in float
            // precision.
            var lo = new Vec3d(Num(Child(bounds, "xMinimum"), 0), Num(Child(bounds, "yMinimum"), 0), Num(Child(bounds, "zMinimum"), 0));
            var hi = new Vec3d(Num(Child(bounds, "xMaximum"), 0), Num(Child(bounds, "yMaximum"), 0), Num(Child(bounds, "zMaximum"), 0));
            var c = (lo + hi) * 0.5;
            var rc = Vector3.Transform(new Vector3((float)c.X, (float)c.Y, (float)c.Z), rotation);
            boundsCenter = new Vec3d(rc.X, rc.Y, rc.Z) + translation;
        }
        var intensity = fields.FirstOrDefault(f => f.Name == "intensity");
        var limits = Child(scan, "intensityLimits");
        // Uses the XML intensity limits when present, otherwise the field's own range, otherwise 0
        // to 1.
        var iMin = Num(Child(limits, "intensityMinimum"), intensity is null ? 0 : FieldMin(intensity));
        var iMax = Num(Child(limits, "intensityMaximum"), intensity is null ? 1 : FieldMax(intensity));
        var color = fields.FirstOrDefault(f => f.Name == "colorRed");
        var cl = Child(scan, "colorLimits");
        // Only the red limits are read. ReadScan scales green and blue with the same range.
        // Without limits or a colorRed field, the range is 0 to 255.
        var cMin = Num(Child(cl, "colorRedMinimum"), color is null ? 0 : FieldMin(color));
        var cMax = Num(Child(cl, "colorRedMaximum"), color is null ? 255 : FieldMax(color));

        return new Scan(Child(scan, "name")?.Value ?? "", offset, count, fields, !cartesian, rotation, translation,
            boundsCenter, iMin, iMax, cMin, cMax);
    }
    /// <summary>
    /// Converts a field's raw bounds into value space. For example, ScaledInteger with Min −1000,
    /// Scale 0.001 and Offset 0 gives −1. Float fields fall back to 0 and 1.
    /// </summary>
    private static double FieldMin(Field f) => f.Kind == FieldKind.Integer ? f.Min : f.Kind == FieldKind.ScaledInteger ? f.Min * f.Scale + f.Offset : 0;
    private static double FieldMax(Field f) => f.Kind == FieldKind.Integer ? f.Max : f.Kind == FieldKind.ScaledInteger ? f.Max * f.Scale + f.Offset : 1;

    // ---- Punktdaten --------------------------------------------------------------------------

    private static void ReadScan(PagedFile file, Scan scan, Vec3d origin, int keepEvery,
                                 IImportSink sink, Action<long> progress)
    {
        if (scan.RecordCount == 0) return;
        // Abschnittskopf: Typ 1, dann Länge des Abschnitts und physischer Offset der Datenpakete.
        Span<byte> head = stackalloc byte[32];
        // The XML gives a physical offset, and all reads go through logical offsets. The 32-byte
        // section header is read first to find the packets.
        file.ReadLogical(PagedFile.ToLogical(scan.FileOffset, file.PageSize), head);
        if (head[0] != 1) throw new ImportException(Localization.L.T("E57: ungültiger Abschnitt für Punktdaten."));
        var sectionLength = BinaryPrimitives.ReadInt64LittleEndian(head.Slice(8));
        var dataPhysical = BinaryPrimitives.ReadInt64LittleEndian(head.Slice(16));
        var dataLogical = PagedFile.ToLogical(dataPhysical, file.PageSize);
        // Packets are read until the scan's records are complete or this logical end of the
        // section is reached, whichever comes first.
        var blockEnd = PagedFile.ToLogical(scan.FileOffset, file.PageSize) + sectionLength;

        // Jedes Feld bekommt seinen eigenen Bitdecoder: die Datenpakete teilen die Ströme an beliebigen Stellen,
        // der Decoder setzt sie über die Pakete hinweg fort.
        var fieldData = scan.Fields.Select(f => new FieldDecoder(f)).ToArray();
        // Returns −1 for absent fields, which marks optional fields such as intensity, color and
        // the invalid flag as off.
        int Idx(string name) => scan.Fields.FindIndex(f => f.Name == name);

        // Koordinaten tragen entweder das kartesische oder das sphärische Schema.
        var idxX = Idx(scan.Spherical ? "sphericalRange" : "cartesianX");
        var idxY = Idx(scan.Spherical ? "sphericalAzimuth" : "cartesianY");
        var idxZ = Idx(scan.Spherical ? "sphericalElevation" : "cartesianZ");
        var idxInvalid = Idx(scan.Spherical ? "sphericalInvalidState" : "cartesianInvalidState");
        var idxI = Idx("intensity");
        var idxR = Idx("colorRed"); var idxG = Idx("colorGreen"); var idxB = Idx("colorBlue");
        var hasColor = idxR >= 0 && idxG >= 0 && idxB >= 0;

        // Umrechnung in Szenenkoordinaten: Pose anwenden, dann Ursprung abziehen.
        var rot = scan.Rotation;
        double qw = rot.W, qx = rot.X, qy = rot.Y, qz = rot.Z;
        // Rotationsmatrix (Hamilton), nur die neun Einträge, die wir brauchen.
        double m00 = 1 - 2 * (qy * qy + qz * qz), m01 = 2 * (qx * qy - qz * qw), m02 = 2 * (qx * qz + qy * qw);
        double m10 = 2 * (qx * qy + qz * qw), m11 = 1 - 2 * (qx * qx + qz * qz), m12 = 2 * (qy * qz - qx * qw);
        double m20 = 2 * (qx * qz - qy * qw), m21 = 2 * (qy * qz + qx * qw), m22 = 1 - 2 * (qx * qx + qy * qy);
        // The origin is folded into the translation once per scan. Each point then ends up as R·p
        // + translation − origin, which keeps its float coordinates small.
        var tr = scan.Translation - origin;
        // Maps the intensity range onto 0 to 65535. For a range of 0 to 1, a value of 0.5 becomes
        // 32767.5, which is stored as 32767. The 1e-12 floor prevents division by zero when
        // minimum and maximum are equal.
        var iScale = 65535.0 / Math.Max(1e-12, scan.IntensityMax - scan.IntensityMin);
        var cScale = 255.0 / Math.Max(1e-12, scan.ColorMax - scan.ColorMin);

        // Sizes the position buffer for up to one chunk of 4194304 points, or fewer when the scan
        // is smaller.
        var pos = new GrowBuffer<float>(Math.Min(4194304, (int)Math.Min(536870911, scan.RecordCount)) * 3);
        var col = hasColor ? new GrowBuffer<uint>(1024) : null;
        var inten = idxI >= 0 ? new GrowBuffer<ushort>(1024) : null;
        void Flush()
        {
            if (pos.Count == 0) return;
            sink.AddPoints(new()
            {
                Positions = pos.Detach(),
                Colors = col?.Detach(),
                Intensity = inten?.Detach(),
            });
        }

        long done = 0;
        long offset = dataLogical;
        // 65536 bytes fits the largest possible packet, since its length is a UInt16 value plus
        // one.
        byte[] data = new byte[65536];
        var values = new double[fieldData.Length];
        while (done < scan.RecordCount && offset < blockEnd)
        {
            sink.Cancellation.ThrowIfCancellationRequested();
            // Paketkopf: Typ, dann Paketlänge − 1.
            file.ReadLogical(offset, data.AsSpan(0, 6));
            var blockType = data[0];
            var packetLength = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)) + 1;

            if (blockType is 1)                     // Datenpaket; alle anderen werden übersprungen
            {
                file.ReadLogical(offset, data.AsSpan(0, packetLength));
                // The packet layout is type at byte 0, length − 1 at bytes 2–3, stream count at
                // bytes 4–5, then one 2-byte length per stream, followed by the streams back to
                // back.
                var stripCount = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4));
                if (stripCount != fieldData.Length) throw new ImportException(Localization.L.T("E57: Anzahl Datenströme passt nicht zur Beschreibung."));
                if (packetLength < 6 + 2 * stripCount) throw new ImportException(Localization.L.T("E57: Datenpaket ist beschädigt."));

                var cursor = 6 + 2 * stripCount;
                for (int i = 0; i < stripCount; i++)
                {
                    var length = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6 + 2 * i));
                    // Each stream length is checked against the bytes left in the packet, so a bad
                    // length cannot read past the packet.
                    if (length > packetLength - cursor) throw new ImportException(Localization.L.T("E57: Datenpaket ist beschädigt."));
                    fieldData[i].Append(data.AsSpan(cursor, length));
                    cursor += length;
                }
                offset += packetLength;
                var n = scan.RecordCount - done;
                // Streams may end mid-value at a packet boundary. Only records that every stream
                // can supply completely are decoded now, and the rest wait for the next packet.
                // Constant fields report long.MaxValue, so they never limit the count.
                foreach (var field in fieldData)             // nur so viele Punkte, wie alle Ströme vollständig liefern
                    n = Math.Min(n, field.Available);

                var before = done;
                for (long i = 0; i < n; i++, done++)
                {
                    for (int f = 0; f < fieldData.Length; f++)
                        values[f] = fieldData[f].Next();
                    // Thinning strides over the scan's record index, so with keepEvery 3 only
                    // records 0, 3, 6 and so on can be kept. The invalid flag is checked only for
                    // those.
                    if (keepEvery > 1 && done % keepEvery != 0) continue;
                    if (idxInvalid >= 0 && values[idxInvalid] != 0) continue;

                    double x, y, z;
                    if (scan.Spherical)
                    {
                        // Converts range, azimuth and elevation to Cartesian coordinates. For
                        // example, range 2, azimuth 0 and elevation 0 gives (2, 0, 0).
                        double range = values[idxX], azimuth = values[idxY], elevation = values[idxZ];
                        var cosEl = Math.Cos(elevation);
                        x = range * cosEl * Math.Cos(azimuth);
                        y = range * cosEl * Math.Sin(azimuth);
                        z = range * Math.Sin(elevation);
                    }
                    else
                    {
                        x = values[idxX]; y = values[idxY]; z = values[idxZ];
                    }
                    pos.Add((float)(m00 * x + m01 * y + m02 * z + tr.X),
                            (float)(m10 * x + m11 * y + m12 * z + tr.Y),
                            (float)(m20 * x + m21 * y + m22 * z + tr.Z));
                    // Values outside the limits are clamped rather than wrapped when cast to the
                    // output type.
                    inten?.Add((ushort)Math.Clamp((values[idxI] - scan.IntensityMin) * iScale, 0.0, 65535.0));
                    col?.Add(Rgba.Pack(
                        (byte)Math.Clamp((values[idxR] - scan.ColorMin) * cScale, 0.0, 255.0),
                        (byte)Math.Clamp((values[idxG] - scan.ColorMin) * cScale, 0.0, 255.0),
                        (byte)Math.Clamp((values[idxB] - scan.ColorMin) * cScale, 0.0, 255.0),
                        255));
                    // Hands off a full chunk as soon as it reaches 4194304 points, so memory stays
                    // bounded regardless of the scan's size.
                    if (pos.Count / 3 >= 4194304) Flush();
                }
                progress(done - before);
            }
            else offset += packetLength;
        }
        // Sends the remaining partial chunk. Flush does nothing if no point was kept since the
        // last handoff.
        Flush();
    }

    /// <summary>Liest die Werte eines Feldes aus seinem Datenstrom – bitweise, ohne Byteausrichtung.</summary>
    private sealed class FieldDecoder
    {
        private readonly Field _field;
        private readonly int _bits;
        /// <summary>
        /// Holds the stream's unread bytes. _bitPos is a bit offset into the first _length bytes.
        /// </summary>
        private byte[] _buffer;
        private int _length;
        private long _bitPos;

        public FieldDecoder(Field field)
        {
            _field = field;
            _bits = _field.Bits;
            _buffer = new byte[4096];
        }

        /// <summary>Anzahl vollständig vorliegender Werte; konstante Felder liefern beliebig viele.</summary>
        public long Available => _bits != 0 ? (_length * 8L - _bitPos) / _bits : long.MaxValue;

        public void Append(ReadOnlySpan<byte> data)
        {
            // Verbrauchte Bytes verwerfen, damit der Puffer nicht unbegrenzt wächst.
            var consumed = (int)(_bitPos >> 3);
            if (consumed > 0)
            {
                Buffer.BlockCopy(_buffer, consumed, _buffer, 0, _length - consumed);
                _length -= consumed;
                _bitPos -= consumed * 8L;
            }
            if (_length + data.Length > _buffer.Length)
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + data.Length));
            data.CopyTo(_buffer.AsSpan(_length));
            _length += data.Length;
        }

        public double Next()
        {
            switch (_field.Kind)
            {
                case FieldKind.Float32:
                {
                    // Reads at the current byte offset. The bit offset is advanced by the value's
                    // full width.
                    var v = BinaryPrimitives.ReadSingleLittleEndian(_buffer.AsSpan((int)(_bitPos >> 3)));
                    _bitPos += 32;
                    return v;
                }
                case FieldKind.Float64:
                {
                    var v = BinaryPrimitives.ReadDoubleLittleEndian(_buffer.AsSpan((int)(_bitPos >> 3)));
                    _bitPos += 64;
                    return v;
                }
                default:
                {
                    // Integers are stored as unsigned offsets above Min. A 0-bit constant field
                    // always yields Min, scaled if it is a ScaledInteger.
                    var raw = _field.Min;
                    if (_bits > 0) raw = _field.Min + (long)ReadBits();
                    return _field.Kind == FieldKind.ScaledInteger ? raw * _field.Scale + _field.Offset : raw;
                }
            }
        }

        private ulong ReadBits()
        {
            // Splits the bit position into a byte start and a bit shift. For example, _bitPos 13
            // with 10-bit values gives start 1 and shift 5, so (10 + 5 + 7) >> 3 = 2 bytes are
            // assembled little-endian, shifted right by 5, and masked to 10 bits.
            var start = (int)(_bitPos >> 3);
            var shift = (int)(_bitPos & 7);
            _bitPos += _bits;
            var byteCount = (_bits + shift + 7) >> 3;
            if (_bits + shift <= 64)
            {
                ulong v = 0;
                for (int i = 0; i < byteCount; i++)
                    v |= (ulong)_buffer[start + i] << (8 * i);
                v >>= shift;
                // A 64-bit field skips the mask because C# reduces shift counts modulo 64. 1UL <<
                // 64 would be 1, and the mask would become 0.
                return _bits == 64 ? v : v & ((1UL << _bits) - 1);
            }
            // Mehr als 64 Bit überspannt: über 128 Bit zusammensetzen.
            UInt128 wide = 0;
            for (int i = 0; i < byteCount; i++)
                wide |= (UInt128)_buffer[start + i] << (8 * i);
            var value = (ulong)(wide >> shift);
            return _bits == 64 ? value : value & ((1UL << _bits) - 1);
        }
    }

    /// <summary>Zugriff auf die Seiten einer E57-Datei: logische Offsets überspringen die CRC am Seitenende.</summary>
    internal sealed class PagedFile : IDisposable
    {
        private readonly FileStream _stream;

        public PagedFile(string path)
        {
            // The file header is 48 bytes. It holds the XML's physical offset at byte 24, the
            // XML's logical length at byte 32 and the page size at byte 40.
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
            Span<byte> header = stackalloc byte[48];
            if (_stream.ReadAtLeast(header, 48, throwOnEndOfStream: false) < 48 || !header.Slice(0, 8).SequenceEqual("ASTM-E57"u8))
            {
                // The stream is disposed here because a throwing constructor never returns an
                // object the caller could dispose.
                _stream.Dispose();
                throw new ImportException(Localization.L.T("Keine E57-Datei (Kennung „ASTM-E57“ fehlt)."));
            }
            XmlPhysicalOffset = BinaryPrimitives.ReadInt64LittleEndian(header.Slice(24));
            XmlLogicalLength = BinaryPrimitives.ReadInt64LittleEndian(header.Slice(32));
            PageSize = BinaryPrimitives.ReadInt64LittleEndian(header.Slice(40));
            if (PageSize is < 64 or > 1048576)
            {
                _stream.Dispose();
                throw new ImportException(Localization.L.T("E57: ungültige Seitengröße."));
            }
        }

        public long PageSize { get; }
        public long XmlPhysicalOffset { get; }
        public long XmlLogicalLength { get; }

        /// <summary>
        /// Removes four bytes per full page before the offset. For example, page size 1024 and
        /// physical offset 2100 give 2 × 1020 + 52 = 2092.
        /// </summary>
        public static long ToLogical(long physical, long pageSize) =>
            physical / pageSize * (pageSize - 4) + physical % pageSize;

        /// <summary>
        /// Inverse of ToLogical. Each read stops at a page's payload end and continues on the next
        /// page. For example, with page size 1024, logical offset 2092 maps to page 2, byte 52,
        /// which is physical offset 2100, and at most 968 bytes are read there.
        /// </summary>
        public void ReadLogical(long logical, Span<byte> target)
        {
            var payload = PageSize - 4;
            while (target.Length > 0)
            {
                var page = logical / payload;
                var within = (int)(logical % payload);
                var n = (int)Math.Min(target.Length, payload - within);
                _stream.Position = page * PageSize + within;
                _stream.ReadExactly(target.Slice(0, n));
                target = target.Slice(n);
                logical += n;
            }
        }

        public XDocument ReadXml()
        {
            var start = XmlPhysicalOffset < 0 ? -1 : ToLogical(XmlPhysicalOffset, PageSize);
            var payload = PageSize - 4;
            // Marks the range invalid when the offset or length is negative, or when the length
            // exceeds the maximum array size.
            var end = start < 0 || XmlLogicalLength < 0 || XmlLogicalLength > Array.MaxLength ? -1 : start + XmlLogicalLength;
            // Checks that the XML's logical end maps to a position within the file before
            // allocating the buffer.
            if (end < 0 || end / payload > _stream.Length / PageSize || end / payload * PageSize + end % payload > _stream.Length)
                throw new ImportException(Localization.L.F("E57: Beschreibung (XML) ist beschädigt – {0}", $"{XmlPhysicalOffset} + {XmlLogicalLength} > {_stream.Length}"));
            var bytes = new byte[XmlLogicalLength];
            ReadLogical(start, bytes);
            try
            {
                // Trailing NUL bytes are trimmed before parsing, because XDocument.Parse would
                // reject them.
                return XDocument.Parse(Encoding.UTF8.GetString(bytes).TrimEnd('\0'));
            }
            catch (XmlException ex)
            {
                throw new ImportException(Localization.L.F("E57: Beschreibung (XML) ist beschädigt – {0}", ex.Message), ex);
            }
        }

        public void Dispose() => _stream.Dispose();
    }
}
