namespace ViewIt3D.App.Rendering;

/// <summary>Which of an object's parts a mesh pass draws, by their transparency.</summary>
internal enum MeshFilter
{
    /// <summary>Every part, at the object's opacity.</summary>
    All,
    /// <summary>Only parts without transparency.</summary>
    Opaque,
    /// <summary>Only parts with a transparency above zero, each at its own opacity.</summary>
    Transparent,
}
