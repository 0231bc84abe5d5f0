/*
 * Draws a rounded, owner-painted button that behaves like a standard button inside forms. A click
 * sets the form's DialogResult, Space clicks the focused button, and PerformClick lets the form's
 * AcceptButton or CancelButton trigger it. Hover, press, focus, enabled and text changes only
 * update state and call Invalidate. OnPaint then picks fill, border and ink from that state and
 * from the constructor's colours, and centres an optional glyph beside the text.
 */
namespace EvleLia.Ui;

/// <summary>
/// Yuvarlak köşeli, kendisi çizilen düğme. IButtonControl olduğundan diyalogda AcceptButton /
/// CancelButton olur ve DialogResult verir. Renkleri Theme'in Primary/Ghost/Danger fabrikaları seçer.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AppButton : Control, IButtonControl
{
    /// <summary>
    /// The colours are fixed at construction. An empty _border means no outline is drawn, and the
    /// focus ring switches to white.
    /// </summary>
    private readonly Color _fill, _hoverFill, _downFill, _border;
    /// <summary>
    /// These flags drive the fill in OnPaint. Leaving the control clears both, so a press dragged
    /// off the button does not stay drawn as pressed.
    /// </summary>
    private bool _hover, _down;
    private Glyph.Kind? _icon;

    public DialogResult DialogResult { get; set; }

    /// <summary>Yazının solunda çizilen simge; null ise yalnız yazı.</summary>
    public Glyph.Kind? Icon
    {
        get => _icon;
        set { _icon = value; Invalidate(); }
    }

    /// <summary>Düğmenin arkasındaki zemin; yuvarlak köşelerin dışı bu renkle boyanır.</summary>
    public Color Surface { get; set; } = Theme.Card;

    internal AppButton(string text, Color fill, Color hoverFill, Color downFill, Color ink, Color border)
    {
        // All drawing happens in OnPaint with double buffering. ResizeRedraw repaints on every
        // resize because the layout depends on Width and Height. Selectable lets the button take
        // focus.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        (_fill, _hoverFill, _downFill, _border) = (fill, hoverFill, downFill, border);
        Text = text;
        ForeColor = ink;
        Font = Theme.FontBodyStrong;
        Cursor = Cursors.Hand;
        Size = new Size(120, 44);
    }

    /// <summary>
    /// This is required by IButtonControl. It is left empty, so a default button looks the same as
    /// any other.
    /// </summary>
    public void NotifyDefault(bool value) { /* varsayılan düğme ayrıca işaretlenmez */ }

    public void PerformClick()
    {
        // A disabled or hidden button ignores PerformClick, so the form's Enter or Esc key cannot
        // trigger it.
        if (Enabled && Visible) OnClick(EventArgs.Empty);
    }

    protected override void OnClick(EventArgs e)
    {
        // Button gibi: sonucu olan düğme formun sonucunu verir, modal form kapanır.
        if (DialogResult != DialogResult.None && FindForm() is { } form) form.DialogResult = DialogResult;
        base.OnClick(e);
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only the left button draws the pressed state and takes focus. OnMouseUp clears _down for
        // any button.
        if (e.Button == MouseButtons.Left) { _down = true; Focus(); Invalidate(); }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _down = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Odaktaki düğmeyi boşluk tuşu tıklar; Enter formun AcceptButton'una kalır.
        if (e.KeyCode == Keys.Space) PerformClick();
        base.OnKeyUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing with Surface first makes the corners outside the rounded path match the
        // background behind the button.
        g.Clear(Surface);
        Theme.Smooth(g);
        // Precedence is disabled, then pressed, then hover. Example of a disabled fill: fill
        // (0,120,215) blended 0.45 toward a white surface gives (114,180,233).
        Color fill = !Enabled ? Blend(_fill, Surface, 0.45f) : _down ? _downFill : _hover ? _hoverFill : _fill;
        // Disabled text is blended halfway toward the fill, so it stays readable but faint.
        Color ink = Enabled ? ForeColor : Blend(ForeColor, fill, 0.5f);
        // The half-pixel inset keeps the one-pixel outline inside the control's bounds.
        var box = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
        using (var path = Theme.RoundedRect(box, 10))
        {
            using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
            if (!_border.IsEmpty)
                using (var pen = new Pen(_hover && Enabled ? Theme.InputBorder : _border)) g.DrawPath(pen, path);
        }
        // The focus ring is inset 2.5 px and drawn at alpha 110. It is white on borderless buttons
        // and accent-coloured on outlined ones.
        if (Focused && ShowFocusCues)
            using (var ring = Theme.RoundedRect(RectangleF.Inflate(box, -2.5f, -2.5f), 8))
            using (var pen = new Pen(Color.FromArgb(110, _border.IsEmpty ? Color.White : Theme.Accent), 1.5f))
                g.DrawPath(pen, ring);

        const int IconW = 18, Gap = 8;
        Size textSize = TextRenderer.MeasureText(g, Text, Font, Size, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        int contentW = textSize.Width + (_icon is null ? 0 : IconW + Gap);
        // Content is centred but starts at least 8 px from the left edge. Example: width 120, text
        // 60 px plus icon gives contentW 86, so the icon starts at x 17 and the text at 43.
        int x = Math.Max(8, (Width - contentW) / 2);
        if (_icon is { } icon)
        {
            Glyph.Draw(g, icon, new RectangleF(x, (Height - IconW) / 2f, IconW, IconW), ink, 2f);
            x += IconW + Gap;
        }
        // The text box stops 4 px short of the right edge. Text that does not fit is cut with an
        // ellipsis on a single line.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x - 4, Height), ink,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
          | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }

    /// <summary><paramref name="a"/> rengini <paramref name="t"/> oranında <paramref name="b"/>'ye yaklaştırır.</summary>
    internal static Color Blend(Color a, Color b, float t) => Color.FromArgb(
        (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
}
