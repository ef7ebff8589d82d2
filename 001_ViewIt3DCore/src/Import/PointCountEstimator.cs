using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ViewIt3D.Core.Import;

/// <summary>Cheap point count for progress reporting (streaming only): exact from a header where one
/// holds the count (LAS/LAZ, E57 sum, PLY header), estimated from file size for unstructured ASCII
/// (.pts/.xyz/.txt/.csv — a coarse percentage is all the status bar needs). -1 = unknown.</summary>
public static class PointCountEstimator
{
    public static long Estimate(string path)
    {
        try
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            long size = new FileInfo(path).Length;
            switch (ext)
            {
                case ".las" or ".laz":
                    // A file shorter than the buffer leaves the trailing bytes zero instead of
                    // throwing.
                    byte[] hdr = new byte[375];
                    using (var fs = File.OpenRead(path)) fs.ReadAtLeast(hdr, hdr.Length, throwOnEndOfStream: false);
                    var h = LasImporter.ReadHeader(hdr);
                    return h?.PointCount ?? -1;

                case ".e57":
                    // The estimate is the sum of recordCount over every "points" element. A
                    // missing or unparseable count adds 0.
                    using (var file = new E57Importer.PagedFile(path))
                        return file.ReadXml().Descendants()
                            .Where(e => e.Name.LocalName == "points")
                            .Sum(e => long.TryParse(e.Attribute("recordCount")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : 0);

                case ".ply":
                    using (var fs = File.OpenRead(path))
                    {
                        // Only the first 8192 bytes are read. If the vertex line lies past that,
                        // the result is -1.
                        byte[] head = new byte[(int)Math.Min(size, 8192)];
                        fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
                        string text = System.Text.Encoding.ASCII.GetString(head);
                        // A zero face count is still treated as a point cloud.
                        if (text.Contains("element face") && !text.Contains("element face 0"))
                            return -1; // meshes with faces get no point estimate
                        var m = Regex.Match(text, @"element vertex (\d+)");
                        return m.Success ? long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : -1;
                    }

                case ".pts" or ".xyz" or ".txt" or ".csv" or ".asc" or ".xyzrgb" or ".xyzn":
                    // A 320,000,000-byte file gives 10,000,000.
                    return size / 32; // ~30 chars/line + newline; +-20% is fine for a percentage

                default:
                    return -1;
            }
        }
        catch (Exception ex)
            when (ex is IOException or ImportException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            // Only these exception types become -1. Others propagate.
            return -1;
        }
    }
}
