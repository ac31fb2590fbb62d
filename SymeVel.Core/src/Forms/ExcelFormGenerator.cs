/*
 * Turns one worksheet of an Excel workbook into a PDF page layout plus a list of form field
 * definitions. Generate opens the file, picks the sheet and hands it to Builder. Builder.Build
 * measures the grid, chooses page size, orientation and scale, splits the rows into pages and
 * calls DrawPage for each page. DrawPage builds one CellBox per visible cell or merged block and
 * draws fills and gridlines, then runs field detection, then draws borders, text and pictures.
 * Field detection records FieldDefinition entries and marks the cells they cover, and the text
 * pass reads those marks to leave field cells blank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using SymeVel.Core.Model;
using SymeVel.Core.Writing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace SymeVel.Core.Forms;

/// <summary>
/// Zeichnet ein Excel-Tabellenblatt als PDF-Formular nach: Spaltenbreiten, Zeilenhöhen,
/// zusammengeführte Zellen, Füllungen, Rahmen, Text und Bilder. Eingabefelder entstehen aus
/// leeren Zellen mit Rahmen, aus der Datenüberprüfungsliste der Zelle oder aus einem in
/// die Zelle geschriebenen Platzhalter wie {{Vorname}} oder [[Geburtsdatum:datum]].
/// Ein Kästchensymbol am Zellanfang wird zum Kontrollkästchen.
///
/// Excel zählt die Breiten der Spalten und die Höhen der Zeilen einzeln; daraus
/// entsteht die Rasterlinie der Seite. Eine Tabelle, die breiter als die Seite
/// ist, wird verkleinert; Seiten werden an Zeilengrenzen umbrochen.
/// </summary>
public static class ExcelFormGenerator
{
    /// <summary>Sichtbare Tabellenblätter.</summary>
    public static List<string> GetSheetNames(string path)
    {
        // The workbook is disposed once the names are read. Only sheets in the Visible state are
        // listed, so hidden and very hidden sheets are left out.
        using var wb = OpenWorkbook(path);
        return wb.Worksheets.Where(w => w.Visibility == XLWorksheetVisibility.Visible)
            .Select(w => w.Name).ToList();
    }

    /// <summary>
    /// Both callers wrap the returned workbook in using, so it is disposed when they finish with
    /// it.
    /// </summary>
    private static XLWorkbook OpenWorkbook(string path)
    {
        // Nur lesend und mit geteiltem Zugriff öffnen, damit auch eine in Excel
        // geöffnete Datei gelesen werden kann.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new XLWorkbook(stream);
    }

    /// <summary>
    /// Uses the sheet named in options.SheetName when one matches exactly. A null name or a name
    /// with no match falls back to the first visible sheet, and a workbook without one raises
    /// InvalidDataException.
    /// </summary>
    public static ExcelFormResult Generate(string path, ExcelFormOptions options)
    {
        // The font resolver is installed before any page is drawn, because all text measuring and
        // drawing below goes through PDF fonts.
        SystemFontResolver.Install();
        using var wb = OpenWorkbook(path);
        var ws = options.SheetName != null
            ? wb.Worksheets.FirstOrDefault(w => w.Name == options.SheetName)
            : null;
        ws ??= wb.Worksheets.FirstOrDefault(w => w.Visibility == XLWorksheetVisibility.Visible)
               ?? throw new InvalidDataException("Die Arbeitsmappe enthält kein Tabellenblatt.");
        // A new Builder is created for each call and holds all per-sheet state, so nothing carries
        // over between calls.
        return new Builder(wb, ws, options).Build();
    }

    /// <summary>
    /// Row and Col give where the box starts on the current page, and LastRow and LastCol give
    /// where a merged area ends. Cell is the cell whose style and value are used, which is the
    /// top-left cell for merged blocks. Text holds the formatted value, read once when the box is
    /// built.
    /// </summary>
    private sealed class CellBox
    {
        public int Row, Col;          // erste Zelle
        public int LastRow, LastCol;  // letzte Zelle bei zusammengeführten Zellen
        public IXLCell Cell = null!;
        public string Text = "";
        public bool IsMerged;
    }

    /// <summary>
    /// Build must run first, because it sets the range, column positions, row heights and scale
    /// that every other method reads.
    /// </summary>
    private sealed class Builder
    {
        private readonly XLWorkbook _wb;
        private readonly IXLWorksheet _ws;
        private readonly ExcelFormOptions _o;
        /// <summary>
        /// Null when the theme cannot be read; the color helper is then called with a null theme.
        /// </summary>
        private readonly IXLTheme? _theme;

        // erster und letzter Belegungsbereich (1-basiert, inklusiv)
        private int _r1, _c1, _r2, _c2;
        /// <summary>
        /// Has one more entry than there are columns. _colX[0] is 0 and _colX[i] is the summed
        /// width of the first i columns, so column i spans _colX[i] to _colX[i+1] before scaling.
        /// </summary>
        private double[] _colX = Array.Empty<double>(); // linke Kante je Spalte in Punkten (aufsummiert)
        /// <summary>
        /// Unscaled height of each row in points, indexed from _r1; hidden rows hold 0.
        /// </summary>
        private double[] _rowH = Array.Empty<double>();

        /// <summary>
        /// Merged ranges that touch the chosen area, keyed by their top-left cell.
        /// </summary>
        private readonly Dictionary<(int r, int c), IXLRange> _mergeTopLeft = new();
        /// <summary>
        /// Every cell of those ranges except the top-left one, used to skip cells that are drawn as
        /// part of a merged block.
        /// </summary>
        private readonly HashSet<(int r, int c)> _mergeCovered = new();

        private readonly List<FieldDefinition> _fields = new();
        /// <summary>
        /// Cells taken by a detected field. Their text is not drawn, and they stop label searches
        /// and text overflow.
        /// </summary>
        private readonly HashSet<(int r, int c)> _fieldCells = new();
        /// <summary>
        /// Maps a cell to the allowed values of its list validation; filled only when
        /// DataValidationLists is set.
        /// </summary>
        private readonly Dictionary<(int r, int c), List<string>> _validationLists = new();
        private readonly List<string> _warnings = new();
        /// <summary>
        /// Factor from sheet points to page points; it stays 1 unless the table is shrunk to fit
        /// the page width.
        /// </summary>
        private double _scale = 1;
        /// <summary>
        /// Checkbox cells mapped to the label that is drawn beside the checkbox in place of the
        /// full cell text.
        /// </summary>
        private readonly Dictionary<(int r, int c), string> _checkLabels = new();

        public Builder(XLWorkbook wb, IXLWorksheet ws, ExcelFormOptions o)
        {
            _wb = wb;
            _ws = ws;
            _o = o;
            // A theme that throws on access is treated as absent.
            try { _theme = wb.Theme; } catch { _theme = null; }
        }

        public ExcelFormResult Build()
        {
            // The range must be known first, because merges, validations and sizes are all clipped
            // to it.
            DetermineRange();

            foreach (var range in _ws.MergedRanges)
            {
                int r0 = range.FirstRow().RowNumber(), c0 = range.FirstColumn().ColumnNumber();
                int r1 = range.LastRow().RowNumber(), c1 = range.LastColumn().ColumnNumber();
                // Merges entirely outside the range are ignored. Merges that overlap it are stored
                // whole, including their cells outside it.
                if (r1 < _r1 || r0 > _r2 || c1 < _c1 || c0 > _c2) continue;
                _mergeTopLeft[(r0, c0)] = range;
                for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                    if (r != r0 || c != c0) _mergeCovered.Add((r, c));
            }

            if (_o.DataValidationLists) ReadValidations();

            // Widths go through ExcelWidthToPoints; the default width of 8.43 characters becomes
            // 44.25 points.
            int nCols = _c2 - _c1 + 1, nRows = _r2 - _r1 + 1;
            _colX = new double[nCols + 1];
            for (int i = 0; i < nCols; i++)
            {
                var col = _ws.Column(_c1 + i);
                double w = col.IsHidden ? 0 : ExcelWidthToPoints(col.Width);
                _colX[i + 1] = _colX[i] + w;
            }
            _rowH = new double[nRows];
            for (int i = 0; i < nRows; i++)
            {
                var row = _ws.Row(_r1 + i);
                // Hidden rows keep zero height, so they take no space and their boxes are later
                // dropped as too small.
                if (row.IsHidden) { _rowH[i] = 0; continue; }
                // The row height is raised to fit the largest font among single-row cells with
                // content; an 11 pt font needs 11 × 1.32 + 1 = 15.52 points. Cells outside the
                // column range, covered cells and the top cells of multi-row merges do not raise
                // it.
                double need = 0;
                foreach (var cell in row.CellsUsed(XLCellsUsedOptions.Contents))
                {
                    if (cell.Address.ColumnNumber < _c1 || cell.Address.ColumnNumber > _c2) continue;
                    if (_mergeCovered.Contains((cell.Address.RowNumber, cell.Address.ColumnNumber))) continue;
                    // Zeilen mit zusammengeführten Zellen bleiben so hoch wie vorgesehen
                    if (!_mergeTopLeft.TryGetValue((cell.Address.RowNumber, cell.Address.ColumnNumber), out var mr) || mr.RowCount() <= 1)
                        need = Math.Max(need, cell.Style.Font.FontSize * 1.32 + 1);
                }
                // A negative row height from the sheet counts as 0.
                _rowH[i] = Math.Max(Math.Max(0, row.Height), need);
            }

            // Seitenmaße und Querformat
            bool landscape = _o.Orientation switch
            {
                PageOrientationMode.Portrait => false,
                PageOrientationMode.Landscape => true,
                _ => _ws.PageSetup.PageOrientation == XLPageOrientation.Landscape
                     || (_colX[^1] > _o.PageWidth * 1.15 && _colX[^1] > _rowH.Sum() * 0.9),
            };
            // In automatic mode, landscape is chosen when the sheet's page setup asks for it. It
            // is also chosen when the table is more than 1.15 times the page width and wider than
            // 0.9 times its total row height; a table 900 pt wide and 400 pt tall on a 595 pt page
            // goes landscape. The two sides are then ordered so the longer one runs across for
            // landscape, whatever order PageWidth and PageHeight are given in.
            double pageW = landscape ? Math.Max(_o.PageWidth, _o.PageHeight) : Math.Min(_o.PageWidth, _o.PageHeight);
            double pageH = landscape ? Math.Min(_o.PageWidth, _o.PageHeight) : Math.Max(_o.PageWidth, _o.PageHeight);
            var m = _ws.PageSetup.Margins;
            // Excel margins are in inches and are converted at 72 points per inch. They are held
            // between 18 and 108 points, that is 0.25 to 1.5 inches, and a NaN margin becomes 18.
            double left = Clamp(m.Left * 72, 18, 108), right = Clamp(m.Right * 72, 18, 108);
            double top = Clamp(m.Top * 72, 18, 108), bottom = Clamp(m.Bottom * 72, 18, 108);
            double usableW = pageW - left - right, usableH = pageH - top - bottom;

            double tableW = _colX[^1];
            // Only the width is fitted. An 800 pt table on 495 pt of usable width gets a scale of
            // about 0.62, and row heights, fonts and borders shrink with it. A table that already
            // fits keeps scale 1 and is never enlarged.
            _scale = _o.FitToWidth && tableW > usableW ? usableW / tableW : 1;
            // Below 0.35 the table is still drawn; only a warning is added.
            if (_scale < 0.35) _warnings.Add("Die Tabelle ist sehr breit und wurde stark verkleinert.");

            // Centering uses the width left over after scaling. Without CenterHorizontally the
            // table starts at the left margin.
            double offsetX = left + (_ws.PageSetup.CenterHorizontally ? Math.Max(0, (usableW - tableW * _scale) / 2) : 0);

            // Zeilenumbrüche von Excel übernehmen, sonst an der Seitenhöhe umbrechen
            var breaks = new List<int> { 0 };
            // RowBreaks holds the sheet row numbers after which Excel starts a new page.
            var rowBreaks = _ws.PageSetup.RowBreaks.ToHashSet();
            double acc = 0;
            for (int i = 0; i < nRows; i++)
            {
                double h = _rowH[i] * _scale;
                // A manual break after sheet row _r1 + i - 1 starts a new page at row index i.
                bool manualBreak = i > 0 && rowBreaks.Contains(_r1 + i - 1);
                // The i > breaks[^1] test keeps at least one row on each page, so a row taller
                // than the usable height gets a page of its own instead of an empty page. With 700
                // points usable and rows of 300, rows 0 and 1 fill 600, and row 2 would reach 900,
                // so a new page starts at index 2.
                if ((i > breaks[^1] && acc + h > usableH) || manualBreak)
                {
                    breaks.Add(i);
                    acc = 0;
                }
                acc += h;
            }

            var pdf = new PdfDocument();
            pdf.Info.Creator = "SymeVel";
            pdf.Info.Title = _ws.Name;
            for (int p = 0; p < breaks.Count; p++)
            {
                // Each page runs from its break to the row before the next break; the last page
                // runs to the final row.
                int start = breaks[p], end = p + 1 < breaks.Count ? breaks[p + 1] - 1 : nRows - 1;
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(pageW);
                page.Height = XUnit.FromPoint(pageH);
                using var g = XGraphics.FromPdfPage(page);
                // y-Positionen der Zeilen auf der Seite
                var rowY = new double[(end - start) + 2];
                rowY[0] = top;
                for (int r = start; r <= end; r++) rowY[r - start + 1] = rowY[r - start] + _rowH[r] * _scale;
                DrawPage(g, p, start, end, rowY, offsetX);
            }

            using var ms = new MemoryStream();
            // The PDF holds only the drawn sheet; the fields are returned separately as
            // definitions with page index and bounds.
            pdf.Save(ms, false);
            var result = new ExcelFormResult
            {
                Pdf = ms.ToArray(),
                Fields = _fields,
                PageCount = breaks.Count,
                Title = _ws.Name,
            };
            result.Warnings.AddRange(_warnings);
            return result;
        }

        /// <summary>
        /// A NaN input falls to the minimum; Math.Clamp alone would return NaN.
        /// </summary>
        private static double Clamp(double v, double min, double max) =>
            double.IsNaN(v) ? min : Math.Clamp(v, min, max);

        /// <summary>
        /// Converts a width in characters to pixels and then to points. The steps are: 256 × width,
        /// plus the truncated 128/7 (18), divided by 256, times 7, truncated to whole pixels, then
        /// 0.75 points per pixel. For 8.43 this gives (2158.08 + 18) / 256 × 7 = 59.5, so 59 pixels
        /// and 44.25 points.
        /// </summary>
        private static double ExcelWidthToPoints(double chars)
        {
            // ClosedXML hat die Breite bereits in Zeichen umgerechnet.
            double pixels = Math.Truncate((256 * chars + Math.Truncate(128 / 7.0)) / 256.0 * 7);
            return Math.Max(0, pixels * 0.75d);
        }

        private void DetermineRange()
        {
            IXLRange? used = null;
            // A print area takes precedence over the used range; if reading the print areas
            // throws, the used range is used instead.
            try { used = _ws.PageSetup.PrintAreas.FirstOrDefault(); } catch { /* keine Druckbereiche */ }
            // Formatting counts as use here, so bordered empty cells are inside the range.
            used ??= _ws.RangeUsed(XLCellsUsedOptions.All);
            if (used == null) throw new InvalidDataException($"Das Tabellenblatt „{_ws.Name}“ ist leer.");
            _r1 = used.FirstRow().RowNumber();
            _c1 = used.FirstColumn().ColumnNumber();
            _r2 = used.LastRow().RowNumber();
            _c2 = used.LastColumn().ColumnNumber();
            // Pictures can only move the top and left edges outward. A picture whose anchor cannot
            // be read is skipped.
            foreach (var pic in _ws.Pictures)
            {
                try
                {
                    _r1 = Math.Min(_r1, pic.TopLeftCell.Address.RowNumber);
                    _c1 = Math.Min(_c1, pic.TopLeftCell.Address.ColumnNumber);
                }
                catch { }
            }
            // Both limits apply to the span: the end is moved to 3000 rows or 120 columns after
            // the first row or column.
            if (_r2 - _r1 > 3000) { _r2 = _r1 + 3000; _warnings.Add("Es werden höchstens 3000 Zeilen übernommen."); }
            if (_c2 - _c1 > 120) { _c2 = _c1 + 120; _warnings.Add("Es werden höchstens 120 Spalten übernommen."); }
        }

        // ── Datenüberprüfungen: Listen ──────────────────────────────────────

        private void ReadValidations()
        {
            // Any failure stops the whole pass and adds one warning; lists collected before the
            // failure stay in place.
            try
            {
                foreach (var dv in _ws.DataValidations)
                {
                    // Only list validations become choices. Lists that resolve to nothing are
                    // skipped, so those cells can still become other field types.
                    if (dv.AllowedValues != XLAllowedValues.List) continue;
                    var items = ResolveList(dv.Value);
                    if (items.Count == 0) continue;
                    foreach (var range in dv.Ranges)
                    {
                        // Each validated range is clipped to the chosen area; a range fully
                        // outside it gives an empty loop. A cell listed in several validations
                        // keeps the list read last.
                        int r0 = Math.Max(range.FirstRow().RowNumber(), _r1), r1 = Math.Min(range.LastRow().RowNumber(), _r2);
                        int c0 = Math.Max(range.FirstColumn().ColumnNumber(), _c1), c1 = Math.Min(range.LastColumn().ColumnNumber(), _c2);
                        for (int r = r0; r <= r1; r++)
                            for (int c = c0; c <= c1; c++)
                                _validationLists[(r, c)] = items;
                    }
                }
            }
            catch (Exception ex) { _warnings.Add($"Datenüberprüfungen konnten nicht gelesen werden: {ex.Message}"); }
        }

        /// <summary>
        /// Accepts a quoted literal such as "Ja,Nein" separated by commas or semicolons, a
        /// Sheet!A1:A5 reference, a defined name, or a plain range on the current sheet. An
        /// unreadable source yields an empty list, so no combo box is made.
        /// </summary>
        private List<string> ResolveList(string? formula)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(formula)) return result;
            string f = formula.Trim();
            if (f.StartsWith('=')) f = f[1..];

            if (f.StartsWith('"'))
            {
                // Trim('"') strips only the outer quotes. Empty parts are dropped here, but
                // repeated values are kept, unlike in AddItem.
                foreach (var part in f.Trim('"').Split(new[] { ',', ';' }))
                    if (part.Trim().Length > 0) result.Add(part.Trim());
                return result;
            }
            try
            {
                IXLWorksheet sheet = _ws;
                string range = f;
                int bang = f.LastIndexOf('!');
                if (bang > 0)
                {
                    // LastIndexOf keeps a sheet name that contains '!' whole. Quotes around names
                    // such as 'My Sheet' are stripped, and an unknown sheet name falls back to the
                    // current sheet.
                    string sheetName = f[..bang].Trim('\'');
                    sheet = _wb.Worksheets.FirstOrDefault(w => w.Name == sheetName) ?? _ws;
                    range = f[(bang + 1)..];
                }
                else if (_wb.DefinedNames.TryGetValue(f, out var dn) && dn.Ranges.FirstOrDefault() is { } first)
                {
                    // Only the first range of a defined name is read, and its cells go through
                    // AddItem.
                    foreach (var cell in first.Cells()) AddItem(result, cell.GetFormattedString());
                    return result;
                }
                // Absolute markers are removed, so "$A$1:$A$5" reads as "A1:A5".
                range = range.Replace("$", "");
                foreach (var cell in sheet.Range(range).Cells())
                    AddItem(result, cell.GetFormattedString());
            }
            catch { /* Listenquelle nicht lesbar → kein Auswahlfeld */ }
            return result;
        }

        /// <summary>
        /// Keeps the list free of blanks and exact repeats while preserving first-seen order.
        /// </summary>
        private static void AddItem(List<string> list, string s)
        {
            s = s.Trim();
            if (s.Length > 0 && !list.Contains(s)) list.Add(s);
        }

        // ── Zeichnen einer Seite ────────────────────────────────────────────

        private void DrawPage(XGraphics g, int pageIndex, int start, int end, double[] rowY, double offsetX)
        {
            // Draws rows start to end of one page, counted from _r1. Fills are drawn first so they
            // cannot cover borders or text drawn later. Field detection runs before the text pass,
            // because that pass skips cells in _fieldCells and shows only the label for checkbox
            // cells.
            var boxes = new List<(CellBox box, RectD rect)>();

            // first and last are row indices on this page. A merge running past the page end is
            // cut at the page's last row, and its right edge is cut at the last column of the
            // range.
            RectD CellRect(int r, int c, int lastR, int lastC)
            {
                int first = r - _r1 - start;
                int last = Math.Min(lastR, _r1 + end) - _r1 - start;
                double x1 = offsetX + _colX[c - _c1] * _scale;
                double x2 = offsetX + _colX[Math.Min(lastC, _c2) - _c1 + 1] * _scale;
                return RectD.FromPoints(x1, rowY[Math.Max(0, first)], x2, rowY[Math.Max(0, last) + 1]);
            }

            // Zellen der Seite sammeln und Füllungen zeichnen
            for (int r = _r1 + start; r <= _r1 + end; r++)
            {
                for (int c = _c1; c <= _c2; c++)
                {
                    // A covered cell is normally skipped, because its merge is drawn from the
                    // top-left cell. The exception is the first column of a merge whose top row
                    // lies on an earlier page: at the top row of this page it starts the continued
                    // block.
                    if (_mergeCovered.Contains((r, c)))
                    {
                        // Zusammengeführte Zelle, die auf einer früheren Seite beginnt: oben auf dieser Seite fortsetzen
                        var covering = _mergeTopLeft.FirstOrDefault(e => e.Value.Contains(_ws.Cell(r, c))).Value;
                        if (covering == null || covering.FirstRow().RowNumber() >= _r1 + start
                            || c != covering.FirstColumn().ColumnNumber() || r != _r1 + start) continue;
                    }
                    var cell = _ws.Cell(r, c);
                    var box = new CellBox { Row = r, Col = c, LastRow = r, LastCol = c, Cell = cell };
                    IXLRange? merge = null;
                    if (_mergeTopLeft.TryGetValue((r, c), out var m)) merge = m;
                    else
                    {
                        // Finds the merge for a continued block. For any other cell that gets
                        // here, kv.Value is null, because covered cells that are not continuations
                        // were skipped above.
                        var kv = _mergeTopLeft.FirstOrDefault(kv => kv.Value.Contains(cell) && _mergeCovered.Contains((r, c)));
                        merge = kv.Value;
                    }
                    if (merge != null)
                    {
                        // Style and text come from the merge's top-left cell, even when the block
                        // is continued on a later page.
                        box.Cell = merge.FirstCell();
                        box.LastRow = merge.LastRow().RowNumber();
                        box.LastCol = merge.LastColumn().ColumnNumber();
                        box.IsMerged = true;
                    }
                    box.Text = SafeText(box.Cell);
                    var rect = CellRect(r, c, box.LastRow, box.LastCol);
                    // Hidden rows or columns give near-zero sizes. Such boxes are neither drawn
                    // nor used for fields or labels.
                    if (rect.Width <= 0.1 || rect.Height <= 0.1) continue;
                    boxes.Add((box, rect));

                    // Zellenfüllung – auch Muster werden in der PDF als volle Fläche gezeichnet
                    var style = box.Cell.Style;
                    // Pattern fills of every kind are painted as one solid area in the background
                    // color.
                    if (style.Fill.PatternType != XLFillPatternValues.None)
                    {
                        var fillColor = style.Fill.PatternType == XLFillPatternValues.Solid
                            ? style.Fill.BackgroundColor
                            : style.Fill.BackgroundColor; // Muster vereinfachen: nächste Farbe
                        uint? argb = ExcelColor.ToArgb(fillColor, _theme);
                        // White fills are skipped whatever their alpha, and the alpha byte is
                        // forced to opaque before drawing.
                        if (argb is { } a && (a & 0xFFFFFF) != 0xFFFFFF)
                            g.DrawRectangle(new XSolidBrush(XColor.FromArgb((int)a | unchecked((int)0xFF000000))), rect.X, rect.Y, rect.Width, rect.Height);
                    }
                }
            }

            // Hilfsraster Excel – nur eine ganz feine Linie
            if (_o.PrintGridlines || _ws.PageSetup.ShowGridlines)
            {
                // Gridlines outline each box, so a merged block gets one outline and no inner
                // lines.
                var gridPen = new XPen(XColor.FromArgb(255, 210, 214, 220), 0.4);
                foreach (var (_, rect) in boxes) g.DrawRectangle(gridPen, rect.X, rect.Y, rect.Width, rect.Height);
            }

            // Erkennung von Eingabefeldern vor dem Zeichnen, damit Platzhalter
            // und Kontrollkästchen die Buchstabenanzeige verhindern
            foreach (var (box, rect) in boxes) DetectField(box, rect, pageIndex, boxes);

            // Rahmen und Text je Zelle
            foreach (var (box, rect) in boxes) DrawBorders(g, box, rect);
            foreach (var (box, rect) in boxes)
            {
                // Checkbox cells show their label, the text after the symbol; other cells show
                // their full text.
                string text = _checkLabels.TryGetValue((box.Row, box.Col), out var label) ? label
                    : box.Text;
                // Cells holding a field show no text, except checkbox cells, whose label is still
                // drawn.
                if (_fieldCells.Contains((box.Row, box.Col)) && !_checkLabels.ContainsKey((box.Row, box.Col))) continue;
                if (text.Length == 0) continue;
                var textRect = rect;
                if (_checkLabels.ContainsKey((box.Row, box.Col)))
                {
                    // The label is moved right by the row height, capped at 12, plus 3 points, to
                    // clear the checkbox placed 2 points in from the left edge.
                    double shift = Math.Min(rect.Height, 12) + 3;
                    textRect = new RectD(rect.X + shift, rect.Y, Math.Max(1, rect.Width - shift), rect.Height);
                }
                DrawCellText(g, box, textRect, text, boxes);
            }

            // Pictures are drawn last, so they lie above fills, borders and text.
            DrawPictures(g, start, end, rowY, offsetX);
        }

        /// <summary>
        /// Falls back to the raw string when formatting fails, and to empty text when both fail.
        /// </summary>
        private static string SafeText(IXLCell cell)
        {
            try { return cell.GetFormattedString() ?? ""; }
            catch { try { return cell.GetString(); } catch { return ""; } }
        }

        private void DrawBorders(XGraphics g, CellBox box, RectD rect)
        {
            // A missing color becomes black. Widths are 1.6 for thick, 1.0 for the medium kinds,
            // 0.25 for hair and 0.5 otherwise, and are multiplied by the scale with a floor of
            // 0.6, so lines on shrunken tables stay visible.
            void Edge(XLBorderStyleValues style, XLColor color, double x1, double y1, double x2, double y2)
            {
                if (style == XLBorderStyleValues.None) return;
                uint argb = ExcelColor.ToArgb(color, _theme) ?? 0xFF000000;
                double w = style switch
                {
                    XLBorderStyleValues.Thick => 1.6,
                    XLBorderStyleValues.Medium or XLBorderStyleValues.MediumDashDot or
                        XLBorderStyleValues.MediumDashDotDot or XLBorderStyleValues.MediumDashed => 1.0,
                    XLBorderStyleValues.Hair => 0.25,
                    _ => 0.5,
                };
                w *= Math.Max(0.6, _scale);
                var pen = new XPen(XColor.FromArgb((int)argb | unchecked((int)0xFF000000)), w);
                if (style is XLBorderStyleValues.Dashed or XLBorderStyleValues.MediumDashed) pen.DashStyle = XDashStyle.Dash;
                if (style is XLBorderStyleValues.Dotted or XLBorderStyleValues.Hair) pen.DashStyle = XDashStyle.Dot;
                if (style is XLBorderStyleValues.DashDot or XLBorderStyleValues.MediumDashDot or XLBorderStyleValues.SlantDashDot) pen.DashStyle = XDashStyle.DashDot;
                g.DrawLine(pen, x1, y1, x2, y2);
                if (style == XLBorderStyleValues.Double)
                {
                    double d = 1.2;
                    if (Math.Abs(y1 - y2) < 0.01) g.DrawLine(pen, x1, y1 + d, x2, y2 + d);
                    else g.DrawLine(pen, x1 + d, y1, x2 + d, y2);
                }
            }

            var b = box.Cell.Style.Border;
            // Top and left edges come from the block's first cell; bottom and right edges come
            // from the merge's bottom-right cell.
            var rb = box.IsMerged ? _ws.Cell(box.LastRow, box.LastCol).Style.Border : b;
            Edge(b.TopBorder, b.TopBorderColor, rect.X, rect.Y, rect.Right, rect.Y);
            Edge(b.LeftBorder, b.LeftBorderColor, rect.X, rect.Y, rect.X, rect.Bottom);
            Edge(rb.BottomBorder, rb.BottomBorderColor, rect.X, rect.Bottom, rect.Right, rect.Bottom);
            Edge(rb.RightBorder, rb.RightBorderColor, rect.Right, rect.Y, rect.Right, rect.Bottom);
        }

        // ── Text ────────────────────────────────────────────────────────────

        private void DrawCellText(XGraphics g, CellBox box, RectD rect, string text, List<(CellBox box, RectD rect)> boxes)
        {
            var style = box.Cell.Style;
            var font = style.Font;
            // The font size scales with the table, with a floor of 1 point.
            double size = Math.Max(1, font.FontSize * _scale);
            var pdfFont = PdfFonts.Create(font.FontName, size, font.Bold, font.Italic,
                underline: font.Underline != XLFontUnderlineValues.None);
            var brush = new XSolidBrush(XColor.FromArgb((int)(ExcelColor.ToArgb(font.FontColor, _theme) ?? 0xFF000000) | unchecked((int)0xFF000000)));

            var align = style.Alignment;
            // Under General alignment, numbers, dates and times are right-aligned, booleans are
            // centered and other values are left-aligned.
            var hAlign = align.Horizontal switch
            {
                XLAlignmentHorizontalValues.Fill or XLAlignmentHorizontalValues.Justify or XLAlignmentHorizontalValues.Left => TextAlign.Left,
                XLAlignmentHorizontalValues.Center or XLAlignmentHorizontalValues.CenterContinuous or XLAlignmentHorizontalValues.Distributed => TextAlign.Center,
                XLAlignmentHorizontalValues.Right => TextAlign.Right,
                _ => box.Cell.DataType is XLDataType.Number or XLDataType.DateTime or XLDataType.TimeSpan ? TextAlign.Right
                    : box.Cell.DataType == XLDataType.Boolean ? TextAlign.Center : TextAlign.Left,
            };
            // Horizontal padding is 2 points per side and does not shrink below 1.2. Each indent
            // level adds 7.5 points and is applied only to left-aligned text.
            double padX = 2 * Math.Max(0.6, _scale);
            double indent = align.Indent * 7.5 * _scale;
            var textRect = new RectD(rect.X + padX + (hAlign == TextAlign.Left ? indent : 0), rect.Y + 1,
                Math.Max(1, rect.Width - 2 * padX - indent), Math.Max(1, rect.Height - 2));

            double lineH = size * 1.2;
            var clipRect = rect;

            List<string> lines;
            // Wrapped cells are broken to the text width. Cells with explicit line breaks but no
            // wrap flag are split only at those breaks.
            if (align.WrapText || text.Contains('\n'))
                lines = align.WrapText ? PdfFonts.Wrap(g, text, pdfFont, textRect.Width) : text.Split('\n').ToList();
            else
            {
                lines = new List<string> { text };
                var w = g.MeasureString(text, pdfFont).Width;
                // A single line too wide for its cell spills to the right only when it is
                // left-aligned text; numbers and centered or right-aligned text are clipped at the
                // cell edge.
                if (w > textRect.Width && hAlign == TextAlign.Left && box.Cell.DataType == XLDataType.Text)
                {
                    // Zeichenfolge mit Überlauf nach rechts: den folgenden, unbelegten Zellen zeichnen
                    double endX = rect.Right;
                    // The spill stops before the first box to the right that holds text or a
                    // field, or once the covered width fits the text plus padding. Take a 120 pt
                    // text starting at x = 100 with neighbour edges at 220 and 280: at 220 only
                    // 120 of the 122 needed points are covered, so it continues to 280 and clips
                    // there.
                    foreach (var (b, rb) in boxes.Where(b => b.box.Row == box.Row && b.box.Col > box.LastCol)
                                                 .OrderBy(b => b.box.Col))
                    {
                        if (b.Text.Length > 0) break;
                        if (_fieldCells.Contains((b.Row, b.Col))) break;
                        endX = rb.Right;
                        if (endX - textRect.X >= w + padX) break;
                    }
                    clipRect = RectD.FromPoints(rect.X, rect.Y, endX, rect.Bottom);
                    textRect = new RectD(textRect.X, textRect.Y, Math.Max(1, endX - textRect.X - padX), textRect.Height);
                }
            }

            double blockH = lines.Count * lineH;
            // Center-like values center the block of lines, Top puts it at the top, and anything
            // else puts it at the bottom. A block taller than the cell therefore starts above it
            // and is cut by the clip.
            double y = align.Vertical switch
            {
                XLAlignmentVerticalValues.Center or XLAlignmentVerticalValues.Distributed or XLAlignmentVerticalValues.Justify
                    => textRect.Y + (textRect.Height - blockH) / 2,
                XLAlignmentVerticalValues.Top => textRect.Y,
                _ => textRect.Bottom - blockH,
            };

            // The graphics state is saved and restored around each cell, so its clip does not
            // affect later drawing.
            var state = g.Save();
            g.IntersectClip(new XRect(clipRect.X, clipRect.Y, clipRect.Width, clipRect.Height));
            foreach (var line in lines)
            {
                var size0 = g.MeasureString(line, pdfFont);
                double x = hAlign switch
                {
                    TextAlign.Center => textRect.X + (textRect.Width - size0.Width) / 2,
                    TextAlign.Right => textRect.Right - size0.Width,
                    _ => textRect.X,
                };
                // Each line is drawn in a box of its own width and vertically centered within one
                // line height.
                g.DrawString(line, pdfFont, brush,
                    new XRect(x, y, Math.Max(1, size0.Width), lineH), XStringFormats.CenterLeft);
                y += lineH;
            }
            g.Restore(state);
        }

        // ── Bilder ──────────────────────────────────────────────────────────

        private void DrawPictures(XGraphics g, int start, int end, double[] rowY, double offsetX)
        {
            // A picture is drawn only on the page that holds its anchor row, and it may extend
            // past that page's bottom. Anchors outside the column range are skipped. Offsets and
            // sizes are in pixels, turned into points at 0.75 and then scaled.
            foreach (var pic in _ws.Pictures)
            {
                try
                {
                    var tl = pic.TopLeftCell.Address;
                    int r = tl.RowNumber - _r1;
                    if (r < start || r > end) continue;
                    int c = tl.ColumnNumber - _c1;
                    if (c < 0 || c >= _colX.Length - 1) continue;
                    var off = pic.GetOffset(XLMarkerPosition.TopLeft);
                    double x = offsetX + (_colX[c] + off.X * 0.75) * _scale;
                    double y = rowY[r - start] + off.Y * 0.75 * _scale;
                    double width = pic.Width * 0.75 * _scale, height = pic.Height * 0.75 * _scale;
                    // The image stream is rewound before copying, so the copy starts at the first
                    // byte wherever an earlier read left it.
                    pic.ImageStream.Position = 0;
                    var ms = new MemoryStream();
                    pic.ImageStream.CopyTo(ms);
                    ms.Position = 0;
                    using var img = XImage.FromStream(ms);
                    g.DrawImage(img, x, y, width, height);
                }
                catch (Exception ex) { _warnings.Add($"Bild „{pic.Name}\u201c konnte nicht übernommen werden ({ex.Message})."); }
            }
        }

        // ── Felder ──────────────────────────────────────────────────────────

        private static readonly Regex PlaceholderRegex =
            new(@"^\s*(?:\{\{|\[\[)\s*(?<name>[^:}\]=]+?)\s*(?::\s*(?<type>[^=}\]]+?)\s*)?(?:=\s*(?<opts>[^}\]]*?)\s*)?(?:\}\}|\]\])\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Turns a box into at most one field. It tries, in order, a placeholder, a leading
        /// checkbox symbol, a list validation, and an empty cell that looks like an input; the
        /// first match wins, and each step is switched on by its own option. The field font size is
        /// the cell font times the scale, held between 6 and 12.
        /// </summary>
        private void DetectField(CellBox box, RectD rect, int pageIndex, List<(CellBox box, RectD rect)> boxes)
        {
            string text = box.Text;
            string source = box.Cell.Address.ToStringRelative();
            double fontSize = Math.Max(6, Math.Min(12, box.Cell.Style.Font.FontSize * _scale));

            // 1) Platzhalter {{Name:Typ}}
            if (_o.PlaceholderFields && text.Length > 4)
            {
                // The whole cell text, apart from surrounding spaces, must be the placeholder; the
                // shortest one, such as {{a}}, has 5 characters. The pattern takes an opener {{ or
                // [[, a name without ':', '}', ']' or '=', an optional :type and an optional
                // =options, then a closer. "[[Geburtsdatum:datum=dd.MM.yy]]" gives name
                // Geburtsdatum, type datum and options dd.MM.yy.
                var m = PlaceholderRegex.Match(text);
                if (m.Success)
                {
                    var def = new FieldDefinition
                    {
                        Name = m.Groups["name"].Value.Trim(),
                        Kind = FormFieldKind.Text,
                        PageIndex = pageIndex,
                        Bounds = Inset(rect, 1),
                        SourceCell = source,
                        FontSize = fontSize,
                    };
                    // The type is lower-cased for matching; the options keep their case.
                    ApplyType(def, m.Groups["type"].Value.Trim().ToLowerInvariant(), m.Groups["opts"].Value, rect);
                    Add(def, box);
                    return;
                }
            }

            // 2) Kontrollkästchen: Kästchensymbol am Zellanfang
            bool checkSymbol = _o.CheckboxSymbols && text.Length > 0 &&
                (text[0] is '□' or '☐' or '☑' or '☒' or '❏');
            if (checkSymbol)
            {
                string label = text[1..].Trim();
                // The checkbox is 12 points times the scale (floor 0.7), but 2 points less than
                // the row height if that is smaller. It sits at the left edge, centered
                // vertically. Symbols ☑ and ☒ start checked with the value "Ja".
                double boxSize = Math.Min(rect.Height - 2, 12 * Math.Max(0.7, _scale));
                var def = new FieldDefinition
                {
                    Name = label.Length > 0 ? Clean(label) : LabelFor(box, boxes) ?? "Kontrollkästchen",
                    Kind = FormFieldKind.CheckBox,
                    PageIndex = pageIndex,
                    Bounds = new RectD(rect.X + 2, rect.Y + (rect.Height - boxSize) / 2, boxSize, boxSize),
                    SourceCell = source,
                    DefaultValue = text[0] is '☑' or '☒' ? "Ja" : "",
                    ExportValue = "Ja",
                };
                Add(def, box);
                // Recorded even when the label is empty, so the text pass draws only the label, or
                // nothing, instead of the symbol.
                _checkLabels[(box.Row, box.Col)] = label;
                return;
            }

            // 3) Datenüberprüfung mit Liste
            if (_o.DataValidationLists && _validationLists.TryGetValue((box.Row, box.Col), out var items))
            {
                // The current cell text becomes the default only if it is one of the list items.
                var def = new FieldDefinition
                {
                    Name = LabelFor(box, boxes) ?? "Auswahl",
                    Kind = FormFieldKind.ComboBox,
                    PageIndex = pageIndex,
                    Bounds = Inset(rect, 1),
                    Options = items.ToList(),
                    DefaultValue = items.Contains(text) ? text : "",
                    SourceCell = source,
                    FontSize = fontSize,
                };
                Add(def, box);
                return;
            }

            // 4) Leere Zelle mit Rahmen: Eingabefeld
            if (_o.EmptyBorderedCells && text.Length == 0 && IsInputCell(box))
            {
                string? label = LabelFor(box, boxes);
                // Without a nearby label no field is made, so unlabelled bordered cells stay
                // plain.
                if (label == null) return;
                var def = new FieldDefinition
                {
                    Name = label,
                    Kind = FormFieldKind.Text,
                    PageIndex = pageIndex,
                    Bounds = Inset(rect, 1),
                    SourceCell = source,
                    FontSize = fontSize,
                    Multiline = rect.Height > 34 || (box.Cell.Style.Alignment.WrapText && rect.Height > 26),
                };
                // Matching is by substring: "Geburtsdatum" counts as a date and gets the
                // day.month.year format, and signature words turn the field into a signature
                // field. Multiline is set above for cells taller than 34 points, or wrapped cells
                // taller than 26.
                var lower = label.ToLowerInvariant();
                if (lower.Contains("unterschrift") || lower.Contains("signature") || lower.Contains("signatur"))
                    def.Kind = FormFieldKind.Signature;
                else if (lower.Contains("datum") || lower.Contains("date") || lower.Contains("geboren"))
                    def.DateFormat = "dd.MM.yyyy";
                Add(def, box);
            }
        }

        /// <summary>
        /// Shrinks the box by d on each side only when it is larger than 2d + 2 in both directions;
        /// smaller boxes keep their full size.
        /// </summary>
        private static RectD Inset(RectD r, double d) =>
            r.Width > 2 * d + 2 && r.Height > 2 * d + 2 ? r.Inflate(-d) : r;

        /// <summary>
        /// An unknown or empty type leaves a single-line text field. Options are split on ';', '|'
        /// or ',', trimmed, and blanks are dropped; for dates, the whole option string is the
        /// format instead. Checkbox and radio fields become centered squares that take the first
        /// option as their export value.
        /// </summary>
        private void ApplyType(FieldDefinition def, string type, string opts, RectD rect)
        {
            var options = opts.Split(new[] { ';', '|', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            switch (type)
            {
                case "mehrzeilig" or "text-mehrzeilig" or "multiline" or "bemerkung":
                    def.Multiline = true;
                    break;
                case "datum" or "date":
                    def.DateFormat = opts.Trim().Length > 0 ? opts.Trim() : "dd.MM.yyyy";
                    break;
                case "kontrollkästchen" or "kontrollkaestchen" or "checkbox" or "check" or "haken" or "ja/nein" or "janein":
                    def.Kind = FormFieldKind.CheckBox;
                    double boxSize = Math.Min(rect.Height - 2, 12 * Math.Max(0.7, _scale));
                    def.Bounds = new RectD(rect.X + (rect.Width - boxSize) / 2, rect.Y + (rect.Height - boxSize) / 2, boxSize, boxSize);
                    def.ExportValue = options.FirstOrDefault() ?? "Ja";
                    break;
                case "optionsfeld" or "radio" or "option":
                    def.Kind = FormFieldKind.RadioButton;
                    double rb = Math.Min(rect.Height - 2, 12 * Math.Max(0.7, _scale));
                    def.Bounds = new RectD(rect.X + (rect.Width - rb) / 2, rect.Y + (rect.Height - rb) / 2, rb, rb);
                    def.ExportValue = options.FirstOrDefault() ?? "Option";
                    break;
                case "liste" or "list" or "combo" or "dropdown" or "auswahlliste" or "auswahl":
                    def.Kind = FormFieldKind.ComboBox;
                    def.Options = options;
                    break;
                case "unterschrift" or "signatur" or "signature" or "sig":
                    def.Kind = FormFieldKind.Signature;
                    break;
                case "zahl" or "number" or "text" or "textfeld":
                    break;
            }
        }

        /// <summary>
        /// A bottom border, or borders on top, left and right, mark an empty cell as an input. The
        /// exceptions are a heading underline (a double, medium or thick bottom with no top or left
        /// border) and part of a separator row. Without borders, a solid non-white fill also
        /// counts.
        /// </summary>
        private bool IsInputCell(CellBox box)
        {
            var b = box.Cell.Style.Border;
            var rb = box.IsMerged ? _ws.Cell(box.LastRow, box.LastCol).Style.Border : b;

            bool hasBottom = rb.BottomBorder != XLBorderStyleValues.None;
            bool heavyBottom = hasBottom
                && rb.BottomBorder is XLBorderStyleValues.Double or XLBorderStyleValues.Medium or XLBorderStyleValues.Thick;

            // Kräftige Unterlinie ohne weiteren Rahmen → Linie einer Überschrift
            if (heavyBottom && b.TopBorder == XLBorderStyleValues.None && b.LeftBorder == XLBorderStyleValues.None)
                return false;

            // Waagerechter Strich über die ganze Zeile → Trennlinie
            if (hasBottom && b.TopBorder == XLBorderStyleValues.None && IsSeparatorRow(box.Row))
                return false;

            bool boxed = b.TopBorder != XLBorderStyleValues.None && b.LeftBorder != XLBorderStyleValues.None
                         && rb.RightBorder != XLBorderStyleValues.None;
            if (hasBottom || boxed) return true;

            // Farbig gefüllte Zelle ohne Rahmen gilt auch als Eingabefeld
            var fill = box.Cell.Style.Fill;
            if (fill.PatternType == XLFillPatternValues.Solid)
            {
                uint? argb = ExcelColor.ToArgb(fill.BackgroundColor, _theme);
                if (argb is { } a && (a & 0xFFFFFF) != 0xFFFFFF) return true;
            }
            return false;
        }

        /// <summary>
        /// A row is a separator when every cell in the column range is empty, there are at least 3
        /// columns, and at most one column lacks a bottom border. With 10 columns, 9 underlined
        /// qualify and 8 do not. Any text ends the check early.
        /// </summary>
        private bool IsSeparatorRow(int row)
        {
            int total = 0, ruled = 0;
            for (int c = _c1; c <= _c2; c++)
            {
                var cell = _ws.Cell(row, c);
                if (SafeText(cell).Length > 0) return false;
                total++;
                if (cell.Style.Border.BottomBorder != XLBorderStyleValues.None) ruled++;
            }
            return total >= 3 && ruled >= total - 1;
        }

        /// <summary>Beschriftung eines Feldes: links in derselben Zeile, sonst die letzte Zelle der Zeile darüber.</summary>
        private string? LabelFor(CellBox box, List<(CellBox box, RectD rect)> boxes)
        {
            // Gleiche Zeile links (in ggf. mehrere Spalten reichende Zellen einbeziehend)
            for (int c = box.Col - 1; c >= Math.Max(_c1, box.Col - 3); c--)
            {
                // Looks up to three columns to the left, using whichever box covers that column so
                // merged labels are found. A field cell in between ends this search; empty or
                // numeric text is passed over.
                var other = boxes.FirstOrDefault(b => b.box.Row == box.Row && b.box.Col <= c && b.box.LastCol >= c);
                if (other.box == null) continue;
                if (_fieldCells.Contains((other.box.Row, other.box.Col))) break;
                if (other.box.Text.Length > 0 && !IsNumeric(other.box.Text)) return Clean(other.box.Text);
            }
            // Nächste Zeile darüber mit Text
            var above = boxes.FirstOrDefault(b => b.box.Col <= box.Col && b.box.LastCol >= box.Col
                                                  && b.box.LastRow == box.Row - 1);
            // Next, the box on this page that covers this column and ends on the row just above is
            // used if its text has at most 40 characters, is not a field and is not numeric.
            if (above.box != null && above.box.Text.Length > 0 && above.box.Text.Length <= 40
                && !_fieldCells.Contains((above.box.Row, above.box.Col)) && !IsNumeric(above.box.Text))
                return Clean(above.box.Text);
            // Letzte besetzte Zeile, auch wenn mehrere Zeilen höher
            for (int r = box.Row - 2; r >= Math.Max(_r1, box.Row - 30); r--)
            {
                // Finally, the same column is read from the sheet for up to 30 rows above,
                // starting two rows up, with no page, length or field check.
                string t = SafeText(_ws.Cell(r, box.Col));
                if (t.Length > 0 && !IsNumeric(t)) return Clean(t);
            }
            return null;
        }

        /// <summary>
        /// Parsed with the current culture and any number style, so under a German culture
        /// "1.234,5" counts as numeric.
        /// </summary>
        private static bool IsNumeric(string s) =>
            double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out _);

        /// <summary>
        /// "Vorname:*" becomes "Vorname". Labels are cut to 60 characters, and an empty result
        /// becomes "Feld".
        /// </summary>
        private static string Clean(string label)
        {
            // Zeilenumbrüche durch Leerzeichen ersetzen
            string t = label.Replace('\n', ' ').Trim().TrimEnd(':', '*', '.', ' ').Trim();
            if (t.Length > 60) t = t[..60].Trim();
            return t.Length > 0 ? t : "Feld";
        }

        /// <summary>
        /// Periods become underscores, because PDF field names use periods to separate name levels.
        /// A repeated name gets a counter, giving "Name", "Name 2", "Name 3", while radio buttons
        /// keep their name as given. All cells of the block are marked, starting from its first row
        /// on this page.
        /// </summary>
        private void Add(FieldDefinition def, CellBox box)
        {
            def.Name = def.Name.Replace('.', '_');
            if (def.Kind != FormFieldKind.RadioButton)
            {
                string baseName = def.Name;
                int n = 2;
                while (_fields.Any(f => f.Name == def.Name)) def.Name = $"{baseName} {n++}";
            }
            _fields.Add(def);
            for (int r = box.Row; r <= box.LastRow; r++)
                for (int c = box.Col; c <= box.LastCol; c++)
                    _fieldCells.Add((r, c));
        }
    }
}
