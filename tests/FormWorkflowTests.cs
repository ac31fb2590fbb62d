/*
 * Drives form workflows end to end: filling every field kind in a headless window, designing
 * fields with the tool modes, building a form from an Excel template, importing and exporting
 * data, and mail merge, plus checks on the raw AcroForm output and on CSV and Excel reading. UI
 * tests start the app through the shared harness, turn page points into window points and pump the
 * dispatcher after each simulated input so the view settles before asserting. Core tests build
 * sessions directly and inspect written bytes with PDFsharp, apart from the app's reader. Each
 * test instance owns a temporary directory that Dispose deletes recursively.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using SymeVel.App;
using SymeVel.App.Viewer;
using SymeVel.Core.Forms;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using Xunit;
using static SymeVel.Tests.AppHarness;

namespace SymeVel.Tests;

/// <summary>Fill forms, design forms, form from Excel, data import/export, mail merge.</summary>
public class FormWorkflowTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own fresh directory and written
    /// files never collide between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("symevel-forms").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // ---------------------------------------------------------------- fixtures

    /// <summary>A blank page with one field of each kind, laid out as the designer lays them out.</summary>
    private static PdfSession AllKinds()
    {
        var s = PdfSession.CreateBlank();
        var page = s.Pages[0];
        // Running top edge of the next field; each call to F advances it by the field height plus
        // a 20 pt gap, so Name sits at 60, Bemerkung at 100 and Farbe at 170.
        double y = 60;
        // Creates a field with one widget per export value; with no export values DefaultIfEmpty
        // yields one widget whose export value is empty. Widgets of one field share a row, 40 pt
        // apart.
        FormField F(string name, FormFieldKind kind, double w, double h, params string[] exports)
        {
            var f = new FormField { Name = name, Kind = kind, BorderColor = 0x8A94A6 };
            foreach (var e in exports.DefaultIfEmpty(""))
            {
                // Widgets.Count is read before Add, so the first widget gets x 72 and the second x
                // 112.
                f.Widgets.Add(new FormWidget(f, page) { Bounds = new RectD(72 + f.Widgets.Count * 40, y, w, h), ExportValue = e });
            }
            y += h + 20;
            return f;
        }
        var name = F("Name", FormFieldKind.Text, 200, 20);
        name.SetFlag(FormFlags.Required, true);
        var multi = F("Bemerkung", FormFieldKind.Text, 200, 50);
        multi.SetFlag(FormFlags.Multiline, true);
        var combo = F("Farbe", FormFieldKind.ComboBox, 150, 18);
        combo.Options = ["Rot", "Grün", "Blau"];
        var list = F("Liste", FormFieldKind.ListBox, 150, 50);
        list.Options = ["Eins", "Zwei", "Drei"];
        var date = F("Datum", FormFieldKind.Text, 100, 18);
        date.DateFormat = "dd.MM.yyyy";
        // The check box, radio group and signature fields are created inside this argument list,
        // after Datum, so they take the next rows down the page; the radio group gets two widgets
        // with exports A and B.
        s.AddFields([name, multi, F("Ok", FormFieldKind.CheckBox, 12, 12, "Ja"),
            F("Gruppe", FormFieldKind.RadioButton, 12, 12, "A", "B"), combo, list, date,
            F("Unterschrift", FormFieldKind.Signature, 180, 45)], "Felder");
        return s;
    }

    /// <summary>
    /// Single throws when the name is absent or repeated, so every lookup also asserts that exactly
    /// one field has that name.
    /// </summary>
    private static FormField Field(PdfSession s, string name) => s.Form.Fields.Single(f => f.Name == name);

    /// <summary>The window point over a page point of the first page.</summary>
    private static Point At(Window window, DocumentView viewer, double x, double y) =>
        viewer.ViewFor(viewer.Session!.Pages[0])!.Overlay.TranslatePoint(new Point(x, y), window)!.Value;

    /// <summary>
    /// Presses and releases at one point, then pumps the dispatcher so the click's effects are
    /// applied before the caller asserts.
    /// </summary>
    private static void Click(Window window, Point p)
    {
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        Pump();
    }

    /// <summary>
    /// Sends a press, two moves with the left button held (the midpoint, then the end) and a
    /// release, so the gesture arrives as held-button movement rather than a single-point click.
    /// </summary>
    private static void Drag(Window window, Point a, Point b)
    {
        window.MouseDown(a, MouseButton.Left);
        window.MouseMove(new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2), RawInputModifiers.LeftMouseButton);
        window.MouseMove(b, RawInputModifiers.LeftMouseButton);
        window.MouseUp(b, MouseButton.Left);
        Pump();
    }

    /// <summary>
    /// Sends text input to whichever element has focus, with no key presses per character.
    /// </summary>
    private static void Type(Window window, string text)
    {
        window.KeyTextInput(text);
        Pump();
    }

    /// <summary>
    /// Presses and releases one physical key on the QWERTY layout with no modifiers, then pumps.
    /// </summary>
    private static void Key(Window window, PhysicalKey key)
    {
        window.KeyPressQwerty(key, RawInputModifiers.None);
        window.KeyReleaseQwerty(key, RawInputModifiers.None);
        Pump();
    }

    /// <summary>
    /// Returns the viewer only once it has a session and the first page view has created field
    /// elements; if Pump gives up, the method throws instead.
    /// </summary>
    private static DocumentView Open(MainView view) =>
        Get<DocumentView>(view, "Viewer") is var v && Pump(() => v.Session is { } s && v.ViewFor(s.Pages[0])?.FieldElements.Any() == true)
            ? v : throw new Xunit.Sdk.XunitException("Das Formular wurde nicht geöffnet.");

    /// <summary>
    /// A 40 by 10 solid dark blue PNG; the fill test later looks for exactly this colour (high
    /// blue, low red) inside the signature field.
    /// </summary>
    private static byte[] Png()
    {
        using var bmp = new SKBitmap(40, 10);
        bmp.Erase(SKColors.DarkBlue);
        return bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>The raw AcroForm field dictionaries of a PDF, read with PDFsharp (not with the app's reader).</summary>
    private static Dictionary<string, PdfDictionary> RawFields(byte[] pdf) =>
        RawFields(PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import));

    /// <summary>
    /// Maps each top-level entry of /AcroForm /Fields by its /T name; each entry is cast as an
    /// indirect reference, and ToDictionary throws on a repeated name.
    /// </summary>
    private static Dictionary<string, PdfDictionary> RawFields(PdfDocument doc)
    {
        var fields = doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")!.Elements.GetArray("/Fields")!;
        return fields.Elements.Select(e => (PdfDictionary)((PdfReference)e).Value)
            .ToDictionary(d => d.Elements.GetString("/T"));
    }

    /// <summary>
    /// Returns the widget dictionaries under /Kids, or the field itself when it has no /Kids, in
    /// which case field and widget share one dictionary.
    /// </summary>
    private static IEnumerable<PdfDictionary> Kids(PdfDictionary field) =>
        field.Elements.GetArray("/Kids")?.Elements.Select(e => (PdfDictionary)((PdfReference)e).Value) ?? [field];

    /// <summary>
    /// Builds a workbook with the given callback and saves it in the test directory, returning its
    /// path.
    /// </summary>
    private string Xlsx(string name, Action<IXLWorkbook> fill)
    {
        var path = Path.Combine(_dir, name);
        using var wb = new XLWorkbook();
        fill(wb);
        wb.SaveAs(path);
        return path;
    }

    // ---------------------------------------------------------------- fill

    [AvaloniaFact]
    public void FillEveryKindHighlightSaveReopenAndReset()
    {
        // The form is written to disk first so the app opens it as a file and the later save
        // writes back to the same path.
        var file = Path.Combine(_dir, "formular.pdf");
        using (var s = AllKinds()) s.Save(file);
        var (window, view) = Start(file);
        var viewer = Open(view);
        var session = viewer.Session!;
        // Page-space bounds of a field's widget, read from the live session and used to aim
        // clicks.
        RectD B(string name, int i = 0) => Field(session, name).Widgets[i].Bounds;

        // The empty required field is the first one the button jumps to; typing goes into it.
        Call(view, "NextRequired");
        Pump();
        Type(window, "Anna Müller");
        // Clicking the multiline field's centre moves focus there; Enter inside it must add a line
        // break, as the saved two-line value checks.
        Click(window, At(window, viewer, B("Bemerkung").CenterX, B("Bemerkung").CenterY));
        Type(window, "Zeile 1");
        Key(window, PhysicalKey.Enter);
        Type(window, "Zeile 2");
        // Ok is a single check box, so one click checks it; Gruppe widget index 1 is the second
        // radio button, export B.
        Click(window, At(window, viewer, B("Ok").CenterX, B("Ok").CenterY));
        Click(window, At(window, viewer, B("Gruppe", 1).CenterX, B("Gruppe", 1).CenterY));
        // Aims 19.5 pt below the list's top; the expected saved value Zwei means this lands on the
        // second option.
        Click(window, At(window, viewer, B("Liste").X + 20, B("Liste").Y + 13 * 1.5));
        // The date is typed in year-month-day order and Tab leaves the field; the saved value must
        // come out in the field's dd.MM.yyyy pattern, 01.07.2025.
        Click(window, At(window, viewer, B("Datum").X + 20, B("Datum").CenterY));
        Type(window, "2025-07-01");
        Key(window, PhysicalKey.Tab);
        var pv = viewer.ViewFor(session.Pages[0])!;
        // The combo box value is set through the editor's Commit method by reflection rather than
        // by opening its drop-down.
        Call(pv.FieldElements.OfType<IFieldEditor>().Single(e => e.Widget.Field.Name == "Farbe"), "Commit", "Grün");
        // Places the PNG into the signature widget with its 40 by 10 pixel size.
        Call(view, "PlaceSignatureInField", Field(session, "Unterschrift").Widgets[0], Png(), 40, 10);

        // The text line fits a 20 pt field: the editor's padding does not cut it.
        var nameBox = pv.FieldElements.OfType<TextBox>().First(e => ((IFieldEditor)e).Widget.Field.Name == "Name");
        // The inner ScrollViewer must be at least 1.1 times the font size tall.
        Assert.True(nameBox.GetVisualDescendants().OfType<ScrollViewer>().Single().Bounds.Height >= nameBox.FontSize * 1.1);

        // Highlighting off leaves the text editors without their tint.
        Call(view, "ToggleHighlightFields");
        Assert.All(pv.FieldElements.OfType<TextBox>(), e => Assert.Equal(Avalonia.Media.Brushes.Transparent, e.Background));
        // Toggled back on so the save and the later steps run with highlighting in its default
        // state.
        Call(view, "ToggleHighlightFields");

        // Run blocks on the returned task, and the save must report true.
        Assert.True(Run(() => (Task<bool>)Call(view, "SaveDocumentAsync", false)!));
        using (var saved = PdfSession.Open(file))
        {
            Assert.Equal("Anna Müller", Field(saved, "Name").Value);
            // Line endings are normalised because the stored value may separate the two lines with
            // CR or CRLF.
            Assert.Equal("Zeile 1\nZeile 2", Field(saved, "Bemerkung").Value.Replace("\r\n", "\n").Replace('\r', '\n'));
            Assert.Equal("Ja", Field(saved, "Ok").Value);
            Assert.Equal("B", Field(saved, "Gruppe").Value);
            Assert.Equal("Grün", Field(saved, "Farbe").Value);
            Assert.Equal("Zwei", Field(saved, "Liste").Value);
            Assert.Equal("01.07.2025", Field(saved, "Datum").Value);
        }
        // The signature image is on the page inside the signature field (PDFium, BGRA pixels).
        var sig = Field(session, "Unterschrift").Widgets[0].Bounds;
        using (var pdf = SymeVel.Core.Pdfium.PdfiumDocument.Load(File.ReadAllBytes(file)))
        {
            // The saved file is rendered at 595 by 842 pixels with drawForms false, so only page
            // content appears in the bitmap.
            var img = pdf.Render(0, 595, 842, 0, drawForms: false);
            // Scans the field's interior, inset by 3 on each side, for any pixel with blue above
            // 100 and red below 60; in BGRA the blue byte is at offset 0 and red at 2. Page-point
            // bounds index the bitmap directly.
            Assert.Contains(Enumerable.Range((int)sig.Y + 3, (int)sig.Height - 6), y => Enumerable.Range((int)sig.X + 3, (int)sig.Width - 6)
                .Any(x => img.Pixels[y * img.Stride + x * 4] > 100 && img.Pixels[y * img.Stride + x * 4 + 2] < 60));
        }

        // "Formular zurücksetzen" asks first; "Ja" empties every value field.
        var reset = (Task)Call(view, "ResetFormAsync")!;
        // Pump first so the question is on screen before Enter is sent; the reset task completes
        // only after the answer.
        Pump();
        Key(window, PhysicalKey.Enter);
        Assert.True(Pump(() => reset.IsCompleted));
        // Only kinds that IsEditableKind accepts are checked, read from the live session's active
        // fields.
        Assert.All(session.ActiveFields.Where(f => FormFieldInfo.IsEditableKind(f.Kind)), f => Assert.Equal("", f.Value));
        window.Close();
    }

    // ---------------------------------------------------------------- design

    [AvaloniaFact]
    public void DesignEachKindEditMoveResizeDeleteAndSave()
    {
        var file = Path.Combine(_dir, "entwurf.pdf");
        // A PDF with text and no fields, so every field counted later comes from the drawing
        // below.
        File.WriteAllBytes(file, TestPdf.WithText("Antrag"));
        var (window, view) = Start(file);
        var viewer = Get<DocumentView>(view, "Viewer");
        Assert.True(Pump(() => viewer.Session is { } s && viewer.ViewFor(s.Pages[0]) is not null));
        var session = viewer.Session!;
        // FieldText appears twice, so nine fields are drawn; the second text field is the one
        // deleted later.
        ToolMode[] tools = [ToolMode.FieldText, ToolMode.FieldMultiline, ToolMode.FieldCheckBox, ToolMode.FieldRadio,
            ToolMode.FieldCombo, ToolMode.FieldList, ToolMode.FieldDate, ToolMode.FieldSignature, ToolMode.FieldText];
        for (int i = 0; i < tools.Length; i++)
        {
            Call(view, "OnToolClick", tools[i]);
            // Each field is dragged as a 180 by 30 box at x 72 to 252, rows 50 apart: row i spans
            // y 100 + 50i to 130 + 50i, from 100 down to 530.
            Drag(window, At(window, viewer, 72, 100 + i * 50), At(window, viewer, 252, 130 + i * 50));
        }
        Assert.True(viewer.DesignMode);
        // Nine tools used, nine fields; drawing fields must also leave the viewer in design mode.
        Assert.Equal(9, session.Form.Fields.Count);
        FormField F(string name) => Field(session, name);

        // A second option for the selected radio group.
        Click(window, At(window, viewer, 85, 262));
        // (85, 262) lies inside the radio field of row 3 (y 250 to 280), selecting it; with the
        // radio tool picked again, the click at x 300 must add a second widget to that group
        // rather than a new field.
        Call(view, "OnToolClick", ToolMode.FieldRadio);
        Click(window, At(window, viewer, 300, 262));
        Assert.Equal(2, F("Optionsgruppe").Widgets.Count);

        // Properties as the pane sets them.
        Call(view, "FormRename", session, F("Auswahl"), "Farbe");
        // Property handlers are called by reflection with session and field, as the pane calls
        // them; Auswahl is renamed Farbe first, so later lookups use the new name, and options are
        // given one per line.
        Call(view, "FormOptions", session, F("Farbe"), "Rot\nGrün\nBlau");
        // Field uses Single, so the two text fields must carry distinct default names; Textfeld is
        // the first one, which survives the deletion.
        Call(view, "FormFlag", session, F("Textfeld"), FormFlags.Required, true);
        Call(view, "FormTooltip", session, F("Textfeld"), "Vor- und Nachname");
        Call(view, "FormFlag", session, F("Mehrzeilig"), FormFlags.ReadOnly, true);
        // The font size is passed as text, as typed in the pane; the saved field must read 14.
        Call(view, "FormFontSize", session, F("Textfeld"), "14");
        Call(view, "FormDateFormat", session, F("Datum"), "yyyy-MM-dd");

        // Move the list, resize the signature field by its corner, delete the last text field.
        var list = F("Liste").Widgets[0].Bounds;
        // Drags from the list's centre by (20, 20 over, 10 down); the saved bounds must shift by
        // the same amount within 0.5.
        Drag(window, At(window, viewer, list.CenterX, list.CenterY), At(window, viewer, list.CenterX + 20, list.CenterY + 10));
        // Selects the signature field, row 7 (y 450 to 480, x 72 to 252).
        Click(window, At(window, viewer, 160, 465));
        // Drags its bottom-right corner from (252, 480) to (300, 495), widening it by 48 to the
        // 228 checked after saving.
        Drag(window, At(window, viewer, 252, 480), At(window, viewer, 300, 495));
        // Selects the second text field, row 8 (y 500 to 530), and deletes it, leaving eight
        // fields.
        Click(window, At(window, viewer, 160, 520));
        Key(window, PhysicalKey.Delete);
        Assert.Equal(8, session.Form.Fields.Count);

        Assert.True(Run(() => (Task<bool>)Call(view, "SaveDocumentAsync", false)!));
        window.Close();

        // Reopened from disk after the window closed, so the checks read the saved file rather
        // than the view's session.
        using var saved = PdfSession.Open(file);
        FormField S(string name) => Field(saved, name);
        // Saved field order follows drawing order without the deleted text field; the date field
        // is stored with kind Text.
        Assert.Equal(new[] { FormFieldKind.Text, FormFieldKind.Text, FormFieldKind.CheckBox, FormFieldKind.RadioButton,
            FormFieldKind.ComboBox, FormFieldKind.ListBox, FormFieldKind.Text, FormFieldKind.Signature },
            saved.Form.Fields.Select(f => f.Kind));
        Assert.True(S("Textfeld").IsRequired);
        Assert.Equal("Vor- und Nachname", S("Textfeld").Tooltip);
        Assert.Equal(14, S("Textfeld").FontSize);
        Assert.True(S("Mehrzeilig").IsMultiline && S("Mehrzeilig").IsReadOnly);
        Assert.Equal(["Rot", "Grün", "Blau"], S("Farbe").Options);
        Assert.Equal("yyyy-MM-dd", S("Datum").DateFormat);
        Assert.Equal(2, S("Optionsgruppe").Widgets.Count);
        Assert.Equal(list.X + 20, S("Liste").Widgets[0].Bounds.X, 0.5);
        Assert.Equal(list.Y + 10, S("Liste").Widgets[0].Bounds.Y, 0.5);
        Assert.Equal(228, S("Unterschrift").Widgets[0].Bounds.Width, 0.5);

        // The designed fields fill as a loaded form does.
        saved.SetFieldValue(S("Farbe"), "Blau");
        // Radio values are set by a widget's export value, and the round trip through WriteToBytes
        // must keep both choices.
        saved.SetFieldValue(S("Optionsgruppe"), S("Optionsgruppe").Widgets[1].ExportValue);
        using var filled = PdfSession.FromBytes(saved.WriteToBytes(), "gefuellt.pdf");
        Assert.Equal("Blau", Field(filled, "Farbe").Value);
        Assert.Equal(Field(filled, "Optionsgruppe").Widgets[1].ExportValue, Field(filled, "Optionsgruppe").Value);
    }

    // ---------------------------------------------------------------- from Excel, data, mail merge

    /// <summary>The file the picker would hand over (no portal here): Avalonia's own file item for a local path.</summary>
    private static IStorageFile PickedFile(string path) => (IStorageFile)Activator.CreateInstance(
        System.Type.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile, Avalonia.Base", true)!,
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
        null, [new FileInfo(path)], null)!;

    [AvaloniaFact]
    public void FormFromExcelOnTheChosenSheetInLandscape()
    {
        // The first sheet holds no placeholders, so the fields must come from the second sheet
        // chosen in the dialog; a placeholder is a name in double braces, optionally followed by a
        // colon and a type.
        var xlsx = Xlsx("vorlage.xlsx", wb =>
        {
            wb.AddWorksheet("Leer").Cell("A1").Value = "nichts";
            var ws = wb.AddWorksheet("Antrag");
            ws.Cell("A1").Value = "Name"; ws.Cell("B1").Value = "{{Name}}";
            // The datum type marks a date field; the generated field must get dd.MM.yyyy.
            ws.Cell("A2").Value = "Beginn"; ws.Cell("B2").Value = "{{Beginn:datum}}";
            ws.Column(2).Width = 30;
        });
        // Started with no document, so the generated form becomes the session.
        var (window, view) = Start();
        // The task stays pending while the options dialog is open.
        var create = (Task)Call(view, "FormFromExcelAsync", PickedFile(xlsx))!;
        Pump();
        var dialog = Get<Peldevio.Ui.DialogHost>(view, "Dialogs");
        var combos = dialog.GetVisualDescendants().OfType<ComboBox>().ToList();
        combos[0].SelectedIndex = 1;   // Tabellenblatt "Antrag"
        combos[1].SelectedIndex = 2;   // Querformat
        // Enter accepts the dialog with the chosen sheet and orientation.
        Key(window, PhysicalKey.Enter);
        Assert.True(Pump(() => create.IsCompleted));

        var session = Get<PdfSession>(view, "_session");
        // The display name takes the workbook's name with a .pdf extension, and the session is
        // dirty because nothing has been saved yet.
        Assert.Equal("vorlage.pdf", session.DisplayName);
        Assert.True(session.IsDirty);
        // Landscape is checked as display width greater than height.
        Assert.True(session.Pages[0].DisplaySize.W > session.Pages[0].DisplaySize.H);
        // Only the chosen sheet's two placeholders become fields, in row order.
        Assert.Equal(["Name", "Beginn"], session.Form.Fields.Select(f => f.Name));
        Assert.Equal("dd.MM.yyyy", Field(session, "Beginn").DateFormat);
        // The field lies right of its label cell, the date field below the name field.
        Assert.True(Field(session, "Name").Widgets[0].Bounds.X > 72);
        Assert.True(Field(session, "Beginn").Widgets[0].Bounds.Y > Field(session, "Name").Widgets[0].Bounds.Y);
        window.Close();
    }

    [Fact]
    public void ImportExportAndMailMergeOnAnExcelForm()
    {
        var template = Xlsx("antrag.xlsx", wb =>
        {
            var ws = wb.AddWorksheet("Antrag");
            ws.Cell("A1").Value = "Name"; ws.Cell("B1").Value = "{{Name}}";
            // The liste type gives a field whose options are separated by semicolons; checkbox
            // gives a check box.
            ws.Cell("A2").Value = "Abteilung"; ws.Cell("B2").Value = "{{Abteilung:liste=Vertrieb;Technik}}";
            ws.Cell("A3").Value = "Bezahlt"; ws.Cell("B3").Value = "{{Bezahlt:checkbox}}";
            ws.Column(2).Width = 30;
        });
        // Generate returns the page PDF and the field definitions separately; fields are created
        // against the loaded session's pages and added as one step.
        var result = ExcelFormGenerator.Generate(template, new ExcelFormOptions());
        using var form = PdfSession.FromBytes(result.Pdf, "antrag.pdf");
        form.AddFields(result.CreateFields(form.Pages), "Felder aus Excel");

        var data = Xlsx("daten.xlsx", wb =>
        {
            var ws = wb.AddWorksheet("Daten");
            // Headers differ in case from the field names and the department value is lower case,
            // yet both must match; row 3 is left empty.
            ws.Cell("A1").Value = "name"; ws.Cell("B1").Value = "Abteilung"; ws.Cell("C1").Value = "Bezahlt";
            ws.Cell("A2").Value = "Max"; ws.Cell("B2").Value = "technik"; ws.Cell("C2").Value = "x";
            ws.Cell("A4").Value = "Max"; ws.Cell("B4").Value = "Vertrieb";
        });
        var table = DataTableSource.Load(data);
        Assert.Equal(2, table.Rows.Count);   // the blank row 3 is skipped

        // "Daten": import the first record, export to Excel, read the export back.
        Assert.Equal(3, FormDataExchange.Import(form, table));
        // Import returned 3, one per filled field of the first record; the lower-case value is
        // stored with the option's own spelling, Technik.
        Assert.Equal("Technik", Field(form, "Abteilung").Value);
        var export = Path.Combine(_dir, "export.xlsx");
        // The export is read back by the sheet name Formulardaten; headers must be the field names
        // and the checked box must read ja.
        FormDataExchange.ExportExcel(form, export);
        var back = DataTableSource.Load(export, "Formulardaten");
        Assert.Equal(["Name", "Abteilung", "Bezahlt"], back.Headers);
        Assert.Equal("ja", back.Rows.Single()["Bezahlt"]);

        // "Serie": one PDF per record, a clash in the name pattern numbered, all in one PDF too.
        var folder = Path.Combine(_dir, "serie");
        // AutoMap pairs field names with headers; the pattern {name} takes each record's name
        // column, and both records share the same name.
        var merge = MailMerge.Run(form, table, MailMerge.AutoMap(form.Form.Fields.Select(f => f.Name), table.Headers),
            new MailMergeOptions { OutputFolder = folder, FileNamePattern = "{name}", CombinedPath = Path.Combine(_dir, "alle.pdf") });
        Assert.Equal(2, merge.Count);
        // The second file with a clashing name gets a bracketed counter starting at 2.
        Assert.Equal(["Max.pdf", "Max (2).pdf"], merge.Files.Select(Path.GetFileName));
        using (var second = PdfSession.Open(merge.Files[1]))
        {
            Assert.Equal("Vertrieb", Field(second, "Abteilung").Value);
            // The second record has no Bezahlt value, so the check box stays empty.
            Assert.Equal("", Field(second, "Bezahlt").Value);
        }
        using var all = PdfSession.Open(merge.CombinedFile!);
        // The combined file holds one page per record.
        Assert.Equal(2, all.Pages.Count);
    }

    // ---------------------------------------------------------------- rules and error paths

    [Fact]
    public void EachKindsValueIsWrittenIntoTheAcroForm()
    {
        // Filled after a save, as a user fills a form.
        using var blank = AllKinds();
        // Values are set on a session reopened from written bytes, so the fields go through the
        // loaded-form path rather than the objects built in AllKinds.
        using var s = PdfSession.FromBytes(blank.WriteToBytes(), "formular.pdf");
        s.SetFieldValue(Field(s, "Name"), "Anna");
        s.SetFieldValue(Field(s, "Bemerkung"), "a\nb");
        s.SetFieldValue(Field(s, "Ok"), "Ja");
        s.SetFieldValue(Field(s, "Gruppe"), "B");
        s.SetFieldValue(Field(s, "Farbe"), "Grün");
        s.SetFieldValue(Field(s, "Liste"), "Drei");
        s.SetFieldValue(Field(s, "Datum"), "01.07.2025");
        var raw = RawFields(s.WriteToBytes());

        Assert.Equal("Anna", raw["Name"].Elements.GetString("/V"));
        // /Ff is a bit field; masking with Required tests that one bit.
        Assert.Equal(FormFlags.Required, raw["Name"].Elements.GetInteger("/Ff") & FormFlags.Required);
        Assert.Contains("b", raw["Bemerkung"].Elements.GetString("/V"));
        // Check box and radio values are PDF names, and the widget's /AS appearance state must
        // match /V.
        Assert.Equal("/Ja", raw["Ok"].Elements.GetName("/V"));
        Assert.Equal("/Ja", Kids(raw["Ok"]).Single().Elements.GetName("/AS"));
        Assert.Equal("/B", raw["Gruppe"].Elements.GetName("/V"));
        // The first radio widget (export A) shows Off and the second shows B.
        Assert.Equal(["/Off", "/B"], Kids(raw["Gruppe"]).Select(k => k.Elements.GetName("/AS")));
        Assert.Equal("Grün", raw["Farbe"].Elements.GetString("/V"));
        Assert.Equal("Drei", raw["Liste"].Elements.GetString("/V"));
        // /I holds zero-based indexes of selected options: Drei is index 2 of Eins, Zwei, Drei.
        Assert.Equal(2, raw["Liste"].Elements.GetArray("/I")!.Elements.GetInteger(0));
        Assert.Equal("01.07.2025", raw["Datum"].Elements.GetString("/V"));
        // The date pattern must appear in lower-case form, dd.mm.yyyy, inside the JavaScript of
        // the field's /AA /F format action.
        Assert.Contains("dd.mm.yyyy", raw["Datum"].Elements.GetDictionary("/AA")!.Elements.GetDictionary("/F")!.Elements.GetString("/JS"));
        Assert.Equal("/Sig", raw["Unterschrift"].Elements.GetName("/FT"));
        // The signature field is typed /Sig but, never signed, carries no /V.
        Assert.False(raw["Unterschrift"].Elements.ContainsKey("/V"));
    }

    [Fact]
    public void ComboExportValuesSurviveAPropertyChange()
    {
        // A combo whose options are [export label] pairs, as other PDF editors write them.
        using var blank = AllKinds();
        // Rewrites the Farbe /Opt with PDFsharp as two-element arrays, export value first, then
        // label.
        var doc = PdfReader.Open(new MemoryStream(blank.WriteToBytes()), PdfDocumentOpenMode.Modify);
        var opt = new PdfArray(doc);
        foreach (var (export, label) in new[] { ("r", "Rot"), ("g", "Grün"), ("b", "Blau") })
            opt.Elements.Add(new PdfArray(doc, new PdfString(export), new PdfString(label)));
        RawFields(doc)["Farbe"].Elements["/Opt"] = opt;
        var paired = new MemoryStream();
        doc.Save(paired);

        using var s = PdfSession.FromBytes(paired.ToArray(), "paare.pdf");
        var f = Field(s, "Farbe");
        // CommitFieldChange receives the state captured before the tooltip edit together with the
        // label text.
        var before = f.CaptureState();
        f.Tooltip = "Lieblingsfarbe";
        // Setting PropertiesChanged makes this a property edit; the checks below require the /Opt
        // pairs to survive it.
        f.PropertiesChanged = true;
        s.CommitFieldChange(f, before, "Feldeigenschaft ändern");
        s.SetFieldValue(f, "Grün");
        var raw = RawFields(s.WriteToBytes())["Farbe"];
        // Picking the label Grün must store its export g in /V, and the pair at index 1 must still
        // start with g.
        Assert.Equal("g", raw.Elements.GetString("/V"));
        Assert.Equal("g", raw.Elements.GetArray("/Opt")!.Elements.GetArray(1)!.Elements.GetString(0));
    }

    [Fact]
    public void ImportedValuesAreCoercedPerKind()
    {
        using var s = AllKinds();
        // MaxLength 4 must cut the imported eight-letter name to its first four letters;
        // MultiSelect lets the list take more than one value.
        Field(s, "Name").MaxLength = 4;
        Field(s, "Liste").SetFlag(FormFlags.MultiSelect, true);
        var csv = Path.Combine(_dir, "werte.csv");
        // Semicolon separated; the data row has six cells for five headers because the separator
        // also splits the list value. x must count as checked, 2 as the second radio option B, and
        // the padded grün must match Grün.
        File.WriteAllText(csv, "Name;Ok;Gruppe;Farbe;Liste\nAnnabell;x;2; grün ;Eins; Drei\n");
        Assert.Equal(5, FormDataExchange.Import(s, DataTableSource.Load(csv)));
        Assert.Equal("Anna", Field(s, "Name").Value);
        Assert.Equal("Ja", Field(s, "Ok").Value);
        Assert.Equal("B", Field(s, "Gruppe").Value);
        Assert.Equal("Grün", Field(s, "Farbe").Value);

        // A multi-select list exported as "Eins; Drei" comes back as two selected options.
        var round = Path.Combine(_dir, "runde.csv");
        // Multi-select values are joined with newlines in the session; the CSV export must write
        // them so the import gives back two selections.
        s.SetFieldValue(Field(s, "Liste"), "Eins\nDrei");
        FormDataExchange.ExportCsv(s, round);
        // ResetForm empties every value first, so the assertion sees only what the import
        // restored.
        s.ResetForm();
        FormDataExchange.Import(s, DataTableSource.Load(round));
        Assert.Equal(["Eins", "Drei"], Field(s, "Liste").SelectedValues);

        // "Nein", an unknown radio option and a row index past the end change nothing.
        File.WriteAllText(csv, "Ok,Gruppe\nNein,C\n");
        FormDataExchange.Import(s, DataTableSource.Load(csv));
        Assert.Equal("", Field(s, "Ok").Value);
        Assert.Equal("", Field(s, "Gruppe").Value);
        // Row index 5 is past the single data row, so Import reports 0 fields set.
        Assert.Equal(0, FormDataExchange.Import(s, DataTableSource.Load(csv), 5));
    }

    [Fact]
    public void CsvSeparatorHeadersLineEndsAndEncodingAreRead()
    {
        var csv = Path.Combine(_dir, "t.csv");
        // Tab separated, CRLF, a blank header, a blank line, and Latin-1 bytes instead of UTF-8.
        File.WriteAllBytes(csv, System.Text.Encoding.Latin1.GetBytes("Straße\t\tOrt\r\nMüller\t1\tKöln\r\n\t\t\r\n"));
        // Load must find the tab separator and the non-UTF-8 bytes from the content alone.
        var t = DataTableSource.Load(csv);
        // The empty second header is named after its one-based column, Spalte 2, and the blank
        // data line is dropped, leaving one row.
        Assert.Equal(["Straße", "Spalte 2", "Ort"], t.Headers);
        Assert.Equal("Köln", t.Rows.Single()["Ort"]);
        // A CSV has no sheets, so the sheet list is empty.
        Assert.Empty(DataTableSource.GetSheetNames(csv));

        // Excel: a repeated header is numbered, an unknown sheet name falls back to the first sheet.
        var xlsx = Xlsx("h.xlsx", wb =>
        {
            var ws = wb.AddWorksheet("Eins");
            ws.Cell("A1").Value = "Name"; ws.Cell("B1").Value = "Name"; ws.Cell("A2").Value = "x"; ws.Cell("B2").Value = "y";
        });
        // Fehlt names no sheet in the workbook, so Load must read the first sheet, Eins.
        var x = DataTableSource.Load(xlsx, "Fehlt");
        Assert.Equal(["Name", "Name (2)"], x.Headers);
        Assert.Equal("y", x.Rows[0]["Name (2)"]);

        // CSV alike; and Windows-1252, where byte 0x80 is the euro sign.
        File.WriteAllBytes(csv, System.Text.Encoding.Latin1.GetBytes("Preis;Preis\r\n5 \u0080;6\r\n"));
        var c = DataTableSource.Load(csv);
        Assert.Equal(["Preis", "Preis (2)"], c.Headers);
        Assert.Equal("5 €", c.Rows.Single()["Preis"]);
    }

    [Fact]
    public void MailMergeFlattensAndNamesByPlaceholderFallbacks()
    {
        using var s = AllKinds();
        var csv = Path.Combine(_dir, "serie.csv");
        // The name holds colon and asterisk, both invalid in Windows file names, and Ort is empty.
        File.WriteAllText(csv, "Name,Ort\nA:B*C,\n");
        var data = DataTableSource.Load(csv);
        var r = MailMerge.Run(s, data, MailMerge.AutoMap(s.Form.Fields.Select(f => f.Name), data.Headers),
            new MailMergeOptions { OutputFolder = _dir, FileNamePattern = "{Ort}{Unbekannt}", Flatten = true });
        Assert.Equal("Formular_1.pdf", Path.GetFileName(r.Files.Single()));
        // No combined path was given, so no combined file is made.
        Assert.Null(r.CombinedFile);
        // Flattened: no fields remain, the value is in the page text.
        using var flat = PdfSession.Open(r.Files[0]);
        Assert.Empty(flat.Form.Fields);
        Assert.Contains("A:B*C", flat.GetPageText(flat.Pages[0]).Text);

        // A password-protected template (opened with its password) merges as well.
        s.Security = new SecurityOptions { UserPassword = "offen" };
        // The password is set on the template session itself; the run must still produce one file.
        var locked = MailMerge.Run(s, data, MailMerge.AutoMap(s.Form.Fields.Select(f => f.Name), data.Headers),
            new MailMergeOptions { OutputFolder = _dir, FileNamePattern = "geschuetzt", Flatten = true });
        Assert.Equal(1, locked.Count);
    }
}
