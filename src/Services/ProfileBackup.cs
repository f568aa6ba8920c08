/*
 * Writes and reads a JSON backup of customer profiles. Serialize wraps the normalized list in an
 * envelope with kind, version, export time and active profile id. TryRead accepts that envelope, a
 * bare array of profiles or a single profile object, and passes whatever it finds through
 * Normalize. Normalize drops profiles without a customer, folds duplicate customers together and
 * makes ids unique, and Merge applies an imported set on top of the current one. All JSON goes
 * through one options object with camelCase names and case-insensitive matching.
 */
using System.Text.Json;

namespace TalleTec.Services;

/// <summary>
/// Versioned JSON backup for customer/host profiles. The importer also accepts the
/// older raw array file and single-profile file so users can migrate manual exports.
/// </summary>
internal static class ProfileBackup
{
    public const string Kind = "netbench-profiles";
    public const int FormatVersion = 1;

    public static string Serialize(IReadOnlyList<WatchProfile> profiles, string? activeProfileId)
    {
        var file = new ProfileBackupFile
        {
            Kind = Kind,
            Version = FormatVersion,
            ExportedAt = DateTimeOffset.UtcNow,
            ActiveProfileId = activeProfileId,
            Profiles = Normalize(profiles),
        };
        return JsonSerializer.Serialize(file, JsonOptions);
    }

    public static bool TryRead(string json, out List<WatchProfile> profiles, out string? activeProfileId)
    {
        profiles = new List<WatchProfile>();
        activeProfileId = null;
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A bare top-level array is taken as a list of profiles with no active id.
            if (root.ValueKind == JsonValueKind.Array)
            {
                profiles = Normalize(DeserializeList(root));
                return profiles.Count > 0;
            }

            if (root.ValueKind != JsonValueKind.Object)
                return false;

            // A missing or blank kind is accepted, so envelopes without one still load; only a
            // different non-blank kind rejects the file.
            if (TryProperty(root, "kind", out var kind)
                && kind.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(kind.GetString())
                && !string.Equals(kind.GetString(), Kind, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The active id is read before the profile list, so it stays set even when the list
            // turns out empty and false is returned.
            if (TryProperty(root, "activeProfileId", out var active)
                && active.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(active.GetString()))
            {
                activeProfileId = active.GetString();
            }

            if (TryProperty(root, "profiles", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                profiles = Normalize(DeserializeList(list));
                return profiles.Count > 0;
            }

            // With no profiles array, an object that has a customer property is read as one
            // profile from the whole root.
            if (TryProperty(root, "customer", out _))
            {
                var profile = JsonSerializer.Deserialize<WatchProfile>(root.GetRawText(), JsonOptions);
                profiles = profile == null ? new List<WatchProfile>() : Normalize(new[] { profile });
                return profiles.Count > 0;
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Malformed JSON or a shape the serializer cannot bind yields false instead of an
            // exception.
            return false;
        }
        return false;
    }

    public static List<WatchProfile> Normalize(IEnumerable<WatchProfile>? source)
    {
        var list = new List<WatchProfile>();
        if (source == null)
            return list;

        var usedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in source)
        {
            var customer = raw.Customer?.Trim() ?? "";
            if (customer.Length == 0)
                continue;
            var hosts = HostText.Sanitize(raw.Hosts);
            // Customers match case-insensitively, so "Acme" and "acme " fold into the first
            // profile seen. Its hosts become the sanitized union, its tools are merged, and the
            // later profile's id is discarded.
            var existing = list.FirstOrDefault(p => string.Equals(p.Customer, customer, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Hosts = HostText.Sanitize(existing.Hosts.Concat(hosts));
                existing.Tools = CustomerTools.Merge(existing.Tools, raw.Tools);
                continue;
            }

            var id = string.IsNullOrWhiteSpace(raw.Id) ? Guid.NewGuid().ToString("N") : raw.Id.Trim();
            // A repeated id, for example two profiles both carrying "a1", keeps the first and
            // gives the second a fresh 32-hex-digit GUID.
            if (!usedIds.Add(id))
            {
                id = Guid.NewGuid().ToString("N");
                usedIds.Add(id);
            }
            list.Add(new WatchProfile
            {
                Id = id,
                Customer = customer,
                Hosts = hosts,
                Tools = raw.Tools ?? new CustomerTools(),
            });
        }
        return list;
    }

    public static List<WatchProfile> Merge(IReadOnlyList<WatchProfile> current, IReadOnlyList<WatchProfile> incoming)
    {
        var result = Normalize(current);
        var usedIds = new HashSet<string>(result.Select(p => p.Id), StringComparer.Ordinal);
        foreach (var profile in incoming)
        {
            // Unlike Normalize, a customer match here replaces the hosts outright with the
            // incoming list, and replaces tools only when the incoming ones have content.
            if (result.FirstOrDefault(p => string.Equals(p.Customer, profile.Customer, StringComparison.OrdinalIgnoreCase)) is { } existing)
            {
                existing.Hosts = profile.Hosts.ToList();
                if (profile.Tools?.HasContent() == true)
                    existing.Tools = profile.Tools;
                continue;
            }

            var id = profile.Id;
            // An incoming id that is blank, or already used by the current set or an earlier
            // import, gets a new GUID.
            if (string.IsNullOrWhiteSpace(id) || !usedIds.Add(id))
            {
                id = Guid.NewGuid().ToString("N");
                usedIds.Add(id);
            }
            result.Add(new WatchProfile
            {
                Id = id,
                Customer = profile.Customer,
                Hosts = profile.Hosts.ToList(),
                Tools = profile.Tools ?? new CustomerTools(),
            });
        }
        return result;
    }

    private static List<WatchProfile> DeserializeList(JsonElement element)
        => JsonSerializer.Deserialize<List<WatchProfile>>(element.GetRawText(), JsonOptions) ?? new List<WatchProfile>();

    /// <summary>
    /// Name matching ignores case and the first matching property wins, in line with the
    /// serializer's case-insensitive binding.
    /// </summary>
    private static bool TryProperty(JsonElement root, string name, out JsonElement value)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Versioned export envelope for the customer/host profile set.</summary>
    private sealed class ProfileBackupFile
    {
        public string Kind { get; set; } = ProfileBackup.Kind;
        public int Version { get; set; } = ProfileBackup.FormatVersion;
        public DateTimeOffset ExportedAt { get; set; }
        public string? ActiveProfileId { get; set; }
        public List<WatchProfile> Profiles { get; set; } = new();
    }
}
