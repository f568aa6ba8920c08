/*
 * Checks a TLS endpoint by connecting, handshaking with a callback that accepts any certificate,
 * and turning what the callback captured into a report of checks, fields and a one-line summary.
 * CheckAsync parses the input, connects within a 10-second budget, and records the policy errors,
 * leaf copy and chain details that the callback writes into local variables. If no leaf was
 * captured, the result is a bare Fail report. Otherwise Build derives expiry, name, trust and key
 * checks. Summarize picks the first Fail or Warn check in list order, so the order in which Build
 * adds checks shapes the headline.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace TalleTec.Services;

/// <summary>
/// Fetches a server's certificate over a live TLS handshake and reports on what the browser would
/// see. The handshake uses a deliberately permissive validation callback — SslPolicyErrors and the
/// validated chain are handed to the report instead, where an expired or rogue certificate is a
/// Warn/Fail verdict rather than an exception.
/// </summary>
internal static class SslCertService
{
    /// <summary>A certificate with this few days left is on the way out.</summary>
    public const int WarnDays = 30;

    /// <summary>
    /// One budget covers both the TCP connect and the TLS handshake, because both use the linked
    /// token built from it.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Connects, handshakes and reports. Connection and handshake failures come back as a Fail report.</summary>
    public static async Task<SslCertReport> CheckAsync(string input, CancellationToken cancellationToken)
    {
        var (host, port) = Parse(input);
        if (host.Length == 0) return Failed(input.Trim(), 443, "No host");
        TcpClient tcp;
        CancellationTokenSource? timeout;
        try
        {
            tcp = new TcpClient { NoDelay = true };
            timeout = new CancellationTokenSource(HandshakeTimeout);
        }
        catch (SocketException error) { return Failed(host, port, SocketMessage(error.SocketErrorCode)); }

        // The discard binding disposes the client on every return path from here on, including the
        // early Fail returns.
        using var _ = tcp;
        using (timeout)
        {
            // The linked token trips on either the caller's cancellation or the timeout. The
            // `when` filters below tell them apart by checking the caller's token, so caller
            // cancellation propagates as an exception and only the timeout becomes a "Timed out"
            // report.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            SslPolicyErrors policy = SslPolicyErrors.None;
            X509Certificate2? leaf = null;
            var chainNames = new List<string>();
            var chainFlags = new List<X509ChainStatusFlags>();
            var chainNotes = new List<string>();

            // The stream can only wrap a connected socket, so the connect comes first. Its failures
            // get the same socket-error wording as handshake failures.
            try
            {
                // Host-name resolution happens inside this connect, so an unknown host surfaces
                // here as a SocketException and is worded by SocketMessage.
                await tcp.ConnectAsync(host, port, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            { return Failed(host, port, "Timed out"); }
            catch (SocketException error) { return Failed(host, port, SocketMessage(error.SocketErrorCode)); }
            // Read now: a failed handshake may close the socket (Mono's does) before the report.
            var address = RemoteAddress(tcp);

            // Passing false means disposing the SslStream also closes the underlying network
            // stream. The callback writes into the enclosing locals, which is how Build later sees
            // the policy errors and chain.
            using var stream = new SslStream(tcp.GetStream(), false, (_, certificate, chain, errors) =>
            {
                // The callback always returns true, so validation problems never abort the
                // handshake. They are only recorded here for NameCheck and TrustCheck.
                policy = errors;
                // If the callback runs more than once, the previous leaf copy is disposed before
                // it is replaced. The copy is made because the certificate handed to the callback
                // belongs to the stream.
                leaf?.Dispose();
                leaf = certificate is null ? null : new X509Certificate2(certificate);
                // The lists are cleared and refilled on each call, so they always describe the
                // last chain the callback saw.
                ReadChain(chain, chainNames, chainFlags, chainNotes);
                return true;
            });

            string? handshakeError = null;
            try
            {
                // Revocation checking is switched off, so the handshake makes no revocation
                // lookups within its time budget, and revocation never appears as a chain status
                // flag.
                var options = new SslClientAuthenticationOptions
                {
                    TargetHost = host,
                    EncryptionPolicy = EncryptionPolicy.RequireEncryption,
                    CertificateChainPolicy = new X509ChainPolicy
                    {
                        RevocationMode = X509RevocationMode.NoCheck,
                        VerificationFlags = X509VerificationFlags.NoFlag
                    }
                };
                await stream.AuthenticateAsClientAsync(options, linked.Token).ConfigureAwait(false);
            }
            // The deliberately permissive callback lets an expired or mismatched certificate through, so by
            // the time anything here throws, the leaf has already been captured and refines the Fail report.
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            { handshakeError = "Timed out"; }
            catch (AuthenticationException error) { handshakeError = error.Message; }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Only socket and I/O failures are turned into messages. Any other exception type
                // is rethrown unchanged.
                if (error is SocketException socket) handshakeError = SocketMessage(socket.SocketErrorCode);
                else if (error is IOException io) handshakeError = io.InnerException is SocketException inner
                    ? SocketMessage(inner.SocketErrorCode) : "TLS failed";
                else throw;
            }

            // A null leaf means the callback never ran or received no certificate. A captured leaf
            // with a failed handshake still gets a full report, with the handshake error as an
            // extra Fail check.
            if (leaf is null)
                return Failed(host, port, handshakeError ?? "No certificate presented");

            // Protocol and cipher can only be read once the handshake has finished.
            return Build(host, port, address, leaf, policy, chainNames, chainFlags, chainNotes,
                stream.IsAuthenticated ? FormatProtocol(stream.SslProtocol) : null,
                stream.IsAuthenticated ? FormatCipher(stream.NegotiatedCipherSuite) : null, handshakeError);
        }
    }

    /// <summary>Accepts <c>host</c>, <c>host:port</c>, a bare <c>[v6]:port</c>, or a full URL.</summary>
    private static (string Host, int Port) Parse(string input)
    {
        // For a URL scheme with no port, uri.Port is -1, which fails the range test below and
        // falls back to 443.
        var text = input.Trim();
        if (text.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && !string.IsNullOrWhiteSpace(uri.Host))
        {
            // A plain http URL with no explicit port is checked on 443, not on the http default of
            // 80.
            var port = uri.IsDefaultPort && uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                ? 443 : uri.Port;
            // IdnHost is preferred, so an internationalised name is passed to the connect and TLS
            // in its ASCII form.
            return ((string.IsNullOrWhiteSpace(uri.IdnHost) ? uri.Host : uri.IdnHost).Trim(),
                port is > 0 and <= 65535 ? port : 443);
        }
        // For input without a scheme, anything from the first slash onward is dropped, so
        // "host:8443/path" becomes "host:8443" before splitting.
        var slash = text.IndexOf('/');
        if (slash >= 0) text = text[..slash];
        var (host, split) = HostText.SplitHostPort(text);
        // A missing port, for example "example.org", defaults to 443.
        return (host.Trim(), split ?? 443);
    }

    /// <summary>Walks an already-built chain into human-readable status names.</summary>
    private static void ReadChain(X509Chain? chain, List<string> chainNames,
        List<X509ChainStatusFlags> chainFlags, List<string> chainNotes)
    {
        chainNames.Clear();
        chainFlags.Clear();
        chainNotes.Clear();
        // A null chain leaves all three lists empty. Build then notices the empty name list and
        // builds a chain of its own.
        if (chain is null) return;
        foreach (var element in chain.ChainElements)
        {
            var name = element.Certificate.GetNameInfo(X509NameType.SimpleName, false);
            if (!string.IsNullOrWhiteSpace(name)) chainNames.Add(name);
        }
        foreach (var status in chain.ChainStatus)
        {
            // NoError entries are skipped, so chainFlags holds only real problems. An empty
            // chainFlags means the chain reported nothing wrong.
            if (status.Status == X509ChainStatusFlags.NoError) continue;
            chainFlags.Add(status.Status);
            var note = status.StatusInformation?.Trim();
            if (!string.IsNullOrEmpty(note)) chainNotes.Add(note);
        }
    }

    /// <summary>Turns the captured certificate and validation facts into a report.</summary>
    private static SslCertReport Build(string host, int port, string? address, X509Certificate2 leaf,
        SslPolicyErrors policy, List<string> chainNames, List<X509ChainStatusFlags> chainFlags,
        List<string> chainNotes, string? protocol, string? cipher, string? handshakeError)
    {
        // This fallback chain only provides display names. Its status is not read, so it does not
        // affect the trust verdict.
        if (chainNames.Count == 0)
        {
            // The handshake left no chain names — build one here so at least the leaf itself shows.
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(leaf);
            foreach (var element in chain.ChainElements)
            {
                var name = element.Certificate.GetNameInfo(X509NameType.SimpleName, false);
                if (!string.IsNullOrWhiteSpace(name)) chainNames.Add(name);
            }
        }

        // When the certificate has no usable simple name, the full distinguished name is shown
        // instead.
        var subject = NameOr(leaf.GetNameInfo(X509NameType.SimpleName, false), leaf.Subject);
        var issuer = NameOr(leaf.GetNameInfo(X509NameType.SimpleName, true), leaf.Issuer);
        var sans = ReadSans(leaf);
        // Without any SAN entries, the subject simple name stands in as the presented name in both
        // the SANs field and the name-mismatch detail.
        var presented = sans.Count > 0 ? string.Join(", ", sans) : subject;
        var (keyText, keyWeak) = DescribeKey(leaf);
        var signature = leaf.SignatureAlgorithm.FriendlyName ?? leaf.SignatureAlgorithm.Value ?? "";
        var signatureWeak = WeakSignature(leaf);
        // This compares whole distinguished names, ignoring case, and does not check signatures.
        // Any certificate whose subject equals its issuer is treated as self-signed.
        var selfSigned = string.Equals(leaf.Subject, leaf.Issuer, StringComparison.OrdinalIgnoreCase);
        var expiry = DescribeExpiry(leaf);

        var checks = new List<CertCheck>();
        // The handshake check is added first, so when it is present Summarize's first-Fail lookup
        // names it before any other Fail check. An expired leaf is the exception, because
        // Summarize takes the expiry title first.
        if (handshakeError is not null)
            checks.Add(new CertCheck("TLS", handshakeError,
                "The certificate was captured, but the handshake did not finish.", CertLevel.Fail));
        checks.Add(expiry.Check);
        checks.Add(NameCheck(host, policy, presented));
        checks.Add(TrustCheck(policy, chainFlags, chainNotes, issuer, selfSigned));
        checks.Add(KeyCheck(keyText, signature, keyWeak, signatureWeak));

        var fields = new List<CertField>
        {
            new("Subject", subject),
            new("SANs", presented),
            new("Issuer", issuer),
            new("From", When(leaf.NotBefore)),
            new("Until", When(leaf.NotAfter)),
            new("Serial", Group(leaf.SerialNumber)),
            new("SHA-256", Group(Convert.ToHexString(System.Security.Cryptography.SHA256.Create().ComputeHash(leaf.RawData)))),
            new("Key", keyText),
            new("Signature", signature)
        };
        if (protocol is not null) fields.Add(new CertField("Protocol", protocol));
        if (cipher is not null) fields.Add(new CertField("Cipher", cipher));
        if (chainNames.Count > 0) fields.Add(new CertField("Chain", string.Join(" → ", chainNames)));

        // Example: a Warn from expiry and a Warn from the key give Warn. Any single Fail makes the
        // overall level Fail.
        var level = Worst(checks);
        // The error slot is null here even when handshakeError is set, because that error is
        // carried as a check instead.
        return new SslCertReport(host, port, address, null, protocol, level,
            Summarize(expiry, level, protocol, checks), checks, fields);
    }

    /// <summary>The expiry verdict, plus the signed day count that later decides the sentence wording.</summary>
    private static Expiry DescribeExpiry(X509Certificate2 leaf)
    {
        // A not-yet-valid leaf reports Days 0 with Past false. Its Fail level makes Summarize take
        // the first-Fail branch rather than the "Expires today" branch.
        if (leaf.NotBefore > DateTime.Now)
            return new Expiry(new CertCheck("EXPIRY", "Not valid yet", "Starts " + When(leaf.NotBefore),
                CertLevel.Fail), 0, false);
        var remaining = leaf.NotAfter - DateTime.Now;
        if (remaining < TimeSpan.Zero)
        {
            // Days are floored. A leaf that expired 2.7 days ago reads "Expired 2 days ago" with
            // Days -2, and one that expired 5 hours ago reads just "Expired" with Days -1.
            var overdue = (int)Math.Floor(-remaining.TotalDays);
            var title = overdue < 1 ? "Expired" : "Expired " + Qty(overdue, "day") + " ago";
            return new Expiry(new CertCheck("EXPIRY", title, When(leaf.NotAfter), CertLevel.Fail),
                overdue < 1 ? -1 : -overdue, true);
        }
        // Example: 30.9 days left floors to 30, which is within WarnDays and gives "Expires in 30
        // days" at Warn. 31.2 days floors to 31 and gives "Valid for 31 days" at Ok.
        var days = (int)Math.Floor(remaining.TotalDays);
        if (days == 0) return new Expiry(new CertCheck("EXPIRY", "Expires today", When(leaf.NotAfter), CertLevel.Warn), 0, false);
        if (days <= WarnDays)
            return new Expiry(new CertCheck("EXPIRY", "Expires in " + Qty(days, "day"), When(leaf.NotAfter),
                CertLevel.Warn), days, false);
        return new Expiry(new CertCheck("EXPIRY", "Valid for " + Qty(days, "day"), When(leaf.NotAfter), CertLevel.Ok), days, false);
    }

    /// <summary>Whether the leaf is good for the host that was asked for.</summary>
    private static CertCheck NameCheck(string host, SslPolicyErrors policy, string presented)
    {
        // Only the handshake's policy errors decide this. The host is not compared against the
        // SANs here, and presented is used only for the message text.
        if ((policy & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            return new CertCheck("NAME", "Name mismatch", "Presented for " + presented + ", not " + host, CertLevel.Fail);
        return new CertCheck("NAME", "Name matches", host, CertLevel.Ok);
    }

    /// <summary>Whether Windows builds the chain on its own, and what breaks when it does not.</summary>
    private static CertCheck TrustCheck(SslPolicyErrors policy, List<X509ChainStatusFlags> chainFlags,
        List<string> chainNotes, string issuer, bool selfSigned)
    {
        // Time-validity and revocation bits are masked out because expiry has its own check. An
        // expired leaf under a trusted root therefore still reads as trusted here, and flags that
        // become NoError after masking are dropped.
        var flags = chainFlags
            .Select(flag => flag & ~X509ChainStatusFlags.NotTimeValid & ~X509ChainStatusFlags.NotTimeNested
                & ~X509ChainStatusFlags.RevocationStatusUnknown & ~X509ChainStatusFlags.OfflineRevocation)
            .Where(flag => flag != X509ChainStatusFlags.NoError)
            .ToList();
        // Both signals are required. A chain error flag in the policy whose only status bits were
        // the masked time or revocation bits counts as trusted.
        var chainBroken = (policy & SslPolicyErrors.RemoteCertificateChainErrors) != 0 && flags.Count > 0;
        if (!chainBroken) return new CertCheck("TRUST", "Trusted by Windows", issuer, CertLevel.Ok);

        // This is downgraded to Warn only when every remaining flag is UntrustedRoot. A
        // self-signed leaf that also has any other chain problem falls through to Fail.
        if (selfSigned && flags.All(flag => flag == X509ChainStatusFlags.UntrustedRoot))
            return new CertCheck("TRUST", "Self-signed",
                "Issuer matches the subject. Windows does not trust it.", CertLevel.Warn);
        // The first non-empty status note from the chain becomes the reason. The generic sentence
        // is used only when the chain gave no notes.
        var reason = chainNotes.FirstOrDefault(note => note.Length > 0) ?? "Windows does not trust this chain.";
        return new CertCheck("TRUST", "Untrusted", reason, CertLevel.Fail);
    }

    /// <summary>Key size and signature algorithm. Weakness here is a Warn, never a Fail.</summary>
    private static CertCheck KeyCheck(string keyText, string signature, bool keyWeak, bool signatureWeak)
    {
        var detail = string.IsNullOrWhiteSpace(signature) ? keyText : keyText + " · " + signature;
        // A weak key is checked first, so when both the key and the signature are weak, only "Weak
        // key" is reported.
        if (keyWeak) return new CertCheck("KEY", "Weak key", detail, CertLevel.Warn);
        if (signatureWeak) return new CertCheck("KEY", "Weak signature", detail, CertLevel.Warn);
        return new CertCheck("KEY", "Key strength", detail, CertLevel.Ok);
    }

    /// <summary>The one-line answer over the card.</summary>
    private static string Summarize(Expiry expiry, CertLevel level, string? protocol, List<CertCheck> checks)
    {
        const string joiner = " · ";
        string answer;
        // Priority: past expiry, then the first Fail check, then expiry within WarnDays, then the
        // first Warn check, otherwise the valid day count. Example: 12 days left plus a weak key
        // gives "Expires in 12 days · TLS 1.3", with the weak key not named.
        if (expiry.Past) answer = expiry.Check.Title;
        else if (level == CertLevel.Fail) answer = checks.First(check => check.Level == CertLevel.Fail).Title;
        else if (expiry.Days == 0) answer = "Expires today";
        else if (expiry.Days <= WarnDays) answer = "Expires in " + Qty(expiry.Days, "day");
        else if (level == CertLevel.Warn) answer = checks.First(check => check.Level == CertLevel.Warn).Title;
        else answer = "Valid · " + Qty(expiry.Days, "day");
        // The protocol is appended only when the handshake completed, since it is null otherwise.
        return protocol is null ? answer : answer + joiner + protocol;
    }

    /// <summary>DNS names first, then IP addresses — the same set a browser checks the URL against.</summary>
    private static List<string> ReadSans(X509Certificate2 certificate)
    {
        var names = new List<string>();
        foreach (var extension in certificate.Extensions)
        {
            // Only the subject-alternative-name extension is parsed. Every other extension is
            // skipped.
            if (extension.Oid?.Value != "2.5.29.17") continue;
            var san = new X509SubjectAlternativeNameExtension(extension.RawData);
            names.AddRange(san.EnumerateDnsNames());
            foreach (var ip in san.EnumerateIPAddresses()) names.Add(ip.ToString());
        }
        return names;
    }

    /// <summary>The key algorithm and size. RSA under 2048 and EC under 256 are weak.</summary>
    private static (string Text, bool Weak) DescribeKey(X509Certificate2 certificate)
    {
        // RSA, EC and DSA are tried in that order. Each key object is disposed when the method
        // returns.
        using var rsa = certificate.GetRSAPublicKey();
        if (rsa is not null) return ("RSA " + rsa.KeySize, rsa.KeySize < 2048);
        using var ec = certificate.GetECDsaPublicKey();
        if (ec is not null) return ("EC " + ec.KeySize, ec.KeySize < 256);
        using var dsa = certificate.GetDSAPublicKey();
        // A DSA key is always marked weak, whatever its size.
        if (dsa is not null) return ("DSA " + dsa.KeySize, true);
        // A key of any other algorithm is shown by its friendly name and is never marked weak.
        return (certificate.PublicKey.Oid.FriendlyName ?? "Unknown key", false);
    }

    /// <summary>SHA-1 and MD5 signatures are no longer accepted by any browser.</summary>
    private static bool WeakSignature(X509Certificate2 certificate)
    {
        var name = certificate.SignatureAlgorithm.FriendlyName ?? "";
        if (name.Contains("sha1", StringComparison.OrdinalIgnoreCase)
            || name.Contains("md5", StringComparison.OrdinalIgnoreCase)
            || name.Contains("md2", StringComparison.OrdinalIgnoreCase)) return true;
        // The OID test catches the same algorithms when the friendly name is missing or worded
        // differently.
        var oid = certificate.SignatureAlgorithm.Value;
        return oid is "1.2.840.113549.1.1.2" or "1.2.840.113549.1.1.4" or "1.2.840.113549.1.1.5"
            or "1.2.840.10040.4.3" or "1.2.840.10045.4.1";
    }

    /// <summary>
    /// TLS 1.2 and 1.3 get readable names. Any other protocol falls back to its enum name.
    /// </summary>
    private static string? FormatProtocol(SslProtocols protocol) => protocol switch
    {
        SslProtocols.None => null,
        SslProtocols.Tls12 => "TLS 1.2",
        SslProtocols.Tls13 => "TLS 1.3",
        _ => protocol.ToString()
    };

    /// <summary>
    /// A suite value of 0 means no suite was negotiated and yields no field.
    /// </summary>
    private static string? FormatCipher(TlsCipherSuite suite)
    {
        if (suite == 0) return null;
        // Example: the enum name TLS_AES_128_GCM_SHA256 becomes "AES 128 GCM SHA256".
        var text = suite.ToString().Replace('_', ' ');
        return text.StartsWith("TLS ", StringComparison.Ordinal) ? text[4..] : text;
    }

    /// <summary>
    /// This is called right after the connect, before the handshake, so the address is available
    /// even if a failed handshake closes the socket.
    /// </summary>
    private static string? RemoteAddress(TcpClient tcp)
    {
        if (tcp.Client.RemoteEndPoint is not IPEndPoint endPoint) return null;
        // On a dual-stack socket, an IPv4 peer arrives as an IPv4-mapped IPv6 address. Mapping it
        // back shows it as dotted IPv4.
        return (endPoint.Address.IsIPv4MappedToIPv6 ? endPoint.Address.MapToIPv4() : endPoint.Address).ToString();
    }

    /// <summary>
    /// Any socket error not listed here reads as "Could not connect".
    /// </summary>
    private static string SocketMessage(SocketError error) => error switch
    {
        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "Could not resolve host",
        SocketError.ConnectionRefused => "Connection refused",
        SocketError.TimedOut => "Timed out",
        SocketError.NetworkUnreachable or SocketError.HostUnreachable => "No route",
        _ => "Could not connect"
    };

    /// <summary>
    /// The message fills both the error and the summary. No checks or fields are produced, and no
    /// address is recorded.
    /// </summary>
    private static SslCertReport Failed(string host, int port, string error) => new(host, port, null, error,
        null, CertLevel.Fail, error, Array.Empty<CertCheck>(), Array.Empty<CertField>());

    /// <summary>
    /// This returns as soon as it meets a Fail. Otherwise the result is Warn if any check warned,
    /// and Ok for an empty list.
    /// </summary>
    private static CertLevel Worst(IEnumerable<CertCheck> checks)
    {
        var level = CertLevel.Ok;
        foreach (var check in checks)
        {
            if (check.Level == CertLevel.Fail) return CertLevel.Fail;
            if (check.Level == CertLevel.Warn) level = CertLevel.Warn;
        }
        return level;
    }

    /// <summary>
    /// Certificate dates are shown in the same local time that DescribeExpiry compares against.
    /// </summary>
    private static string When(DateTime value) => value.ToString("dd MMM yyyy HH:mm");
    /// <summary>
    /// Example: 1 gives "1 day", while 0 and 5 give "0 days" and "5 days".
    /// </summary>
    private static string Qty(int count, string noun) => count == 1 ? "1 " + noun : count + " " + noun + "s";

    private static string NameOr(string simple, string fallback) =>
        string.IsNullOrWhiteSpace(simple) ? fallback : simple;

    /// <summary>
    /// Example: "0a1b2c" becomes "0A:1B:2C". Input that is shorter than two characters or odd in
    /// length is returned uppercased, without colons.
    /// </summary>
    private static string Group(string hex)
    {
        var clean = hex.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
        if (clean.Length < 2 || clean.Length % 2 != 0) return clean;
        var bytes = new string[clean.Length / 2];
        for (var i = 0; i < bytes.Length; i++) bytes[i] = clean.Substring(i * 2, 2);
        return string.Join(':', bytes);
    }

    /// <summary>
    /// Days is negative only when Past is true, and it is at most -1 there. A not-yet-valid leaf
    /// and a leaf expiring today both use 0.
    /// </summary>
    private readonly record struct Expiry(CertCheck Check, int Days, bool Past);
}
