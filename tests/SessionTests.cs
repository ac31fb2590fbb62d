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
