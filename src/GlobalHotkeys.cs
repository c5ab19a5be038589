/*
 * Registers system-wide hotkeys against a hidden window and raises Pressed with the hotkey id when
 * WM_HOTKEY arrives. It tracks registered ids, so re-registering, clearing and disposal unregister
 * exactly what was registered. Format renders a key combination as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TinySnap;

// Hidden window that receives WM_HOTKEY for the registered global hotkeys.
sealed class GlobalHotkeys : NativeWindow, IDisposable
{
    const int WM_HOTKEY = 0x0312;
    const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;

    public event Action<int> Pressed;
    readonly HashSet<int> registered = new();

    public GlobalHotkeys() => CreateHandle(new CreateParams { Caption = "" });

    // Returns whether the hotkey was successfully registered.
    public bool Register(int id, Keys keys)
    {
        Unregister(id);
        // A combination with no key code, with or without modifiers, counts as cleared: the old
        // hotkey is gone and nothing new is registered.
        if ((keys & Keys.KeyCode) == Keys.None) return true; // cleared
        // MOD_NOREPEAT stops held keys from sending repeated WM_HOTKEY messages.
        uint modifiers = MOD_NOREPEAT;
        if (keys.HasFlag(Keys.Control)) modifiers |= MOD_CONTROL;
        if (keys.HasFlag(Keys.Shift)) modifiers |= MOD_SHIFT;
        if (keys.HasFlag(Keys.Alt)) modifiers |= MOD_ALT;
        if (!NativeMethods.RegisterHotKey(Handle, id, modifiers, (uint)(keys & Keys.KeyCode))) return false;
        registered.Add(id);
        return true;
    }

    public void Unregister(int id)
    {
        if (registered.Remove(id)) NativeMethods.UnregisterHotKey(Handle, id);
    }

    public void UnregisterAll()
    {
        // ToList copies the ids because Unregister removes from the set being enumerated.
        foreach (var id in registered.ToList()) Unregister(id);
    }

    public static string Format(Keys keys)
    {
        var parts = new List<string>();
        if (keys.HasFlag(Keys.Control)) parts.Add("Ctrl");
        if (keys.HasFlag(Keys.Shift)) parts.Add("Shift");
        if (keys.HasFlag(Keys.Alt)) parts.Add("Alt");
        var key = keys & Keys.KeyCode;
        parts.Add(key switch
        {
            >= Keys.D0 and <= Keys.D9 => ((char)key).ToString(), // KeyConverter renders D0–D9 as "0"–"9"
            Keys.None => "None",
            Keys.Snapshot => "PrtSc",
            _ => key.ToString(),
        });
        // Modifiers always come first in Ctrl, Shift, Alt order, so Control, Shift and D5 give
        // "Ctrl+Shift+5".
        return string.Join("+", parts);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY) Pressed?.Invoke((int)m.WParam);
        else base.WndProc(ref m);
    }

    public void Dispose()
    {
        // Hotkeys are bound to this handle, so they are unregistered before it is destroyed.
        UnregisterAll();
        DestroyHandle();
    }
}
