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

        public void Back(int n, int value)
        {
            _buffer = (_buffer << n) | (value & ((1 << n) - 1));
            _count += n;
        }
    }
}
