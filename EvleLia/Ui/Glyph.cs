/*
 * Draws a fixed set of line icons with GDI+ by mapping unit-square coordinates onto the largest
 * centered square inside a target box. Draw strokes one kind per switch case with a round-capped
 * pen and restores the caller's smoothing mode afterwards. DrawInTile fills a rounded tile and
 * then calls Draw on an inset box. It passes the tile color as the knockout so that overlapping
 * shapes can hide the lines beneath them.
 */
using System.Drawing.Drawing2D;

namespace EvleLia.Ui;

// Line icons on a 24-unit grid, matching the concierge design language (rounded, 1.8px stroke, currentColor).
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Glyph
{
    /// <summary>
    /// Every member has a case in Draw; a value outside the enum draws nothing.
    /// </summary>
    public enum Kind { Home, Remote, Monitor, Book, Gear, Clock, Shield, Link, ChevronDown,
        Back, Forward, Copy, Trash, Pencil, Enter, User, Transfer, Logout, Search, Plus, Close, Check }

    // Draw the named glyph inside `box`, stroked in `color`. Caller picks the chip / tile fill.
    public static void Draw(Graphics g, Kind kind, RectangleF box, Color color, float stroke = 1.8f, Color? knockout = null)
    {
        // The caller's smoothing mode is saved here and put back after the switch.
        var smooth = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Icons stay square in non-square boxes: for a 40 by 24 box, s is 24 and ox moves right by
        // 8, centering the icon horizontally.
        float s = Math.Min(box.Width, box.Height);
        float ox = box.X + (box.Width - s) / 2, oy = box.Y + (box.Height - s) / 2;
        // P and R scale 0..1 coordinates by s, so P(0.5f, 0.5f) is the square's center at any
        // size.
        PointF P(float x, float y) => new(ox + x * s, oy + y * s);
        RectangleF R(float x, float y, float w, float h) => new(ox + x * s, oy + y * s, w * s, h * s);

        // Round caps and joins soften open ends and corners at any stroke width.
        using var pen = new Pen(color, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        switch (kind)
        {
            case Kind.Home:
                g.DrawLines(pen, new[] { P(0.14f, 0.47f), P(0.5f, 0.17f), P(0.86f, 0.47f) });
                g.DrawLines(pen, new[] { P(0.24f, 0.43f), P(0.24f, 0.83f), P(0.76f, 0.83f), P(0.76f, 0.43f) });
                g.DrawLines(pen, new[] { P(0.41f, 0.83f), P(0.41f, 0.6f), P(0.59f, 0.6f), P(0.59f, 0.83f) });
                break;
            case Kind.Remote:
                // The back window is drawn first so the front one can cover it.
                using (var back = Theme.RoundedRect(R(0.13f, 0.16f, 0.5f, 0.38f), s * 0.06f)) g.DrawPath(pen, back);
                using (var front = Theme.RoundedRect(R(0.37f, 0.46f, 0.5f, 0.38f), s * 0.06f))
                {
                    // With a knockout color the front window is filled before stroking, hiding the
                    // back window's lines where the two overlap; without one both outlines show.
                    if (knockout is { } bg) using (var fill = new SolidBrush(bg)) g.FillPath(fill, front);
                    g.DrawPath(pen, front);
                }
                break;
            case Kind.Book:
                using (var p = Theme.RoundedRect(R(0.2f, 0.16f, 0.6f, 0.68f), s * 0.07f)) g.DrawPath(pen, p);
                g.DrawLine(pen, P(0.34f, 0.16f), P(0.34f, 0.84f));
                g.DrawLine(pen, P(0.46f, 0.36f), P(0.68f, 0.36f));
                g.DrawLine(pen, P(0.46f, 0.5f), P(0.68f, 0.5f));
                g.DrawLine(pen, P(0.46f, 0.64f), P(0.6f, 0.64f));
                break;
            case Kind.Monitor:
                using (var p = Theme.RoundedRect(R(0.13f, 0.21f, 0.74f, 0.46f), s * 0.07f)) g.DrawPath(pen, p);
                g.DrawLine(pen, P(0.5f, 0.67f), P(0.5f, 0.79f));
                g.DrawLine(pen, P(0.34f, 0.8f), P(0.66f, 0.8f));
                break;
            case Kind.Gear:
                // The outer ring has radius 0.28 and the hub radius 0.1, both centered at 0.5.
                g.DrawEllipse(pen, R(0.22f, 0.22f, 0.56f, 0.56f));
                g.DrawEllipse(pen, R(0.4f, 0.4f, 0.2f, 0.2f));
                for (int i = 0; i < 8; i++)
                {
                    // Eight teeth at 45-degree steps, each a radial line from the ring at 0.28 out
                    // to 0.4; i = 2 gives pi/2, the tooth pointing straight down because y grows
                    // downwards.
                    double a = Math.PI * i / 4;
                    float cx = (float)Math.Cos(a), cy = (float)Math.Sin(a);
                    g.DrawLine(pen, P(0.5f + 0.28f * cx, 0.5f + 0.28f * cy), P(0.5f + 0.4f * cx, 0.5f + 0.4f * cy));
                }
                break;
            case Kind.Clock:
                g.DrawEllipse(pen, R(0.15f, 0.15f, 0.7f, 0.7f));
                // The long hand points straight up; the short hand points down and right.
                g.DrawLine(pen, P(0.5f, 0.5f), P(0.5f, 0.29f));
                g.DrawLine(pen, P(0.5f, 0.5f), P(0.66f, 0.58f));
                break;
            case Kind.Shield:
                using (var p = new GraphicsPath())
                {
                    // Shoulders curve out to full width, THEN drop to the point. Going straight
                    // down to the point makes it read like an arrowhead next to the chevrons.
                    p.AddLines(new[] { P(0.5f, 0.14f), P(0.82f, 0.27f), P(0.82f, 0.5f) });
                    // The right flank curves from the shoulder into the point at (0.5, 0.87), and
                    // the next curve mirrors it up the left side so the outline closes where it
                    // started.
                    p.AddBezier(P(0.82f, 0.5f), P(0.82f, 0.7f), P(0.66f, 0.81f), P(0.5f, 0.87f));
                    p.AddBezier(P(0.5f, 0.87f), P(0.34f, 0.81f), P(0.18f, 0.7f), P(0.18f, 0.5f));
                    p.AddLines(new[] { P(0.18f, 0.5f), P(0.18f, 0.27f), P(0.5f, 0.14f) });
                    g.DrawPath(pen, p);
                }
                break;
            case Kind.Link:
                // GDI+ arc angles run clockwise from the positive x axis, so this arc sweeps 45 to
                // 225 degrees along the outer side of the lower-left link, and the next one sweeps
                // 225 to 405 along the upper-right link; the diagonal joins them.
                g.DrawArc(pen, R(0.14f, 0.42f, 0.44f, 0.44f), 45, 180);
                g.DrawArc(pen, R(0.42f, 0.14f, 0.44f, 0.44f), 225, 180);
                g.DrawLine(pen, P(0.4f, 0.6f), P(0.6f, 0.4f));
                break;
            case Kind.ChevronDown:
                g.DrawLines(pen, new[] { P(0.3f, 0.41f), P(0.5f, 0.61f), P(0.7f, 0.41f) });
                break;
            case Kind.Back:
                // The shaft stops at 0.24, inside the head whose tip is at 0.22.
                g.DrawLine(pen, P(0.82f, 0.5f), P(0.24f, 0.5f));
                g.DrawLines(pen, new[] { P(0.42f, 0.31f), P(0.22f, 0.5f), P(0.42f, 0.69f) });
                break;
            case Kind.Forward:
                g.DrawLine(pen, P(0.18f, 0.5f), P(0.76f, 0.5f));
                g.DrawLines(pen, new[] { P(0.58f, 0.31f), P(0.78f, 0.5f), P(0.58f, 0.69f) });
                break;
            case Kind.Copy:
                using (var back = Theme.RoundedRect(R(0.18f, 0.14f, 0.44f, 0.54f), s * 0.07f)) g.DrawPath(pen, back);
                using (var front = Theme.RoundedRect(R(0.38f, 0.32f, 0.44f, 0.54f), s * 0.07f)) g.DrawPath(pen, front);
                break;
            case Kind.Trash:
                g.DrawLine(pen, P(0.2f, 0.3f), P(0.8f, 0.3f));
                g.DrawLines(pen, new[] { P(0.4f, 0.3f), P(0.4f, 0.19f), P(0.6f, 0.19f), P(0.6f, 0.3f) });
                g.DrawLines(pen, new[] { P(0.28f, 0.3f), P(0.33f, 0.84f), P(0.67f, 0.84f), P(0.72f, 0.3f) });
                break;
            case Kind.Pencil:
                // The first and last points match, closing the outline in a single polyline.
                g.DrawLines(pen, new[] { P(0.19f, 0.83f), P(0.25f, 0.66f), P(0.66f, 0.25f), P(0.79f, 0.38f), P(0.38f, 0.79f), P(0.19f, 0.83f) });
                break;
            case Kind.Enter:
                g.DrawLine(pen, P(0.16f, 0.5f), P(0.6f, 0.5f));
                g.DrawLines(pen, new[] { P(0.46f, 0.34f), P(0.62f, 0.5f), P(0.46f, 0.66f) });
                g.DrawLine(pen, P(0.8f, 0.24f), P(0.8f, 0.76f));
                break;
            case Kind.User:
                g.DrawEllipse(pen, R(0.32f, 0.18f, 0.36f, 0.36f));
                // Only the top of this ellipse is drawn: the arc from 200 to 340 degrees forms the
                // shoulders, while the ellipse itself reaches below the unit square.
                g.DrawArc(pen, R(0.16f, 0.58f, 0.68f, 0.6f), 200, 140);
                break;
            case Kind.Transfer:
                // Two opposite arrows: the left one points up and the right one points down.
                g.DrawLine(pen, P(0.34f, 0.82f), P(0.34f, 0.22f));
                g.DrawLines(pen, new[] { P(0.22f, 0.36f), P(0.34f, 0.22f), P(0.46f, 0.36f) });
                g.DrawLine(pen, P(0.66f, 0.18f), P(0.66f, 0.78f));
                g.DrawLines(pen, new[] { P(0.54f, 0.64f), P(0.66f, 0.78f), P(0.78f, 0.64f) });
                break;
            case Kind.Logout:
                g.DrawLines(pen, new[] { P(0.56f, 0.18f), P(0.2f, 0.18f), P(0.2f, 0.82f), P(0.56f, 0.82f) });
                g.DrawLine(pen, P(0.44f, 0.5f), P(0.84f, 0.5f));
                g.DrawLines(pen, new[] { P(0.68f, 0.34f), P(0.84f, 0.5f), P(0.68f, 0.66f) });
                break;
            case Kind.Search:
                g.DrawEllipse(pen, R(0.18f, 0.18f, 0.48f, 0.48f));
                g.DrawLine(pen, P(0.62f, 0.62f), P(0.83f, 0.83f));
                break;
            case Kind.Plus:
                g.DrawLine(pen, P(0.5f, 0.22f), P(0.5f, 0.78f));
                g.DrawLine(pen, P(0.22f, 0.5f), P(0.78f, 0.5f));
                break;
            case Kind.Close:
                g.DrawLine(pen, P(0.26f, 0.26f), P(0.74f, 0.74f));
                g.DrawLine(pen, P(0.74f, 0.26f), P(0.26f, 0.74f));
                break;
            case Kind.Check:
                g.DrawLines(pen, new[] { P(0.2f, 0.54f), P(0.41f, 0.74f), P(0.8f, 0.29f) });
                break;
        }
        // Puts back the mode saved at the top so the caller's later drawing is unaffected.
        g.SmoothingMode = smooth;
    }

    // Rounded tile with a centered glyph — the chip dashboards use. Icon gets ~52% of the tile.
    public static void DrawInTile(Graphics g, Kind kind, RectangleF tile, Color tileColor, Color iconColor, float stroke = 2f)
    {
        // Anti-aliasing is set here for the tile fill; Draw saves and restores it around the icon.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Theme.RoundedRect(tile, 12))
        using (var fill = new SolidBrush(tileColor)) g.FillPath(fill, path);
        // The inset comes from the width and is taken off both axes: a 48-pixel tile gives an
        // inset of 12.48 and a 23.04-pixel icon box, 48 percent of the tile.
        float inset = tile.Width * 0.26f;
        // Passing tileColor as the knockout lets layered icons such as Remote hide covered lines
        // against the tile.
        Draw(g, kind, RectangleF.Inflate(tile, -inset, -inset), iconColor, stroke, tileColor);
    }
}
