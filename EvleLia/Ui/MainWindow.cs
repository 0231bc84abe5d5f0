/*
 * Hosts three pages under a custom-painted top bar with tabs and a server status line, plus a
 * green bar shown only while this computer shares its screen. Each AppController event is queued
 * onto the UI thread through Post. There it updates status, routes messages to the page that
 * started a connection, opens viewer, code, confirm and feedback dialogs, or starts and stops the
 * presence and clipboard timers. Network calls go through Run, so failures reach the log and the
 * status line. Closing waits until the controller stops or three seconds pass.
 */
using System.Runtime.Versioning;
using EvleLia.Client;
using EvleLia.Diagnostics;
using EvleLia.Protocol;
using EvleLia.Session;

namespace EvleLia.Ui;

/// <summary>
/// Ana pencere: üst çubukta işaret, sayfa geçişi ve sunucu durumu; altında Ana sayfa, Bilgisayarlar
/// ve Ayarlar. AppController'ın ve sayfaların bütün olaylarını UI iş parçacığında birleştirir.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MainWindow : Form
{
    private const int BarH = 64;
    /// <summary>
    /// The order here sets both the painted tab order from left to right and the index the bar's
    /// click handler uses.
    /// </summary>
    private static readonly (string Key, string Title)[] Tabs =
        [(ShellPages.Home, "Ana sayfa"), (ShellPages.Computers, "Bilgisayarlar"), (ShellPages.Settings, "Ayarlar")];

    private readonly ClientConfig _cfg;
    private readonly AppController _app;
    /// <summary>
    /// A single presence store shared by the home and computers pages, filled when a presence
    /// result arrives.
    /// </summary>
    private readonly PresenceState _presence = new();
    private readonly HomePage _home;
    private readonly ComputersPage _computers;
    private readonly SettingsPage _settings;
    private readonly Panel _bar = new() { Dock = DockStyle.Top, Height = BarH, BackColor = Theme.Card };
    /// <summary>
    /// Shown only while a remote operator is viewing this screen.
    /// </summary>
    private readonly Panel _hostBar = new() { Dock = DockStyle.Top, Height = 64, BackColor = Theme.GoodSoft, Visible = false };
    private readonly Label _hostInfo;
    /// <summary>
    /// Filled by PaintBar on every paint and read by the mouse handlers; until the first paint all
    /// rectangles are empty, so no click selects a tab.
    /// </summary>
    private readonly Rectangle[] _tabRects = new Rectangle[Tabs.Length];
    /// <summary>
    /// After login, presence is queried again every 30 seconds; the clipboard timer polls once a
    /// second, and only while hosting.
    /// </summary>
    private readonly System.Windows.Forms.Timer _presenceTimer = new() { Interval = 30000 };
    private readonly System.Windows.Forms.Timer _clipTimer = new() { Interval = 1000 };

    private string _page = ShellPages.Home;
    private string _status = "";
    private bool _statusBad;
    /// <summary>
    /// The ids sent in the latest presence query, kept so the reply is matched against what was
    /// asked even if the recents list changes in the meantime.
    /// </summary>
    private string[] _asked = [];
    private ViewerWindow? _viewer;
    private TwoFactorDialog? _twoFactor;
    /// <summary>Ekran paylaşılırken karşıdaki operatörün adı; paylaşım yokken null.</summary>
    private string? _hostOperator;
    private string? _lastClip;
    private string _target = "";
    /// <summary>
    /// _closing marks that shutdown has begun; _stopped marks that the controller stop was awaited
    /// and the next close may go through.
    /// </summary>
    private bool _fromComputers, _closing, _stopped;

    public MainWindow(ClientConfig cfg, AppController app)
    {
        _cfg = cfg;
        _app = app;
        Text = "EvleLia";
        // If icon creation fails, the failure is ignored and the form keeps its default icon.
        try { Icon = Logo.CreateIcon(64); } catch { }
        BackColor = Theme.Bg;
        Font = Theme.FontBody;
        ClientSize = new Size(1280, 800);
        MinimumSize = new Size(760, 600);
        StartPosition = FormStartPosition.CenterScreen;

        _home = new HomePage(cfg, _presence) { Dock = DockStyle.Fill };
        _home.Navigate += ShowPage;
        _home.ConnectRequested += id => Connect(id, fromComputers: false);
        _home.ProfileMenuRequested += ShowProfileMenu;
        _computers = new ComputersPage(cfg, _presence) { Dock = DockStyle.Fill, Visible = false };
        _computers.BackRequested += () => ShowPage(ShellPages.Home);
        _computers.ConnectRequested += id => Connect(id, fromComputers: true);
        _computers.AliasChanged += (_, _) => _home.Refresh(_cfg);
        _settings = new SettingsPage(cfg, app) { Dock = DockStyle.Fill, Visible = false };
        _settings.Navigate += ShowPage;
        _settings.SignOutRequested += SignOut;

        _bar.Paint += PaintBar;
        _bar.MouseDown += (_, e) =>
        {
            // FindIndex returns -1 for a click outside every tab, and such a click is ignored.
            int i = Array.FindIndex(_tabRects, r => r.Contains(e.Location));
            if (i >= 0) ShowPage(Tabs[i].Key);
        };
        _bar.MouseMove += (_, e) => _bar.Cursor = _tabRects.Any(r => r.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;

        // Paylaşım durumu: kim bağlı, dosya aktarımı, dosya gönder ve bitir düğmeleri.
        _hostInfo = new Label
        {
            Font = Theme.FontSecondary, ForeColor = Theme.TextDim, BackColor = Color.Transparent,
            AutoSize = false, AutoEllipsis = true, Location = new Point(64, 34), Height = 22
        };
        var sendFile = Theme.GhostButton("Dosya gönder");
        sendFile.Icon = Glyph.Kind.Transfer;
        sendFile.Click += (_, _) => PickAndSendFile();
        var endHost = Theme.DangerButton("Oturumu bitir");
        sendFile.Surface = endHost.Surface = Theme.GoodSoft;
        endHost.Click += (_, _) => Run(_app.EndSessionAsync);
        _hostBar.Controls.AddRange(new Control[] { _hostInfo, sendFile, endHost });
        // Lays out from the right: the end button sits 24 pixels from the edge, the send button 10
        // pixels to its left, and the label stops 80 short of the send button. At width 1280 the
        // buttons start at 1100 and 930, and the label is 850 wide.
        _hostBar.Resize += (_, _) =>
        {
            endHost.Bounds = new Rectangle(_hostBar.Width - 24 - 156, 10, 156, 44);
            sendFile.Bounds = new Rectangle(endHost.Left - 10 - 160, 10, 160, 44);
            _hostInfo.Width = Math.Max(100, sendFile.Left - 80);
        };
        _hostBar.Paint += (_, e) =>
        {
            Theme.Smooth(e.Graphics);
            Glyph.Draw(e.Graphics, Glyph.Kind.Monitor, new RectangleF(26, 18, 26, 26), Theme.GoodInk, 2f);
            TextRenderer.DrawText(e.Graphics, $"Ekranınız {_hostOperator} ile paylaşılıyor", Theme.FontBodyStrong,
                new Rectangle(64, 10, Math.Max(100, sendFile.Left - 80), 24), Theme.GoodInk,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        };

        // Yerleşim sırası: önce Fill sayfalar, sonra üstte duran çubuklar (son eklenen en üstte).
        Controls.AddRange(new Control[] { _home, _computers, _settings, _hostBar, _bar });

        _presenceTimer.Tick += (_, _) => QueryPresence();
        _clipTimer.Tick += (_, _) => PollHostClipboard();

        // Controller events may arrive on other threads, so each handler hands its work to Post,
        // which queues it on this window's thread.
        _app.MyIdReady += id => Post(this, () => _home.SetOwnId(id));
        _app.Status += s => Post(this, () => SetStatus(s));
        _app.ServerError += (_, message) => Post(this, () => PageMessage(message, error: true));
        _app.ConnectionLost += _ => Post(this, () => SetStatus("Sunucu bağlantısı koptu.", bad: true));
        _app.Reconnecting += (wait, attempt) => Post(this, () =>
            SetStatus($"Sunucuya yeniden bağlanılıyor: {wait} sn sonra ({attempt}. deneme)", bad: true));
        _app.Reconnected += () => Post(this, () => SetStatus("Sunucuya yeniden bağlanıldı."));
        _app.LoginResult += (ok, text) => Post(this, () => OnLogin(ok, text));
        _app.TwoFactorRequired += phone => Post(this, () => AskCode(phone));
        _app.PasswordChangeResult += (ok, message) => Post(this, () => _settings.ShowPasswordResult(ok, message));
        _app.PresenceResult += online => Post(this, () =>
        {
            // Matches the online list against the ids that were asked for, then redraws both pages
            // that read the shared store.
            _presence.Apply(_asked, online);
            _home.Refresh(_cfg);
            _computers.Reload();
        });
        _app.Connecting += () => Post(this, () => PageMessage("Bağlantı isteği gönderildi; karşı tarafın onayı bekleniyor…"));
        _app.IncomingRequest += (op, sessionId) => Post(this, () => AskIncoming(op, sessionId));
        _app.SessionStarted += (role, session) => Post(this, () => OnSessionStarted(role, session));
        _app.SessionEnded += reason => Post(this, () => OnSessionEnded(reason));
        _app.ElevationRequested += () => Post(this, AskElevation);
        _app.HostClipboardText += text => Post(this, () =>
        {
            // Kendi yazdığımız metin bir sonraki yoklamada "değişti" sayılmasın.
            _lastClip = text;
            WriteClipboard(text);
        });
        // Sending at 100 percent reads as finished; receiving only shows progress, and completion
        // comes through FileReceived.
        _app.FileProgress += (name, percent, sending) => Post(this, () => HostInfo(sending
            ? (percent >= 100 ? $"{name} gönderildi." : $"{name} gönderiliyor… %{percent}")
            : $"{name} alınıyor… %{percent}"));
        _app.FileReceived += path => Post(this, () => HostInfo("Dosya alındı: " + path));
    }

    /// <summary>Başka iş parçacığından gelen olayı UI iş parçacığına aktarır; kapanmış pencerede yok sayılır.</summary>
    internal static void Post(Control control, Action action)
    {
        // With no handle yet, or a disposed control, the event is dropped instead of queued.
        if (!control.IsHandleCreated || control.IsDisposed) return;
        // BeginInvoke can still throw if the handle is destroyed between the check and the call,
        // so that case is swallowed as well.
        try { control.BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    internal static string? ReadClipboard()
    {
        // Clipboard access can throw when another process holds the clipboard; any failure reads
        // as no text.
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch { return null; }
    }

    internal static void WriteClipboard(string text)
    {
        // Empty text is not written, and a failed write is only logged.
        try { if (text.Length > 0) Clipboard.SetText(text); }
        catch (Exception ex) { Log.Warn("Panoya yazılamadı: " + ex.Message); }
    }

    /// <summary>Beklenmeyen hatayı kaydeder ve durum satırında gösterir (ağ işlemleri hep bununla).</summary>
    private async void Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex)
        {
            Log.Warn("İşlem tamamlanamadı: " + ex.Message);
            SetStatus("İşlem tamamlanamadı: " + ex.Message, bad: true);
        }
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Connects once the window is shown; a failure is logged and shown in the status line.
        try { await _app.StartAsync(); }
        catch (Exception ex)
        {
            Log.Warn("Sunucuya bağlanılamadı: " + ex.Message);
            SetStatus("Sunucuya bağlanılamadı: " + ex.Message, bad: true);
        }
    }

    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // A close already cancelled by another handler, or the second close after stopping, passes
        // through unchanged.
        if (_stopped || e.Cancel) return;
        // Kapanış, oturum yerelde kapatılıp sunucu bağlantısı kapanana dek (en çok 3 sn) bekletilir;
        // karşı taraf bitişi relay'in peerGone'undan öğrenir.
        e.Cancel = true;
        _closing = true;
        _presenceTimer.Stop();
        _clipTimer.Stop();
        // The wait ends at whichever finishes first, the stop or a three-second delay; _stopped
        // then lets the repeated Close complete.
        await Task.WhenAny(_app.StopAsync(), Task.Delay(3000));
        _stopped = true;
        Close();
    }

    private void ShowPage(string key)
    {
        _page = key;
        // Pages are shown by matching the key; the refresh branch treats any key other than home
        // or computers as settings.
        _home.Visible = key == ShellPages.Home;
        _computers.Visible = key == ShellPages.Computers;
        _settings.Visible = key == ShellPages.Settings;
        if (key == ShellPages.Home) _home.Refresh(_cfg);
        else if (key == ShellPages.Computers) _computers.Reload();
        else _settings.Reload();
        _bar.Invalidate();
    }

    private void SetStatus(string text, bool bad = false)
    {
        _status = text;
        _statusBad = bad;
        _bar.Invalidate();
    }

    private void PageMessage(string text, bool error = false)
    {
        // Messages go to whichever page started the last connection attempt.
        if (_fromComputers) _computers.ShowMessage(text, error);
        else _home.ShowMessage(text, error);
    }

    private void HostInfo(string text)
    {
        // Ignored when not hosting, so late transfer events do not overwrite a hidden label.
        if (_hostOperator is not null) _hostInfo.Text = text;
    }

    private void PaintBar(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        Logo.PaintMark(g, new RectangleF(24, 15, 34, 34));
        const TextFormatFlags Flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(g, "EvleLia", Theme.FontTitle, new Rectangle(68, 0, 120, BarH), Theme.Text, Flags);
        // Tabs start at 196, just right of the 120-pixel title area that begins at 68.
        int x = 196;
        for (int i = 0; i < Tabs.Length; i++)
        {
            // Each tab is its title width plus 28 pixels of padding, with 6 pixels between tabs.
            int w = TextRenderer.MeasureText(Tabs[i].Title, Theme.FontBodyStrong).Width + 28;
            var r = _tabRects[i] = new Rectangle(x, 12, w, 40);
            bool on = Tabs[i].Key == _page;
            if (on)
            {
                using var path = Theme.RoundedRect(r, 10);
                using var fill = new SolidBrush(Theme.AccentSoft);
                g.FillPath(fill, path);
            }
            TextRenderer.DrawText(g, Tabs[i].Title, Theme.FontBodyStrong, r, on ? Theme.Accent : Theme.TextDim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            x = r.Right + 6;
        }

        // Sağda sunucu durumu: renkli nokta ve son durum iletisi.
        int statusW = Math.Min(TextRenderer.MeasureText(_status, Theme.FontSecondary).Width, _bar.Width - x - 70);
        if (_status.Length > 0 && statusW > 40)
        {
            // Right-aligned 24 pixels from the edge, with the 8-pixel status dot 16 pixels before
            // the text.
            var sr = new Rectangle(_bar.Width - 24 - statusW, 0, statusW, BarH);
            using (var dot = new SolidBrush(_statusBad ? Theme.Danger : Theme.Good))
                g.FillEllipse(dot, sr.X - 16, BarH / 2 - 4, 8, 8);
            TextRenderer.DrawText(g, _status, Theme.FontSecondary, sr, _statusBad ? Theme.Danger : Theme.TextDim,
                Flags | TextFormatFlags.EndEllipsis);
        }
        using var sep = new Pen(Theme.CardBorder);
        g.DrawLine(sep, 0, BarH - 1, _bar.Width, BarH - 1);
    }

    private async void Connect(string id, bool fromComputers)
    {
        // Set before the checks, so their error messages already reach the page that asked.
        _fromComputers = fromComputers;
        // Bilgisayarlar sayfası çevrimdışı satırı kendisi reddeder; ana sayfa için aynısı burada.
        if (_home.IsKnownOffline(id))
        {
            PageMessage(DeviceId.Format(id) + " çevrimdışı — bağlantı denenmedi.", error: true);
            return;
        }
        // Only one session at a time: an open viewer or an active host share blocks a new
        // connection.
        if (_viewer is not null || _hostOperator is not null)
        {
            PageMessage("Önce süren oturumu bitirin.", error: true);
            return;
        }

        _target = id;
        // The id is recorded as recent and both lists are redrawn before the request goes out,
        // even if sending then fails.
        _cfg.AddRecent(id);
        _home.Refresh(_cfg);
        _computers.Reload();
        PageMessage(DeviceId.Format(id) + " aranıyor…");
        try { await _app.ConnectAsync(id); }
        catch (Exception ex)
        {
            Log.Warn("Bağlantı isteği gönderilemedi: " + ex.Message);
            PageMessage("Sunucuya bağlı değil — bağlantı kurulamadı.", error: true);
        }
    }

    private void QueryPresence()
    {
        var ids = _cfg.Recents.Select(r => r.Id).ToArray();
        // Skipped when signed out or when there are no recents; otherwise the asked ids are saved
        // so the reply can be matched.
        if (!_app.IsLoggedIn || ids.Length == 0) return;
        _asked = ids;
        Run(() => _app.QueryPresenceAsync(ids));
    }

    private void OnLogin(bool ok, string? text)
    {
        // Açık doğrulama penceresindeki ret, yanlış kod demektir; giriş formu değişmez.
        if (!ok && _twoFactor is not null)
        {
            _twoFactor.ShowError(text ?? "Kod doğrulanamadı.");
            return;
        }
        _settings.OnLoginResult(ok, text);
        if (!ok) return;
        // Only a successful login closes the code dialog, shows the user's name and starts
        // presence polling.
        _twoFactor?.Success();
        _home.SetStaff(_app.MyFullName ?? text ?? "", "Çevrimiçi");
        QueryPresence();
        _presenceTimer.Start();
    }

    private void AskCode(string maskedPhone)
    {
        // "Tekrar gönder" yeni bir twofa yanıtı getirir; pencere zaten açıksa o kullanılır.
        if (_twoFactor is not null) return;
        // The field stays set for the dialog's whole modal lifetime so OnLogin can send wrong-code
        // replies to it; it is cleared after the dialog closes.
        using var dialog = _twoFactor = new TwoFactorDialog(maskedPhone);
        dialog.CodeSubmitted += code => Run(() => _app.VerifyCodeAsync(code));
        dialog.ResendRequested += () => Run(_app.ResendCodeAsync);
        var result = ModalStyle.Run(dialog, this);
        _twoFactor = null;
        // Any result other than OK counts as an abandoned sign-in and is reported to the settings
        // page.
        if (result != DialogResult.OK) _settings.OnLoginResult(false, "Doğrulama kodu girilmedi; giriş yapılmadı.");
    }

    private void ShowProfileMenu(Point screen)
    {
        var menu = new PopupMenu();
        menu.Add(Glyph.Kind.Gear, "Ayarlar", () => ShowPage(ShellPages.Settings));
        menu.Add(Glyph.Kind.Logout, "Çıkış yap", SignOut);
        menu.ShowAt(screen, this);
    }

    private void SignOut()
    {
        // Presence polling stops and the UI is cleared before logout is sent, however logout then
        // ends.
        _presenceTimer.Stop();
        _home.SetStaff("", "");
        _settings.SetSignedIn(null);
        Run(_app.LogoutAsync);
    }

    private void AskIncoming(string operatorName, string sessionId)
    {
        // Restores and activates the window so the modal question is seen; the answer, yes or no,
        // is always sent back.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        bool accept = ConfirmDialog.Ask(this, "Bağlantı isteği",
            $"{operatorName} bu bilgisayara bağlanmak istiyor. İzin verirseniz ekranınızı görüp kontrol edebilir.",
            yes: "İzin ver", no: "Reddet");
        Run(() => _app.ApproveAsync(sessionId, accept));
    }

    private void OnSessionStarted(string role, ViewerSession? session)
    {
        // A viewer role with a session opens a viewer window; every other start is treated as this
        // computer hosting.
        if (role == "viewer" && session is not null)
        {
            PageMessage("");
            var viewer = _viewer = new ViewerWindow(session, DeviceId.Format(_target));
            viewer.EndRequested += () => Run(_app.EndSessionAsync);
            // Clears the field only if it still points to this window, so a newer viewer is not
            // lost.
            viewer.FormClosed += (_, _) => { if (_viewer == viewer) _viewer = null; };
            viewer.Show();
            return;
        }

        _hostOperator = _app.LastOperatorName ?? "operatör";
        _hostInfo.Text = "Karşı taraf ekranınızı görüyor, fare ve klavyeyi kullanabiliyor.";
        _hostBar.Visible = true;
        _hostBar.Invalidate();
        // Yalnız oturum sırasında kopyalanan metin gider; önceden panoda olan gitmez.
        _lastClip = ReadClipboard();
        _clipTimer.Start();
    }

    private void OnSessionEnded(string reason)
    {
        // The viewer side and the host side are handled separately; the host part runs only if a
        // share was active.
        if (_viewer is not null)
        {
            _viewer.CloseBySession();
            _viewer = null;
            PageMessage("Oturum bitti: " + reason);
        }
        if (_hostOperator is null) return;

        string operatorName = _hostOperator;
        _hostOperator = null;
        _clipTimer.Stop();
        _hostBar.Visible = false;
        // During shutdown the status update and the feedback dialog are skipped.
        if (_closing) return;
        SetStatus("Oturum bitti: " + reason);
        // Feedback is sent only when the dialog's result matches the three-part pattern.
        if (FeedbackDialog.Show(this, operatorName) is (var resolved, var rating, var message))
            Run(() => _app.SendFeedbackAsync(resolved, rating, message));
    }

    private void PollHostClipboard()
    {
        var text = ReadClipboard();
        // Only new, non-empty clipboard text is sent. The last seen value, also set when the
        // operator's text is written here, suppresses repeats.
        if (string.IsNullOrEmpty(text) || text == _lastClip) return;
        _lastClip = text;
        Run(() => _app.SendHostClipboardAsync(text!));
    }

    private void PickAndSendFile()
    {
        using var dialog = new OpenFileDialog { Title = "Gönderilecek dosya" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string path = dialog.FileName;
        HostInfo(Path.GetFileName(path) + " gönderiliyor…");
        Run(() => _app.SendFileAsync(path));
    }

    private void AskElevation()
    {
        // A successful relaunch closes this window and returns without reporting; every other
        // outcome reports that elevation was not granted.
        if (ConfirmDialog.Ask(this, "Yönetici izni",
                "Operatör, programın yönetici olarak yeniden başlatılmasını istiyor. Süren oturum kapanır.",
                yes: "Yeniden başlat", no: "Vazgeç"))
        {
            // Yükseltilmiş kopya aynı kimlikle bağlanır; bu kopya kapanır.
            if (Elevation.TryRelaunchAsAdmin()) { Close(); return; }
            // When the relaunch fails, the failure is shown and execution falls through to
            // reporting a refusal.
            SetStatus("Yönetici olarak başlatılamadı.", bad: true);
        }
        // Vazgeçildi ya da başlatılamadı: operatör izin verilmediğini görür.
        Run(() => _app.ReportElevationAsync(false));
    }
}
