/*
 * Builds the side property panel and the ribbon for the main view. Property cards cover a selected
 * form widget, help for the form designer and the active tool, form-filling progress, saved
 * signatures and document details. Every editor control captures the current session and field and
 * hands each change to a helper method, so the controls never keep their own copy of the values.
 * Ribbon tabs are built lazily and cached by name in _tabs; RebuildRibbon empties that cache so
 * the current tab is built again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Peldevio.Ui;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;

namespace SymeVel.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Fills the panel for one selected widget: identity, appearance, geometry and actions are
    /// always added, while the text, option-list, export-value and font cards depend on the field
    /// kind. A session must be open; it is read once so every callback below edits against the same
    /// session.
    /// </summary>
    private void BuildFieldProperties(FormWidget widget)
    {
        var f = widget.Field;
        var session = _session!;
        AddTitle($"FELD-EIGENSCHAFTEN · {f.KindLabel.ToUpperInvariant()}");
        var identity = AddCard(
            FormRow("Name", Box(f.Name, v => FormRename(session, f, v), 160)),
            FormRow("QuickInfo", Box(f.Tooltip, v => FormTooltip(session, f, v), 160)),
            Switch("Pflichtfeld", f.IsRequired, v => FormFlag(session, f, FormFlags.Required, v)),
            Switch("Schreibgeschützt", f.IsReadOnly, v => FormFlag(session, f, FormFlags.ReadOnly, v)));

        // Only text fields get the multiline, password, comb, length, date-format and value
        // controls.
        if (f.Kind == FormFieldKind.Text)
        {
            var text = AddCard();
            text.Children.Add(Switch("Mehrzeilig", f.IsMultiline, v => FormFlag(session, f, FormFlags.Multiline, v)));
            text.Children.Add(Switch("Kennwort (verdeckt)", f.IsPassword, v => FormFlag(session, f, FormFlags.Password, v)));
            text.Children.Add(Switch("Kammfeld (Zeichen in Kästchen)", f.IsComb, v => FormComb(session, f, v)));
            text.Children.Add(FormRow("Max. Zeichen", NumberBox(f.MaxLength, v => FormMaxLength(session, f, v), "0", 72)));
            text.Children.Add(FormRow("Datumsformat",
                Choice(["", "dd.MM.yyyy", "dd.MM.yy", "yyyy-MM-dd", "MM/dd/yyyy"], f.DateFormat, v => FormDateFormat(session, f, v), 140)));
            text.Children.Add(FormRow("Wert", Box(f.Value, v => FormValue(session, f, v), 160)));
        }

        if (f.Kind is FormFieldKind.ListBox or FormFieldKind.ComboBox)
        {
            var options = AddCard();
            options.Children.Add(Para("Einträge (einer pro Zeile):", "mute"));
            // The options are shown one per line, and the whole edited text is passed back to
            // FormOptions rather than single entries.
            options.Children.Add(Box(string.Join("\n", f.Options), v =>
            {
                FormOptions(session, f, v);
            }, 240, multiline: true));
            // Combo boxes get the free-entry flag, and list boxes get multi-select instead; the
            // two kinds never show both.
            if (f.Kind == FormFieldKind.ComboBox)
                options.Children.Add(Switch("Eigene Eingabe erlauben", f.IsEditableCombo, v => FormFlag(session, f, FormFlags.Edit, v)));
            else options.Children.Add(Switch("Mehrfachauswahl", f.IsMultiSelect, v => FormFlag(session, f, FormFlags.MultiSelect, v)));
        }

        // The export value of a checkbox / radio option (several widgets share one
        // logical field, so this lives on the widget).
        if (f.Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton)
        {
            var option = AddCard();
            option.Children.Add(FormRow(f.Kind == FormFieldKind.RadioButton ? "Wert dieser Option" : "Exportwert",
                Box(widget.ExportValue, v => FormExportValue(session, f, widget, v), 140)));
            // The count uses f.Widgets.Count, so the hint covers every radio widget in the group,
            // not just the selected one.
            if (f.Kind == FormFieldKind.RadioButton)
                option.Children.Add(Para($"Gruppe mit {f.Widgets.Count} Option(en). Weitere Optionen: Werkzeug „Optionsfeld“ wählen, solange diese Gruppe ausgewählt ist.", "mute"));
        }

        if (f.Kind is FormFieldKind.Text or FormFieldKind.ListBox or FormFieldKind.ComboBox)
        {
            var look = AddCard();
            // "Automatisch" is chosen when FontSize is 0 or less; the other entries are point
            // sizes written as text.
            var sizes = new[] { "Automatisch", "6", "7", "8", "9", "10", "11", "12", "14", "16", "18", "20", "24" };
            look.Children.Add(FormRow("Schriftgröße",
                Choice(sizes, f.FontSize > 0 ? f.FontSize.ToString(System.Globalization.CultureInfo.CurrentCulture) : "Automatisch",
                    v => FormFontSize(session, f, v), 140)));
            // A null colour is ignored here, so the text colour cannot be cleared, unlike the
            // border and background swatches below, which pass null through.
            look.Children.Add(FormRow("Textfarbe", ColorSwatch(f.TextColor, noneLabel: null, v => { if (v is { } color) FormProperty(session, f, () => f.TextColor = color); })));
            look.Children.Add(FormRow("Ausrichtung", AlignButtons(f.Align, v => FormProperty(session, f, () => f.Align = v))));
        }

        var appearance = AddCard();
        appearance.Children.Add(FormRow("Rahmen", ColorSwatch(f.BorderColor, "Kein Rahmen", v => FormProperty(session, f, () => f.BorderColor = v))));
        appearance.Children.Add(FormRow("Hintergrund", ColorSwatch(f.BackgroundColor, "Kein Hintergrund", v => FormProperty(session, f, () => f.BackgroundColor = v))));

        var geometry = AddCard();
        var bounds = widget.Bounds;
        var x = new StackPanel { Orientation = Orientation.Horizontal };
        // Values are shown in millimetres and written back in points. The callback reads
        // widget.Bounds at call time rather than the captured bounds, so an earlier change to
        // another coordinate is kept when this one is applied.
        x.Children.Add(NumberBox(Av.Mm(bounds.X), v => FormProperty(session, f, () => widget.Bounds = widget.Bounds with { X = Av.Pt(v) }, geometry: true), "0.#", 62));
        var slash = new TextBlock { Text = " / ", VerticalAlignment = VerticalAlignment.Center };
        slash.Classes.Add("mute");
        x.Children.Add(slash);
        x.Children.Add(NumberBox(Av.Mm(bounds.Y), v => FormProperty(session, f, () => widget.Bounds = widget.Bounds with { Y = Av.Pt(v) }, geometry: true), "0.#", 62));
        geometry.Children.Add(FormRow("X / Y (mm)", x));
        var size = new StackPanel { Orientation = Orientation.Horizontal };
        size.Children.Add(NumberBox(Av.Mm(bounds.Width), v => FormProperty(session, f, () => widget.Bounds = widget.Bounds with { Width = Av.Pt(v) }, geometry: true), "0.#", 62));
        var times = new TextBlock { Text = " × ", VerticalAlignment = VerticalAlignment.Center };
        times.Classes.Add("mute");
        size.Children.Add(times);
        size.Children.Add(NumberBox(Av.Mm(bounds.Height), v => FormProperty(session, f, () => widget.Bounds = widget.Bounds with { Height = Av.Pt(v) }, geometry: true), "0.#", 62));
        geometry.Children.Add(FormRow("B × H (mm)", size));

        var actions = new WrapPanel();
        actions.Children.Add(ActionButton(MaterialIconKind.ContentDuplicate, "Duplizieren", Viewer.DuplicateSelection, "Strg+D"));
        // With several widgets, as in a radio group, the button reads "Option entfernen";
        // otherwise it reads "Löschen". Both call DeleteSelection.
        actions.Children.Add(ActionButton(MaterialIconKind.TrashCanOutline, f.Widgets.Count > 1 ? "Option entfernen" : "Löschen",
            () => Viewer.DeleteSelection(), "Entf"));
        geometry.Children.Add(actions);
    }

    /// <summary>
    /// Shows the designer hints; on mobile the keyboard-shortcut line is replaced by the long-press
    /// hint.
    /// </summary>
    private void BuildDesignerHelp()
    {
        AddTitle("FORMULAR-DESIGNER");
        AddCard(
            Para("• Feldtyp im Menüband wählen und auf der Seite einen Rahmen ziehen (oder tippen).", "dim"),
            Para("• Felder antippen, um sie zu verschieben, an den Ecken zu skalieren und hier zu bearbeiten.", "dim"),
            Para(_mobile ? "• Langes Drücken auf ein Feld öffnet das Menü (Duplizieren, Löschen)."
                         : "• Pfeiltasten verschieben (Umschalt = 10 pt), Entf löscht, Strg+D dupliziert.", "dim"),
            Para("• Zum Testen auf „Ausfüllen“ wechseln.", "dim"));
    }

    /// <summary>
    /// Shows the hint for the active tool and, for the tools listed in the switch, its default
    /// colour and stroke controls; any other tool gets only the hint card.
    /// </summary>
    private void BuildToolHelp()
    {
        AddTitle($"WERKZEUG · {ToolLabel(Viewer.Tool).ToUpperInvariant()}");
        var card = AddCard(Para(ToolInfo.Hint(Viewer.Tool, _mobile), "dim"));
        var defaults = Viewer.Defaults;
        switch (Viewer.Tool)
        {
            case ToolMode.AddText:
                card.Children.Add(FormRow("Schrift", new TextBlock { Text = $"{defaults.FontFamily}, {defaults.FontSize:0.#} pt" }));
                card.Children.Add(FormRow("Farbe", ColorSwatch(defaults.TextColor, noneLabel: null, c =>
                {
                    // A null colour is ignored, because text has no "none" option.
                    if (c is not { } value) return;
                    // The colour goes into both the viewer defaults and the persisted settings,
                    // which are then saved. The colour buttons and this panel are rebuilt so the
                    // swatch shows the new value.
                    defaults.TextColor = value; _settings.TextColor = value; _settings.Save();
                    UpdateColorButtons(); RebuildProperties();
                })));
                break;
            case ToolMode.Ink:
            case ToolMode.Rectangle:
            case ToolMode.Ellipse:
            case ToolMode.Line:
            case ToolMode.Arrow:
                // Ink and shape tools share one choice: the swatch shows the ink or shape colour
                // depending on the tool, but picking a colour sets both at once.
                card.Children.Add(FormRow("Farbe", ColorSwatch(Viewer.Tool == ToolMode.Ink ? defaults.InkColor : defaults.ShapeColor, noneLabel: null, c =>
                {
                    if (c is not { } value) return;
                    defaults.InkColor = defaults.ShapeColor = value; _settings.InkColor = _settings.ShapeColor = value; _settings.Save();
                    UpdateColorButtons(); RebuildProperties();
                })));
                card.Children.Add(FormRow("Stärke (pt)", NumberBox(
                    Viewer.Tool == ToolMode.Ink ? defaults.InkWidth : defaults.ShapeWidth,
                    v => ApplyStrokeWidth(Math.Clamp(v, 0.2, 40)), "0.#", 72)));
                break;
            case ToolMode.Highlight:
            case ToolMode.Underline:
            case ToolMode.StrikeOut:
                card.Children.Add(FormRow("Farbe", ColorSwatch(defaults.HighlightColor, noneLabel: null, c =>
                {
                    if (c is not { } value) return;
                    defaults.HighlightColor = value; _settings.HighlightColor = value; _settings.Save();
                    UpdateColorButtons(); RebuildProperties();
                })));
                break;
        }
    }

    /// <summary>
    /// Summarises filling progress over the editable-kind fields only. The card is skipped with no
    /// session or no such fields, so the progress bar never gets a maximum of 0.
    /// </summary>
    private void AddFormSummaryCard()
    {
        if (_session is null) return;
        var fields = _session.ActiveFields.Where(f => FormFieldInfo.IsEditableKind(f.Kind)).ToList();
        if (fields.Count == 0) return;
        // The filled fields drive both the "n / total" text and the progress bar value.
        int filledCount = fields.Count(f => !f.IsEmpty);
        // Required fields that are still empty feed the clickable hint below.
        var unfilledRequired = fields.Where(f => f.IsRequired && f.IsEmpty).ToList();
        AddTitle("FORMULAR");
        var card = AddCard(FormRow("Ausgefüllt", new TextBlock { Text = $"{filledCount} / {fields.Count} Felder" }),
            new ProgressBar { Maximum = fields.Count, Value = filledCount, Margin = new Thickness(0, 4, 0, 6), Height = 5 });
        if (unfilledRequired.Count > 0)
        {
            // At most three open fields are named, using the tooltip when it is non-empty and the
            // name otherwise. With five open the hint reads "● 5 Pflichtfeld(er) offen: „A“, „B“,
            // „C“ …".
            var hint = Para($"● {unfilledRequired.Count} Pflichtfeld(er) offen: "
                + $"„{string.Join("“, „", unfilledRequired.Take(3).Select(m => m.Tooltip.Length > 0 ? m.Tooltip : m.Name))}“"
                + (unfilledRequired.Count > 3 ? " …" : ""), "accent");
            hint.Cursor = new Cursor(StandardCursorType.Hand);
            // Releasing the pointer on the hint calls NextRequired.
            hint.PointerReleased += (_, _) => NextRequired();
            card.Children.Add(hint);
        }
    }

    /// <summary>
    /// Reloads the library on each build and shows at most the first four saved signatures as
    /// tiles. A placeholder line appears when there are none, and the "Neue Unterschrift" button is
    /// always added.
    /// </summary>
    private void AddSignatureLibraryCard()
    {
        var savedItems = SignatureLibrary.Load();
        AddTitle("GESPEICHERTE UNTERSCHRIFTEN");
        var libraryCard = AddCard();
        foreach (var savedSignature in savedItems.Take(4))
        {
            var tile = new Button { Content = SignatureTile(savedSignature, 44), Padding = new Thickness(0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(0, 3) };
            ToolTip.SetTip(tile, savedSignature.Name + " – antippen zum Platzieren");
            tile.Click += (_, _) => PlaceSavedSignature(savedSignature);
            libraryCard.Children.Add(tile);
        }
        if (savedItems.Count == 0) libraryCard.Children.Add(Para("Noch keine Unterschrift gespeichert.", "dim"));
        libraryCard.Children.Add(ActionButton(MaterialIconKind.Draw, "Neue Unterschrift", () => _ = CreateSignatureAsync(null)));
    }

    private void AddDocumentCard()
    {
        if (_session is null) return;
        AddTitle("DOKUMENT");
        var info = AddCard();
        var pdf = _session.Primary.Renderer;
        info.Children.Add(FormRow("Seiten", new TextBlock { Text = _session.Pages.Count.ToString() }));
        // The renderer reports the version as one integer, so 17 is shown as "1.7"; a value of 0
        // or less shows a dash.
        info.Children.Add(FormRow("PDF-Version", new TextBlock { Text = pdf.FileVersion > 0 ? $"{pdf.FileVersion / 10}.{pdf.FileVersion % 10}" : "–" }));
        info.Children.Add(FormRow("Größe", new TextBlock { Text = FormatSize(_session.Primary.Bytes.Length) }));
        // The protection row appears when the renderer reports encryption or the session carries
        // security settings.
        if (pdf.IsEncrypted || _session.Security is not null)
        {
            var warning = new TextBlock { Text = "Kennwortgeschützt" };
            // The colour is bound to the "Warning" resource rather than set once, so it follows
            // later resource changes.
            warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("Warning"));
            info.Children.Add(FormRow("Schutz", warning));
        }
        if (_session.Properties.Title.Length > 0)
            info.Children.Add(FormRow("Titel", new TextBlock { Text = _session.Properties.Title, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 160 }));
        info.Children.Add(ActionButton(MaterialIconKind.InformationOutline, "Eigenschaften & Kennwort", () => _ = ShowDocumentPropertiesAsync()));
    }

    /// <summary>
    /// Records the key, checks the tab radio button whose Tag equals it, then builds the tab only
    /// on first use and caches it. An unknown key builds the start tab but caches it under that
    /// unknown key. Tool buttons and toggles are then synced to the shown tab.
    /// </summary>
    private void SelectTab(string key)
    {
        _currentTab = key;
        foreach (var rb in TabStrip.Children.OfType<RadioButton>()) rb.IsChecked = (string?)rb.Tag == key;
        if (!_tabs.TryGetValue(key, out var tab))
        {
            tab = key switch
            {
                "Bearbeiten" => BuildEditTab(),
                "Unterschreiben" => BuildSignTab(),
                "Formular" => BuildFormTab(),
                "Seiten" => BuildPagesTab(),
                "Ansicht" => BuildViewTab(),
                _ => BuildStartTab(),
            };
            _tabs[key] = tab;
        }
        RibbonHost.Content = tab;
        SyncToolButtons();
        UpdateToggles();
    }

    /// <summary>
    /// Clearing both collections makes SelectTab build the current tab anew instead of reusing the
    /// cached control.
    /// </summary>
    private void RebuildRibbon()
    {
        _tabs.Clear();
        _toolButtons.Clear();
        SelectTab(_currentTab);
    }

    private static StackPanel Strip(params Control[] items)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        foreach (var item in items) panel.Children.Add(item);
        return panel;
    }

    /// <summary>
    /// Inserts a vertical separator between groups, not before the first, and wraps the row in a
    /// horizontal scroller so wide ribbons can scroll.
    /// </summary>
    private static Control Ribbon(params Control[] groups)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        for (int i = 0; i < groups.Length; i++)
        {
            if (i > 0) panel.Children.Add(UiKit.VSep());
            panel.Children.Add(groups[i]);
        }
        return UiKit.HScroll(panel);
    }

    /// <summary>
    /// Returns null in compact mode and the label otherwise.
    /// </summary>
    private string? L(string label) => _compact ? null : label;

    /// <summary>
    /// Builds a tool button with an icon, a label and a chevron that opens a flyout. A header of
    /// "-" becomes a separator, and an item with a null action is added without a click handler.
    /// </summary>
    private static Button Menu(MaterialIconKind kind, string tip, string label,
        params (string Header, Action? Click)[] items)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        content.Children.Add(UiKit.IconLabel(kind, label));
        content.Children.Add(UiKit.Icon(MaterialIconKind.ChevronDown, 13));
        var button = new Button { Content = content };
        button.Classes.Add("tool");
        ToolTip.SetTip(button, tip);
        var flyout = new MenuFlyout();
        foreach (var (header, click) in items)
        {
            if (header == "-") { flyout.Items.Add(new Separator()); continue; }
            var menuItem = new MenuItem { Header = header };
            if (click is not null) menuItem.Click += (_, _) => click();
            flyout.Items.Add(menuItem);
        }
        button.Flyout = flyout;
        return button;
    }
}
