/*
 * Paints a fixed 34-pixel square button holding a single glyph. Hovering draws a rounded chip and
 * switches to the hover colour. A disabled button shows faded ink and no chip. Mouse enter, mouse
 * leave and enabled changes each trigger a repaint.
 */
namespace EvleLia.Ui;

/// <summary>Yalnız simgeden oluşan küçük düğme; üstüne gelinince yumuşak bir zemin ve vurgu rengi.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class IconButton : Control
{
    private readonly Glyph.Kind _kind;
    private readonly Color _ink, _hoverInk;
    private readonly float _stroke;
    private bool _hover;

    public IconButton(Glyph.Kind kind, Color ink, Color hoverInk, Color back, float stroke)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        (_kind, _ink, _hoverInk, _stroke) = (kind, ink, hoverInk, stroke);
        BackColor = back;
        Cursor = Cursors.Hand;
        Size = new Size(34, 34);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.Smooth(g);
        // The chip and hover colour apply only while enabled, so a disabled button stays flat
        // under the mouse.
        bool hot = _hover && Enabled;
        if (hot)
            using (var chip = Theme.RoundedRect(new RectangleF(0, 0, Width, Height), 8))
            using (var fill = new SolidBrush(Theme.Hover))
                g.FillPath(fill, chip);
        // The glyph is inset by 22% of the shorter side on every edge: at 34 pixels that is about
        // 7.5, which leaves a glyph box of roughly 19 pixels.
        float inset = Math.Min(Width, Height) * 0.22f;
        // A disabled button keeps its normal ink but at alpha 90.
        Color ink = !Enabled ? Color.FromArgb(90, _ink) : hot ? _hoverInk : _ink;
        Glyph.Draw(g, _kind, RectangleF.Inflate(new RectangleF(0, 0, Width, Height), -inset, -inset), ink, _stroke);
    }
}
