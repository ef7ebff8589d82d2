using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// One row of the part list: a part definition with all its instances in the assembly (parts
/// with the same <see cref="PartStat.Definition"/>), its figures from the import, the visibility
/// check and the suggestion what to do with it. Sizes are in model units (mm).
/// </summary>
public sealed class PartAnalysisRow : ObservableObject, IVisibilityItem
{
    /// <summary>Faces per cm² of surface from which a part counts as very detailed.</summary>
    private const double DetailedIndex = 20;
    /// <summary>A part needs at least this many faces to count as very detailed.</summary>
    private const int DetailedFaces = 500;

    private readonly long _allFaces;
    private bool _isMarked;
    private bool _hasReplacement;
    private PartVisibilityResult[]? _visibility;

    private PartAnalysisRow(SceneObjectViewModel owner, string name, IReadOnlyList<int> instances, PartStat stat, long allFaces)
    {
        Owner = owner;
        Name = name;
        Instances = instances;
        Stat = stat;
        _allFaces = allFaces;
    }

    /// <summary>
    /// One row per part definition, in the order of first appearance. Without statistics for
    /// every part, each part is its own row.
    /// </summary>
    internal static IReadOnlyList<PartAnalysisRow> Build(SceneObjectViewModel owner, IReadOnlyList<string> names, IReadOnlyList<PartStat>? stats)
    {
        var withStats = stats is not null && stats.Count == names.Count;
        var groups = new List<(string Name, List<int> Parts, PartStat Stat)>();
        var byDefinition = new Dictionary<int, int>();
        for (var i = 0; i < names.Count; i++)
        {
            var stat = withStats ? stats![i] : new PartStat(i, 0, 0, 0, 0, 0, 0, 0, 0, 0);
            if (withStats && byDefinition.TryGetValue(stat.Definition, out var at))
            {
                groups[at].Parts.Add(i);
                continue;
            }
            byDefinition[stat.Definition] = groups.Count;
            groups.Add((names[i], [i], stat));
        }
        var allFaces = groups.Sum(g => (long)g.Stat.Faces * g.Parts.Count);
        return groups.Select(g => new PartAnalysisRow(owner, g.Name, g.Parts, g.Stat, allFaces)).ToList();
    }

    public SceneObjectViewModel Owner { get; }
    public string Name { get; }
    /// <summary>The part indices of the instances.</summary>
    public IReadOnlyList<int> Instances { get; }
    public PartStat Stat { get; }

    public int Count => Instances.Count;
    /// <summary>Faces of one instance.</summary>
    public int Faces => Stat.Faces;
    public long FacesTotal => (long)Faces * Count;
    /// <summary>Share of all faces of the assembly, in percent.</summary>
    public double? FacesSharePercent => _allFaces > 0 ? 100.0 * FacesTotal / _allFaces : null;
    public double Diagonal => Stat.Diagonal;
    public int Holes => Stat.Holes;
    public double? MinHole => Stat.MinHole > 0 ? Stat.MinHole : null;
    public double? MinRadius => Stat.MinRadius > 0 ? Stat.MinRadius : null;
    public double? AreaCm2 => Stat.Area > 0 ? Stat.Area / 100 : null;
    public double? VolumeCm3 => Stat.Volume > 0 ? Stat.Volume / 1000 : null;
    /// <summary>Faces per cm² of surface: how finely the part is modelled.</summary>
    public double? DetailIndex => AreaCm2 is { } area ? Faces / area : null;

    /// <summary>Shown when any instance is shown; switching it shows or hides all instances.</summary>
    public bool Visible
    {
        get => Instances.Any(i => !Owner.Model.HiddenParts.Contains(i));
        set => Owner.SetPartsVisible(Instances, value);
    }

    /// <summary>Faces of the instances that are shown.</summary>
    public long VisibleFaces => (long)Faces * Instances.Count(i => !Owner.Model.HiddenParts.Contains(i));

    internal void RefreshVisible()
    {
        OnPropertyChanged(nameof(Visible));
        OnPropertyChanged(nameof(VisibleFaces));
    }

    /// <summary>Marked in the part list (several rows may be).</summary>
    public bool IsMarked { get => _isMarked; set => SetProperty(ref _isMarked, value); }

    /// <summary>A replacement file for this part lies in the replacement folder.</summary>
    public bool HasReplacement => _hasReplacement;

    internal void SetHasReplacement(bool value) => SetProperty(ref _hasReplacement, value, nameof(HasReplacement));

    // ── Visibility check ───────────────────────────
    private IEnumerable<PartVisibilityResult> Probed => _visibility is null ? []
        : Instances.Where(i => i < _visibility.Length).Select(i => _visibility[i]).Where(r => r.Samples > 0);

    /// <summary>Mean visible share of the probed instances, in percent.</summary>
    public double? VisiblePercent => Probed.Any() ? Probed.Average(r => r.Percent) : null;

    /// <summary>Instances from which no camera sees anything.</summary>
    public int? HiddenInstances => _visibility is null ? null : Probed.Count(r => r.Hidden);

    /// <summary>Whether the visible samples reach open sky, only inner space, or both.</summary>
    public string SeenFromText
    {
        get
        {
            var probed = Probed.ToList();
            var outside = probed.Any(r => r.Outside > 0);
            var inside = probed.Any(r => r.Inside > 0);
            return outside && inside ? L.T("außen und innen") : outside ? L.T("außen") : inside ? L.T("innen") : "";
        }
    }

    /// <summary>Visible, partly visible or hidden, after the visibility check.</summary>
    public string ClassificationText => VisiblePercent is not { } percent ? ""
        : HiddenInstances == Count ? L.T("verdeckt")
        : percent >= 95 ? L.T("sichtbar") : L.T("teilweise");

    internal void SetVisibility(PartVisibilityResult[] results)
    {
        _visibility = results;
        OnPropertyChanged(nameof(VisiblePercent));
        OnPropertyChanged(nameof(HiddenInstances));
        OnPropertyChanged(nameof(SeenFromText));
        OnPropertyChanged(nameof(ClassificationText));
    }

    // ── Suggestion ─────────────────────────────────
    /// <summary>Remove: smaller than the chosen least diagonal, or hidden in every instance.</summary>
    public bool SuggestRemove { get; private set; }

    /// <summary>The suggestion key: empty, "entfernen" or "vereinfachen".</summary>
    public string Suggestion { get; private set; } = "";

    public string SuggestionText => Suggestion switch
    {
        "entfernen" => L.T("entfernen"),
        "vereinfachen" => L.T("prüfen: sehr detailliert"),
        _ => "",
    };

    internal void UpdateSuggestion(double minDiagonal)
    {
        SuggestRemove = Diagonal > 0 && Diagonal < minDiagonal || HiddenInstances is { } hidden && hidden == Count;
        Suggestion = SuggestRemove ? "entfernen"
            : Faces >= DetailedFaces && DetailIndex >= DetailedIndex ? "vereinfachen" : "";
        OnPropertyChanged(nameof(SuggestRemove));
        OnPropertyChanged(nameof(Suggestion));
        OnPropertyChanged(nameof(SuggestionText));
    }
}
