/*
 * Decodes one input packet and injects it into this desktop. The packet's first byte picks the
 * event kind. The rest fills a single Win32 INPUT structure for mouse or keyboard, which is passed
 * to SendInput. Mouse moves are rescaled from the 0..65535 normalized range to pixel-centred
 * absolute coordinates, using the screen size the caller passes in. Buttons, wheel and keys are
 * only mapped to flags. The private structs mirror the native layouts, so their field order and
 * the explicit union must stay as they are for Marshal.SizeOf and SendInput to agree on the size.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using EvleLia.Protocol;

namespace EvleLia.Input;

/// <summary>
/// Host tarafı: <see cref="InputEvents"/> paketlerini çözer ve user32'nin SendInput'u ile bu
/// masaüstüne enjekte eder. Linux'ta user32 yerine stubs/user32 (libuser32.so) çalışır.
/// </summary>
public static class InputInjector
{
    private const uint InputMouse = 0, InputKeyboard = 1;
    /// <summary>
    /// These are the Win32 MOUSEEVENTF_* bits. With Absolute, dx and dy are read as 0..65535 screen
    /// coordinates instead of relative motion.
    /// </summary>
    private const uint MouseMove = 0x0001, LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008,
        RightUp = 0x0010, MiddleDown = 0x0020, MiddleUp = 0x0040, Wheel = 0x0800, Absolute = 0x8000;
    /// <summary>
    /// These are the KEYEVENTF_* bits. With KeyScanCode set, SendInput uses wScan and ignores wVk,
    /// so wVk is left at 0.
    /// </summary>
    private const uint KeyExtended = 0x0001, KeyUp = 0x0002, KeyScanCode = 0x0008;

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>MOUSEINPUT ile KEYBDINPUT aynı yerde (union); 64 bitte 8. bayttan başlar, INPUT 40 bayt.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        /// <summary>
        /// Both members start at offset 0, so the union is as large as its larger member. This
        /// keeps INPUT at the size that cbSize reports to SendInput.
        /// </summary>
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    /// <summary>Bir Input paketini uygular; bilinmeyen tür ya da kısa paket hata fırlatır.</summary>
    public static void Apply(ReadOnlyMemory<byte> data, int screenW, int screenH)
    {
        var s = data.Span;
        var input = new INPUT();
        switch ((InputKind)s[0])
        {
            case InputKind.MouseMove:
                input.type = InputMouse;
                input.u.mi.dx = ToAbsolute(BinaryPrimitives.ReadUInt16BigEndian(s.Slice(1)), screenW);
                input.u.mi.dy = ToAbsolute(BinaryPrimitives.ReadUInt16BigEndian(s.Slice(3)), screenH);
                input.u.mi.dwFlags = MouseMove | Absolute;
                break;
            case InputKind.MouseDown:
            case InputKind.MouseUp:
                bool down = s[0] == (byte)InputKind.MouseDown;
                input.type = InputMouse;
                input.u.mi.dwFlags = (MouseButton)s[1] switch
                {
                    MouseButton.Left => down ? LeftDown : LeftUp,
                    MouseButton.Right => down ? RightDown : RightUp,
                    MouseButton.Middle => down ? MiddleDown : MiddleUp,
                    _ => throw new InvalidDataException("Bilinmeyen fare butonu: " + s[1]),
                };
                break;
            case InputKind.MouseWheel:
                input.type = InputMouse;
                // The cast is unchecked so a negative delta keeps its bit pattern, and SendInput
                // reads it back as signed. For example, -120 is stored as 0xFFFFFF88.
                input.u.mi.mouseData = unchecked((uint)BinaryPrimitives.ReadInt32BigEndian(s.Slice(1)));
                input.u.mi.dwFlags = Wheel;
                break;
            case InputKind.KeyDown:
            case InputKind.KeyUp:
                input.type = InputKeyboard;
                input.u.ki.wScan = BinaryPrimitives.ReadUInt16BigEndian(s.Slice(1));
                input.u.ki.dwFlags = KeyScanCode | (s[3] != 0 ? KeyExtended : 0)
                    | (s[0] == (byte)InputKind.KeyUp ? KeyUp : 0);
                break;
            default:
                throw new InvalidDataException("Bilinmeyen girdi türü: " + s[0]);
        }
        // The return value is the number of events inserted, so anything but 1 means the event was
        // blocked. GetLastWin32Error is meaningful here because the import sets SetLastError =
        // true.
        if (SendInput(1, [input], Marshal.SizeOf<INPUT>()) != 1)
            throw new InvalidOperationException("SendInput başarısız: " + Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Normalize konumu (0 ilk piksel, 65535 son piksel) hedef piksele yuvarlar, sonra o pikselin
    /// ortasına düşen mutlak değeri verir; SendInput mutlak değeri piksel = değer * boyut / 65536 diye böler.
    /// </summary>
    private static int ToAbsolute(int norm, int size)
    {
        // Size must be at least 1. Worked example for size 1920 and norm 65535: px =
        // (65535*1919+32767)/65535 = 1919. The result is (1919*65536+32768)/1920 = 65518, and
        // SendInput maps that back to 65518*1920/65536 = 1919. For norm 0, px is 0, the result is
        // 17, and 17*1920/65536 gives 0.
        int px = (norm * (size - 1) + 32767) / 65535;
        return (px * 65536 + 32768) / size;
    }
}
