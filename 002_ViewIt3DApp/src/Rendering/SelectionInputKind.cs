namespace ViewIt3D.App.Rendering;

/// <summary>The step of a selection gesture that the viewport reports while a selection tool is active.</summary>
public enum SelectionInputKind
{
    /// <summary>The left button went down (with Ctrl held).</summary>
    Down,
    /// <summary>The pointer moved while the gesture runs.</summary>
    Move,
    /// <summary>The left button was released.</summary>
    Up,
    /// <summary>Ctrl was released: an open stroke is closed and carried out.</summary>
    Finish,
    /// <summary>Escape: the gesture is dropped.</summary>
    Cancel,
}
