using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using EvleLia.Codec;

namespace EvleLia.Capture;

/// <summary>
/// Tek frame'i alir: GPU'dan STAGING dokuye kopyalar, map eder, BGRA baytlarini kendi
/// byte[] bufferine cikarir ve dogrudan codec'e verilebilir bir RawFrame dondurur.
///
/// SIRALAMA: AcquireNextFrame (metadata burada cikarilir) -> CopyResource + Map ->
/// byte[] ciktisi -> ReleaseFrame.
/// </summary>
public sealed class FrameGrabber : IDisposable
{
    private readonly GpuDevice _gpu;
    private readonly DesktopDuplicator _dup;
    private ID3D11Texture2D? _staging;
    private int _w, _h;

    public int Width => _dup.Width;
    public int Height => _dup.Height;
    public bool AccessLost => _dup.AccessLost;

    /// <summary>
    /// Son acquire'daki frame-info'dan alinan imlec bilgisi. Ekran goruntusu degismese
    /// bile (TryGrab null donse bile) guncellenir.
    /// </summary>
    public bool PointerUpdated { get; private set; }
    public bool PointerVisible { get; private set; }
    public int PointerX { get; private set; }
    public int PointerY { get; private set; }

    public FrameGrabber(GpuDevice gpu, int outputIndex = 0)
    {
        _gpu = gpu;
        _dup = new DesktopDuplicator(gpu, outputIndex);
    }

    /// <summary>
    /// Bir frame'i dondurur. timeoutMs icinde yeni frame yoksa, hata/ACCESS_LOST
    /// durumunda ya da ekran degismediyse null doner. changed=true yalnizca
    /// AccumulatedFrames > 0 (HasNewFrame) kosulunda. Imlec bilgisi
    /// (PointerUpdated/PointerVisible/PointerX/PointerY) ekran degismese de guncellenir.
    ///
    /// Donen RawFrame, staging kaynagina CopyResource + Map ile gelen STRIDE-aware
    /// BGRA baytlarini tasir; cagiran RawFrame.Stride'a dikkat etmeli.
    /// </summary>
    public RawFrame? TryGrab(int timeoutMs, out bool changed)
    {
        changed = false;
        // Reset on every call so a stale true from an earlier grab is never reported.
        PointerUpdated = false;

        // On timeout, loss or failure TryAcquire has already released or never held a frame, so no
        // Release is needed here.
        if (!_dup.TryAcquire(timeoutMs, out ID3D11Texture2D? frame, out var metadata) || frame is null)
        {
            return null;
        }

        try
        {
            if (metadata.PointerUpdated)
            {
                PointerUpdated = true;
                PointerVisible = metadata.PointerVisible;
                PointerX = metadata.PointerX;
                PointerY = metadata.PointerY;
            }

            // Pointer-only updates return null yet still go through the finally below, so the
            // frame is released.
            if (!metadata.HasNewFrame)
            {
                // Ekran GORUNTUSU degismedi — imlec hareketi ayri kanal (yukarida); frame'in
                // kendisi KODLANMAZ (cagirana null gidiyor).
                return null;
            }

            changed = true;
            EnsureStaging(frame);

            // The duplicated texture cannot be mapped by the CPU; it is copied into the
            // CPU-readable staging texture first.
            _gpu.Context.CopyResource(_staging!, frame);

            MappedSubresource map = _gpu.Context.Map(_staging!, 0, MapMode.Read, MapFlags.None);
            try
            {
                int rowPitch = (int)map.RowPitch;
                // RowPitch may exceed Width*4 because of padding, e.g. Width 1366 with pitch 5504
                // instead of 5464, so the buffer is pitch*height.
                int bytes = rowPitch * _h;
                var data = new byte[bytes];
                Marshal.Copy(map.DataPointer, data, 0, bytes);

                return new RawFrame
                {
                    Width = _w,
                    Height = _h,
                    Stride = rowPitch,
                    Bgra = data,
                };
            }
            finally
            {
                // Unmap happens before ReleaseFrame in the outer finally, keeping the order Map,
                // copy, Unmap, Release.
                _gpu.Context.Unmap(_staging!, 0);
            }
        }
        finally
        {
            // Frame verisi okundu; kaynak simdi serbest birakilir.
            frame.Dispose();
            // Runs on every path after a successful acquire, including exceptions, so the
            // duplication never keeps a frame held.
            _dup.Release();
        }
    }

    private void EnsureStaging(ID3D11Texture2D src)
    {
        var t = src.Description;
        // The staging texture is reused until the source size changes, such as after a resolution
        // change and rebuild.
        if (_staging is not null && _w == (int)t.Width && _h == (int)t.Height)
        {
            return;
        }

        _staging?.Dispose();
        _w = (int)t.Width;
        _h = (int)t.Height;

        // Copies format and size from the source so CopyResource gets matching textures; only
        // usage and access flags change.
        Texture2DDescription desc = t;
        desc.Usage = ResourceUsage.Staging;
        desc.BindFlags = BindFlags.None;
        desc.CPUAccessFlags = CpuAccessFlags.Read;
        desc.MiscFlags = ResourceOptionFlags.None;

        _staging = _gpu.Device.CreateTexture2D(desc);
    }

    public void Dispose()
    {
        _staging?.Dispose();
        _dup.Dispose();
    }
}
