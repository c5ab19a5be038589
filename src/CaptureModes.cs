/*
 * Lists the capture modes in declaration order and gives each a menu label; any value outside the
 * named arms falls back to the Region label.
 */
using System;

namespace TinySnap;

/// <summary>
/// Declaration order is the tray menu's order.
/// </summary>
enum CaptureMode { Region, Screen, Window, Text }

static class CaptureModes
{
    public static readonly CaptureMode[] All = (CaptureMode[])Enum.GetValues(typeof(CaptureMode));

    public static string DisplayName(this CaptureMode mode) => mode switch
    {
        CaptureMode.Screen => "Whole Screen",
        CaptureMode.Window => "Active Window",
        CaptureMode.Text => "Text",
        _ => "Region",
    };
}
