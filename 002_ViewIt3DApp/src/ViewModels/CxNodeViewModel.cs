/*
 * Wraps one CX project tree node for a WPF tree list. The constructor builds the whole subtree of
 * child view models at once, each one level deeper. Display values such as the icon, kind label,
 * chip text and chip colour are read from the node's kind and dimension. Changing IsExpanded
 * through its setter asks the main view model to rebuild its visible rows. Flatten lists the
 * subtree parent-first.
 */
using System.Windows;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Localization;
using Wpf.Ui.Controls;
using Media = System.Windows.Media;

namespace ViewIt3D.App.ViewModels;

public sealed class CxNodeViewModel : Mvvm.ObservableObject
{
    /// <summary>
    /// Children are built recursively here, so the full tree exists as soon as the root is created.
    /// The indent is 14 pixels per level, so depth 3 gives a left margin of 42.
    /// </summary>
    public CxNodeViewModel(MainViewModel owner, CxNode node, int depth)
    {
        _owner = owner;
        Node = node;
        Indent = new Thickness(14 * depth, 0, 0, 0);
        Depth = depth;
        Children = node.Children.Select(c => new CxNodeViewModel(_owner, c, depth + 1)).ToList();
    }

    private readonly MainViewModel _owner;
    private bool _isExpanded;

    public CxNode Node { get; }
    public string Name => Node.Name;
    public string Detail => Node.Detail;
    public bool HasChildren => Node.Children.Count > 0;
    /// <summary>
    /// Hidden, unlike Collapsed, keeps the chevron's space. Leaf rows therefore stay aligned with
    /// siblings that have children.
    /// </summary>
    public Visibility ChevronVisibility => HasChildren ? Visibility.Visible : Visibility.Hidden;
    public Thickness Indent { get; }
    public int Depth { get; }
    public List<CxNodeViewModel> Children { get; }

    /// <summary>Nur der Klick auf den Chevron klappt zu und auf – den Markt-Zustand (keine Kinder)
    /// rührt der Set nicht an, anders als WinFormsUI (51.3).</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // SyncCxRows runs only when the stored value actually changes, so setting the same
            // value again does not rebuild the rows.
            if (SetProperty(ref _isExpanded, value))
                _owner.SyncCxRows();
        }
    }

    /// <summary>Die Geometrieliste klappt nach ihrem eigenen Anker zusammen, nicht über die
    /// Maß-Zeilen (54.9.1).</summary>
    internal void SetExpandedQuietly(bool expanded) => _isExpanded = expanded;

    public bool HasImage => Node.HasImage;

    /// <summary>The node has a comparison (a colour map) in the project.</summary>
    public bool HasCompare => Node.CompareIndex >= 0;

    /// <summary>Der Text des Farbchips am Knoten.</summary>
    public string Tag => Node.Kind switch
    {
        CxNodeKind.ResultSet => "Result Set",
        _ when Node.Dimension is { } d => d.Deviation.ToString("+0.000;-0.000;0.000"),
        _ => Node.NoResult ? L.T("CX::kein Ergebnis") : "",
    };
    /// <summary>
    /// Tag checks the cases in order: a ResultSet label first, then the dimension's deviation with
    /// an explicit sign and three decimals (0.0126 gives "+0.013", -0.4 gives "-0.400", zero gives
    /// "0.000"), then the no-result text. When none apply, Tag is empty and HasTag is false.
    /// </summary>
    public bool HasTag => Tag.Length > 0;

    /// <summary>Gut und schlecht dürfen nicht dieselbe Farbe wie die Färbungsufer des Viewports haben.</summary>
    public Media.Brush TagBrush =>
        Node.Dimension?.InTolerance switch
        {
            true => Media.Brushes.MediumSeaGreen,
            false => Media.Brushes.OrangeRed,
            null => Node.Kind == CxNodeKind.ResultSet ? Media.Brushes.Goldenrod : Media.Brushes.Gray,
        };

    /// <summary>
    /// The container kinds share the folder icon, and View and ReportImage share one icon. Any kind
    /// not listed, such as ReportText, falls back to the document icon.
    /// </summary>
    public SymbolRegular Symbol => Node.Kind switch
    {
        CxNodeKind.Section or CxNodeKind.InputData or CxNodeKind.ScanProcess or CxNodeKind.Folder
            => SymbolRegular.Folder24,
        CxNodeKind.ResultSet => SymbolRegular.DataLine24,
        CxNodeKind.Dimension => SymbolRegular.Ruler24,
        CxNodeKind.File => SymbolRegular.Document24,
        CxNodeKind.CadMesh => SymbolRegular.Cube24,
        CxNodeKind.ScanMesh => SymbolRegular.Cloud24,
        CxNodeKind.Geometry => SymbolRegular.MathSymbols24,
        CxNodeKind.Compare => SymbolRegular.CubeMultiple24,
        CxNodeKind.Gdt => SymbolRegular.Target24,
        CxNodeKind.View or CxNodeKind.ReportImage => SymbolRegular.GridDots24,
        CxNodeKind.Report => SymbolRegular.DocumentBulletList24,
        CxNodeKind.ReportTable => SymbolRegular.Table24,
        _ => SymbolRegular.Document24,
    };

    /// <summary>Etikett am Knoten (40.3.4) – der Knotentyp, nicht das Ergebnis daran.</summary>
    public string KindText => Node.Kind switch
    {
        CxNodeKind.Section => L.T(""),
        CxNodeKind.InputData => L.T("CX::Abschnitt Input Data: die eingelesenen Dateien und Netze"),
        CxNodeKind.ScanProcess => L.T("CX::Abschnitt Scan Process"),
        CxNodeKind.ResultSet => L.T("CX::Result Set: Messdaten gegen Referenzdaten samt Auswertungen"),
        CxNodeKind.Dimension => L.T("CX::Maß"),
        CxNodeKind.Folder => L.T("CX::Ordner"),
        CxNodeKind.File => L.T("CX::Quelldatei"),
        CxNodeKind.CadMesh => L.T("CX::Netz aus dem CAD-Modell (Referenz)"),
        CxNodeKind.ScanMesh => L.T("CX::Netz aus Scandaten (Messdaten)"),
        CxNodeKind.Geometry => L.T("CX::Konstruierte Geometrie"),
        CxNodeKind.Compare => L.T("CX::Vergleich"),
        CxNodeKind.Gdt => L.T("CX::3D-GD&T"),
        CxNodeKind.View => L.T("CX::Ansicht des Result Navigators"),
        CxNodeKind.Report => L.T("CX::Report"),
        CxNodeKind.ReportText => L.T("CX::Text im Report"),
        CxNodeKind.ReportTable => L.T("CX::Tabelle im Report"),
        CxNodeKind.ReportImage => L.T("CX::Bild im Report"),
        _ => "",
    };

    /// <summary>
    /// Walks the subtree depth-first and lazily. Each level wraps the iterators of the level below,
    /// so the cost per node grows with its depth.
    /// </summary>
    public IEnumerable<CxNodeViewModel> Flatten()
    {
        // Yielding this node first puts every node before its own descendants, matching the
        // top-to-bottom order of the tree.
        yield return this;
        foreach (var c in Children.SelectMany(c => c.Flatten()))
            yield return c;
    }
}
