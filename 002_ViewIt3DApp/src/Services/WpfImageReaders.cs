/*
 * Plugs WPF image decoding into the importer through DepthImageReaders. Register hooks depth
 * readers for PNG and TIFF and a color reader. Both readers decode only the first frame via Load.
 * ReadDepth turns grayscale or 16-bit color pixels into one float per pixel, and ReadColor packs
 * Bgra32 pixels into uint values.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.Services;

/// <summary>
/// WPF-Bilddecodierung für den Bildimport. Das Core-Projekt bleibt bewusst plattformneutral,
/// deshalb hängt es an Schnittstellen (DepthImageReaders) und bekommt die Technik von hier
/// zugeschaltet.
/// </summary>
public static class WpfImageReaders
{
    /// <summary>Registriert die Leser für PNG und TIFF sowie den Farbbild-Leser.</summary>
    public static void Register()
    {
        DepthImageReaders.Register(".png", ReadDepth);
        foreach (var ext in new[] { ".tif", ".tiff" })
            DepthImageReaders.Register(ext, path => TiffReader.TryRead(path) ?? ReadDepth(path));
        DepthImageReaders.ColorReader = ReadColor;
    }

    private static BitmapFrame Load(string path)
    {
        using var stream = File.OpenRead(path);
        // PreservePixelFormat keeps the file's own format so ReadDepth can branch on it. OnLoad
        // decodes the pixels at once, so the frame stays usable after the using block closes the
        // stream.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        return decoder.Frames[0];
    }

    /// <summary>Tiefenbild: 32-Bit-Gleitkomma unverändert, 8/16-Bit-Graustufen ganzzahlig.</summary>
    public static DepthImage ReadDepth(string path)
    {
        var frame = Load(path);
        int w = frame.PixelWidth, h = frame.PixelHeight;
        var values = new float[w * h];
        var fmt = frame.Format;

        if (fmt == PixelFormats.Gray16)
        {
            var raw = new ushort[w * h];
            // The stride is in bytes, two per pixel, and the raw values 0 to 65535 are copied
            // without scaling.
            frame.CopyPixels(raw, w * 2, 0);
            for (int i = 0; i < raw.Length; i++) values[i] = raw[i];
            return new DepthImage { Width = w, Height = h, Values = values, DataType = L.N("16 Bit ganzzahlig") };
        }

        if (fmt == PixelFormats.Gray32Float)
        {
            frame.CopyPixels(values, w * 4, 0);
            return new DepthImage { Width = w, Height = h, Values = values, DataType = L.N("32 Bit Gleitkomma") };
        }

        if (fmt == PixelFormats.Gray8)
        {
            var raw = new byte[w * h];
            frame.CopyPixels(raw, w, 0);
            for (int i = 0; i < raw.Length; i++) values[i] = raw[i];
            return new DepthImage { Width = w, Height = h, Values = values, DataType = L.N("8 Bit Graustufen") };
        }

        // 16-Bit-Farbformate: ersten Kanal als Tiefe nutzen.
        if (fmt == PixelFormats.Rgb48 || fmt == PixelFormats.Rgba64 || fmt == PixelFormats.Prgba64)
        {
            // The channel count comes from bit depth: Rgb48 gives 3, and Rgba64 or Prgba64 give 4,
            // so pixel i starts at raw[i * ch].
            int ch = fmt.BitsPerPixel / 16;
            var raw = new ushort[w * h * ch];
            frame.CopyPixels(raw, w * ch * 2, 0);
            for (int i = 0; i < w * h; i++) values[i] = raw[i * ch];
            return new DepthImage { Width = w, Height = h, Values = values, DataType = L.N("16 Bit (erster Farbkanal)") };
        }

        // Farbbild: klare Meldung statt rätselhafter WPF-Ausnahme.
        throw new ImportException(
            L.F("Das Bild ist ein Farbbild ({0}), kein Tiefenbild. Erwartet werden Graustufen mit 8/16 Bit oder 32-Bit-Gleitkomma (PNG/TIFF), PFM oder NPY.", fmt),
            null);
    }

    /// <summary>Farbbild als ARGB-Pixel.</summary>
    public static (int Width, int Height, uint[] Argb) ReadColor(string path)
    {
        var frame = Load(path);
        // Any source format is converted to Bgra32, so each pixel's bytes come in blue, green,
        // red, alpha order.
        var conv = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        int w = conv.PixelWidth, h = conv.PixelHeight;
        var bytes = new byte[w * h * 4];
        conv.CopyPixels(bytes, w * 4, 0);
        var argb = new uint[w * h];
        // Red goes to the lowest byte and blue to bits 16-23, and the top byte is always 255
        // whatever the source alpha. A pure red pixel becomes 0xFF0000FF.
        for (int i = 0; i < argb.Length; i++)
            argb[i] = (uint)(bytes[i * 4 + 2] | (bytes[i * 4 + 1] << 8) | (bytes[i * 4] << 16) | unchecked((int)0xFF000000));
        return (w, h, argb);
    }
}
