// Stand-in for the Vortice.Direct3D11 package: a "device" whose textures are byte buffers in memory
// (BGRA, 4 bytes a pixel, rows packed), for the display stand-in in this folder. Not the real
// bindings and no GPU.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D11;

public static class D3D11
{
    /// <summary>Verilen adaptorde cihaz ve immediate context olusturur; burada hep basarilidir.</summary>
    public static Result D3D11CreateDevice(IDXGIAdapter1 adapter, DriverType driverType, DeviceCreationFlags flags,
        FeatureLevel[] featureLevels, out ID3D11Device? device, out ID3D11DeviceContext? immediateContext)
    {
        device = new ID3D11Device();
        immediateContext = new ID3D11DeviceContext();
        return Result.Ok;
    }
}

public sealed class ID3D11Device : ComObject
{
    /// <summary>Tanimdaki boyutta, sifirla dolu bir doku.</summary>
    public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) =>
        new(description, new byte[description.Width * description.Height * 4]);
}

public sealed class ID3D11DeviceContext : ComObject
{
    /// <summary>Kaynagin baytlarini hedefe kopyalar; boyutlar ayni olmalidir.</summary>
    public void CopyResource(ID3D11Resource destination, ID3D11Resource source)
    {
        byte[] from = ((ID3D11Texture2D)source).Data, to = ((ID3D11Texture2D)destination).Data;
        if (from.Length != to.Length)
        {
            throw new ArgumentException("CopyResource: kaynak ve hedef dokunun boyutu farkli.");
        }
        Buffer.BlockCopy(from, 0, to, 0, from.Length);
    }

    /// <summary>Yalnizca CPU okumali Staging doku eslenir: baytlari sabitlenir, Unmap'e kadar.</summary>
    public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags)
    {
        var texture = (ID3D11Texture2D)resource;
        if (texture.Description.Usage != ResourceUsage.Staging || texture.Pin.IsAllocated)
        {
            throw new InvalidOperationException("Map: doku Staging degil ya da zaten esli.");
        }
        texture.Pin = GCHandle.Alloc(texture.Data, GCHandleType.Pinned);
        return new MappedSubresource
        {
            DataPointer = texture.Pin.AddrOfPinnedObject(),
            RowPitch = texture.Description.Width * 4,
        };
    }

    public void Unmap(ID3D11Resource resource, uint subresource)
    {
        var texture = (ID3D11Texture2D)resource;
        if (texture.Pin.IsAllocated)
        {
            texture.Pin.Free();
        }
    }

    /// <summary>Kopyalar zaten hemen yapildigindan kuyrukta is yoktur.</summary>
    public void Flush() { }
}

public abstract class ID3D11Resource : ComObject { }

/// <summary>Baytlari bellekte duran bir doku; son Dispose'da baytlari birakilir.</summary>
public sealed class ID3D11Texture2D : ID3D11Resource
{
    private byte[]? _data;
    internal GCHandle Pin;

    internal ID3D11Texture2D(Texture2DDescription description, byte[] data)
    {
        Description = description;
        _data = data;
    }

    public Texture2DDescription Description { get; }

    internal byte[] Data => _data ?? throw new ObjectDisposedException(nameof(ID3D11Texture2D));

    protected override void Release()
    {
        if (Pin.IsAllocated)
        {
            Pin.Free();
        }
        _data = null;
    }
}

public struct Texture2DDescription
{
    public uint Width;
    public uint Height;
    public Format Format;
    public ResourceUsage Usage;
    public BindFlags BindFlags;
    public CpuAccessFlags CPUAccessFlags;
    public ResourceOptionFlags MiscFlags;
}

public struct MappedSubresource
{
    public IntPtr DataPointer;
    public uint RowPitch;
}

[Flags]
public enum DeviceCreationFlags
{
    BgraSupport = 0x20,
}

public enum ResourceUsage
{
    Default = 0,
    Staging = 3,
}

[Flags]
public enum BindFlags
{
    None = 0,
}

[Flags]
public enum CpuAccessFlags
{
    None = 0,
    Read = 0x20000,
}

[Flags]
public enum ResourceOptionFlags
{
    None = 0,
}

public enum MapMode
{
    Read = 1,
}

[Flags]
public enum MapFlags
{
    None = 0,
}
