/*
 * Form tests on a PDF generated from an Excel sheet whose {{…}} placeholders become fields:
 * filling, saving and reloading, CSV export and import, CSV loading, header mapping and mail-merge
 * file names. Each test object gets its own temporary folder, which Dispose deletes.
 */
using ClosedXML.Excel;
using SymeVel.Core.Forms;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using Xunit;

namespace SymeVel.Tests;

public class FormTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("symevel-forms").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The app's "Formular aus Excel" path: generate, open, add the fields.</summary>
    private PdfSession FormFromExcel()
    {
        var xlsx = Path.Combine(_dir, "vorlage.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Formular");
            ws.Cell("A1").Value = "Name"; ws.Cell("B1").Value = "{{Name}}";
            // Placeholder suffixes choose the kind: liste gives a combo box, checkbox a check box,
            // and mehrzeilig a multiline text field.
            ws.Cell("A2").Value = "Land"; ws.Cell("B2").Value = "{{Land:liste=DE;AT}}";
            ws.Cell("A3").Value = "Einverstanden"; ws.Cell("B3").Value = "{{Ok:checkbox}}";
            ws.Cell("A4").Value = "Bemerkung"; ws.Cell("B4").Value = "{{Bemerkung:mehrzeilig}}";
            ws.Column(2).Width = 30;
            wb.SaveAs(xlsx);
        }
        var result = ExcelFormGenerator.Generate(xlsx, new ExcelFormOptions());
        var session = PdfSession.FromBytes(result.Pdf, "vorlage.pdf");
        // The fields are created against the opened session's pages and only then added to it.
        session.AddFields(result.CreateFields(session.Pages), "Felder aus Excel");
        return session;
    }

    private static FormField Field(PdfSession s, string name) => s.Form.Fields.Single(f => f.Name == name);

    [Fact]
    public void ExcelFormIsFilledSavedAndReadBack()
    {
        using var s = FormFromExcel();
        Assert.Equal(FormFieldKind.ComboBox, Field(s, "Land").Kind);
        Assert.Equal(FormFieldKind.CheckBox, Field(s, "Ok").Kind);
        Assert.True(Field(s, "Bemerkung").IsMultiline);
        s.SetFieldValue(Field(s, "Name"), "Anna Müller");
        s.SetFieldValue(Field(s, "Land"), "AT");
        // A check box is switched on by setting its widget's export value.
        s.SetFieldValue(Field(s, "Ok"), Field(s, "Ok").Widgets[0].ExportValue);
        s.SetFieldValue(Field(s, "Bemerkung"), "Zeile 1\nZeile 2");

        using var saved = PdfSession.FromBytes(s.WriteToBytes(), "gefuellt.pdf");
        Assert.Equal("Anna Müller", Field(saved, "Name").Value);
        Assert.Equal("AT", Field(saved, "Land").Value);
        Assert.False(string.IsNullOrEmpty(Field(saved, "Ok").Value));
        // Line breaks may come back as CR LF or CR, so they are normalised before comparing.
        Assert.Equal("Zeile 1\nZeile 2", Field(saved, "Bemerkung").Value.Replace("\r\n", "\n").Replace('\r', '\n'));
    }

    [Fact]
    public void CsvExportQuotesAndImportReadsItBack()
    {
        using var s = FormFromExcel();
        s.SetFieldValue(Field(s, "Name"), "Meier; \"Max\"");
        var csv = Path.Combine(_dir, "daten.csv");
        FormDataExchange.ExportCsv(s, csv);
        // The value holds the separator and quotes, so it is enclosed in quotes with its inner
        // quotes doubled.
        Assert.Contains("\"Meier; \"\"Max\"\"\"", File.ReadAllText(csv));

        // Reset empties Name, so only the import can bring the value back.
        s.ResetForm();
        Assert.Equal("", Field(s, "Name").Value);
        Assert.True(FormDataExchange.Import(s, DataTableSource.Load(csv)) > 0);
        Assert.Equal("Meier; \"Max\"", Field(s, "Name").Value);
    }

    [Fact]
    public void CsvRowWithMissingColumnsIsPaddedAndHeadersAutoMapped()
    {
        var csv = Path.Combine(_dir, "kurz.csv");
        // The data row has two values for three headers; the missing one is expected as an empty
        // string.
        File.WriteAllText(csv, "Name,Land,Bemerkung\nOtto,DE\n");
        var data = DataTableSource.Load(csv);
        Assert.Equal(["Name", "Land", "Bemerkung"], data.Headers);
        Assert.Equal("", data.Rows[0]["Bemerkung"]);
        // Field names are matched to headers regardless of case.
        var map = MailMerge.AutoMap(["name", "LAND"], data.Headers);
        Assert.Equal("Name", map["name"]);
        Assert.Equal("Land", map["LAND"]);
    }

    [Fact]
    public void MailMergeFileNamePattern()
    {
        var row = new Dictionary<string, string> { ["Name"] = "Otto/Schmidt", ["Ort"] = "" };
        // The slash becomes an underscore, {#} becomes the row number and .pdf is appended; a
        // pattern that yields nothing falls back to Formular_ and the number.
        Assert.Equal("Otto_Schmidt_3.pdf", MailMerge.BuildFileName("{Name}_{#}", row, 3));
        Assert.Equal("Formular_7.pdf", MailMerge.BuildFileName("{Ort}", row, 7));
    }
}
