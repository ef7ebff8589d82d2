namespace ViewIt3D.Core.Services;

/// <summary>One measured run: what ran (a file extension or a job key), its size and its duration.</summary>
public sealed record LoadRecord(string Key, long Size, double Seconds);

/// <summary>
/// Estimates how long a load or reduction takes from the recent runs of the same kind, as seconds
/// per unit of size.
/// </summary>
public static class LoadTimeEstimator
{
    /// <summary>Runs kept per key; older ones drop out, so the estimate follows the machine.</summary>
    private const int PerKey = 8;

    /// <summary>Null while no run of this key with a size is known.</summary>
    public static double? Estimate(IReadOnlyList<LoadRecord> history, string key, long size)
    {
        var runs = history.Where(r => r.Size > 0 && string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase)).ToList();
        if (runs.Count == 0 || size <= 0) return null;
        return runs.Sum(r => r.Seconds) / runs.Sum(r => (double)r.Size) * size;
    }

    public static void Remember(List<LoadRecord> history, string key, long size, double seconds)
    {
        if (size <= 0 || seconds <= 0) return;
        history.Add(new LoadRecord(key, size, seconds));
        var same = history.Where(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var old in same.Take(same.Count - PerKey)) history.Remove(old);
    }
}
