/*
 * Keeps the main window's side panels consistent with the loaded data and drives the part list.
 * RefreshPanelRules compares the current availability of Scan, Cx, part list and planning with the
 * previous call. It closes a panel whose basis has gone, remembers it, and reopens it on a settled
 * call once the basis is back. Part marks live in _marks: SelectedPartRow, ShowMarks and
 * ApplyMarks mirror them into row flags, the owner's highlighted parts and the viewport.
 * _applyingMarks keeps that round trip from feeding back into the mark set. A test routine opens
 * each panel, saves images and a text outline, and compares the outline with approved lists.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Services;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// Zustand der Hauptanwendung — die Oberfläche ist damit unabhängig von ihrer
/// technischen Umsetzung und einzeln prüfbar.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Die Cx-Schaltfläche bleibt aus, solange sich Cx gerade nicht verwenden lässt — ein offenes Cx-Panel bleibt nutzbar.</summary>
    public bool CxButtonEnabled => FunctionsEnabled && (CxAvailable || IsCxPanelOpen);
    /// <summary>Die Teilelisten-Schaltfläche bleibt aus, solange sich die Teileliste gerade nicht verwenden lässt — eine offene Teileliste bleibt nutzbar.</summary>
    public bool PartListButtonEnabled => FunctionsEnabled && (PartListAvailable || IsPartListPanelOpen);

    // ------------------------------------------------------------------
    // Was geschlossen wird, wenn sich das Ziel einmal nicht verwenden lässt
    // ------------------------------------------------------------------

    /// <summary>Ein Bereich, dessen Grundlage wegfällt, wird geschlossen und später wieder geöffnet.</summary>
    private void RefreshPanelRules(bool settled = false)
    {
        // Availability is read once, so the vanish check and the stored snapshot use the same
        // values within one call.
        bool scan = ScanAvailable, cx = CxAvailable, partList = PartListAvailable, planning = PlanningAvailable;

        // A panel only counts as vanished if its basis was available on the previous call and is
        // gone now. A panel that was never available is not closed here. Example: Cx is open,
        // _cxWasAvailable is true and cx is now false, so vanished is true.
        bool vanished =
            (_activePanel == "Scan" && _scanWasAvailable && !scan) ||
            (_activePanel == "Cx" && _cxWasAvailable && !cx) ||
            (_activePanel == "PartList" && _partListWasAvailable && !partList) ||
            (_activePanel == "Planning" && _planningWasAvailable && !planning);

        // The snapshot is stored before any panel change, so the next call compares against this
        // call's state.
        _scanWasAvailable = scan; _cxWasAvailable = cx; _partListWasAvailable = partList; _planningWasAvailable = planning;

        if (vanished)
        {
            // Bereich schließen und merken, um ihn später wieder zu öffnen
            string keep = _activePanel;
            // The name is stored after the panel is cleared, so the remembered value outlives the
            // change of ActivePanel.
            ActivePanel = "";
            _orphanedPanel = keep;
        }
        else if (_activePanel.Length > 0)
        {
            // Any open panel, whether reopened or picked by the user, drops the remembered one, so
            // an old panel never jumps back over a newer choice.
            _orphanedPanel = "";
        }
        else if (settled && (_orphanedPanel == "Scan" && scan || _orphanedPanel == "Cx" && cx || _orphanedPanel == "PartList" && partList || _orphanedPanel == "Planning" && planning))
        {
            // Erst wenn sich die Lage gesetzt hat, geht der gemerkte Bereich wieder auf.
            string keep = _orphanedPanel;
            // The memory is cleared before reopening, so the remembered panel is restored only
            // once.
            _orphanedPanel = "";
            ActivePanel = keep;
        }

        // All rule-dependent properties are notified on every call, even when no panel changed,
        // because the availability flags may have changed.
        foreach (string name in PanelRuleProperties) OnPropertyChanged(name);
        LoadScanDetailsIfShown();
    }

    // ------------------------------------------------------------------
    // Was ein offener Bereich gerade betrifft
    // ------------------------------------------------------------------

    /// <summary>Merkt, worauf ein offener Bereich gerade gehört, ehe er geschlossen wird.</summary>
    private void RememberPanelObjects(SceneObjectViewModel? o)
    {
        // A null object leaves every remembered target as it was.
        if (o == null) return;
        // Each remembered target is only overwritten when this object actually provides it.
        // Selecting an unrelated object therefore keeps the earlier targets.
        var scan = ScanSessionOf(o);
        if (scan != null) _lastScan = scan;
        var cx = o.ScanFile?.Cx;
        if (cx != null) _lastCx = cx;
        if (o.HasParts) _lastPartOwner = o;
        if (HasFaces(o)) _lastPlanningOwner = o;
    }

    /// <summary>Ob das Objekt zu dem Bereich passt.</summary>
    private bool PanelFits(string panel, SceneObjectViewModel o) => panel switch
    {
        "Scan" => ScanSessionOf(o) != null,
        "Cx" => o.ScanFile?.Cx != null,
        "PartList" => o.HasParts,
        "Planning" => HasFaces(o),
        _ => true,
    };

    /// <summary>
    /// Finds the object a panel applies to. SelectForPanel, the panel note and
    /// SelectPanelObjectCommand use this lookup.
    /// </summary>
    private SceneObjectViewModel? PanelObject(string panel)
    {
        switch (panel)
        {
            case "Scan":
                {
                    // For Scan, the owner of _scanMesh is preferred when that mesh belongs to the
                    // active session. Otherwise the owner of the session's first mesh is used. The
                    // result is null without an active session or meshes.
                    var s = ActiveScan;
                    return s == null ? null
                        : _scanMesh != null && s.Meshes.Contains(_scanMesh) ? _scanMesh.Owner
                        : s.Meshes.FirstOrDefault()?.Owner;
                }
            case "Cx":
                {
                    // The Cx file is matched by reference, not by equality.
                    var c = ActiveCx;
                    // The first object of the active project.
                    return c == null ? null : Objects.FirstOrDefault(o => ReferenceEquals(o.ScanFile?.Cx, c));
                }
            // These rely on the owner properties with their own fallbacks, so they can return an
            // object other than the selection.
            case "PartList":
                return PartListOwner;
            case "Planning":
                return PlanningOwner;
            // Other panels (Measure, Settings and so on) are not tied to one object.
            default:
                return null;
        }
    }

    /// <summary>Wenn geöffnet wird und das Gewählte nicht passt, wird das passende Objekt gewählt.</summary>
    private void SelectForPanel(string panel)
    {
        if (_activePanel != panel) return;                       // wurde wieder geschlossen
        var selected = Selected;
        // A selection that already fits the panel is kept, so opening a panel never overrides a
        // fitting choice.
        if (selected != null && PanelFits(panel, selected)) return;
        var target = PanelObject(panel);
        // The target must still be in Objects, because a remembered or scan-mesh owner may no
        // longer be in the scene.
        if (target != null && Objects.Contains(target)) Selected = target;
    }

    // --- Der Hinweis im Panel selbst ---

    /// <summary>Das Gewählte passt nicht — aber es gibt ein passendes Objekt dazu, und das sagt das Panel dort, wo man es liest.</summary>
    public bool PanelObjectNoteVisible
        => Selected is { } s && !PanelFits(_activePanel, s) && PanelObject(_activePanel) != null;

    /// <summary>Nennt das Objekt, für das der offene Bereich gilt.</summary>
    public string PanelObjectNoteText
    {
        get
        {
            // The text is empty without a target. The scan file's name is preferred over the
            // object name.
            var target = PanelObject(_activePanel);
            return target == null ? "" : L.F("Gilt für „{0}“", target.ScanFile?.Name ?? target.Name);
        }
    }

    /// <summary>
    /// Unlike SelectForPanel, this jumps to the panel's object without checking whether the current
    /// selection fits.
    /// </summary>
    public ICommand SelectPanelObjectCommand => _selectPanelObjectCommand ??= new RelayCommand(() =>
    {
        var target = PanelObject(_activePanel);
        if (target != null && Objects.Contains(target)) Selected = target;
    }, null, false);

    // --- Die Panel-Inhalte festhalten und gegen die Freigabe prüfen ---

    /// <summary>
    /// Öffnet jeden Bereich, hält Fenster und Panel als Bild fest, schreibt die sichtbaren Einträge auf
    /// und vergleicht sie mit einer freigegebenen Liste, wenn eine angegeben ist.
    /// </summary>
    internal async Task<string> PanelShotsForTestAsync(string stem, string? approved = null)
    {
        // Returns a report with one block per panel. Files are written as stem plus _fenster_,
        // _panel_ and the panel name.
        var report = new StringBuilder();
        var main = Application.Current.MainWindow;
        // The routine stops early unless the named ScrollViewer exists and its content is a
        // FrameworkElement. That content is the default capture area.
        if (main == null || main.FindName("ToolPanelScroll") is not ScrollViewer { Content: FrameworkElement scrolled })
            return "FALSCH   Panel-Bereich nicht gefunden";

        // Scan details are loaded first when sessions exist, so the Scan panel has content to
        // capture.
        if (_scanSessions.Count > 0) await ScanDetailsForTestAsync();

        // The open panel is saved here and restored after the loop.
        string before = ActivePanel;
        int checkedPanels = 0;
        // This list fixes both the report order and the file names.
        foreach (string panel in new[] { "Deviation", "Align", "Measure", "Transform", "Planning", "Scan", "Cx", "Settings", "PartList" })
        {
            // Each panel gets a fitting object selected before it opens: the first CSF file for
            // Scan, the first Cx file for Cx, an object with parts for the part list and planning,
            // and otherwise the measured or first object.
            var target = panel switch
            {
                "Scan" => Objects.FirstOrDefault(o => o.ScanFile is { IsCsf: true }),
                "Cx" => Objects.FirstOrDefault(o => o.ScanFile is { IsCx: true }),
                "PartList" or "Planning" => Objects.FirstOrDefault(o => o.HasParts) ?? Objects.FirstOrDefault(),
                _ => Measured ?? Objects.FirstOrDefault(),
            };
            if (target != null) SelectedRow = target;

            ActivePanel = panel;
            // The 700 ms wait gives the panel time to open and lay out. If ActivePanel has changed
            // back meanwhile, the panel could not be opened with this data.
            await Task.Delay(700);
            if (ActivePanel != panel)
            {
                report.AppendLine($"{panel}: lässt sich mit den geladenen Daten nicht öffnen");
                continue;
            }

            RealWindowShot(main, stem + "_fenster_" + panel + ".png");
            // The part list is captured from its own element; every other panel is captured from
            // the scroll content.
            var area = panel == "PartList" && main.FindName("PartListPanel") is FrameworkElement partList ? partList : scrolled;
            area.UpdateLayout();
            // Sizes are rounded up, so a fractional 300.2 × 199.5 area becomes 300 × 200. A zero
            // size is reported as empty.
            int width = (int)Math.Ceiling(area.ActualWidth);
            int height = (int)Math.Ceiling(area.ActualHeight);
            if (width < 1 || height < 1)
            {
                report.AppendLine($"{panel}: leer");
                continue;
            }

            // The bitmap is scaled by the window DPI. A 300 × 200 area at 150 % becomes 450 × 300
            // pixels at 144 ppi.
            var dpi = VisualTreeHelper.GetDpi(main);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                var rect = new Rect(0, 0, width, height);
                // A card background is painted first, so transparent parts of the panel are not
                // left empty in the PNG. Black is used if the resource is missing.
                dc.DrawRectangle(Application.Current.TryFindResource("CardBackgroundFillColorDefaultBrush") as Brush ?? Brushes.Black, null, rect);
                // With no stretch and top-left alignment, the element is drawn at its own size
                // from the origin, matching the rectangle.
                dc.DrawRectangle(new VisualBrush(area) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, rect);
            }
            var bitmap = new RenderTargetBitmap((int)(width * dpi.DpiScaleX), (int)(height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(stem + "_panel_" + panel + ".png"))
                encoder.Save(file);

            var lines = new List<string>();
            Describe(area, lines);
            File.WriteAllLines(stem + "_panel_" + panel + ".txt", lines);
            report.AppendLine($"{panel}: {width} × {height}, {lines.Count} Einträge");

            // A panel is only compared, and counted, when the approved folder holds a file with
            // its name.
            if (approved != null && File.Exists(Path.Combine(approved, panel + ".txt")))
            {
                checkedPanels++;
                var differences = Compare(File.ReadAllLines(Path.Combine(approved, panel + ".txt")), lines);
                report.AppendLine(differences.Count == 0 ? "  richtig  wie freigegeben" : "  FALSCH   weicht von der Freigabe ab:");
                foreach (string difference in differences)
                    report.AppendLine("           " + difference);
            }
        }
        ActivePanel = before;

        // If a folder was given but no panel had an approved file, this is reported as a failure
        // rather than silently passing.
        if (approved != null)
            report.AppendLine(checkedPanels == 0
                ? "FALSCH   in " + approved + " liegt keine freigegebene Liste"
                : $"{checkedPanels} Panels gegen die Freigabe geprüft");
        return report.ToString();
    }

    /// <summary>Schreibt die sichtbaren Bedienelemente eines Teilbaums als Zeilen auf.</summary>
    private static void Describe(DependencyObject node, List<string> lines)
    {
        // Invisible elements are skipped together with their whole subtree.
        if (node is UIElement element && !element.IsVisible) return;
        string name = node is FrameworkElement { Name: { Length: > 0 } } named ? " #" + named.Name : "";

        // Case order matters. DataGrid and ComboBox must come before ItemsControl, and CheckBox
        // before ToggleButton before ButtonBase, because each later type is a base of the earlier
        // ones. Every matched case ends the descent, except an expanded Expander.
        switch (node)
        {
            case ScrollBar:
                return;
            // Only visible columns are listed. A header that is not a string is shown as a
            // placeholder.
            case DataGrid grid:
                lines.Add("Tabelle" + name + ": " + string.Join(" | ", grid.Columns
                    .Where(c => c.Visibility == Visibility.Visible)
                    .Select(c => c.Header as string ?? "(ohne Titel)")));
                return;
            case ComboBox:
                lines.Add("Auswahl" + name);
                return;
            case ItemsControl:
                lines.Add("Liste" + name);
                return;
            case CheckBox check:
                lines.Add("Haken" + name + ": " + Caption(check));
                return;
            case ToggleButton toggle:
                lines.Add("Schalter" + name + ": " + Caption(toggle));
                return;
            case ButtonBase button:
                lines.Add("Knopf" + name + ": " + Caption(button));
                return;
            case Expander expander:
                string header = expander.Header switch
                {
                    string s => s,
                    TextBlock t => t.Text,
                    _ => "?",
                };
                lines.Add($"Aufklappen{name}: {header}{(expander.IsExpanded ? "" : " (zu)")}");
                // A collapsed Expander contributes only its header line. An expanded one falls
                // through to its children.
                if (!expander.IsExpanded) return;
                break;
            case TextBoxBase:
                lines.Add("Feld" + name);
                return;
            case Slider:
                lines.Add("Regler" + name);
                return;
            // Empty TextBlocks fall through to the child loop. For bound text, only a binding to a
            // LocEntry is written out literally. Other bound text is marked as data, so changing
            // values do not break the comparison.
            case TextBlock { Text: { Length: > 0 } } text:
                var binding = BindingOperations.GetBindingExpression(text, TextBlock.TextProperty);
                bool data = binding != null && binding.ParentBinding.Source is not ViewIt3D.App.Localization.LocEntry;
                // Line breaks are flattened, so each entry stays on one line of the text file.
                lines.Add(data ? "Text" + name + " (Daten)" : "Text" + name + ": " + text.Text.Replace("\r", "").Replace("\n", " "));
                return;
        }

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            Describe(VisualTreeHelper.GetChild(node, i), lines);
    }

    /// <summary>Was fehlt, was neu ist — und bei gleichem Inhalt, ab wo die Reihenfolge abweicht.</summary>
    internal static List<string> Compare(IReadOnlyList<string> approved, IReadOnlyList<string> now)
    {
        var differences = new List<string>();
        // Identical lists give an empty result.
        if (approved.SequenceEqual(now)) return differences;

        // Each approved line removes one matching occurrence, so duplicates are counted. Approved
        // [A, A, B] against now [A, B, C] gives "fehlt: A" and "neu: C".
        var remaining = now.ToList();
        foreach (string line in approved)
            if (!remaining.Remove(line)) differences.Add("fehlt: " + line);
        differences.AddRange(remaining.Select(line => "neu:   " + line));

        // An empty list here, with sequences that are not equal, means the same lines in another
        // order. A differing index is therefore certain to exist. For [A, B] against [B, A], this
        // reports row 1.
        if (differences.Count == 0)
        {
            int first = Enumerable.Range(0, approved.Count).First(i => approved[i] != now[i]);
            differences.Add($"andere Reihenfolge ab Zeile {first + 1}: freigegeben „{approved[first]}“, jetzt „{now[first]}“");
        }
        return differences;
    }

    /// <summary>
    /// Looks for a caption in three steps: string content, then the first visible real text in the
    /// visual tree, then the tooltip marked as symbol-only.
    /// </summary>
    private static string Caption(ContentControl control)
    {
        if (control.Content is string { Length: > 0 } content) return content;
        string? text = FirstText(control);
        if (text != null) return text;
        return control.ToolTip is string { Length: > 0 } tip ? "(nur Symbol) " + tip : "(nur Symbol, ohne Tooltip)";
    }

    private static string? FirstText(DependencyObject node)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            // The search is depth-first. Glyph-only text blocks are skipped, so icon characters
            // are not taken as captions.
            if (child is TextBlock { IsVisible: true } block && block.Text is { Length: > 0 } && !IsGlyph(block.Text))
                return block.Text;
            string? inner = FirstText(child);
            if (inner != null) return inner;
        }
        return null;
    }

    /// <summary>Nur Zeichen aus dem privaten Bereich oder Ersatzzeichen — ein Symbol, kein Text.</summary>
    private static bool IsGlyph(string text) => text.All(c => c >= '\uE000' || char.IsSurrogate(c));

    // ------------------------------------------------------------------
    // Teileliste
    // ------------------------------------------------------------------

    public bool IsPartListPanelOpen
    {
        get => ActivePanel == "PartList";
        set
        {
            // Setting false only closes the panel when the part list is the open one. Any other
            // open panel is left untouched.
            ActivePanel = value ? "PartList" : ActivePanel == "PartList" ? "" : ActivePanel;
            if (value) SelectForPanel("PartList");
        }
    }

    /// <summary>
    /// Looks for the owner in order: the selection if it has parts, then the last remembered owner
    /// still in the scene, then the first object with parts. It returns null when none has parts.
    /// </summary>
    public SceneObjectViewModel? PartListOwner
    {
        get
        {
            var selected = Selected;
            if (selected != null && selected.HasParts) return selected;
            var last = _lastPartOwner;
            if (last != null && last.HasParts && Objects.Contains(last)) return last;
            return Objects.FirstOrDefault(o => o.HasParts);
        }
    }

    public PartAnalysisRow? SelectedPartRow
    {
        get => _selectedPartRow;
        set
        {
            // Nothing happens when the value is unchanged. While ShowMarks syncs the row, the
            // guard stops the mark set from being replaced. Picking a row directly makes it the
            // only mark; null clears all marks.
            if (!SetProperty(ref _selectedPartRow, value) || _applyingMarks) return;
            if (value == null) _marks.Clear();
            else _marks.Only(value);
            ApplyMarks();
        }
    }

    public bool HasMarkedParts => _marks.Any;

    public ICommand ClearMarksCommand => _clearMarksCommand ??= new RelayCommand(ClearMarks, null, true);

    /// <summary>
    /// Toggle can unmark a row, whereas EnsurePartMarked and MarkParts only add to the existing
    /// marks.
    /// </summary>
    public void TogglePartMark(PartAnalysisRow row)
    {
        _marks.Toggle(row);
        ShowMarks();
    }

    public void EnsurePartMarked(PartAnalysisRow row)
    {
        _marks.Add(row);
        ShowMarks();
    }

    public void MarkParts(IEnumerable<PartAnalysisRow> rows)
    {
        foreach (var row in rows) _marks.Add(row);
        ShowMarks();
    }

    public void ClearMarks()
    {
        _marks.Clear();
        ShowMarks();
    }

    private void ShowMarks()
    {
        _applyingMarks = true;
        // The assignment only syncs the selected row under the guard. The setter then returns
        // early, so ApplyMarks is called explicitly.
        SelectedPartRow = _marks.Active;
        _applyingMarks = false;
        ApplyMarks();
    }

    private void ApplyMarks()
    {
        // Flags and highlights from the previous pass are cleared first, so rows unmarked since
        // then lose their state.
        foreach (var row in _shownMarks) row.IsMarked = false;
        _shownMarks.Clear();
        foreach (var o in Objects) o.Model.HighlightedParts.Clear();

        var owner = PartListOwner;
        // Marks are drawn only on the current owner. Without an owner, everything stays cleared.
        if (owner != null)
        {
            foreach (var row in _marks.Items)
            {
                row.IsMarked = true;
                _shownMarks.Add(row);
                owner.Model.HighlightedParts.UnionWith(row.Instances);
            }
        }

        OnPropertyChanged(nameof(HasMarkedParts));
        // The pivot fallback is reset on every change; ZoomToSelectedPart sets it again.
        _viewport.PivotFallback = null;
        // Isolation is reapplied, so the isolated view follows the new marks.
        if (_isIsolated) ApplyIsolation();
        _viewport.Invalidate();
    }

    public ICommand ZoomToPartCommand => _zoomToPartCommand ??= new RelayCommand(ZoomToSelectedPart, null, true);

    private void ZoomToSelectedPart()
    {
        if (!_marks.Any) return;
        var owner = PartListOwner;
        if (owner == null) return;

        var bounds = Bounds3d.Empty;
        foreach (var row in _marks.Items)
        {
            // Only the first instance of each marked row contributes bounds. Rows without bounds
            // are skipped.
            if (PartBounds(owner.Model, row.Instances[0]) is { } part)
                bounds.Include(part);
        }
        // If no marked part has bounds, the view is left unchanged.
        if (bounds.IsEmpty) return;

        _viewport.FitTo(bounds);
        _viewport.PivotFallback = bounds.Center;
    }

    // ------------------------------------------------------------------
    // Spaltenbreiten
    // ------------------------------------------------------------------

    public GridLength SceneColumnWidth => new GridLength(_settings.ScenePanelWidth);

    /// <summary>
    /// Planning gets at least 430 even when the stored tool width is smaller.
    /// </summary>
    public double RightPanelWidth
        => IsPartListPanelOpen ? _settings.PartListWidth
         : IsPlanningPanelOpen ? Math.Max(_settings.ToolPanelWidth, 430)
         : _settings.ToolPanelWidth;

    public void ResizeScenePanel(double delta, double available)
    {
        // The 8 beside the open right panel and the further 8 are subtracted along with the
        // minimum viewport width. The Math.Max keeps the upper limit from falling below
        // MinScenePanel, which Math.Clamp would reject.
        double right = IsPanelOpen ? RightPanelWidth + 8 : 0;
        double max = Math.Max(MinScenePanel, available - right - 8 - MinViewportWidth);
        _settings.ScenePanelWidth = Math.Clamp(_settings.ScenePanelWidth + delta, MinScenePanel, max);
        OnPropertyChanged(nameof(SceneColumnWidth));
    }

    public void ResizeRightPanel(double delta, double available)
    {
        double min = IsPartListPanelOpen ? MinPartList : MinToolPanel;
        // Math.Max keeps max at least min, so Math.Clamp never gets an inverted range on a narrow
        // window.
        double max = Math.Max(min, available - _settings.ScenePanelWidth - 16 - MinViewportWidth);
        // Delta is subtracted, so a positive drag shrinks the right panel. The width is stored
        // separately for the part list and for the other tools.
        double width = Math.Clamp(RightPanelWidth - delta, min, max);
        if (IsPartListPanelOpen) _settings.PartListWidth = width;
        else _settings.ToolPanelWidth = width;
        OnPropertyChanged(nameof(RightPanelWidth));
    }

    private void RefreshPartList()
    {
        OnPropertyChanged(nameof(IsPartListPanelOpen));
        OnPropertyChanged(nameof(RightPanelWidth));
        OnPropertyChanged(nameof(PartListOwner));
        // Leaving the part list ends isolation and clears the selected row, which also clears the
        // marks through the setter.
        if (ActivePanel != "PartList")
        {
            IsIsolated = false;
            SelectedPartRow = null;
            return;
        }
        RefreshReplacements();
        ApplyPartSearch();
    }

    // ------------------------------------------------------------------
    // Suche in der Teileliste
    // ------------------------------------------------------------------

    public string PartSearchText
    {
        get => _partSearchText;
        set
        {
            // Null is stored as an empty string, and the filter is only reapplied when the text
            // really changed.
            if (SetProperty(ref _partSearchText, value ?? "")) ApplyPartSearch();
        }
    }

    /// <summary>Eine Zeile bleibt sichtbar, wenn ihr Name jedes gesuchte Wort enthält.</summary>
    private void ApplyPartSearch()
    {
        // "bolt m8" becomes ["bolt", "m8"], so a row named "Bolt M8x20" stays visible. Blank text
        // gives a null filter that shows all rows.
        string[] words = _partSearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Predicate<object>? filter = words.Length == 0 ? null : row =>
            row is PartAnalysisRow r && words.All(w => r.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        // The filter is applied to every object with parts, not only the owner.
        foreach (var o in Objects.Where(o => o.HasParts))
            o.SetRowFilter(filter);
    }

    /// <summary>
    /// The current marks are replaced by the rows the filter shows. The command is available only
    /// with non-blank search text and at least one shown row.
    /// </summary>
    public ICommand MarkSearchHitsCommand => _markSearchHitsCommand ??= new RelayCommand(() =>
    {
        var owner = PartListOwner;
        if (owner == null) return;
        var hits = owner.ShownRows;
        _marks.Clear();
        MarkParts(hits);
        StatusText = L.F("{0:N0} Treffer markiert. Entf entfernt sie, Esc hebt die Markierung auf.", hits.Count);
    }, () => _partSearchText.Trim().Length > 0 && PartListOwner?.ShownRows.Count > 0, true);

    // ------------------------------------------------------------------
    // Markierte Teile allein zeigen
    // ------------------------------------------------------------------

    public bool IsIsolated
    {
        get => _isIsolated;
        set
        {
            // Isolation is only reapplied when the value actually changes.
            if (SetProperty(ref _isIsolated, value)) ApplyIsolation();
        }
    }

    public ICommand ToggleIsolateCommand => _toggleIsolateCommand ??= new RelayCommand(() => IsIsolated = !IsIsolated, null, true);
}
