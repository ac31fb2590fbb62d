using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SymeVel.Core.Writing;

namespace SymeVel.Tests;

/// <summary>Builds small PDFs for the tests: one line of text per page and an optional bookmark per page.</summary>
internal static class TestPdf
{
    public static byte[] WithText(params string[] pageTexts) => Make(pageTexts, outline: false);

    public static byte[] WithOutline(params string[] pageTexts) => Make(pageTexts, outline: true);

    private static byte[] Make(string[] pageTexts, bool outline)
    {
        SystemFontResolver.Install();
        var doc = new PdfDocument();
        foreach (var text in pageTexts)
        {
            var page = doc.AddPage();
            using (var g = XGraphics.FromPdfPage(page))
                g.DrawString(text, new XFont("Arial", 14), XBrushes.Black, 72, 100);
            if (outline) doc.Outlines.Add(text, page);
        }
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }
}
