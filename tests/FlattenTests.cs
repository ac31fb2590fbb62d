/*
 * Checks that saving with flattening turns a page's text object from an annotation into page
 * content, both without and with a user password. The helper reopens written bytes with PDFsharp
 * in import mode and counts annotations on the first page. The test compares that count before and
 * after flattening, then reads the page text back through a fresh session to confirm the text was
 * drawn rather than dropped.
 */
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using SymeVel.Core.Writing;
using Xunit;

namespace SymeVel.Tests;

public class FlattenTests
{
    /// <summary>
    /// Counts annotations on page 0 only, which is the page the test puts its text object on.
    /// </summary>
    private static int AnnotationCount(byte[] pdf)
    {
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        return doc.Pages[0].Annotations.Count;
    }

    [Fact]
    public void FlattenedSaveDrawsAnnotationsIntoThePage()
    {
        using var s = PdfSession.FromBytes(BlankPdf.Create(1, 595, 842), "t.pdf");
        s.AddObject(s.Pages[0], new TextObject { Text = "GEPRUEFT", FontSize = 20, Bounds = new RectD(100, 100, 200, 40) });
        // Without Flatten the text object is written as one annotation, giving the baseline of 1
        // that the flattened save must bring to 0.
        Assert.Equal(1, AnnotationCount(s.WriteToBytes(new SaveOptions { EmbedObjects = false })));
        // "Fixiert speichern" draws the annotation into the page.
        var flat = s.WriteToBytes(new SaveOptions { EmbedObjects = false, Flatten = true });
        Assert.Equal(0, AnnotationCount(flat));
        using var flatSession = PdfSession.FromBytes(flat, "t.pdf");
        Assert.Contains("GEPRUEFT", flatSession.GetPageText(flatSession.Pages[0]).Text);

        // A protected document: the flattened copy is written and keeps its password.
        s.Security = new SecurityOptions { UserPassword = "offen" };
        var locked = s.WriteToBytes(new SaveOptions { EmbedObjects = false, Flatten = true });
        // Opening without a password must throw, which shows the security settings survive the
        // flattened write; the same bytes then open with the password and still carry the drawn
        // text.
        Assert.Throws<SymeVel.Core.Pdfium.PdfPasswordException>(() => PdfSession.FromBytes(locked, "t.pdf"));
        using var unlocked = PdfSession.FromBytes(locked, "t.pdf", "offen");
        Assert.Contains("GEPRUEFT", unlocked.GetPageText(unlocked.Pages[0]).Text);
    }
}
