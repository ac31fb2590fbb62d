/*
 * Builds the right-hand property cards and wires the left sidebar of the main window. Each Build
 * and Add method appends a title and cards through AddTitle and AddCard, and its editors use
 * closures that write straight into the selected form field, widget, editor defaults or session
 * data. The sidebar part keeps the thumbnail list in step with the session's pages and the
 * viewer's current page. The _syncingThumbs flag is set around every programmatic selection change
 * so the SelectionChanged handler does not navigate in response. Thumbnails are rendered
 * asynchronously through the viewer's render queue.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SymeVel.Controls;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Services;
using SymeVel.Viewer;

namespace SymeVel;

public partial class MainWindow : Window
{
    // ==================== property panel ====================
    private void BuildFieldProperties(FormWidget widget)
    {
        // Settings shared by all widgets of a field go to f, while ExportValue and Bounds go to
        // this one widget.
        FormField f = widget.Field;
        AddTitle("FELD-EIGENSCHAFTEN · " + f.KindLabel.ToUpperInvariant());
        var card = AddCard();
        card.Children.Add(Row("Name", Box(f.Name, v => f.Name = v, 150, true)));
        card.Children.Add(Row("QuickInfo", Box(f.Tooltip, v => f.Tooltip = v, 150)));
        card.Children.Add(Toggle("Pflichtfeld", f.IsRequired, v => f.IsRequired = v));
        card.Children.Add(Toggle("Schreibgeschützt", f.IsReadOnly, v => f.IsReadOnly = v));

        if (f.Kind == FormFieldKind.Text)
        {
            var text = AddCard();
            text.Children.Add(Toggle("Mehrzeilig", f.IsMultiline, v => f.IsMultiline = v));
            text.Children.Add(Toggle("Kennwort (verdeckt)", f.IsPassword, v => f.IsPassword = v));
            text.Children.Add(Toggle("Kammfeld (Zeichen in Kästchen)", f.IsComb, v => f.IsComb = v));
            // The number is truncated to an int, and the "0" format shows it without decimals.
            text.Children.Add(Row("Max. Zeichen", NumberBox(f.MaxLength, v => f.MaxLength = (int)v, "0", 70)));
            text.Children.Add(Row("Datumsformat", Choice(
                new[] { "", "dd.MM.yyyy", "dd.MM.yy", "yyyy-MM-dd", "MM/dd/yyyy" }, f.DateFormat,
                v => f.DateFormat = v, 130, editable: true)));
            text.Children.Add(Row("Wert", Box(f.Value, v => f.Value = v, 150)));
        }

        if (f.Kind is FormFieldKind.Dropdown or FormFieldKind.ListBox)
        {
            var list = AddCard();
            list.Children.Add(Para("Einträge (einer pro Zeile):", "TextMute"));
            // The entries are shown one per line by joining them with newlines, and the edited
            // text is handed back whole to Options.
            list.Children.Add(Box(string.Join("\n", f.Options), v => f.Options = v, 240, false, true));
            if (f.Kind == FormFieldKind.Dropdown)
                list.Children.Add(Toggle("Eigene Eingabe erlauben", f.IsEditableCombo, v => f.IsEditableCombo = v));
            else
                list.Children.Add(Toggle("Mehrfachauswahl", f.IsMultiSelect, v => f.IsMultiSelect = v));
        }

        if (f.Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton)
        {
            var opt = AddCard();
            // The value is stored on the widget, so each radio option in a group keeps its own
            // value, with the label changing by field kind.
            opt.Children.Add(Row(f.Kind == FormFieldKind.RadioButton ? "Wert dieser Option" : "Exportwert",
                Box(widget.ExportValue, v => widget.ExportValue = v, 130)));
            // Widgets.Count is the number of options in the radio group.
            if (f.Kind == FormFieldKind.RadioButton)
                opt.Children.Add(Para($"Gruppe mit {f.Widgets.Count} Option(en). Weitere Optionen: Werkzeug „Optionsfeld“ wählen, solange diese Gruppe ausgewählt ist.", "TextMute"));
        }

        if (f.Kind is FormFieldKind.Dropdown or FormFieldKind.ListBox or FormFieldKind.Text)
        {
            var look = AddCard();
            string[] sizes = { "Automatisch", "6", "7", "8", "9", "10", "11", "12", "14", "16", "18", "20", "24" };
            // A font size of 0 is shown as "Automatisch". Any text that does not parse, including
            // "Automatisch", stores 0 again. Display and parsing both use the current culture, so
            // a German "10,5" round-trips to 10.5.
            look.Children.Add(Row("Schriftgröße", Choice(sizes,
                f.FontSize > 0 ? f.FontSize.ToString(CultureInfo.CurrentCulture) : "Automatisch",
                v => f.FontSize = double.TryParse(v, out double d) ? d : 0, 130, editable: true)));
            look.Children.Add(Row("Textfarbe", ColorSwatch(f.TextColor, null, c => f.TextColor = c)));
            look.Children.Add(Row("Ausrichtung", AlignButtons(f.Align, a => f.Align = a)));
        }

        var colors = AddCard();
        colors.Children.Add(Row("Rahmen", ColorSwatch(f.BorderColor, "Kein Rahmen", c => f.BorderColor = c)));
        colors.Children.Add(Row("Hintergrund", ColorSwatch(f.BackgroundColor, "Kein Hintergrund", c => f.BackgroundColor = c)));

        var geom = AddCard();
        // This snapshot only seeds the displayed millimetre values, because the closures below
        // read widget.Bounds at the moment of the edit.
        RectD bounds = widget.Bounds;
        var posRow = new StackPanel { Orientation = Orientation.Horizontal };
        // PDF coordinates are in points (72 per inch), so millimetres are converted with v * 72 /
        // 25.4; 10 mm becomes about 28.35 pt. Each box rebuilds the rectangle from the widget's
        // current bounds, changing only its own coordinate.
        posRow.Children.Add(NumberBox(Wpf.Mm(bounds.X), v => widget.Bounds = new RectD(Wpf.Pt(v), widget.Bounds.Y, widget.Bounds.Width, widget.Bounds.Height), "0.#", 58));
        posRow.Children.Add(new TextBlock { Text = " / ", VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextMute") });
        posRow.Children.Add(NumberBox(Wpf.Mm(bounds.Y), v => widget.Bounds = new RectD(widget.Bounds.X, Wpf.Pt(v), widget.Bounds.Width, widget.Bounds.Height), "0.#", 58));
        geom.Children.Add(Row("X / Y (mm)", posRow));
        var sizeRow = new StackPanel { Orientation = Orientation.Horizontal };
        sizeRow.Children.Add(NumberBox(Wpf.Mm(bounds.Width), v => widget.Bounds = new RectD(widget.Bounds.X, widget.Bounds.Y, Wpf.Pt(v), widget.Bounds.Height), "0.#", 58));
        sizeRow.Children.Add(new TextBlock { Text = " × ", VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextMute") });
        sizeRow.Children.Add(NumberBox(Wpf.Mm(bounds.Height), v => widget.Bounds = new RectD(widget.Bounds.X, widget.Bounds.Y, widget.Bounds.Width, Wpf.Pt(v)), "0.#", 58));
        geom.Children.Add(Row("B × H (mm)", sizeRow));

        var actions = new WrapPanel();
        actions.Children.Add(ActionButton("\uE8C8", "Duplizieren", Viewer.DuplicateSelection, "Strg+D"));
        // With more than one widget the button removes just the selected option, so the label
        // switches to match.
        actions.Children.Add(ActionButton("\uE74D", f.Widgets.Count > 1 ? "Option entfernen" : "Löschen", Viewer.DeleteSelection, "Entf"));
        geom.Children.Add(actions);
    }

    /// <summary>
    /// Shows static help for the form designer.
    /// </summary>
    private void BuildDesignerHelp()
    {
        AddTitle("FORMULAR-DESIGNER");
        AddCard(
            Para("• Feldtyp im Menüband wählen und auf der Seite einen Rahmen ziehen (oder klicken).", "TextDim"),
            Para("• Felder anklicken, um sie zu verschieben, an den Ecken zu skalieren und rechts zu bearbeiten.", "TextDim"),
            Para("• Pfeiltasten verschieben (Umschalt = 10 pt), Entf löscht, Strg+D dupliziert.", "TextDim"),
            Para("• Zum Testen auf „Ausfüllen“ wechseln.", "TextDim"));
    }

    /// <summary>
    /// The card depends on the current tool. Edits go to the shared Viewer.Defaults object, so they
    /// apply to the next item created with that tool. Tools without a case show only the hint.
    /// </summary>
    private void BuildToolHelp()
    {
        AddTitle("WERKZEUG · " + ToolLabel(Viewer.Tool).ToUpperInvariant());
        StackPanel card = AddCard(Para(ToolInfo.Hint(Viewer.Tool), "TextDim"));
        EditorDefaults d = Viewer.Defaults;
        switch (Viewer.Tool)
        {
            case ToolMode.AddText:
                card.Children.Add(Row("Schrift", new TextBlock { Text = $"{d.FontFamily}, {d.FontSize:0.#} pt", Foreground = (Brush)FindResource("Text") }));
                // A null colour is ignored. After a change the colour buttons and this panel are
                // rebuilt so they show the new default.
                card.Children.Add(Row("Farbe", ColorSwatch(d.TextColor, null, c => { if (c is { } v) { d.TextColor = v; UpdateColorButtons(); RebuildProperties(); } })));
                break;
            case ToolMode.Ink:
            case ToolMode.Rectangle:
            case ToolMode.Ellipse:
            case ToolMode.Line:
            case ToolMode.Arrow:
                // Ink and shapes share one setting: the swatch shows the ink or shape colour
                // depending on the tool, but a change writes both.
                card.Children.Add(Row("Farbe", ColorSwatch(Viewer.Tool == ToolMode.Ink ? d.InkColor : d.ShapeColor, null,
                    c => { if (c is not { } v) return; d.InkColor = d.ShapeColor = v; UpdateColorButtons(); RebuildProperties(); })));
                // The width is also written to both defaults and clamped to 0.2–40 pt, so 50
                // becomes 40 and 0 becomes 0.2.
                card.Children.Add(Row("Stärke (pt)", NumberBox(Viewer.Tool == ToolMode.Ink ? d.InkWidth : d.ShapeWidth,
                    v => d.InkWidth = d.ShapeWidth = Math.Clamp(v, 0.2, 40), "0.#", 70)));
                break;
            case ToolMode.Highlight:
            case ToolMode.Underline:
            case ToolMode.StrikeOut:
                card.Children.Add(Row("Farbe", ColorSwatch(d.HighlightColor, null,
                    c => { if (c is { } v) { d.HighlightColor = v; UpdateColorButtons(); RebuildProperties(); } })));
                break;
        }
    }

    // ==================== pages panel ====================
    private void AddFormSummaryCard()
    {
        // No card is added without a session or when the session has no editable fields.
        if (_session is null) return;
        var fields = _session.ActiveFields.Where(f => FormFieldInfo.IsEditableKind(f.Kind)).ToList();
        if (fields.Count == 0) return;
        // A field counts as filled when it is not empty.
        int done = fields.Count(f => !f.IsEmpty);
        var required = fields.Where(f => f.IsRequired && f.IsEmpty).ToList();
        AddTitle("FORMULAR");
        StackPanel card = AddCard();
        card.Children.Add(Row("Ausgefüllt", new TextBlock { Text = $"{done} / {fields.Count} Felder", Foreground = (Brush)FindResource("Text") }));
        card.Children.Add(new ProgressBar { Maximum = fields.Count, Value = done, Margin = new Thickness(0, 4, 0, 6) });
        if (required.Count > 0)
        {
            // At most three open required fields are named, each by its tooltip if set and
            // otherwise by its name. With five open fields, three names are listed, followed by "
            // …".
            var warn = Para($"● {required.Count} Pflichtfeld(er) offen: „{string.Join("“, „", required.Take(3).Select(m => m.Tooltip.Length > 0 ? m.Tooltip : m.Name))}“" + (required.Count > 3 ? " …" : ""), "Accent3");
            warn.Cursor = Cursors.Hand;
            // Clicking the warning runs the same handler as the next-required-field command.
            warn.MouseLeftButtonUp += (_, _) => OnNextRequired(this, new RoutedEventArgs());
            card.Children.Add(warn);
        }
    }

    // ==================== signatures ====================
    private void AddSignatureLibraryCard()
    {
        // The library is loaded again each time the card is built, so newly saved signatures
        // appear on the next rebuild.
        var saved = SignatureLibrary.Load();
        AddTitle("GESPEICHERTE UNTERSCHRIFTEN");
        StackPanel card = AddCard();
        // Only the first four saved signatures get a tile.
        foreach (SavedSignature s in saved.Take(4))
        {
            // When no bitmap is available, the tile shows the signature's name instead.
            var bmp = s.LoadBitmap();
            var tile = new Border
            {
                Height = 54,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResource("Line"),
                Background = new SolidColorBrush(Color.FromRgb(244, 247, 252)),
                Margin = new Thickness(0, 3, 0, 3),
                Padding = new Thickness(8, 4, 8, 4),
                Cursor = Cursors.Hand,
                ToolTip = $"{s.Name} – klicken zum Platzieren",
                Child = bmp is not null
                    ? new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.Uniform }
                    : new TextBlock { Text = s.Name }
            };
            tile.MouseEnter += (_, _) => tile.BorderBrush = (Brush)FindResource("Accent");
            tile.MouseLeave += (_, _) => tile.BorderBrush = (Brush)FindResource("Line");
            // Each iteration captures its own s, so every tile places the signature it shows.
            tile.MouseLeftButtonUp += (_, _) => PlaceSavedSignature(s);
            card.Children.Add(tile);
        }
        if (saved.Count == 0)
            card.Children.Add(Para("Noch keine Unterschrift gespeichert.", "TextDim"));
        card.Children.Add(ActionButton("\uE710", "Neue Unterschrift", () => OnCreateSignature(this, new RoutedEventArgs())));
    }

    // ==================== document ====================
    private void AddDocumentCard()
    {
        if (_session is null) return;
        AddTitle("DOKUMENT");
        StackPanel card = AddCard();
        PdfiumDocument doc = _session.Primary.Renderer;
        card.Children.Add(Row("Seiten", new TextBlock { Text = _session.Pages.Count.ToString(), Foreground = (Brush)FindResource("Text") }));
        // FileVersion packs major and minor versions into one integer, so 17 is shown as "1.7". A
        // value of 0 or less shows "–".
        card.Children.Add(Row("PDF-Version", new TextBlock { Text = doc.FileVersion > 0 ? $"{doc.FileVersion / 10}.{doc.FileVersion % 10}" : "–", Foreground = (Brush)FindResource("Text") }));
        card.Children.Add(Row("Größe", new TextBlock { Text = FormatSize(_session.Primary.Bytes.Length), Foreground = (Brush)FindResource("Text") }));
        // Protection is reported if either the renderer sees encryption or the session carries
        // security settings.
        if (doc.IsEncrypted || _session.Security is not null)
            card.Children.Add(Row("Schutz", new TextBlock { Text = "Kennwortgeschützt", Foreground = (Brush)FindResource("Warning") }));
        if (_session.Properties.Title.Length > 0)
            card.Children.Add(Row("Titel", new TextBlock { Text = _session.Properties.Title, Foreground = (Brush)FindResource("Text"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 150 }));
    }

    /// <summary>
    /// The size is chosen by raw byte thresholds and formatted in the current culture. 1023 gives
    /// "1023 B", 1536 gives "1,5 KB" in German, and 1048575 still falls in the KB branch as "1024
    /// KB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes / 1024.0 / 1024:0.#} MB"
    };

    // ==================== sidebar ====================
    private void InitSidebar()
    {
        // The list is bound once to _thumbs, which RebuildThumbnails refills in place.
        ThumbList.ItemsSource = _thumbs;
        ThumbList.SelectionChanged += (_, _) =>
        {
            // Programmatic syncs and multi-selections do not navigate, so selecting several pages
            // for page operations keeps the view where it is.
            if (_syncingThumbs || ThumbList.SelectedItems.Count != 1 || _session is null) return;
            if (ThumbList.SelectedItem is ThumbnailItem t)
                Viewer.GoToPage(_session.IndexOf(t.Page));
        };
        // Drag & drop reordering.
        ThumbList.PreviewMouseLeftButtonDown += (_, e) => { _thumbDragStart = e.GetPosition(ThumbList); _thumbDragPending = ItemAt(e.GetPosition(ThumbList)) is not null; };
        ThumbList.PreviewMouseMove += OnThumbMouseMove;
        ThumbList.Drop += OnThumbDrop;
        ThumbList.DragOver += (_, e) =>
        {
            // Pages dragged inside the list are moved, and files dropped from outside are copied
            // in. Any other data is refused.
            e.Effects = e.Data.GetDataPresent("SymeVel.Seiten") ? DragDropEffects.Move
                : e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            // Marking the event handled keeps these effects from being overridden by default
            // handling.
            e.Handled = true;
        };
        ThumbList.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete)
            {
                OnDeletePages(this, e);
                e.Handled = true;
            }
        };
        ThumbList.ContextMenu = BuildThumbContextMenu();

        OutlineTree.SelectedItemChanged += (_, e) =>
        {
            // Outline entries with a negative page index have no target and are ignored. Y is
            // passed along to position within the page.
            if (e.NewValue is TreeViewItem { Tag: OutlineItem outline } && outline.PageIndex >= 0)
                Viewer.GoToPage(outline.PageIndex, outline.Y);
        };
    }

    private void OnRailChanged(object sender, RoutedEventArgs e)
    {
        // The handler can run while the window is still being initialised, before the named panels
        // exist.
        if (PagesPanel is null) return;
        PagesPanel.Visibility = RailPages.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BookmarksPanel.Visibility = RailBookmarks.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SearchPanel.Visibility = RailSearch.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        FieldsPanel.Visibility = RailFields.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SignaturesPanel.Visibility = RailSignatures.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Picking a rail tab while the sidebar is hidden shows it again and saves that choice in
        // the settings.
        if (!_settings.ShowSidebar)
        {
            _settings.ShowSidebar = true;
            SidebarToggle.IsChecked = true;
            ApplyPanelVisibility();
        }
        if (RailSearch.IsChecked == true)
            Dispatcher.BeginInvoke(() => { SearchBox.Focus(); SearchBox.SelectAll(); }, System.Windows.Threading.DispatcherPriority.Input);
        if (RailFields.IsChecked == true)
            RefreshFieldsPanel();
    }

    private void RebuildThumbnails()
    {
        if (_session is null)
        {
            _thumbs.Clear();
            return;
        }
        // Existing items are reused by page, so unchanged pages keep their rendered bitmaps across
        // a rebuild.
        var old = _thumbs.ToDictionary(t => t.Page);
        // Clearing the collection changes the selection, and the flag stops that from triggering
        // navigation.
        _syncingThumbs = true;
        _thumbs.Clear();
        int number = 1;
        foreach (PageEntry page in _session.Pages)
        {
            if (!old.TryGetValue(page, out ThumbnailItem? t)) t = new ThumbnailItem(page);
            // Numbers are 1-based and follow the current page order, so they are reassigned on
            // every rebuild.
            t.Number = number++;
            t.UpdateSize();
            _thumbs.Add(t);
            // A page is rendered again only when it has no bitmap or its extra rotation differs
            // from the one last rendered.
            if (t.RenderedRotation != page.ExtraRotation || t.Bitmap is null)
                RequestThumb(t);
        }
        _syncingThumbs = false;
        // Selection is restored only after the flag is cleared, because SyncThumbSelection sets
        // and clears it itself.
        SyncThumbSelection();
    }

    private void RequestThumb(ThumbnailItem item)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // The render size is the item's size in device-independent units scaled by the monitor
        // DPI. 120 units at 150 % become 180 pixels, and the size never drops below 1.
        int w = Math.Max(1, (int)(item.Width * dpi.DpiScaleX));
        int h = Math.Max(1, (int)(item.Height * dpi.DpiScaleY));
        int rot = item.Page.ExtraRotation;
        // A bitmap with the wrong rotation is dropped so it is not shown turned the wrong way
        // while the new render is pending.
        if (item.RenderedRotation != rot) item.Bitmap = null;
        // Thumbnail priorities are 1,000,000 plus the page number, so page 3 gets 1,000,003 and
        // the pages are ordered by position.
        Viewer.Queue.Enqueue(new RenderRequest
        {
            Page = item.Page,
            FullWidth = w,
            FullHeight = h,
            Priority = 1_000_000 + item.Number,
            Owner = item,
            Kind = "thumb",
            Callback = bmp =>
            {
                // A failed render leaves the item unchanged. rot was captured when the request was
                // made, so the recorded rotation matches what was actually rendered.
                if (bmp is null) return;
                item.Bitmap = bmp;
                item.RenderedRotation = rot;
            }
        });
    }

    private void SyncThumbSelection()
    {
        if (_session is null || ThumbList is null) return;
        int index = Viewer.CurrentPageIndex;
        if (index < 0 || index >= _thumbs.Count) return;
        // An existing multi-selection is left alone so it is not collapsed to the current page.
        if (ThumbList.SelectedItems.Count > 1) return;
        // The flag keeps the SelectionChanged handler from navigating back to the page being
        // selected.
        _syncingThumbs = true;
        ThumbList.SelectedItem = _thumbs[index];
        ThumbList.ScrollIntoView(_thumbs[index]);
        _syncingThumbs = false;
    }

    private ThumbnailItem? ItemAt(Point p)
    {
        // The hit element is usually a part inside the item's template, so the code walks up the
        // visual tree to the enclosing ListBoxItem. Clicks on empty space or the scrollbar give
        // null.
        DependencyObject? hit = ThumbList.InputHitTest(p) as DependencyObject;
        while (hit is not null && hit is not ListBoxItem)
            hit = VisualTreeHelper.GetParent(hit);
        return (hit as ListBoxItem)?.DataContext as ThumbnailItem;
    }
}
