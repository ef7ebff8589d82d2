using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>Hält die sichtbare Baumliste mit der Szene in Einklang: die Objekte je Gruppe bzw. je
    /// Scan-Datei rücken zusammen.</summary>
    private void SyncSceneRows()
    {
        var byGroup = Objects.Where(o => o.Group is not null).GroupBy(o => o.Group!)
            .ToDictionary(g => g.Key, g => g.ToList());
        var byScan = Objects.Where(o => o.ScanFile is not null).GroupBy(o => o.ScanFile!)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Reihenfolge der sichtbaren Zeilen: Folge der ersten Mitglieder, eingeklappte mit ihren Dateien.
        var rows = new List<object>(Objects.Count + byGroup.Count + byScan.Count);
        var groups = new List<SceneGroupViewModel>(byGroup.Count);
        var scans = new List<ScanFileViewModel>(byScan.Count);
        var filesAdded = new HashSet<ScanFileViewModel>();
        // An object of a file brings the file's row at the place of its first member; an expanded
        // file lists all its members right below that row, a collapsed one none.
        void AddSceneRow(SceneObjectViewModel o)
        {
            if (o.ScanFile is not { } file)
            {
                rows.Add(o);
                return;
            }
            if (!filesAdded.Add(file))
                return;
            file.SetMembers(byScan[file]);
            rows.Add(file);
            if (file.IsExpanded)
                rows.AddRange(byScan[file]);
        }
        foreach (var o in Objects)
            if (o.Group is { } group)
            {
                // A group row appears once, at the position of its first member in Objects; later
                // members of the same group are skipped here because they are either listed under
                // the expanded group or not shown at all.
                if (groups.Contains(group))
                    continue;
                groups.Add(group);
                group.SetMembers(byGroup[group]);
                rows.Add(group);
                // An expanded group lists its members right after its own row. A collapsed group
                // shows none of them, but each of its scan files still gets its member list.
                if (group.IsExpanded)
                    foreach (var member in byGroup[group])
                        AddSceneRow(member);
                else
                    foreach (var scanFile in byGroup[group].Select(m => m.ScanFile).OfType<ScanFileViewModel>().Distinct())
                        scanFile.SetMembers(byScan[scanFile]);
            }
            else
                AddSceneRow(o);
        // Only scan files outside any group go into SceneScanFiles.
        foreach (var scanFile in byScan.Keys.Where(f => f.Group is null))
            scans.Add(scanFile);

        // Nur Positionen ändern, wo nötig: Die ItemsControl wird dabei nicht rundum neu aufgebaut.
        var rowSet = rows.ToHashSet();
        // Rows that no longer belong are removed first, back to front so the remaining indexes
        // stay valid; the pass below then only has to move or insert.
        for (var i = SceneRows.Count - 1; i >= 0; i--)
            if (!rowSet.Contains(SceneRows[i]))
                SceneRows.RemoveAt(i);
        // Identity, not equality, decides whether a row is already in place; an existing row is
        // moved rather than removed and re-added, so its container is kept.
        for (var i = 0; i < rows.Count; i++)
            if (i >= SceneRows.Count || !ReferenceEquals(SceneRows[i], rows[i]))
            {
                var current = SceneRows.IndexOf(rows[i]);
                if (current >= 0)
                    SceneRows.Move(current, i);
                else
                    SceneRows.Insert(i, rows[i]);
            }
        SceneGroups = groups;
        SceneScanFiles = scans;
        OnPropertyChanged(nameof(SceneGroups));
        OnPropertyChanged(nameof(SceneScanFiles));
        OnPropertyChanged(nameof(HasSceneGroups));

        if (_selectedContainer is { } selected && !rowSet.Contains(selected))
            _selectedContainer = null;            // Zeile weg: ihre Auswahl auch

        // If the selected row survived but the selected object is gone, the selection falls back
        // to the row's first member.
        if (_selectedContainer is { } container && (Selected is null || !Objects.Contains(Selected)))
            SetSelected(container.Members[0]);

        RefreshCxPanel();
    }

    /// <summary>Auswahl für das Sprach-Menü: je die Sprache in ihrer eigenen
    /// Schreibweise, dazu die des Systems als Vorgabe.</summary>
    public IReadOnlyList<Choice<string>> Languages
        => [new("", () => L.F("Wie Windows ({0})", L.Languages.First(l => l.Code == L.SystemLanguage).NativeName)),
            .. L.Languages.Select(l => new Choice<string>(l.Code, l.NativeName))];

    /// <summary>Die gewählte Sprache (<c>""</c> = wie Windows), merkt sie und baut die ganze Oberfläche um.</summary>
    public string Language
    {
        get => _settings.Language ?? "";
        set
        {
            // A null value is ignored, and setting the current language again does not rebuild
            // anything.
            if (value is null || (_settings.Language ?? "") == value)
                return;
            // The empty choice is stored as null, so the settings hold no language and the system
            // language applies.
            _settings.Language = value.Length == 0 ? null : value;
            // The language is switched before the texts are rebuilt, so the rebuilt texts read the
            // new language.
            L.SetLanguage(_settings.Language);
            RefreshTexts();
        }
    }

    /// <summary>Baut alle Texte der Oberfläche in der gerade gewählten Sprache neu auf (Meldungen bleiben,
    /// wie sie waren – die stehen fest in der Sprache, in der sie geschehen sind).</summary>
    private void RefreshTexts()
    {
        // An empty property name signals a change to every property of this view model.
        OnPropertyChanged(string.Empty);
        List<ObservableObject> rows = [];
        rows.AddRange(Objects);
        rows.AddRange(SceneRows.OfType<ObservableObject>());
        foreach (var o in Objects)
        {
            rows.AddRange(o.Parts);
            rows.AddRange(o.AnalysisRows);
        }
        rows.AddRange(GeometryRows.OfType<ObservableObject>());
        // An object can be both in Objects and in SceneRows; Distinct refreshes each one only
        // once.
        foreach (var r in rows.Distinct())
            r.RefreshAll();
    }

    // ---------- Prüfen: Layer-Schalter einer Zeichnung ----------

    /// <summary>Führt die Abnahme der Zeichnungsunterstützung gegen die geladene Szene und
    /// schreibt je Prüfung das Ergebnis auf; schließt mit dem Bild, das der Benutzer zu
    /// sehen bekäme.</summary>
    internal async Task<string> LayersForTestAsync(string stem)
    {
        var text = new StringBuilder();
        var drawing = Objects.FirstOrDefault(o => o.Format.StartsWith("DWG") || o.Format.StartsWith("DXF"));
        if (drawing is null)
            return "FALSCH   keine Zeichnung geladen";
        var info = drawing.Model.Info;
        text.AppendLine($"{drawing.Format}: {drawing.Parts.Count} Layer, {drawing.Model.EdgeSegmentCount:N0} Linienstücke, "
            + $"{drawing.Model.TriangleCount:N0} Dreiecke");
        void Check(string bedingung, bool gut) => text.AppendLine((gut ? " ok  " : "FALSCH") + "   " + bedingung);
        // The part names must match the file's layer names in the same order, not just in number.
        Check($"Je Layer ein Teil ({info.Parts.Count})", drawing.Parts.Count == info.Parts.Count
            && drawing.Parts.Select(p => p.Name).SequenceEqual(info.Parts));
        // The hidden layer indexes from the file must be valid part indexes, and exactly that many
        // parts must be invisible.
        Check($"Aus oder gefroren in der Datei, ausgeblendet: {info.HiddenParts.Count}",
            info.HiddenParts.All(i => i >= 0 && i < drawing.Parts.Count)
            && drawing.Parts.Count(p => !p.Visible) == info.HiddenParts.Count);
        Check("Keine Vorschläge zum Entfernen", drawing.AnalysisRows.All(r => !r.SuggestRemove && r.Suggestion.Length == 0));
        Check("Teileliste ohne Sichtbarkeit, Vereinfachen und STEP", !drawing.IsAssembly);
        Selected = drawing;
        CadEdges = false;
        Shading = ShadingMode.Shaded;
        _viewport.FitAll();
        _viewport.AnimateToRegion(14);
        await Task.Delay(800);
        // Each picture waits for the full detail, so two pictures of the same scene are equal.
        async Task<string> ViewportShotAsync(string name)
        {
            await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(10));
            return ViewportShot(stem + "_layer_" + name);
        }
        _viewport.UserMovedCamera = true;                   // damit kein Fit das Bild wegrechnet

        // Ein zweiter Abzug der unveränderten Szene muss gleich sein: so
        // erkennt die Abnahme jede Änderung, indem sie beide Bilder vergleicht.
        var start = await ViewportShotAsync("start");
        // Two shots of an unchanged scene must be identical; otherwise the pixel comparisons below
        // would not show real changes.
        var k = await ViewportShotAsync("kontrolle");
        var rauschen = DifferentPixels(start, k);
        Check($"Zweites Bild ohne Änderung: {rauschen:N0} Bildpunkte", rauschen == 0);

        // Der Schalter für die CAD-Kanten ändert nichts an der Zeichnung.
        CadEdges = true;
        var kanten = await ViewportShotAsync("kanten_an");
        var kantenUnterschied = DifferentPixels(start, kanten);
        Check($"Schalter CAD-Kanten ändert die Zeichnung nicht: {kantenUnterschied:N0} Bildpunkte", kantenUnterschied == 0);
        CadEdges = false;

        // Den größten sichtbaren Layer aus: das Bild muss sich ändern.
        var biggest = drawing.Parts.Where(p => p.Visible)
            .OrderByDescending(p => LayerSize(drawing, p))
            .First();
        biggest.Visible = false;
        var weg = await ViewportShotAsync("aus");
        var aus = DifferentPixels(start, weg);
        // Besides a changed picture, the layer's index must also appear in the model's hidden set.
        Check($"Layer „{biggest.Name}“ aus: {aus:N0} Bildpunkte geändert", aus > 0 && drawing.Model.HiddenParts.Contains(biggest.Index));
        biggest.Visible = true;
        var wieder = await ViewportShotAsync("wieder_an");
        var zurueck = DifferentPixels(start, wieder);
        Check($"Wieder an: {zurueck:N0} Bildpunkte anders als zu Beginn", zurueck == 0);

        // Alle aus gleicht der Augenknopf „Objekt aus“; wieder an stellt genau die vorigen Layer her.
        var vorher = drawing.Parts.Where(p => p.Visible).Select(p => p.Index).ToList();
        drawing.SetPartsVisible(vorher, false);
        var alleAus = await ViewportShotAsync("alle_aus");
        drawing.Visible = false;
        var objektAus = await ViewportShotAsync("objekt_aus");
        var gleich = DifferentPixels(alleAus, objektAus);
        Check($"Alle Layer aus wie Objekt aus: {gleich:N0} Bildpunkte", gleich == 0);
        drawing.Visible = true;
        drawing.SetPartsVisible(vorher, true);
        var allesWieder = await ViewportShotAsync("alle_wieder_an");
        var zurueckAlle = DifferentPixels(start, allesWieder);
        Check($"Alle wieder an: {zurueckAlle:N0} Bildpunkte anders als zu Beginn", zurueckAlle == 0);

        ActivePanel = "PartList";
        await Task.Delay(600);
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(3));
        // Das Bild der Teileliste, damit die Abnahme belegt, was der Benutzer zu sehen bekommt.
        if (Application.Current.MainWindow is { } liste)
            RealWindowShot(liste, stem + "_layer_liste.png");
        ActivePanel = "";
        return text.ToString();
    }

    // ---------- Maßangaben im Raum ----------

    public bool HasMeasurements => Measurements.Count > 0;

    public bool IsMeasurePanelOpen
    {
        get => ActivePanel == "Measure";
        // Clearing the flag closes the panel only when Measure is the open panel; any other open
        // panel stays open.
        set => ActivePanel = value ? "Measure" : ActivePanel == "Measure" ? "" : ActivePanel;
    }

    /// <summary>Messen-Modus: nächster Klick misst den getroffenen Punkt.</summary>
    public bool MeasureMode
    {
        get => _measureMode;
        set
        {
            // If the value is unchanged, nothing else happens, so a pending first point is kept.
            if (!SetProperty(ref _measureMode, value))
                return;
            if (value)
            {
                FlagMode = false;                     // nur ein Ziehmodus auf einmal
                GeometryToolOff();
                PlaneMeasureOff();
            }
            // A pending first point is dropped both when the mode is switched on and when it is
            // switched off.
            _pendingPoint = null;
            if (value)
                StatusText = L.T("Messen: ersten Punkt anklicken (Ziehen dreht weiterhin die Ansicht).");
            PushFlags();
        }
    }

    public ICommand RemoveMeasurementCommand => _removeMeasurementCommand ??= new RelayCommand(p =>
    {
        if (p is Measurement m)
            RemoveMeasurementWithUndo(m);
    });
    public ICommand ClearMeasurementsCommand => _clearMeasurementsCommand ??= new RelayCommand(ClearMeasurementsWithUndo, () => HasMeasurements);

    /// <summary>Im Messen-Modus: zwei Treffer ergeben eine Messung. Anderenfalls false.</summary>
    private bool HandleMeasureClick(Vec3d? world)
    {
        // Returning false passes the click on to the other click handling.
        if (!_measureMode)
            return false;
        var p = world ?? (Vec3d?)null;
        if (p is not { } point)
        {
            StatusText = L.T("Messen: kein Punkt getroffen – bitte auf das Objekt klicken.");
            // A miss still consumes the click and keeps any pending first point.
            return true;
        }
        if (_pendingPoint is not { } a)
        {
            _pendingPoint = point;
            StatusText = L.T("Messen: zweiten Punkt anklicken.");
            PushFlags();
            return true;
        }
        var m = new Measurement(++_measureCounter, a, point, MeasureKind.PointPoint);
        Measurements.Add(m);
        _pendingPoint = null;
        StatusText = $"M{m.Number}: {m.DistanceText}   {m.DeltaText}";
        PushFlags(); return true;
    }

    private void AppendMeasureOverlay(List<FlagLabel> labels, List<(System.Numerics.Vector3 A, System.Numerics.Vector3 B)> segments)
    {
        if (!IsMeasurePanelOpen && !_reportOverlay)
            return;                                      // Messungen erst im geöffneten Panel einblenden
        // The origin is subtracted in double precision before converting to float, so large world
        // coordinates keep their precision near the model.
        var origin = _scene.Origin ?? Vec3d.Zero;
        System.Numerics.Vector3 S(Vec3d p)
        {
            var d = p - origin;
            return new((float)d.X, (float)d.Y, (float)d.Z);
        }
        foreach (var m in Measurements)
        {
            segments.Add((S(m.A), S(m.B)));
            labels.Add(new FlagLabel(S((m.A + m.B) * 0.5), m.Label, MeasureColor));
        }
        if (_pendingPoint is { } p0)
            segments.Add((S(p0), S(p0)));                // Messpunkt sichtbar, bis der zweite kommt
    }

    // ---------- Schnittebene ----------

    public bool SectionEnabled
    {
        get => _sectionEnabled;
        set { if (SetProperty(ref _sectionEnabled, value)) SectionChanged(); }
    }

    /// <summary>Schnitt aus, ohne die anderen Werkzeuge zurückzusetzen.</summary>
    public ICommand SectionOffCommand => _sectionOffCommand ??= new RelayCommand(() =>
    {
        SectionEnabled = false;
        StatusText = L.T("Schnitt ausgeschaltet.");
    }, null, true);

    /// <summary>Die Schalt- und Zurück-Schaltfläche der Schnitt-Reihe genau so betätigen, wie es die
    /// Schaltfläche tut, und das Bild dazu wie das der Anwendung ablegen.</summary>
    internal async Task<string> SectionButtonForTestAsync(string stem)
    {
        var text = new System.Text.StringBuilder();
        ActivePanel = "Measure";
        SectionAxis = 1;
        SectionPosition = 0.5;
        SectionEnabled = true;
        await Task.Delay(400);
        ActivePanel = "";
        await Task.Delay(500);
        text.AppendLine($"Panel zu: Schnitt {SectionEnabled}, Status „{StatusText}“");
        if (Application.Current.MainWindow is { } an)
            RealWindowShot(an, stem + "_schnitt_an.png");
        SectionOffCommand.Execute(null);
        await Task.Delay(500);
        text.AppendLine($"Knopf: Schnitt {SectionEnabled}, Status „{StatusText}“");
        if (Application.Current.MainWindow is { } aus)
            RealWindowShot(aus, stem + "_schnitt_aus.png");
        return text.ToString();
    }

    /// <summary>Richtung des Schnitts: X, Y, Z oder (3) die Blickrichtung.</summary>
    public int SectionAxis
    {
        get => _sectionAxis;
        set
        {
            // Values are clamped to 0..3, so 7 becomes 3 (view direction), and the change check
            // uses the clamped value.
            if (!SetProperty(ref _sectionAxis, Math.Clamp(value, 0, 3)))
                return;
            // The view direction is taken only when switching to axis 3. Later camera moves do not
            // move the plane.
            if (_sectionAxis == 3)
                CaptureSectionView();     // die Blickrichtung ist die der gegenwärtigen Ansicht
            SectionChanged();
        }
    }

    /// <summary>Schnitt senkrecht zur gerade angezeigten Blickrichtung, in der Mitte des Modells.</summary>
    public ICommand SectionFromViewCommand => _sectionFromViewCommand ??= new RelayCommand(() =>
    {
        CaptureSectionView();
        // The fields are set directly with their own notifications, so SectionChanged runs once.
        // The view direction is captured again even if axis 3 was already active.
        _sectionPosition = 0.5;
        OnPropertyChanged(nameof(SectionPosition));
        _sectionAxis = 3;
        OnPropertyChanged(nameof(SectionAxis));
        _sectionEnabled = true;
        OnPropertyChanged(nameof(SectionEnabled));
        SectionChanged();
    }, null, true);

    private void CaptureSectionView() => _sectionViewNormal = _viewport.Camera.Forward.Normalized();

    /// <summary>Lage des Schnitts zwischen den beiden Enden des Modells, 0–1.</summary>
    public double SectionPosition
    {
        get => _sectionPosition;
        set { if (SetProperty(ref _sectionPosition, Math.Clamp(value, 0, 1))) SectionChanged(); }
    }

    /// <summary>Weggeschnittene Seite umdrehen.</summary>
    public bool SectionFlip
    {
        get => _sectionFlip;
        set { if (SetProperty(ref _sectionFlip, value)) SectionChanged(); }
    }

    /// <summary>Lage als weltkoordinierter Wert, z. B. „X = 1,234 m“.</summary>
    public string SectionValueText
    {
        get
        {
            var value = SectionPlane().Zahl;
            // For axes 0..2 the label is the matching letter X, Y or Z.
            return (_sectionAxis == 3 ? L.T("Schnitt::Tiefe") : "XYZ"[_sectionAxis].ToString()) + " = " + MeasureFormat.LengthText(value);
        }
    }

    private void SectionChanged()
    {
        OnPropertyChanged(nameof(SectionValueText));
        ApplyViewSettings();
    }

    /// <summary>Ebene als Gleichung über den Rechenkoordinaten, dazu ihre Lage in Weltkoordinaten
    /// (Rechenkoordinaten + Ursprung).</summary>
    private (System.Numerics.Vector4 Ebene, double Zahl) SectionPlane()
    {
        var bounds = _scene.Bounds(visibleOnly: true);
        if (bounds.IsEmpty)
            return (new(0, 0, 0, 1), 0);
        if (_sectionAxis == 3)
        {
            // Beliebige Richtung: die Ebene steht senkrecht zur erfassten Blickrichtung und rückt vom
            // einen Ende der Hülle bis zum anderen.
            var normal = _sectionViewNormal;
            var near = double.MaxValue;
            var far = double.MinValue;
            // Bits 0, 1 and 2 of i choose min or max for X, Y and Z, which gives all eight box
            // corners.
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vec3d((i & 1) == 0 ? bounds.Min.X : bounds.Max.X, (i & 2) == 0 ? bounds.Min.Y : bounds.Max.Y, (i & 4) == 0 ? bounds.Min.Z : bounds.Max.Z);
                var dist = Vec3d.Dot(corner, normal);
                near = Math.Min(near, dist);
                far = Math.Max(far, dist);
            }
            // For example, near = -2, far = 6 and position 0.5 give 2.
            var position = near + (far - near) * _sectionPosition;
            var sign = (float)(_sectionFlip ? -1 : 1);
            var planeNormal = new System.Numerics.Vector3((float)normal.X, (float)normal.Y, (float)normal.Z) * sign;
            // With w = -sign·position, n·p + w equals sign·(normal·p − position), which is zero on
            // the plane. Flipping changes the sign of the whole equation.
            var scale = -sign * position;

            var eins = new System.Numerics.Vector4(planeNormal, (float)scale);
            // Computation coordinates are world coordinates minus the origin, so the origin's
            // share along the normal is added back for the displayed value.
            var zahl = position + Vec3d.Dot(_scene.Origin ?? Vec3d.Zero, normal);
            return (eins, zahl);
        }
        var min = new[] { bounds.Min.X, bounds.Min.Y, bounds.Min.Z }[_sectionAxis];
        var max = new[] { bounds.Max.X, bounds.Max.Y, bounds.Max.Z }[_sectionAxis];
        // For example, min = 1, max = 5 and position 0.25 give 2, in computation coordinates.
        var coord = min + (max - min) * _sectionPosition;
        var origin = _scene.Origin ?? Vec3d.Zero;
        var offset = _sectionAxis switch
        {
            0 => origin.X,
            1 => origin.Y,
            _ => origin.Z
        };
        var coordWorld = coord + offset;
        var s = (float)(_sectionFlip ? -1 : 1);
        var normalVec = _sectionAxis switch
        {
            0 => new System.Numerics.Vector3(s, 0, 0),
            1 => new System.Numerics.Vector3(0, s, 0),
            _ => new System.Numerics.Vector3(0, 0, s)
        };
        // This is the same form as for the view direction: s·(p_axis − coord) is zero at coord.
        var scaled = -s * coord;
        var grundform = new System.Numerics.Vector4(normalVec, (float)scaled);
        return (grundform, coordWorld);
    }

    private System.Numerics.Vector4 CurrentClipPlane()
        => _sectionEnabled ? SectionPlane().Ebene : new System.Numerics.Vector4(0, 0, 0, 1);

    /// <summary>Testlauf: Maß über die Diagonale der sichtbaren Hülle, in Weltkoordinaten.</summary>
    internal string MeasureForTest()
    {
        var bounds = _scene.Bounds(visibleOnly: true);
        var origin = _scene.Origin ?? Vec3d.Zero;
        // The bounds are in computation coordinates. Adding the origin gives world points, the
        // same kind that clicked measurements store.
        var m = new Measurement(++_measureCounter, bounds.Min + origin, bounds.Max + origin, MeasureKind.PointPoint);
        Measurements.Add(m);
        PushFlags();
        return $"M{m.Number}: {m.DistanceText}   {m.DeltaText}";
    }
}
