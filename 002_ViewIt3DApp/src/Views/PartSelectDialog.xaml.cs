using System.IO;
using System.Windows;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.Views;

/// <summary>
/// Before a large STEP file loads: the parts of its tree, each with a tick. Parts without the tick
/// are left out of the file that is loaded.
/// </summary>
public partial class PartSelectDialog : Wpf.Ui.Controls.FluentWindow
{
    private readonly List<PartChoice> _choices;

    public PartSelectDialog(string path, StepStructure tree)
    {
        InitializeComponent();
        Loaded += (_, _) => ThemeService.Apply(ThemeService.Current, this);
        FileText.Text = Path.GetFileName(path);
        CountText.Text = L.F("{0} Teile, {1} Instanzen", tree.Leaves.Count, tree.TotalInstances);
        _choices = tree.Leaves.Select(p => new PartChoice(p)).ToList();
        Parts.ItemsSource = _choices;
    }

    /// <summary>The parts to leave out; null when every part stays, so the file loads as it is.</summary>
    public IReadOnlyCollection<StepProduct>? Removed { get; private set; }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var removed = _choices.Where(c => !c.Keep).Select(c => c.Product).ToList();
        if (removed.Count == _choices.Count)
        {
            Error.Text = L.T("Mindestens ein Teil muss angehakt bleiben.");
            return;
        }
        Removed = removed.Count > 0 ? removed : null;
        DialogResult = true;
    }

    /// <summary>One part of the tree and whether it is loaded.</summary>
    public sealed class PartChoice(StepProduct product)
    {
        public StepProduct Product { get; } = product;

        public string Name => Product.Name;

        public bool Keep { get; set; } = true;
    }
}
