using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>One axis-aligned box of a box list; <see cref="Name"/> may be empty.</summary>
public sealed record BoundingBox(string Name, double XMin, double XMax, double YMin, double YMax, double ZMin, double ZMax);

/// <summary>
/// Bounding boxes given as text: per box the values XMin, XMax, YMin, YMax, ZMin, ZMax (each name
/// followed by its number, with or without ':' or '=', also as JSON), optionally a Name. Recognised
/// by its content, whatever the file's extension; each box becomes one part of 12 triangles.
/// </summary>
public sealed partial class BoxListImporter : IImporter
{
    private static readonly string[] Keys = ["xmin", "xmax", "ymin", "ymax", "zmin", "zmax"];

    public string Description => L.T("Bounding Boxes (Text)");
    public IReadOnlyList<string> Extensions { get; } = [".txt", ".json"];

    [GeneratedRegex(@"""?\b(name|[xyz]m(?:in|ax))\b""?\s*[:=]?\s*(?:""([^""\r\n]*)""|([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)|([^;,\r\n]*))", RegexOptions.IgnoreCase)]
    private static partial Regex Entry();

    /// <summary>True when the start of the file holds at least one complete box.</summary>
    public static bool LooksLike(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            var head = new byte[(int)Math.Min(file.Length, 64 * 1024)];
            file.ReadExactly(head);
            // A binary file is no box list; the check stops before any text parsing.
            if (Array.IndexOf(head, (byte)0) >= 0) return false;
            return Parse(Encoding.UTF8.GetString(head), out _).Count > 0;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The complete boxes of <paramref name="text"/>. A name that is already set starts the next box;
    /// <paramref name="fragments"/> counts the boxes that lack one of the six values.
    /// </summary>
    public static List<BoundingBox> Parse(string text, out int fragments)
    {
        var boxes = new List<BoundingBox>();
        var values = new double?[6];
        string name = "";
        int found = 0;
        fragments = 0;
        void Close(ref int fragmentCount)
        {
            if (found == 6)
                boxes.Add(new BoundingBox(name, values[0]!.Value, values[1]!.Value, values[2]!.Value,
                    values[3]!.Value, values[4]!.Value, values[5]!.Value));
            else if (found > 0) fragmentCount++;
            Array.Clear(values);
            name = "";
            found = 0;
        }
        foreach (Match m in Entry().Matches(text))
        {
            var key = m.Groups[1].Value.ToLowerInvariant();
            if (key == "name")
            {
                if (found > 0) Close(ref fragments);
                name = (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value).Trim();
                continue;
            }
            // A key without a number ("XMin fehlt die Zahl") is no value.
            if (!m.Groups[3].Success
                || !double.TryParse(m.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) continue;
            int k = Array.IndexOf(Keys, key);
            if (values[k] is not null) Close(ref fragments);
            values[k] = v;
            found++;
        }
        Close(ref fragments);
        return boxes;
    }

    /// <summary>The boxes in the one layout this class writes: one line a box.</summary>
    public static string Format(IEnumerable<BoundingBox> boxes)
    {
        var text = new StringBuilder();
        foreach (var b in boxes)
            text.AppendLine(FormattableString.Invariant(
                $"Name: {b.Name.Replace(';', ',')}; XMin: {b.XMin:R}; XMax: {b.XMax:R}; YMin: {b.YMin:R}; YMax: {b.YMax:R}; ZMin: {b.ZMin:R}; ZMax: {b.ZMax:R}"));
        return text.ToString();
    }

    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        var boxes = Parse(File.ReadAllText(path), out _);
        if (boxes.Count == 0)
            throw new ImportException(L.T("Im Text wurden keine Bounding Boxes gefunden (je Box XMin, XMax, YMin, YMax, ZMin, ZMax)."));
        var origin = MeshTools.ChooseOrigin(new Vec3d(boxes[0].XMin, boxes[0].YMin, boxes[0].ZMin));
        sink.SetOrigin(origin);
        var info = new ImportInfo { Format = L.F("Bounding Boxes, {0} Quader", boxes.Count), PartsAreBoxes = true };
        // Corners are numbered by their bits: bit 0 picks XMax, bit 1 YMax, bit 2 ZMax. The faces wind outwards.
        uint[] faces = [0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5];
        for (int i = 0; i < boxes.Count; i++)
        {
            sink.Cancellation.ThrowIfCancellationRequested();
            var b = boxes[i];
            var positions = new float[24];
            for (int c = 0; c < 8; c++)
            {
                positions[c * 3] = (float)(((c & 1) != 0 ? b.XMax : b.XMin) - origin.X);
                positions[c * 3 + 1] = (float)(((c & 2) != 0 ? b.YMax : b.YMin) - origin.Y);
                positions[c * 3 + 2] = (float)(((c & 4) != 0 ? b.ZMax : b.ZMin) - origin.Z);
            }
            info.Parts.Add(b.Name.Length > 0 ? b.Name : L.F("Box {0}", i + 1));
            MeshTools.Emit(sink, positions, 8, (uint[])faces.Clone(), faces.Length, null, null, i);
            sink.ReportProgress((i + 1.0) / boxes.Count);
        }
        return info;
    }
}
