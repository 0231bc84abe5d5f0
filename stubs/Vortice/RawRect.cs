// Stand-in for the Vortice package's RawRect, for the display stand-in in this folder. Not the real
// bindings.
namespace Vortice;

/// <summary>Kenarlariyla bir dikdortgen (RECT); dort 32 bit tamsayi, 16 bayt.</summary>
public struct RawRect(int left, int top, int right, int bottom)
{
    public int Left = left;
    public int Top = top;
    public int Right = right;
    public int Bottom = bottom;
}
