using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TinySnap;

// The notification-area icon, its menu and the global hotkeys, which start every capture. Program
// runs it until Exit.
sealed class TrayApp : ApplicationContext
{
    const int JpegQuality = 90;

    readonly Icon appIcon = Assets.AppIcon(SystemInformation.SmallIconSize);
    readonly NotifyIcon tray = new() { Text = "TinySnap", BalloonTipTitle = "TinySnap" };
    readonly GlobalHotkeys hotkeys = new();
    readonly ForegroundTracker tracker = new();
    string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    bool capturing;

    public TrayApp()
    {
        var menu = new ContextMenuStrip();
        foreach (var mode in CaptureModes.All)
            menu.Items.Add(new ToolStripMenuItem(mode.DisplayName(), null, (_, _) => Capture(mode)) { ShortcutKeyDisplayString = GlobalHotkeys.Format(HotkeyOf(mode)) });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("About TinySnap…", null, (_, _) => { using var about = new AboutForm(appIcon); about.ShowDialog(); });
        menu.Items.Add("Exit", null, (_, _) => ExitThread());
        tray.Icon = appIcon;
        tray.ContextMenuStrip = menu;
        tray.Visible = true;

        // The id of each hotkey is its mode.
        hotkeys.Pressed += id => Capture((CaptureMode)id);
        var refused = CaptureModes.All.Where(mode => !hotkeys.Register((int)mode, HotkeyOf(mode))).Select(mode => GlobalHotkeys.Format(HotkeyOf(mode))).ToList();
        // One tip for all of them; the hotkeys that were registered work all the same.
        if (refused.Count > 0) Tip("Already in use by another program: " + string.Join(", ", refused));
    }

    void Tip(string text)
    {
        tray.BalloonTipText = text;
        tray.ShowBalloonTip(5000);
    }

    static Keys HotkeyOf(CaptureMode mode) => mode switch
    {
        CaptureMode.Screen => Keys.Control | Keys.Snapshot,
        CaptureMode.Window => Keys.Alt | Keys.Snapshot,
        CaptureMode.Text => Keys.Control | Keys.Shift | Keys.Snapshot,
        _ => Keys.Snapshot,
    };

    void Capture(CaptureMode mode)
    {
        // The overlay and the Save dialog run their own message loops, where the hotkeys still
        // arrive; one capture at a time.
        if (capturing) return;
        capturing = true;
        try
        {
            // Frozen first, so the overlay shows the screen as it was when the capture started.
            var bounds = SystemInformation.VirtualScreen;
            using var screen = new Bitmap(bounds.Width, bounds.Height);
            using (var g = Graphics.FromImage(screen)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);

            Rectangle selection;
            bool extractText = false;
            if (mode is CaptureMode.Screen or CaptureMode.Window)
            {
                var area = mode == CaptureMode.Screen ? Screen.FromPoint(Cursor.Position).Bounds : tracker.ActiveWindowBounds;
                // Virtual-screen coordinates to bitmap pixels, clipped to the bitmap.
                area.Offset(-bounds.X, -bounds.Y);
                selection = Rectangle.Intersect(area, new Rectangle(Point.Empty, screen.Size));
            }
            else
            {
                using var overlay = new CaptureOverlay(screen, bounds, tracker.ActiveWindowBounds, mode == CaptureMode.Text);
                if (overlay.ShowDialog() != DialogResult.OK) return;
                selection = overlay.Selection;
                extractText = overlay.ExtractText;
            }
            // No window tracked, or one entirely off the screen.
            if (selection.Width <= 0 || selection.Height <= 0) return;

            using var image = screen.Clone(selection, screen.PixelFormat);
            if (extractText) CopyText(image);
            else Save(image);
        }
        finally { capturing = false; }
    }

    void CopyText(Bitmap image)
    {
        var text = TextRecognizer.Recognize(image);
        // The clipboard keeps what it had when no text comes back.
        if (text.Length == 0) Tip("No text was found in the selection.");
        else Clipboard.SetText(text);
    }

    void Save(Bitmap image)
    {
        var (bytes, extension) = ImageSaver.Encode(image, ImageFormatOption.Auto, JpegQuality);
        var suggested = ImageSaver.FormatOf(extension);
        using var dialog = new SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg;*.jpeg",
            FilterIndex = suggested == ImageFormatOption.Jpeg ? 2 : 1,
            InitialDirectory = folder,
            FileName = Path.GetFileName(ImageSaver.UniquePath(folder, extension)),
        };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        // The extension typed or chosen wins over Auto's pick.
        var format = ImageSaver.FormatOf(dialog.FileName);
        if (format != suggested) bytes = ImageSaver.Encode(image, format, JpegQuality).Bytes;
        File.WriteAllBytes(dialog.FileName, bytes);
        folder = Path.GetDirectoryName(dialog.FileName);
    }

    protected override void ExitThreadCore()
    {
        // Taken off first, so no dead icon stays in the tray.
        tray.Visible = false;
        tray.Dispose();
        tracker.Dispose();
        appIcon.Dispose();
        try { hotkeys.Dispose(); }
        // Mono's driver takes every window it destroys for a control's and throws for this plain
        // one, after the hotkeys are unregistered.
        catch (InvalidCastException) { }
        base.ExitThreadCore();
    }
}
