using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ViewIt3D.App.Services;
using ViewIt3D.App.ViewModels;
using Wpf.Ui.Controls;

namespace ViewIt3D.App.Views;

public partial class CxMeasureWindow : FluentWindow
{
    private readonly MainViewModel _viewModel;

    public CxMeasureWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        // Dem Farbschema folgen, solange das Fenster offen ist.
        EventHandler onTheme = (_, _) => ThemeService.Apply(ThemeService.Current, this);
        // The handler is removed again on Closed, so the view model neither keeps the closed
        // window alive nor re-themes it.
        viewModel.ThemeChanged += onTheme;
        Loaded += (_, _) =>
        {
            ThemeService.Apply(ThemeService.Current, this);
            // Sofort tippbar.
            SearchBox.Focus();
        };
        Closed += (_, _) => viewModel.ThemeChanged -= onTheme;
    }

    /// <summary>Letzte Doppelklick-Zeile. Im Test: ob auf die gewünschte Zeile geklickt wurde.</summary>
    internal CxMeasureRow? LastShown { get; private set; }

    private void Table_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Nur Zeilen, keine Kopfzellen: eine Überschrift sortiert, sie zeichnet nicht.
        if (e.OriginalSource is not DependencyObject origin || RowOf(origin) is not { Item: CxMeasureRow row }) return;

        LastShown = row;
        _viewModel.ShowCxNode(row.Node);
        // Marking the event handled stops the double-click from going on to other handlers.
        e.Handled = true;
    }

    private static System.Windows.Controls.DataGridRow? RowOf(DependencyObject? d)
    {
        // Visual and Visual3D nodes climb the visual tree; other elements, such as text content,
        // climb the logical tree. Null is returned when no row is found.
        while (d is not null && d is not System.Windows.Controls.DataGridRow)
            d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as System.Windows.Controls.DataGridRow;
    }

    /// <summary>Escape leert den Suchtext, ist er leer, schließt es das Fenster.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // The first Escape clears the search, and a second one closes the window. Handling it
            // in PreviewKeyDown catches the key even while the search box has focus.
            if (_viewModel.CxMeasureSearch.Length > 0)
                _viewModel.CxMeasureSearch = "";
            else
                Close();
            e.Handled = true;
            return;
        }

        // Strg+F führt zurück zur Suche.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            // Selecting everything lets new typing replace the previous search.
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }
}
