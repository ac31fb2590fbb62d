/*
 * Carries out the main view's user commands. Colour pickers recolour the tool defaults, the saved
 * settings and any matching selected objects. Image, stamp and quick-text commands store a pending
 * object in Viewer.Defaults and switch the viewer to a placement tool, and a later click places
 * it. The page context menu, view toggles and keyboard shortcuts call the viewer and the current
 * session, and most settings changes are saved at once. File pickers and byte read/write helpers
 * underlie open, save and image insertion, and they turn picker failures into an error message
 * plus an empty or null result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using SymeVel.App.Controls;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Session;

namespace SymeVel.App;

public sealed partial class MainView : UserControl
{
    #region Kolorowe przyciski narzędzi · logo

    /// Otwiera wbudowaną paletę przy przycisku narzędzia. what: "text" tekst, "stroke" obrys/kreska, "fill" wypełnienie.
    /// Zmiana od razu dotyczy trybu i zaznaczonego obiektu (z jednym cofnięciem), a przycisk pokazuje nowy kolor.
    private void PickDefaultColor(Control target, string what)
    {
        // Only the fill palette offers a "none" entry, so only "fill" can receive a null colour,
        // which means no fill.
        ColorPalette.Show(target, none: what == "fill" ? "Keine Füllung" : null, onPick: c =>
        {
            // A null pick leaves v null. The text and stroke cases then match nothing, but
            // settings are still saved and the UI refreshed.
            uint? v = c is { } cc ? Av.ToRgb(cc) : null;
            var d = Viewer.Defaults;
            switch (what)
            {
                case "text" when v is { } t:
                    d.TextColor = t; _settings.TextColor = t;
                    ModifySelected<TextObject>(o => o.Color = t, "Textfarbe ändern");
                    break;
                case "stroke" when v is { } k:
                    // With a markup tool active, only the highlight colour changes. Otherwise ink
                    // and shape colours are set together. Selected ink, shape and markup objects
                    // are recoloured either way.
                    if (ToolInfo.IsMarkup(Viewer.Tool)) { d.HighlightColor = k; _settings.HighlightColor = k; }
                    else { d.InkColor = d.ShapeColor = k; _settings.InkColor = _settings.ShapeColor = k; }
                    // The session call is made only when at least one matching object is selected,
                    // so an empty selection adds no undo step.
                    if (_session is not null && Selected().Where(i => i.Object is InkObject or ShapeObject or MarkupObject).ToList() is { Count: > 0 } sel)
                        _session.ModifyObjects(sel, o =>
                        {
                            if (o is InkObject ink) ink.Color = k;
                            else if (o is ShapeObject sh) sh.StrokeColor = k;
                            else if (o is MarkupObject mk) mk.Color = k;
                        }, "Farbe ändern");
                    break;
                case "fill":
                    d.ShapeFill = v;
                    // Only rectangles and ellipses that are not whiteout boxes take a fill. Lines,
                    // arrows and whiteouts in the selection are left as they are.
                    if (_session is not null && Selected().Where(i => i.Object is ShapeObject { IsWhiteout: false, Kind: ShapeKind.Rectangle or ShapeKind.Ellipse }).ToList() is { Count: > 0 } rows)
                        _session.ModifyObjects(rows, o => ((ShapeObject)o).FillColor = v, "Füllung ändern");
                    break;
            }
            // Runs after every branch, so the settings file is rewritten even when no object
            // changed.
            _settings.Save();
            UpdateColorButtons();
            RebuildProperties();
        }, mobile: _mobile);
    }

    /// <summary>
    /// Moves the object to the top or bottom of its page's stacking order.
    /// </summary>
    private void Reorder(bool toFront)
    {
        // Works only when exactly one object is selected. With none or several selected, nothing
        // happens.
        if (_session is null || Viewer.SelectedObjects.Count != 1) return;
        var s = Viewer.SelectedObjects[0];
        _session.ReorderObject(s.Page, s.Object, toFront);
    }

    #endregion

    #region Bilder · stemple · platzierkliki

    private async System.Threading.Tasks.Task InsertImageAsync()
    {
        if (_session is null) return;
        // A null result covers both a cancelled picker and a picker that failed, which has already
        // shown its own error.
        var files = await PickFileAsync("Bild einfügen", ImageType);
        if (files is null) return;
        try
        {
            // Reading, format conversion and size detection share one try, so any failure among
            // them ends in the same message and no placement starts.
            var bytes = ImageLoader.ToPdfCompatible(await ReadAllAsync(files));
            var (w, h) = ImageLoader.GetPixelSize(bytes);
            // The default width follows the pixel width but is clamped. For example, 400 px gives
            // 300, clamped to 260, and 50 px gives 37.5, raised to 60.
            BeginPlaceImage(new PendingImage { Data = bytes, PixelWidth = w, PixelHeight = h, DefaultWidth = Math.Clamp(w * 0.75, 60, 260) });
        }
        catch (Exception ex)
        {
            await ShowError("Das Bild konnte nicht geladen werden.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Shared by pictures and signatures. The pending image stays in the viewer defaults until the
    /// placement tool uses it.
    /// </summary>
    private void BeginPlaceImage(PendingImage img)
    {
        // Leaves field design mode first, because placement runs on the normal page tool.
        if (Viewer.DesignMode) SetDesignMode(false);
        Viewer.Defaults.PendingImage = img; Viewer.Tool = ToolMode.PlaceImage;
        SyncToolButtons();
        SetStatus(img.IsSignature
            ? (_mobile ? "Unterschrift: an die gewünschte Stelle tippen" : "Unterschrift: Klicken zum Platzieren oder Rahmen ziehen · Esc bricht ab")
            : (_mobile ? "Bild: an die gewünschte Stelle tippen" : "Bild: Klicken zum Platzieren oder Rahmen ziehen · Esc bricht ab"));
        // On desktop, focus goes to the viewer so its key handling gets the Esc the hint mentions.
        // Mobile skips this.
        if (!_mobile) Viewer.Focus();
    }

    /// <summary>
    /// Builds the stamp menu as label/action pairs. An entry with a null action carries no command.
    /// </summary>
    private (string Label, Action? Action)[] StampItems()
    {
        var l = new List<(string, Action?)>();
        foreach (var (text, color) in Stamps)
        {
            // Labels are upper-cased. The stored text keeps the case from Stamps, and
            // SizeTextToContent upper-cases it again for stamps when measuring.
            l.Add((text.ToUpperInvariant(), () =>
            {
                // The date is read each time the item runs, not when the menu is built, so a menu
                // kept open past midnight still uses the current day.
                var content = text == "Eingegangen" ? $"{text} {DateTime.Today:dd.MM.yyyy}" : text;
                BeginStamp(content, color);
            }));
        }
        l.Add(("-", null));
        l.Add(("Eigener Stempel …", async () =>
        {
            var t = await Dialogs.InputAsync("Eigener Stempel", "Stempeltext:", "Bezahlt");
            // Blank or cancelled input places nothing. A custom stamp always uses this one fixed
            // colour.
            if (!string.IsNullOrWhiteSpace(t)) BeginStamp(t, 0x7C3AED);
        }));
        return l.ToArray();
    }

    /// <summary>
    /// Does nothing without an open document. Otherwise it builds a bordered, centred stamp and
    /// hands it to the same placement path as quick text.
    /// </summary>
    private void BeginStamp(string text, uint color)
    {
        if (_session is null) return;
        var stamp = new TextObject
        {
            Text = text, IsStamp = true, Bold = true, FontFamily = "Arial", FontSize = 20,
            Color = color, BorderColor = color, BorderWidth = 2.5, CornerRadius = 5, Align = TextAlign.Center, Padding = 5,
        };
        // Stamp sizing: pad = 5 + 2.5 = 7.5, so width = text width + 15 + 30 and height = text
        // height + 15 + 8.
        SizeTextToContent(stamp, extra: 30);
        PlaceText(stamp, _mobile ? "Stempel: an die gewünschte Stelle tippen" : "Stempel: Klicken zum Platzieren · Esc bricht ab");
    }

    /// Ruje obiektowi tekstowemu rozmiar dopasowany do treści (używane przy stemplach i szybkim tekście).
    private static void SizeTextToContent(TextObject t, double extra)
    {
        // Stamps are measured in upper case to match how the menu shows them. Other text is
        // measured as typed.
        var ft = ObjectDrawing.CreateText(t, t.IsStamp ? t.Text.ToUpperInvariant() : t.Text, 2000);
        // The border width counts as padding only when a border colour is set.
        var pad = t.Padding + (t.BorderColor is not null ? t.BorderWidth : 0);
        // The bounds start at the origin. Only the size matters here, because the position comes
        // from the later placement click.
        t.Bounds = new RectD(0, 0, ft.WidthIncludingTrailingWhitespace + 2 * pad + extra, ft.Height + 2 * pad + (t.IsStamp ? 8 : 2));
    }

    /// <summary>
    /// Puts the object in PendingStamp and selects the Stamp tool, so dates, names and check marks
    /// are placed the same way as stamps.
    /// </summary>
    private void PlaceText(TextObject t, string hint)
    {
        if (Viewer.DesignMode) SetDesignMode(false);
        Viewer.Defaults.PendingStamp = t; Viewer.Tool = ToolMode.Stamp;
        SyncToolButtons();
        SetStatus(hint);
        if (!_mobile) Viewer.Focus();
    }

    /// <summary>
    /// An empty family or a size of zero or less falls back to the viewer's current text defaults.
    /// Colour always comes from the defaults.
    /// </summary>
    private TextObject QuickText(string text, string family = "", double size = 0)
    {
        var t = new TextObject { Text = text, FontFamily = string.IsNullOrEmpty(family) ? Viewer.Defaults.FontFamily : family,
            FontSize = size > 0 ? size : Viewer.Defaults.FontSize, Color = Viewer.Defaults.TextColor, Padding = 1 };
        // Padding 1 and extra 4 with no border colour give width = text width + 6 and height =
        // text height + 4.
        SizeTextToContent(t, 4);
        return t;
    }

    private void InsertDate()
    {
        if (_session is null) return;
        PlaceText(QuickText(DateTime.Today.ToString("dd.MM.yyyy")), _mobile ? "Datum: an die Stelle tippen" : "Datum: Klicken zum Platzieren");
    }

    private async System.Threading.Tasks.Task InsertNameAsync()
    {
        if (_session is null) return;
        // Prefills the dialog with the last name used. A blank answer ends here without changing
        // the stored name.
        var name = await Dialogs.InputAsync("Name / Text", "Einzufügender Text:", _settings.AuthorName);
        if (string.IsNullOrWhiteSpace(name)) return;
        // The name is saved before placement, so it is remembered even if placement is later
        // cancelled.
        _settings.AuthorName = name;
        _settings.Save();
        PlaceText(QuickText(name), _mobile ? "Text: an die Stelle tippen" : "Text: Klicken zum Platzieren");
    }

    private void InsertCheck()
    {
        if (_session is null) return;
        // Uses a fixed family and size instead of the user's defaults. Bold is set after sizing,
        // so the bounds come from regular weight.
        var check = QuickText("✓", "DejaVu Sans", 16);
        check.Bold = true;
        PlaceText(check, _mobile ? "Häkchen: an die Stelle tippen" : "Häkchen: Klicken zum Platzieren");
    }

    #endregion

    #region kontekst, selection · ustawienia widoku

    private void OnViewerSelectionChanged()
    {
        RebuildProperties(); UpdateSelectionBar();
    }

    /// <summary>
    /// Builds the right-click menu from what lies under the pointer. Design mode checks form
    /// widgets, a text selection gives markup commands, and otherwise the object under the pointer
    /// is used. Paste and page commands are always added.
    /// </summary>
    private void OnPageContextMenu(PageView view, Point p, Point docPoint)
    {
        // Copied to a local so every menu action uses the session that was open when the menu was
        // built.
        var session = _session;
        if (session is null) return;
        var menu = new MenuFlyout();
        if (Viewer.DesignMode)
        {
            var w = Viewer.WidgetAt(view, p);
            if (w is not null)
            {
                Viewer.SelectWidget(w);
                Item("Eigenschaften …", () => _ = ShowPropertiesSheetAsync(), MaterialIconKind.Tune);
                Item("Duplizieren", Viewer.DuplicateSelection, MaterialIconKind.ContentDuplicate, "Ctrl+D");
                // A widget that shares its field with other widgets is removed as one option. The
                // last widget deletes the whole field.
                Item(w.Field.Widgets.Count > 1 ? "Option entfernen" : "Feld löschen", Viewer.DeleteSelection, MaterialIconKind.Delete, "Delete");
                menu.Items.Add(new Separator());
            }
        }
        else if (Viewer.HasTextSelection)
        {
            Item("Text kopieren", () => _ = Viewer.CopySelectionAsync(false), MaterialIconKind.ContentCopy, "Ctrl+C");
            Item("Hervorheben", () => Viewer.MarkupSelection(MarkupKind.Highlight), MaterialIconKind.Marker);
            Item("Unterstreichen", () => Viewer.MarkupSelection(MarkupKind.Underline), MaterialIconKind.FormatUnderline);
            Item("Durchstreichen", () => Viewer.MarkupSelection(MarkupKind.StrikeOut), MaterialIconKind.FormatStrikethrough);
            menu.Items.Add(new Separator());
        }
        else
        {
            var obj = Viewer.ObjectAt(view, p);
            if (obj is not null)
            {
                // Right-clicking an object that is already selected keeps the whole selection, so
                // later commands act on all of it. An unselected object replaces the selection.
                if (!Viewer.SelectedObjects.Any(s => s.Object.Id == obj.Id)) Viewer.SelectObject(view.Page, obj);
                if (obj is TextObject t) Item("Text bearbeiten", () => Viewer.BeginTextEdit(view, t, false), MaterialIconKind.Pencil, "Enter");
                if (obj is NoteObject n) Item("Kommentar bearbeiten", () => _ = Viewer.EditNoteAsync(view.Page, n), MaterialIconKind.Comment);
                Item("Eigenschaften …", () => _ = ShowPropertiesSheetAsync(), MaterialIconKind.Tune);
                Item("Kopieren", () => _ = Viewer.CopySelectionAsync(false), MaterialIconKind.ContentCopy, "Ctrl+C");
                Item("Ausschneiden", () => _ = Viewer.CopySelectionAsync(true), MaterialIconKind.ContentCut, "Ctrl+X");
                Item("Duplizieren", Viewer.DuplicateSelection, MaterialIconKind.ContentDuplicate, "Ctrl+D");
                menu.Items.Add(new Separator());
                Item("In den Vordergrund", () => Reorder(true), MaterialIconKind.ArrangeBringToFront);
                Item("In den Hintergrund", () => Reorder(false), MaterialIconKind.ArrangeSendToBack);
                // The label and the new state come from the clicked object, but the lock is
                // applied to every selected object.
                Item(obj.Locked ? "Entsperren" : "Sperren", () => SetLocked(session, Selected(), !obj.Locked), obj.Locked ? MaterialIconKind.Lock : MaterialIconKind.LockOpen);
                menu.Items.Add(new Separator());
                Item("Löschen", Viewer.DeleteSelection, MaterialIconKind.Delete, "Delete");
                menu.Items.Add(new Separator());
            }
        }
        Item("Einfügen", () => _ = Viewer.PasteAsync(), MaterialIconKind.ContentPaste, "Ctrl+V");
        // Szybki wybór tekstu wyłącznie na mobile - na desktopie mysz to zaznacza bezpośrednio,
        // więc haptyczny tryb wyboru (Viewer.TapSelects) by na komputerze ukradł zwykłe klikanie.
        if (_mobile && !Viewer.HasTextSelection)
            Item("Text markieren", () => { Viewer.Tool = ToolMode.TextSelect; SyncToolButtons(); }, MaterialIconKind.FormatTextVariant);
        menu.Items.Add(new Separator());
        // Rotation is given in degrees clockwise, so 270 turns the page left.
        Item("Seite nach rechts drehen", () => session.RotatePages([view.Page], 90), MaterialIconKind.RotateRight);
        Item("Seite nach links drehen", () => session.RotatePages([view.Page], 270), MaterialIconKind.RotateLeft);
        // The blank page goes right after this one and takes its width and height.
        Item("Leere Seite danach einfügen", () => session.InsertBlankPage(session.IndexOf(view.Page) + 1, view.Page.Geometry.Width, view.Page.Geometry.Height), MaterialIconKind.FileOutline);
        // Disabled when the document has only one page, so the last page cannot be deleted.
        Item("Seite löschen", () => session.DeletePages([view.Page]), MaterialIconKind.Delete, null, session.Pages.Count > 1);
        menu.Placement = PlacementMode.Pointer;
        menu.ShowAt(Viewer, showAtPointer: true);

        // Adds one item to the menu being built. A gesture string only shows the shortcut text;
        // the click handler is the only thing that runs the action.
        void Item(string label, Action? action, MaterialIconKind icon, string? gesture = null, bool on = true)
        {
            var mi = new MenuItem { Header = label, IsEnabled = on };
            mi.Icon = new MaterialIcon { Kind = icon, Width = 16, Height = 16 };
            // A gesture string that cannot be parsed is ignored, and the item appears without a
            // shortcut.
            if (gesture is not null) try { mi.InputGesture = KeyGesture.Parse(gesture); } catch (FormatException) { }
            if (action is not null) mi.Click += (_, _) => action();
            menu.Items.Add(mi);
        }
    }

    /// <summary>
    /// Flips form-field highlighting, sends it to the viewer, then saves it.
    /// </summary>
    private void ToggleHighlightFields()
    {
        _settings.HighlightFields = !_settings.HighlightFields;
        Viewer.HighlightFields = _settings.HighlightFields;
        _settings.Save(); UpdateToggles();
    }

    /// <summary>
    /// Only flips and saves the setting. It takes effect when the document is next saved.
    /// </summary>
    private void ToggleEmbed()
    {
        _settings.EmbedObjects = !_settings.EmbedObjects; _settings.Save(); UpdateToggles();
        SetStatus(_settings.EmbedObjects ? "Objekte werden fest in die Seiten eingebettet." : "Objekte werden als Anmerkungen gespeichert (in anderen Programmen bearbeitbar).");
    }

    private void ToggleSidebar()
    {
        // On compact layouts the sidebar is a drawer, so the button opens it and the saved setting
        // is left unchanged.
        if (_compact) { OpenDrawer(); return; }
        _settings.ShowSidebar = !_settings.ShowSidebar; _settings.Save(); ApplyPanelVisibility(); UpdateToggles();
    }

    private void ToggleProperties()
    {
        // In compact layout the properties appear as a sheet instead of a panel, and the saved
        // setting is left unchanged.
        if (_compact) { ShowPropertiesSheetAsync(); return; }
        _settings.ShowProperties = !_settings.ShowProperties; _settings.Save(); ApplyPanelVisibility(); UpdateToggles();
    }

    private void SwitchUiTheme(string theme)
    {
        // Any theme other than "Dark" uses the branding palette, or Neon when that returns null.
        if (Application.Current is { } app)
            Peldevio.Ui.Palette.Apply(app, theme == "Dark"
                ? Peldevio.Ui.Palette.Dark
                : Services.CompanyBranding.CompanyPalette() ?? Peldevio.Ui.Palette.Neon);
        // SyncToolButtons runs after the palette change so the tool buttons pick up the new look.
        _settings.Theme = theme; _settings.Save(); UpdateToggles(); SyncToolButtons();
    }

    private void ApplyCanvasTheme(bool light)
    {
        // The setting is saved and the viewer flag set before the background is rebound.
        _settings.LightCanvas = light; _settings.Save();
        Viewer.LightCanvas = light;
        if (Viewer.Parent is Panel p)
        {
            // The light canvas uses a fixed colour. The dark one binds to the Bg0 resource, so it
            // follows later theme changes. The fixed colour is bound too, so it takes the place of
            // the Bg0 binding instead of being overwritten by its next value (at start, theme switch).
            if (light)
                p.Bind(Panel.BackgroundProperty, new Avalonia.Data.Binding { Source = new SolidColorBrush(Color.Parse("#C9CED6")) });
            else
                p.Bind(Panel.BackgroundProperty, p.GetResourceObservable("Bg0"));
        }
        // Pages are redrawn because the viewer's LightCanvas flag affects page drawing.
        foreach (var v in Viewer.Views) v.InvalidateVisual();
        UpdateToggles();
    }

    #endregion

    #region klawiatura · network

    /// <summary>
    /// Order matters. Open dialogs and the backstage come first, then Ctrl shortcuts that must work
    /// even in text boxes, then a focus check, then undo/redo and single-key tool shortcuts.
    /// </summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Skips keys that are already handled and any key while a dialog is open, since dialogs
        // handle their own keys.
        if (e.Handled || Dialogs.HasOpenDialog) return;   // dialogi obsługują swoje klawisze
        var mods = e.KeyModifiers;
        var shift = (mods & KeyModifiers.Shift) != 0;
        // Meta counts as Ctrl, so Command shortcuts work on macOS.
        var ctrl = (mods & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;

        // backstage open: only Esc closes it.
        if (_backstageLayer.IsVisible)
        {
            if (e.Key == Key.Escape) { HideBackstage(); e.Handled = true; }
            // Every other key is left unhandled, so no shortcut runs under the backstage.
            return;
        }

        if (ctrl)
        {
            switch (e.Key)
            {
                case Key.S:
                    if (shift) { _ = SaveDocumentAsync(saveAs: true); e.Handled = true; }
                    else { _ = SaveDocumentAsync(saveAs: false); e.Handled = true; }
                    return;
                case Key.O: _ = OpenAsync(); e.Handled = true; return;
                case Key.N: _ = NewAsync(); e.Handled = true; return;
                case Key.F: ShowSearch(); e.Handled = true; return;
                case Key.OemPlus: case Key.Add: Viewer.ZoomIn(); e.Handled = true; return;
                case Key.OemMinus: case Key.Subtract: Viewer.ZoomOut(); e.Handled = true; return;
                case Key.D0: case Key.NumPad0: Viewer.SetZoomMode(ZoomMode.FitWidth); e.Handled = true; return;
            }
        }

        // The Ctrl shortcuts above run before this check, so save, open and zoom also work while a
        // text box has focus.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // Focused input controls keep all further keys, including their own undo.
        if (focused is TextBox or ComboBox or AutoCompleteBox) return;

        // Undo / Redo działa zawsze, także w trybie projektanta pól.
        if (ctrl && !Viewer.IsEditingText)
        {
            switch (e.Key)
            {
                case Key.Z: Undo(); e.Handled = true; return;
                case Key.Y: Redo(); e.Handled = true; return;
            }
        }

        // Single-key tools need no modifier, an open document, no text being edited, and focus
        // outside a field editor, so typing into a form field never switches tools.
        if (!ctrl && !Viewer.IsEditingText && _session is not null && focused is not IFieldEditor)
        {
            switch (e.Key)
            {
                // Shift+V is excluded and falls through unhandled.
                case Key.V when !shift:
                    Viewer.Tool = ToolMode.Select; SyncToolButtons(); e.Handled = true; break;
                case Key.H:
                    Viewer.Tool = ToolMode.Hand; SyncToolButtons(); e.Handled = true; break;
                case Key.T:
                    OnToolClick(ToolMode.AddText); e.Handled = true; break;
                case Key.F3:
                    // F3 moves to the next search hit, and Shift+F3 to the previous one.
                    SearchStep(shift ? -1 : 1); e.Handled = true; break;
            }
        }
    }

    #endregion

    #region Dateioperationen (Open/Save)

    /// <summary>
    /// Null while the view is not attached to a top-level window. The pickers then return an empty
    /// or null result.
    /// </summary>
    private IStorageProvider? Storage => TopLevel.GetTopLevel(this)?.StorageProvider;

    private async System.Threading.Tasks.Task<IStorageFile?> PickFileAsync(string title, params FilePickerFileType[] types)
    {
        var list = await PickFilesAsync(title, false, types);
        // The first file, or null when the picker was cancelled, failed or had no storage
        // provider.
        return list.Count > 0 ? list[0] : null;
    }

    private async System.Threading.Tasks.Task<IReadOnlyList<IStorageFile>> PickFilesAsync(string title, bool multiple, params FilePickerFileType[] types)
    {
        var provider = Storage;
        if (provider is null) return Array.Empty<IStorageFile>();
        try
        {
            return await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title, AllowMultiple = multiple,
                FileTypeFilter = types.Append(FilePickerFileTypes.All).ToArray(),
            });
        }
        catch (Exception ex)
        {
            // The error is shown here and the caller only sees an empty list, the same as a
            // cancel.
            await ShowError("Die Dateiauswahl konnte nicht geöffnet werden.\n\nDetails: " + ex.Message);
            return Array.Empty<IStorageFile>();
        }
    }

    private async System.Threading.Tasks.Task<IStorageFile?> PickSaveAsync(string title, string suggested, FilePickerFileType type, string ext)
    {
        var provider = Storage;
        if (provider is null) return null;
        try
        {
            return await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = title, SuggestedFileName = suggested, DefaultExtension = ext,
                FileTypeChoices = [type], ShowOverwritePrompt = true,
            });
        }
        catch (Exception ex)
        {
            await ShowError("Die Dateiauswahl konnte nicht geöffnet werden.\n\nDetails: " + ex.Message);
            return null;
        }
    }

    /// Odczyt dowolnego IStorageFile (lokalny/Android content:// / WebDAV) do bajtów.
    private static async System.Threading.Tasks.Task<byte[]> ReadAllAsync(IStorageFile file)
    {
        // Local files are read directly by path. Other storage is copied through a stream into
        // memory.
        var path = file.TryGetLocalPath();
        if (path is not null) return await File.ReadAllBytesAsync(path);
        await using var s = await file.OpenReadAsync();
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms);
        return ms.ToArray();
    }

    /// Zapis tymczasowego pliku z powrotem w dokumencie (lokalnie atomowo, WebDAV/SAF przez PUT/strumień).
    private static async System.Threading.Tasks.Task WriteAsync(DocumentLocation location, byte[] bytes)
    {
        // A local target is written atomically in place. Other locations are written to a working
        // copy first and then handed to CommitAsync.
        if (location.LocalPath is { } local) { PdfSession.WriteFileAtomic(local, bytes); return; }
        var tmp = WorkingCopyPath(location.FileName);
        await File.WriteAllBytesAsync(tmp, bytes);
        await location.CommitAsync(tmp);
    }

    #endregion
}
