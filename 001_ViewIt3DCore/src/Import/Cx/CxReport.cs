using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;


namespace ViewIt3D.Core.Import.Cx;

/// <summary>
/// Lifts the report out of a project .xml export. The report pages hold rich text runs
/// (<c>TextRTF</c>), tables (<c>RowData</c> grids) and images embedded as base64 (<c>Buffer</c>)
/// with a caption (<c>CaptionRTF</c>).
/// Tables are linked to the model object named by an <c>EntityID</c> inside them.
/// </summary>
public static class CxReport
{
    /// <summary>
    /// The entity code given to references whose type is the view entity GUID.
    /// </summary>
    public const uint ViewCode = 0xFFFF0001;

    /// <summary>
    /// The view entity type, as the project document stores it.
    /// </summary>
    private const string ViewEntityType = "{2E709870-27CC-4aa7-9B91-BBB6BEFC0349}";

    /// <summary>
    /// Parses a project report export; null when the text is not XML or holds no report content.
    /// </summary>
    /// <param name="resolve">
    /// Names the object behind an entity reference, given its code and slot. Null to fall back
    /// to a generic label.
    /// </param>
    public static Result? Parse(string xml, Func<uint, int, string?>? resolve = null)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(xml);
        }
        catch (XmlException)
        {
            return null;
        }

        var name = document.Descendants("TAB_NAME").FirstOrDefault()?.Value.Trim();
        var report = new CxNode(name is { Length: > 0 } ? name : "Report", CxNodeKind.Report);
        var tables = new Dictionary<int, string>();
        int tableCount = 0, imageCount = 0;

        // Dataset order, not visual order: the reader does not interpret the template.
        foreach (var objects in document.Descendants("Object"))
        {
            // Rows sort by RowID. A row without a parsable RowID sorts by its position among the
            // RowData elements, so the two kinds can interleave. Rows with no cells are dropped
            // before counting.
            var rows = objects.Elements("RowData")
                .Select((r, i) => (Order: int.TryParse(r.Attribute("RowID")?.Value, out var id) ? id : i,
                    Cells: r.Elements("Cell").Select(c => OneLine(RtfToText(c.Element("Cell_RTF")?.Value ?? ""))).ToList()))
                .Where(r => r.Cells.Count > 0)
                .OrderBy(r => r.Order)
                .Select(r => r.Cells)
                .ToList();
            if (rows.Count > 0)
            {
                tableCount++;
                var grid = string.Join("\n", rows.Select(r => string.Join("\t", r)));

                // The first reference with a nonzero code that the lookup can name wins. With no
                // lookup every name is null, so the table stays unlinked.
                var target = objects
                    .Descendants("EntityID")
                    .Select(Entity)
                    .Where(e => e.Code != 0)
                    .Select(e => (e.Code, Slot: e.Slot, Name: resolve?.Invoke(e.Code, e.Slot)))
                    .FirstOrDefault(e => e.Name is not null);
                // The key is the slot alone. The first table for a slot is kept, and later tables
                // naming it are listed but not mapped.
                if (target.Name is not null)
                    tables.TryAdd(target.Slot, grid);

                report.Children.Add(new CxNode(target.Name is null ? $"Table {tableCount}" : $"Table {tableCount} · {target.Name}",
                    CxNodeKind.ReportTable)
                    {
                        Detail = $"{rows.Count} × {rows.Max(r => r.Count)}",
                        Text = grid
                    });
                // An Object holding a grid is never also read as text or an image.
                continue;
            }

            var text = objects.Element("TextRTF");
            if (text is not null)
            {
                var content = RtfToText(text.Value).Trim();
                // Blank text falls through to the caption check, so such an Object can still
                // become an image.
                if (!string.IsNullOrEmpty(content))
                {
                    // A short single-line run is joined onto the previous short single-line run.
                    if (content.Length <= 80 && !content.Contains('\n') && report.Children.Count > 0)
                    {
                        var last = report.Children[^1];
                        // Joining stops once the previous run passes 200 characters. A
                        // 200-character run plus an 80-character one gives 281, and nothing joins
                        // after that.
                        if (last.Kind == CxNodeKind.ReportText && last.Text.Length <= 200 && !last.Text.Contains('\n'))
                        {
                            var joined = last.Text + " " + content;
                            report.Children[^1] = new CxNode(Shorten(joined), CxNodeKind.ReportText) { Text = joined };
                            continue;
                        }
                    }
                    // Line breaks stay in Text; only the label is flattened.
                    report.Children.Add(new CxNode(Shorten(OneLine(content)), CxNodeKind.ReportText) { Text = content });
                    continue;
                }
            }

            var caption = objects.Element("CaptionRTF");
            if (caption is not null)
            {
                // An image is counted and listed even when its bytes are unreadable; ImageData is
                // then null.
                imageCount++;
                var title = RtfToText(caption.Value).Trim();
                var e = Entity(objects.Element("FeatureEntityID")?.Element("EntityID"));
                var resolved = e.Code == 0 ? null : resolve?.Invoke(e.Code, e.Slot);
                var label = resolved is not null ? $"Image {imageCount} · {resolved}"
                    : title.Length > 0 ? $"Image {imageCount} · {Shorten(OneLine(title))}"
                    : $"Image {imageCount}";
                report.Children.Add(new CxNode(label, CxNodeKind.ReportImage)
                {
                    Text = title,
                    ImageData = DecodePng(objects.Element("Buffer")?.Value)
                });
            }
        }

        // The report name comes from the first TAB_NAME anywhere in the document.
        return report.Children.Count == 0 ? null : new Result(report, tables);
    }

    private static (uint Code, int Slot) Entity(XElement? entity)
    {
        var type = entity?.Attribute("EntityType")?.Value ?? "";
        // A missing, non-numeric or non-positive slot gives (0, 0), and callers treat code 0 as no
        // reference.
        if (!int.TryParse(entity?.Element("EntityID_2")?.Value, out var slot) || slot <= 0)
            return default;
        // Other entity types are a bracketed decimal code of at most one byte.
        if (type.Equals(ViewEntityType, StringComparison.OrdinalIgnoreCase))
            return (ViewCode, slot);
        // The outer characters are stripped without being checked. "{12}" gives 12, while "{0}"
        // and "{300}" give no reference.
        return type.Length > 2 && uint.TryParse(type.AsSpan(1, type.Length - 2), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var code) && code is > 0 and <= 0xFF
            ? (code, slot) : default;
    }

    /// <summary>The embedded image bytes, or null when they are not a readable image.</summary>
    private static byte[]? DecodePng(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64))
            return null;
        try
        {
            var bytes = Convert.FromBase64String(base64);
            // The bytes are kept only when ImageSize recognises them.
            return CxProjectReader.ImageSize(bytes) is null ? null : bytes;
        }
        catch (FormatException) { return null; }
    }

    private static string OneLine(string text) =>
        string.Join(" ", text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static string Shorten(string text) => text.Length <= 60 ? text : text[..60] + "…";

    /// <summary>
    /// The subset of RTF the reports use: paragraph and line marks, tabs, the hex character escape
    /// and the Unicode escape (whose single-byte fallback is skipped), with the font, colour,
    /// style, info, picture and ignorable destinations skipped.
    /// </summary>
    public static string RtfToText(string rtf)
    {
        // Text not starting with the RTF header passes through unchanged.
        if (!rtf.StartsWith(@"{\rtf", StringComparison.Ordinal))
            return rtf;

        var sb = new StringBuilder();
        int depth = 0, skipFrom = -1, u = 0;
        for (int i = 0; i < rtf.Length; i++)
        {
            char c = rtf[i];
            if (c == '{')
            {
                depth++;
                // Only a group opening straight into a listed control word starts a skip. Its
                // depth is recorded, so nested groups inside do not end it early.
                if (skipFrom < 0 && i + 1 < rtf.Length && rtf[i + 1] == '\\')
                {
                    int j = i + 2;
                    while (j < rtf.Length && (char.IsAsciiLetter(rtf[j]) || rtf[j] == '*')) j++;
                    var word = rtf.AsSpan(i + 2, j - (i + 2));
                    if (word is "*" or "fonttbl" or "colortbl" or "stylesheet" or "info" or "pict")
                        skipFrom = depth;
                }
            }
            else if (c == '}')
            {
                // This check runs before the decrement because the skip depth was recorded after
                // the increment.
                if (depth == skipFrom)
                    skipFrom = -1;
                depth--;
            }
            else if (skipFrom >= 0 || c is '\n' or '\r')
            {
                // Destinations are skipped; raw line breaks are layout, not content.
            }
            else if (c != '\\')
            {
                if (u > 0) u--; else sb.Append(c);
            }
            else if (++i >= rtf.Length)
                break;
            else if (rtf[i] is '\\' or '{' or '}')
                sb.Append(rtf[i]);
            else if (rtf[i] == '\'' && i + 2 < rtf.Length)
            {
                if (byte.TryParse(rtf.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out var code))
                    if (u > 0) u--; else sb.Append(Cp1252(code));
                // Two characters are skipped even when they are not valid hex.
                i += 2;
            }
            else if (char.IsAsciiLetter(rtf[i]))
            {
                int start = i;
                while (i < rtf.Length && char.IsAsciiLetter(rtf[i])) i++;
                var word = rtf.AsSpan(start, i - start);
                int nStart = i;
                if (i < rtf.Length && rtf[i] == '-') i++;
                while (i < rtf.Length && char.IsAsciiDigit(rtf[i])) i++;
                var number = rtf.AsSpan(nStart, i - nStart);
                // "\par Hello" consumes the space. In "\par\tab" the index steps back so the
                // backslash is read next.
                if (i >= rtf.Length || rtf[i] != ' ')
                    i--; // the control word's delimiter is consumed, anything else begins the text
                if (word is "par" or "line")
                    sb.Append('\n');
                else if (word is "tab")
                    sb.Append('\t');
                else if (word is "u" && int.TryParse(number, out var code))
                {
                    // RTF signs Unicode at -32768..32767; only the sign differs from the character.
                    sb.Append((char)(code < 0 ? code + 65536 : code));
                    u = 1; // its single-byte fallback follows
                }
            }
        }
        // This drops a trailing \par.
        return sb.ToString().TrimEnd('\n');
    }

    private static char Cp1252(byte code)
    {
        // five unused positions keep their own code point, the one place the encodings disagree.
        ReadOnlySpan<char> map = "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008dŽ\u008f\u0090‘’“”•–—˜™š›œ\u009džŸ";
        // 0x80 maps to '€' and 0xE9 to 'é'; above 159 the byte is the code point.
        return code is >= 128 and <= 159 ? map[code - 128] : (char)code;
    }

    /// <param name="TablesByObject">
    /// The text of each table that resolved to a model object, keyed by that object's slot.
    /// </param>
    public sealed record Result(CxNode Node, Dictionary<int, string> TablesByObject);
}
