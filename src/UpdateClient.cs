/*
 * Asks the configured site for its published version and offers an update when that version is
 * newer than this copy. CheckAsync separates a site that did not answer from one that answered
 * without a usable version. Dismissed versions are kept one per line in a text file under the data
 * directory. IsDismissed and Dismiss read that file fresh on every call, and Dismiss appends a
 * version only when it is not already listed.
 */
using System.Net.Http;
using System.Text.Json;
using TalleTec.Services;

namespace TalleTec;

/// <summary>A published version newer than this copy.</summary>
internal sealed record UpdateOffer(string Version, string DownloadUrl);

/// <summary>
/// Reached is false when the site did not answer (Error says why); Reached with an Error means it
/// answered without a published version.
/// </summary>
internal sealed record UpdateCheckResult(bool Reached, UpdateOffer? Offer, string? Error);

/// <summary>Asks the site which version is published: GET {server}/api/version → {"version", "url"}.</summary>
internal sealed class UpdateClient(Func<string?> server)
{
    /// <summary>
    /// Shared by all instances; a check waits at most ten seconds before timing out.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static string DismissedPath => Path.Combine(ProductInfo.DataDirectory, "dismissed-updates.txt");

    /// <summary>
    /// Returns Reached false only for network failures. Every answer from the site, including an
    /// error status or an unreadable body, gives Reached true.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync()
    {
        var site = server()?.TrimEnd('/');
        string text;
        try
        {
            // ConfigureAwait(true) resumes on the caller's context.
            using var response = await Http.GetAsync(site + "/api/version").ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
                return new UpdateCheckResult(true, null, $"The site has no published version ({(int)response.StatusCode}).");
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new UpdateCheckResult(false, null, "The site did not respond.");
        }

        string? published, url;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // GetString throws InvalidOperationException when the property is not a JSON string,
            // and the catch below treats that like a missing property.
            published = doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
            url = doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            published = url = null;
        }
        // A missing or unparsable version becomes an empty string, which fails TryParse and gives
        // the "could not be read" result.
        if (!Version.TryParse(ProductInfo.StripBuildMetadata(published ?? ""), out var latest))
            return new UpdateCheckResult(true, null, "The site's version answer could not be read.");

        // Compared as versions, so 1.10.0 is newer than 1.9.0.
        var newer = Version.TryParse(ProductInfo.VersionLabel, out var current) && latest > current;
        // If this copy's own version label does not parse, no offer is made. Without a "url" in
        // the answer, the download address falls back to site + "/download".
        return new UpdateCheckResult(true,
            newer ? new UpdateOffer(published!.Trim(), string.IsNullOrWhiteSpace(url) ? site + "/download" : url!) : null,
            null);
    }

    /// <summary>
    /// Comparison uses the trimmed text, so " 1.2.0 " matches a stored "1.2.0".
    /// </summary>
    public bool IsDismissed(string version) => ReadDismissed().Contains(version.Trim());

    public void Dismiss(string version)
    {
        // Skipping versions already listed keeps the file from holding duplicates.
        if (IsDismissed(version)) return;
        try
        {
            Directory.CreateDirectory(ProductInfo.DataDirectory);
            // Write failures are ignored, so the same version may be offered again on a later
            // check.
            File.AppendAllText(DismissedPath, version.Trim() + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static void OpenDownload(string url) => LicenseClient.OpenUrl(url);

    private static HashSet<string> ReadDismissed()
    {
        try
        {
            // Blank lines are dropped, and a missing or unreadable file gives an empty set.
            return new HashSet<string>(File.ReadAllLines(DismissedPath).Select(l => l.Trim()).Where(l => l.Length > 0));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
