/*
 * Drives CaptureOverlay by raising its protected handlers directly, or, for cancelling, from a
 * User timer inside its ShowDialog loop, and checks the Selection and DialogResult it ends with.
 * Every overlay gets the same 200×100 bitmap, captured from virtual x −100, so client and virtual
 * coordinates differ by 100 px.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;
using static TinySnap.Tests.Desktop;

namespace TinySnap.Tests;

public sealed class CaptureOverlayTests : IDisposable
{
    readonly Bitmap screen = new(200, 100);

    // The capture starts 100 px left of the primary monitor, as with a monitor on the left.
    CaptureOverlay Overlay(Rectangle activeWindow) => new(screen, new Rectangle(-100, 0, 200, 100), activeWindow, false);

    public void Dispose() => screen.Dispose();

    [Fact]
    public void STakesTheMonitorUnderTheCursorClippedToTheCapture()
    {
        using var overlay = Overlay(Rectangle.Empty);
        Raise(overlay, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 150, 50, 0));

        Raise(overlay, "OnKeyDown", new KeyEventArgs(Keys.S));

        // Client x 150 is virtual x 50, on the monitor at the origin; that monitor moved 100 px
        // right and cut to the 200×100 capture gives (100, 0, 100, 100).
        Assert.Equal(new Rectangle(100, 0, 100, 100), overlay.Selection);
    }

    [Fact]
    public void WTakesTheActiveWindowInClientCoordinatesAndWaitsWithoutOne()
    {
        using var none = Overlay(Rectangle.Empty);
        Raise(none, "OnKeyDown", new KeyEventArgs(Keys.W));
        // With no tracked window, W leaves the overlay open instead of closing it.
        Assert.Equal(DialogResult.None, none.DialogResult);

        using var overlay = Overlay(new Rectangle(-90, 10, 20, 200));
        Raise(overlay, "OnKeyDown", new KeyEventArgs(Keys.W));
        Assert.Equal(DialogResult.OK, overlay.DialogResult);
        // (−90, 10, 20, 200) moved 100 px right is (10, 10, 20, 200); the capture's 100 px height
        // cuts it to 90.
        Assert.Equal(new Rectangle(10, 10, 20, 90), overlay.Selection);
    }

    [Fact]
    public void EscOrARightClickCancelsWithoutASelection()
    {
        foreach (var cancel in new Action<CaptureOverlay>[] {
            overlay => Raise(overlay, "OnKeyDown", new KeyEventArgs(Keys.Escape)),
            overlay => Click(overlay, MouseButtons.Right, 10, 10) })
        {
            using var overlay = Overlay(Rectangle.Empty);
            using var user = new User(User.On(cancel));

            Assert.NotEqual(DialogResult.OK, overlay.ShowDialog());
            Assert.Equal(Rectangle.Empty, overlay.Selection);
        }
    }
}
