/*
 * Pairs a palette colour with a command, passing on its name and brush.
 */
using System.Windows.Input;

using ViewIt3D.App.Rendering;

namespace ViewIt3D.App.ViewModels;

public sealed record RowColorEntry(PaletteColor Color, ICommand Command)
{
    public string Name => Color.Name;

    public System.Windows.Media.Brush Brush => Color.Brush;
}
