using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.App.ViewModels;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.Views;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private sealed partial class bm
    {
        internal async Task CheckRowMenuAsync(string kind, object row, IReadOnlyList<SceneObjectViewModel> members, SceneObjectViewModel extra)
        {
            // Taken before the reset below; RestUnchanged checks these non-members against their
            // starting colour, opacity and collapsed state.
            List<SceneObjectViewModel> rest = all.Except(members).ToList();
            // Every run starts opaque and collapsed, so the toggle checks below have a known
            // direction.
            foreach (SceneObjectViewModel s in all)
            {
                s.Transparent = false;
                s.IsExpanded = false;
            }
            // Starting colours are indexed like all, which lets RestUnchanged and the final
            // restore look them up with all.IndexOf.
            List<PaletteColor> start = all.Select(s => s.Color).ToList();

            bool RestUnchanged() =>
                rest.All(s => s.Color == start[all.IndexOf(s)] && !s.Transparent && !s.IsExpanded);

            await bch(new object[] { row });
            ContextMenu menu = await bcj(row);
            MenuItem colorItem = zy(menu, L.T("Farbe"));
            bcc(kind + ": Menü der Zeile hat „Farbe“, „Transparent“ und „Details“",
                colorItem != null && zy(menu, L.T("Transparent")) != null && zy(menu, L.T("Details")) != null,
                string.Join(", ", menu.Items.OfType<MenuItem>().Select(i => i.Header as string ?? "?")));
            // Without a colour entry the remaining steps cannot run, so the menu is closed and the
            // check ends here.
            if (colorItem == null)
            {
                menu.IsOpen = false;
                await Task.Delay(100);
                return;
            }

            // A colour no object started with makes the change visible; First throws if every
            // palette colour is already in use.
            PaletteColor color = ObjectPalette.Colors.First(c => !start.Contains(c));
            menu.IsOpen = false;
            await Task.Delay(100);
            bool picked = await bcq(row, color);
            bcc($"{kind}: Farbe im Untermenü gewählt: alle {members.Count} Objekte darunter in der Farbe, die anderen nicht",
                picked && members.All(s => s.Color == color) && RestUnchanged(),
                string.Join(", ", members.Select(s => s.Color.Key)));
            if (kind == "Datei")
            {
                bcb.RealWindowShot(stem + "_mehrfach_datei.png");
            }

            // Only objects that can be transparent are expected to change, and at least one of
            // them is required.
            List<SceneObjectViewModel> withFaces = members.Where(s => s.CanBeTransparent).ToList();
            await bcr(row, L.T("Transparent"));
            bcc(kind + ": „Transparent“: alle Objekte mit Flächen darunter durchsichtig, die anderen nicht",
                withFaces.Count > 0 && withFaces.All(s => s.Transparent) && RestUnchanged(),
                "durchsichtig: " + bcf(all.Where(s => s.Transparent)));

            ContextMenu secondMenu = await bcj(row);
            MenuItem transparentItem = zy(secondMenu, L.T("Transparent"));
            bcc(kind + ": Eintrag „Transparent“ zeigt den Haken", transparentItem != null && transparentItem.IsChecked, "");
            secondMenu.IsOpen = false;

            // The second toggle must undo the first, leaving the members opaque for the later
            // steps.
            await bcr(row, L.T("Transparent"));
            bcc(kind + ": „Transparent“ noch einmal: alle wieder deckend", members.All(s => !s.Transparent), "");

            await bcr(row, L.T("Details"));
            bcc(kind + ": „Details“ klappt die Zeile und alle Objekte darunter auf",
                row is ISceneContainer container && container.IsExpanded && members.All(s => s.IsExpanded) && RestUnchanged(),
                "");

            await bcr(row, L.T("Details"));
            bcc(kind + ": „Details“ noch einmal: Objekte wieder zu", members.All(s => !s.IsExpanded), "");

            if (extra != null)
            {
                await bch(new object[] { row, extra });
                // Must differ from the first pick and from all starting colours, so members and
                // extra visibly change again.
                PaletteColor second = ObjectPalette.Colors.First(c => c != color && !start.Contains(c));
                bool pickedSecond = await bcq(row, second);
                bcc(kind + " und ein weiteres Objekt gewählt, Farbe an der Zeile: alle gewählten",
                    pickedSecond
                        && members.Append(extra).All(s => s.Color == second)
                        && all.Except(members).Where(s => s != extra).All(s => s.Color == start[all.IndexOf(s)]),
                    "gewählt " + bcd());

                await bcr(row, L.T("Transparent"));
                bcc(kind + " und ein weiteres Objekt gewählt, „Transparent“ an der Zeile: alle gewählten",
                    withFaces.All(s => s.Transparent)
                        && extra.Transparent
                        && all.Except(members).Where(s => s != extra).All(s => !s.Transparent),
                    "durchsichtig: " + bcf(all.Where(s => s.Transparent)));
            }

            // Puts back the starting state so later checks see the same scene.
            foreach (SceneObjectViewModel s in all)
            {
                s.Transparent = false;
                s.IsExpanded = false;
                s.Color = start[all.IndexOf(s)];
            }
        }
    }

    private sealed class ToolbarCheck
    {
        public MainWindow window;
        public StringBuilder text;
        public string stem;
        public List<string> opened;

        internal async Task MeasureToolbarAsync(string name)
        {
            // Gives pending layout changes time to settle before measuring.
            await Task.Delay(300);
            window.UpdateLayout();
            double needed = window.ToolbarLeft.Children.OfType<FrameworkElement>()
                .Where(c => c.IsVisible)
                .Sum(c => c.ActualWidth + c.Margin.Left + c.Margin.Right);
            double rowHeight = window.ToolbarLeft.Children.OfType<FrameworkElement>()
                .Where(c => c.IsVisible)
                .Max(c => c.ActualHeight + c.Margin.Top + c.Margin.Bottom);
            // Rows are estimated as panel height over the tallest visible child; for example, 80
            // px over 40 px gives 2 rows.
            int rows = (int)Math.Round(window.ToolbarLeft.ActualHeight / rowHeight);
            int labels = window.ToolbarLeft.Children.OfType<FrameworkElement>().Sum(c => VisibleLabels(c));
            text.AppendLine($"{name}: Knöpfe brauchen {needed:0} px, Platz {window.ToolbarLeft.ActualWidth:0} px, Zeilen {rows} je {rowHeight:0} px, sichtbare Texte {labels}, Hinzufügen „{window._viewModel.AddButtonText}“");
            window.RealWindowShot(stem + "_leiste_" + name + ".png");
        }

        internal async Task<string> InvokeHelpAsync()
        {
            // Cleared so only calls from this one invoke are counted.
            opened.Clear();
            ((IInvokeProvider)new ButtonAutomationPeer(window.HelpButton).GetPattern(PatternInterface.Invoke)).Invoke();
            // The automation invoke queues the click instead of running it at once, so there is a
            // wait before opened is read.
            await Task.Delay(200);
            return opened.Count == 1 ? opened[0] : $"{opened.Count} Aufrufe";
        }

        internal void Note(string what, bool ok)
        {
            // Both prefixes are eight characters wide, so the descriptions line up.
            text.AppendLine((ok ? "ok      " : "FALSCH  ") + what);
        }
    }

    private sealed partial class bu
    {
        public List<double> frames;
        public MainWindow window;
        public int slowMs;
        public Camera cam;
        public SpaceMouseService sm;
        public CultureInfo ci;

        internal void RecordFrame()
        {
            frames.Add(window._viewport.LastFrameMs);
            // A positive slowMs slows each frame on purpose; zero or less adds no delay.
            if (slowMs > 0)
            {
                Thread.Sleep(slowMs);
            }
        }
    }
}
