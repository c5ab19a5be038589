/*
 * Runs a real TrayApp per test and drives it as a user would: menu items clicked through the
 * tray's menu, hotkeys typed with xdotool, and a User timer answering the overlay, Save dialog and
 * About box from inside their modal loops. Results are read back from files in a fresh temp
 * folder, the clipboard and the tray's balloon text. The hotkeys are global, so each TrayApp must
 * exit before the next test registers them.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static TinySnap.Tests.Desktop;

namespace TinySnap.Tests;

// The jobs as TrayApp joins the real classes, under Xvfb and the stand-in for Windows.
public sealed class TrayAppTests : IDisposable
{
    readonly string folder = TempFolder();
    TrayApp app;

    TrayApp Start() => app = new TrayApp();

    /// <summary>
    /// ExitThread releases the hotkeys for the next test; the Exit test sets app to null so it runs
    /// only once.
    /// </summary>
    public void Dispose() { app?.ExitThread(); Directory.Delete(folder, true); }

    [Fact]
    public void StartShowsTheIconWithOneEntryPerModeAndItsHotkey()
    {
        var tray = Tray(Start());

        Assert.True(tray.Visible);
        Assert.Equal("TinySnap", tray.Text);
        // Items without a shortcut string end in a bare space, and the separator, which has no
        // text, is just that space.
        Assert.Equal(
            new[] { "Region PrtSc", "Whole Screen Ctrl+PrtSc", "Active Window Alt+PrtSc", "Text Ctrl+Shift+PrtSc", " ", "About TinySnap… ", "Exit " },
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(item => $"{item.Text} {(item as ToolStripMenuItem)?.ShortcutKeyDisplayString}"));
    }

    [Fact]
    public void RegionFromTheMenuSavesTheClickedSelectionInTheChosenFormat()
    {
        Start();
        var path = Path.Combine(folder, "region.jpg");
        using var user = new User(
            User.On<CaptureOverlay>(overlay => { Click(overlay, MouseButtons.Left, 10, 10); Click(overlay, MouseButtons.Left, 12, 11); }),
            User.Save(path));

        // ClickMenu returns only after the whole capture, since the overlay and Save dialog are
        // modal, so Done needs no pumping.
        ClickMenu(app, "Region");

        Assert.True(user.Done);
        // Both clicked pixels are inclusive: x 10 to 12 is 3 wide, y 10 to 11 is 2 high.
        Assert.Equal(new Size(3, 2), ImageSize(path));
        // JPEG's start-of-image marker: the chosen path's format wins over Auto's PNG.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(path).Take(2));
    }

    [Fact]
    public void WholeScreenFromItsHotkeySavesTheMonitorUnderTheCursor()
    {
        Start();
        var path = Path.Combine(folder, "screen.png");
        using var user = new User(User.Save(path));

        // The hotkey arrives as a message, so PumpUntil runs the loop that delivers it and lets
        // the User step answer the Save dialog.
        Xdotool("key ctrl+Print");

        Assert.True(PumpUntil(() => user.Done));
        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, ImageSize(path));
    }

    [Fact]
    public void ActiveWindowSavesTheWindowFocusedAtStartAndNothingOnceItIsHidden()
    {
        // Another program's window: the panel of trayer, which the test command starts.
        Xdotool("search --name ^panel$ windowfocus --sync");
        // The panel is focused before TrayApp exists, and Active Window opens no overlay, so the
        // menu click goes straight to Save.
        Start();
        var path = Path.Combine(folder, "window.png");
        using (var user = new User(User.Save(path)))
        {
            ClickMenu(app, "Active Window");
            Assert.True(user.Done);
        }
        Assert.Equal(26, ImageSize(path).Height);

        // With the panel hidden, the capture finds no area and returns before any Save dialog, so
        // the Cancel step never runs.
        Xdotool("search --name ^panel$ windowunmap --sync");
        try
        {
            using var user = new User(User.Cancel("Save As"));
            ClickMenu(app, "Active Window");
            Assert.False(user.Done);
        }
        finally { Xdotool("search --name ^panel$ windowmap --sync"); }
    }

    [Fact]
    public void TextFromTheMenuPutsTheWordsInTheSelectionOnTheClipboard()
    {
        using var window = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 700, 150), BackColor = Color.White };
        var words = new Label { Text = "Snap these words", Font = new Font(FontFamily.GenericSansSerif, 36), AutoSize = true, Location = new Point(30, 30) };
        var painted = false;
        words.Paint += (_, _) => painted = true;
        window.Controls.Add(words);
        window.Show();
        // Waits for the label to paint, so the screen copy frozen at capture start already holds
        // the words.
        Assert.True(PumpUntil(() => painted));
        Start();
        using var user = new User(User.On<CaptureOverlay>(overlay => { Click(overlay, MouseButtons.Left, 110, 110); Click(overlay, MouseButtons.Left, 780, 240); }));

        ClickMenu(app, "Text");

        Assert.Equal("Snap these words", Clipboard.GetText());
    }

    [Fact]
    public void TextOfABlankRegionAfterTShowsATipAndLeavesTheClipboardAlone()
    {
        var tray = Tray(Start());
        Clipboard.SetText("before");
        using var user = new User(User.On<CaptureOverlay>(overlay =>
        {
            // T switches the Region overlay to text extraction, so the blank selection goes to OCR
            // instead of the Save dialog.
            Raise(overlay, "OnKeyDown", new KeyEventArgs(Keys.T));
            Click(overlay, MouseButtons.Left, 900, 300);
            Click(overlay, MouseButtons.Left, 1000, 400);
        }));

        ClickMenu(app, "Region");

        Assert.True(user.Done);
        Assert.Contains("No text", tray.BalloonTipText);
        Assert.Equal("before", Clipboard.GetText());
    }

    [Fact]
    public void ARefusedHotkeyIsNamedAndTheOthersStillWork()
    {
        var taken = new GlobalHotkeys();
        try
        {
            // Another instance holds Alt+PrtSc before TrayApp starts, so that one registration is
            // refused.
            Assert.True(taken.Register(1, Keys.Alt | Keys.Snapshot));
            var tray = Tray(Start());
            using var user = new User(User.Cancel("Save As"));

            Assert.Contains("Alt+PrtSc", tray.BalloonTipText);
            // Ctrl+Shift+PrtSc doesn't contain this text, so only Whole Screen's shortcut is
            // checked as absent.
            Assert.DoesNotContain("Ctrl+PrtSc", tray.BalloonTipText);
            Xdotool("key ctrl+Print");
            Assert.True(PumpUntil(() => user.Done));
            // Cancel writes nothing.
            Assert.Empty(Directory.GetFiles(folder));
        }
        finally { taken.UnregisterAll(); }
    }

    [Fact]
    public void AboutShowsTheVersionDescriptionCopyrightAndWebsite()
    {
        Start();
        string[] lines = null;
        using var user = new User(User.On<AboutForm>(about =>
        {
            // The labels are read while the dialog is open, then OK closes it so ClickMenu can
            // return.
            lines = User.Controls(about).OfType<Label>().Select(label => label.Text).ToArray();
            about.AcceptButton.PerformClick();
        }));

        ClickMenu(app, "About TinySnap…");

        Assert.Contains("Version 1.0.0", lines);
        Assert.Contains(lines, line => line.StartsWith("Takes screenshots"));
        Assert.Contains(lines, line => line.StartsWith("Copyright"));
        Assert.Contains("https://www.tinysnap.example", lines);
    }

    [Fact]
    public void ExitTakesTheIconOffAndReleasesTheHotkeys()
    {
        var tray = Tray(Start());

        ClickMenu(app, "Exit");
        // Already exited, so Dispose must not exit again.
        app = null;

        Assert.False(tray.Visible);
        var hotkeys = new GlobalHotkeys();
        // Plain PrtSc is Region's hotkey; it registers only if Exit gave it back.
        Assert.True(hotkeys.Register(1, Keys.Snapshot));
        hotkeys.UnregisterAll();
    }
}
