/*
 * Builds a full-page workspace list: a heading, a bar with New workspace, Backup all and Restore
 * buttons, and a scrolling column of CustomerRow panels, one for each profile passed to Bind. The
 * page does no work itself. Every button, row click and row menu item becomes one of its public
 * events, carrying the profile Id when a single workspace is meant. Bind can be called again at
 * any time to rebuild the list from scratch, and it also switches between the list and the
 * empty-state label. The page starts hidden, so its host must set Visible.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalleTec.Controls;

/// <summary>
/// Customer-first home: every saved workspace as a row with a short summary.
/// Picking a row asks to open that workspace.
/// </summary>
internal sealed class ProfilesPage : Panel
{
	/// <summary>
	/// _customers and _empty sit in the same body panel and both dock Fill; Bind keeps exactly one
	/// of them visible.
	/// </summary>
	private readonly FlowLayoutPanel _customers;
	private readonly Label _empty;
	/// <summary>
	/// Kept as a field so Bind can disable it when there is nothing to back up.
	/// </summary>
	private readonly Button _backup;

	/// <summary>
	/// Page-level requests with no workspace attached; the Action&lt;string&gt; events below carry
	/// the Id of the row that raised them.
	/// </summary>
	public event Action? NewRequested;
	public event Action? BackupRequested;
	public event Action? RestoreRequested;
	public event Action<string>? OpenRequested;
	public event Action<string>? BackupOneRequested;
	public event Action<string>? RestoreOneRequested;
	public event Action<string>? ShareRequested;
	public event Action<string>? RenameRequested;
	public event Action<string>? DeleteRequested;

	public ProfilesPage()
	{
		Dock = DockStyle.Fill;
		BackColor = Theme.Background;
		Visible = false;
		Padding = new Padding(28, 22, 28, 18);

		// Header rows size to their content; the customer list fills whatever remains.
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
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

		var heading = new Label
		{
			Text = "Workspaces",
			AutoSize = true,
			Dock = DockStyle.Top,
			Font = Theme.Ui(16f, FontStyle.Bold),
			ForeColor = Theme.Text,
			BackColor = Color.Transparent,
			Margin = new Padding(0, 0, 0, 4)
		};
		var subtitle = new Label
		{
			Text = "Open a workspace to load its monitors and saved checks. Changes save as you work.",
			AutoSize = true,
			MaximumSize = new Size(560, 0),
			Dock = DockStyle.Top,
			Font = Theme.Ui(9f),
			ForeColor = Theme.Muted,
			BackColor = Color.Transparent,
			Margin = new Padding(0, 0, 0, 16)
		};

		var bar = new FlowLayoutPanel
		{
			AutoSize = true,
			FlowDirection = FlowDirection.LeftToRight,
			WrapContents = false,
			BackColor = Theme.Background,
			Margin = new Padding(0, 0, 0, 14)
		};
		var newButton = ActionButton("New workspace", accent: true);
		newButton.Click += (_, _) => NewRequested?.Invoke();
		_backup = ActionButton("Backup all", accent: false);
		_backup.Click += (_, _) => BackupRequested?.Invoke();
		var restore = ActionButton("Restore", accent: false);
		restore.Click += (_, _) => RestoreRequested?.Invoke();
		bar.Controls.Add(newButton);
		bar.Controls.Add(_backup);
		bar.Controls.Add(restore);

		_empty = new Label
		{
			Text = "No workspaces yet.",
			Dock = DockStyle.Fill,
			Font = Theme.Ui(9f),
			ForeColor = Theme.Muted,
			TextAlign = ContentAlignment.TopLeft,
			BackColor = Color.Transparent
		};

		_customers = new FlowLayoutPanel
		{
			Dock = DockStyle.Fill,
			AutoScroll = true,
			WrapContents = false,
			FlowDirection = FlowDirection.TopDown,
			BackColor = Theme.Background,
			Visible = false
		};
		// Let rows fill the width so the list does not leave a horizontal band.
		_customers.Resize += (_, _) =>
		{
			// For example, a client width of 600 gives every row a width of 592, and a very narrow
			// list still gets rows of at least 40.
			foreach (Control control in _customers.Controls)
				control.Width = Math.Max(40, _customers.ClientSize.Width - 8);
		};

		var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
		body.Controls.Add(_customers);
		body.Controls.Add(_empty);
		layout.Controls.Add(heading, 0, 0);
		layout.Controls.Add(subtitle, 0, 1);
		layout.Controls.Add(bar, 0, 2);
		layout.Controls.Add(body, 0, 3);
		Controls.Add(layout);

		// 56 is the page's left plus right padding (28 + 28), so the subtitle wraps inside the
		// visible width; a 700-pixel client area allows 644, and the limit never drops below 200.
		Resize += (_, _) =>
			subtitle.MaximumSize = new Size(Math.Max(200, ClientSize.Width - 56), 0);
	}

	/// <summary>
	/// Rebuilds every row from profiles rather than updating rows in place, so calling it twice
	/// with the same input gives the same rows.
	/// </summary>
	public void Bind(IReadOnlyList<WatchProfile> profiles)
	{
		// Layout is suspended while old rows go and new ones arrive, so the flow panel lays out
		// once at ResumeLayout instead of after each add.
		_customers.SuspendLayout();
		// Controls.Clear does not dispose the old rows, so they are disposed first (from a copy,
		// since disposing a row removes it from Controls); each row disposes its tooltip with it.
		foreach (var old in _customers.Controls.Cast<Control>().ToArray())
			old.Dispose();
		_customers.Controls.Clear();
		// Rows are ordered by Customer ignoring case, so "acme" and "Acme" sort together; the
		// caller's list itself is not reordered.
		foreach (var profile in profiles.OrderBy(p => p.Customer, StringComparer.OrdinalIgnoreCase))
		{
			var row = new CustomerRow(profile);
			// Each handler reads the page event when it fires, so subscribers added after Bind
			// still receive row requests.
			row.Opened += id => OpenRequested?.Invoke(id);
			row.BackupRequested += id => BackupOneRequested?.Invoke(id);
			row.RestoreRequested += id => RestoreOneRequested?.Invoke(id);
			row.ShareRequested += id => ShareRequested?.Invoke(id);
			row.RenameRequested += id => RenameRequested?.Invoke(id);
			row.DeleteRequested += id => DeleteRequested?.Invoke(id);
			// New rows take the current width here because the Resize handler runs only when the
			// list itself changes size.
			row.Width = Math.Max(40, _customers.ClientSize.Width - 8);
			_customers.Controls.Add(row);
		}
		_customers.ResumeLayout();

		// With an empty list the empty-state label shows instead of the list, and Backup all is
		// disabled with its text colour dimmed as well.
		bool any = profiles.Count > 0;
		_customers.Visible = any;
		_empty.Visible = !any;
		_backup.Enabled = any;
		_backup.ForeColor = any ? Theme.Text : Theme.Border;
	}

	/// <summary>
	/// Accent buttons get the filled accent colour and no border, and the others get the surface
	/// colour with a one-pixel border; all are flat, auto-sized and skipped by Tab.
	/// </summary>
	private static Button ActionButton(string text, bool accent)
	{
		var button = new Button
		{
			Text = text,
			AutoSize = true,
			Height = 30,
			FlatStyle = FlatStyle.Flat,
			Font = Theme.Ui(8f, FontStyle.Bold),
			ForeColor = accent ? Theme.Background : Theme.Text,
			BackColor = accent ? Theme.Accent : Theme.Surface,
			Cursor = Cursors.Hand,
			TabStop = false,
			Margin = new Padding(0, 0, 8, 0),
			Padding = new Padding(12, 0, 12, 0)
		};
		button.FlatAppearance.BorderSize = accent ? 0 : 1;
		button.FlatAppearance.BorderColor = Theme.Border;
		button.FlatAppearance.MouseOverBackColor = accent ? Theme.AccentDim : Theme.SurfaceHover;
		return button;
	}

	// One selectable row per customer. The whole row is the click target so the table reads
	// as a list of places to go, not a grid of controls to fill in.
	private sealed class CustomerRow : Panel
	{
		/// <summary>
		/// Each event carries the profile Id captured in the constructor; ProfilesPage.Bind
		/// forwards each one to the matching page event.
		/// </summary>
		public event Action<string>? Opened;
		public event Action<string>? BackupRequested;
		public event Action<string>? RestoreRequested;
		public event Action<string>? ShareRequested;
		public event Action<string>? RenameRequested;
		public event Action<string>? DeleteRequested;

		public CustomerRow(WatchProfile profile)
		{
			Height = 48;
			Margin = new Padding(0, 0, 0, 6);
			BackColor = Theme.Surface;
			Cursor = Cursors.Hand;

			var name = new SingleLineLabel
			{
				Left = 12,
				Top = 6,
				Height = 20,
				Text = profile.Customer,
				Font = Theme.Ui(9.5f, FontStyle.Bold),
				ForeColor = Theme.Text,
				TextAlign = ContentAlignment.MiddleLeft,
				BackColor = Color.Transparent,
				Cursor = Cursors.Hand
			};
			var meta = new SingleLineLabel
			{
				Left = 12,
				Top = 26,
				Height = 16,
				Text = WatchProfile.Summary(profile, false),
				Font = Theme.Ui(7.5f),
				ForeColor = Theme.Muted,
				TextAlign = ContentAlignment.MiddleLeft,
				BackColor = Color.Transparent,
				Cursor = Cursors.Hand
			};

			var share = new Button
			{
				Text = "Share",
				Width = 64,
				Height = 24,
				Top = 12,
				FlatStyle = FlatStyle.Flat,
				Font = Theme.Ui(7.5f, FontStyle.Bold),
				ForeColor = Theme.Text,
				BackColor = Theme.Background,
				Cursor = Cursors.Hand,
				TabStop = false
			};
			share.FlatAppearance.BorderSize = 1;
			share.FlatAppearance.BorderColor = Theme.Border;
			share.FlatAppearance.MouseOverBackColor = Theme.SurfaceHover;
			// The Share button receives its own mouse input, so clicking it raises ShareRequested
			// without also opening the workspace.
			share.Click += (_, _) => ShareRequested?.Invoke(profile.Id);
			var tip = new ToolTip();
			tip.SetToolTip(share, "Send this workspace so it can be restored elsewhere");
			// ToolTip is a component, not a child control, so this handler ties its disposal to
			// the row's.
			Disposed += (_, _) => tip.Dispose();

			Controls.Add(share);
			Controls.Add(name);
			Controls.Add(meta);
			// Share is pinned 8 pixels from the right edge, and both labels take the width to its
			// left: a 500-pixel row puts Share at 428 and makes both labels 408 wide, with 40 as
			// the minimum.
			Resize += (_, _) =>
			{
				share.Left = Math.Max(8, Width - share.Width - 8);
				int width = Math.Max(40, share.Left - name.Left - 8);
				name.Width = width;
				meta.Width = width;
			};

			// Row, name and summary share this mouse rule, because the child labels receive clicks
			// over themselves rather than the row. Releasing the left button opens the workspace,
			// releasing the right shows the menu, and other buttons do nothing.
			MouseUp += (_, e) =>
			{
				if (e.Button == MouseButtons.Right) ShowMenu(profile.Id);
				else if (e.Button == MouseButtons.Left) Opened?.Invoke(profile.Id);
			};
			name.MouseUp += (_, e) =>
			{
				if (e.Button == MouseButtons.Right) ShowMenu(profile.Id);
				else if (e.Button == MouseButtons.Left) Opened?.Invoke(profile.Id);
			};
			meta.MouseUp += (_, e) =>
			{
				if (e.Button == MouseButtons.Right) ShowMenu(profile.Id);
				else if (e.Button == MouseButtons.Left) Opened?.Invoke(profile.Id);
			};
			Paint += (_, e) =>
			{
				using var pen = new Pen(Theme.Border);
				// Width - 1 and Height - 1 keep the one-pixel outline inside the row, since
				// DrawRectangle covers one extra pixel on the right and bottom.
				e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
			};
		}

		/// <summary>
		/// Builds a fresh menu on every right-click and shows it at the mouse, and each item raises
		/// the row event for the captured Id.
		/// </summary>
		private void ShowMenu(string id)
		{
			var menu = new ContextMenuStrip
			{
				Renderer = new DarkMenuRenderer(),
				BackColor = Theme.Surface,
				ForeColor = Theme.Text,
				ShowImageMargin = false
			};
			var share = new ToolStripMenuItem("Share") { ForeColor = Theme.Text, BackColor = Theme.Surface };
			share.Click += (_, _) => ShareRequested?.Invoke(id);
			var backup = new ToolStripMenuItem("Backup") { ForeColor = Theme.Text, BackColor = Theme.Surface };
			backup.Click += (_, _) => BackupRequested?.Invoke(id);
			var restore = new ToolStripMenuItem("Restore") { ForeColor = Theme.Text, BackColor = Theme.Surface };
			restore.Click += (_, _) => RestoreRequested?.Invoke(id);
			var rename = new ToolStripMenuItem("Rename") { ForeColor = Theme.Text, BackColor = Theme.Surface };
			rename.Click += (_, _) => RenameRequested?.Invoke(id);
			var delete = new ToolStripMenuItem("Delete") { ForeColor = Theme.Danger, BackColor = Theme.Surface };
			delete.Click += (_, _) => DeleteRequested?.Invoke(id);
			menu.Items.Add(share);
			menu.Items.Add(backup);
			menu.Items.Add(restore);
			menu.Items.Add(new ToolStripSeparator());
			menu.Items.Add(rename);
			menu.Items.Add(delete);
			// The menu disposes itself after closing. When the row has a handle, disposal is
			// posted through BeginInvoke so it runs after the current close has been processed;
			// BeginInvoke needs a handle, so without one the menu is disposed at once.
			menu.Closed += (_, _) =>
			{
				if (IsHandleCreated) BeginInvoke(new Action(menu.Dispose));
				else menu.Dispose();
			};
			menu.Show(Cursor.Position);
		}
	}
}
