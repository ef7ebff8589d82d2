using System.Windows;
using System.Windows.Media;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Localization;
using Wpf.Ui.Controls;

namespace ViewIt3D.App.ViewModels;

/// <summary>Eine Zeile der Maß-Tabelle, nicht mit CX-Rumprundung sondern mit den Rohmaßen aufgebaut.</summary>
public sealed class CxMeasureRow
{
    public required CxNodeViewModel Node { get; init; }
    public required string Section { get; init; }
    public required string Feature { get; init; }
    public required string Name { get; init; }
    public double? Nominal { get; init; }
    public double? Actual { get; init; }
    public double? Deviation => Actual is { } a && Nominal is { } n ? a - n : null;
    public double? Lower { get; init; }
    public double? Upper { get; init; }
    public bool? InTolerance => Node.Node.Dimension?.InTolerance;

    public string Status => Node.Node.NoResult
        ? L.T("CX::kein Ergebnis")
        : Node.Node.Dimension is null ? L.T("CX::ohne Werte")
        : Node.Node.Dimension.InTolerance == true ? L.T("CX::in Toleranz")
        : Node.Node.Dimension.InTolerance == false ? L.T("CX::außerhalb") : L.T("CX::ohne Toleranz");

    public Brush StatusBrush => Node.TagBrush;
    public string SearchText => $"{Section} {Feature} {Name} {Status}";
}

/// <summary>Die farbigen Balken des Histogramms in der Schmalansicht der Maß-Tabelle.</summary>
public sealed record HistogramBar(double Height, Brush Fill, string ToolTip);

/// <summary>Flagge an einem Punkt – die CX-Deviation-Flaggen (WidgetElement, WoExtControls.dll).
/// Anders als die älteren Sonden feststehend: sie liegt im Raum, dreht sich mit dem Modell und
/// läuft beim Zoomen nicht weg. <c>Offset</c> ist der vom Nutzer verschobene Pixelabstand des
/// Namensschilds.</summary>
public sealed class DeviationFlag(int number, Vec3d world, double value, Color color, FlagKind kind = FlagKind.Manual)
    : System.ComponentModel.INotifyPropertyChanged
{
    private bool _visible = true;
    private static long _nextId;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value)
                return;
            _visible = value;
            PropertyChanged?.Invoke(this, new(nameof(Visible)));
            VisibleChanged?.Invoke(this);
        }
    }

    /// <summary>Das Blatt setzt dies auf sein erneutes Einfärben (51.13.2) und löst die Haken von
    /// der Liste – die Flagge selbst kennt die Wolke nicht.</summary>
    public Action<DeviationFlag>? VisibleChanged { get; set; }

    /// <summary>Die per Ziehen verschobene Lage des Namensschilds; die Flaggen eines Knotens teilen
    /// sich die ihres Schilds (WidgetElement.updateCenterFlag).</summary>
    public System.Numerics.Vector2? Offset { get; set; }

    /// <summary>Die durchgereichte ID unserer Liste – ein neuer Wert geht verloren.</summary>
    public long Id { get; private init; } = ++_nextId;

    /// <summary>Dieselbe Flagge mit neuem Wert und neuer Stufe – Id, Sichtbarkeit und Schildlage
    /// bleiben, sonst springt der Haken in der Maß-Tabelle nach einem Neusetzen auf sichtbar.</summary>
    public DeviationFlag With(double newValue, Color newColor) =>
        new(Number, World, newValue, newColor, Kind) { Id = Id, _visible = _visible, Offset = Offset, VisibleChanged = VisibleChanged };

    /// <summary>Neue Nummer bei gleicher Lage – das Schild schreiben andere Flaggen nieder, die ihr
    /// Ziffernfenster dazunehmen, und CX fragt vor dem Nachbarzeichnen nach (WoExtControls.dll,
    /// updateCenterFlag; 53.10).</summary>
    public DeviationFlag WithNumber(int newNumber) =>
        new(newNumber, World, Value, Color, Kind) { Id = Id, _visible = _visible, Offset = Offset, VisibleChanged = VisibleChanged };

    public int Number { get; } = number;

    /// <summary>Warum die Flagge da ist – nur die manuelle ist ein Klick des Nutzers (53.10).</summary>
    public FlagKind Kind { get; } = kind;
    public Vec3d World { get; } = world;
    public double Value { get; set; } = value;
    public Color Color { get; set; } = color;
    public Brush Brush => new SolidColorBrush(Color);

    public string ValueText => MeasureFormat.SignedLength(Value);
    public string Label => $"{Number}   {ValueText}";
    public string Coordinates => $"X {MeasureFormat.Length(World.X)}  Y {MeasureFormat.Length(World.Y)}  Z {MeasureFormat.Length(World.Z)}";
}
