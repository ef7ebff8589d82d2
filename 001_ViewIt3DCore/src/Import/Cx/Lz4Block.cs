namespace ViewIt3D.Core.Import.Cx;

/// <summary>
/// The LZ4 block format, decode only.
/// </summary>
public static class Lz4Block
{
    /// <summary>Decodes <paramref name="src"/> into <paramref name="dst"/>; -1 on malformed input.</summary>
    public static int Decode(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        int s = 0, d = 0;
        while (s < src.Length)
        {
            int token = src[s++], litLen = token >> 4;
            if (litLen == 15)
            {
                int b;
                do { if (s >= src.Length) return -1; b = src[s++]; litLen += b; } while (b == 255);
            }
            // A negative length means the 255-byte run overflowed int.
            if (litLen < 0 || s + litLen > src.Length || d + litLen > dst.Length) return -1;
            src.Slice(s, litLen).CopyTo(dst[d..]);
            s += litLen; d += litLen;
            // Input that ends right after literals closes the last sequence.
            if (s >= src.Length) break; // the final block is literals only
            if (s + 2 > src.Length) return -1;
            // The offset is little-endian, so 0x10 0x00 gives 16.
            int offset = src[s] | (src[s + 1] << 8);
            s += 2;
            int matchLen = token & 15;
            if (matchLen == 15)
            {
                int b;
                do { if (s >= src.Length) return -1; b = src[s++]; matchLen += b; } while (b == 255);
            }
            // The minimum match is 4, so a nibble of 0 copies 4 bytes.
            matchLen += 4;
            // An offset above d would read before the output start.
            if (offset == 0 || offset > d || matchLen < 0 || d + matchLen > dst.Length) return -1;
            // The overlap is the format: a copy shorter than its offset repeats its own output.
            for (int k = 0; k < matchLen; k++, d++)
                dst[d] = dst[d - offset];
        }
        // This is the count written, which may be less than dst.Length.
        return d;
    }
}
