using ClosedXML.Excel;
using System.Text;

namespace SymeVel.Core.Forms;

/// <summary>
/// A tabular dataset (Excel sheet or CSV file) with column headers and rows — the source side of
/// serial letters and of the "fill form from data" import (PDF24 parity). The first row is treated
/// as column headers; subsequent rows become dictionaries keyed by those headers.
/// </summary>
public sealed class DataTableSource
{
    public List<string> Headers { get; } = new();
    public List<Dictionary<string, string>> Rows { get; } = new();

    /// <summary>
    /// The worksheet names of an Excel workbook; an empty list for CSV files (sheets are
    /// an Excel-only concept).
    /// </summary>
    public static List<string> GetSheetNames(string path)
    {
        // Worksheet names exist only for Excel, so CSV and TXT paths return an empty list without
        // opening the file.
        if (IsCsv(path)) return new List<string>();
        return ExcelFormGenerator.GetSheetNames(path);
    }

    private static bool IsCsv(string path)
    {
        string e = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return e is ".csv" or ".txt";
    }

    /// <summary>
    /// Loads a data source. For Excel: optional <paramref name="sheetName"/> (default: first sheet).
    /// For CSV: separator is auto-detected (';', tab, or ','), quoted fields supported, UTF-8 with BOM
    /// or Windows-1252 fallback.
    /// </summary>
    public static DataTableSource Load(string path, string? sheetName = null, int maxRows = 100000)
    {
        if (IsCsv(path))
            return LoadCsv(path, maxRows);
        return LoadExcel(path, sheetName, maxRows);
    }

    private static DataTableSource LoadExcel(string path, string? sheetName, int maxRows)
    {
        var source = new DataTableSource();
        // Open locked-tolerant + read-only so an open/locked data file never fails the load: a
        // content-driven (data-connected) document with an empty dataset would self-destruct.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var wb = new XLWorkbook(fs);
        var ws = sheetName is null ? null : wb.Worksheets.FirstOrDefault(w => w.Name == sheetName);
        // A sheet name that matches no worksheet silently falls back to the first sheet.
        ws ??= wb.Worksheets.First();
        var used = ws.RangeUsed();
        // A sheet with no used cells yields a source with no headers and no rows.
        if (used is null) return source;

        int firstCol = used.FirstColumn().ColumnNumber(), lastCol = used.LastColumn().ColumnNumber();
        int firstRow = used.FirstRow().RowNumber(), lastRow = used.LastRow().RowNumber();

        // Header row → unique column names.
        var cols = new List<(int col, string name)>();
        for (int c = firstCol; c <= lastCol; c++)
        {
            string h = ws.Cell(firstRow, c).GetFormattedString().Trim();
            // A blank header is named after its column letter, e.g. column C becomes "Spalte C".
            if (h.Length == 0) h = "Spalte " + XLHelper.GetColumnLetterFromNumber(c);
            cols.Add((c, UniqueHeader(h, cols.Select(x => x.name))));
        }
        source.Headers.AddRange(cols.Select(c => c.name));

        // Data rows → dictionaries keyed by header name.
        for (int r = firstRow + 1; r <= lastRow && source.Rows.Count < maxRows; r++)
        {
            var row = new Dictionary<string, string>(StringComparer.Ordinal);
            bool any = false;
            foreach (var (col, name) in cols)
            {
                string v = ws.Cell(r, col).GetFormattedString();
                if (v.Length > 0) any = true;
                row[name] = v;
            }
            if (any) source.Rows.Add(row); // skip fully blank rows
        }
        return source;
    }

    private static DataTableSource LoadCsv(string path, int maxRows)
    {
        var source = new DataTableSource();
        byte[] bytes = File.ReadAllBytes(path);
        string text;
        // The decoder throws on invalid bytes, which is what triggers the fallback. A lenient
        // decoder would silently insert replacement characters.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            text = Encoding.GetEncoding(1252).GetString(bytes); // unreliable → Windows-1252 fallback
        }
        // GetString keeps a leading BOM. Without this trim the first header would start with
        // U+FEFF and never match a field name.
        text = text.TrimStart('\uFEFF');

        // The separator is whichever of ';', tab or ',' occurs most often in the first line. Ties
        // go to the earlier one, so "a;b,c" picks ';' and "a;b,c,d" picks ','.
        char sep = FirstLine(text) is var first
            ? new[] { ';', '\t', ',' }.OrderByDescending(c => first.Count(x => x == c)).First()
            : ';';

        var records = ParseCsv(text, sep).ToList();
        if (records.Count == 0) return source;

        // Header row → unique column names.
        for (int i = 0; i < records[0].Count; i++)
        {
            string h = records[0][i].Trim();
            source.Headers.Add(UniqueHeader(h.Length > 0 ? h : $"Spalte {i + 1}", source.Headers));
        }
        // Take runs before the blank-record skip, so blank records count toward maxRows here.
        foreach (var rec in records.Skip(1).Take(maxRows))
        {
            if (rec.All(string.IsNullOrWhiteSpace)) continue;
            var row = new Dictionary<string, string>(StringComparer.Ordinal);
            // Short records are padded with "", and fields beyond the header count are dropped.
            for (int i = 0; i < source.Headers.Count; i++) row[source.Headers[i]] = i < rec.Count ? rec[i] : "";
            source.Rows.Add(row);
        }
        return source;

        static string FirstLine(string s) => s.Split('\n')[0];
    }

    /// <summary>A header already taken gets " (2)", " (3)" … appended, so every column keeps its data.</summary>
    private static string UniqueHeader(string header, IEnumerable<string> taken)
    {
        string name = header;
        int n = 2;
        while (taken.Contains(name)) name = $"{header} ({n++})";
        return name;
    }

    /// <summary>RFC-4180-ish parser: quoted fields, doubled quotes escape, separator + newline splitting.</summary>
    private static IEnumerable<List<string>> ParseCsv(string text, char sep)
    {
        var field = new StringBuilder();
        var record = new List<string>();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote becomes one literal quote, and separators and
                // newlines stay part of the field.
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else field.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == sep) { record.Add(field.ToString()); field.Clear(); }
            else if (ch == '\n')
            {
                // Splitting is on '\n' only, so the trailing '\r' of a CRLF line ends up in the
                // last field and is removed here.
                record.Add(field.ToString().TrimEnd('\r')); field.Clear();
                yield return record; record = new List<string>();
            }
            else field.Append(ch);
        }
        // Emits a final record that has no trailing newline. A text ending in '\n' produces no
        // extra empty record.
        if (field.Length > 0 || record.Count > 0)
        {
            record.Add(field.ToString().TrimEnd('\r'));
            yield return record;
        }
    }
}
