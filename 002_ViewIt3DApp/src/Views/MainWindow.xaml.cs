using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Wpf.Ui.Controls;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Localization;
using ViewIt3D.App.Services;
using ViewIt3D.App.ViewModels;
using ViewIt3D.Core.Services;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Viewport3D = ViewIt3D.App.Rendering.Viewport3D;

namespace ViewIt3D.App.Views;

public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel _viewModel;
    private readonly Viewport3D _viewport;
    private SpaceMouseService? _spaceMouse;
    private ContextMenu? _recentMenu;
    private PartAnalysisRow? _lastPartRow;
    public MainWindow(MainViewModel viewModel, Viewport3D viewport)
    {
        _viewModel = viewModel;
        _viewport = viewport;
        DataContext = viewModel;
        // Resources of the view's own types, which the XAML names by key.
        Resources["Length"] = new LengthConverter();
        Resources["SceneRowTemplates"] = new RowTemplates(row => (DataTemplate)FindResource(row switch
        {
            SceneGroupViewModel => "GroupRowTemplate",
            ScanFileViewModel => "FileRowTemplate",
            _ => "ObjectRowTemplate",
        }));
        Resources["SceneRowStyles"] = new RowStyles(row => (Style)FindResource(row switch
        {
            SceneGroupViewModel => "GroupRow",
            ScanFileViewModel => "FileRow",
            _ => "ObjectRow",
        }));
        Resources["GeometryRowTemplates"] = new RowTemplates(row =>
            (DataTemplate)FindResource(row is GeometryKindGroup ? "GeometryGroupTemplate" : "GeometryItemTemplate"));
        InitializeComponent();

        ViewportHost.Content = viewport;
        Loaded += (_, _) =>
        {
            ApplyTheme();
            // Created only once the window has loaded. Until then _spaceMouse is null, so part and
            // align windows that change before loading are not passed on to it.
            _spaceMouse = new SpaceMouseService(this, viewport);
            (_spaceMouse.TranslationSpeed, _spaceMouse.RotationSpeed) = viewModel.SpaceMouseSpeeds;
            _spaceMouse.Start();
            // An empty status means there is nothing to report.
            if (_spaceMouse.Status.Length > 0)
            {
                viewModel.ShowStatus(_spaceMouse.Status);
            }
        };
        // Closed can come without Loaded ever having run, hence the null check.
        Closed += (_, _) => _spaceMouse?.Dispose();
        viewModel.ThemeChanged += (_, _) => ApplyTheme();
        viewModel.PartWindowChanged += w =>
        {
            // A null window clears the part view; otherwise the window travels together with its
            // viewport.
            if (_spaceMouse != null) _spaceMouse.PartView = w is null ? null : (w, w.Viewport);
        };
        viewModel.PointAlignWindowChanged += w =>
        {
            // The viewport is handed over as a function so that it is read again on each use.
            if (_spaceMouse != null) _spaceMouse.AlignView = w is null ? null : ((Window)w, () => w.ActiveViewport);
        };
        viewModel.PartPickedInScene += owner => SceneList.ScrollIntoView(owner);
        // Keep the row in view while moving within the list.
        PartListGrid.SelectionChanged += (_, _) =>
        {
            if (PartListGrid.SelectedItem is { } part) PartListGrid.ScrollIntoView(part);
        };
        viewModel.Objects.CollectionChanged += OnObjectsChanged;
        viewport.FilesDropped += files => viewModel.LoadFiles(files, false);
        viewport.KeyPressed += (key, mods) => viewModel.HandleKey(key, mods);
        Closing += (_, _) =>
        {
            // Outside the normal state the remembered size is the one the
            // window had before.
            viewModel.RememberMainWindow(
                WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds,
                WindowState == WindowState.Maximized);
            // Runs after RememberMainWindow so that the saved settings include the bounds.
            viewModel.Save();
        };
        Activated += (_, _) => viewModel.RefreshReplacements();
        // CollectionChanged only reports later changes, so the initial state is set here once.
        UpdateEmptyState();
    }

    /// <summary>Picks a list row's template by the kind of row.</summary>
    private sealed class RowTemplates(Func<object, DataTemplate> pick) : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container) => pick(item);
    }

    /// <summary>Picks a list row's style (and with it the row's menu) by the kind of row.</summary>
    private sealed class RowStyles(Func<object, Style> pick) : StyleSelector
    {
        public override Style SelectStyle(object item, DependencyObject container) => pick(item);
    }

    /// <summary>A visibility tick in a list: a drag over several ticks switches each of them.</summary>
    private void DragBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox box && !DragToggle.GetEnabled(box))
        {
            DragToggle.SetEnabled(box, true);
            box.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(LocEntry.Text)) { Source = DragToggle.HelpEntry });
        }
    }

    /// <summary>An entry of the start screen's recent files shows its path shortened at the front.</summary>
    private void RecentEntry_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is ButtonBase { DataContext: string file } entry && entry.Content is null)
        {
            entry.Content = new PathText { Text = file };
        }
    }

    private void RecentButton_Click(object sender, RoutedEventArgs e)
    {
        // A new menu is built on each click so that it lists the recent files as they are now.
        ContextMenu menu = new() { PlacementTarget = RecentButton, Placement = PlacementMode.Bottom };
        _recentMenu = menu;
        foreach (string file in _viewModel.RecentFiles)
        {
            StackPanel header = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
            header.Children.Add(new TextBlock { Text = Path.GetFileName(file) });
            // GetDirectoryName gives null for a root path; an empty text is shown then.
            header.Children.Add(new PathText { Text = Path.GetDirectoryName(file) ?? "", Opacity = 0.55, Margin = new Thickness(14, 0, 0, 0), MaxWidth = 420 });
            menu.Items.Add(new MenuItem { Header = header, ToolTip = file, Command = _viewModel.OpenRecentCommand, CommandParameter = file });
        }
        // With no recent files the menu stays closed, yet it is still kept for the test.
        menu.IsOpen = menu.Items.Count > 0;
    }
    internal async Task<string> MemoryBarForTestAsync(string stem)
    {
        StringBuilder log = new();
        (MemoryGauge? gpu, MemoryGauge ram, long sceneBytes, long adapterBytes) = _viewModel.MemoryForTest();

        // Gives the window the chance to publish the numbers queried just now.
        await Task.Delay(100);

        // The total RAM must match what .NET reports.
        GCMemoryInfo gcMemory = GC.GetGCMemoryInfo();
        long totalBytes = gcMemory.TotalAvailableMemoryBytes;
        CheckLine(log, $"RAM gesamt {ram.Total:N0} wie laut .NET {totalBytes:N0}", ram.Total == totalBytes);
        // Free RAM must lie strictly between 0 and the total; both ends fail the check.
        CheckLine(log, $"RAM frei {ram.Free:N0} liegt zwischen 0 und gesamt", ram.Free > 0 && ram.Free < ram.Total);
        CheckLine(log, "RAM im Feld: " + RamMemoryBlock.Text,
            RamMemoryBlock.Text == "RAM " + ram.FreeText(System.Globalization.CultureInfo.CurrentCulture));

        if (gpu is MemoryGauge card)
        {
            CheckLine(log, $"Grafik belegt {card.Used:N0} mindestens die Szene {sceneBytes:N0}", card.Used >= sceneBytes);
            CheckLine(log, $"Grafik zugeteilt {card.Total:N0} höchstens die Karte {adapterBytes:N0}",
                card.Total > 0 && card.Total <= adapterBytes);
            CheckLine(log, "Grafik im Feld: " + GpuMemoryBlock.Text,
                GpuMemoryBlock.Text == "Grafik " + card.FreeText(System.Globalization.CultureInfo.CurrentCulture));
        }
        else log.AppendLine("        Grafikspeicher: keine Angabe, Feld ausgeblendet");
        // The graphics field must be visible exactly when a graphics gauge exists.
        CheckLine(log, $"Feld nur mit Angabe sichtbar: {GpuMemoryBlock.Visibility}",
            GpuMemoryBlock.Visibility == (gpu is null ? Visibility.Collapsed : Visibility.Visible));

        // Under pressure both fields turn orange or red; in normal operation
        // they keep their usual colour.
        Brush baseline = RamMemoryBlock.Foreground;
        Color orange = (Color)ColorConverter.ConvertFromString("#E8890C");
        Color red = (Color)ColorConverter.ConvertFromString("#E5383B");
        // Only logged at the end. The expected normal colour is the one actually seen at 50 %.
        Color normal = ((SolidColorBrush)baseline).Color;
        Color? seenNormal = null;
        (string name, long percent, MemoryLevel expected)[] cases =
        {
            ("normal", 50, MemoryLevel.Normal),
            ("knapp_unter_70", 69, MemoryLevel.Normal),
            ("genau_70", 70, MemoryLevel.Warning),
            ("knapp_unter_90", 89, MemoryLevel.Warning),
            ("genau_90", 90, MemoryLevel.Critical),
            ("voll", 100, MemoryLevel.Critical),
        };
        // The thresholds are inclusive: 69 % stays normal, 70 % warns, 89 % still warns and 90 %
        // is critical.
        foreach ((string name, long percent, MemoryLevel expected) in cases)
        {
            // The first argument is the used amount out of a 100 GiB total. Multiplying before
            // dividing keeps it exact: 70 % gives 75161927680 bytes.
            MemoryGauge forced = new(107374182400L * percent / 100, 107374182400L);
            _viewModel.SetMemoryForTest(forced, forced);
            await Task.Delay(100);
            // Forces a layout pass before the colours are read.
            UpdateLayout();
            Color gpuColor = Foreground(GpuMemoryBlock);
            // The first case must be a Normal one, because it fixes the colour that later Normal
            // cases are compared with.
            seenNormal ??= gpuColor;
            Color expectedColor = expected switch
            {
                MemoryLevel.Warning => orange,
                MemoryLevel.Critical => red,
                _ => seenNormal.Value,
            };
            CheckLine(log, $"{percent} %: Grafik {gpuColor}, RAM {Foreground(RamMemoryBlock)}, „{GpuMemoryBlock.Text}“ / „{RamMemoryBlock.Text}“",
                gpuColor == expectedColor && Foreground(RamMemoryBlock) == expectedColor);

            // Screenshots of the three levels.
            if (percent is 50 or 70 or 90)
                MainViewModel.RealWindowShot(this, $"{stem}_speicher_{name}.png");
        }

        // Full graphics memory with free RAM colours only the graphics field;
        // the tip names both thresholds.
        _viewModel.SetMemoryForTest(
            new MemoryGauge(102005473280L, 107374182400L),
            new MemoryGauge(10737418240L, 107374182400L));
        // 102005473280 bytes is 95 % of the total, so critical; the RAM share of 10737418240 bytes
        // is 10 %, so normal.
        await Task.Delay(100);
        const string partial = "Grafik voll, RAM frei: nur Grafik rot";
        CheckLine(log, partial, Foreground(GpuMemoryBlock) == red && Foreground(RamMemoryBlock) == seenNormal);
        // Only the first line of the tip goes into the log; the check covers the whole text.
        CheckLine(log, "Hinweis: " + _viewModel.GpuMemoryTip.Split('\n')[0],
            _viewModel.GpuMemoryTip.Contains("70 %") && _viewModel.GpuMemoryTip.Contains("90 %"));

        // And then the real values, so the application goes on unconcerned.
        _viewModel.SetMemoryForTest(null, null);
        await Task.Delay(100);
        // Only the text is checked here; the colour is merely logged next to the earlier normal
        // one.
        CheckLine(log, $"Wieder echte Werte: {RamMemoryBlock.Text}, Farbe {Foreground(RamMemoryBlock)} (vorher {normal})",
            RamMemoryBlock.Text.StartsWith("RAM ") && !RamMemoryBlock.Text.StartsWith("RAM 90"));
        return log.ToString();

        static void CheckLine(StringBuilder text, string line, bool ok) =>
            text.AppendLine((ok ? "  OK    " : "  FEHLER") + line);

        // Assumes a solid colour brush; any other brush makes the cast throw.
        static Color Foreground(TextBlock block) => ((SolidColorBrush)block.Foreground).Color;
    }

    /// <summary>The menu the button just opened, for the search to follow it.</summary>
    internal ContextMenu? RecentMenuForTest => _recentMenu;

    /// <summary>True when a box lies completely inside every scroll viewer
    /// around it.</summary>
    private static bool FullyShown(FrameworkElement box)
    {
        for (DependencyObject? node = box; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is ScrollViewer scroll)
            {
                // The top-left corner of the box in the coordinates of this scroll viewer.
                Point top = box.TranslatePoint(default, scroll);
                // Only the vertical extent is tested, with 2 pixels of slack at the bottom, and
                // every enclosing scroll viewer must pass.
                if (top.Y < 0 || top.Y + box.ActualHeight > scroll.ActualHeight - 2) return false;
            }
        }
        return true;
    }

    /// <summary>Climbs a right-click to the tree row it landed on.</summary>
    private static DependencyObject FindItem(DependencyObject d)
    {
        while (d is not System.Windows.Controls.ListBoxItem) d = VisualTreeHelper.GetParent(d);
        return d;
    }

    private void ContainerMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        // The menu entries are refreshed on each opening so that they match the current state.
        if (menu.DataContext is SceneGroupViewModel group)
        {
            group.RefreshMenu();
        }
        else if (menu.DataContext is ScanFileViewModel scan)
        {
            scan.RefreshMenu();
        }
        if (menu.DataContext is ISceneContainer container)
        {
            // The colours act on what the row stands for when one is clicked; the tick shows
            // whether every member that can be transparent is.
            foreach (MenuItem item in menu.Items.OfType<MenuItem>())
            {
                if (item.Tag as string == "Farbe") item.ItemsSource = _viewModel.RowColorMenu(container);
                else if (item.Tag as string == "Transparent") item.IsChecked = MainViewModel.AllTransparent(container.Members);
            }
        }
    }

    private void SceneList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The whole selection is passed each time, not only what changed.
        _viewModel.SelectRows(SceneList.SelectedItems.Cast<object>());
    }

    private void GroupName_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && _viewModel.FunctionsEnabled && sender is FrameworkElement { DataContext: SceneGroupViewModel group })
        {
            group.IsRenaming = true;
            // Marked handled so that the second click goes no further.
            e.Handled = true;
        }
    }

    /// <summary>Double-clicking the name of a scan file opens its analysis: the
    /// Cx panel for a Cx file, the scan panel for everything else; an Xrl file
    /// is expanded or collapsed instead.</summary>
    private void ScanFileName_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2
            && sender is FrameworkElement { DataContext: ScanFileViewModel scan })
        {
            _viewModel.SelectedRow = scan;
            if (scan.IsCx) _viewModel.IsCxPanelOpen = true;
            else if (scan.IsXrl) scan.IsExpanded = !scan.IsExpanded; // Takes the place of a click on the arrow.
            else _viewModel.IsScanPanelOpen = true;
            e.Handled = true;
        }
    }

    /// <summary>Keeps the current Cx file in view while moving within the list.</summary>
    private void CxTreeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox list && list.SelectedItem is { } item) list.ScrollIntoView(item);
    }

    /// <summary>A double click on the outline image opens the image.</summary>
    private void CxImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && DataContext is MainViewModel view
            && view.CxOpenImageCommand.CanExecute(null))
        {
            view.CxOpenImageCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>Double clicking a photo opens it.</summary>
    private void ScanPhoto_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && DataContext is MainViewModel view
            && (sender as FrameworkElement)?.DataContext is ScanPhoto photo)
        {
            view.OpenScanPhoto(photo);
            e.Handled = true;
        }
    }

    /// <summary>Double click on the name opens the view saved there again;
    /// a single click restores it.</summary>
    private void ReportViewTile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ReportView view
            || DataContext is not MainViewModel model) return;
        // WPF raises a single click before the double click, so a double click first restores the
        // view and then opens it.
        if (e.ClickCount == 2) model.OpenReportViewCommand.Execute(view);
        else if (e.ClickCount == 1) model.RestoreReportViewCommand.Execute(view);
        // Marked handled even for a triple click, which does nothing.
        e.Handled = true;
    }

    // Part lists keep the selected row in view.
    private void PartsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox list || list.SelectedItem is not { } item) return;
        // Deferred to Loaded priority so that it runs after the selection change has been laid
        // out.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // Comes first because a virtualized row may have no container until it is scrolled to.
            list.ScrollIntoView(item);
            // Once the row has a container, bring it fully into view as well.
            if (list.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement row)
                row.BringIntoView();
        }));
    }

    /// <summary>The category row toggles its members anywhere on itself, not
    /// only with a click on the two bare words.</summary>
    private void GeometryGroupRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: GeometryKindGroup group })
        {
            group.IsExpanded = !group.IsExpanded;
            e.Handled = true;
        }
    }

    /// <summary>Starts editing the group name as soon as the box shows.</summary>
    private void GroupNameBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // IsVisibleChanged also fires when the box hides; only becoming visible starts an edit.
        if (sender is TextBox box && box.IsVisible) BeginGroupNameEdit(box);
    }
}
