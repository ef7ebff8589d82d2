using System.Collections.Generic;

using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Analysis;

namespace ViewIt3D.App.ViewModels;

// one mesh of a scan, as a scan selection choice
public sealed class ScanMeshEntry : ObservableObject
{
    private string? _label;

    /// <summary>
    /// The label is stored directly, so construction raises no change notification.
    /// </summary>
    public ScanMeshEntry(SceneObjectViewModel owner,
        IReadOnlyList<int[]> vertexMaps, int meshIndex, string? label)
    { _label = label; Owner = owner; VertexMaps = vertexMaps; MeshIndex = meshIndex; }

    public SceneObjectViewModel Owner { get; }
    public IReadOnlyList<int[]> VertexMaps { get; }
    public int MeshIndex { get; }

    public string? Label
    {
        get => _label;
        set
        {
            if (SetProperty(ref _label, value))
                // the combo labels entries by ShortName
                OnPropertyChanged(nameof(ShortName));
        }
    }

    // the scan-angle-of-incidence analysis of this mesh, once having computed it — held here so
    // the plot can switch the view to its surface and back without reloading, and the right-hand
    // panel can report the values the pointer hovers at
    public CsfAnalysisResult? Result { get; set; }

    // the model name without the session prefix, and the navigator label — short in a combo box,
    // unique through the scan name it keeps
    public string ShortName
    {
        // Takes the text after the last " · "; a name without it stays whole, so "S · Scan A" with
        // label "M2" gives "Scan A (M2)".
        get { var p = Owner.Name.Split(" · "); return p[^1] + (Label is null ? "" : " (" + Label + ")"); }
    }

    /// <summary>
    /// Keeps the full owner name with its session prefix, unlike ShortName.
    /// </summary>
    public override string ToString() => Label is null ? Owner.Name : Owner.Name + " (" + Label + ")";
}
