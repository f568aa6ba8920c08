namespace TalleTec.Models;

/// <summary>A customer workspace: the hosts its monitor watches and its saved checks.</summary>
internal sealed class WatchProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Customer { get; set; } = "";
    public List<WatchHost> Hosts { get; set; } = new();
    public CustomerTools Tools { get; set; } = new();

    /// <summary>
    /// The short line under a workspace, e.g. "3 hosts · last scan 10.77.0.0/24"; with
    /// <paramref name="includeCustomer"/> the customer's name leads it.
    /// </summary>
    public static string Summary(WatchProfile profile, bool includeCustomer)
    {
        var parts = new List<string>();
        if (includeCustomer) parts.Add(profile.Customer);
        var hosts = profile.Hosts?.Count ?? 0;
        parts.Add(hosts == 0 ? "No hosts" : hosts == 1 ? "1 host" : $"{hosts} hosts");
        var cidr = profile.Tools?.Scan?.Cidr;
        if (!string.IsNullOrWhiteSpace(cidr)) parts.Add("last scan " + cidr);
        return string.Join(" · ", parts);
    }
}

/// <summary>One watched host, with an optional friendly label.</summary>
internal sealed class WatchHost
{
    public string Host { get; set; } = "";
    public string? Name { get; set; }
}

/// <summary>A workspace's saved checks: for now, its last scan.</summary>
internal sealed class CustomerTools
{
    public SavedScan? Scan { get; set; }

    public bool HasContent() => Scan is { } scan && (scan.Hits.Count > 0 || !string.IsNullOrWhiteSpace(scan.Cidr));

    /// <summary>Keeps what <paramref name="a"/> holds and fills what it lacks from <paramref name="b"/>.</summary>
    public static CustomerTools Merge(CustomerTools? a, CustomerTools? b) =>
        new() { Scan = a?.Scan is { } scan && a.HasContent() ? scan : b?.Scan ?? a?.Scan };
}

/// <summary>A scan's subnet and the hosts that answered.</summary>
internal sealed class SavedScan
{
    public string Cidr { get; set; } = "";
    public List<ScanHit> Hits { get; set; } = new();
}
