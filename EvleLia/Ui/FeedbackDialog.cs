/*
 * A borderless, always-on-top modal that collects post-session feedback: a resolved yes/no choice,
 * a one-to-five star rating and an optional message. The constructor builds the chips, star
 * labels, text box and buttons at fixed pixel positions, and OnPaint draws the static labels and
 * the box behind the text box at matching coordinates. Click handlers write _resolved and _rating,
 * and only the send button copies them into Result. The static Show reads Result after the modal
 * loop ends.
 */
using System.Drawing.Drawing2D;

namespace EvleLia.Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class FeedbackDialog : Form
{
    int _rating;
    /// <summary>
    /// Null until one of the two chips is clicked, so an unanswered question stays distinct from a
    /// no.
    /// </summary>
    bool? _resolved;
    /// <summary>
    /// Stays null unless the send button closes the dialog; skipping or closing any other way
    /// leaves it null.
    /// </summary>
    public (bool? Resolved, int Rating, string Message)? Result { get; private set; }
    readonly Label[] _stars = new Label[5];
    readonly TextBox _msg;
    readonly ToggleChip _yes, _no;
    readonly string _operator;
    static readonly Color StarOn = Color.FromArgb(245, 181, 30);
    // Shared by every dialog, so showing it again creates no new fonts.
    static readonly Font StarFont = new(Theme.FontBody.FontFamily, 22f), MessageFont = new(Theme.FontBody.FontFamily, 10.5f);
    const int W = 440, H = 474;

    public FeedbackDialog(string operatorName)
    {
        _operator = operatorName;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        BackColor = Theme.Card; ForeColor = Theme.Text; Font = Theme.FontBody;
        ClientSize = new Size(W, H);
        DoubleBuffered = true;
        try { Icon = Logo.CreateIcon(64); } catch { }

        // pad is 32 and w is 440 - 64 = 376, the content width also used by OnPaint.
        int pad = ModalStyle.Inset, w = W - pad * 2;
        _yes = new ToggleChip("Evet", Theme.Good) { Location = new Point(pad, 166) };
        _no = new ToggleChip("Hayır", Theme.Danger) { Location = new Point(pad + 120, 166) };
        _yes.Click += (_, _) => SetResolved(true);
        _no.Click += (_, _) => SetResolved(false);

        for (int i = 0; i < 5; i++)
        {
            // The loop variable is shared by all closures, so idx is copied per iteration to give
            // each handler its own 1-based rating.
            int idx = i + 1;
            // Star i sits at x = 28 + 46 i, so the five 42-pixel labels run from 28 to 254 with
            // 4-pixel gaps.
            var star = new Label
            {
                Text = "★", Font = StarFont,
                ForeColor = Theme.CardBorder, AutoSize = false, Size = new Size(42, 42),
                Location = new Point(pad - 4 + i * 46, 250),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand, BackColor = Color.Transparent
            };
            star.Click += (_, _) => SetRating(idx);
            // Hovering previews a rating and leaving restores the committed one: with rating 3,
            // hovering the fifth star lights all five, and leaving returns to three.
            star.MouseEnter += (_, _) => PaintStars(idx);
            star.MouseLeave += (_, _) => PaintStars(_rating);
            _stars[i] = star;
        }

        // The text box has no border; OnPaint draws the rounded box at (32, 306, 376, 74) around
        // it, leaving 14 pixels on each side and 12 above.
        _msg = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = Theme.InputFill, ForeColor = Theme.Text,
            Font = MessageFont, Multiline = true,
            Bounds = new Rectangle(pad + 14, 318, w - 28, 50),
            PlaceholderText = "Eklemek istediğiniz bir şey var mı? (isteğe bağlı)"
        };

        var cancel = Theme.GhostButton("Geç");
        cancel.Click += (_, _) => { Result = null; Close(); };
        var primary = Theme.PrimaryButton("Gönder");
        // The rating is sent as 0 when no star was clicked, and the message is trimmed and may be
        // empty.
        primary.Click += (_, _) => { Result = (_resolved, _rating, _msg.Text.Trim()); Close(); };
        ModalStyle.LayoutActions(this, cancel, primary);

        Controls.AddRange(new Control[] { _yes, _no, _msg, cancel, primary });
        Controls.AddRange(_stars);
        ActiveControl = _yes;
    }

    /// <summary>
    /// Selecting one chip always deselects the other.
    /// </summary>
    void SetResolved(bool v) { _resolved = v; _yes.Selected = v; _no.Selected = !v; }
    void SetRating(int r) { _rating = r; PaintStars(r); }
    void PaintStars(int upto)
    {
        // Stars whose index is below upto light up, so 0 greys all five and 5 lights all of them.
        for (int i = 0; i < 5; i++) _stars[i].ForeColor = i < upto ? StarOn : Theme.CardBorder;
    }

    protected override CreateParams CreateParams => ModalStyle.Shadowed(base.CreateParams);
    protected override void OnHandleCreated(EventArgs e)
    { base.OnHandleCreated(e); ModalStyle.RoundCorners(this); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics; int pad = ModalStyle.Inset, w = W - pad * 2;
        ModalStyle.PaintHeader(this, e, "Destek oturumu bitti");
        TextRenderer.DrawText(g, _operator + " ile görüşmeniz sona erdi. Değerlendirmeniz bizim için önemli.", Theme.FontBody,
            new Rectangle(pad, 78, w, 48), Theme.TextDim, TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, "Sorununuz çözüldü mü?", Theme.FontBodyStrong, new Rectangle(pad, 138, w, 22),
            Theme.Text, TextFormatFlags.Left | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, "Puanınız", Theme.FontBodyStrong, new Rectangle(pad, 222, w, 22),
            Theme.Text, TextFormatFlags.Left | TextFormatFlags.NoPrefix);
        using (var path = Theme.RoundedRect(new RectangleF(pad, 306, w, 74), 10))
        using (var fill = new SolidBrush(Theme.InputFill)) using (var pen = new Pen(Theme.InputBorder))
        { g.FillPath(fill, path); g.DrawPath(pen, path); }
        ModalStyle.PaintFrame(this, e);
    }

    // Returns (resolved, rating, message) or null if skipped.
    public static (bool?, int, string)? Show(IWin32Window owner, string operatorName)
    {
        // The dialog is disposed when Show returns, after Result has been read.
        using var d = new FeedbackDialog(operatorName);
        ModalStyle.Run(d, owner);
        return d.Result;
    }
}
