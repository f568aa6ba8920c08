/*
 * Saves AppSettings through SettingsStore, loads them back from its file, and checks that the
 * popup restores its view from them and writes changes back. The tests share that one settings
 * file, and each saves or writes it before loading.
 */
namespace TalleTec.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_survive_a_restart()
    {
        var profile = new WatchProfile { Customer = "Acme", Hosts = [new WatchHost { Host = "127.0.0.1", Name = "loop" }] };
        SettingsStore.Save(new AppSettings { HistoryEnabled = true, Workspace = true, ActiveProfileId = profile.Id, Profiles = [profile] });

        var loaded = SettingsStore.Load();

        Assert.True(loaded.HistoryEnabled);
        Assert.True(loaded.Workspace);
        Assert.Equal(profile.Id, loaded.ActiveProfileId);
        // Both Single calls fail unless the load returns exactly one profile with exactly one
        // host, so any duplicated entries would show here.
        Assert.Equal("loop", Assert.Single(Assert.Single(loaded.Profiles).Hosts).Name);
    }

    [Fact]
    public void The_window_comes_back_with_its_view_and_workspace()
    {
        var profile = new WatchProfile { Customer = "Acme", Hosts = [new WatchHost { Host = "127.0.0.1" }, new WatchHost { Host = "127.0.0.2" }] };
        SettingsStore.Save(new AppSettings { Workspace = true, ActiveProfileId = profile.Id, Profiles = [profile] });

        using var ping = new PingMonitorService();
        using var popup = new PopupForm(ping);
        var pinged = new List<string>();
        // The count of two matches the two hosts. The IsSet check lets later samples still reach
        // the list without signalling again, since signalling a CountdownEvent that is already at
        // zero throws.
        using var round = new CountdownEvent(2);
        ping.SampleReceived += s =>
        {
            lock (pinged) pinged.Add(s.Host);
            if (!round.IsSet) round.Signal();
        };
        popup.RestoreUi(SettingsStore.Load());
        ping.Enabled = true;

        Assert.True(popup.IsWorkspace);
        Assert.True(round.Wait(TimeSpan.FromSeconds(5)));
        ping.Enabled = false;
        // The two hosts answer in no fixed order, so the first two samples are sorted ordinally
        // before they are compared.
        lock (pinged) Assert.Equal(["127.0.0.1", "127.0.0.2"], pinged.Take(2).OrderBy(h => h, StringComparer.Ordinal));

        popup.SetWorkspace(false);
        Assert.False(SettingsStore.Load().Workspace);
    }

    [Fact]
    public void A_corrupt_file_gives_defaults()
    {
        // The data directory may not exist on a fresh run, and writing the file would fail without
        // it.
        Directory.CreateDirectory(ProductInfo.DataDirectory);
        File.WriteAllText(SettingsStore.FilePath, "{ this is not json");

        var loaded = SettingsStore.Load();

        Assert.False(loaded.HistoryEnabled);
        Assert.False(loaded.Workspace);
        Assert.Empty(loaded.Profiles);
    }
}
