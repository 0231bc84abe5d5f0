namespace EvleLia.Capture;

/// <summary>
/// DXGI_OUTDUPL_FRAME_INFO'dan cikarilan, frame'in degisip degismedigine ve nasil
/// degistigine iliskin ozet:
///   - DirtyRectCount / MoveRectCount: degisen ve tasinan dikdortgen sayilari.
///   - DirtyAreaRatio: degisen piksel alaninin toplam ekrana orani.
///   - ProtectedContentMaskedOut: DRM/korumali icerik maskelendi mi.
///   - HasNewFrame / AccumulatedFrames: gercek bir ekran degisikligi var mi.
///   - Pointer*: frame-info'daki imlec bilgisi.
/// Saf value type; donanim yokken sentetik veriyle test edilebilir.
/// </summary>
public readonly record struct FrameMetadata
{
    /// <summary>Gercek ekran degisikligine yol acan (birikmis) frame sayisi.</summary>
    public int AccumulatedFrames { get; init; }

    /// <summary>Degisen dikdortgen sayisi (GetFrameDirtyRects).</summary>
    public int DirtyRectCount { get; init; }

    /// <summary>Hareket dikdortgeni sayisi (GetFrameMoveRects).</summary>
    public int MoveRectCount { get; init; }

    /// <summary>Degisen alan / ekran alani, 0.0-1.0.</summary>
    public double DirtyAreaRatio { get; init; }

    /// <summary>
    /// Korumali icerik maskelendiyse true (FrameInfo.ProtectedContentMaskedOut).
    /// </summary>
    public bool ProtectedContentMaskedOut { get; init; }

    /// <summary>Bu frame'de imlec bilgisi guncellendi mi (LastMouseUpdateTime != 0).</summary>
    public bool PointerUpdated { get; init; }

    /// <summary>Imlec gorunur mu.</summary>
    public bool PointerVisible { get; init; }

    /// <summary>Imlecin X konumu.</summary>
    public int PointerX { get; init; }

    /// <summary>Imlecin Y konumu.</summary>
    public int PointerY { get; init; }

    /// <summary>
    /// Zero accumulated frames means only pointer data changed, not the desktop image.
    /// </summary>
    public bool HasNewFrame => AccumulatedFrames > 0;

    /// <summary>
    /// Ratio is shown as a percentage, e.g. 0.0125 becomes "1.25%".
    /// </summary>
    public override string ToString() =>
        $"kareler={AccumulatedFrames} dirty={DirtyRectCount} move={MoveRectCount} " +
        $"degisen={DirtyAreaRatio * 100.0:F2}%" +
        (ProtectedContentMaskedOut ? " [DRM-maskeli]" : "");
}
