// Stand-in for the Vortice.DXGI package: the display as this machine's X screen. One adapter, one
// output per screen (Screen.AllScreens), and a desktop duplication that takes the screen with
// Graphics.CopyFromScreen and compares it with the last frame. Not the real bindings and no GPU.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.DXGI;

public static class DXGI
{
    public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1 => (T)new IDXGIFactory1();
}

/// <summary>DXGI_ERROR_* kodlari.</summary>
public static class ResultCode
{
    public static readonly Result AccessLost = new(unchecked((int)0x887A0026));
    public static readonly Result WaitTimeout = new(unchecked((int)0x887A0027));
    internal static readonly Result NotFound = new(unchecked((int)0x887A0002));
    internal static readonly Result MoreData = new(unchecked((int)0x887A0003));
}

public class IDXGIFactory1 : ComObject
{
    /// <summary>Tek adaptor vardir: 0 numara; digerleri NotFound.</summary>
    public Result EnumAdapters1(uint index, out IDXGIAdapter1? adapter)
    {
        adapter = index == 0 ? new IDXGIAdapter1() : null;
        return adapter is null ? ResultCode.NotFound : Result.Ok;
    }
}

public sealed class IDXGIAdapter1 : ComObject
{
    public AdapterDescription1 Description1 => new()
    {
        Description = $"X ekrani {Environment.GetEnvironmentVariable("DISPLAY")} (CopyFromScreen)",
        Flags = AdapterFlags.None,
    };

    /// <summary>Her ekran (Screen.AllScreens) bir cikistir.</summary>
    public Result EnumOutputs(uint index, out IDXGIOutput? output)
    {
        Screen[] screens = Screen.AllScreens;
        output = index < screens.Length ? new IDXGIOutput1(screens[index]) : null;
        return output is null ? ResultCode.NotFound : Result.Ok;
    }
}

public class IDXGIOutput(Screen screen) : ComObject
{
    protected Screen Screen { get; } = screen;

    public OutputDescription Description => new()
    {
        DeviceName = Screen.DeviceName,
        DesktopCoordinates = new RawRect(Screen.Bounds.Left, Screen.Bounds.Top, Screen.Bounds.Right, Screen.Bounds.Bottom),
        AttachedToDesktop = true,
    };
}

public sealed class IDXGIOutput1(Screen screen) : IDXGIOutput(screen)
{
    public IDXGIOutputDuplication DuplicateOutput(ComObject device) => new(Screen.Bounds);
}

/// <summary>Bir masaustu karesinin yuzeyi; QueryInterface ile dokusunu verir.</summary>
public sealed class IDXGIResource(ID3D11Texture2D texture) : ComObject
{
    protected override ComObject Inner => texture;

    protected override void Release() => texture.Dispose();
}

/// <summary>
/// Ekranin kopyasi: her yoklamada ekran 32bpp bir bitmap'e alinir ve son kareyle karsilastirilir.
/// Degisen ekran yeni karedir (degisen satir bantlarinin kutulari dirty rect olur; ilk kare
/// butundur), yalnizca imlecin gitmesi imlec guncellemesidir, ikisi de yoksa zaman asimidir.
/// Kare, bir sonraki AcquireNextFrame'e kadar gecerlidir (ReleaseFrame'den sonra okunmamali).
/// </summary>
public sealed class IDXGIOutputDuplication : ComObject
{
    /// <summary>Zaman asimi icindeki iki yoklama arasindaki bekleme.</summary>
    private const int PollMs = 15;

    private readonly Rectangle _bounds;
    private readonly Bitmap _screen;
    private readonly Graphics _graphics;
    /// <summary>Son verilen karenin baytlari (BGRA, satirlar bitisik); ilk kareden once null.</summary>
    private byte[]? _last;
    /// <summary>Yeni yoklamanin baytlari; kare degistiyse _last ile yer degistirir.</summary>
    private byte[] _scratch;
    private RawRect[] _dirty = [];
    private Point? _pointer;

    internal IDXGIOutputDuplication(Rectangle bounds)
    {
        _bounds = bounds;
        _screen = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        _graphics = Graphics.FromImage(_screen);
        _scratch = new byte[bounds.Width * bounds.Height * 4];
    }

    public Result AcquireNextFrame(uint timeoutInMilliseconds, out OutduplFrameInfo frameInfo, out IDXGIResource? desktopResource)
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            bool changed = Grab();
            Point pointer = Cursor.Position;
            bool moved = pointer != _pointer;
            if (changed || moved)
            {
                _pointer = pointer;
                frameInfo = new OutduplFrameInfo
                {
                    AccumulatedFrames = changed ? 1u : 0u,
                    TotalMetadataBufferSize = changed ? (uint)_dirty.Length * 16 : 0,
                    LastMouseUpdateTime = moved ? Stopwatch.GetTimestamp() : 0,
                    PointerPosition = new OutduplPointerPosition
                    {
                        Visible = _bounds.Contains(pointer),
                        Position = new Point(pointer.X - _bounds.X, pointer.Y - _bounds.Y),
                    },
                };
                var description = new Texture2DDescription
                {
                    Width = (uint)_bounds.Width,
                    Height = (uint)_bounds.Height,
                    Format = Format.B8G8R8A8_UNorm,
                    Usage = ResourceUsage.Default,
                };
                desktopResource = new IDXGIResource(new ID3D11Texture2D(description, _last!));
                return Result.Ok;
            }

            long left = timeoutInMilliseconds - waited.ElapsedMilliseconds;
            if (left <= 0)
            {
                frameInfo = default;
                desktopResource = null;
                return ResultCode.WaitTimeout;
            }
            Thread.Sleep((int)Math.Min(left, PollMs));
        }
    }

    public Result ReleaseFrame() => Result.Ok;

    /// <summary>Son karenin dirty rect'leri; bayt sayisi 16 x adet.</summary>
    public Result GetFrameDirtyRects(uint dirtyRectsBufferSize, RawRect[] dirtyRectsBuffer, out uint dirtyRectsBufferSizeRequired)
    {
        dirtyRectsBufferSizeRequired = (uint)_dirty.Length * 16;
        if (dirtyRectsBufferSizeRequired > dirtyRectsBufferSize || _dirty.Length > dirtyRectsBuffer.Length)
        {
            return ResultCode.MoreData;
        }
        _dirty.CopyTo(dirtyRectsBuffer, 0);
        return Result.Ok;
    }

    /// <summary>Karsilastirma tasinan bolgeleri bulmaz: hep bos.</summary>
    public Result GetFrameMoveRects(uint moveRectsBufferSize, OutduplMoveRect[] moveRectBuffer, out uint moveRectsBufferSizeRequired)
    {
        moveRectsBufferSizeRequired = 0;
        return Result.Ok;
    }

    /// <summary>Ekrani alir; onceki kareden farkliysa (ya da ilk kareyse) onu yeni kare yapar.</summary>
    private bool Grab()
    {
        _graphics.CopyFromScreen(_bounds.X, _bounds.Y, 0, 0, _bounds.Size);
        BitmapData bits = _screen.LockBits(new Rectangle(Point.Empty, _bounds.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(bits.Scan0, _scratch, 0, _scratch.Length);
        _screen.UnlockBits(bits);

        _dirty = _last is null ? [new RawRect(0, 0, _bounds.Width, _bounds.Height)] : DirtyRects(_last, _scratch);
        if (_dirty.Length == 0)
        {
            return false;
        }
        (_last, _scratch) = (_scratch, _last ?? new byte[_scratch.Length]);
        return true;
    }

    /// <summary>Ardisik degisen satirlar bir bant olur; bandin kutusu (en sol ile en sag degisen piksel) bir rect.</summary>
    private unsafe RawRect[] DirtyRects(byte[] before, byte[] after)
    {
        int width = _bounds.Width;
        var rects = new List<RawRect>();
        fixed (byte* beforeBytes = before, afterBytes = after)
        {
            uint* old = (uint*)beforeBytes, now = (uint*)afterBytes;
            for (int y = 0; y < _bounds.Height; y++)
            {
                int row = y * width, left = 0, right = width;
                while (left < width && old[row + left] == now[row + left]) left++;
                if (left == width)
                {
                    continue;
                }
                while (old[row + right - 1] == now[row + right - 1]) right--;

                int last = rects.Count - 1;
                if (last >= 0 && rects[last].Bottom == y)
                {
                    RawRect band = rects[last];
                    rects[last] = new RawRect(Math.Min(band.Left, left), band.Top, Math.Max(band.Right, right), y + 1);
                }
                else
                {
                    rects.Add(new RawRect(left, y, right, y + 1));
                }
            }
        }
        return rects.ToArray();
    }

    protected override void Release()
    {
        _graphics.Dispose();
        _screen.Dispose();
    }
}

public struct AdapterDescription1
{
    public string Description;
    public ulong DedicatedVideoMemory;
    public AdapterFlags Flags;
}

[Flags]
public enum AdapterFlags
{
    None = 0,
    Software = 2,
}

public struct OutputDescription
{
    public string DeviceName;
    public RawRect DesktopCoordinates;
    public bool AttachedToDesktop;
}

public struct OutduplFrameInfo
{
    public long LastMouseUpdateTime;
    public uint AccumulatedFrames;
    public bool ProtectedContentMaskedOut;
    public OutduplPointerPosition PointerPosition;
    public uint TotalMetadataBufferSize;
}

public struct OutduplPointerPosition
{
    public Point Position;
    public bool Visible;
}

/// <summary>Tasinan bir bolge: kaynak noktasi ve hedef rect, 24 bayt.</summary>
public struct OutduplMoveRect
{
    public Point SourcePoint;
    public RawRect DestinationRect;
}

public enum Format
{
    B8G8R8A8_UNorm = 87,
}
