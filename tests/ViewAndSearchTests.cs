using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.Raw;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SymeVel.App;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using SymeVel.Core.Writing;
using Xunit;
using static SymeVel.Tests.AppHarness;

namespace SymeVel.Tests;

/// <summary>Open and view, search, select text and copy it; as a user reaches them in the main view.</summary>
public class ViewAndSearchTests
{
    private static PdfSession? Session(MainView view) => Get<PdfSession?>(view, "_session");

    private static void Key(Window window, Key key, PhysicalKey physical, RawInputModifiers mods = RawInputModifiers.None)
    {
        window.KeyPress(key, mods, physical, null);
        window.KeyRelease(key, mods, physical, null);
        Pump();
    }

    // ---- Open by drag and drop, then view: zoom, thumbnails, bookmarks, hand tool.

    [AvaloniaFact]
    public void DroppedPdfOpensAndThumbnailsBookmarksZoomAndHandMoveTheView()
    {
        var file = TempFile("gezogen.pdf", TestPdf.WithOutline("Eins", "Zwei", "Drei"));
        var (window, view) = Start();
        var storage = Run(() => window.StorageProvider.TryGetFileFromPathAsync(file))!;
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(storage));
        window.DragDrop(new Point(600, 400), RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(new Point(600, 400), RawDragEventType.Drop, data, DragDropEffects.Copy);
        Assert.True(Pump(() => Session(view) is not null), "Das gezogene PDF wurde nicht geöffnet.");
        var viewer = Get<DocumentView>(view, "Viewer");
        Pump(() => viewer.ViewFor(Session(view)!.Pages[0]) is { } pv && Get<object?>(pv, "_baseBitmap") is not null);

        // Fit page shows a whole page, smaller than fit width; 100 % is 1.0; the zoom box follows.
        Call(view, "ShowSide", "Seiten");
        var fitWidth = viewer.Zoom;
        viewer.SetZoomMode(ZoomMode.FitPage);
        Pump();
        Assert.True(viewer.Zoom < fitWidth);
        viewer.SetZoom(1.0);
        Pump();
        Assert.Equal("100 %", Get<TextBlock>(view, "ZoomText").Text);

        // A thumbnail and a bookmark go to their page.
        var thumbs = Get<ListBox>(view, "ThumbList");
        thumbs.SelectedIndex = 2;
        Pump();
        Assert.Equal(2, viewer.CurrentPageIndex);
        var outline = Get<TreeView>(view, "OutlineTree");
        outline.SelectedItem = ((IEnumerable<OutlineItem>)outline.ItemsSource!).ElementAt(1);
        Pump();
        Assert.Equal(1, viewer.CurrentPageIndex);

        // The hand tool drags the view.
        viewer.Tool = ToolMode.Hand;
        var before = viewer.Offset;
        var start = viewer.TranslatePoint(new Point(300, 400), window)!.Value;
        window.MouseDown(start, MouseButton.Left);
        window.MouseMove(start + new Point(0, -150));
        window.MouseUp(start + new Point(0, -150), MouseButton.Left);
        Pump();
        Assert.Equal(before.Y + 150, viewer.Offset.Y, 1);
        window.Close();
    }

    // ---- Open, its rule: a password-protected PDF asks, says so on a wrong password, opens with the right one.

    [AvaloniaFact]
    public void PasswordProtectedPdfAsksAgainAfterAWrongPasswordAndOpensWithTheRightOne()
    {
        using var plain = PdfSession.FromBytes(TestPdf.WithText("Geheim"), "g.pdf");
        var file = TempFile("geheim.pdf", plain.WriteToBytes(new SaveOptions
            { Security = new SecurityOptions { UserPassword = "offen", OwnerPassword = "chef" } }));
        var (window, view) = Start();
        var dialogs = Get<Peldevio.Ui.DialogHost>(view, "Dialogs");
        string Prompt() => dialogs.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "")
            .FirstOrDefault(t => t.Contains("kennwortgeschützt")) ?? "";
        void Answer(string text)
        {
            dialogs.GetLogicalDescendants().OfType<TextBox>().Last().Text = text;
            Key(window, Avalonia.Input.Key.Enter, PhysicalKey.Enter);
        }

        // Cancelling the prompt leaves no document open.
        var open = view.OpenLocalPathAsync(file);
        Assert.True(Pump(() => dialogs.HasOpenDialog));
        Key(window, Avalonia.Input.Key.Escape, PhysicalKey.Escape);
        Assert.True(Pump(() => open.IsCompleted));
        Assert.Null(Session(view));

        open = view.OpenLocalPathAsync(file);
        Assert.True(Pump(() => dialogs.HasOpenDialog));
        Assert.DoesNotContain("falsch", Prompt());
        Answer("falsch");
        Assert.True(Pump(() => Prompt().StartsWith("Das Kennwort war falsch.")), "Ein falsches Kennwort wurde nicht gemeldet.");
        Answer("offen");
        Assert.True(Pump(() => open.IsCompleted));
        var session = Session(view)!;
        Assert.Equal("Geheim", session.GetPageText(session.Pages[0]).Text.Trim());
        // Saving encrypts it again with the password it was opened with.
        Assert.Equal("offen", session.Security!.UserPassword);
        window.Close();
    }

    // ---- Search: Ctrl+F, Enter lists and highlights the hits; F3 / Shift+F3 step; a missing word says so.

    [AvaloniaFact]
    public void CtrlFSearchListsHitsStepsAndSaysWhenNothingIsFound()
    {
        var (window, view) = Start(TempFile("suche.pdf", TestPdf.WithText("Haus Hausbau", "das haus")));
        Pump(() => Session(view) is not null);
        var viewer = Get<DocumentView>(view, "Viewer");
        var count = Get<TextBlock>(view, "SearchCountText");
        var results = Get<ListBox>(view, "SearchResultsList");

        Key(window, Avalonia.Input.Key.F, PhysicalKey.F, RawInputModifiers.Control);
        Assert.True(Get<TextBox>(view, "SearchBox").IsFocused);
        window.KeyTextInput("haus");
        Key(window, Avalonia.Input.Key.Enter, PhysicalKey.Enter);
        Assert.True(Pump(() => count.Text == "1 von 3"), count.Text);
        Assert.Equal(3, results.ItemCount);
        Assert.Equal(3, Get<IReadOnlyList<SearchHit>>(viewer, "_searchHits").Count);
        Assert.Contains("haus", ((SearchHit)results.Items[2]!).Context);

        // F3 and Shift+F3 step from the search box, where Ctrl+F put the keyboard.
        Key(window, Avalonia.Input.Key.F3, PhysicalKey.F3);
        Key(window, Avalonia.Input.Key.F3, PhysicalKey.F3);
        Assert.Equal("3 von 3", count.Text);
        Assert.Same(results.Items[2], Get<SearchHit>(viewer, "_currentHit"));
        // The view scrolled the hit on the second page into sight.
        var second = viewer.SlotOf(Session(view)!.Pages[1]);
        Assert.InRange(second.Top + 100 * DocumentView.DipPerPt * viewer.Zoom, viewer.Offset.Y, viewer.Offset.Y + viewer.Viewport.Height);
        Key(window, Avalonia.Input.Key.F3, PhysicalKey.F3, RawInputModifiers.Shift);
        Assert.Equal("2 von 3", count.Text);

        Get<TextBox>(view, "SearchBox").Text = "Garten";
        Key(window, Avalonia.Input.Key.Enter, PhysicalKey.Enter);
        Assert.True(Pump(() => count.Text == "Keine Treffer"), count.Text);
        Assert.Empty(Get<IReadOnlyList<SearchHit>>(viewer, "_searchHits"));
        window.Close();
    }

    // ---- Search, its rule: the match-case and whole-word boxes of the search panel change the hits shown.

    [AvaloniaFact]
    public void SearchPanelOptionsChangeTheHitsShown()
    {
        var (window, view) = Start(TempFile("optionen.pdf", TestPdf.WithText("Haus Hausbau", "das haus")));
        Pump(() => Session(view) is not null);
        var count = Get<TextBlock>(view, "SearchCountText");
        Call(view, "ShowSearch");
        Get<TextBox>(view, "SearchBox").Text = "Haus";
        Run(() => (Task)Call(view, "RunSearchAsync")!);
        Assert.Equal("1 von 3", count.Text);
        // Ticking a box searches again at once: "Haus" twice with its case, then once as a whole word.
        Get<CheckBox>(view, "MatchCaseBox").IsChecked = true;
        Assert.True(Pump(() => count.Text == "1 von 2"), count.Text);
        Get<CheckBox>(view, "WholeWordBox").IsChecked = true;
        Assert.True(Pump(() => count.Text == "1 von 1"), count.Text);
        Get<CheckBox>(view, "MatchCaseBox").IsChecked = false;
        Assert.True(Pump(() => count.Text == "1 von 2"), count.Text);
        window.Close();
    }

    // ---- View, its rule: the outline is read into the sidebar with its nesting; a file without one says so.

    [AvaloniaFact]
    public void OutlineWithChildrenFillsTheSidebarAndAFileWithoutOneSaysSo()
    {
        SystemFontResolver.Install();
        var doc = new PdfDocument();
        var pages = Enumerable.Range(0, 3).Select(_ => doc.AddPage()).ToList();
        var chapter = doc.Outlines.Add("Kapitel", pages[0]);
        chapter.Outlines.Add("Abschnitt", pages[2]);
        using var ms = new MemoryStream();
        doc.Save(ms, false);

        var (window, view) = Start(TempFile("gliederung.pdf", ms.ToArray()));
        Pump(() => Session(view) is not null);
        var tree = Get<TreeView>(view, "OutlineTree");
        var items = ((IEnumerable<OutlineItem>)tree.ItemsSource!).ToList();
        Assert.Equal("Kapitel", Assert.Single(items).Title);
        var child = Assert.Single(items[0].Children);
        Assert.Equal(("Abschnitt", 2), (child.Title, child.PageIndex));
        Assert.False(Get<TextBlock>(view, "NoBookmarksText").IsVisible);
        Call(view, "ShowSide", "Lesezeichen");
        tree.SelectedItem = child;
        Pump();
        Assert.Equal(2, Get<DocumentView>(view, "Viewer").CurrentPageIndex);

        Run(() => view.OpenLocalPathAsync(TempFile("ohne.pdf", TestPdf.WithText("A"))));
        Assert.Empty((IEnumerable<OutlineItem>)tree.ItemsSource!);
        Assert.True(Get<TextBlock>(view, "NoBookmarksText").IsVisible);
        window.Close();
    }

    // ---- Select and copy: the text tool marks text by dragging over it; Ctrl+C puts it on the clipboard.

    [AvaloniaFact]
    public void TextToolSelectsTextAndCtrlCCopiesIt()
    {
        var (window, view) = Start(TempFile("markieren.pdf", TestPdf.WithText("Kopiere mich bitte")));
        var viewer = Get<DocumentView>(view, "Viewer");
        Pump(() => Session(view) is { } s && viewer.ViewFor(s.Pages[0]) is not null);
        var page = Session(view)!.Pages[0];
        var boxes = Session(view)!.GetPageText(page).Boxes;
        var overlay = viewer.ViewFor(page)!.Overlay;
        // From the left of the first letter to the right of the last, through the line's middle.
        Point At(double x, double y) => overlay.TranslatePoint(new Point(x, y), window)!.Value;
        double mid = boxes[0].Y + boxes[0].Height / 2;
        viewer.Tool = ToolMode.TextSelect;
        window.MouseDown(At(boxes[0].X + 0.5, mid), MouseButton.Left);
        window.MouseMove(At(boxes[^1].Right - 0.5, mid));
        window.MouseUp(At(boxes[^1].Right - 0.5, mid), MouseButton.Left);
        Pump();
        Assert.Equal("Kopiere mich bitte", viewer.GetSelectedText().Trim());

        Key(window, Avalonia.Input.Key.C, PhysicalKey.C, RawInputModifiers.Control);
        var copied = Run(() => window.Clipboard!.TryGetTextAsync());
        Assert.Equal("Kopiere mich bitte", copied?.Trim());
        window.Close();
    }
}
