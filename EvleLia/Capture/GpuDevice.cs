/*
 * Creates a D3D11 device and its immediate context on one DXGI adapter chosen by index. The
 * adapter, device and context are owned together until Dispose releases them. Create uses a
 * factory that lives only for the call, requests feature level 11.1 or 11.0 with BGRA support, and
 * throws rather than falling back to another device. ListAdapters is a separate diagnostic that
 * logs every adapter and its outputs and keeps none of them.
 */
using SharpGen.Runtime;
using Vortice.DXGI;
using Vortice.Direct3D11;
using EvleLia.Diagnostics;
using Vortice.Direct3D;

namespace EvleLia.Capture;

/// <summary>
/// Tek bir GPU'da (IDXGIAdapter1) bir D3D11 cihazi ve immediate context'ini tasir;
/// Dispose edildiginde context, cihaz ve adaptor birlikte serbest birakilir.
/// Kodlama/codec mantigi tasimaz, yalnizca cihaz + context sahipligi.
/// </summary>
public sealed class GpuDevice : IDisposable
{
    /// <summary>
    /// Kept for the instance's lifetime because DesktopDuplicator enumerates outputs from it.
    /// </summary>
    public IDXGIAdapter1 Adapter { get; }
    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    /// <summary>Adaptorun açıklaması  (ornek: "NVIDIA GeForce RTX 5060 Ti").</summary>
    public string Description { get; }
    /// <summary>Ayrilmis video bellegi (bayt).</summary>
    public long DedicatedVideoMemory { get; }

    /// <summary>
    /// Private so that instances come only from Create, which ensures none of the references is
    /// null.
    /// </summary>
    private GpuDevice(IDXGIAdapter1 adapter, ID3D11Device device, ID3D11DeviceContext context,
                      string description, long vram)
    {
        Adapter = adapter;
        Device = device;
        Context = context;
        Description = description;
        DedicatedVideoMemory = vram;
    }

    /// <summary>
    /// Belirtilen indeksli adaptor uzerinde D3D11 cihazi olusturur.
    /// Adaptor ya da cihaz yoksa acikca hata verir — sessizce yazilima dusmez.
    /// </summary>
    public static GpuDevice Create(int adapterIndex = 0)
    {
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

        // Enumeration fails past the last adapter, so an out-of-range index ends in the exception
        // below.
        Result adapterResult = factory.EnumAdapters1((uint)adapterIndex, out IDXGIAdapter1? adapter);

        if (adapterResult.Failure || adapter is null)
        {
            throw new InvalidOperationException($"Adaptor indeksi {adapterIndex} bulunamadi.");
        }

        AdapterDescription1 adapterDesc = adapter.Description1;

        // The first level in this list that the driver supports is used, so 11.1 is preferred over
        // 11.0.
        var featureLevels = new[]
        {
            FeatureLevel.Level_11_1,
            FeatureLevel.Level_11_0,
        };

        const DeviceCreationFlags flags =
            DeviceCreationFlags.BgraSupport;

        // DriverType.Unknown is required when an explicit adapter is passed to D3D11CreateDevice.
        Result devResult = D3D11.D3D11CreateDevice(
            adapter,
            DriverType.Unknown,
            flags,
            featureLevels,
            out ID3D11Device? device,
            out ID3D11DeviceContext? context);

        if (devResult.Failure || device is null || context is null)
        {
            // Disposed here because no GpuDevice will own the adapter after the throw.
            adapter.Dispose();
            throw new InvalidOperationException(
                $"D3D11 cihazi olusturulamadi (adaptor {adapterIndex}): {devResult}");
        }

        // A blank description becomes a placeholder. VRAM is logged in MB by dividing bytes by
        // 1024*1024; for example, 8589934592 becomes 8192.
        string desc = string.IsNullOrWhiteSpace(adapterDesc.Description)
            ? "(bilinmeyen GPU)" : adapterDesc.Description;
        Log.Info($"GPU secildi [{adapterIndex}]: {desc} | " +
                 $"VRAM: {adapterDesc.DedicatedVideoMemory / (1024 * 1024)} MB");

        return new GpuDevice(adapter, device, context, desc,
                             (long)adapterDesc.DedicatedVideoMemory);
    }

    /// <summary>
    /// Sistemdeki tum DXGI adaptorlerini listeler (debug/dogrulama icin — her adaptorun
    /// cikis aygitlarini da yazar). Donanim/yazilim tipi de notlanir.
    /// </summary>
    public static void ListAdapters()
    {
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

        Log.Info("Sistemdeki DXGI adaptorleri:");
        uint i = 0;
        // Runs until EnumAdapters1 fails, so i ends equal to the adapter count and i == 0 means
        // none were found.
        for (; ; i++)
        {
            var adapterResult = factory.EnumAdapters1(i, out IDXGIAdapter1? adapter);
            if (!adapterResult.Success || adapter is null)
            {
                break;
            }

            AdapterDescription1 d = adapter.Description1;
            // The Software flag marks an adapter that renders without GPU hardware.
            string type = (d.Flags & AdapterFlags.Software) != 0
                ? "YAZILIM" : "donanim";
            Log.Info($"  [{i}] {d.Description} | VRAM {d.DedicatedVideoMemory / 1048576} MB | {type}");

            // Outputs are enumerated the same way, and each output and adapter is disposed right
            // after it is logged.
            for (uint o = 0; ; o++)
            {
                var outputResult = adapter.EnumOutputs(o, out IDXGIOutput? output);
                if (!outputResult.Success || output is null)
                {
                    break;
                }
                OutputDescription od = output.Description;
                var rect = od.DesktopCoordinates;
                Log.Info($"        output[{o}] {od.DeviceName} {rect.Right - rect.Left}x{rect.Bottom - rect.Top} " +
                         $"bagli={od.AttachedToDesktop}");
                output.Dispose();
            }
            adapter.Dispose();
        }

        if (i == 0)
        {
            Log.Warn("  Hic adaptor bulunamadi.");
        }
    }

    /// <summary>
    /// Releases in reverse creation order: context, then device, then adapter.
    /// </summary>
    public void Dispose()
    {
        Context.Dispose();
        Device.Dispose();
        Adapter.Dispose();
    }
}
