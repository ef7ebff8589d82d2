// Stand-in for WPF-UI's NumberBox, written from the App's callers (MainViewModel.MeshReduce and .Helpers set
// Value and update the binding of ValueProperty; the main window holds ui:NumberBox fields such as
// ToleranceAboveBox).
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

/// <summary>
/// A text box for one number. Typed text becomes <see cref="Value"/> on Enter or when the box loses focus
/// (current culture, then invariant); the value is kept at or above <see cref="Minimum"/>, an empty box
/// gives null, and text that is no number brings the last value back.
/// </summary>
public class NumberBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(NumberBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((NumberBox)d).ShowValue(), (d, v) => ((NumberBox)d).Clamp((double?)v),
            false, UpdateSourceTrigger.PropertyChanged));

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double),
        typeof(NumberBox), new PropertyMetadata(double.MinValue, (d, _) => d.CoerceValue(ValueProperty)));

    /// <summary>The text last written from <see cref="Value"/>; unchanged text is not parsed again (no rounding).</summary>
    private string _shown = "";

    /// <summary>The number, or null for an empty box.</summary>
    public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    /// <summary>Smallest allowed value.</summary>
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            Commit();
        base.OnKeyDown(e);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        Commit();
        base.OnLostKeyboardFocus(e);
    }

    private object? Clamp(double? value) =>
        value is { } v && !double.IsNaN(v) ? Math.Max(Minimum, v) : null;

    private void ShowValue() =>
        Text = _shown = Value is { } v ? v.ToString("0.######", CultureInfo.CurrentCulture) : "";

    private void Commit()
    {
        if (Text == _shown)
            return;
        var text = Text.Trim();
        if (text.Length == 0)
            Value = null;
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
                 || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            Value = v;
        // Shows the clamped value, or brings the last one back after text that is no number.
        ShowValue();
    }
}
