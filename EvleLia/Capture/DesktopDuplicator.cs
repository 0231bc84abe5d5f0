/*
 * Captures one output of the GpuDevice's adapter through DXGI desktop duplication and hands each
 * frame to the caller as a D3D11 texture plus a FrameMetadata summary. The constructor runs
 * Initialize, which measures the output and opens the duplication. After that, TryAcquire pulls
 * frames, and the caller must call Release after reading each one. The _frameAcquired flag links
 * those two calls, so ReleaseFrame runs at most once per acquired frame. On ACCESS_LOST or a
 * missing duplication, Reinitialize rebuilds everything, and AccessLost stays true until a frame
 * is acquired again.
 */
using SharpGen.Runtime;
using Vortice;
using Vortice.DXGI;
using Vortice.Direct3D11;
using EvleLia.Diagnostics;

namespace EvleLia.Capture;

/// <summary>
/// Secilen ekrani IDXGIOutputDuplication uzerinden yakalar. Baslica gorevleri:
///   1) Alinan her frame icin DXGI_OUTDUPL_FRAME_INFO'dan metadata cikarmak —
///      dirty/move rect sayisi, degisen alan orani ve imlec bilgisi.
///   2) ACCESS_LOST durumunda duplication'i kendi kendine yeniden kurmak.
///   3) Alinan frame'i Release ile BIR KEZ ReleaseFrame'e birakmak.
/// </summary>
public sealed class DesktopDuplicator : IDisposable
{
    private readonly GpuDevice _gpu;
    private readonly int _outputIndex;

    private IDXGIOutputDuplication? _duplication;
    /// <summary>
    /// True only between a successful TryAcquire and the matching Release, so a repeated Release,
    /// or one after a failed acquire, never calls ReleaseFrame.
    /// </summary>
    private bool _frameAcquired;

    /// <summary>
    /// Byte sizes that turn buffer sizes and returned byte counts into element counts: a move rect
    /// is a source point plus a destination rectangle (8 + 16 bytes), and a dirty rect is four
    /// ints.
    /// </summary>
    private const uint OutduplMoveRectSize = 24u;
    private const uint RawRectSize = 16u;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool AccessLost { get; private set; }
    public string OutputName { get; private set; } = "";

    public DesktopDuplicator(GpuDevice gpu, int outputIndex = 0)
    {
        _gpu = gpu;
        _outputIndex = outputIndex;
        Initialize();
    }

    /// <summary>
    /// Width and Height come from the output's desktop rectangle; for example, Left 1920 and Right
    /// 4480 give Width 2560. Throws when the index has no output on this adapter. Both output
    /// interfaces are disposed once the duplication exists.
    /// </summary>
    private void Initialize()
    {
        using IDXGIOutput? output = _gpu.Adapter.EnumOutputs((uint)_outputIndex, out var o).Failure ? null : o;
        if (output is null)
        {
            throw new InvalidOperationException($"Output indeksi {_outputIndex} bu adaptorde bulunamadi.");
        }

        var desc = output.Description;
        var rect = desc.DesktopCoordinates;
        Width = rect.Right - rect.Left;
        Height = rect.Bottom - rect.Top;
        OutputName = desc.DeviceName;

        using (IDXGIOutput1 output1 = output.QueryInterface<IDXGIOutput1>())
        {
            _duplication = output1.DuplicateOutput(_gpu.Device);
        }

        Log.Info($"Duplication acildi: {OutputName} {Width}x{Height}");
    }

    public bool TryAcquire(int timeoutMs, out ID3D11Texture2D? texture, out FrameMetadata metadata)
    {
        texture = null;
        metadata = default;

        // A null duplication means an earlier rebuild failed, so every call retries it (including
        // its 100 ms pause) and reports no frame.
        if (_duplication is null)
        {
            AccessLost = true;
            Reinitialize();
            return false;
        }

        Result hr = _duplication.AcquireNextFrame((uint)timeoutMs, out var info, out var resource);
        // No desktop update arrived within timeoutMs; nothing is held, so a following Release does
        // nothing.
        if (hr == ResultCode.WaitTimeout)
        {
            return false;
        }

        if (hr == ResultCode.AccessLost)
        {
            // The warning is logged only on the first loss, so a run of failed rebuilds does not
            // flood the log.
            if (!AccessLost)
            {
                Log.Warn("Duplication ACCESS_LOST — yeniden kuruluyor.");
            }

            AccessLost = true;
            resource?.Dispose();
            Reinitialize();
            return false;
        }

        // Other failures do not rebuild or change AccessLost; the next call simply tries again.
        if (hr.Failure || resource is null)
        {
            Log.Warn($"AcquireNextFrame basarisiz: {hr}");
            resource?.Dispose();
            return false;
        }

        if (AccessLost)
        {
            Log.Info("Duplication geri geldi — yakalama suruyor.");
            AccessLost = false;
        }

        // Set before the query below, so a later Release, Reinitialize or Dispose still returns
        // the frame if that query throws.
        _frameAcquired = true;
        // The texture is a separate reference that the caller must dispose; the acquired resource
        // is dropped here because only the texture is handed out.
        texture = resource.QueryInterface<ID3D11Texture2D>();
        resource.Dispose();

        metadata = ExtractMetadata(info);
        return true;
    }

    public void Release()
    {
        if (_frameAcquired && _duplication is not null)
        {
            _duplication.ReleaseFrame();
            _frameAcquired = false;
        }
    }

    private FrameMetadata ExtractMetadata(OutduplFrameInfo frameInfo)
    {
        int dirtyRects = 0;
        int moveRects = 0;
        long dirtyPixels = 0;

        uint metaSize = frameInfo.TotalMetadataBufferSize;

        // Rects are only read when frames accumulated and metadata exists; otherwise all counts
        // stay zero. Each buffer is sized for the whole metadata size, so it can hold every rect
        // of its kind.
        if (frameInfo.AccumulatedFrames > 0 && metaSize > 0 && _duplication is not null)
        {
            try
            {
                // Hareket dikdortgenleri
                var moveRectsBuf = new OutduplMoveRect[metaSize / OutduplMoveRectSize];
                // On success, moveBytes is the number of bytes written, and dividing it by 24
                // gives the rect count.
                Result hrM = _duplication.GetFrameMoveRects(metaSize, moveRectsBuf, out uint moveBytes);
                if (hrM.Success)
                    moveRects = (int)(moveBytes / OutduplMoveRectSize);

                // Kirli dikdortgenler
                var dirtyRectsBuf = new RawRect[metaSize / RawRectSize];
                Result hrD = _duplication.GetFrameDirtyRects(metaSize, dirtyRectsBuf, out uint dirtyBytes);
                if (hrD.Success)
                {
                    dirtyRects = (int)(dirtyBytes / RawRectSize);
                    for (int i = 0; i < dirtyRects; i++)
                    {
                        RawRect r = dirtyRectsBuf[i];
                        // Negative extents are clamped to zero. Overlapping rects are summed
                        // twice, which is why the ratio is capped at 1.0; for example, two 100x100
                        // rects on 1920x1080 give 20000 / 2073600 ≈ 0.0096.
                        long w = Math.Max(0, r.Right - r.Left);
                        long h = Math.Max(0, r.Bottom - r.Top);
                        dirtyPixels += w * h;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing query is only logged, and the frame is still returned with whatever
                // counts were gathered before the failure.
                Log.Warn("Metadata cikarilamadi: " + ex.Message);
            }
        }

        // A zero Width or Height yields ratio 0.0 instead of a division by zero.
        long totalPixels = (long)Width * Height;
        double ratio = totalPixels > 0
            ? Math.Min(1.0, dirtyPixels / (double)totalPixels)
            : 0.0;

        // Pointer position and visibility are copied on every frame; consumers should trust them
        // only when PointerUpdated is true.
        bool ptrUpdated = frameInfo.LastMouseUpdateTime != 0;
        var ptrPos = frameInfo.PointerPosition;

        return new FrameMetadata
        {
            AccumulatedFrames = (int)frameInfo.AccumulatedFrames,
            DirtyRectCount = dirtyRects,
            MoveRectCount = moveRects,
            DirtyAreaRatio = ratio,
            ProtectedContentMaskedOut = frameInfo.ProtectedContentMaskedOut,
            PointerUpdated = ptrUpdated,
            PointerVisible = ptrPos.Visible,
            PointerX = ptrPos.Position.X,
            PointerY = ptrPos.Position.Y,
        };
    }

    /// <summary>
    /// Releases any held frame, drops the duplication, waits 100 ms on the calling thread, then
    /// tries Initialize. A failure leaves _duplication null, so the next TryAcquire retries.
    /// </summary>
    private void Reinitialize()
    {
        try { Release(); } catch { }
        _duplication?.Dispose();
        _duplication = null;

        System.Threading.Thread.Sleep(100);

        try
        {
            Initialize();
        }
        catch (Exception ex)
        {
            Log.Warn("Duplication yeniden kurulamadi (sonra tekrar denenecek): " + ex.Message);
        }
    }

    /// <summary>
    /// Errors from releasing a held frame are swallowed so that the duplication is still disposed.
    /// </summary>
    public void Dispose()
    {
        try { Release(); } catch { }
        _duplication?.Dispose();
        _duplication = null;
    }
}
