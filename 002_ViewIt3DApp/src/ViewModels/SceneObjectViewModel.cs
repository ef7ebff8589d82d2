/*
 * Wraps one loaded SceneObject for the WPF tree and side panels. It mirrors model state (base
 * color, file colors, point coloring, transparency, visibility, pose-adjusted bounds) as bindable
 * properties and writes user choices back into the model. Parts are tracked by index in the
 * model's HiddenParts, RemovedParts, PartColors and PartTransparency collections. After such a
 * change the matching PartViewModel items and PartAnalysisRow rows are refreshed. SetParts builds
 * the part items and analysis rows that the part methods refresh. Changes that affect the scene
 * end by invoking the constructor's callback, and selection-wide setters and menu commands fan out
 * through Peers.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// Holds no scene data of its own beyond UI state such as the picked part, role, load progress and
/// row filter; everything that reaches rendering is stored on Model.
/// </summary>
public sealed class SceneObjectViewModel : ObservableObject, IVisibilityItem
{
    /// <summary>
    /// Callback supplied by the owner and invoked after each change that the scene should pick up,
    /// such as colors, visibility, transparency or the picked part.
    /// </summary>
    private readonly Action _changed;
    private double _progress;
    private TimeSpan _loadTime;
    private PaletteColor _color;
    private bool _colorPickerOpen;
    /// <summary>
    /// Percent threshold shared by VisibilitySummary and ToggleVisibilityColors: a part at 95 or
    /// more counts as visible, a part below it that is not hidden counts as partly visible.
    /// </summary>
    private const double VisibleLimit = 95;

    /// <summary>
    /// Copies the initial palette color into Model.BaseColor at once, so the model is colored
    /// before any setter runs.
    /// </summary>
    public SceneObjectViewModel(SceneObject model, PaletteColor color, Action changed)
    {
        Model = model;
        _changed = changed;
        _color = color;
        Model.BaseColor = color.Vector;
        // The parameter is the clicked palette entry; any other parameter changes no color, but
        // the picker is still closed.
        SetColorCommand = new RelayCommand(p =>
        {
            if (p is PaletteColor c)
                foreach (var o in WithPeers()) o.Color = c;
            // Picked from the palette; closes it again.
            ColorPickerOpen = false;
        });
        // UseFileColorsForSelection only forwards UseFileColors, so its bindings are told to
        // re-read whenever the underlying value is announced.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UseFileColors)) OnPropertyChanged(nameof(UseFileColorsForSelection));
        };
    }
    // Provided by the owning scene list: every selected item when this one is part of
    // the selection, otherwise just this one.
    internal Func<SceneObjectViewModel, IReadOnlyList<SceneObjectViewModel>>? Peers { get; set; }
    /// <summary>
    /// When Peers is unset or returns null, selection-wide actions fall back to this object alone.
    /// </summary>
    private IReadOnlyList<SceneObjectViewModel> WithPeers() => Peers?.Invoke(this) ?? [this];
    private bool _isExpanded;
    private PartViewModel? _selectedPart;
    public SceneObject Model { get; }
    public ObservableCollection<PartViewModel> Parts { get; } = [];
    public bool HasParts => Parts.Count > 0;

    public PartViewModel? SelectedPart
    {
        get => _selectedPart;
        set
        {
            // Re-selecting the same part stops here, so PickedPart, PartSelected and the change
            // callback only run on a real change.
            if (!SetProperty(ref _selectedPart, value)) return;
            // A null selection clears PickedPart in the model; PartSelected is raised only for a
            // non-null part, while the callback runs in both cases.
            Model.PickedPart = value?.Index;
            if (value != null) PartSelected?.Invoke(this);
            _changed();
        }
    }
    internal event Action<SceneObjectViewModel>? PartSelected;
    public bool PartsColored => Model.PartColors.Count > 0;
    /// <summary>
    /// Every analysis row as built by SetParts, including rows whose instances have all been
    /// removed; AnalysisRows is derived from it.
    /// </summary>
    private IReadOnlyList<PartAnalysisRow> _allRows = [];
    internal IReadOnlyList<PartAnalysisRow> AllAnalysisRows => _allRows;
    /// <summary>
    /// Reassigned to a new list whenever removed parts change, so bound views must be told through
    /// the AnalysisRows notification.
    /// </summary>
    public IReadOnlyList<PartAnalysisRow> AnalysisRows { get; private set; } = [];

    // Called when the part names and their statistics arrive.
    public void SetParts(IReadOnlyList<string> names, IReadOnlyList<PartStat>? stats)
    {
        // Part indices are positions in names, so index i of Parts, of the analysis rows and of
        // every per-part model set refer to the same part.
        Parts.Clear();
        for (int i = 0; i < names.Count; i++) Parts.Add(new PartViewModel(this, i, names[i]));
        _allRows = PartAnalysisRow.Build(this, names, stats);
        // Removals from an earlier part list are dropped because the new names may not match the
        // old indices.
        Model.RemovedParts.Clear();
        AnalysisRows = _allRows;
        // Must follow the AnalysisRows assignment: the filter is set on the default view of the
        // current list instance.
        ApplyRowFilter();
        OnPropertyChanged(nameof(HasParts));
        OnPropertyChanged(nameof(IsAssembly));
        OnPropertyChanged(nameof(AnalysisRows));
        OnPropertyChanged(nameof(HasRemovedParts));
    }
    /// <summary>False when the import reported the parts as layers or boxes.</summary>
    public bool IsAssembly => !(Model.Info is { PartsAreLayers: true } or { PartsAreBoxes: true });

    /// <summary>
    /// Indices need not be in range; an index past Parts.Count still changes HiddenParts but has no
    /// item to refresh.
    /// </summary>
    internal void SetPartsVisible(IEnumerable<int> indices, bool visible)
    {
        foreach (var i in indices)
        {
            // Showing skips removed parts, so a deleted part stays hidden even when its row is
            // switched on.
            if (visible && !Model.RemovedParts.Contains(i)) Model.HiddenParts.Remove(i);
            else if (!visible) Model.HiddenParts.Add(i);
            if (i < Parts.Count) Parts[i].RefreshVisible();
        }
        // Refreshes the analysis rows and the face count text once for the whole batch, not per
        // index.
        PartsChanged();
    }
    /// <summary>Parts deleted from the model.</summary>
    public bool HasRemovedParts => Model.RemovedParts.Count > 0;

    /// <summary>
    /// Removal implies hiding and drops any highlight, so a removed part is neither drawn nor
    /// emphasized.
    /// </summary>
    internal void RemoveParts(IEnumerable<int> indices)
    {
        foreach (var i in indices)
        {
            Model.RemovedParts.Add(i);
            Model.HiddenParts.Add(i);
            Model.HighlightedParts.Remove(i);
            // Clearing SelectedPart goes through its setter, so PickedPart is reset and the owner
            // notified.
            if (Model.PickedPart == i) SelectedPart = null;
        }
        RemovedPartsChanged();
    }
    /// <summary>
    /// hidden lists parts that should remain hidden after the restore; with null every restored
    /// part becomes visible again.
    /// </summary>
    internal void RestoreParts(IEnumerable<int> indices, IReadOnlySet<int>? hidden = null)
    {
        foreach (var i in indices)
        {
            Model.RemovedParts.Remove(i);
            if (hidden is null || !hidden.Contains(i)) Model.HiddenParts.Remove(i);
        }
        RemovedPartsChanged();
    }
    // Which rows the analysis table shows.
    private System.Predicate<object>? _rowFilter;
    /// <summary>
    /// The predicate receives PartAnalysisRow objects from the collection view; null shows all rows
    /// and empties SearchHitsText.
    /// </summary>
    internal void SetRowFilter(System.Predicate<object>? filter)
    {
        _rowFilter = filter;
        ApplyRowFilter();
    }
    private void ApplyRowFilter()
    {
        // WPF keeps one default view per collection instance, so after AnalysisRows is replaced
        // the filter must be set again on the new list's view.
        CollectionViewSource.GetDefaultView(AnalysisRows).Filter = _rowFilter;
        OnPropertyChanged(nameof(SearchHitsText));
    }
    /// <summary>
    /// Materializes the rows the filtered view currently shows, in view order; SearchHitsText
    /// counts them against all AnalysisRows.
    /// </summary>
    internal IReadOnlyList<PartAnalysisRow> ShownRows =>
        [.. CollectionViewSource.GetDefaultView(AnalysisRows).Cast<PartAnalysisRow>()];
    /// <summary>"12 von 3.407" while searching, empty otherwise.</summary>
    public string SearchHitsText => _rowFilter is null
        ? "" : L.F("{0:N0} von {1:N0}", ShownRows.Count, AnalysisRows.Count);
    private void RemovedPartsChanged()
    {
        var removed = Model.RemovedParts;
        // A row disappears only when all of its instances are removed; a row with 3 instances and
        // 2 removed stays listed.
        AnalysisRows = removed.Count == 0 ? _allRows
            : [.. _allRows.Where(r => !r.Instances.All(removed.Contains))];
        foreach (var row in Parts) row.RefreshVisible();
        // Reapplied because the assignment above can create a new list, which has its own default
        // view without the filter.
        ApplyRowFilter();
        OnPropertyChanged(nameof(AnalysisRows));
        OnPropertyChanged(nameof(HasRemovedParts));
        OnPropertyChanged(nameof(SuggestionSummary));
        OnPropertyChanged(nameof(RemovedSummary));
        PartsChanged();
    }
    // Part transparency, set from one part's row.
    internal void SetPartTransparency(PartViewModel source, double? value)
    {
        // The value was typed in one row; it applies to that part alone, or to every
        // part of the selection when that row is part of it.
        var targets = source.IsSelected ? Parts.Where(p => p.IsSelected).ToList() : [source];
        foreach (var target in targets)
        {
            // A null value removes the override; a number is clamped to 0 to 0.95, so 1.2 is
            // stored as 0.95 and -0.1 as 0.
            if (value is { } fraction) Model.PartTransparency[target.Index] = (float)Math.Clamp(fraction, 0, 95.0 / 100);
            else Model.PartTransparency.Remove(target.Index);
            target.RefreshTransparency();
        }
        // Called once after all targets are updated rather than per part.
        _changed();
    }
    // Restores saved per-part transparency; returns how many entries did not fit the parts.
    internal int ApplySavedPartTransparency(IReadOnlyList<ScenePartTransparency>? saved)
    {
        // The model's map is cleared first, so the saved entries replace earlier overrides instead
        // of merging with them.
        int skipped = 0;
        Model.PartTransparency.Clear();
        foreach (var entry in saved ?? Array.Empty<ScenePartTransparency>())
        {
            // Entries must index an existing part, which requires SetParts to have run; e.g. with
            // 5 parts, Part 5 is skipped and counted.
            if (entry.Part >= 0 && entry.Part < Parts.Count)
                Model.PartTransparency[entry.Part] = (float)Math.Clamp(entry.Transparency, 0, 0.95);
            else skipped++;
        }
        foreach (var p in Parts) p.RefreshTransparency();
        return skipped;
    }
    // Restores saved hidden, removed and colored parts; returns how many entries did not fit.
    internal int ApplySavedParts(IReadOnlyList<int>? hidden, IReadOnlyList<ScenePartColor>? colors, IReadOnlyList<int>? removed = null)
    {
        int skipped = 0;
        // All three sets are cleared before loading, so parts absent from the saved lists end up
        // visible, kept and uncolored.
        Model.HiddenParts.Clear();
        Model.RemovedParts.Clear();
        Model.PartColors.Clear();
        foreach (var i in hidden ?? Array.Empty<int>())
        {
            if (i >= 0 && i < Parts.Count) Model.HiddenParts.Add(i);
            else skipped++;
        }
        foreach (var i in removed ?? Array.Empty<int>())
        {
            if (i >= 0 && i < Parts.Count)
            {
                // A removed part is hidden too, matching what RemoveParts does interactively.
                Model.RemovedParts.Add(i);
                Model.HiddenParts.Add(i);
            }
            else skipped++;
        }
        foreach (var entry in colors ?? Array.Empty<ScenePartColor>())
        {
            // A color needs an in-range part and exactly four components, read in the order red,
            // green, blue, alpha; anything else counts as skipped.
            if (entry.Part >= 0 && entry.Part < Parts.Count && entry.Rgba is { Length: 4 } rgba)
            {
                Model.PartColors[entry.Part] = new System.Numerics.Vector4(rgba[0], rgba[1], rgba[2], rgba[3]);
                continue;
            }
            skipped++;
        }
        foreach (var p in Parts)
        {
            p.RefreshVisible();
            p.RefreshSwatch();
        }
        OnPropertyChanged(nameof(PartsColored));
        // Rebuilds AnalysisRows from the restored removals and ends in PartsChanged, which also
        // fires the change callback.
        RemovedPartsChanged();
        return skipped;
    }
    public string RemovedSummary
    {
        get
        {
            var removed = Model.RemovedParts;
            if (removed.Count == 0) return "";
            // Rows with at least one removed instance; their count decides between the singular
            // and plural text.
            var models = _allRows.Where(r => r.Instances.Any(removed.Contains)).ToList();
            // Faces of a row are counted once per removed instance: a row of 500 faces with 2 of
            // its 3 instances removed adds 1000.
            long faces = models.Sum(r => (long)r.Faces * r.Instances.Count(removed.Contains));
            // The middle number is the count of removed instances, while the first is the count of
            // distinct rows they belong to.
            return models.Count == 1
                ? L.F("{0:N0} Teil entfernt ({1:N0} Instanzen, {2:N0} Flächen)", models.Count, removed.Count, faces)
                : L.F("{0:N0} Teile entfernt ({1:N0} Instanzen, {2:N0} Flächen)", models.Count, removed.Count, faces);
        }
    }
    /// <summary>Results of the viewpoint analysis, one per part.</summary>
    public PartVisibilityResult[]? Visibility { get; private set; }
    public bool HasVisibility => Visibility is not null;

    public void SetVisibility(PartVisibilityResult[] results)
    {
        Visibility = results;
        // Each row reads its own entries from the array; entries are indexed by part index, as
        // HideOccludedParts also assumes.
        foreach (var row in _allRows) row.SetVisibility(results);
        OnPropertyChanged(nameof(HasVisibility));
        OnPropertyChanged(nameof(VisibilitySummary));
    }
    public string VisibilitySummary
    {
        get
        {
            if (Visibility is not { } results) return "";
            // Partly visible parts are derived as the remainder: results.Length minus hidden minus
            // visible.
            int hidden = results.Count(r => r.Hidden);
            int visible = results.Count(r => r.Percent >= VisibleLimit);
            return L.F("{0:N0} sichtbar · {1:N0} teilweise · {2:N0} verdeckt",
                visible, results.Length - hidden - visible, hidden);
        }
    }
    public void ToggleVisibilityColors()
    {
        if (Visibility is not { } results) return;
        // Works as a toggle: any existing part colors, including automatic ones, are cleared; only
        // an empty map is filled with the visibility colors.
        if (Model.PartColors.Count > 0) Model.PartColors.Clear();
        else for (int i = 0; i < results.Length; i++) Model.PartColors[i] = results[i].Hidden
                ? new System.Numerics.Vector4(0.86f, 0.16f, 0.16f, 1f)
                : results[i].Percent >= VisibleLimit
                    ? new System.Numerics.Vector4(0.30f, 0.72f, 0.36f, 1f)
                    : new System.Numerics.Vector4(0.95f, 0.76f, 0.20f, 1f);
        // Swatches and PartsColored reflect PartColors, so both are refreshed after either branch.
        foreach (var row in Parts) row.RefreshSwatch();
        OnPropertyChanged(nameof(PartsColored));
        _changed();
    }
    public void UpdateSuggestions(double minDiagonal)
    {
        // Box-style parts get no removal suggestions; their rows keep whatever suggestion they
        // had.
        if (Model.Info is { PartsAreBoxes: true }) return;
        foreach (var row in _allRows) row.UpdateSuggestion(minDiagonal);
        OnPropertyChanged(nameof(SuggestionSummary));
    }
    public string SuggestionSummary
    {
        get
        {
            // Uses AnalysisRows, so rows whose instances were all removed no longer count toward
            // the suggestion.
            var suggested = AnalysisRows.Where(r => r.SuggestRemove).ToList();
            return L.F("Vorschlag: {0:N0} Teile entfernen ({1:N0} Flächen)",
                suggested.Count, suggested.Sum(r => r.FacesTotal));
        }
    }
    public void HideOccludedParts()
    {
        if (Visibility is not { } results) return;
        // Hides every part whose result is flagged hidden; partly visible parts stay as they are.
        SetPartsVisible(Enumerable.Range(0, results.Length).Where(i => results[i].Hidden), false);
    }
    public string VisibleFacesText
    {
        get
        {
            // Both sums run over AnalysisRows, so fully removed rows are left out of the totals.
            long faces = AnalysisRows.Sum(r => r.FacesTotal);
            long visible = AnalysisRows.Sum(r => r.VisibleFaces);
            return L.F("{0:N0} verschiedene Teile · {1:N0} Flächen · davon sichtbar {2:N0}",
                AnalysisRows.Count, faces, visible);
        }
    }
    public void ToggleAutoColors()
    {
        // Index 0 of the palette is never used: part i gets entry 1 + (7·i mod (Count − 1)); with
        // 9 colors, part 2 gets 1 + 14 mod 8 = 7.
        if (Model.PartColors.Count > 0) Model.PartColors.Clear();
        else for (int i = 0; i < Parts.Count; i++) Model.PartColors[i] = ObjectPalette.Colors[1 + i * 7 % (ObjectPalette.Colors.Count - 1)].Vector;
        foreach (var p in Parts) p.RefreshSwatch();
        OnPropertyChanged(nameof(PartsColored));
        _changed();
    }
    public void SetAllPartsVisible(bool visible)
    {
        // Deleted parts stay hidden; every other part follows the choice.
        if (visible)
        {
            // Resetting to exactly the removed set shows every kept part while deleted ones stay
            // hidden.
            Model.HiddenParts.Clear();
            Model.HiddenParts.UnionWith(Model.RemovedParts);
        }
        else
            for (int i = 0; i < Parts.Count; i++) Model.HiddenParts.Add(i);
        foreach (var p in Parts) p.RefreshVisible();
        PartsChanged();
    }
    /// <summary>
    /// Common tail of visibility changes: rows recompute their visible state, the face count text
    /// is re-read, then the owner is notified.
    /// </summary>
    internal void PartsChanged()
    {
        foreach (var row in _allRows) row.RefreshVisible();
        OnPropertyChanged(nameof(VisibleFacesText));
        _changed();
    }
    public string LoadStatus { get; set; } = "";
    public Stopwatch LoadClock { get; } = new();
    public DepthMapParameters? DepthMap { get; set; }
    // Load-time estimate.
    public double? EstimatedSeconds { get; set; }

    public string Name => Model.Name;
    public string Path => Model.Path;
    /// <summary>
    /// Builds a new list on each read.
    /// </summary>
    public IReadOnlyList<PaletteColor> Palette => [.. ObjectPalette.Colors];

    public ICommand SetColorCommand { get; }
    public bool ColorPickerOpen { get => _colorPickerOpen; set => SetProperty(ref _colorPickerOpen, value); }
    public PaletteColor Color
    {
        get => _color;
        set
        {
            _color = value;
            Model.BaseColor = value.Vector;
            // When the file brings its own colors, picking a palette color switches to the own
            // color so the pick becomes visible.
            if (HasFileColors) Model.UseOwnColor = true;
            OnPropertyChanged(nameof(Color));
            OnPropertyChanged(nameof(Swatch));
            OnPropertyChanged(nameof(UseFileColors));
            _changed();
        }
    }
    public System.Windows.Media.Brush Swatch => _color.Brush;

    // The color the file provides and the model's own color, when both exist.
    public bool HasFileColors => Model.HasColor || Model.HasPoints;
    public bool UseFileColors
    {
        get => !Model.UseOwnColor;
        // Stored inverted: using file colors means UseOwnColor is false.
        set { Model.UseOwnColor = !value; OnPropertyChanged(nameof(UseFileColors)); _changed(); }
    }
    public bool HasPoints => Model.HasPoints;
    // Color scales make sense for reconstructions too (height, depth, intensity).
    public bool HasColorScale => Model.HasPoints || Model.ColorByHeight;

    // Choices of the context menu, narrowed to what the model supports; -1 follows
    // the (current) Settings default.
    public IReadOnlyList<Choice<int>> PointColorChoices
    {
        get
        {
            // Entry -1 comes first and stands for no per-model mode; labels are functions, so text
            // is produced when asked for rather than here.
            var list = new List<Choice<int>> { new(-1, () => L.T("Wie in den Einstellungen")) };
            // Stores the mode as its int value, the same key PointColorChoice reads and writes.
            void Add(PointColorMode mode, Func<string> text) => list.Add(new Choice<int>((int)mode, text));
            if (Model.HasColor) Add(PointColorMode.Rgb, () => L.T("Farbe (RGB)"));
            if (Model.HasIntensity) Add(PointColorMode.Intensity, () => L.T("Intensität"));
            if (Model.HasIntensity) Add(PointColorMode.IntensityColored, () => L.T("Intensität in Farbe"));
            Add(PointColorMode.Height, () => L.T("Höhe"));
            Add(PointColorMode.HeightContours, () => L.T("Höhe mit Höhenlinien"));
            Add(PointColorMode.Depth, () => L.T("Tiefe (nah warm, fern kalt)"));
            if (Model.HasClassification) Add(PointColorMode.Classification, () => L.T("Klassifikation"));
            Add(PointColorMode.Uniform, () => L.T("Einheitlich"));
            return list;
        }
    }
    public int PointColorChoice
    {
        // A model without its own mode reports -1, matching the first entry of PointColorChoices.
        get => Model.PointColors is { } m ? (int)m : -1;
        set
        {
            // Any negative value clears the mode, so the Settings default applies again.
            Model.PointColors = value < 0 ? null : (PointColorMode)value;
            // Plain color, scale and "use the model's own color" are alternatives.
            Model.UseOwnColor = false;
            RefreshPointColors();
            OnPropertyChanged(nameof(UseFileColors));
            _changed();
        }
    }
    /// <summary>
    /// Uses the same -1 convention as the point color choices; two labels are plain strings, the
    /// others go through L.T.
    /// </summary>
    public IReadOnlyList<Choice<int>> ColorScaleChoices =>
    [
        new(-1, () => L.T("Wie in den Einstellungen")), new((int)ColorScale.Turbo, "Turbo"),
        new((int)ColorScale.Rainbow, () => L.T("Regenbogen (Messtechnik)")),
        new((int)ColorScale.Viridis, "Viridis"),
        new((int)ColorScale.CoolWarm, () => L.T("Kalt – Warm")),
        new((int)ColorScale.Gray, () => L.T("Graustufen")),
    ];
    public int ColorScaleChoice
    {
        get => Model.ColorScale is { } m ? (int)m : -1;
        set { Model.ColorScale = value < 0 ? null : (ColorScale)value; RefreshPointColors(); _changed(); }
    }
    // The context menus work for the whole selection: a choice that the model does not
    // offer leaves that model as it is.
    public IReadOnlyList<ColorMenuEntry> PointColorMenu
    {
        get
        {
            var list = new List<ColorMenuEntry>();
            // The entry whose key matches this object's current choice is marked; the menu is
            // rebuilt on every read.
            foreach (var c in PointColorChoices) list.Add(new ColorMenuEntry(c.Value,
                c.Key == PointColorChoice,
                new RelayCommand(() =>
                {
                    // Each selected object is changed only when it has points and offers this key,
                    // e.g. an intensity mode leaves a model without intensity unchanged.
                    foreach (var o in WithPeers())
                        if (o.HasPoints && o.PointColorChoices.Any(k => k.Key == c.Key)) o.PointColorChoice = c.Key;
                })));
            return list;
        }
    }
    public IReadOnlyList<ColorMenuEntry> ColorScaleMenu
    {
        get
        {
            var list = new List<ColorMenuEntry>();
            foreach (var c in ColorScaleChoices) list.Add(new ColorMenuEntry(c.Value,
                c.Key == ColorScaleChoice,
                new RelayCommand(() =>
                {
                    // Objects without points or height coloring keep their scale.
                    foreach (var o in WithPeers()) if (o.HasColorScale) o.ColorScaleChoice = c.Key;
                })));
            return list;
        }
    }
    /// <summary>
    /// Re-announces everything that depends on the point capabilities, including the menus, so
    /// their marks and commands are rebuilt.
    /// </summary>
    public void RefreshPointColors()
    {
        OnPropertyChanged(nameof(HasPoints));
        OnPropertyChanged(nameof(HasColorScale));
        OnPropertyChanged(nameof(PointColorChoices));
        OnPropertyChanged(nameof(PointColorChoice)); OnPropertyChanged(nameof(ColorScaleChoice));
        OnPropertyChanged(nameof(PointColorChoiceForSelection)); OnPropertyChanged(nameof(ColorScaleChoiceForSelection));
        OnPropertyChanged(nameof(PointColorMenu)); OnPropertyChanged(nameof(ColorScaleMenu));
    }
    public bool Transparent
    {
        get => Model.Transparent;
        set
        {
            // Equal values return early, so no notifications or change callback run.
            if (Model.Transparent == value) return;
            Model.Transparent = value;
            OnPropertyChanged(nameof(Transparent));
            OnPropertyChanged(nameof(TransparentForSelection));
            OnPropertyChanged(nameof(SwatchOpacity));
            _changed();
        }
    }
    public double TransparencyPercent
    {
        get => Math.Round(Model.Transparency * 100);
        set
        {
            // Input is a percentage and stored as a fraction clamped to 0 to 0.95; entering 120
            // stores 0.95 and the getter then shows 95.
            float v = (float)Math.Clamp(value / 100, 0, 0.95);
            // Repeating the current value is ignored only when transparency is already on;
            // otherwise it still switches transparency on below.
            if (Math.Abs(Model.Transparency - v) < 1e-6f && Model.Transparent) return;
            Model.Transparency = v;
            OnPropertyChanged(nameof(TransparencyPercent));
            OnPropertyChanged(nameof(TransparencyPercentForSelection));
            // Turning Transparent on raises SwatchOpacity and the change callback in its own
            // setter, so the else branch does that only when it was on already.
            if (!Model.Transparent) Transparent = true;
            else { OnPropertyChanged(nameof(SwatchOpacity)); _changed(); }
        }
    }
    /// <summary>
    /// These selection-wide properties read this object's value but write to every peer that
    /// supports the setting and skip the rest.
    /// </summary>
    public bool TransparentForSelection { get => Transparent; set { foreach (var o in WithPeers().Where(o => o.CanBeTransparent)) o.Transparent = value; } }
    public double TransparencyPercentForSelection { get => TransparencyPercent; set { foreach (var o in WithPeers().Where(o => o.CanBeTransparent)) o.TransparencyPercent = value; } }
    public bool UseFileColorsForSelection { get => UseFileColors; set { foreach (var o in WithPeers().Where(o => o.HasFileColors)) o.UseFileColors = value; } }
    public int PointColorChoiceForSelection { get => PointColorChoice; set { foreach (var o in WithPeers().Where(o => o.HasPoints && o.PointColorChoices.Any(k => k.Key == value))) o.PointColorChoice = value; } }
    public int ColorScaleChoiceForSelection { get => ColorScaleChoice; set { foreach (var o in WithPeers().Where(o => o.HasColorScale)) o.ColorScaleChoice = value; } }
    /// <summary>Only models with meshes can be translucent.</summary>
    public bool CanBeTransparent => Model.HasMeshes;
    /// <summary>Triangles and points of this object selected with the selection tools.</summary>
    public long SelectionCount { get; internal set; }
    /// <summary>
    /// Opacity is 1 minus transparency but never below 0.25: 0.3 gives 0.7, 0.9 gives 0.25.
    /// </summary>
    public double SwatchOpacity => Model.Transparent ? Math.Max(0.25, 1 - Model.Transparency) : 1;
    public bool HasDirections => Model.HasDirections;
    public bool ShowDirections
    {
        get => Model.ShowDirections;
        set { Model.ShowDirections = value; OnPropertyChanged(nameof(ShowDirections)); _changed(); }
    }
    /// <summary>
    /// The shorter text is used when the model reports its directions as complete; otherwise
    /// directions and points are both given.
    /// </summary>
    public string DirectionsToolTip => Model.DirectionsComplete
        ? L.F("Richtungspfeile zeigen ({0})", Number(Model.DirectionCount))
        : L.F("Richtungspfeile zeigen ({0} von {1} Punkten)", Number(Model.DirectionCount), Number(Model.PointCount));

    /// <summary>
    /// Meant to run after direction data arrives; CanBeTransparent is announced too because it
    /// reads Model.HasMeshes.
    /// </summary>
    internal void DirectionsLoaded()
    {
        OnPropertyChanged(nameof(CanBeTransparent));
        OnPropertyChanged(nameof(HasDirections));
        OnPropertyChanged(nameof(ShowDirections));
        OnPropertyChanged(nameof(DirectionsToolTip));
    }
    public bool Visible
    {
        get => Model.Visible;
        set
        {
            if (Model.Visible == value) return;
            Model.Visible = value; OnPropertyChanged(nameof(Visible));
            // Group and scan file are told so they can recompute their own visibility from their
            // members.
            Group?.RefreshVisible(); ScanFile?.RefreshVisible();
            _changed();
        }
    }
    // Organization structure of the tree; not part of the scene.
    public SceneGroupViewModel? Group { get => _group; set { if (!SetProperty(ref _group, value)) return; OnPropertyChanged(nameof(HasGroup)); OnPropertyChanged(nameof(TreeIndent)); } }
    private SceneGroupViewModel? _group;
    public bool HasGroup => _group != null;
    // Metrology workspace this model belongs to.
    private ScanFileViewModel? _scanFile;
    public ScanFileViewModel? ScanFile
    {
        get => _scanFile;
        // The setter is internal; changing the scan file alters both the tree name and the indent.
        internal set { if (!SetProperty(ref _scanFile, value)) return; OnPropertyChanged(nameof(TreeName)); OnPropertyChanged(nameof(TreeIndent)); }
    }
    /// <summary>Name shown in the tree: its own name in a scan document, else the last
    /// element of the compound group name.</summary>
    public string TreeName => _scanFile is not null
        ? _scanFile.Session?.Meshes.FirstOrDefault(m => ReferenceEquals(m.Owner, this))?.ShortName
          ?? Name.Split(" · ").Last()
        : Name;
    /// <summary>
    /// TreeName is computed on each read, so callers use this to make bindings re-read it; the
    /// scan-file branch falls back to the text after the last " · " of Name when no short name is
    /// found.
    /// </summary>
    internal void RefreshTreeName() => OnPropertyChanged(nameof(TreeName));
    /// <summary>
    /// Indents 16 units per level of group and scan file, so 0, 16 or 32.
    /// </summary>
    public Thickness TreeIndent => new(16 * ((_group != null ? 1 : 0) + (_scanFile != null ? 1 : 0)), 0, 0, 0);
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    /// <summary>
    /// A new item starts in the loading state.
    /// </summary>
    private bool _isLoading = true;

    public double Progress { get => _progress; set => SetProperty(ref _progress, value); }

    public string Format { get => _format; set => SetProperty(ref _format, value); }
    private string _format = "";
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }
    private string _notes = "";
    public TimeSpan LoadTime { get => _loadTime; set => SetProperty(ref _loadTime, value); }

    public string Counts
    {
        get
        {
            var parts = new List<string>();
            if (Model.TriangleCount > 0) parts.Add(L.F("{0} Dreiecke", Number(Model.TriangleCount)));
            if (Model.PointCount > 0) parts.Add(L.F("{0} Punkte", Number(Model.PointCount)));
            // An object with neither triangles nor points shows a dash instead of an empty string.
            return parts.Count > 0 ? string.Join(" · ", parts) : "–";
        }
    }
    public string Details
    {
        get
        {
            // Size comes from the pose-adjusted bounds, while the emptiness check below uses the
            // local bounds; both are empty together.
            var size = TransformedBounds().Size;
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Format)) parts.Add(Format);
            // Each axis is formatted by Length, so precision follows the magnitude.
            if (!Model.LocalBounds.IsEmpty)
                parts.Add($"{Length(size.X)} × {Length(size.Y)} × {Length(size.Z)}");
            if (LoadTime > TimeSpan.Zero) parts.Add($"{LoadTime.TotalSeconds:0.0} s");
            return string.Join(" · ", parts);
        }
    }
    /// <summary>The local bounds moved by the pose (estimated or adjusted).</summary>
    private Bounds3d TransformedBounds()
    {
        // Without a pose the local bounds are returned unchanged; an empty box is never
        // transformed.
        var b = Model.LocalBounds;
        if (b.IsEmpty || Model.Pose.IsIdentity) return b;
        var t = Bounds3d.Empty;
        // Each of the 8 corners is picked by the bits of i: bit 1 picks X, bit 2 Y, bit 4 Z, so i
        // = 5 is (Max.X, Min.Y, Max.Z). The box around the moved corners can be larger than the
        // object under a rotation.
        for (int i = 0; i < 8; i++)
            t.Include(Model.Pose.Apply(new Vec3d(
                (i & 1) == 0 ? b.Min.X : b.Max.X,
                (i & 2) == 0 ? b.Min.Y : b.Max.Y,
                (i & 4) == 0 ? b.Min.Z : b.Max.Z)));
        return t;
    }
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }

    // Metrology role of a scene object (reference, adjustment or check); empty = document default.
    public string Role
    {
        get => _role;
        // Only a real change reaches the scan file, which then refreshes the roles of its members.
        set { if (!SetProperty(ref _role, value)) return; OnPropertyChanged(nameof(HasRole)); ScanFile?.RefreshRoles(); }
    }
    public bool HasRole => _role.Length > 0;
    private string _role = "";
    public string InfoText
    {
        get
        {
            var b = TransformedBounds();
            // Origin is added to Min and Max below but not to the size, so positions are shown
            // with the origin offset while extents are not.
            var o = Model.Origin;
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(Format)) lines.Add(L.F("Typ      {0}", Format));
            if (Model.TriangleCount > 0) lines.Add(L.F("Dreiecke {0:N0}", Model.TriangleCount));
            if (Model.PointCount > 0) lines.Add(L.F("Punkte   {0:N0}", Model.PointCount));
            if (!b.IsEmpty)
            {
                var size = b.Size;
                lines.Add(L.F("Größe    {0} × {1} × {2}", Length(size.X), Length(size.Y), Length(size.Z)));
                // Min and Max come from the pose-adjusted box, so they match the size shown above.
                lines.Add(L.F("Min      {0}  {1}  {2}", Length(b.Min.X + o.X), Length(b.Min.Y + o.Y), Length(b.Min.Z + o.Z)));
                lines.Add(L.F("Max      {0}  {1}  {2}", Length(b.Max.X + o.X), Length(b.Max.Y + o.Y), Length(b.Max.Z + o.Z)));
            }
            if (!Model.Pose.IsIdentity) lines.Add(L.T("Lage     verändert"));
            if (LoadTime > TimeSpan.Zero) lines.Add(L.F("Geladen  {0:0.0} s", LoadTime.TotalSeconds));
            return string.Join("\n", lines);
        }
    }
    public void Refresh()
    {
        OnPropertyChanged(nameof(InfoText));
        OnPropertyChanged(nameof(Counts));
        OnPropertyChanged(nameof(Details));
        OnPropertyChanged(nameof(HasFileColors));
        RefreshPointColors();
    }

    /// <summary>
    /// Picks a unit by magnitude: 12,345 is shown as about 12.3 Tsd. and 2,500,000 as 2.5 Mio.;
    /// smaller and negative values get plain group separators.
    /// </summary>
    public static string Number(long n) => n switch
    {
        >= 1_000_000_000 => L.F("{0:0.##} Mrd.", n / 1e9),
        >= 1_000_000 => L.F("{0:0.##} Mio.", n / 1e6),
        >= 10_000 => L.F("{0:0.#} Tsd.", n / 1e3),
        _ => n.ToString("N0")
    };
    // No decimals from 1000 up, one from 10 up, three below.
    public static string Length(double v)
    {
        double a = Math.Abs(v);
        // The tiers test the absolute value, so -12.5 uses one decimal just like 12.5; 1234.5
        // shows no decimals and 0.5 shows three.
        return a >= 1000 ? v.ToString("N0") : a >= 10 ? v.ToString("N1") : v.ToString("N3");
    }
}
