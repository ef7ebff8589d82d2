using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ViewIt3D.App.ViewModels;
using ViewIt3D.Core.Analysis;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using CheckBox = System.Windows.Controls.CheckBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxButton = Wpf.Ui.Controls.MessageBoxButton;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;

namespace ViewIt3D.App.Views;

public partial class MainWindow : FluentWindow
{
    /// <summary>Test hook: presses the toolbar's open-scene menu button, if present and enabled.</summary>
    internal bool PressOpenSceneForTest()
    {
        // Returns false without pressing when the button is hidden or disabled, so callers can
        // tell a skipped press from a real one.
        if (!OpenSceneButton.IsVisible || !OpenSceneButton.IsEnabled)
        {
            return false;
        }
        if (new ButtonAutomationPeer(OpenSceneButton).GetPattern(PatternInterface.Invoke) is not System.Windows.Automation.Provider.IInvokeProvider invoker)
        {
            return false;
        }
        invoker.Invoke();
        return true;
    }

    /// <summary>Test hook: reproduces a right-click on a part's row like the user does — open the
    /// part's context menu and press "Remove".</summary>
    internal async Task<IReadOnlyList<string>> PartRowContextRemoveForTestAsync(PartAnalysisRow row)
    {
        PartListGrid.ScrollIntoView(row);
        await Task.Delay(100);

        // The row container is null when the row is virtualized away; then a single message entry
        // is returned instead of menu headers.
        if (PartListGrid.ItemContainerGenerator.ContainerFromItem(row) is not UIElement rowElement)
        {
            return new[] { "Zeile nicht gefunden" };
        }

        rowElement.RaiseEvent(new MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice,
            Environment.TickCount, MouseButton.Right) { RoutedEvent = System.Windows.Input.Mouse.PreviewMouseDownEvent });
        PartListMenu.PlacementTarget = PartListGrid;
        PartListMenu.IsOpen = true;

        await Task.Delay(200);
        var items = PartListMenu.Items.OfType<MenuItem>().ToList();
        // Headers are captured before "Entfernen" is invoked, and disabled entries get the "
        // (aus)" suffix, so callers see the menu state as it was when opened.
        var names = items.Select(i => $"{i.Header}{(i.IsEnabled ? "" : " (aus)")}").ToList();
        // Throws when no entry has exactly this header.
        var remove = items.First(i => (string)i.Header == "Entfernen");
        if (new MenuItemAutomationPeer(remove).GetPattern(PatternInterface.Invoke) is System.Windows.Automation.Provider.IInvokeProvider invoker)
        {
            invoker.Invoke();
        }

        await Task.Delay(200);
        PartListMenu.IsOpen = false;
        return names;
    }

    /// <summary>Pixel of the gizmo part that ShowGizmoForTest found, and that part.</summary>
    private (int X, int Y)? _gizmoPixel;
    private GizmoPart? _gizmoShown;

    /// <summary>Test hook: moves the pointer over one part of the transform gizmo (null: away
    /// from it), the way the user's mouse does.</summary>
    internal void ShowGizmoForTest(GizmoPart? part)
    {
        _gizmoShown = part;
        _gizmoPixel = null;
        if (part is not { } wanted)
        {
            _viewport.LeaveForTest();
            return;
        }
        (int width, int height) = _viewport.PixelSize;
        for (int y = 0; y < height && _gizmoPixel is null; y += 2)
        {
            for (int x = 0; x < width && _gizmoPixel is null; x += 2)
            {
                if (_viewport.GizmoPartAtForTest(x, y) == wanted) _gizmoPixel = (x, y);
            }
        }
        if (_gizmoPixel is var (px, py)) _viewport.MouseMoveForTest(px, py);
    }

    /// <summary>Test hook: clicks the part that ShowGizmoForTest pointed at; without
    /// <paramref name="duringHover"/> the pointer leaves first.</summary>
    internal void ClickGizmoForTest(bool duringHover)
    {
        if (_gizmoPixel is not var (x, y)) return;
        if (!duringHover) _viewport.LeaveForTest();
        _viewport.ClickForTest(x, y);
    }

    /// <summary>Test hook: the part shown and the pixel it was clicked at.</summary>
    internal string GizmoForTest() => _gizmoPixel is var (x, y)
        ? $"Gizmo {_gizmoShown}: Klick bei {x}, {y} auf {_viewport.GizmoPartAtForTest(x, y)}{Environment.NewLine}"
        : $"Gizmo {_gizmoShown}: nicht im Bild{Environment.NewLine}";

    // ---- part-list marking --------------------------------------------------

    /// <summary>
    /// A mouse-down on a part row. A plain click toggles the part's mark; a double click only makes
    /// sure the part is marked and leaves the click to the row; Shift+Click marks the range from
    /// the last clicked row.
    /// </summary>
    private bool HandlePartRowClick(PartAnalysisRow row, int clickCount, System.Windows.Input.ModifierKeys? modifiers = null)
    {
        // Within a double click, the first click has already toggled the mark. Toggling again here
        // would undo it, so the second click only ensures the mark.
        if (clickCount >= 2)
        {
            _viewModel.EnsurePartMarked(row);
            return false; // not consumed: the DataGridRow handles the double click
        }

        var rows = PartListGrid.Items.OfType<PartAnalysisRow>().ToList();
        // An anchor row that is no longer in the list gives -1, and the click then falls back to a
        // plain toggle.
        int last = _lastPartRow is null ? -1 : rows.IndexOf(_lastPartRow);
        int current = rows.IndexOf(row);
        var state = modifiers ?? Keyboard.Modifiers;
        if (state.HasFlag(ModifierKeys.Shift) && last >= 0 && current >= 0)
        {
            // The range includes both ends in either direction: with last = 5 and current = 2 this
            // is GetRange(2, 4), marking rows 2 to 5.
            _viewModel.MarkParts(rows.GetRange(Math.Min(last, current), Math.Abs(current - last) + 1));
        }
        else
        {
            _viewModel.TogglePartMark(row);
        }

        // Shift clicks also move the anchor, so the next Shift click measures from this row.
        _lastPartRow = row;
        PartListGrid.Focus();
        // Keep keyboard focus and the current cell on the selected part row.
        if (_viewModel.SelectedPartRow is { } active)
        {
            // This requires the grid to have at least two columns.
            PartListGrid.CurrentCell = new DataGridCellInfo(active, PartListGrid.Columns[1]);
        }

        return true;
    }

    internal void ClickPartRowForTest(PartAnalysisRow row, int clickCount)
    {
        if (clickCount == 1)
        {
            // When no container exists, this falls through to the direct production path below.
            if (PartListGrid.ItemContainerGenerator.ContainerFromItem(row) is UIElement direct)
            {
                if (FindChild<CheckBox>(direct) is { } check)
                {
                    RaiseLeftDown(check);
                }
                RaiseLeftDown(direct);
                return;
            }
        }

        // Double click, or the row is virtualized away: run the production path directly.
        var handled = HandlePartRowClick(row, clickCount);
        if (clickCount >= 2 && !handled)
        {
            _viewModel.IsIsolated = true; // mirrors the double-click isolation
        }
    }

    private static void RaiseLeftDown(UIElement element) => element.RaiseEvent(new MouseButtonEventArgs(
        System.Windows.Input.Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
    { RoutedEvent = System.Windows.Input.Mouse.PreviewMouseDownEvent });

    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first search that returns the first match in pre-order.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            if (FindChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }

    private static bool IsInsideControl(DependencyObject? d)
    {
        // Returns true only when a button or scroll bar lies between the element and its row. It
        // also returns false when no row ancestor exists.
        while (d is not null and not DataGridRow)
        {
            if (d is ButtonBase or System.Windows.Controls.Primitives.ScrollBar)
            {
                return true;
            }
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements, such
            // as text content, are walked through the logical tree instead.
            d = d is Visual or Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d);
        }

        return false;
    }

    private void PartList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Toggle isolation only when the double click landed on a row.
        if (e.OriginalSource is not DependencyObject source
            || System.Windows.Media.VisualTreeHelper.GetParent(source) is null
            || FindRow(source) is null)
        {
            return;
        }

        // Each double click on a row flips isolation, so a second double click restores the full
        // view.
        _viewModel.IsIsolated = !_viewModel.IsIsolated;
    }

    private static DataGridRow? FindRow(DependencyObject? d)
    {
        while (d is not null and not DataGridRow)
        {
            d = d is Visual or Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d);
        }

        return d as DataGridRow;
    }

    // ---- scene tree splitter ------------------------------------------------

    private void SceneSplitter_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        _viewModel.ResizeScenePanel(e.HorizontalChange, WorkArea.ActualWidth);
    }

    private void RightSplitter_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        _viewModel.ResizeRightPanel(e.HorizontalChange, WorkArea.ActualWidth);
    }

    private void ApplyTheme()
    {
        Services.ThemeService.Apply(_viewModel.Theme, this);
        _viewModel.ApplyViewSettings();
    }

    // ---- empty state / keyboard ---------------------------------------------

    private void OnObjectsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateEmptyState();
    }

    private void UpdateEmptyState()
    {
        var empty = _viewModel.Objects.Count == 0;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // Hidden, unlike Collapsed, keeps the viewport's layout size while the empty state is
        // shown.
        _viewport.Visibility = empty ? Visibility.Hidden : Visibility.Visible;
    }

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Typing in an editable control must keep the native key behavior.
        if (e.OriginalSource is TextBoxBase)
        {
            // TextBoxBase covers both TextBox and RichTextBox.
            return;
        }
        // Alt combinations arrive as the system key; look through to the real key. Tab, Space and
        // the arrow keys keep their normal navigation.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.Tab or Key.Space or Key.Left or Key.Up or Key.Right or Key.Down)
        {
            return;
        }
        if (_viewModel.HandleKey(key, Keyboard.Modifiers))
        {
            e.Handled = true;
        }
    }

    /// <summary>The window's Undo (Strg+Z outside text boxes, or routed from a test) takes the
    /// same way as the key.</summary>
    private void Undo_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        _viewModel.HandleKey(Key.Z, ModifierKeys.Control);
    }

    /// <summary>The row's entry „Farbe …“ opens the row's colour window.</summary>
    private void ColorItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SceneObjectViewModel row })
        {
            row.ColorPickerOpen = true;
        }
    }

    // ---- drag & drop --------------------------------------------------------

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Any file or text payload is offered Copy; file types are not checked here.
        e.Effects = AcceptsDrop(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        // Dropped files take precedence, and text is read only when no file list is present.
        // Unicode text is preferred over plain text.
        var text = paths == null
            ? (e.Data.GetData(DataFormats.UnicodeText) ?? e.Data.GetData(DataFormats.Text)) as string
            : null;
        if (paths == null && text == null)
        {
            return;
        }

        // Activate the window and load asynchronously, outside the drop's own event chain.
        Dispatcher.BeginInvoke(() =>
        {
            Activate();
            HandleDropped(paths, text);
        });
    }

    internal static bool AcceptsDrop(System.Windows.IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) ||
        data.GetDataPresent(DataFormats.UnicodeText) ||
        data.GetDataPresent(DataFormats.Text);

    /// <summary>
    /// Same extraction as OnDrop, but loaded synchronously without activating the window.
    /// </summary>
    internal void HandleDrop(System.Windows.IDataObject data)
    {
        var paths = data.GetData(DataFormats.FileDrop) as string[];
        var text = paths == null
            ? (data.GetData(DataFormats.UnicodeText) ?? data.GetData(DataFormats.Text)) as string
            : null;
        HandleDropped(paths, text);
    }

    private void HandleDropped(string[]? paths, string? text)
    {
        if (paths != null)
        {
            // Dropped files are appended to the current scene rather than replacing it.
            _viewModel.LoadFiles(paths, dropped: true);
        }
        else if (text != null)
        {
            _viewModel.LoadBoxText(text);
        }
    }
}
