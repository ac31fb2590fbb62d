/*
 * Opens a generated two-page blank PDF in a session and renders its first page through PDFium,
 * without any UI.
 */
using SymeVel.Core.Session;
using SymeVel.Core.Writing;
using Xunit;

namespace SymeVel.Tests;

public class CoreTests
{
    [Fact]
    public void BlankPdfOpensInSessionAndRendersThroughPdfium()
    {
        using var session = PdfSession.FromBytes(BlankPdf.Create(2, 595.28, 841.89), "leer.pdf");
        Assert.Equal(2, session.Pages.Count);
        var page = session.Pages[0];
        Assert.Equal(595.28, page.Geometry.Width, 1);
        // Renders 60×84 pixels unrotated; every BGRA byte being 255 means opaque white.
        var img = page.Source!.Renderer.Render(page.SourceIndex, 60, 84, 0);
        Assert.Equal(60, img.Width);
        Assert.Equal(84, img.Height);
        // A blank page renders as opaque white.
        Assert.All(img.Pixels, b => Assert.Equal(255, b));
    }
}
