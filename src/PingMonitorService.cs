/*
 * Runs a background ping loop. Each round it pings every current target in parallel with a
 * one-second timeout, raises SampleReceived once per result on a pool thread, then waits three
 * seconds. Turning Enabled on starts the loop with a fresh cancellation source, and turning it off
 * cancels and drops that source. Changes to targets, the run and the disposed flag go through
 * _gate. SetTargets swaps the target array, which the loop picks up at the start of its next
 * round.
 */
using System.Net.NetworkInformation;

namespace TalleTec;

/// <summary>
/// While enabled, pings every target every few seconds and raises one <see cref="PingSample"/>
/// per target, on a pool thread.
/// </summary>
internal sealed class PingMonitorService : IDisposable
{
    public const int IntervalMs = 3000;
    public const int TimeoutMs = 1000;

    private readonly object _gate = new();
    private IReadOnlyList<string> _targets = Array.Empty<string>();
    private CancellationTokenSource? _run;
    private bool _disposed;

    public event Action<PingSample>? SampleReceived;

    public bool Enabled
    {
        get { lock (_gate) return _run is not null; }
        set
        {
            lock (_gate)
            {
                // Setting the current value again, or any value after Dispose, does nothing, so
                // only one loop runs at a time.
                if (_disposed || value == (_run is not null)) return;
                if (value)
                {
                    _run = new CancellationTokenSource();
                    // The token is taken inside the lock, so the loop never needs _run, which a
                    // later disable clears.
                    var token = _run.Token;
                    _ = Task.Run(() => LoopAsync(token));
                }
                else
                {
                    _run!.Cancel();
                    _run.Dispose();
                    _run = null;
                }
            }
        }
    }

    /// <summary>The hosts to ping from the next round on; blanks and repeats are dropped.</summary>
    public void SetTargets(IEnumerable<string?> hosts)
    {
        // "—" is treated like a blank. Duplicates are compared after trimming and without regard
        // to case, so " Host " and "host" become one target.
        var targets = hosts.Where(h => !string.IsNullOrWhiteSpace(h) && h != "—")
            .Select(h => h!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        lock (_gate) _targets = targets;
    }

    private static async Task<PingSample> PingAsync(string host, int timeoutMs)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, timeoutMs).ConfigureAwait(false);
            // Failures other than timeout and unreachable all read "no reply", and the round trip
            // is set only on success.
            return reply.Status == IPStatus.Success
                ? new PingSample(host, true, reply.RoundtripTime, $"{reply.RoundtripTime} ms", DateTimeOffset.Now)
                : new PingSample(host, false, null, reply.Status switch
                {
                    IPStatus.TimedOut => "timeout",
                    IPStatus.DestinationHostUnreachable or IPStatus.DestinationNetworkUnreachable => "unreachable",
                    _ => "no reply",
                }, DateTimeOffset.Now);
        }
        catch (Exception ex) when (ex is PingException or ArgumentException or InvalidOperationException)
        {
            // A name that does not resolve arrives as a PingException.
            return new PingSample(host, false, null, "unresolved", DateTimeOffset.Now);
        }
    }

    private async Task LoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            IReadOnlyList<string> targets;
            lock (_gate) targets = _targets;
            // All pings of a round run at once, so a round lasts about as long as the slowest
            // ping. An empty target list goes straight to the delay.
            var samples = await Task.WhenAll(targets.Select(host => PingAsync(host, TimeoutMs))).ConfigureAwait(false);
            foreach (var sample in samples)
            {
                // Stops raising samples as soon as the loop is disabled mid-round.
                if (token.IsCancellationRequested) return;
                SampleReceived?.Invoke(sample);
            }
            try
            {
                await Task.Delay(IntervalMs, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    public void Dispose()
    {
        Enabled = false;
        lock (_gate) _disposed = true;
    }
}
