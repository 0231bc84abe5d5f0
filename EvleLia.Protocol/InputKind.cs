/*
 * Byte-sized input event codes numbered from 1, leaving 0 unassigned.
 */
using System.Buffers.Binary;

namespace EvleLia.Protocol;

public enum InputKind : byte
{
    MouseMove = 1,
    MouseDown = 2,
    MouseUp = 3,
    MouseWheel = 4,
    KeyDown = 5,
    KeyUp = 6,
}
