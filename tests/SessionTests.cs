using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;
using SymeVel.Core.Writing;
using Xunit;

namespace SymeVel.Tests;

public class SessionTests
{
    [Fact]
    public void SearchHonoursMatchCaseAndWholeWord()
    {
        using var s = PdfSession.FromBytes(TestPdf.WithText("Haus Hausbau", "das haus"), "t.pdf");
        Assert.Equal(3, s.Search("haus").Count());
        Assert.Equal(2, s.Search("Haus", matchCase: true).Count());
        var whole = s.Search("haus", wholeWord: true).ToList();
        Assert.Equal(2, whole.Count);
        Assert.Same(s.Pages[1], whole[1].Page);
        Assert.NotEmpty(whole[1].Rects);
        Assert.Contains("haus", whole[1].Context);
        Assert.Empty(s.Search("Garten"));
    }

    [Fact]
    public void OutlineEntriesPointAtTheirPages()
    {
        using var s = PdfSession.FromBytes(TestPdf.WithOutline("Eins", "Zwei"), "t.pdf");
        var outline = s.Primary.Renderer.GetOutline();
        Assert.Equal(["Eins", "Zwei"], outline.Select(o => o.Title));
        Assert.Equal(1, outline[1].PageIndex);
    }

    [Fact]
    public void PasswordProtectedFileNeedsTheRightPassword()
    {
        using var s = PdfSession.FromBytes(TestPdf.WithText("Geheim"), "t.pdf");
        var bytes = s.WriteToBytes(new SaveOptions { Security = new SecurityOptions { UserPassword = "offen", OwnerPassword = "chef" } });
        Assert.Throws<PdfPasswordException>(() => PdfSession.FromBytes(bytes, "t.pdf"));
        Assert.Throws<PdfPasswordException>(() => PdfSession.FromBytes(bytes, "t.pdf", "falsch"));
        using var reopened = PdfSession.FromBytes(bytes, "t.pdf", "offen");
        Assert.Equal("Geheim", reopened.GetPageText(reopened.Pages[0]).Text.Trim());
    }

    [Fact]
    public void SavedPagesKeepNewOrderAndRotation()
    {
        using var s = PdfSession.FromBytes(TestPdf.WithText("A", "B", "C"), "t.pdf");
        s.MoveWholePages([s.Pages[2]], 0);
        s.RotatePages([s.Pages[1]], 90);
        using var saved = PdfSession.FromBytes(s.WriteToBytes(), "t.pdf");
        Assert.Equal(["C", "A", "B"], saved.Pages.Select(p => saved.GetPageText(p).Text.Trim()));
        Assert.Equal([0, 90, 0], saved.Pages.Select(p => p.Rotation));
    }
}

public class ObjectSaveTests
{
    private static PdfSession WithStamp()
    {
        var s = PdfSession.FromBytes(BlankPdf.Create(1, 595, 842), "t.pdf");
        s.AddObject(s.Pages[0], new TextObject { Text = "GEPRUEFT", FontSize = 20, Bounds = new RectD(100, 100, 200, 40) });
        return s;
    }

    private static int AnnotationCount(byte[] pdf)
    {
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        return doc.Pages[0].Annotations.Count;
    }

    [Fact]
    public void EmbeddedObjectsBecomePageContentOtherwiseAnnotations()
    {
        using var s = WithStamp();
        var embedded = s.WriteToBytes(new SaveOptions { EmbedObjects = true });
        Assert.Equal(0, AnnotationCount(embedded));
        using (var reopened = PdfSession.FromBytes(embedded, "t.pdf"))
            Assert.Contains("GEPRUEFT", reopened.GetPageText(reopened.Pages[0]).Text);

        var annotated = s.WriteToBytes(new SaveOptions { EmbedObjects = false });
        Assert.Equal(1, AnnotationCount(annotated));
        // "Fixiert speichern" draws the annotation into the page.
        var flat = s.WriteToBytes(new SaveOptions { EmbedObjects = false, Flatten = true });
        Assert.Equal(0, AnnotationCount(flat));
        using var flatSession = PdfSession.FromBytes(flat, "t.pdf");
        Assert.Contains("GEPRUEFT", flatSession.GetPageText(flatSession.Pages[0]).Text);
    }

    [Fact]
    public void UndoRemovesAndRedoRestoresAnObject()
    {
        using var s = WithStamp();
        Assert.True(s.IsDirty);
        s.History.Undo();
        Assert.Empty(s.Pages[0].Objects);
        s.History.Redo();
        Assert.Single(s.Pages[0].Objects);
    }
}
