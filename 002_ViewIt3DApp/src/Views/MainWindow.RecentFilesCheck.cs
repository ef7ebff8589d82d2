/*
 * Drives the recent-files feature of the main window through a scripted run and returns a
 * plain-text log of what it observed. RunRecentFilesCheckAsync feeds lists to the view model
 * through SetRecentForTest and waits briefly so bindings and layout catch up. It then reads back
 * the start screen, the Zuletzt menu and the view model, presses buttons through automation peers
 * with ClickButton, and saves window screenshots named from the given stem. FindRecentEntry only
 * finds visible buttons inside EmptyState, so each lookup depends on the delay before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls.Primitives;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.ViewModels;
using Wpf.Ui.Controls;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;

namespace ViewIt3D.App.Views;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Reads and presses WPF controls directly, so it has to run on the window's UI thread; the
    /// returned string has one German-labelled log line per check.
    /// </summary>
    internal async Task<string> RunRecentFilesCheckAsync(string file, string stem)
    {
        const string unreachable = "Q:\\nicht verbunden\\datei.stl";

        var log = new StringBuilder();
        // A sibling of file whose name is expected not to exist, used to see how a missing file's
        // entry reacts to a click; if file has no directory part, the name is combined with an
        // empty string and stays relative.
        var missing = Path.Combine(Path.GetDirectoryName(file) ?? "", "gibt es nicht.stl");

        _viewModel.SetRecentForTest(new[] { file, missing });
        // Gives binding and layout time to run; FindRecentEntry needs IsVisible, which is only
        // true once the buttons are rendered.
        await Task.Delay(400);
        MainViewModel.RealWindowShot(this, stem + "_start.png");
        log.AppendLine($"Einträge: vorhanden {FindRecentEntry(file) is not null}, fehlend {FindRecentEntry(missing) is not null}, Startbild sichtbar {EmptyState.Visibility == Visibility.Visible}");

        ClickButton(FindRecentEntry(missing));
        await Task.Delay(200);
        log.AppendLine($"Fehlender Eintrag angeklickt: geladen {_viewModel.Objects.Count}, noch in der Liste {_viewModel.RecentFiles.Contains(missing)}, noch im Bild {FindRecentEntry(missing) is not null}, Status: {_viewModel.StatusText}");

        // Read before pruning, so the log can show whether Q: was really absent on this machine
        // when the unreachable entry stays listed.
        var driveMissing = !Directory.Exists("Q:\\");
        _viewModel.SetRecentForTest(new[] { file, missing, unreachable });
        await Task.Delay(300);
        log.AppendLine($"Vor dem Aufräumen im Bild: fehlend {FindRecentEntry(missing) is not null}, Laufwerk weg {FindRecentEntry(unreachable) is not null}");

        await _viewModel.PruneRecentAsync();
        await Task.Delay(300);
        log.AppendLine($"Nach dem Aufräumen im Bild: vorhanden {FindRecentEntry(file) is not null}, fehlend {FindRecentEntry(missing) is not null}, Laufwerk Q: nicht da {driveMissing} und Eintrag bleibt {FindRecentEntry(unreachable) is not null}");
        MainViewModel.RealWindowShot(this, stem + "_aufgeraeumt.png");

        ClickButton(FindRecentEntry(unreachable));
        await Task.Delay(200);
        log.AppendLine($"Klick auf den Eintrag ohne Laufwerk: bleibt {_viewModel.RecentFiles.Contains(unreachable)}, Status: {_viewModel.StatusText}");

        // Waits longer than the system double-click interval, so the clicks below start clear of
        // the previous one.
        await Task.Delay((int)NativeMethods.GetDoubleClickTime() + 50);

        var many = Enumerable.Range(1, 25).Select(i => PlaceholderPath(file, i)).ToArray();
        // Twenty paths (19 placeholders plus file) go in, so the log can compare the menu's item
        // count with RecentFiles and with RecentFilesStart.
        _viewModel.SetRecentForTest([.. many.Take(19), file]);
        await Task.Delay(300);
        ClickButton(RecentButton);
        await Task.Delay(300);

        // Without a menu this is an empty list, which gives a count of 0 and makes SequenceEqual
        // false unless RecentFiles is empty too.
        var items = RecentMenuForTest?.Items.OfType<MenuItem>().ToList() ?? new List<MenuItem>();
        log.AppendLine($"Menü „Zuletzt“: offen {RecentMenuForTest?.IsOpen ?? false}, Einträge {items.Count} von {_viewModel.RecentFiles.Count}, jeder mit seiner Datei {items.Select(i => i.CommandParameter as string).SequenceEqual(_viewModel.RecentFiles)}, auf dem Startbildschirm {_viewModel.RecentFilesStart.Count}, Knopf wählbar {RecentButton.IsEnabled}");
        if (RecentMenuForTest is { } menu)
            menu.IsOpen = false;

        // Builds drive root, thirty folders "Ordner Nummer 01" to "30", then the file name, for a
        // path too long to show whole.
        var parts = new List<string> { "Q:\\" };
        parts.AddRange(Enumerable.Range(1, 30).Select(i => $"Ordner Nummer {i:00}"));
        parts.Add("Bauteil am Ende.stl");
        var longPath = Path.Combine(parts.ToArray());

        _viewModel.SetRecentForTest(new[] { longPath, file });
        await Task.Delay(300);
        var startText = Label(EmptyState, longPath);
        ClickButton(RecentButton);
        await Task.Delay(300);

        // Each menu item's header is a Panel; the first PathText inside the first item carries the
        // displayed text.
        var menuText = RecentMenuForTest?.Items.OfType<MenuItem>()
            .Select(i => ((Panel)i.Header).Children.OfType<PathText>().First())
            .FirstOrDefault();
        // The start screen must cut from the front with "…\", keep the file name and end up
        // shorter; the menu text is expected to end at the last folder instead.
        var startShortened = startText is not null && startText.Shown.StartsWith("…\\") && startText.Shown.EndsWith("\\Bauteil am Ende.stl") && startText.Shown.Length < longPath.Length;
        var menuShortened = menuText is not null && menuText.Shown.StartsWith("…\\") && menuText.Shown.EndsWith("\\Ordner Nummer 30");
        log.AppendLine($"Langer Pfad vorn gekürzt: Startbildschirm {startShortened} „{startText?.Shown}“, Menü {menuShortened} „{menuText?.Shown}“");
        MainViewModel.RealWindowShot(this, stem + "_langer_pfad.png");
        if (RecentMenuForTest is { } openMenu)
            openMenu.IsOpen = false;

        _viewModel.SetRecentForTest(Array.Empty<string>());
        await Task.Delay(200);
        log.AppendLine($"Leere Liste: Knopf „Zuletzt“ gesperrt {!RecentButton.IsEnabled}");

        _viewModel.SetRecentForTest(new[] { file, unreachable });
        await Task.Delay(300);
        var entry = FindRecentEntry(file);
        // Two presses with no wait between them, to see whether a quick repeat loads the file more
        // than once.
        ClickButton(entry);
        ClickButton(entry);

        var watch = Stopwatch.StartNew();
        // Up to 8 s for the first object; the same stopwatch then allows up to 60 s in total for
        // loading to finish.
        while (_viewModel.Objects.Count == 0 && watch.Elapsed.TotalSeconds < 8)
            await Task.Delay(50);
        log.AppendLine($"Zeit bis zum ersten Objekt: {watch.Elapsed.TotalSeconds:0.00} s");

        while (_viewModel.IsLoading && watch.Elapsed.TotalSeconds < 60)
            await Task.Delay(50);
        log.AppendLine($"Zwei Klicks kurz hintereinander: geladen {_viewModel.Objects.Count}, Startbild sichtbar {EmptyState.Visibility == Visibility.Visible}, Status: {_viewModel.StatusText}");
        await Task.Delay(300);
        MainViewModel.RealWindowShot(this, stem + "_geoeffnet.png");

        _viewModel.SetRecentForTest(new[] { file, unreachable });
        await Task.Delay(200);
        var entryShownBefore = FindRecentEntry(file) is not null;
        // Flips the settings switch through its automation toggle pattern, the same way
        // ClickButton presses buttons.
        IToggleProvider toggle = new ToggleButtonAutomationPeer(ShowRecentSwitch);
        var wasOn = ShowRecentSwitch.IsChecked.GetValueOrDefault();
        toggle.Toggle();
        await Task.Delay(200);
        log.AppendLine($"Schalter in den Einstellungen: vorher an {wasOn}, danach aus {ShowRecentSwitch.IsChecked == false}, Einstellung {_viewModel.ShowRecentFiles}");
        // RecentFilesRaw is logged next to the shown lists to check that hiding clears the display
        // but keeps the stored entries.
        log.AppendLine($"Schalter aus: Eintrag vorher im Bild {entryShownBefore}, danach {FindRecentEntry(file) is not null}, Knopf „Zuletzt“ gesperrt {!RecentButton.IsEnabled}, Startliste {_viewModel.RecentFilesStart.Count}, Menü-Liste {_viewModel.RecentFiles.Count}, Einträge bleiben erhalten (Rohliste) {_viewModel.RecentFilesRaw.Count}");
        MainViewModel.RealWindowShot(this, stem + "_ausgeblendet.png");

        toggle.Toggle();
        await Task.Delay(200);
        log.AppendLine($"Schalter wieder an: Eintrag im Bild {FindRecentEntry(file) is not null}, Knopf wählbar {RecentButton.IsEnabled}, Startliste {_viewModel.RecentFilesStart.Count}");

        return log.ToString();
    }

    /// <summary>The start screen's button for a recent file, or null when it shows none.</summary>
    private ButtonBase? FindRecentEntry(string file) =>
        All<ButtonBase>(EmptyState).FirstOrDefault(b => b.IsVisible && b.CommandParameter as string == file);

    /// <summary>Presses a button through its automation peer, as a screen reader does; no button, no press.</summary>
    private static void ClickButton(ButtonBase? button)
    {
        // A null button, or one whose peer offers no Invoke pattern, is silently skipped.
        if (button != null && UIElementAutomationPeer.CreatePeerForElement(button)?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoker)
            invoker.Invoke();
    }
}
