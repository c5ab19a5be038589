using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace TinySnap;

sealed class AboutForm : Form
{
    const string Website = "https://www.tinysnap.example";

    public AboutForm(Icon icon)
    {
        var assembly = typeof(AboutForm).Assembly;
        var version = assembly.GetName().Version?.ToString(3);
        var description = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
        var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;

        Text = "About TinySnap";
        Icon = icon;
        Font = SystemFonts.MessageBoxFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        // The icon is only needed to make the logo, and ToBitmap produces a separate image, so the
        // icon can be disposed when the constructor ends.
        using var appIcon = Assets.AppIcon(new Size(64, 64));
        var logo = new PictureBox { Image = appIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding(0, 0, 16, 0) };
        var website = new LinkLabel { Text = Website, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
        // UseShellExecute makes the shell open the address with its default handler rather than
        // trying to run it as an executable.
        website.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo(Website) { UseShellExecute = true });

        var text = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        text.Controls.AddRange(new Control[] {
            Line("TinySnap", new Font(Font.FontFamily, 14, FontStyle.Bold)),
            Line("Version " + version),
            Line(description, top: 8),
            Line(copyright, top: 8),
            Line("Freeware. Free for personal and commercial use."),
            Line("This software is provided \"as is\", without warranty of any kind.", color: SystemColors.GrayText, top: 8),
            website,
        });

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 80, Anchor = AnchorStyles.Right, Margin = new Padding(0, 16, 0, 0) };
        // Using one button for both means Enter and Esc each close the dialog with OK.
        AcceptButton = CancelButton = ok;

        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        layout.Controls.Add(logo);
        layout.Controls.Add(text);
        layout.Controls.Add(ok);
        // With two columns, logo and text fill the first row and OK wraps to the second, where the
        // span lets its right anchor reach the right edge.
        layout.SetColumnSpan(ok, 2);
        Controls.Add(layout);
    }

    /// <summary>
    /// A null font leaves the label inheriting the form's font, color defaults to the system text
    /// color, and top only adds space above.
    /// </summary>
    static Label Line(string text, Font? font = null, Color? color = null, int top = 0)
        => new() { Text = text, AutoSize = true, Font = font, ForeColor = color ?? SystemColors.ControlText, Margin = new Padding(0, top, 0, 0) };
}
