using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ViewIt3D.App.Views;

/// <summary>
/// A file path in one line. When the whole path does not fit, leading folders give way to "…\",
/// so the end of the path (the file name, or the last folder) stays readable.
/// </summary>
public sealed class PathText : FrameworkElement
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(PathText),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsMeasure));

    private readonly TextBlock _block = new();

    public PathText()
    {
        AddVisualChild(_block);
    }

    /// <summary>The whole path.</summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>The text as shown, shortened at the front when needed.</summary>
    public string Shown => _block.Text;

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _block;

    protected override Size MeasureOverride(Size availableSize)
    {
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        string[] parts = (Text ?? "").Split('\\');
        _block.Text = Text ?? "";
        _block.Measure(infinite);
        // Drops one leading folder after the other; the last part always stays.
        for (int first = 1; _block.DesiredSize.Width > availableSize.Width && first < parts.Length - 1; first++)
        {
            _block.Text = "…\\" + string.Join("\\", parts[first..]);
            _block.Measure(infinite);
        }
        _block.Measure(availableSize);
        return _block.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _block.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
