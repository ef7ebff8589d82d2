using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Object File Format (.off), a line based ASCII format.
/// </summary>
public sealed class OffImporter : IImporter
{
    public string Description => "Object File Format";
    public IReadOnlyList<string> Extensions { get; } = [".off"];

    [StructLayout(LayoutKind.Auto)]
    private struct OffReader { public ByteLineReader reader; }

    /// <summary>
    /// Returns the next line holding a token, with any comment from '#' on removed, or false at the
    /// end of the input.
    /// </summary>
    private static bool NextDataLine(out ReadOnlySpan<byte> line, ref OffReader d)
    {
        while (d.reader.TryReadLine(out line))
        {
            var hash = line.IndexOf((byte)'#');
            if (hash >= 0) line = line[..hash];
            // The copy lets the probe for a token leave the line itself unconsumed.
            var copy = line;
            if (Tokens.NextWs(ref copy, out _)) return true;
        }
        return false;
    }
}
