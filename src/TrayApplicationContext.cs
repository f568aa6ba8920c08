using System.Threading;
using TalleTec.Controls;
using TalleTec.Services;

namespace TalleTec;

/// <summary>
/// Owns the tray icon and the popup window for the life of the process, and
/// drives license checks, the trial deadline and update checks.
///
/// Launching while running raises a named event that we watch on a worker
/// thread and surface on the UI thread. License state gates everything.
/// </summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly PopupForm _popup;
    private readonly LicenseClient _license = new();
    private readonly PingMonitorService _ping;
    private readonly UpdateClient _updates;
    private readonly EventWaitHandle _showEvent;
    private readonly System.Windows.Forms.Timer _licenseTimer;
    private readonly System.Windows.Forms.Timer _trialTimer;
    /// <summary>
    /// One icon per badge, created on first use and reused, then disposed only after the tray icon
    /// is hidden on exit.
    /// </summary>
    private readonly Dictionary<TrayBadge, Icon> _badgeIcons = [];
    private readonly CancellationTokenSource _signalCts = new();
    private bool _updateBusy;
    private bool _licenseDialogOpen;

    public TrayApplicationContext(EventWaitHandle showEvent)
    {
        _showEvent = showEvent;
        _ping = new PingMonitorService();
        // Read through a delegate so each check uses the server current at that moment.
        _updates = new UpdateClient(() => _license.Server);

        _popup = new PopupForm(_ping);
        _popup.LicenseClicked += ShowLicense;
        // As MainForm, a real close of the popup ends the message loop, so user closes below are
        // turned into a hide.
        MainForm = _popup;

        _popup.FormClosing += (_, e) =>
        {
            // Only the user's close is cancelled; shutdown and application exit still close the
            // form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                _popup.Hide();
            }
        };

        var menu = new ContextMenuStrip
        {
            Renderer = new Controls.DarkMenuRenderer(),
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            ShowImageMargin = false,
        };

        menu.Items.Add(MenuItem("Open NetBench", (_, _) => DisplayPopup(true)));
        menu.Items.Add(MenuItem("Minimize to monitor", (_, _) => DisplayPopup(false)));
        menu.Items.Add(MenuItem("Refresh", async (_, _) =>
        {
            // Refresh does nothing while the copy is locked.
            if (!_license.IsUsable) return;
            _popup.RefreshLan();
            await _popup.RefreshPublicIpAsync();
        }));
        menu.Items.Add(new ToolStripSeparator());
        var licenseItem = MenuItem("Activate…", (_, _) => ShowLicense());
        // Relabelled each time the menu opens, so it reflects activation done since the last open.
        menu.Opening += (_, _) => licenseItem.Text = _license.IsLicensed ? "License…" : "Activate…";
        menu.Items.Add(licenseItem);
        menu.Items.Add(MenuItem("Check for updates", async (_, _) => await CheckForUpdateAsync(manual: true)));
        menu.Items.Add(MenuItem("Buy", (_, _) => _license.OpenBuyPage()));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(MenuItem("Exit", (_, _) => ExitApp()));

        _tray = new NotifyIcon
        {
            Icon = BadgeIcon(TrayBadge.Idle),
            Text = ProductInfo.Name,
            Visible = true,
            ContextMenuStrip = menu,
        };

        _popup.MonitorBadgeChanged += ApplyBadge;

        _tray.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // Left click shows the popup; a click while the simple view is
            // open switches to the workspace, and on the workspace it brings
            // the window forward.
            if (!_popup.Visible)
            {
                DisplayPopup();
                return;
            }

            if (!_popup.IsWorkspace)
            {
                DisplayPopup(true);
                return;
            }

            _popup.Activate();
            _popup.BringToFront();
        };

        // Restore the last session's history and UI settings.
        var settings = SettingsStore.Load();
        _popup.RestoreHistory(settings.HistoryEnabled);
        _popup.RestoreUi(settings);

        _licenseTimer = new System.Windows.Forms.Timer
        {
            Interval = (int)Math.Min(int.MaxValue, ProductInfo.RecheckEvery.TotalMilliseconds),
        };
        _licenseTimer.Tick += async (_, _) => await RecheckLicenseAsync();
        _licenseTimer.Start();

        // Fires once when the running trial expires, so the lock happens on
        // schedule rather than at the next recheck (up to six hours later).
        _trialTimer = new System.Windows.Forms.Timer();
        _trialTimer.Tick += (_, _) => OnTrialElapsed();

        _ = WatchShowSignalAsync();

        // Licensing runs after the message loop is up, so the license window
        // can use the popup as its owner: the shell comes first, verification
        // second.
        var startup = new System.Windows.Forms.Timer { Interval = 80 };
        startup.Tick += async (_, _) =>
        {
            // Stopped before the await so the tick cannot fire again during the license check.
            startup.Stop();
            startup.Dispose();
            await BootstrapLicenseAsync();
        };
        startup.Start();
    }

    private void ApplyBadge(TrayBadge badge, string tip)
    {
        _tray.Icon = BadgeIcon(badge);
        _tray.Text = tip;
    }

    private Icon BadgeIcon(TrayBadge badge)
    {
        if (!_badgeIcons.TryGetValue(badge, out var icon))
        {
            icon = IconFactory.CreateBadge(badge, 32);
            _badgeIcons[badge] = icon;
        }

        return icon;
    }

    private async Task WatchShowSignalAsync()
    {
        try
        {
            while (!_signalCts.IsCancellationRequested)
            {
                // The 500 ms timeout lets the loop notice cancellation. The blocking wait runs on
                // a pool thread to keep the UI thread free.
                var signaled = await Task.Run(() => _showEvent.WaitOne(TimeSpan.FromMilliseconds(500)), _signalCts.Token);
                // BeginInvoke needs a window handle, so a signal arriving before the popup has one
                // is dropped.
                if (signaled && !_signalCts.IsCancellationRequested && _popup.IsHandleCreated)
                    _popup.BeginInvoke(() => DisplayPopup(true));
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on exit.
        }
    }

    private async Task BootstrapLicenseAsync()
    {
        await _license.RefreshAsync();
        ApplyPingGate();
        ScheduleTrialTimer();

        if (!_license.IsUsable)
            ShowLicense();

        // Checked again because the modal license window may have activated the copy.
        if (_license.IsUsable)
        {
            DisplayPopup();
            await CheckForUpdateAsync(manual: false);
        }
    }

    private async Task RecheckLicenseAsync()
    {
        var wasUsable = _license.IsUsable;
        // With no key stored there is no server refresh, but the gate and trial timer are still
        // recomputed.
        if (!string.IsNullOrWhiteSpace(_license.State.Key))
            await _license.RefreshAsync();
        ApplyPingGate();
        ScheduleTrialTimer();

        // Locks only on the change from usable to unusable, so a copy already locked does not
        // reopen the window every recheck.
        if (wasUsable && !_license.IsUsable)
        {
            _popup.Hide();
            ShowLicense();
            return;
        }

        if (_license.IsUsable)
            await CheckForUpdateAsync(manual: false);
    }

    private async Task CheckForUpdateAsync(bool manual)
    {
        // The busy flag stops overlapping checks, such as a manual click while an automatic prompt
        // is open. Automatic checks skip locked copies, but manual ones still run.
        if (_updateBusy || (!manual && !_license.IsUsable))
            return;

        _updateBusy = true;
        try
        {
            var result = await _updates.CheckAsync();
            var offer = result.Offer;

            if (offer is not null)
            {
                // A dismissed version only silences automatic checks, so a manual check still
                // offers it.
                if (!manual && _updates.IsDismissed(offer.Version))
                    return;

                if (UpdatePromptForm.AskToDownload(ProductInfo.VersionLabel, offer.Version))
                    UpdateClient.OpenDownload(offer.DownloadUrl);
                // Recorded whether the user accepts or declines, so the automatic check does not
                // ask again for this version.
                _updates.Dismiss(offer.Version);
                return;
            }

            if (!manual)
                return;

            // An unreachable site is reported first. An error after the site answered means no
            // update is published.
            if (!result.Reached)
            {
                UpdatePromptForm.Notice("Could not check for updates", result.Error ?? "The site did not respond.");
                return;
            }

            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                UpdatePromptForm.Notice("No update published", result.Error);
                return;
            }

            UpdatePromptForm.Notice(
                "You're up to date",
                $"This copy is {ProductInfo.Name} {ProductInfo.VersionLabel}, which matches the published download.");
        }
        finally
        {
            _updateBusy = false;
        }
    }

    private void ApplyPingGate()
    {
        // Monitoring only runs while the copy is usable.
        _ping.Enabled = _license.IsUsable;

        _popup.SetLicenseStatus(_license.Badge, _license.Summary, _license.IsLicensed, _license.IsOnTrial);

        if (!_license.IsUsable)
        {
            _tray.Icon = BadgeIcon(TrayBadge.Idle);
            _tray.Text = _license.IsTrialExpired
                ? $"{ProductInfo.Name} · trial ended"
                : $"{ProductInfo.Name} · license required";
            return;
        }

        if (_license.IsOnTrial)
        {
            var daysLeft = _license.TrialDaysLeft;
            // A count of 1 is worded as "ends today" rather than "1 days left".
            _tray.Text = daysLeft == 1
                ? $"{ProductInfo.Name} · trial ends today"
                : $"{ProductInfo.Name} · {daysLeft} days left in trial";
            return;
        }

        if (_license.IsLicensed)
            _tray.Text = $"{ProductInfo.Name} · activated";
    }

    /// <summary>
    /// Arms a one-shot timer for the trial's end so the app locks the moment it
    /// runs out, without waiting for the next recheck or a restart. Licensed
    /// copies have no deadline, so this stops any pending timer.
    /// </summary>
    private void ScheduleTrialTimer()
    {
        _trialTimer.Stop();

        if (!_license.IsOnTrial)
            return;

        var millisecondsLeft = _license.TrialRemaining.TotalMilliseconds;
        // Already past the deadline, so the lock runs now instead of arming the timer.
        if (millisecondsLeft <= 0)
        {
            OnTrialElapsed();
            return;
        }

        // A moment past zero, so the trial reads fully elapsed when the lock
        // runs rather than an instant before.
        _trialTimer.Interval = (int)Math.Clamp(millisecondsLeft + 250, 1000, int.MaxValue);
        _trialTimer.Start();
    }

    private void OnTrialElapsed()
    {
        _trialTimer.Stop();
        ApplyPingGate();

        // Still usable means the timer fired early through the clamp, or the copy was activated,
        // and rescheduling re-arms or stops it.
        if (_license.IsUsable)
        {
            ScheduleTrialTimer();
            return;
        }

        _popup.Hide();
        ShowLicense();
    }

    private void ShowLicense()
    {
        // ShowDialog runs a nested message loop, so tray clicks and timers can call this again
        // while the window is open.
        if (_licenseDialogOpen)
            return;
        _licenseDialogOpen = true;
        try
        {
            // Centred over the popup when it is open; if the popup is hidden
            // the window centres on screen.
            using var form = new LicenseForm(_license);
            form.StartPosition = _popup.Visible ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            form.ShowDialog(_popup);

            ApplyPingGate();
            ScheduleTrialTimer();
            if (_license.IsUsable)
                DisplayPopup();
        }
        finally
        {
            _licenseDialogOpen = false;
        }
    }

    private void DisplayPopup(bool? workspace = null)
    {
        // Every path to the popup passes this gate.
        if (!_license.IsUsable)
        {
            ShowLicense();
            return;
        }

        if (workspace is { } wantsWorkspace)
            _popup.SetWorkspace(wantsWorkspace);
        _popup.RefreshLan();
        _popup.Present();
        // Not awaited, so the public address lookup finishes after the popup is already shown.
        _popup.RefreshPublicIpAsync();
    }

    private void ExitApp()
    {
        _licenseTimer.Stop();
        _licenseTimer.Dispose();
        _trialTimer.Stop();
        _trialTimer.Dispose();
        // Cancelled before disposal so the watcher leaves its loop within one 500 ms wait.
        _signalCts.Cancel();
        _popup.MonitorBadgeChanged -= ApplyBadge;
        // Hidden first so the icon leaves the notification area before its icons are disposed.
        _tray.Visible = false;
        _ping.Dispose();
        _popup.Dispose();
        foreach (var icon in _badgeIcons.Values)
            icon.Dispose();
        _badgeIcons.Clear();
        _signalCts.Dispose();
        // Ends the message loop, so Application.Run returns and Main releases the mutex.
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tray.Dispose();
            _licenseTimer.Dispose();
            _trialTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    private static ToolStripMenuItem MenuItem(string text, EventHandler onClick)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += onClick;
        item.ForeColor = Theme.Text;
        item.BackColor = Theme.Surface;
        return item;
    }
}
