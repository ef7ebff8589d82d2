// Stand-in for the ACadSharp package (layer table and block records), written from ViewIt3D's
// callers (Import/DwgImporter.cs, Import/Dwg/DrawingCollector.cs); not the real library.
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp.Tables;

/// <summary>A layer: name, colour, on/off and frozen state.</summary>
public sealed class Layer(string name)
{
    public string Name { get; } = name;
    public Color Color { get; set; } = new(7);
    /// <summary>False where the layer table stores the colour negative.</summary>
    public bool IsOn { get; set; } = true;
    public LayerFlags Flags { get; set; }
}

/// <summary>Layer state bits (DXF group 70 of a LAYER entry).</summary>
[Flags]
public enum LayerFlags { None = 0, Frozen = 1 }

/// <summary>The layers in table order; names are matched without regard to case, as AutoCAD does.</summary>
public sealed class LayerTable : IEnumerable<Layer>
{
    private readonly List<Layer> _order = [];
    private readonly Dictionary<string, Layer> _byName = new(StringComparer.OrdinalIgnoreCase);

    public bool TryGetValue(string name, [MaybeNullWhen(false)] out Layer layer) => _byName.TryGetValue(name, out layer);

    /// <summary>Adds the layer unless one of that name exists; returns the one kept.</summary>
    internal Layer Add(Layer layer)
    {
        if (_byName.TryAdd(layer.Name, layer)) _order.Add(layer);
        return _byName[layer.Name];
    }

    public IEnumerator<Layer> GetEnumerator() => _order.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A block definition: its entities and its BLOCK entity with the base point.</summary>
public sealed class BlockRecord(Block blockEntity)
{
    public Block BlockEntity { get; } = blockEntity;
    public List<Entity> Entities { get; } = [];
}

/// <summary>The BLOCK entity that opens a block definition.</summary>
public sealed class Block(XYZ basePoint)
{
    public XYZ BasePoint { get; } = basePoint;
}
