/*
 * Shows a borderless, shadowed, rounded menu of icon rows at a screen point, kept inside the
 * screen's working area. While open it registers itself as a message filter, so a mouse press on
 * another window of this thread dismisses it. Losing activation or pressing Esc also closes it. A
 * left-button release on a row closes the menu first and then runs that row's action. Hover
 * tracking draws a rounded highlight and a colour change on the row under the mouse.
 */
namespace EvleLia.Ui;

/// <summary>
/// Simgeli satırlardan oluşan açılır menü. Bir satıra tıklanınca kapanır ve satırın işini yapar;
/// dışarı tıklanınca, Esc'ye basılınca ya da pencere etkinliğini yitirince yalnızca kapanır.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PopupMenu : Form, IMessageFilter
{
    /// <summary>
    /// Each row is 42 pixels tall, with 6 pixels of padding above the first row and below the last.
    /// </summary>
    private const int RowH = 42, Pad = 6;
    private readonly List<(Glyph.Kind Icon, string Text, Action Run)> _items = new();
    private int _hover = -1;

    public PopupMenu()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        KeyPreview = true;
        BackColor = Theme.Card;
        Font = Theme.FontBody;
        DoubleBuffered = true;
    }

    public void Add(Glyph.Kind icon, string text, Action run) => _items.Add((icon, text, run));

    /// <summary>Menüyü ekranda <paramref name="screen"/> noktası sol üst köşe olacak biçimde açar.</summary>
    public void ShowAt(Point screen, Form? owner)
    {
        int w = 200;
        // Width is at least 200, widened to the longest text plus 72 for the icon column and
        // margins.
        foreach (var item in _items) w = Math.Max(w, TextRenderer.MeasureText(item.Text, Font).Width + 72);
        var size = new Size(w, _items.Count * RowH + Pad * 2);
        // Ekran kenarından taşmasın.
        Rectangle area = Screen.FromPoint(screen).WorkingArea;
        // Clamped to the working area: for a 200-wide menu requested 50 pixels from the right
        // edge, the menu shifts left so its right side touches the edge.
        Bounds = new Rectangle(
            Math.Max(area.Left, Math.Min(screen.X, area.Right - size.Width)),
            Math.Max(area.Top, Math.Min(screen.Y, area.Bottom - size.Height)), size.Width, size.Height);
        Application.AddMessageFilter(this);
        if (owner is null) Show(); else Show(owner);
        Activate();
    }

    /// <summary>Menünün dışındaki her fare tıklaması menüyü kapatır (tıklamanın kendisi yutulmaz).</summary>
    public bool PreFilterMessage(ref Message m)
    {
        const int LButtonDown = 0x201, RButtonDown = 0x204, MButtonDown = 0x207, NcLButtonDown = 0xA1;
        // This reads as (the message is one of the four presses) && (its target is not this menu's
        // window); returning false lets the click still reach its target.
        if (m.Msg is LButtonDown or RButtonDown or MButtonDown or NcLButtonDown && m.HWnd != Handle) Dismiss();
        return false;
    }

    protected override CreateParams CreateParams => ModalStyle.Shadowed(base.CreateParams);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        using var path = Theme.RoundedRect(new RectangleF(0, 0, Width, Height), 12);
        // Clips the window to a rounded shape with radius 12, close to the 11.5-radius frame drawn
        // in OnPaint.
        Region = new Region(path);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        Dismiss();
    }

    /// <summary>Kapanış, o anki ileti işlenip bittikten sonraya bırakılır.</summary>
    private void Dismiss()
    {
        // Closing is posted, so the message that triggered it finishes first; the disposed check
        // covers a close that happened in between.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { if (!IsDisposed) Close(); }));
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Removing the filter here pairs with the add in ShowAt, so a closed menu stops seeing
        // clicks.
        Application.RemoveMessageFilter(this);
        base.OnFormClosed(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) Close();
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Rows are counted from the top padding: y = 50 gives (50 - 6) / 42 = 1, the second row, and a
    /// y inside either padding gives -1.
    /// </summary>
    private int RowAt(Point p) => p.Y < Pad || p.Y >= Pad + _items.Count * RowH ? -1 : (p.Y - Pad) / RowH;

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

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        int row = RowAt(e.Location);
        if (e.Button != MouseButtons.Left || row < 0) return;
        // The menu closes before the row's action runs.
        Close();
        _items[row].Run();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        for (int i = 0; i < _items.Count; i++)
        {
            var row = new Rectangle(Pad, Pad + i * RowH, Width - Pad * 2, RowH);
            if (i == _hover)
                using (var chip = Theme.RoundedRect(row, 8))
                using (var fill = new SolidBrush(Theme.Hover))
                    g.FillPath(fill, chip);
            Color ink = i == _hover ? Theme.Accent : Theme.TextDim;
            Glyph.Draw(g, _items[i].Icon, new RectangleF(row.X + 12, row.Y + (RowH - 20) / 2f, 20, 20), ink, 1.8f);
            TextRenderer.DrawText(g, _items[i].Text, Font, new Rectangle(row.X + 44, row.Y, row.Width - 52, RowH),
                i == _hover ? Theme.Text : Theme.TextDim,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
        using var frame = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 11.5f);
        using var pen = new Pen(Theme.CardBorder);
        g.DrawPath(pen, frame);
    }
}
