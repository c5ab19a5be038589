using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

namespace TinySnap;

// Remembers the last well-behaved window the foreground moved to, so that "active window"
// capture is available from the tray menu, which itself takes the foreground.
sealed class ForegroundTracker : IDisposable
{
    const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    const uint WINEVENT_OUTOFCONTEXT = 0;

    static readonly int ThisProcessId = Process.GetCurrentProcess().Id;
    static readonly HashSet<string> ShellClasses = new()
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland",
    };

    /// <summary>
    /// Kept in a field so the delegate lives as long as the native hook. Otherwise the collector
    /// could free it while Windows still calls it.
    /// </summary>
    readonly NativeMethods.WinEventProc callback;
    readonly IntPtr hook;
    IntPtr window;

    public ForegroundTracker()
    {
        callback = (_, _, hWnd, _, _, _, _) => Track(hWnd);
        // Out-of-context events arrive through the message loop of the thread installing the hook,
        // so Track runs on that thread.
        hook = NativeMethods.SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, callback, 0, 0, WINEVENT_OUTOFCONTEXT);
        // Seeds the current window so active-window capture works before any switch.
        Track(NativeMethods.GetForegroundWindow());
    }

    /// <summary>
    /// Empty when nothing is tracked or the window has since closed or been minimized.
    /// </summary>
    public Rectangle ActiveWindowBounds => NativeMethods.GetWindowBounds(window);

    void Track(IntPtr hWnd)
    {
        // Own windows (tray menu, overlay) never replace the remembered window.
        if (hWnd == IntPtr.Zero || NativeMethods.GetProcessId(hWnd) == ThisProcessId) return;
        if (ShellClasses.Contains(NativeMethods.GetClassName(hWnd))) return; // taskbar, notification flyouts
        window = hWnd;
    }

    public void Dispose() => NativeMethods.UnhookWinEvent(hook);
}
