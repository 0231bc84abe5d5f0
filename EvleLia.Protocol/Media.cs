using System.Buffers.Binary;

namespace EvleLia.Protocol;

public enum MediaChannel : byte
{
    Handshake = 0x00,
    Video = 0x01,
    Input = 0x02,
    Clipboard = 0x03,
    Control = 0x04,
    File = 0x05,
}

/// <summary>
/// Şerit çerçeveleme + video paket formatı (ADR-0002). Çerçeve = [1 bayt tür][yük].
/// Video yükü = [4 bayt frameId BE][1 bayt bayraklar][4 bayt genişlik BE][4 bayt yükseklik BE][kodlanmış kare].
/// </summary>
public static class MediaFrame
{
    /// <summary>
    /// The first byte is the MediaChannel, followed by the raw payload.
    /// </summary>
    public static byte[] Wrap(MediaChannel channel, ReadOnlySpan<byte> data)
    {
        var f = new byte[1 + data.Length];
        f[0] = (byte)channel;
        data.CopyTo(f.AsSpan(1));
        return f;
    }

    public static (MediaChannel Channel, ReadOnlyMemory<byte> Data) Unwrap(ReadOnlyMemory<byte> frame)
        => ((MediaChannel)frame.Span[0], frame[1..]);
}

/// <summary>v1: bayrak 0x01 = keyframe. Koordinatlar orijinal yakalama boyutunda (tamsayı).</summary>
public static class VideoPacket
{
    public const byte FlagKeyframe = 0x01;

    public static byte[] Encode(uint frameId, bool keyframe, int width, int height, ReadOnlySpan<byte> payload)
    {
        // The fixed header is 13 bytes, so payload offset 13 must match Decode.
        var p = new byte[4 + 1 + 4 + 4 + payload.Length]; // id + flags + W + H + payload
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(0), frameId);
        p[4] = keyframe ? FlagKeyframe : (byte)0;
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(5), width);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(9), height);
        payload.CopyTo(p.AsSpan(13));
        return p;
    }

    /// <summary>Width/Height: ekranın ORİJİNAL boyutu — viewer PointerEvent koordinatlarını buna göre eşler.</summary>
    public static (uint FrameId, bool Keyframe, int Width, int Height, ReadOnlyMemory<byte> Payload) Decode(ReadOnlyMemory<byte> p)
    {
        var s = p.Span;
        var id = BinaryPrimitives.ReadUInt32BigEndian(s);
        // Only bit 0 is read, so other flag bits are ignored for keyframe detection.
        var keyframe = (s[4] & FlagKeyframe) != 0;
        var w = BinaryPrimitives.ReadInt32BigEndian(s[5..]);
        var h = BinaryPrimitives.ReadInt32BigEndian(s[9..]);
        // The packet must be at least 13 bytes long. The returned payload slice shares the packet's
        // memory.
        return (id, keyframe, w, h, p[13..]);
    }
}
