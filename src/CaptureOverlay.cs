/*
 * Shows a topmost overlay over a dimmed snapshot of the whole virtual screen. The user drags out a
 * region, picks a monitor or the active window by key, or toggles text mode. All coordinates are
 * form-client ones, offset from the virtual-screen origin and clipped to the snapshot. Handlers
 * change cursor, start or mode inside Redraw, which repaints the old and new screen areas. Finish
 * records a non-empty Selection and ends the dialog with OK.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace TinySnap;

sealed class CaptureOverlay : Form
{
    const int WM_DPICHANGED = 0x2E0;
    static readonly Color Accent = Color.FromArgb(0, 162, 255);
    static readonly Color TextAccent = Color.FromArgb(255, 140, 0);

    /// <summary>
    /// Owned by the caller: Dispose releases only the dimmed copy, the pen and the brush.
    /// </summary>
    readonly Bitmap screen;
    readonly Bitmap dimmed;
    readonly Point origin; // virtual-screen origin of the form
    readonly Rectangle activeWindow; // form-client coordinates
    readonly Pen pen = new(Accent);
    readonly SolidBrush labelBrush = new(Color.FromArgb(200, 20, 20, 20));

    Point? start;
    Point cursor;
    public bool ExtractText { get; private set; }

    public Rectangle Selection { get; private set; }

    public CaptureOverlay(Bitmap screen, Rectangle virtualScreen, Rectangle activeWindow, bool extractText)
    {
        SetTextMode(extractText);
        this.screen = screen;
        dimmed = Dim(screen);
        origin = virtualScreen.Location;
        // screen and origin must be assigned before these calls, because ToClient reads both.
        this.activeWindow = ToClient(activeWindow);
        cursor = ToClient(new Rectangle(Cursor.Position, Size.Empty)).Location;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = virtualScreen;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        Cursor = Cursors.Cross;
        Font = new Font("Segoe UI", 10f);
    }

    /// <summary>
    /// The +1 makes both corners inclusive: start (10,20) and cursor (5,30) give a 6 by 11
    /// rectangle at (5,20).
    /// </summary>
    Rectangle CurrentSelection => start is Point s
        ? Rectangle.FromLTRB(Math.Min(s.X, cursor.X), Math.Min(s.Y, cursor.Y), Math.Max(s.X, cursor.X) + 1, Math.Max(s.Y, cursor.Y) + 1)
        : Rectangle.Empty;

    string LabelText => (start, ExtractText) switch
    {
        (null, false) => "Click to start   ·   S  full screen   ·   W  active window   ·   T  text   ·   Esc  cancel",
        (null, true) => "TEXT: click to start   ·   S  full screen   ·   W  active window   ·   T  image   ·   Esc  cancel",
        (_, false) => $"{CurrentSelection.Width} × {CurrentSelection.Height}",
        _ => $"TEXT  {CurrentSelection.Width} × {CurrentSelection.Height}",
    };

    // Converts virtual-screen coordinates to form-client coordinates.
    Rectangle ToClient(Rectangle r)
    {
        r.X -= origin.X; r.Y -= origin.Y;
        // Clipping to the snapshot means a window partly off screen yields only its visible part,
        // and one wholly off screen yields an empty rectangle, which Finish ignores.
        return Rectangle.Intersect(r, new Rectangle(Point.Empty, screen.Size));
    }

    /// <summary>
    /// Adds origin back to find the monitor in screen coordinates, then converts that monitor's
    /// bounds to client coordinates.
    /// </summary>
    Rectangle MonitorAtCursor()
        => ToClient(Screen.FromPoint(cursor + (Size)origin).Bounds);

    Rectangle LabelBounds()
    {
        var size = TextRenderer.MeasureText(LabelText, Font) + new Size(12, 6);
        var monitor = MonitorAtCursor();
        // The label sits 16 pixels past the cursor unless it would cross the monitor's edge: with
        // cursor X 1900, width 200 and right edge 1920, 2116 exceeds 1920, so x becomes 1684.
        var x = cursor.X + 16 + size.Width <= monitor.Right ? cursor.X + 16 : cursor.X - 16 - size.Width;
        var y = cursor.Y + 16 + size.Height <= monitor.Bottom ? cursor.Y + 16 : cursor.Y - 16 - size.Height;
        return new Rectangle(x, y, size.Width, size.Height);
    }

    void InvalidateOverlay()
    {
        using var dirty = new Region(new Rectangle(0, cursor.Y, ClientSize.Width, 1));
        dirty.Union(new Rectangle(cursor.X, 0, 1, ClientSize.Height));
        dirty.Union(CurrentSelection);
        dirty.Union(LabelBounds());
        Invalidate(dirty);
    }

    void Redraw(Action change)
    {
        // Invalidating before and after the change repaints both the old and the new crosshair,
        // selection and label, so no stale pixels remain.
        InvalidateOverlay();
        change();
        InvalidateOverlay();
    }

    void SetTextMode(bool on)
    {
        ExtractText = on;
        pen.Color = on ? TextAccent : Accent;
    }

    void Finish(Rectangle selection)
    {
        // An empty selection, such as a minimized active window, leaves the overlay open instead
        // of closing it.
        if (selection.Width <= 0 || selection.Height <= 0) return;
        Selection = selection;
        // Setting DialogResult closes a form shown modally.
        DialogResult = DialogResult.OK;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.DrawImageUnscaled(dimmed, 0, 0);

        var selection = CurrentSelection;
        if (!selection.IsEmpty)
        {
            // Draw the selected area as it really is, without the dim overlay.
            g.DrawImage(screen, selection, selection, GraphicsUnit.Pixel);
            // Width and height minus one keep the one-pixel outline inside the selection, since
            // DrawRectangle draws one pixel beyond its size.
            g.DrawRectangle(pen, selection.X, selection.Y, selection.Width - 1, selection.Height - 1);
        }

        g.DrawLine(pen, 0, cursor.Y, ClientSize.Width, cursor.Y);
        g.DrawLine(pen, cursor.X, 0, cursor.X, ClientSize.Height);

        var labelRect = LabelBounds();
        g.FillRectangle(labelBrush, labelRect);
        TextRenderer.DrawText(g, LabelText, Font, labelRect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        NativeMethods.ForceForeground(Handle);
        Activate();
    }

    protected override void OnMouseMove(MouseEventArgs e) => Redraw(() => cursor = e.Location);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        switch (e.Button)
        {
            case MouseButtons.Left when start is null:
                // The first left click anchors start at the cursor; the next one updates the
                // cursor and finishes.
                Redraw(() => start = cursor = e.Location);
                break;
            case MouseButtons.Left:
                Redraw(() => cursor = e.Location);
                Finish(CurrentSelection);
                break;
            case MouseButtons.Right:
                // Right click and Esc close without setting OK, so a modal show returns Cancel.
                Close();
                break;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Escape: Close(); break;
            // S takes the whole monitor under the cursor and W the tracked active window; T only
            // flips text mode and keeps the overlay open.
            case Keys.S: Finish(MonitorAtCursor()); break;
            case Keys.W: Finish(activeWindow); break;
            case Keys.T: Redraw(() => SetTextMode(!ExtractText)); break;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // Capture dimensions are in virtual-screen coordinates, so moving the overlay
        // between monitors with different scaling must not resize its client area.
        if (m.Msg != WM_DPICHANGED) base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { dimmed.Dispose(); pen.Dispose(); labelBrush.Dispose(); }
        base.Dispose(disposing);
    }

    static Bitmap Dim(Bitmap source)
    {
        var dimmed = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(dimmed);
        using var shade = new SolidBrush(Color.FromArgb(70, Color.Black));
        g.DrawImageUnscaled(source, 0, 0);
        // A partly transparent black fill over the copy gives the darkened backdrop that OnPaint
        // shows outside the selection.
        g.FillRectangle(shade, 0, 0, dimmed.Width, dimmed.Height);
        return dimmed;
    }
}
