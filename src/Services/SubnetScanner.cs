/*
 * Pings each host of a scope in parallel, with at most Concurrency pings in flight, and reports
 * progress once per host as each one finishes. RunAsync starts one task per host up front. Each
 * task waits on a shared semaphore, pings, and reports either a hit or a null. A shared counter,
 * incremented atomically, gives each report its Scanned number, so the count rises by one per
 * finished host even though hosts finish in any order.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace TalleTec.Services;

/// <summary>One row of the streamed progress.</summary>
internal sealed record ScanUpdate(int Scanned, int Total, ScanHit? Hit);

/// <summary>
/// Pings every host in a <see cref="ScanScope"/> with a bounded fan-out, streaming one
/// <see cref="ScanUpdate"/> per host.
/// </summary>
internal static class SubnetScanner
{
    public const int TimeoutMs = 500;
    public const int Concurrency = 80;

    public static async Task RunAsync(ScanScope scope, IProgress<ScanUpdate> progress, CancellationToken cancellationToken)
    {
        var total = scope.Hosts.Count;
        var scanned = 0;
        using var gate = new SemaphoreSlim(Concurrency, Concurrency);
        // An empty host list completes at once without reporting anything.
        await Task.WhenAll(scope.Hosts.Select(host => PingOneAsync(host, scope.SelfIp, scope.GatewayIp, scope.SelfMac,
            scope.SelfName, gate, total, () => Interlocked.Increment(ref scanned), progress, cancellationToken)))
            .ConfigureAwait(false);
    }

    private static async Task PingOneAsync(string host, string selfIp, string? gatewayIp, string? selfMac,
        string? selfName, SemaphoreSlim gate, int total, Func<int> nextScanned, IProgress<ScanUpdate> progress,
        CancellationToken cancellationToken)
    {
        // Waiting on the gate can itself throw on cancellation. In that case the task never
        // entered the try, so the finally does not release a slot it never took.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var ping = new Ping();
            // The WaitAsync wrapper lets cancellation end the wait without waiting out the ping's
            // own timeout.
            var reply = await ping.SendPingAsync(host, TimeoutMs).WaitAsync(cancellationToken).ConfigureAwait(false);
            // The counter moves only once a ping completes, so Scanned equals the number of
            // finished hosts at the moment of the report.
            var scanned = nextScanned();
            ScanHit? hit = null;
            if (reply.Status == IPStatus.Success)
            {
                var isSelf = string.Equals(host, selfIp, StringComparison.OrdinalIgnoreCase);
                hit = new ScanHit(host, reply.RoundtripTime, isSelf,
                    string.Equals(host, gatewayIp, StringComparison.OrdinalIgnoreCase),
                    NeighborService.LookupMac(host, selfIp, selfMac), isSelf ? selfName : null);
            }
            // Hosts that do not answer are still reported, with a null hit, so the progress count
            // reaches the total. Other failures take the catch path and also report a null hit,
            // while cancellation is rethrown without a report.
            progress.Report(new ScanUpdate(scanned, total, hit));
        }
        catch (OperationCanceledException) { throw; }
        catch { progress.Report(new ScanUpdate(nextScanned(), total, null)); }
        finally { gate.Release(); }
    }
}
