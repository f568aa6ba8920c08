/*
 * Runs licence activation against a LicenseClient from one modal window. After each change,
 * RefreshChrome rebuilds the window's wording, buttons and size from the client's state. Activate
 * and "Use this PC" both go through ActivateAsync; the second also passes the Id of the selected
 * seat to free. Deactivate goes through ReleaseAsync. Both async paths share the _busy flag and
 * SetBusy, so a click while a request is awaited is ignored and the action buttons are greyed out.
 * The dialog ends with OK only when the client reports a usable licence, and with Cancel
 * otherwise.
 */
using TalleTec.Services;

namespace TalleTec.Controls;

// The licence window: paste the key from the purchase email, then Activate.
//
// One key covers up to three PCs. When all three are in use the window lists the PCs holding a
// seat, so one of them can be deactivated and this PC can take its place.
internal sealed class LicenseForm : Form
{
    /// <summary>
    /// This form reads all of its state from here and sends activate, release and browser calls to
    /// it.
    /// </summary>
    private readonly LicenseClient _license;
    private readonly Label _heading;
    private readonly Label _copy;
    private readonly TextBox _key;
    private readonly ListBox _seats;
    private readonly Label _status;
    private readonly Button _activate;
    private readonly Button _takeOver;
    private readonly Button _release;
    private readonly Button _buy;
    private readonly Button _site;
    private readonly Button _close;
    private readonly Label _credit;
    /// <summary>
    /// Set while an activate or release call is awaited, and checked again whenever the take-over
    /// button is enabled.
    /// </summary>
    private bool _busy;

    public LicenseForm(LicenseClient license)
    {
        _license = license;

        Text = "NetBench";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 312);
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = true;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Ui();
        // Kept above other windows so the prompt is not lost behind them.
        TopMost = true;

        _heading = new Label { AutoSize = false, Left = 20, Top = 16, Width = 380, Height = 24,
            Font = Theme.Ui(11, FontStyle.Bold), ForeColor = Theme.Text };

        _copy = new Label { AutoSize = false, Left = 20, Top = 44, Width = 380, Height = 60,
            Font = Theme.Ui(8.5f), ForeColor = Theme.Muted };

        _key = new TextBox
        {
            Left = 20, Width = 380, Height = 28, BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Mono(10),
            PlaceholderText = "DT-XXXX-XXXX-XXXX-XXXX", Text = license.State.Key ?? ""
        };

        _seats = new ListBox
        {
            Left = 20, Width = 380, Height = 70, BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Ui(), IntegralHeight = false
        };

        _status = new Label { AutoSize = false, Left = 20, Width = 380, Height = 40,
            Font = Theme.Ui(8), ForeColor = Theme.Muted };

        _activate = AccentButton("Activate", 110);
        // Null means a plain activation with no seat to free.
        _activate.Click += async (_, _) => await ActivateAsync(null);

        _takeOver = AccentButton("Use this PC", 124);
        // The button is only enabled when a BoundDevice is selected, so on this path the Id passed
        // on is normally not null.
        _takeOver.Click += async (_, _) => await ActivateAsync(ReplaceId());

        _release = GhostButton("Deactivate", 130);
        _release.Click += async (_, _) => await ReleaseAsync();

        _buy = GhostButton("Buy", 110);
        _buy.Click += (_, _) => _license.OpenBuyPage();

        _site = GhostButton("Website", 88);
        _site.Click += (_, _) => _license.OpenSite();

        _close = GhostButton("Later", 80);
        // Closing is allowed in every state, and the result tells the caller whether the licence
        // is usable.
        _close.Click += (_, _) => { DialogResult = _license.IsUsable ? DialogResult.OK : DialogResult.Cancel; Close(); };

        // Re-checked on each selection so "Use this PC" can only be clicked when a listed device
        // is chosen and no request is running.
        _seats.SelectedIndexChanged += (_, _) => _takeOver.Enabled = !_busy && _seats.SelectedItem is BoundDevice;
        // Double-clicking a listed PC is a shortcut for "Use this PC"; the check ignores
        // double-clicks that select nothing.
        _seats.DoubleClick += async (_, _) => { if (_seats.SelectedItem is BoundDevice) await ActivateAsync(ReplaceId()); };

        _credit = new Label { Text = "Brightlane Labs · " + license.Server, AutoSize = false, Left = 20, Width = 380, Height = 20,
            Font = Theme.Ui(7.5f), ForeColor = Theme.Muted };

        Controls.Add(_heading);
        Controls.Add(_copy);
        Controls.Add(_key);
        Controls.Add(_seats);
        Controls.Add(_status);
        Controls.Add(_activate);
        Controls.Add(_takeOver);
        Controls.Add(_release);
        Controls.Add(_buy);
        Controls.Add(_site);
        Controls.Add(_close);
        Controls.Add(_credit);

        // Enter activates by default; RefreshChrome switches it to the take-over button when the
        // seats are full.
        AcceptButton = _activate;

        Load += (_, _) =>
        {
            // The title bar can only be restyled once a window handle exists, so this runs in Load
            // rather than in the constructor.
            if (IsHandleCreated) NativeMethods.UseDarkTitleBar(Handle);
            // A second pass, so the layout matches the state at the moment the window opens.
            RefreshChrome();
            _key.SelectAll();
            _key.Focus();
        };

        // Sets the text, visibility and ClientSize before the window is first shown, replacing the
        // size set above.
        RefreshChrome();
    }

    private async Task ActivateAsync(string? replaceDeviceId)
    {
        // Blocks re-entry while a call is still awaited; ReleaseAsync shares the flag, so neither
        // can start while the other runs.
        if (_busy) return;
        _busy = true;
        SetBusy(true);
        _status.ForeColor = Theme.Muted;
        _status.Text = replaceDeviceId == null ? "Checking subscription…" : "Freeing that seat and activating this PC…";
        try
        {
            // Success needs both a null message and IsUsable; a null message with an unusable
            // licence falls through and shows the fallback text below.
            var message = await _license.ActivateAsync(_key.Text, replaceDeviceId);
            if (message == null && _license.IsUsable)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            _status.ForeColor = Theme.Danger;
            _status.Text = message ?? "License is not active.";
            // Rebuilds the window because a failed activation can change the state, for instance
            // to seats full, which swaps in the device list and the take-over button.
            RefreshChrome();
        }
        finally
        {
            // Runs even if the awaited call throws, so the buttons are re-enabled before the
            // exception propagates.
            _busy = false;
            SetBusy(false);
        }
    }

    private async Task ReleaseAsync()
    {
        if (_busy) return;
        _busy = true;
        SetBusy(true);
        _status.ForeColor = Theme.Muted;
        _status.Text = "Deactivating this PC…";

        try
        {
            // Null means the release succeeded; any other value is shown in red as the error.
            var message = await _license.ReleaseAsync();
            if (message == null)
            {
                _status.ForeColor = Theme.Muted;
                // This text survives the RefreshChrome call below, which only fills the status
                // line when it is blank.
                _status.Text = "This PC is no longer licensed. Activate it again, or paste the key on your other machine.";
                RefreshChrome();
                return;
            }

            _status.ForeColor = Theme.Danger;
            _status.Text = message;
            RefreshChrome();
        }
        finally
        {
            _busy = false;
            SetBusy(false);
        }
    }

    // The wording and layout follow the state: blank, on trial, trial ended, licensed, or one whose
    // seats are full (the copies in use are listed, and the focus is on this PC taking over).
    private void RefreshChrome()
    {
        var licensed = _license.IsLicensed;
        var onTrial = _license.IsOnTrial;
        // Seats full is ignored once this PC is licensed, so a licensed PC never sees the seat
        // list.
        var seatsFull = _license.SeatsFull && !licensed;
        var occupied = _license.OccupiedDevices;

        // The conditions are tried in order: licensed wins over seats full, seats full over trial,
        // and trial over trial ended.
        _heading.Text = licensed ? "License"
            : seatsFull ? "All 3 seats are in use"
            : onTrial ? "7-day trial"
            : _license.IsTrialExpired ? "Your trial has ended"
            : "NetBench needs a subscription";

        _copy.Text = licensed ? _license.Summary
            : seatsFull ? "Select a PC to deactivate. That copy will stop at its next check, and this PC will take the seat."
            : onTrial ? $"{_license.Summary}. Paste a key to activate this PC now, or continue the trial."
            : _license.IsTrialExpired
                ? "The 7-day trial on this PC is over. Paste your license key to activate, or subscribe yearly for up to 3 PCs."
            : "Paste the key from your email, then Activate. Up to 3 PCs per key, billed yearly.";

        // The hint is written only when the line is blank. Once any text is showing, later calls
        // keep whatever activate or release last wrote.
        if (string.IsNullOrWhiteSpace(_status.Text))
            _status.Text = licensed ? $"Licensed on this PC ({MachineId.Name})." : "The key looks like DT-XXXX-XXXX-XXXX-XXXX.";

        // The list is rebuilt on every call, which drops any earlier selection, so take-over stays
        // disabled until a PC is picked again.
        _seats.Items.Clear();
        if (seatsFull)
            foreach (var other in occupied) _seats.Items.Add(other);

        _seats.Visible = seatsFull;
        _takeOver.Visible = seatsFull;
        _takeOver.Enabled = !_busy && seatsFull && _seats.SelectedItem is BoundDevice;
        _activate.Visible = !seatsFull;
        _release.Visible = licensed;
        _close.Text = licensed ? "Close" : onTrial ? "Continue" : "Later";

        // Enter follows whichever primary button is visible.
        AcceptButton = seatsFull ? _takeOver : _activate;

        LayoutChrome(seatsFull);
    }

    private void LayoutChrome(bool seatsFull)
    {
        // Stacks the controls downward from y=110 and sizes the window to fit. Without the seat
        // list: key 110, status 146, buttons 190, Buy row 228, credit 274, height 274+20+16=310.
        // With the list at 146: status 224, buttons 268, Buy row 306, credit 352, height 388.
        var top = 110;
        _key.Top = top; top += 36;
        if (seatsFull) { _seats.Top = top; top += _seats.Height + 8; }

        _status.Top = top; top += 44;

        // Take-over is 124 wide against Activate's 110, so Deactivate moves from x=138 to x=152 to
        // keep the same 8-pixel gap.
        if (seatsFull) { Place(_takeOver, 20, top); Place(_release, 152, top); }
        else { Place(_activate, 20, top); Place(_release, 138, top); }
        top += 38;

        Place(_buy, 20, top);
        Place(_site, 138, top);
        Place(_close, 320, top);
        top += 46;

        _credit.Top = top;
        ClientSize = new Size(420, _credit.Bottom + 16);
    }

    /// <summary>
    /// Null when nothing, or something other than a BoundDevice, is selected.
    /// </summary>
    private string? ReplaceId() => (_seats.SelectedItem as BoundDevice)?.Id;

    private void SetBusy(bool busy)
    {
        _activate.Enabled = !busy;
        // Take-over also needs a visible list and a selection, so leaving the busy state does not
        // enable it on its own.
        _takeOver.Enabled = !busy && _seats.Visible && _seats.SelectedItem is BoundDevice;
        _release.Enabled = !busy;
        _seats.Enabled = !busy;
    }

    /// <summary>
    /// Accent buttons are filled and borderless; ghost buttons use the surface colour with a
    /// one-pixel border.
    /// </summary>
    private Button AccentButton(string text, int width) => MakeButton(text, width, Theme.Accent, Theme.Background, 0);
    private Button GhostButton(string text, int width) => MakeButton(text, width, Theme.Surface, Theme.Text, 1);

    private static Button MakeButton(string text, int width, Color back, Color fore, int border)
    {
        var button = new Button
        {
            Text = text, Width = width, Height = 30, FlatStyle = FlatStyle.Flat, Font = Theme.Ui(8, FontStyle.Bold),
            BackColor = back, ForeColor = fore, Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = border;
        button.FlatAppearance.BorderColor = Theme.Border;
        return button;
    }

    private static void Place(Control control, int left, int top) { control.Left = left; control.Top = top; }
}
