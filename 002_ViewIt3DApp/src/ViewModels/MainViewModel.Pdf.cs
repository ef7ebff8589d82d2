using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>Layout helpers shared by the PDF reports (deviation, scan, Control X). Pages are A4
/// portrait; the text column runs from x 40 to 555 and the body ends at y 800.</summary>
public sealed partial class MainViewModel
{
    /// <summary>The widest label plus <paramref name="gap"/>, at least <paramref name="min"/>, so the
    /// values of a block fall into one column.</summary>
    private static double PdfLabelWidth(XGraphics g, IEnumerable<string> labels, XFont font, double min, double gap) =>
        Math.Max(min, labels.Select(l => g.MeasureString(l, font).Width).DefaultIfEmpty(0).Max() + gap);

    /// <summary>Breaks the text into lines no wider than <paramref name="width"/>, at spaces and at
    /// the text's own line breaks. A single word wider than the column stands on its own line.</summary>
    private static List<string> WrapPdfText(XGraphics g, string text, XFont font, double width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var probe = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && g.MeasureString(probe, font).Width > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                    line = probe;
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>Writes wrapped text from baseline <paramref name="top"/>; returns the baseline after
    /// the last line (1.35 × the font size per line).</summary>
    private static double PdfWrite(XGraphics g, string text, XFont font, XBrush brush, double x, double top, double width)
    {
        var y = top;
        foreach (var line in WrapPdfText(g, text, font, width))
        {
            g.DrawString(line, font, brush, x, y);
            y += font.Size * 1.35;
        }
        return y;
    }

    /// <summary>The foot of a scan report page: its number and the document's title.</summary>
    private static void Footer(XGraphics g, PdfDocument doc, ref int pageNo, XFont font, XBrush brush)
    {
        g.DrawString(doc.Info.Title, font, brush, 40, 822);
        g.DrawString(L.F("Seite {0}", pageNo), font, brush, new XRect(40, 814, 515, 10), XStringFormats.TopRight);
    }

    /// <summary>The foot of a Control X report page: a rule, the report's subtitle with the node
    /// that continues on this page, the source program and the page number.</summary>
    private static void Footer(XGraphics g, int pageNo, string? node, string subtitle, string source,
        XFont font, XColor grey, XColor line)
    {
        var brush = new XSolidBrush(grey);
        g.DrawLine(new XPen(line, 0.6), 40, 810, 555, 810);
        var left = node is { Length: > 0 } ? subtitle + " · " + node : subtitle;
        g.DrawString(left, font, brush, new XRect(40, 814, 400, 10), XStringFormats.TopLeft);
        if (source.Length > 0)
            g.DrawString(source, font, brush, new XRect(40, 824, 400, 10), XStringFormats.TopLeft);
        g.DrawString(L.F("Seite {0}", pageNo), font, brush, new XRect(40, 814, 515, 10), XStringFormats.TopRight);
    }

    /// <summary>Starts the next page of a layout.</summary>
    private static void NewPage(ref PdfLayout pdf)
    {
        pdf.g.Dispose();
        var page = pdf.doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        pdf.g = XGraphics.FromPdfPage(page);
        pdf.y = 40;
    }

    /// <summary>The size an image of this many pixels takes on the page: 96 dpi, at most the
    /// column's width and 600 pt high, keeping its aspect.</summary>
    private static (double Width, double Height) FitToPage(int pixelWidth, int pixelHeight)
    {
        if (pixelWidth <= 0 || pixelHeight <= 0) return (0, 0);
        var scale = Math.Min(0.75, Math.Min(515.0 / pixelWidth, 600.0 / pixelHeight));
        return (pixelWidth * scale, pixelHeight * scale);
    }

    /// <summary>The picture of a node, from the project file or the node itself.</summary>
    private static byte[]? PictureBytes(string projectPath, CxNode node) =>
        node.HasImage ? CxProjectReader.ReadImage(projectPath, node) : null;

    /// <summary>The size an image block will take, so its heading can stay on the same page.</summary>
    private static (double Width, double Height) PreparePicture(string projectPath, ImageBlock block) =>
        PictureBytes(projectPath, block.Node) is { } bytes && CxProjectReader.ImageSize(bytes) is { } size
            ? FitToPage(size.Width, size.Height) : (0, 0);

    /// <summary>A tab-separated report text as table rows; null when it holds no tab.</summary>
    private static List<string[]>? ParseTable(string text)
    {
        if (!text.Contains('\t')) return null;
        return text.Replace("\r", "").Split('\n')
            .Where(l => l.Trim().Length > 0)
            .Select(l => l.Split('\t').Select(c => c.Trim()).ToArray())
            .ToList();
    }

    /// <summary>
    /// Draws a table in the text column: the first row is the header, repeated on every new page.
    /// Columns share the width by their longest text. A highlighted table marks rows out of
    /// tolerance in red.
    /// </summary>
    private static void DrawTable(ref XGraphics g, ref double y, TableBlock table, Action newPage,
        XFont font, XFont headFont, XColor grey, XColor line)
    {
        if (table.Rows.Count == 0) return;
        var columns = table.Rows.Max(r => r.Length);
        var bold = new XFont(font.FontFamily.Name, font.Size, XFontStyleEx.Bold);
        var widths = new double[columns];
        var measure = g;
        for (var c = 0; c < columns; c++)
        {
            var column = c;
            widths[c] = table.Rows.Max(r => column < r.Length ? measure.MeasureString(r[column], font).Width : 0) + 8;
        }
        var scale = Math.Min(1, 515 / Math.Max(1, widths.Sum()));
        for (var c = 0; c < columns; c++) widths[c] *= scale;
        var outOfTolerance = L.T("CX::außer Toleranz");
        var red = new XSolidBrush(XColor.FromArgb(255, 200, 40, 40));
        const double rowHeight = 12.5;

        void DrawRow(XGraphics graphics, double top, string[] row, XFont rowFont, XBrush brush)
        {
            double x = 40;
            for (var c = 0; c < row.Length && c < columns; c++)
            {
                var text = row[c];
                // A cell that does not fit is shortened with an ellipsis.
                while (text.Length > 1 && graphics.MeasureString(text, rowFont).Width > widths[c] - 4)
                    text = text[..^2] + "…";
                graphics.DrawString(text, rowFont, brush, new XRect(x, top, widths[c] - 4, rowHeight), XStringFormats.TopLeft);
                x += widths[c];
            }
        }

        var header = table.Rows[0];
        if (y + 2 * rowHeight > 800) newPage();
        DrawRow(g, y, header, bold, XBrushes.Black);
        y += rowHeight;
        g.DrawLine(new XPen(line, 0.6), 40, y, 555, y);
        y += 2;
        foreach (var row in table.Rows.Skip(1))
        {
            if (y + rowHeight > 800)
            {
                newPage();
                DrawRow(g, y, header, bold, XBrushes.Black);
                y += rowHeight;
                g.DrawLine(new XPen(line, 0.6), 40, y, 555, y);
                y += 2;
            }
            var brush = table.Highlight && row.Length > 0 && row[^1] == outOfTolerance ? red : XBrushes.Black;
            DrawRow(g, y, row, font, brush);
            y += rowHeight;
        }
    }
}
