// Stand-in for the ACadSharp package (document, header, versions, colours), written from
// ViewIt3D's callers (Import/DwgImporter.cs, Import/Dwg/DrawingCollector.cs); not the real library.
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;

namespace ACadSharp;

/// <summary>A drawing as read: header, layer table and the model-space entities.</summary>
public sealed class CadDocument
{
    public CadHeader Header { get; } = new();
    public LayerTable Layers { get; } = new();
    /// <summary>Model-space entities in file order; blocks are reached through inserts and dimensions.</summary>
    public List<Entity> Entities { get; } = [];
}

/// <summary>The header variables the callers read ($ACADVER, $INSUNITS).</summary>
public sealed class CadHeader
{
    public ACadVersion Version { get; set; }
    public UnitsType InsUnits { get; set; }
}

/// <summary>File format versions as named by $ACADVER; anything else is <see cref="Unknown"/>.</summary>
public enum ACadVersion { Unknown, AC1009, AC1012, AC1014, AC1015, AC1018, AC1021, AC1024, AC1027, AC1032 }

/// <summary>An AutoCAD colour: an index (0 = ByBlock, 256 = ByLayer) or a 24-bit true colour.</summary>
public readonly struct Color
{
    /// <summary>Bit 24 marks a true colour; the low 24 bits are 0xRRGGBB.</summary>
    private readonly int _rgb;

    public Color(short index) => Index = index;

    internal Color(short index, int rgb) : this(index) => _rgb = 0x1000000 | (rgb & 0xFFFFFF);

    public static Color ByLayer => new(256);

    public short Index { get; }
    public bool IsTrueColor => _rgb != 0;
    public bool IsByLayer => !IsTrueColor && Index == 256;
    public bool IsByBlock => !IsTrueColor && Index == 0;

    /// <summary>True-colour components (0 for an index colour: see <see cref="GetIndexRGB"/>).</summary>
    public byte R => (byte)(_rgb >> 16);
    public byte G => (byte)(_rgb >> 8);
    public byte B => (byte)_rgb;

    private static readonly byte[][] Basic =
    [
        [0, 0, 0], [255, 0, 0], [255, 255, 0], [0, 255, 0], [0, 255, 255],
        [0, 0, 255], [255, 0, 255], [255, 255, 255], [128, 128, 128], [192, 192, 192]
    ];

    /// <summary>RGB of an AutoCAD colour index: 1–9 fixed, 10–249 24 hues in steps of 15°
    /// with five shades each, full and pale, 250–255 greys.</summary>
    public static byte[] GetIndexRGB(byte index)
    {
        if (index < 10) return (byte[])Basic[index].Clone();
        if (index >= 250)
        {
            var grey = (byte)(51 + (index - 250) * 40.8);
            return [grey, grey, grey];
        }
        double h = (index / 10 - 1) * 15 / 60.0;
        int sector = (int)h;
        double f = h - sector;
        var (r, g, b) = sector switch
        {
            0 => (1.0, f, 0.0), 1 => (1 - f, 1.0, 0.0), 2 => (0.0, 1.0, f),
            3 => (0.0, 1 - f, 1.0), 4 => (f, 0.0, 1.0), _ => (1.0, 0.0, 1 - f)
        };
        int shade = index % 10;
        double level = new[] { 255.0, 165, 127, 76, 38 }[shade / 2];
        // Odd shades are the pale ones: each channel halfway to the shade's brightness.
        byte C(double c) => (byte)(shade % 2 == 1 ? level * c + (level - level * c) / 2 : level * c);
        return [C(r), C(g), C(b)];
    }
}
