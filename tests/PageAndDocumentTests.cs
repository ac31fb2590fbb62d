/*
 * Tests page operations, new documents, compression and document properties. Most tests start the
 * app headlessly and call private MainView methods by name. Dialogs shown inside the window are
 * answered by finding their buttons, text boxes and check boxes in the logical tree. Others work
 * on PdfSession and PdfCompressor directly. Page order is checked through each page's trimmed text
 * and rotation, usually after saving and reloading, so the written order is verified. Operations
 * that open a dialog are started without waiting; the dialog is answered with WaitDialog and
 * Press, and only then is the task run to completion.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Peldevio.Ui;
using SkiaSharp;
using SymeVel.App;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;
using SymeVel.Core.Signatures;
using SymeVel.Core.Writing;
using Xunit;
using static SymeVel.Tests.AppHarness;

namespace SymeVel.Tests;

/// <summary>Page tools, new documents, compression, properties and password.</summary>
public class PageAndDocumentTests
{
    /// <summary>Starts the program with <paramref name="file"/> and waits until it is open.</summary>
    private static (Window Window, MainView View) Open(string file)
    {
        var started = Start(file);
        // The session field is set once the file has loaded; until then the view has nothing to
        // act on.
        Assert.True(Pump(() => Get<PdfSession?>(started.View, "_session") is not null), "Die Datei wurde nicht geöffnet.");
        return started;
    }

    /// <summary>
    /// Each test page holds one letter, so the list of trimmed texts is the page order, and a blank
    /// page shows as "".
    /// </summary>
    private static List<string> Texts(PdfSession s) => s.Pages.Select(p => s.GetPageText(p).Text.Trim()).ToList();

    // ---- the view's in-window dialogs ----

    private static Control WaitDialog(MainView view)
    {
        // Waits for a dialog, then takes the host's last Grid child as the topmost dialog.
        var host = Get<DialogHost>(view, "Dialogs");
        Assert.True(Pump(() => host.HasOpenDialog), "Kein Dialog erschienen.");
        return host.Children.OfType<Grid>().Last();
    }

    private static IEnumerable<T> All<T>(Control dialog) => dialog.GetLogicalDescendants().OfType<T>();

    private static void Press(Control dialog, string button)
    {
        // Raises the Click routed event directly rather than using mouse input; First throws if no
        // button shows that caption.
        All<Button>(dialog).First(b => b.Content as string == button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump();
    }

    private static string DialogText(Control dialog) => string.Join("\n", All<TextBlock>(dialog).Select(t => t.Text));

    private static void Drag(Window window, Point from, Point to)
    {
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(from + new Point(0, 4));
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        Pump();
    }

    [AvaloniaFact]
    public void PageToolsAndThumbnailDragGiveTheSavedOrderAndTurn()
    {
        var file = TempFile("seiten.pdf", TestPdf.WithText("A", "B", "C", "D", "E"));
        var (window, view) = Open(file);
        var s = Get<PdfSession>(view, "_session");
        var viewer = Get<DocumentView>(view, "Viewer");
        // The page tools act on the current page, so each step first moves there and checks the
        // move took effect.
        void At(int page) { Pump(); viewer.GoToPage(page); Assert.Equal(page, viewer.CurrentPageIndex); }

        At(0); Call(view, "RotateTargets", 90);                       // A turned right
        At(2); Call(view, "MoveTargets", -1);                         // A C B D E
        At(1); Call(view, "DuplicatePages");                          // A C C B D E
        // D is at index 4 of A C C B D E; the call is async, so Run waits for it.
        At(4); Run(() => (Task)Call(view, "DeletePagesAsync")!);      // A C C B E
        At(0); Call(view, "InsertBlankPage");                         // A _ C C B E
        // Five pages plus one duplicate and one blank, less one deleted, gives six.
        Assert.Equal(6, s.Pages.Count);

        // The PDF's second page inserted after the current one, through the page-range question.
        var other = TempFile("andere.pdf", TestPdf.WithText("X", "Y"));
        // The other PDF is turned into an IStorageFile the way a file picker would return it.
        var picked = Run(() => window.StorageProvider.TryGetFileFromPathAsync(new Uri(other)));
        At(0);
        // The insert stops at the page-range question, so it is started without waiting and
        // finished after the dialog is answered.
        var insert = (Task)Call(view, "InsertFilesAsPagesAsync", new List<IStorageFile> { picked! }, 1, true)!;
        var range = WaitDialog(view);
        // The range "2" picks the other file's second page, Y.
        All<TextBox>(range).Single().Text = "2";
        Press(range, "OK");
        Run(() => insert);                                            // A Y _ C C B E

        // Thumbnail A dragged onto the lower half of Y's thumbnail: Y A _ C C B E.
        var thumbs = Get<ListBox>(view, "ThumbList");
        // The window point at x 70 and at the given fraction of a thumbnail's height: 0.3 lies in
        // A's upper part, and 0.8 in Y's lower half, which puts A after Y.
        Point Spot(int index, double y) =>
            thumbs.ContainerFromIndex(index)!.TranslatePoint(new Point(70, thumbs.ContainerFromIndex(index)!.Bounds.Height * y), window)!.Value;
        Drag(window, Spot(0, 0.3), Spot(1, 0.8));
        Assert.Equal(["Y", "A", "", "C", "C", "B", "E"], Texts(s));

        // Saves back to the opened path; the file is then reloaded from disk.
        Assert.True(Run(() => (Task<bool>)Call(view, "SaveDocumentAsync", false)!));
        using var saved = PdfSession.FromBytes(File.ReadAllBytes(file), "seiten.pdf");
        Assert.Equal(["Y", "A", "", "C", "C", "B", "E"], Texts(saved));
        // The turned page A now sits at index 1.
        Assert.Equal([0, 90, 0, 0, 0, 0, 0], saved.Pages.Select(p => p.Rotation));
        window.Close();
    }

    [AvaloniaFact]
    public void ExtractedPagesKeepChosenOrderAndTurnAndMovesKeepBlocks()
    {
        using var s = PdfSession.FromBytes(TestPdf.WithText("A", "B", "C", "D", "E"), "t.pdf");
        // Moving a block down lands it after the page below it; a target inside the block leaves the order.
        s.MoveWholePages([s.Pages[1], s.Pages[2]], 4);
        Assert.Equal(["A", "D", "B", "C", "E"], Texts(s));
        // B and C are now at 2 and 3; target 3 lies inside the block, so nothing changes.
        s.MoveWholePages([s.Pages[2], s.Pages[3]], 3);
        Assert.Equal(["A", "D", "B", "C", "E"], Texts(s));
        // Deleting every page is refused.
        Assert.Throws<InvalidOperationException>(() => s.DeletePages(s.Pages.ToList()));

        // The extract dialog's range "5, 1-2, 1": the order given, repeats dropped as the dialog does.
        List<int>? Parse(string text) => (List<int>?)typeof(MainView).GetMethod("ParsePageRange",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [text, 5]);
        // The result indexes Pages directly, so it is zero-based: 4, 0, 1, 0 for E, A, D, A.
        var range = Parse("5, 1-2, 1")!;
        // Page 0 is outside 1–5, so the range is rejected with null.
        Assert.Null(Parse("0-2"));
        // A turn of -90 on E is stored as 270.
        s.RotatePages([s.Pages[4]], -90);
        // SaveOptions.Pages limits and orders the written pages; Distinct drops the second A,
        // giving E A D.
        var bytes = s.WriteToBytes(new SaveOptions { Pages = range.Select(i => s.Pages[i]).Distinct().ToList() });
        using var part = PdfSession.FromBytes(bytes, "auszug.pdf");
        Assert.Equal(["E", "A", "D"], Texts(part));
        Assert.Equal([270, 0, 0], part.Pages.Select(p => p.Rotation));
    }

    [AvaloniaFact]
    public void NewBlankA4AndPdfFromJpegPngAndBmp()
    {
        var (window, view) = Start();
        Run(() => (Task)Call(view, "NewAsync")!);
        var blank = Get<PdfSession>(view, "_session");
        // A4 in points is 595.28 × 841.89 (210 × 297 mm at 72 points per inch), compared after
        // rounding to two decimals.
        Assert.Equal((595.28, 841.89), (Math.Round(blank.Pages[0].Geometry.Width, 2), Math.Round(blank.Pages[0].Geometry.Height, 2)));
        Assert.True(blank.IsDirty);

        // Pages follow the file names: a.jpg, b.png (16 bits per channel, which PDFsharp does not read itself), c.bmp.
        var images = new List<(string, byte[])> { ("c.bmp", Bmp(40, 30)), ("a.jpg", Photo(SKEncodedImageFormat.Jpeg)), ("b.png", Photo(SKEncodedImageFormat.Png, SKColorType.RgbaF16)) };
        // The images are passed in c, a, b order.
        var create = (Task)Call(view, "CreateFromImagesAsync", images)!;
        Run(() => create);
        var s = Get<PdfSession>(view, "_session");
        Assert.Equal("Bilder.pdf", s.DisplayName);
        // Written to bytes and reloaded, so the page count comes from the saved PDF.
        using var saved = PdfSession.FromBytes(s.WriteToBytes(), "x.pdf");
        Assert.Equal(3, saved.Pages.Count);
        // The BMP page is 40 × 30 wide-format like its picture, the photos 4 : 3.
        Assert.All(saved.Pages, p => Assert.True(p.Geometry.Width > p.Geometry.Height));
        window.Close();
    }

    private static byte[] Photo(SKEncodedImageFormat format, SKColorType type = SKColorType.Bgra8888)
    {
        using var bmp = new SKBitmap(800, 600);
        // A fixed seed gives the same noisy pixels on every run.
        var random = new Random(3);
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                bmp.SetPixel(x, y, new SKColor((byte)(x / 4 + random.Next(30)), (byte)(y / 3), (byte)random.Next(256)));
        // The copy converts to the requested colour type, which gives the 16-bit PNG its RgbaF16
        // pixels; 95 is the encoder quality.
        using var copy = bmp.Copy(type);
        using var data = copy.Encode(format, 95);
        return data.ToArray();
    }

    /// <summary>A 24-bit BMP, which Skia reads but cannot write.</summary>
    private static byte[] Bmp(int w, int h)
    {
        // Each BMP row is padded to a multiple of 4 bytes: width 40 gives 120 bytes, already
        // aligned, and width 41 would give 123, rounded up to 124.
        int stride = (w * 3 + 3) & ~3;
        // 54 bytes are the 14-byte file header plus the 40-byte info header.
        var b = new byte[54 + stride * h];
        b[0] = (byte)'B'; b[1] = (byte)'M';
        // The total file size at offset 2, the pixel data offset 54 at 10, the info header size 40
        // at 14, then width, height, one plane and 24 bits per pixel.
        BitConverter.GetBytes(b.Length).CopyTo(b, 2);
        BitConverter.GetBytes(54).CopyTo(b, 10);
        BitConverter.GetBytes(40).CopyTo(b, 14);
        BitConverter.GetBytes(w).CopyTo(b, 18);
        BitConverter.GetBytes(h).CopyTo(b, 22);
        BitConverter.GetBytes((short)1).CopyTo(b, 26);
        BitConverter.GetBytes((short)24).CopyTo(b, 28);
        // Fills the pixel area with bytes that vary from one position to the next.
        for (int i = 54; i < b.Length; i++) b[i] = (byte)(i * 7);
        return b;
    }

    [AvaloniaFact]
    public void CompressReportsTheSizeAtEachLevelAndWarnsForSignedFiles()
    {
        var pdf = ImagePdf.Create([Photo(SKEncodedImageFormat.Png), Photo(SKEncodedImageFormat.Jpeg)]);
        var (window, view) = Open(TempFile("fotos.pdf", pdf));
        // Runs the whole compress flow once for each level, using its title to pick the radio
        // button.
        foreach (var (level, title, _) in PdfCompressor.Levels)
        {
            // Runs until the level dialog appears; the task is awaited only after the report is
            // answered.
            var compress = (Task)Call(view, "CompressAsync")!;
            var choice = WaitDialog(view);
            Assert.DoesNotContain("digital signiert", DialogText(choice));
            // Finds the radio button whose content text contains the level's title; Single throws
            // if none or several match.
            All<RadioButton>(choice).Single(r => DialogText((Control)r.Content!).Contains(title)).IsChecked = true;
            Press(choice, "Komprimieren");
            var report = WaitDialog(view);
            // "4.9 MB → 1.1 MB (−77 %)", or for the lossless level that nothing could be saved.
            Assert.Matches(level == CompressionLevel.Lossless ? "nicht weiter verkleinern|→" : @"→ .* \(−\d+ %\)", DialogText(report));
            // Presses the discard button when the report offers one, otherwise OK.
            Press(report, All<Button>(report).Any(b => b.Content as string == "Verwerfen") ? "Verwerfen" : "OK");
            Run(() => compress);
        }
        window.Close();

        // A signed file: the level dialog carries the warning.
        var dir = Directory.CreateTempSubdirectory("symevel-pages").FullName;
        CertificateService.CreateSelfSigned("Erika Muster", "erika@example.org", "Muster GmbH", 1, "pw", Path.Combine(dir, "id.pfx"));
        using var cert = CertificateService.LoadPfx(Path.Combine(dir, "id.pfx"), "pw");
        using var plain = PdfSession.FromBytes(pdf, "fotos.pdf");
        var signed = plain.WriteToBytes(new SaveOptions { Signature = new SignatureRequest { Certificate = cert, Page = plain.Pages[0], Bounds = new RectD(72, 72, 150, 50) } });
        (window, view) = Open(TempFile("signiert.pdf", signed));
        var warned = (Task)Call(view, "CompressAsync")!;
        var dialog = WaitDialog(view);
        Assert.Contains("digital signiert", DialogText(dialog));
        // Cancelling at the warning ends the operation; Run then lets the task finish.
        Press(dialog, "Abbrechen");
        Run(() => warned);
        window.Close();
    }

    [Fact]
    public void CompressingImageFreeFilesGainsNothingAtLossyLevelsAndKeepsProtection()
    {
        var text = TestPdf.WithText("Nur Text");
        var result = PdfCompressor.Compress(text, CompressionLevel.Smallest);
        // A text-only file has no images, so none are counted or changed, and its text survives.
        Assert.Equal((0, 0), (result.ImagesTotal, result.ImagesChanged));
        using (var s = PdfSession.FromBytes(result.Bytes, "t.pdf")) Assert.Equal(["Nur Text"], Texts(s));

        // A protected file opened with its password (the program keeps it for the next save): the
        // compressed copy is written from the encrypted source and is protected the same way.
        using var open = PdfSession.FromBytes(text, "t.pdf");
        // The file gets both a user and an owner password, then is reopened with the user
        // password.
        var locked = open.WriteToBytes(new SaveOptions { Security = new SecurityOptions { UserPassword = "offen", OwnerPassword = "chef" } });
        using var reopened = PdfSession.FromBytes(locked, "t.pdf", "offen");
        // Only the user password is set on the reopened session; the compressed copy still cannot
        // be opened without it.
        reopened.Security = new SecurityOptions { UserPassword = "offen" };
        var copy = PdfCompressor.Compress(reopened, new SaveOptions(), CompressionLevel.Balanced);
        Assert.Throws<PdfPasswordException>(() => PdfSession.FromBytes(copy.Bytes, "t.pdf"));
        using var unlocked = PdfSession.FromBytes(copy.Bytes, "t.pdf", "offen");
        Assert.Equal(["Nur Text"], Texts(unlocked));
    }

    private static void SetProtection(MainView view, string user, string owner, params string[] denied)
    {
        // Fields are set by position: the first four text boxes are title, author, subject and
        // keywords, the fifth and sixth are the two passwords.
        var dialog = WaitDialog(view);
        var boxes = All<TextBox>(dialog).ToList();
        (boxes[0].Text, boxes[1].Text, boxes[2].Text, boxes[3].Text) = ("Angebot", "Erika", "Preise", "a, b");
        // The first check box turns protection on exactly when a user password is given.
        All<CheckBox>(dialog).First().IsChecked = user.Length > 0;
        (boxes[4].Text, boxes[5].Text) = (user, owner);
        // Each remaining check box is a permission, ticked unless its caption is in the denied
        // list.
        foreach (var box in All<CheckBox>(dialog).Skip(1)) box.IsChecked = !denied.Contains(box.Content as string);
        Press(dialog, "Übernehmen");
    }

    [AvaloniaFact]
    public void PropertiesAndPasswordWithPermissionsAreSavedKeptAndRemoved()
    {
        var file = TempFile("angebot.pdf", TestPdf.WithText("Preisliste"));
        var (window, view) = Open(file);
        var task = (Task)Call(view, "ShowDocumentPropertiesAsync")!;
        SetProtection(view, "offen", "chef", "Kopieren", "Ändern");
        Run(() => task);
        Assert.True(Run(() => (Task<bool>)Call(view, "SaveDocumentAsync", false)!));
        window.Close();

        var bytes = File.ReadAllBytes(file);
        // Without a password, or with the owner password in the wrong case, loading fails.
        Assert.Throws<PdfPasswordException>(() => PdfiumDocument.Load(bytes));
        Assert.Throws<PdfPasswordException>(() => PdfiumDocument.Load(bytes, "Chef"));
        // 0x11C is 4 + 8 + 16 + 256, the four permission bits checked here; with the owner
        // password all four are set.
        using (var owner = PdfiumDocument.Load(bytes, "chef")) Assert.Equal(0x11Cu, owner.Permissions & 0x11C);
        using (var user = PdfiumDocument.Load(bytes, "offen"))
            // Of print (4), modify (8), copy (16) and fill forms (256) only print and forms are allowed.
            Assert.Equal(4u | 256u, user.Permissions & 0x11C);

        // Opened again in the program: the password is asked for, and the permissions stay on a new save.
        (window, view) = Start(file);
        var ask = WaitDialog(view);
        All<TextBox>(ask).Single().Text = "offen";
        Press(ask, "Öffnen");
        // The session is set only after the password dialog has been answered.
        Assert.True(Pump(() => Get<PdfSession?>(view, "_session") is not null));
        var s = Get<PdfSession>(view, "_session");
        Assert.Equal("Angebot", s.Properties.Title);
        // The permissions are read back from the file into the session's Security.
        Assert.Equal((true, false, false, true), (s.Security!.AllowPrint, s.Security.AllowCopy, s.Security.AllowModify, s.Security.AllowForms));
        // A change followed by a save must carry the same permissions over.
        s.RotatePages([s.Pages[0]], 90);
        Assert.True(Run(() => (Task<bool>)Call(view, "SaveDocumentAsync", false)!));
        using (var user = PdfiumDocument.Load(File.ReadAllBytes(file), "offen"))
            Assert.Equal(4u | 256u, user.Permissions & 0x11C);

        // Protection removed: the next save is an open file with the same properties.
        task = (Task)Call(view, "ShowDocumentPropertiesAsync")!;
        // Empty passwords clear the first check box, so the next save is unprotected.
        SetProtection(view, "", "");
        Run(() => task);
        Assert.True(Run(() => (Task<bool>)Call(view, "SaveDocumentAsync", false)!));
        using var plain = PdfSession.FromBytes(File.ReadAllBytes(file), "angebot.pdf");
        Assert.Equal(("Angebot", "Erika", "Preise", "a, b"), (plain.Properties.Title, plain.Properties.Author, plain.Properties.Subject, plain.Properties.Keywords));
        // The rotation from the earlier save is still there after protection is removed.
        Assert.Equal(90, plain.Pages[0].Rotation);
        window.Close();
    }
}
