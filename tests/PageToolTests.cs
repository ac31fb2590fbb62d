using SkiaSharp;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using SymeVel.Core.Writing;
using Xunit;

namespace SymeVel.Tests;

public class PageToolTests
{
    private static byte[] Photo(SKEncodedImageFormat format)
    {
        // A noisy photo-like picture, large enough for the lossy levels to resample.
        using var bmp = new SKBitmap(1600, 1200);
        var random = new Random(7);
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                bmp.SetPixel(x, y, new SKColor((byte)(x / 7 + random.Next(40)), (byte)(y / 5), (byte)random.Next(256)));
        using var data = bmp.Encode(format, 95);
        return data.ToArray();
    }

    [Fact]
    public void PdfFromImagesAndImagePageAreInsertedAsPages()
    {
        var pdf = ImagePdf.Create([Photo(SKEncodedImageFormat.Jpeg), Photo(SKEncodedImageFormat.Png)]);
        using var s = PdfSession.FromBytes(pdf, "bilder.pdf");
        Assert.Equal(2, s.Pages.Count);
        s.InsertImagePage(Photo(SKEncodedImageFormat.Png), "bild.png", 1);
        s.InsertBlankPage(0);
        using var saved = PdfSession.FromBytes(s.WriteToBytes(), "x.pdf");
        Assert.Equal(4, saved.Pages.Count);
    }

    [Fact]
    public void CompressionShrinksImages()
    {
        var pdf = ImagePdf.Create([Photo(SKEncodedImageFormat.Png)]);
        var small = PdfCompressor.Compress(pdf, CompressionLevel.Smallest);
        Assert.True(small.CompressedSize < small.OriginalSize);
        using var s = PdfSession.FromBytes(small.Bytes, "klein.pdf");
        Assert.Single(s.Pages);
    }

    [Fact]
    public void DocumentPropertiesAreSaved()
    {
        using var s = PdfSession.FromBytes(TestPdf.WithText("x"), "x.pdf");
        s.SetProperties(new DocumentProperties { Title = "Angebot", Author = "Erika", Subject = "Preise", Keywords = "a, b", Changed = true });
        using var saved = PdfSession.FromBytes(s.WriteToBytes(), "x.pdf");
        Assert.Equal(("Angebot", "Erika", "Preise", "a, b"),
            (saved.Properties.Title, saved.Properties.Author, saved.Properties.Subject, saved.Properties.Keywords));
    }
}
