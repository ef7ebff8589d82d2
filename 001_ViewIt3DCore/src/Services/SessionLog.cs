using System.Diagnostics;
using System.Text;

namespace ViewIt3D.Core.Services;

/// <summary>
/// The session log of this process: one time-stamped line per event, flushed at once, so a crash
/// loses nothing. Before <see cref="Start"/> and after <see cref="End"/> every write is a no-op.
/// </summary>
public static class SessionLog
{
    /// <summary>The last line of a session that ended in order.</summary>
    private const string CleanEnd = "Ende sauber";
    private static readonly object Gate = new();
    private static StreamWriter? _writer;

    public static bool IsRunning
    {
        get { lock (Gate) return _writer is not null; }
    }

    /// <summary>
    /// Opens <paramref name="path"/> and writes the header lines. If the file can't be opened the
    /// log stays off and <see cref="IsRunning"/> false.
    /// </summary>
    public static void Start(string path, IEnumerable<string> header)
    {
        lock (Gate)
        {
            if (_writer is not null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                // FileShare.Read lets the watchdog and the crash check read along while this
                // process writes; IsInUse asks for no sharing, so it fails until the writer closes.
                var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return;
            }
        }

        foreach (string line in header) Write(line);
    }

    /// <summary>Writes one line; line breaks in <paramref name="text"/> are folded into it.</summary>
    public static void Write(string text)
    {
        lock (Gate)
        {
            if (_writer is null) return;
            // A full disk must not throw into the caller; the line is lost, the program goes on.
            try { _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {text.ReplaceLineEndings(" ")}"); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Writes "&gt; text" now and "&lt; text (n ms)" on dispose. Around a native call that crashes,
    /// the log ends with the opening line, which names the place.
    /// </summary>
    public static IDisposable Scope(string text)
    {
        Write("> " + text);
        return new Span(text, Stopwatch.GetTimestamp());
    }

    /// <summary>Writes the clean-end marker and closes the file.</summary>
    public static void End()
    {
        lock (Gate)
        {
            if (_writer is null) return;
            try { _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {CleanEnd}"); }
            catch (IOException) { }
            _writer.Dispose();
            _writer = null;
        }
    }

    /// <summary>True while any process holds the file open (its writer or a watchdog).</summary>
    public static bool IsInUse(string path)
    {
        try
        {
            // Sharing nothing conflicts with every open handle, the writer's and the watchdog's.
            using var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>True when the last line of the log is the clean-end marker.</summary>
    public static bool EndedCleanly(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the tail matters; 256 bytes hold the last line's time stamp and marker.
            stream.Seek(Math.Max(0, stream.Length - 256), SeekOrigin.Begin);
            string tail = new StreamReader(stream, Encoding.UTF8).ReadToEnd().TrimEnd();
            return tail.EndsWith(" " + CleanEnd, StringComparison.Ordinal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private sealed class Span(string text, long started) : IDisposable
    {
        public void Dispose() => Write($"< {text} ({Stopwatch.GetElapsedTime(started).TotalMilliseconds:0} ms)");
    }
}
