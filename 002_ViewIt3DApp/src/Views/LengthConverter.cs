using System.Globalization;
using System.Windows.Data;
using ViewIt3D.Core.Analysis;

namespace ViewIt3D.App.Views;

/// <summary>
/// Shows a length held in millimetres in the chosen measuring unit, and turns a typed value back
/// into millimetres; an empty field changes nothing.
/// </summary>
public sealed class LengthConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double mm ? mm * MeasureFormat.Unit.PerMillimetre : null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double shown ? shown / MeasureFormat.Unit.PerMillimetre : Binding.DoNothing;
}
