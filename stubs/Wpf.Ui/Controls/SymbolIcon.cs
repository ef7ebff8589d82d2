// Stand-in for WPF-UI's SymbolIcon and SymbolRegular, written from the App's callers
// (CxNodeViewModel.Symbol and the tool strip of MainWindow.xaml name the values below).
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>The symbols the App shows; each value is the code point of a glyph in Windows' symbol font.</summary>
public enum SymbolRegular
{
    Folder24 = 0xE8B7,               // Folder
    DataLine24 = 0xE9D2,             // AreaChart
    Ruler24 = 0xED5E,                // Ruler
    Document24 = 0xE8A5,             // Document
    Cube24 = 0xE914,                 // Printer3D
    Cloud24 = 0xE753,                // Cloud
    MathSymbols24 = 0xE8EF,          // Calculator
    CubeMultiple24 = 0xE8F1,         // Library
    Target24 = 0xE707,               // MapPin
    GridDots24 = 0xE71D,             // AllApps
    DocumentBulletList24 = 0xE8FD,   // BulletedList
    Table24 = 0xE8A9,                // ViewAll
    Add24 = 0xE710,                  // Add
    History24 = 0xE81C,              // History
    FolderOpen24 = 0xE838,           // FolderOpen
    Save24 = 0xE74E,                 // Save
    Share24 = 0xE72D,                // Share
    FullScreenMaximize24 = 0xE740,   // FullScreen
    Eye24 = 0xE890,                  // View
    SelectObject24 = 0xE8B3,         // SelectAll
    ArrowMove24 = 0xE7C2,            // Move
    ArrowSync24 = 0xE895,            // Sync
    Settings24 = 0xE713,             // Setting
    Camera24 = 0xE722,               // Camera
    QuestionCircle24 = 0xE897,       // Help
}

/// <summary>Shows one <see cref="SymbolRegular"/> as a glyph of Segoe Fluent Icons (Segoe MDL2 Assets before Windows 11).</summary>
public class SymbolIcon : System.Windows.Controls.TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(default(SymbolRegular), (d, e) => ((SymbolIcon)d).Show((SymbolRegular)e.NewValue)));

    /// <summary>Windows' symbol font, with the older one as fallback.</summary>
    internal static readonly FontFamily Font = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public SymbolIcon()
    {
        FontFamily = Font;
        Show(Symbol);
    }

    /// <summary>The symbol shown.</summary>
    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    private void Show(SymbolRegular symbol) => Text = symbol == default ? "" : char.ConvertFromUtf32((int)symbol);
}
