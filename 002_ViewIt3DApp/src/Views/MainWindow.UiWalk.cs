/*
 * Helpers that search the WPF visual tree for elements, drive menu items and check boxes through
 * their automation peers, and turn visibility or check states into strings of 1s and 0s for
 * comparison. The tree searches recurse from a given root, and the string helpers let a caller
 * compare a whole column of states in one step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ViewIt3D.App.ViewModels;

namespace ViewIt3D.App.Views;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Depth-first search that tests the node before its children, so the first match in
    /// visual-tree order wins; returns null when nothing matches.
    /// </summary>
    internal static PathText Label(DependencyObject root, string text)
    {
        if (root is PathText hit && hit.Text == text) return hit;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (Label(VisualTreeHelper.GetChild(root, i), text) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Looks only at direct MenuItem children, and First throws if no header matches; headers that
    /// are not strings never match.
    /// </summary>
    internal static MenuItem Item(ItemsControl menu, string header) =>
        menu.Items.OfType<MenuItem>().First(i => i.Header as string == header);

    /// <summary>
    /// Raises the item's invoke pattern through its automation peer, the same request UI Automation
    /// sends, rather than simulating a mouse click.
    /// </summary>
    internal static void Click(MenuItem item) =>
        ((System.Windows.Automation.Provider.IInvokeProvider)
         new System.Windows.Automation.Peers.MenuItemAutomationPeer(item)
             .GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke)).Invoke();
    /// <summary>
    /// Same lookup as Item but yields null instead of throwing when no header matches.
    /// </summary>
    internal static MenuItem ItemOrNull(ItemsControl menu, string header) =>
        menu.Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == header);
    internal static void Press(MenuItem item) =>
        ((System.Windows.Automation.Provider.IInvokeProvider)
         new System.Windows.Automation.Peers.MenuItemAutomationPeer(item)
             .GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke)).Invoke();

    /// <summary>
    /// The root itself is never included, only its descendants.
    /// </summary>
    internal static List<T> All<T>(DependencyObject root) where T : DependencyObject
    {
        var found = new List<T>();
        Walk<T>(root, ref found);
        return found;
    }
    /// <summary>
    /// Adds each child before descending into it, so results come out in depth-first pre-order.
    /// </summary>
    private static void Walk<T>(DependencyObject d, ref List<T> found) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var child = VisualTreeHelper.GetChild(d, i);
            if (child is T t) found.Add(t);
            Walk<T>(child, ref found);
        }
    }

    /// <summary>
    /// Closes the row's colour picker, then waits 150 ms before the caller goes on.
    /// </summary>
    internal static async Task PickEndFloat(SceneObjectViewModel row)
    {
        row.ColorPickerOpen = false;
        await Task.Delay(150);
    }

    /// <summary>Tick through the automation peer — the same request a screen reader
    /// makes.</summary>
    internal static void Toggle(System.Windows.Controls.CheckBox box) =>
        ((System.Windows.Automation.Provider.IToggleProvider)
         new System.Windows.Automation.Peers.CheckBoxAutomationPeer(box)
             .GetPattern(System.Windows.Automation.Peers.PatternInterface.Toggle)).Toggle();

    /// <summary>
    /// Returns the first check box whose string content equals the localized "Transparent" text, or
    /// null.
    /// </summary>
    internal static System.Windows.Controls.CheckBox SeparateBox(System.Windows.FrameworkElement content)
    {
        return MainWindow.All<System.Windows.Controls.CheckBox>(content)
            .FirstOrDefault(b => b.Content as string == ViewIt3D.Core.Localization.L.T("Transparent"));
    }
    /// <summary>
    /// Both prefixes are seven characters wide, so the labels line up.
    /// </summary>
    private static void Tick(string what, bool ok, ref System.Text.StringBuilder lines) =>
        lines.AppendLine($"{(ok ? "richtig" : "FALSCH ")}  {what}");

    /// <summary>
    /// Appends, in pre-order, every check box that has DragToggle enabled to the caller's list.
    /// </summary>
    private void LeaveDragComplete(DependencyObject parent, ref List<CheckBox> boxes)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is CheckBox box && DragToggle.GetEnabled(box)) boxes.Add(box);
            LeaveDragComplete(child, ref boxes);
        }
    }

    /// <summary>
    /// Centre of the element expressed in this window's coordinates.
    /// </summary>
    private Point Center(FrameworkElement e) =>
        e.TranslatePoint(new Point(e.ActualWidth / 2, e.ActualHeight / 2), this);
    /// <summary>
    /// For example, items visible, hidden, visible give "101".
    /// </summary>
    private string Sight() =>
        string.Concat(_viewModel.GeometryItems.Select(i => i.Visible ? "1" : "0"));
    /// <summary>
    /// An unchecked or indeterminate (null) box both count as "0".
    /// </summary>
    private static string Column(ref List<CheckBox> column) =>
        string.Concat(column.Select(b => b.IsChecked == true ? "1" : "0"));
};
