// Stand-in for LASzip.Net, written from its callers (LazReader in ViewIt3DCore) and the public LAS format.
// It reads the LAS 1.2–1.4 header and serves point records stored uncompressed (formats 0–3 and 6–8);
// compressed (LAZ) point data is not decoded: opening such a file fails and sets error.
using System.Buffers.Binary;

namespace LASzip.Net;

/// <summary>The public header fields of a LAS file that the callers read.</summary>
public sealed class laszip_header
{
    public byte version_major;
    public byte version_minor;
    /// <summary>Point format id as stored, including the compression bits.</summary>
    public byte point_data_format;
    public uint number_of_point_records;
    /// <summary>The 64-bit point count of LAS 1.4 (zero before).</summary>
    public ulong extended_number_of_point_records;
    public double x_scale_factor, y_scale_factor, z_scale_factor;
    public double x_offset, y_offset, z_offset;
    public double max_x, min_x, max_y, min_y, max_z, min_z;
}

/// <summary>The current point; <see cref="laszip.read_point"/> overwrites it in place.</summary>
public sealed class laszip_point
{
    /// <summary>Integer coordinates as stored (before scale and offset).</summary>
    public int X, Y, Z;
    public ushort intensity;
    /// <summary>Class in five bits (formats 0–3; capped at 31 for formats 6–8).</summary>
    public byte classification;
    /// <summary>Full class byte (formats 6–8; the five-bit class for formats 0–3).</summary>
    public byte extended_classification;
    /// <summary>Red, green, blue as stored (16-bit values, held as uint for the callers' arithmetic); null when the point format has no colour.</summary>
    public uint[]? rgb;
}

/// <summary>A reader over one stream. Methods return 0 on success and non-zero with <see cref="error"/> set.</summary>
public sealed class laszip
{
    private Stream? _stream;
    private bool _leaveOpen;
    private uint _dataOffset;
    private int _recordLength, _rgbAt;
    private bool _extended;
    private long _count, _next;
    private byte[] _record = [];

    public laszip_header header_pointer { get; } = new();
    public laszip_point point_pointer { get; } = new();
    /// <summary>Text of the last failure.</summary>
    public string error { get; private set; } = "";

    /// <summary>Reads the header and positions the stream at the first point record.</summary>
    public int open_reader_stream(Stream stream, out bool is_compressed, bool leaveOpen)
    {
        is_compressed = false;
        _stream = stream;
        _leaveOpen = leaveOpen;
        var h = new byte[375];
        int got = stream.ReadAtLeast(h, h.Length, throwOnEndOfStream: false);
        if (got < 227 || !h.AsSpan(0, 4).SequenceEqual("LASF"u8)) return Fail("not a LAS file (signature LASF missing or header too short)");
        var hd = header_pointer;
        hd.version_major = h[24];
        hd.version_minor = h[25];
        if (hd.version_major != 1 || hd.version_minor < 2 || hd.version_minor > 4)
            return Fail($"LAS version {hd.version_major}.{hd.version_minor} not supported");
        _dataOffset = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(96));
        hd.point_data_format = h[104];
        _recordLength = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(105));
        hd.number_of_point_records = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(107));
        double D(int at) => BinaryPrimitives.ReadDoubleLittleEndian(h.AsSpan(at));
        (hd.x_scale_factor, hd.y_scale_factor, hd.z_scale_factor) = (D(131), D(139), D(147));
        (hd.x_offset, hd.y_offset, hd.z_offset) = (D(155), D(163), D(171));
        (hd.max_x, hd.min_x, hd.max_y, hd.min_y, hd.max_z, hd.min_z) = (D(179), D(187), D(195), D(203), D(211), D(219));
        if (hd.version_minor >= 4 && got >= 255)
            hd.extended_number_of_point_records = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(247));
        _count = hd.number_of_point_records != 0 ? hd.number_of_point_records : (long)hd.extended_number_of_point_records;

        is_compressed = (hd.point_data_format & 0xC0) != 0;
        if (is_compressed) return Fail("compressed LAZ point data cannot be decoded by this LASzip.Net stand-in");
        int format = hd.point_data_format;
        // Shortest record of each served format; -1 for the formats not served.
        int minLength = format switch { 0 => 20, 1 => 28, 2 => 26, 3 => 34, 6 => 30, 7 => 36, 8 => 38, _ => -1 };
        if (minLength < 0) return Fail($"point format {format} not supported");
        if (_recordLength < minLength) return Fail($"point record length {_recordLength} too short for format {format}");
        _rgbAt = format switch { 2 => 20, 3 => 28, 7 or 8 => 30, _ => -1 };
        _extended = format >= 6;
        _record = new byte[_recordLength];
        point_pointer.rgb = _rgbAt >= 0 ? new uint[3] : null;
        return seek_point(0);
    }

    /// <summary>Positions the reader so that the next <see cref="read_point"/> returns point <paramref name="index"/>.</summary>
    public int seek_point(long index)
    {
        if (_stream == null) return Fail("no reader open");
        if (index < 0 || index > _count) return Fail($"point {index} outside 0..{_count}");
        if (!_stream.CanSeek) return Fail("stream cannot seek");
        _stream.Position = _dataOffset + index * _recordLength;
        _next = index;
        return 0;
    }

    /// <summary>Reads the next record into <see cref="point_pointer"/>.</summary>
    public int read_point()
    {
        if (_stream == null) return Fail("no reader open");
        if (_next >= _count) return Fail($"no point {_next}, the file holds {_count}");
        if (_stream.ReadAtLeast(_record, _record.Length, throwOnEndOfStream: false) < _record.Length)
            return Fail($"file ends inside point {_next}");
        _next++;
        var r = _record.AsSpan();
        var p = point_pointer;
        p.X = BinaryPrimitives.ReadInt32LittleEndian(r);
        p.Y = BinaryPrimitives.ReadInt32LittleEndian(r[4..]);
        p.Z = BinaryPrimitives.ReadInt32LittleEndian(r[8..]);
        p.intensity = BinaryPrimitives.ReadUInt16LittleEndian(r[12..]);
        p.classification = _extended ? Math.Min(r[16], (byte)31) : (byte)(r[15] & 31);
        p.extended_classification = _extended ? r[16] : p.classification;
        if (p.rgb != null)
            for (int c = 0; c < 3; c++) p.rgb[c] = BinaryPrimitives.ReadUInt16LittleEndian(r[(_rgbAt + 2 * c)..]);
        return 0;
    }

    /// <summary>Ends reading; the stream is disposed unless it was opened with leaveOpen.</summary>
    public int close_reader()
    {
        if (_stream != null && !_leaveOpen) _stream.Dispose();
        _stream = null;
        return 0;
    }

    private int Fail(string text)
    {
        error = text;
        return 1;
    }
}
