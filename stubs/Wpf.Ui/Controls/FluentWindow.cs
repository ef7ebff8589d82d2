// Stand-in for WPF-UI's FluentWindow, written from the App's callers (the windows under Views/ and ThemeService).
using System.Windows;
using System.Windows.Shell;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>
/// A window in the theme's colours. With <see cref="ExtendsContentIntoTitleBar"/> (set on its own when the
/// content holds a <see cref="TitleBar"/>) the system caption goes and the content reaches the top edge.
/// </summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new PropertyMetadata(false, (d, e) => ((FluentWindow)d).UpdateChrome((bool)e.NewValue)));

    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    /// <summary>true: no system caption; a <see cref="TitleBar"/> in the content takes its place.</summary>
    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (HoldsTitleBar(this))
            ExtendsContentIntoTitleBar = true;
        WindowBackdrop.SetDarkCaption(this, ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark);
    }

    private static bool HoldsTitleBar(DependencyObject node) =>
        node is TitleBar || LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>().Any(HoldsTitleBar);

    private void UpdateChrome(bool extend) => WindowChrome.SetWindowChrome(this, extend
        ? new WindowChrome
        {
            CaptionHeight = 0,
            GlassFrameThickness = new Thickness(-1),
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
            UseAeroCaptionButtons = false,
        }
        : null);
}
