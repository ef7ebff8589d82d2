/*
 * Turns depth-image files into a DepthImage (width, height and a row-major float array with the
 * top row first) by choosing a reader from the file extension. PFM and NumPy are parsed here,
 * while TIFF is handed to TiffReader and rejected when that returns null. Readers keep the
 * extension table, and Register can add to it or replace entries. Each reader checks the header
 * and the size of the remaining data before it allocates, and reports problems as ImportException
 * with localized text.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Tiefenbilddateien: PFM, NumPy-Arrays und TIFF.
/// Weitere Reader können die Plattformen über <see cref="Register"/> ergänzen.
/// </summary>
public static class DepthImageReaders
{
    public static System.Func<string, (int Width, int Height, uint[] Argb)>? ColorReader { get; set; }

    /// <summary>
    /// Keys are compared case-insensitively, so ".PFM" and ".Tif" reach the same readers as their
    /// lower-case forms.
    /// </summary>
    private static readonly Dictionary<string, Func<string, DepthImage>> Readers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".pfm"] = ReadPfm,
            [".npy"] = ReadNpy,
            [".tif"] = ReadTiff,
            [".tiff"] = ReadTiff
        };

    /// <summary>
    /// The indexer assignment overwrites an existing key, so registering ".tif" again replaces
    /// ReadTiff instead of throwing.
    /// </summary>
    public static void Register(string extension, Func<string, DepthImage> reader)
        => Readers[extension] = reader;

    /// <summary>
    /// Liest TIFF über den TiffReader; nicht unterstützte Varianten (z. B. JPEG-komprimiert)
    /// werden mit einer Meldung abgelehnt.
    /// </summary>
    private static DepthImage ReadTiff(string path)
        => TiffReader.TryRead(path)
            ?? throw new ImportException(
                L.T("Dieses TIFF-Format (z. B. JPEG-komprimiert) wird hier nicht unterstützt."));

    /// <summary>
    /// This is a live view of the table's keys, so it also lists extensions added later through
    /// Register.
    /// </summary>
    public static IEnumerable<string> Extensions => Readers.Keys;

    public static DepthImage Read(string path)
    {
        // The extension includes the dot, e.g. "scan.TIFF" yields ".TIFF", which matches ReadTiff
        // through the comparer.
        string extension = Path.GetExtension(path);
        if (!Readers.TryGetValue(extension, out var reader))
        {
            throw new ImportException(L.F("Tiefenbilder im Format {0} werden nicht unterstützt.", extension));
        }

        return reader(path);
    }

    /// <summary>PFM, ein einfacher portabler Graustufenbitmap mit 32 bit Gleitkomma.</summary>
    public static DepthImage ReadPfm(string path)
    {
        using FileStream stream = File.OpenRead(path);

        // Skips leading whitespace, then collects bytes up to the next whitespace byte, which it
        // also consumes. After the scale token this leaves the stream on the first pixel byte.
        string Token()
        {
            var buffer = new StringBuilder();
            int value;
            do
            {
                value = stream.ReadByte();
            }
            while (value >= 0 && char.IsWhiteSpace((char)value));

            if (value < 0)
            {
                throw new ImportException(L.T("Die PFM-Datei ist unvollständig."));
            }

            do
            {
                buffer.Append((char)value);
                value = stream.ReadByte();
            }
            while (value >= 0 && !char.IsWhiteSpace((char)value));

            return buffer.ToString();
        }

        // "Pf" is a grayscale file with one float per pixel; "PF" is a colour file with three
        // floats per pixel.
        string magic = Token();
        int channels = magic switch
        {
            "Pf" => 1,
            "PF" => 3,
            _ => throw new ImportException(L.T("Keine PFM-Datei (Kennung Pf/PF fehlt).")),
        };

        int width = int.Parse(Token(), CultureInfo.InvariantCulture);
        int height = int.Parse(Token(), CultureInfo.InvariantCulture);
        // Only the sign of the scale token is used: a negative value means little-endian data, and
        // its magnitude is ignored.
        bool littleEndian = double.Parse(Token(), CultureInfo.InvariantCulture) < 0;
        if (width <= 0 || height <= 0)
        {
            throw new ImportException(L.T("Die PFM-Datei ist unvollständig."));
        }

        // Überlauf im Multiplizieren wird an der Dateigröße erkannt, nicht erst beim Lesen.
        long needed = (long)width * height * channels * 4;
        // The size is compared with the bytes left after the header. Example: a 640×480 "Pf" image
        // needs 640·480·1·4 = 1,228,800 bytes.
        if (needed > stream.Length - stream.Position)
        {
            throw new ImportException(L.T("Die PFM-Datei ist unvollständig."));
        }
        if (needed > Array.MaxLength)
        {
            throw new ImportException(L.T("Die Datei ist zu groß für einen einzelnen Block."));
        }

        byte[] raw = new byte[needed];
        stream.ReadExactly(raw);

        // PFM beginnt in der unteren linken Ecke. Für den Block beginnt die Zeilenfolge oben.
        var values = new float[(long)width * height];
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                // For "PF" the pixel stride is 12 bytes and only the first float of each pixel is
                // read.
                int source = (row * width + column) * channels * 4;
                float value = littleEndian
                    ? BinaryPrimitives.ReadSingleLittleEndian(raw.AsSpan(source))
                    : BinaryPrimitives.ReadSingleBigEndian(raw.AsSpan(source));
                // Erste Zeile wird zur letzten, erste Spalte zur ersten.
                values[(height - 1 - row) * width + column] = value;
            }
        }

        return new DepthImage
        {
            Width = width,
            Height = height,
            Values = values,
            DataType = L.T("32 Bit Gleitkomma (PFM)")
        };
    }

    /// <summary>NumPy-Array (erster Kanal, 8 bis 64 bit, ganzzahlig oder Gleitkomma).</summary>
    public static DepthImage ReadNpy(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);

        // A valid file starts with byte 0x93 followed by the ASCII text "NUMPY".
        byte[] magic = reader.ReadBytes(6);
        if (magic.Length < 6 || magic[0] != 0x93 || Encoding.ASCII.GetString(magic, 1, 5) != "NUMPY")
        {
            throw new ImportException(L.T("Keine NumPy-Datei (.npy)."));
        }

        // The major version picks the width of the header length field, and the minor version byte
        // is skipped. BinaryReader reads both field widths as little-endian.
        int major = reader.ReadByte();
        reader.ReadByte();
        int headerLength = major >= 2 ? (int)reader.ReadUInt32() : reader.ReadUInt16();
        string header = Encoding.ASCII.GetString(reader.ReadBytes(headerLength));

        // For example "'descr': '<f4', ..." yields "<f4".
        string descriptor = Between(header, "'descr':", ",").Trim().Trim('\'');
        bool fortran = header.Contains("'fortran_order': True");
        // The text between "'shape':" and ")" is, for example, " (480, 640"; splitting it gives
        // [480, 640]. RemoveEmptyEntries drops the empty piece left by a trailing comma such as
        // "(480, 640,)".
        int[] shape = Between(header, "'shape':", ")").Trim().TrimStart('(')
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        if (shape.Length < 2)
        {
            throw new ImportException(L.T("Das NumPy-Array ist nicht zweidimensional."));
        }

        int height = shape[0];
        int width = shape[1];
        // The first dimension is the height and the second the width. A third dimension is treated
        // as channels per pixel.
        int channels = shape.Length > 2 ? shape[2] : 1;
        if (width <= 0 || height <= 0 || channels <= 0)
        {
            throw new ImportException(L.T("Die NumPy-Datei ist unvollständig."));
        }

        if (descriptor.StartsWith('>'))
        {
            throw new ImportException(L.T("NumPy-Arrays in big endian werden nicht unterstützt."));
        }
        // Little-endian '<', not-applicable '|' and native '=' prefixes are stripped and all read
        // as little-endian.
        string kind = descriptor.TrimStart('<', '|', '=');
        int componentSize = kind switch
        {
            "u1" or "i1" => 1,
            "u2" or "i2" or "f2" => 2,
            "u4" or "i4" or "f4" => 4,
            "f8" or "i8" or "u8" => 8,
            _ => 0,
        };
        if (componentSize == 0)
        {
            throw new ImportException(L.F("NumPy-Datentyp {0} wird nicht unterstützt.", descriptor));
        }

        long needed = (long)width * height * channels * componentSize;
        if (needed > stream.Length - stream.Position)
        {
            throw new ImportException(L.T("Die NumPy-Datei ist unvollständig."));
        }
        if (needed > Array.MaxLength)
        {
            throw new ImportException(L.T("Die Datei ist zu groß für einen einzelnen Block."));
        }

        // The checked product cannot overflow here, because needed has already been bounded by
        // Array.MaxLength. ReadBytes can still return fewer bytes at the end of the stream, which
        // the next check catches.
        byte[] raw = reader.ReadBytes(checked(width * height * channels * componentSize));
        if (raw.Length < needed)
        {
            throw new ImportException(L.T("Die NumPy-Datei ist unvollständig."));
        }
        var values = new float[width * height];
        for (int index = 0; index < width * height; index++)
        {
            int row = index / width;
            int column = index % width;
            // Fortran-Ordnung legt die Werte spaltenweise ab, nicht zeilenweise.
            int sourceIndex = fortran ? column * height + row : index * channels;
            int source = sourceIndex * componentSize;
            var span = raw.AsSpan(source);
            // Each element is converted to float, so 32-bit and 64-bit integers and doubles can
            // lose precision.
            values[index] = kind switch
            {
                "u1" => span[0],
                "i1" => unchecked((sbyte)span[0]),
                "u2" => BinaryPrimitives.ReadUInt16LittleEndian(span),
                "i2" => BinaryPrimitives.ReadInt16LittleEndian(span),
                "f2" => (float)BinaryPrimitives.ReadHalfLittleEndian(span),
                "u4" => BinaryPrimitives.ReadUInt32LittleEndian(span),
                "i4" => BinaryPrimitives.ReadInt32LittleEndian(span),
                "f4" => BinaryPrimitives.ReadSingleLittleEndian(span),
                "i8" => BinaryPrimitives.ReadInt64LittleEndian(span),
                "u8" => BinaryPrimitives.ReadUInt64LittleEndian(span),
                _ => (float)BinaryPrimitives.ReadDoubleLittleEndian(span),
            };
        }

        return new DepthImage { Width = width, Height = height, Values = values, DataType = "NumPy " + kind };
    }

    /// <summary>
    /// Returns the text after the first occurrence of start, up to the next occurrence of end, or
    /// up to the end of the text if end does not occur.
    /// </summary>
    private static string Between(string text, string start, string end)
    {
        int from = text.IndexOf(start, StringComparison.Ordinal);
        if (from < 0)
        {
            return "";
        }
        from += start.Length;
        int to = text.IndexOf(end, from, StringComparison.Ordinal);
        return to < 0 ? text[from..] : text[from..to];
    }
}
