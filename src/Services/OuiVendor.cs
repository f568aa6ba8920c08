using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace TalleTec.Services;

/// <summary>
/// Offline OUI → vendor lookup. The IEEE assignment list ships as an embedded
/// gzip resource; one pass populates the 24-bit (MA-L) and 28-bit (MA-M) maps on first use.
/// </summary>
internal static class OuiVendor
{
    private const string ResourceName = "TalleTec.oui-prefixes.gz";
    private static readonly object Gate = new();
    private static Dictionary<int, string>? _mal, _mam;

    /// <summary>Loads the embedded table up front so the first lookup doesn't pay for it.</summary>
    public static void Warmup() => Ensure();

    /// <summary>Vendor for a MAC, or null when unknown. Undecodable MACs return null without
    /// loading the table; locally-administered (randomized) addresses return "local".</summary>
    public static string? Lookup(string? mac)
    {
        if (!WakeOnLanService.TryParseMac(mac, out var b))
            return null;
        // Bit 0x02 of the first octet marks a locally administered address, which has no IEEE
        // owner. The check runs before Ensure so randomized MACs never load the table.
        if ((b[0] & 0x02) != 0)
            return "local";
        Ensure();
        // Example: MAC 00-1A-2B-3C-… gives bits24 = 0x001A2B and bits28 = 0x001A2B3, using the
        // high nibble of 0x3C.
        int bits24 = (b[0] << 16) | (b[1] << 8) | b[2];
        int bits28 = (bits24 << 4) | (b[3] >> 4);
        // The 28-bit MA-M block is more specific than the 24-bit block it sits inside, so it is
        // tried first. _mam is non-null here because Load assigns it before _mal is set.
        return (_mam!.TryGetValue(bits28, out var name) || _mal!.TryGetValue(bits24, out name))
            ? name
            : null;
    }

    /// <summary>
    /// Each entry is a case-insensitive substring match, and the first hit wins. An entry therefore
    /// catches any vendor name that contains it, so order matters.
    /// </summary>
    private static readonly (string Fragment, string Short)[] Aliases =
    {
        ("Hewlett Packard", "HP"), ("Hewlett-Packard", "HP"), ("HP Inc", "HP"),
        ("Oracle VirtualBox", "VirtualBox"), ("Raspberry Pi", "Raspberry Pi"),
        ("Cisco", "Cisco"), ("Espressif", "Espressif"), ("Intel", "Intel"),
        ("Apple", "Apple"), ("Samsung", "Samsung"), ("Google", "Google"),
        ("Microsoft", "Microsoft"), ("VMware", "VMware"), ("Realtek", "Realtek"),
        ("TP-Link", "TP-Link"), ("Tp-Link", "TP-Link"), ("Ubiquiti", "Ubiquiti"),
        ("ASUSTek", "ASUS"), ("ASUS", "ASUS"), ("Amazon", "Amazon"),
        ("Huawei", "Huawei"), ("Xiaomi", "Xiaomi"), ("Brother", "Brother"),
        ("Canon", "Canon"), ("Epson", "Epson"), ("Netgear", "Netgear"),
        ("ARRIS", "ARRIS"), ("Arris", "ARRIS"), ("Hon Hai", "Foxconn"),
        ("Foxconn", "Foxconn"), ("AzureWave", "AzureWave"), ("Murata", "Murata"),
        ("Liteon", "Liteon"), ("Lite-On", "Liteon"), ("MikroTik", "MikroTik"),
        ("Zebra", "Zebra"), ("Honeywell", "Honeywell"), ("Xerox", "Xerox"),
        ("Dell", "Dell"), ("LG Electronics", "LG"), ("Sony", "Sony"),
        ("Nintendo", "Nintendo"), ("QEMU", "QEMU"), ("Bochs", "Bochs"),
    };

    /// <summary>
    /// Only the first matching suffix is removed per pass. Shorten loops so stacked suffixes all
    /// come off.
    /// </summary>
    private static readonly string[] Suffixes =
    {
        " Corporation", " Corp.", " Corp", " Incorporated", " Inc.", " Inc",
        " Limited", " Ltd.", " Ltd", " LLC", " GmbH", " S.A.", " SA",
        " Co., Ltd.", " Co, Ltd", " Co. Ltd.", " Co Ltd", " Co.", " Co",
        " Technologies", " Technology", " Electronics", " International",
        " virtual NIC",
    };

    /// <summary>Strips corporate suffixes to a 22-char-capped display name. Aliases are
    /// checked first and win over the suffix strip.</summary>
    private static string Shorten(string name)
    {
        name = name.Trim();
        // Registration Authority rows and blank names become "", which Load skips.
        if (name.Length == 0 || name.Contains("Registration Authority", StringComparison.OrdinalIgnoreCase))
            return "";
        foreach (var (fragment, shortName) in Aliases)
            if (name.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                return shortName;
        string s = name;
        bool stripped = true;
        // Example: "Foo Technologies Co., Ltd." becomes "Foo Technologies Co" after " Ltd.", then
        // "Foo Technologies", then "Foo".
        while (stripped)
        {
            stripped = false;
            foreach (var sfx in Suffixes)
            {
                if (s.EndsWith(sfx, StringComparison.OrdinalIgnoreCase))
                {
                    // Strips the comma or period left before the cut so the next suffix can match
                    // at the end.
                    s = s[..^sfx.Length].TrimEnd(' ', ',', '.');
                    stripped = true;
                    break;
                }
            }
        }
        // After the 22-char cut, trailing punctuation from the cut point is trimmed.
        if (s.Length > 22)
            s = s[..22].TrimEnd(' ', ',', '-', '.');
        return s;
    }

    private static void Ensure()
    {
        // The lock-free check serves every call after the first. The recheck inside the lock keeps
        // concurrent first calls to a single Load.
        if (_mal != null) return;
        lock (Gate)
        {
            if (_mal != null) return;
            _mal = Load();
        }
    }

    /// <summary>Line formats, by separator position: "AABBCC name" is 24-bit MA-L,
    /// "AABBCC1 name" is 28-bit MA-M.</summary>
    private static Dictionary<int, string> Load()
    {
        var mal = new Dictionary<int, string>(40000);
        var mam = new Dictionary<int, string>(300);
        try
        {
            using var fs = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            // A missing resource still leaves both maps assigned and empty, so Ensure does not
            // retry.
            if (fs == null)
            {
                _mam = mam;
                return mal;
            }
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            using var sr = new StreamReader(gz);
            string? line;
            while ((line = sr.ReadLine()) != null)
            {
                // The shortest usable line is 6 hex digits, a space and a one-character name.
                if (line.Length < 8) continue;
                int sep = line.IndexOf(' ');
                // The separator position picks the map: 6 hex digits is MA-L, 7 is MA-M. Any other
                // layout is skipped.
                if (sep is not (6 or 7)) continue;
                if (!int.TryParse(line.AsSpan(0, sep), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out int bits)) continue;
                string vendor = Shorten(line[(sep + 1)..]);
                if (vendor.Length == 0) continue;
                // A repeated prefix overwrites the earlier entry.
                if (sep == 6) mal[bits] = vendor;
                else mam[bits] = vendor;
            }
        }
        catch
        {
            // Missing/corrupt resource degrades to unresolved vendors.
        }
        // After a read failure, entries parsed before it are kept. _mam must be set here, before
        // Ensure assigns _mal, since Ensure tests only _mal.
        _mam = mam;
        return mal;
    }
}
