/*
 * Builds fillable PDF forms from Excel sheets, imports one data record into the open form, exports
 * field values to CSV or Excel, and fills the form once per row of a data table (mail merge). Each
 * action picks a file or folder and reads input through a local copy. Some actions then show an
 * options dialog built as a StackPanel. Failures are reported through ShowError instead of being
 * rethrown. Import, export and merge work on the shared _session and quietly return when none is
 * open. Generation and merge run on Task.Run, after all dialog controls have been read on the UI
 * thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Peldevio.Ui;
using SymeVel.App.Services;
using SymeVel.Core.Forms;
using SymeVel.Core.Model;
using SymeVel.Core.Session;

namespace SymeVel.App;

/// <summary>Hauptbedienoberfläche.</summary>
public sealed partial class MainView : UserControl
{
    /// <summary>
    /// A file passed in skips the picker, and a null file opens it; cancelling the picker ends the
    /// action.
    /// </summary>
    private async Task FormFromExcelAsync(IStorageFile? file)
    {
        if (file == null)
            file = await PickFileAsync("Excel-Tabelle als Vorlage wählen", ExcelType);
        if (file == null) return;
        List<string> sheets;
        string path;
        try
        {
            // The generator reads from a path, so the picked file is first copied locally; the
            // same path is used again for generation.
            path = await LocalCopyAsync(file);
            sheets = ExcelFormGenerator.GetSheetNames(path);
        }
        catch (Exception ex)
        {
            // A read failure ends the action before the options dialog appears.
            await ShowError($"„{file.Name}“ konnte nicht gelesen werden.\n\n{ex.Message}"); return;
        }

        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(new TextBlock
        {
            Text = "Aus dem Tabellenblatt wird ein ausfüllbares PDF: Zellen mit Schrift, Füllung und Rahmen; Felder werden automatisch erkannt (Platzhalter wie {{Name}}, {{Datum:datum}}, {{Zustimmung:check}}, leere umrandete Zellen neben einer Beschriftung, Auswahllisten aus der Datenüberprüfung).",
            TextWrapping = TextWrapping.Wrap
        }.Dim());
        content.Children.Add(new TextBlock { Text = "Tabellenblatt" }.Dim().With(m => m.Margin = new Thickness(0, 6, 0, 0)));
        // The first sheet is preselected; if no item is selected, SelectedItem as string gives a
        // null SheetName.
        var sheet = new ComboBox { ItemsSource = sheets, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Left };
        content.Children.Add(sheet);
        var placeholders = new CheckBox { Content = "Platzhalter {{…}} als Felder", IsChecked = true };
        var bordered = new CheckBox { Content = "Leere umrandete/farbige Zellen als Felder", IsChecked = true };
        var lists = new CheckBox { Content = "Datenüberprüfung (Liste) als Auswahlliste", IsChecked = true };
        var checks = new CheckBox { Content = "☐-Zellen als Kontrollkästchen", IsChecked = true };
        var fit = new CheckBox { Content = "Auf Seitenbreite einpassen", IsChecked = true };
        foreach (var c in new CheckBox[] { placeholders, bordered, lists, checks, fit }) content.Children.Add(c);
        content.Children.Add(new TextBlock { Text = "Ausrichtung" }.Dim().With(m => m.Margin = new Thickness(0, 6, 0, 0)));
        var orient = new ComboBox { ItemsSource = new[] { "Automatisch", "Hochformat", "Querformat" }, SelectedIndex = 0 };
        content.Children.Add(orient);
        var openDesigner = new CheckBox
        {
            Content = "Danach Felder im Designer prüfen",
            IsChecked = false, Margin = new Thickness(0, 6, 0, 0)
        };
        content.Children.Add(openDesigner);

        // ShowAsync returns the index of the chosen button, so anything other than 0 (Erstellen),
        // including cancel index 1, aborts.
        if (await Dialogs.ShowAsync("Formular aus Excel", content, new[] { "Erstellen", "Abbrechen" },
                defaultAction: 0, cancelAction: 1, minWidth: 560) != 0)
            return;
        // The discard question comes only after the options were accepted, so cancelling the
        // dialog leaves the current document untouched.
        if (!await ConfirmDiscardAsync()) return;
        try
        {
            // Control values are read here on the UI thread, so the background task below only
            // receives plain option values.
            var options = new ExcelFormOptions
            {
                SheetName = sheet.SelectedItem as string,
                PlaceholderFields = placeholders.IsChecked == true,
                EmptyBorderedCells = bordered.IsChecked == true,
                DataValidationLists = lists.IsChecked == true,
                CheckboxSymbols = checks.IsChecked == true,
                FitToWidth = fit.IsChecked == true,
                Orientation = orient.SelectedIndex == 1 ? PageOrientationMode.Portrait
                    : orient.SelectedIndex == 2 ? PageOrientationMode.Landscape : PageOrientationMode.Auto
            };
            var result = await Task.Run(() => ExcelFormGenerator.Generate(path, options));
            // The PDF name takes the Excel file's base name, e.g. "Budget.xlsx" becomes
            // "Budget.pdf".
            string name = Path.GetFileNameWithoutExtension(file.Name) + ".pdf";
            var session = PdfSession.FromBytes(result.Pdf, name, null);
            // Fields are built against the loaded session's pages, so the PDF must be opened
            // before they can be created.
            var fields = result.CreateFields(session.Pages);
            session.AddFields(fields, "Felder aus Excel");
            // Clearing the history leaves no undo step back to a PDF without fields. MarkDirty
            // flags the new document as unsaved.
            session.History.Clear();
            session.MarkDirty();
            LoadSession(session, null);
            SelectTab("Formular");
            SetStatus($"Formular aus „{file.Name}“ erstellt · {fields.Count} Felder · Speichern nicht vergessen");
            // Generator warnings are shown only after the new form is loaded, so the user sees
            // them next to the result.
            if (result.Warnings.Count > 0)
                await Dialogs.MessageAsync("Formular aus Excel", string.Join("\n", result.Warnings), DialogKind.Info);
            if (openDesigner.IsChecked == true)
                SetDesignMode(true);
        }
        catch (Exception ex)
        {
            await ShowError("Das Formular konnte nicht erstellt werden.\n\n" + ex.Message);
        }
    }

    private async Task ImportDataAsync()
    {
        if (_session == null) return;
        var file = await PickFileAsync("Formulardaten importieren", ExcelType, CsvType);
        if (file == null) return;
        try
        {
            var tmp = await LocalCopyAsync(file);
            var data = DataTableSource.Load(tmp, null);
            // An empty table is turned into an exception so it reaches the same error dialog as
            // read failures.
            if (data.Rows.Count == 0)
                throw new InvalidDataException("Die Tabelle enthält keine Datenzeilen (Zeile 1 = Feldnamen, Zeile 2 = Werte).");
            int row = 0;
            // A single row is taken without asking; row stays at index 0.
            if (data.Rows.Count > 1)
            {
                var pick = await Dialogs.InputAsync("Datensatz wählen",
                    $"Die Tabelle enthält {data.Rows.Count} Datensätze. Welchen übernehmen? (1–{data.Rows.Count})", "1",
                    s => int.TryParse(s, out int n) && n >= 1 && n <= data.Rows.Count ? null : "Bitte eine gültige Nummer eingeben.");
                if (pick == null) return;
                // The user enters a 1-based number, so "3" selects row index 2; the validator
                // already accepted the text, so parsing succeeds.
                row = int.Parse(pick) - 1;
            }
            // Import returns how many fields received a value; 0 means no column name matched a
            // field name.
            int applied = FormDataExchange.Import(_session, data, row);
            SetStatus(applied == 0 ? "Keine passenden Spalten gefunden (Spaltennamen müssen den Feldnamen entsprechen)."
                : $"{applied} Feld(er) übernommen.");
        }
        catch (Exception ex)
        {
            await ShowError("Import fehlgeschlagen.\n\n" + ex.Message);
        }
    }

    private async Task ExportDataAsync(bool csv)
    {
        // Without active fields there is nothing to export, so the action ends silently.
        if (_session == null || !_session.ActiveFields.Any()) return;
        // Pending edits are committed first, so values still being typed are included in the
        // export.
        CommitPendingEdits();
        string ext = csv ? "csv" : "xlsx";
        // The suggested name is the document's base name plus "_Daten", e.g. "Vertrag.pdf" becomes
        // "Vertrag_Daten.xlsx".
        var file = await PickSaveAsync("Formulardaten exportieren",
            Path.GetFileNameWithoutExtension(DocName) + "_Daten." + ext,
            csv ? CsvType : ExcelType, ext);
        if (file == null) return;
        try
        {
            var loc = new StorageLocation(file);
            // The data is written to a local path: the chosen file's own path if it has one,
            // otherwise a working copy named after it. CommitAsync then completes the save to the
            // chosen location.
            string targetPath = loc.LocalPath ?? WorkingCopyPath(file.Name);
            if (csv) FormDataExchange.ExportCsv(_session, targetPath);
            else FormDataExchange.ExportExcel(_session, targetPath);
            await loc.CommitAsync(targetPath);
            SetStatus("Formulardaten exportiert: " + file.Name);
        }
        catch (Exception ex)
        {
            await ShowError("Export fehlgeschlagen.\n\n" + ex.Message);
        }
    }

    private async Task MailMergeAsync()
    {
        if (_session == null || Storage == null) return;
        CommitPendingEdits();
        // The session is held in a local variable, so the background merge keeps working on this
        // document even if _session changes.
        PdfSession session = _session;
        // Only editable field kinds count; a document with other fields only is rejected.
        if (!session.ActiveFields.Any(f => FormFieldInfo.IsEditableKind(f.Kind)))
        {
            await ShowError("Dieses Dokument hat keine ausfüllbaren Formularfelder.\n\nLegen Sie zuerst Felder an (FORMULAR → Felder bearbeiten) oder erstellen Sie ein Formular aus Excel.");
            return;
        }
        var file = await PickFileAsync("Datentabelle (Excel oder CSV)", ExcelType, CsvType);
        if (file == null) return;
        DataTableSource data;
        try
        {
            string tmp = await LocalCopyAsync(file);
            data = DataTableSource.Load(tmp, null);
        }
        catch (Exception ex)
        {
            await ShowError("Die Tabelle konnte nicht gelesen werden.\n\n" + ex.Message);
            return;
        }
        // Column headers are matched automatically against the names of the editable fields; the
        // dialog shows how many fields were matched.
        var fieldNames = session.ActiveFields.Where(f => FormFieldInfo.IsEditableKind(f.Kind)).Select(f => f.Name).ToList();
        var mapping = MailMerge.AutoMap(fieldNames, data.Headers);

        // Zielordner
        var folders = await Storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Zielordner für die ausgefüllten Formulare" });
        if (folders.Count == 0) return;
        // Folders without a local path end the action, because the output files are written to a
        // file-system folder.
        string? folder = folders[0].TryGetLocalPath();
        if (folder == null) return;

        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(new TextBlock
        {
            Text = $"{data.Rows.Count} Datensätze · {mapping.Count} von {fieldNames.Count} Feldern werden automatisch zugeordnet " +
                $"({string.Join(", ", mapping.Keys.Take(6))}{(mapping.Count > 6 ? " …" : "")}).",
            TextWrapping = TextWrapping.Wrap
        }.Dim());
        content.Children.Add(new TextBlock { Text = "Dateiname (Spaltennamen in {…}, {#} = laufende Nummer)" }.Dim().With(m => m.Margin = new Thickness(0, 6, 0, 0)));
        var pattern = new TextBox
        {
            Text = data.Headers.Count > 0 ? "Formular_{#}_{" + data.Headers[0] + "}" : "Formular_{#}"
        };
        content.Children.Add(pattern);
        var separate = new CheckBox { Content = "Je Datensatz eine PDF", IsChecked = true };
        var combined = new CheckBox { Content = "Zusätzlich alle in einer PDF", IsChecked = false };
        var flatten = new CheckBox { Content = "Fixiert (nicht mehr bearbeitbar)", IsChecked = false };
        content.Children.Add(separate);
        content.Children.Add(combined);
        content.Children.Add(flatten);

        if (await Dialogs.ShowAsync("Serienausfüllen", content, new[] { "Starten", "Abbrechen" },
                defaultAction: 0, cancelAction: 1, minWidth: 560) != 0)
            return;
        try
        {
            var options = new MailMergeOptions
            {
                OutputFolder = folder,
                FileNamePattern = string.IsNullOrWhiteSpace(pattern.Text) ? "Formular_{#}" : pattern.Text,
                SeparateFiles = separate.IsChecked == true,
                Flatten = flatten.IsChecked == true,
                CombinedPath = combined.IsChecked == true ? Path.Combine(folder, Path.GetFileNameWithoutExtension(DocName) + "_alle.pdf") : null
            };
            SetStatus("Serienausfüllen läuft …");
            // The merge runs off the UI thread; the number of results is reported in the status
            // bar and in a message box.
            var result = await Task.Run(() => MailMerge.Run(session, data, mapping, options));
            SetStatus($"{result.Count} Formulare erstellt in „{folder}“.");
            await Dialogs.MessageAsync("Serienausfüllen", $"{result.Count} Formulare erstellt.\n\nOrdner: {folder}", DialogKind.Info);
        }
        catch (Exception ex)
        {
            await ShowError("Serienausfüllen fehlgeschlagen.\n\n" + ex.Message);
        }
    }
}
