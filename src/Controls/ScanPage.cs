/*
 * Turns a subnet (typed by the user or taken from the current LAN) into a scan scope, runs
 * SubnetScanner over it, and lists each host that replies as a row kept in IP order. Rows are
 * keyed by IP in _rows. Reverse-DNS names are resolved at most eight at a time, and MACs are
 * filled in from the neighbor table once a scan ends or is stopped. A generation counter lets
 * Restore make an older scan's progress and completion ignore themselves. Per-row actions are
 * re-raised as page events, and SessionChanged signals that results have settled.
 */
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using TalleTec.Services;

namespace TalleTec.Controls;

/// <summary>IP scanner page.</summary>
internal sealed class ScanPage : Panel
{
    /// <summary>
    /// Raised through NotifySession when a scan of the current generation finishes or stops, and
    /// when a row's details change while no scan is running.
    /// </summary>
    public event Action? SessionChanged;
    /// <summary>
    /// These row action events are re-raised with the row's IP; the page itself does nothing else
    /// with them.
    /// </summary>
    public event Action<string>? WatchRequested;
    public event Action<string>? TraceRequested;
    public event Action<string>? DnsRequested;
    public event Action<string>? PortsRequested;
    public event Action<string>? SslRequested;
    public event Action<string>? SnmpRequested;

    private readonly Panel _cidrRow;
    private readonly TextBox _cidr;
    private readonly Button _useLan;
    private readonly Label _note;
    private readonly Button _scan;
    private readonly Label _status;
    private readonly Meter _meter;
    private readonly FlowLayoutPanel _list;
    private readonly ScanHitHeader _header;
    private readonly Label _empty;
    private readonly TextBox _filter;
    /// <summary>
    /// Keyed by IP, ignoring case; AddHit skips an IP already present, so each address has one row.
    /// The same rows are children of _list, and ClearResults disposes them.
    /// </summary>
    private readonly Dictionary<string, ScanHitRow> _rows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Limits concurrent reverse-DNS lookups to eight; a lookup releases its slot in a finally
    /// block, and only if it actually acquired one.
    /// </summary>
    private readonly SemaphoreSlim _nameGate = new(8, 8);

    private LanInfo? _lan;
    /// <summary>
    /// CIDR of the current LAN, or empty when there is none; the text box is compared against it to
    /// work out _cidrTouched.
    /// </summary>
    private string _lanCidr = "";
    /// <summary>
    /// Scope from the last ApplyCidrText call; null when neither the text nor the LAN yields one.
    /// </summary>
    private ScanScope? _scopeData;
    private CancellationTokenSource? _cts;
    private bool _running;
    /// <summary>
    /// True when the user entered a non-empty subnet that differs from the LAN CIDR; SetLan and the
    /// Escape key both check it before replacing the text.
    /// </summary>
    private bool _cidrTouched;
    /// <summary>
    /// Set while RestoreLanCidr writes the text box, so OnCidrChanged does not treat that write as
    /// user input.
    /// </summary>
    private bool _syncingCidr;
    /// <summary>
    /// Incremented by Restore; a scan captures it at start and drops hits and final status once the
    /// two differ.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Replaced wholesale by SetWatching and grown by MarkWatching; each new row reads it for its
    /// initial watch state.
    /// </summary>
    private HashSet<string> _watching = new(StringComparer.OrdinalIgnoreCase);

    public ScanPage()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        Padding = new Padding(14, 6, 14, 12);

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            BackColor = Theme.Background
        };
        // The first six rows size to their content (heading, subnet, note, action, meter, filter);
        // the seventh takes the remaining height for results.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        Label heading = new()
        {
            Text = "IP SCANNER",
            AutoSize = false,
            Height = 20,
            Dock = DockStyle.Top,
            Font = Theme.Ui(7.5f, FontStyle.Bold),
            ForeColor = Theme.Muted,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };

        _cidrRow = new Panel
        {
            Height = 34,
            Dock = DockStyle.Top,
            BackColor = Theme.Surface,
            Margin = new Padding(0, 0, 0, 6)
        };
        _cidr = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.Mono(9.5f),
            Left = 10,
            Top = 8,
            Height = 20,
            PlaceholderText = "Subnet · 192.168.1.0/24"
        };
        _cidr.TextChanged += delegate
        {
            OnCidrChanged();
        };
        // Enter starts a scan, or stops one that is running; Escape reverts only when the user has
        // changed the subnet.
        _cidr.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                // Not awaited; ToggleScanAsync handles its own cancellation and errors.
                _ = ToggleScanAsync();
            }
            else if (e.KeyCode == Keys.Escape && _cidrTouched)
            {
                RestoreLanCidr();
                e.SuppressKeyPress = true;
            }
        };

        // Stays hidden until SetLan supplies a non-empty LAN CIDR.
        _useLan = new Button
        {
            Text = "LAN",
            FlatStyle = FlatStyle.Flat,
            Font = Theme.Ui(8f, FontStyle.Bold),
            ForeColor = Theme.Muted,
            BackColor = Theme.SurfaceHover,
            Width = 44,
            Height = 26,
            Top = 4,
            Cursor = Cursors.Hand,
            TabStop = false,
            Visible = false
        };
        _useLan.FlatAppearance.BorderSize = 0;
        _useLan.FlatAppearance.MouseOverBackColor = Theme.Border;
        _useLan.Click += delegate { RestoreLanCidr(); };

        ToolTip tips = new();
        tips.SetToolTip(_cidr, "CIDR, dotted mask, or IP and mask");
        tips.SetToolTip(_useLan, "Use this PC’s subnet");
        _cidrRow.Controls.Add(_cidr);
        _cidrRow.Controls.Add(_useLan);
        // Keeps the LAN button at the right edge and the text box filling the space left of it.
        _cidrRow.Resize += delegate { LayoutCidrRow(); };
        _cidrRow.Paint += (_, e) =>
        {
            using Pen pen = new(Theme.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, _cidrRow.Width - 1, _cidrRow.Height - 1);
        };

        _note = new SingleLineLabel
        {
            Text = "Pings every usable address, then reads MAC from ARP, vendor from the OUI, and names from DNS.",
            AutoSize = false,
            Height = 18,
            Dock = DockStyle.Top,
            Font = Theme.Ui(7.5f),
            ForeColor = Theme.Muted,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
            AutoEllipsis = true
        };

        Panel action = new()
        {
            Height = 34,
            Dock = DockStyle.Top,
            BackColor = Theme.Background
        };
        _scan = new Button
        {
            Text = "Scan",
            FlatStyle = FlatStyle.Flat,
            Font = Theme.Ui(8.5f, FontStyle.Bold),
            ForeColor = Theme.Background,
            BackColor = Theme.Accent,
            Width = 72,
            Height = 28,
            Top = 2,
            Left = 0,
            Cursor = Cursors.Hand,
            TabStop = false
        };
        _scan.FlatAppearance.BorderSize = 0;
        _scan.Click += async delegate { await ToggleScanAsync(); };

        _status = new Label
        {
            AutoSize = false,
            Left = 84,
            Top = 2,
            Height = 28,
            Font = Theme.Ui(8f),
            ForeColor = Theme.Muted,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
            AutoEllipsis = true
        };
        action.Controls.Add(_scan);
        action.Controls.Add(_status);
        action.Resize += delegate
        {
            // The status label fills the rest of the action row past its left offset of 84, never
            // narrower than 40 px.
            _status.Width = Math.Max(40, action.Width - _status.Left);
        };

        _meter = new Meter
        {
            Height = 5,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 4, 0, 8)
        };

        Panel filterRow = new()
        {
            Height = 34,
            Dock = DockStyle.Top,
            BackColor = Theme.Surface,
            Margin = new Padding(0, 0, 0, 6)
        };
        _filter = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.Mono(9.5f),
            Left = 10,
            Top = 8,
            Height = 20,
            PlaceholderText = "Filter IP, name, MAC, or vendor"
        };
        _filter.TextChanged += delegate
        {
            ApplyFilter();
        };
        _filter.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                _filter.Clear();
                e.SuppressKeyPress = true;
            }
        };
        filterRow.Controls.Add(_filter);
        filterRow.Resize += delegate { _filter.Width = Math.Max(80, filterRow.Width - 20); };
        filterRow.Paint += (_, e) =>
        {
            using Pen pen = new(Theme.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, filterRow.Width - 1, filterRow.Height - 1);
        };

        _empty = new Label
        {
            Text = "Press Scan to find devices that reply to ping.",
            Dock = DockStyle.Fill,
            Font = Theme.Ui(8.5f),
            ForeColor = Theme.Muted,
            TextAlign = ContentAlignment.TopCenter,
            BackColor = Color.Transparent
        };

        // Hidden until the first hit arrives; ShowHits swaps it with _empty, which shares the same
        // host panel.
        _list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = false,
            FlowDirection = FlowDirection.TopDown,
            BackColor = Theme.Background,
            Visible = false,
            Padding = new Padding(0, 0, 0, 0)
        };
        // The header is only placed in the list by EnsureHeader, which puts it at index 0.
        _header = new ScanHitHeader { Visible = false };
        _list.Resize += delegate { SizeListRows(); };

        Panel resultsHost = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background
        };
        resultsHost.Controls.Add(_list);
        resultsHost.Controls.Add(_empty);

        layout.Controls.Add(heading, 0, 0);
        layout.Controls.Add(_cidrRow, 0, 1);
        layout.Controls.Add(_note, 0, 2);
        layout.Controls.Add(action, 0, 3);
        layout.Controls.Add(_meter, 0, 4);
        layout.Controls.Add(filterRow, 0, 5);
        layout.Controls.Add(resultsHost, 0, 6);

        Controls.Add(layout);
        // Runs vendor warmup on the thread pool and does not wait for it.
        Task.Run(OuiVendor.Warmup);
        // Computes the initial scope and note (no scope until a LAN or subnet is known), then
        // sizes the subnet row.
        ApplyCidrText();
        LayoutCidrRow();
    }

    public void SetLan(LanInfo? lan)
    {
        // Ignored while scanning, so the scope and text box cannot change under a running scan.
        if (_running)
        {
            return;
        }
        string previous = _lanCidr;
        _lan = lan;
        _lanCidr = lan?.Cidr ?? "";
        _useLan.Visible = _lanCidr.Length > 0;
        if (!_cidrTouched || string.Equals(_cidr.Text.Trim(), previous, StringComparison.OrdinalIgnoreCase))
        {
            RestoreLanCidr();
        }
        else
        {
            LayoutCidrRow();
            ApplyCidrText();
        }
    }

    public void SetWatching(IEnumerable<string> hosts)
    {
        // Replaces the set, then updates every existing row to match it.
        _watching = new HashSet<string>(hosts, StringComparer.OrdinalIgnoreCase);
        foreach (ScanHitRow row in _rows.Values)
        {
            row.SetWatching(_watching.Contains(row.Ip));
        }
    }

    public void MarkWatching(string ip)
    {
        _watching.Add(ip);
        if (_rows.TryGetValue(ip, out ScanHitRow? row))
        {
            row.SetWatching(true);
        }
    }

    public SavedScan? Snapshot()
    {
        string cidr = _cidr.Text.Trim();
        // Returns null only when there is no subnet text and no rows. The Cidr saved is the
        // current text, which may differ from the range that produced the hits.
        if (cidr.Length == 0 && _rows.Count == 0)
        {
            return null;
        }
        return new SavedScan
        {
            Cidr = cidr,
            Hits = _rows.Values.Select(static row => row.ToHit()).ToList()
        };
    }

    public void Restore(SavedScan? saved)
    {
        // Bumping the generation before cancelling makes any in-flight scan treat its remaining
        // progress and completion as stale.
        _generation++;
        _cts?.Cancel();
        _filter.Clear();
        ClearResults();
        string cidr = saved?.Cidr?.Trim() ?? "";
        // A null or blank saved subnet falls back to the LAN subnet.
        if (cidr.Length == 0)
        {
            RestoreLanCidr();
        }
        else if (!string.Equals(_cidr.Text.Trim(), cidr, StringComparison.OrdinalIgnoreCase))
        {
            // Assigning Text raises OnCidrChanged. If a cancelled scan is still unwinding, that
            // handler returns early, and the scan's finally calls ApplyCidrText for the stale
            // generation instead.
            _cidr.Text = cidr;
        }
        else
        {
            // Unchanged text raises no TextChanged, so the scope is recomputed here directly.
            ApplyCidrText();
        }

        if (saved is null)
        {
            return;
        }
        foreach (ScanHit hit in saved.Hits)
        {
            if (string.IsNullOrWhiteSpace(hit.Ip))
            {
                continue;
            }
            // Saved hits use CancellationToken.None, so a later Stop does not cut their lookups;
            // hits with a stored hostname skip DNS entirely.
            AddHit(hit, CancellationToken.None);
        }
        if (_rows.Count > 0)
        {
            _status.Text = $"Saved · {_rows.Count} device{(_rows.Count == 1 ? "" : "s")}";
            _status.ForeColor = Theme.Muted;
            // A restored result set shows a full meter.
            _meter.Value = 1;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancels any running scan before its token source and the DNS gate are disposed.
            _cts?.Cancel();
            _cts?.Dispose();
            _nameGate.Dispose();
        }
        base.Dispose(disposing);
    }

    private void RestoreLanCidr()
    {
        // The touched flag is cleared first, so the layout below shows the LAN button as inactive.
        _cidrTouched = false;
        _syncingCidr = true;
        try
        {
            // The text is written only when it differs (ordinal), which avoids a needless
            // TextChanged round.
            if (_cidr.Text != _lanCidr)
            {
                _cidr.Text = _lanCidr;
            }
        }
        finally
        {
            _syncingCidr = false;
        }
        LayoutCidrRow();
        ApplyCidrText();
    }

    private void OnCidrChanged()
    {
        // Returns early for programmatic writes and during a scan; scan completion recomputes the
        // scope afterwards.
        if (_syncingCidr || _running)
        {
            return;
        }
        string value = _cidr.Text.Trim();
        // Text equal to the LAN CIDR, ignoring case, or blank text counts as untouched.
        _cidrTouched = value.Length > 0
            && !string.Equals(value, _lanCidr, StringComparison.OrdinalIgnoreCase);
        LayoutCidrRow();
        ApplyCidrText();
    }

    private void LayoutCidrRow()
    {
        // The LAN button is disabled while scanning or without a LAN, and is highlighted only when
        // it would change something.
        _useLan.Enabled = !_running && _lanCidr.Length > 0;
        _useLan.ForeColor = _cidrTouched && _useLan.Enabled ? Theme.Text : Theme.Muted;
        if (_useLan.Visible)
        {
            // Example: a 300 px row with the 44 px button puts the button at 252 and makes the
            // text box 252 - 10 - 8 = 234 px wide, never less than 80.
            _useLan.Left = Math.Max(0, _cidrRow.Width - _useLan.Width - 4);
            _cidr.Width = Math.Max(80, _useLan.Left - _cidr.Left - 8);
        }
        else
        {
            _cidr.Width = Math.Max(80, _cidrRow.Width - 20);
        }
    }

    private void ApplyCidrText()
    {
        string raw = _cidr.Text.Trim();
        // Blank text uses the LAN's own scope; typed text is parsed with the LAN as context. Both
        // pass a host limit of 8192.
        _scopeData = raw.Length == 0
            ? _lan is null ? null : NetworkInfoService.GetScanScope(_lan, 8192)
            : NetworkInfoService.GetScanScope(raw, _lan, 8192);

        // The scope is refreshed even mid-scan, but labels and the Scan button are left to the
        // running scan.
        if (_running)
        {
            return;
        }

        // Scanning is possible only when the scope holds at least one host.
        _scan.Enabled = _scopeData is { Hosts.Count: > 0 };
        if (_scopeData is null)
        {
            _note.Text = raw.Length == 0
                ? "Connect to a network, or enter a subnet such as 192.168.1.0/24."
                : "Enter a subnet as CIDR, for example 10.0.0.0/24, or an address and mask.";
            // Status is cleared only when there are no results, so an existing result summary
            // survives bad input.
            if (_rows.Count == 0)
            {
                _status.Text = "";
            }
            return;
        }

        // Decides which truncation note to show: one that mentions this PC, or one that names the
        // reduced range.
        bool containsSelf = _scopeData.SelfIp.Length > 0
            && _scopeData.Hosts.Contains(_scopeData.SelfIp, StringComparer.OrdinalIgnoreCase);
        _note.Text = _scopeData.Truncated
            ? containsSelf
                ? "Subnet is large, so this scans a smaller range that includes this PC. MAC, vendor, and names fill in as replies arrive."
                : $"Subnet is large, so this scans a smaller range ({_scopeData.Cidr}). MAC, vendor, and names fill in as replies arrive."
            : "Pings every usable address. MAC comes from ARP, vendor from the OUI. Names from DNS. Wake on LAN sends a magic packet.";
        if (_rows.Count == 0)
        {
            _status.Text = _scopeData.Summary;
        }
    }

    private void SetCidrLocked(bool locked)
    {
        _cidr.ReadOnly = locked;
        LayoutCidrRow();
    }

    private async Task ToggleScanAsync()
    {
        // While a scan runs, this acts as Stop by cancelling its token; the running call's catch
        // and finally do the cleanup.
        if (_running)
        {
            _cts?.Cancel();
            return;
        }

        // The scope is recomputed right before starting, so the scan uses the latest text and LAN.
        ApplyCidrText();
        if (_scopeData is not { Hosts.Count: > 0 } scope)
        {
            return;
        }

        _running = true;
        // Captured so the callbacks and finally below can tell whether Restore has started a new
        // generation.
        int generation = _generation;
        SetCidrLocked(true);
        _scan.Text = "Stop";
        _scan.BackColor = Theme.Danger;
        _scan.ForeColor = Theme.Text;
        _meter.Value = 0;
        _status.Text = "Starting…";
        ClearResults();
        _empty.Text = "Scanning…";
        _empty.Visible = true;

        // The previous source can be disposed here because _running was false, so its scan has
        // already finished.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;

        int found = 0;
        // Progress is created on the UI thread, so this callback runs there and may touch controls
        // directly.
        IProgress<ScanUpdate> progress = new Progress<ScanUpdate>(update =>
        {
            if (IsDisposed)
            {
                return;
            }
            // The meter advances even for a stale generation; e.g. 64 of 254 scanned shows about
            // 0.25. A zero total shows 0 instead of dividing.
            _meter.Value = update.Total == 0 ? 0 : (double)update.Scanned / update.Total;
            if (generation != _generation)
            {
                return;
            }
            if (update.Hit is not null)
            {
                found++;
                // The scan's token is passed on, so hostname lookups for these rows stop when the
                // scan is stopped or superseded.
                AddHit(update.Hit, token);
            }
            _status.Text = $"{update.Scanned:N0} / {update.Total:N0} · {found} found";
            // While _running is true, ApplyFilter updates only visibility, leaving this progress
            // text in place.
            ApplyFilter();
        });

        try
        {
            await SubnetScanner.RunAsync(scope, progress, token);
            if (!IsDisposed && generation == _generation)
            {
                // MACs are read only after the pings, once the neighbor table has had replies to
                // learn from.
                BackfillMacs();
                ApplyFilter();
                _status.Text = found == 0 ? "No replies" : FinishStatus(found);
                _meter.Value = 1;
            }
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed && generation == _generation)
            {
                // The stopped summary is set before backfill; ApplyFilter will not overwrite it
                // because _running is still true here.
                _status.Text = found == 0 ? "Stopped" : StoppedStatus(found);
                BackfillMacs();
                ApplyFilter();
            }
        }
        finally
        {
            // Cleared before the UI is restored, so LayoutCidrRow (via SetCidrLocked) can
            // re-enable the LAN button.
            _running = false;
            if (!IsDisposed)
            {
                SetCidrLocked(false);
                _scan.Text = "Scan";
                _scan.BackColor = Theme.Accent;
                _scan.ForeColor = Theme.Background;
                _scan.Enabled = _scopeData is { Hosts.Count: > 0 };
                if (generation == _generation)
                {
                    if (_rows.Count == 0)
                    {
                        _empty.Text = "No devices replied to ping.";
                        ShowHits(false);
                    }
                    else
                    {
                        // ApplyFilter writes a plain count now that _running is false, so the Done
                        // or Stopped summary set above is put back.
                        string summary = _status.Text;
                        ApplyFilter();
                        _status.Text = summary;
                    }
                    NotifySession();
                }
                else
                {
                    // For a superseded scan, Restore may have changed the text while OnCidrChanged
                    // was skipping, so the scope and note are recomputed here.
                    ApplyCidrText();
                }
            }
        }
    }

    private void ClearResults()
    {
        // Removes the controls, including the header, before disposing the rows; EnsureHeader puts
        // the header back on the next hit.
        _list.Controls.Clear();
        foreach (ScanHitRow row in _rows.Values)
        {
            row.Dispose();
        }
        _rows.Clear();
        _empty.Text = "Press Scan to find devices that reply to ping.";
        ShowHits(false);
    }

    /// <summary>
    /// Rows are 8 px narrower than the list's client area, but never below
    /// ScanHitLayout.MinRowWidth.
    /// </summary>
    private int RowWidth => Math.Max(ScanHitLayout.MinRowWidth, _list.ClientSize.Width - 8);

    private void SizeListRows()
    {
        int width = RowWidth;
        foreach (Control ctl in _list.Controls)
        {
            ctl.Width = width;
        }
    }

    private void EnsureHeader()
    {
        // Adds the header only once per cleared list, at index 0, so rows can be inserted after
        // it.
        if (_list.Controls.Contains(_header))
        {
            return;
        }
        _header.Width = RowWidth;
        _header.Visible = true;
        _list.Controls.Add(_header);
        _list.Controls.SetChildIndex(_header, 0);
    }

    private void ShowHits(bool show)
    {
        _list.Visible = show;
        _empty.Visible = !show;
        _header.Visible = show;
    }

    private void WakeHost(ScanHitRow row)
    {
        // Without a MAC there is nothing to wake, so the row flashes "MAC" and the status asks the
        // user to wait for ARP.
        if (string.IsNullOrWhiteSpace(row.Mac))
        {
            row.FlashWake("MAC");
            _status.Text = "No MAC yet · wait for ARP";
            return;
        }
        // Passes the local IP and prefix when a scope exists, or -1 as the prefix when it does
        // not. Success is judged only by the returned message starting with "Magic packet".
        string message = WakeOnLanService.Send(row.Mac, _scopeData?.SelfIp, _scopeData?.Prefix ?? -1);
        bool sent = message.StartsWith("Magic packet", StringComparison.Ordinal);
        row.FlashWake(sent ? "sent" : "fail");
        _status.Text = message;
    }

    private void AddHit(ScanHit hit, CancellationToken token)
    {
        // Duplicate IPs are ignored, so a repeated progress hit or saved entry adds nothing.
        if (_rows.ContainsKey(hit.Ip))
        {
            return;
        }

        ScanHitRow row = new(hit, _watching.Contains(hit.Ip))
        {
            Width = RowWidth
        };
        row.WatchRequested += ip => WatchRequested?.Invoke(ip);
        row.TraceRequested += ip => TraceRequested?.Invoke(ip);
        row.DnsRequested += ip => DnsRequested?.Invoke(ip);
        row.PortsRequested += ip => PortsRequested?.Invoke(ip);
        row.SslRequested += ip => SslRequested?.Invoke(ip);
        row.SnmpRequested += ip => SnmpRequested?.Invoke(ip);
        row.WakeRequested += WakeHost;
        // A new name or MAC can change which rows match the filter; the session is only signalled
        // outside a scan, since the scan signals once when it ends.
        row.DetailsChanged += _ =>
        {
            ApplyFilter();
            if (!_running)
            {
                NotifySession();
            }
        };
        _rows[hit.Ip] = row;

        EnsureHeader();
        int index = 1;
        foreach (ScanHitRow existing in _list.Controls.OfType<ScanHitRow>())
        {
            if (CompareIp(existing.Ip, hit.Ip) > 0)
            {
                break;
            }
            index++;
        }
        _list.Controls.Add(row);
        _list.Controls.SetChildIndex(row, index);
        ShowHits(true);
        ApplyFilter();

        // Not awaited; the lookup updates the row later on the UI thread.
        _ = ResolveHostnameAsync(row, hit, token);
    }

    private async Task ResolveHostnameAsync(ScanHitRow row, ScanHit hit, CancellationToken token)
    {
        // A hostname that came with the hit is used as-is, without taking a gate slot.
        if (!string.IsNullOrWhiteSpace(hit.Hostname))
        {
            row.SetHostname(hit.Hostname);
            return;
        }
        // A cancel while waiting for a slot returns before the try/finally below, so no slot is
        // released that was never acquired.
        try
        {
            await _nameGate.WaitAsync(token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            token.ThrowIfCancellationRequested();
            // ConfigureAwait(true) keeps the continuation on the UI thread for the row calls.
            // WaitAsync limits the lookup to 1.5 s; a timeout or DNS failure lands in the bare
            // catch, and the row is left unnamed.
            IPHostEntry entry = await Dns.GetHostEntryAsync(hit.Ip, token).WaitAsync(TimeSpan.FromSeconds(1.5), token)
                .ConfigureAwait(true);
            // The row may have been disposed by ClearResults while the lookup was pending.
            if (row.IsDisposed)
            {
                return;
            }
            // The trailing dot of a fully qualified name is stripped, and a name that just echoes
            // the IP is not applied.
            string name = entry.HostName?.Trim().TrimEnd('.') ?? "";
            if (!string.IsNullOrWhiteSpace(name)
                && !string.Equals(name, hit.Ip, StringComparison.OrdinalIgnoreCase))
            {
                row.SetHostname(name);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            _nameGate.Release();
        }
    }

    private void BackfillMacs()
    {
        Dictionary<string, string> macs;
        try
        {
            // If the neighbor table cannot be read, rows keep whatever MACs they already have.
            macs = NeighborService.SnapshotByIp();
        }
        catch
        {
            return;
        }
        string? selfMac = _scopeData?.SelfMac;
        string? selfIp = _scopeData?.SelfIp;
        foreach (ScanHitRow row in _rows.Values)
        {
            // This PC's own IP takes the scope's SelfMac in preference to the neighbor table.
            if (string.Equals(row.Ip, selfIp, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(selfMac))
            {
                row.SetMac(selfMac);
                continue;
            }
            if (macs.TryGetValue(row.Ip, out string? mac))
            {
                row.SetMac(mac);
            }
        }
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // With no rows, nothing changes, and the empty label keeps the text set by ClearResults or
        // the scan's finally.
        if (_rows.Count == 0)
        {
            return;
        }
        string query = _filter.Text.Trim();
        int shown = 0;
        foreach (ScanHitRow row in _rows.Values)
        {
            // Each row decides its own match; an empty query is passed through unchanged.
            bool match = row.Matches(query);
            row.Visible = match;
            if (match)
            {
                shown++;
            }
        }
        if (shown == 0)
        {
            // When nothing matches, the list is hidden and the message says whether the scan is
            // still going.
            _empty.Text = query.Length == 0
                ? "No devices replied to ping."
                : _running ? $"No matches yet for “{query}”." : $"No matches for “{query}”.";
            ShowHits(false);
        }
        else
        {
            ShowHits(true);
        }

        // Status is rewritten only when idle. Example: 12 rows with 3 matching "hp" reads "3 shown
        // · 12 devices".
        if (!_running)
        {
            _status.Text = query.Length == 0
                ? $"{_rows.Count} device{(_rows.Count == 1 ? "" : "s")}"
                : $"{shown} shown · {_rows.Count} device{(_rows.Count == 1 ? "" : "s")}";
        }
    }

    private void NotifySession()
    {
        // No session change is reported from a disposed page.
        if (!IsDisposed)
        {
            SessionChanged?.Invoke();
        }
    }

    private string FinishStatus(int found)
    {
        if (_filter.Text.Trim().Length == 0)
        {
            return $"Done · {found} device{(found == 1 ? "" : "s")}";
        }
        // Counts rows by Visible, which reflects the ApplyFilter call made just before this.
        int shown = _rows.Values.Count(static r => r.Visible);
        return $"Done · {shown} shown · {found} device{(found == 1 ? "" : "s")}";
    }

    private string StoppedStatus(int found)
    {
        if (_filter.Text.Trim().Length == 0)
        {
            return $"Stopped · {found} found";
        }
        int shown = _rows.Values.Count(static r => r.Visible);
        return $"Stopped · {shown} shown · {found} found";
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+F anywhere on the page jumps to the filter box and selects its text.
        if (keyData == (Keys.Control | Keys.F))
        {
            _filter.Focus();
            _filter.SelectAll();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private static int CompareIp(string left, string right)
    {
        if (IPAddress.TryParse(left, out IPAddress? a) && IPAddress.TryParse(right, out IPAddress? b))
        {
            return NetworkInfoService.ToUint(a).CompareTo(NetworkInfoService.ToUint(b));
        }
        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class Meter : Panel
    {
        private double _value;

        public Meter()
        {
            BackColor = Theme.Surface;
            DoubleBuffered = true;
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double Value
        {
            get => _value;
            set
            {
                // Out-of-range values are clamped, so callers can pass raw ratios without checking
                // them.
                _value = Math.Clamp(value, 0, 1);
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The fill sits inside the 1 px border; e.g. width 202 at 0.5 fills 100 px.
            int fill = (int)Math.Round((Width - 2) * _value);
            if (fill > 0)
            {
                using SolidBrush brush = new(Theme.Accent);
                e.Graphics.FillRectangle(brush, 1, 1, fill, Height - 2);
            }
            using Pen pen = new(Theme.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
