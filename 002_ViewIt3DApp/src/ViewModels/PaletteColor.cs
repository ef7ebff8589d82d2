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
