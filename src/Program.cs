/*
 * Runs the tray application on an STA thread; the named mutex, held until Main returns, makes a
 * second launch in the same session exit at once.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace TinySnap;

static class Program
{
    [STAThread]
    static void Main()
    {
        using var mutex = new Mutex(true, @"Local\TinySnap", out var first);
        if (!first) return; // already running

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayApp());
    }
}
