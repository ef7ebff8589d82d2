using System.Windows.Data;
using System.Windows.Markup;

namespace ViewIt3D.App.Localization;

/// <summary>
/// A caption in XAML: <c>loc:Loc</c> with the German source text in single quotes gives a one-way
/// binding to the text's <see cref="LocEntry"/>, so the caption follows each language switch.
/// </summary>
public sealed class LocExtension(string key) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding(nameof(LocEntry.Text)) { Source = LocEntry.For(key), Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);
}
