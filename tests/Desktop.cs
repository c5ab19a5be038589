using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One X display and one set of global hotkeys serve every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TinySnap.Tests;

// Plays the user at the program's windows from inside its own message loops: each step is tried
// on the topmost open form until it accepts one.
sealed class User : IDisposable
{
    readonly System.Windows.Forms.Timer timer = new() { Interval = 200 };
    readonly Queue<Func<Form, bool>> steps;

    public User(params Func<Form, bool>[] steps)
    {
        this.steps = new(steps);
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (form != null && this.steps.Count > 0 && this.steps.Peek()(form)) this.steps.Dequeue();
        };
        timer.Start();
    }

    public bool Done => steps.Count == 0;

    /// <summary>
    /// Types the path over the suggested name, ImageSaver.UniquePath's, and presses Save.
    /// </summary>
    public static Func<Form, bool> Save(string path) => form =>
    {
        if (form.Text != "Save As") return false;
        Controls(form).OfType<ComboBox>().Single(box => box.Text.StartsWith("Screenshot ")).Text = path;
        form.AcceptButton.PerformClick();
        return true;
    };

    public static Func<Form, bool> Cancel(string title) => form =>
    {
        if (form.Text != title) return false;
        form.CancelButton.PerformClick();
        return true;
    };

    public static Func<Form, bool> On<T>(Action<T> act) where T : Form => form =>
    {
        if (form is not T t) return false;
        act(t);
        return true;
    };

    public static IEnumerable<Control> Controls(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => Controls(c).Prepend(c));

    public void Dispose() => timer.Dispose();
}

static class Desktop
{
    /// <summary>
    /// Raises a protected event handler such as OnMouseDown, as the window's own message would.
    /// </summary>
    public static void Raise(Control control, string handler, EventArgs e)
        => typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });

    public static void Click(Control control, MouseButtons button, int x, int y)
    {
        Raise(control, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
        Raise(control, "OnMouseDown", new MouseEventArgs(button, 1, x, y, 0));
    }

    public static NotifyIcon Tray(TrayApp app) => (NotifyIcon)typeof(TrayApp).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);

    public static void ClickMenu(TrayApp app, string text)
        => Tray(app).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick();

    /// <summary>
    /// Runs xdotool against the display, as a user's keys and clicks.
    /// </summary>
    public static void Xdotool(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false });
        process.WaitForExit();
    }

    /// <summary>
    /// Pumps the message loop, as Application.Run would, until the condition holds or time is up.
    /// </summary>
    public static bool PumpUntil(Func<bool> condition)
    {
        var deadline = DateTime.Now.AddSeconds(10);
        while (!condition() && DateTime.Now < deadline) { Application.DoEvents(); Thread.Sleep(20); }
        return condition();
    }

    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "TinySnap.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static Size ImageSize(string path) { using var image = Image.FromFile(path); return image.Size; }
}
