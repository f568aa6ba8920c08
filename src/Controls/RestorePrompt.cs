/*
 * Shows a modal dark-themed dialog that asks whether a restore file should be merged into the
 * current workspaces or replace them, and returns the choice as a ProfileRestoreMode. Ask builds
 * the form, its three buttons from MakeButton and their handlers, then blocks in ShowDialog until
 * a button is chosen or the dialog is closed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalleTec.Controls;

/// <summary>
/// Asks how an opened profile file should be applied to what is already here.
/// Merge never destroys work: matching workspace names are updated and every other
/// workspace on this PC is kept. Replace makes this PC match the file exactly.
/// </summary>
internal static class RestorePrompt
{
	/// <summary>
	/// Returns Merge or Replace only when one of those buttons set DialogResult.OK; Cancel, Esc or
	/// the close box all give ProfileRestoreMode.Cancel. incomingCount only shapes the wording: 1
	/// reads "workspace" and any other count "workspaces".
	/// </summary>
	public static ProfileRestoreMode Ask(IWin32Window? owner, int incomingCount, int currentCount)
	{
		using var form = new Form
		{
			Text = "NetBench",
			FormBorderStyle = FormBorderStyle.FixedDialog,
			StartPosition = FormStartPosition.CenterParent,
			ClientSize = new Size(420, 168),
			MinimizeBox = false,
			MaximizeBox = false,
			ShowInTaskbar = false,
			BackColor = Theme.Background,
			ForeColor = Theme.Text,
			Font = Theme.Ui(9f),
			TopMost = true
		};

		var message = new Label
		{
			Text = $"Restore {incomingCount} {(incomingCount == 1 ? "workspace" : "workspaces")} from this file?",
			AutoSize = false,
			Left = 20,
			Top = 16,
			Width = 380,
			Height = 24,
			Font = Theme.Ui(11f, FontStyle.Bold),
			ForeColor = Theme.Text
		};
		var detail = new Label
		{
			Text = "Merge updates matching names and keeps workspaces that are not in the file. Replace uses only the file.",
			AutoSize = false,
			Left = 20,
			Top = 44,
			Width = 380,
			Height = 48,
			Font = Theme.Ui(8.5f),
			ForeColor = Theme.Muted
		};

		var merge = MakeButton("Merge", 20, 118, 90, Theme.Accent, Theme.Background, border: 0);
		var replace = MakeButton("Replace", 118, 118, 90, Theme.Surface, Theme.Text, border: 1);
		var cancel = MakeButton("Cancel", 310, 118, 90, Theme.Surface, Theme.Muted, border: 1);

		// Starts as Cancel, so any path that closes the form without a Merge or Replace click
		// reports that nothing was chosen.
		var chosen = ProfileRestoreMode.Cancel;
		// Setting DialogResult on a modal form closes it, so the choice is stored first.
		merge.Click += (_, _) => { chosen = ProfileRestoreMode.Merge; form.DialogResult = DialogResult.OK; };
		replace.Click += (_, _) => { chosen = ProfileRestoreMode.Replace; form.DialogResult = DialogResult.OK; };
		cancel.DialogResult = DialogResult.Cancel;

		form.Controls.Add(message);
		form.Controls.Add(detail);
		form.Controls.Add(merge);
		form.Controls.Add(replace);
		form.Controls.Add(cancel);
		// Enter triggers Merge and Esc triggers Cancel.
		form.AcceptButton = merge;
		form.CancelButton = cancel;

		form.Load += (_, _) =>
		{
			// The Handle property is read only once the handle already exists, so this check keeps
			// it from forcing handle creation.
			if (form.IsHandleCreated) NativeMethods.UseDarkTitleBar(form.Handle);
		};

		return form.ShowDialog(owner) == DialogResult.OK ? chosen : ProfileRestoreMode.Cancel;
	}

	/// <summary>
	/// Fixed-position flat button: a border of 0 suits the filled accent button and 1 the outlined
	/// ones.
	/// </summary>
	private static Button MakeButton(string text, int left, int top, int width, Color back, Color fore, int border)
	{
		var button = new Button
		{
			Text = text,
			Left = left,
			Top = top,
			Width = width,
			Height = 30,
			FlatStyle = FlatStyle.Flat,
			Font = Theme.Ui(8f, FontStyle.Bold),
			BackColor = back,
			ForeColor = fore,
			Cursor = Cursors.Hand
		};
		button.FlatAppearance.BorderSize = border;
		button.FlatAppearance.BorderColor = Theme.Border;
		return button;
	}
}
