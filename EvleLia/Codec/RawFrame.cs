namespace EvleLia.Codec;

/// <summary>Yakalanan ham kare: BGRA baytları, satırlar Stride aralıklı (Stride ≥ Width*4).</summary>
public sealed class RawFrame
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Stride { get; set; }
    public byte[] Bgra { get; set; } = [];
}
