/*
 * Builds the main view's six ribbon tabs as strips of buttons whose clicks call Viewer methods or
 * MainView handlers, and keeps those buttons in step with the current state. Tool buttons are
 * stored as (button, tool) pairs in _toolButtons, and the mode, panel, theme, canvas, embed and
 * highlight toggles and the three color bars are kept in members. UpdateToggles and
 * UpdateColorButtons read those members and skip any that are still null, so a refresh before a
 * tab is built leaves that tab alone. SyncToolButtons runs the full refresh from Viewer.Tool: tool
 * checks, mode label, toggles, colors and then the properties panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Forms;
using System;
using System.Linq;
using SymeVel.Core.Session;

namespace SymeVel.App;

/// <summary>Hauptansicht mit Menüband: ein Reiter je Funktionsbereich –
/// Start · Bearbeiten · Signieren · Formular · Seiten · Ansicht.</summary>
public sealed partial class MainView : UserControl
{
    /// <summary>Umschaltbare Werkzeug-Schaltfläche mit Beschriftung; wird für die Rückanzeige des aktiven Werkzeugs registriert.</summary>
    private ToggleButton ToolButton(ToolMode tool, MaterialIconKind kind, string tip, string? label = null)
    {
        // The click only asks OnToolClick to switch tools. Each call appends one pair to
        // _toolButtons, and SyncToolButtons later uses these pairs to set the checked state of
        // every tool button.
        var b = UiKit.Toggle(kind, tip, () => OnToolClick(tool), label);
        _toolButtons.Add((b, tool));
        return b;
    }

    /// <summary>Farbschaltfläche: Symbol mit darunter liegender Farbstreifen (zeigt die aktuelle Farbe).
    /// Klick öffnet das Farbauswahl-Menü. Der Farbstreifen wird über <paramref name="bar"/> zurückgegeben.</summary>
    private Control ColorButton(MaterialIconKind kind, string tip, Action<Control> pick, out Border bar)
    {
        // The bar is 4 px high and sits at the bottom of the 22×22 grid, below the 18×18 icon that
        // is aligned to the top. No background is set here, so the bar stays blank until
        // UpdateColorButtons paints it.
        bar = new Border { Height = 4, CornerRadius = new CornerRadius(1),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(2, 0) };
        var grid = new Grid { Width = 22, Height = 22, Children =
        {
            new MaterialIcon { Kind = kind, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center },
            bar
        } };
        var btn = new Button { Content = grid };
        btn.Classes.Add("tool");
        ToolTip.SetTip(btn, tip);
        // The button itself is passed to pick as its Control argument. In this way
        // PickDefaultColor receives the control that was clicked along with the color slot named
        // in the caller's lambda.
        btn.Click += (_, _) => pick(btn);
        return btn;
    }

    // ======================================================================
    // Reiter "Start" – Werkzeuge, Zwischenablage, Zoom, Navigation, Drehen
    // ======================================================================
    private Control BuildStartTab()
    {
        // All three are registered tool buttons, so the active one among Select, Hand and
        // TextSelect shows as checked after SyncToolButtons.
        var tools = Strip(
            ToolButton(ToolMode.Select, MaterialIconKind.CursorDefaultOutline, "Auswählen (V)", L("Auswählen")),
            ToolButton(ToolMode.Hand, MaterialIconKind.HandBackLeft, "Hand – Ansicht verschieben (H)", L("Hand")),
            ToolButton(ToolMode.TextSelect, MaterialIconKind.FormatTextVariant, "Text markieren und kopieren", L("Text markieren")));     

        // Cut and copy share CopySelectionAsync, and only the boolean differs: true for cut, false
        // for copy. Delete is passed as a method group rather than a lambda.
        var clipboard = Strip(
            UiKit.Tool(MaterialIconKind.ContentPaste, "Einfügen (Strg+V)", () => Viewer.PasteAsync()),
            UiKit.Tool(MaterialIconKind.ContentCut, "Ausschneiden (Strg+X)", () => Viewer.CopySelectionAsync(true)),
            UiKit.Tool(MaterialIconKind.ContentCopy, "Kopieren (Strg+C)", () => Viewer.CopySelectionAsync(false)),
            UiKit.Tool(MaterialIconKind.DeleteOutline, "Löschen (Entf)", Viewer.DeleteSelection));

        // The fit modes go through SetZoomMode, while the "100 %" text button sets the zoom factor
        // directly to 1.0.
        var zoom = Strip(
            UiKit.Tool(MaterialIconKind.MagnifyPlusOutline, "Vergrößern (Strg++)", () => Viewer.ZoomIn()),
            UiKit.Tool(MaterialIconKind.MagnifyMinusOutline, "Verkleinern (Strg+-)", () => Viewer.ZoomOut()),
            UiKit.Tool(MaterialIconKind.ArrowExpandHorizontal, "Seitenbreite", () => Viewer.SetZoomMode(ZoomMode.FitWidth), L("Breite")),
            UiKit.Tool(MaterialIconKind.FitToPageOutline, "Ganze Seite", () => Viewer.SetZoomMode(ZoomMode.FitPage), L("Seite")),
            UiKit.TextTool("100 %", "Zoom 100 %", () => Viewer.SetZoom(1.0), 13));

        // Page navigation clamps the target index. Previous never goes below 0. Next stops at
        // Pages.Count − 1: on index 4 of 5 pages it computes Min(4, 5) = 4 and stays there. With
        // no session the count falls back to 1, so the upper bound becomes 0.
        var nav = Strip(
            UiKit.Tool(MaterialIconKind.ChevronUp, "Vorherige Seite",
                () => Viewer.GoToPage(Math.Max(0, Viewer.CurrentPageIndex - 1))),
            UiKit.Tool(MaterialIconKind.ChevronDown, "Nächste Seite",
                () => Viewer.GoToPage(Math.Min((_session?.Pages.Count ?? 1) - 1, Viewer.CurrentPageIndex + 1))),
            UiKit.Tool(MaterialIconKind.Magnify, "Suchen (Strg+F)", ShowSearch, L("Suchen")),
            UiKit.Tool(MaterialIconKind.DockLeft, "Seitenleiste (Seiten, Lesezeichen, Felder)", ToggleSidebar, L("Seitenleiste")));

        // These are the same RotateTargets calls as in the Pages tab, with −90 for left and 90 for
        // right.
        var rotate = Strip(
            UiKit.Tool(MaterialIconKind.RotateLeftVariant, "Seite nach links drehen", () => RotateTargets(-90)),
            UiKit.Tool(MaterialIconKind.RotateRightVariant, "Seite nach rechts drehen", () => RotateTargets(90)));

        // The strips are passed to Ribbon in the order they should appear.
        return Ribbon(tools, clipboard, zoom, nav, rotate);
    }

    // ======================================================================
    // Reiter "Bearbeiten" – Annotationen
    // ======================================================================
    private Control BuildEditTab()
    {
        // The stamp entries come from StampItems and are shown as a drop-down menu rather than a
        // tool button.
        var insert = Strip(
            ToolButton(ToolMode.AddText, MaterialIconKind.FormatText, "Text einfügen (T)", L("Text")),
            ToolButton(ToolMode.ReplaceText, MaterialIconKind.TextBoxEditOutline, "Vorhandenen Text überschreiben", L("Überschreiben")),
            Menu(MaterialIconKind.Stamper, "Stempel", L("Stempel"), StampItems()));

        // The image button is a one-shot action, not a tool mode, so it is not registered and
        // never shows as checked.
        var shapes = Strip(
            UiKit.Tool(MaterialIconKind.ImagePlus, "Bild einfügen", () => InsertImageAsync(), L("Bild")),
            ToolButton(ToolMode.Ink, MaterialIconKind.DrawPen, "Freihand zeichnen", L("Freihand")),
            ToolButton(ToolMode.Note, MaterialIconKind.CommentTextOutline, "Kommentar (Notiz)", L("Kommentar")),
            ToolButton(ToolMode.Rectangle, MaterialIconKind.RectangleOutline, "Rechteck"),
            ToolButton(ToolMode.Ellipse, MaterialIconKind.EllipseOutline, "Ellipse"),
            ToolButton(ToolMode.Line, MaterialIconKind.VectorLine, "Linie"),
            ToolButton(ToolMode.Arrow, MaterialIconKind.ArrowTopRight, "Pfeil"));

        var markup = Strip(
            ToolButton(ToolMode.Highlight, MaterialIconKind.MarkerCheck, "Hervorheben", L("Hervorheben")),
            ToolButton(ToolMode.Underline, MaterialIconKind.FormatUnderline, "Unterstreichen"),
            ToolButton(ToolMode.StrikeOut, MaterialIconKind.FormatStrikethroughVariant, "Durchstreichen"),
            ToolButton(ToolMode.Whiteout, MaterialIconKind.Eraser, "Abdecken (weiß überdecken)", L("Abdecken")));

        // Farben als Farbschaltflächen, Stärke/Schrift als Dropdown.
        Border? textColorBar, strokeColorBar, fillColorBar;
        // Each line-width entry formats its value with "0.#" in the current culture. For example,
        // 0.5 becomes "0,5 pt" under a German culture and 12.0 becomes "12 pt". Every lambda
        // captures the value of its own element, so each menu entry applies its own width, size or
        // font.
        var colors = Strip(
            ColorButton(MaterialIconKind.FormatColorText, "Textfarbe", t => PickDefaultColor(t, "text"), out textColorBar),
            ColorButton(MaterialIconKind.Brush, "Linien-/Stiftfarbe", t => PickDefaultColor(t, "stroke"), out strokeColorBar),
            ColorButton(MaterialIconKind.FormatColorFill, "Füllfarbe für Formen", t => PickDefaultColor(t, "fill"), out fillColorBar),
            Menu(MaterialIconKind.FormatLineWeight, "Linienstärke", null,
                new[] { 0.5, 1.0, 1.5, 2.0, 3.0, 4.0, 6.0, 8.0, 12.0 }
                    .Select(w => (w.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " pt", (Action)(() => ApplyStrokeWidth(w)))).ToArray()),
            Menu(MaterialIconKind.FormatSize, "Schriftgröße", null,
                new[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48 }
                    .Select(s => (s + " pt", (Action)(() => ApplyFontSize(s)))).ToArray()),
            Menu(MaterialIconKind.FormatFont, "Schriftart", null,
                new[] { "Arial", "Times New Roman", "Courier New" }
                    .Select(f => (f, (Action)(() => ApplyFontFamily(f)))).ToArray()));
        // The out parameters fill locals first, and those are then copied to the members that
        // UpdateColorButtons reads. An out argument cannot be a property.
        TextColorBar = textColorBar; StrokeColorBar = strokeColorBar; FillColorBar = fillColorBar;
        // The new bars have no background yet, so they are painted at once with the current
        // defaults.
        UpdateColorButtons();

        // Reorder(true) brings the selection to the front and Reorder(false) sends it to the back.
        var order = Strip(
            UiKit.Tool(MaterialIconKind.ArrangeBringToFront, "In den Vordergrund", () => Reorder(true)),
            UiKit.Tool(MaterialIconKind.ArrangeSendToBack, "In den Hintergrund", () => Reorder(false)),
            UiKit.Tool(MaterialIconKind.ContentDuplicate, "Duplizieren (Strg+D)", Viewer.DuplicateSelection));

        return Ribbon(insert, shapes, markup, colors, order);
    }

    // ======================================================================
    // Reiter "Signieren" – Unterschriften, Datum/Name/Häkchen, digitale IDs und Signaturprüfung
    // ======================================================================
    private Control BuildSignTab()
    {
        // Both signature actions are async and are started from the click without waiting for
        // them.
        var marks = Strip(
            UiKit.Tool(MaterialIconKind.Signature, "Gespeicherte Unterschrift einfügen", () => ChooseSignatureAsync(), L("Unterschrift einfügen")),
            UiKit.Tool(MaterialIconKind.DrawPen, "Neue Unterschrift erstellen", () => CreateSignatureAsync(), L("Neu erstellen")));
        // The date and check-mark actions are synchronous method groups, while inserting a name
        // goes through the async InsertNameAsync.
        var fields = Strip(
            UiKit.Tool(MaterialIconKind.CalendarTodayOutline, "Heutiges Datum einfügen", InsertDate, L("Datum")),
            UiKit.Tool(MaterialIconKind.AccountEditOutline, "Name / Text einfügen", () => InsertNameAsync(), L("Name")),
            UiKit.Tool(MaterialIconKind.CheckboxMarkedOutline, "Häkchen einfügen", InsertCheck, L("Häkchen")));
        // The ID menu takes (label, action) pairs, which is the same shape the Edit tab builds
        // with Select for its drop-downs.
        var ids = Strip(
            UiKit.Tool(MaterialIconKind.Certificate, "Digital signieren (Zertifikat)", () => SignDigitallyAsync(null), L("Digital signieren")),
            Menu(MaterialIconKind.CardAccountDetails, "Digitale IDs verwalten", L("Digitale ID"),
                ("Neue digitale ID erstellen …", () => CreateIdAsync()), ("PFX-/P12-Datei importieren …", () => ImportIdAsync())),
            UiKit.Tool(MaterialIconKind.ShieldCheck, "Signaturen prüfen", ShowSignatures, L("Prüfen")));
        var save = Strip(
            UiKit.Tool(MaterialIconKind.FileLock, "Fixiert speichern (Felder und Anmerkungen fest einbetten)", () => SaveFlattenedAsync(), L("Fixiert speichern")));
        return Ribbon(marks, fields, ids, save);
    }

    // ======================================================================
    // Reiter "Formular" – Ausfüll-/Entwurfsmodus, Feldtypen, Formulardaten
    // ======================================================================
    private Control BuildFormTab()
    {
        // The fill and design toggles are kept in members so that UpdateToggles can check exactly
        // one of them from Viewer.DesignMode.
        ModeFillBtn = UiKit.Toggle(MaterialIconKind.FormTextbox, "Formular ausfüllen", () => SetDesignMode(false), L("Ausfüllen"));
        ModeDesignBtn = UiKit.Toggle(MaterialIconKind.ShapePlusOutline, "Felder anlegen und bearbeiten", () => SetDesignMode(true), L("Felder bearbeiten"));
        var mode = Strip(ModeFillBtn, ModeDesignBtn);

        // Field tools are registered like any other tool. In design mode, SyncToolButtons shows
        // the designer label for any tool that ToolInfo.IsFieldTool accepts.
        var insert = Strip(
            ToolButton(ToolMode.FieldText, MaterialIconKind.FormTextbox, "Textfeld", L("Text")),
            ToolButton(ToolMode.FieldMultiline, MaterialIconKind.TextBoxMultipleOutline, "Mehrzeiliges Textfeld"),
            ToolButton(ToolMode.FieldCheckBox, MaterialIconKind.CheckboxOutline, "Kontrollkästchen"),
            ToolButton(ToolMode.FieldRadio, MaterialIconKind.RadioboxMarked, "Optionsfeld"),
            ToolButton(ToolMode.FieldCombo, MaterialIconKind.FormDropdown, "Auswahlliste"),
            ToolButton(ToolMode.FieldList, MaterialIconKind.FormatListBulleted, "Listenfeld"),
            ToolButton(ToolMode.FieldDate, MaterialIconKind.CalendarOutline, "Datumsfeld"),
            ToolButton(ToolMode.FieldSignature, MaterialIconKind.Signature, "Signaturfeld"));

        // The export entries differ only in the flag: false exports Excel and true exports CSV.
        var dataExcel = Strip(
            UiKit.Tool(MaterialIconKind.FileExcelBoxOutline, "Formular aus Excel erstellen", () => FormFromExcelAsync(null), L("Aus Excel")),
            Menu(MaterialIconKind.DatabaseImportOutline, "Formulardaten importieren/exportieren", L("Daten"),
                ("Daten aus Excel/CSV übernehmen …", () => ImportDataAsync()),
                ("Daten als Excel exportieren …", () => ExportDataAsync(false)),
                ("Daten als CSV exportieren …", () => ExportDataAsync(true))));
        // Mail merge is appended only when _mobile is false, so on mobile the strip holds just the
        // Excel and data buttons.
        if (!_mobile)
            dataExcel.Children.Add(UiKit.Tool(MaterialIconKind.FileMultipleOutline, "Serienausfüllen (je Zeile einer Tabelle ein Formular)", () => MailMergeAsync(), L("Serie")));

        // The highlight toggle is kept in a member so that UpdateToggles can mirror
        // Viewer.HighlightFields onto it.
        HighlightFieldsToggle = UiKit.Toggle(MaterialIconKind.FormatColorHighlight, "Felder hervorheben", ToggleHighlightFields, L("Hervorheben"));
        var actions = Strip(
            HighlightFieldsToggle,
            UiKit.Tool(MaterialIconKind.FormatClear, "Formular zurücksetzen", () => ResetFormAsync()),
            UiKit.Tool(MaterialIconKind.Asterisk, "Nächstes leeres Pflichtfeld", NextRequired, L("Pflichtfelder")));

        return Ribbon(mode, insert, dataExcel, actions);
    }

    // ======================================================================
    // Reiter "Seiten" – Drehen, Einfügen, Bearbeiten, Extrahieren/Aufteilen, Komprimieren
    // ======================================================================
    private Control BuildPagesTab()
    {
        // The rotation here uses the same handler and angles as the Start tab, with text labels
        // added.
        var rotate = Strip(
            UiKit.Tool(MaterialIconKind.RotateLeftVariant, "Nach links drehen", () => RotateTargets(-90), L("Links")),
            UiKit.Tool(MaterialIconKind.RotateRightVariant, "Nach rechts drehen", () => RotateTargets(90), L("Rechts")));

        var insertPages = Strip(
            UiKit.Tool(MaterialIconKind.FilePlusOutline, "Leere Seite danach einfügen", InsertBlankPage, L("Leere Seite")),
            UiKit.Tool(MaterialIconKind.FilePdfBox, "PDF einfügen", () => InsertPdfAsync(), L("PDF einfügen")),
            UiKit.Tool(MaterialIconKind.ImagePlusOutline, "Bild als Seite einfügen", () => InsertImagePageAsync(), L("Bild")));

        // MoveTargets(−1) moves the pages up and MoveTargets(1) moves them down.
        var edit = Strip(
            UiKit.Tool(MaterialIconKind.ContentDuplicate, "Seite duplizieren", DuplicatePages),
            UiKit.Tool(MaterialIconKind.DeleteOutline, "Seite löschen", () => DeletePagesAsync()),
            UiKit.Tool(MaterialIconKind.ArrowUp, "Nach oben", () => MoveTargets(-1)),
            UiKit.Tool(MaterialIconKind.ArrowDown, "Nach unten", () => MoveTargets(1)));

        var extract = Strip(UiKit.Tool(MaterialIconKind.FileExport, "Seiten als neue PDF speichern", () => ExtractPagesAsync(), L("Extrahieren")));
        // As in the Form tab, the split-into-single-files button is added only when _mobile is
        // false.
        if (!_mobile)
            extract.Children.Add(UiKit.Tool(MaterialIconKind.FileMultipleOutline, "Jede Seite einzeln speichern", () => SplitPagesAsync(), L("Einzeln")));
        var save = Strip(UiKit.Tool(MaterialIconKind.ArrowCollapse, "PDF komprimieren (Datei verkleinern)", () => CompressAsync(), L("Komprimieren")));

        return Ribbon(rotate, insertPages, edit, extract, save);
    }

    // ======================================================================
    // Reiter "Ansicht" – Leisten, Oberflächen-Design, Arbeitsfläche, Speichern
    // ======================================================================
    private Control BuildViewTab()
    {
        // This toggle and the plain Seitenleiste button on the Start tab both call ToggleSidebar,
        // but only this toggle shows the state, through UpdateToggles and _settings.ShowSidebar.
        SidebarToggle = UiKit.Toggle(MaterialIconKind.DockLeft, "Seitenleiste", ToggleSidebar, L("Seitenleiste"));
        PropertiesToggle = UiKit.Toggle(MaterialIconKind.Tune, "Eigenschaften", ToggleProperties, L("Eigenschaften"));
        var panels = Strip(SidebarToggle, PropertiesToggle);

        // CompanyPalette is checked twice, once for the tooltip and once for the label. When it is
        // non-null the button reads "Firma", but either way it calls SwitchUiTheme("Neon").
        UiNeonToggle = UiKit.Toggle(MaterialIconKind.Creation, CompanyBranding.CompanyPalette() != null ? "Firmen-Design" : "Neon-Design", () => SwitchUiTheme("Neon"), L(CompanyBranding.CompanyPalette() != null ? "Firma" : "Neon"));
        // The two theme toggles form a pair. UpdateToggles checks Dark when Palette.IsDark holds
        // and checks the Neon/company toggle otherwise.
        UiDarkToggle = UiKit.Toggle(MaterialIconKind.ThemeLightDark, "Schlichter Dark Mode", () => SwitchUiTheme("Dark"), L("Dark"));
        var chrome = Strip(UiNeonToggle, UiDarkToggle);

        // ApplyCanvasTheme(false) selects the dark canvas and true selects the light one, which
        // matches how UpdateToggles reads _settings.LightCanvas.
        CanvasDarkToggle = UiKit.Toggle(MaterialIconKind.WeatherNight, "Dunkle Arbeitsfläche", () => ApplyCanvasTheme(false), L("Fläche dunkel"));
        CanvasLightToggle = UiKit.Toggle(MaterialIconKind.WeatherSunny, "Helle Arbeitsfläche", () => ApplyCanvasTheme(true), L("Fläche hell"));
        var appearance = Strip(CanvasDarkToggle, CanvasLightToggle);

        // EmbedToggle mirrors _settings.EmbedObjects and is the only button in the saving strip.
        EmbedToggle = UiKit.Toggle(MaterialIconKind.PackageVariant, "Objekte fest in die Seite einbetten (sonst als Anmerkungen speichern)", ToggleEmbed, L("Fest einbetten"));
        var saving = Strip(EmbedToggle);

        return Ribbon(panels, chrome, appearance, saving);
    }

    /// <summary>Aktualisiert alle Schalter (Modus, Feldhervorhebung, Einbetten, Leisten, Design, Arbeitsfläche) anhand des aktuellen Zustands.</summary>
    private void UpdateToggles()
    {
        // Each pair of toggles is set from a single boolean, so once both members exist one of
        // them is checked and the other is not.
        if (ModeFillBtn != null) ModeFillBtn.IsChecked = !Viewer.DesignMode;
        if (ModeDesignBtn != null) ModeDesignBtn.IsChecked = Viewer.DesignMode;
        if (HighlightFieldsToggle != null) HighlightFieldsToggle.IsChecked = Viewer.HighlightFields;
        if (EmbedToggle != null) EmbedToggle.IsChecked = _settings.EmbedObjects;
        if (SidebarToggle != null) SidebarToggle.IsChecked = _settings.ShowSidebar;
        if (PropertiesToggle != null) PropertiesToggle.IsChecked = _settings.ShowProperties;
        // The Neon/company toggle counts as active whenever the palette is not dark.
        if (UiNeonToggle != null) UiNeonToggle.IsChecked = !Peldevio.Ui.Palette.IsDark;
        if (UiDarkToggle != null) UiDarkToggle.IsChecked = Peldevio.Ui.Palette.IsDark;
        if (CanvasDarkToggle != null) CanvasDarkToggle.IsChecked = !_settings.LightCanvas;
        if (CanvasLightToggle != null) CanvasLightToggle.IsChecked = _settings.LightCanvas;
    }

    /// <summary>Zeigt die aktuellen Werkzeugfarben am Farbsymbol (Textfarbe, Linien-/Stiftfarbe, Füllfarbe) an.</summary>
    private void UpdateColorButtons()
    {
        // The three bars are painted from the current Viewer.Defaults.
        var d = Viewer.Defaults;
        if (TextColorBar != null)
            TextColorBar.Background = Av.Brush(d.TextColor);
        if (StrokeColorBar != null)
            StrokeColorBar.Background = Av.Brush(ToolInfo.IsMarkup(Viewer.Tool) ? d.HighlightColor : d.InkColor);
        if (FillColorBar != null)
            FillColorBar.Background = d.ShapeFill is { } f ? Av.Brush(f) : Brushes.Transparent;
    }

    /// <summary>Synchronisiert die Werkzeug-Schalter, die Modusanzeige, die übrigen Schalter, die Farbanzeigen und den
    /// Eigenschaftenbereich mit dem aktuellen Werkzeug aus <see cref="Viewer"/>.</summary>
    private void SyncToolButtons()
    {
        // Each registered button is checked only if its tool equals Viewer.Tool, and every other
        // button is unchecked.
        foreach (var (b, t) in _toolButtons)
            b.IsChecked = Viewer.Tool == t;
        // The order of the cases decides the label. Select outside design mode shows "BEREIT". In
        // design mode, Select or any field tool shows "FORMULAR-DESIGNER". Everything else falls
        // through to the uppercased tool label, for example Ink in design mode or a field tool
        // while filling.
        switch (Viewer.Tool)
        {
            case ToolMode.Select when !Viewer.DesignMode:
                SetMode("BEREIT", "Accent"); break;
            case var tool when Viewer.DesignMode && (tool == ToolMode.Select || ToolInfo.IsFieldTool(tool)):
                SetMode("FORMULAR-DESIGNER", "Accent2"); break;
            default:
                SetMode(ToolLabel(Viewer.Tool).ToUpperInvariant(), "Accent3"); break;
        }
        // After the tool state, the other toggles and the color bars are refreshed, because the
        // stroke bar depends on the tool that was just set. The properties panel is rebuilt last.
        UpdateToggles();
        UpdateColorButtons();
        RebuildProperties();
    }
}
