// Stand-in for the ACadSharp package (ACadSharp.IO.DwgReader), written from ViewIt3D's callers
// (Import/DwgImporter.cs); not the real library. Decoding binary DWG would outgrow all its callers,
// so this reader only tells a DWG file by its version tag and reports that it can't read it.
using System.Text;

namespace ACadSharp.IO;

public sealed class DwgReader
{
    private DwgReader() { }

    /// <summary>Reports an error notification and throws <see cref="NotSupportedException"/>: the
    /// stand-in decodes no DWG. The message names the file's version tag, or says it is no DWG.</summary>
    public static CadDocument Read(string path, NotificationEventHandler? notification = null)
    {
        var head = new byte[6];
        int read;
        using (var stream = File.OpenRead(path)) read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        var tag = Encoding.ASCII.GetString(head, 0, read);
        var message = read == 6 && tag.StartsWith("AC") && tag[2..].All(char.IsAsciiDigit)
            ? $"DWG ({tag}) is not decoded by this build (ACadSharp stand-in); save the drawing as DXF to open it."
            : "The file is not a DWG drawing.";
        notification?.Invoke(new DwgReader(), new NotificationEventArgs(message, NotificationType.Error));
        throw new NotSupportedException(message);
    }
}
