/*
 * Builds modal, topmost update dialogs that are 420 pixels wide. Each dialog comes from Dialog,
 * and the Heading, Copy and button helpers add labels and buttons at fixed positions.
 * AskToDownload returns true only when the dialog closes with OK. Notice has a single button that
 * both Enter and Esc trigger. Each form is disposed by its using declaration once ShowDialog
 * returns.
 */
namespace TalleTec.Controls;

/// <summary>
/// Small themed prompts for updates: a download question and a plain notice.
/// </summary>
internal static class UpdatePromptForm
{
    /// <summary>
    /// Asks whether to download a newer build. Returns true for "Download".
    /// </summary>
    public static bool AskToDownload(string current, string latest)
    {
        // The Download button ends at 130 and Later spans 138 to 226, both below the body copy,
        // which ends at 100.
        using var form = Dialog(168);
        var heading = Heading("A newer NetBench is available", 16);
        var body = Copy(
            $"You are on {current}. Version {latest} is ready to download. Replace this copy with the new file — your license stays on this PC.",
            top: 44,
            height: 56);
        var download = AccentButton("Download", 20, 118, 110);
        // A button with a DialogResult closes the modal form with that result when clicked.
        download.DialogResult = DialogResult.OK;
        var later = GhostButton("Later", 138, 118, 88);
        later.DialogResult = DialogResult.Cancel;
        form.Controls.Add(heading);
        form.Controls.Add(body);
        form.Controls.Add(download);
        form.Controls.Add(later);
        form.AcceptButton = download;
        // Enter picks Download and Esc picks Later. Closing from the title bar also returns
        // Cancel, so the method returns false.
        form.CancelButton = later;
        return form.ShowDialog() == DialogResult.OK;
    }

    /// <summary>Shows a short notice with a single OK button.</summary>
    public static void Notice(string heading, string body)
    {
        using var form = Dialog(148);
        var head = Heading(heading, 16);
        var text = Copy(body, 44, 48);
        // The button spans 310 to 400, matching the 20-pixel right margin of the 420-wide client
        // area.
        var ok = AccentButton("OK", 310, 98, 90);
        ok.DialogResult = DialogResult.OK;
        form.Controls.Add(head);
        form.Controls.Add(text);
        form.Controls.Add(ok);
        form.AcceptButton = ok;
        // Using the same button for accept and cancel lets both Enter and Esc dismiss the notice.
        form.CancelButton = ok;
        form.ShowDialog();
    }

    private static Form Dialog(int height)
    {
        var form = new Form
        {
            Text = "NetBench",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(420, height),
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = true,
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            Font = Theme.Ui(9F),
            TopMost = true
        };
        form.Load += (_, _) =>
        {
            // Uses the window handle only after it exists, when Load runs.
            if (form.IsHandleCreated)
            {
                NativeMethods.UseDarkTitleBar(form.Handle);
            }
        };
        return form;
    }

    private static Label Heading(string text, int top) => new()
    {
        Text = text,
        AutoSize = false,
        Left = 20,
        Top = top,
        Width = 380,
        Height = 24,
        Font = Theme.Ui(11F, FontStyle.Bold),
        ForeColor = Theme.Text
    };

    private static Label Copy(string text, int top, int height) => new()
    {
        Text = text,
        AutoSize = false,
        Left = 20,
        Top = top,
        Width = 380,
        Height = height,
        Font = Theme.Ui(8.5F),
        ForeColor = Theme.Muted
    };

    /// <summary>
    /// Accent buttons have no border, and ghost buttons get a one-pixel Theme.Border outline from
    /// MakeButton.
    /// </summary>
    private static Button AccentButton(string text, int left, int top, int width) => MakeButton(text, left, top, width,
        Theme.Accent, Theme.Background, 0);

    private static Button GhostButton(string text, int left, int top, int width) => MakeButton(text, left, top, width,
        Theme.Surface, Theme.Text, 1);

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
            Font = Theme.Ui(8F, FontStyle.Bold),
            BackColor = back,
            ForeColor = fore,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = border;
        button.FlatAppearance.BorderColor = Theme.Border;
        return button;
    }
}
