/*
 * Builds the right-hand properties column. RebuildProperties clears PropertiesHost and chooses one
 * context section: the selected form field in design mode, the selected objects, designer help or
 * tool help. It then appends the form, signature and document cards. Small factory helpers create
 * controls that invoke a commit callback only on an explicit user action, such as Enter, focus
 * loss, a click or a closed drop-down. Rebuilds are postponed while the panel has keyboard focus
 * (_propertiesDirty) and blocked during a rebuild (_rebuildingProperties). MoveTo and ResizeTo
 * change one object's bounds in points, commit the change to the session and rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SymeVel.Controls;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using SymeVel.Viewer;
#pragma warning disable WPF0001

namespace SymeVel;

/// <summary>Rechte Spalte: kontextabhängige Eigenschaften (Designer • Textfeld • Objekt • Seite).</summary>
public partial class MainWindow
{
    /// <summary>
    /// Discards every control in PropertiesHost and recreates it from the current session and
    /// viewer state, so displayed values always come from the model and never from earlier control
    /// state.
    /// </summary>
    private void RebuildProperties()
    {
        // Ein Rebuild mitten im Aufbau würde einen zweiten Satz Controls erzeugen. Da der Baum gerade
        // neu aufgebaut wird, ist ein weiterer Rebuild ohnehin unnötig.
        if (_rebuildingProperties || PropertiesHost == null) return;
        // Beim ersten Aufruf den Fokus-Hook einhängen.
        if (!_propertiesHooked)
        {
            // The flag is set before subscribing, so the focus handler is attached once for the
            // window's lifetime, however often this runs.
            _propertiesHooked = true;
            // A rebuild that was skipped while the user was typing is queued through the
            // dispatcher. When it runs, the focus check below is evaluated again.
            PropertiesHost.IsKeyboardFocusWithinChanged += (_, e) =>
            {
                // Fokus hat die Editierleiste verlassen → ausstehenden Rebuild nachreichen.
                if (e.NewValue is bool b && !b && _propertiesDirty)
                    Dispatcher.BeginInvoke(RebuildProperties);
            };
        }
        // Solange ein Feld der Leiste den Tastatur-Fokus hat, nur vormerken – ein Rebuild würde die
        // laufende Eingabe abräumen.
        if (PropertiesHost.IsKeyboardFocusWithin) { _propertiesDirty = true; return; }
        // A rebuild that runs now satisfies any pending request, so the dirty flag is cleared
        // first.
        _propertiesDirty = false;
        // Set before Children.Clear; the finally block resets it even on the early return for the
        // welcome screen or if a builder throws.
        _rebuildingProperties = true;
        try
        {
        PropertiesHost.Children.Clear();
        // Kein PDF offen → nur Willkommenshinweis und Unterschriften, keine Dokument-Sektionen.
        if (_session == null)
        {
            AddTitle("WILLKOMMEN");
            AddCard(Para("Öffnen Sie ein PDF, ziehen Sie eine Datei in das Fenster oder erstellen Sie ein Formular aus einer Excel-Tabelle.",
                "TextDim"));
            AddSignatureLibraryCard();   // Unterschriften vorbereitbar – auch ohne offenes PDF
            return;
        }
        // Order decides precedence. A selected widget in design mode beats selected objects. Tool
        // help appears only with no selection, outside design mode and for a tool other than
        // Select or Hand. Otherwise no context section is added.
        if (Viewer.DesignMode && Viewer.SelectedWidget != null) BuildFieldProperties(Viewer.SelectedWidget);
        else if (Viewer.SelectedObjects.Count > 0) BuildObjectProperties();
        else if (Viewer.DesignMode) BuildDesignerHelp();
        else if (Viewer.Tool != ToolMode.Select && Viewer.Tool != ToolMode.Hand) BuildToolHelp();

        // With a session open, these three cards always follow whatever context section was built.
        AddFormSummaryCard();
        AddSignatureLibraryCard();   // Unterschriften-Tresor: speichern + einfügen
        AddDocumentCard();
        }
        finally { _rebuildingProperties = false; }
    }

    private void AddTitle(string text) =>
        PropertiesHost.Children.Add(new TextBlock { Text = text, Style = (Style)FindResource("PanelTitle") });

    /// <summary>
    /// Wraps the given elements in a StackPanel inside a Card-styled Border and returns that panel,
    /// so callers can pass no content and add rows later.
    /// </summary>
    private StackPanel AddCard(params UIElement[] content)
    {
        var p = new StackPanel();
        foreach (var c in content) p.Children.Add(c);
        PropertiesHost.Children.Add(new Border { Style = (Style)FindResource("Card"), Child = p });
        return p;
    }

    /// <summary>
    /// brush is a resource key resolved with FindResource, not a colour value.
    /// </summary>
    private TextBlock Para(string text, string brush = "TextDim") => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource(brush),
        Margin = new Thickness(0, 2, 0, 2), LineHeight = 17,
    };

    private DockPanel Row(string label, UIElement control)
    {
        // LastChildFill is false, so the label keeps its natural width instead of stretching. The
        // control is added first so it claims the right edge before the label docks left.
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4), LastChildFill = false };
        var lbl = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextDim"), FontSize = 12 };
        DockPanel.SetDock(control, Dock.Right);
        row.Children.Add(control);
        row.Children.Add(lbl);
        return row;
    }

    /// <summary>
    /// Commits on focus loss or, for single-line boxes, on Enter, and only when the text differs
    /// from the initial value. Escape restores the initial text, so the following focus loss
    /// commits nothing. In multiline boxes Enter inserts a line break.
    /// </summary>
    private TextBox Box(string value, Action<string> commit, double width = 130, bool mono = false, bool multiline = false)
    {
        var tb = new TextBox { Text = value, Width = width, MinHeight = 26, FontSize = 12 };
        if (mono) tb.FontFamily = (FontFamily)FindResource("MonoFont");
        if (multiline)
        {
            tb.AcceptsReturn = true; tb.TextWrapping = TextWrapping.Wrap; tb.Height = 90;
            tb.VerticalContentAlignment = VerticalAlignment.Top;
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        string last = value;
        void Commit()
        {
            if (tb.Text != last) commit(tb.Text);
        }
        tb.LostKeyboardFocus += (_, _) => Commit();
        tb.KeyDown += (_, e) =>
        {
            if ((!multiline && e.Key == Key.Enter) || e.Key == Key.Escape)
            {
                if (e.Key == Key.Escape) tb.Text = last; else Commit();
                tb.SelectAll();   // beim nächsten Tab-Stopp steht der Inhalt zum Überschreiben bereit
                e.Handled = true;
            }
        };
        return tb;
    }

    /// <summary>
    /// Formats with the current culture, so 12.34 shows as "12,3" in a German culture. "25 mm" or
    /// "80 %" parse to 25 and 80. Unparsable input commits nothing and triggers a rebuild that
    /// restores the model's value, deferred while the panel still has focus.
    /// </summary>
    private TextBox NumberBox(double value, Action<double> commit, string format = "0.#", double width = 70) =>
        Box(value.ToString(format, System.Globalization.CultureInfo.CurrentCulture),
            s => { if (double.TryParse(s.Replace("mm", "").Replace("pt", "").Replace("%", "").Trim(),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var v)) commit(v);
                else RebuildProperties(); }, width, mono: true);

    /// <summary>
    /// Commits from Click rather than Checked/Unchecked, so setting IsChecked in code never fires
    /// the callback.
    /// </summary>
    private CheckBox Toggle(string label, bool value, Action<bool> commit)
    {
        var cb = new CheckBox { Content = label, IsChecked = value, Style = (Style)FindResource("ToggleSwitch"),
            Margin = new Thickness(0, 5, 0, 5) };
        cb.Click += (_, _) => commit(cb.IsChecked == true);
        return cb;
    }

    /// <summary>Farb-Schaltfläche mit Vorschau; öffnet die Palette; null = „keine" (wenn aktiviert).</summary>
    private Button ColorSwatch(uint? color, string? noneLabel, Action<uint?> commit)
    {
        // Without a colour the button is transparent and shows a dash. With one, the tooltip is
        // the colour in hex, padded to six digits, e.g. 0xFF0000 gives "#FF0000".
        var b = new Button
        {
            Width = 54, MinWidth = 54, Height = 24, MinHeight = 24, Padding = new Thickness(0),
            Background = color.HasValue ? Wpf.Brush(color.Value) : System.Windows.Media.Brushes.Transparent,
            ToolTip = color.HasValue ? $"#{color.Value:X6}" : noneLabel ?? "",
            Content = color.HasValue ? null : new TextBlock { Text = "–", Foreground = (Brush)FindResource("TextDim") },
        };
        // The palette's pick is converted with Wpf.ToRgb; a null pick (the "none" choice) is
        // passed on as null.
        b.Click += (_, _) => ColorPalette.Show(b, noneLabel, picked => commit(picked.HasValue ? Wpf.ToRgb(picked.Value) : null));
        return b;
    }

    /// <summary>Drei Ausrichtungs-Schalter (Strg+L/E/R).</summary>
    private StackPanel AlignButtons(TextAlign current, Action<TextAlign> commit)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        // Each entry is alignment, icon glyph and tooltip. Every button commits only its own
        // alignment, and the current one starts checked.
        foreach (var (a, g, tip) in new[] { (TextAlign.Left, "\uE8E4", "Links"),
                   (TextAlign.Center, "\uE8E3", "Zentriert"), (TextAlign.Right, "\uE8E2", "Rechts") })
        {
            var b = new IconToggleButton { Glyph = g, IsChecked = current == a, ToolTip = tip };
            b.Click += (_, _) => commit(a);
            p.Children.Add(b);
        }
        return p;
    }

    private ComboBox Choice(System.Collections.Generic.IEnumerable<string> items, string selected, Action<string> commit,
        double width = 130, bool editable = false)
    {
        // Items are copied into a list. In a non-editable box, a selected value missing from the
        // list leaves nothing selected.
        var cb = new ComboBox { ItemsSource = items.ToList(), Width = width, Height = 26, FontSize = 12,
            IsEditable = editable };
        if (editable) cb.Text = selected; else cb.SelectedItem = selected;
        // The captured selected variable is updated after each commit, so reopening and closing
        // the drop-down on the same item does not commit again.
        cb.DropDownClosed += (_, _) => { if (cb.SelectedItem is string s && s != selected) { selected = s; commit(s); } };
        // In editable mode Enter commits the typed text without the change check, so unlisted
        // names such as a typed font can be applied.
        if (editable) cb.KeyDown += (_, e) => { if (e.Key == Key.Enter) commit(cb.Text); };
        return cb;
    }

    private IconButton ActionButton(string glyph, string label, Action action, string? tip = null)
    {
        var b = new IconButton { Glyph = glyph, Label = label, HorizontalAlignment = HorizontalAlignment.Left, ToolTip = tip };
        b.Click += (_, _) => action();
        return b;
    }

    // -- Objekt-Eigenschaften -------------------------------------------------------------------

    private void BuildObjectProperties()
    {
        // Everything shown is read from the first selected object. Each lambda passed to Mutate
        // checks the item's type, so in a mixed selection only objects of the first object's type
        // get type-specific changes.
        var sel = Viewer.SelectedObjects;
        var first = sel[0];
        var o = first.Object;
        AddTitle(sel.Count == 1 ? "EIGENSCHAFTEN · " + o.DisplayName.ToUpperInvariant() : $"{sel.Count} OBJEKTE AUSGEWÄHLT");

        var items = Selected();

        var card = AddCard();

        // -- Typ-spezifische Eigenschaften --
        switch (o)
        {
            case TextObject t:
                // The font list is reused from FontFamilyBox when its ItemsSource is a string
                // sequence, otherwise it is empty.
                card.Children.Add(Row("Schrift", Choice((FontFamilyBox.ItemsSource as System.Collections.Generic.IEnumerable<string>) ?? Array.Empty<string>(),
                    t.FontFamily, v => Mutate(i => { if (i is TextObject x) x.FontFamily = v; }), 150, editable: true)));
                card.Children.Add(Row("Größe (pt)", NumberBox(t.FontSize, v => Mutate(i => { if (i is TextObject x) x.FontSize = v; }))));
                var style = new StackPanel { Orientation = Orientation.Horizontal };
                // Each tuple is glyph, getter for the initial state, setter and tooltip, so one
                // loop builds bold, italic and underline.
                foreach (var (g, isOn, set, tip) in new (string, Func<TextObject, bool>, Action<TextObject, bool>, string)[]
                {
                    ("\uE8DD", x => x.Bold, (x, v) => x.Bold = v, "Fett"),
                    ("\uE8DB", x => x.Italic, (x, v) => x.Italic = v, "Kursiv"),
                    ("\uE8DC", x => x.Underline, (x, v) => x.Underline = v, "Unterstrichen"),
                })
                {
                    var b = new IconToggleButton { Glyph = g, IsChecked = isOn(t), ToolTip = tip };
                    // IsChecked is read after the click has toggled it, so the new state is
                    // written.
                    b.Click += (_, _) => Mutate(i => { if (i is TextObject x) set(x, b.IsChecked == true); });
                    style.Children.Add(b);
                }
                card.Children.Add(Row("Stil", style));
                card.Children.Add(Row("Ausrichtung", AlignButtons(t.Align, v => Mutate(i => { if (i is TextObject x) x.Align = v; }))));
                // No "none" label and null picks ignored: text colour cannot be cleared, only
                // replaced.
                card.Children.Add(Row("Textfarbe", ColorSwatch(t.Color, null,
                    v => Mutate(i => { if (i is TextObject x && v.HasValue) x.Color = v.Value; }))));
                card.Children.Add(Row("Hintergrund", ColorSwatch(t.Background, "Kein Hintergrund", v => Mutate(i => { if (i is TextObject x) x.Background = v; }))));
                card.Children.Add(Row("Rahmen", ColorSwatch(t.BorderColor, "Kein Rahmen", v => Mutate(i => { if (i is TextObject x) x.BorderColor = v; }))));
                // The border width row appears only when a border colour exists. After adding a
                // border it shows up on the next rebuild.
                if (t.BorderColor.HasValue)
                    card.Children.Add(Row("Rahmenstärke", NumberBox(t.BorderWidth, v => Mutate(i => { if (i is TextObject x) x.BorderWidth = v; }))));
                // Editing text and saving as a signature apply to one object, so they are offered
                // only for a single selection.
                if (sel.Count == 1)
                    card.Children.Add(ActionButton("\uE70F", "Text bearbeiten (Enter)", BeginTextEdit));
                break;
            case ImageObject im:
                card.Children.Add(Row("Pixel", new TextBlock { Text = $"{im.PixelWidth} × {im.PixelHeight}", Foreground = (Brush)FindResource("Text") }));
                card.Children.Add(Toggle("Seitenverhältnis sperren", im.KeepAspectRatio, v => Mutate(i => { if (i is ImageObject x) x.KeepAspectRatio = v; })));
                if (sel.Count == 1)
                    card.Children.Add(ActionButton("\uE74E", "Als Unterschrift speichern", SaveImageAsSignature));
                break;
            case InkObject ink:
                card.Children.Add(Row("Farbe", ColorSwatch(ink.Color, null, v => Mutate(i => { if (i is InkObject x && v.HasValue) x.Color = v.Value; }))));
                card.Children.Add(Row("Stärke (pt)", NumberBox(ink.StrokeWidth, v => Mutate(i => { if (i is InkObject x) x.StrokeWidth = v; }))));
                break;
            case ShapeObject s:
                // Only rectangles and ellipses may lose their outline. Other kinds get no "none"
                // option, because a line without a stroke would be invisible.
                bool lineless = s.Kind is ShapeKind.Rectangle or ShapeKind.Ellipse;
                if (!s.IsWhiteout)
                {
                    // Choosing a stroke or fill colour turns the whiteout flag off, which turns a
                    // cover-up shape into a normal shape.
                    card.Children.Add(Row("Linienfarbe", ColorSwatch(s.StrokeColor, lineless ? "Keine Linie" : null,
                        v => Mutate(i => { if (i is ShapeObject x) { x.StrokeColor = v; if (v.HasValue) x.Whiteout = false; } }))));
                    card.Children.Add(Row("Stärke (pt)", NumberBox(s.StrokeWidth, v => Mutate(i => { if (i is ShapeObject x) x.StrokeWidth = v; }))));
                }
                if (s.Kind is ShapeKind.Rectangle or ShapeKind.Ellipse)
                    card.Children.Add(Row("Füllung", ColorSwatch(s.FillColor, "Keine Füllung",
                        v => Mutate(i => { if (i is ShapeObject x) { x.FillColor = v; if (v.HasValue) x.Whiteout = false; } }))));
                if (s.IsWhiteout)
                    card.Children.Add(Para("Abdeckung: Der Bereich wird weiß überdeckt. Hinweis: Der Text darunter bleibt im PDF technisch erhalten – für vertrauliche Inhalte die Datei „fixiert speichern“."));
                break;
            case MarkupObject mk:
                card.Children.Add(Row("Farbe", ColorSwatch(mk.Color, null, v => Mutate(i => { if (i is MarkupObject x && v.HasValue) x.Color = v.Value; }))));
                // Long marked text is cut to 160 characters plus an ellipsis, e.g. 200 characters
                // show as the first 160 and "…".
                if (mk.MarkedText.Length > 0)
                    card.Children.Add(Para("„" + (mk.MarkedText.Length > 160 ? mk.MarkedText[..160] + "…" : mk.MarkedText) + "“"));
                break;
            case NoteObject n:
                card.Children.Add(Row("Farbe", ColorSwatch(n.Color, null, v => Mutate(i => { if (i is NoteObject x && v.HasValue) x.Color = v.Value; }))));
                card.Children.Add(Para("Kommentar:", "TextMute"));
                card.Children.Add(Box(n.Text, v => Mutate(i => { if (i is NoteObject x) x.Text = v; }), 240, false, true));
                break;
        }

        // -- Geometrie + Darstellung (immer für die gesamte Auswahl) --
        var geo = AddCard();
        // Numeric geometry is offered only for one object that is not a markup object. Notes get
        // position but no size. Values are shown in millimetres via Wpf.Mm and converted back with
        // Wpf.Pt.
        if (sel.Count == 1 && o is not MarkupObject)
        {
            var b = o.Bounds;
            var xy = new StackPanel { Orientation = Orientation.Horizontal };
            // Passing null for the other axis keeps its current coordinate.
            xy.Children.Add(NumberBox(Wpf.Mm(b.X), v => MoveTo(first, Wpf.Pt(v), null), width: 58));
            xy.Children.Add(new TextBlock { Text = " / ", VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextMute") });
            xy.Children.Add(NumberBox(Wpf.Mm(b.Y), v => MoveTo(first, null, Wpf.Pt(v)), width: 58));
            geo.Children.Add(Row("X / Y (mm)", xy));
            if (o is not NoteObject)
            {
                var wh = new StackPanel { Orientation = Orientation.Horizontal };
                wh.Children.Add(NumberBox(Wpf.Mm(b.Width), v => ResizeTo(first, Wpf.Pt(v), null), width: 58));
                wh.Children.Add(new TextBlock { Text = " × ", VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextMute") });
                wh.Children.Add(NumberBox(Wpf.Mm(b.Height), v => ResizeTo(first, null, Wpf.Pt(v)), width: 58));
                geo.Children.Add(Row("B × H (mm)", wh));
            }
        }
        // The slider runs from 10 to 100 percent while Opacity is a fraction, e.g. 0.5 shows as
        // 50. The start value comes from the first object.
        var opacity = new Slider { Minimum = 10, Maximum = 100, Value = o.Opacity * 100, Width = 130,
            VerticalAlignment = VerticalAlignment.Center };
        // Deckkraft wird beim Loslassen der Maus übernommen; Tastatur (Pfeile) wirkt sofort.
        opacity.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // The mouse path writes Opacity directly and reports each object with ObjectModified,
            // instead of going through Mutate like the keyboard path.
            foreach (var s in Selected()) { s.Object.Opacity = opacity.Value / 100; _session!.ObjectModified(s.Page, s.Object); }
        };
        opacity.KeyUp += (_, _) => Mutate(i => i.Opacity = opacity.Value / 100);
        geo.Children.Add(Row("Deckkraft", opacity));
        geo.Children.Add(Toggle("Gesperrt", o.Locked, v => Mutate(i => i.Locked = v)));
        var actions = new WrapPanel();
        // Duplicate and delete act on the viewer's whole selection, not just the first object.
        actions.Children.Add(ActionButton("\uE8C8", "Duplizieren", Viewer.DuplicateSelection, "Strg+D"));
        actions.Children.Add(ActionButton("\uE74D", "Löschen", Viewer.DeleteSelection, "Entf"));
        geo.Children.Add(actions);
    }

    /// <summary>Verschiebt ein einzelnes Objekt über die Felder (ein Undo-Schritt).</summary>
    private void MoveTo(SelectedObject s, double? x, double? y)
    {
        // The clone must be taken before the bounds change, so the session receives the old and
        // new state for CommitObjectChange.
        var before = s.Object.Clone();
        var b = s.Object.Bounds;
        var r = new RectD(x ?? b.X, y ?? b.Y, b.Width, b.Height);
        // Markup objects are moved through their own MoveTo; all others get their Bounds replaced.
        if (s.Object is MarkupObject mk) mk.MoveTo(r); else s.Object.Bounds = r;
        _session!.CommitObjectChange(s.Page, s.Object, before, "Position ändern");
        RebuildProperties();
    }

    private void ResizeTo(SelectedObject s, double? w, double? h)
    {
        var obj = s.Object;
        var before = obj.Clone();
        var b = obj.Bounds;
        // Each side is held to at least 2 pt. With a locked aspect ratio and bounds 100×50, a new
        // width of 60 gives height 60·50/100 = 30. A new height instead derives the width. The
        // positive-size check avoids dividing by zero.
        double nw = Math.Max(2, w ?? b.Width), nh = Math.Max(2, h ?? b.Height);
        if (obj is ImageObject im && im.KeepAspectRatio && b.Width > 0 && b.Height > 0)
        {
            if (w.HasValue) nh = nw * b.Height / b.Width; else nw = nh * b.Width / b.Height;
        }
        obj.Bounds = new RectD(b.X, b.Y, nw, nh);
        _session!.CommitObjectChange(s.Page, obj, before, "Größe ändern");
        RebuildProperties();
    }
}
