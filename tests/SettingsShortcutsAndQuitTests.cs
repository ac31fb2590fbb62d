/*
 * Covers view settings kept across restarts, the About and shortcut dialogs, the shortcut list
 * shipped as an asset, and the unsaved-changes prompt on quit. Settings tests work on the real
 * settings file in the platform data folder and swap SymeVelApp.Settings by reflection, so a newly
 * built MainView reads the reloaded values. In finally they restore the file, the settings and the
 * palette. Buttons are clicked with the headless mouse at their centres, and dialog contents are
 * compared as the texts of visible TextBlocks.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using PdfSharp.Pdf.IO;
using SymeVel.App;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Session;
using Xunit;
using static SymeVel.Tests.AppHarness;

namespace SymeVel.Tests;

/// <summary>View settings kept across restarts; About, shortcuts and quit.</summary>
public class SettingsShortcutsAndQuitTests
{
    private static string SettingsFile => Path.Combine(Platform.Current.DataDirectory, "einstellungen.json");

    /// <summary>
    /// Replaces the app's static Settings value through reflection.
    /// </summary>
    private static void UseSettings(AppSettings settings) =>
        typeof(SymeVelApp).GetProperty(nameof(SymeVelApp.Settings))!.SetValue(null, settings);

    private static string SamplePdf() => TempFile("beispiel.pdf", TestPdf.WithText("Seite eins", "Seite zwei"));

    /// <summary>Clicks the button that shows <paramref name="text"/> with the headless mouse, as a user does.</summary>
    private static void Click(Window window, string text, Control? within = null)
    {
        // A button matches by its string content or by any TextBlock inside it, and only if
        // visible; First throws if none matches.
        var button = (within ?? window).GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible
            && (b.Content as string == text || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text)));
        var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Pump();
    }

    private static IEnumerable<string> Texts(Control root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "");

    [AvaloniaFact]
    public void ViewChoicesWindowSizeAndRecentFilesComeBackAfterRestart()
    {
        var file = SamplePdf();
        // Started with a relative path, as from a terminal.
        var (window, view) = Start(Path.GetRelativePath(Environment.CurrentDirectory, file));
        Assert.True(Pump(() => Get<PdfSession?>(view, "_session") is not null));
        try
        {
            // The user's clicks in ANSICHT.
            Call(view, "ToggleSidebar");
            Call(view, "ToggleProperties");
            Call(view, "SwitchUiTheme", "Dark");
            Call(view, "ApplyCanvasTheme", true);
            window.Width = 1010; window.Height = 640;
            Pump();
            // Closing the window writes the settings, which Load reads back next.
            window.Close();
            Pump();

            // Restart: the app loads the settings file and builds a new window from it.
            var settings = AppSettings.Load();
            Assert.Equal("Dark", settings.Theme);
            Assert.Equal(file, settings.Recent[0].Path);
            UseSettings(settings);
            // A new view and window built from the reloaded settings stand for the restart.
            var again = new MainView(file);
            var window2 = new MainWindow(again);
            window2.Show();
            Assert.True(Pump(() => Get<PdfSession?>(again, "_session") is not null));
            Assert.Equal((1010d, 640d), (window2.Width, window2.Height));
            // One toggle each hid both panes, and they stay hidden after the restart.
            Assert.False(Get<Border>(again, "_sidebar").IsVisible || Get<Border>(again, "_propertiesPane").IsVisible);
            var canvas = (Panel)Get<DocumentView>(again, "Viewer").Parent!;
            // The canvas is the viewer's parent panel; its solid background colour is compared.
            Assert.Equal(Color.Parse("#C9CED6"), ((ISolidColorBrush)canvas.Background!).Color);

            // The maximised state is kept too.
            window2.WindowState = WindowState.Maximized;
            // Closing while maximised stores that state.
            window2.Close();
            Assert.True(AppSettings.Load().WindowMaximized);
        }
        finally
        {
            // Deletes the test's settings file, reloads defaults into the app and resets the
            // palette, so later tests start from defaults.
            File.Delete(SettingsFile);
            UseSettings(AppSettings.Load());
            Peldevio.Ui.Palette.Apply(Application.Current!, Peldevio.Ui.Palette.Neon);
        }
    }

    [AvaloniaFact]
    public void MissingBrokenOrPartialSettingsFileGivesDefaults()
    {
        // Any existing settings file is kept and written back in finally.
        var before = File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : null;
        try
        {
            File.Delete(SettingsFile);
            Assert.Equal("Neon", AppSettings.Load().Theme);
            // Truncated JSON, a null literal, an array and an empty file all fall back to every
            // default.
            foreach (var broken in new[] { "{ \"Theme\": \"Dark\", ", "null", "[1,2]", "" })
            {
                File.WriteAllText(SettingsFile, broken);
                var loaded = AppSettings.Load();
                Assert.True(loaded.Theme == "Neon" && loaded.ShowSidebar && loaded.Recent.Count == 0, broken);
            }
            // Values absent from the file keep their defaults; present ones are read.
            File.WriteAllText(SettingsFile, "{ \"LightCanvas\": true }");
            var partial = AppSettings.Load();
            // Only LightCanvas comes from the file; ShowProperties stays true and WindowWidth
            // stays 1360.
            Assert.True(partial.LightCanvas && partial.ShowProperties && partial.WindowWidth == 1360);
            // Saving over a broken file writes a readable one.
            File.WriteAllText(SettingsFile, "{{{");
            // Save replaces the unreadable file with one that Load reads.
            new AppSettings { Theme = "Dark" }.Save();
            Assert.Equal("Dark", AppSettings.Load().Theme);
        }
        finally
        {
            if (before is null) File.Delete(SettingsFile); else File.WriteAllText(SettingsFile, before);
        }
    }

    [AvaloniaFact]
    public void AboutShowsVersionAndPlatformAndShortcutsShowTheShippedList()
    {
        var (window, view) = Start();
        var dialogs = Get<Control>(view, "Dialogs");
        Call(view, "ShowBackstage");
        Pump();
        // The About dialog opens from the file menu and shows the version and platform name.
        Click(window, "Über SymeVel");
        Assert.Contains($"Version {UpdateService.DisplayVersion} · {Platform.Current.Name}", Texts(dialogs));
        Click(window, "OK", dialogs);

        Click(window, "Tastenkürzel");
        var shown = Texts(dialogs).ToList();
        Assert.Contains("Strg+Umschalt+S", shown);
        Assert.Contains("Datei-Menü schließen", shown);
        window.Close();
    }

    /// <summary>Every shortcut Shortcuts.md lists is one the key handler takes, and it takes no other.</summary>
    [AvaloniaFact]
    public void ShortcutsFileListsExactlyTheKeysTheHandlerTakes()
    {
        // Reads the shortcut list from the app's embedded assets.
        using var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://SymeVel.App/Assets/Shortcuts.md"));
        var listed = new List<(string Section, KeyGesture Gesture)>();
        string section = "";
        foreach (var line in new StreamReader(stream).ReadToEnd().Split('\n').Select(l => l.Trim()))
        {
            // A heading line starts a new section; a table line contributes its first cell.
            if (line.StartsWith('#')) section = line.TrimStart('#').Trim();
            var cell = line.StartsWith('|') ? line.Split('|')[1].Trim() : "";
            // Skips lines without a cell, the "Taste" header and the dash separator rows.
            if (cell is "" or "Taste" || cell.StartsWith('-')) continue;
            // German key names become Avalonia gesture syntax: for example "Strg+0" becomes
            // "Ctrl+D0" and "Esc" becomes "Escape".
            listed.Add((section, KeyGesture.Parse(cell.Replace("Strg", "Ctrl").Replace("Umschalt", "Shift")
                .Replace("Plus", "OemPlus").Replace("Minus", "OemMinus").Replace("+0", "+D0").Replace("Esc", "Escape"))));
        }
        // A minimum count catches a list that failed to parse.
        Assert.True(listed.Count >= 15);

        var (window, view) = Start(SamplePdf());
        Assert.True(Pump(() => Get<PdfSession?>(view, "_session") is not null));
        var dialogs = Get<Peldevio.Ui.DialogHost>(view, "Dialogs");
        bool Handled(KeyGesture g)
        {
            // Builds a KeyDown event and sends it to the view's preview handler directly; Handled
            // shows whether the handler took the key.
            var e = new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = g.Key, KeyModifiers = g.KeyModifiers };
            Call(view, "OnPreviewKeyDown", view, e);
            Pump();
            while (dialogs.CancelTop()) Pump();
            // Ctrl+F puts the focus into the search box; the next key comes from the page again.
            Get<DocumentView>(view, "Viewer").Focus();
            return e.Handled;
        }

        // Keys the list does not name stay unhandled (Shift alone does not make another shortcut).
        var mods = new[] { KeyModifiers.None, KeyModifiers.Control };
        // A–Z, 0–9, F1–F12, plus, minus and Escape are 51 keys; with no modifier and with Ctrl
        // that gives 102 gestures, less the listed ones.
        var keys = Enumerable.Range((int)Key.A, 26).Concat(Enumerable.Range((int)Key.D0, 10)).Concat(Enumerable.Range((int)Key.F1, 12))
            .Select(k => (Key)k).Append(Key.OemPlus).Append(Key.OemMinus).Append(Key.Escape);
        var unlisted = keys.SelectMany(k => mods.Select(m => new KeyGesture(k, m)))
            .Where(g => !listed.Any(l => l.Gesture.Equals(g)));
        var handledUnlisted = unlisted.Where(Handled).ToList();
        Assert.Empty(handledUnlisted);

        // Each listed key is handled; Esc only while the file menu is open, which it closes.
        foreach (var (where, gesture) in listed)
        {
            // Keys listed in this section only work while the file menu is open, so it is opened
            // first.
            if (where == "Im Datei-Menü") Call(view, "ShowBackstage");
            Assert.True(Handled(gesture), gesture.ToString());
            // After every key the file menu must be closed: Esc closes it, and the other keys
            // never open it.
            Assert.False(Get<Panel>(view, "_backstageLayer").IsVisible);
        }
        window.Close();
    }

    /// <summary>Closing the window with a changed document asks; each answer does what it says.</summary>
    [AvaloniaTheory]
    [InlineData("Abbrechen")]
    [InlineData("Nicht speichern")]
    [InlineData("Speichern")]
    public void QuittingWithUnsavedChangesAsksAndEachAnswerDoesWhatItSays(string answer)
    {
        var file = SamplePdf();
        var original = File.ReadAllBytes(file);
        var (window, view) = Start(file);
        Assert.True(Pump(() => Get<PdfSession?>(view, "_session") is not null));
        // The rotation makes the document dirty, so closing has to ask.
        Call(view, "RotateTargets", 90);
        bool closed = false;
        window.Closed += (_, _) => closed = true;

        window.Close();
        Pump();
        Assert.Contains("Änderungen speichern?", Texts(Get<Control>(view, "Dialogs")));
        Click(window, answer, Get<Control>(view, "Dialogs"));
        // Waits up to 5000 for the window to close; after cancelling there is no close to wait
        // for.
        Assert.True(Pump(() => closed || answer == "Abbrechen", 5000));

        Assert.Equal(answer != "Abbrechen", closed);
        using var saved = PdfReader.Open(file, PdfDocumentOpenMode.Import);
        // Only "Speichern" writes the rotation; the other answers leave the file byte for byte
        // unchanged.
        Assert.Equal(answer == "Speichern" ? 90 : 0, saved.Pages[0].Rotate);
        if (answer != "Speichern") Assert.Equal(original, File.ReadAllBytes(file));
        if (answer == "Abbrechen")
        {
            Assert.True(Get<PdfSession>(view, "_session").IsDirty);
            // Started without waiting; the same question is answered below, and the window then
            // closes.
            Call(view, "QuitAsync");     // The file menu's "Beenden" asks the same way.
            Pump();
            Click(window, "Nicht speichern", Get<Control>(view, "Dialogs"));
            Assert.True(Pump(() => closed));
        }
    }

    /// <summary>A new document has nowhere to be saved; a save that does not happen keeps the window open.</summary>
    [AvaloniaFact]
    public void QuittingKeepsTheWindowWhenTheSaveDoesNotHappen()
    {
        var (window, view) = Start();
        // A new document has no file path yet.
        Run(() => (Task)Call(view, "NewAsync")!);
        bool closed = false;
        window.Closed += (_, _) => closed = true;
        window.Close();
        Pump();
        Click(window, "Speichern", Get<Control>(view, "Dialogs"));
        // The condition is never true, so the full timeout passes before the assertions, leaving
        // time for a close to happen.
        Pump(() => false, 300);
        Assert.False(closed);
        Assert.True(Get<PdfSession>(view, "_session").IsDirty);
    }
}
