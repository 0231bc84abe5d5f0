/*
 * Draws the app mark from proportions of a square: a gradient rounded tile, a white outlined
 * screen with a stand line, and a filled arrow inside the screen. It can also render the mark into
 * a bitmap to build a window icon.
 */
using System.Drawing.Drawing2D;

namespace EvleLia.Ui;

/// <summary>Uygulamanın işareti: mavi degrade karo üstünde beyaz ekran ve içinde bir fare oku.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Logo
{
    private static readonly Color TileTo = Color.FromArgb(14, 165, 233);

    public static void PaintMark(Graphics g, RectangleF box)
    {
        var smooth = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The mark fits the largest centred square in the box: a 100 by 60 box gives s = 60 with a
        // 20-pixel left offset, and P maps unit coordinates into that square.
        float s = Math.Min(box.Width, box.Height);
        float ox = box.X + (box.Width - s) / 2, oy = box.Y + (box.Height - s) / 2;
        PointF P(float x, float y) => new(ox + x * s, oy + y * s);

        var tile = new RectangleF(ox, oy, s, s);
        using (var path = Theme.RoundedRect(tile, s * 0.27f))
        using (var brush = new LinearGradientBrush(tile, Theme.Accent, TileTo, LinearGradientMode.ForwardDiagonal))
            g.FillPath(brush, path);

        // The stroke scales with the mark but never drops below 1.2; at s = 34 it is about 2.55.
        using var pen = new Pen(Color.White, Math.Max(1.2f, s * 0.075f))
        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using (var screen = Theme.RoundedRect(new RectangleF(P(0.2f, 0.24f), new SizeF(s * 0.6f, s * 0.42f)), s * 0.07f))
            g.DrawPath(pen, screen);
        g.DrawLine(pen, P(0.38f, 0.79f), P(0.62f, 0.79f));

        // Ok, ekranın içinde: uzaktan kontrolün kendisi.
        using var arrow = new GraphicsPath();
        arrow.AddPolygon(new[]
        {
            P(0.44f, 0.31f), P(0.44f, 0.55f), P(0.497f, 0.497f), P(0.537f, 0.578f),
            P(0.577f, 0.56f), P(0.537f, 0.48f), P(0.61f, 0.475f)
        });
        using var white = new SolidBrush(Color.White);
        g.FillPath(white, arrow);
        // Restores the caller's smoothing mode, because the same Graphics is used for other
        // drawing, such as the top bar's paint.
        g.SmoothingMode = smooth;
    }

    /// <summary>İşaretten pencere simgesi; çağıran kullanır, simge bellekte kalır.</summary>
    public static Icon CreateIcon(int size)
    {
        using var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            PaintMark(g, new RectangleF(0, 0, size, size));
        }
        return Icon.FromHandle(bmp.GetHicon());
    }
}
