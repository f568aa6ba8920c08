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
        Assert.Equal("loop", Assert.Single(Assert.Single(loaded.Profiles).Hosts).Name);
    }

    [Fact]
    public void A_corrupt_file_gives_defaults()
    {
        Directory.CreateDirectory(ProductInfo.DataDirectory);
        File.WriteAllText(SettingsStore.FilePath, "{ this is not json");

        var loaded = SettingsStore.Load();

        Assert.False(loaded.HistoryEnabled);
        Assert.False(loaded.Workspace);
        Assert.Empty(loaded.Profiles);
    }
}
