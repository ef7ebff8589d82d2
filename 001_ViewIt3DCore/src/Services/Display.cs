namespace ViewIt3D.Core.Services;

/// <summary>
/// System is 0, so an unset theme follows the Windows setting.
/// </summary>
public enum AppTheme
{
    /// <summary>Follow Windows' light/dark setting.</summary>
    System,
    Light,
    Dark,
}

/// <summary>
/// How the viewport turns measured data into colour.
/// </summary>
public enum PointColorMode
{
    /// <summary>Category per file: a cloud is one colour, a model is material grey.</summary>
    Auto,
    /// <summary>The colour the scan came with.</summary>
    Rgb,
    /// <summary>The reflectance it came with, as grey.</summary>
    Intensity,
    /// <summary>Ramped along the model's long axis.</summary>
    Height,
    /// <summary>LAS class — ground, vegetation, building, noise.</summary>
    Classification,
    /// <summary>One flat grey, for reading shape alone.</summary>
    Uniform,
    /// <summary>Distance from each picked point.</summary>
    Depth,
    /// <summary>Banded rings of constant height.</summary>
    HeightContours,
    /// <summary>Reflectance under an RGB tint.</summary>
    IntensityColored,
}
