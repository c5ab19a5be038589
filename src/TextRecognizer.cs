using System.Diagnostics;
using System.Drawing;
using System.Text;

namespace TinySnap;

static class TextRecognizer
{
    // Returns the text Tesseract OCR reads in the image, trimmed: empty when it finds none.
    // Tesseract runs as its own program, with the image as PNG on its standard input and the
    // text on its standard output.
    public static string Recognize(Bitmap image)
    {
        var start = new ProcessStartInfo("tesseract", "stdin stdout")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        using var process = Process.Start(start);
        // Tesseract reads the whole image before it writes anything, so the two pipes are used
        // one after the other.
        var png = ImageSaver.Encode(image, ImageFormatOption.Png, 100).Bytes;
        process.StandardInput.BaseStream.Write(png, 0, png.Length);
        process.StandardInput.Close();
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text.Trim();
    }
}
