namespace ViewIt3D.App.ViewModels;

/// <summary>
/// One entry of a choice list (combo box or menu): the stored <see cref="Key"/> and the text shown
/// for it. A text given as a function is asked anew on every read, so it follows a language switch.
/// </summary>
public sealed class Choice<T>
{
    private readonly Func<string> _text;

    public Choice(T key, Func<string> text) { Key = key; _text = text; }

    public Choice(T key, string text) : this(key, () => text) { }

    public T Key { get; }

    /// <summary>The text shown for the entry.</summary>
    public string Value => _text();

    public override string ToString() => Value;
}
