using System.Numerics;
using System.Windows;
using System.Windows.Media;

using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

public sealed record PaletteColor(string Key, Color Color)
{
    public string Name => L.T(Key);

    /// <summary>
    /// Built once and frozen, so one brush can be shared by every binding.
    /// </summary>
    public SolidColorBrush Brush { get; } = Frozen(Color);

    // 0..1, the shaders take colours in this form like everything else
    public Vector4 Vector => new(Color.R / 255f, Color.G / 255f, Color.B / 255f, 1f);

    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
}

/// <summary>The colours offered for scene objects. The first, a neutral grey, is the fallback for
/// a colour that cannot be read; new objects take the colours in turn.</summary>
public static class ObjectPalette
{
    public static IReadOnlyList<PaletteColor> Colors { get; } =
    [
        new("Grau", Color.FromRgb(0xB4, 0xB4, 0xB4)),
        new("Orange", Color.FromRgb(0xE8, 0x87, 0x1E)),
        new("Grün", Color.FromRgb(0x4C, 0xAF, 0x50)),
        new("Blau", Color.FromRgb(0x2F, 0x7F, 0xD8)),
        new("Rot", Color.FromRgb(0xD6, 0x45, 0x41)),
        new("Violett", Color.FromRgb(0x8E, 0x5C, 0xC2)),
        new("Gelb", Color.FromRgb(0xE6, 0xC2, 0x29)),
        new("Türkis", Color.FromRgb(0x1F, 0xB3, 0xAA)),
        new("Braun", Color.FromRgb(0x9C, 0x6B, 0x3E)),
        new("Rosa", Color.FromRgb(0xE2, 0x7A, 0xA8)),
        new("Oliv", Color.FromRgb(0x8A, 0x9A, 0x3B)),
        new("Schiefer", Color.FromRgb(0x5F, 0x6B, 0x73)),
    ];

    /// <summary>The colour of the <paramref name="index"/>-th object, repeating after the last one.</summary>
    public static PaletteColor ForIndex(int index) => Colors[(index % Colors.Count + Colors.Count) % Colors.Count];
}
