/*
 * Asks the user to pick one profile from a list. Profiles are sorted by Customer, ignoring case,
 * and an empty list returns null without showing a form. Otherwise a modal dialog lists the
 * customer names with the first one preselected. Restore, Enter or a double-click returns the
 * profile at the selected index, and Cancel, Esc or closing the window returns null. The list box
 * entries are added in the same order as ordered, so a selected index maps directly to its
 * profile.
 */
using System.Windows.Forms;
using TalleTec.Services;

namespace TalleTec.Controls;

/// <summary>
/// Lets the user choose one workspace to restore from an imported file.
/// </summary>
internal static class WorkspacePick
{
    public static WatchProfile? Ask(IWin32Window? owner, IReadOnlyList<WatchProfile> profiles)
    {
        // OrderBy is stable, so profiles with the same customer name keep their input order,
        // although they show as identical entries.
        System.Collections.Generic.List<WatchProfile> ordered = [
            .. profiles.OrderBy(p => p.Customer, StringComparer.OrdinalIgnoreCase),
        ];
        if (ordered.Count == 0)
        {
            return null;
        }

        using Form form = new()
        {
            Text = "NetBench",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new System.Drawing.Size(420, 280),
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            Font = Theme.Ui(9F),
            TopMost = true,
        };

        Label prompt = new()
        {
            Text = "Choose a workspace from this file",
            AutoSize = false,
            Left = 16,
            Top = 14,
            Width = 388,
            Height = 22,
            Font = Theme.Ui(9F, System.Drawing.FontStyle.Bold),
            ForeColor = Theme.Text,
        };

        ListBox list = new()
        {
            Left = 16,
            Top = 42,
            Width = 388,
            Height = 180,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.Ui(9F),
            IntegralHeight = false,
        };
        foreach (WatchProfile profile in ordered)
        {
            _ = list.Items.Add(profile.Customer);
        }

        // Preselecting the first entry means Enter alone restores the first profile in sorted
        // order.
        list.SelectedIndex = 0;

        Button pick = new()
        {
            Text = "Restore",
            Left = 228,
            Top = 236,
            Width = 84,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            Font = Theme.Ui(8F, System.Drawing.FontStyle.Bold),
            ForeColor = Theme.Background,
            BackColor = Theme.Accent,
            DialogResult = DialogResult.OK,
        };
        pick.FlatAppearance.BorderSize = 0;

        Button cancel = new()
        {
            Text = "Cancel",
            Left = 320,
            Top = 236,
            Width = 84,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            Font = Theme.Ui(8F, System.Drawing.FontStyle.Bold),
            ForeColor = Theme.Muted,
            BackColor = Theme.Surface,
            DialogResult = DialogResult.Cancel,
        };
        cancel.FlatAppearance.BorderSize = 1;
        cancel.FlatAppearance.BorderColor = Theme.Border;

        list.DoubleClick += (_, _) =>
        {
            // Setting DialogResult on a modal form closes it, so a double-click with a selection
            // acts like Restore.
            if (list.SelectedIndex >= 0)
            {
                form.DialogResult = DialogResult.OK;
            }
        };

        form.Controls.Add(prompt);
        form.Controls.Add(list);
        form.Controls.Add(pick);
        form.Controls.Add(cancel);
        form.AcceptButton = pick;
        form.CancelButton = cancel;
        // The dark title bar is applied once the handle exists, when Load runs.
        form.Load += (_, _) =>
        {
            if (form.IsHandleCreated)
            {
                NativeMethods.UseDarkTitleBar(form.Handle);
            }
        };

        // The index check keeps an OK result with nothing selected from indexing the list, and
        // such a result returns null.
        return form.ShowDialog(owner) == DialogResult.OK && list.SelectedIndex >= 0
            ? ordered[list.SelectedIndex]
            : null;
    }
}
