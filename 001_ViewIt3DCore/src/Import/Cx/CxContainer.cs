/*
 * Parses a chunked binary container. It has a 200-byte head holding a signature text and a
 * little-endian 64-bit index pointer at offset 191, followed by chunks that each start with a
 * fixed 16-byte marker inside a 28-byte header. Read first checks the head and pulls program and
 * version text from the first 16 KiB. It then walks the root chunks from offset 200 and
 * recursively treats any payload that is tiled exactly by chunks as a subtree, recording every
 * chunk in its parent's Children and in All in pre-order. Payloads and trailing bytes are read
 * later on demand from the same stream, so that stream must stay open and seekable.
 */
using System.Buffers.Binary;
using System.Text;

namespace ViewIt3D.Core.Import.Cx;

/// <summary>Ein Chunk des XOV-Containers.</summary>
public sealed class CxChunk
{
    /// <summary>
    /// Position in CxContainer.All. It is assigned before the children are read, so indices follow
    /// pre-order.
    /// </summary>
    public int Index { get; init; }
    /// <summary>
    /// 0 for root chunks; ReadChunk rejects nesting deeper than 64.
    /// </summary>
    public int Depth { get; init; }
    public long Offset { get; init; }              // Chunkanfang, inklusive 28-Byte-Kopf
    public long DeclaredLength { get; init; }      // Länge laut Kopf, bis zum Endsentinel
    public uint Type { get; init; }
    public uint Sequence { get; init; }
    public bool IsContainer { get; internal set; } // Nutzdaten bestehen aus Unterchunks
    public CxChunk? Parent { get; internal set; }
    public List<CxChunk> Children { get; } = new();

    /// <summary>
    /// Payload starts right after the 28-byte header. For example, a chunk at 200 with
    /// DeclaredLength 128 has payload 228..328 and PayloadLength 100.
    /// </summary>
    public long PayloadOffset => Offset + CxContainer.ChunkHeaderSize;
    public long PayloadLength => DeclaredLength - CxContainer.ChunkHeaderSize;
    public long EndOffset => Offset + DeclaredLength;
}

/// <summary>
/// Quelldateiformat-Container: „XOV Format …“, erste 200 Bytes Kopf,
/// danach Chunks: 16-Byte-GUID, UInt32 Länge (= DeclaredLength - 24 + 2_425_856),
/// UInt32 Typ, UInt32 Sequenz. Nutzdaten sind ein Unterbaum,
/// wenn sie exakt aus Chunks bestehen und >= 28 Bytes enthalten.
/// Ohne Chunks: Altformat (erkannt, ohne Inhalt).
/// </summary>
public sealed class CxContainer
{
    public const int ChunkHeaderSize = 28;
    public const int FirstChunkOffset = 200;
    public const int IndexPointerOffset = 191;
    /// <summary>
    /// Offset subtracted from the stored length field; ChunkLengthAt does the conversion.
    /// </summary>
    public const uint LengthBase = 2_425_856;
    /// <summary>
    /// A root chunk of this type ends the root scan, even if more valid chunks follow.
    /// </summary>
    public const uint TrailerType = 2_000_000_000;
    public const int VersionSearchLength = 16 * 1024;

    /// <summary>
    /// Scratch buffer for one chunk header, overwritten by every header probe. ReadChunk reads Type
    /// and Sequence from whatever the last probe left in it.
    /// </summary>
    private readonly byte[] _head = new byte[ChunkHeaderSize];
    private readonly Stream _stream;

    /// <summary>
    /// Fixed 16-byte marker that every chunk header must begin with.
    /// </summary>
    public static ReadOnlySpan<byte> ChunkGuid => new byte[]
    {
        0x65, 0x32, 0x04, 0x80, 0x8B, 0x69, 0xCF, 0x48,
        0x8F, 0xBD, 0x81, 0x82, 0xA3, 0x38, 0x3E, 0x2D,
    };

    public string Signature { get; }
    public long Length { get; }
    public long IndexOffset { get; }
    public string Version { get; } = "";
    public string Program { get; } = "";
    public long TailOffset { get; }           // erstes Byte nach den Chunks
    public bool IsLegacy { get; }
    public List<CxChunk> Roots { get; } = new();
    public List<CxChunk> All { get; } = new();
    public List<string> Warnings { get; } = new();

    internal Stream Stream => _stream;

    /// <summary>Programm- und Build-Version lesen (UTF-16LE).</summary>
    public static (string Program, string Version) FindVersion(ReadOnlySpan<byte> start)
    {
        // Both markers are searched as UTF-16LE byte sequences. The program text is read from the
        // start of its marker, so the marker is part of the returned program string.
        int programHit = start.IndexOf(Encoding.Unicode.GetBytes("Geomagic "));
        int buildHit = start.IndexOf(Encoding.Unicode.GetBytes("Build Version:"));
        string program = programHit >= 0 ? ReadUtf16(start[programHit..], 64).Trim() : "";
        if (buildHit < 0) return (program, "");
        // Skips the marker's 14 characters (28 bytes), reads up to 64 printable ASCII characters
        // and removes all spaces.
        string version = ReadUtf16(start[(buildHit + "Build Version:".Length * 2)..], 64).Replace(" ", "");
        return (program, version);
    }

    public static (string Program, string Version) FindVersion(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Files shorter than 16 KiB are read whole. Only I/O and access errors become empty
            // strings; other exceptions propagate.
            var buf = new byte[(int)Math.Min(fs.Length, VersionSearchLength)];
            fs.ReadExactly(buf);
            return FindVersion(buf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ("", ""); }
    }

    /// <summary>Quelldateiformat-Signatur: „XOV Format“.</summary>
    public static bool HasSignature(ReadOnlySpan<byte> start) => start.StartsWith("XOV Format"u8);

    private CxContainer(Stream stream)
    {
        _stream = stream;
        Length = stream.Length;
        // 228 bytes is the minimum: the 200-byte head plus one chunk header.
        if (Length < FirstChunkOffset + ChunkHeaderSize)
            throw new InvalidDataException("Datei zu kurz für einen XOV-Container.");

        var start = new byte[FirstChunkOffset];
        stream.Position = 0;
        stream.ReadExactly(start);
        if (!HasSignature(start))
            throw new InvalidDataException("Keine XOV-Signatur.");
        // Signature text ends at the first NUL within the first 191 bytes, or spans all 191 if
        // there is none.
        int nul = start.AsSpan(0, IndexPointerOffset).IndexOf((byte)0);
        Signature = Encoding.ASCII.GetString(start, 0, nul < 0 ? IndexPointerOffset : nul);
        // Bytes 191..198 hold the offset where the chunk sequence is expected to end; it is only
        // compared with TailOffset below.
        IndexOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(start.AsSpan(IndexPointerOffset));

        var first = new byte[(int)Math.Min(Length, VersionSearchLength)];
        stream.Position = 0;
        stream.ReadExactly(first);
        (Program, Version) = FindVersion(first);

        long pos = FirstChunkOffset;
        // Root chunks lie back to back. The scan stops at the first position without a valid
        // header, or right after a trailer chunk.
        while (pos < Length && IsChunkAt(pos, Length))
        {
            var chunk = ReadChunk(pos, 0, null);
            Roots.Add(chunk);
            pos = chunk.EndOffset;
            if (chunk.Type == TrailerType) break;
        }
        TailOffset = pos;

        // If no chunk starts at offset 200, the file is treated as the legacy layout: nothing more
        // is parsed and no warning is added.
        if (Roots.Count == 0)
        {
            IsLegacy = true;
            return;
        }
        // A mismatch does not fail the read; it is only recorded in Warnings.
        if (pos != IndexOffset)
            Warnings.Add($"Chunk-Ende 0x{pos:X} stimmt nicht mit dem Index-Zeiger 0x{IndexOffset:X} überein.");
    }

    public static CxContainer Read(Stream stream) => new(stream);

    /// <summary>Nutzdaten des Chunks (roh).</summary>
    public byte[] ReadPayload(CxChunk chunk)
    {
        // Ensures the long length fits in one byte array before allocating.
        if (chunk.PayloadLength > Array.MaxLength)
            throw new InvalidDataException("Chunk grösser als 2 GB.");
        var buf = new byte[chunk.PayloadLength];
        _stream.Position = chunk.PayloadOffset;
        _stream.ReadExactly(buf);
        return buf;
    }

    /// <summary>Nutzdaten begrenzt (für Diagnosezwecke).</summary>
    public byte[] ReadPayload(CxChunk chunk, int maxLength)
    {
        // Reads at most maxLength bytes from the start of the payload.
        var buf = new byte[Math.Min(chunk.PayloadLength, maxLength)];
        _stream.Position = chunk.PayloadOffset;
        _stream.ReadExactly(buf);
        return buf;
    }

    /// <summary>Bytes nach den Chunks (Trailer).</summary>
    public byte[] ReadTail()
    {
        // Empty when the chunks run to the end of the stream. For a legacy file it is everything
        // after offset 200.
        var buf = new byte[Math.Max(0, Length - TailOffset)];
        _stream.Position = TailOffset;
        _stream.ReadExactly(buf);
        return buf;
    }

    /// <summary>Gesamtlänge des Chunks an pos, oder -1.</summary>
    private long ChunkLengthAt(long pos, long limit)
    {
        // Returns -1 if the header runs past limit, lacks the marker, or has a length field below
        // LengthBase + 4. Passing limit lets TilesExactly keep children inside their parent.
        if (pos + ChunkHeaderSize > limit) return -1;
        _stream.Position = pos;
        _stream.ReadExactly(_head);
        if (!_head.AsSpan(0, 16).SequenceEqual(ChunkGuid)) return -1;
        uint fieldLength = BinaryPrimitives.ReadUInt32LittleEndian(_head.AsSpan(16));
        if (fieldLength < LengthBase + 4) return -1;
        // The field stores DeclaredLength - 24 + LengthBase. For example, 2_425_960 gives
        // 2_425_960 - 2_425_856 + 24 = 128 bytes; the check above makes 28, an empty payload, the
        // minimum.
        long length = fieldLength - LengthBase + 24;
        if (pos + length > limit) return -1;
        return length;
    }

    private bool IsChunkAt(long pos, long limit) => ChunkLengthAt(pos, limit) >= 0;

    private CxChunk ReadChunk(long pos, int depth, CxChunk? parent)
    {
        if (depth > 64) throw new InvalidDataException("Chunks zu tief verschachtelt.");

        // This call also refills _head, which the initializer below reads for Type and Sequence.
        // It must run before TilesExactly or any child read, because those overwrite the buffer.
        long declared = ChunkLengthAt(pos, Length);  // Kopf wurde vorher geprüft
        var chunk = new CxChunk
        {
            Index = All.Count,
            Depth = depth,
            Offset = pos,
            DeclaredLength = declared,
            Type = BinaryPrimitives.ReadUInt32LittleEndian(_head.AsSpan(20)),
            Sequence = BinaryPrimitives.ReadUInt32LittleEndian(_head.AsSpan(24)),
            Parent = parent,
        };
        All.Add(chunk);

        // Unterchunks liegen direkt aufeinander und nehmen die Nutzdaten genau ein.
        long payload = chunk.PayloadOffset;
        // A payload becomes a subtree only if it is at least one header long and chunks cover it
        // exactly from start to end; otherwise it stays raw data.
        if (chunk.PayloadLength >= ChunkHeaderSize && TilesExactly(payload, chunk.EndOffset))
        {
            chunk.IsContainer = true;
            while (payload < chunk.EndOffset)
            {
                var child = ReadChunk(payload, depth + 1, chunk);
                chunk.Children.Add(child);
                payload = child.EndOffset;
            }
        }
        return chunk;
    }

    private bool TilesExactly(long pos, long end)
    {
        while (pos < end)
        {
            // Lengths are checked against end, so a child crossing the parent's boundary makes the
            // whole payload count as non-container.
            long length = ChunkLengthAt(pos, end);
            if (length < 0) return false;
            pos += length;
        }
        return pos == end;
    }

    /// <summary>Sucht vorne im Chunk-Inhalt den Namens-String (UInt32 Länge + UTF-16LE).</summary>
    public static string? FindName(ReadOnlySpan<byte> payload)
    {
        // Tries a 32-bit length prefix at offsets 0, 4, 8, 12 and 16, as long as the prefix plus 4
        // more bytes fit in the payload.
        for (int pos = 0; pos <= 16 && pos + 8 <= payload.Length; pos += 4)
        {
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(payload[pos..]);
            // The prefix counts bytes: even, from 4 to 512, which is 2 to 256 UTF-16 characters;
            // e.g. 10 means 5 characters.
            if (length < 4 || length > 512 || (length & 1) != 0) continue;
            if (pos + 4 + length > payload.Length) continue;
            var chars = new char[length / 2];
            bool printable = true;
            for (int i = 0; i < chars.Length && printable; i++)
            {
                char c = (char)BinaryPrimitives.ReadUInt16LittleEndian(payload[(pos + 4 + i * 2)..]);
                // A control character, DEL, or a code unit at or above 0x3000 rejects this offset,
                // and the outer loop tries the next one.
                printable = c >= ' ' && c < 0x3000 && c != '\x7f';
                chars[i] = c;
            }
            if (printable) return new string(chars);
        }
        return null;
    }

    internal static string ReadUtf16(ReadOnlySpan<byte> bytes, int maxChars)
    {
        var sb = new StringBuilder();
        for (int pos = 0; pos + 1 < bytes.Length && sb.Length < maxChars; pos += 2)
        {
            char c = (char)BinaryPrimitives.ReadUInt16LittleEndian(bytes[pos..]);
            // Stops at the first unit outside printable ASCII, so the result ends at a NUL or any
            // other non-ASCII character.
            if (c < ' ' || c >= 0x7f) break;
            sb.Append(c);
        }
        return sb.ToString();
    }
}
