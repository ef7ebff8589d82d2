using System;
using System.Runtime.CompilerServices;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// A buffer that grows by doubling and hands its storage over at the end.
///
/// The mesh readers start with an estimated capacity so that reading rarely
/// resizes. <see cref="Detach"/> returns the storage itself when it is
/// exactly full and a trimmed copy otherwise.
/// </summary>
internal sealed class GrowBuffer<T> where T : unmanaged
{
    private T[] _items;
    public int Count { get; private set; }

    public GrowBuffer(int capacity = 1024)
    {
        _items = new T[Math.Max(capacity, 16)];
    }

    /// <summary>
    /// This is the live storage and may be longer than Count. It stops being current after a Grow
    /// or a Detach.
    /// </summary>
    public T[] RawArray => _items;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(T value)
    {
        if (Count == _items.Length) Grow(Count + 1);
        _items[Count++] = value;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(T a, T b, T c)
    {
        if (Count + 3 > _items.Length) Grow(Count + 3);
        _items[Count] = a;
        _items[Count + 1] = b;
        _items[Count + 2] = c;
        Count += 3;
    }

    private void Grow(int min)
    {
        // Doubling is done in long so it cannot overflow int, and min wins when it is larger. For
        // example, a 16-slot buffer grows to 32 when the 17th item is added.
        long size = Math.Max(_items.Length * 2L, min);
        // The size is capped at the largest array the runtime allows; if even that cannot hold
        // min, the import fails instead of resizing.
        if (size > Array.MaxLength) size = Array.MaxLength;
        if (size < min) throw new ImportException(L.T("Die Datei ist zu groß für einen einzelnen Block."));
        Array.Resize(ref _items, (int)size);
    }

    /// <summary>The contents as a plain array, for callers defined against arrays.</summary>
    public T[] ToArray() => _items.AsSpan(0, Count).ToArray();

    /// <summary>The contents, without copying when the storage is exactly full; the buffer starts over empty.</summary>
    public T[] Detach()
    {
        // The caller owns the returned array. The buffer then restarts with 16 slots, not with the
        // original capacity.
        var result = Count == _items.Length ? _items : ToArray();
        _items = new T[16];
        Count = 0;
        return result;
    }
}
