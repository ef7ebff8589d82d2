using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ViewIt3D.App.Services;
using ViewIt3D.App.ViewModels;

namespace ViewIt3D.App.Views;

/// <summary>
/// The selection tools in a small window of their own, next to the scene; not modal. Grow and
/// shrink repeat while held, faster the further the pointer moves up from where it was pressed.
/// </summary>
public partial class SelectionToolWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly MainViewModel _viewModel;
    private readonly DispatcherTimer _rapid = new();
    private ButtonBase? _held;
    private double _pressY;

    public SelectionToolWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        ApplyScale(viewModel.SelectionToolScale);
        Loaded += (_, _) => ThemeService.Apply(ThemeService.Current, this);
        _rapid.Tick += (_, _) => Repeat();
        // Closed by the user: the tools are switched off, after the view model has let go of
        // this window.
        Closed += (_, _) =>
        {
            _rapid.Stop();
            Dispatcher.BeginInvoke(() => _viewModel.SelectionToolsOpen = false);
        };
    }

    /// <summary>The window's size as a share of full size (the setting „Größe des Auswahl-Fensters“).</summary>
    public void ApplyScale(double scale)
    {
        Root.LayoutTransform = new ScaleTransform(scale, scale);
    }

    /// <summary>
    /// The repeat interval in milliseconds for a pointer moved <paramref name="lift"/> pixels up
    /// from the press (down is negative): 200 ms, halved for every 10 pixels up and doubled for
    /// every 10 down, between 40 and 1000 ms.
    /// </summary>
    internal static int RapidInterval(double lift) =>
        (int)Math.Clamp(Math.Round(200 * Math.Pow(2, -lift / 10)), 40, 1000);

    /// <summary>Test hook: presses (true) or releases (false) a repeating button by name; a held
    /// button repeats as if the pointer had moved <paramref name="lift"/> pixels up since the press.</summary>
    internal void HoldForTest(string name, bool down, double lift = 0)
    {
        if (down && FindName(name) is ButtonBase button)
        {
            Execute(button);
            StartRapid(button, 0);
            _rapid.Interval = TimeSpan.FromMilliseconds(RapidInterval(lift));
        }
        else if (!down)
        {
            StopRapid();
        }
    }

    private void Rapid_Down(object sender, MouseButtonEventArgs e)
    {
        StartRapid((ButtonBase)sender, e.GetPosition(this).Y);
    }

    private void Rapid_Move(object sender, MouseEventArgs e)
    {
        if (_held != null)
            _rapid.Interval = TimeSpan.FromMilliseconds(RapidInterval(_pressY - e.GetPosition(this).Y));
    }

    private void Rapid_Up(object sender, MouseEventArgs e)
    {
        StopRapid();
    }

    private void StartRapid(ButtonBase button, double y)
    {
        _held = button;
        _pressY = y;
        _rapid.Interval = TimeSpan.FromMilliseconds(RapidInterval(0));
        _rapid.Start();
    }

    private void StopRapid()
    {
        _held = null;
        _rapid.Stop();
    }

    private void Repeat()
    {
        if (_held is { } button)
            Execute(button);
    }

    /// <summary>A step is skipped while the previous one still runs.</summary>
    private static void Execute(ButtonBase button)
    {
        if (button.Command is { } command && command.CanExecute(button.CommandParameter))
            command.Execute(button.CommandParameter);
    }
}
