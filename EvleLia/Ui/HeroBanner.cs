/*
 * Paints a full-width welcome strip by hand: a horizontal gradient, a greeting with the staff
 * name, a credit line, a clickable staff badge at the top right and line artwork on the right.
 * Each paint recomputes the badge rectangle in DrawStaffBadge, and the mouse handlers hit-test
 * against that stored rectangle, so hover and click follow whatever was drawn last. SetStaff
 * stores the name and status and invalidates the control, so the next paint re-measures the badge.
 * A mouse press inside the badge raises ProfileClicked with a screen point just below the badge.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Versioning;
using System.Windows.Forms;
using EvleLia.Protocol;

namespace EvleLia.Ui;

/// <summary>
/// Anasayfanın üst hoş geldin şeridi: yatay gradyan zemin, karşılama metni,
/// sağ üstte personel rozeti ve sağda simge çizimi.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HeroBanner : Panel
{
    private const string Credit = "Powered by Dev. Deniz Kaya";

    /// <summary>
    /// Badge hit area as of the last paint. It is Rectangle.Empty while no name is set, and its
    /// Contains is then always false, so neither hover nor click can fire.
    /// </summary>
    private Rectangle _badge;
    /// <summary>
    /// Whether the pointer was over the badge at the last mouse event. It lets the handlers react
    /// only when that state changes.
    /// </summary>
    private bool _badgeHover;

    /// <summary>Rozete tıklandı; ekran konumu verilir (popup için önerilir).</summary>
    public event Action<Point>? ProfileClicked;

    public HeroBanner()
    {
        // ResizeRedraw matters because the text width, badge position and artwork all depend on
        // Width and must be redrawn whenever the size changes.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool over = _badge.Contains(e.Location);
        // The cursor changes and a repaint happens only on entering or leaving the badge, so
        // ordinary moves over the strip cost nothing. Invalidating just the badge area is enough
        // because the hover fill and chevron colour are drawn inside it.
        if (over != _badgeHover)
        {
            _badgeHover = over;
            Cursor = over ? Cursors.Hand : Cursors.Default;
            Invalidate(_badge);
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving the control straight from the badge raises no further move, so the hand cursor
        // and highlight are cleared here instead.
        if (_badgeHover)
        {
            _badgeHover = false;
            Cursor = Cursors.Default;
            Invalidate(_badge);
        }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (_badge.Contains(e.Location))
            ProfileClicked?.Invoke(PointToScreen(new Point(_badge.Left, _badge.Bottom + 4)));
        base.OnMouseDown(e);
    }

    private string _name = "";
    private string _status = "Çevrimiçi";

    public void SetStaff(string name, string status)
    {
        _name = name;
        _status = status;
        Invalidate();
    }

    /// <summary>
    /// OnPaint fills every pixel with the gradient, so the default background erase is skipped.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { /* şerit tamamını kendisi çizer */ }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Theme.Smooth(g);

        Rectangle card = new Rectangle(0, 0, Width, Height);
        using (var lg = new LinearGradientBrush(card, Theme.HeroFrom, Theme.HeroTo, LinearGradientMode.Horizontal))
            g.FillRectangle(lg, card);
        using (var pen = new Pen(Theme.CardBorder))
            g.DrawLine(pen, 0, Height - 0.5f, Width, Height - 0.5f);

        // Greeting text is capped at 560 px and leaves 380 px on the right for the badge and
        // artwork. A width of 800 gives 420, and 1200 gives 560.
        int textW = Math.Min(560, Width - 380);
        TextRenderer.DrawText(g, "Hoş geldiniz,", Theme.FontDisplay, new Rectangle(38, 44, textW, 40), Theme.Text,
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, _name.Length > 0 ? _name : "—", Theme.FontDisplay, new Rectangle(38, 82, textW, 40), Theme.Accent,
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, Credit, Theme.FontSecondary, new Rectangle(38, 136, textW, 24), Theme.TextFaint,
            TextFormatFlags.NoPrefix);

        // This must run on every paint because it refreshes _badge for the mouse handlers.
        DrawStaffBadge(g);
        DrawArtwork(g);
    }

    private void DrawStaffBadge(Graphics g)
    {
        if (_name.Length == 0)
        {
            _badge = Rectangle.Empty;
            return;
        }
        int nameW = TextRenderer.MeasureText(_name, Theme.FontBodyStrong).Width;
        // The extra 14 px reserves room for the 8-px status dot and its gap, because the status
        // text starts at tx + 14.
        int statusW = TextRenderer.MeasureText(_status, Theme.FontSecondary).Width + 14;
        int textW = Math.Max(nameW, statusW);
        // For a name 120 px wide and status 80 px wide: textW = max(120, 94) = 120 and w = 198.
        // The rectangle is 218 wide at X = Width - 246, so the badge always ends 28 px from the
        // right edge.
        int w = 52 + textW + 10 + 16;
        _badge = new Rectangle(Width - 28 - w - 20, 14, w + 20, 56);

        // Tıklanır olduğu baştan belli olsun: üstüne gelinince tek tonluk bir dolgu.
        if (_badgeHover)
        {
            using (GraphicsPath chip = Theme.RoundedRect(_badge, 12))
            using (var fill = new SolidBrush(Color.FromArgb(150, Color.White)))
                g.FillPath(fill, chip);
        }

        int x = _badge.X + 10;
        int top = _badge.Y + 8;
        using (var avatar = new SolidBrush(Color.FromArgb(216, 226, 240)))
            g.FillEllipse(avatar, x, top, 40, 40);
        // 9 + 22 + 9 = 40, so the user glyph is centred in the 40-px avatar circle.
        Glyph.Draw(g, Glyph.Kind.User, new RectangleF(x + 9, top + 9, 22, 22), Theme.TextDim);

        int tx = x + 40 + 12;
        TextRenderer.DrawText(g, _name, Theme.FontBodyStrong, new Rectangle(tx, top + 1, textW + 6, 20), Theme.Text,
            TextFormatFlags.NoPrefix);
        using (var dot = new SolidBrush(Theme.Good))
            g.FillEllipse(dot, tx, top + 26, 8, 8);
        TextRenderer.DrawText(g, _status, Theme.FontSecondary, new Rectangle(tx + 14, top + 21, textW, 18), Theme.TextDim,
            TextFormatFlags.NoPrefix);

        Glyph.Draw(g, Glyph.Kind.ChevronDown,
            new RectangleF(_badge.Right - 10 - 16, top + 12, 16, 16), _badgeHover ? Theme.Text : Theme.TextDim, 1.9f);
    }

    private void DrawArtwork(Graphics g)
    {
        // The artwork is centred 214 px from the right edge and 24 px below the middle. It is
        // drawn only when Width is at least 674, that is when cx reaches 460.
        int cx = Width - 214;
        int cy = Height / 2 + 24;
        if (cx < 460) return;

        using (var swirl = new Pen(Color.FromArgb(66, Theme.Accent), 1.4f))
        {
            g.DrawArc(swirl, cx - 126, cy - 72, 252, 186, 15, 150);
            g.DrawArc(swirl, cx - 104, cy - 58, 208, 150, 25, 130);
            g.DrawArc(swirl, cx - 118, cy - 66, 236, 172, 196, 62);
        }
        using (var dots = new SolidBrush(Color.FromArgb(105, Theme.Accent)))
        {
            g.FillEllipse(dots, cx - 122, cy + 6, 9, 9);
            g.FillEllipse(dots, cx + 110, cy + 20, 7, 7);
            g.FillEllipse(dots, cx - 96, cy - 48, 6, 6);
        }

        // The frame is 152 × 96 around (cx, cy - 6). Its shadow is offset 3 px right and 6 px down
        // and is filled first, so the white face covers most of it.
        Rectangle frame = new Rectangle(cx - 76, cy - 54, 152, 96);
        using (var shadow = new SolidBrush(Color.FromArgb(24, 30, 60, 110)))
            g.FillRectangle(shadow, frame.X + 3, frame.Y + 6, frame.Width, frame.Height);
        using (GraphicsPath face = Theme.RoundedRect(frame, 8))
        using (var white = new SolidBrush(Color.White))
        using (var outline = new Pen(Color.FromArgb(40, 58, 92), 3.2f))
        {
            g.FillPath(white, face);
            g.DrawPath(outline, face);
        }

        Logo.PaintMark(g, new RectangleF(cx - 25, cy - 32, 50, 50));
        // The stand spans 192 px at cy + 50, which is 8 px below the frame's bottom at cy + 42.
        using (var stand = new Pen(Color.FromArgb(40, 58, 92), 3.2f)
               { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(stand, cx - 96, cy + 50, cx + 96, cy + 50);
    }
}
