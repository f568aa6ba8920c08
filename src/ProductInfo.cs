namespace TalleTec;

/// <summary>
/// Product identity, kept in one place so the name, site and licensing terms
/// are shared across the app.
/// </summary>
internal static class ProductInfo
{
    public const string Name = "NetBench";

    /// <summary>Number of machines a single license may be activated on.</summary>
    public const int LicenseSeats = 3;

    /// <summary>Shown in the UI as the running build.</summary>
    public static string VersionLabel
    {
        get
        {
            // The file's product version can carry a full SemVer string, which is trimmed here;
            // the assembly version is only a fallback.
            var path = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(path))
            {
                try
                {
                    var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                    var productVersion = versionInfo.ProductVersion;
                    if (!string.IsNullOrWhiteSpace(productVersion))
                        return StripBuildMetadata(productVersion);
                }
                catch (FileNotFoundException)
                {
                }
            }

            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }

    /// <summary>
    /// Resolved once, on first use of the class, and any legacy folder is moved at that point.
    /// </summary>
    public static readonly string DataDirectory = ResolveDataDirectory();

    /// <summary>
    /// Lets the app keep working offline after a successful activation, so a
    /// flaky connection cannot lock people out of their own machine.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    /// <summary>Unactivated runs only: the app works normally, then locks.</summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(7);

    /// <summary>How often the license is rechecked.</summary>
    public static readonly TimeSpan RecheckEvery = TimeSpan.FromHours(6);

    /// <summary>Public site.</summary>
    public const string SiteUrl = "https://product.example";

    /// <summary>Local dev server.</summary>
    public const string LocalSiteUrl = "http://localhost:3000";

    /// <summary>
    /// Moves at most one legacy folder: once the target exists, later candidates are skipped. If
    /// the move fails, the legacy path is used so existing data stays reachable.
    /// </summary>
    private static string ResolveDataDirectory()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var target = Path.Combine(appData, Name);
        foreach (var legacy in new[] { "Netbench", "TalleTec" })
        {
            var source = Path.Combine(appData, legacy);
            if (Directory.Exists(target) || !Directory.Exists(source))
                continue;

            try
            {
                Directory.Move(source, target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Another NetBench build may already be running from the old folder.
                return source;
            }
        }

        return target;
    }

    /// <summary>
    /// Drops the SemVer prerelease and build metadata, so <c>1.0.6-dev+sha</c>
    /// becomes <c>1.0.6</c>.
    /// </summary>
    public static string StripBuildMetadata(string version)
    {
        // Cutting at '+' first matters, since build metadata may hold a dash: " 1.0.6+build-7 "
        // gives "1.0.6", where cutting at '-' first would leave "1.0.6+build".
        var trimmed = version.Trim();
        var plus = trimmed.IndexOf('+');
        if (plus >= 0)
            trimmed = trimmed[..plus];
        var dash = trimmed.IndexOf('-');
        return dash < 0 ? trimmed : trimmed[..dash];
    }
}
