/*
 * A rounded single-line text box: a borderless TextBox sits inside a custom-painted frame, with a
 * Label laid over it as the placeholder. Text reads and writes go straight to the inner TextBox.
 * The label hides once the box has text. Focus changes on the inner box repaint the frame in the
 * accent colour. Clicks on the frame or on the label move focus into the inner box.
 */
namespace EvleLia.Ui;

/// <summary>
/// Yuvarlak çerçeveli tek satırlık giriş: içte kenarlıksız bir TextBox (<see cref="Inner"/>),
/// odakta vurgu rengi çerçeve, boşken silik ipucu yazısı.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ModernInput : Control
{
    private readonly Label _hint;

    public TextBox Inner { get; } = new()
    {
        BorderStyle = BorderStyle.None, BackColor = Theme.InputFill, ForeColor = Theme.Text, Font = Theme.FontBody
    };

    /// <summary>
    /// The text lives only in the inner TextBox, so the control's own Text storage is never used.
    /// </summary>
    public override string Text
    {
        get => Inner.Text;
        set => Inner.Text = value;
    }

    public ModernInput(string placeholder)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Card;
        Cursor = Cursors.IBeam;
        // İpucu yazının başladığı yerden iki piksel içeride durur ki boş kutuda imleç görünsün.
        _hint = new Label
        {
            Text = placeholder, Font = Theme.FontBody, ForeColor = Theme.TextFaint, BackColor = Theme.InputFill,
            AutoSize = false, Cursor = Cursors.IBeam, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft
        };
        _hint.MouseDown += (_, _) => FocusInput();
        // Setting Text through the property also raises this event, so preset text hides the hint
        // too.
        Inner.TextChanged += (_, _) => _hint.Visible = Inner.TextLength == 0;
        // The frame is drawn by this control rather than the TextBox, so focus changes must
        // invalidate it for OnPaint to switch the pen.
        Inner.GotFocus += (_, _) => Invalidate();
        Inner.LostFocus += (_, _) => Invalidate();
        Controls.Add(_hint);
        Controls.Add(Inner);
        Size = new Size(240, 46);
    }

    public void FocusInput() => Inner.Focus();

    protected override void OnMouseDown(MouseEventArgs e)
    {
        FocusInput();
        base.OnMouseDown(e);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // With the default width of 240, the box starts at x 14 and is 212 wide; Math.Max keeps it
        // at least 10 wide on narrow controls.
        Inner.SetBounds(14, (Height - Inner.Height) / 2, Math.Max(10, Width - 28), Inner.Height);
        // Etiket tek satırdan yüksek tutulur (satırdan kısa bir etiket yazısını hiç çizmeyebilir), ortası kutununkiyle aynı.
        _hint.SetBounds(Inner.Left + 2, Inner.Top + Inner.Height / 2 - 12, Inner.Width - 2, 24);
        // Keeps the hint drawn over the TextBox it covers.
        _hint.BringToFront();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's colour makes the corners outside the rounded path blend into
        // the parent.
        g.Clear(Parent?.BackColor ?? BackColor);
        Theme.Smooth(g);
        bool focused = Inner.Focused;
        using var path = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 10);
        using var fill = new SolidBrush(Theme.InputFill);
        using var pen = new Pen(focused ? Theme.Accent : Theme.InputBorder, focused ? 1.6f : 1f);
        g.FillPath(fill, path);
        g.DrawPath(pen, path);
    }
}
