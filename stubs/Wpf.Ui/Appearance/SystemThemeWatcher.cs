// Stand-in for WPF-UI's SystemThemeWatcher, written from the App's callers (ThemeService: Watch in the
// system theme mode, UnWatch before a fixed theme).
using System.Windows;
using System.Windows.Interop;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>
/// Keeps a window in the system theme: puts the backdrop behind it and applies the system theme again when
/// Windows switches between light and dark or changes its accent colour.
/// </summary>
public static class SystemThemeWatcher
{
    private const int WmSettingChange = 0x001A, WmDwmColorizationColorChanged = 0x0320;
    private static readonly Dictionary<Window, HwndSourceHook> _hooks = new();

    /// <summary>
    /// Starts watching for <paramref name="window"/>. Where the backdrop can't be applied (before Windows 11
    /// 22H2) the window gets the theme's opaque background instead.
    /// </summary>
    public static void Watch(Window window, WindowBackdropType backdrop, bool updateAccents)
    {
        UnWatch(window);
        HwndSourceHook hook = (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            if (msg == WmDwmColorizationColorChanged
                || msg == WmSettingChange && ApplicationThemeManager.GetSystemTheme() != ApplicationThemeManager.GetAppTheme())
                ApplicationThemeManager.ApplySystemTheme(updateAccents);
            return IntPtr.Zero;
        };
        _hooks[window] = hook;

        void Attach()
        {
            // Nothing to do when UnWatch came before the window got its handle.
            if (!_hooks.TryGetValue(window, out var current) || current != hook)
                return;
            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(hook);
            if (!WindowBackdrop.Apply(window, backdrop))
                window.SetResourceReference(Window.BackgroundProperty, "ApplicationBackgroundBrush");
        }

        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
            Attach();
        else
            window.SourceInitialized += (_, _) => Attach();
        window.Closed += (_, _) => UnWatch(window);
    }

    /// <summary>Stops watching for <paramref name="window"/>; a window not watched is left alone.</summary>
    public static void UnWatch(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (_hooks.Remove(window, out var hook) && handle != IntPtr.Zero)
            HwndSource.FromHwnd(handle)?.RemoveHook(hook);
    }
}
