using System.Drawing.Drawing2D;

namespace EvleLia.Ui;

// The dialogs keep WinForms Form machinery, but replace native title bars with the same composed pane as the app.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ModalStyle
{
    public const int Width = 420;
    public const int Inset = 32;
    public const int ActionGap = 10;

    public static void LayoutActions(Form f, AppButton secondary, AppButton primary)
    {
        // Buttons are 44 tall and sit 26px above the bottom edge.
        int height = 44, y = f.ClientSize.Height - height - 26;
        // Width fits the text plus padding, with a floor of 120 for primary and 104 for secondary.
        int primaryW = Math.Max(120, TextRenderer.MeasureText(primary.Text, primary.Font).Width + 44);
        int secondaryW = Math.Max(104, TextRenderer.MeasureText(secondary.Text, secondary.Font).Width + 40);
        primary.Bounds = new Rectangle(f.ClientSize.Width - Inset - primaryW, y, primaryW, height);
        // Secondary is placed left of primary, so primary's bounds must be set first.
        secondary.Bounds = new Rectangle(primary.Left - ActionGap - secondaryW, y, secondaryW, height);
        // Buttons paint their corners against the form background.
        primary.Surface = secondary.Surface = f.BackColor;
    }

    // Modal dialog over a scrim covering the window behind it. ShowDialog blocks with its own message
    // loop, so the scrim has to be its own Form, shown first and brought forward by the dialog itself.
    public static DialogResult Run(Form dialog, IWin32Window? owner)
    {
        // Accepts a form or any control inside one; with neither the parent is null.
        var parent = owner as Form ?? (owner as Control)?.FindForm();
        using var scrim = Scrim.Over(parent);
        // Hidden in finally so the scrim goes away even if the dialog throws.
        try { return dialog.ShowDialog(owner ?? parent); }
        finally { scrim?.Hide(); }
    }

    // Drop shadow via the CS_DROPSHADOW class style (0x00020000).
    public static CreateParams Shadowed(CreateParams cp)
    {
        cp.ClassStyle |= 0x00020000;
        return cp;
    }

    // Clips the form to a rounded outline.
    public static void RoundCorners(Form f)
    {
        // Uses the full window size; called from handle creation so the size is already final.
        using var path = Theme.RoundedRect(new RectangleF(0, 0, f.Width, f.Height), 16);
        // The previous region is disposed before replacing it, since the form keeps only the new
        // one.
        f.Region?.Dispose();
        f.Region = new Region(path);
    }

    public static void PaintFrame(Form f, PaintEventArgs e)
    {
        Theme.Smooth(e.Graphics);
        // Inset by one pixel with radius 15 so the 1.6px stroke stays inside the 16-radius clip
        // region.
        using var path = Theme.RoundedRect(new RectangleF(1, 1, f.Width - 2, f.Height - 2), 15);
        using var pen = new Pen(Theme.CardBorder, 1.6f);
        e.Graphics.DrawPath(pen, path);
    }

    // Same header as the main window app bar: mark + title on one row.
    public static void PaintHeader(Form f, PaintEventArgs e, string title)
    {
        Theme.Smooth(e.Graphics);
        // The title starts 48px past Inset, past the 34px mark plus a gap.
        Logo.PaintMark(e.Graphics, new RectangleF(Inset, 26, 34, 34));
        TextRenderer.DrawText(e.Graphics, title, Theme.FontTitle,
            new Rectangle(Inset + 48, 26, f.ClientSize.Width - Inset - (Inset + 48), 34),
            Theme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
