/*
 * Drives two clients through one relay process shared by the whole class, and shares the client
 * collection's folders and display. Every test starts by draining events left over by earlier
 * tests, because the host and viewer Sides live as long as the fixture. Pair connects the
 * signed-in viewer to a host and approves the request. EndByViewer closes the session and checks
 * that the host saw the ending, so later tests start without a session. Tests that change shared
 * state, such as the password or the relay process, put it back or wait for the clients to
 * recover.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using EvleLia.Client;
using EvleLia.Protocol;
using EvleLia.Session;
using EvleLia.Ui;
using Xunit;
using static EvleLia.Tests.RelayFixture;

namespace EvleLia.Tests;

/// <summary>
/// İki AppController relay stand-in'i üzerinden: kayıt, giriş, parola, durum, oturum, yükseltme, geri bildirim,
/// bağlantı retleri, yeniden bağlanma.
/// </summary>
[Collection("client")]
public sealed class SessionTests : IClassFixture<RelayFixture>
{
    private readonly RelayFixture _relay;
    private readonly Side _host, _viewer;

    /// <summary>Geçerli biçimde, relay'in vermediği bir ID.</summary>
    private const string UnknownId = "123456789";

    public SessionTests(RelayFixture relay)
    {
        // Draining here gives each test empty queues on the long-lived clients.
        _relay = relay;
        (_host, _viewer) = (relay.Host, relay.Viewer);
        _host.Drain();
        _viewer.Drain();
    }

    [Fact]
    public void RegisterGivesIdsAndSignInWorksWithAndWithoutTheCode()
    {
        Assert.True(DeviceId.IsValid(_host.App.MyId));
        Assert.True(DeviceId.IsValid(_viewer.App.MyId));
        Assert.NotEqual(_host.App.MyId, _viewer.App.MyId);

        Sync(() => _host.App.LoginAsync("mehmet", "mehmet123"));
        Assert.Equal(new object[] { true, "Mehmet Demir" }, _host.Next("login"));

        // LineCount is read before the login, so WaitForLine sees only the code printed for this
        // attempt.
        int from = _relay.LineCount;
        Sync(() => _host.App.LoginAsync("ayse", "ayse123"));
        Assert.Equal("***********67", _host.Next("twofa")[0]);
        // The code is the last six characters of that output line.
        var code = _relay.WaitForLine("SMS code for ayse: ", from)[^6..];
        // Setting the first digit to 2 if it was 1, and to 1 otherwise, always gives a wrong code
        // of the same length.
        Sync(() => _host.App.VerifyCodeAsync((code[0] == '1' ? "2" : "1") + code[1..]));
        Assert.Equal(new object[] { false, "Doğrulama kodu hatalı." }, _host.Next("login"));
        // A wrong code leaves the client signed out, yet the correct code is still accepted
        // afterwards.
        Assert.False(_host.App.IsLoggedIn);
        Sync(() => _host.App.VerifyCodeAsync(code));
        Assert.Equal(new object[] { true, "Ayşe Yılmaz" }, _host.Next("login"));
        Assert.True(_host.App.IsLoggedIn);
        Assert.Equal("ayse@example.com", _host.App.MyEmail);
    }

    /// <summary>Görüntüleyen (mehmet) host'a bağlanır, host onaylar; oturum ve kimliği döner.</summary>
    private (ViewerSession Session, string Id) Pair(Side? host = null)
    {
        host ??= _host;
        // Connecting requires a signed-in viewer, and an earlier test may have signed it out.
        _relay.SignInViewer();
        Sync(() => _viewer.App.ConnectAsync(host.App.MyId!));
        // incoming carries the operator's display name and the session id that the host approves.
        var incoming = host.Next("incoming");
        Assert.Equal("Mehmet Demir", incoming[0]);
        Sync(() => host.App.ApproveAsync((string)incoming[1]!, accept: true));
        // The host's started event carries no session object; only the viewer gets a
        // ViewerSession.
        Assert.Equal(new object?[] { "host", null }, host.Next("started"));
        return (Assert.IsType<ViewerSession>(_viewer.Next("started")[1]), (string)incoming[1]!);
    }

    private void EndByViewer(Side? host = null)
    {
        // Both sides must report the end, so the next test finds no session open.
        Sync(_viewer.App.EndSessionAsync);
        _viewer.Next("ended");
        Assert.Equal("Karşı taraf oturumu sonlandırdı.", (host ?? _host).Next("ended")[0]);
    }

    [Fact]
    public void SessionCarriesScreenInputClipboardAndFilesUntilEnded()
    {
        var (session, _) = Pair();

        // Ekran: ilk kare tam ekrandır; geldiyse host ekran boyutunu da bilir (girdi artık uygulanır).
        var screen = Screen.PrimaryScreen!.Bounds;
        // The first frame must match the primary screen's size.
        Assert.Equal(new object[] { screen.Width, screen.Height }, _viewer.Next("frame"));

        // Picks a target that differs from the current cursor position, so the move can be seen.
        var target = Cursor.Position == new Point(200, 150) ? new Point(300, 250) : new Point(200, 150);
        // Positions are scaled to 0–65535 across the screen. For x = 200 on a 1920-pixel screen,
        // 200·65535/1919 = 6830 with integer division.
        session.SendMouseMove(target.X * 65535 / (screen.Width - 1), target.Y * 65535 / (screen.Height - 1));
        Assert.True(SpinWait.SpinUntil(() => Cursor.Position == target, 10_000), "İmleç gitmedi: " + Cursor.Position);

        Sync(() => session.SendClipboardAsync("görüntüleyenden"));
        Assert.Equal("görüntüleyenden", _host.Next("clip")[0]);
        Sync(() => _host.App.SendHostClipboardAsync("paylaşandan"));
        Assert.Equal("paylaşandan", _viewer.Next("clip")[0]);

        // Dosya: ekran üzerindeki bırakma noktası masaüstüne, noktasız dosya ~/Downloads'a; aynı ad ezilmez.
        var content = new byte[FileTransfer.ChunkSize + 1000];
        // One chunk plus 1000 bytes forces at least two chunks; the seeded Random gives the same
        // bytes on every run.
        new Random(7).NextBytes(content);
        var source = Path.Combine(TestFolders.Root, "rapor.bin");
        File.WriteAllBytes(source, content);
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var received = new List<string>();
        try
        {
            // With drop coordinates the file lands on the desktop. Without them it goes to
            // Downloads, and the second copy there becomes rapor (1).bin.
            Sync(() => session.SendFileAsync(source, 32767, 32767));
            received.Add((string)_host.Next("file")[0]!);
            Sync(() => session.SendFileAsync(source));
            received.Add((string)_host.Next("file")[0]!);
            Sync(() => session.SendFileAsync(source));
            received.Add((string)_host.Next("file")[0]!);
            Assert.Equal(new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "rapor.bin"),
                Path.Combine(downloads, "rapor.bin"), Path.Combine(downloads, "rapor (1).bin"),
            }, received);
            // Every copy must match the source byte for byte.
            Assert.All(received, path => Assert.Equal(content, File.ReadAllBytes(path)));
        }
        finally
        {
            // Received files are deleted even when an assertion fails.
            received.ForEach(File.Delete);
        }

        EndByViewer();
    }

    [Fact]
    public void AScreenChangeMadeWhileAFrameIsStillSendingReachesTheViewerOnceTheScreenIsStill()
    {
        // Ekranı gürültü kaplar: her kare büyüktür, tıkalı hatta host'un soket tamponları birkaç karede dolar.
        var screen = Screen.PrimaryScreen!.Bounds;
        // Random pixels keep every frame large, so the held link fills the host's socket buffers
        // within a few frames.
        using var noise = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppRgb);
        var bits = noise.LockBits(new Rectangle(Point.Empty, noise.Size), ImageLockMode.WriteOnly, noise.PixelFormat);
        var bytes = new byte[bits.Stride * bits.Height];
        new Random(3).NextBytes(bytes);
        Marshal.Copy(bytes, 0, bits.Scan0, bytes.Length);
        noise.UnlockBits(bits);
        // The probe point 450,350 is the centre of this 100×100 patch.
        var patch = new Panel { Bounds = new Rectangle(400, 300, 100, 100), BackColor = Color.Red };
        var shown = new ManualResetEventSlim();
        Form? form = null;
        var painter = new Thread(() =>
        {
            form = new Form
            {
                FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                Bounds = screen, ShowInTaskbar = false, BackgroundImage = noise,
            };
            form.Controls.Add(patch);
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        });
        painter.Start();
        using var link = new HeldLink(_relay.Port);
        // This host reaches the relay through the HeldLink, so only its upstream can be paused.
        using var host = new Side(_relay, port: link.Port);
        try
        {
            Assert.True(shown.Wait(30_000), "Pencere açılmadı.");
            _viewer.Probe = new Point(450, 350);
            Pair(host);
            // Allows up to 60 s for the first frame. WaitQuiet then lets the initial traffic
            // settle, so the hold starts on an idle line.
            _viewer.Next("frame", 60);
            link.WaitQuiet();
            // Hat tıkalıyken ekran değişmeyi sürdürür, sonra yeşilde durur; hat açılınca son hali gitmeli.
            link.Hold();
            for (int i = 0; i < 20; i++)
            {
                // Invoke runs the change on the painter thread, which owns the controls.
                form!.Invoke(() => patch.BackColor = i % 2 == 0 ? Color.Blue : Color.Red);
                Thread.Sleep(300);
            }
            form!.Invoke(() => patch.BackColor = Color.Lime);
            Thread.Sleep(1500);
            link.Release();
            Color last = default;
            // Drains all queued pixels and keeps only the newest. Lime means green above 200 with
            // red and blue below 60.
            bool ShowsLime()
            {
                while (_viewer.Has("pixel")) last = (Color)_viewer.Next("pixel")[0]!;
                return last.G > 200 && last.R < 60 && last.B < 60;
            }
            Assert.True(SpinWait.SpinUntil(ShowsLime, 15_000), "Görüntüleyende kalan renk: " + last);
            EndByViewer(host);
        }
        finally
        {
            // The form is closed on its own thread; Join waits up to 10 s.
            form?.Invoke(form.Close);
            painter.Join(10_000);
        }
    }

    [Fact]
    public void ElevationRequestReachesTheHostAndItsStateReachesTheViewer()
    {
        // Once the channel is ready, the first elevated event reports the host's real state,
        // whatever the test process runs as.
        var (session, _) = Pair();
        // Kanal hazır olunca host kendi durumunu bildirir; "Vazgeç" de false bildirir.
        Assert.Equal(Elevation.IsElevated, _viewer.Next("elevated")[0]);
        // The request reaches the host as an elevation event; the host's reply of false then
        // reaches the viewer.
        Sync(session.RequestElevationAsync);
        _host.Next("elevation");
        Sync(() => _host.App.ReportElevationAsync(false));
        Assert.Equal(false, _viewer.Next("elevated")[0]);
        EndByViewer();
    }

    [Fact]
    public void FeedbackAfterAHostSessionReachesTheRelayWithItsSession()
    {
        var (_, id) = Pair();
        EndByViewer();
        // LineCount is read after the session ends, so only the feedback line can match.
        int from = _relay.LineCount;
        Sync(() => _host.App.SendFeedbackAsync(true, 4, "Yazici sorunu cozuldu"));
        var line = _relay.WaitForLine("Feedback from " + _host.App.MyId, from);
        // The logged line ends with the session id that Pair received in the incoming event.
        Assert.EndsWith($": session={id} resolved=True rating=4 message=Yazici sorunu cozuldu", line);
    }

    [Fact]
    public void PresenceReportsTheOnlineIdOnlineAndAnUnknownOneOffline()
    {
        _relay.SignInViewer();
        var asked = new[] { _host.App.MyId!, UnknownId };
        Sync(() => _viewer.App.QueryPresenceAsync(asked));
        var presence = new PresenceState();
        // Apply takes the asked IDs and the online subset returned. An ID that was not asked, such
        // as the viewer's own, stays unknown.
        presence.Apply(asked, (string[])_viewer.Next("presence")[0]!);
        Assert.True(presence.IsOnline(_host.App.MyId!));
        Assert.True(presence.IsKnownOffline(UnknownId));
        Assert.True(presence.IsUnknown(_viewer.App.MyId!));
    }

    [Fact]
    public void ConnectToAnOfflineIdOrARequestTheHostDeniesIsRefused()
    {
        _relay.SignInViewer();
        Sync(() => _viewer.App.ConnectAsync(UnknownId));
        // An ID the relay does not know is rejected as offline before any host is asked.
        Assert.Equal("offline", _viewer.Next("error")[0]);
        Assert.False(_host.Has("incoming"));

        Sync(() => _viewer.App.ConnectAsync(_host.App.MyId!));
        // A denial reaches the viewer as refused, and neither side starts a session.
        Sync(() => _host.App.ApproveAsync((string)_host.Next("incoming")[1]!, accept: false));
        Assert.Equal("refused", _viewer.Next("error")[0]);
        Assert.False(_viewer.Has("started") || _host.Has("started"));
    }

    [Fact]
    public void ChangePasswordNeedsTheCurrentOneAndTheNewOneSignsIn()
    {
        _relay.SignInViewer();
        Sync(() => _viewer.App.ChangePasswordAsync("yanlis", "yeni-sifre-1"));
        // A wrong current password is refused, and the password stays unchanged.
        Assert.Equal(new object[] { false, "Mevcut şifre hatalı." }, _viewer.Next("password"));
        Sync(() => _viewer.App.ChangePasswordAsync("mehmet123", "yeni-sifre-1"));
        Assert.Equal(new object[] { true, "Şifreniz değiştirildi." }, _viewer.Next("password"));
        try
        {
            Sync(() => _viewer.App.LoginAsync("mehmet", "mehmet123"));
            // After the change, the old password no longer signs in.
            Assert.Equal(false, _viewer.Next("login")[0]);
            Sync(() => _viewer.App.LoginAsync("mehmet", "yeni-sifre-1"));
            Assert.Equal(true, _viewer.Next("login")[0]);
        }
        finally
        {
            // Öbür testler kayıtlı parolayla girer.
            Sync(() => _viewer.App.ChangePasswordAsync("yeni-sifre-1", "mehmet123"));
            // The restore is awaited, so the next test finds the saved password valid again.
            _viewer.Next("password");
        }
    }

    [Fact]
    public void TicketSignedWithAnotherKeyIsRefusedWithoutAsking()
    {
        // This Side trusts an unrelated public key, so it rejects relay-signed tickets before
        // raising incoming.
        using var other = new Side(_relay, Convert.ToBase64String(TicketKeys.Generate().PublicKey));
        _relay.SignInViewer();
        Sync(() => _viewer.App.ConnectAsync(other.App.MyId!));
        Assert.Equal("refused", _viewer.Next("error")[0]);
        Assert.False(other.Has("incoming"));
    }

    [Fact]
    public void RelayRestartReconnectsRegistersAgainAndSignsInWithSavedCredentials()
    {
        _relay.SignInViewer();
        var ids = new[] { _host.App.MyId, _viewer.App.MyId };
        // The relay restarts on the same port and data folder.
        _relay.Stop();
        _relay.Start();
        var sides = new[] { _host, _viewer };
        for (int i = 0; i < sides.Length; i++)
        {
            // Each side must report the lost connection, reconnect within 60 s and get its old ID
            // back on registering again.
            sides[i].Next("lost");
            sides[i].Next("reconnected", 60);
            Assert.Equal(ids[i], sides[i].Next("id")[0]);
        }
        // The viewer signs in again by itself with the credentials the fixture saved.
        Assert.Equal(new object[] { true, "Mehmet Demir" }, _viewer.Next("login"));
    }
}
