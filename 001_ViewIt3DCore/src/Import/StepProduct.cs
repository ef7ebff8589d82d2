namespace ViewIt3D.Core.Import;

/// <summary>One product of a STEP file's assembly structure (B-IMP-3): a B-Rep node when its
/// shape/definition chain leads to shape(s), otherwise an assembly with child placements.
/// Built from the file's entity graph after the external preprocessor run; geometry itself still
/// comes from the native loader (which reads the original file). UDFs, PMI and sensor
/// configurations stay out of scope — only product names, hierarchy and transforms are read.</summary>
public sealed class StepProduct
{
    public StepProduct(int entity, string name)
    {
        Entity = entity;
        Name = name;
        // The list starts empty, so every new product counts as a leaf until placements are added.
        // IsLeaf follows the list alone, with no separate flag to keep in step.
        Children = new List<(StepProduct Product, int Count)>();
    }
    internal int Entity { get; }  // product entity id (shape→product xref) — parser-internal
    public string Name { get; }
    /// <summary>Child placements (assembly nodes): component product and how often the assembly uses it.</summary>
    public List<(StepProduct Product, int Count)> Children { get; }
    /// <summary>Assemblies: Children holds the placements (empty for none). True for leaf B-Rep products.</summary>
    public bool IsLeaf => Children.Count == 0;
}
