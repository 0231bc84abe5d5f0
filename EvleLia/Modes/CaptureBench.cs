/*
 * Runs a two-part desktop-capture benchmark. Run first polls the duplicator for durationSeconds
 * and counts acquisitions that carry a new image against 15 ms timeouts, while it gathers
 * dirty-area percentages. It then hands the same GpuDevice and DesktopDuplicator to
 * MeasureFrameCost. That method holds one fresh frame, copies it into its own GPU texture and
 * releases the frame. It then times a staging-texture readback against a GPU-to-GPU copy. The exit
 * code is 0 only when both parts succeed, otherwise 2.
 */
using EvleLia.Capture;
using EvleLia.Diagnostics;
using Vortice.Direct3D11;
using static Vortice.Direct3D11.D3D11;

namespace EvleLia.Modes;

/// <summary>
/// Ölçüm aracı — `--bench` ile çalışır. İki şeyi ölçer:
///   1) Bolum A: canlı yakalama yapılabiliyor mu + dirty-rect/boşta-yoklama davranışı
///   2) Bolum B: sabit bir kareyi CPU'ya indirmenin (GPU→CPU readback) ve başka bir
///      dokuya kopyalamanın (GPU→GPU) maliyeti.
/// </summary>
public static class CaptureBench
{
    /// <summary>
    /// Number of timed repetitions for each path in MeasureFrameCost; each timed series is preceded
    /// by 10 untimed warm-up runs.
    /// </summary>
    private const int MicroIterations = 300;

    /// <summary>
    /// Returns 2 when Part A saw neither a frame nor a timeout; otherwise it returns
    /// MeasureFrameCost's code, which is 0 or 2.
    /// </summary>
    public static int Run(int durationSeconds, int outputIndex, int adapterIndex)
    {
        Log.Info("======================================================");
        Log.Info(" EvleLia - Faz 0 Yakalama Olcum Araci (--bench)");
        Log.Info("======================================================");
        Log.Info($"Sure: {durationSeconds}s | adaptor: {adapterIndex} | output: {outputIndex}");
        Log.Info("");

        GpuDevice.ListAdapters();
        Log.Info("");

        // Both objects live until Run returns, so Part B reuses the same device and duplicator as
        // Part A.
        using var gpu = GpuDevice.Create(adapterIndex);
        using var dup = new DesktopDuplicator(gpu, outputIndex);

        // --- BOLUM A: canli yakalama ---
        Log.Info("== BOLUM A: Canli yakalama gozlemi ==");
        Log.Info("Ekranda pencere surukleyin / video oynatin / yazi yazin.");
        Log.Info("");

        // Collects one percentage per new frame; Summary formats these values for the log.
        var dirtyStats = new Stats("degisen-alan", "%");
        int framesWithImage = 0, framesIdle = 0, totalDirty = 0, totalMove = 0;
        bool sawProtected = false;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Each pass either acquires within 15 ms or counts as an idle poll, so the loop never
        // blocks for longer than that timeout plus the processing time.
        while (stopwatch.Elapsed.TotalSeconds < durationSeconds)
        {
            // Every successful TryAcquire is paired below with Release, whether or not it carried
            // a new image.
            if (dup.TryAcquire(timeoutMs: 15, out var tex, out var meta))
            {
                // Only acquisitions flagged HasNewFrame feed the counters; the rest are still
                // disposed and released.
                if (meta.HasNewFrame)
                {
                    framesWithImage++;
                    totalDirty += meta.DirtyRectCount;
                    totalMove += meta.MoveRectCount;
                    // The ratio is scaled to percent; for example, 0.25 of the screen changed is
                    // recorded as 25.
                    dirtyStats.Add(meta.DirtyAreaRatio * 100.0);
                    if (meta.ProtectedContentMaskedOut) sawProtected = true;
                }

                // tex may be null, so it is disposed conditionally, before the frame is handed
                // back.
                tex?.Dispose();
                dup.Release();
            }
            else
            {
                // Zaman asimi: ekran degismedi (dirty-rect ekonomisi).
                framesIdle++;
            }
        }

        stopwatch.Stop();

        Log.Info($"Cozunurluk           : {dup.Width}x{dup.Height} ({dup.OutputName})");
        Log.Info($"Sure                 : {stopwatch.Elapsed.TotalSeconds:F1}s");
        Log.Info($"Icerikli kare        : {framesWithImage}");
        Log.Info($"Bosta yoklama (idle) : {framesIdle}  (ekran degismedigi anlar - dirty-rect ekonomisi)");
        Log.Info($"Dirty rect toplam    : {totalDirty} | Move rect toplam: {totalMove}");
        Log.Info(dirtyStats.Summary());
        if (sawProtected) Log.Warn("DRM: Korumali icerik maskelendi (bazi kareler siyah gelmis olabilir).");

        // With durationSeconds of zero or less the loop never runs, both counters stay 0, and this
        // reports failure.
        bool captureWorks = framesWithImage > 0 || framesIdle > 0; // en azindan duplication yanit veriyor
        Log.Info(captureWorks
            ? "[TAMAM] DXGI Desktop Duplication bu makinede calisiyor."
            : "[HATA]  Hic kare/yoklama alinamadi - duplication acilmadi.");

        Log.Info("");

        // --- BOLUM B: kare tasima maliyeti ---
        Log.Info("== BOLUM B: Kare tasima maliyeti (ekran aktivitesinden bagimsiz) ==");
        // Part B runs regardless of Part A's outcome; its code only matters when captureWorks is
        // true.
        int costRc = MeasureFrameCost(gpu, dup);

        Log.Info("");
        Log.Info("Faz 0 kontrol listesi:");
        Log.Info("  [" + (captureWorks ? "X" : " ") + "] DXGI Desktop Duplication C'ta calisiyor");
        // This box is ticked when at least one 15 ms poll timed out.
        Log.Info("  [" + (framesIdle > 0 ? "X" : " ") + "] Dirty-rect ekonomisi gozlemlendi (bosta yoklama > 0)");
        Log.Info("  [?] Kare tasima maliyeti 16.7 ms altinda (Bolum B sonucuna bakin)");
        Log.Info("  [ ] Donanim encode eklendi (Faz 1)");
        Log.Info("  [ ] Decode + render (Faz 1)");
        Log.Info("=========================================================");

        // Part A failure overrides Part B, so 0 means both parts worked.
        return captureWorks ? costRc : 2;
    }

    /// <summary>
    /// Sabit bir tam kare yakalayip iki yolu karsilastirir:
    ///   - GPU->CPU indirme (staging doku + Map/Unmap)
    ///   - GPU->GPU kopya (CopyResource + Flush)
    /// </summary>
    private static int MeasureFrameCost(GpuDevice gpu, DesktopDuplicator dup)
    {
        // Bolum A bitmis olabilir; yeni bir kare bekle (ekran degismemisse timeout
        // olacaktir — bu durumda bir seyler oynatip tekrar calistirin deriz).
        ID3D11Texture2D? frameTexture = null;
        // Waits up to 2 seconds in total, retrying with 100 ms timeouts, for an acquisition that
        // carries a new image.
        var holdSw = System.Diagnostics.Stopwatch.StartNew();
        while (holdSw.Elapsed.TotalSeconds < 2.0)
        {
            if (dup.TryAcquire(timeoutMs: 100, out var tex, out var meta))
            {
                // The found frame is kept acquired; it is released only after being copied below.
                if (meta.HasNewFrame && tex != null)
                {
                    frameTexture = tex;
                    break;
                }
                tex?.Dispose();
                dup.Release();
            }
        }

        // If no new frame arrived in 2 s, no textures are created and 2 is returned.
        if (frameTexture == null)
        {
            Log.Warn("Olcum icin kare yakalanamadi (ekran hic degismedi mi?). Ekranda bir sey oynatip tekrar deneyin.");
            return 2;
        }

        var device = gpu.Device;
        var context = gpu.Context;
        var desc = frameTexture.Description;
        Log.Info($"Kare formati: {desc.Format} {desc.Width}x{desc.Height}");

        // --- Kaynak: karenin GPU'daki sabit kopyasi ---
        var sourceDesc = desc;
        // The copy gets default usage and no bind, CPU or misc flags, so it is a plain GPU texture
        // that stays valid after the duplicated frame is released.
        sourceDesc.Usage = ResourceUsage.Default;
        sourceDesc.BindFlags = BindFlags.None;
        sourceDesc.CPUAccessFlags = CpuAccessFlags.None;
        sourceDesc.MiscFlags = ResourceOptionFlags.None;

        using var source = device.CreateTexture2D(sourceDesc);
        // This copy must run before the frame is released, because the measurements use only
        // source.
        context.CopyResource(source, frameTexture);

        // --- GPU->GPU kopya hedefi ---
        using var copyTarget = device.CreateTexture2D(sourceDesc); // ayni boyut ve format

        // --- GPU->CPU indirme icin staging doku ---
        var readbackDesc = desc;
        // A staging texture with CPU read access is required so that Map with MapMode.Read can be
        // used in DownloadOnce.
        readbackDesc.Usage = ResourceUsage.Staging;
        readbackDesc.BindFlags = BindFlags.None;
        readbackDesc.CPUAccessFlags = CpuAccessFlags.Read;
        readbackDesc.MiscFlags = ResourceOptionFlags.None;
        using var readback = device.CreateTexture2D(readbackDesc);

        // From here on the duplicator is free again; the timings touch only source, copyTarget and
        // readback.
        frameTexture.Dispose();
        dup.Release();

        // --- Ölçüm ---
        long bytes = (long)desc.Width * desc.Height * 4;
        var downloadStats = new Stats("GPU->CPU indirme", "ms");
        for (int i = 0; i < 10; i++) DownloadOnce(context, readback, source);
        for (int i = 0; i < MicroIterations; i++)
        {
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            DownloadOnce(context, readback, source);
            // Timestamp ticks are converted to milliseconds as delta × 1000 / Frequency.
            downloadStats.Add((System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }

        var copyStats = new Stats("GPU->GPU kopya (gonderim)", "ms");
        // Warm-up pass with the same copy-and-flush pair as the timed loop.
        for (int i = 0; i < 10; i++) { context.CopyResource(copyTarget, source); context.Flush(); }
        for (int i = 0; i < MicroIterations; i++)
        {
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // Flush submits the copy without waiting for the GPU, so this series measures
            // submission cost, as the stat label says.
            context.CopyResource(copyTarget, source);
            context.Flush(); // gerçek async iş GPU'ya gidiyor - timing dogru olsun diye flush
            copyStats.Add((System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }

        Log.Info(downloadStats.Summary());
        Log.Info(copyStats.Summary());

        double p95Download = downloadStats.Percentile(95);
        // Throughput uses the median: bytes divided by seconds, then by 2^30. For example,
        // 8,294,400 bytes at 2 ms gives about 3.9 GB/s.
        double throughputGBps = bytes / (downloadStats.Percentile(50) / 1000.0) / (1024 * 1024 * 1024.0);
        Log.Info($"Kare boyutu (ham BGRA): {bytes / (1024.0 * 1024):F1} MB | " +
                 $"indirme bant genisligi ~{throughputGBps:F1} GB/s");

        Log.Info("");
        Log.Info("== DEGERLENDIRME ==");
        Log.Info("(GPU->CPU indirme, zero-copy ile KACINACAGIMIZ maliyettir; gercek encode yolu bundan HIZLI olur.)");
        // The verdict uses the p95 download time, with bands under 8 ms, under 16 ms and above
        // that; every band still returns 0.
        if (p95Download < 8.0)
            Log.Info($"[COK IYI] GPU->CPU indirme p95 {p95Download:F1} ms - 16.7 ms butcesinin cok altinda. " +
                     "Zero-copy encode yolu bu makinede rahatlikla 60 FPS tutar.");
        else if (p95Download < 16.0)
            Log.Info($"[IYI] GPU->CPU indirme p95 {p95Download:F1} ms - butce icine giriyor. Zero-copy ile daha da rahat.");
        else
            Log.Warn($"[DIKKAT] GPU->CPU indirme p95 {p95Download:F1} ms - ust sinir yuksek. " +
                     "Yine de zero-copy encode indirmeyi atladigi icin gercek yol daha iyi olabilir; Faz 1'de olculecek.");

        return 0;
    }

    /// <summary>
    /// Map on a staging texture with MapFlags.None waits until the preceding copy is done, so each
    /// timing covers the GPU copy plus the transfer.
    /// </summary>
    private static void DownloadOnce(ID3D11DeviceContext context, ID3D11Texture2D staging, ID3D11Texture2D src)
    {
        context.CopyResource(staging, src);
        context.Map(staging, 0, MapMode.Read, MapFlags.None);
        // Yalnizca zamanlama olculuyor; eslenen bellege erisilmez.
        context.Unmap(staging, 0);
    }
}
