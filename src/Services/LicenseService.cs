/*
 * Holds license data: LicenseState carries key, status, dates, seat counts and bound devices, and
 * BoundDevice holds one device's id and name.
 */
namespace TalleTec.Services;

internal sealed class BoundDevice
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    /// <summary>
    /// A blank name with Id "ABCDEF12" gives "PC EF12"; an Id under four characters gives "Unknown
    /// PC".
    /// </summary>
    public string Label => !string.IsNullOrWhiteSpace(Name)
        ? Name!
        : Id.Length >= 4 ? "PC " + Id[^4..] : "Unknown PC";
    public override string ToString() => Label;
}

internal sealed class LicenseState
{
    public string? Key { get; set; }
    public string? Email { get; set; }
    public string? Status { get; set; }
    public DateTimeOffset? ValidUntil { get; set; }
    public DateTimeOffset? LastChecked { get; set; }
    public bool LastCheckOk { get; set; }
    public string? Server { get; set; }
    public bool? DeviceOk { get; set; }
    public string? OtherDeviceName { get; set; }
    public string? Reason { get; set; }
    public DateTimeOffset? TrialStarted { get; set; }
    public int SeatsUsed { get; set; }
    /// <summary>
    /// Defaults to three seats.
    /// </summary>
    public int SeatLimit { get; set; } = 3;
    public List<BoundDevice> Devices { get; set; } = new();
}
