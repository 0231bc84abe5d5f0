namespace EvleLia.Ui;

/// <summary>
/// Beyaz, yuvarlak köşeli, yumuşak gölgeli kart. Denetim, kartın çevresinde gölge payı kadar
/// büyüktür: <see cref="SetFace"/> kartın üst denetimdeki yerini alır, <see cref="Face"/> aynı
/// dikdörtgeni kartın kendi koordinatlarında verir; çocuklar ve Paint çizimleri Face'e göre konur.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CardPanel : Panel
{
    /// <summary>Gölge için kartın her yanında bırakılan pay.</summary>
    private const int ShadowPad = 10;
    private const float Radius = 16;

    public Rectangle Face { get; private set; }

    public CardPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Card;
    }

    public void SetFace(Rectangle face)
    {
        Face = new Rectangle(ShadowPad, ShadowPad, face.Width, face.Height);
        Bounds = Rectangle.Inflate(face, ShadowPad, ShadowPad);
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        Theme.Smooth(g);
        // Gölge: aşağı kaymış, dışa doğru solan birkaç saydam katman.
        for (int i = 1; i <= 5; i++)
        {
            var layer = RectangleF.Inflate(Face, i * 1.6f - 1f, i * 1.6f - 1f);
            layer.Offset(0, 3);
            using var path = Theme.RoundedRect(layer, Radius + i * 1.6f);
            using var brush = new SolidBrush(Color.FromArgb(9 - i, 28, 45, 90));
            g.FillPath(brush, path);
        }
        using var face = Theme.RoundedRect(new RectangleF(Face.X + 0.5f, Face.Y + 0.5f, Face.Width - 1f, Face.Height - 1f), Radius);
        using var fill = new SolidBrush(BackColor);
        using var pen = new Pen(Theme.CardBorder);
        g.FillPath(fill, face);
        g.DrawPath(pen, face);
    }
}
