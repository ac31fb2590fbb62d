using ClosedXML.Excel;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using System.Text;

namespace SymeVel.Core.Forms;

/// <summary>
/// Export / import of form data (PDF24 parity): write the filled fields to an Excel sheet, a CSV,
/// or read a data table back into the open form.
/// </summary>
public static class FormDataExchange
{
    /// <summary>Excel export: sheet "Formulardaten" with one column per field name and a value row;
    /// sheet "Felder" with name/type/value/required/options details (nicer for review).</summary>
    public static void ExportExcel(PdfSession session, string path)
    {
        using var wb = new XLWorkbook();

        // Sheet 1: same shape as the data we export/import — field names as headers, values as row 2.
        var data = wb.AddWorksheet("Formulardaten");
        // The CSV export applies the same filter, so both exports have identical columns.
        var fields = session.ActiveFields.Where(f => FormFieldInfo.IsEditableKind(f.Kind)).ToList();
        for (int i = 0; i < fields.Count; i++)
        {
            data.Cell(1, i + 1).Value = fields[i].Name;
            data.Cell(1, i + 1).Style.Font.Bold = true;
            data.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEBFF");
            data.Cell(2, i + 1).Value = DisplayValue(fields[i]);
        }

        // Sheet 2: review details, including every available option for radio groups.
        var details = wb.AddWorksheet("Felder");
        details.Cell(1, 1).Value = "Feldname"; details.Cell(1, 2).Value = "Typ";
        details.Cell(1, 3).Value = "Wert"; details.Cell(1, 4).Value = "Pflichtfeld";
        details.Cell(1, 5).Value = "Optionen";
        details.Row(1).Style.Font.Bold = true;
        for (int i = 0; i < fields.Count; i++)
        {
            var f = fields[i];
            details.Cell(i + 2, 1).Value = f.Name;
            details.Cell(i + 2, 2).Value = f.KindLabel;
            details.Cell(i + 2, 3).Value = DisplayValue(f);
            details.Cell(i + 2, 4).Value = f.IsRequired ? "ja" : "";
            details.Cell(i + 2, 5).Value = f.Kind == FormFieldKind.RadioButton
                ? string.Join("; ", f.Widgets.Select(w => w.ExportValue).Distinct())
                : string.Join("; ", f.Options);
        }
        // Measures only rows 1–2 and clamps widths between 8 and 60.
        data.Columns().AdjustToContents(1, 2, 8, 60);
        details.Columns().AdjustToContents(8, 60);
        wb.SaveAs(path);
    }

    public static void ExportCsv(PdfSession session, string path)
    {
        var fields = session.ActiveFields.Where(f => FormFieldInfo.IsEditableKind(f.Kind)).ToList();
        var sb = new StringBuilder();
        // Produces one header line and one value line, with every cell quoted and ';' as
        // separator, which LoadCsv detects and ParseCsv reads back.
        sb.AppendLine(string.Join(";", fields.Select(f => Q(f.Name))));
        sb.AppendLine(string.Join(";", fields.Select(f => Q(DisplayValue(f)))));
        // UTF-8 with BOM, so LoadCsv's strict UTF-8 decode succeeds and the BOM is stripped on
        // reload.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Inner quotes are doubled, the reverse of ParseCsv's unescaping. For example, a"b becomes
    /// "a""b".
    /// </summary>
    internal static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    public static string DisplayValue(FormField f) => f.Kind switch
    {
        FormFieldKind.CheckBox => string.IsNullOrEmpty(f.Value) ? "nein" : "ja",
        FormFieldKind.ListBox => f.Value.Replace("\n", "; "),
        _ => f.Value,
    };

    /// <summary>
    /// Applies a data row from a table to matching open form fields (normalized name match first,
    /// then substring containment). Returns the number of fields set.
    /// </summary>
    public static int Import(PdfSession session, DataTableSource data, int rowIndex = 0)
    {
        // An out-of-range row returns 0 without touching the session.
        if (rowIndex < 0 || rowIndex >= data.Rows.Count) return 0;
        var map = MailMerge.AutoMap(session.ActiveFields.Select(f => f.Name), data.Headers);
        var row = data.Rows[rowIndex];
        var values = map.Where(m => row.ContainsKey(m.Value)).ToDictionary(m => m.Key, m => row[m.Value]);
        return session.SetFieldValues(values, "Formulardaten importieren");
    }
}
