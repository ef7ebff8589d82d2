// Stand-in for WPF-UI's theme dictionaries, written from the App's callers: the brush keys that the App's
// XAML and code read (ControlStrokeColorDefaultBrush, CardBackgroundFillColorDefaultBrush) and that
// ThemeService overrides and, in the system theme mode, leaves to these values.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>The light and dark brushes that <see cref="ApplicationThemeManager"/> merges into the application.</summary>
internal static class ThemePalette
{
    private const int Background = 0, Card = 1, CardSecondary = 2, Stroke = 3, Control = 4, ControlHover = 5,
        Text = 6, Text2 = 7, Text3 = 8, AccentRole = 9, AccentHover = 10, OnAccent = 11, Success = 12, Caution = 13, Critical = 14;

    // 0xRRGGBB per role, in the order of the constants above.
    private static readonly uint[] LightColors =
    [
        0xF2F3F5, 0xFFFFFF, 0xF7F8FA, 0xD9DCE1, 0xFBFCFD, 0xEEF0F3,
        0x1B1C1E, 0x55585E, 0x868A91, 0x1464B4, 0x2B76C2, 0xFFFFFF, 0x1E7B34, 0x9A5B00, 0xBF2A22,
    ];

    private static readonly uint[] DarkColors =
    [
        0x1E1F22, 0x2A2B2F, 0x313338, 0x44464C, 0x2E3034, 0x383A3F,
        0xF3F4F6, 0xC3C6CC, 0x979BA2, 0x62B4F0, 0x7CC2F4, 0x101114, 0x6BCB7E, 0xF2C94C, 0xFF8A80,
    ];

    private static readonly (string Key, int Role, double Opacity)[] Brushes =
    [
        ("ApplicationBackgroundBrush", Background, 1.0),
        ("CardBackgroundFillColorDefaultBrush", Card, 1.0),
        ("CardBackgroundFillColorSecondaryBrush", CardSecondary, 1.0),
        ("CardStrokeColorDefaultBrush", Stroke, 1.0),
        ("ControlStrokeColorDefaultBrush", Stroke, 1.0),
        ("ControlFillColorDefaultBrush", Control, 1.0),
        ("ControlFillColorSecondaryBrush", ControlHover, 1.0),
        ("ControlFillColorTertiaryBrush", Control, 0.8),
        ("TextFillColorPrimaryBrush", Text, 1.0),
        ("TextFillColorSecondaryBrush", Text2, 1.0),
        ("TextFillColorTertiaryBrush", Text3, 1.0),
        ("SystemAccentBrush", AccentRole, 1.0),
        ("SystemFillColorAttentionBrush", AccentRole, 1.0),
        ("AccentFillColorDefaultBrush", AccentRole, 1.0),
        ("AccentFillColorSecondaryBrush", AccentRole, 0.9),
        ("AccentFillColorTertiaryBrush", AccentRole, 0.8),
        ("AccentFillColorSelectedTextBackgroundBrush", AccentRole, 1.0),
        ("AccentTextFillColorPrimaryBrush", AccentRole, 1.0),
        ("AccentTextFillColorSecondaryBrush", AccentHover, 1.0),
        ("AccentTextFillColorTertiaryBrush", AccentRole, 0.8),
        ("AccentButtonBackground", AccentRole, 1.0),
        ("AccentButtonBackgroundPointerOver", AccentHover, 1.0),
        ("AccentButtonBackgroundPressed", AccentRole, 0.8),
        ("AccentButtonBorderBrushPressed", AccentRole, 1.0),
        ("AccentButtonForeground", OnAccent, 1.0),
        ("AccentButtonForegroundPointerOver", OnAccent, 1.0),
        ("AccentButtonForegroundPressed", OnAccent, 0.8),
        ("AccentControlElevationBorderBrush", AccentRole, 1.0),
        ("TextOnAccentFillColorPrimaryBrush", OnAccent, 1.0),
        ("TextOnAccentFillColorSecondaryBrush", OnAccent, 0.7),
        ("ToggleSwitchFillOn", AccentRole, 1.0),
        ("ToggleSwitchFillOnPointerOver", AccentHover, 1.0),
        ("ToggleSwitchFillOnPressed", AccentRole, 0.8),
        ("ToggleSwitchKnobFillOn", OnAccent, 1.0),
        ("ToggleSwitchKnobFillOnPointerOver", OnAccent, 1.0),
        ("ToggleSwitchKnobFillOnPressed", OnAccent, 1.0),
        ("SystemFillColorSuccessBrush", Success, 1.0),
        ("SystemFillColorCautionBrush", Caution, 1.0),
        ("SystemFillColorCriticalBrush", Critical, 1.0),
    ];

    /// <summary>The palette's own accent colour for <paramref name="theme"/>.</summary>
    internal static Color Accent(ApplicationTheme theme) => ColorOf(theme, AccentRole);

    /// <summary>A dictionary of frozen brushes for <paramref name="theme"/>; a given <paramref name="accent"/> replaces the palette's accent colours.</summary>
    internal static ResourceDictionary Create(ApplicationTheme theme, Color? accent)
    {
        var dictionary = new ResourceDictionary();
        foreach (var (key, role, opacity) in Brushes)
        {
            var brush = new SolidColorBrush(Pick(theme, role, accent)) { Opacity = opacity };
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
