using System.Buffers.Binary;
using EvleLia.Protocol;

namespace EvleLia.Input;

/// <summary>
/// Viewer'ın girdi olaylarını Input kanalının paketlerine çevirir. İlk bayt <see cref="InputKind"/>,
/// gerisi big-endian: MouseMove x,y (ushort, uzak ekran üzerinde 0..65535); MouseDown/Up buton
/// (bayt); MouseWheel delta (int, 120 = bir çentik); KeyDown/Up tarama kodu (ushort) ve
/// extended bayrağı (bayt). <see cref="InputInjector"/> aynı düzeni okur.
/// </summary>
public static class InputEvents
{
    public static byte[] MouseMove(int xNorm, int yNorm)
    {
        var b = new byte[5];
        b[0] = (byte)InputKind.MouseMove;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(1), (ushort)Math.Clamp(xNorm, 0, 65535));
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(3), (ushort)Math.Clamp(yNorm, 0, 65535));
        return b;
    }

    public static byte[] MouseButton(bool down, MouseButton button) =>
        [(byte)(down ? InputKind.MouseDown : InputKind.MouseUp), (byte)button];

    public static byte[] MouseWheel(int delta)
    {
        var b = new byte[5];
        b[0] = (byte)InputKind.MouseWheel;
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(1), delta);
        return b;
    }

    public static byte[] Key(bool down, ushort scanCode, bool extended)
    {
        var b = new byte[4];
        b[0] = (byte)(down ? InputKind.KeyDown : InputKind.KeyUp);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(1), scanCode);
        b[3] = (byte)(extended ? 1 : 0);
        return b;
    }
}
