/*
 * Reads the first image directory of a classic TIFF into a float grid and, when GeoTIFF tags are
 * present, a georeference. Parse checks the header and records each tag's type, count and value
 * position. TryRead reads the layout tags through Value and Array, checks every size against the
 * file length, then decodes strips or tiles in parallel. Each block goes through Decompress (raw,
 * LZW or zlib), then UndoPredictor, then Convert per pixel. After that, NoData values become NaN
 * and a GeoReference is built from the tiepoint and pixel-scale tags.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Koordinatenbezug einer georeferenzierten Bilddatei (GeoTIFF / .tfw).
/// Pixel- und Gitterweite erlauben, einen Wert dem Lageplan zuzuordnen.
/// </summary>
public sealed record GeoReference(double OriginX, double OriginY,
                                  double PixelSizeX, double PixelSizeY, string? CoordinateSystem)
{
    /// <summary>Position eines Pixelmittelpunkts im Koordinatensystem der Datei.</summary>
    public (double X, double Y) PixelCenter(int column, int row)
        => (OriginX + (column + 0.5) * PixelSizeX, OriginY - (row + 0.5) * PixelSizeY);
}

/// <summary>
/// Liest den ersten Bildkanal eines georeferenzierten TIFF.
/// </summary>
public static partial class TiffReader
{
    /// <summary>
    /// Enthaelt die Datei Georeferenzmarken? Liest nur den Dateikopf.
    /// </summary>
    public static bool IsGeoReferenced(string path)
    {
        // Only the listed exception kinds are caught; any of them means "not georeferenced" rather
        // than an error.
        try
        {
            using var stream = File.OpenRead(path);
            // Only up to 64 KiB are read, so a directory lying beyond that fails in U16 with an
            // argument exception and gives false.
            var head = new byte[(int)Math.Min(stream.Length, 64 * 1024)];
            stream.ReadExactly(head);
            var ifd = Parse(head, out _).Ifd;
            // 33922 is the GeoTIFF ModelTiepoint tag and 34264 is ModelTransformation; only their
            // presence is checked, not their values.
            return ifd.Tags.ContainsKey(33922) || ifd.Tags.ContainsKey(34264);
        }
        catch (Exception ex) when (ex is IOException or ImportException or ArgumentException or IndexOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// A failed Parse gives null, but exceptions from reading the file, from Array and from
    /// decoding reach the caller.
    /// </summary>
    public static DepthImage? TryRead(string path)
    {
        byte[] data = File.ReadAllBytes(path);

        Ifd ifd;
        bool le;
        try
        {
            (le, ifd) = Parse(data, out _);
        }
        catch (Exception ex) when (ex is ImportException or ArgumentException or IndexOutOfRangeException)
        {
            return null;
        }

        // Reads only element 0 of a tag and returns the fallback when the tag is absent, so a
        // per-sample BitsPerSample list counts only its first entry.
        long Tag(int tag, long fallback = 0)
            => ifd.Tags.TryGetValue(tag, out var t) ? Value(data, le, t, 0) : fallback;

        int width = (int)Tag(256);
        int height = (int)Tag(257);
        int bits = (int)Tag(258, 1);
        int compression = (int)Tag(259, 1);
        int samples = (int)Tag(277, 1);
        int planar = (int)Tag(284, 1);
        // PlanarConfiguration 2 with several samples stores channels in separate blocks, which the
        // block loop cannot address; with one sample both layouts are identical.
        if (planar != 1 && samples > 1)
            return null;                       // Kanaele getrennt abgelegt
        int predictor = (int)Tag(317, 1);
        int format = (int)Tag(339, 1);  // 1 Ganzzahl, 2 vz. Ganzzahl, 3 Gleitkomma

        if (width <= 0 || height <= 0) return null;
        // Accepted compressions are 1 (none), 5 (LZW), and 8 and 32946 (deflate); only whole-byte
        // sample widths pass.
        if (compression is not (1 or 5 or 8 or 32946) || bits is not (8 or 16 or 32 or 64))
            return null;

        int bps = bits / 8;
        bool tiled = ifd.Tags.ContainsKey(322);
        int blockW = tiled ? (int)Tag(322) : width;
        // Strips span the full width and RowsPerStrip rows, defaulting to the whole height. For
        // example, width 1000 with RowsPerStrip 64 gives 1000×64 strips.
        int blockH = tiled ? (int)Tag(323) : (int)Tag(278, height);
        // A zero, negative or oversized row count collapses the strips into one block covering the
        // whole image.
        if (blockH <= 0 || blockH > height) blockH = height;
        // So werden schon im Kopfteil aufgeblaehte Zahlen abgewiesen, bevor danach
        // ein Bild in der Groesse dieser Zahl reserviert wird.
        if (samples <= 0 || samples > 65535 || blockW <= 0 ||
            (long)width * height > System.Array.MaxLength ||
            (long)blockW * blockH > System.Array.MaxLength / (bps * samples) ||
            (long)width * height * bps * samples > (compression == 1 ? data.Length : data.Length * 1500L))
            return null;

        // Array throws ImportException when the offsets or byte-counts tag is missing or its
        // values run past the end of the data. The size check above caps a 1000×1000 single-sample
        // 32-bit image (4,000,000 bytes) at a file of at least 4,000,000 bytes when uncompressed,
        // or about 2,667 bytes when compressed.
        var offsets = Array(data, le, ifd, tiled ? 324 : 273);
        var counts = Array(data, le, ifd, tiled ? 325 : 279);
        // Ceiling divisions: width 1000 with 256-pixel tiles gives 4 across, and height 1000 with
        // 64-row strips gives 16 down. For strips, across is always 1.
        int across = (int)((width + (long)blockW - 1) / blockW);
        long down = (height + (long)blockH - 1) / blockH;
        // Only as many blocks are decoded as there are offsets, so fewer offsets than expected
        // leave the remaining pixels at 0.
        int blocks = (int)Math.Min(offsets.Length, across * down);
        if (counts.Length < blocks) return null;
        // After this check every used offset/count pair lies inside data, so the span taken in the
        // parallel loop cannot run past the end.
        for (int b = 0; b < blocks; b++)
            if (offsets[b] < 0 || counts[b] < 0 || offsets[b] > data.Length || counts[b] > data.Length - offsets[b])
                return null;
        // The array starts zeroed, and pixels that no decoded block reaches stay 0.
        var values = new float[(long)width * height];

        int pixelBytes = bps * samples;

        // Each block writes a disjoint rectangle of values and gets its own buffer from
        // Decompress, so the parallel bodies share no writable state.
        System.Threading.Tasks.Parallel.For(0, blocks, b =>
        {
            // For strips the block index is simply the strip row, and the column is 0.
            int col = tiled ? b % across : 0, row = tiled ? b / across : b;
            int x0 = col * blockW, y0 = row * blockH;
            if (x0 >= width || y0 >= height) return;
            // Tiles are decoded at full tile height because edge tiles are stored padded; the last
            // strip is shorter, e.g. 1000 − 15×64 = 40 rows.
            int h = tiled ? blockH : Math.Min(blockH, height - y0);
            // Decompress always returns exactly blockW × h × pixelBytes bytes, and anything the
            // stream does not supply stays 0.
            var raw = Decompress(data.AsSpan((int)offsets[b], (int)counts[b]), compression, blockW * h * pixelBytes);
            // Predictor rueckgaengig, damit zeilenweise Werte uebrig bleiben.
            UndoPredictor(raw, predictor, blockW, h, samples, bps, le);
            // The bounds clip the padding of right and bottom edge tiles to the image size.
            for (int dy = 0; dy < h && y0 + dy < height; dy++)
                for (int dx = 0; dx < blockW && x0 + dx < width; dx++)
                {
                    // Only the first sample of each pixel is read; other channels are skipped by
                    // the pixelBytes stride.
                    var sample = raw.AsSpan((dy * blockW + dx) * pixelBytes, bps);
                    // Predictor 3 reassembles bytes into little-endian order whatever the file's
                    // byte order, so Convert is told little-endian in that case.
                    values[(long)(y0 + dy) * width + (x0 + dx)] = Convert(sample, format, bps, le || predictor == 3);
                }
        });

        // GDAL-Leerwert (NoData) wird hier schon zu NaN, damit die Darstellung nicht jedes Mal neu prueft.
        if (ifd.Tags.TryGetValue(42113, out var nd) && float.TryParse(
                Ascii(data, le, nd).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var nodata))
            for (long i = 0; i < values.Length; i++)
                if (values[i] == nodata) values[i] = float.NaN;

        // Only tiepoint plus pixel scale produce a GeoReference; a transformation matrix alone
        // leaves geo null.
        GeoReference? geo = null;
        if (ifd.Tags.TryGetValue(33922, out var tp) && ifd.Tags.TryGetValue(33550, out var sc)
            && tp.Count >= 6 && sc.Count >= 2)
        {
            // Tiepoint elements 0 and 1 are the raster position, and 3 and 4 are the model X/Y.
            // The origin is moved back to raster (0,0): a tie of raster (0.5,0.5) at (1000,2000)
            // with scale 2 gives origin (999,2001).
            double ox = Double(data, le, tp, 0), oy = Double(data, le, tp, 1);
            double pj = Double(data, le, tp, 3), pk = Double(data, le, tp, 4);
            double pixX = Double(data, le, sc, 0), pixY = Double(data, le, sc, 1);
            // GeoAsciiParams holds pipe-terminated strings, and pipes, blanks and NULs at both
            // ends are trimmed.
            string? cs = ifd.Tags.TryGetValue(34737, out var ci) ? Ascii(data, le, ci).Trim('|', ' ', '\0') : null;
            geo = new GeoReference(pj - ox * pixX, pk + oy * pixY, pixX, pixY, cs);
        }

        string kind = format == 3 ? L.F("{0} Bit Gleitkomma", bits) : L.F("{0} Bit ganzzahlig", bits);
        return new DepthImage
        {
            Width = width, Height = height, Values = values,
            DataType = kind + (geo is null ? "" : " (GeoTIFF)"),
            Geo = geo
        };
    }

    // ---------------------------------------------------------------- TIFF

    private sealed class Ifd
    {
        /// <summary>
        /// Key is the tag number; Position is the byte offset of the value itself, inside the entry
        /// when it fits in 4 bytes. A repeated tag keeps its last entry.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<int, (int Type, long Count, long Position)> Tags = new();
    }

    /// <summary>
    /// Only the first directory is read and its next-directory link is ignored; BigTIFF (version
    /// 43) is rejected explicitly.
    /// </summary>
    private static (bool LittleEndian, Ifd Ifd) Parse(byte[] data, out long ifdOffset)
    {
        if (data.Length < 8) throw new ImportException(L.T("TIFF zu kurz."));
        bool le = data[0] == 0x49 && data[1] == 0x49;
        if (!le && (data[0] != 0x4D || data[1] != 0x4D)) throw new ImportException(L.T("Kein TIFF."));
        if (U16(data, 2, le) == 43) throw new ImportException(L.T("BigTIFF wird noch nicht unterstützt."));
        if (U16(data, 2, le) != 42) throw new ImportException(L.T("Kein TIFF."));
        ifdOffset = U32(data, 4, le);
        var ifd = new Ifd();
        int n = U16(data, (int)ifdOffset, le);
        for (int i = 0; i < n; i++)
        {
            int o = (int)ifdOffset + 2 + i * 12;
            int tag = U16(data, o, le), type = U16(data, o + 2, le);
            long count = U32(data, o + 4, le);
            int size = TypeSize(type);
            // Values of at most 4 bytes sit inline at entry offset 8: a SHORT with count 2 is
            // inline, while count 3 (6 bytes) points elsewhere.
            long pos = size * Math.Min(count, (1 << 28) - 1) <= 4 ? o + 8 : U32(data, o + 8, le);
            ifd.Tags[tag] = (type, count, pos);
        }
        return (le, ifd);
    }

    /// <summary>
    /// Byte size per TIFF field type: byte and ASCII types 1, short 2, long and float 4, rational
    /// and double 8; unknown types count as 1.
    /// </summary>
    private static int TypeSize(int t) => t switch { 1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 => 4, 5 or 10 or 12 => 8, _ => 1 };

    /// <summary>
    /// Returns element index as an integer: BYTE/UNDEFINED, SHORT, LONG and 8-byte types; every
    /// other type is read as an unsigned 4-byte value, so signed values come back unsigned.
    /// </summary>
    private static long Value(byte[] d, bool le, (int Type, long Count, long Position) t, int index)
        => t.Type switch
        {
            1 or 7 => d[t.Position + index],
            3 => U16(d, (int)t.Position + index * 2, le),
            4 => U32(d, (int)t.Position + index * 4, le),
            16 => (long)(le ? BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan((int)t.Position + index * 8))
                            : BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan((int)t.Position + index * 8))),
            _ => U32(d, (int)t.Position + index * 4, le)
        };

    private static long[] Array(byte[] d, bool le, Ifd ifd, int tag)
    {
        if (!ifd.Tags.TryGetValue(tag, out var t)) throw new ImportException(L.F("TIFF: Eintrag {0} fehlt.", tag));
        // Dividing the remaining length by the element size avoids overflow that Count × size
        // could cause.
        if (t.Position < 0 || t.Count > (d.Length - t.Position) / TypeSize(t.Type)) throw new ImportException(L.T("TIFF zu kurz."));
        var list = new long[t.Count];
        for (int i = 0; i < t.Count; i++) list[i] = Value(d, le, t, i);
        return list;
    }

    /// <summary>
    /// Reads element index as an 8-byte double at the tag position without checking the field type.
    /// </summary>
    private static double Double(byte[] d, bool le, (int, long, long) t, int index)
    {
        var span = d.AsSpan((int)t.Item3 + index * 8, 8);
        return le ? BinaryPrimitives.ReadDoubleLittleEndian(span) : BinaryPrimitives.ReadDoubleBigEndian(span);
    }

    private static string Ascii(byte[] d, bool le, (int, long, long) t)
        => Encoding.ASCII.GetString(d, (int)t.Item3, (int)t.Item2).TrimEnd('\0');

    private static int U16(byte[] d, int o, bool le)
        => le ? BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o)) : BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(o));

    private static uint U32(byte[] d, int o, bool le)
        => le ? BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o)) : BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(o));

    /// <summary>
    /// Format 3 is read as floating point (1-byte samples as plain bytes, 2-byte as half), format 2
    /// as signed and anything else as unsigned. A width not listed gives NaN.
    /// </summary>
    private static float Convert(ReadOnlySpan<byte> s, int format, int bps, bool littleEndian)
    {
        if (format == 3)
            return bps switch
            {
                1 => s[0],
                2 => (float)(littleEndian ? BinaryPrimitives.ReadHalfLittleEndian(s) : BinaryPrimitives.ReadHalfBigEndian(s)),
                4 => littleEndian ? BinaryPrimitives.ReadSingleLittleEndian(s) : BinaryPrimitives.ReadSingleBigEndian(s),
                8 => (float)(littleEndian ? BinaryPrimitives.ReadDoubleLittleEndian(s) : BinaryPrimitives.ReadDoubleBigEndian(s)),
                _ => float.NaN
            };
        if (format == 2)
            return bps switch
            {
                1 => (sbyte)s[0],
                2 => littleEndian ? BinaryPrimitives.ReadInt16LittleEndian(s) : BinaryPrimitives.ReadInt16BigEndian(s),
                4 => littleEndian ? BinaryPrimitives.ReadInt32LittleEndian(s) : BinaryPrimitives.ReadInt32BigEndian(s),
                _ => float.NaN
            };
        return bps switch
        {
            1 => s[0],
            2 => littleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(s) : BinaryPrimitives.ReadUInt16BigEndian(s),
            4 => littleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(s) : BinaryPrimitives.ReadUInt32BigEndian(s),
            _ => float.NaN
        };
    }

    /// <summary>
    /// The result always has length expected. Uncompressed input is copied as far as present, and
    /// zlib output is read until the stream ends or the buffer is full.
    /// </summary>
    private static byte[] Decompress(ReadOnlySpan<byte> input, int compression, int expected)
    {
        if (compression == 1)
        {
            var raw = new byte[expected];
            input[..Math.Min(input.Length, expected)].CopyTo(raw);
            return raw;
        }
        if (compression == 5) return Lzw(input, expected);
        // 8 / 32946: zlib-Block.
        using var stream = new ZLibStream(new MemoryStream(input.ToArray()), CompressionMode.Decompress);
        var buffer = new byte[expected];
        int got = 0;
        while (got < expected)
        {
            int n = stream.Read(buffer, got, expected - got);
            if (n == 0) break;
            got += n;
        }
        return buffer;
    }

    /// <summary>
    /// TIFF LZW (compression 5): codes of 9 to 12 bits, highest bit first; 256 clears the table,
    /// 257 ends the strip. Bytes missing at the end stay 0.
    /// </summary>
    private static byte[] Lzw(ReadOnlySpan<byte> input, int expected)
    {
        var output = new byte[expected];
        // Each entry is its prefix entry plus one byte, so a string is read backwards from its end.
        var prefix = new short[4096];
        var suffix = new byte[4096];
        var first = new byte[4096];
        var length = new short[4096];
        for (int i = 0; i < 256; i++) { suffix[i] = first[i] = (byte)i; length[i] = 1; }
        // Codes 256 (clear) and 257 (end) are reserved, so the first new entry is 258.
        int next = 258, width = 9, previous = -1, written = 0, bitCount = 0;
        long bitBuffer = 0;
        int pos = 0;
        while (written < expected)
        {
            // Bytes enter from the right, and only the low bitCount bits are ever used, so older
            // bits shifted out of the long do not matter.
            while (bitCount < width && pos < input.Length) { bitBuffer = (bitBuffer << 8) | input[pos++]; bitCount += 8; }
            if (bitCount < width) break;
            int code = (int)(bitBuffer >> (bitCount - width)) & ((1 << width) - 1);
            bitCount -= width;
            if (code == 257) break;
            if (code == 256) { next = 258; width = 9; previous = -1; continue; }
            // A code may equal next only when a previous string exists, the case where the new
            // entry is needed before it is added.
            if (code > next || (code == next && previous < 0))
                throw new ImportException(L.T("TIFF: LZW-Daten beschädigt."));
            // A code not yet in the table is the previous string plus its own first byte.
            if (previous >= 0 && next < 4096)
            {
                prefix[next] = (short)previous;
                first[next] = first[previous];
                suffix[next] = first[code == next ? previous : code];
                length[next] = (short)(length[previous] + 1);
                next++;
            }
            // n is the string length cut to the space left, e.g. length 5 with 2 bytes left gives
            // n = 2.
            int n = Math.Min(length[code], expected - written);
            // Beyond what the strip needs the string is cut off at its end.
            int at = code;
            for (int skip = length[code] - n; skip > 0; skip--) at = prefix[at];
            // The string is walked from its last byte via prefix links and written back to front.
            for (int i = n - 1; i >= 0; i--) { output[written + i] = suffix[at]; at = prefix[at]; }
            written += n;
            previous = code;
            // Early change: the width grows one code before the table fills it.
            if (next + 1 >= 1 << width && width < 12) width++;
        }
        return output;
    }

    /// <summary>
    /// Reverses horizontal differencing in place for each row of a decoded block. Predictor 2 adds
    /// each sample to the one samples positions earlier with wraparound at the sample width, and
    /// 8-byte samples are left unchanged. Example with 1-byte samples and samples = 1: [10, 3, 250]
    /// becomes [10, 13, 7].
    /// </summary>
    private static void UndoPredictor(byte[] raw, int predictor, int width, int rows, int samples, int bps, bool le)
    {
        if (predictor == 2)
        {
            int stride = width * samples;
            for (int r = 0; r < rows; r++)
            {
                if (bps == 1)
                {
                    int row = r * stride;
                    for (int i = samples; i < stride; i++) raw[row + i] += raw[row + i - samples];
                }
                else if (bps == 2)
                {
                    var span = raw.AsSpan(r * stride * 2, stride * 2);
                    for (int i = samples; i < stride; i++)
                    {
                        ushort a = le ? BinaryPrimitives.ReadUInt16LittleEndian(span[((i - samples) * 2)..])
                                      : BinaryPrimitives.ReadUInt16BigEndian(span[((i - samples) * 2)..]);
                        ushort b = le ? BinaryPrimitives.ReadUInt16LittleEndian(span[(i * 2)..])
                                      : BinaryPrimitives.ReadUInt16BigEndian(span[(i * 2)..]);
                        // The cast wraps modulo 65536, matching the encoder's wrapped differences.
                        ushort sum = (ushort)(a + b);
                        if (le) BinaryPrimitives.WriteUInt16LittleEndian(span[(i * 2)..], sum);
                        else BinaryPrimitives.WriteUInt16BigEndian(span[(i * 2)..], sum);
                    }
                }
                else if (bps == 4)
                {
                    var span = raw.AsSpan(r * stride * 4, stride * 4);
                    for (int i = samples; i < stride; i++)
                    {
                        uint a = le ? BinaryPrimitives.ReadUInt32LittleEndian(span[((i - samples) * 4)..])
                                      : BinaryPrimitives.ReadUInt32BigEndian(span[((i - samples) * 4)..]);
                        uint b = le ? BinaryPrimitives.ReadUInt32LittleEndian(span[(i * 4)..])
                                      : BinaryPrimitives.ReadUInt32BigEndian(span[(i * 4)..]);
                        uint sum = a + b;
                        if (le) BinaryPrimitives.WriteUInt32LittleEndian(span[(i * 4)..], sum);
                        else BinaryPrimitives.WriteUInt32BigEndian(span[(i * 4)..], sum);
                    }
                }
            }
        }
        else if (predictor == 3)
        {
            // Gleitkomma-Praediktor: Bytedifferenzen aufaddieren, danach die nach
            // Bytestelle getrennt abgelegten Ebenen wieder zu Werten zusammensetzen.
            int stride = width * samples;
            int rowBytes = stride * bps;
            var tmp = new byte[rowBytes];
            for (int r = 0; r < rows; r++)
            {
                var row = raw.AsSpan(r * rowBytes, rowBytes);
                // Differences here are per byte across the whole row, stepping by samples bytes.
                for (int i = samples; i < rowBytes; i++) row[i] = (byte)(row[i] + row[i - samples]);
                row.CopyTo(tmp);
                // Plane k holds byte k of every value, and plane 0 lands in the highest byte
                // position. With 4 bytes and values a, b, the planes [a3 b3 a2 b2 a1 b1 a0 b0]
                // become [a0 a1 a2 a3 b0 b1 b2 b3].
                for (int x = 0; x < stride; x++)
                    for (int b = 0; b < bps; b++)
                        row[x * bps + b] = tmp[(bps - 1 - b) * stride + x];
            }
        }
    }
}
