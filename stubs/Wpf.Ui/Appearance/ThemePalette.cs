// Stand-in for WPF-UI's theme dictionaries, written from the App's callers: only the brush keys that the
// App's and this library's XAML and code read. ThemeService writes all but ControlStrokeColorDefaultBrush
// itself for a light or dark theme; in the system theme mode it removes them and leaves them to these values.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>The light and dark brushes that <see cref="ApplicationThemeManager"/> merges into the application.</summary>
internal static class ThemePalette
{
    private const int Background = 0, Card = 1, Stroke = 2, Control = 3, ControlHover = 4, Text = 5,
        AccentRole = 6, AccentHover = 7, OnAccent = 8;

    // 0xRRGGBB per role, in the order of the constants above.
    private static readonly uint[] LightColors =
        [0xF2F3F5, 0xFFFFFF, 0xD9DCE1, 0xFBFCFD, 0xEEF0F3, 0x1B1C1E, 0x1464B4, 0x2B76C2, 0xFFFFFF];

    private static readonly uint[] DarkColors =
        [0x1E1F22, 0x2A2B2F, 0x44464C, 0x2E3034, 0x383A3F, 0xF3F4F6, 0x62B4F0, 0x7CC2F4, 0x101114];

    private static readonly (string Key, int Role)[] Brushes =
    [
        ("ApplicationBackgroundBrush", Background),
        ("CardBackgroundFillColorDefaultBrush", Card),
        ("ControlStrokeColorDefaultBrush", Stroke),
        ("ControlFillColorDefaultBrush", Control),
        ("ControlFillColorSecondaryBrush", ControlHover),
        ("TextFillColorPrimaryBrush", Text),
        ("AccentButtonBackground", AccentRole),
        ("AccentButtonBackgroundPointerOver", AccentHover),
        ("AccentButtonForeground", OnAccent),
        ("AccentControlElevationBorderBrush", AccentRole),
    ];

    /// <summary>The palette's own accent colour for <paramref name="theme"/>.</summary>
    internal static Color Accent(ApplicationTheme theme) => ColorOf(theme, AccentRole);

    /// <summary>A dictionary of frozen brushes for <paramref name="theme"/>; a given <paramref name="accent"/> replaces the palette's accent colours.</summary>
    internal static ResourceDictionary Create(ApplicationTheme theme, Color? accent)
    {
        var dictionary = new ResourceDictionary();
        foreach (var (key, role) in Brushes)
        {
            var brush = new SolidColorBrush(Pick(theme, role, accent));
            brush.Freeze();
            dictionary[key] = brush;
        }
        return dictionary;
    }

    /// <summary>The colour of a role; with a given accent, text on it is black or white, whichever reads better.</summary>
    private static Color Pick(ApplicationTheme theme, int role, Color? accent) => (role, accent) switch
    {
        (AccentRole or AccentHover, { } own) => own,
        (OnAccent, { } own) => 0.299 * own.R + 0.587 * own.G + 0.114 * own.B > 150 ? Colors.Black : Colors.White,
        _ => ColorOf(theme, role),
    };

    private static Color ColorOf(ApplicationTheme theme, int role)
    {
        var rgb = (theme == ApplicationTheme.Dark ? DarkColors : LightColors)[role];
        return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
}
