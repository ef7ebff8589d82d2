/*
 * Reads the data part of a CSF file as a flat sequence of records, decompressing it with Zstd, or
 * with GZip when reading from the start of the file. The decompressed data is a series of 16-byte
 * heads. A section head opens a group and gives its record count, an encrypted head is followed by
 * bytes that are skipped, and a record head gives index, kind and byte length. Callers loop on
 * MoveNext and may then call ReadBytes or ReadArray for the current record; whatever they leave
 * unread is skipped by the next MoveNext. FindSection needs no instance: it finds the file offset
 * of the Zstd frame that opens a section, which can then be passed as start to a new reader.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using ViewIt3D.Core.Localization;
using ZstdSharp;

namespace ViewIt3D.Core.Import.Csf;

/// <summary>
/// Ein Datensatz der CSF-Datei: sein Abschnitt, seine Nummer, seine Art und seine Länge.
/// </summary>
internal readonly record struct CsfRecord(
    uint Section,
    uint Index,
    uint Kind,
    long Length);

/// <summary>
/// Liest den Datenteil einer CSF-Datei Datensatz für Datensatz.
/// </summary>
internal sealed class CsfRecordReader : IDisposable
{
    /// <summary>
    /// Values compared with the first four bytes of each 16-byte head to tell encrypted blocks,
    /// section heads and the older format apart.
    /// </summary>
    private const uint MagicEncrypted = 100337147;
    private const uint MagicSection = 83625212;
    private const uint MagicLegacy = 42424242;

    private readonly FileStream _file;
    private readonly Stream _data;
    /// <summary>
    /// Section number given to every record until the next section head.
    /// </summary>
    private uint _section;
    /// <summary>
    /// Records still to come in the current section; the next head is read only when this reaches
    /// zero.
    /// </summary>
    private ulong _left;
    /// <summary>
    /// Bytes of the current record not yet read; ReadArray can leave a remainder, which MoveNext
    /// skips.
    /// </summary>
    private long _pending;
    /// <summary>
    /// Only the first head must carry a known value; after that an unknown value ends the reading
    /// quietly.
    /// </summary>
    private bool _started;
    private readonly long _start;

    /// <summary>Kennung eines Zstd-Rahmens.</summary>
    private static ReadOnlySpan<byte> ZstdMagic => [0x28, 0xB5, 0x2F, 0xFD];

    /// <summary>
    /// Shared buffer for section and record heads.
    /// </summary>
    private readonly byte[] _head = new byte[16];
    /// <summary>
    /// Scratch space for discarded bytes.
    /// </summary>
    private readonly byte[] _skip = new byte[1024 * 1024];

    /// <param name="path">CSF-Datei.</param>
    /// <param name="start">Beginn des Datenteils in der Datei.</param>
    public CsfRecordReader(string path, long start = 0)
    {
        _start = start;
        _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        Span<byte> magic = stackalloc byte[4];
        // The Zstd test uses the first four bytes of the file, even when start is not zero; the
        // GZip test below is used only when start is zero.
        int header = _file.ReadAtLeast(magic, 4, throwOnEndOfStream: false);
        _file.Position = start;
        Stream? data = null;
        if (header >= 4 && magic.SequenceEqual(ZstdMagic))
        {
            data = new DecompressionStream(_file, leaveOpen: true, bufferSize: 0);
        }
        else if (start == 0 && header >= 2 && magic[0] == 31 && magic[1] == 139)
        {
            data = new GZipStream(_file, CompressionMode.Decompress, leaveOpen: true);
        }
        if (data is null)
        {
            // The constructor throws, so the caller never gets an object to dispose; the file is
            // closed here.
            _file.Dispose();
            throw new ImportException(L.T("Das ist keine lesbare Creaform-Sitzungsdatei (CSF)."));
        }
        // The file was opened with leaveOpen, so Dispose closes this stream and the file one after
        // the other.
        _data = new BufferedStream(data, 1024 * 1024);
    }

    /// <summary>
    /// Sucht vom Ende der Datei her den Zstd-Rahmen, mit dem der Abschnitt <paramref name="section"/>
    /// beginnt; -1, wenn keiner gefunden wird.
    /// </summary>
    public static long FindSection(string path, uint section, CancellationToken cancel = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.RandomAccess);
        long length = stream.Length;
        // Each window is 4 MiB plus three bytes, so a frame mark that crosses into the next window
        // is still found whole.
        var probe = new byte[(4 * 1024 * 1024) + 3];
        if (length < 20
            || stream.ReadAtLeast(probe.AsSpan(0, 4), 4, throwOnEndOfStream: false) < 4
            || !probe.AsSpan(0, 4).SequenceEqual(ZstdMagic))
        {
            return -1;
        }

        // Gesucht wird im letzten Viertel der Datei, mindestens aber im letzten Gigabyte.
        long limit = Math.Max(0, length - Math.Max(1024L * 1024 * 1024, length / 4));
        for (long end = length; end > limit; end -= 4 * 1024 * 1024)
        {
            cancel.ThrowIfCancellationRequested();
            long from = Math.Max(0, end - (4 * 1024 * 1024));
            int count = (int)Math.Min(length - from, end - from + 3);
            stream.Position = from;
            stream.ReadExactly(probe, 0, count);

            var span = probe.AsSpan(0, count);
            while (true)
            {
                // Searching from the back of each window finds the frame nearest the end of the
                // file first.
                int found = span.LastIndexOf(ZstdMagic);
                if (found < 0)
                {
                    break;
                }
                if (StartsSection(path, from + found, section))
                {
                    return from + found;
                }
                // Keeping only three bytes of the match drops it from the next search, while
                // earlier matches stay in the span.
                span = span[..(found + 3)];
            }
        }
        return -1;
    }

    /// <summary>
    /// Rejects byte patterns inside compressed data that only look like a frame mark: it
    /// decompresses 16 bytes and needs a section head with the wanted number and a record count
    /// above zero.
    /// </summary>
    private static bool StartsSection(string path, long position, uint section)
    {
        try
        {
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            source.Position = position;
            using var zstd = new DecompressionStream(source, 0, true, true);
            Span<byte> buffer = stackalloc byte[16];
            return zstd.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false) == 16
                && BinaryPrimitives.ReadUInt32LittleEndian(buffer) == CsfRecordReader.MagicSection
                && BinaryPrimitives.ReadUInt32LittleEndian(buffer[4..]) == section
                && BinaryPrimitives.ReadUInt64LittleEndian(buffer[8..]) != 0;
        }
        catch (Exception e) when (e is ZstdException or IOException or InvalidDataException)
        {
            // A decoding or read error just means the position is no frame start.
            return false;
        }
    }

    /// <summary>Anzahl der übersprungenen verschlüsselten Bytes samt ihren Köpfen.</summary>
    public long EncryptedBytes { get; private set; }

    /// <summary>Anzahl der Bytes in Abschnittsköpfen.</summary>
    public long SectionHeadBytes { get; private set; }

    /// <summary>Anteil der bereits gelesenen Datei, zwischen 0 und 1.</summary>
    public double Progress => _file.Length > _start
        ? (double)(_file.Position - _start) / (_file.Length - _start)
        : 1;

    /// <summary>Geht zum nächsten Datensatz; verschlüsselte Teile werden übersprungen.</summary>
    public bool MoveNext(out CsfRecord record)
    {
        record = default;
        // Drops the rest of the previous record so the stream sits on the next head.
        Skip(_pending);
        _pending = 0;

        while (_left == 0)
        {
            if (!TryRead(_head))
            {
                return false;
            }
            uint magic = BinaryPrimitives.ReadUInt32LittleEndian(_head);
            uint section = BinaryPrimitives.ReadUInt32LittleEndian(_head.AsSpan(4));
            ulong length = BinaryPrimitives.ReadUInt64LittleEndian(_head.AsSpan(8));

            if (!_started && magic == MagicLegacy)
            {
                throw new ImportException(L.T("Diese CSF-Datei hat das ältere Format von VXelements bis Version 10. Gelesen wird bisher nur das aktuelle Format (VXelements 11 und neuer, Creaform.OS)."));
            }
            if (!_started && magic != MagicEncrypted && magic != MagicSection)
            {
                throw new ImportException(L.T("Das Format dieser CSF-Datei ist nicht bekannt."));
            }
            _started = true;

            if (magic == MagicEncrypted)
            {
                // For an encrypted head the length is a byte count, not a record count; those
                // bytes and the 16-byte head are counted and passed over.
                Skip((long)length);
                EncryptedBytes += (long)length + 16;
                continue;
            }
            if (magic != MagicSection)
            {
                return false;
            }

            SectionHeadBytes += 16;
            _section = section;
            // For a section head the length is the number of records that follow.
            _left = length;
        }

        Read(_head);
        _left--;
        long length2 = (long)BinaryPrimitives.ReadUInt64LittleEndian(_head.AsSpan(8));
        // A stored length above long.MaxValue turns negative in the cast and is treated as damage.
        if (length2 < 0)
        {
            throw new ImportException(L.T("Die CSF-Datei ist beschädigt."));
        }
        record = new CsfRecord(
            _section,
            BinaryPrimitives.ReadUInt32LittleEndian(_head),
            BinaryPrimitives.ReadUInt32LittleEndian(_head.AsSpan(4)),
            length2);
        _pending = length2;
        return true;
    }

    /// <summary>Liest den Inhalt des aktuellen Datensatzes als Bytes.</summary>
    public byte[] ReadBytes()
    {
        if (_pending > Array.MaxLength)
        {
            throw new ImportException(L.T("Ein Datensatz der CSF-Datei ist zu groß."));
        }
        var bytes = new byte[_pending];
        Read(bytes);
        _pending = 0;
        return bytes;
    }

    /// <summary>Liest den Inhalt des aktuellen Datensatzes als Feld von <typeparamref name="T"/>.</summary>
    public T[] ReadArray<T>() where T : unmanaged
    {
        int elementSize = Marshal.SizeOf<T>();
        // Example: with 14 bytes pending and 4-byte elements, 3 elements are read and 2 bytes stay
        // pending.
        long count = _pending / elementSize;
        if (count > Array.MaxLength)
        {
            throw new ImportException(L.T("Ein Datensatz der CSF-Datei ist zu groß."));
        }
        var result = new T[count];
        Read(MemoryMarshal.AsBytes(result.AsSpan()));
        _pending -= count * elementSize;
        return result;
    }

    private bool TryRead(Span<byte> buffer)
    {
        int done = 0;
        while (done < buffer.Length)
        {
            int read = _data.Read(buffer[done..]);
            if (read == 0)
            {
                break;
            }
            done += read;
        }
        // Returns false only when not one byte came before the end, a clean end; a partly filled
        // buffer means a cut-off file.
        if (done == 0)
        {
            return false;
        }
        if (done < buffer.Length)
        {
            throw new ImportException(L.T("Die CSF-Datei ist unvollständig."));
        }
        return true;
    }

    /// <summary>
    /// Here even a clean end is an error, since the caller expects data.
    /// </summary>
    private void Read(Span<byte> buffer)
    {
        if (!TryRead(buffer))
        {
            throw new ImportException(L.T("Die CSF-Datei ist unvollständig."));
        }
    }

    private void Skip(long count)
    {
        while (count > 0)
        {
            // Reads in chunks of at most the scratch buffer size; an early end throws.
            int read = _data.Read(_skip, 0, (int)Math.Min(count, _skip.Length));
            if (read == 0)
            {
                throw new ImportException(L.T("Die CSF-Datei ist unvollständig."));
            }
            count -= read;
        }
    }

    public void Dispose()
    {
        _data.Dispose();
        _file.Dispose();
    }
}
