namespace EvleLia.Ui;

/// <summary>Seçilebilir hap biçimli düğme; seçiliyken kendi rengiyle dolar ve işaret alır.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ToggleChip : Control
{
    private readonly Color _color;
    private bool _selected, _hover;

    public bool Selected
    {
        get => _selected;
        set { _selected = value; Invalidate(); }
    }

    public ToggleChip(string text, Color color)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        _color = color;
        Text = text;
        Font = Theme.FontBodyStrong;
        Cursor = Cursors.Hand;
        Size = new Size(108, 40);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Color surface = Parent?.BackColor ?? Theme.Card;
        g.Clear(surface);
        Theme.Smooth(g);
        Color fill = _selected ? AppButton.Blend(_color, surface, 0.86f) : _hover ? Theme.Hover : surface;
        Color ink = _selected ? AppButton.Blend(_color, Color.Black, 0.2f) : Theme.TextDim;
        using (var path = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), (Height - 1) / 2f))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(_selected ? _color : Theme.InputBorder, _selected ? 1.6f : 1f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
        Size textSize = TextRenderer.MeasureText(g, Text, Font, Size, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        int w = textSize.Width + (_selected ? 24 : 0), x = (Width - w) / 2;
        if (_selected)
        {
            Glyph.Draw(g, Glyph.Kind.Check, new RectangleF(x, (Height - 18) / 2f, 18, 18), ink, 2.2f);
            x += 24;
        }
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x, Height), ink,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
