using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace EvleLia.Codec;

/// <summary>
/// Ham BGRA kareyi System.Drawing ile JPEG'e çevirir. Bitmap aynı boyuttaki kareler için
/// yeniden kullanılır; tek iş parçacığından çağrılmalı.
/// </summary>
public sealed class JpegVideoEncoder : IDisposable
{
    private static readonly ImageCodecInfo Jpeg =
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    private readonly EncoderParameters _params = new(1);
    private Bitmap? _bmp;

    public JpegVideoEncoder(int quality)
    {
        _params.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
    }

    public byte[] Encode(RawFrame frame)
    {
        if (_bmp is null || _bmp.Width != frame.Width || _bmp.Height != frame.Height)
        {
            _bmp?.Dispose();
            // Alfa yok sayılır: masaüstü karelerinde alfa baytı anlamsızdır.
            _bmp = new Bitmap(frame.Width, frame.Height, PixelFormat.Format32bppRgb);
        }

        var data = _bmp.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            // Rows are copied one by one because the source pitch and the bitmap's stride may differ.
            for (var y = 0; y < frame.Height; y++)
            {
                Marshal.Copy(frame.Bgra, y * frame.Stride, data.Scan0 + y * data.Stride, frame.Width * 4);
            }
        }
        finally
        {
            _bmp.UnlockBits(data);
        }

        using var ms = new MemoryStream();
        _bmp.Save(ms, Jpeg, _params);
        return ms.ToArray();
    }

    public void Dispose()
    {
        _bmp?.Dispose();
        _bmp = null;
        _params.Dispose();
    }
}
