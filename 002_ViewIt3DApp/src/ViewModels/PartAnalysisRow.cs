using ViewIt3D.App.Mvvm;
namespace ViewIt3D.App.ViewModels;
public sealed class PartAnalysisRow : ObservableObject, IVisibilityItem
{
    public bool Visible { get; set; }
}
