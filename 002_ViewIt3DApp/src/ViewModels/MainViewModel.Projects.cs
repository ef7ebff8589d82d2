using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Import.Xrl;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>Project files that bring several objects: Control X projects (CXProj) with their tree,
/// measure table and comparisons, and Design X files (XRL).</summary>
public sealed partial class MainViewModel
{
    private CxSession? _cxRowsOf;
    private ICommand? _cxOpenMeasuresCommand, _cxMeasureCloseCommand;

    /// <summary>Properties of the CX panel that follow the active project.</summary>
    private static readonly string[] CxPanelProperties =
    [
        nameof(HasCx), nameof(HasNoCx), nameof(CxSummaryText), nameof(CxVersionText), nameof(CxFirstAttemptText),
        nameof(CxIsFirstAttempt), nameof(CxIsLegacy), nameof(CxLegacyText), nameof(CxMeasureCount),
    ];

    /// <summary>
    /// Opens a Control X project as one row with an object per mesh; the tree, measures and
    /// comparisons come into the CX panel. False when the file is no readable project, so the
    /// caller loads it the plain way and the importer reports the error.
    /// </summary>
    private bool StartCxSession(string file)
    {
        CxProjectInfo project;
        try { project = CxProjectReader.Read(file); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or EndOfStreamException or UnauthorizedAccessException)
        {
            return false;
        }
        if (project.Meshes.Count == 0)
            return false;
        var cx = new CxSession(project);
        cx.Row = new ScanFileViewModel(this, cx);
        var name = Path.GetFileName(file);
        for (var i = 0; i < project.Meshes.Count; i++)
        {
            var mesh = project.Meshes[i];
            var label = mesh.Kind == CxMeshKind.Cad ? "CAD: " + mesh.Name : "Scan: " + mesh.Name;
            _ = LoadAsync(file, new LoadPart(i, name + " · " + label, -1L, Cx: cx));
        }
        return true;
    }

    /// <summary>
    /// Opens a Design X file as one row: an object per scan mesh and one for the CAD model, when
    /// the file holds Parasolid bodies. A file that cannot be listed loads the plain way, so the
    /// importer reports what is wrong.
    /// </summary>
    private async Task StartXrlSessionAsync(string file)
    {
        // The drop group is only set while the drop runs; the loads below start after an await.
        var group = _dropGroup;
        IReadOnlyList<CxMeshEntry> meshes;
        bool hasCad;
        try
        {
            (meshes, hasCad) = await Task.Run(() =>
            {
                var content = XrlFile.Read(file);
                return (XrlImporter.ListMeshes(file),
                    StepImporter.CountParasolidBodies(content.Cad.Select(c => c.Partition).ToList()) > 0);
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or EndOfStreamException or UnauthorizedAccessException)
        {
            await LoadAsync(file);
            return;
        }
        var xrl = new XrlSession(file);
        xrl.Row = new ScanFileViewModel(this, xrl);
        var name = Path.GetFileName(file);
        var loads = new List<Task>();
        var before = _dropGroup;
        _dropGroup = group;
        try
        {
            for (var i = 0; i < meshes.Count; i++)
                loads.Add(LoadAsync(file, new LoadPart(i, name + " · Scan: " + meshes[i].Name, -1L, Xrl: xrl)));
            if (hasCad)
                loads.Add(LoadAsync(file, new LoadPart(XrlImporter.CadSubItem, name + " · CAD", -1L, Xrl: xrl)));
        }
        finally
        {
            _dropGroup = before;
        }
        await Task.WhenAll(loads);
    }

    /// <summary>A comparison mesh of a project arrived with its deviations: they become the
    /// comparison's colour map.</summary>
    private void ApplyCxCompare(CxSession cx, int partIndex, SceneObjectViewModel vm, ImportInfo info, float[] deviations)
    {
        var compare = partIndex - CxProjImporter.CompareSubItemBase;
        IReadOnlyList<int[]?> maps = info.VertexMaps.Count > 0 ? [.. info.VertexMaps] : [null];
        var range = (float)info.DeviationRange;
        cx.CompareResults[compare] = new CxCompareResult(vm, deviations, info.VertexOnOtherSide, maps,
            range, (float)info.DeviationTolerance, (float)info.DeviationToleranceBelow, range);
        RefreshCxCompare();
    }

    /// <summary>Follows the active project: its tree and measure table are built anew when it
    /// changed, and the panel's texts are raised.</summary>
    private void RefreshCxPanel()
    {
        var cx = ActiveCx;
        if (!ReferenceEquals(cx, _cxRowsOf))
        {
            _cxRowsOf = cx;
            _cxRoots = cx is null ? [] : cx.Project.Roots.Select(r => new CxNodeViewModel(this, r, 0)).ToList();
            CxSelectedNode = null;
            SyncCxRows();
            FillCxMeasureRows();
        }
        foreach (var name in CxPanelProperties) OnPropertyChanged(name);
    }

    /// <summary>The visible tree rows: every root, and the children of each expanded node. Rows
    /// that stay are moved, not rebuilt, so the list keeps its selection.</summary>
    internal void SyncCxRows()
    {
        var rows = new List<CxNodeViewModel>();
        void Add(CxNodeViewModel node)
        {
            rows.Add(node);
            if (node.IsExpanded)
                foreach (var child in node.Children) Add(child);
        }
        foreach (var root in _cxRoots) Add(root);

        var keep = rows.ToHashSet();
        for (var i = CxRows.Count - 1; i >= 0; i--)
            if (!keep.Contains(CxRows[i]))
                CxRows.RemoveAt(i);
        for (var i = 0; i < rows.Count; i++)
            if (i >= CxRows.Count || !ReferenceEquals(CxRows[i], rows[i]))
            {
                var at = CxRows.IndexOf(rows[i]);
                if (at >= 0) CxRows.Move(at, i);
                else CxRows.Insert(i, rows[i]);
            }
    }

    /// <summary>One row per dimension of the project, and one per feature without any dimension.</summary>
    private void FillCxMeasureRows()
    {
        CxMeasureRows.Clear();
        void Walk(CxNodeViewModel node, CxNodeViewModel? parent, string section)
        {
            if (node.Node.Kind == CxNodeKind.Dimension)
            {
                var d = node.Node.Dimension;
                CxMeasureRows.Add(new CxMeasureRow
                {
                    Node = node, Section = section, Feature = parent?.Name ?? section, Name = node.Name,
                    Nominal = d?.Nominal, Actual = d?.Actual, Lower = d?.Lower, Upper = d?.Upper,
                });
            }
            else if (node.Node.Kind == CxNodeKind.Folder && node.Children.All(c => c.Node.Kind != CxNodeKind.Dimension))
                CxMeasureRows.Add(new CxMeasureRow { Node = node, Section = section, Feature = node.Name, Name = "" });
            foreach (var child in node.Children) Walk(child, node, section);
        }
        foreach (var root in _cxRoots) Walk(root, null, root.Name);
        ApplyCxMeasureFilter();
    }

    /// <summary>The search of the measure table: every word must occur in a row, case ignored.</summary>
    public string CxMeasureSearch
    {
        get => _cxMeasureSearch;
        set
        {
            if (SetProperty(ref _cxMeasureSearch, value ?? ""))
                ApplyCxMeasureFilter();
        }
    }

    /// <summary>"12 von 340 Zeilen".</summary>
    public string CxMeasureCount => L.F("{0:N0} von {1:N0} Zeilen",
        CollectionViewSource.GetDefaultView(CxMeasureRows).Cast<object>().Count(), CxMeasureRows.Count);

    private void ApplyCxMeasureFilter()
    {
        var words = _cxMeasureSearch.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        CollectionViewSource.GetDefaultView(CxMeasureRows).Filter = words.Length == 0 ? null
            : o => o is CxMeasureRow row && words.All(w => row.SearchText.Contains(w, StringComparison.OrdinalIgnoreCase));
        OnPropertyChanged(nameof(CxMeasureCount));
    }

    /// <summary>Opens the measure table of the project, or brings the open one to the front.</summary>
    public ICommand CxOpenMeasuresCommand => _cxOpenMeasuresCommand ??= new RelayCommand(() =>
    {
        if (_cxMeasureWindow is { } open)
        {
            open.Activate();
            return;
        }
        var window = new CxMeasureWindow(this) { Owner = Application.Current.MainWindow };
        window.Closed += (_, _) => { if (ReferenceEquals(_cxMeasureWindow, window)) _cxMeasureWindow = null; };
        _cxMeasureWindow = window;
        window.Show();
    }, () => CxMeasureRows.Count > 0);

    /// <summary>Escape in the measure table: clears the search first, then closes the window.</summary>
    public ICommand CxMeasureCloseCommand => _cxMeasureCloseCommand ??= new RelayCommand(() =>
    {
        if (_cxMeasureSearch.Length > 0) CxMeasureSearch = "";
        else _cxMeasureWindow?.Close();
    });

    /// <summary>Shows a node in the project tree: its path is expanded, it is selected and the CX
    /// panel opens.</summary>
    public void ShowCxNode(CxNodeViewModel node)
    {
        var path = new List<CxNodeViewModel>();
        bool Find(CxNodeViewModel at)
        {
            path.Add(at);
            if (ReferenceEquals(at, node) || at.Children.Any(Find)) return true;
            path.RemoveAt(path.Count - 1);
            return false;
        }
        if (!_cxRoots.Any(Find)) return;
        foreach (var ancestor in path.Take(path.Count - 1))
            ancestor.SetExpandedQuietly(true);
        SyncCxRows();
        CxSelectedNode = node;
        IsCxPanelOpen = true;
    }

    /// <summary>The picture of a node, decoded and frozen; null when there is none or it cannot be read.</summary>
    private static BitmapSource? DecodeCxImage(byte[]? data)
    {
        if (data is null) return null;
        try
        {
            using var stream = new MemoryStream(data);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or IOException)
        {
            return null;
        }
    }

    // ── Style of the shown comparison ─────────────────
    /// <summary>Upper tolerance of the shown comparison's colour band.</summary>
    public double CxCompareAbove
    {
        get => CxCompare?.Above ?? 0;
        set { if (CxCompare is { } r) RestyleCxCompare(r, (float)value, r.Below, r.Range); }
    }

    public double CxCompareBelow
    {
        get => CxCompare?.Below ?? 0;
        set { if (CxCompare is { } r) RestyleCxCompare(r, r.Above, (float)value, r.Range); }
    }

    /// <summary>The colour range of the shown comparison, ± this value.</summary>
    public double CxCompareRange
    {
        get => CxCompare?.Range ?? 0;
        set { if (CxCompare is { } r) RestyleCxCompare(r, r.Above, r.Below, (float)value); }
    }

    /// <summary>The comparison has points on the other side of its plane.</summary>
    public bool CxCompareHasOtherSide => CxCompare?.HasOtherSide ?? false;

    public bool CxCompareHideOtherSide
    {
        get => CxCompare?.HideOtherSide ?? false;
        set
        {
            if (CxCompare is not { } r) return;
            r.SetHideOtherSide(value);
            RefreshCxCompare();
            _viewport.Invalidate();
        }
    }

    private void RestyleCxCompare(CxCompareResult result, float above, float below, float range)
    {
        result.Style(above, below, range);
        RefreshCxCompare();
        _viewport.Invalidate();
    }
}
