/*
 * Support routines for in-window self-tests of the camera, the SpaceMouse path, drag toggles and
 * the part list. A test takes a snapshot with CaptureCamera and later hands it to RestoreCamera,
 * which redraws the viewport. SpinWithSpaceMouseAsync feeds fixed fake input for a set time and
 * returns the angle the view direction turned. Check appends one German pass/fail line per
 * assertion and raises a shared failure count. The word helpers find name fragments that narrow
 * the part rows without matching all of them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.App.ViewModels;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.App.Views;

public partial class MainWindow
{
    private static (Vec3d Eye, Vec3d Forward, Vec3d Up, double FocusDistance, double OrthoHalfHeight) CaptureCamera(Camera cam)
    {
        return (cam.Eye, cam.Forward, cam.Up, cam.FocusDistance, cam.OrthoHalfHeight);
    }

    private void RestoreCamera(Camera cam, (Vec3d Eye, Vec3d Forward, Vec3d Up, double FocusDistance, double OrthoHalfHeight) state)
    {
        cam.SetBasis(state.Forward, state.Up);
        cam.Eye = state.Eye;
        cam.FocusDistance = state.FocusDistance;
        cam.OrthoHalfHeight = state.OrthoHalfHeight;
        // Redraws the viewport so the restored camera state shows at once.
        _viewport.Invalidate();
    }

    private static async Task<(double Degrees, double Seconds, int Steps)> SpinWithSpaceMouseAsync(Camera cam, SpaceMouseService sm, List<double> frames, double seconds)
    {
        sm.StepsForTest.Clear();
        frames.Clear();
        var before = cam.Forward;
        var clock = Stopwatch.StartNew();
        // Keeps a constant input, nonzero only in its fifth and seventh values, active while the
        // loop just polls the clock every 10 ms.
        sm.FakeInput = () => (0d, 0d, 0d, 0d, 1d, 0d, 500d);
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            await Task.Delay(10);
        }

        sm.FakeInput = () => (0d, 0d, 0d, 0d, 0d, 0d, 0d);
        var elapsed = clock.Elapsed.TotalSeconds;
        // Elapsed is read before this pause, so the returned seconds cover only the input phase.
        await Task.Delay(100);
        // Clamping keeps Acos out of NaN when rounding pushes the dot past ±1. A dot of 0 gives 90
        // degrees. Only the final direction is compared, so turns past 180 degrees read as smaller
        // angles.
        var degrees = Math.Acos(Math.Clamp(Vec3d.Dot(before, cam.Forward), -1d, 1d)) * 180d / Math.PI;
        return (degrees, elapsed, sm.StepsForTest.Count);
    }

    private static string DescribeFrames(List<double> frames, CultureInfo ci)
    {
        if (frames.Count != 0)
        {
            return string.Create(ci, $"{frames.Count} Bilder, Mittel {frames.Average():0.0} ms, längstes {frames.Max():0.0} ms");
        }

        return "keine Bilder";
    }

    private static void CollectDragToggles(DependencyObject parent, List<CheckBox> boxes)
    {
        // Depth-first walk that also searches inside matched checkboxes.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is CheckBox box && DragToggle.GetEnabled(box))
            {
                boxes.Add(box);
            }

            CollectDragToggles(child, boxes);
        }
    }

    private double TopOf(CheckBox box)
    {
        // Returns the box's top-left Y in window coordinates.
        return box.TranslatePoint(default(Point), this).Y;
    }

    /// <summary>
    /// The count is passed by ref so several Check calls add to one total.
    /// </summary>
    private static void Check(StringBuilder text, ref int failures, string what, bool ok, string detail = "")
    {
        if (!ok)
        {
            failures++;
        }

        text.AppendLine($"{(ok ? "OK  " : "FEHLER")} {what}{(detail.Length > 0 ? ": " + detail : "")}");
    }

    private async Task SetPartSearchAsync(string value)
    {
        PartSearchBox.Text = value;
        // Returns only after a fixed 250 ms wait following the text change.
        await Task.Delay(250);
    }

    private List<PartAnalysisRow> VisiblePartRows()
    {
        return PartListGrid.Items.OfType<PartAnalysisRow>().ToList();
    }

    private static (string Word, int Count) CountRowsWith(SceneObjectViewModel owner, string word)
    {
        return (word, owner.AnalysisRows.Count(r => r.Name.Contains(word, StringComparison.CurrentCultureIgnoreCase)));
    }

    private static bool IsSelectiveWord((string Word, int Count) candidate, int all)
    {
        // With 10 rows, a count of 3 qualifies, while 1 or 10 does not.
        return candidate.Count >= 2 && candidate.Count < all;
    }

    private static bool NameContains(PartAnalysisRow row, string word)
    {
        return row.Name.Contains(word, StringComparison.CurrentCultureIgnoreCase);
    }

    private static bool NameContainsBoth(PartAnalysisRow row, string word, string second)
    {
        return row.Name.Contains(word, StringComparison.CurrentCultureIgnoreCase) && row.Name.Contains(second, StringComparison.CurrentCultureIgnoreCase);
    }

    private static string PlaceholderPath(string file, int i)
    {
        // A null directory becomes "", which leaves a bare file name. With i = 3 the name is
        // "Platzhalter 03.stl".
        return Path.Combine(Path.GetDirectoryName(file) ?? "", $"Platzhalter {i:00}.stl");
    }
}
