/*
 * Runs TraceRouteService directly and through TracePage. The cases are a loopback trace, a name
 * that does not resolve, cancellation by token, and a page that starts a second trace while the
 * first is still running.
 */
using System.Windows.Forms;
using TalleTec.Controls;
using TalleTec.Services;

namespace TalleTec.Tests;

public class TraceTests
{
    [Fact]
    public async Task A_trace_to_loopback_is_one_destination_hop()
    {
        var hops = new List<TraceHop>();
        await TraceRouteService.RunAsync("127.0.0.1", new Collect(hops), CancellationToken.None);

        // Loopback answers at the first TTL, so the trace stops after one hop, which is marked as
        // the destination.
        var hop = Assert.Single(hops);
        Assert.Equal(1, hop.Ttl);
        Assert.Equal("ok", hop.Kind);
        Assert.True(hop.IsDestination);
        Assert.Equal("127.0.0.1", hop.Address);
    }

    [Fact]
    public async Task A_name_that_does_not_resolve_fails_plainly()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            TraceRouteService.RunAsync("nosuch.netbench.test", new Collect([]), CancellationToken.None));
        Assert.Equal("Could not resolve nosuch.netbench.test.", error.Message);
        Assert.Null(error.InnerException);
    }

    [Fact]
    public async Task Stopping_a_trace_cancels_it()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
        // The target never answers, so the trace is still running when the token fires.
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            TraceRouteService.RunAsync("10.77.0.99", new Collect([]), cts.Token));
    }

    [Fact]
    public void A_replaced_trace_leaves_the_new_one_running()
    {
        using var page = new TracePage();
        Ui.Run(async () =>
        {
            var old = page.StartAsync("10.77.0.99");
            var current = page.StartAsync("10.77.0.98");
            // Starting a new trace ends the old one. Finishing the old one must not disable Stop
            // or write Stopped over the new trace's status.
            await old;

            Assert.True(Ui.Field<Button>(page, "_stop").Enabled);
            Assert.DoesNotContain("Stopped", Ui.Field<Label>(page, "_status").Text);
            page.Cancel();
            await current;
            Assert.StartsWith("Stopped", Ui.Field<Label>(page, "_status").Text);
        });
    }

    /// <summary>
    /// Report adds straight to the list, without posting to a synchronization context as
    /// Progress&lt;T&gt; does.
    /// </summary>
    private sealed class Collect(List<TraceHop> hops) : IProgress<TraceHop>
    {
        public void Report(TraceHop value) => hops.Add(value);
    }
}
