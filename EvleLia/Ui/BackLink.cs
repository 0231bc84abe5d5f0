/*
 * Draws a borderless link with a back-arrow glyph and then its text. The enter and leave handlers
 * flip the hover flag and repaint. The ink is the accent colour while hovered and dimmed
 * otherwise, and clicks arrive through the ordinary Click event.
 */
namespace EvleLia.Ui;

/// <summary>Sayfanın üstündeki "geri" bağlantısı: ok simgesi ve yazı; Click ile dinlenir.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class BackLink : Control
{
    private bool _hover;

    public BackLink(string text)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        Text = text;
        Font = Theme.FontBodyStrong;
        Cursor = Cursors.Hand;
        // Width is the measured text plus 36, because the 20-pixel glyph starts at x 2 and the
        // text starts at x 30.
        Size = new Size(TextRenderer.MeasureText(text, Font).Width + 36, 34);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        Theme.Smooth(g);
        Color ink = _hover ? Theme.Accent : Theme.TextDim;
        // The 20-pixel glyph box is centred vertically: at the default height of 34 its top is at
        // 7.
        Glyph.Draw(g, Glyph.Kind.Back, new RectangleF(2, (Height - 20) / 2f, 20, 20), ink, 2f);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(30, 0, Width - 30, Height), ink,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
