using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Tests;

/// <summary>
/// The translation tables: switching, fallback, placeholders, and that every text of the sources has
/// an entry. Tests that switch go back to German at the end, since other tests expect German messages.
/// </summary>
[Collection("Language")]
public sealed class LocalizationTests
{
    private static readonly string[] Codes = ["en", "uk"];

    // A C# literal, regular (with escapes) or verbatim; the first argument of L.T/L.F/L.N is one or
    // more of them joined with +. The same rules as the script that built the tables.
    private const string Literal = @"(?:@""(?:[^""]|"""")*""|""(?:[^""\\\n]|\\.)*"")";
    private static readonly Regex Call = new(@"(?<!\w)L\.[TFN]\(\s*(" + Literal + @"(?:\s*\+\s*" + Literal + @")*)\s*[,)]");
    // A caption in XAML through the LocEntry markup extension: {loc:Loc 'text'}.
    private static readonly Regex Caption = new(@"\{loc:Loc '([^']*)'\}");
    private static readonly Regex Placeholder = new(@"\{\{|\}\}|\{\d+(?:,-?\d+)?(?::[^}]*)?\}");

    [Fact]
    public void EnglishTranslatesKnownTextAndFormatsPlaceholders()
    {
        try
        {
            L.SetLanguage("en");
            Assert.Equal("Cache empty", L.T("Cache leer"));
            Assert.Equal("Box 7", L.F("Box {0}", 7));
            Assert.Equal("Kein bekannter Text 4711", L.T("Kein bekannter Text 4711"));
        }
        finally { L.SetLanguage("de"); }
    }

    [Fact]
    public void SwitchRaisesChanged()
    {
        L.SetLanguage("de");
        int raised = 0;
        void OnChanged() => raised++;
        L.Changed += OnChanged;
        try
        {
            L.SetLanguage("uk");
            Assert.Equal(1, raised);
            Assert.Equal("uk", L.Current);
        }
        finally
        {
            L.Changed -= OnChanged;
            L.SetLanguage("de");
        }
    }

    [Fact]
    public void EveryEntryKeepsThePlaceholdersOfItsSource()
    {
        foreach (var code in Codes)
        {
            var table = Table(code);
            Assert.True(table.Count > 1000, $"{code}: only {table.Count} entries");
            var broken = table.Where(e => !Placeholders(e.Key).SequenceEqual(Placeholders(e.Value))).Select(e => e.Key).ToList();
            Assert.True(broken.Count == 0, $"{code}: placeholders differ in: {string.Join(" | ", broken)}");
        }
    }

    [Fact]
    public void EveryTextOfTheSourcesHasAnEntry()
    {
        var texts = SourceTexts();
        Assert.NotEmpty(texts);
        foreach (var code in Codes)
        {
            var table = Table(code);
            var missing = texts.Where(t => !table.ContainsKey(t)).ToList();
            Assert.True(missing.Count == 0, $"{code}: {missing.Count} texts without entry: {string.Join(" | ", missing.Take(20))}");
        }
    }

    private static Dictionary<string, string> Table(string code)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"ViewIt3D.Core.Localization.{code}.json");
        Assert.NotNull(stream);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    private static IEnumerable<string> Placeholders(string text) =>
        Placeholder.Matches(text).Select(m => m.Value).Order(StringComparer.Ordinal);

    /// <summary>The literal texts passed to L.T/L.F/L.N in the Core's and App's *.cs and *.xaml files,
    /// and the XAML captions bound through LocEntry.</summary>
    private static HashSet<string> SourceTexts()
    {
        var root = RepoRoot();
        var texts = new HashSet<string>();
        foreach (var part in new[] { "001_ViewIt3DCore/src", "002_ViewIt3DApp/src" })
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, part), "*.*", SearchOption.AllDirectories)
                         .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml")))
            {
                var source = File.ReadAllText(file).Replace("\r\n", "\n");
                foreach (Match call in Call.Matches(source))
                    texts.Add(string.Concat(Regex.Matches(call.Groups[1].Value, Literal).Select(l => Value(l.Value))));
                foreach (Match caption in Caption.Matches(source))
                    texts.Add(System.Net.WebUtility.HtmlDecode(caption.Groups[1].Value));
            }
        return texts;
    }

    /// <summary>
    /// The folder holding ViewIt3D.sln, above the test assembly or, where obj/bin are redirected
    /// elsewhere, above this source file.
    /// </summary>
    private static string RepoRoot([CallerFilePath] string source = "")
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source)! })
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "ViewIt3D.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("ViewIt3D.sln not found above " + AppContext.BaseDirectory);
    }

    private static string Value(string literal) => literal[0] == '@'
        ? literal[2..^1].Replace("\"\"", "\"")
        : Regex.Replace(literal[1..^1], @"\\u([0-9a-fA-F]{4})|\\(.)", m => m.Groups[1].Success
            ? ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()
            : m.Groups[2].Value switch { "n" => "\n", "t" => "\t", "r" => "\r", "0" => "\0", var c => c });
}
