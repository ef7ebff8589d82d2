namespace ViewIt3D.App.ViewModels;

/// <summary>A row with a visibility box (object, part, geometry element); the drag toggle
/// switches it through <see cref="Visible"/>.</summary>
public interface IVisibilityItem
{
    bool Visible { get; set; }
}

/// <summary>A row whose box switches several rows together, such as a group heading.</summary>
public interface IVisibilityGroup
{
    IEnumerable<IVisibilityItem> VisibilityMembers { get; }
}
