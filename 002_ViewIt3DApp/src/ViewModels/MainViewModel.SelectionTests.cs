/*
 * Runs the selection features end to end inside the live app and returns a text report.
 * SelectionForTestAsync shows only the first triangle mesh, opens the selection tool window and
 * then works through window sizing, rectangle, lasso, brush and region tools, grow and shrink, box
 * selection, plane fitting and measuring, copy and paste, delete, cut, and finally closing the
 * window. Every claim goes through the local Check, which writes one report line and counts
 * failures. The steps share view-model state such as Selected, the tool flags, _undo,
 * _lastSelection and _selectionBusy, so their order matters: later checks compare against counts
 * taken earlier, like rectangle, connected, narrow and wide.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Screenshots are saved under names built from stem. The result is either an early one-line
    /// message when no mesh is loaded, the partial report when selection data is missing, or the
    /// full report headed by "Alles ok" or the failure count.
    /// </summary>
    internal async Task<string> SelectionForTestAsync(string stem)
    {
        // Collects one line per check; the summary header is inserted at position 0 only at the
        // very end.
        var outcome = new System.Text.StringBuilder();
        // Counts failed checks. It is read only when the header is built, so an early return
        // leaves it unused.
        var failed = 0;
        void Check(string claim, bool ok, string detail)
        {
            // A failing claim is counted before its line is written, so the count and the "FEHLER"
            // lines always agree.
            if (!ok) ++failed;
            // Passing lines get four spaces where failing ones get "FEHLER", which keeps the
            // claims aligned. The detail is appended after an en dash only when it is non-empty.
            outcome.AppendLine($"{(ok ? "    " : "FEHLER")} {claim}{(string.IsNullOrEmpty(detail) ? "" : " – " + detail)}");
        }

        // May be null; every use of main is guarded, and without it the main-window pictures are
        // simply skipped.
        var main = System.Windows.Application.Current.MainWindow;
        // A picture of the viewport as stem_sel_name.png, once it shows the full detail.
        async Task Shot(string name)
        {
            // Invalidate comes first, so the wait below covers a frame that already shows the
            // latest state. The wait is capped at 5 s, after which the picture is taken anyway.
            _viewport.Invalidate();
            await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(5));
            _viewport.SaveScreenshot(stem + "_sel_" + name + ".png", 1);
        }
        // A drag with Ctrl held along the path (one point is a click), Shift for taking away; waits
        // until the selection it starts has finished.
        async Task SelectDrag(bool remove, params (double X, double Y)[] path)
        {
            // Starts the drag with the given path; remove chooses the Shift behaviour.
            _viewport.SelectDragForTest(path, remove);
            // _lastSelection is only read after this 100 ms pause, so it is whatever selection
            // task is current by then.
            await Task.Delay(100);
            await _lastSelection;
            // Polls for at most 100 × 50 ms = 5 s while a selection is still running or a live
            // update is pending. After that the caller continues even if the work has not settled.
            for (var waiting = 0; waiting < 100 && (_selectionBusy || _livePending); ++waiting) await Task.Delay(50);
        }
        // Every button of the tool strip lies inside the selection window.
        bool InsideSelectionWindow()
        {
            // A missing window or a missing ToolStrip panel counts as "not inside", so the check
            // that uses this fails instead of passing.
            if (SelectionWindowForTest is not { } window || window.FindName("ToolStrip") is not System.Windows.Controls.Panel strip)
                return false;
            // Hidden children are skipped because their size does not show in the layout.
            foreach (var child in strip.Children.OfType<FrameworkElement>().Where(c => c.IsVisible))
            {
                // Only the bottom-right corner of each button is mapped into window coordinates,
                // and 1 px of rounding is allowed. For example, a corner at x = 401 in a 400 px
                // wide window still passes.
                var corner = child.TranslatePoint(new System.Windows.Point(child.ActualWidth, child.ActualHeight), window);
                if (corner.X > window.ActualWidth + 1 || corner.Y > window.ActualHeight + 1) return false;
            }
            return true;
        }
        // Holds a button of the selection window for 1.1 s with the mouse lifted by <lift> pixels
        // and counts the steps it made.
        async Task<int> CountRapidSteps(string button, double lift)
        {
            // Returns 0 steps when the window is closed, which fails any check that expects steps.
            if (SelectionWindowForTest is not { } window) return 0;
            // Steps are counted as growth of the undo history, since each repeated grow or shrink
            // adds one entry.
            var before = _undo.Count;
            window.HoldForTest(button, true, lift);
            await Task.Delay(1100);
            window.HoldForTest(button, false);
            // Waiting 300 ms after release lets the last step land before the count is taken.
            await Task.Delay(300);
            return _undo.Count - before;
        }

        // Die Selektionsprüfung braucht ein Netz. In der Demoszene sind noch andere Objekte sichtbar; hier steht nur das Netz allein.
        var meshObject = Objects.FirstOrDefault(o => o.Model.TriangleCount > 0);
        // Without a mesh no other check can run, so this message replaces the whole report.
        if (meshObject == null) return "Selektion: kein Dreiecksnetz geladen";
        // A cloud has points and no surfaces; HasPoints alone would also match meshes with points.
        var cloud = Objects.FirstOrDefault(o => o.Model.HasPoints && !o.Model.HasMeshes);
        // An empty panel name closes any side panel, so the viewport has its normal size for the
        // baseline picture.
        ActivePanel = "";
        // Hides every object except the mesh, so rectangles in screen space hit only its
        // triangles.
        foreach (var other in Objects) other.Visible = ReferenceEquals(other, meshObject);
        Selected = meshObject;
        // Fits the view to the visible mesh. The fractions of w and h used later assume it fills
        // the middle of the image.
        _viewport.FitAll();
        // The baseline picture "vorher" is compared with the rectangle picture further down.
        await Shot("vorher");
        (var w, var h) = _viewport.PixelSize;
        // Reports the mesh name, its triangle count and the viewport size in pixels; these numbers
        // set the scale for every later check.
        outcome.AppendLine($"Netz: {meshObject.Name}, {meshObject.Model.TriangleCount:N0} Dreiecke, Bild {w} × {h}");

        // Werkzeugfenster einblenden.
        SelectionToolsOpen = true;
        // Gives the tool window 500 ms to appear before it is looked up.
        await Task.Delay(500);
        var selectionWindow = SelectionWindowForTest;
        // Checks that the window shows, that the flag stayed set, and that the viewport reports
        // selection as active. A missing SelectionActive delegate counts as false.
        Check("Werkzeugfenster offen, ohne den Fokus zu nehmen",
            selectionWindow is { IsVisible: true } && SelectionToolsOpen && (_viewport.SelectionActive?.Invoke() ?? false), "");
        // Zeile „Wirkt auf“ gehört zum gewählten Objekt.
        Check("Zeile „Wirkt auf“ nennt das gewählte Objekt",
            SelectionScopeText.Contains(meshObject.Name), SelectionScopeText);
        // Both the view-model flag and the RadioButton named RectangleTool must agree on the
        // rectangle as the default.
        Check("Vorgabe ist das Rechteck",
            SelectRectangle && selectionWindow?.FindName("RectangleTool") is System.Windows.Controls.RadioButton { IsChecked: true }, "");
        // Captures the real tool window, not the viewport, as stem_sel_fenster.png.
        if (selectionWindow != null) RealWindowShot(selectionWindow, stem + "_sel_fenster.png");

        // Einstellung „Größe des Selektionsfensters“: das Fenster wächst mit, die Knöpfe bleiben in zwei Reihen.
        if (selectionWindow != null)
        {
            // The current scale is kept so it can be restored after the four sizes are tried.
            var scaleBefore = SelectionToolScale;
            // Width at scale 1. For example, 600 px at scale 0.75 gives 800, so scale 0.25 should
            // then measure 200 px.
            var fullWidth = selectionWindow.ActualWidth / scaleBefore;
            var sizes = new List<string>();
            var scaleOk = true;
            // The four scales run in order, and each is checked against the same full width.
            foreach (var scale in new[] { 0.25, 0.5, 0.75, 1.0 })
            {
                SelectionToolScale = scale;
                // 300 ms for the window to lay itself out at the new scale before it is measured.
                await Task.Delay(300);
                var rectangleTool = (System.Windows.FrameworkElement)selectionWindow.FindName("RectangleTool");
                var pasteButton = (System.Windows.FrameworkElement)selectionWindow.FindName("PasteSelectionButton");
                // The paste button's top must lie exactly one row of 58 × scale pixels below the
                // rectangle tool, within 2 px. At 0.5 that is 29 px, which proves the buttons
                // still form two rows.
                var two = Math.Abs(
                    pasteButton.TranslatePoint(new System.Windows.Point(0, 0), selectionWindow).Y
                    - rectangleTool.TranslatePoint(new System.Windows.Point(0, 0), selectionWindow).Y - 58 * scale) < 2;
                // &= keeps a single failing scale from being hidden by later ones; the sizes list
                // shows which one failed.
                scaleOk &= Math.Abs(selectionWindow.ActualWidth - fullWidth * scale) < 2 && two;
                sizes.Add($"{scale:P0}: {selectionWindow.ActualWidth:0} × {selectionWindow.ActualHeight:0}, zwei Reihen {two}");
                RealWindowShot(selectionWindow, stem + $"_sel_fenster_{scale * 100:0}.png");
            }
            // The slider is looked up in the main window. Without it the settings check below
            // fails instead of being skipped.
            if (System.Windows.Application.Current?.MainWindow?.FindName("SelectionToolSlider") is System.Windows.Controls.Slider sizeSlider)
            {
                ((System.Windows.Automation.Provider.IRangeValueProvider)new System.Windows.Automation.Peers.SliderAutomationPeer(sizeSlider))
                    .SetValue(60);
                // After the automation peer sets 60, the setting must read 0.6 and the open window
                // 60 % of the full width within 2 px, so the slider works in percent.
                await Task.Delay(300);
                Check("Regler „Größe des Selektionsfensters“ auf 60 %: Einstellung und offenes Fenster folgen",
                    Math.Abs(SelectionToolScale - 0.6) < 1e-9 && Math.Abs(selectionWindow.ActualWidth - fullWidth * 0.6) < 2,
                    $"Einstellung {SelectionToolScale:P0}, Breite {selectionWindow.ActualWidth:0}, Regler {sizeSlider.Minimum:0} bis {sizeSlider.Maximum:0}");
            }
            else
            {
                // Reports the missing slider as a failure, so the absence cannot pass silently.
                Check("Regler „Größe des Selektionsfensters“ im Panel „Einstellungen“ vorhanden", false, "");
            }
            // Reads the default from a fresh AppSettings, so the value the user has set does not
            // affect this check.
            Check("Vorgabe der Fenstergröße ist 75 %",
                new ViewIt3D.Core.Services.AppSettings().SelectionToolScale == 0.75, "");
            // Restores the user's scale before the selection checks, which rely on the window's
            // normal size.
            SelectionToolScale = scaleBefore;
            // Waits for the window to lay out again at the restored size.
            await Task.Delay(300);
            Check("Fenstergröße 25, 50, 75, 100 %: Breite folgt, Knöpfe bleiben in zwei Reihen",
                scaleOk, string.Join("; ", sizes));
        }

        // Rechteck mit Strg + Ziehen in der Bildmitte.
        await SelectDrag(false,
            new(w * 0.35, h * 0.35), new(w * 0.5, h * 0.5), new(w * 0.65, h * 0.65));
        // The count from this rectangle is the reference for the remove, undo, through, backface
        // and similar checks below.
        var rectangle = Selected.SelectionCount;
        // The mesh and per-triangle selection flags are used below to recompute results on the
        // CPU.
        var data = await SelectionDataAsync(meshObject);
        // Returns the lines written so far plus the error, without the summary header.
        if (data == null) return outcome.AppendLine("FEHLER Selektionsdaten fehlen").ToString();
        // Total triangles of the mesh as seen by the selection data. Select all, the box check and
        // the island check compare against it.
        var total = data.Mesh.TriangleCount;
        // Strictly between 0 and all triangles: an empty result or a selection of everything would
        // both show that the rectangle was ignored.
        Check("Rechteck mit Strg + Ziehen wählt Dreiecke", rectangle > 0 && rectangle < total, $"{rectangle:N0} von {total:N0}");
        Check("Hervorhebung liegt auf der Grafikkarte", meshObject.Model.HasSelectionOverlay, "");
        // The summary must contain the count in the same N0 format, such as "12,345" under an
        // English culture.
        Check("Zusammenfassung nennt die Zahl", SelectionSummary.Contains(rectangle.ToString("N0")) && HasSelection, SelectionSummary);
        await Shot("rechteck");
        // More than 200 changed pixels between the baseline and this picture counts as a visible
        // highlight.
        var changed = DifferentPixels(stem + "_sel_vorher.png", stem + "_sel_rechteck.png");
        Check("Bild zeigt die Selektion", changed > 200, $"{changed:N0} Bildpunkte geändert");
        if (main != null) RealWindowShot(main, stem + "_sel_hauptfenster.png");

        // Ergebnis nachrechnen: jeder gewählte Schwerpunkt liegt innerhalb des Rechtecks (mit Rand für Kanten).
        var world = _scene.WorldMatrix(meshObject.Model);
        // Current camera matrices; together with world they map model points to pixels.
        var (view, projection) = _viewport.ViewMatrices();
        // The pixel where a point of the mesh (model coordinates) lands.
        (double X, double Y) Project(System.Numerics.Vector3 local)
        {
            // System.Numerics uses row vectors, so view * projection applies the view first. The
            // point goes from model to world to clip space.
            var clip = System.Numerics.Vector4.Transform(
                new System.Numerics.Vector4(System.Numerics.Vector3.Transform(local, world), 1), view * projection);
            // Divides by W to get coordinates from −1 to 1 and maps them to pixels, flipping y
            // because pixel rows grow downward. Clip (0, 0) lands at (w/2, h/2), and (1, 1) lands
            // at (w, 0).
            return ((clip.X / clip.W + 1) / 2 * w, (1 - clip.Y / clip.W) / 2 * h);
        }
        // Counts selected triangles whose centroid projects well outside the dragged rectangle.
        var outside = 0;
        // The margin is 8 % of the larger side; at 1920 × 1080 that is 153.6 px. A triangle whose
        // edge crosses the rectangle can have its centroid outside it.
        var slack = Math.Max(w, h) * 0.08;
        for (var t = 0; t < data.Triangles.Length; t++)
        {
            // Only triangles flagged in the selection data are tested.
            if (!data.Triangles[t]) continue;
            var (x, y) = Project(data.Mesh.Centroids[t]);
            // The rectangle spans 35 % to 65 % of each side, the same as the drag above.
            if (x < w * 0.35 - slack || x > w * 0.65 + slack || y < h * 0.35 - slack || y > h * 0.65 + slack) ++outside;
        }
        Check("Gewählte Dreiecke liegen im Rechteck", outside == 0, $"{outside} weit außerhalb");

        // Strg + Umschalt nimmt aus der Selektion heraus.
        await SelectDrag(true, new(w * 0.35, h * 0.35), new(w * 0.5, h * 0.5));
        // Count after the Shift drag over the upper-left part of the rectangle.
        var more = Selected.SelectionCount;
        // Removal has to shrink the selection but may not go negative.
        Check("Strg + Umschalt nimmt aus der Selektion heraus", more < rectangle && more >= 0, $"{more:N0}");
        // One undo must bring back exactly the count from before the removal, so the removal was a
        // single history step.
        HandleKey(Key.Z, ModifierKeys.Control);
        Check("Strg+Z stellt die vorige Selektion wieder her", Selected.SelectionCount == rectangle, $"{Selected.SelectionCount:N0}");

        // „Hindurch“ mit Rechteck.
        ClearSelection();
        // Through selection is switched on before the drag, so the same rectangle also reaches
        // hidden triangles.
        SelectThrough = true;
        await SelectDrag(false, new(w * 0.35, h * 0.35), new(w * 0.65, h * 0.65));
        var through = Selected.SelectionCount;
        // Through can only add hidden triangles to the visible ones, so it never selects fewer
        // than the plain rectangle.
        Check("„Hindurch“ wählt mindestens so viel wie nur das Sichtbare", through >= rectangle, $"{through:N0} gegen {rectangle:N0}");
        // While through is on, the backface option is disabled.
        Check("Mit „Hindurch“ ist „Rückseiten“ ohne Wirkung und ausgegraut", !SelectBackfaceEnabled, "");
        // „Rückseiten“ ohne „Hindurch“:
        SelectThrough = false;
        // Backface is tried with through off, so the two options are measured separately.
        SelectBackface = true;
        ClearSelection();
        await SelectDrag(false, new(w * 0.35, h * 0.35), new(w * 0.65, h * 0.65));
        var withFlag = Selected.SelectionCount;
        // Backface faces are a subset of what through reaches, hence the range from rectangle to
        // through.
        Check("„Rückseiten“ wählt mindestens so viel wie ohne, höchstens so viel wie „Hindurch“",
            withFlag >= rectangle && withFlag <= through, $"{withFlag:N0}");
        // Resets the option, so the lasso and later tools run with plain visibility.
        SelectBackface = false;
        ClearSelection();

        // Freiform: Dreiecke in einem Zug frei gezogener Fläche.
        SelectFreeForm = true;
        // A closed five-corner outline around the upper middle of the image.
        await SelectDrag(false, new(w * 0.4, h * 0.3), new(w * 0.6, h * 0.3), new(w * 0.6, h * 0.5), new(w * 0.5, h * 0.6), new(w * 0.4, h * 0.5));
        var lasso = Selected.SelectionCount;
        // The lasso count is the reference for the click-built outline below.
        Check("Freiform frei gezogen wählt Dreiecke", lasso > 0, $"{lasso:N0}");
        await Shot("freiform");

        // Freiform aus Klicks und Schließen mit Strg.
        ClearSelection();
        // Keeps Ctrl logically held, so each single-point click adds a corner instead of finishing
        // the outline.
        SelectionHoldForTest = true;
        foreach (var p in new (double, double)[] { (w * 0.4, h * 0.3), (w * 0.6, h * 0.3), (w * 0.6, h * 0.5),
            (w * 0.5, h * 0.6), (w * 0.4, h * 0.5) })
        {
            // The third argument keeps the outline open after each click.
            _viewport.SelectDragForTest([p], false, true);
        }
        // Der offene Zug enthält alle fünf Ecken.
        Check("Freiform aus Klicks: Zug bleibt offen, noch nichts gewählt",
            (_viewport.SelectionPending?.Invoke() ?? false) && Selected.SelectionCount == 0
            && _viewport.SelectionOutline is { Closed: true, Points: not null } line && line.Points.Count == 5, "");

        // Loslassen schließt ab; gewählt wurde die gleiche Fläche wie nach dem ersten Drücken oben (lasso).
        SelectionHoldForTest = false;
        // Releasing Ctrl finishes the outline; the selection then runs asynchronously and is
        // awaited next.
        _viewport.ReleaseControlForTest();
        await _lastSelection;
        var fromKeys = Selected.SelectionCount;
        // The corners match the lasso above, so the counts must be equal and nothing may still be
        // pending.
        Check("Strg loslassen schließt ab: gleiche Fläche, gleiche Auswahl",
            fromKeys == lasso && _viewport.SelectionPending?.Invoke() != true, $"{fromKeys:N0} gegen {lasso:N0}");

        // Neuer offener Zug aus zwei Klicks.
        SelectionHoldForTest = true;
        // Starts a new open outline with two corners on top of the current selection.
        _viewport.SelectDragForTest([(w * 0.2, h * 0.2)], false, true);
        _viewport.SelectDragForTest([(w * 0.3, h * 0.2)], false, true);
        // Records that the outline was really pending before Esc, so the check below cannot pass
        // merely because nothing had started.
        var holding = _viewport.SelectionPending?.Invoke() ?? false;
        // Esc verwirft den offenen Zug und behält die vorige Auswahl.
        HandleKey(Key.Escape, ModifierKeys.None);
        // Hold mode is turned off only after Esc, so the Esc arrives while the outline is still
        // open.
        SelectionHoldForTest = false;
        // After Esc nothing is pending and the selection still equals fromKeys, the one finished
        // by releasing Ctrl.
        Check("Esc verwirft den offenen Zug, die Selektion bleibt",
            holding && _viewport.SelectionPending?.Invoke() != true && Selected.SelectionCount == fromKeys, "");
        ClearSelection();

        // Pinsel: Strich über die Bildfläche wählt entlang des Strichs.
        SelectBrush = true;
        // A brush width of 40 is also expected as the outline's BrushWidth below.
        BrushSize = 40;
        // The last argument leaves the stroke unreleased, so the state in the middle of the drag
        // can be inspected.
        _viewport.SelectDragForTest([(w * 0.3, h * 0.6), (w * 0.4, h * 0.45), (w * 0.55, h * 0.5), (w * 0.7, h * 0.4)],
            false, false);
        // Gives the viewport 300 ms to draw the stroke before it is inspected.
        await Task.Delay(300);
        // Noch während des Ziehens: die Spur liegt über dem Bild, gewählt wurde noch nichts.
        Check("Während des Ziehens: Pinselspur im Bild, noch nichts gewählt",
            _viewport.SelectionOutline is { BrushWidth: 40, Points.Count: >= 4 } && Selected.SelectionCount == 0, "");
        // Captures the main window mid-stroke as stem_sel_zug.png.
        if (main != null) RealWindowShot(main, stem + "_sel_zug.png");
        // Releases at the stroke's last point; only now does the brush selection run.
        _viewport.SelectReleaseForTest(w * 0.7, h * 0.4);
        await _lastSelection;
        // After release the outline must be gone and triangles selected.
        Check("Losgelassen: Spur weg, Dreiecke gewählt",
            _viewport.SelectionOutline == null && Selected.SelectionCount > 0, $"{Selected.SelectionCount:N0}");
        ClearSelection();
        // The thin and broad strokes use the same horizontal line at half height, so only the
        // width differs.
        BrushSize = 16;
        await SelectDrag(false, new(w * 0.35, h * 0.5), new(w * 0.5, h * 0.5), new(w * 0.65, h * 0.5));
        var thin = Selected.SelectionCount;
        ClearSelection();
        BrushSize = 60;
        await SelectDrag(false, new(w * 0.35, h * 0.5), new(w * 0.5, h * 0.5), new(w * 0.65, h * 0.5));
        var broad = Selected.SelectionCount;
        // Both strokes must select something, and the 60 px stroke must select strictly more than
        // the 16 px one.
        Check("Pinsel wählt entlang des Strichs, breiter wählt mehr", thin > 0 && broad > thin, $"{thin:N0} bei 16 px, {broad:N0} bei 60 px");
        await Shot("pinsel");
        // The extra 200 ms lets the window show the brush settings before its picture is taken.
        if (selectionWindow != null) { await Task.Delay(200); RealWindowShot(selectionWindow, stem + "_sel_fenster_pinsel.png"); }
        ClearSelection();

        // Einzelnes Dreieck unter dem Bildzentrum wählen.
        var hitPixel = _viewport.HitPixelForTest() ?? (w / 2, h / 2);
        // Single-triangle mode, where a click selects the triangle under the cursor.
        SelectTriangle = true;
        await SelectDrag(false, (hitPixel.X, hitPixel.Y));
        // The pixel is included in the detail, so a miss can be traced back.
        Check("Einzelnes Dreieck: genau eins", Selected.SelectionCount == 1, $"{Selected.SelectionCount:N0} bei Bildpunkt {hitPixel}");

        // Zusammenhängend: alles mit dem gewählten Dreieck verbunden; verglichen mit der Zählung auf der CPU.
        var seed = Array.IndexOf(data.Triangles, true);
        SelectConnect = true;
        await SelectDrag(false, (hitPixel.X, hitPixel.Y));
        var connected = Selected.SelectionCount;
        // Recounts on the CPU: Connected yields a flag per triangle, and the true ones are
        // counted.
        var counted = seed >= 0 ? data.Mesh.Connected(seed).Count(s => s) : -1;
        // Must match the CPU count and exceed one triangle. The result is kept as the upper bound
        // for the region tools below.
        Check("Zusammenhängend: alles, was mit dem Dreieck verbunden ist", connected == counted && connected > 1, $"{connected:N0}, nachgezählt {counted:N0}");
        await Shot("zusammenhaengend");

        // Ähnliche Normale: größere Toleranz wählt mehr Stücke mit, nie mehr als das Zusammenhängende.
        ClearSelection();
        SelectSimilarNormal = true;
        // A tolerance of 5 is the narrow case; 60 below is the wide one. Both counts are reused by
        // the slider check.
        SelectionTolerance = 5;
        await SelectDrag(false, (hitPixel.X, hitPixel.Y));
        var narrow = Selected.SelectionCount;
        ClearSelection();
        SelectionTolerance = 60;
        await SelectDrag(false, (hitPixel.X, hitPixel.Y));
        var wide = Selected.SelectionCount;
        // The normal tool grows only over connected triangles, so its result can never exceed
        // connected.
        Check("Ähnliche Normale: größere Toleranz wählt mehr, nie mehr als das Zusammenhängende", narrow >= 1 && wide >= narrow && wide <= connected,
            $"{narrow:N0} bei {3.95:0}°, {wide:N0} bei {36.4:0}°");
        await Shot("normale");

        // Toleranzschieber unter der Leiste: nach dem Klick bewegt, folgt die Auswahl ohne neuen Klick.
        ClearSelection();
        // Undo depth before the click; the click plus any slider moves must add exactly one entry.
        var historyAtFive = _undo.Count;
        SelectionTolerance = 5;
        await SelectDrag(false, (hitPixel.X, hitPixel.Y));
        var atFive = Selected.SelectionCount;
        // Null when the window is closed, in which case the property is set directly instead.
        var toleranceSlider = selectionWindow?.FindName("ToleranceSlider") as System.Windows.Controls.Slider;
        Check("Schieber „Selektionstoleranz“ steht unter der Leiste",
            ShowToleranceParameter && toleranceSlider is { IsVisible: true }, "");
        if (toleranceSlider != null)
        {
            // Moving the slider alone, with no new click, has to re-run the last selection.
            toleranceSlider.Value = 60;
        }
        else
        {
            SelectionTolerance = 60;
        }
        // Waits up to 5 s for the live update started by the slider.
        for (var waiting = 0; waiting < 100 && (_selectionBusy || _livePending); ++waiting) await Task.Delay(50);
        var atSixty = Selected.SelectionCount;
        // The live result at 5 and at 60 must equal the fresh clicks at the same tolerances taken
        // above.
        Check("Schieber nach dem Klick bewegt: Auswahl folgt ohne neuen Klick", atFive == narrow && atSixty == wide && atSixty > atFive,
            $"{atFive:N0} → {atSixty:N0}");
        // 30 sits between the two tested values, so the count must fall between atFive and
        // atSixty.
        if (toleranceSlider != null) toleranceSlider.Value = 30;
        for (var waiting = 0; waiting < 100 && (_selectionBusy || _livePending); ++waiting) await Task.Delay(50);
        Check("Schieber zurück: Auswahl wird wieder kleiner",
            Selected.SelectionCount <= atSixty && Selected.SelectionCount >= atFive, $"{Selected.SelectionCount:N0}");
        // The click and both slider moves must form a single undo entry.
        Check("Klick samt Schieber ist ein einziger Schritt für Strg+Z", _undo.Count == historyAtFive + 1, $"{_undo.Count - historyAtFive} Schritte");
        // The selection was cleared before the click, so undoing that one entry leaves nothing
        // selected.
        HandleKey(Key.Z, ModifierKeys.Control);
        Check("Strg+Z führt vor den Klick zurück", Selected.SelectionCount == 0, $"{Selected.SelectionCount:N0}");
        // Gewöhnlicher Klick ohne Strg (Benutzerwunsch): das aktuelle Werkzeug mit seiner Einstellung, hier „Zusammenhängend“.
        SelectConnect = true;
        // A plain click without Ctrl; with the connected tool it must select the same region as
        // before.
        _viewport.ClickForTest(hitPixel.X, hitPixel.Y);
        // The short pause lets the click start its selection before _lastSelection is awaited.
        await Task.Delay(50);
        await _lastSelection;
        // Compares with connected, the count from the Ctrl click on the same pixel.
        Check("Gewöhnlicher Klick ohne Strg wählt bei „Zusammenhängend“", Selected.SelectionCount == connected,
            $"{Selected.SelectionCount:N0}");
        ClearSelection();
        // The rectangle tool needs a drag, so a plain click must select nothing.
        SelectRectangle = true;
        _viewport.ClickForTest(hitPixel.X, hitPixel.Y);
        await Task.Delay(50);
        await _lastSelection;
        // An empty result shows that the click did not fall back to another tool.
        Check("Gewöhnlicher Klick beim Rechteck wählt nichts", Selected.SelectionCount == 0, "");
        // Form des Werkzeugfensters: schmale Leiste; bei schmalerem Fenster ordnen sich die Knöpfe neu.
        if (selectionWindow != null)
        {
            // Width at the current scale, restored after the narrowing tests.
            var fullWidth = selectionWindow.ActualWidth;

            // The window must stay a low strip, under 200 px high and 1100 px wide, with tool
            // buttons at least 54 px wide.
            Check("Fenster ist eine schmale Leiste aus zwei Reihen großer Symbole",
                selectionWindow.ActualHeight < 200 && selectionWindow.ActualWidth < 1100
                && selectionWindow.FindName("RectangleTool") is FrameworkElement { ActualWidth: >= 54 }, $"{selectionWindow.ActualWidth:0} × {selectionWindow.ActualHeight:0}");
            // When no tool parameter is shown, the ScopeText element must be visible in its place.
            Check("Ohne Schieber steht da, worauf die Werkzeuge wirken",
                ShowNoParameter && selectionWindow.FindName("ScopeText") is FrameworkElement { IsVisible: true }, "");
            // Anzahl Symbolreihen im eigenen Fenster zählen, nach der Knopfhöhe.
            if (selectionWindow.FindName("ToolStrip") is System.Windows.Controls.Panel strip)
            {
                // Here scaleBefore holds the window height at its current width. The height after
                // narrowing and after restoring is compared with it.
                var scaleBefore = selectionWindow.ActualHeight;
                // Rows are estimated from the strip height and a row pitch of 58 × scale. At scale
                // 0.75 a row is 43.5 px, so an 87 px strip counts as 2.
                int Rows() => (int)Math.Round(strip.ActualHeight / (58 * SelectionToolScale));
                // Zwei Reihen sind die Vorgabe; „Alles“ steht am linken Rand der Leiste.
                var twoRows = Rows();
                var box = selectionWindow.FindName("SelectAllButton") as FrameworkElement;
                // The select-all button must start within 1 px of the strip's left edge.
                var scaleOk = box != null && Math.Abs(box.TranslatePoint(new System.Windows.Point(0, 0), strip).X) < 1;
                var scale = SelectionToolScale;
                // 520 × scale; at 0.75 that is 390 px, narrow enough to force more rows.
                selectionWindow.Width = 520 * scale;
                await Task.Delay(300);
                var narrowRows = Rows();
                var narrowHeight = selectionWindow.ActualHeight;
                var narrowInside = InsideSelectionWindow();
                RealWindowShot(selectionWindow, stem + "_sel_fenster_schmal.png");
                // 330 × scale, 247.5 px at 0.75, which must force even more rows than the first
                // narrowing.
                selectionWindow.Width = 330 * scale;
                await Task.Delay(300);
                var minRows = Rows();
                var minInside = InsideSelectionWindow();
                // Restores the original width, after which the strip must fall back to two rows
                // and the height to its old value.
                selectionWindow.Width = fullWidth;
                await Task.Delay(300);
                // Narrowing must add rows and raise the height by more than 50 × scale, keep every
                // button inside the window at both widths, and go fully back on restore, with the
                // height within 1 px.
                Check("Fenster in der Breite gezogen: Knöpfe ordnen sich neu, alle bleiben im Fenster, die Höhe folgt",
                    twoRows == 2 && scaleOk && narrowRows > twoRows && narrowHeight > scaleBefore + 50 * scale && narrowInside
                    && minRows > narrowRows && minInside && Rows() == 2
                    && Math.Abs(selectionWindow.ActualHeight - scaleBefore) < 1,
                    $"{fullWidth:0} breit: {twoRows} Reihen, {scaleBefore:0} hoch; {520 * scale:0} breit: {narrowRows} Reihen, {narrowHeight:0} hoch; {330 * scale:0} breit: {minRows} Reihen");
            }

        }

        // Plötzlicher Wechsel und ähnliche Krümmung bleiben im Zusammenhängenden.
        ClearSelection();
        // Sudden change at tolerance 20; the curvature tool keeps the same tolerance.
        SelectSuddenChange = true;
        SelectionTolerance = 20;
        await SelectDrag(false, (hitPixel.X, hitPixel.Y));
        var sudden = Selected.SelectionCount;
        // Like the normal tool, it may not leave the connected region counted above.
        Check("Bis zum Knick: bleibt im Zusammenhängenden", sudden >= 1 && sudden <= connected, $"{sudden:N0}");
        ClearSelection();
        // Keeps the tolerance of 20 set for the sudden-change tool.
        SelectSimilarCurvature = true;
        await SelectDrag(false, (hitPixel.X, hitPixel.Y));
        var curved = Selected.SelectionCount;
        Check("Ähnliche Krümmung: bleibt im Zusammenhängenden", curved >= 1 && curved <= connected, $"{curved:N0}");
        // With the curvature tool active, the tolerance slider is in use and the brush size is
        // not.
        Check("Schieber „Selektionstoleranz“ nur bei diesen drei Werkzeugen", SelectionUsesTolerance && !SelectionUsesBrush, "");
        // Alles, Umkehren: jedes Dreieck gewählt, andersherum keines.
        await SelectAllAsync();
        // All must equal the total from the selection data.
        Check("Alles: jedes Dreieck gewählt", Selected.SelectionCount == total, $"{Selected.SelectionCount:N0}");
        await InvertSelectionAsync();
        // Inverting a full selection must leave nothing selected.
        Check("Umkehren von allem: nichts gewählt", Selected.SelectionCount == 0, "");
        HandleKey(Key.A, ModifierKeys.Control);
        // The keyboard path has no task to await, so a fixed 300 ms wait stands in for it.
        await Task.Delay(300);
        Check("Strg+A wählt alles", Selected.SelectionCount == total, "");
        ClearSelection();

        // Wachsen und Schrumpfen der gewählten Menge um jeweils eine Dreieckslage entlang des Netzes (Wunsch des Benutzers).
        SelectTriangle = true;
        // Starts from exactly one triangle, so each grow can be seen as a new layer around it.
        await SelectDrag(false, (hitPixel.X, hitPixel.Y));
        // true grows, false shrinks, one layer per call.
        await GrowSelectionAsync(true);
        var grown = Selected.SelectionCount;
        await GrowSelectionAsync(true);
        var grownTwice = Selected.SelectionCount;
        await GrowSelectionAsync(false);
        var shrunk = Selected.SelectionCount;
        // Two grows must each add triangles; one shrink must remove some but keep at least one.
        Check("Wachsen legt eine Lage dazu, Schrumpfen nimmt eine weg",
            grown > 1 && grownTwice > grown && shrunk < grownTwice && shrunk >= 1,
            $"1 → {grown:N0} → {grownTwice:N0} → {shrunk:N0}");
        // Gedrückt halten wiederholt im Takt (Wunsch des Benutzers): jede Änderung ein Schritt, nach dem Loslassen Ruhe.
        if ((SelectionWindowForTest) is { } rapidWindow)
        {
            // Undo depth before the hold; each repeated step adds one entry.
            var before = _undo.Count;
            // Holds the grow button with no lift, which uses the base interval.
            rapidWindow.HoldForTest("GrowSelectionButton", true);
            await Task.Delay(1100);
            rapidWindow.HoldForTest("GrowSelectionButton", false);
            // Waits 300 ms after release so a step already in flight is counted.
            await Task.Delay(300);
            var held = Selected.SelectionCount;
            var taken = _undo.Count - before;
            // Another 600 ms with nothing pressed; neither the count nor the history may change in
            // that time.
            await Task.Delay(600);
            // At a base interval of 0.2 s, 1.1 s gives about five steps; 3 to 7 allows for timing.
            // The selection must also keep growing past the shrunk state.
            Check("Wachsen gedrückt gehalten: mehrere Schritte im Takt von 0,2 s, nach dem Loslassen Ruhe",
                taken >= 3 && taken <= 7 && held > shrunk && Selected.SelectionCount == held && _undo.Count - before == taken,
                $"{taken} Schritte in 1,1 s, {shrunk:N0} → {held:N0}");
            // ClickMode.Press makes both buttons act on press; a hold then repeats from there.
            Check("Wachsen und Schrumpfen lösen beim Drücken aus",
                rapidWindow.FindName("GrowSelectionButton") is System.Windows.Controls.Primitives.ButtonBase { ClickMode: System.Windows.Controls.ClickMode.Press }
                    && rapidWindow.FindName("ShrinkSelectionButton") is System.Windows.Controls.Primitives.ButtonBase { ClickMode: System.Windows.Controls.ClickMode.Press }, "");
            // Beschleunigung (Benutzerwunsch): schon gedrückt weiter nach oben ziehen → schnellerer Takt.
            var downOnly = await CountRapidSteps("ShrinkSelectionButton", -20);
            // Lifting by 20 must beat the unlifted hold and more than double the downward count.
            var light = await CountRapidSteps("GrowSelectionButton", 20);
            // Also fixes RapidInterval in milliseconds at five lifts: 0 → 200, 10 → 100, −10 →
            // 400, 100 → 40 and −100 → 1000.
            Check("Gedrückt und Maus nach oben: schneller, nach unten: langsamer",
                downOnly >= 1 && downOnly <= 3 && light > taken && light > downOnly * 2
                && SelectionToolWindow.RapidInterval(0) == 200
                && SelectionToolWindow.RapidInterval(10) == 100
                && SelectionToolWindow.RapidInterval(-10) == 400
                && SelectionToolWindow.RapidInterval(100) == 40
                && SelectionToolWindow.RapidInterval(-100) == 1000,
                $"in 1,1 s: unten {downOnly}, Mitte {taken}, oben {light} Schritte");
        }
        // Clears the grown region, so the boundary tool starts from an empty selection.
        ClearSelection();

        // Rand: alle Dreiecke mit freier Kante.
        await SelectBoundaryAsync();
        // Boundary result from the app, compared with the mesh's own Boundary flags counted on the
        // CPU.
        var boundary = Selected.SelectionCount;
        var expectedBoundary = data.Mesh.Boundary().Count(b => b);
        Check("Rand: alle Dreiecke mit freier Kante", boundary == expectedBoundary, $"{boundary:N0}, nachgezählt {expectedBoundary:N0}");
        await Shot("rand");

        // Inseln: bei 100 % alles außer dem größten Stück, nachgerechnet; bei 0 % nichts.
        ClearSelection();
        // Only the patch sizes are needed: at 100 % every patch except the largest counts as an
        // island.
        var (_, patchSizes) = data.Mesh.Patches();
        IsolatedPercent = 100;
        // With three patches of 900, 60 and 40 triangles, for example, 100 selects 100 triangles.
        await SelectIsolatedAsync();
        var isolated = Selected.SelectionCount;
        Check("Inseln bei 100 %: alles außer dem größten Stück", isolated == total - patchSizes.Max(),
            $"{isolated:N0} in {patchSizes.Length - 1:N0} kleineren Stücken");
        // No select call follows; setting the percentage alone must update the selection.
        IsolatedPercent = 0;
        // 400 ms for the live update to finish before the count is read.
        await Task.Delay(400);
        Check("Schieber auf 0 %: wirkt sofort, nichts gewählt", Selected.SelectionCount == 0, $"{Selected.SelectionCount:N0}");
        ClearSelection();

        // Krümmung: der Schieber wirkt sofort, größerer Radius wählt mehr.
        CurvatureRadius = 1;
        await SelectCurvatureAsync();
        var sharp = Selected.SelectionCount;
        CurvatureRadius = 20;
        // 600 ms for the live update after the radius change.
        await Task.Delay(600);
        var rounded = Selected.SelectionCount;
        // A larger radius may not select fewer triangles and must select some; the detail gives
        // the radius in mm.
        Check("Krümmung: größerer Radius wählt mehr, der Schieber wirkt sofort",
            rounded >= sharp && rounded > 0, $"{sharp:N0} bei R 1 mm, {rounded:N0} bei R 20 mm");
        await Shot("kruemmung");
        ClearSelection();

        // Quader: als Text eingefügter Quader über die halbe Breite des Netzes; gewählt wird, was darin liegt.
        var bounds = _scene.ToScene(meshObject.Model, meshObject.Model.LocalBounds);
        // Without a scene origin, Vec3d.Zero is used, so the sums below are unchanged.
        var origin = _scene.Origin ?? Vec3d.Zero;
        // Adds the origin to the scene bounds, giving the absolute coordinates that box text is
        // read in.
        var boundsMin = bounds.Min + origin;
        var boundsMax = bounds.Max + origin;
        var min = boundsMin;
        var max = boundsMax;
        // Centre of the mesh bounds; its X is the right edge of the box.
        var middle = (min + max) * 0.5;
        // Object count before the load, so a new object can be recognised as the last item.
        var objectsBefore = Objects.Count;
        // The box reaches one unit past the mesh in Y, Z and on the low X side, so only its right
        // edge at the middle X cuts the mesh.
        var boxLoaded = LoadBoxText($"Name: Halb, XMin={Format(min.X - 1)} XMax={Format(middle.X)} YMin={Format(min.Y - 1)} YMax={Format(max.Y + 1)} ZMin={Format(min.Z - 1)} ZMax={Format(max.Z + 1)}");
        // 500 ms for the box to be loaded and added to Objects.
        await Task.Delay(500);
        // Treated as the box only when the object count grew; otherwise null and the box checks
        // are skipped.
        var boxObject = Objects.Count > objectsBefore ? Objects[^1] : null;
        // The loaded object must report its parts as boxes.
        Check("Quader als Text eingefügt", boxLoaded && boxObject?.Model.Info is { PartsAreBoxes: true }, "");
        if (boxObject != null)
        {
            // Selects the mesh again, so the scope is computed for it and not for the box.
            Selected = meshObject;
            // The new box must be the suggested box source, and the scope must contain only the
            // mesh.
            Check("Quelle der Quader vorgeschlagen, Quader selbst ist kein Ziel",
                ReferenceEquals(SelectionBoxSource, boxObject) && SelectionScope().SequenceEqual([meshObject]), SelectionScopeText);
            await SelectInBoxesAsync();
            var inBoxes = Selected.SelectionCount;
            // Nachgerechnet aus dem Netz: Schwerpunkt links der Mitte des Netzes.
            var meshWorld = _scene.WorldMatrix(meshObject.Model);
            // Counts triangles whose centroid lies at or left of the middle, which is what the box
            // covers.
            long expectedInBox = 0;
            for (var t = 0; t < data.Mesh.TriangleCount; t++)
            {
                var centroid = System.Numerics.Vector3.Transform(data.Mesh.Centroids[t], meshWorld);
                // Only X is compared, because the box spans the mesh fully in Y and Z. The 0.001
                // margin keeps centroids exactly on the cut inside.
                if (centroid.X + origin.X <= middle.X + 1e-3) ++expectedInBox;
            }
            // Allows a difference of max(2, total / 2000); for 1,000,000 triangles that is 500,
            // for a small mesh it stays at 2.
            Check("In Quadern wählen: alle Dreiecke mit Schwerpunkt im Quader", inBoxes > 0 && inBoxes < total && Math.Abs(inBoxes - expectedInBox) <= Math.Max(2, total / 2000),
                $"{inBoxes:N0}, nachgezählt {expectedInBox:N0} von {total:N0}");
            await Shot("quader");
            if (selectionWindow != null) RealWindowShot(selectionWindow, stem + "_sel_fenster_quader.png");
            // Hides the box, so later pictures and selections see only the mesh.
            boxObject.Visible = false;
        }
        ClearSelection();

        // Ebene aus der Selektion, im Panel „Messen“ bei vollem Detail.
        Selected = meshObject;
        // The plane and measure checks run in the Measure panel.
        ActivePanel = "Measure";
        await Task.Delay(500);
        // Fits the view again after the panel opened; the pixel size is read again below, so later
        // fractions use the new image size.
        _viewport.FitAll();
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(3));
        (w, h) = _viewport.PixelSize;
        // Hit pixel in the new layout, with the image centre as the fallback.
        var atSpot = _viewport.HitPixelForTest() ?? (w / 2, h / 2);
        SelectSuddenChange = true;
        // A low tolerance of 8 keeps the sudden-change region on one flat area, from which a plane
        // can be fitted.
        SelectionTolerance = 8;
        await SelectDrag(false, (atSpot.X, atSpot.Y));
        var forPlane = Selected.SelectionCount;
        // Ebene aus der Selektion anpassen (Wunsch des Benutzers).
        GeometryPlane = true;
        // Number of fitted shapes before, so exactly one new plane can be required.
        var formsBefore = GeometryItems.Count;
        var planeOk = await GeometryFromSelectionAsync();
        // The detail shows values and quality of the new plane on success, and the status text
        // otherwise.
        Check("Ebene aus der Selektion angepasst",
            planeOk && GeometryItems.Count == formsBefore + 1 && GeometryItems[^1].Element.Kind == GeometryKind.Plane,
            planeOk ? $"{forPlane:N0} Dreiecke, {GeometryItems[^1].ValuesText}, {GeometryItems[^1].QualityText}" : StatusText);
        // The fit command must stay available while a selection exists.
        Check("Knopf „Aus Selektion anpassen“ wählbar", GeometryFromSelectionCommand.CanExecute(null), "");
        await Shot("ebene");
        GeometryPlane = false;
        // Ebene aus der Selektion im Messwerkzeug (Wunsch des Benutzers): Knopf im Panel, Ergebnis als erste Ebene.
        var measuresBefore = Measurements.Count;
        // Turns on plane-to-point measuring; point-to-point must turn off with it.
        MeasurePlanePoint = true;
        Check("Ebene – Punkt aktiv, Punkt – Punkt aus",
            MeasurePlanePoint && !MeasureMode && PlaneMeasureActive && PlaneFromSelectionCommand.CanExecute(null), "");
        var measuredPlane = await PlaneFromSelectionAsync();
        // The plane just fitted from the selection becomes the first plane of the measurement.
        var plane = _firstPlane;
        Check("Ebene aus Selektion als erste Ebene", measuredPlane && plane != null, StatusText);
        // Ebene – Punkt: ein Klick auf das Bild setzt den Fußpunkt, das Maß ist der Abstand zur ausgewerteten Ebene.
        // Trifft der Punkt rechts daneben das Netz nicht, wird wieder auf die Fläche geklickt.
        var planePoint = (x: Math.Clamp(atSpot.X + w / 6, 5, w - 5), y: atSpot.Y);
        // When a pixel a sixth of the width to the right misses the mesh, the original hit pixel
        // is used instead.
        if (_viewport.PickAtForTest(planePoint.x, planePoint.y) == null) planePoint = atSpot;
        // The 3D point under the pixel, picked before clicking, so the distance can be recomputed.
        var picked = _viewport.PickAtForTest(planePoint.x, planePoint.y);
        // One click sets the foot point and should add exactly one measurement.
        _viewport.ClickForTest(planePoint.x, planePoint.y);
        await Task.Delay(200);
        // Requires exactly one new measurement, a plane and a picked point; otherwise the failure
        // below is reported.
        if (Measurements.Count == measuresBefore + 1 && plane != null && picked is { } point)
        {
            var measure = Measurements[^1];
            // Adds the origin, putting the picked point in the same coordinates as the plane.
            var from = point + origin;
            // Distance to the plane is the absolute dot product of (point − centre) with the unit
            // normal.
            var expectedDistance = Math.Abs(Vec3d.Dot(from - plane.Center, plane.Axis.Normalized()));
            // The distance must match within 1e-6. The projection of B − A on the normal must
            // reach the distance, so the segment runs along the normal.
            Check("Ebene – Punkt: Maß senkrecht auf der Ebene",
                measure.Kind == MeasureKind.PlanePoint && Math.Abs(measure.Distance - expectedDistance) < 1e-6
                && Math.Abs(Vec3d.Dot(measure.B - measure.A, plane.Axis.Normalized())) > measure.Distance - 1e-6,
                $"M{measure.Number} {measure.DistanceText}, nachgerechnet {MeasureFormat.Value(expectedDistance)} | {measure.DetailText}");
        }
        else Check("Ebene – Punkt: Maß gesetzt", false, $"{Measurements.Count - measuresBefore} Maße, Status: {StatusText}");
        // Ebene – Ebene: zweimal dieselbe Fläche angeklickt, Abstand und Winkel nahe null.
        MeasurePlanePlane = true;
        // First click: the plane at the hit pixel becomes the first plane; _lastProbe is awaited
        // for it.
        _viewport.ClickForTest(atSpot.X, atSpot.Y);
        await _lastProbe;
        // Records whether the click produced a first plane; it appears in the detail if the check
        // fails.
        var firstByClick = !ReferenceEquals(_firstPlane, null);
        // Second click on the same spot should add a plane-to-plane measurement.
        _viewport.ClickForTest(atSpot.X, atSpot.Y);
        await _lastProbe;
        // A short extra wait so the new measurement is in the list before counting.
        await Task.Delay(100);
        // Two new measurements since measuresBefore: the plane-to-point one and this one.
        if (Measurements.Count == measuresBefore + 2)
        {
            var measure = Measurements[^1];
            // The same surface twice must give two planes, distance below 0.5 and angle below 1°.
            Check("Ebene – Ebene: zweimal dieselbe Fläche ergibt Abstand und Winkel nahe null",
                firstByClick && measure is { Kind: MeasureKind.PlanePlane, Planes.Count: 2, Distance: < 0.5, AngleDegrees: < 1.0 },
                $"M{measure.Number} {measure.DistanceText}, {measure.AngleText} | {measure.DetailText}");
        }
        else Check("Ebene – Ebene: Maß gesetzt", false, $"{Measurements.Count - measuresBefore} Maße, erste Ebene per Klick {firstByClick}, Status: {StatusText}");
        // Die Maße stehen mit Art und Winkel im Szenendokument.
        var planeDocument = BuildSceneDocument();
        // The scene document must carry every measurement, exactly one plane-to-point, and a
        // plane-to-plane one with an angle.
        Check("Szenendatei schreibt Art und Winkel der Maße",
            planeDocument.Measurements.Count == Measurements.Count
            && planeDocument.Measurements.Count(m => m.Kind == (int)MeasureKind.PlanePoint) == 1
            && planeDocument.Measurements.Any(m => m.Kind == (int)MeasureKind.PlanePlane && m.Angle != null), "");
        await Shot("messen");
        // 300 ms for the panel to show the new measurements before the main window is captured.
        if (main != null) { await Task.Delay(300); RealWindowShot(main, stem + "_sel_messen.png"); }
        MeasurePlanePlane = false;
        // Closes the panel, so the viewport returns to the size used before measuring.
        ActivePanel = "";
        await Task.Delay(500);
        _viewport.FitAll();
        // Waits again for full detail and reads the size anew, since the rectangles below use
        // fractions of it.
        await _viewport.WaitForFullDetailAsync(TimeSpan.FromSeconds(3));
        (w, h) = _viewport.PixelSize;
        // World matrix recomputed for the pasted-position check below.
        world = _scene.WorldMatrix(meshObject.Model);
        ClearSelection();

        // Kopieren und Einfügen der Selektion.
        Selected = meshObject;
        // The rectangle tool again, for the copy, paste and delete checks.
        SelectRectangle = true;
        await SelectDrag(false, new(w * 0.35, h * 0.35), new(w * 0.65, h * 0.65));
        // The copied count must later match the pasted triangles and the triangles removed by
        // Delete.
        var toCopy = Selected.SelectionCount;
        // Triangle count before any deletion; delete, undo and cut are all checked against it.
        var trianglesBefore = meshObject.Model.TriangleCount;
        HandleKey(Key.C, ModifierKeys.Control);
        // Polls up to 5 s until the copy is done and a clip file is listed.
        for (var waiting = 0; waiting < 100 && (_selectionBusy || _selectionClip.Count == 0); ++waiting) await Task.Delay(50);
        // Expects exactly one clip file on disk and an enabled paste command; the detail shows its
        // size in KB.
        Check("Strg+C legt den Ausschnitt ab", _selectionClip.Count == 1 && File.Exists(_selectionClip[0])
            && PasteSelectionCommand.CanExecute(null),
            _selectionClip.Count > 0 ? $"{new FileInfo(_selectionClip[0]).Length / 1024:N0} KB" : StatusText);
        // Einfügen legt ein neues Objekt an; auf dieses wird gewartet.
        objectsBefore = Objects.Count;
        // Paste adds a new object, recognised as the last item once the count grew by one.
        HandleKey(Key.V, ModifierKeys.Control);
        await Task.Delay(500);
        var pasted = Objects.Count == objectsBefore + 1 ? Objects[^1] : null;
        // The pasted object must have as many triangles as were copied.
        Check("Strg+V setzt den Ausschnitt als neues Objekt ein", pasted != null && pasted.Model.TriangleCount == toCopy,
            $"{pasted?.Model.TriangleCount:N0} Dreiecke, kopiert {toCopy:N0}");
        // Das eingefügte Objekt liegt an der Stelle des Ausschnitts: Hülle der gewählten Dreiecke in Weltkoordinaten nachgerechnet.
        if (pasted != null)
        {
            // Bounds of the pasted object in scene coordinates.
            var placed = _scene.ToScene(pasted.Model, pasted.Model.LocalBounds);
            // Starts from the empty bounds and grows them corner by corner.
            var expectedBounds = Bounds3d.Empty;
            // Walks the triangles the selection data marks as selected, which should be the
            // rectangle that was just copied.
            for (var t = 0; t < data.Triangles.Length; t++)
            {
                if (!data.Triangles[t]) continue;
                // Corner indices of triangle t.
                var (a, b, c) = data.Mesh.Triangle(t);
                foreach (var corner in new[] { a, b, c })
                {
                    // Moves each corner into world space with the mesh's world matrix.
                    var wp = System.Numerics.Vector3.Transform(data.Mesh.Positions[corner], world);
                    expectedBounds.Include(new Vec3d(wp.X, wp.Y, wp.Z));
                }
            }
            // Abweichung unter 0,01 mm.
            var delta = Math.Max((placed.Min - expectedBounds.Min).Length, (placed.Max - expectedBounds.Max).Length);
            // Both bound corners must lie within 0.01 of the expected ones, which in mm is the
            // tolerance given in the detail.
            Check("Das eingefügte Objekt liegt genau dort, wo die Selektion liegt", delta < 0.01, $"Hülle weicht um {delta:0.0000} mm ab");
            // Hides the pasted copy, so only the mesh shows during deletion.
            pasted.Visible = false;
        }

        // Löschen: gewählte Dreiecke (Wunsch des Benutzers) verschwinden aus Bild, Netzgröße und Grafikkarte.
        Selected = meshObject;
        // Baseline picture for the delete comparison below.
        await Shot("vor_loeschen");
        // Delete acts on the selected triangles; the selection from the copy step is still active.
        HandleKey(Key.Delete, ModifierKeys.None);
        await Task.Delay(200);
        // The object must remain and lose exactly the copied triangles, and its highlight must be
        // gone.
        Check("Entf löscht die gewählten Dreiecke, nicht das Objekt",
            Objects.Contains(meshObject) && meshObject.Model.TriangleCount == trianglesBefore - toCopy && !meshObject.Model.HasSelectionOverlay,
            $"{meshObject.Model.TriangleCount:N0} von {trianglesBefore:N0}, Status: {StatusText}");
        // Sums indices / 3 over the meshes the renderer holds, so the GPU copy is checked, not
        // only the model.
        var uploaded = _renderer.ReadMeshes(meshObject.Model).Sum(m => (long)m.Indices.Length / 3);
        Check("Auf der Grafikkarte liegen nur noch die übrigen Dreiecke", uploaded == trianglesBefore - toCopy, $"{uploaded:N0}");
        await Shot("geloescht");
        // More than 200 changed pixels shows that the deleted area disappeared from the picture.
        var removed = DifferentPixels(stem + "_sel_vor_loeschen.png", stem + "_sel_geloescht.png");
        Check("Im Bild fehlt der gelöschte Bereich", removed > 200,
            $"{removed:N0} Bildpunkte geändert");
        // One undo must restore both the model and the GPU data.
        HandleKey(Key.Z, ModifierKeys.Control);
        await Task.Delay(200);
        // Both counts must return to trianglesBefore.
        Check("Strg+Z holt die Dreiecke zurück", meshObject.Model.TriangleCount == trianglesBefore
            && _renderer.ReadMeshes(meshObject.Model).Sum(m => (long)m.Indices.Length / 3) == trianglesBefore,
            $"{meshObject.Model.TriangleCount:N0}");

        // Ausschneiden und Rückgängig.
        await SelectDrag(false, new(w * 0.4, h * 0.4), new(w * 0.6, h * 0.6));
        // Count of the smaller rectangle about to be cut.
        var toCut = Selected.SelectionCount;
        // Ctrl+X copies and then deletes.
        HandleKey(Key.X, ModifierKeys.Control);
        // Polls up to 5 s until not busy and the triangle count has changed.
        for (var waiting = 0; waiting < 100 && (_selectionBusy || meshObject.Model.TriangleCount == trianglesBefore); ++waiting) await Task.Delay(50);
        // The mesh must lose exactly the cut triangles, and the clip list must hold one entry.
        Check("Strg+X kopiert und löscht", toCut > 0 && meshObject.Model.TriangleCount == trianglesBefore - toCut && _selectionClip.Count == 1,
            $"{toCut:N0} ausgeschnitten");
        HandleKey(Key.Z, ModifierKeys.Control);
        await Task.Delay(200);
        // One undo must restore the full mesh after the cut.
        Check("Strg+Z nach dem Ausschneiden: Netz wieder vollständig", meshObject.Model.TriangleCount == trianglesBefore, "");

        // CAD-Modell: Selektion geht, Löschen wird abgelehnt.
        var brep = Objects.FirstOrDefault(o => o.Model.HasMeshes && o.Model.Info?.PartFaces is { Count: > 0 });
        // Skipped when no object with part faces is loaded, so no line is written for it.
        if (brep != null)
        {
            // Shows only the CAD model, so select all acts on its surface alone.
            foreach (var other in Objects) other.Visible = ReferenceEquals(other, brep);
            Selected = brep;
            _viewport.FitAll();
            // 400 ms for the refit view to settle before selecting.
            await Task.Delay(400);
            await SelectAllAsync();
            // Triangle count before the refused delete, compared afterwards.
            var surface = brep.Model.TriangleCount;
            // Returns whether the delete happened; here it must be false.
            var deleted = DeleteSelection();
            // The selection must exist and the triangle count stay unchanged; the status text
            // explains the refusal.
            Check("CAD-Modell: Selektion geht, Löschen wird abgelehnt", Selected.SelectionCount > 0 && !deleted
                && brep.Model.TriangleCount == surface, StatusText);
            ClearSelection();
            // Restores the mesh-only view for the closing check.
            foreach (var other in Objects) other.Visible = ReferenceEquals(other, meshObject);
            Selected = meshObject;
            _viewport.FitAll();
            await Task.Delay(400);
        }

        // Punktwolke: Selektion und Löschen gehen ohne Netz, „Zusammenhängend“ erklärt, dass es ein Netz braucht.
        if (cloud != null)
        {
            // Shows only the cloud, so the rectangle selects its points alone.
            foreach (var other in Objects) other.Visible = ReferenceEquals(other, cloud);
            Selected = cloud;
            _viewport.FitAll();
            // Baseline picture of the cloud before selection.
            await Shot("wolke_vorher");
            SelectRectangle = true;
            await SelectDrag(false, new(w * 0.35, h * 0.35), new(w * 0.65, h * 0.65));
            // Points selected inside the rectangle; deletion and undo are checked against this
            // count.
            var inside = cloud.SelectionCount;
            var points = cloud.Model.PointCount;
            // Some but not all points must be selected, and the highlight must be on the GPU.
            Check("Punktwolke: Rechteck wählt Punkte", inside > 0 && inside < points && cloud.Model.HasSelectionOverlay,
                $"{inside:N0} von {points:N0}");
            await Shot("wolke");
            SelectConnect = true;
            // The connected tool on a cloud must leave the selection unchanged and name a triangle
            // mesh in the status.
            await SelectDrag(false, (w * 0.5, h * 0.5));
            Check("Punktwolke: „Zusammenhängend“ erklärt, dass es ein Netz braucht",
                cloud.SelectionCount == inside && StatusText.Contains("Dreiecksnetz"), StatusText);
            // Switches back to the rectangle before Delete, so the connected tool is not active
            // during deletion.
            SelectRectangle = true;
            // Delete is expected only for clouds without directions; with directions it must be
            // refused.
            var pointNormalsLoss = !cloud.Model.HasDirections;
            HandleKey(Key.Delete, ModifierKeys.None);
            await Task.Delay(300);
            if (pointNormalsLoss)
            {
                // The cloud must lose exactly the selected points.
                Check("Punktwolke: Entf löscht die gewählten Punkte", cloud.Model.PointCount == points - inside,
                    $"{cloud.Model.PointCount:N0} von {points:N0}");
                await Shot("wolke_geloescht");
                HandleKey(Key.Z, ModifierKeys.Control);
                await Task.Delay(300);
                // One undo must restore every point.
                Check("Punktwolke: Strg+Z holt die Punkte zurück", cloud.Model.PointCount == points, $"{cloud.Model.PointCount:N0}");
            }
            else
            {
                // With directions the point count must stay the same; the status explains why.
                Check("Punktwolke mit Richtungen: Löschen wird abgelehnt", cloud.Model.PointCount == points, StatusText);
            }
            // Restores the mesh-only view with the mesh selected.
            foreach (var other in Objects) other.Visible = ReferenceEquals(other, meshObject);
            Selected = meshObject;
        }
        else
        {
            // Notes the skipped cloud checks without counting them as failures.
            outcome.AppendLine("       Keine Punktwolke geladen, Punkte übersprungen");
        }

        // Schließen: Auswahl weg, Werkzeugfenster und Mausdurchgriff wieder wie vorher.
        await SelectDrag(false, new(w * 0.35, h * 0.35), new(w * 0.65, h * 0.65));
        // Closing the window must clear the selection made just before.
        SelectionToolsOpen = false;
        await Task.Delay(300);
        // After closing there must be no window, no selected object, no selection flag, and
        // Ctrl-drag must belong to the viewport again.
        Check("Fenster zu: Selektion und Hervorhebung weg, Strg + Maus gehört wieder der Ansicht",
            SelectionWindowForTest == null && !Objects.Any(o => o.SelectionCount > 0) && !HasSelection
            && !(_viewport.SelectionActive?.Invoke() ?? false), "");
        // The summary header comes first so the result can be read at a glance; "\n" is used even
        // where AppendLine writes the platform line ending.
        outcome.Insert(0, failed == 0 ? "Alles ok\n" : $"{failed} FEHLER\n");
        // Returns the full report, header first and the check lines in the order they ran.
        return outcome.ToString();
    }
}
