using System.IO;
#if WPF
using System.Windows.Media.Imaging;
#else
using SkiaSharp;
#endif

#if WPF
namespace SymeVel.Services;
#else
namespace SymeVel.App.Services;
#endif

/// <summary>Liest ein Bild und stellt es in ein PDF-kompatibles Format (JPEG oder PNG).</summary>
public static class ImageLoader
{
    /// <summary>Lower-case extensions of the image files that are opened and inserted as images.</summary>
    public static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];

    public static byte[] LoadAsPdfCompatible(string path) => ToPdfCompatible(File.ReadAllBytes(path));

#if WPF
    public static byte[] ToPdfCompatible(byte[] bytes)
    {
        // JPEG and PNG input is returned as the same array, not re-encoded.
        if (IsJpeg(bytes) || IsPng(bytes)) return bytes; // direkt als JPEG/FlateDecode einbettbar

        var stream = new MemoryStream(bytes);
        // Only the first frame is used, so later pages of a multi-page image are dropped.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapSource frame = decoder.Frames[0];

        // In ein 32-bpp-Format normalisieren (z. B. TIFF/BMP mit abweichender Pixelanordnung)
        if (frame.Format != System.Windows.Media.PixelFormats.Bgra32 &&
            frame.Format != System.Windows.Media.PixelFormats.Bgr32 &&
            frame.Format != System.Windows.Media.PixelFormats.Pbgra32)
        {
            // Formats such as indexed or 16 bits per channel are converted so the PNG encoder
            // always gets a 32-bpp frame.
            frame = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        }

        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(frame));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    public static (int Width, int Height) GetPixelSize(byte[] bytes)
    {
        // DelayCreation reads the dimensions of frame 0 without decoding its pixels.
        var decoder = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        return (decoder.Frames[0].PixelWidth, decoder.Frames[0].PixelHeight);
    }
#else
    public static byte[] ToPdfCompatible(byte[] bytes)
    {
        if (IsJpeg(bytes) || IsPng(bytes) && PdfSharpReadsPng(bytes)) return bytes;
        // Other formats (BMP, GIF, PNG with 16 bits per channel, ...) are decoded by Skia, first frame only, and stored as 8-bit PNG.
        using var codec = SKCodec.Create(new MemoryStream(bytes)) ?? throw new NotSupportedException("Das Bildformat wird nicht unterstützt.");
        using var bitmap = SKBitmap.Decode(codec);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    public static (int Width, int Height) GetPixelSize(byte[] bytes)
    {
        // The codec reads the header only, without decoding the pixels.
        using var codec = SKCodec.Create(new MemoryStream(bytes)) ?? throw new NotSupportedException("Das Bildformat wird nicht unterstützt.");
        return (codec.Info.Width, codec.Info.Height);
    }

    // PDFsharp's PNG reader takes 8 bits per sample, and palettes of 1 or 4 bits (IHDR: bit depth at 24, colour type at 25).
    private static bool PdfSharpReadsPng(byte[] b) => b.Length > 25 && (b[24] == 8 || b[25] == 3 && b[24] is 1 or 4);
#endif

    private static bool IsJpeg(byte[] b) => b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;
    private static bool IsPng(byte[] b) => b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;
}
