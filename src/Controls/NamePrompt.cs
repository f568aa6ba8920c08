/*
 * Builds and shows a fresh modal text-entry dialog on each call and turns the typed text into a
 * trimmed name or null. Save and Cancel close the dialog through their DialogResult values, and
 * Enter and Escape map to them. The form is disposed when Ask returns.
 */
namespace TalleTec.Controls;

// A small modal dialog that asks for a single name.
internal static class NamePrompt
{
    /// <summary>
    /// Returns null on cancel, on a name over 80 characters after trimming, or on blank input
    /// unless allowBlank is set, which gives "" instead; value pre-fills the box.
    /// </summary>
    public static string? Ask(IWin32Window owner, string heading, string placeholder, string? value = null, bool allowBlank = false)
    {
        using var form = new Form
        {
            Text = "NetBench", FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(360, 132),
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, BackColor = Theme.Background,
            ForeColor = Theme.Text, Font = Theme.Ui(), TopMost = true
        };

        var label = new Label
        {
            Text = heading, AutoSize = false, Left = 16, Top = 14, Width = 328, Height = 20,
            Font = Theme.Ui(8, FontStyle.Bold), ForeColor = Theme.Muted
        };

        var box = new TextBox
        {
            Left = 16, Top = 40, Width = 328, Height = 24, BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Ui(10),
            PlaceholderText = placeholder, Text = value ?? ""
        };

        var save = new Button
        {
            Text = "Save", Left = 184, Top = 86, Width = 76, Height = 28, FlatStyle = FlatStyle.Flat,
            Font = Theme.Ui(8, FontStyle.Bold), ForeColor = Theme.Background, BackColor = Theme.Accent,
            DialogResult = DialogResult.OK
        };
        save.FlatAppearance.BorderSize = 0;

        var cancel = new Button
        {
            Text = "Cancel", Left = 268, Top = 86, Width = 76, Height = 28, FlatStyle = FlatStyle.Flat,
            Font = Theme.Ui(8, FontStyle.Bold), ForeColor = Theme.Muted, BackColor = Theme.Surface,
            DialogResult = DialogResult.Cancel
        };
        cancel.FlatAppearance.BorderSize = 1;
        cancel.FlatAppearance.BorderColor = Theme.Border;

        form.Controls.Add(label);
        form.Controls.Add(box);
        form.Controls.Add(save);
        form.Controls.Add(cancel);
        form.AcceptButton = save;
        form.CancelButton = cancel;

        // Handle-dependent styling and focus wait for Load; selecting all lets typing replace the
        // pre-filled value.
        form.Load += (_, _) =>
        {
            if (form.IsHandleCreated) NativeMethods.UseDarkTitleBar(form.Handle);
            box.SelectAll();
            box.Focus();
        };

        // Closing through the title bar also gives a non-OK result, so it counts as cancel.
        if (form.ShowDialog(owner) != DialogResult.OK) return null;

        var name = box.Text.Trim();
        // Longer names are rejected, not cut: 81 characters after trimming returns null.
        if (name.Length > 80) return null;
        if (name.Length == 0) return allowBlank ? "" : null;
        return name;
    }
}
