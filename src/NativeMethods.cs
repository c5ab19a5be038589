/*
 * Declares the user32, kernel32 and dwmapi calls used for hotkeys, foreground tracking and window
 * bounds, and wraps the awkward ones. Class names are read through a fixed buffer and process ids
 * through the out parameter. Visible window bounds come with a fallback, and the foreground switch
 * borrows the foreground thread's input state.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace TinySnap;

static class NativeMethods
{
    /// <summary>
    /// The parameter order matches the Win32 callback that SetWinEventHook invokes for each event.
    /// </summary>
    public delegate void WinEventProc(IntPtr hook, uint eventType, IntPtr hWnd, int idObject, int idChild, uint thread, uint time);

    const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr module, WinEventProc callback, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(IntPtr hook);

    [DllImport("user32.dll")]
    static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr hWnd, StringBuilder name, int maxCount);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    static extern bool AttachThreadInput(uint attach, uint attachTo, bool doAttach);

    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr hWnd, int attribute, out RECT value, int size);

    public static string GetClassName(IntPtr hWnd)
    {
        // Class names longer than the buffer come back truncated.
        var name = new StringBuilder(256);
        GetClassName(hWnd, name, name.Capacity);
        return name.ToString();
    }

    public static uint GetProcessId(IntPtr hWnd)
    {
        // The API's return value is the thread id, which is discarded; only the process id from
        // the out parameter is kept.
        GetWindowThreadProcessId(hWnd, out var processId);
        return processId;
    }

    // Visible bounds without the invisible resize borders (DWM), or Empty if unusable.
    public static Rectangle GetWindowBounds(IntPtr hWnd)
    {
        if (!IsWindow(hWnd) || IsIconic(hWnd)) return Rectangle.Empty;
        // DWM returns 0 on success; on any other result the plain window rectangle, which includes
        // the invisible borders, is used, and Empty is returned only when both fail.
        if (DwmGetWindowAttribute(hWnd, DWMWA_EXTENDED_FRAME_BOUNDS, out var rect, Marshal.SizeOf<RECT>()) != 0 && !GetWindowRect(hWnd, out rect))
            return Rectangle.Empty;
        return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    // Windows blocks a background process from stealing the foreground, which would leave
    // the overlay's keyboard shortcuts dead on some systems. Attaching to the current
    // foreground window's input thread lifts that restriction reliably.
    public static void ForceForeground(IntPtr hWnd)
    {
        var foreground = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var current = GetCurrentThreadId();
        // With no foreground window the thread id is 0, and attaching a thread to itself is
        // skipped; in both cases the switch is tried unattached.
        var attached = foreground != 0 && foreground != current;
        if (attached) AttachThreadInput(current, foreground, true);
        SetForegroundWindow(hWnd);
        // Detaching right after keeps the two threads from sharing input state longer than the
        // switch needs.
        if (attached) AttachThreadInput(current, foreground, false);
    }

    /// <summary>
    /// Four ints in Win32 RECT order, so it marshals directly as the native structure.
    /// </summary>
    struct RECT { public int Left, Top, Right, Bottom; }
}
