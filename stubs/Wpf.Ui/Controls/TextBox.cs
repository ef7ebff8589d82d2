// Stand-in for WPF-UI's TextBox, written from the App's callers (ui:TextBox with PlaceholderText in the
// windows under Views/).
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>A WPF text box in the theme's colours that shows <see cref="PlaceholderText"/> while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata("", (d, _) => ((TextBox)d)._placeholder.InvalidateVisual()));

    private readonly Placeholder _placeholder;
    private AdornerLayer? _layer;

    public TextBox()
    {
        SetResourceReference(BackgroundProperty, "ControlFillColorDefaultBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        SetResourceReference(CaretBrushProperty, "TextFillColorPrimaryBrush");
        _placeholder = new Placeholder(this);
        Loaded += (_, _) =>
        {
            // The adorner layer can change when the box moves to another part of the tree.
            _layer?.Remove(_placeholder);
            _layer = AdornerLayer.GetAdornerLayer(this);
            _layer?.Add(_placeholder);
        };
        TextChanged += (_, _) => _placeholder.InvalidateVisual();
        IsVisibleChanged += (_, _) => _placeholder.InvalidateVisual();
    }

    /// <summary>Hint shown in the empty box.</summary>
    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    /// <summary>Draws the hint over the empty box; clicks go through to the box.</summary>
    private sealed class Placeholder : Adorner
    {
        private readonly TextBox _box;

        public Placeholder(TextBox box) : base(box)
        {
            _box = box;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (!_box.IsVisible || _box.Text.Length > 0 || string.IsNullOrEmpty(_box.PlaceholderText))
                return;
            var text = new FormattedText(_box.PlaceholderText, CultureInfo.CurrentCulture, _box.FlowDirection,
                new Typeface(_box.FontFamily, _box.FontStyle, _box.FontWeight, _box.FontStretch), _box.FontSize,
                _box.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The text box itself indents its text by two pixels inside border and padding.
            var x = _box.BorderThickness.Left + _box.Padding.Left + 2;
            text.MaxTextWidth = Math.Max(1, _box.ActualWidth - 2 * x);
            text.MaxLineCount = 1;
            text.Trimming = TextTrimming.CharacterEllipsis;
            dc.PushOpacity(0.55);
            dc.DrawText(text, new Point(x, Math.Max(0, (_box.ActualHeight - text.Height) / 2)));
            dc.Pop();
        }
    }
}
