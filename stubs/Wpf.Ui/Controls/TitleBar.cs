// Stand-in for WPF-UI's TitleBar, written from the App's callers (ui:TitleBar with Title, ShowMinimize and
// ShowMaximize in the dialogs under Views/).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// The caption of a <see cref="FluentWindow"/>: title on the left, minimise, maximise and close on the right;
/// dragging moves the window and a double click maximises or restores it.
/// </summary>
public class TitleBar : DockPanel
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata("", (d, e) => ((TitleBar)d)._title.Text = (string)e.NewValue));

    public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(
        nameof(ShowMinimize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true, (d, e) => ((TitleBar)d).Show(((TitleBar)d)._minimize, e)));

    public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(
        nameof(ShowMaximize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true, (d, e) => ((TitleBar)d).Show(((TitleBar)d)._maximize, e)));

    private readonly TextBlock _title = new() { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
    private readonly Button _minimize, _maximize;

    public TitleBar()
    {
        Height = 32;
        Background = Brushes.Transparent;
        LastChildFill = true;
        var close = Caption("\uE8BB", w => w.Close());
        _maximize = Caption("\uE922", ToggleMaximize);
        _minimize = Caption("\uE921", w => w.WindowState = WindowState.Minimized);
        foreach (var button in new[] { close, _maximize, _minimize })
        {
            SetDock(button, Dock.Right);
            Children.Add(button);
        }
        Children.Add(_title);
    }

    /// <summary>Text shown on the left.</summary>
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    /// <summary>Whether the minimise button is shown.</summary>
    public bool ShowMinimize { get => (bool)GetValue(ShowMinimizeProperty); set => SetValue(ShowMinimizeProperty, value); }

    /// <summary>Whether the maximise button is shown and a double click maximises.</summary>
    public bool ShowMaximize { get => (bool)GetValue(ShowMaximizeProperty); set => SetValue(ShowMaximizeProperty, value); }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (Window.GetWindow(this) is not { } window)
            return;
        if (e.ClickCount == 2 && ShowMaximize && window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip)
            ToggleMaximize(window);
        else if (e.ClickCount == 1)
            window.DragMove();
        e.Handled = true;
    }

    private static void ToggleMaximize(Window window) =>
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void Show(Button button, DependencyPropertyChangedEventArgs e) =>
        button.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;

    private Button Caption(string glyph, Action<Window> act)
    {
        var button = new Button
        {
            Content = glyph,
            FontFamily = SymbolIcon.Font,
            FontSize = 10,
            Width = 46,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
        };
        button.Click += (_, _) =>
        {
            if (Window.GetWindow(this) is { } window)
                act(window);
        };
        return button;
    }
}
