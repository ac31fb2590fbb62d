/*
 * Headless UI tests that start the whole app. One opens a two-page file given at start and checks
 * the painted frame; the other starts without a file and opens an entry from the start screen's
 * recent list.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using SymeVel.App;
using SymeVel.App.Services;
using Avalonia.Headless.XUnit;
using Xunit;
using SymeVel.App.Viewer;
using SymeVel.Core.Session;
using static SymeVel.Tests.AppHarness;

namespace SymeVel.Tests;

public class AppStartTests
{
    [AvaloniaFact]
    public void StartupFileIsOpenedAndItsFirstPageRendered()
    {
        var (window, view) = Start(TempFile("beispiel.pdf", TestPdf.WithText("Seite eins", "Seite zwei")));
        var viewer = Get<DocumentView>(view, "Viewer");
        // Rendering is asynchronous, so this waits until the first page has a view and that view
        // holds its private base bitmap.
        Assert.True(Pump(() => viewer.Session is { } s && viewer.ViewFor(s.Pages[0]) is { } pv
            && Get<object?>(pv, "_baseBitmap") is not null), "Die erste Seite wurde nicht gerendert.");
        Assert.Equal(2, Get<PdfSession>(view, "_session").Pages.Count);

        // The rendered frame shows the page's black text on the white page.
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        var pixels = new int[buffer.Size.Width * buffer.Size.Height];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address, pixels, 0, pixels.Length);
        // The alpha byte is masked off: pure white must appear, and some pixel must have a masked
        // value below 0x202020, as the black text gives.
        Assert.Contains(pixels, p => (p & 0xFFFFFF) == 0xFFFFFF);
        Assert.Contains(pixels, p => (p & 0xFFFFFF) < 0x202020);
        window.Close();
    }

    // ---- Start without a file shows the start screen with the recent files; a recent entry opens.

    [AvaloniaFact]
    public void StartScreenListsRecentFilesAndOpensOne()
    {
        var file = TempFile("zuletzt.pdf", TestPdf.WithText("Zuletzt"));
        // Added before Start so that the start screen can list it.
        SymeVelApp.Settings.AddRecent(new RecentFile { Name = "zuletzt.pdf", Path = file });
        var (window, view) = Start();
        Assert.True(Get<Panel>(view, "_emptyState").IsVisible);
        var row = Get<StackPanel>(view, "_emptyRecent").Children.OfType<Button>()
            .First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "zuletzt.pdf"));
        // Raises Click directly instead of simulating pointer input.
        row.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Opening runs asynchronously, so the UI thread is pumped until a session exists.
        Assert.True(Pump(() => Get<PdfSession?>(view, "_session") is not null), "Der Eintrag der zuletzt verwendeten Dateien öffnete nichts.");
        Assert.False(Get<Panel>(view, "_emptyState").IsVisible);
        Assert.Equal("zuletzt.pdf", Get<PdfSession?>(view, "_session")!.DisplayName);
        window.Close();
    }
}
