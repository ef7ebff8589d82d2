namespace ViewIt3D.App.ViewModels;

/// <summary>A row of the scene tree that holds objects: a group or a file with several objects.
/// Selecting it counts as selecting all its members.</summary>
public interface ISceneContainer
{
    IReadOnlyList<SceneObjectViewModel> Members { get; }
    bool IsExpanded { get; set; }
}
