/*
 * Helpers for MainViewModel that lay out a PDF report, log check results, load images as raw BGRA
 * bytes, collect transformed points for bounds and check whether a smart move left an object in
 * place. The PDF helpers share a PdfLayout passed by ref, so each call draws at the current y and
 * moves it down for the next one. The small structs carry state through ref parameters, and the
 * records describe load parts and report blocks. ExportProbe takes an import's origin and ignores
 * every mesh chunk.
 */
using System.Collections.Generic;
using System.Linq;
using Vortice.Mathematics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using PdfSharp.Drawing;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Import.Dwg;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Localization;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Mvvm;
using Wpf.Ui.Controls;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// Draws the title with a rule underneath. Starts a new page when the
    /// space needed no longer fits.
    static void Heading(ref PdfLayout pdf, string title, double needed = 40)
    {
        // The page bottom is at y 800; with y at 770 and the default need of 40, 810 exceeds it,
        // so NewPage is called before the title is drawn.
        if (pdf.y + needed > 800) { NewPage(ref pdf); }
        pdf.g.DrawString(title, pdf.fHead, XBrushes.Black, 40, pdf.y + 10);
        // The rule sits 4 units under the title baseline and spans x 40 to 555, the same right
        // edge Row uses by default; the 26-unit advance places the next content below it.
        pdf.g.DrawLine(new XPen(pdf.line, 0.6), 40, pdf.y + 14, 555, pdf.y + 14);
        pdf.y += 26;
    }

    /// <param name="wrap">Text may spill into more lines (details); keys,
    /// values and short numbers keep one line.</param>
    static void Row(ref PdfLayout pdf, string label, string value, double x = 40, double labelWidth = 120,
        XFont? font = null, double maxRight = 555, bool wrap = true)
    {
        // The label shares the first value line's y. The value column starts at x + labelWidth,
        // and the wrap width with the defaults is 555 − 40 − 120 = 395.
        pdf.g.DrawString(label, pdf.fText, pdf.grey, x, pdf.y);
        var lines = wrap ? WrapPdfText(pdf.g, value, font ?? pdf.fText, maxRight - x - labelWidth)
                         : new List<string> { value };
        foreach (var line in lines)
        {
            // Each value line moves y down 13, so a value wrapped to three lines uses 39 units.
            pdf.g.DrawString(line, font ?? pdf.fText, XBrushes.Black, x + labelWidth, pdf.y);
            pdf.y += 13;
        }
    }

    /// <summary>
    /// Wortumbruch nach Breite. Liefert die Y-Koordinate nach der letzten
    /// gezeichneten Zeile.
    /// </summary>
    static double DrawWrapped(string text, double x, double top, double maxWidth,
                              XFont font, XBrush brush, ref PdfLayout pdf)
    {
        // Greedy wrapping on single spaces: words are added until the measured line would exceed
        // maxWidth. A word wider than maxWidth alone still gets its own line, because breaking
        // needs a non-empty line.
        var words = text.Split(' ');
        string line = "";
        double y = top;
        foreach (var w in words)
        {
            var probe = line.Length == 0 ? w : line + " " + w;
            if (pdf.g.MeasureString(probe, font).Width > maxWidth && line.Length > 0)
            {
                pdf.g.DrawString(line, font, brush, x, y);
                // Line height is 1.35 × font size, for example 13.5 for a 10-point font.
                y += font.Size * 1.35;
                line = w;
            }
            else line = probe;
        }
        // Flushes the last partial line. For empty text nothing is drawn and top is returned
        // unchanged.
        if (line.Length > 0) { pdf.g.DrawString(line, font, brush, x, y); y += font.Size * 1.35; }
        return y;
    }

    /// <summary>
    /// "richtig" and "FALSCH " are both seven characters, so the descriptions line up in a column.
    /// </summary>
    static void Check(string what, bool ok, ref CheckLog log)
        => log.text.AppendLine($"{(ok ? "richtig" : "FALSCH ")}  {what}");

    /// <summary>
    /// Lädt ein Bild als BGRA-Pixel. BitmapFrame wird sofort gedecodiert und
    /// von der Datei gelöst.
    /// </summary>
    internal static byte[] LoadBgraPixels(string path, out int stride, out int height)
    {
        // Conversion to Bgra32 gives 4 bytes per pixel, so rows need no padding. A 100 × 50 image
        // gives stride 400 and a 20000-byte buffer.
        var bmp = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            System.Windows.Media.Imaging.BitmapFrame.Create(
                new System.Uri(path),
                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad),
            System.Windows.Media.PixelFormats.Bgra32, null, 0);
        stride = bmp.PixelWidth * 4;
        height = bmp.PixelHeight;
        var px = new byte[stride * height];
        bmp.CopyPixels(px, stride, 0);
        return px;
    }

    static void ProbePoint(System.Numerics.Vector3 local, ref BoundsProbe probe, ref ObjectTransform o)
    {
        // The float transform result is widened to double and shifted by probe.origin before it is
        // added to the shared list.
        var world = System.Numerics.Vector3.Transform(local, o.world);
        probe.all.Add(new Vec3d(world.X, world.Y, world.Z) + probe.origin);
    }

    /// <summary>
    /// "R" with the invariant culture writes a value that parses back to the same double, with a
    /// dot as the decimal separator.
    /// </summary>
    internal static string Format(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Setzt den Wert und schreibt ihn sofort via UpdateSource in die Quelle.
    /// </summary>
    internal static void SetValue(NumberBox box, double value)
    {
        box.Value = value;
        // Pushes the value to the bound source at once; without a binding the ?. skips the update.
        box.GetBindingExpression(NumberBox.ValueProperty)?.UpdateSource();
    }

    static void Collect(System.Windows.DependencyObject node, ref CheckBoxProbe probe)
    {
        // Depth-first; only the first CheckBox is kept, but the walk still visits the whole tree.
        if (node is System.Windows.Controls.CheckBox box && probe.found is null) probe.found = box;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
            Collect(System.Windows.Media.VisualTreeHelper.GetChild(node, i), ref probe);
    }

    /// <summary>
    /// Two different objects match only when both hold the same non-null PoseGroup instance.
    /// </summary>
    internal static bool InSameGroup(SceneObjectViewModel a, SceneObjectViewModel b)
        => ReferenceEquals(a, b) ||
           (a.Model.PoseGroup is { } g && ReferenceEquals(g, b.Model.PoseGroup));

    Bounds3d CurrentBounds(ref SmartMoveStart a) => _scene.ToScene(a.o.Model, a.o.Model.LocalBounds);

    internal static string BoundsText(Bounds3d b)
        => string.Create(CultureInfo.InvariantCulture,
            $"{b.Size.X:0.###} × {b.Size.Y:0.###} × {b.Size.Z:0.###}, Mitte {b.Center.X:0.##}/{b.Center.Y:0.##}/{b.Center.Z:0.##}");

    /// <summary>
    /// Sends Ctrl+Z through HandleKey, the same path a keyboard undo takes.
    /// </summary>
    void PressUndoKey(ref SmartMoveStart a) => HandleKey(Key.Z, ModifierKeys.Control);

    bool IsUnmoved(ref SmartMoveStart a)
        => (CurrentBounds(ref a).Min - a.start.Min).Length + (CurrentBounds(ref a).Max - a.start.Max).Length < 0.001;

    string ObjectNames() => string.Join(", ",
            Objects.Select(o => o.Name.Split(" · ").Last()));

    /// <summary>
    /// Passed by ref so that changes to y made by one helper carry over to the next.
    /// </summary>
    private struct PdfLayout
    {
        public PdfSharp.Pdf.PdfDocument doc;
        public XGraphics g;
        public double y;
        public XFont fHead;
        public XFont fText;
        public XColor line;
        public XBrush grey;
    }

    private struct CheckLog
    {
        public StringBuilder text;
    }

    private struct BoundsProbe
    {
        public List<Vec3d> all;
        public Vec3d origin;
    }

    private struct ObjectTransform
    {
        public System.Numerics.Matrix4x4 world;
    }

    private struct CheckBoxProbe
    {
        public System.Windows.Controls.CheckBox? found;
    }

    private struct SmartMoveStart
    {
        public SceneObjectViewModel o;
        public Bounds3d start;
    }

    private sealed record LoadPart(
        int Index,
        string Name,
        long Points,
        object? Preloaded = null,
        bool Hidden = false,
        ScanSession? Session = null,
        CxSession? Cx = null,
        XrlSession? Xrl = null);

    private abstract record ReportBlock;
    private sealed record HeadingBlock(string Text, bool Major = false,
        string? Group = null, string? Toc = null) : ReportBlock;
    private sealed record TextBlockPart(string Text) : ReportBlock;
    private sealed record TableBlock(IReadOnlyList<string[]> Rows, bool Highlight = false) : ReportBlock;
    private sealed record ImageBlock(CxNode Node, string Caption) : ReportBlock;

    /// <summary>
    /// Dry-run of an import sink: keeps no meshes.
    /// </summary>
    private sealed partial class ExportProbe : IImportSink
    {
        public long Points, Directions;
        public Vec3d Origin { get; private set; }
        /// <summary>
        /// The probe never signals cancellation.
        /// </summary>
        public System.Threading.CancellationToken Cancellation => System.Threading.CancellationToken.None;
        public void SetOrigin(Vec3d origin) => Origin = origin;
        public void AddMesh(MeshChunk chunk) { }
    }
}
