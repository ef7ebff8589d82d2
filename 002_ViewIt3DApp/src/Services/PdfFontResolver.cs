using System.IO;
using PdfSharp.Fonts;

namespace ViewIt3D.App.Services;

/// <summary>
/// Liefert PDFsharp die Schriften aus dem Windows-Schriftordner (Segoe UI, Consolas) statt der
/// Standardschriften.
/// </summary>
public sealed class PdfFontResolver : IFontResolver
{
    private static readonly string FontDir =
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    /// <summary>Setzt den Resolver einmalig in den globalen PDFsharp-Einstellungen.</summary>
    public static void Install()
    {
        // Repeated calls keep the installed instance, but any other resolver is replaced.
        if (GlobalFontSettings.FontResolver is PdfFontResolver) return;
        GlobalFontSettings.FontResolver = new PdfFontResolver();
    }

    /// <summary>
    /// Italic is ignored; every family not containing "Consolas" maps to Segoe UI.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var mono = familyName.Contains("Consolas", StringComparison.OrdinalIgnoreCase);
        // Face names are font file names without ".ttf", which GetFont appends.
        return new FontResolverInfo(mono
            ? (isBold ? "consolab" : "consola")
            : (isBold ? "segoeuib" : "segoeui"));
    }

    public byte[] GetFont(string faceName)
    {
        var path = Path.Combine(FontDir, faceName + ".ttf");
        // Fehlt die Schrift, auf Arial zurückfallen, statt mit einem Lesefehler auszusteigen.
        if (!File.Exists(path)) path = Path.Combine(FontDir, "arial.ttf");
        // If arial.ttf is missing as well, ReadAllBytes throws.
        return File.ReadAllBytes(path);
    }
}
