// Stand-in for WPF-UI's Button, written from the App's callers (ui:Button with Appearance="Primary" in the
// windows under Views/, Wpf.Ui.Controls.Button in MainViewModel.TestScopes). Its look is in Themes/Generic.xaml.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>How strongly a button stands out.</summary>
public enum ControlAppearance
{
    Secondary,
    Primary,
}

/// <summary>A WPF button in the theme's colours; <see cref="ControlAppearance.Primary"/> draws it in the accent colour.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));

    static Button() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));

    /// <summary>Secondary (control colours) or Primary (accent colours).</summary>
    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }
}
