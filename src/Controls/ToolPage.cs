/*
 * Hosts the per-host tools in one panel. Open sets the tool kind and target and starts RunAsync,
 * which cancels any earlier run, clears the list and awaits the matching service. Results pass
 * through a Show method that sets the status line and adds (text, colour) tuples to an owner-drawn
 * list box. Each run owns a CancellationTokenSource held in _cts, and only the run whose source is
 * still current may write results. SNMP also keeps the last poll per target so that a repeat poll
 * can show traffic rates.
 */
using TalleTec.Services;

namespace TalleTec.Controls;

/// <summary>
/// Open and RunAsync treat any value other than Dns, Ports and Ssl as SNMP.
/// </summary>
internal enum ToolKind { Dns, Ports, Ssl, Snmp }

/// <summary>
/// The per-host tool page for DNS lookup, port check, TLS certificate check and SNMP: a target box
/// with Run, a status line, and the results as lines of text coloured by level.
/// </summary>
internal sealed class ToolPage : Panel
{
    /// <summary>
    /// Read at run time to pass the current LAN info to DNS lookups; it may return null.
    /// </summary>
    private readonly Func<LanInfo?> _lan;
    private readonly Label _title;
    private readonly TextBox _target;
    private readonly Button _run;
    private readonly Label _status;
    private readonly Panel _snmpRow;
    private readonly TextBox _community;
    private readonly ComboBox _version;
    private readonly TextBox _oid;
    private readonly ListBox _lines;
    private ToolKind _kind;
    /// <summary>
    /// The source of the run in progress. It is replaced on every run and compared by reference to
    /// tell whether a run is still current.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>The last SNMP poll, so a second run on the same target can show rates.</summary>
    private (string Key, IReadOnlyList<SnmpInterface> Interfaces, DateTimeOffset At)? _lastPoll;

    /// <summary>
    /// Raised after the back button has cancelled any run; the owner decides which page to show
    /// next.
    /// </summary>
    public event Action? BackRequested;

    public ToolPage(Func<LanInfo?> lan)
    {
        _lan = lan;
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        Padding = new Padding(14, 6, 14, 12);
        Visible = false;

        var header = new Panel { Height = 24, Dock = DockStyle.Top, BackColor = Theme.Background };
        var back = new Button
        {
            Text = "←", Width = 28, Height = 22, Left = 0, Top = 0, FlatStyle = FlatStyle.Flat, Font = Theme.Ui(10F),
            ForeColor = Theme.Muted, BackColor = Color.Transparent, Cursor = Cursors.Hand, TabStop = false,
        };
        back.FlatAppearance.BorderSize = 0;
        back.FlatAppearance.MouseOverBackColor = Theme.SurfaceHover;
        back.Click += (_, _) =>
        {
            _cts?.Cancel();
            BackRequested?.Invoke();
        };
        _title = new Label
        {
            AutoSize = false, Left = 32, Top = 0, Height = 22, Width = 300, Font = Theme.Ui(7.5F, FontStyle.Bold),
            ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent,
        };
        header.Controls.Add(back);
        header.Controls.Add(_title);

        var targetRow = new Panel { Height = 32, Dock = DockStyle.Top, BackColor = Theme.Background };
        _target = new TextBox
        {
            Left = 0, Top = 4, Width = 360, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Surface,
            ForeColor = Theme.Text, Font = Theme.Mono(9.5f),
        };
        _target.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Enter runs the tool like the Run button, and the key press is suppressed so it never
            // reaches the box.
            e.SuppressKeyPress = true;
            _ = RunAsync();
        };
        _run = new Button
        {
            Text = "Run", Left = 368, Top = 2, Width = 72, Height = 28, FlatStyle = FlatStyle.Flat,
            Font = Theme.Ui(8.5f, FontStyle.Bold), ForeColor = Theme.Background, BackColor = Theme.Accent,
            Cursor = Cursors.Hand, TabStop = false,
        };
        _run.FlatAppearance.BorderSize = 0;
        _run.Click += async (_, _) => await RunAsync();
        targetRow.Controls.Add(_target);
        targetRow.Controls.Add(_run);

        // Hidden unless the open tool is SNMP; Open switches it.
        _snmpRow = new Panel { Height = 32, Dock = DockStyle.Top, BackColor = Theme.Background, Visible = false };
        _community = new TextBox
        {
            Left = 0, Top = 4, Width = 120, Text = "public", BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Mono(9f),
        };
        _version = new ComboBox
        {
            Left = 128, Top = 4, Width = 64, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Ui(9f),
        };
        // Index 0 is v2c and index 1 is v1. RunSnmpAsync reads the choice by index, so this order
        // must stay.
        _version.Items.AddRange(["v2c", "v1"]);
        _version.SelectedIndex = 0;
        _oid = new TextBox
        {
            Left = 200, Top = 4, Width = 240, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Surface,
            ForeColor = Theme.Text, Font = Theme.Mono(9f), PlaceholderText = "OID to walk (optional)",
        };
        var tips = new ToolTip();
        tips.SetToolTip(_community, "Community");
        tips.SetToolTip(_oid, "OID to walk, e.g. 1.3.6.1.2.1.1 (empty: system and interfaces)");
        _snmpRow.Controls.Add(_community);
        _snmpRow.Controls.Add(_version);
        _snmpRow.Controls.Add(_oid);

        _status = new Label
        {
            AutoSize = false, Height = 24, Dock = DockStyle.Top, Font = Theme.Ui(8.5f), ForeColor = Theme.Muted,
            TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent, AutoEllipsis = true,
        };

        _lines = new ListBox
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text,
            Font = Theme.Mono(8.5f), DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 18, IntegralHeight = false,
            HorizontalScrollbar = true,
        };
        // Each item is a (string, Color) tuple added by Add, and the cast throws on anything else.
        // Filling the bounds with the surface colour also hides the selection highlight.
        _lines.DrawItem += (_, e) =>
        {
            // The event can arrive with index -1, which has no item to draw.
            if (e.Index < 0) return;
            var (text, color) = ((string, Color))_lines.Items[e.Index];
            using var back = new SolidBrush(Theme.Surface);
            e.Graphics.FillRectangle(back, e.Bounds);
            TextRenderer.DrawText(e.Graphics, text, _lines.Font, e.Bounds, color,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        };

        // Docked controls stack from the last added, so the list goes in first.
        Controls.Add(_lines);
        Controls.Add(_status);
        Controls.Add(_snmpRow);
        Controls.Add(targetRow);
        Controls.Add(header);
    }

    /// <summary>Shows the tool for a target and runs it.</summary>
    public void Open(ToolKind kind, string target)
    {
        // The kind must be set before RunAsync reads it to choose the service.
        _kind = kind;
        _title.Text = kind switch
        {
            ToolKind.Dns => "DNS LOOKUP",
            ToolKind.Ports => "PORT CHECK",
            ToolKind.Ssl => "SSL CERTIFICATE",
            _ => "SNMP",
        };
        _snmpRow.Visible = kind == ToolKind.Snmp;
        _target.Text = target;
        // Opening always starts a run, which cancels any earlier one.
        _ = RunAsync();
    }

    protected override void Dispose(bool disposing)
    {
        // Cancelling here lets a pending run end; the run checks IsDisposed before it writes its
        // status.
        if (disposing) _cts?.Cancel();
        base.Dispose(disposing);
    }

    private async Task RunAsync()
    {
        // The previous run is cancelled first so its service call can stop. Its result is ignored
        // anyway once _cts changes.
        _cts?.Cancel();
        // The local copy lets this run compare itself with _cts after each await.
        var cts = _cts = new CancellationTokenSource();
        var target = _target.Text.Trim();
        _lines.Items.Clear();
        SetStatus("Running…", Theme.Muted);
        // A newer run may have started during the await; only the current run shows its result.
        void Show<T>(T result, Action<T> show) { if (cts == _cts) show(result); }
        try
        {
            switch (_kind)
            {
                // Each service returns a result that Show passes on only if this run is still
                // current. SNMP writes its own output and checks cancellation itself.
                case ToolKind.Dns: Show(await DnsLookupService.LookupAsync(target, _lan(), cts.Token), ShowDns); break;
                case ToolKind.Ports: Show(await PortCheckService.CheckAsync(target, cts.Token), ShowPorts); break;
                case ToolKind.Ssl: Show(await SslCertService.CheckAsync(target, cts.Token), ShowSsl); break;
                default: await RunSnmpAsync(target, cts.Token); break;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled run that has been superseded stays silent, so it does not overwrite the
            // newer run's "Running…" status.
            if (cts == _cts && !IsDisposed) SetStatus("Stopped", Theme.Muted);
        }
    }

    private void ShowDns(DnsLookupResult result)
    {
        // An error replaces the summary when present. Otherwise 1 record reads "1 record · " plus
        // the resolvers, and 3 read "3 records".
        SetStatus(result.Error ?? $"{result.Records.Count} record{(result.Records.Count == 1 ? "" : "s")} · {result.Resolvers}",
            result.Error is null ? Theme.Text : Theme.Danger);
        Add($"Resolvers  {result.Resolvers}", Theme.Muted);
        foreach (var record in result.Records)
            Add($"{record.Type,-6} {record.Name}  {record.Value}  TTL {record.Ttl}", Theme.Text);
        // Check levels are cast to CertLevel so that DNS checks share the SSL colour scale.
        foreach (var check in result.Checks)
            Add($"{check.Level,-4}  {check.Title} · {check.Detail}", Level((CertLevel)check.Level));
    }

    private void ShowPorts(IReadOnlyList<PortCheckResult> results)
    {
        // An empty result list is reported as an unusable target rather than as zero open ports.
        if (results.Count == 0)
        {
            SetStatus("Enter a host, or host:port.", Theme.Danger);
            return;
        }
        var open = results.Count(r => r.Open);
        SetStatus($"{open} of {results.Count} open", open > 0 ? Theme.Text : Theme.Muted);
        // Columns are padded for the monospace font. Open ports show in accent, unresolved names
        // in danger and everything else muted.
        foreach (var r in results)
            Add($"{r.Port,-6} {r.Name,-7} {r.Status,-11} {(r.RoundtripMs is { } ms ? $"{ms} ms" : "—")}",
                r.Open ? Theme.Accent : r.Status == "unresolved" ? Theme.Danger : Theme.Muted);
    }

    private void ShowSsl(SslCertReport report)
    {
        SetStatus(report.Summary, Level(report.Level));
        // The resolved address is appended in brackets only when the report has one.
        Add($"{report.Host}:{report.Port}" + (report.Address is null ? "" : $"  ({report.Address})"), Theme.Muted);
        foreach (var check in report.Checks)
            Add($"{check.Level,-4}  {check.Title} · {check.Detail}", Level(check.Level));
        foreach (var field in report.Fields)
            Add($"{field.Label,-10} {field.Value}", Theme.Text);
    }

    private async Task RunSnmpAsync(string target, CancellationToken token)
    {
        // The port comes from host:port text when given, otherwise the SNMP default 161.
        var (host, port) = HostText.SplitHostPort(target);
        var version = _version.SelectedIndex == 1 ? SnmpVersionKind.V1 : SnmpVersionKind.V2c;
        var snmp = new SnmpTarget(host, port ?? 161, _community.Text.Trim(), version, _oid.Text.Trim());
        // A Progress created here posts its callbacks to the UI thread. They stop touching the
        // status once the run is cancelled or the page is disposed.
        var progress = new Progress<SnmpProgress>(p =>
        {
            if (!token.IsCancellationRequested && !IsDisposed) SetStatus(p.Label, Theme.Muted);
        });
        var result = await SnmpMonitorService.PollAsync(snmp, token, progress);
        // A cancelled or superseded poll returns quietly and leaves the status to the newer run.
        if (token.IsCancellationRequested || IsDisposed) return;
        if (result.Error is not null)
        {
            SetStatus(result.Error, Theme.Danger);
            return;
        }

        // A walk result takes the place of the system and interface view. Truncated adds a note
        // that the walk stopped at its limit.
        if (result.Walk.Count > 0)
        {
            SetStatus($"{result.Walk.Count} binding{(result.Walk.Count == 1 ? "" : "s")}" + (result.Truncated ? " · stopped at the limit" : ""),
                Theme.Text);
            foreach (var binding in result.Walk)
                Add($"{binding.Name} = {binding.Type}: {binding.Display}", Theme.Text);
            return;
        }

        // A second poll of the same target turns the octet counters into rates.
        var key = $"{result.Address}:{result.Port}|{snmp.Community}|{version}";
        // Rates are worked out only when the previous poll had the same address, port, community
        // and version. The elapsed time is the gap between the two poll timestamps.
        var interfaces = _lastPoll is { } last && last.Key == key
            ? SnmpMonitorService.WithRates(result.Interfaces, last.Interfaces, result.At - last.At)
            : result.Interfaces;
        // The raw interfaces, not the rated ones, are kept for the next comparison, so each rate
        // covers only the latest interval.
        _lastPoll = (key, result.Interfaces, result.At);

        // The status names the device by its sysName and falls back to the host the result
        // reports.
        SetStatus($"{result.System?.Name ?? result.Host} · {result.Interfaces.Count} interface{(result.Interfaces.Count == 1 ? "" : "s")}",
            Theme.Text);
        if (result.System is { } system)
        {
            Add($"sysName      {system.Name}", Theme.Text);
            Add($"sysDescr     {system.Description}", Theme.Text);
            Add($"sysObjectID  {system.ObjectId}", Theme.Text);
            Add($"sysUpTime    {system.Uptime}", Theme.Text);
            Add($"sysContact   {system.Contact}", Theme.Text);
            Add($"sysLocation  {system.Location}", Theme.Text);
        }
        // Only interfaces whose OperStatus is exactly "up" are drawn in the accent colour.
        foreach (var i in interfaces)
            Add($"{i.Index,3} {i.Name,-16} {i.Status,-10} {i.Speed,-10} {i.Mac ?? "—",-17} in {i.TrafficIn}  out {i.TrafficOut}",
                i.OperStatus == "up" ? Theme.Accent : Theme.Muted);
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    /// <summary>
    /// Items are stored as tuples, which the DrawItem handler unpacks to paint them.
    /// </summary>
    private void Add(string text, Color color) => _lines.Items.Add((text, color));

    /// <summary>
    /// Maps Ok to accent, Warn to warning and any other level to danger.
    /// </summary>
    private static Color Level(CertLevel level) => level switch
    {
        CertLevel.Ok => Theme.Accent,
        CertLevel.Warn => Theme.Warning,
        _ => Theme.Danger,
    };
}
