/*
 * Shows a borderless modal with two buttons and returns true only when the confirm button closes
 * it. The private constructor builds the message label and both buttons. Cancel is bound to Escape
 * and gets the first focus. ModalStyle supplies the button layout, shadow, rounded corners, header
 * and frame painting, and runs the modal loop. Ask creates the dialog, runs it and disposes it in
 * one call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvleLia.Ui;

// A two-button modal and nothing else — deliberately not MessageBox, so it
// carries the app's own header, frame and buttons.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ConfirmDialog : Form
{
    private readonly string _title;

    private ConfirmDialog(string title, string message, string yes, string no, bool danger)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        Font = Theme.FontBody;
        ClientSize = new Size(ModalStyle.Width, 236);
        DoubleBuffered = true;
        _title = title;
        // A failure to build the icon is swallowed, so the dialog still opens without one.
        try { Icon = Logo.CreateIcon(64); } catch { }

        // Message sits between the painted header and the action buttons,
        // which LayoutActions() positions.
        var text = new Label
        {
            Text = message,
            Font = Theme.FontBody,
            ForeColor = Theme.TextDim,
            AutoSize = false,
            Location = new Point(ModalStyle.Inset, 80),
            Size = new Size(356, 62),
            BackColor = Color.Transparent,
        };

        var cancel = Theme.GhostButton(no);
        cancel.DialogResult = DialogResult.No;
        // The danger flag only changes the confirm button's style; it still returns Yes.
        var ok = danger ? Theme.DangerButton(yes) : Theme.PrimaryButton(yes);
        ok.DialogResult = DialogResult.Yes;

        ModalStyle.LayoutActions(this, cancel, ok);

        Controls.AddRange(new Control[] { text, cancel, ok });
        AcceptButton = ok;
        CancelButton = cancel;
        ActiveControl = cancel;
    }

    protected override CreateParams CreateParams => ModalStyle.Shadowed(base.CreateParams);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ModalStyle.RoundCorners(this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        ModalStyle.PaintHeader(this, e, _title);
        // The frame is painted after the header, so it draws on top of it.
        ModalStyle.PaintFrame(this, e);
    }

    public static bool Ask(IWin32Window? owner, string title, string message, string yes = "Evet", string no = "Hayır", bool danger = false)
    {
        using var dialog = new ConfirmDialog(title, message, yes, no, danger);
        // Any other result, such as No from Escape or the cancel button, gives false.
        return ModalStyle.Run(dialog, owner) == DialogResult.Yes;
    }
}
