/*
 * Checks UpdateClient against a version file that Publish writes or deletes before each check. It
 * also checks that dismissed versions are remembered across client instances.
 */
namespace TalleTec.Tests;

public class UpdateTests
{
    /// <summary>
    /// LAB_VERSION_FILE overrides where the published version is written; otherwise it goes to
    /// version.json in the working directory.
    /// </summary>
    private static readonly string VersionFile = Environment.GetEnvironmentVariable("LAB_VERSION_FILE") ?? "version.json";

    private static Task<UpdateCheckResult> Publish(string? version)
    {
        if (version is null) File.Delete(VersionFile);
        else File.WriteAllText(VersionFile, $"{{\"version\": \"{version}\", \"url\": \"http://localhost:3000/download\"}}");
        return new UpdateClient(() => Services.LicenseClient.Site).CheckAsync();
    }

    [Fact]
    public async Task A_newer_published_version_is_offered()
    {
        var result = await Publish("9.9.9");
        Assert.True(result.Reached);
        Assert.Equal(new UpdateOffer("9.9.9", "http://localhost:3000/download"), result.Offer);
    }

    [Fact]
    public async Task The_running_version_is_up_to_date()
    {
        var result = await Publish(ProductInfo.VersionLabel);
        Assert.True(result.Reached);
        Assert.Null(result.Offer);
        Assert.Null(result.Error);
    }

    [Fact]
    public async Task Nothing_published_and_no_site()
    {
        var none = await Publish(null);
        Assert.True(none.Reached);
        Assert.NotNull(none.Error);
        Assert.Null(none.Offer);

        // With no site answering at this endpoint, the result reports Reached as false and carries
        // no offer.
        var unreachable = await new UpdateClient(() => "http://127.0.0.1:9").CheckAsync();
        Assert.False(unreachable.Reached);
        Assert.Null(unreachable.Offer);
    }

    [Fact]
    public void Dismissed_versions_are_remembered()
    {
        // Dismissing needs no site, so the site function returns null. A fresh client that still
        // sees the dismissal shows that it outlives the instance.
        var updates = new UpdateClient(() => null);
        updates.Dismiss("7.7.7");
        Assert.True(new UpdateClient(() => null).IsDismissed("7.7.7"));
        Assert.False(updates.IsDismissed("7.7.8"));
    }
}
