using ViewIt3D.App.Mvvm;
namespace ViewIt3D.App.ViewModels;
public sealed class SceneGroupViewModel : ObservableObject, ISceneContainer
{
    public SceneGroupViewModel(MainViewModel owner, string name) { }
    public IReadOnlyList<SceneObjectViewModel> Members { get; }
    public bool IsExpanded { get; set; }
}
