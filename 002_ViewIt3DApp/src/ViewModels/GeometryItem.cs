using System.Windows.Media;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Localization;
using static ViewIt3D.Core.Analysis.MeasureFormat;
using Vec3d = ViewIt3D.Core.Geometry.Vec3d;

namespace ViewIt3D.App.ViewModels;

/// <summary>Ein erkanntes Geometrieelement in der Liste unter der Wolke (CX "Geometrielist").</summary>
public sealed class GeometryItem(int number, GeometryElement element, Vec3d[] points,
    Color color, Action<GeometryItem> pickedChanged, Action<GeometryItem> visibleChanged) : Mvvm.ObservableObject, IVisibilityItem
{
    public bool Visible
    {
        get => _visible;
        set
        {
            if (SetProperty(ref _visible, value))
                visibleChanged(this);
        }
    }

    /// <summary>Neuer Haken je Element – die Liste lädt sich ohnehin neu, die Punktzahl im Fenster
    /// muss mit (49.7.1).</summary>
    internal void SetVisibleSilently(bool value) => SetProperty(ref _visible, value);

    public int Number { get; } = number;
    public GeometryElement Element { get; } = element;
    // die Messpunkte, aus denen es gerechnet wurde – der Wert ist nur noch der Extrakt
    public Vec3d[] Points { get; } = points;
    public Color Color { get; } = color;
    public Brush Brush { get; } = new SolidColorBrush(color);
    public List<(Vec3d A, Vec3d B)> Wire { get; } = element.Wire();

    public string Name => $"G{Number}";
    public string KindText => GeometryElement.KindName(Element.Kind);
    public string ValuesText => Element.Values();
    public string QualityText
    {
        get
        {
            var text = L.F("Rest {0}  max {1}  n={2:N0}",
                LengthText(Element.Rms), LengthText(Element.MaxError), Element.PointCount);
            if (Element.Kind is GeometryKind.Circle or GeometryKind.Cylinder
                && Element.ArcDegrees is > 0 and < 345)
                text += "  " + L.F("Bogen {0:0}°", Element.ArcDegrees);
            return text;
        }
    }
    public string DetailsText => Element.Details();

    /// <summary>Der Text am Punkt im Viewport (CX "Objektnameneinblendung").</summary>
    public string Label => $"{Name} {KindText}\n{ValuesText}";

    // CX hebt das angeklickte Element im Viewport hervor (FUN_00528030) und schließt die
    // Toleranzvergleiche damit kurz – siehe NetScene.
    public bool Picked
    {
        get => _picked;
        set
        {
            if (SetProperty(ref _picked, value))
                pickedChanged(this);
        }
    }

    internal void SetPickedSilently(bool value) => SetProperty(ref _picked, value);

    // Die Texte hängen von der Maßeinheit ab – beim Wechsel neu errechnen (FitItem.LengthText).
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(ValuesText));
        OnPropertyChanged(nameof(QualityText));
        OnPropertyChanged(nameof(DetailsText));
        // The row in the list shows Label, which holds the values too.
        OnPropertyChanged(nameof(Label));
    }

    private bool _picked;
    private bool _visible = true;
}

/// <summary>Gruppe in der Geometrieliste je Typ – CX leert nach dem Lauf die Lister und füllt sie
/// je Form neu (FUN_00627d9f), die Leiste und der Boden ruhen mitgezählt wieder zurück.</summary>
public sealed class GeometryKindGroup : Mvvm.ObservableObject, IVisibilityGroup, IVisibilityItem
{
    public GeometryKindGroup(GeometryKind kind, Action expandedChanged)
    {
        Kind = kind;
        _expandedChanged = expandedChanged;
        Members = [];
    }

    private readonly Action _expandedChanged;
    private bool _isExpanded = true;

    public GeometryKind Kind { get; }
    public string Name => Kind switch
    {
        GeometryKind.Plane => L.T("Ebenen"),
        GeometryKind.Cylinder => L.T("Formen::Zylinder"),
        GeometryKind.Circle => L.T("Kreise"),
        GeometryKind.Sphere => L.T("Kugeln"),
        GeometryKind.Torus => L.T("Tori"),
        _ => GeometryElement.KindName(Kind),
    };
    public IReadOnlyList<GeometryItem> Members { get; private set; }
    public string CountText => $"({Members.Count})";

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
                _expandedChanged();
        }
    }

    public bool Picked
    {
        get => false;
        set => OnPropertyChanged(nameof(Picked));
    }

    public bool? VisibleState
    {
        get
        {
            var shown = Members.Count(m => m.Visible);
            return shown == Members.Count ? true : shown == 0 ? false : null;
        }
        set
        {
            if (value is { } v)
                Visible = v;
        }
    }

    IEnumerable<IVisibilityItem> IVisibilityGroup.VisibilityMembers => Members;

    public bool Visible
    {
        get => Members.All(m => m.Visible);
        set
        {
            foreach (var member in Members)
                member.Visible = value;
            RefreshVisible();
        }
    }

    internal void RefreshVisible()
    {
        OnPropertyChanged(nameof(VisibleState));
        OnPropertyChanged(nameof(Visible));
    }

    internal void SetMembers(IReadOnlyList<GeometryItem> members)
    {
        Members = members;
        OnPropertyChanged(nameof(CountText));
        RefreshVisible();
    }
}
