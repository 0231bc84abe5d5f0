/*
 * Stand-in for Windows' user32.dll on Linux: implements only what InputInjector calls
 * (SendInput), over the X server's XTEST extension on the display named by $DISPLAY.
 * Built as libuser32.so beside EvleLia.exe; Mono loads it for [DllImport("user32.dll")].
 *
 * Keys come as set-1 scan codes, as Windows' SendInput takes them (KEYEVENTF_SCANCODE, with
 * KEYEVENTF_EXTENDEDKEY for the E0 keys), and are mapped to X keycodes: on an evdev keymap (Xvfb,
 * Xorg) the X keycode is the Linux key code + 8, and set-1 codes 0x01..0x58 equal those key codes.
 */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

#define INPUT_MOUSE 0
#define INPUT_KEYBOARD 1
#define MOUSEEVENTF_MOVE 0x0001
#define MOUSEEVENTF_LEFTDOWN 0x0002
#define MOUSEEVENTF_LEFTUP 0x0004
#define MOUSEEVENTF_RIGHTDOWN 0x0008
#define MOUSEEVENTF_RIGHTUP 0x0010
#define MOUSEEVENTF_MIDDLEDOWN 0x0020
#define MOUSEEVENTF_MIDDLEUP 0x0040
#define MOUSEEVENTF_WHEEL 0x0800
#define MOUSEEVENTF_ABSOLUTE 0x8000
#define KEYEVENTF_EXTENDEDKEY 0x0001
#define KEYEVENTF_KEYUP 0x0002
#define KEYEVENTF_UNICODE 0x0004
#define KEYEVENTF_SCANCODE 0x0008

/* Windows' layout: on 64-bit the union starts at offset 8 and INPUT is 40 bytes. */
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

static Display *display;
static int wheelRest; /* wheel delta not yet sent as a whole 120 notch */

static void mouse(const MOUSEINPUT *mi)
{
    static const struct { uint32_t flag; unsigned button; Bool down; } buttons[] = {
        { MOUSEEVENTF_LEFTDOWN, 1, True }, { MOUSEEVENTF_LEFTUP, 1, False },
        { MOUSEEVENTF_RIGHTDOWN, 3, True }, { MOUSEEVENTF_RIGHTUP, 3, False },
        { MOUSEEVENTF_MIDDLEDOWN, 2, True }, { MOUSEEVENTF_MIDDLEUP, 2, False },
    };
    /* InputInjector moves only in absolute coordinates: 0..65535 over the whole X screen. */
    if ((mi->dwFlags & MOUSEEVENTF_MOVE) && (mi->dwFlags & MOUSEEVENTF_ABSOLUTE))
    {
        int screen = DefaultScreen(display);
        XTestFakeMotionEvent(display, screen,
            (int)((int64_t)mi->dx * DisplayWidth(display, screen) / 65536),
            (int)((int64_t)mi->dy * DisplayHeight(display, screen) / 65536), CurrentTime);
    }
    for (unsigned i = 0; i < sizeof buttons / sizeof buttons[0]; i++)
        if (mi->dwFlags & buttons[i].flag)
            XTestFakeButtonEvent(display, buttons[i].button, buttons[i].down, CurrentTime);
    if (mi->dwFlags & MOUSEEVENTF_WHEEL)
    {
        /* X wheel: button 4 scrolls up (positive delta), 5 down; one click per 120. */
        wheelRest += (int32_t)mi->mouseData;
        for (; wheelRest >= 120; wheelRest -= 120)
            XTestFakeButtonEvent(display, 4, True, CurrentTime), XTestFakeButtonEvent(display, 4, False, CurrentTime);
        for (; wheelRest <= -120; wheelRest += 120)
            XTestFakeButtonEvent(display, 5, True, CurrentTime), XTestFakeButtonEvent(display, 5, False, CurrentTime);
    }
}

/* E0 (extended) set-1 codes and their Linux key codes. */
static const struct { uint8_t scan, keyCode; } extended[] = {
    { 0x1C, 96 }, { 0x1D, 97 }, { 0x35, 98 }, { 0x37, 99 }, { 0x38, 100 }, { 0x47, 102 },
    { 0x48, 103 }, { 0x49, 104 }, { 0x4B, 105 }, { 0x4D, 106 }, { 0x4F, 107 }, { 0x50, 108 },
    { 0x51, 109 }, { 0x52, 110 }, { 0x53, 111 }, { 0x5B, 125 }, { 0x5C, 126 }, { 0x5D, 127 },
};

static int key(const KEYBDINPUT *ki)
{
    /* Only scan codes are supported (InputInjector sends nothing else). */
    unsigned scan = ki->wScan & 0xFF, keycode = 0;
    if (!(ki->dwFlags & KEYEVENTF_SCANCODE) || (ki->dwFlags & KEYEVENTF_UNICODE))
        return 0;
    if (ki->dwFlags & KEYEVENTF_EXTENDEDKEY)
    {
        for (unsigned i = 0; i < sizeof extended / sizeof extended[0]; i++)
            if (extended[i].scan == scan)
                keycode = extended[i].keyCode + 8;
    }
    else if (scan >= 0x01 && scan <= 0x58)
        keycode = scan + 8;
    if (!keycode)
        return 0;
    XTestFakeKeyEvent(display, keycode, !(ki->dwFlags & KEYEVENTF_KEYUP), CurrentTime);
    return 1;
}

unsigned SendInput(unsigned cInputs, const INPUT *pInputs, int cbSize)
{
    unsigned done = 0;
    if (cbSize != (int)sizeof(INPUT) || (!display && !(display = XOpenDisplay(NULL))))
        return 0;
    for (; done < cInputs; done++)
    {
        if (pInputs[done].type == INPUT_MOUSE)
            mouse(&pInputs[done].u.mi);
        else if (pInputs[done].type != INPUT_KEYBOARD || !key(&pInputs[done].u.ki))
            break;
        XFlush(display);
    }
    return done;
}
