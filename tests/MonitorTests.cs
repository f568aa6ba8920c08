/*
 * Tests the monitoring pieces on the lab machine. They read the LAN adapter, work out the tray
 * badge from the latest ping samples, check that the ping service sends once per target and stops
 * when disabled, and check the support text built from a pasted watch list.
 */
using TalleTec.Services;

namespace TalleTec.Tests;

public class MonitorTests
{
    /// <summary>
    /// A successful sample has 1 ms latency; a failed one has null latency and the text "timeout".
    /// </summary>
    private static PingSample Sample(string host, bool ok) => new(host, ok, ok ? 1 : null, ok ? "1 ms" : "timeout", DateTimeOffset.Now);

    [Fact]
    public void Lan_reading_finds_the_lab_adapter()
    {
        var lan = NetworkInfoService.ReadLan();

        Assert.NotNull(lan);
        Assert.Equal("10.77.0.10", lan!.Ip);
        Assert.Equal("255.255.255.0", lan.Subnet);
        Assert.Equal(24, lan.Prefix);
        Assert.Equal("10.77.0.0/24", lan.Cidr);
        Assert.Equal("10.77.0.1", lan.Gateway);
        // The MAC must be six upper-case hex pairs joined by colons.
        Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", lan.Mac);
        Assert.Contains("127.0.0.1", lan.DnsServers);
    }

    [Fact]
    public void Badge_follows_the_latest_samples()
    {
        // The second host has no Name, so the tooltip has to show its address.
        var watched = new List<WatchHost> { new() { Host = "127.0.0.1", Name = "loop" }, new() { Host = "10.77.0.99" } };
        var latest = new Dictionary<string, PingSample>();

        // With no samples yet, the badge is Idle.
        Assert.Equal(TrayBadge.Idle, PopupForm.BadgeFor("10.77.0.1", "127.0.0.1", watched, latest).Badge);

        latest["10.77.0.1"] = Sample("10.77.0.1", true);
        latest["127.0.0.1"] = Sample("127.0.0.1", true);
        latest["10.77.0.99"] = Sample("10.77.0.99", true);
        Assert.Equal(TrayBadge.Ok, PopupForm.BadgeFor("10.77.0.1", "127.0.0.1", watched, latest).Badge);

        // One watched host down while the gateway is up gives Warn, and the tooltip names that
        // host within 63 characters.
        latest["10.77.0.99"] = Sample("10.77.0.99", false);
        var (badge, tip) = PopupForm.BadgeFor("10.77.0.1", "127.0.0.1", watched, latest);
        Assert.Equal(TrayBadge.Warn, badge);
        Assert.Contains("10.77.0.99", tip);
        Assert.True(tip.Length <= 63);

        // A failed gateway sample outranks everything else and gives Down.
        latest["10.77.0.1"] = Sample("10.77.0.1", false);
        Assert.Equal(TrayBadge.Down, PopupForm.BadgeFor("10.77.0.1", "127.0.0.1", watched, latest).Badge);
    }

    [Fact]
    public async Task Ping_service_samples_its_targets_until_stopped()
    {
        using var service = new PingMonitorService();
        var samples = new List<PingSample>();
        var first = new TaskCompletionSource<bool>();
        service.SampleReceived += s =>
        {
            // Samples may arrive on another thread, so the list is locked.
            lock (samples) samples.Add(s);
            first.TrySetResult(true);
        };
        // The blank entry and the repeated address must be dropped; the single sample asserted
        // below depends on that.
        service.SetTargets(["127.0.0.1", "", "127.0.0.1"]);
        service.Enabled = true;

        await first.Task.WaitAsync(TimeSpan.FromSeconds(5));
        service.Enabled = false;
        // Waiting longer than one interval after disabling shows whether a second round of pings
        // would still fire.
        await Task.Delay(PingMonitorService.IntervalMs + 500);

        lock (samples)
        {
            var sample = Assert.Single(samples);
            Assert.Equal("127.0.0.1", sample.Host);
            Assert.True(sample.Success);
        }
    }

    [Fact]
    public void Support_info_names_the_pasted_watch_list()
    {
        // "host = name" gives a named entry; a bare address gives one without a name.
        var watch = HostText.ParseNamedList("127.0.0.1 = loop\n10.77.0.99");
        var text = SupportDump.Build("1.0.0", DateTimeOffset.Now, "Acme", "tech", NetworkInfoService.ReadLan(), "PC", "127.0.0.1",
            null, null, watch.Select(w => (w.Name ?? "", w.Host, (PingSample?)null)).ToList());

        Assert.Contains("Gateway     10.77.0.1", text);
        Assert.Contains("Public IP   127.0.0.1", text);
        Assert.Contains("  loop (127.0.0.1)", text);
        // A host with no sample yet is shown as waiting after its padded address.
        Assert.Matches(@"\n  10\.77\.0\.99 +waiting", text);
    }
}
