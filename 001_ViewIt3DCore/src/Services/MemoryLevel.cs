/*
 * Three memory levels, ordered Normal, Warning, Critical by value.
 */
namespace ViewIt3D.Core.Services;

public enum MemoryLevel
{
    Normal,
    Warning,
    Critical,
}
