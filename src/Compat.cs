using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace TalleTec;

// The few .NET members this code uses that net48 lacks and the Polyfill package does not supply.
// Each one keeps the newer API's shape so the calling code reads as written.

/// <summary>What the .NET 6+ template generates: visual styles on, GDI+ text rendering off.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>net48 has no cipher-suite API; only the empty value exists here.</summary>
internal enum TlsCipherSuite : ushort { }

internal sealed class SslClientAuthenticationOptions
{
    public string? TargetHost { get; set; }
    public EncryptionPolicy EncryptionPolicy { get; set; }
    public X509ChainPolicy? CertificateChainPolicy { get; set; }
}

/// <summary>The subjectAltName extension (2.5.29.17), read from its DER: dNSName and iPAddress entries.</summary>
internal sealed class X509SubjectAlternativeNameExtension(byte[] rawData) : X509Extension("2.5.29.17", rawData, false)
{
    public IEnumerable<string> EnumerateDnsNames() =>
        Names(0x82).Select(value => System.Text.Encoding.ASCII.GetString(value));

    public IEnumerable<IPAddress> EnumerateIPAddresses() =>
        Names(0x87).Where(value => value.Length is 4 or 16).Select(value => new IPAddress(value));

    /// <summary>The values of the GeneralNames SEQUENCE whose context tag is <paramref name="tag"/>.</summary>
    private IEnumerable<byte[]> Names(byte tag)
    {
        var der = RawData;
        if (der.Length < 2 || der[0] != 0x30) yield break;
        var (start, length) = Length(der, 1);
        var end = Math.Min(der.Length, start + length);
        for (var i = start; i + 1 < end;)
        {
            var itemTag = der[i];
            var (valueStart, valueLength) = Length(der, i + 1);
            if (valueStart + valueLength > end) yield break;
            if (itemTag == tag) yield return der.Skip(valueStart).Take(valueLength).ToArray();
            i = valueStart + valueLength;
        }
    }

    /// <summary>A DER length at <paramref name="at"/>: where the value starts, and how long it is.</summary>
    private static (int Start, int Length) Length(byte[] der, int at)
    {
        int first = der[at];
        if (first < 0x80) return (at + 1, first);
        var count = first & 0x7F;
        var length = 0;
        for (var i = 1; i <= count && at + i < der.Length; i++) length = (length << 8) | der[at + i];
        return (at + 1 + count, length);
    }
}

internal static class Compat
{
    private const int EmSetCueBanner = 0x1501;
    private const StringSplitOptions TrimEntriesFlag = (StringSplitOptions)2;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => TrimEntriesFlag;
    }

    extension(string text)
    {
        /// <summary>Splits like .NET 5+, where TrimEntries trims each piece before empty ones are dropped.</summary>
        public string[] Split(char separator, StringSplitOptions options)
        {
            var parts = text.Split([separator], options & ~TrimEntriesFlag & ~StringSplitOptions.RemoveEmptyEntries);
            if ((options & TrimEntriesFlag) != 0) parts = parts.Select(part => part.Trim()).ToArray();
            return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(part => part.Length > 0).ToArray() : parts;
        }

        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            var from = 0;
            for (var at = text.IndexOf(oldValue, comparison); at >= 0; at = text.IndexOf(oldValue, from, comparison))
            {
                result.Append(text, from, at - from).Append(newValue);
                from = at + oldValue.Length;
            }
            return result.Append(text, from, text.Length - from).ToString();
        }
    }

    extension(TextBox box)
    {
        /// <summary>The grey hint in an empty box: a cue banner on Windows, nothing where the OS has none.</summary>
        public string PlaceholderText
        {
            set
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                void Apply()
                {
                    try { SendMessage(box.Handle, EmSetCueBanner, (IntPtr)1, value); }
                    catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
                }
                if (box.IsHandleCreated) Apply();
                else box.HandleCreated += (_, _) => Apply();
            }
        }
    }

    extension(Dns)
    {
        public static Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken cancellationToken) =>
            Dns.GetHostAddressesAsync(host).WaitAsync(cancellationToken);

        public static Task<IPHostEntry> GetHostEntryAsync(string host, CancellationToken cancellationToken) =>
            Dns.GetHostEntryAsync(host).WaitAsync(cancellationToken);
    }

    extension(SslStream stream)
    {
        /// <summary>net48 has no cipher-suite API: always the empty value, so no Cipher field is shown.</summary>
        public TlsCipherSuite NegotiatedCipherSuite => default;

        /// <summary>The net48 overload; the system picks the protocol, and revocation is checked only when the policy asks.</summary>
        public Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken cancellationToken) =>
            stream.AuthenticateAsClientAsync(options.TargetHost ?? "", null, SslProtocols.None,
                options.CertificateChainPolicy is { RevocationMode: not X509RevocationMode.NoCheck })
                .WaitAsync(cancellationToken);
    }
}
