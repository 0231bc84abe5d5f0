/*
 * Shows the remote screen that the session delivers and forwards local mouse, keyboard, clipboard
 * text and dropped files to it. Frames arrive through FrameReady off the UI thread and are swapped
 * into _frame under _sync, and at most one repaint is posted until the UI clears _repaintPosted.
 * PaintSurface draws the latest bitmap into the aspect-fit rectangle from PictureRect. Map
 * converts mouse points through that same rectangle into a 0..65535 range, and CursorPoint
 * converts the remote cursor back the other way. The nested Surface control turns raw key messages
 * into scan codes for the session, and the clipboard is polled once a second with _lastClip
 * keeping incoming text from echoing back. Closing frees the last bitmap and raises EndRequested
 * once, unless CloseBySession marked the end first.
 */
using System.Drawing.Drawing2D;
using System.Runtime.Versioning;
using EvleLia.Input;
using EvleLia.Session;

namespace EvleLia.Ui;

/// <summary>
/// Uzak ekran penceresi: gelen kareleri oranı koruyarak sığdırır; fare, klavye, pano ve üzerine
/// bırakılan dosyaları karşı tarafa iletir. Kapanınca ya da "Bitir" ile EndRequested yükselir.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ViewerWindow : Form
{
    private static readonly Color Backdrop = Color.FromArgb(22, 25, 31);

    private readonly ViewerSession _session;
    /// <summary>
    /// AllowDrop is required for DragEnter and DragDrop to fire on the surface at all.
    /// </summary>
    private readonly Surface _surface = new() { Dock = DockStyle.Fill, BackColor = Backdrop, AllowDrop = true };
    private readonly Label _strip;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so PollClipboard can touch _lastClip and the
    /// status strip without posting.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clipTimer = new() { Interval = 1000 };
    private readonly object _sync = new();
    /// <summary>Son kare ve boyutu; alım iş parçacığı yazar, UI okur (ikisi de _sync altında).</summary>
    private Bitmap? _frame;
    private Size _frameSize;
    /// <summary>
    /// Holds 0 or 1. OnFrame sets it atomically and the posted callback clears it, so a burst of
    /// frames between two paints yields a single Invalidate.
    /// </summary>
    private int _repaintPosted;
    /// <summary>
    /// _ended makes EndRequested fire at most once and suppresses it when the session closed the
    /// window. _elevationAsked decides whether a non-elevated report reads as "not granted" or "not
    /// running as administrator".
    /// </summary>
    private bool _blocked, _cursorVisible, _ended, _elevationAsked;
    /// <summary>Uzak imleç, 0..65535 ölçeğinde.</summary>
    private Point _cursor;
    /// <summary>
    /// Holds the last clipboard text seen, whether it was read locally or written from the remote
    /// side. PollClipboard sends only text that differs from it.
    /// </summary>
    private string? _lastClip;

    /// <summary>Kullanıcı pencereyi kapattı ya da "Bitir"e bastı (oturum kendiliğinden bitince yükselmez).</summary>
    public event Action? EndRequested;

    public ViewerWindow(ViewerSession session, string title)
    {
        _session = session;
        Text = "EvleLia — " + title;
        // A failure to build the icon is swallowed, so the window keeps the default icon.
        try { Icon = Logo.CreateIcon(64); } catch { }
        BackColor = Backdrop;
        Font = Theme.FontBody;
        ClientSize = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;

        var bar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Card };
        var elevate = Theme.GhostButton("Yönetici izni iste");
        elevate.Icon = Glyph.Kind.Shield;
        elevate.Click += async (_, _) =>
        {
            // Returns focus to the surface, so keystrokes keep going to the remote side after the
            // button is clicked.
            _surface.Focus();
            try
            {
                await _session.RequestElevationAsync();
                // Set only after the request succeeds. After a failed send, a later non-elevated
                // report reads "not running as administrator".
                _elevationAsked = true;
                Status("Yönetici izni istendi; karşı tarafın onayı bekleniyor.");
            }
            catch { Status("Yönetici izni isteği gönderilemedi."); }
        };
        var end = Theme.DangerButton("Bitir");
        end.Icon = Glyph.Kind.Close;
        // Close runs OnFormClosed with _ended still false, which raises EndRequested.
        end.Click += (_, _) => Close();
        bar.Controls.AddRange(new Control[] { elevate, end });
        bar.Resize += (_, _) =>
        {
            // Buttons are right-aligned with an 18 px margin and a 10 px gap. For example, with
            // the bar 1280 px wide, Bitir starts at 1146 and the elevation button at 940.
            end.Bounds = new Rectangle(bar.Width - 18 - 116, 6, 116, 44);
            elevate.Bounds = new Rectangle(end.Left - 10 - 196, 6, 196, 44);
        };
        bar.Paint += (_, e) =>
        {
            Theme.Smooth(e.Graphics);
            Logo.PaintMark(e.Graphics, new RectangleF(18, 14, 28, 28));
            // The title is limited to the space left of the elevation button and is never narrower
            // than 50 px. With the button at 940, it gets 870 px and is cut with an ellipsis
            // beyond that.
            TextRenderer.DrawText(e.Graphics, "Uzak bilgisayar · " + title, Theme.FontHeading,
                new Rectangle(56, 0, Math.Max(50, elevate.Left - 70), 56), Theme.Text,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            using var sep = new Pen(Theme.CardBorder);
            e.Graphics.DrawLine(sep, 0, 55, bar.Width, 55);
        };

        _strip = new Label
        {
            Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(14, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.FromArgb(32, 36, 44), ForeColor = Color.FromArgb(190, 198, 212), Font = Theme.FontSecondary,
            AutoEllipsis = true, UseMnemonic = false, Text = "Dosya göndermek için görüntünün üzerine bırakın."
        };

        _surface.Paint += PaintSurface;
        _surface.MouseMove += (_, e) =>
        {
            // Basılı tuşla sürüklerken resmin dışı da kenara kırpılarak gönderilir.
            if (Map(e.Location, out int x, out int y) || e.Button != MouseButtons.None) _session.SendMouseMove(x, y);
        };
        _surface.MouseDown += (_, e) =>
        {
            _surface.Focus();
            // Presses outside the picture, and buttons other than left, right and middle, are
            // ignored. The move is sent first so the click lands where the pointer is.
            if (ToRemote(e.Button) is { } b && Map(e.Location, out int x, out int y))
            {
                _session.SendMouseMove(x, y);
                _session.SendMouseButton(true, b);
            }
        };
        _surface.MouseUp += (_, e) =>
        {
            // The release is forwarded wherever the pointer is, with its coordinates clamped to
            // the picture edge, so a button pressed on the picture is not left held down remotely.
            if (ToRemote(e.Button) is not { } b) return;
            Map(e.Location, out int x, out int y);
            _session.SendMouseMove(x, y);
            _session.SendMouseButton(false, b);
        };
        _surface.MouseWheel += (_, e) => _session.SendMouseWheel(e.Delta);
        _surface.Key += _session.SendKey;
        _surface.DragEnter += (_, e) =>
            e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        _surface.DragDrop += OnDrop;

        // Fill önce eklenir ki üst ve alt şeritlerden artanı alsın.
        Controls.AddRange(new Control[] { _surface, _strip, bar });

        session.FrameReady += OnFrame;
        // Invalidating both before and after the update repaints the arrow's old spot as well as
        // its new one.
        session.CursorMoved += (visible, x, y) => MainWindow.Post(this, () =>
        {
            InvalidateCursor();
            _cursorVisible = visible;
            _cursor = new Point(x, y);
            InvalidateCursor();
        });
        // The whole surface is invalidated because the notice is drawn centred over the frame.
        session.CaptureBlocked += blocked => MainWindow.Post(this, () => { _blocked = blocked; _surface.Invalidate(); });
        session.ElevationState += elevated => MainWindow.Post(this, () => Status(elevated
            ? "Karşı taraf yönetici olarak çalışıyor."
            : _elevationAsked ? "Yönetici izni verilmedi." : "Karşı taraf yönetici olarak çalışmıyor."));
        session.ClipboardText += text => MainWindow.Post(this, () =>
        {
            // Kendi yazdığımız metin geri gönderilmesin.
            _lastClip = text;
            MainWindow.WriteClipboard(text);
        });
        // Only outgoing transfers report completion at 100 %. Incoming completion is reported
        // separately by FileReceived.
        session.FileProgress += (name, percent, sending) => MainWindow.Post(this, () => Status(sending
            ? (percent >= 100 ? $"{name} gönderildi." : $"{name} gönderiliyor… %{percent}")
            : $"{name} alınıyor… %{percent}"));
        session.FileReceived += path => MainWindow.Post(this, () => Status("Dosya alındı: " + path));
        _clipTimer.Tick += (_, _) => PollClipboard();
    }

    /// <summary>Oturum bittiğinde ana pencere kapatır; EndRequested yükselmez.</summary>
    public void CloseBySession()
    {
        // Setting _ended before Close makes OnFormClosed skip EndRequested.
        _ended = true;
        if (!IsDisposed) Close();
    }

    private void Status(string text) => _strip.Text = text;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Seeding _lastClip with the current clipboard keeps text that was already there from
        // being sent when the window opens.
        _lastClip = MainWindow.ReadClipboard();
        _clipTimer.Start();
        _surface.Focus();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        _surface.Focus();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _clipTimer.Stop();
        _session.FrameReady -= OnFrame;
        // Disposal happens under _sync, so it cannot overlap a frame swap in OnFrame or a draw in
        // PaintSurface.
        lock (_sync)
        {
            _frame?.Dispose();
            _frame = null;
        }
        if (!_ended)
        {
            _ended = true;
            EndRequested?.Invoke();
        }
        base.OnFormClosed(e);
    }

    /// <summary>Alım iş parçacığında: önceki kare atılır; UI'a en çok bir yeniden çizim isteği gider.</summary>
    private void OnFrame(Bitmap bmp, int w, int h)
    {
        Bitmap? old;
        lock (_sync)
        {
            old = _frame;
            _frame = bmp;
            // The size is cached so that PictureRect can read it under the lock without touching
            // the bitmap.
            _frameSize = bmp.Size;
        }
        // Disposed outside the lock. PaintSurface draws only the current _frame while holding
        // _sync, so the swapped-out bitmap is no longer in use.
        old?.Dispose();
        // Exchange returns the previous value, so only the first frame since the last repaint
        // posts a request.
        if (Interlocked.Exchange(ref _repaintPosted, 1) == 0)
            MainWindow.Post(this, () => { _repaintPosted = 0; _surface.Invalidate(); });
    }

    /// <summary>Resmin, oranı korunarak yüzeye sığdırılmış yeri; kare yoksa boş.</summary>
    private Rectangle PictureRect()
    {
        Size s;
        lock (_sync) s = _frameSize;
        var c = _surface.ClientSize;
        if (s.Width == 0 || s.Height == 0 || c.Width == 0 || c.Height == 0) return Rectangle.Empty;
        // Uses the smaller of the two scale factors so the whole frame fits. For example, a
        // 2000×1000 frame on a 1000×800 surface gives k = 0.5, a 1000×500 picture and a rectangle
        // at (0, 150).
        double k = Math.Min((double)c.Width / s.Width, (double)c.Height / s.Height);
        int w = (int)(s.Width * k), h = (int)(s.Height * k);
        return new Rectangle((c.Width - w) / 2, (c.Height - h) / 2, w, h);
    }

    /// <summary>Yüzeydeki noktayı uzak ekranın 0..65535 ölçeğine çevirir (kenara kırpar); resmin üstündeyse true.</summary>
    private bool Map(Point p, out int x, out int y)
    {
        var r = PictureRect();
        x = y = 0;
        // Guards the division by Width-1 and Height-1 below.
        if (r.Width < 2 || r.Height < 2) return false;
        // Dividing by Width-1 maps the picture's first pixel column to 0 and its last to 65535.
        // For example, with a 1000 px wide picture, offset 999 gives 65535, and points left of the
        // picture clamp to 0. The long multiply keeps offsets above 32767 from overflowing int.
        x = (int)Math.Max(0, Math.Min(65535, (p.X - r.X) * 65535L / (r.Width - 1)));
        y = (int)Math.Max(0, Math.Min(65535, (p.Y - r.Y) * 65535L / (r.Height - 1)));
        return r.Contains(p);
    }

    private static MouseButton? ToRemote(MouseButtons b) => b switch
    {
        MouseButtons.Left => MouseButton.Left,
        MouseButtons.Right => MouseButton.Right,
        MouseButtons.Middle => MouseButton.Middle,
        _ => null,
    };

    /// <summary>
    /// Inverse of Map: the 0..65535 remote position is scaled back onto the current picture
    /// rectangle.
    /// </summary>
    private Point CursorPoint(Rectangle r) =>
        new(r.X + (int)(_cursor.X * (long)(r.Width - 1) / 65535), r.Y + (int)(_cursor.Y * (long)(r.Height - 1) / 65535));

    private void InvalidateCursor()
    {
        var r = PictureRect();
        if (!_cursorVisible || r.IsEmpty) return;
        var p = CursorPoint(r);
        // The arrow spans 0..12 by 0..20 from its tip. The 18×26 box starting 2 px up and left
        // also covers its outline.
        _surface.Invalidate(new Rectangle(p.X - 2, p.Y - 2, 18, 26));
    }

    private void PaintSurface(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing the whole surface paints the letterbox bars that the picture does not cover.
        g.Clear(Backdrop);
        var r = PictureRect();
        lock (_sync)
        {
            if (_frame is not null)
            {
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.DrawImage(_frame, r);
            }
        }
        // An empty rectangle means no frame size is known yet, or the surface has no area.
        if (r.IsEmpty)
        {
            Notice(g, "Görüntü bekleniyor…");
            return;
        }
        if (_cursorVisible)
        {
            // Uzak imleç: beyaz ok, siyah kenar.
            var p = CursorPoint(r);
            Point[] arrow = [new(0, 0), new(0, 17), new(4, 13), new(7, 20), new(10, 19), new(7, 12), new(12, 12)];
            // Indexing is needed because Point is a struct. Offset through a foreach variable
            // would change only a copy.
            for (int i = 0; i < arrow.Length; i++) arrow[i].Offset(p);
            Theme.Smooth(g);
            g.FillPolygon(Brushes.White, arrow);
            g.DrawPolygon(Pens.Black, arrow);
        }
        // The blocked notice is drawn on top of the last frame that was received.
        if (_blocked) Notice(g, "Karşı tarafın ekranı şu an alınamıyor (kilit ekranı ya da yönetici onayı).");
    }

    private void Notice(Graphics g, string text)
    {
        var c = _surface.ClientSize;
        var size = TextRenderer.MeasureText(text, Theme.FontBodyStrong);
        // Centres the box on the surface, padded by 22 px on each side and 14 px above and below
        // the text.
        var box = new Rectangle((c.Width - size.Width) / 2 - 22, (c.Height - size.Height) / 2 - 14, size.Width + 44, size.Height + 28);
        Theme.Smooth(g);
        using (var path = Theme.RoundedRect(box, 12))
        using (var fill = new SolidBrush(Color.FromArgb(215, 10, 12, 16)))
            g.FillPath(fill, path);
        TextRenderer.DrawText(g, text, Theme.FontBodyStrong, box, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    /// <summary>Mono'da pano değişikliği bildirilmez: oturum boyunca pano metni yoklanır.</summary>
    private async void PollClipboard()
    {
        var text = MainWindow.ReadClipboard();
        if (string.IsNullOrEmpty(text) || text == _lastClip) return;
        // Recorded before the await, so the next tick does not resend text that is still in
        // flight. A failed send is not retried until the text changes.
        _lastClip = text;
        try { await _session.SendClipboardAsync(text!); }
        catch { Status("Pano gönderilemedi."); }
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] files) return;
        // Bırakılan nokta uzak ekranda hangi klasöre kaydedileceğini belirler; resmin dışı varsayılan klasör.
        if (!Map(_surface.PointToClient(new Point(e.X, e.Y)), out int x, out int y)) x = y = -1;
        // File.Exists drops folders. Files are sent one after another, and a failure is shown
        // before the next file is tried.
        foreach (var path in files.Where(File.Exists))
        {
            try { await _session.SendFileAsync(path, x, y); }
            catch (Exception ex) { Status(Path.GetFileName(path) + " gönderilemedi: " + ex.Message); }
        }
    }

    /// <summary>
    /// Uzak ekran yüzeyi: odağı alır ve bütün tuş iletilerini (Tab, oklar, Alt dahil) form işlemeden
    /// yakalar; tarama kodu ve genişletilmiş bit, Windows'un verdiği gibi lParam'ın 16-23. bitleri ve 24. biti.
    /// </summary>
    private sealed class Surface : Control
    {
        /// <summary>
        /// The handled range 0x100..0x107 also includes the character messages between these codes.
        /// Those are swallowed in WndProc.
        /// </summary>
        private const int WmKeyDown = 0x100, WmKeyUp = 0x101, WmSysKeyDown = 0x104, WmSysKeyUp = 0x105, WmSysDeadChar = 0x107;

        /// <summary>(basıldı mı, tarama kodu, genişletilmiş mi)</summary>
        public event Action<bool, ushort, bool>? Key;

        /// <summary>
        /// Mono'nun X11 Windows Forms'u lParam'a set-1 tarama kodu yerine X tuş kodunu koyar (genişletilmiş
        /// biti de güvenilmez): evdev tuş haritasında X kodu = Linux tuş kodu + 8; 0x01..0x58 set-1 ile aynıdır.
        /// </summary>
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;
        /// <summary>
        /// Keys are Linux key codes, and values are the set-1 scan codes sent with the extended bit
        /// set.
        /// </summary>
        private static readonly Dictionary<int, ushort> ExtendedScan = new()
        {
            [96] = 0x1C, [97] = 0x1D, [98] = 0x35, [99] = 0x37, [100] = 0x38, [102] = 0x47, [103] = 0x48,
            [104] = 0x49, [105] = 0x4B, [106] = 0x4D, [107] = 0x4F, [108] = 0x50, [109] = 0x51, [110] = 0x52,
            [111] = 0x53, [125] = 0x5B, [126] = 0x5C, [127] = 0x5D,
        };

        private static (ushort Scan, bool Extended) FromXKeycode(int keycode)
        {
            // For example, X key code 38 gives Linux code 30, which is not in the table but lies
            // in 0x01..0x58, so it goes out as scan code 30 with no extended bit. Codes outside
            // both ranges give 0.
            int linux = keycode - 8;
            if (ExtendedScan.TryGetValue(linux, out var scan)) return (scan, true);
            return linux is >= 0x01 and <= 0x58 ? ((ushort)linux, false) : ((ushort)0, false);
        }

        public Surface()
        {
            // Selectable lets the control take focus. The painting flags draw through a single
            // double buffer. ResizeRedraw repaints everything on resize, because the picture
            // re-centres.
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            TabStop = true;
        }

        /// <summary>
        /// Treating every key as an input key keeps Tab and the arrow keys from moving focus away
        /// from the surface.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => true;

        /// <summary>
        /// Returning false leaves form-level shortcuts unhandled, so those keys reach WndProc.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) => false;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg is >= WmKeyDown and <= WmSysDeadChar)
            {
                // Karakter iletileri (WM_CHAR vb.) yutulur: karakteri uzak makine kendi üretir.
                if (m.Msg is WmKeyDown or WmKeyUp or WmSysKeyDown or WmSysKeyUp)
                {
                    long lp = m.LParam.ToInt64();
                    var (scan, extended) = ((ushort)((lp >> 16) & 0xFF), ((lp >> 24) & 1) != 0);
                    // Under Mono, the byte read from lParam is an X key code, not a scan code. The
                    // extended bit read from lParam is replaced as well.
                    if (OnMono) (scan, extended) = FromXKeycode(scan);
                    Key?.Invoke(m.Msg is WmKeyDown or WmSysKeyDown, scan, extended);
                }
                // Returning without calling base also means no KeyDown, KeyPress or KeyUp events
                // are raised for these messages.
                return;
            }
            base.WndProc(ref m);
        }
    }
}
