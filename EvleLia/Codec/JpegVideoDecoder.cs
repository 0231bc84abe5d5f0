using System.Runtime.InteropServices;

namespace EvleLia.Codec;

/// <summary>JPEG baytlarını Bitmap'e çözer; dönen Bitmap'in sahibi çağırandır.</summary>
public sealed class JpegVideoDecoder
{
    public Bitmap Decode(ReadOnlyMemory<byte> jpeg)
    {
        var bytes = MemoryMarshal.TryGetArray(jpeg, out var seg)
            ? seg : new ArraySegment<byte>(jpeg.ToArray());
        using var ms = new MemoryStream(bytes.Array!, bytes.Offset, bytes.Count, writable: false);
        using var img = Image.FromStream(ms);
        // GDI+ keeps reading the stream for the image's lifetime, so the pixels are copied into a
        // bitmap that no longer needs it.
        return new Bitmap(img);
    }
}
