/*
 * Inserts a landscape PNG into a two-page document, then saves and reloads it to check the page's
 * position and shape.
 */
using SkiaSharp;
using SymeVel.Core.Session;
using Xunit;

namespace SymeVel.Tests;

public class PageToolTests
{
    [Fact]
    public void ImageIsInsertedAsItsOwnPage()
    {
        using var bmp = new SKBitmap(300, 200);
        bmp.Erase(SKColors.SteelBlue);
        using var png = bmp.Encode(SKEncodedImageFormat.Png, 100);
        using var s = PdfSession.FromBytes(TestPdf.WithText("A", "B"), "t.pdf");
        // Index 1 places the image page between A and B.
        s.InsertImagePage(png.ToArray(), "bild.png", 1);
        using var saved = PdfSession.FromBytes(s.WriteToBytes(), "t.pdf");
        Assert.Equal(["A", "", "B"], saved.Pages.Select(p => saved.GetPageText(p).Text.Trim()));
        // The page takes the picture's landscape shape.
        Assert.True(saved.Pages[1].Geometry.Width > saved.Pages[1].Geometry.Height);
    }
}
