using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// GPU time of the viewport's frames through D3D11 timestamp queries. A result is read one frame
/// later without waiting, so measuring never stalls the pipeline; while one is outstanding, frames
/// are not measured.
/// </summary>
public sealed class GpuTimer : IDisposable
{
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11Query? _disjoint, _begin, _end;
    private bool _pending;

    public GpuTimer(ID3D11Device device, ID3D11DeviceContext context)
    {
        _context = context;
        try
        {
            _disjoint = device.CreateQuery(new QueryDescription(QueryType.TimestampDisjoint, QueryFlags.None));
            _begin = device.CreateQuery(new QueryDescription(QueryType.Timestamp, QueryFlags.None));
            _end = device.CreateQuery(new QueryDescription(QueryType.Timestamp, QueryFlags.None));
        }
        catch (SharpGenException)
        {
            // A driver without timestamp queries leaves the timer switched off.
            _disjoint?.Dispose(); _begin?.Dispose();
            _disjoint = _begin = _end = null;
        }
    }

    /// <summary>True when the device answers timestamp queries.</summary>
    public bool TimestampAvailable => _end is not null;

    /// <summary>GPU milliseconds of the last measured frame; 0 before the first result.</summary>
    public double LastMs { get; private set; }

    public void Begin()
    {
        Poll();
        if (!TimestampAvailable || _pending) return;
        _context.Begin(_disjoint!);
        _context.End(_begin!);
    }

    public void End()
    {
        if (!TimestampAvailable || _pending) return;
        _context.End(_end!);
        _context.End(_disjoint!);
        _pending = true;
    }

    /// <summary>Takes the outstanding result when the GPU has it; a disjoint interval is dropped.</summary>
    private unsafe void Poll()
    {
        if (!_pending) return;
        QueryDataTimestampDisjoint clock;
        ulong begin, end;
        if (_context.GetData(_disjoint!, (IntPtr)(&clock), (uint)sizeof(QueryDataTimestampDisjoint), AsyncGetDataFlags.DoNotFlush) != Result.Ok
            || _context.GetData(_begin!, (IntPtr)(&begin), sizeof(ulong), AsyncGetDataFlags.DoNotFlush) != Result.Ok
            || _context.GetData(_end!, (IntPtr)(&end), sizeof(ulong), AsyncGetDataFlags.DoNotFlush) != Result.Ok)
            return;
        _pending = false;
        if (!clock.Disjoint && clock.Frequency > 0) LastMs = (end - begin) * 1000.0 / clock.Frequency;
    }

    public void Dispose()
    {
        _disjoint?.Dispose();
        _begin?.Dispose();
        _end?.Dispose();
    }
}
