/*
 * Builds the home page from a HeroBanner and six CardPanel cards. Their child controls are created
 * and wired in the constructor, and their headings are painted through Paint handlers. Layout runs
 * in two stages: Relayout sizes the banner and sets each card's Face, picking a stacked or
 * three-tile grid, with or without a side recents column, from the width. LayoutInner then places
 * the child controls relative to those faces. Enter and the connect button go through Raise, which
 * strips non-digits and validates before raising ConnectRequested. Picks in the recents list raise
 * that event directly, and navigation and profile clicks are forwarded to the host as events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using EvleLia.Client;
using EvleLia.Protocol;

namespace EvleLia.Ui;

/// <summary>Anasayfa: üst hoş geldin şeridi, sol/sağ kontrol kartı ve altta Son bağlantılar.</summary>
[SupportedOSPlatform("windows")]
public sealed class HomePage : Panel
{
    private readonly HeroBanner _hero = new();
    private readonly CardPanel _connectCard = new();
    private readonly CardPanel _idCard = new();
    private readonly CardPanel _computersCard = new();
    private readonly CardPanel _settingsCard = new();
    private readonly CardPanel _recentsCard = new();
    private readonly CardPanel _secureCard = new();

    private readonly ModernInput _target;
    private readonly AppButton _connectBtn;
    private readonly AppButton _copyBtn;
    private readonly AppButton _openComputers;
    private readonly AppButton _openSettings;
    private readonly Label _message;
    private readonly Label _ownId;
    private readonly Label _computersCount;
    private readonly Label _settingsSub;
    private readonly Label _secureText;
    private readonly RecentsMini _recents;
    private readonly LinkLabel _seeAll;
    /// <summary>
    /// Restores the copy button's normal look some time after a successful copy.
    /// </summary>
    private readonly System.Windows.Forms.Timer _copyReset;
    /// <summary>Son yerleşimde "Son bağlantılar" yanda mı; gizli üst pencerede Visible false okunur.</summary>
    private bool _recentsSide;

    /// <summary>İçerik alanının en büyük genişliği.</summary>
    private const int MaxContentW = 1620;
    /// <summary>
    /// Gutter between cards and at the content edges. It also sets several inner paddings.
    /// </summary>
    private const int Gut = 22;
    private const int HeroH = 206;
    private const int CardH = 252;      // Uzaktan Kontrol (hedef id + bağlan var)
    private const int TileH = 232;      // bilgi/kısayol kartları
    private const int StackBelow = 560; // dar pencerede bu genişliğin altında alt alta yığılır

    public event Action<string>? ConnectRequested;
    public event Action<string>? Navigate;
    /// <summary>Rozete tıklandı; ekran konumu verilir (kontrol dışı açılan pencere için).</summary>
    public event Action<Point>? ProfileMenuRequested;

    /// <summary>
    /// Presence state comes from the recents list, which receives it in the constructor.
    /// </summary>
    public PresenceState Presence => _recents.Presence;

    public HomePage(ClientConfig cfg, PresenceState presence)
    {
        BackColor = Theme.Bg;
        AutoScroll = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        // Badge clicks are only relayed; the page itself opens no menu.
        _hero.ProfileClicked += pt => ProfileMenuRequested?.Invoke(pt);

        // Uzaktan Kontrol kartı
        _target = new ModernInput("Uzak bilgisayarın 9 haneli ID'si");
        _target.Inner.KeyDown += (_, e) =>
        {
            // SuppressKeyPress stops the Enter from being processed further by the inner input
            // once the connect attempt is raised.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Raise(_target.Text); }
        };
        _connectBtn = Theme.PrimaryButton("Bağlan");
        _connectBtn.Click += (_, _) => Raise(_target.Text);
        _message = new Label
        {
            Text = "", Font = Theme.FontSecondary, ForeColor = Theme.TextDim,
            AutoSize = false, BackColor = Color.Transparent
        };
        _connectCard.Controls.AddRange(new Control[] { _target, _connectBtn, _message });
        // The "Hedef ID" caption is drawn 26 px above _target, so it depends on LayoutInner having
        // placed the input.
        _connectCard.Paint += (s, e) =>
        {
            Rectangle r = _connectCard.Face;
            Theme.Smooth(e.Graphics);
            Logo.PaintMark(e.Graphics, new RectangleF(r.X + 26, r.Y + 26, 56, 56));
            DrawText(e, "Uzaktan Kontrol", Theme.FontTitle, Theme.Text, r.X + 98, r.Y + 30, r.Width - 124);
            DrawText(e, "Başka bir bilgisayara bağlanın ve kontrol edin.",
                     Theme.FontBody, Theme.TextDim, r.X + 98, r.Y + 58, r.Width - 124);
            DrawText(e, "Hedef ID", Theme.FontBodyStrong, Theme.Text,
                     r.X + 26, _target.Top - 26, 240);
        };

        // Bu bilgisayarın ID'si
        _ownId = new Label
        {
            Text = "—", Font = Theme.FontId, ForeColor = Theme.Text,
            AutoSize = true, BackColor = Color.Transparent
        };
        _copyBtn = Theme.GhostButton("Kopyala");
        _copyBtn.Click += (_, _) => Copy();
        // 2200 ms between a copy and the reset of the button.
        _copyReset = new System.Windows.Forms.Timer { Interval = 2200 };
        _copyReset.Tick += (_, _) => ResetCopyButton();
        _idCard.Controls.AddRange(new Control[] { _ownId, _copyBtn });
        _idCard.Paint += (s, e) => TileHeader(e, _idCard, Glyph.Kind.Monitor,
                                              Theme.AccentSoft, Theme.Accent, "Bu bilgisayar");

        // Kayıtlı bilgisayarlar
        _computersCount = new Label
        {
            Text = "", Font = Theme.FontBody, ForeColor = Theme.TextDim,
            AutoSize = true, BackColor = Color.Transparent
        };
        _openComputers = Theme.GhostButton("Listeyi aç");
        _openComputers.Click += (_, _) => Navigate?.Invoke("computers");
        _computersCard.Controls.AddRange(new Control[] { _computersCount, _openComputers });
        _computersCard.Paint += (s, e) => TileHeader(e, _computersCard, Glyph.Kind.Book,
                                                     Theme.GoodSoft, Theme.GoodInk, "Kayıtlı Bilgisayarlar");

        // Ayarlar
        _settingsSub = new Label
        {
            Text = "Sunucu, oturum ve kayıtlar", Font = Theme.FontBody, ForeColor = Theme.TextDim,
            AutoSize = true, BackColor = Color.Transparent
        };
        _openSettings = Theme.GhostButton("Ayarları aç");
        _openSettings.Click += (_, _) => Navigate?.Invoke("settings");
        _settingsCard.Controls.AddRange(new Control[] { _settingsSub, _openSettings });
        _settingsCard.Paint += (s, e) => TileHeader(e, _settingsCard, Glyph.Kind.Gear,
                                                    Color.FromArgb(243, 234, 254), Color.FromArgb(139, 70, 214), "Ayarlar");

        // Son bağlantılar
        _recents = new RecentsMini(cfg, presence);
        _recents.Picked += id => ConnectRequested?.Invoke(id);
        _seeAll = new LinkLabel
        {
            Text = "Tümünü gör", Font = Theme.FontBody, AutoSize = true, BackColor = Color.Transparent,
            LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDown, LinkBehavior = LinkBehavior.NeverUnderline
        };
        _seeAll.LinkClicked += (_, _) => Navigate?.Invoke("computers");
        _recentsCard.Controls.AddRange(new Control[] { _recents, _seeAll });
        _recentsCard.Paint += (s, e) => CardHeader(e, _recentsCard, Glyph.Kind.Clock, "Son bağlantılar");

        // Güvenli bağlantı kartı
        _secureText = new Label
        {
            Text = "Görüntü ve girdi uçtan uca şifrelenir. Sunucu yalnızca aktarır, içeriği göremez.",
            Font = Theme.FontBody, ForeColor = Theme.TextDim,
            AutoSize = false, BackColor = Color.Transparent
        };
        _secureCard.Controls.Add(_secureText);
        _secureCard.Paint += (s, e) => TileHeader(e, _secureCard, Glyph.Kind.Shield,
                                                  Theme.AccentSoft, Theme.Accent, "Güvenli bağlantı");

        Controls.AddRange(new Control[]
        {
            _hero, _connectCard, _idCard, _computersCard, _settingsCard, _recentsCard, _secureCard
        });
        // The first Refresh loads the recents, fills the count label and runs the first full
        // layout.
        Refresh(cfg);
    }

    public void SetStaff(string fullName, string status) => _hero.SetStaff(fullName, status);

    public void SetOwnId(string id)
    {
        // Only LayoutInner runs here, not Relayout, so card faces stay as they are.
        _ownId.Text = DeviceId.Format(id);
        LayoutInner();
    }

    public void ClearTarget() => _target.Text = "";

    public void FocusTarget() => _target.FocusInput();

    public bool IsKnownOffline(string id) => Presence.IsKnownOffline(id);

    public void ShowMessage(string text, bool error = false)
    {
        _message.Text = text;
        _message.ForeColor = error ? Theme.Danger : Theme.TextDim;
    }

    public void Refresh(ClientConfig cfg)
    {
        _recents.Reload();
        // Zero gives "Henüz kayıt yok", and three gives "3 kayıtlı bilgisayar".
        int n = cfg.Recents.Count;
        _computersCount.Text = n == 0 ? "Henüz kayıt yok" : $"{n} kayıtlı bilgisayar";
        Relayout();
    }

    private void Raise(string raw)
    {
        // "123 456-789" becomes "123456789". The input is focused and fully selected in every
        // branch so the user can retype at once.
        string digits = new string(raw.Where(char.IsDigit).ToArray());
        _target.FocusInput();
        _target.Inner.SelectAll();
        // Input with no digits clears the message and raises nothing.
        if (digits.Length == 0)
        {
            ShowMessage("");
            return;
        }
        if (!DeviceId.IsValid(digits))
        {
            ShowMessage("Cihaz bulunamadı.", true);
            return;
        }
        ShowMessage("");
        ConnectRequested?.Invoke(digits);
    }

    private void Copy()
    {
        // If Clip.Digits returns false, an error message is shown and the button keeps its normal
        // look.
        if (!Clip.Digits(_ownId.Text))
        {
            ShowMessage("Pano kullanılamadı, kopyalanamadı.", true);
            return;
        }
        _copyBtn.Icon = Glyph.Kind.Check;
        _copyBtn.Text = "Kopyalandı";
        _copyBtn.ForeColor = Theme.GoodInk;
        // Stop followed by Start restarts the interval, so a repeated copy extends the
        // "Kopyalandı" state.
        _copyReset.Stop();
        _copyReset.Start();
    }

    // Her tıklama iki saniyelik yeni bir zaman penceresi açar; önceki tıklamanın
    // zamanlayıcısının yine de dolup butonu erkenden eski haline döndürmesine izin vermez.
    private void ResetCopyButton()
    {
        // Stopping first makes the timer fire only once per copy.
        _copyReset.Stop();
        _copyBtn.Icon = null;
        _copyBtn.Text = "Kopyala";
        _copyBtn.ForeColor = Theme.Text;
    }

    // ---------------------------------------------------------------- çizim yardımcıları
    private static void DrawText(PaintEventArgs e, string text, Font font, Color color, int x, int y, int w)
        => TextRenderer.DrawText(e.Graphics, text, font,
            new Rectangle(x, y, w, font.Height + 6), color,
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

    /// <summary>
    /// A 52-px icon tile at the card's top-left, with the title below it at y + 94.
    /// </summary>
    private static void TileHeader(PaintEventArgs e, CardPanel card, Glyph.Kind icon, Color tile, Color ink, string title)
    {
        Rectangle r = card.Face;
        Theme.Smooth(e.Graphics);
        Glyph.DrawInTile(e.Graphics, icon, new RectangleF(r.X + 26, r.Y + 26, 52, 52), tile, ink);
        DrawText(e, title, Theme.FontHeading, Theme.Text, r.X + 26, r.Y + 94, r.Width - 52);
    }

    /// <summary>
    /// A 22-px icon inline with the title. The title width leaves 180 px on the right, where the
    /// "Tümünü gör" link is placed.
    /// </summary>
    private static void CardHeader(PaintEventArgs e, CardPanel card, Glyph.Kind icon, string title)
    {
        Rectangle r = card.Face;
        Theme.Smooth(e.Graphics);
        Glyph.Draw(e.Graphics, icon, new RectangleF(r.X + 26, r.Y + 28, 22, 22), Theme.Accent, 1.8f);
        DrawText(e, title, Theme.FontHeading, Theme.Text, r.X + 58, r.Y + 27, r.Width - 180);
    }

    // ------------------------------------------------------------------ yerleşim
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Relayout();
    }

    /// <summary>Geniş pencerede iki üst kart ile "Son bağlantılar" yan yana; dar pencerede alt alta.</summary>
    private void Relayout()
    {
        int avail = ClientSize.Width;
        // Below 420 px of client width, layout is skipped and every control keeps its last bounds.
        if (avail < 420) return;

        _hero.Bounds = new Rectangle(0, 0, avail, HeroH);

        // Content is at most 1620 px wide and centred, so wider windows get equal side margins.
        int contentW = Math.Min(avail, MaxContentW);
        int left = (avail - contentW) / 2;
        int y = HeroH + Gut;

        // The recents column appears at 1180 px of content width. It is 380 px wide from 1260 px
        // and 340 px below that.
        bool recentsSide = contentW >= 1180;
        int recentsW = recentsSide ? (contentW >= 1260 ? 380 : 340) : 0;
        // At 1400 px: recentsW = 380, so colW = 1400 - 44 - 402 = 954, which selects the grid. At
        // 560 px: colW = 516, so the cards stack.
        int colW = contentW - Gut * 2 - (recentsSide ? recentsW + Gut : 0);
        int x = left + Gut;
        int rowY = y;

        // Stacked order is ID, connect, secure, saved computers and settings. The ID card is a
        // fixed 196 px tall.
        if (colW < StackBelow)
        {
            _idCard.SetFace(new Rectangle(x, rowY, colW, 196));
            rowY += 196 + Gut;
            _connectCard.SetFace(new Rectangle(x, rowY, colW, CardH));
            rowY += CardH + Gut;
            _secureCard.SetFace(new Rectangle(x, rowY, colW, TileH));
            rowY += TileH + Gut;
            _computersCard.SetFace(new Rectangle(x, rowY, colW, TileH));
            rowY += TileH + Gut;
            _settingsCard.SetFace(new Rectangle(x, rowY, colW, TileH));
            rowY += TileH;
        }
        else
        {
            // With colW 954: tile = 910 / 3 = 303, midX = x + 325, rightX = x + 650. The connect
            // card gets 629 px and the settings card 304 px.
            int tile = (colW - Gut * 2) / 3;
            int midX = x + tile + Gut;
            int rightX = x + (tile + Gut) * 2;
            // The right tile takes the remainder of the integer division, so the row ends exactly
            // at colW.
            int rightW = colW - (tile + Gut) * 2;

            _idCard.SetFace(new Rectangle(x, rowY, tile, CardH));
            _connectCard.SetFace(new Rectangle(midX, rowY, colW - tile - Gut, CardH));
            rowY += CardH + Gut;
            _secureCard.SetFace(new Rectangle(x, rowY, tile, TileH));
            _computersCard.SetFace(new Rectangle(midX, rowY, tile, TileH));
            _settingsCard.SetFace(new Rectangle(rightX, rowY, rightW, TileH));
            rowY += TileH;
        }

        // The flag is kept because LayoutInner reads it to decide whether to place the recents
        // children.
        _recentsCard.Visible = _recentsSide = recentsSide;
        if (recentsSide)
        {
            int rx = left + contentW - Gut - recentsW;
            // The recents card spans from the first row's top to the last row's bottom, and is at
            // least 280 px tall.
            _recentsCard.SetFace(new Rectangle(rx, y, recentsW, Math.Max(280, rowY - y)));
        }

        LayoutInner();
    }

    /// <summary>
    /// A button wants `want` px, is capped at the card width minus two gutters, and is never below
    /// 84 px. A face 150 px wide gives min(162, 106) = 106.
    /// </summary>
    private static int Fit(Rectangle face, int want) => Math.Min(want, Math.Max(84, face.Width - Gut * 2));

    private void LayoutInner()
    {
        Rectangle cc = _connectCard.Face;
        int goW = 172;
        // Input width is the card width minus 52 px of padding, the 172-px button and a 12-px gap,
        // with a minimum of 120. A 629-px card gives 393.
        _target.Bounds = new Rectangle(cc.X + 26, cc.Y + 122, Math.Max(120, cc.Width - 52 - goW - 12), 46);
        _connectBtn.Bounds = new Rectangle(_target.Right + 12, _target.Top, goW, 46);
        _message.Bounds = new Rectangle(cc.X + 26, _target.Bottom + 10, cc.Width - 52, 26);

        Rectangle ic = _idCard.Face;
        _ownId.Location = new Point(ic.X + Gut + 2, ic.Y + 124);
        // Tile buttons are 44 px tall and anchored 24 px above the card's bottom edge.
        _copyBtn.Bounds = new Rectangle(ic.X + 26, ic.Bottom - 44 - 24, Fit(ic, 162), 44);

        Rectangle sc = _secureCard.Face;
        // The secure text fills down to one gutter above the card's bottom, and is at least 40 px
        // tall.
        _secureText.Bounds = new Rectangle(sc.X + 26, sc.Y + 126, sc.Width - 52, Math.Max(40, sc.Bottom - Gut - (sc.Y + 126)));

        Rectangle kc = _computersCard.Face;
        _computersCount.Location = new Point(kc.X + 26, kc.Y + 132);
        _openComputers.Bounds = new Rectangle(kc.X + 26, kc.Bottom - 44 - 24, Fit(kc, 136), 44);

        Rectangle ac = _settingsCard.Face;
        _settingsSub.Location = new Point(ac.X + 26, ac.Y + 132);
        _openSettings.Bounds = new Rectangle(ac.X + 26, ac.Bottom - 44 - 24, Fit(ac, 136), 44);

        // Recents children are placed only in the side layout, where their card is visible.
        if (!_recentsSide) return;
        Rectangle rc = _recentsCard.Face;
        // The link is right-aligned 26 px in from the card edge, using its measured
        // PreferredWidth.
        _seeAll.Location = new Point(rc.Right - 26 - _seeAll.PreferredWidth, rc.Y + 28);
        // The list is inset 12 px (Gut - 10) on each side, starts 66 px below the card top under
        // the header, and leaves 14 px at the bottom.
        _recents.Bounds = new Rectangle(rc.X + Gut - 10, rc.Y + 66, rc.Width - (Gut - 10) * 2, rc.Height - 80);
    }
}
