/*
 * Runs the host side of a session. Start launches CaptureLoop on a thread-pool task, which owns
 * the GPU device, the FrameGrabber and the JPEG encoder, paces grabs to the target FPS, and
 * reports screen blocking and pointer changes on the control channel. It sends JPEG frames with at
 * most one video send in flight. OnMedia handles packets from PeerChannel: it injects input,
 * raises clipboard text and raises elevation requests. _screenW and _screenH are written by the
 * loop and read by OnMedia, so input is dropped until capture has started.
 */
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;
using EvleLia.Capture;
using EvleLia.Client;
using EvleLia.Codec;
using EvleLia.Diagnostics;
using EvleLia.Input;
using EvleLia.Protocol;

namespace EvleLia.Session;

/// <summary>
/// Host tarafı oturum: ekranı yakala → JPEG'le → kanaldan gönder; gelen girdi paketlerini
/// enjekte et. Yakalama ve encode tek bir döngüde, ağ yazımı ayrı görevde.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HostSession : IDisposable
{
    private readonly PeerChannel _peer;
    private readonly int _outputIndex;
    private readonly int _targetFps;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Both stay 0 until CaptureLoop has created the grabber; OnMedia ignores input while the width
    /// is 0.
    /// </summary>
    private int _screenW, _screenH;

    public HostSession(PeerChannel peer, int outputIndex = 0, int targetFps = 30)
    {
        _peer = peer;
        _outputIndex = outputIndex;
        _targetFps = targetFps;

        _peer.MediaReceived += OnMedia;

        // Gelen dosyanın düşeceği klasör, bırakıldığı noktadan (birincil ekran üzerinde)
        // çözümlenir; koordinat yoksa varsayılan klasör.
        _peer.SaveDirResolver = (xn, yn) =>
        {
            // A negative coordinate means the drop point is unknown. Otherwise the 0..65535 values
            // are scaled onto the primary screen, or onto 1920x1080 if there is none; for example,
            // xn 32767 on a 1920-wide screen at Left 0 gives px 959.
            if (xn < 0 || yn < 0) return DropTarget.DefaultFolder;
            var b = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
            int px = b.Left + (int)(xn / 65535.0 * b.Width);
            int py = b.Top + (int)(yn / 65535.0 * b.Height);
            return DropTarget.ResolveFolder(px, py);
        };
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        // The loop receives the token of the source created here; Stop cancels that same source.
        _loop = Task.Run(() => CaptureLoop(_cts.Token));
    }

    /// <summary>Operatör yönetici yetkisi (UAC onayı) istedi.</summary>
    public event Action? ElevationRequested;

    /// <summary>Karşı tarafın panosundan gelen metin (panoyu eşitleme).</summary>
    public event Action<string>? ClipboardText;

    /// <summary>Bu makinenin panosundaki metni karşı tarafa yollar (panoyu eşitleme).</summary>
    public Task SendClipboardAsync(string text)
        => _peer.SendMediaAsync(MediaChannel.Clipboard, System.Text.Encoding.UTF8.GetBytes(text));

    private void OnMedia(MediaChannel channel, ReadOnlyMemory<byte> data)
    {
        if (channel == MediaChannel.Input && _screenW > 0)
        {
            // Injection failures are logged and swallowed here, so they do not propagate to
            // PeerChannel.
            try { InputInjector.Apply(data, _screenW, _screenH); }
            catch (Exception ex) { Log.Warn("Girdi enjekte edilemedi: " + ex.Message); }
        }
        else if (channel == MediaChannel.Clipboard)
        {
            try { ClipboardText?.Invoke(System.Text.Encoding.UTF8.GetString(data.Span)); }
            catch (Exception ex) { Log.Warn("Pano metni çözülemedi: " + ex.Message); }
        }
        else if (channel == MediaChannel.Control && data.Length > 0)
        {
            // 1 = yönetici yetkisi isteği
            if (data.Span[0] == ControlOp.RequestElevation) { Log.Info("Operatör yönetici yetkisi istedi."); ElevationRequested?.Invoke(); }
        }
    }

    /// <summary>Yükseltmenin sonucunu karşı tarafa bildirir.</summary>
    public Task ReportElevationAsync(bool elevated)
        => _peer.SendMediaAsync(MediaChannel.Control, new byte[] { ControlOp.ElevationState, (byte)(elevated ? 1 : 0) });

    private async Task CaptureLoop(CancellationToken ct)
    {
        // Tüm GPU/DXGI nesneleri bu tek görevin içinde oluşturulur ve bırakılır.
        GpuDevice? gpu = null;
        FrameGrabber? grabber = null;
        JpegVideoEncoder? encoder = null;
        try
        {
            // A failure during setup lands in the outer catch; finally disposes whatever was
            // created, in reverse order.
            gpu = GpuDevice.Create();
            grabber = new FrameGrabber(gpu, _outputIndex);
            encoder = new JpegVideoEncoder(quality: 70);
            _screenW = grabber.Width;
            _screenH = grabber.Height;
            Log.Info($"Host yakalama başladı: {_screenW}x{_screenH} @ hedef {_targetFps} FPS");

            uint frameId = 0;
            // For example, 30 FPS gives a 33.33 ms interval.
            double frameInterval = 1000.0 / _targetFps;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            double nextDue = 0;
            Task? sendTask = null;
            RawFrame? pending = null;    // gönderilmeyi bekleyen en yeni kare
            int lastCx = -1, lastCy = -1;
            bool lastCvis = true;
            double? lostSince = null;    // ilk ardışık kaçırma anı
            bool blockedReported = false;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Hedef FPS'e göre zamanlanmış yakalama.
                    double now = sw.Elapsed.TotalMilliseconds;
                    // Before the due time the loop sleeps in 2 ms steps instead of grabbing.
                    if (now < nextDue) { await Task.Delay(2, ct); continue; }

                    // TryGrab waits up to 50 ms and may return null; contentUpdated tells whether
                    // the image changed.
                    var frame = grabber.TryGrab(50, out bool contentUpdated);

                    // Erişim kilitlendi mi (UAC güvenli masaüstü / ekran kilidi)? ~0.5 sn
                    // sürerse viewer'a "ekran engellendi" işareti gönder (biterken sıfırla).
                    if (grabber.AccessLost)
                    {
                        // lostSince records the first moment of an unbroken loss; the
                        // CaptureBlocked 1 message is sent only once per blocked period, without
                        // awaiting the send.
                        double ls = lostSince ?? (lostSince = now).Value;
                        if (!blockedReported && now - ls >= 500)
                        {
                            blockedReported = true;
                            Log.Warn("Ekran yakalanamıyor (UAC/kilit ekranı olabilir) — karşı tarafa bildirildi.");
                            _ = _peer.SendMediaAsync(MediaChannel.Control, new byte[] { ControlOp.CaptureBlocked, 1 });
                        }
                    }
                    else
                    {
                        // Any successful access ends the period, and a 0 message is sent only if a
                        // 1 had been sent.
                        lostSince = null;
                        if (blockedReported)
                        {
                            blockedReported = false;
                            Log.Info("Ekran yakalama normale döndü — karşı tarafa bildirildi.");
                            _ = _peer.SendMediaAsync(MediaChannel.Control, new byte[] { ControlOp.CaptureBlocked, 0 });
                        }
                    }
                    // İmleç konumu karelerden bağımsız, yalnız değiştiğinde gönderilir.
                    if (grabber.PointerUpdated && _screenW > 0 && _screenH > 0)
                    {
                        // The pointer is scaled to 0..65535 with integer math; for example, x 960
                        // on a 1920-wide screen gives 960*65535/1920 = 32767. Clamp keeps
                        // positions outside the screen in range.
                        int px = Math.Clamp(grabber.PointerX * 65535 / _screenW, 0, 65535);
                        int py = Math.Clamp(grabber.PointerY * 65535 / _screenH, 0, 65535);
                        bool vis = grabber.PointerVisible;
                        if (px != lastCx || py != lastCy || vis != lastCvis)
                        {
                            lastCx = px; lastCy = py; lastCvis = vis;
                            // Layout: op, visibility, x high byte, x low byte, y high byte, y low
                            // byte; ViewerSession reads it back in that order.
                            _ = _peer.SendMediaAsync(MediaChannel.Control, new byte[]
                            { ControlOp.Cursor, (byte)(vis ? 1 : 0), (byte)(px >> 8), (byte)(px & 0xFF), (byte)(py >> 8), (byte)(py & 0xFF) });
                        }
                    }

                    // pending always holds the newest changed frame; a newer one replaces it while
                    // a send is still busy.
                    if (frame != null && contentUpdated) pending = frame;
                    // nextDue is not advanced here, so the next pass grabs again without pacing
                    // delay.
                    if (pending == null) continue;   // değişmedi → gönderme (dirty-rect)

                    // The next grab is paced from this moment, even if pending cannot be sent yet.
                    nextDue = now + frameInterval;
                    // Backpressure: bir önceki kare hâlâ yazılıyorsa bekleme YOK — kare saklanır,
                    // yazım bitince en yenisi gönderilir; ekran sonra dursa da son hali gider.
                    if (sendTask == null || sendTask.IsCompleted)
                    {
                        frame = pending;
                        pending = null;
                        // Only the frame actually sent is encoded, so frames replaced while
                        // waiting cost no encoding.
                        var jpeg = encoder.Encode(frame);
                        // Every packet is flagged as a keyframe; frameId counts sent frames only.
                        var packet = VideoPacket.Encode(frameId++, keyframe: true, frame.Width, frame.Height, jpeg);
                        sendTask = _peer.SendMediaAsync(MediaChannel.Video, packet);
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // Any other error skips this pass and pauses 30 ms; cancellation during that
                    // delay ends the loop via the outer catch.
                    Log.Warn("Kare atlandı: " + ex.Message);
                    await Task.Delay(30, ct);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Error("Host yakalama döngüsü kurulum hatası", ex);
        }
        finally
        {
            encoder?.Dispose();
            grabber?.Dispose();
            gpu?.Dispose();
        }
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Waits at most 2 seconds for the loop; exceptions from the wait are swallowed.
        try { _loop?.Wait(2000); } catch { }
    }

    public void Dispose()
    {
        // Unsubscribing first stops new packets reaching OnMedia while the loop shuts down.
        _peer.MediaReceived -= OnMedia;
        Stop();
        _cts?.Dispose();
    }
}
