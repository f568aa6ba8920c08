using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using TalleTec.Controls;

namespace TalleTec.Services;

/// <summary>
/// The licence and the trial. The state is kept as JSON in the data folder; a licence counts only
/// while the server has confirmed the key for this PC within the offline grace.
/// </summary>
internal sealed class LicenseClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private static string StatePath => Path.Combine(ProductInfo.DataDirectory, "license.json");

    public LicenseClient() : this(Site)
    {
    }

    /// <summary>For tests only: the same client against another server address.</summary>
    internal LicenseClient(string server)
    {
        Server = server;
        State = Load();
        // The trial starts on the first run; a start date in the future does not lengthen it.
        if (State.TrialStarted is not { } started || started > DateTimeOffset.Now)
        {
            State.TrialStarted = DateTimeOffset.Now;
            Save();
        }
    }

    public LicenseState State { get; private set; }

    /// <summary>The product site for this build: Debug builds talk to the local dev server.</summary>
    public static string Site =>
#if DEBUG
        ProductInfo.LocalSiteUrl;
#else
        ProductInfo.SiteUrl;
#endif

    public string Server { get; }

    public bool IsLicensed =>
        !string.IsNullOrWhiteSpace(State.Key)
        && string.Equals(State.Status, "active", StringComparison.OrdinalIgnoreCase)
        && State.DeviceOk == true
        && State.LastCheckOk
        && State.LastChecked is { } checkedAt
        && checkedAt <= DateTimeOffset.Now
        && DateTimeOffset.Now - checkedAt <= ProductInfo.OfflineGrace
        && (State.ValidUntil is not { } until || until > DateTimeOffset.Now);

    public TimeSpan TrialRemaining => State.TrialStarted is { } started
        ? started + ProductInfo.TrialLength - DateTimeOffset.Now
        : ProductInfo.TrialLength;

    public bool IsOnTrial => !IsLicensed && TrialRemaining > TimeSpan.Zero;
    public bool IsTrialExpired => !IsLicensed && TrialRemaining <= TimeSpan.Zero;
    public bool IsUsable => IsLicensed || IsOnTrial;

    /// <summary>Whole days left, counting a started day: 6.2 days gives 7, the last hours give 1.</summary>
    public int TrialDaysLeft => Math.Max(0, (int)Math.Ceiling(TrialRemaining.TotalDays));

    public string Badge => IsLicensed ? "PRO" : IsOnTrial ? "TRIAL" : "LOCKED";

    public string Summary => IsLicensed
        ? string.IsNullOrWhiteSpace(State.Email) ? "Activated on this PC" : $"Activated for {State.Email}"
        : IsOnTrial ? TrialDaysLeft == 1 ? "Trial ends today" : $"{TrialDaysLeft} days left in trial"
        : "Trial ended";

    /// <summary>The server said every seat of the key is taken by other PCs.</summary>
    public bool SeatsFull => State.DeviceOk != true && State.SeatLimit > 0 && State.SeatsUsed >= State.SeatLimit;

    public IReadOnlyList<BoundDevice> OccupiedDevices =>
        State.Devices.Where(d => !string.Equals(d.Id, MachineId.Id, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Re-checks a stored key with the server; with no key only the trial (computed live) applies.</summary>
    public async Task RefreshAsync()
    {
        if (string.IsNullOrWhiteSpace(State.Key)) return;
        // An unreachable server leaves the last good check standing, within the offline grace.
        await CallAsync("check", State.Key!, null).ConfigureAwait(true);
    }

    /// <summary>Null on success, else the message to show.</summary>
    public async Task<string?> ActivateAsync(string key, string? replaceDeviceId)
    {
        key = key?.Trim() ?? "";
        if (key.Length == 0) return "Paste your license key first.";
        var error = await CallAsync("activate", key, replaceDeviceId).ConfigureAwait(true);
        if (error is not null) return error;
        return IsLicensed ? null : State.Reason ?? "License is not active.";
    }

    /// <summary>Frees this PC's seat. Null on success, else the message to show.</summary>
    public async Task<string?> ReleaseAsync()
    {
        if (string.IsNullOrWhiteSpace(State.Key)) return "This PC has no license to release.";
        var error = await CallAsync("release", State.Key!, null).ConfigureAwait(true);
        if (error is not null) return error;
        State = new LicenseState { TrialStarted = State.TrialStarted };
        Save();
        return null;
    }

    public void OpenBuyPage() => OpenUrl(Server.TrimEnd('/') + "/buy");

    public void OpenSite() => OpenUrl(Server);

    /// <summary>Opens the browser; a browser that cannot start is reported, not thrown.</summary>
    public static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            UpdatePromptForm.Notice("Could not open the browser", $"Open {url} yourself. ({ex.Message})");
        }
    }

    /// <summary>
    /// Posts the key, this PC and the seat to free to {Server}/api/license/{action} and records the
    /// answer. Returns null when the server accepted the call, else the message to show.
    /// </summary>
    private async Task<string?> CallAsync(string action, string key, string? replaceDeviceId)
    {
        var body = JsonSerializer.Serialize(new LicenseRequest(key, MachineId.Id, MachineId.Name, replaceDeviceId), Json);
        string text;
        bool accepted;
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync($"{Server.TrimEnd('/')}/api/license/{action}", content).ConfigureAwait(true);
            // A 5xx answer means the site is down, not that it refused the key.
            if ((int)response.StatusCode >= 500) throw new HttpRequestException($"The license server answered {(int)response.StatusCode}.");
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
            accepted = response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return "Could not reach the license server. Check the connection and try again.";
        }

        LicenseAnswer answer;
        try
        {
            answer = JsonSerializer.Deserialize<LicenseAnswer>(text, Json) ?? new LicenseAnswer();
        }
        catch (JsonException)
        {
            answer = new LicenseAnswer { Error = "The license server sent an answer that could not be read." };
            accepted = false;
        }

        // A refused activation leaves the current licence as it was; a refused check ends it.
        if (accepted || action == "check")
        {
            State.Key = key;
            State.Server = Server;
            State.LastChecked = DateTimeOffset.Now;
            State.LastCheckOk = accepted;
            State.Status = accepted ? answer.Status : answer.Status ?? "refused";
            State.DeviceOk = answer.DeviceOk;
            State.Email = answer.Email ?? State.Email;
            State.ValidUntil = answer.ValidUntil ?? State.ValidUntil;
            State.OtherDeviceName = answer.OtherDeviceName;
        }
        State.Reason = accepted ? null : answer.Error ?? "The license server refused this key.";
        if (answer.Devices is not null)
        {
            State.Devices = answer.Devices;
            State.SeatsUsed = answer.SeatsUsed ?? answer.Devices.Count;
            State.SeatLimit = answer.SeatLimit ?? ProductInfo.LicenseSeats;
        }
        Save();
        return State.Reason;
    }

    private static LicenseState Load()
    {
        try
        {
            return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(StatePath), Json) ?? new LicenseState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new LicenseState();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(ProductInfo.DataDirectory);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(State, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record LicenseRequest(string Key, string DeviceId, string DeviceName, string? ReplaceDeviceId);

    private sealed class LicenseAnswer
    {
        public string? Status { get; set; }
        public bool? DeviceOk { get; set; }
        public string? Email { get; set; }
        public DateTimeOffset? ValidUntil { get; set; }
        public string? OtherDeviceName { get; set; }
        public string? Error { get; set; }
        public int? SeatsUsed { get; set; }
        public int? SeatLimit { get; set; }
        public List<BoundDevice>? Devices { get; set; }
    }
}
