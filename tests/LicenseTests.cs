/*
 * Checks how LicenseClient reads and writes license.json in the product data directory. The cases
 * cover trial length and expiry, a hand-edited file that must not unlock, and the messages
 * ActivateAsync returns. Every test rewrites or deletes that one shared file before it builds a
 * client, so each client sees only the state its test wrote.
 */
using TalleTec.Services;

namespace TalleTec.Tests;

public class LicenseTests
{
    private static string StatePath => Path.Combine(ProductInfo.DataDirectory, "license.json");

    /// <summary>
    /// Writes a state file holding only trialStarted, placed the given span in the past. A negative
    /// span places it in the future. The "O" format keeps the offset so it reads back exactly.
    /// </summary>
    private static LicenseClient WithTrialStarted(TimeSpan ago, string? server = null)
    {
        Directory.CreateDirectory(ProductInfo.DataDirectory);
        var started = DateTimeOffset.Now - ago;
        // Doubled braces are literal braces in the interpolated string.
        File.WriteAllText(StatePath, $"{{\"trialStarted\": \"{started:O}\"}}");
        return server is null ? new LicenseClient() : new LicenseClient(server);
    }

    [Fact]
    public void A_fresh_start_begins_the_seven_day_trial()
    {
        // With no state file, the client starts a new trial.
        if (File.Exists(StatePath)) File.Delete(StatePath);

        var license = new LicenseClient();

        Assert.True(license.IsOnTrial);
        Assert.True(license.IsUsable);
        Assert.False(license.IsLicensed);
        Assert.Equal(7, license.TrialDaysLeft);
        Assert.Equal("TRIAL", license.Badge);
        Assert.Equal("7 days left in trial", license.Summary);
        // The start is stamped, so the next run counts from the same moment.
        Assert.Equal(license.State.TrialStarted, new LicenseClient().State.TrialStarted);
    }

    [Fact]
    public void The_last_day_and_after_it()
    {
        // 6.5 days into a 7-day trial leaves half a day, which counts as 1 day left and reads
        // "Trial ends today".
        var lastDay = WithTrialStarted(TimeSpan.FromDays(6.5));
        Assert.True(lastDay.IsUsable);
        Assert.Equal(1, lastDay.TrialDaysLeft);
        Assert.Equal("Trial ends today", lastDay.Summary);

        // Eight days in, the remaining time is about minus one day: TrialDaysLeft stays at 0 while
        // TrialRemaining goes negative.
        var expired = WithTrialStarted(TimeSpan.FromDays(8));
        Assert.False(expired.IsUsable);
        Assert.True(expired.IsTrialExpired);
        Assert.Equal(0, expired.TrialDaysLeft);
        Assert.True(expired.TrialRemaining < TimeSpan.Zero);
    }

    [Fact]
    public void A_start_date_in_the_future_does_not_lengthen_the_trial()
    {
        // A start 30 days ahead would give 37 days; the count still shows only 7.
        var license = WithTrialStarted(TimeSpan.FromDays(-30));
        Assert.Equal(7, license.TrialDaysLeft);
    }

    [Fact]
    public void A_hand_written_licence_file_does_not_unlock()
    {
        // Both files below carry an expired trial, so only the license fields could make the
        // client usable.
        var trialOver = DateTimeOffset.Now - TimeSpan.FromDays(8);
        LicenseClient Written(string key, DateTimeOffset lastChecked)
        {
            // Every field claims an active, checked license; only the key and lastChecked differ
            // between the two cases.
            File.WriteAllText(StatePath, $"{{\"key\":\"{key}\",\"status\":\"active\",\"deviceOk\":true,\"lastCheckOk\":true," +
                $"\"lastChecked\":\"{lastChecked:O}\",\"trialStarted\":\"{trialOver:O}\"}}");
            return new LicenseClient();
        }

        var noKey = Written("", DateTimeOffset.Now.AddHours(-1));
        // A lastChecked 70 years ahead must not count as a recent good check.
        var checkedInTheFuture = Written("DT-AAAA-BBBB-CCCC-DDDD", DateTimeOffset.Now.AddYears(70));
        foreach (var license in new[] { noKey, checkedInTheFuture })
        {
            Assert.False(license.IsLicensed);
            Assert.False(license.IsUsable);
            Assert.Equal("LOCKED", license.Badge);
        }
    }

    [Fact]
    public async Task Activation_messages()
    {
        var license = WithTrialStarted(TimeSpan.FromDays(8));
        // A blank key is rejected before any request is made.
        Assert.Equal("Paste your license key first.", await license.ActivateAsync("  ", null));

        // The site stand-in refuses every key, with its reason.
        Assert.Equal("This key is not valid.", await license.ActivateAsync("DT-AAAA-BBBB-CCCC-DDDD", null));
        Assert.False(license.IsUsable);

        // Port 9 on loopback is used as a server address; the test relies on nothing answering
        // there.
        var offline = WithTrialStarted(TimeSpan.FromDays(8), "http://127.0.0.1:9");
        Assert.Equal("Could not reach the license server. Check the connection and try again.",
            await offline.ActivateAsync("DT-AAAA-BBBB-CCCC-DDDD", null));
    }
}
