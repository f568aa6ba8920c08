using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace TalleTec.Services;

/// <summary>Trace route by ICMP echo with a rising TTL, one <see cref="TraceHop"/> per TTL.</summary>
internal static class TraceRouteService
{
    public const int MaxHops = 30;
    public const int TimeoutMs = 1000;

    public static async Task RunAsync(string host, IProgress<TraceHop> progress, CancellationToken cancellationToken)
    {
        var target = await ResolveAsync(host.Trim(), cancellationToken).ConfigureAwait(false);
        var buffer = new byte[32];
        for (var ttl = 1; ttl <= MaxHops; ttl++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // One Ping per probe: Mono's clears its busy flag only after the awaited task ends.
            using var ping = new Ping();
            var clock = Stopwatch.StartNew();
            var reply = await ping.SendPingAsync(target, TimeoutMs, buffer, new PingOptions(ttl, true))
                .WaitAsync(cancellationToken).ConfigureAwait(false);
            switch (reply.Status)
            {
                case IPStatus.TtlExpired or IPStatus.TimeExceeded:
                    progress.Report(new TraceHop(ttl, reply.Address.ToString(), clock.ElapsedMilliseconds, "hop", false));
                    break;
                case IPStatus.TimedOut:
                    progress.Report(new TraceHop(ttl, null!, null, "timeout", false));
                    break;
                case IPStatus.Success:
                    progress.Report(new TraceHop(ttl, reply.Address.ToString(), reply.RoundtripTime, "ok", true));
                    return;
                default:
                    // Any other answer (unreachable, refused…) ends the trace at that hop.
                    progress.Report(new TraceHop(ttl, reply.Address?.ToString()!, null, Words(reply.Status), true));
                    return;
            }
        }
    }

    private static async Task<IPAddress> ResolveAsync(string host, CancellationToken cancellationToken)
    {
        if (IPAddress.TryParse(host, out var direct)) return direct;
        IPAddress[] addresses;
        try
        {
            addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            // No inner exception: the page shows the inner message when there is one.
            throw new InvalidOperationException($"Could not resolve {host}.");
        }
        return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? addresses.FirstOrDefault()
            ?? throw new InvalidOperationException($"Could not resolve {host}.");
    }

    /// <summary>"DestinationHostUnreachable" reads "Destination host unreachable".</summary>
    private static string Words(IPStatus status)
    {
        var words = Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
        return char.ToUpperInvariant(words[0]) + words[1..];
    }
}
