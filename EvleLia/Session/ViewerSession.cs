using System.Drawing;
using System.Runtime.Versioning;
using EvleLia.Client;
using EvleLia.Codec;
using EvleLia.Diagnostics;
using EvleLia.Input;
using EvleLia.Protocol;

namespace EvleLia.Session;

/// <summary>
/// Viewer tarafı oturum: video kanalından gelen JPEG kareleri çözerek UI'a verir,
/// girdi olaylarını karşı tarafa gönderir.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ViewerSession : IDisposable
{
    /// <summary>
    /// A single decoder is shared by every frame, so decoding happens one packet at a time on the
    /// receive thread.
    /// </summary>
    private readonly PeerChannel _peer;
    private readonly JpegVideoDecoder _decoder = new();

    /// <summary>Her yeni kare hazır olduğunda (UI thread dışından gelir).</summary>
    public event Action<Bitmap, int, int>? FrameReady;

    /// <summary>Uzak ekranın piksel boyutu — fare koordinatlarını normalize etmek için.</summary>
    public int RemoteWidth { get; private set; }
    public int RemoteHeight { get; private set; }

    public ViewerSession(PeerChannel peer)
    {
        _peer = peer;
        _peer.MediaReceived += OnMedia;
        _peer.FileReceived += p => FileReceived?.Invoke(p);
        _peer.FileProgress += (n, p, s) => FileProgress?.Invoke(n, p, s);
    }

    /// <summary>Dosyayı karşı tarafa yollar (sürükle-bırak); ilerleme FileProgress'ten.</summary>
    /// <param name="xNorm">Bırakıldığı noktanın normalize yatay konumu (0..65535); -1 bilinmiyor
    /// (host varsayılan klasörü kullanır).</param>
    public Task SendFileAsync(string path, int xNorm = -1, int yNorm = -1) => _peer.SendFileAsync(path, xNorm, yNorm);

    /// <summary>Operatör yönetici yetkisi (UAC onayı) istiyor.</summary>
    public Task RequestElevationAsync() => _peer.SendMediaAsync(MediaChannel.Control, new byte[] { ControlOp.RequestElevation });

    /// <summary>Karşı tarafın panosundan gelen metin (panoyu eşitleme).</summary>
    public event Action<string>? ClipboardText;

    /// <summary>Bu makinenin panosundaki metni karşı tarafa yollar (panoyu eşitleme).</summary>
    public Task SendClipboardAsync(string text)
        => _peer.SendMediaAsync(MediaChannel.Clipboard, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>Gelen dosya kaydedildiyse tam yolu.</summary>
    public event Action<string>? FileReceived;

    /// <summary>İlerleme — isim, %, bitti mi.</summary>
    public event Action<string, int, bool>? FileProgress;

    /// <summary>Uzak imleç durumu: görünür mü ve normalize konum.</summary>
    public event Action<bool, int, int>? CursorMoved;     // visible, xNorm(0..65535), yNorm

    /// <summary>Host ekranı yakalayamıyor mu (UAC güvenli masaüstü, kilit ekranı vb.).</summary>
    public event Action<bool>? CaptureBlocked;

    /// <summary>Host'un yönetici yetkisi durumu: bağlanınca ve her yükseltme isteğinin sonunda.</summary>
    public event Action<bool>? ElevationState;

    /// <summary>
    /// Control packets are matched by their first byte and minimum length: 2 is the elevation
    /// flag, 3 the six-byte cursor packet and 4 the blocked flag. Shorter packets are ignored.
    /// </summary>
    private void OnMedia(MediaChannel channel, ReadOnlyMemory<byte> data)
    {
        if (channel == MediaChannel.Control)
        {
            var s = data.Span;
            if (s.Length >= 6 && s[0] == ControlOp.Cursor)
            {
                bool vis = s[1] != 0;
                // The inverse of the host's encoding; for example bytes 0x7F,0xFF give 32767, the
                // middle of the screen.
                int px = (s[2] << 8) | s[3], py = (s[4] << 8) | s[5];
                CursorMoved?.Invoke(vis, px, py);
            }
            else if (s.Length >= 2 && s[0] == ControlOp.CaptureBlocked) CaptureBlocked?.Invoke(s[1] != 0);
            else if (s.Length >= 2 && s[0] == ControlOp.ElevationState) ElevationState?.Invoke(s[1] != 0);
        }
        else if (channel == MediaChannel.Clipboard)
        {
            try { ClipboardText?.Invoke(System.Text.Encoding.UTF8.GetString(data.Span)); }
            catch (Exception ex) { Log.Warn("Pano metni çözülemedi: " + ex.Message); }
        }
        else if (channel == MediaChannel.Video)
        {
            try
            {
                var (_, _, w, h, jpeg) = VideoPacket.Decode(data);
                // The size comes from each video packet, so mouse normalization follows a remote
                // resolution change from the next frame onward.
                RemoteWidth = w;
                RemoteHeight = h;
                // The bitmap goes to the FrameReady handler, which must dispose of it; it is
                // raised off the UI thread. With no handler it is disposed here.
                var bmp = _decoder.Decode(jpeg);   // sahiplik UI'da
                if (FrameReady is { } ready) ready(bmp, w, h); else bmp.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn("Kare çözülemedi: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Sends are not awaited, so a failed send is not seen by the caller.
    /// </summary>
    public void SendMouseMove(int xNorm, int yNorm) =>
        _peer.SendMediaAsync(MediaChannel.Input, InputEvents.MouseMove(xNorm, yNorm));

    public void SendMouseButton(bool down, MouseButton button) =>
        _peer.SendMediaAsync(MediaChannel.Input, InputEvents.MouseButton(down, button));

    public void SendMouseWheel(int delta) =>
        _peer.SendMediaAsync(MediaChannel.Input, InputEvents.MouseWheel(delta));

    public void SendKey(bool down, ushort scanCode, bool extended) =>
        _peer.SendMediaAsync(MediaChannel.Input, InputEvents.Key(down, scanCode, extended));

    /// <summary>
    /// Only MediaReceived is unsubscribed; the file event lambdas stay attached to the channel.
    /// </summary>
    public void Dispose()
    {
        _peer.MediaReceived -= OnMedia;
    }
}
