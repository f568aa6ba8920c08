/*
 * Tests the customer workspace model: the summary line, a backup that keeps the active id, and
 * merging a backup or saved tools into local data. It also checks that rebinding the profiles page
 * disposes its old rows. Acme builds a fresh fixture on every call, so tests can change it without
 * affecting each other.
 */
using System.Windows.Forms;
using TalleTec.Controls;
using TalleTec.Services;

namespace TalleTec.Tests;

public class WorkspaceTests
{
    private static WatchProfile Acme() => new()
    {
        Customer = "Acme",
        Hosts = [new WatchHost { Host = "10.77.0.1", Name = "gw" }, new WatchHost { Host = "127.0.0.1" }],
        Tools = new CustomerTools
        {
            Scan = new SavedScan { Cidr = "10.77.0.0/24", Hits = [new ScanHit("10.77.0.1", 1, false, true, "F4:BD:9E:77:00:01", "gw.netbench.test")] },
        },
    };

    [Fact]
    public void Summary_counts_hosts_and_names_the_last_scan()
    {
        // The summary counts the hosts and names the last scan's range. The flag adds the customer
        // name in front, and a profile with no hosts gives No hosts.
        Assert.Equal("2 hosts · last scan 10.77.0.0/24", WatchProfile.Summary(Acme(), false));
        Assert.Equal("Acme · 2 hosts · last scan 10.77.0.0/24", WatchProfile.Summary(Acme(), true));
        Assert.Equal("No hosts", WatchProfile.Summary(new WatchProfile { Customer = "Empty" }, false));
    }

    [Fact]
    public void Backup_restores_by_merge_and_by_replace()
    {
        var other = new WatchProfile { Customer = "Beta", Hosts = [new WatchHost { Host = "10.0.0.5" }] };
        var file = ProfileBackup.Serialize([Acme(), other], other.Id);

        Assert.True(ProfileBackup.TryRead(file, out var restored, out var active));
        Assert.Equal(other.Id, active);
        var acme = restored.Single(p => p.Customer == "Acme");
        Assert.Equal(["10.77.0.1", "127.0.0.1"], acme.Hosts.Select(h => h.Host));
        Assert.Equal("gw", acme.Hosts[0].Name);
        var hit = Assert.Single(acme.Tools.Scan!.Hits);
        Assert.Equal(new ScanHit("10.77.0.1", 1, false, true, "F4:BD:9E:77:00:01", "gw.netbench.test"), hit);

        // Merge keeps what is here and takes the file's hosts and scan for a matching name.
        var local = new List<WatchProfile>
        {
            new() { Customer = "acme", Hosts = [new WatchHost { Host = "1.1.1.1" }] },
            new() { Customer = "Local only" },
        };
        var merged = ProfileBackup.Merge(local, restored);
        // Customer names match regardless of case, and the local spelling is kept. Local-only
        // profiles stay where they are, and profiles found only in the file are appended after
        // them.
        Assert.Equal(["acme", "Local only", "Beta"], merged.Select(p => p.Customer));
        // The matched profile's own host is replaced by the file's two hosts rather than added to
        // them.
        Assert.Equal(["10.77.0.1", "127.0.0.1"], merged[0].Hosts.Select(h => h.Host));
        Assert.True(merged[0].Tools.HasContent());
    }

    [Fact]
    public void A_file_of_another_kind_is_refused()
    {
        // A valid JSON file of a different kind is refused just like text that is not JSON.
        Assert.False(ProfileBackup.TryRead("{\"kind\":\"something-else\",\"profiles\":[{\"customer\":\"X\"}]}", out _, out _));
        Assert.False(ProfileBackup.TryRead("not json", out _, out _));
    }

    [Fact]
    public void Merging_tools_fills_only_what_is_missing()
    {
        var saved = new CustomerTools { Scan = new SavedScan { Cidr = "10.0.0.0/24" } };
        // Assert.Same shows that the saved scan object itself is taken when the target has none,
        // and that the target's own scan wins otherwise.
        Assert.Same(saved.Scan, CustomerTools.Merge(new CustomerTools(), saved).Scan);
        var own = new CustomerTools { Scan = new SavedScan { Cidr = "192.168.1.0/24" } };
        Assert.Same(own.Scan, CustomerTools.Merge(own, saved).Scan);
    }

    [Fact]
    public void Rebinding_the_workspace_list_disposes_the_old_rows()
    {
        using var page = new ProfilesPage();
        page.Bind([Acme()]);
        var list = Ui.Field<FlowLayoutPanel>(page, "_customers");
        var old = list.Controls.Cast<Control>().ToList();

        page.Bind([Acme(), new WatchProfile { Customer = "Beta" }]);

        // Rebinding disposes every previous row, and the list then holds one row per newly bound
        // profile.
        Assert.All(old, row => Assert.True(row.IsDisposed));
        Assert.Equal(2, list.Controls.Count);
    }
}
