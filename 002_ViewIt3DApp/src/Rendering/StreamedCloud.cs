using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using ViewIt3D.Core.Streaming;
using static Vortice.Direct3D11.D3D11;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// A cloud rendered WITHOUT loading it: the V3DO octree cache walked on demand, with a
/// per-frame screen-space error budget (renders until the node error is at most ONE PIXEL),
/// a VRAM budget, LRU eviction and a bounded prefetch queue. Only the visible, needed tiles
/// ever come off the disk; decoded nodes live in per-node GPU buffers. Always exact (the
/// error tolerance, not an arbitrary point count, drives the detail).
/// </summary>
public sealed class StreamedCloud : IDisposable
{
    private readonly ID3D11Device _device;
    private long _residentBytes;
    private bool _disposed;

    /// <summary>GPU-resident node: its own buffer + SRV (one node = one draw call).</summary>
    internal sealed class ResidentNode : IDisposable
    {
        public ResidentNode(ID3D11Buffer buffer, ID3D11ShaderResourceView view, uint count)
        {
            Buffer = buffer; View = view; Count = count;
        }
        public ID3D11Buffer Buffer { get; }
        public ID3D11ShaderResourceView View { get; }
        public uint Count { get; }
        public long LastUsed { get; set; }
        /// <summary>
        /// Used to take the node's share back off _residentBytes when it is evicted.
        /// </summary>
        public long Bytes => Count * 20L;
        public void Dispose()
        {
            View.Dispose();
            Buffer.Dispose();
        }
    }

    private readonly Dictionary<int, ResidentNode> _resident = new();
    private readonly object _sync = new();
    private readonly Dictionary<int, double> _pending = new(); // node id → best priority
    private readonly HashSet<int> _loading = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Task> _workers = new();

    /// <summary>Fires when nodes became resident (GPU buffers ready) — the renderer redraws.</summary>
    public event Action? NodeLoaded;

    public StreamedCloud(ID3D11Device device, OctreeCache cache, long budgetBytes)
    {
        _device = device;
        Cache = cache;
        BudgetBytes = budgetBytes;
        // Three loader workers. Request wakes at most three of them.
        for (int i = 0; i < 3; i++) _workers.Add(Task.Run(WorkerLoop));
        // The root is declared by construction → load it immediately.
        Request(new[] { (cache.Header.Root, double.MaxValue) });
    }

    public OctreeCache Cache { get; }
    public long BudgetBytes { get; set; }
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic in 32-bit processes. Writes happen under
    /// _sync.
    /// </summary>
    public long ResidentBytes => Interlocked.Read(ref _residentBytes);
    public int ResidentNodes { get { lock (_sync) return _resident.Count; } }
    public bool IsLoading { get { lock (_sync) return _pending.Count > 0 || _loading.Count > 0; } }

    internal bool TryGet(int node, long frame, out ResidentNode resident)
    {
        lock (_sync)
        {
            // Stamping LastUsed with the drawing frame keeps this node out of that frame's
            // eviction.
            if (_resident.TryGetValue(node, out resident!))
            { resident.LastUsed = frame; return true; }
            return false;
        }
    }

    internal bool IsResident(int node) { lock (_sync) return _resident.ContainsKey(node); }

    /// <summary>
    /// Prioritized prefetch: while the traversal runs, the loader takes the HIGHEST-priority
    /// node — children whose parent is visible AND not yet accurate, nearest-first. The queue
    /// is REPLACED every frame, and workers pick the most useful tile as soon as the
    /// traversal requests it (that is what keeps the viewer scrolling).
    /// </summary>
    public void Request(IEnumerable<(int Node, double Priority)> requests)
    {
        int added = 0;
        lock (_sync)
        {
            // The previous frame's queue is discarded. A node that is not requested again is not
            // loaded from it.
            _pending.Clear();
            foreach (var (node, priority) in requests)
            {
                // Nodes already resident or in flight are skipped, so no node is decoded twice at
                // the same time.
                if (_resident.ContainsKey(node) || _loading.Contains(node)) continue;
                _pending[node] = priority;
                added++;
            }
        }
        // Extra permits would only wake loops that find the queue empty.
        if (added > 0) _signal.Release(Math.Min(added, 3));
    }

    /// <summary>Frees the LRU tiles (never the root) down to 90 % of the budget.</summary>
    public void Evict(long frame)
    {
        var toFree = new List<ResidentNode>();
        lock (_sync)
        {
            if (_residentBytes <= BudgetBytes) return;
            // Only nodes not used in this frame are candidates, oldest first. ToList takes the
            // list up front because the dictionary changes inside the loop.
            foreach (var (node, rn) in _resident
                         .Where(kv => kv.Value.LastUsed < frame && kv.Key != Cache.Header.Root)
                         .OrderBy(kv => kv.Value.LastUsed)
                         .ToList())
            {
                // Freeing down to 90 % rather than 100 % avoids evicting again every frame. With a
                // budget of 1000 MB, eviction starts above 1000 and stops at or below 900.
                if (_residentBytes <= BudgetBytes * 0.9) break;
                _resident.Remove(node);
                _residentBytes -= rn.Bytes;
                toFree.Add(rn);
            }
        }
        // GPU buffers are released OUTSIDE the lock (the render thread holds it while drawing).
        foreach (var rn in toFree) rn.Dispose();
    }

    private async Task WorkerLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await _signal.WaitAsync(_stop.Token); }
            catch (OperationCanceledException) { break; }
            int node;
            lock (_sync)
            {
                // If the queue was replaced in the meantime, the permit finds nothing and the loop
                // goes back to waiting.
                if (_pending.Count == 0) continue;
                // Highest-priority pending node first: the priority is the node's best
                // on-screen error, so the most useful tile travels first.
                node = _pending.MaxBy(kv => kv.Value).Key;
                _pending.Remove(node);
                // Another worker may have taken this node between the request and now.
                if (_resident.ContainsKey(node) || _loading.Contains(node)) continue;
                _loading.Add(node);
            }
            try
            {
                // Disk read, decode and GPU upload run outside the lock, so traversal and drawing
                // are not held up.
                // The node's points come off the disk in the 20-byte PackedPoint layout that PointVS
                // reads, so they go up unchanged.
                var points = Cache.ReadNode(node);
                byte[] raw = new byte[points.Length * PackedPoint.Size];
                MemoryMarshal.AsBytes(points.AsSpan()).CopyTo(raw);
                var buffer = _device.CreateBuffer(raw, BindFlags.ShaderResource, ResourceUsage.Default,
                    CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, PackedPoint.Size);
                var view = _device.CreateShaderResourceView(buffer, new ShaderResourceViewDescription
                {
                    Format = Vortice.DXGI.Format.Unknown,
                    ViewDimension = ShaderResourceViewDimension.Buffer,
                    BufferEx = { FirstElement = 0, NumElements = (uint)points.Length, Flags = BufferExtendedShaderResourceViewFlags.None },
                });
                lock (_sync)
                {
                    // After Dispose nothing else frees these buffers, so they are released here.
                    // The finally block still clears _loading.
                    if (_disposed) { view.Dispose(); buffer.Dispose(); break; }
                    _resident[node] = new ResidentNode(buffer, view, (uint)points.Length);
                    _residentBytes += (long)raw.Length;
                }
                NodeLoaded?.Invoke();
                Evict(0); // the renderer passes the real frame; re-evicted each frame
            }
            catch (ObjectDisposedException) { break; }
            catch { /* a corrupt node never crashes the viewer — it just stays unresident */ }
            finally
            {
                // Runs on every exit, including failures, so the node can be requested again.
                lock (_sync) _loading.Remove(node);
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Workers still running after two seconds find _disposed set and release their own
        // buffers.
        try { Task.WaitAll(_workers.ToArray(), 2000); } catch (AggregateException) { }
        lock (_sync)
        {
            _disposed = true; // a worker may register into the emptied dict afterwards — must not happen
            foreach (var (_, rn) in _resident) rn.Dispose();
            _resident.Clear();
            _residentBytes = 0;
        }
        // Closed last. A worker still reading from it stops on ObjectDisposedException.
        Cache.Dispose();
    }
}
