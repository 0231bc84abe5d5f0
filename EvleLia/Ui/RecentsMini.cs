using EvleLia.Client;
using EvleLia.Protocol;

namespace EvleLia.Ui;

/// <summary>
/// Anasayfadaki kısa "Son bağlantılar" listesi: sığdığı kadar en yeni kayıt, durum noktasıyla.
/// Bir satıra tıklamak o bilgisayarı seçer (<see cref="Picked"/>).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RecentsMini : Control
{
    private const int RowH = 60;
    private readonly ClientConfig _cfg;
    private List<RecentConnection> _rows = new();
    private int _hover = -1;

    public event Action<string>? Picked;

    public PresenceState Presence { get; }

    public RecentsMini(ClientConfig cfg, PresenceState presence)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        _cfg = cfg;
        Presence = presence;
        BackColor = Theme.Card;
    }

    /// <summary>Kayıtları yapılandırmadan yeniden okur (en yenisi üstte).</summary>
    public void Reload()
    {
        // Takes a copy, so click indices keep matching what is painted until the next Reload. The
        // hover row is reset because the rows may have shifted.
        _rows = _cfg.Recents.ToList();
        _hover = -1;
        Invalidate();
    }

    /// <summary>Yüksekliğe sığan satır sayısı.</summary>
    private int ShownRows => Math.Min(_rows.Count, Math.Max(1, Height / RowH));

    /// <summary>
    /// The p.Y &gt;= 0 check is needed because integer division truncates toward zero, so y -30
    /// would give 0 and highlight the first row.
    /// </summary>
    private int RowAt(Point p) => p.Y >= 0 && p.Y / RowH < ShownRows ? p.Y / RowH : -1;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int row = RowAt(e.Location);
        if (row != _hover) { _hover = row; Cursor = row >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int row = RowAt(e.Location);
        if (e.Button == MouseButtons.Left && row >= 0) Picked?.Invoke(_rows[row].Id);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.Smooth(g);
        if (_rows.Count == 0)
        {
            TextRenderer.DrawText(g, "Henüz bağlantı yok.\nBağlandığınız bilgisayarlar burada görünür.", Theme.FontBody,
                new Rectangle(10, 24, Width - 20, 60), Theme.TextFaint,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return;
        }
        const TextFormatFlags Line = TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis
                                   | TextFormatFlags.SingleLine;
        for (int i = 0; i < ShownRows; i++)
        {
            var r = _rows[i];
            var row = new Rectangle(0, i * RowH, Width, RowH);
            if (i == _hover)
                using (var chip = Theme.RoundedRect(new RectangleF(row.X + 2, row.Y + 3, row.Width - 4, row.Height - 6), 10))
                using (var fill = new SolidBrush(Theme.Hover))
                    g.FillPath(fill, chip);
            else if (i > 0)
                using (var sep = new Pen(Theme.Separator))
                    g.DrawLine(sep, row.X + 14, row.Y + 0.5f, row.Right - 14, row.Y + 0.5f);

            // Ekran simgeli küçük karo; sağ alt köşesinde durum noktası.
            bool offline = Presence.IsKnownOffline(r.Id);
            var tile = new RectangleF(row.X + 12, row.Y + 12, 36, 36);
            Glyph.DrawInTile(g, Glyph.Kind.Monitor, tile, offline ? Theme.Hover : Theme.AccentSoft,
                             offline ? Theme.TextFaint : Theme.Accent, 1.8f);
            // Unknown presence is checked first, so an unknown device shows a faint dot whatever
            // IsKnownOffline says.
            Color dot = Presence.IsUnknown(r.Id) ? Theme.TextFaint : offline ? Theme.Danger : Theme.Good;
            // A 14 px disc in the background colour sits behind the 10 px dot, giving it a 2 px
            // outline cut out of the tile. Under the hover chip the disc uses the hover colour
            // instead.
            using (var ring = new SolidBrush(i == _hover ? Theme.Hover : BackColor))
                g.FillEllipse(ring, tile.Right - 10, tile.Bottom - 10, 14, 14);
            using (var brush = new SolidBrush(dot))
                g.FillEllipse(brush, tile.Right - 8, tile.Bottom - 8, 10, 10);

            bool named = !string.IsNullOrWhiteSpace(r.Alias);
            // Text starts past the 36 px tile placed at 12 px. The 40 px on the right are kept
            // free for the Enter glyph drawn at Right - 36.
            int tx = row.X + 62, tw = row.Width - 62 - 40;
            TextRenderer.DrawText(g, named ? r.Alias : DeviceId.Format(r.Id), Theme.FontBodyStrong,
                new Rectangle(tx, row.Y + 10, tw, 22), offline ? Theme.TextDim : Theme.Text, Line);
            string sub = (named ? DeviceId.Format(r.Id) + " · " : "") + r.LastText();
            TextRenderer.DrawText(g, sub, Theme.FontSecondary, new Rectangle(tx, row.Y + 32, tw, 20), Theme.TextFaint, Line);

            if (i == _hover)
                Glyph.Draw(g, Glyph.Kind.Enter, new RectangleF(row.Right - 36, row.Y + (RowH - 20) / 2f, 20, 20),
                           offline ? Theme.TextFaint : Theme.Accent, 1.8f);
        }
    }
}
