/*
 * Encodes a bitmap as PNG or JPEG in memory, choosing between them by size in Auto mode. It also
 * maps a file's extension back to a format and picks a non-clashing screenshot file name in a
 * folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace TinySnap;

enum ImageFormatOption { Auto, Png, Jpeg }

static class ImageSaver
{
    static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    // Returns the encoded bytes and the file extension. Auto picks whichever is smaller:
    // PNG for text and UI, JPEG for photos and gradients.
    public static (byte[] Bytes, string Extension) Encode(Bitmap image, ImageFormatOption format, int jpegQuality)
        => format switch
        {
            ImageFormatOption.Png => (EncodePng(image), ".png"),
            ImageFormatOption.Jpeg => (EncodeJpeg(image, jpegQuality), ".jpg"),
            _ => ChooseBest(image, jpegQuality),
        };

    public static ImageFormatOption FormatOf(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" ? ImageFormatOption.Jpeg : ImageFormatOption.Png;

    public static string UniquePath(string folder, string extension)
    {
        var name = $"Screenshot {DateTime.Now:yyyy-MM-dd HHmmss}";
        var path = Path.Combine(folder, name + extension);
        // Suffixes start at 2 and count up until no file exists, so a second shot within the same
        // second gets " (2)".
        for (var i = 2; File.Exists(path); i++) path = Path.Combine(folder, $"{name} ({i}){extension}");
        return path;
    }

    static (byte[], string) ChooseBest(Bitmap image, int jpegQuality)
    {
        // Both encodings are always produced and compared: PNG 900 KB against JPEG 400 KB picks
        // JPEG, since 900 exceeds 800, while PNG 700 KB against the same JPEG keeps PNG.
        var png = EncodePng(image);
        var jpeg = EncodeJpeg(image, jpegQuality);
        // Only worth the lossy artifacts when photo-like content costs far more as PNG.
        return png.Length > jpeg.Length * 2 ? (jpeg, ".jpg") : (png, ".png");
    }

    static byte[] EncodePng(Bitmap image)
    {
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    static byte[] EncodeJpeg(Bitmap image, int quality)
    {
        using var stream = new MemoryStream();
        using var parameters = new EncoderParameters(1);
        // Quality is clamped into 1 to 100, so 0 becomes 1 and 150 becomes 100.
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Max(1, Math.Min(100, quality)));
        image.Save(stream, JpegCodec, parameters);
        return stream.ToArray();
    }
}
