using System.Buffers.Binary;

namespace ViewIt3D.Core.Import.Xrl;

/// <summary>
/// Entpackt die Rfz-Blöcke einer .XRL-Datei. Ein Block ist 16 Byte Kopf (`rfz`, dann ab Byte 4
/// die entpackte und ab Byte 8 die gepackte Länge je als Int32), dann die gepackte Nutzlast.
/// </summary>
public static partial class Rfz
{
    public const int HeaderSize = 16;

    public const int MaxBlock = 128 * 1024;

    public static bool IsBlock(ReadOnlySpan<byte> data, int pos)
    {
        // A block counts only when the whole header and the packed payload lie inside the data and
        // the unpacked length exceeds the packed one without passing MaxBlock.
        if (pos < 0 || pos + HeaderSize > data.Length || !data.Slice(pos, 3).SequenceEqual("rfz"u8)) return false;
        var uncompressed = BinaryPrimitives.ReadInt32LittleEndian(data[(pos + 4)..]);
        var compressed = BinaryPrimitives.ReadInt32LittleEndian(data[(pos + 8)..]);
        return compressed > 0 && uncompressed > compressed && uncompressed <= MaxBlock
            && pos + HeaderSize + compressed <= data.Length;
    }

    /// <summary>Der Klartext aller Blöcke, die an dieser Stelle hintereinander beginnen.
    /// <paramref name="end"/> ist das Ende des letzten Blocks.</summary>
    public static byte[] DecodeRun(ReadOnlySpan<byte> data, int pos, out int end, CancellationToken cancellation = default)
    {
        var result = new MemoryStream();
        while (IsBlock(data, pos))
        {
            cancellation.ThrowIfCancellationRequested();
            var uncompressed = BinaryPrimitives.ReadInt32LittleEndian(data[(pos + 4)..]);
            var compressed = BinaryPrimitives.ReadInt32LittleEndian(data[(pos + 8)..]);
            result.Write(DecodeBlock(data.Slice(pos + HeaderSize, compressed), uncompressed));
            pos += HeaderSize + compressed;
        }
        end = pos;
        return result.ToArray();
    }

    /// <summary>
    /// Unpacks a block's payload to <paramref name="length"/> bytes. The payload is read as a zlib
    /// stream (an assumption: the `H` that the block search checks for is its first header byte,
    /// Deflate with a 4 KiB window): two header bytes, Deflate blocks after RFC 1951 read lowest bit
    /// first, then the Adler-32 sum of the plain text.
    /// </summary>
    public static byte[] DecodeBlock(ReadOnlySpan<byte> data, int length)
    {
        // The header names Deflate, passes its check value and asks for no preset dictionary.
        if (data.Length < 2 || (data[0] & 15) != 8 || ((data[0] << 8) | data[1]) % 31 != 0 || (data[1] & 32) != 0)
            throw new InvalidDataException("Rfz-Block ohne zlib-Kopf.");
        var output = new byte[length];
        var written = 0;
        var bits = new BitReader(data, 2);
        int last;
        do
        {
            last = bits.Get(1);
            var type = bits.Get(2);
            if (type == 0)
            {
                // A stored block starts at the next whole byte with its length and the length's
                // complement.
                bits.Align();
                var size = Need(ref bits, 16);
                if (Need(ref bits, 16) != (~size & 0xFFFF) || written + size > length) throw Broken();
                for (var i = 0; i < size; i++) output[written++] = (byte)Need(ref bits, 8);
            }
            else if (type is 1 or 2)
            {
                var (literals, distances) = type == 1 ? Fixed : Dynamic(ref bits);
                for (var symbol = literals.Decode(ref bits); symbol != 256; symbol = literals.Decode(ref bits))
                {
                    if (symbol < 256)
                    {
                        if (written == length) throw Broken();
                        output[written++] = (byte)symbol;
                        continue;
                    }
                    if (symbol > 285) throw Broken();
                    var count = LengthBase[symbol - 257] + Need(ref bits, LengthExtra[symbol - 257]);
                    var code = distances.Decode(ref bits);
                    if (code > 29) throw Broken();
                    var distance = DistanceBase[code] + Need(ref bits, DistanceExtra[code]);
                    if (distance > written || written + count > length) throw Broken();
                    // A copy longer than its distance repeats its own output, as the format intends.
                    for (var i = 0; i < count; i++, written++) output[written] = output[written - distance];
                }
            }
            else throw Broken();
        } while (last == 0);
        if (written != length) throw Broken();
        // Adler-32 stands big-endian on the next whole byte.
        bits.Align();
        var sum = bits.Get(32);
        if (sum == -1 || BinaryPrimitives.ReverseEndianness((uint)sum) != Adler32(output))
            throw new InvalidDataException("Rfz-Block mit falscher Prüfsumme.");
        return output;
    }

    private static InvalidDataException Broken() => new("Rfz-Block beschädigt.");

    private static int Need(ref BitReader bits, int n) => bits.Get(n) is var value and >= 0 ? value : throw Broken();

    // Base values and extra bits of the length codes 257 to 285 and the distance codes 0 to 29.
    private static readonly int[] LengthBase = [3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258];
    private static ReadOnlySpan<byte> LengthExtra => [0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0];
    private static readonly int[] DistanceBase = [1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577];
    private static ReadOnlySpan<byte> DistanceExtra => [0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13];
    private static ReadOnlySpan<byte> CodeOrder => [16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15];

    /// <summary>The fixed codes: literals 0–143 with 8 bits, 144–255 with 9, 256–279 with 7, the rest
    /// with 8; all distances with 5.</summary>
    private static readonly (Huffman Literals, Huffman Distances) Fixed = (
        new Huffman([.. Enumerable.Range(0, 288).Select(static s => (byte)(s < 144 ? 8 : s < 256 ? 9 : s < 280 ? 7 : 8))]),
        new Huffman([.. Enumerable.Repeat((byte)5, 30)]));

    /// <summary>The codes a dynamic block sends in front of its data.</summary>
    private static (Huffman Literals, Huffman Distances) Dynamic(ref BitReader bits)
    {
        var literalCount = Need(ref bits, 5) + 257;
        var total = literalCount + Need(ref bits, 5) + 1;
        var codeCount = Need(ref bits, 4) + 4;
        Span<byte> lengths = stackalloc byte[320];
        for (var i = 0; i < codeCount; i++) lengths[CodeOrder[i]] = (byte)Need(ref bits, 3);
        var codes = new Huffman(lengths[..19]);
        lengths.Clear();
        for (var i = 0; i < total;)
        {
            var symbol = codes.Decode(ref bits);
            if (symbol < 16) { lengths[i++] = (byte)symbol; continue; }
            // 16 repeats the previous length 3 to 6 times; 17 and 18 write 3 to 10 and 11 to 138 zeros.
            var (value, repeat) = symbol switch
            {
                16 when i > 0 => (lengths[i - 1], 3 + Need(ref bits, 2)),
                17 => ((byte)0, 3 + Need(ref bits, 3)),
                18 => ((byte)0, 11 + Need(ref bits, 7)),
                _ => throw Broken(),
            };
            if (i + repeat > total) throw Broken();
            lengths.Slice(i, repeat).Fill(value);
            i += repeat;
        }
        if (lengths[256] == 0) throw Broken();
        return (new Huffman(lengths[..literalCount]), new Huffman(lengths[literalCount..total]));
    }

    private static uint Adler32(ReadOnlySpan<byte> data)
    {
        uint a = 1, b = 0;
        foreach (var value in data)
        {
            a = (a + value) % 65521;
            b = (b + a) % 65521;
        }
        return (b << 16) | a;
    }

    /// <summary>A canonical Huffman code as a table over the next <c>_bits</c> bits of the stream.</summary>
    private sealed class Huffman
    {
        private readonly short[] _table;                                       // Symbol * 16 + Codelänge, -1 ohne Code
        private readonly int _bits;

        public Huffman(ReadOnlySpan<byte> lengths)
        {
            foreach (var length in lengths) _bits = Math.Max(_bits, (int)length);
            _bits = Math.Max(_bits, 1);
            _table = new short[1 << _bits];
            Array.Fill(_table, (short)-1);
            var code = 0;
            for (var length = 1; length <= _bits; length++, code <<= 1)
                for (var symbol = 0; symbol < lengths.Length; symbol++)
                {
                    if (lengths[symbol] != length) continue;
                    if (code >= 1 << length) throw Broken();                    // mehr Codes als Platz
                    // Codes are sent highest bit first, so the table index is the code reversed.
                    var reversed = 0;
                    for (var i = 0; i < length; i++) reversed |= ((code >> i) & 1) << (length - 1 - i);
                    for (var i = reversed; i < _table.Length; i += 1 << length) _table[i] = (short)((symbol << 4) | length);
                    code++;
                }
        }

        public int Decode(ref BitReader bits)
        {
            var peek = bits.Get(_bits);
            if (peek < 0 || _table[peek] < 0) throw Broken();
            var length = _table[peek] & 15;
            // The bits behind the code belong to what follows, so they go back to the reader.
            bits.Back(_bits - length, peek >> length);
            return _table[peek] >> 4;
        }
    }

    private ref struct BitReader(ReadOnlySpan<byte> data, int pos)
    {
        private readonly ReadOnlySpan<byte> _data = data;
        private int _pos = pos;
        private int _buffer;
        private int _count;                                                    // gepufferte Bits

        public int Get(int n)
        {
            // The buffer is an Int32 and refills eight bits at a time, so up to 24 bits fit at
            // once; wider reads are joined from a low 16-bit part and the rest.
            if (n > 24)
            {
                var low = Get(16);
                var high = Get(n - 16);
                return low >= 0 && high >= 0 ? low | (high << 16) : -1;
            }

            while (_count < n)
            {
                // At the end of the data the missing high bits read as zero; -1 comes only when no
                // bit is left.
                if (_pos >= _data.Length) { if (_count <= 0) return -1; _count = n; break; }
                _buffer |= _data[_pos++] << _count;
                _count += 8;
            }
            var result = _buffer & ((1 << n) - 1);
            _buffer >>= n;
            _count -= n;
            return result;
        }

        /// <summary>Drops the bits left of the current byte.</summary>
        public void Align() => Get(_count & 7);

        public void Back(int n, int value)
        {
            _buffer = (_buffer << n) | (value & ((1 << n) - 1));
            _count += n;
        }
    }
}
