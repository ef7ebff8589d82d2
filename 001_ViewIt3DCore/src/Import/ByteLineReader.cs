using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Pulls a stream apart on line feeds while handing the caller spans into a
/// buffer it already owns, so reading allocates nothing per line.
/// </summary>
internal sealed class ByteLineReader : IDisposable
{
    private readonly Stream _stream;
    private byte[] _buffer;
    private int _start;
    private int _end;
    private bool _eof;

    public ByteLineReader(Stream stream)
    {
        _stream = stream;
        _buffer = new byte[1 << 20];
    }

    /// <summary>
    /// Bytes the caller has consumed: the stream position minus what is buffered but not yet handed
    /// out.
    /// </summary>
    public long Position => _stream.Position - (_end - _start);
    public long Length => _stream.Length;

    /// <summary>
    /// The next line without its terminator (a trailing carriage return is
    /// dropped as well, so files written with CRLF parse the same). False at
    /// the end, which also covers a file that stops mid-line.
    /// </summary>
    public bool TryReadLine(out ReadOnlySpan<byte> line)
    {
        while (true)
        {
            var window = _buffer.AsSpan(_start, _end - _start);
            int newline = window.IndexOf((byte)'\n');
            if (newline >= 0)
            {
                // The span points into _buffer and stays valid only until the next call, because
                // Fill may move or resize the buffer.
                line = TrimCr(window[..newline]);
                _start += newline + 1;
                return true;
            }

            if (_eof)
            {
                if (window.Length == 0)
                {
                    line = default;
                    return false;
                }
                // A last line without a line feed is still returned; the call after it returns
                // false.
                line = TrimCr(window);
                _start = _end;
                return true;
            }

            Fill();
        }
    }

    private void Fill()
    {
        int pending = _end - _start;
        // Moves the unconsumed tail to the front so the read below has as much room as possible.
        if (_start > 0)
        {
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, pending);
            _start = 0;
            _end = pending;
        }

        // After compaction this is reached only when a single line fills the whole buffer, so
        // lines longer than 1 MiB double it.
        if (_end == _buffer.Length) Array.Resize(ref _buffer, _buffer.Length * 2);

        int read = _stream.Read(_buffer, _end, _buffer.Length - _end);
        // A read of 0 is the only end-of-stream signal; a short read just loops back to search
        // again.
        if (read == 0) _eof = true;
        _end += read;
    }

    private static ReadOnlySpan<byte> TrimCr(ReadOnlySpan<byte> s) =>
        s.Length > 0 && s[^1] == '\r' ? s[..^1] : s;

    public void Dispose() => _stream.Dispose();
}
