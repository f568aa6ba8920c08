namespace TalleTec.Services;

/// <summary>
/// Per-host ring buffer of ping samples, collected only while enabled; disabling clears.
/// </summary>
internal sealed class PingHistoryStore
{
    public const int Capacity = 120;

    private readonly Dictionary<string, List<PingSample>> _byHost = new(StringComparer.OrdinalIgnoreCase);

    public bool Enabled { get; private set; }

    public void SetEnabled(bool enabled)
    {
        Enabled = enabled;
        if (!enabled)
            Clear();
    }

    public void Record(PingSample sample)
    {
        lock (_byHost)
        {
            // Samples arriving while disabled are dropped, not queued. The check is inside the lock,
            // so a disable's Clear cannot run between it and the add.
            if (!Enabled) return;
            if (!_byHost.TryGetValue(sample.Host, out var list))
                _byHost[sample.Host] = list = new List<PingSample>();
            list.Add(sample);
            // Only the newest 120 samples per host are kept, and the oldest are dropped from the
            // front.
            int excess = list.Count - Capacity;
            if (excess > 0)
                list.RemoveRange(0, excess);
        }
    }

    public IReadOnlyList<PingSample> Get(string host)
    {
        // Returns a copy, so callers can enumerate while Record keeps adding.
        lock (_byHost)
            return _byHost.TryGetValue(host, out var list) ? list.ToArray() : Array.Empty<PingSample>();
    }

    public void Remove(string host)
    {
        lock (_byHost)
            _byHost.Remove(host);
    }

    public void Clear()
    {
        lock (_byHost)
            _byHost.Clear();
    }

    public void Clear(string host)
    {
        // Unlike Remove, this keeps the host key with an empty list.
        lock (_byHost)
            if (_byHost.TryGetValue(host, out var list))
                list.Clear();
    }
}
