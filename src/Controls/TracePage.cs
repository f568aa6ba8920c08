/*
 * A panel that runs one trace route at a time and lists its hops as they arrive. StartAsync
 * cancels any earlier run, resets the page, creates a new CancellationTokenSource in _cts and
 * passes a Progress<TraceHop> to TraceRouteService.RunAsync. Each accepted report adds a
 * TraceHopRow and updates the status line; rows with an address and a "hop" or "ok" kind also
 * start a reverse DNS lookup that fills in their hostname later. The Stop button, Cancel, Dispose
 * and every running StartAsync share _cts, and each run compares its own source against it so that
 * only the newest run writes its ending. Progress<T> calls back on the synchronization context
 * captured when it is built, so rows are added on that thread.
 */
using TalleTec.Services;

namespace TalleTec.Controls;

/// <summary>
/// Shows a running trace route, one row per hop, with a stop button and a status line.
/// </summary>
internal sealed class TracePage : Panel
{
    private readonly Label _host;
    private readonly Label _status;
    private readonly Button _stop;
    private readonly FlowLayoutPanel _list;
    private readonly Label _empty;
    /// <summary>
    /// Source for the newest run only. StartAsync replaces it, while Stop, Cancel and Dispose
    /// cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public event Action? BackRequested;

    public TracePage()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        Padding = new Padding(14, 6, 14, 12);
        Visible = false;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Theme.Background
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The first three rows size to their content, and the body row takes the remaining height.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var header = new Panel { Height = 24, Dock = DockStyle.Top, BackColor = Theme.Background };
        var back = new Button
        {
            Text = "←",
            Width = 28,
            Height = 22,
            Left = 0,
            Top = 0,
            FlatStyle = FlatStyle.Flat,
            Font = Theme.Ui(10F),
            ForeColor = Theme.Muted,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            TabStop = false
        };
        back.FlatAppearance.BorderSize = 0;
        back.FlatAppearance.MouseOverBackColor = Theme.SurfaceHover;
        back.Click += (_, _) => BackRequested?.Invoke();
        new ToolTip().SetToolTip(back, "Back");

        var title = new Label
        {
            Text = "TRACE ROUTE",
            AutoSize = false,
            Left = 32,
            Top = 0,
            Height = 22,
            Width = 200,
            Font = Theme.Ui(7.5F, FontStyle.Bold),
            ForeColor = Theme.Muted,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };
        header.Controls.Add(back);
        header.Controls.Add(title);

        _host = new Label
        {
            Text = "—",
            AutoSize = false,
            Height = 22,
            Dock = DockStyle.Top,
            Font = Theme.Mono(9.5F, FontStyle.Regular),
            ForeColor = Theme.Text,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
            AutoEllipsis = true
        };

        var action = new Panel { Height = 32, Dock = DockStyle.Top, BackColor = Theme.Background };
        _stop = new Button
        {
            Text = "Stop",
            FlatStyle = FlatStyle.Flat,
            Font = Theme.Ui(8F, FontStyle.Bold),
            ForeColor = Theme.Text,
            BackColor = Theme.Danger,
            Width = 64,
            Height = 26,
            Top = 2,
            Left = 0,
            Cursor = Cursors.Hand,
            TabStop = false
        };
        _stop.FlatAppearance.BorderSize = 0;
        _stop.Click += (_, _) => Cancel();

        _status = new Label
        {
            AutoSize = false,
            Left = 74,
            Top = 2,
            Height = 26,
            Font = Theme.Ui(8F),
            ForeColor = Theme.Muted,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
            AutoEllipsis = true
        };
        action.Controls.Add(_stop);
        action.Controls.Add(_status);
        // The status label stretches from its left edge of 74 to the panel's right edge, but never
        // narrower than 40 pixels.
        action.Resize += (_, _) => _status.Width = Math.Max(40, action.Width - _status.Left);

        _empty = new Label
        {
            Text = "Starting…",
            Dock = DockStyle.Fill,
            Font = Theme.Ui(8.5F),
            ForeColor = Theme.Muted,
            TextAlign = ContentAlignment.TopLeft,
            BackColor = Color.Transparent
        };

        _list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = false,
            FlowDirection = FlowDirection.TopDown,
            BackColor = Theme.Background,
            Visible = false,
            Padding = new Padding(0, 4, 0, 0)
        };
        // Rows keep the list's client width less 8 pixels, with a floor of 40, so they track
        // resizes.
        _list.Resize += (_, _) =>
        {
            foreach (Control row in _list.Controls)
            {
                row.Width = Math.Max(40, _list.ClientSize.Width - 8);
            }
        };

        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        body.Controls.Add(_list);
        // _empty and _list share the body. ClearHops and AddHop keep exactly one of them visible.
        body.Controls.Add(_empty);

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(_host, 0, 1);
        layout.Controls.Add(action, 0, 2);
        layout.Controls.Add(body, 0, 3);
        Controls.Add(layout);
    }

    public async Task StartAsync(string host)
    {
        // Cancelling first makes the old run drop its late reports, and once _cts is replaced
        // below, its catch and finally blocks leave the page alone.
        Cancel();
        _host.Text = host;
        _status.Text = "Resolving…";
        _stop.Enabled = true;
        _stop.Text = "Stop";
        _stop.BackColor = Theme.Danger;
        _stop.ForeColor = Theme.Text;
        ClearHops();
        _empty.Text = "Probing hops…";
        _empty.Visible = true;
        _list.Visible = false;

        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        // A later StartAsync replaces _cts; this run's endings then leave the page to that run.
        var cts = _cts;
        // Counts only reports that passed the disposed and cancelled check, so dropped hops are
        // not included.
        int hops = 0;
        var progress = new Progress<TraceHop>(hop =>
        {
            // Reports can still arrive after the page is disposed or this run is cancelled (Stop, or a
            // newer StartAsync), and those are dropped.
            if (IsDisposed || token.IsCancellationRequested)
            {
                return;
            }

            hops++;
            AddHop(hop);
            // For example, a hop with Ttl 3 that is not the destination shows "Hop 3…". A
            // destination with Kind "ok" and Ttl 1 shows "Reached in 1 hop". A destination with
            // any other Kind shows that Kind text as it is.
            _status.Text = !hop.IsDestination
                ? $"Hop {hop.Ttl}…"
                : hop.Kind == "ok"
                    ? $"Reached in {hop.Ttl} hop{Plural(hop.Ttl)}"
                    : hop.Kind;
        });

        try
        {
            await TraceRouteService.RunAsync(host, progress, token);
            // RunAsync can return without throwing after cancellation, so the token is checked
            // again before writing the completed state.
            if (!IsDisposed && !token.IsCancellationRequested)
            {
                if (hops == 0)
                {
                    _status.Text = "No hops returned";
                    _empty.Text = "The host did not respond.";
                }
                else if (!_status.Text.StartsWith("Reached", StringComparison.Ordinal))
                {
                    _status.Text = $"Finished · {hops} hop{Plural(hops)}";
                }

                _stop.Enabled = false;
                // The finally block reads the "Done" text to tell a completed run apart from every
                // other ending.
                _stop.Text = "Done";
                _stop.BackColor = Theme.Surface;
                _stop.ForeColor = Theme.Muted;
            }
        }
        catch (OperationCanceledException)
        {
            // When a newer StartAsync has replaced _cts, that run owns the page and this one
            // writes nothing.
            if (!IsDisposed && cts == _cts)
            {
                _status.Text = hops != 0 ? $"Stopped · {hops} hop{Plural(hops)}" : "Stopped";
            }
        }
        catch (Exception ex)
        {
            if (!IsDisposed && cts == _cts)
            {
                _status.Text = "Failed";
                // The inner exception's message is preferred, falling back to the outer one.
                _empty.Text = ex.InnerException?.Message ?? ex.Message;
                // The error text is shown only when no hop rows exist, because otherwise the list
                // stays in view.
                _empty.Visible = _list.Controls.Count == 0;
            }
        }
        finally
        {
            // Every ending of the current run other than normal completion, including cancel and
            // failure, leaves Stop disabled and greyed. Only a completed run shows "Done".
            if (!IsDisposed && cts == _cts && _stop.Text != "Done")
            {
                _stop.Enabled = false;
                _stop.Text = "Stop";
                _stop.BackColor = Theme.Surface;
                _stop.ForeColor = Theme.Muted;
            }
        }
    }

    public void Cancel()
    {
        // Does nothing before the first run.
        _cts?.Cancel();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Cancel();
            // Only the current source is disposed.
            _cts?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Returns "s" for every count except 1, so 0 reads as "0 hops".
    /// </summary>
    private static string Plural(int count) => count == 1 ? "" : "s";

    private void ClearHops()
    {
        // The controls are copied to an array first because disposing a child control removes it
        // from its parent's collection, which would change the collection while it is being
        // enumerated.
        foreach (Control row in _list.Controls.Cast<Control>().ToArray())
        {
            row.Dispose();
        }

        _list.Controls.Clear();
        _empty.Visible = true;
        _list.Visible = false;
    }

    private void AddHop(TraceHop hop)
    {
        var row = new TraceHopRow(hop);
        row.Width = Math.Max(40, _list.ClientSize.Width - 8);
        _list.Controls.Add(row);
        _empty.Visible = false;
        _list.Visible = true;

        // Kind is tested against the pattern "hop" or "ok", so rows of any other kind keep no
        // hostname.
        if (hop.Address is not null && hop.Kind is "hop" or "ok")
        {
            // The lookup is not awaited, so lookups overlap with later hops and with each other.
            _ = ResolveHostnameAsync(hop.Address, row);
        }
    }

    /// <summary>
    /// Any lookup failure is swallowed and leaves the row unchanged. The IsDisposed check covers
    /// rows that ClearHops disposed before the reply came back.
    /// </summary>
    private static async Task ResolveHostnameAsync(string address, TraceHopRow row)
    {
        try
        {
            System.Net.IPHostEntry entry = await System.Net.Dns.GetHostEntryAsync(address);
            if (!row.IsDisposed && !string.IsNullOrWhiteSpace(entry.HostName))
            {
                row.SetHostname(entry.HostName);
            }
        }
        catch
        {
        }
    }
}
