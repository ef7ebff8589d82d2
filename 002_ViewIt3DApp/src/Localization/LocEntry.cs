using System.ComponentModel;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.Localization;

/// <summary>
/// A caption as a binding source: <see cref="Text"/> is the German source text in the current
/// language and follows each language switch. One shared entry per source text.
/// </summary>
public sealed class LocEntry : INotifyPropertyChanged
{
    private static readonly Dictionary<string, LocEntry> Entries = new();
    private readonly string _key;

    private LocEntry(string key)
    {
        _key = key;
        L.Changed += () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
    }

    /// <summary>The entry of <paramref name="key"/>, made on first use and kept.</summary>
    public static LocEntry For(string key)
    {
        lock (Entries)
        {
            if (!Entries.TryGetValue(key, out var entry)) Entries[key] = entry = new LocEntry(key);
            return entry;
        }
    }

    /// <summary>The caption in the current language.</summary>
    public string Text => L.T(_key);

    public event PropertyChangedEventHandler? PropertyChanged;
}
