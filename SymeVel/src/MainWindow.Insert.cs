/*
 * Starts the interactive tools for placing images, stamps and quick text on pages, switches
 * between fill and design mode, moves form data in and out of Excel or CSV, and edits pages. The
 * placement tools build an object, park it in Viewer.Defaults as the pending item, set the
 * matching ToolMode, sync the buttons and status line, and focus the viewer so the next click
 * places it. Page and form handlers work on _session and TargetPages(), and most return at once
 * when no document is open. Handlers that read or change field values call CommitPendingEdits
 * first, so input that is still being typed is included. File insertion sends each file through
 * RunWithErrors, with a password retry loop for PDFs and optional page ranges parsed by
 * ParsePageRange.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;
using SymeVel.Dialogs;
using SymeVel.Services;
using SymeVel.Viewer;

namespace SymeVel;

/// <summary>Text-/Stempel-/Bild-Platzieren und das Einfügen von PDFs, leeren Seiten und Bildern.</summary>
public partial class MainWindow
{
    // ===== Hinzufügen =====

    private void BeginPlaceImage(PendingImage img)
    {
        // Placement only works in fill mode, so the designer is left first; SetDesignMode also
        // commits pending edits.
        if (Viewer.DesignMode) SetDesignMode(false);
        // The image goes to the viewer through Defaults, and the tool switch below makes the next
        // click or drag place it.
        Viewer.Defaults.PendingImage = img;
        Viewer.Tool = ToolMode.PlaceImage;
        SyncToolButtons();
        SetStatus(img.IsSignature ? "Unterschrift: Klicken zum Platzieren oder Rahmen ziehen · Esc bricht ab" : "Bild: Klicken zum Platzieren oder Rahmen ziehen · Esc bricht ab");
        // Focusing the viewer sends the next input, such as the Esc named in the status text, to
        // the viewer.
        Viewer.Focus();
    }

    private void RebuildStampMenu()
    {
        // The menu is cleared before it is refilled, so calling this again does not duplicate
        // entries.
        StampMenu.Items.Clear();
        foreach (var (text, color) in Stamps)
        {
            // The header is upper-cased to match how stamps are measured and shown, and it is
            // drawn in a lightened tint of the stamp color.
            var item = new System.Windows.Controls.MenuItem { Header = text.ToUpperInvariant(), Foreground = Wpf.Brush(Lighten(color), 255) };
            // The date for "Eingegangen" is read when the item is clicked, not when the menu is
            // built, so a menu left open over midnight still stamps the current day.
            item.Click += (_, _) => BeginStamp(text == "Eingegangen" ? $"{text} {DateTime.Today:dd.MM.yyyy}" : text, color);
            StampMenu.Items.Add(item);
        }
        StampMenu.Items.Add(new System.Windows.Controls.Separator());
        var custom = new System.Windows.Controls.MenuItem { Header = "Eigener Stempel …" };
        custom.Click += (_, _) =>
        {
            string? txt = InputDialog.Show(this, "Eigener Stempel", "Stempeltext:", "Bezahlt");
            // Blank input or a cancelled dialog places nothing; custom stamps always get the fixed
            // color 0x7C3AED.
            if (!string.IsNullOrWhiteSpace(txt)) BeginStamp(txt, 0x7C3AEDU);
        };
        StampMenu.Items.Add(custom);
    }

    /// <summary>
    /// The alpha byte is set to make a fully opaque ARGB value for the tint step, and the mask
    /// strips it again so the result is plain 24-bit RGB like the input.
    /// </summary>
    private static uint Lighten(uint c) => Controls.ColorMath.ApplyTint(c | 0xFF000000U, 0.35) & 0xFFFFFFU;

    private void BeginStamp(string text, uint color)
    {
        if (_session == null) return;
        var obj = new TextObject
        {
            Text = text, IsStamp = true, Bold = true, FontFamily = "Arial", FontSize = 20, Color = color,
            BorderColor = color, BorderWidth = 2.5, CornerRadius = 5, Align = TextAlign.Center, Padding = 5
        };
        // The extra 30 units widen the stamp beyond its measured text.
        SizeTextToContent(obj, 30);
        PlaceText(obj, "Stempel: Klicken zum Platzieren · Esc bricht ab");
    }

    private void SizeTextToContent(TextObject t, double extra)
    {
        // With a 2000-unit wrap width, normal stamp and quick texts are measured as a single line.
        const double maxW = 2000;
        // Stamp text is measured in upper case because that is how stamps are shown, so the box
        // fits the wider capitals.
        var ft = ObjectVisual.CreateText(t, t.IsStamp ? t.Text.ToUpperInvariant() : t.Text, maxW,
            System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // The border only adds to the size when a border color is set.
        double bw = t.BorderColor.HasValue ? t.BorderWidth : 0;
        // The box is the text size plus padding and border on both sides, plus the extra on the
        // width and 8 (stamps) or 2 (text) on the height. For example, a stamp with padding 5 and
        // border 2.5 whose text measures 100 × 24 gets 100 + 15 + 30 = 145 by 24 + 15 + 8 = 47.
        t.Bounds = new RectD(0, 0, ft.WidthIncludingTrailingWhitespace + 2 * (t.Padding + bw) + extra, ft.Height + 2 * (t.Padding + bw) + (t.IsStamp ? 8 : 2));
    }

    /// <summary>
    /// Stamps and plain quick texts share this path: both become the pending stamp object and are
    /// placed with ToolMode.Stamp.
    /// </summary>
    private void PlaceText(TextObject t, string hint)
    {
        if (Viewer.DesignMode) SetDesignMode(false);
        Viewer.Defaults.PendingStamp = t;
        Viewer.Tool = ToolMode.Stamp;
        SyncToolButtons();
        SetStatus(hint);
        Viewer.Focus();
    }

    private TextObject QuickText(string text, string? family = null, double size = 0)
    {
        // An empty family or a size of zero or less falls back to the viewer's current text
        // defaults.
        var obj = new TextObject { Text = text, FontFamily = string.IsNullOrEmpty(family) ? Viewer.Defaults.FontFamily : family!,
            FontSize = size > 0 ? size : Viewer.Defaults.FontSize, Color = Viewer.Defaults.TextColor, Padding = 1 };
        // Padding 1 and an extra of 4 keep quick text boxes tight around the text, unlike stamps.
        SizeTextToContent(obj, 4);
        return obj;
    }

    private void OnInsertDate(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        // The date is fixed when the command runs and placed as ordinary quick text.
        PlaceText(QuickText(DateTime.Today.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture)), "Datum: Klicken zum Platzieren");
    }

    private void OnInsertName(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        // The dialog is prefilled with the last stored text.
        string? txt = InputDialog.Show(this, "Name / Text", "Einzufügender Text:", _settings.AuthorName);
        if (string.IsNullOrWhiteSpace(txt)) return;
        // Only non-blank input is stored, so cancelling keeps the previous value for next time.
        _settings.AuthorName = txt!; _settings.Save();
        PlaceText(QuickText(txt!), "Text: Klicken zum Platzieren");
    }

    private void OnInsertCheck(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        // The check mark uses a symbol font at size 16, whatever the default text settings are.
        var obj = QuickText("✓", "Segoe UI Symbol", 16);
        obj.Bold = true;
        PlaceText(obj, "Häkchen: Klicken zum Platzieren");
    }

    // ===== Ausfüllen / Designer =====

    private void SetDesignMode(bool on)
    {
        // Without a document nothing changes, including the toggle buttons.
        if (_session == null) return;
        // Edits still in progress are committed before the viewer changes mode, so they are not
        // lost in the switch.
        CommitPendingEdits();
        Viewer.DesignMode = on;
        // The two mode toggles are kept opposite, so exactly one shows as checked.
        ModeFillBtn.IsChecked = !on;
        ModeDesignBtn.IsChecked = on;
        // Field-drawing tools only make sense in the designer, so leaving it falls back to the
        // select tool.
        if (!on && Viewer.Tool.IsFieldTool()) Viewer.Tool = ToolMode.Select;
        SyncToolButtons();
        SetStatus(on ? "Formular-Designer: Felder anlegen, verschieben und bearbeiten" : "Ausfüllmodus: Felder anklicken und ausfüllen");
    }

    private void OnModeFill(object sender, RoutedEventArgs e) => SetDesignMode(false);
    private void OnModeDesign(object sender, RoutedEventArgs e)
    {
        // A click would already have checked the toggle, so it is unchecked again when no document
        // is open.
        if (_session == null) { ModeDesignBtn.IsChecked = false; SetStatus("Bitte zuerst ein PDF öffnen oder ein neues anlegen."); return; }
        SetDesignMode(true);
    }

    private void OnHighlightFields(object sender, RoutedEventArgs e)
    {
        // An undetermined toggle state counts as off.
        _settings.HighlightFields = HighlightFieldsToggle.IsChecked.GetValueOrDefault();
        _settings.Save();
        Viewer.HighlightFields = _settings.HighlightFields;
    }

    private void OnResetForm(object sender, RoutedEventArgs e)
    {
        // With no fields there is nothing to reset, so no confirmation is shown.
        if (_session == null || !_session.ActiveFields.Any()) return;
        if (!Confirm("Formular zurücksetzen", "Alle eingegebenen Werte löschen? (Strg+Z macht das rückgängig)")) return;
        // Committing first makes values still being typed part of the reset.
        CommitPendingEdits();
        _session.ResetForm();
        SetStatus("Formular zurückgesetzt.");
    }

    private void OnNextRequired(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        CommitPendingEdits();
        // Candidates are required, empty fields that can be written to.
        var missing = _session.ActiveFields.Where(f => f.IsRequired && f.IsEmpty && !f.IsReadOnly)
            .OrderBy(f => f.Widgets.Select(w => _session.IndexOf(w.Page)).Where(i => i >= 0).DefaultIfEmpty(int.MaxValue).Min())
            .ThenBy(f => f.Widgets[0].Bounds.Y).ToList();
        if (missing.Count == 0) { SetStatus("Alle Pflichtfelder sind ausgefüllt. ✓"); return; }
        // The field must be fillable, so the designer is left before focusing it.
        if (Viewer.DesignMode) SetDesignMode(false);
        FocusField(missing[0]);
        // The tooltip is shown when present, otherwise the field name.
        SetStatus($"{missing.Count} Pflichtfeld(er) offen · „{(missing[0].Tooltip.Length > 0 ? missing[0].Tooltip : missing[0].Name)}“");
    }

    /// <summary>Neues Formular aus einer Excel-Tabelle: Layout wählen, Tabelle übernehmen – fertig.</summary>
    private void OnFormFromExcel(object sender, RoutedEventArgs e) => ShowExcelFormDialog(null);

    private void ShowExcelFormDialog(string? path)
    {
        // A null path means no file was given, so one is chosen here; a given path skips the file
        // dialog.
        if (path == null)
        {
            var dlg = new OpenFileDialog { Title = "Excel-Tabelle als Vorlage wählen", Filter = "Excel-Arbeitsmappen (*.xlsx;*.xlsm)|*.xlsx;*.xlsm" };
            if (dlg.ShowDialog(this) != true) return;
            path = dlg.FileName;
        }
        var result = ExcelFormDialog.Show(this, path);
        if (result == null) return;
        // The current document is only given up after the Excel dialog succeeds, so cancelling it
        // keeps the open document.
        if (!ConfirmDiscard()) return;
        RunWithErrors("Formular erstellen", () =>
        {
            string fileName = Path.GetFileNameWithoutExtension(path) + ".pdf";
            // The new document takes the Excel file's name with a .pdf extension.
            var session = PdfSession.FromBytes(result.Result.Pdf, fileName);
            // Fields are built against the pages of the new session, so they are created only
            // after it is loaded from the bytes.
            var fields = result.Result.CreateFields(session.Pages);
            session.AddFields(fields, "Felder aus Excel");
            session.History.Clear();           // frisches Formular startet ohne Rückgängig-Verlauf
            // Marking it dirty makes the new form count as unsaved, since it has no file yet.
            session.MarkDirty();
            LoadSession(session);
            Ribbon.SelectedIndex = 4;          // FORMULAR
            SetStatus($"Formular aus „{Path.GetFileName(path)}“ erstellt · {fields.Count} Felder · Speichern nicht vergessen");
            if (result.OpenDesigner) SetDesignMode(true);
            if (result.ContinueWithMailMerge)
                Dispatcher.BeginInvoke(new Action(() => OnMailMerge(this, new RoutedEventArgs())));
        });
    }

    /// <summary>Serienbrief: je Datensatz ein eigenes Formular-PDF erzeugen.</summary>
    private void OnMailMerge(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        CommitPendingEdits();
        // Mail merge needs at least one field of an editable kind; other fields alone do not
        // count.
        if (!_session.ActiveFields.Any(f => f.Kind.IsEditableKind()))
        { ShowError("Dieses Dokument hat keine ausfüllbaren Formularfelder.\n\nLegen Sie zuerst Felder an (FORMULAR → Felder bearbeiten) oder erstellen Sie ein Formular aus Excel."); return; }
        MailMergeDialog.Show(this, _session, _settings);
    }

    private void OnImportData(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        var dlg = new OpenFileDialog { Title = "Formulardaten importieren", Filter = "Excel oder CSV (*.xlsx;*.csv)|*.xlsx;*.xlsm;*.csv;*.txt" };
        if (dlg.ShowDialog(this) != true) return;
        RunWithErrors("Import", () =>
        {
            var data = Core.Forms.DataTableSource.Load(dlg.FileName);
            // An empty table stops the import with an error message through RunWithErrors.
            if (data.Rows.Count == 0) throw new InvalidDataException("Die Tabelle enthält keine Datenzeilen (Zeile 1 = Feldnamen, Zeile 2 = Werte).");
            int row = 0;
            // A prompt appears only when there are several records; with one record row 0 is used.
            if (data.Rows.Count > 1)
            {
                string? s = InputDialog.Show(this, "Datensatz wählen",
                    $"Die Tabelle enthält {data.Rows.Count} Datensätze. Welchen übernehmen? (1–{data.Rows.Count})", "1",
                    v => int.TryParse(v, out int r) && r >= 1 && r <= data.Rows.Count ? null : "Bitte eine gültige Nummer eingeben.");
                // Cancelling the prompt leaves the form unchanged and shows no status.
                if (s == null) return;
                // The 1-based number becomes a row index, so entering 3 takes row 2.
                row = int.Parse(s) - 1;
            }
            // The count returned is used to tell the user whether any columns matched field names.
            int n = Core.Forms.FormDataExchange.Import(_session, data, row);
            SetStatus(n == 0 ? "Keine passenden Spalten gefunden (Spaltennamen müssen den Feldnamen entsprechen)." : $"{n} Feld(er) übernommen.");
        });
    }

    private void OnExportData(object sender, RoutedEventArgs e)
    {
        if (_session == null || !_session.ActiveFields.Any()) return;
        CommitPendingEdits();
        var dlg = new SaveFileDialog { Title = "Formulardaten exportieren", Filter = "Excel-Arbeitsmappe (*.xlsx)|*.xlsx|CSV (Semikolon) (*.csv)|*.csv", FileName = Path.GetFileNameWithoutExtension(_session.DisplayName) + "_Daten.xlsx" };
        if (dlg.ShowDialog(this) != true) return;
        RunWithErrors("Export", () =>
        {
            // CSV is chosen either by the second filter or by a .csv extension; every other name
            // is written as Excel.
            if (dlg.FilterIndex == 2 || dlg.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                Core.Forms.FormDataExchange.ExportCsv(_session, dlg.FileName);
            else Core.Forms.FormDataExchange.ExportExcel(_session, dlg.FileName);
            SetStatus("Formulardaten exportiert: " + Path.GetFileName(dlg.FileName));
        });
    }

    // ===== Seiten bearbeiten =====

    private void OnRotateLeft(object sender, RoutedEventArgs e) => RotateTargets(-90);
    private void OnRotateRight(object sender, RoutedEventArgs e) => RotateTargets(90);

    /// <summary>
    /// The delta is in degrees: -90 turns left, 90 turns right.
    /// </summary>
    private void RotateTargets(int delta)
    {
        if (_session == null) return;
        var targets = TargetPages();
        _session.RotatePages(targets, delta);
        SetStatus(targets.Count == 1 ? "Seite gedreht." : $"{targets.Count} Seiten gedreht.");
    }

    private void OnDeletePages(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        var targets = TargetPages();
        if (targets.Count == 0) return;
        // At least one page has to remain, so selecting all pages is refused.
        if (targets.Count >= _session.Pages.Count) { ShowError("Es kann nicht jede Seite gelöscht werden – mindestens eine muss erhalten bleiben."); return; }
        // Only deleting several pages asks first; a single page goes at once.
        if (targets.Count > 1 && !Confirm("Seiten löschen", $"{targets.Count} Seiten löschen?")) return;
        _session.DeletePages(targets);
        SetStatus(targets.Count == 1 ? "Seite gelöscht (Strg+Z stellt sie wieder her)." : $"{targets.Count} Seiten gelöscht.");
    }

    private void OnInsertBlankPage(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        // Clamping keeps the index valid if the viewer's page index is out of range.
        int idx = Math.Clamp(Viewer.CurrentPageIndex, 0, _session.Pages.Count - 1);
        var src = _session.Pages[idx];
        // The blank page copies the size of the current page and goes right after it.
        var blank = _session.InsertBlankPage(idx + 1, src.Geometry.Width, src.Geometry.Height);
        Viewer.GoToPage(_session.IndexOf(blank));
    }

    private void OnDuplicatePages(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        _session.DuplicatePages(TargetPages());
    }

    private void OnMovePagesUp(object sender, RoutedEventArgs e) => MoveTargets(-1);
    private void OnMovePagesDown(object sender, RoutedEventArgs e) => MoveTargets(+1);

    private void MoveTargets(int dir)
    {
        if (_session == null) return;
        var targets = TargetPages();
        if (targets.Count == 0) return;
        // The first and last targets mark the block, so the move is based on its two ends.
        int first = _session.IndexOf(targets[0]), last = _session.IndexOf(targets[^1]);
        // A block already at the top cannot move up, and one at the bottom cannot move down.
        if (dir < 0 && first == 0 || dir > 0 && last == _session.Pages.Count - 1) return;
        // The insert index is counted in the current order: moving up puts the block before the
        // page just above it; moving down uses last + 2 to put it after the page just below. For
        // example, targets at 1 and 2 moved down give 4.
        int insertBefore = dir < 0 ? first - 1 : last + 2;
        _session.MovePages(targets, insertBefore);
        // The viewer follows the moved block to its new position.
        Viewer.GoToPage(_session.IndexOf(targets[0]));
    }

    private void OnInsertPdf(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        var dlg = new OpenFileDialog { Title = "PDF einfügen", Filter = "PDF und Bilder|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|PDF (*.pdf)|*.pdf", Multiselect = true };
        if (dlg.ShowDialog(this) != true) return;
        // Files go after the current page, clamped to 0..page count; a page range is only asked
        // for when exactly one file is chosen.
        InsertFilesAsPages(dlg.FileNames, Math.Clamp(Viewer.CurrentPageIndex + 1, 0, _session.Pages.Count), askRange: dlg.FileNames.Length == 1);
    }

    private void OnInsertImagePage(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        var dlg = new OpenFileDialog { Title = "Bild als Seite einfügen", Filter = "Bilder (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff", Multiselect = true };
        if (dlg.ShowDialog(this) != true) return;
        InsertFilesAsPages(dlg.FileNames, Math.Clamp(Viewer.CurrentPageIndex + 1, 0, _session.Pages.Count));
    }

    private void InsertFilesAsPages(IReadOnlyList<string> files, int index, bool askRange = false)
    {
        if (_session == null) return;
        // The running index moves forward after each file, so several files keep the order they
        // were chosen in.
        int inserted = 0;
        foreach (var file in files)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // When RunWithErrors returns false, the remaining files are skipped.
            if (!RunWithErrors("„" + Path.GetFileName(file) + "“ einfügen", () =>
            {
                if (ext == ".pdf")
                {
                    byte[] bytes = File.ReadAllBytes(file);
                    string? pw = null;
                    // The loop repeats the load with each newly entered password until it succeeds
                    // or the user cancels.
                    while (true)
                    {
                        try
                        {
                            // Seitenanzahl abfragen
                            using (var probe = PdfiumDocument.Load(bytes, pw, true))
                            {
                                IReadOnlyList<int>? src = null;
                                // A range is only asked for when the PDF has more than one page.
                                if (askRange && probe.PageCount > 1)
                                {
                                    string? s = InputDialog.Show(this, "Seiten einfügen", $"„{Path.GetFileName(file)}“ hat {probe.PageCount} Seiten.\nWelche einfügen? (leer = alle, z. B. 1-3, 5)", "",
                                        v => v.Trim().Length == 0 || ParsePageRange(v, probe.PageCount) != null ? null : "Ungültige Angabe. Beispiel: 1-3, 5, 8-10");
                                    // Cancelling the range skips this file.
                                    if (s == null) return;   // abbrechen
                                    // Empty input means all pages, which is passed on as null.
                                    src = s.Trim().Length == 0 ? null : ParsePageRange(s, probe.PageCount);
                                }
                                var entries = _session.InsertDocument(bytes, pw, Path.GetFileName(file), index, src);
                                index += entries.Count; inserted += entries.Count;
                                // Success leaves the retry loop and skips the image path below.
                                return;
                            }
                        }
                        catch (PdfPasswordException)
                        {
                            // The dialog is told whether a password has already been tried, so a
                            // retry can be shown as such.
                            pw = PasswordDialog.Show(this, Path.GetFileName(file), pw != null);
                            if (pw == null) return;
                        }
                    }
                }
                // Bild / TIFF: als Seite einfügen
                byte[] imgBytes = ImageLoader.LoadAsPdfCompatible(file);
                _session.InsertImagePage(imgBytes, Path.GetFileName(file), index); index++; inserted++;
            })) break;
        }
        if (inserted > 0)
        {
            SetStatus($"{inserted} Seite(n) eingefügt.");
            // The viewer jumps to the first page inserted: with index 3 and 2 pages inserted,
            // index is 5 and 5 − 2 = 3.
            Viewer.GoToPage(Math.Max(0, index - inserted));
        }
    }

    /// <summary>„1-3, 5, 8-10“ (1-basiert, Bereiche ggf. rückwärts) → 0-basierte Indizes. null = unbrauchbar.</summary>
    internal static List<int>? ParsePageRange(string text, int pageCount)
    {
        var result = new List<int>();
        // Commas and semicolons both separate entries, and empty entries are dropped.
        foreach (string raw in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = raw.Split('-', StringSplitOptions.TrimEntries);
            if (parts.Length == 1 && int.TryParse(parts[0], out int single))
            {
                // One page number outside 1..pageCount makes the whole input invalid.
                if (single < 1 || single > pageCount) return null;
                result.Add(single - 1);
            }
            else if (parts.Length == 2)
            {
                // An open start such as "-3" means from page 1, and an open end such as "5-" means
                // up to the last page; text that is not a number becomes -1 and is rejected below.
                int a = parts[0].Length == 0 ? 1 : int.TryParse(parts[0], out int va) ? va : -1;
                int b = parts[1].Length == 0 ? pageCount : int.TryParse(parts[1], out int vb) ? vb : -1;
                if (a < 1 || b < 1 || a > pageCount || b > pageCount) return null;
                // A reversed range such as "5-3" gives 4, 3, 2. Duplicates are kept, so "1-3, 5"
                // on 10 pages gives 0, 1, 2, 4.
                if (a <= b) for (int i = a; i <= b; i++) result.Add(i - 1);
                else for (int i = a; i >= b; i--) result.Add(i - 1);
            }
            else return null;
        }
        // Input with no usable entry counts as invalid.
        return result.Count == 0 ? null : result;
    }

    private void OnExtractPages(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        CommitPendingEdits();
        var targets = TargetPages();
        string defaultRange = targets.Count == 1 ? $"Seite {_session.IndexOf(targets[0]) + 1}" : $"{targets.Count} Seiten";
        string? range = InputDialog.Show(this, "Seiten extrahieren", "Welche Seiten sollen in eine neue PDF? (Standard: " + defaultRange + ")",
            string.Join(", ", targets.Select(p => _session.IndexOf(p) + 1)),
            s => ParsePageRange(s, _session.Pages.Count) != null ? null : "Ungültige Angabe. Beispiel: 1-3, 5");
        if (range == null) return;
        // The validator has already accepted this text, so the result is not null.
        var indexes = ParsePageRange(range, _session.Pages.Count)!;
        // Pages named twice are written once, in the order they were entered.
        var selected = indexes.Distinct().Select(i => _session.Pages[i]).ToList();
        string? path = AskSavePath("Seiten als neue PDF speichern", Path.GetFileNameWithoutExtension(_session.DisplayName) + "_Auszug.pdf");
        if (path == null) return;
        RunWithErrors("Extrahieren", () =>
        {
            var opt = CreateSaveOptions();
            opt.Pages = selected;
            // Only the chosen pages are written into the new file.
            PdfSession.WriteFileAtomic(path, _session.WriteToBytes(opt));
            SetStatus($"{selected.Count} Seite(n) gespeichert: {Path.GetFileName(path)}");
        });
    }

    private void OnSplitPages(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        CommitPendingEdits();
        var dlg = new OpenFolderDialog { Title = "Zielordner für die einzelnen Seiten" };
        // The folder dialog starts next to the open file when it has one.
        if (_session.FilePath != null) dlg.InitialDirectory = Path.GetDirectoryName(_session.FilePath);
        if (dlg.ShowDialog(this) != true) return;
        string stem = Path.GetFileNameWithoutExtension(_session.DisplayName);
        RunWithErrors("Aufteilen", () =>
        {
            // The wait cursor is reset in finally, so an error does not leave it showing.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                int n = 0;
                // The pages are copied to a list before the loop, and each one is written as its
                // own file.
                foreach (var page in _session.Pages.ToList())
                {
                    n++;
                    var opt = CreateSaveOptions();
                    opt.Pages = new[] { page };
                    // Numbers have three digits, so a document named Bericht gives
                    // Bericht_Seite_001.pdf, and files sort in page order.
                    PdfSession.WriteFileAtomic(Path.Combine(dlg.FolderName, $"{stem}_Seite_{n:000}.pdf"), _session.WriteToBytes(opt));
                }
                SetStatus($"{n} Dateien in „{dlg.FolderName}“ gespeichert.");
            }
            finally { Mouse.OverrideCursor = null; }
        });
    }
}
