/*
 * Measures the window's left toolbar, presses its help button through UI automation and appends
 * the results as lines to a shared text report. The window, report builder, file-name stem and
 * list of opened items come from fields set before any method is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace ViewIt3D.App.Views;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private sealed class ToolbarCheck
    {
        public MainWindow window;
        public StringBuilder text;
        public string stem;
        public List<string> opened;

        internal async Task MeasureToolbarAsync(string name)
        {
            // Waiting and then forcing a layout pass lets the toolbar settle, so the actual sizes
            // are current.
            await Task.Delay(300);
            window.UpdateLayout();
            double needed = window.ToolbarLeft.Children.OfType<FrameworkElement>()
                .Where(c => c.IsVisible)
                .Sum(c => c.ActualWidth + c.Margin.Left + c.Margin.Right);
            // With no visible children, Max finds no element and throws.
            double rowHeight = window.ToolbarLeft.Children.OfType<FrameworkElement>()
                .Where(c => c.IsVisible)
                .Max(c => c.ActualHeight + c.Margin.Top + c.Margin.Bottom);
            // The number of wrapped rows is estimated as panel height over the tallest child, e.g.
            // 70 / 34 rounds to 2.
            int rows = (int)Math.Round(window.ToolbarLeft.ActualHeight / rowHeight);
            int labels = window.ToolbarLeft.Children.OfType<FrameworkElement>().Sum(c => VisibleLabels(c));
            text.AppendLine($"{name}: Knöpfe brauchen {needed:0} px, Platz {window.ToolbarLeft.ActualWidth:0} px, Zeilen {rows} je {rowHeight:0} px, sichtbare Texte {labels}, Hinzufügen „{window._viewModel.AddButtonText}“");
            window.RealWindowShot(stem + "_leiste_" + name + ".png");
        }

        internal async Task<string> InvokeHelpAsync()
        {
            opened.Clear();
            ((IInvokeProvider)new ButtonAutomationPeer(window.HelpButton).GetPattern(PatternInterface.Invoke)).Invoke();
            await Task.Delay(200);
            // A single entry is returned as is; any other count becomes text such as "0 Aufrufe".
            return opened.Count == 1 ? opened[0] : $"{opened.Count} Aufrufe";
        }

        internal void Note(string what, bool ok)
        {
            // Both prefixes are padded to eight characters so the descriptions line up.
            text.AppendLine((ok ? "ok      " : "FALSCH  ") + what);
        }
    }
}
