/*
 * Builds the single window: a header, a monitor view of pinned ping rows, and a workspace view
 * that shows one page at a time in _pageHost. Ping samples arrive on a pool thread in OnSample and
 * are marshalled to the UI thread. There they update the history, the latest-sample map, the pin
 * rows and the tray badge. Settings hold the workspace profiles, and the active profile decides
 * the watch rows, the ping targets and the scanner's saved session. Every change is saved through
 * SettingsStore and rebound to the workspaces page, and the window stays hidden until Present is
 * called.
 */
using System.Net.Http;
using System.Text.Json;
using TalleTec.Controls;
using TalleTec.Services;

namespace TalleTec;

/// <summary>
/// The one window. The simple view is the connection monitor; the workspace shows one page at a
/// time: Workspaces, Scanner, and the trace and tool pages a scan row opens.
/// </summary>
internal sealed class PopupForm : Form
{
    /// <summary>
    /// Shared by every public IP lookup. The 8-second timeout shows up as a TaskCanceledException,
    /// which RefreshPublicIpAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly Size MonitorSize = new(420, 540);
    private static readonly Size WorkspaceSize = new(1080, 720);

    private readonly PingMonitorService _ping;
    private readonly PingHistoryStore _history = new();
    private readonly SystemMetricsSampler _sampler = new();
    /// <summary>
    /// Every 2 seconds the sampler's reading goes to the header gauges.
    /// </summary>
    private readonly System.Windows.Forms.Timer _metricsTimer = new() { Interval = 2000 };
    /// <summary>
    /// Latest sample per host, matched without regard to case; read by the badge and the support
    /// dump.
    /// </summary>
    private readonly Dictionary<string, PingSample> _latest = new(StringComparer.OrdinalIgnoreCase);

    private readonly Label _badge;
    private readonly Label _summary;
    private readonly UsageGaugesControl _gauges = new();
    private readonly Button _viewToggle;

    private readonly Panel _monitorView;
    private readonly SingleLineLabel _workspaceLine;
    private readonly FlowLayoutPanel _pins;
    /// <summary>
    /// The PC, gateway and public address rows stay in the pin list, and watched-host rows are
    /// added after them.
    /// </summary>
    private readonly MonitorPinRow _pcRow = new("PC");
    private readonly MonitorPinRow _gatewayRow = new("GW");
    private readonly MonitorPinRow _publicRow = new("WAN");
    private readonly List<MonitorPinRow> _watchRows = new();
    private readonly CheckBox _historyToggle;

    private readonly Panel _workspaceView;
    private readonly Panel _pageHost;
    private readonly Button _navProfiles;
    private readonly Button _navScanner;
    private readonly ProfilesPage _profiles = new();
    private readonly ScanPage _scan = new();
    private readonly TracePage _trace = new();
    private readonly ToolPage _tool;

    private AppSettings _settings = new();
    private LanInfo? _lan;
    /// <summary>
    /// Null until a lookup returns a non-blank address. This is what gets pinged and used for the
    /// badge, while _publicText is what the row shows.
    /// </summary>
    private string? _publicIp;
    private string _publicText = "Looking up…";
    /// <summary>
    /// The last badge and tip raised, so that MonitorBadgeChanged fires only when either one
    /// changes.
    /// </summary>
    private TrayBadge _lastBadge = TrayBadge.Idle;
    private string _lastTip = "";
    private bool _workspace;
    /// <summary>Set by the first Present; until then the window stays hidden.</summary>
    private bool _presented;

    public event Action? LicenseClicked;
    public event Action<TrayBadge, string>? MonitorBadgeChanged;

    public bool IsWorkspace => _workspace;

    public PopupForm(PingMonitorService ping)
    {
        _ping = ping;
        // The tool page reads _lan through the delegate, so it always sees the value from the
        // latest RefreshLan.
        _tool = new ToolPage(() => _lan);

        Text = ProductInfo.Name;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Ui();
        StartPosition = FormStartPosition.Manual;
        ClientSize = MonitorSize;
        MinimumSize = new Size(360, 360);
        ShowInTaskbar = true;

        // Header: licence badge and summary (click for the licence window), gauges, view switch.
        var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Theme.Surface, Padding = new Padding(12, 0, 8, 0) };
        var title = new Label
        {
            Text = ProductInfo.Name, AutoSize = true, Left = 12, Top = 6, Font = Theme.Ui(10f, FontStyle.Bold),
            ForeColor = Theme.Text, BackColor = Color.Transparent,
        };
        _badge = new Label
        {
            AutoSize = true, Left = 12, Top = 27, Font = Theme.Ui(7f, FontStyle.Bold), ForeColor = Theme.Background,
            BackColor = Theme.Muted, Padding = new Padding(4, 1, 4, 1), Cursor = Cursors.Hand,
        };
        _summary = new SingleLineLabel
        {
            Left = 70, Top = 26, Width = 170, Height = 18, Font = Theme.Ui(7.5f), ForeColor = Theme.Muted,
            BackColor = Color.Transparent, Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft,
        };
        _badge.Click += (_, _) => LicenseClicked?.Invoke();
        _summary.Click += (_, _) => LicenseClicked?.Invoke();
        new ToolTip().SetToolTip(_summary, "License");
        _viewToggle = FlatButton("Workspace", accent: false);
        _viewToggle.Top = 10;
        _viewToggle.Click += (_, _) => SetWorkspace(!_workspace);
        _gauges.Top = 10;
        header.Controls.AddRange([title, _badge, _summary, _gauges, _viewToggle]);
        // Lays the header out from the right: the toggle at the edge, the gauges beside it, and
        // the summary taking what is left, at least 40 pixels.
        header.Resize += (_, _) =>
        {
            _viewToggle.Left = header.Width - _viewToggle.Width - 10;
            _gauges.Left = _viewToggle.Left - _gauges.Width - 10;
            _summary.Width = Math.Max(40, _gauges.Left - _summary.Left - 8);
        };

        // The simple view: the connection monitor.
        _monitorView = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(12, 10, 12, 10) };
        _workspaceLine = new SingleLineLabel
        {
            Dock = DockStyle.Top, Height = 22, Font = Theme.Ui(8f, FontStyle.Bold), ForeColor = Theme.Muted,
            BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft,
        };
        _pins = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
            BackColor = Theme.Background,
        };
        _pins.Resize += (_, _) => SizePins();
        _pins.Controls.AddRange([_pcRow, _gatewayRow, _publicRow]);
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            BackColor = Theme.Background, Padding = new Padding(0, 6, 0, 0),
        };
        var editWatch = FlatButton("Watch list…", accent: true);
        editWatch.Click += (_, _) => EditWatchList();
        var support = FlatButton("Copy support info", accent: false);
        support.Click += (_, _) => CopySupportInfo(support);
        _historyToggle = new CheckBox
        {
            Text = "Keep history", AutoSize = true, ForeColor = Theme.Muted, BackColor = Color.Transparent,
            Font = Theme.Ui(8f), Margin = new Padding(6, 6, 0, 0),
        };
        // Click, not CheckedChanged, so restoring the setting at start does not save it again.
        _historyToggle.Click += (_, _) =>
        {
            _history.SetEnabled(_historyToggle.Checked);
            _settings.HistoryEnabled = _historyToggle.Checked;
            SettingsStore.Save(_settings);
        };
        actions.Controls.AddRange([editWatch, support, _historyToggle]);
        _monitorView.Controls.AddRange([_pins, _workspaceLine, actions]);

        // The workspace: a page bar and one page at a time.
        _workspaceView = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Visible = false };
        var nav = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 40, BackColor = Theme.Background, Padding = new Padding(12, 6, 0, 0),
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
        };
        _navProfiles = FlatButton("Workspaces", accent: false);
        _navProfiles.Click += (_, _) => ShowPage(_profiles);
        _navScanner = FlatButton("Scanner", accent: false);
        _navScanner.Click += (_, _) => ShowPage(_scan);
        nav.Controls.AddRange([_navProfiles, _navScanner]);
        _pageHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        // The scanner starts hidden; ShowPage at the end of the constructor decides which page is
        // visible.
        _scan.Visible = false;
        _pageHost.Controls.AddRange([_profiles, _scan, _trace, _tool]);
        _workspaceView.Controls.AddRange([_pageHost, nav]);

        // The header is added last so that it docks first, and the filling views take the space
        // below it.
        Controls.AddRange([_monitorView, _workspaceView, header]);

        WireProfiles();
        WireScanner();
        _trace.BackRequested += () =>
        {
            // Leaving the trace cancels it. Leaving a tool page relies on the tool's own back
            // handler, which cancels its run.
            _trace.Cancel();
            ShowPage(_scan);
        };
        _tool.BackRequested += () => ShowPage(_scan);

        _ping.SampleReceived += OnSample;
        _metricsTimer.Tick += (_, _) => _gauges.Apply(_sampler.Sample());
        _metricsTimer.Start();
        Load += (_, _) => NativeMethods.UseDarkTitleBar(Handle);

        ShowPage(_scan);
        // The handle exists from the start, so samples and scans can marshal onto this thread
        // before the window is first shown.
        _ = Handle;
    }

    public void SetLicenseStatus(string badge, string summary, bool licensed, bool onTrial)
    {
        _badge.Text = badge;
        _badge.BackColor = licensed ? Theme.Accent : onTrial ? Theme.Warning : Theme.Danger;
        // The summary is moved to start just right of the badge, whose width follows its text.
        _summary.Left = _badge.Right + 6;
        _summary.Text = summary;
    }

    public void RestoreHistory(bool enabled)
    {
        _history.SetEnabled(enabled);
        _historyToggle.Checked = enabled;
    }

    /// <summary>
    /// SetWorkspace is given the stored flag, so it resizes and places the window without saving
    /// again.
    /// </summary>
    public void RestoreUi(AppSettings settings)
    {
        _settings = settings;
        _profiles.Bind(_settings.Profiles);
        ApplyActiveProfile();
        SetWorkspace(settings.Workspace);
    }

    public void SetWorkspace(bool workspace)
    {
        _workspace = workspace;
        _monitorView.Visible = !workspace;
        _workspaceView.Visible = workspace;
        _viewToggle.Text = workspace ? "Monitor" : "Workspace";
        // Sizes are capped to the screen's working area with 40 pixels of height to spare; for
        // example, a 1366×728 area gives a 1080×688 workspace.
        var area = Screen.FromControl(this).WorkingArea;
        var size = workspace ? WorkspaceSize : MonitorSize;
        ClientSize = new Size(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height - 40));
        // The monitor sits above the tray corner; the workspace is centred.
        Location = workspace
            ? new Point(area.Left + (area.Width - Width) / 2, area.Top + Math.Max(0, (area.Height - Height) / 2))
            : new Point(area.Right - Width - 12, area.Bottom - Height - 12);
        // Saves only on a real change, so restoring the stored value writes nothing.
        if (_settings.Workspace != workspace)
        {
            _settings.Workspace = workspace;
            SettingsStore.Save(_settings);
        }
    }

    public void Present()
    {
        // Must be set before Show, because SetVisibleCore hides the window while it is false.
        _presented = true;
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    public void RefreshLan()
    {
        // Rereads the adapter info, then rebinds the fixed rows and the ping targets, which both
        // depend on the gateway and local address.
        _lan = NetworkInfoService.ReadLan();
        _scan.SetLan(_lan);
        BindFixedRows();
        UpdateTargets();
    }

    /// <summary>GET {site}/api/ip; the row shows "Looking up…", then the address or "Unavailable".</summary>
    public async Task RefreshPublicIpAsync()
    {
        // The row shows the pending text first. On any caught failure the address stays null and
        // the row reads "Unavailable".
        _publicText = "Looking up…";
        BindFixedRows();
        string? address = null;
        try
        {
            var text = await Http.GetStringAsync(LicenseClient.Site.TrimEnd('/') + "/api/ip");
            using var doc = JsonDocument.Parse(text);
            // A missing "ip" property or a blank value counts as no address.
            address = doc.RootElement.TryGetProperty("ip", out var ip) ? ip.GetString()?.Trim() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
        }
        // The form may have been closed while the request was pending.
        if (IsDisposed) return;
        _publicIp = string.IsNullOrWhiteSpace(address) ? null : address;
        _publicText = _publicIp ?? "Unavailable";
        BindFixedRows();
        UpdateTargets();
    }

    /// <summary>
    /// The tray badge from the latest samples: Down when the gateway fails, Warn when the public
    /// address or a watched host fails, Ok when all answer, Idle before any sample.
    /// </summary>
    internal static (TrayBadge Badge, string Tip) BadgeFor(string? gateway, string? publicIp,
        IReadOnlyList<WatchHost> watched, IReadOnlyDictionary<string, PingSample> latest)
    {
        // Looks a host up in the latest samples. A host with no sample yet counts as unknown, not
        // failed.
        PingSample? Latest(string? host) => host is not null && latest.TryGetValue(host, out var s) ? s : null;
        var targets = new List<(string Label, PingSample? Sample)>();
        if (!string.IsNullOrWhiteSpace(publicIp)) targets.Add(("public address", Latest(publicIp)));
        targets.AddRange(watched.Select(w => (w.Host, Latest(w.Host))));
        var gatewaySample = string.IsNullOrWhiteSpace(gateway) ? null : Latest(gateway);
        // Idle only when neither the gateway nor any other target has a sample yet. A pending
        // sample never makes the badge Warn or Down.
        if (gatewaySample is null && targets.All(t => t.Sample is null)) return (TrayBadge.Idle, Tip("waiting for pings"));
        // A gateway failure outranks everything else, so a down gateway plus a down watched host
        // gives Down, not Warn.
        if (gatewaySample is { Success: false }) return (TrayBadge.Down, Tip($"gateway {gateway} down"));
        var failed = targets.Where(t => t.Sample is { Success: false }).Select(t => t.Label).ToList();
        // Failed targets are joined by commas in list order: the public address first, then
        // watched hosts by their host text.
        return failed.Count > 0
            ? (TrayBadge.Warn, Tip(string.Join(", ", failed) + " not answering"))
            : (TrayBadge.Ok, Tip("all answering"));
    }

    /// <summary>The tray's tooltip holds at most 63 characters.</summary>
    private static string Tip(string text)
    {
        var tip = $"{ProductInfo.Name} · {text}";
        // Longer text is cut to 62 characters plus an ellipsis, which makes exactly 63.
        return tip.Length <= 63 ? tip : tip[..62] + "…";
    }

    /// <summary>
    /// Only <see cref="Present"/> shows the window, behind the licence gate. The message loop's own
    /// show of its main form is undone at once; it is not skipped, because Mono's loop starts its
    /// timers only once the main form has been shown.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        base.SetVisibleCore(value);
        if (value && !_presented) base.SetVisibleCore(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The ping service is passed in and not disposed here, so only its event is unhooked.
            _ping.SampleReceived -= OnSample;
            _metricsTimer.Dispose();
            _sampler.Dispose();
        }
        base.Dispose(disposing);
    }

    private WatchProfile? ActiveProfile =>
        _settings.Profiles.FirstOrDefault(p => string.Equals(p.Id, _settings.ActiveProfileId, StringComparison.Ordinal));

    private IReadOnlyList<WatchHost> Watched => ActiveProfile?.Hosts ?? [];

    private void OnSample(PingSample sample)
    {
        // Samples come from a pool thread, and BeginInvoke moves the work to the UI thread without
        // blocking the ping loop.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() =>
        {
            _history.Record(sample);
            _latest[sample.Host] = sample;
            // Every pin row is given every sample, and Apply is left to match the host.
            foreach (var row in _pins.Controls.OfType<MonitorPinRow>()) row.Apply(sample);
            UpdateBadge();
        });
    }

    private void UpdateBadge()
    {
        // A gateway shown as "—" means none, so it is passed as null.
        var (badge, tip) = BadgeFor(_lan?.Gateway is "—" ? null : _lan?.Gateway, _publicIp, Watched, _latest);
        if (badge == _lastBadge && tip == _lastTip) return;
        _lastBadge = badge;
        _lastTip = tip;
        MonitorBadgeChanged?.Invoke(badge, tip);
    }

    private void UpdateTargets()
    {
        // SetTargets drops a null gateway or public address along with blanks and repeats.
        _ping.SetTargets(new[] { _lan?.Gateway, _publicIp }.Concat(Watched.Select(w => w.Host)));
        UpdateBadge();
    }

    private void BindFixedRows()
    {
        _pcRow.Bind(_lan?.Ip ?? "", false, _lan is null ? "Not connected" : $"{_lan.Ip} · {_lan.Identity}");
        // A gateway of "—" is treated as none and bound as empty.
        var gateway = _lan?.Gateway is { } g && g != "—" ? g : "";
        _gatewayRow.Bind(gateway, gateway.Length > 0, gateway);
        _publicRow.Bind(_publicIp ?? "", _publicIp is not null, _publicText);
        // The gateway and public rows are refilled from the stored history of their current host.
        foreach (var row in new[] { _gatewayRow, _publicRow }) row.Seed(_history.Get(row.Host));
    }

    /// <summary>Rows for the open workspace's watched hosts, seeded from the history.</summary>
    private void RebuildWatchRows()
    {
        // Old watch rows are removed and disposed before new ones are built from the active
        // profile's hosts.
        foreach (var row in _watchRows)
        {
            _pins.Controls.Remove(row);
            row.Dispose();
        }
        _watchRows.Clear();
        foreach (var host in Watched)
        {
            // A watched host without a name gets a bullet as its row label.
            var row = new MonitorPinRow(string.IsNullOrWhiteSpace(host.Name) ? "•" : host.Name!);
            row.Bind(host.Host, true, host.Host);
            row.Seed(_history.Get(host.Host));
            _watchRows.Add(row);
            _pins.Controls.Add(row);
        }
        var active = ActiveProfile;
        _workspaceLine.Text = active is null ? "NO WORKSPACE OPEN" : WatchProfile.Summary(active, true).ToUpperInvariant();
        SizePins();
    }

    private void SizePins()
    {
        // Each row follows the panel width less 4 pixels, never going under 40.
        foreach (Control row in _pins.Controls) row.Width = Math.Max(40, _pins.ClientSize.Width - 4);
    }

    private void ShowPage(Control page)
    {
        // Only the given page is visible. The nav buttons highlight Workspaces or Scanner, and
        // neither for the trace or tool pages.
        foreach (Control child in _pageHost.Controls) child.Visible = child == page;
        _navProfiles.ForeColor = page == _profiles ? Theme.Accent : Theme.Text;
        _navScanner.ForeColor = page == _scan ? Theme.Accent : Theme.Text;
    }

    // ---- Workspaces ----

    private void WireProfiles()
    {
        _profiles.NewRequested += () =>
        {
            // A cancelled name prompt creates nothing.
            if (CreateProfile() is { } profile) OpenProfile(profile.Id);
        };
        _profiles.OpenRequested += OpenProfile;
        _profiles.RenameRequested += id =>
        {
            if (Find(id) is not { } profile) return;
            if (NamePrompt.Ask(this, "RENAME WORKSPACE", "Customer name", profile.Customer) is not { } name) return;
            profile.Customer = name;
            SaveProfiles();
        };
        _profiles.DeleteRequested += id =>
        {
            if (Find(id) is not { } profile) return;
            if (MessageBox.Show(this, $"Delete the workspace \"{profile.Customer}\"?", ProductInfo.Name,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Deleting the open workspace clears the active id, so ApplyActiveProfile then works
            // with no open workspace.
            _settings.Profiles.Remove(profile);
            if (_settings.ActiveProfileId == id) _settings.ActiveProfileId = null;
            SaveProfiles();
            ApplyActiveProfile();
        };
        // Backing up all workspaces writes the current active id as well, and so does a
        // single-workspace backup.
        _profiles.BackupRequested += () => SaveBackup(_settings.Profiles, "NetBench workspaces");
        _profiles.BackupOneRequested += id =>
        {
            if (Find(id) is { } profile) SaveBackup([profile], profile.Customer);
        };
        _profiles.RestoreRequested += () =>
        {
            if (ReadBackup() is not { } incoming) return;
            // The prompt is given both counts, and a Cancel choice leaves everything unchanged.
            var mode = RestorePrompt.Ask(this, incoming.Profiles.Count, _settings.Profiles.Count);
            if (mode == ProfileRestoreMode.Cancel) return;
            // Merge combines the two lists through ProfileBackup.Merge; any other mode replaces
            // the current workspaces outright.
            _settings.Profiles = mode == ProfileRestoreMode.Merge
                ? ProfileBackup.Merge(_settings.Profiles, incoming.Profiles)
                : incoming.Profiles;
            // If the open workspace no longer exists, the backup's own active id is adopted when
            // it is among the resulting workspaces; otherwise none is open.
            if (ActiveProfile is null)
                _settings.ActiveProfileId = _settings.Profiles.Any(p => p.Id == incoming.ActiveId) ? incoming.ActiveId : null;
            SaveProfiles();
            ApplyActiveProfile();
        };
        _profiles.RestoreOneRequested += id =>
        {
            if (Find(id) is not { } profile || ReadBackup() is not { } incoming) return;
            if (WorkspacePick.Ask(this, incoming.Profiles) is not { } picked) return;
            // Only hosts and tools are copied from the picked backup entry, so this workspace
            // keeps its name and id. A missing tools object becomes an empty one.
            profile.Hosts = picked.Hosts.ToList();
            profile.Tools = picked.Tools ?? new CustomerTools();
            SaveProfiles();
            // The monitor is refreshed only when the changed workspace is the open one.
            if (profile == ActiveProfile) ApplyActiveProfile();
        };
        _profiles.ShareRequested += id =>
        {
            if (Find(id) is not { } profile) return;
            try
            {
                // Shares a single workspace with no active id.
                Clipboard.SetText(ProfileBackup.Serialize([profile], null));
                UpdatePromptForm.Notice("Workspace copied",
                    $"\"{profile.Customer}\" is on the clipboard. Paste it into a message; saved as a .json file, Restore reads it.");
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or ThreadStateException)
            {
                UpdatePromptForm.Notice("Could not copy", ex.Message);
            }
        };
    }

    private WatchProfile? Find(string id) => _settings.Profiles.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// The new workspace is only added to the list; callers save and open it.
    /// </summary>
    private WatchProfile? CreateProfile()
    {
        if (NamePrompt.Ask(this, "NEW WORKSPACE", "Customer name") is not { } name) return null;
        var profile = new WatchProfile { Customer = name };
        _settings.Profiles.Add(profile);
        return profile;
    }

    /// <summary>Makes a workspace the open one: its watch list goes to the monitor, its scan to the scanner.</summary>
    private void OpenProfile(string id)
    {
        // Unknown ids are ignored.
        if (Find(id) is null) return;
        _settings.ActiveProfileId = id;
        // The open id is saved before the monitor and scanner switch to it.
        SaveProfiles();
        ApplyActiveProfile();
        ShowPage(_scan);
    }

    /// <summary>
    /// Pushes the open workspace into the scanner (its saved session and watched hosts), the watch
    /// rows and the ping targets. With none open, the scanner gets null and the watch list is
    /// empty.
    /// </summary>
    private void ApplyActiveProfile()
    {
        var active = ActiveProfile;
        _scan.Restore(active?.Tools?.Scan);
        _scan.SetWatching(Watched.Select(w => w.Host));
        RebuildWatchRows();
        UpdateTargets();
    }

    /// <summary>
    /// Every save also rebinds the workspaces page so it shows the new state.
    /// </summary>
    private void SaveProfiles()
    {
        SettingsStore.Save(_settings);
        _profiles.Bind(_settings.Profiles);
    }

    private void SaveBackup(IReadOnlyList<WatchProfile> profiles, string name)
    {
        // Characters not allowed in file names are removed from the suggested name, so "A/B"
        // becomes "AB.json".
        using var dialog = new SaveFileDialog
        {
            Filter = "NetBench backup (*.json)|*.json|All files (*.*)|*.*",
            FileName = string.Concat(name.Split(Path.GetInvalidFileNameChars())) + ".json",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            File.WriteAllText(dialog.FileName, ProfileBackup.Serialize(profiles, _settings.ActiveProfileId));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UpdatePromptForm.Notice("Could not save the backup", ex.Message);
        }
    }

    /// <summary>A backup file's workspaces, or null (with a notice) when none could be read.</summary>
    private (List<WatchProfile> Profiles, string? ActiveId)? ReadBackup()
    {
        using var dialog = new OpenFileDialog { Filter = "NetBench backup (*.json)|*.json|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
        try
        {
            // A failed TryRead is reported as not a backup, and I/O errors get their own notice;
            // both return null.
            if (ProfileBackup.TryRead(File.ReadAllText(dialog.FileName), out var profiles, out var activeId))
                return (profiles, activeId);
            UpdatePromptForm.Notice("Not a workspace backup", $"{Path.GetFileName(dialog.FileName)} holds no NetBench workspaces.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UpdatePromptForm.Notice("Could not read the file", ex.Message);
        }
        return null;
    }

    // ---- Scanner and per-host tools ----

    private void WireScanner()
    {
        // Whenever the scanner session changes, it is stored in the open workspace. With no
        // workspace open, nothing is kept.
        _scan.SessionChanged += () =>
        {
            if (ActiveProfile is not { } profile) return;
            profile.Tools ??= new CustomerTools();
            profile.Tools.Scan = _scan.Snapshot();
            SaveProfiles();
        };
        _scan.WatchRequested += ip =>
        {
            // Watching a host with no workspace open first asks for a new one, and cancelling that
            // prompt drops the request.
            var profile = ActiveProfile ?? OpenNewProfile();
            if (profile is null) return;
            // A host already watched, compared without regard to case, is not added twice.
            if (!profile.Hosts.Any(h => string.Equals(h.Host, ip, StringComparison.OrdinalIgnoreCase)))
                profile.Hosts.Add(new WatchHost { Host = ip });
            // The scanner is told, and the rows and ping targets are rebuilt at once.
            _scan.MarkWatching(ip);
            SaveProfiles();
            RebuildWatchRows();
            UpdateTargets();
        };
        _scan.TraceRequested += ip =>
        {
            ShowPage(_trace);
            // The trace runs without being awaited; its page's back button cancels it.
            _ = _trace.StartAsync(ip);
        };
        _scan.DnsRequested += ip => OpenTool(ToolKind.Dns, ip);
        _scan.PortsRequested += ip => OpenTool(ToolKind.Ports, ip);
        _scan.SslRequested += ip => OpenTool(ToolKind.Ssl, ip);
        _scan.SnmpRequested += ip => OpenTool(ToolKind.Snmp, ip);
    }

    private void OpenTool(ToolKind kind, string ip)
    {
        ShowPage(_tool);
        _tool.Open(kind, ip);
    }

    /// <summary>With no workspace open, the first watch edit asks for a name and opens a new one.</summary>
    private WatchProfile? OpenNewProfile()
    {
        if (CreateProfile() is not { } profile) return null;
        _settings.ActiveProfileId = profile.Id;
        SaveProfiles();
        ApplyActiveProfile();
        return profile;
    }

    // ---- Monitor actions ----

    private void EditWatchList()
    {
        // Shows the current list in the editor's format: one host a line, with " = name" when
        // named.
        var current = string.Join(Environment.NewLine,
            Watched.Select(w => string.IsNullOrWhiteSpace(w.Name) ? w.Host : $"{w.Host} = {w.Name}"));
        if (AskWatchList(current) is not { } text) return;
        // The profile is created only after the dialog returns text, so cancelling the editor
        // changes nothing.
        var profile = ActiveProfile ?? OpenNewProfile();
        if (profile is null) return;
        // The whole watch list is replaced by the parsed text.
        profile.Hosts = HostText.ParseNamedList(text).ToList();
        SaveProfiles();
        ApplyActiveProfile();
    }

    private string? AskWatchList(string current)
    {
        using var form = new Form
        {
            Text = ProductInfo.Name, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(380, 300), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            BackColor = Theme.Background, ForeColor = Theme.Text, Font = Theme.Ui(), TopMost = true,
        };
        var label = new Label
        {
            Text = "WATCH LIST · one host a line, or host = label", AutoSize = false, Left = 16, Top = 12, Width = 348,
            Height = 20, Font = Theme.Ui(8, FontStyle.Bold), ForeColor = Theme.Muted,
        };
        var box = new TextBox
        {
            Left = 16, Top = 36, Width = 348, Height = 206, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Mono(9.5f),
            Text = current,
        };
        var save = FlatButton("Save", accent: true);
        save.Location = new Point(204, 256);
        save.DialogResult = DialogResult.OK;
        var cancel = FlatButton("Cancel", accent: false);
        cancel.Location = new Point(288, 256);
        cancel.DialogResult = DialogResult.Cancel;
        form.Controls.AddRange([label, box, save, cancel]);
        // No AcceptButton is set, so Enter adds a new line in the box instead of saving.
        form.CancelButton = cancel;
        form.Load += (_, _) => NativeMethods.UseDarkTitleBar(form.Handle);
        // The text is read after ShowDialog returns; the using statement disposes the form
        // afterwards.
        return form.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }

    private void CopySupportInfo(Button button)
    {
        // Looks hosts up in _latest, which ignores case; a null host gives no sample.
        PingSample? Latest(string? host) => host is not null && _latest.TryGetValue(host, out var s) ? s : null;
        var text = SupportDump.Build(ProductInfo.VersionLabel, DateTimeOffset.Now, ActiveProfile?.Customer ?? "",
            Environment.UserName, _lan, Environment.MachineName, _publicText, Latest(_lan?.Gateway), Latest(_publicIp),
            Watched.Select(w => (w.Name ?? "", w.Host, Latest(w.Host))).ToList());
        try
        {
            Clipboard.SetText(text);
            // The button's text reports the outcome; a busy clipboard raises one of the two caught
            // exceptions.
            button.Text = "Copied";
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or ThreadStateException)
        {
            button.Text = "Clipboard busy";
        }
        // A one-shot timer puts the label back after 1.2 seconds and disposes itself on its first
        // tick.
        var timer = new System.Windows.Forms.Timer { Interval = 1200 };
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            // The button may have been disposed with the form by then.
            if (!button.IsDisposed) button.Text = "Copy support info";
        };
        timer.Start();
    }

    /// <summary>
    /// Accent buttons are filled with the accent colour and have no border; the others get a
    /// one-pixel border on the surface colour.
    /// </summary>
    private static Button FlatButton(string text, bool accent)
    {
        var button = new Button
        {
            Text = text, AutoSize = true, Height = 28, FlatStyle = FlatStyle.Flat, Font = Theme.Ui(8f, FontStyle.Bold),
            ForeColor = accent ? Theme.Background : Theme.Text, BackColor = accent ? Theme.Accent : Theme.Surface,
            Cursor = Cursors.Hand, TabStop = false, Margin = new Padding(0, 0, 8, 0), Padding = new Padding(8, 0, 8, 0),
        };
        button.FlatAppearance.BorderSize = accent ? 0 : 1;
        button.FlatAppearance.BorderColor = Theme.Border;
        button.FlatAppearance.MouseOverBackColor = accent ? Theme.AccentDim : Theme.SurfaceHover;
        return button;
    }
}
