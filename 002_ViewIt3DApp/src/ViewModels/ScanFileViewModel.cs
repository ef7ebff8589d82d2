using ViewIt3D.App.Mvvm;
namespace ViewIt3D.App.ViewModels;
public sealed class ScanFileViewModel : ObservableObject, ISceneContainer
{
    public ScanFileViewModel(MainViewModel owner, ScanSession session) { }
    public IReadOnlyList<SceneObjectViewModel> Members { get; }
    public bool IsExpanded { get; set; }
}
