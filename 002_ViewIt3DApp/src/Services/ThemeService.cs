using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ViewIt3D.Core.Services;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace ViewIt3D.App.Services;

/// <summary>
/// Zentrale Theme-Verwaltung des Programms: Hell, Dunkel oder Systemthema mit Mica,
/// jeweils mit den eigenen Marken- und Symbolfarben.
/// </summary>
public static class ThemeService
{
    // Palette der Theme-Klasse.
    private sealed record Palette(
        Color Background, Color Panel, Color Control, Color ControlHover, Color Stroke,
        Color Text, Color Text2, Color Text3,
        Color Action, Color ActionHover, Color OnAction,
        Color Success, Color Warning, Color Error);

    /// <summary>
    /// Shifts the 0xRRGGBB value apart, and the byte casts keep only the low eight bits of each
    /// shift, e.g. 0x0B1A28 gives R=0x0B, G=0x1A, B=0x28. The colour is always fully opaque.
    /// </summary>
    private static Color Hex(uint rgb) => Color.FromRgb(
        (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    private static readonly Palette Dark = new(
        Background: Hex(0x0B1A28),
        Panel: Hex(0x11263A),
        Control: Hex(0x183450),
        ControlHover: Hex(0x1F3D5C),
        Stroke: Hex(0x2A4D6E),
        Text: Hex(0xEAF1F7),
        Text2: Hex(0xA9BACB),
        Text3: Hex(0x8496A8),
        Action: Hex(0x5AB0E0),
        ActionHover: Hex(0x7BC0E8),
        OnAction: Hex(0x0B1A28),
        Success: Hex(0x65D6A0),
        Warning: Hex(0xE6C133),
        Error: Hex(0xFF7B72));

    private static readonly Palette Light = new(
        Background: Hex(0xF3F6F9),
        Panel: Hex(0xFFFFFF),
        Control: Hex(0xE8EEF4),
        ControlHover: Hex(0xF3F6F9),
        Stroke: Hex(0xD3DCE5),
        Text: Hex(0x0E1E2C),
        Text2: Hex(0x4A5A6A),
        Text3: Hex(0x6B7280),
        Action: Hex(0x0E5580),
        ActionHover: Hex(0x13689C),
        OnAction: Colors.White,
        Success: Hex(0x1B7F52),
        Warning: Hex(0x8A6100),
        Error: Hex(0xC0392B));

    /// <summary>
    /// The scan accent line has the same colour in both palettes.
    /// </summary>
    private static readonly Color AccentLine = Hex(0xACD433);

    /// <summary>Ressourcenschlüssel aller Markenfarben; werden beim Themawechsel zuerst entfernt.</summary>
    private static readonly string[] BrandKeys =
        (from b in BrandBrushes(Dark) select b.Key).ToArray();

    /// <summary>Aktuell angewandtes Thema — 0=System, 1=Hell, 2=Dunkel.</summary>
    public static AppTheme Current { get; private set; } = AppTheme.Dark;

    /// <summary>true, wenn gerade das dunkle Design sichtbar ist (System auflösend wie WPF-UI).</summary>
    public static bool IsDark =>
        ApplicationThemeManager.GetAppTheme() == global::Wpf.Ui.Appearance.ApplicationTheme.Dark;

    /// <summary>Wendet das Thema sofort app-weit an.</summary>
    /// <param name="theme">0=System, 1=Hell, 2=Dunkel (AppTheme).</param>
    /// <param name="window">Hauptfenster, dessen Hintergrund mitgezogen wird.</param>
    public static void Apply(AppTheme theme, FluentWindow? window)
    {
        // This must be set before WPF-UI applies the theme, because the Changed handler reads
        // Current to decide whether it still acts.
        Current = theme;

        // Zuvor gesetzte Markenfarben entfernen, damit die Werte von WPF-UI wieder greifen.
        var resources = System.Windows.Application.Current.Resources;
        // The key list comes from BrandBrushes, so every brand key written by an earlier Light or
        // Dark call is removed here. In System mode the keys stay removed.
        foreach (var key in BrandKeys)
            resources.Remove(key);

        // This detaches a watcher left by an earlier System call so that system changes no longer
        // override a fixed theme. Only the System branch registers it again.
        if (window != null)
            SystemThemeWatcher.UnWatch(window);

        // Im Systemmodus die Programmfarben bei jedem Themawechsel von WPF-UI nachziehen.
        if (!_changedHooked)
        {
            // The static flag means the handler is added only once, however often Apply runs.
            // Otherwise repeated calls would stack handlers.
            ApplicationThemeManager.Changed += (current, _) =>
            {
                // In System only the scan and icon brushes follow the system. The brand keys keep
                // WPF-UI's own values.
                if (Current == AppTheme.System)
                    SetProgramBrushes(current == global::Wpf.Ui.Appearance.ApplicationTheme.Dark ? Dark : Light);
            };
            _changedHooked = true;
        }

        switch (theme)
        {
            case AppTheme.Light:
                ApplicationThemeManager.Apply(
                    global::Wpf.Ui.Appearance.ApplicationTheme.Light,
                    WindowBackdropType.Mica,
                    false);
                // The brand brushes are written after WPF-UI has applied the theme, so they are
                // set on top of it.
                SetBrandBrushes(Light, window);
                break;
            case AppTheme.Dark:
                ApplicationThemeManager.Apply(
                    global::Wpf.Ui.Appearance.ApplicationTheme.Dark,
                    WindowBackdropType.Mica,
                    false);
                SetBrandBrushes(Dark, window);
                break;
            default:
                // Systemthema mit Mica.
                ApplicationThemeManager.ApplySystemTheme(true);

                if (window != null)
                {
                    // Transparenter Hintergrund, damit Mica sichtbar wird.
                    window.Background = System.Windows.Media.Brushes.Transparent;
                    SystemThemeWatcher.Watch(window, WindowBackdropType.Mica, true);
                }

                // IsDark asks WPF-UI for the theme it resolved, so this picks the palette the
                // system theme turned into.
                SetProgramBrushes(IsDark ? Dark : Light);
                break;
        }
    }

    private static bool _changedHooked;

    private static void SetBrandBrushes(Palette palette, FluentWindow? window)
    {
        var resources = System.Windows.Application.Current.Resources;
        foreach (var (key, color, opacity) in BrandBrushes(palette))
            resources[key] = Frozen(color, opacity);

        // FluentWindow übernimmt Background nicht automatisch von ApplicationBackgroundBrush — nur an Startup gesetzt
        // hat keine Wirkung auf das bereits offene Fenster, also hier nachziehen.
        if (window != null)
            window.Background = Frozen(palette.Background);

        SetProgramBrushes(palette);
    }

    private static void SetProgramBrushes(Palette palette)
    {
        var resources = System.Windows.Application.Current.Resources;
        resources["ScanAccentLineBrush"] = Frozen(AccentLine);
        resources["ScanSuccessBrush"] = Frozen(palette.Success);
        resources["ScanWarningBrush"] = Frozen(palette.Warning);
        resources["ScanErrorBrush"] = Frozen(palette.Error);
        // Record equality compares values, so any palette not equal to Dark gets the light icon
        // colours.
        var icons = palette == Dark ? IconColorsDark : IconColorsLight;
        foreach (var (key, color) in icons)
            resources[key] = Frozen(color);
    }

    /// <summary>
    /// Both icon tables hold the same seven keys, so switching themes overwrites every icon brush.
    /// </summary>
    private static readonly (string Key, Color Color)[] IconColorsDark =
    [
        ("IconBrush.Datei", Hex(0xC9D6E3)),
        ("IconBrush.Ansicht", Hex(0x5AB0E0)),
        ("IconBrush.Analyse", Hex(0xF2A93B)),
        ("IconBrush.Scan", Hex(0xACD433)),
        ("IconBrush.Bearbeiten", Hex(0xB48CF2)),
        ("IconBrush.System", Hex(0xA9BACB)),
        ("IconBrush.Detail", Colors.White),
    ];

    private static readonly (string Key, Color Color)[] IconColorsLight =
    [
        ("IconBrush.Datei", Hex(0x4A5A6A)),
        ("IconBrush.Ansicht", Hex(0x0E5580)),
        ("IconBrush.Analyse", Hex(0xB35C00)),
        ("IconBrush.Scan", Hex(0x4F6B0A)),
        ("IconBrush.Bearbeiten", Hex(0x6A4BB5)),
        ("IconBrush.System", Hex(0x4A5A6A)),
        ("IconBrush.Detail", Hex(0x0E1E2C)),
    ];

    /// <summary>
    /// The keys never depend on the palette. That is why BrandKeys, built from Dark, also covers
    /// the keys written for Light. A key added here is removed again on the next Apply.
    /// </summary>
    private static IEnumerable<(string Key, Color Farbe, double Opacity)> BrandBrushes(Palette p)
    {
        return new[]
        {
            ("ApplicationBackgroundBrush", p.Background, 1.0),
            ("CardBackgroundFillColorDefaultBrush", p.Panel, 1.0),
            ("CardBackgroundFillColorSecondaryBrush", p.Control, 1.0),
            ("CardStrokeColorDefaultBrush", p.Stroke, 1.0),
            ("ControlFillColorDefaultBrush", p.Control, 1.0),
            ("ControlFillColorSecondaryBrush", p.ControlHover, 1.0),
            ("ControlFillColorTertiaryBrush", p.Control, 0.8),
            ("TextFillColorPrimaryBrush", p.Text, 1.0),
            ("TextFillColorSecondaryBrush", p.Text2, 1.0),
            ("TextFillColorTertiaryBrush", p.Text3, 1.0),
            ("SystemAccentBrush", p.Action, 1.0),
            ("SystemFillColorAttentionBrush", p.Action, 1.0),
            ("AccentFillColorDefaultBrush", p.Action, 1.0),
            ("AccentFillColorSecondaryBrush", p.Action, 0.9),
            ("AccentFillColorTertiaryBrush", p.Action, 0.8),
            ("AccentFillColorSelectedTextBackgroundBrush", p.Action, 1.0),
            ("AccentTextFillColorPrimaryBrush", p.Action, 1.0),
            ("AccentTextFillColorSecondaryBrush", p.ActionHover, 1.0),
            ("AccentTextFillColorTertiaryBrush", p.Action, 0.8),
            ("AccentButtonBackground", p.Action, 1.0),
            ("AccentButtonBackgroundPointerOver", p.ActionHover, 1.0),
            ("AccentButtonBackgroundPressed", p.Action, 0.8),
            ("AccentButtonBorderBrushPressed", p.Action, 1.0),
            ("AccentButtonForeground", p.OnAction, 1.0),
            ("AccentButtonForegroundPointerOver", p.OnAction, 1.0),
            ("AccentButtonForegroundPressed", p.OnAction, 0.8),
            ("AccentControlElevationBorderBrush", p.Action, 1.0),
            ("TextOnAccentFillColorPrimaryBrush", p.OnAction, 1.0),
            ("TextOnAccentFillColorSecondaryBrush", p.OnAction, 0.7),
            ("ToggleSwitchFillOn", p.Action, 1.0),
            ("ToggleSwitchFillOnPointerOver", p.ActionHover, 1.0),
            ("ToggleSwitchFillOnPressed", p.Action, 0.8),
            ("ToggleSwitchKnobFillOn", p.OnAction, 1.0),
            ("ToggleSwitchKnobFillOnPointerOver", p.OnAction, 1.0),
            ("ToggleSwitchKnobFillOnPressed", p.OnAction, 1.0),
            ("SystemFillColorSuccessBrush", p.Success, 1.0),
            ("SystemFillColorCautionBrush", p.Warning, 1.0),
            ("SystemFillColorCriticalBrush", p.Error, 1.0),
        };
    }

    /// <summary>
    /// Opacity is set on the brush while the colour stays opaque. For example, Action at 0.8 gives
    /// the pressed and tertiary shades.
    /// </summary>
    private static SolidColorBrush Frozen(Color color, double opacity = 1.0)
    {
        var brush = new SolidColorBrush(color) { Opacity = opacity };
        // A frozen brush cannot be changed and can be shared by every element that uses the
        // resource.
        brush.Freeze();
        return brush;
    }
}
