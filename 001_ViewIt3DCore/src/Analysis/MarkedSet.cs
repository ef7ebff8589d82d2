namespace ViewIt3D.Core.Analysis;

/// Ordered session-only subset for marking tools: one item is acted on at a
/// time, many stay switched on together. ⌘-click toggles, click acts. Not
/// persisted, not dirty, no undo.
public sealed class MarkedSet<T> where T : class
{
    private readonly List<T> _items = new();

    /// Oldest first.
    public IReadOnlyList<T> Items => _items;

    /// Last marked, or null when nothing is marked.
    public T? Active => _items.Count > 0 ? _items[^1] : null;

    public bool Any => _items.Count > 0;

    public bool Contains(T item) => _items.Contains(item);

    /// Returns true when the item ends up marked.
    public bool Toggle(T item)
    {
        // Toggle unmarks an item that is already marked, so a repeat toggle undoes the first.
        if (_items.Remove(item))
            return false;
        _items.Add(item);
        return true;
    }

    public void Add(T item)
    {
        // Removing first moves an already marked item to the end, making it Active while keeping
        // each item only once.
        _items.Remove(item);
        _items.Add(item);
    }

    /// A plain click replaces the whole selection with one item.
    public void Only(T item)
    {
        _items.Clear();
        _items.Add(item);
    }

    public void Clear() => _items.Clear();
}
