using System.Runtime.Versioning;
using EvleLia.Client;

namespace EvleLia.Ui;

/// <summary>
/// Ayarlar: kullanılan sunucu, oturum (giriş, "Beni hatırla", çıkış), parola değiştirme ve kayıtlı
/// bilgisayarların sayısı. Sonuçları ana pencere AppController olaylarından buraya aktarır.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SettingsPage : Panel
{
    private const int Gut = 22, AccountH = 318, PasswordH = 262, ServerH = 160, ComputersH = 180;

    private readonly ClientConfig _cfg;
    private readonly AppController _app;
    private readonly BackLink _back = new("Ana sayfa");
    private readonly CardPanel _accountCard = new(), _passwordCard = new(), _serverCard = new(), _computersCard = new();
    private readonly ModernInput _user = new("Kullanıcı adı"), _pass = new("Parola");
    private readonly ModernInput _oldPass = new("Mevcut parola"), _newPass = new("Yeni parola");
    private readonly CheckBox _remember;
    private readonly AppButton _signIn, _signOut, _change, _openComputers;
    private readonly Label _accountMsg, _forget, _signedIn, _passwordMsg, _server, _count;

    /// <summary>Gönderilmiş, yanıtı beklenen giriş; başarılı olunca "Beni hatırla" için saklanır.</summary>
    private (string User, string Pass, bool Remember)? _pending;
    private string? _signedUser, _newPassSent;
    private bool _isSignedIn;

    public event Action<string>? Navigate;
    public event Action? SignOutRequested;

    public SettingsPage(ClientConfig cfg, AppController app)
    {
        _cfg = cfg;
        _app = app;
        BackColor = Theme.Bg;
        AutoScroll = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        _back.Click += (_, _) => Navigate?.Invoke(ShellPages.Home);

        // Oturum kartı
        _remember = new CheckBox
        {
            Text = "Beni hatırla", Font = Theme.FontBody, ForeColor = Theme.Text, BackColor = Theme.Card,
            AutoSize = true
        };
        _pass.Inner.UseSystemPasswordChar = true;
        _pass.Inner.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the Enter key press from reaching the text box.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SignIn(_user.Text.Trim(), _pass.Text, _remember.Checked); }
        };
        _signIn = Theme.PrimaryButton("Giriş yap");
        _signIn.Click += (_, _) => SignIn(_user.Text.Trim(), _pass.Text, _remember.Checked);
        _signOut = Theme.GhostButton("Çıkış yap");
        _signOut.Icon = Glyph.Kind.Logout;
        _signOut.Click += (_, _) => SignOutRequested?.Invoke();
        _accountMsg = NewLabel(Theme.FontSecondary, Theme.TextDim);
        _passwordMsg = NewLabel(Theme.FontSecondary, Theme.TextDim);
        _signedIn = NewLabel(Theme.FontBody, Theme.Text);
        _forget = NewLabel(Theme.FontSecondary, Theme.Accent);
        _forget.Text = "Kayıtlı girişi unut";
        _forget.Cursor = Cursors.Hand;
        _forget.Click += (_, _) =>
        {
            // Removes only the stored login; the current session's view is not changed here.
            _cfg.ClearCredentials();
            _forget.Visible = false;
            ShowMessage(_accountMsg, "Kayıtlı giriş silindi.");
        };
        _accountCard.Controls.AddRange(new Control[] { _user, _pass, _remember, _signIn, _signOut, _accountMsg, _signedIn, _forget });
        Header(_accountCard, Glyph.Kind.User, "Oturum");

        // Parola kartı
        _oldPass.Inner.UseSystemPasswordChar = _newPass.Inner.UseSystemPasswordChar = true;
        _change = Theme.PrimaryButton("Değiştir");
        _change.Click += async (_, _) =>
        {
            // Empty fields are rejected here, before any request is made.
            if (_oldPass.Text.Length == 0 || _newPass.Text.Length == 0)
            {
                ShowMessage(_passwordMsg, "Mevcut ve yeni parolayı girin.", error: true);
                return;
            }
            // The sent password is kept so that a later success stores exactly what was sent, even
            // if the box is edited meanwhile.
            _newPassSent = _newPass.Text;
            ShowMessage(_passwordMsg, "Değiştiriliyor…");
            // The outcome is shown through ShowPasswordResult; only a throwing call lands in
            // catch.
            try { await _app.ChangePasswordAsync(_oldPass.Text, _newPassSent); }
            catch { ShowMessage(_passwordMsg, "Sunucuya bağlı değil — parola değiştirilemedi.", error: true); }
        };
        _passwordCard.Controls.AddRange(new Control[] { _oldPass, _newPass, _change, _passwordMsg });
        Header(_passwordCard, Glyph.Kind.Shield, "Parola değiştir");

        // Sunucu kartı
        _server = NewLabel(Theme.FontBodyStrong, Theme.Text);
        _server.Text = cfg.ServerWsUrl;
        _serverCard.Controls.Add(_server);
        Header(_serverCard, Glyph.Kind.Link, "Sunucu");
        // The caption is drawn at Face Y + 74, just above the address label at Y + 100.
        _serverCard.Paint += (_, e) => TextRenderer.DrawText(e.Graphics, "Kullanılan adres", Theme.FontSecondary,
            new Rectangle(_serverCard.Face.X + 26, _serverCard.Face.Y + 74, _serverCard.Face.Width - 52, 22),
            Theme.TextDim, TextFormatFlags.NoPrefix);

        // Kayıtlı bilgisayarlar kartı
        _count = NewLabel(Theme.FontBody, Theme.TextDim);
        _openComputers = Theme.GhostButton("Listeyi aç");
        _openComputers.Click += (_, _) => Navigate?.Invoke(ShellPages.Computers);
        _computersCard.Controls.AddRange(new Control[] { _count, _openComputers });
        Header(_computersCard, Glyph.Kind.Book, "Kayıtlı bilgisayarlar");

        Controls.AddRange(new Control[] { _back, _accountCard, _passwordCard, _serverCard, _computersCard });
        // Starts in the signed-out view. Through Reload this also fills any saved login and lays
        // out the cards.
        SetSignedIn(null);
    }

    private static Label NewLabel(Font font, Color color) => new()
    {
        Font = font, ForeColor = color, BackColor = Color.Transparent, AutoSize = false, AutoEllipsis = true, UseMnemonic = false
    };

    private static void Header(CardPanel card, Glyph.Kind icon, string title) => card.Paint += (_, e) =>
    {
        Rectangle r = card.Face;
        Theme.Smooth(e.Graphics);
        Glyph.Draw(e.Graphics, icon, new RectangleF(r.X + 26, r.Y + 28, 22, 22), Theme.Accent, 1.8f);
        TextRenderer.DrawText(e.Graphics, title, Theme.FontHeading, new Rectangle(r.X + 58, r.Y + 27, r.Width - 84, 26),
            Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    };

    private static void ShowMessage(Label label, string text, bool error = false)
    {
        label.Text = text;
        label.ForeColor = error ? Theme.Danger : Theme.TextDim;
    }

    /// <summary>Kayıt sayısını ve kayıtlı girişi yeniden okur; çıkışlıyken formu kayıtlı kullanıcıyla doldurur.</summary>
    public void Reload()
    {
        int n = _cfg.Recents.Count;
        _count.Text = n == 0 ? "Henüz kayıt yok" : $"{n} kayıtlı bilgisayar";
        bool saved = _cfg.TryGetSavedCredentials(out var user, out var pass);
        _forget.Visible = saved;
        // Fills the form only while signed out and only if the password box is empty, so typed
        // input is never overwritten.
        if (!_isSignedIn && saved && _pass.Text.Length == 0)
        {
            _user.Text = user;
            _pass.Text = pass;
            _remember.Checked = true;
        }
        Relayout();
    }

    private async void SignIn(string user, string pass, bool remember)
    {
        if (user.Length == 0 || pass.Length == 0)
        {
            ShowMessage(_accountMsg, "Kullanıcı adını ve parolayı girin.", error: true);
            return;
        }
        _pending = (user, pass, remember);
        ShowMessage(_accountMsg, "Giriş yapılıyor…");
        // Success and failure are handled in OnLoginResult; only a throwing call is handled here.
        // Dropping the pending login means a later result cannot store these credentials.
        try { await _app.LoginAsync(user, pass); }
        catch
        {
            _pending = null;
            ShowMessage(_accountMsg, "Sunucuya bağlı değil — giriş yapılamadı.", error: true);
        }
    }

    /// <summary>LoginResult: başarıda "Beni hatırla" seçiliyse giriş saklanır; retde ileti gösterilir.</summary>
    public void OnLoginResult(bool ok, string? text)
    {
        if (!ok)
        {
            _pending = null;
            ShowMessage(_accountMsg, string.IsNullOrEmpty(text) ? "Giriş yapılamadı." : text!, error: true);
            return;
        }
        // Yeniden bağlanmadaki sessiz giriş bekleyen bir giriş getirmez; kullanıcı aynı kalır.
        if (_pending is { } p)
        {
            _signedUser = p.User;
            // Credentials are stored only after a successful result, and only when "Beni hatırla"
            // was ticked at send time.
            if (p.Remember) _cfg.SaveCredentials(p.User, p.Pass);
            _pending = null;
        }
        // Clears the hidden password box. Reload refills it from the saved login only once signed
        // out.
        _pass.Text = "";
        // The shown name prefers the controller's full name, then the result text, then the user
        // name sent at login.
        SetSignedIn(_app.MyFullName ?? text ?? _signedUser);
    }

    /// <summary>Oturum açık (ad) ya da kapalı (null) görünümü.</summary>
    public void SetSignedIn(string? fullName)
    {
        _isSignedIn = fullName is not null;
        _signedIn.Text = $"{fullName} olarak giriş yapıldı.";
        // The login fields and the signed-in line share the top of the card, and only one group is
        // visible at a time.
        _user.Visible = _pass.Visible = _remember.Visible = _signIn.Visible = !_isSignedIn;
        _signedIn.Visible = _signOut.Visible = _isSignedIn;
        ShowMessage(_accountMsg, "");
        _oldPass.Enabled = _newPass.Enabled = _change.Enabled = _isSignedIn;
        ShowMessage(_passwordMsg, _isSignedIn ? "" : "Parolayı değiştirmek için önce giriş yapın.");
        Reload();
    }

    /// <summary>PasswordChangeResult: sonucu gösterir; yeni parola kayıtlı girişse onu da günceller.</summary>
    public void ShowPasswordResult(bool ok, string? message)
    {
        ShowMessage(_passwordMsg, ok ? "Parola değiştirildi." : message ?? "Parola değiştirilemedi.", error: !ok);
        if (!ok) return;
        // Updates the stored password only when the saved login belongs to the user who signed in
        // on this page. A stored login for another account is left untouched.
        if (_newPassSent is not null && _cfg.TryGetSavedCredentials(out var user, out _) && user == _signedUser)
            _cfg.SaveCredentials(user, _newPassSent);
        _oldPass.Text = _newPass.Text = "";
        _newPassSent = null;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Relayout();
    }

    /// <summary>Geniş pencerede iki sütun (solda oturum ve parola), dar pencerede alt alta.</summary>
    private void Relayout()
    {
        int w = ClientSize.Width;
        // Below 420 px the controls keep their previous positions rather than being squeezed.
        if (w < 420) return;
        // Content is at most 1100 px wide and centred. Example: a width of 1000 gives cw 956 and
        // cx 22, and since 956 is at least 820 there are two columns of (956 - 22) / 2 = 467.
        int cw = Math.Min(w - Gut * 2, 1100), cx = (w - cw) / 2, top = 70;
        _back.Location = new Point(cx, Gut);
        bool two = cw >= 820;
        int colW = two ? (cw - Gut) / 2 : cw;
        _accountCard.SetFace(new Rectangle(cx, top, colW, AccountH));
        _passwordCard.SetFace(new Rectangle(cx, top + AccountH + Gut, colW, PasswordH));
        // When stacked, the right-hand cards start below both left ones, at 70 + 318 + 262 + 44 =
        // 694.
        int rx = two ? cx + colW + Gut : cx, ry = two ? top : top + AccountH + PasswordH + Gut * 2, rw = cw - (two ? colW + Gut : 0);
        _serverCard.SetFace(new Rectangle(rx, ry, rw, ServerH));
        _computersCard.SetFace(new Rectangle(rx, ry + ServerH + Gut, rw, ComputersH));

        Rectangle a = _accountCard.Face;
        int inner = a.Width - 52;
        _user.Bounds = new Rectangle(a.X + 26, a.Y + 76, inner, 46);
        _pass.Bounds = new Rectangle(a.X + 26, _user.Bottom + 12, inner, 46);
        _signIn.Bounds = new Rectangle(a.Right - 26 - 150, _pass.Bottom + 14, 150, 44);
        _remember.Location = new Point(a.X + 26, _signIn.Top + 12);
        _accountMsg.Bounds = new Rectangle(a.X + 26, _signIn.Bottom + 8, inner, 24);
        _signedIn.Bounds = new Rectangle(a.X + 26, a.Y + 80, inner, 26);
        _signOut.Bounds = new Rectangle(a.X + 26, _signedIn.Bottom + 16, 150, 44);
        _forget.Bounds = new Rectangle(a.X + 26, _accountMsg.Bottom + 4, 220, 22);

        Rectangle p = _passwordCard.Face;
        _oldPass.Bounds = new Rectangle(p.X + 26, p.Y + 76, p.Width - 52, 46);
        _newPass.Bounds = new Rectangle(p.X + 26, _oldPass.Bottom + 12, p.Width - 52, 46);
        _change.Bounds = new Rectangle(p.Right - 26 - 150, _newPass.Bottom + 14, 150, 44);
        // The message sits left of the Change button and is never narrower than 60 px.
        _passwordMsg.Bounds = new Rectangle(p.X + 26, _change.Top + 10, Math.Max(60, _change.Left - p.X - 38), 24);

        Rectangle s = _serverCard.Face;
        _server.Bounds = new Rectangle(s.X + 26, s.Y + 100, s.Width - 52, 26);

        Rectangle k = _computersCard.Face;
        _count.Bounds = new Rectangle(k.X + 26, k.Y + 76, k.Width - 52, 24);
        // The button is anchored 24 px above the card's bottom edge.
        _openComputers.Bounds = new Rectangle(k.X + 26, k.Bottom - 44 - 24, 136, 44);
    }
}
