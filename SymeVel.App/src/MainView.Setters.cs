/*
 * Builds the right-click menus for the page panel and the page view, and routes every property
 * edit made in the side panel or sheet into the session as a single undo step. Object edits go
 * through ApplyToSelection, which runs one change lambda on each selected object inside
 * session.ModifyObjects and then calls RebuildProperties. Form-field edits go through
 * FormProperty, which snapshots the field before the change and hands that snapshot to
 * CommitFieldChange. Static helpers add labelled text boxes, password boxes, permission check
 * boxes and backstage rows to panels supplied by the caller. CommitOnExit decides when a text
 * box's value is actually handed to one of these setters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Material.Icons;
using Peldevio.Ui;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Session;

namespace SymeVel.App;

/// <summary>The main document view.</summary>
public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Cached page-panel menu. It is built on the first request and reused on every later one.
    /// </summary>
    private MenuFlyout? _thumbContextMenu;

    /// <summary>The page panel's menu: rotate, add, take out and delete pages.</summary>
    private MenuFlyout BuildThumbsContextMenu()
    {
        // The cache is safe to reuse because the item lambdas call RotateTargets and the page
        // commands only when clicked, so they act on whatever targets exist at that moment.
        if (_thumbContextMenu is not null) return _thumbContextMenu;
        var menu = new MenuFlyout { Placement = PlacementMode.Pointer };
        // Local helper that adds a clickable item with a 16-unit icon to the menu being built.
        void Add(string header, Action action, MaterialIconKind icon)
        {
            var item = new MenuItem { Header = header, Icon = UiKit.Icon(icon, 16) };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        // Negative degrees turn the targets left and positive degrees turn them right.
        Add("Links drehen", () => RotateTargets(-90), MaterialIconKind.RotateLeft);
        Add("Rechts drehen", () => RotateTargets(90), MaterialIconKind.RotateRight);
        // An item whose header is "-" is shown as a separator line.
        menu.Items.Add(new MenuItem { Header = "-" });
        Add("Weiteres PDF dazunehmen …", () => InsertPdfAsync(), MaterialIconKind.FilePlus);
        Add("Herausnehmen …", () => ExtractPagesAsync(), MaterialIconKind.FileExport);
        Add("Löschen", () => DeletePagesAsync(), MaterialIconKind.Delete);
        _thumbContextMenu = menu;
        return menu;
    }

    /// <summary>The right-click menu for the page and, when there is one, the object
    /// under the pointer. Built fresh on each open.</summary>
    private MenuFlyout BuildObjectContextMenu(PdfSession session, PageView view, EditObject? hit)
    {
        // Unlike the page-panel menu, this one is never cached, because its entries depend on the
        // hit object and on the current selection.
        var menu = new MenuFlyout { Placement = PlacementMode.Pointer };
        // Local helper that returns the added item. The icon and shortcut are optional, and
        // enabled lets the caller grey an entry out.
        MenuItem Item(string header, Action action, MaterialIconKind? icon = null, string? gesture = null, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            if (icon is { } k) item.Icon = UiKit.Icon(k, 16);
            // Shortcut text is parsed into a gesture for display only, and only when not on
            // mobile.
            if (gesture is not null && !_mobile) item.InputGesture = KeyGesture.Parse(gesture);
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
        Item("Eigenschaften …", () => ShowPropertiesSheetAsync(), MaterialIconKind.Tune);
        Item("Kopieren", () => Viewer.CopySelectionAsync(false), MaterialIconKind.ContentCopy, KeyGestures.GestureText(KeyGestures.Copy));
        menu.Items.Add(new MenuItem { Header = "-" });
        Item("Hervorheben", () => Viewer.MarkupSelection(MarkupKind.Highlight), MaterialIconKind.Marker);
        Item("Unterstreichen", () => Viewer.MarkupSelection(MarkupKind.Underline), MaterialIconKind.FormatUnderline);
        Item("Durchstreichen", () => Viewer.MarkupSelection(MarkupKind.StrikeOut), MaterialIconKind.FormatStrikethroughVariant);
        menu.Items.Add(new MenuItem { Header = "-" });
        Item("Wortlaut ändern …", () => ShowPropertiesSheetAsync(), MaterialIconKind.FormatText);
        // The object-specific entries appear only when the pointer was over an object.
        if (hit is { } obj)
        {
            // Evaluated once, when the menu is built. Delete acts on the selection rather than on
            // the hit object, so it is enabled only when the hit object is among the selected
            // ones.
            bool selected = Viewer.SelectedObjects.Any(s => s.Object == obj);
            menu.Items.Add(new MenuItem { Header = "-" });
            // Text objects open inline editing and notes open the note editor. Other object kinds
            // get no Bearbeiten entry.
            if (obj is TextObject t)
                Item("Bearbeiten …", () => Viewer.BeginTextEdit(view, t, false), MaterialIconKind.Pencil);
            else if (obj is NoteObject n)
                Item("Bearbeiten …", () => Viewer.EditNoteAsync(view.Page, n), MaterialIconKind.Pencil);
            // true moves the object one step forward in the stacking order, and false moves it one
            // step back.
            Item("In der Anordnung vor", () => session.ReorderObject(view.Page, obj, true), MaterialIconKind.ArrowCollapseUp);
            Item("In der Anordnung zurück", () => session.ReorderObject(view.Page, obj, false), MaterialIconKind.ArrowCollapseDown);
            // The lambda toggles Locked. The undo text is chosen at build time from the current
            // state, so a locked object records "Entsperren".
            Item("Sperren", () => session.ModifyObjects(new[] { (view.Page, obj) },
                o => o.Locked = !o.Locked, obj.Locked ? "Entsperren" : "Sperren"), MaterialIconKind.LockOutline);
            Item("Löschen", () => Viewer.DeleteSelection(), MaterialIconKind.Delete, enabled: selected);
        }
        menu.Items.Add(new MenuItem { Header = "-" });
        Item("Kopieren", () => Viewer.CopySelectionAsync(false), MaterialIconKind.ContentCopy, KeyGestures.GestureText(KeyGestures.Copy));
        Item("Ausschneiden", () => Viewer.CopySelectionAsync(true), MaterialIconKind.ContentCut, KeyGestures.GestureText(KeyGestures.Cut));
        Item("Einfügen", () => Viewer.PasteAsync(), MaterialIconKind.ContentPaste, KeyGestures.GestureText(KeyGestures.Paste));
        Item("Text auswählen", () => { Viewer.Tool = ToolMode.TextSelect; SyncToolButtons(); }, MaterialIconKind.CursorText);
        menu.Items.Add(new MenuItem { Header = "-" });
        Item("Drehen +90°", () => session.RotatePages(new[] { view.Page }, 90), MaterialIconKind.RotateRight);
        Item("Drehen −90°", () => session.RotatePages(new[] { view.Page }, -90), MaterialIconKind.RotateLeft);
        // Inserts at index + 1, directly after this page, using the page's own width and height.
        Item("Leere Seite dahinter einfügen", () => session.InsertBlankPage(session.IndexOf(view.Page) + 1, view.Page.Geometry.Width, view.Page.Geometry.Height), MaterialIconKind.FilePlus);
        // DeletePages may throw InvalidOperationException. Its message goes to the status line
        // instead of escaping the click handler.
        Item("Seite löschen", () => { try { session.DeletePages(new[] { view.Page }); } catch (InvalidOperationException ex) { SetStatus(ex.Message); } }, MaterialIconKind.Delete);
        return menu;
    }

    /// <summary>
    /// Asks for a name, with "Unterschrift" as the default. A cancelled dialog returns null and
    /// adds nothing; otherwise the image bytes and pixel size are stored, then the panel is
    /// rebuilt.
    /// </summary>
    private async Task SaveImageAsSignatureAsync(ImageObject image)
    {
        var name = await Dialogs.InputAsync("Unterschrift speichern", "Name der Unterschrift:", "Unterschrift");
        if (name is null) return;
        SignatureLibrary.Add(image.ImageData, image.PixelWidth, image.PixelHeight, name, false);
        RebuildProperties();
    }

    // --- Text input ------------------------------------------------------------
    // A text box commits once per edit — when focus leaves or Enter is pressed — and
    // only if its text differs from what was committed last. Escape takes the text back
    // to the last committed value.

    /// <summary>Hooks a text box up to "commit on focus loss / Enter, revert on Escape".
    /// <paramref name="multiline"/> boxes leave Enter to the box itself.</summary>
    private static void CommitOnExit(TextBox tb, Action<string> commit, bool multiline = false)
    {
        // last is shared by the Fire closure and both handlers. It starts as the text present when
        // the hook is attached.
        string last = tb.Text ?? "";
        void Fire()
        {
            // Null text counts as empty. For example, typing "abc", pressing Enter and then
            // leaving the box commits "abc" once, because the focus loss sees no difference.
            if ((tb.Text ?? "") == last) return;
            last = tb.Text ?? "";
            commit(last);
        }
        tb.LostFocus += (_, _) => Fire();
        tb.KeyDown += (_, e) =>
        {
            // Multiline boxes leave Enter unhandled so the box inserts a line break; they commit
            // only on focus loss.
            if (e.Key == Key.Enter && !multiline) { Fire(); e.Handled = true; }
            // Escape restores the text without committing. A later focus loss then finds text
            // equal to last and fires nothing.
            if (e.Key == Key.Escape) { tb.Text = last; e.Handled = true; }
        };
    }

    /// <summary>Property changes for the selected objects, recorded as one undo step;
    /// text objects get their height fitted afterwards.</summary>
    private void ApplyToSelection(PdfSession session, List<(PageEntry, EditObject)> items, Action<EditObject> change, string desc)
    {
        // All selected objects are changed inside one ModifyObjects call, so the whole edit is one
        // undo step labelled desc.
        session.ModifyObjects(items, o =>
        {
            change(o);
            // Fitting the height inside the same lambda makes the new height part of the same undo
            // step as the property change.
            if (o is TextObject ot) DocumentView.FitTextHeight(ot);
        }, desc);
        // Refreshes the panel so it shows the values the objects now hold.
        RebuildProperties();
    }

    /// <summary>
    /// Each setter below leaves objects of other kinds untouched, so in a mixed selection only the
    /// matching objects change.
    /// </summary>
    private void SetFontFamily(PdfSession session, List<(PageEntry, EditObject)> items, string v) =>
        ApplyToSelection(session, items, o => { if (o is TextObject t) t.FontFamily = v; }, "Schriftart ändern");

    /// <summary>
    /// Sizes below 1 are ignored. For example, 0.5 leaves every font size as it was.
    /// </summary>
    private void SetFontSize(PdfSession session, List<(PageEntry, EditObject)> items, double v) =>
        ApplyToSelection(session, items, o => { if (o is TextObject t && v >= 1) t.FontSize = v; }, "Schriftgröße ändern");

    private void SetTextAlign(PdfSession session, List<(PageEntry, EditObject)> items, TextAlign align) =>
        ApplyToSelection(session, items, o => { if (o is TextObject t) t.Align = align; }, "Ausrichtung ändern");

    /// <summary>
    /// Null means "no colour chosen" and keeps the current text colour. For background and border
    /// below, null clears the value instead.
    /// </summary>
    private void SetTextColor(PdfSession session, List<(PageEntry, EditObject)> items, uint? c) =>
        ApplyToSelection(session, items, o => { if (o is TextObject t && c is { } color) t.Color = color; }, "Textfarbe ändern");

    private void SetTextBackground(PdfSession session, List<(PageEntry, EditObject)> items, uint? c) =>
        ApplyToSelection(session, items, o => { if (o is TextObject t) t.Background = c; }, "Hintergrund ändern");

    private void SetTextBorder(PdfSession session, List<(PageEntry, EditObject)> items, uint? c) =>
        ApplyToSelection(session, items, o => { if (o is TextObject t) t.BorderColor = c; }, "Rahmen ändern");

    /// <summary>
    /// Out-of-range widths are clamped to 0.25–20: 30 becomes 20 and 0 becomes 0.25.
    /// </summary>
    private void SetTextBorderWidth(PdfSession session, List<(PageEntry, EditObject)> items, double v) =>
        ApplyToSelection(session, items, o => { if (o is TextObject t) t.BorderWidth = Math.Clamp(v, 0.25, 20); }, "Rahmenstärke ändern");

    /// <summary>Toggles a text style on every selected text object.</summary>
    private void ToggleTextStyle(PdfSession session, List<(PageEntry, EditObject)> items, string tip, bool now, Action<TextObject, bool> set) =>
        ApplyToSelection(session, items, o => { if (o is TextObject t) set(t, !now); }, tip);

    /// <summary>
    /// If a sheet is open, the top dialog is closed before editing starts.
    /// </summary>
    private void EditSelectedFromSheet()
    {
        if (_sheetHost is not null) Dialogs.CancelTop();
        Viewer.EditSelected();
    }

    private void SetKeepAspect(PdfSession session, List<(PageEntry, EditObject)> items, bool v) =>
        ApplyToSelection(session, items, o => { if (o is ImageObject im) im.KeepAspectRatio = v; }, "Seitenverhältnis");

    private void SetInkColor(PdfSession session, List<(PageEntry, EditObject)> items, uint? c) =>
        ApplyToSelection(session, items, o => { if (o is InkObject ink && c is { } color) ink.Color = color; }, "Farbe ändern");

    /// <summary>
    /// Widths are clamped to 0.2–40, so 0 becomes 0.2.
    /// </summary>
    private void SetInkWidth(PdfSession session, List<(PageEntry, EditObject)> items, double v) =>
        ApplyToSelection(session, items, o => { if (o is InkObject ink) ink.StrokeWidth = Math.Clamp(v, 0.2, 40); }, "Strichstärke ändern");

    /// <summary>Line color of shapes; lines and arrows keep theirs when "none" is chosen.</summary>
    private void SetShapeStroke(PdfSession session, List<(PageEntry, EditObject)> items, uint? c) =>
        ApplyToSelection(session, items, o =>
        {
            // Choosing "none" (null) removes the outline from rectangles and other shapes. Lines
            // and arrows keep their current colour, since a line without a stroke would not be
            // drawn.
            if (o is ShapeObject sh)
                sh.StrokeColor = c ?? (sh.Kind is ShapeKind.Line or ShapeKind.Arrow ? sh.StrokeColor : null);
        }, "Linienfarbe ändern");

    private void SetShapeWidth(PdfSession session, List<(PageEntry, EditObject)> items, double v) =>
        ApplyToSelection(session, items, o => { if (o is ShapeObject sh) sh.StrokeWidth = Math.Clamp(v, 0.2, 40); }, "Strichstärke ändern");

    /// <summary>
    /// Null removes the fill.
    /// </summary>
    private void SetShapeFill(PdfSession session, List<(PageEntry, EditObject)> items, uint? c) =>
        ApplyToSelection(session, items, o => { if (o is ShapeObject sh) sh.FillColor = c; }, "Füllung ändern");

    private void SetMarkupColor(PdfSession session, List<(PageEntry, EditObject)> items, uint? c) =>
        ApplyToSelection(session, items, o => { if (o is MarkupObject m && c is { } color) m.Color = color; }, "Farbe ändern");

    private void SetNoteColor(PdfSession session, List<(PageEntry, EditObject)> items, uint? c) =>
        ApplyToSelection(session, items, o => { if (o is NoteObject n && c is { } color) n.Color = color; }, "Farbe ändern");

    private void SetNoteText(PdfSession session, List<(PageEntry, EditObject)> items, string v) =>
        ApplyToSelection(session, items, o => { if (o is NoteObject n) n.Text = v; }, "Kommentar bearbeiten");

    /// <summary>Takes the opacity slider's value (in percent) over to the selection.</summary>
    private void CommitOpacity(PdfSession session, List<(PageEntry, EditObject)> items, Slider opacity) =>
        ApplyToSelection(session, items, o => o.Opacity = opacity.Value / 100, "Deckkraft ändern");

    /// <summary>
    /// The undo text follows the requested state: true records "Sperren" and false records
    /// "Entsperren".
    /// </summary>
    private void SetLocked(PdfSession session, List<(PageEntry, EditObject)> items, bool v) =>
        ApplyToSelection(session, items, o => o.Locked = v, v ? "Sperren" : "Entsperren");

    /// <summary>
    /// Closes the open sheet first, if any, then deletes the current selection.
    /// </summary>
    private void DeleteSelectedFromSheet()
    {
        if (_sheetHost is not null) Dialogs.CancelTop();
        Viewer.DeleteSelection();
    }

    // --- Document properties ----------------------------------------------------

    /// <summary>A labelled text field in the document properties.</summary>
    private static TextBox PropertyField(StackPanel panel, string label, string value)
    {
        // The caption uses the "dim" class and has a 4-unit top gap to separate it from the field
        // above.
        var caption = new TextBlock { Text = label };
        caption.Classes.Add("dim");
        caption.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(caption);
        var box = new TextBox { Text = value };
        panel.Children.Add(box);
        return box;
    }

    /// <summary>A labelled password field in the security section.</summary>
    private static TextBox PasswordField(StackPanel secPanel, string label, string value)
    {
        // Same layout as PropertyField but without the top gap.
        var caption = new TextBlock { Text = label };
        caption.Classes.Add("dim");
        secPanel.Children.Add(caption);
        // Input is masked with a bullet character and not revealed.
        var box = new TextBox { Text = value, PasswordChar = '•', RevealPassword = false };
        secPanel.Children.Add(box);
        return box;
    }

    /// <summary>A permission check box in the security section.</summary>
    private static CheckBox PermissionBox(WrapPanel perms, string label, bool on)
    {
        // A 14-unit right margin spaces the boxes apart as the wrap panel flows them.
        var box = new CheckBox { Content = label, IsChecked = on, Margin = new Thickness(0, 0, 14, 0) };
        perms.Children.Add(box);
        return box;
    }

    /// <summary>Shows the password section only while protection is switched on.</summary>
    private static void SyncProtectionPanel(CheckBox protect, StackPanel secPanel) =>
        secPanel.IsVisible = protect.IsChecked ?? false;

    /// <summary>Refuses the first button while protection is on but no password is given.</summary>
    private static bool ValidateProtection(int button, CheckBox protect, TextBox user, TextBox owner, TextBlock error)
    {
        // Only button 0 is checked; every other button passes unconditionally.
        if (button != 0) return true;
        // Either password is enough, and null counts as empty. Only protection switched on with
        // both fields empty is refused, which keeps the dialog open with the message shown.
        if ((protect.IsChecked ?? false) && string.IsNullOrEmpty(user.Text) && string.IsNullOrEmpty(owner.Text))
        {
            error.Text = "Bitte mindestens ein Kennwort eingeben oder den Schutz abschalten.";
            error.IsVisible = true;
            return false;
        }
        return true;
    }

    // --- Backstage ---------------------------------------------------------------

    private static void AddBackstageCommand(StackPanel commands, MaterialIconKind icon, string title, string sub, Action action, bool enabled = true)
    {
        // A row created with enabled false is added to the panel but cannot be clicked.
        var row = UiKit.Row(icon, title, sub, action);
        row.IsEnabled = enabled;
        commands.Children.Add(row);
    }

    // --- Form fields --------------------------------------------------------------

    /// <summary>Renames a field, refusing names that are empty or already taken.</summary>
    private void FormRename(PdfSession session, FormField f, string newName)
    {
        // The name is trimmed and its dots are replaced, so " a.b " becomes "a_b".
        newName = newName.Trim().Replace('.', '_');
        // An empty or unchanged name records no step. The rebuild puts the field's current name
        // back into the box.
        if (newName.Length == 0 || newName == f.Name) { RebuildProperties(); return; }
        var existing = session.Form.Find(newName);
        // Finding the same field under that name is allowed; only a different field holding the
        // name blocks the rename.
        if (existing is not null && !ReferenceEquals(existing, f))
        { ShowError($"Es gibt bereits ein Feld mit dem Namen „{newName}“."); RebuildProperties(); return; }
        // geometry: false marks the field's properties as changed.
        FormProperty(session, f, () => f.Name = newName, "Feld umbenennen", geometry: false);
    }

    /// <summary>Records a field property change as one undo step.</summary>
    private void FormProperty(PdfSession session, FormField f, Action change, string desc = "Feldeigenschaft ändern", bool geometry = false)
    {
        // The snapshot has to be taken before change runs, so that CommitFieldChange receives the
        // old state for undo.
        var before = f.CaptureState();
        change();
        // Geometry changes leave PropertiesChanged as it is.
        if (!geometry) f.PropertiesChanged = true;
        session.CommitFieldChange(f, before, desc);
        RebuildProperties();
    }

    private void FormTooltip(PdfSession session, FormField f, string v) =>
        FormProperty(session, f, () => f.Tooltip = v.Trim());

    private void FormFlag(PdfSession session, FormField f, int flag, bool v) =>
        FormProperty(session, f, () => f.SetFlag(flag, v));

    /// <summary>Comb fields need a length; switching comb on gives them ten cells.</summary>
    private void FormComb(PdfSession session, FormField f, bool v) =>
        FormProperty(session, f, () =>
        {
            f.SetFlag(FormFlags.Comb, v);
            // Ten cells are applied only when no length is set (0 or less); an existing length is
            // kept.
            if (v && f.MaxLength <= 0) f.MaxLength = 10;
        });

    /// <summary>
    /// The cast truncates and negative values become 0: 7.9 gives 7, and -3 gives 0.
    /// </summary>
    private void FormMaxLength(PdfSession session, FormField f, double v) =>
        FormProperty(session, f, () => f.MaxLength = Math.Max(0, (int)v));

    private void FormDateFormat(PdfSession session, FormField f, string v) =>
        FormProperty(session, f, () => f.DateFormat = v.Trim());

    /// <summary>
    /// Bypasses FormProperty, so no snapshot is taken here, PropertiesChanged is not set and the
    /// panel is not rebuilt.
    /// </summary>
    private void FormValue(PdfSession session, FormField f, string v) =>
        session.SetFieldValue(f, v);

    /// <summary>One option per line, trimmed, without blanks or repeats. A combo box that
    /// can't be typed into loses a value that is no longer among its options.</summary>
    private void FormOptions(PdfSession session, FormField f, string v) =>
        FormProperty(session, f, () =>
        {
            // For example, "a\r\n b\n\na" becomes ["a", "b"].
            f.Options = v.Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
            // An editable combo box keeps a typed value that is not among its options.
            if (f.Kind == FormFieldKind.ComboBox && !f.Options.Contains(f.Value) && !f.IsEditableCombo)
                f.Value = "";
        });

    /// <summary>Sets a widget's export value; when the widget is on, the field's value follows.</summary>
    private void FormExportValue(PdfSession session, FormField f, FormWidget widget, string v)
    {
        v = v.Trim();
        // A blank export value is refused. The rebuild restores the previous text in the box.
        if (v.Length == 0) { RebuildProperties(); return; }
        FormProperty(session, f, () =>
        {
            // The on-state is read before the export value changes. If the widget was on, the
            // field's value is set to the new export value.
            bool on = f.IsWidgetOn(widget);
            widget.ExportValue = v;
            if (on) f.Value = v;
        });
    }

    /// <summary>The field's font size; anything that isn't a number means automatic (0).</summary>
    private void FormFontSize(PdfSession session, FormField f, string v) =>
        FormProperty(session, f, () =>
            f.FontSize = double.TryParse(v, NumberStyles.Float, CultureInfo.CurrentCulture, out var size) ? size : 0);
}
