/*
 * Checks ImageSaver's choice of format, its JPEG quality range, its reading of extensions and its
 * numbering of taken file names, using its public static methods alone.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace TinySnap.Tests;

public sealed class ImageSaverTests
{
    [Fact]
    public void AutoPicksPngForFlatImagesAndJpegOnlyWhenPngIsOverTwiceItsSize()
    {
        using var flat = new Bitmap(64, 64);
        using var noise = new Bitmap(64, 64);
        // A fixed seed keeps the noise, and so the chosen format, the same on every run; random
        // colours compress poorly as PNG.
        var random = new Random(1);
        for (var x = 0; x < 64; x++)
            for (var y = 0; y < 64; y++)
                noise.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));

        Assert.Equal(".png", ImageSaver.Encode(flat, ImageFormatOption.Auto, 90).Extension);
        Assert.Equal(".jpg", ImageSaver.Encode(noise, ImageFormatOption.Auto, 90).Extension);
    }

    [Fact]
    public void JpegQualityIsClampedToOneToHundred()
    {
        using var image = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(image)) g.FillEllipse(Brushes.Orange, 4, 4, 24, 24);
        byte[] Jpeg(int quality) => ImageSaver.Encode(image, ImageFormatOption.Jpeg, quality).Bytes;

        // Out-of-range qualities give the same bytes as the nearest limit; the third check shows
        // the two limits differ, so the first two prove something.
        Assert.Equal(Jpeg(1), Jpeg(0));
        Assert.Equal(Jpeg(100), Jpeg(150));
        Assert.NotEqual(Jpeg(1), Jpeg(100));
    }

    [Fact]
    public void FormatOfReadsJpegExtensionsInAnyCaseAndTakesEverythingElseForPng()
    {
        Assert.Equal(ImageFormatOption.Jpeg, ImageSaver.FormatOf("shot.JPEG"));
        Assert.Equal(ImageFormatOption.Jpeg, ImageSaver.FormatOf(@"C:\shots\shot.jpg"));
        Assert.Equal(ImageFormatOption.Png, ImageSaver.FormatOf("shot.bmp"));
        Assert.Equal(ImageFormatOption.Png, ImageSaver.FormatOf("shot"));
    }

    [Fact]
    public void UniquePathNumbersANameThatIsTaken()
    {
        var folder = Desktop.TempFolder();
        // Both names within one second: the name has no finer part.
        while (DateTime.Now.Millisecond > 500) System.Threading.Thread.Sleep(10);
        var first = ImageSaver.UniquePath(folder, ".png");
        File.WriteAllBytes(first, new byte[0]);

        // The taken name gets " (2)" before its extension.
        Assert.Equal(first.Replace(".png", " (2).png"), ImageSaver.UniquePath(folder, ".png"));
        Directory.Delete(folder, true);
    }
}
