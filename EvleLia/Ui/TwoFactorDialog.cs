/*
 * Shows a borderless modal in which the operator enters a verification code. The text box accepts
 * only digits and control keys, up to 6 characters. The dialog submits on its own at 6 characters,
 * and the Verify button submits anything of 4 or more. Resend clears the error and raises
 * ResendRequested. The owner handles CodeSubmitted and replies with ShowError or Success; both
 * switch to the UI thread themselves. OnPaint draws the header, the hint with the masked phone,
 * the rounded box behind the text box, and the frame.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace EvleLia.Ui;

/// <summary>
/// İki adımlı doğrulama kodu penceresi: telefona gönderilen kodu operatör buraya yazar.
/// Ortada büyük hane kutusu, alt satırda "Tekrar gönder" + "Doğrula".
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TwoFactorDialog : Form
{
    private readonly TextBox _code;
    private readonly Label _error;
    private readonly string _phone;
    /// <summary>Hane kutusunun yazı tipi; her pencerede yenisi yaratılıp sızmasın diye tek.</summary>
    private static readonly Font CodeFont = new("Consolas", 24f, FontStyle.Bold);

    /// <summary>Operatör "Doğrula" dediğinde ya da 6 hane yazıldığında, yazılan kod haliyle.</summary>
    public event Action<string>? CodeSubmitted;
    public event Action? ResendRequested;

    public TwoFactorDialog(string maskedPhone)
    {
        // A null phone is shown as "***" in the hint text.
        _phone = maskedPhone ?? "***";
        Text = "EvleLia — Doğrulama";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        Font = Theme.FontBody;
        ClientSize = new Size(ModalStyle.Width, 352);
        DoubleBuffered = true;
        try { Icon = Logo.CreateIcon(64); } catch { /* simge gerekli değil */ }

        int contentW = 356;

        // ---------- hane kutusu (tek textbox, ortalı büyük rakamlar) ----------
        _code = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.InputFill,
            ForeColor = Theme.Text,
            Font = CodeFont,
            TextAlign = HorizontalAlignment.Center,
            MaxLength = 6,
            Bounds = new Rectangle(46, 150, contentW - 28, 40)
        };
        // Non-digit printable characters are swallowed; control keys such as Backspace still pass.
        _code.KeyPress += (_, e) =>
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
        };
        _code.TextChanged += (_, _) =>
        {
            // Reaching exactly 6 characters calls Submit, which also passes its 4-character
            // minimum.
            if (_code.Text.Length == 6) Submit();      // 6 hane yazılınca kendiliğinden denensin
        };

        _error = new Label
        {
            Text = "",
            Font = Theme.FontSecondary,
            ForeColor = Theme.Danger,
            AutoSize = false,
            Location = new Point(ModalStyle.Inset, 210),
            Size = new Size(contentW, 38),
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter
        };

        var resend = Theme.GhostButton("Tekrar gönder");
        // The old error is cleared before the owner is asked to resend.
        resend.Click += (_, _) => { _error.Text = ""; ResendRequested?.Invoke(); };

        var verify = Theme.PrimaryButton("Doğrula");
        verify.Click += (_, _) => Submit();

        ModalStyle.LayoutActions(this, resend, verify);

        // sağ üst kapatma düğmesi
        var close = new IconButton(Glyph.Kind.Close, Theme.TextFaint, Theme.Danger, Theme.Card, 1.7f)
        {
            Bounds = new Rectangle(ClientSize.Width - 46, 22, 32, 32)
        };
        // Closing with the X button yields DialogResult.Cancel.
        close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.AddRange(new Control[] { _code, _error, resend, verify, close });
        // Gives the code box focus when the dialog opens.
        ActiveControl = _code;
    }

    private void Submit()
    {
        // Shorter input is ignored silently, with no error shown.
        if (_code.Text.Length < 4) return;                 // en az 4 hane
        _error.Text = "";
        CodeSubmitted?.Invoke(_code.Text.Trim());
    }

    public void ShowError(string msg)
    {
        // Owners may call this from other threads; BeginInvoke re-enters on the UI thread and
        // returns at once.
        if (InvokeRequired) { BeginInvoke(new Action(() => ShowError(msg))); return; }
        _error.Text = msg;
        _code.SelectAll();                                 // yanlış kodu silmeden düzeltebilsin
        _code.Focus();
    }

    public void Success()
    {
        // Same marshalling as ShowError; OK then closes the modal.
        if (InvokeRequired) { BeginInvoke(new Action(Success)); return; }
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override CreateParams CreateParams => ModalStyle.Shadowed(base.CreateParams);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ModalStyle.RoundCorners(this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        ModalStyle.PaintHeader(this, e, "İki adımlı doğrulama");

        // Must match the 356 used in the constructor; the 40 px text box at y 150 then sits 10 px
        // inside the painted 140..200 box.
        int contentW = 356;

        // alt bilgi satırı
        TextRenderer.DrawText(g, $"Telefonunuza ({_phone}) gönderilen 6 haneli kodu girin.",
            Theme.FontBody, new Rectangle(ModalStyle.Inset, 80, contentW, 48), Theme.TextDim,
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);

        // büyük hane kutusunun kenarlığı (iç parçası _code)
        using (var path = Theme.RoundedRect(new RectangleF(ModalStyle.Inset, 140f, contentW, 60f), 10f))
        using (var fill = new SolidBrush(Theme.InputFill))
        using (var border = new Pen(Theme.InputBorder, 1f))
        {
            g.FillPath(fill, path);
            g.DrawPath(border, path);
        }

        ModalStyle.PaintFrame(this, e);
    }
}
