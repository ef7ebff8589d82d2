using System.Globalization;
using System.Text.Json;

namespace ViewIt3D.Core.Localization;

/// <summary>A language the program speaks, named in its own writing.</summary>
public sealed record Language(string Code, string NativeName);

/// <summary>
/// Localization. German is the source language: every text in the code is German and is looked up
/// in the current language's table (an embedded JSON object from German text to translation);
/// a text or language without entry stays German.
/// </summary>
public static class L
{
    public static IReadOnlyList<Language> Languages { get; } =
        [new("de", "Deutsch"), new("en", "English"), new("uk", "Українська")];

    /// <summary>The language of the system where the program has it, otherwise German.</summary>
    public static string SystemLanguage { get; } = Known(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName) ?? "de";

    private static Dictionary<string, string> _table = Load(SystemLanguage);

    /// <summary>Code of the current language.</summary>
    public static string Current { get; private set; } = SystemLanguage;

    /// <summary>Raised after the language has changed.</summary>
    public static event Action? Changed;

    /// <summary>Switches to <paramref name="code"/>; null or empty follows the system.</summary>
    public static void SetLanguage(string? code)
    {
        var next = string.IsNullOrEmpty(code) ? SystemLanguage : Known(code) ?? "de";
        if (next == Current) return;
        _table = Load(next);
        Current = next;
        Changed?.Invoke();
    }

    /// <summary>
    /// Translates a German source text. A context before "::" ("CSF-Karte::Abdeckung") only tells
    /// equal words apart for the tables and is never shown.
    /// </summary>
    public static string T(string text) =>
        _table.TryGetValue(text, out var t) ? t : text.IndexOf("::", StringComparison.Ordinal) is var i and >= 0 ? text[(i + 2)..] : text;

    /// <summary>Translates a German format text, then formats it with the current culture.</summary>
    public static string F(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(format), args);

    /// <summary>Marks a text for translation; it is translated where it is shown, with <see cref="T"/>.</summary>
    public static string N(string text) => text;

    private static string? Known(string code) => Languages.FirstOrDefault(l => l.Code == code)?.Code;

    private static Dictionary<string, string> Load(string code)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"ViewIt3D.Core.Localization.{code}.json");
        return stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
