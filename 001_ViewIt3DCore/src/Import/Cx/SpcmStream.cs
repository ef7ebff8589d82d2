using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ViewIt3D.Core.Import.Cx;

/// <summary>
/// Eine mit <c>spcm</c> eingeleitete Tabelle blockweise mit LZ4 komprimierter Daten.
/// </summary>
public sealed class SpcmStream
{
    /// <summary>Größe des Vorspanns einer komprimierten Tabelle.</summary>
    public const int HeaderSize = 32;

    /// <summary>Größe eines Eintrags der Blocktabelle.</summary>
    public const int EntrySize = 24;

    /// <summary>Die vier Zeichen, die die Tabelle einleiten.</summary>
    private static ReadOnlySpan<byte> Magic => "spcm"u8;

    /// <summary>Ort der Tabelle im Puffer.</summary>
    public int Offset { get; private init; }

    /// <summary>Breite der Einträge, in die die entpackten Daten zerfallen.</summary>
    public int ElementSize { get; private init; }

    /// <summary>Ein noch unbekanntes Feld des Vorspanns.</summary>
    public uint Field8 { get; private init; }

    /// <summary>Anzahl der Blöcke.</summary>
    public int BlockCount { get; private init; }

    /// <summary>Gesamtlänge der komprimierten Daten.</summary>
    public long CompressedSize { get; private init; }

    /// <summary>Gesamtlänge der entpackten Daten.</summary>
    public int UncompressedSize { get; private init; }

    /// <summary>Ort des ersten komprimierten Bytes.</summary>
    public int DataOffset => Offset + HeaderSize + (BlockCount * EntrySize);

    /// <summary>Ort des ersten Bytes hinter den komprimierten Daten.</summary>
    public int EndOffset => (int)(DataOffset + CompressedSize);

    /// <summary>Anzahl der Einträge, in die die entpackten Daten zerfallen.</summary>
    public long ElementCount => UncompressedSize / Math.Max(1, ElementSize);

    /// <summary>
    /// Findet alle gültigen Tabellen im Puffer.
    /// </summary>
    public static List<SpcmStream> FindAll(byte[] buffer)
    {
        var found = new List<SpcmStream>();
        var cursor = 0;
        while (cursor < buffer.Length)
        {
            var index = buffer.AsSpan(cursor).IndexOf(Magic);
            if (index < 0)
            {
                break;
            }

            var position = cursor + index;
            var stream = TryParse(buffer, position);
            if (stream is null)
            {
                // A rejected match advances by one byte only, so a table starting inside the false
                // match is still found.
                cursor = position + 1;
                continue;
            }

            found.Add(stream);
            // Jumps past the whole table, so bytes inside compressed data that happen to read as
            // the magic are never parsed.
            cursor = stream.EndOffset;
        }
        return found;
    }

    /// <summary>Liest die Tabelle, die an <paramref name="pos"/> stehen muß, aus einem Strom.</summary>
    /// <remarks>
    /// Liest nur Vorspann und Blocktabelle; die Summen der Einträge müssen stimmen.
    /// </remarks>
    public static Header? Probe(Stream stream, long pos)
    {
        // On success the stream is left at the first compressed byte.
        var length = stream.Length;
        if (pos < 0 || pos + HeaderSize > length)
        {
            return null;
        }

        Span<byte> header = stackalloc byte[HeaderSize];
        stream.Position = pos;
        stream.ReadExactly(header);
        // The 16-bit field after the magic must equal the header size, 32.
        if (!header[..4].SequenceEqual(Magic) || BinaryPrimitives.ReadUInt16LittleEndian(header[4..]) != HeaderSize)
        {
            return null;
        }

        var elementSize = BinaryPrimitives.ReadUInt16LittleEndian(header[6..]);
        var blockCount = BinaryPrimitives.ReadUInt32LittleEndian(header[12..]);
        var compressedSize = BinaryPrimitives.ReadUInt64LittleEndian(header[16..]);
        var uncompressedSize = BinaryPrimitives.ReadUInt64LittleEndian(header[24..]);

        // Caps the block table at 1,000,000 entries, so at most 24,000,000 bytes are read into
        // memory.
        if (elementSize == 0 || blockCount == 0 || blockCount > 1_000_000)
        {
            return null;
        }
        var dataOffset = pos + HeaderSize + (blockCount * 24L);
        // Compared by subtraction so that offset plus size cannot overflow; the first test keeps
        // the difference non-negative.
        if (dataOffset > length || compressedSize > (ulong)(length - dataOffset))
        {
            return null;
        }
        if (uncompressedSize > (ulong)Array.MaxLength)
        {
            return null;
        }

        var entries = new byte[blockCount * EntrySize];
        stream.ReadExactly(entries);

        long compressedTotal = 0, uncompressedTotal = 0;
        for (var i = 0; i < blockCount; i++)
        {
            var entry = entries.AsSpan(i * EntrySize, EntrySize);
            var compressedLength = BinaryPrimitives.ReadUInt32LittleEndian(entry);
            var uncompressedLength = BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
            // Each entry's offsets must equal the running sums of the block lengths before it, so
            // blocks lie back to back without gap or overlap. Example: compressed lengths 100 and
            // 80 require compressed offsets 0 and 100.
            if ((long)BinaryPrimitives.ReadUInt64LittleEndian(entry[8..]) != compressedTotal
                || (long)BinaryPrimitives.ReadUInt64LittleEndian(entry[16..]) != uncompressedTotal)
            {
                return null;
            }
            compressedTotal += compressedLength;
            uncompressedTotal += uncompressedLength;
        }
        // The summed block lengths must match the totals in the header.
        if (compressedTotal != (long)compressedSize || uncompressedTotal != (long)uncompressedSize)
        {
            return null;
        }
        return new Header(pos, elementSize, (int)blockCount, compressedTotal, uncompressedTotal);
    }

    /// <summary>
    /// Liest die Tabelle an <paramref name="pos"/> aus dem Puffer; <c>null</c>, wenn dort keine gültige steht.
    /// </summary>
    public static SpcmStream? TryParse(byte[] buffer, int pos)
    {
        var length = (long)buffer.Length;
        if (pos < 0 || pos + HeaderSize > length)
        {
            return null;
        }
        var header = buffer.AsSpan(pos, HeaderSize);
        if (!header[..4].SequenceEqual(Magic))
        {
            return null;
        }
        if (BinaryPrimitives.ReadUInt16LittleEndian(header[4..]) != HeaderSize)
        {
            return null;
        }

        var elementSize = BinaryPrimitives.ReadUInt16LittleEndian(header[6..]);
        var blockCount = BinaryPrimitives.ReadUInt32LittleEndian(header[12..]);
        var compressedSize = BinaryPrimitives.ReadUInt64LittleEndian(header[16..]);
        var uncompressedSize = BinaryPrimitives.ReadUInt64LittleEndian(header[24..]);

        // At most 10,000,000 entries, so the table spans at most 240,000,000 bytes.
        if (elementSize == 0 || blockCount == 0 || blockCount > 10_000_000)
        {
            return null;
        }

        var tableEnd = pos + HeaderSize + (blockCount * 24L);
        // As in Probe, subtraction avoids overflow; the first test keeps the difference
        // non-negative.
        if (tableEnd > length || compressedSize > (ulong)(length - tableEnd))
        {
            return null;
        }
        // Keeps the unpacked size within one array, so the cast to int below loses no bits.
        if (uncompressedSize > (ulong)Array.MaxLength)
        {
            return null;
        }

        var result = new SpcmStream
        {
            Offset = pos,
            ElementSize = elementSize,
            Field8 = BinaryPrimitives.ReadUInt32LittleEndian(header[8..]),
            BlockCount = (int)blockCount,
            CompressedSize = (long)compressedSize,
            UncompressedSize = (int)uncompressedSize,
        };

        long packed = 0, unpacked = 0;
        for (var i = 0; i < result.BlockCount; i++)
        {
            var entry = buffer.AsSpan(pos + HeaderSize + (i * SpcmStream.EntrySize), SpcmStream.EntrySize);
            var compressedLength = BinaryPrimitives.ReadUInt32LittleEndian(entry);
            var uncompressedLength = BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);

            // Same rule as in Probe: offsets equal the running sums. This keeps every block's
            // source and target inside the buffer and apart from the others, which lets Decompress
            // write blocks in parallel.
            if ((long)BinaryPrimitives.ReadUInt64LittleEndian(entry[8..]) != packed
                || (long)BinaryPrimitives.ReadUInt64LittleEndian(entry[16..]) != unpacked)
            {
                return null;
            }
            packed += compressedLength;
            unpacked += uncompressedLength;
        }

        if (packed != result.CompressedSize || unpacked != result.UncompressedSize)
        {
            return null;
        }

        return result;
    }

    /// <summary>
    /// Packt diesen Block aus <paramref name="buffer"/> aus. Blöcke sind voneinander unabhängig,
    /// also parallel; das Ergebnis bleibt in Blockfolge zusammengefügt.
    /// </summary>
    public byte[] Decompress(byte[] buffer, List<string> problems, CancellationToken cancellation = default)
    {
        // Must be called with the buffer given to TryParse, since the block entries are read from
        // it again without checks.
        var result = new byte[UncompressedSize];
        var table = Offset + HeaderSize;
        var data = DataOffset;
        var elementSize = ElementSize;
        // Blocks report from several threads at once; sorting by block number below gives the
        // messages a stable order.
        var found = new ConcurrentBag<(int Block, string Message)>();

        // On cancellation Parallel.For throws OperationCanceledException before anything is added
        // to problems.
        Parallel.For(0, BlockCount, new ParallelOptions { CancellationToken = cancellation }, i =>
        {
            var entry = buffer.AsSpan(table + (i * SpcmStream.EntrySize), SpcmStream.EntrySize);
            var compressedLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry);
            var uncompressedLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
            var from = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry[8..]);
            var to = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry[16..]);

            var source = buffer.AsSpan((int)(data + from), compressedLength);
            var destination = result.AsSpan((int)to, uncompressedLength);
            var length = Lz4Block.Decode(source, destination);

            if (length != uncompressedLength)
            {
                // Gleich lange Blöcke werden als unkomprimiert übernommen.
                if (compressedLength == uncompressedLength)
                {
                    source.CopyTo(destination);
                    found.Add((i, $"Block {i}: kein LZ4, als Rohdaten übernommen (Annahme)"));
                }
                else
                {
                    // The failure is only reported; the result is still returned.
                    found.Add((i, $"Block {i}: LZ4 lieferte {length} statt {uncompressedLength} Bytes"));
                }
                return;
            }

            // An element size of 1 has a single lane, so there is nothing to undo.
            if (elementSize > 1)
            {
                // Lanes have equal width only when the length divides evenly; otherwise the block
                // stays shuffled and is reported.
                if (uncompressedLength % elementSize == 0)
                {
                    Unshuffle(destination, elementSize);
                }
                else
                {
                    found.Add((i, $"Block {i}: Länge {uncompressedLength} nicht durch Elementgrösse {elementSize} teilbar, Byte-Shuffle nicht aufgelöst"));
                }
            }
        });

        foreach (var (_, message) in found.OrderBy(f => f.Block))
        {
            problems.Add(message);
        }

        return result;
    }

    /// <summary>
    /// Macht den Byte-Shuffle eines Blocks an Ort und Stelle rückgängig: die nach Byteposition
    /// getrennten Bahnen werden wieder zu Elementen von <paramref name="elementSize"/> Bytes.
    /// </summary>
    private static void Unshuffle(Span<byte> block, int elementSize)
    {
        var stride = block.Length / elementSize;
        // The copy is needed because writing in place would overwrite lane bytes that are still to
        // be read.
        var copy = block.ToArray();
        for (var lane = 0; lane < elementSize; lane++)
        {
            var from = lane * stride;
            for (var i = 0; i < stride; i++)
            {
                // Lane byte i becomes byte lane of element i. Example with element size 4 and 12
                // bytes: stride 3, so a0 a1 a2 b0 b1 b2 c0 c1 c2 d0 d1 d2 becomes a0 b0 c0 d0 a1
                // b1 c1 d1 a2 b2 c2 d2.
                block[(i * elementSize) + lane] = copy[from + i];
            }
        }
    }

    /// <summary>Vorspann einer Tabelle, wie <see cref="Probe"/> ihn aus einem Strom liest.</summary>
    public readonly record struct Header(long Offset, int ElementSize, int BlockCount, long CompressedSize, long UncompressedSize)
    {
        /// <summary>Ort des ersten Bytes hinter den komprimierten Daten.</summary>
        public long EndOffset => Offset + HeaderSize + (BlockCount * 24L) + CompressedSize;

        /// <summary>Anzahl der Einträge, in die die entpackten Daten zerfallen.</summary>
        public long ElementCount => UncompressedSize / Math.Max(1, ElementSize);
    }
}
