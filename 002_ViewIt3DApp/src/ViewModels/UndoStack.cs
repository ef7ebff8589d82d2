namespace ViewIt3D.App.ViewModels;

/// <summary>
/// One step that Ctrl+Z takes back: its text for the status line, the action that restores the
/// state before it, the bytes the kept state holds, and an action that frees that state once the
/// step is dropped without being undone.
/// </summary>
public sealed class UndoStep(string text, Action undo, long bytes = 0, Action? discard = null)
{
    public string Text { get; } = text;
    public long Bytes { get; } = bytes;

    internal void Undo() => undo();
    internal void Discard() => discard?.Invoke();
}

/// <summary>
/// The undo history: at most <c>maxSteps</c> steps and <c>maxBytes</c> of kept state; the oldest
/// steps are dropped (and discarded) first, but the newest step always stays.
/// </summary>
public sealed class UndoStack(int maxSteps, long maxBytes)
{
    private readonly LinkedList<UndoStep> _steps = new();
    private long _bytes;

    public int Count => _steps.Count;

    public void Push(UndoStep step)
    {
        _steps.AddLast(step);
        _bytes += step.Bytes;
        while (_steps.Count > 1 && (_steps.Count > maxSteps || _bytes > maxBytes))
        {
            var oldest = _steps.First!.Value;
            _steps.RemoveFirst();
            _bytes -= oldest.Bytes;
            oldest.Discard();
        }
    }

    /// <summary>Takes the newest step off and runs its undo; null when there is none.</summary>
    public UndoStep? Pop()
    {
        if (_steps.Last is not { } last) return null;
        _steps.RemoveLast();
        _bytes -= last.Value.Bytes;
        last.Value.Undo();
        return last.Value;
    }

    /// <summary>Removes <paramref name="step"/> without running it, only when it is still the
    /// newest step; false otherwise.</summary>
    public bool DropLast(UndoStep step)
    {
        if (!ReferenceEquals(_steps.Last?.Value, step)) return false;
        _steps.RemoveLast();
        _bytes -= step.Bytes;
        return true;
    }
}
