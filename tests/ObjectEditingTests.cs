/*
 * Drives object editing end to end on a headless Avalonia window. Each test writes a one-page PDF
 * into its own temporary folder and starts the app on it through Open. It then sends synthetic
 * mouse and key input, with positions given in page-overlay coordinates and converted to window
 * coordinates. Assertions check the page's object list, the session's undo history and dirty flag,
 * and, after a save, the written file read back with PDFsharp or PdfSession. The folder is deleted
 * in Dispose, so the failed-save test, which deletes it early, has to recreate it before
 * returning.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using PdfSharp.Pdf.IO;
using Peldevio.Ui;
using SymeVel.App;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using Xunit;
using static SymeVel.Tests.AppHarness;

namespace SymeVel.Tests;

/// <summary>Objects on pages with the editing tools, undo/redo, save with and without embedding.</summary>
public class ObjectEditingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a folder of its own.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("symevel-editing").FullName;

    /// <summary>
    /// Recursive delete; it throws if the folder is already gone.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Starts the app on a one-page file with one line of text, as the program does with a path.</summary>
    private (Window Window, MainView View, DocumentView Viewer, PdfSession Session, string File) Open()
    {
        var file = Path.Combine(_dir, "vertrag.pdf");
        File.WriteAllBytes(file, TestPdf.WithText("Der alte Vertrag"));
        var (window, view) = Start(file);
        var viewer = Get<DocumentView>(view, "Viewer");
        // Waits until the session exists and its first page has a view, because At and every mouse
        // helper need that view's overlay.
        Assert.True(Pump(() => viewer.Session is { } s && viewer.ViewFor(s.Pages[0]) != null), "Die Datei wurde nicht geöffnet.");
        return (window, view, viewer, viewer.Session!, file);
    }

    /// <summary>
    /// Headless mouse events take window positions, so a point in the first page's overlay is
    /// translated into the window; the null-forgiving operators assume the page view is realised
    /// and shares the window's visual tree.
    /// </summary>
    private static Point At(Window window, DocumentView viewer, double x, double y) =>
        viewer.ViewFor(viewer.Session!.Pages[0])!.Overlay.TranslatePoint(new Point(x, y), window)!.Value;

    private static void Drag(Window window, DocumentView viewer, double x0, double y0, double x1, double y1)
    {
        // Both ends are converted first; the left button is held through a move to the midpoint
        // and a move to the end before it is released.
        Point a = At(window, viewer, x0, y0), b = At(window, viewer, x1, y1);
        window.MouseDown(a, MouseButton.Left);
        window.MouseMove(new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2), RawInputModifiers.LeftMouseButton);
        window.MouseMove(b, RawInputModifiers.LeftMouseButton);
        window.MouseUp(b, MouseButton.Left);
        Pump();
    }

    private static void Click(Window window, DocumentView viewer, double x, double y)
    {
        var p = At(window, viewer, x, y);
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        Pump();
    }

    /// <summary>
    /// Press and release carry the same modifiers, then pending UI work is pumped so the shortcut's
    /// effect is visible to the next assertion.
    /// </summary>
    private static void Key(Window window, PhysicalKey key, RawInputModifiers mods = RawInputModifiers.None)
    {
        window.KeyPressQwerty(key, mods);
        window.KeyReleaseQwerty(key, mods);
        Pump();
    }

    /// <summary>Text typed into the inline editor that the tool opened; the editor has to hold the focus.</summary>
    private static void Type(Window window, DocumentView viewer, string text)
    {
        // The text only reaches the editor if it has focus, so the wait comes first. The Escape
        // afterwards ends the edit, and the assertions after each call show the typed text was
        // kept.
        Assert.True(Pump(() => Get<TextBox?>(viewer, "_editor")?.IsFocused == true), "Der Texteditor hat keinen Fokus.");
        window.KeyTextInput(text);
        Key(window, PhysicalKey.Escape);
    }

    private static List<string> AnnotationKinds(string file)
    {
        // Import mode reads the saved file, and disposing it releases the handle before the next
        // save writes the same path.
        using var doc = PdfReader.Open(file, PdfDocumentOpenMode.Import);
        // Lists the /Subtype name of each annotation on the first page, for example "/FreeText".
        return doc.Pages[0].Annotations.Cast<PdfSharp.Pdf.Annotations.PdfAnnotation>()
            .Select(a => a.Elements.GetName("/Subtype")).ToList();
    }

    [AvaloniaFact]
    public void ToolsAddMoveDuplicateDeleteAndUndoObjects()
    {
        var (window, view, viewer, session, _) = Open();
        var objects = session.Pages[0].Objects;

        Call(view, "OnToolClick", ToolMode.AddText);
        Click(window, viewer, 100, 300);
        Type(window, viewer, "Hallo Welt");
        // Exactly one object must exist, and it must be a TextObject.
        var text = Assert.IsType<TextObject>(Assert.Single(objects));
        Assert.Equal("Hallo Welt", text.Text);
        // The ribbon's font size and font menus change the selected text.
        Call(view, "ApplyFontSize", 24.0);
        Call(view, "ApplyFontFamily", "Courier New");
        Assert.Equal((24.0, "Courier New"), (text.FontSize, text.FontFamily));

        Call(view, "OnToolClick", ToolMode.Rectangle);
        Drag(window, viewer, 300, 250, 400, 320);
        // The rectangle is the second object, after the text box.
        var rect = Assert.IsType<ShapeObject>(objects[1]);
        Assert.Equal(ShapeKind.Rectangle, rect.Kind);
        // The drag spans 300 to 400 in overlay units and the bounds width is 100 within 0.5, so
        // overlay and object coordinates match one to one here.
        Assert.Equal(100, rect.Bounds.Width, 0.5);
        Call(view, "ApplyStrokeWidth", 6.0);
        Assert.Equal(6, rect.StrokeWidth);

        // Move by dragging the body, then duplicate and delete with the keys.
        Drag(window, viewer, 350, 285, 350, 385);
        Assert.Equal(350, rect.Bounds.Y, 0.5);
        // Ctrl+D adds a copy, giving 3 objects; Delete then removes one, giving 2.
        Key(window, PhysicalKey.D, RawInputModifiers.Control);
        Assert.Equal(3, objects.Count);
        Key(window, PhysicalKey.Delete);
        Assert.Equal(2, objects.Count);

        // Undo walks back: delete, duplicate, move; redo brings the move again.
        Key(window, PhysicalKey.Z, RawInputModifiers.Control);
        Key(window, PhysicalKey.Z, RawInputModifiers.Control);
        Key(window, PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal(2, objects.Count);
        Assert.Equal(250, objects[1].Bounds.Y, 0.5);
        Key(window, PhysicalKey.Y, RawInputModifiers.Control);
        Assert.Equal(350, objects[1].Bounds.Y, 0.5);
        window.Close();
    }

    [AvaloniaFact]
    public void SaveWritesAnnotationsOrPageContentAsFestEinbettenSays()
    {
        var (window, view, viewer, session, file) = Open();
        // Starts stamp placement with a label and a colour value; the next click on the page
        // places it.
        Call(view, "BeginStamp", "Geprüft", 0x16A34Au);
        Click(window, viewer, 300, 400);
        Assert.True(Assert.IsType<TextObject>(Assert.Single(session.Pages[0].Objects)).IsStamp);

        // "Fest einbetten" off: Ctrl+S writes the file it was opened from, the stamp as an annotation.
        Call(view, "ToggleEmbed");
        Key(window, PhysicalKey.S, RawInputModifiers.Control);
        Assert.True(Pump(() => !session.IsDirty), "Nicht gespeichert.");
        Assert.Equal(["/FreeText"], AnnotationKinds(file));

        // On again (the setting's default): the stamp is drawn into the page.
        Call(view, "ToggleEmbed");
        // The previous save left the session clean; marking it dirty again makes the second Ctrl+S
        // save and makes the wait for a clean session meaningful.
        session.MarkDirty();
        Key(window, PhysicalKey.S, RawInputModifiers.Control);
        Assert.True(Pump(() => !session.IsDirty), "Nicht gespeichert.");
        Assert.Empty(AnnotationKinds(file));
        using var saved = PdfSession.Open(file);
        // The page text holds the label in capitals, so the embedded stamp is drawn upper-case.
        Assert.Contains("GEPRÜFT", saved.GetPageText(saved.Pages[0]).Text);
        window.Close();
    }

    [AvaloniaFact]
    public void OverwriteCoversTheTextSegmentAndTypingReplacesIt()
    {
        var (window, view, viewer, session, _) = Open();
        Call(view, "OnToolClick", ToolMode.ReplaceText);
        // Nothing to overwrite on empty paper: no editor, no object.
        Click(window, viewer, 300, 500);
        Assert.False(viewer.IsEditingText);

        // TestPdf draws its line at x 72, baseline 100, in 14 pt.
        Click(window, viewer, 90, 96);
        Assert.Equal("Der alte Vertrag", Get<TextBox>(viewer, "_editor").Text);
        Type(window, viewer, "Der neue Vertrag");
        var cover = Assert.IsType<TextObject>(Assert.Single(session.Pages[0].Objects));
        Assert.Equal("Der neue Vertrag", cover.Text);
        Assert.Equal(0xFFFFFFu, cover.Background);
        Assert.Equal(14, cover.FontSize, 0.5);
        // The cover has to start left of the text's x 72 (below 73) and reach past the baseline at
        // 100.
        Assert.True(cover.Bounds.X < 73 && cover.Bounds.Bottom > 100, $"Die Abdeckung {cover.Bounds} deckt den Text nicht.");
        // The new undo step carries this description.
        Assert.Equal("Text überschreiben", session.History.UndoDescription);
        window.Close();
    }

    [AvaloniaFact]
    public void InlineEditCommitsOnlyRealChanges()
    {
        var (window, view, viewer, session, _) = Open();
        var objects = session.Pages[0].Objects;
        // A new box left empty leaves nothing behind.
        Call(view, "OnToolClick", ToolMode.AddText);
        Click(window, viewer, 100, 300);
        // Whitespace only counts as empty, so nothing is added.
        Type(window, viewer, "   ");
        Assert.Empty(objects);

        // The object is added through the session directly, and the history version is captured so
        // that any new undo step would show as a change.
        var t = new TextObject { Text = "Alt", Bounds = new RectD(100, 300, 150, 20) };
        session.AddObject(session.Pages[0], t);
        var steps = session.History.Version;
        // Unchanged text commits nothing.
        viewer.BeginTextEdit(viewer.ViewFor(session.Pages[0])!, t, false);
        Pump();
        // Ends the edit with commit; the version staying equal proves no step was recorded.
        viewer.EndTextEdit(true);
        Assert.Equal(steps, session.History.Version);
        // Emptied text removes the box, undoably.
        viewer.BeginTextEdit(viewer.ViewFor(session.Pages[0])!, t, false);
        Pump();
        // The editor's text is cleared directly, without key input.
        Get<TextBox>(viewer, "_editor").Text = "";
        viewer.EndTextEdit(true);
        Assert.Empty(objects);
        session.History.Undo();
        // Undo restores the same instance, not a copy.
        Assert.Same(t, Assert.Single(objects));
        window.Close();
    }

    [AvaloniaFact]
    public void FailedSaveShowsAnErrorAndKeepsTheChanges()
    {
        var (window, view, viewer, session, file) = Open();
        Call(view, "OnToolClick", ToolMode.Ellipse);
        Drag(window, viewer, 100, 200, 200, 260);
        Assert.True(session.IsDirty);
        // The folder the file came from is gone: the write fails.
        Directory.Delete(_dir, true);
        // Started without waiting, because the error dialog has to be answered before the task can
        // finish.
        var save = (Task<bool>)Call(view, "SaveDocumentAsync", false)!;
        var dialogs = Get<DialogHost>(view, "Dialogs");
        Assert.True(Pump(() => dialogs.HasOpenDialog), "Kein Fehlerdialog.");
        // Accepting the dialog lets the save finish; its result is false and the session stays
        // dirty.
        dialogs.AcceptTop();
        Assert.False(Run(() => save));
        Assert.True(session.IsDirty);
        // Recreated so that Dispose finds the folder.
        Directory.CreateDirectory(_dir);
        window.Close();
    }
}
