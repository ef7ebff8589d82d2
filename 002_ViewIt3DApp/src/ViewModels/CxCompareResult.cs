using System.Linq;
using ViewIt3D.Core.Analysis;

namespace ViewIt3D.App.ViewModels;

/// <summary>Der Ausgang eines Compare-Knotens für Fenster, Bericht und Maß-Tabelle.</summary>
public sealed class CxCompareResult
{
    /// <param name="otherSide">Punkte auf der anderen Seite der Ebene – am Ergebnis wegblendbar
    /// (CX-Report-Status „Other side points“).</param>
    public CxCompareResult(SceneObjectViewModel owner, float[] values,
        bool[]? otherSide, IReadOnlyList<int[]?> vertexMaps, float limit,
        float projectAbove, float projectBelow, float range)
    {
        Owner = owner;
        _all = values;
        _vertexMaps = vertexMaps;
        Limit = limit;
        ProjectAbove = projectAbove;
        ProjectBelow = projectBelow;
        if (otherSide is not null)
        {
            _withoutOtherSide = (float[])values.Clone();
            for (var i = 0; i < otherSide.Length && i < values.Length; i++)
            {
                if (!otherSide[i])
                    continue;
                _withoutOtherSide[i] = float.NaN;
                OtherSideCount++;
            }
        }
        HideOtherSide = HasOtherSide;   // die Vorgabe wird freigeschaltet (55.2.2)
        // CX-Stil-Defaults ODER (46) exakt die Projektionstoleranzen, wenn der Import sie kennt (55.7.2)
        Style(NarrowBand(projectAbove, range), NarrowBand(projectBelow, range), range);
        Upload();
    }

    private readonly float[] _all;                  // die Abweichung jeder Messdatei-Vertex
    private readonly float[]? _withoutOtherSide;    // … ohne die der anderen Seite (NaN dort)
    private readonly IReadOnlyList<int[]?> _vertexMaps;

    /// <summary>Je Messdatei die eigenen Messdaten, vor jedem Wegblenden wieder kommend (55.5.5) –
    /// die Maß-Tabelle von CX und ein erneutes Übernehmen färben sie ein.</summary>
    public List<SceneObjectViewModel> HiddenForMap { get; } = new();

    /// <summary>CX rundet die schmale Tonbreite erst ab 1/30 des Messbereichs nach unten
    /// (FUN_00b59df5), davor zählen nur die Grenzstufen – ein Rest-Punkt zwischen 2·tol und 6·tol
    /// bliebe grau.</summary>
    internal static float NarrowBand(float projectTolerance, float range) =>
        projectTolerance > 0 && projectTolerance <= range / 3 ? projectTolerance : range / 10;

    /// <summary>Das Item, dessen Deviation es rechnet.</summary>
    public SceneObjectViewModel Owner { get; }
    public float Limit { get; }
    public float ProjectAbove { get; }
    public float ProjectBelow { get; }

    public bool HasOtherSide => _withoutOtherSide is not null;
    public int OtherSideCount { get; }

    public bool HideOtherSide { get; private set; }

    /// <summary>Die Abweichung, die die Maß-Tabelle mit ihrer Verteilung nimmt (55.7.1).</summary>
    public float[] Values => HideOtherSide && _withoutOtherSide is not null ? _withoutOtherSide : _all;

    /// <summary>Die Deviation-Stile des Knotens – je Compare-Knoten einer (55.3.4).</summary>
    public float Above { get; private set; }
    public float Below { get; private set; }
    public float Range { get; private set; }

    public DeviationStatistics Statistics { get; private set; } = null!;

    public void SetHideOtherSide(bool hide)
    {
        if (!HasOtherSide || hide == HideOtherSide)
            return;
        HideOtherSide = hide;
        Upload();
    }

    /// <summary>Diese Messdateien-Knoten nehmen die App-Färbung (55.5.5) – Punkte der anderen
    /// Seite sind dort ausgeblendet (55.5.9).</summary>
    private void Upload()
    {
        var values = Values;
        Owner.Model.SetDeviation(_vertexMaps
            .Select(map => map is null
                ? values
                : Array.ConvertAll(map, g => values[g])).ToList(), []);
        Count();
    }

    private void Count() =>
        Statistics = Deviation.Statistics(new[] { Values },
            ProjectAbove, ProjectBelow, Limit, 40);

    /// <param name="range">Der Messbereich: Tonbreite wie Wertebereich im Item-Dialog (55.3.5)</param>
    public void Style(float above, float below, float range)
    {
        Range = Math.Max(range, 1e-6f);
        Above = Math.Clamp(above, 0, Range * 0.999f);
        Below = Math.Clamp(below, 0, Range * 0.999f);
        // die Einfärbung an die Punktwolke – jedes ihrer Items kennt Range/Tone für sich
        Owner.Model.DeviationTolerance = Above;
        Owner.Model.DeviationToleranceBelow = Below;
        Owner.Model.DeviationRange = Range;
    }
}
