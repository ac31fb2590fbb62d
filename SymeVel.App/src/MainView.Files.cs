/*
 * Part of the main view that brings documents in and writes them out: new blank documents, PDFs,
 * images and Excel files from pickers, paths, external streams, drag and drop and the recent list,
 * plus save, save-as, flattened copies and compressed copies. Every way in that replaces the open
 * document first goes through ConfirmDiscardAsync, which may itself save. Loading ends in
 * LoadSession with a DocumentLocation that later decides whether a plain save can write back in
 * place. PDF parsing, writing and compression run on Task.Run, while dialogs, status text and
 * settings stay on the UI thread. The shared state is _session, _location, _settings and
 * _compressingSession.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using Peldevio.Ui;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;
using SymeVel.Core.Writing;

namespace SymeVel.App;

public sealed partial class MainView : UserControl
{
    #region Öffnen / Speichern

    /// <summary>
    /// Builds a path in a new folder under the cache directory, named by the first 12 hex
    /// characters of a fresh GUID, so two files with the same name never collide. Each invalid
    /// file-name character is replaced by "_" through split and join, so "a:b.pdf" becomes
    /// "a_b.pdf" where ':' is invalid. A name that ends up empty or whitespace falls back to
    /// "Dokument.pdf".
    /// </summary>
    private static string WorkingCopyPath(string fileName)
    {
        string dir = Path.Combine(Platform.Current.CacheDirectory, "dokumente", Guid.NewGuid().ToString("N").Substring(0, 12));
        Directory.CreateDirectory(dir);
        string safeName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(dir, string.IsNullOrWhiteSpace(safeName) ? "Dokument.pdf" : safeName);
    }

    /// <summary>
    /// Returns true when the caller may replace the current document and false to cancel. The
    /// buttons map 0 to save, where the result of the save decides, 1 to discard, and anything
    /// else, such as "Abbrechen", to false.
    /// </summary>
    public async Task<bool> ConfirmDiscardAsync()
    {
        if (_session == null) return true;
        // Pending edits are committed before IsDirty is read, so an unfinished edit still counts
        // as a change.
        CommitPendingEdits();
        if (!_session.IsDirty) return true;
        int result = await Dialogs.MessageAsync("Änderungen speichern?",
            $"Möchten Sie die Änderungen an „{DocName}“ speichern?", DialogKind.Question, "Speichern", "Nicht speichern", "Abbrechen");
        if (result == 0) return await SaveDocumentAsync(saveAs: false);
        return result == 1;
    }

    private async Task NewAsync()
    {
        HideBackstage();
        if (!await ConfirmDiscardAsync()) return;
        var session = PdfSession.CreateBlank(1, 595.28, 841.89, "Neues Dokument.pdf");
        // Marked dirty even though nothing was typed yet, so closing or replacing the blank
        // document still prompts to save.
        session.MarkDirty();
        LoadSession(session, location: null);
        SetStatus("Neues Dokument (A4) · Text, Bilder oder Formularfelder hinzufügen");
    }

    private async Task OpenAsync()
    {
        HideBackstage();
        if (!await ConfirmDiscardAsync()) return;
        // OpenStorageFileAsync does not ask about unsaved changes itself, so this caller confirms
        // before picking.
        var file = await PickFileAsync("PDF öffnen", PdfType, ExcelType, ImageType);
        if (file != null) await OpenStorageFileAsync(file);
    }

    /// <summary>Öffnet eine ausgewählte Datei: Bilder werden zu einem PDF, Excel-Dateien zu einem Formular.</summary>
    private async Task OpenStorageFileAsync(IStorageFile file)
    {
        // The extension alone chooses the path. Images become a new PDF, .xlsx and .xlsm go to the
        // Excel form builder, and every other extension is handed to the PDF loader. Read or
        // conversion errors end up in one error dialog.
        string ext = Path.GetExtension(file.Name).ToLowerInvariant();
        try
        {
            if (ImageLoader.Extensions.Contains(ext))
            {
                string imageName = file.Name;
                byte[] imageData = await ReadAllAsync(file);
                await CreateFromImagesAsync([(imageName, imageData)]);
                return;
            }
            if (ext == ".xlsx" || ext == ".xlsm")
            {
                await FormFromExcelAsync(file);
                return;
            }
            byte[] bytes = await ReadAllAsync(file);
            await OpenBytesAsync(bytes, new StorageLocation(file));
        }
        catch (Exception ex)
        {
            await ShowError($"„{file.Name}“ konnte nicht gelesen werden.\n\nDetails: {ex.Message}");
        }
    }

    /// <summary>Öffnet eine lokale Datei (PDF oder Bild) über ihren Pfad.</summary>
    public async Task OpenLocalPathAsync(string path)
    {
        try
        {
            byte[] bytes;
            // FileShare.ReadWrite lets the read succeed while another program holds the file open
            // for writing. ReadExactlyAsync fills the whole buffer sized from the stream length.
            await using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                bytes = new byte[fs.Length];
                await fs.ReadExactlyAsync(bytes);
            }
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ImageLoader.Extensions.Contains(ext))
                await CreateFromImagesAsync([(Path.GetFileName(path), bytes)]);
            else
                await OpenBytesAsync(bytes, new LocalLocation(path));
        }
        catch (Exception ex)
        {
            // IOException, such as a locked or missing file, gets a readable hint in place of the
            // raw message.
            await ShowError($"„{Path.GetFileName(path)}“ konnte nicht geöffnet werden.\n\n" +
                (ex is IOException ? "Die Datei ist möglicherweise gesperrt oder nicht vorhanden." : ex.Message));
        }
    }

    /// <summary>
    /// The stream is copied into memory before waiting for _startedTcs, so its content is read
    /// right away even while the view is still starting up.
    /// </summary>
    public async Task OpenExternalAsync(Stream content, string name, string where, Func<string, Task<bool>> writeBack)
    {
        var buffer = new MemoryStream();
        await content.CopyToAsync(buffer);
        await _startedTcs.Task;
        HideBackstage();
        if (!await ConfirmDiscardAsync()) return;
        byte[] bytes = buffer.ToArray();
        string ext = Path.GetExtension(name).ToLowerInvariant();
        // A name starting with "image" counts as an image unless it ends in .pdf. For example,
        // "image" with no extension is treated as an image, while "image_scan.pdf" opens as a PDF.
        if (ImageLoader.Extensions.Contains(ext)
            || (name.StartsWith("image", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".pdf")))
        {
            await CreateFromImagesAsync([(name, bytes)]);
            return;
        }
        // External sources are not added to the recent list. Saving back goes through the
        // writeBack callback held by ExternalLocation.
        await OpenBytesAsync(bytes, new ExternalLocation(name, where, writeBack), addRecent: false);
    }

    public async Task OpenImagesAsync(IReadOnlyList<(string Name, byte[] Data)> files)
    {
        await _startedTcs.Task;
        HideBackstage();
        if (!await ConfirmDiscardAsync()) return;
        await CreateFromImagesAsync(files);
    }

    /// <summary>
    /// Retries the load until it succeeds, the password prompt is cancelled, or a non-password load
    /// error ends it. The first try uses no password.
    /// </summary>
    private async Task OpenBytesAsync(byte[] bytes, DocumentLocation location, bool addRecent = true)
    {
        RecentFile? recent = null;
        SetStatus("Lade " + location.FileName + " …");
        string? password = null;
        PdfSession? session = null;
        while (session == null)
        {
            try
            {
                // Copied into a local so the background lambda sees the password of this attempt
                // only.
                string? pw = password;
                session = await Task.Run(() => PdfSession.FromBytes(bytes, location.FileName, pw));
            }
            catch (PdfPasswordException)
            {
                // Once a password has been tried, the prompt opens with "Das Kennwort war falsch."
                // An empty entry is tried as well, because only a null result cancels.
                string? entered = await Dialogs.InputAsync("Kennwortgeschützt",
                    (password != null ? "Das Kennwort war falsch. " : "") + $"„{location.FileName}“ ist kennwortgeschützt. Bitte das Kennwort eingeben:",
                    defaultValue: "", okText: "Öffnen");
                if (entered == null) { SetStatus("Öffnen abgebrochen."); return; }
                password = entered;
            }
            catch (PdfLoadException ex)
            {
                await ShowError($"„{location.FileName}“ konnte nicht geöffnet werden.\n\n{ex.Message}");
                SetStatus(""); return;
            }
        }
        // The loaded file counts as saved under its local path, or else its plain name, so a
        // freshly opened document starts clean.
        session.MarkSaved(location.LocalPath ?? location.FileName);
        // Bereits kennwortgeschützte Dokumente werden beim Speichern wieder verschlüsselt.
        // The permissions are kept as the file has them (print 4, modify 8, copy 16, forms 256). With
        // any of them denied the owner password is not the one entered, so the save derives a new one
        // and the restrictions keep applying.
        if (!string.IsNullOrEmpty(password))
        {
            // Example: with p = 0x11C all four rights are set and the owner password becomes the
            // entered one. With modify (8) cleared, p & 0x11C is 0x114 and the owner password is
            // left empty.
            uint p = session.Primary.Renderer.Permissions;
            session.Security = new SecurityOptions
            {
                UserPassword = password, OwnerPassword = (p & 0x11C) == 0x11C ? password : "",
                AllowPrint = (p & 4) != 0, AllowModify = (p & 8) != 0, AllowCopy = (p & 16) != 0, AllowForms = (p & 256) != 0,
            };
        }
        LoadSession(session, location);
        // The recent entry is added only when addRecent is set and the location can produce one.
        // Otherwise ToRecentAsync returns null and nothing is added.
        if (addRecent && (recent = await location.ToRecentAsync()) != null) _settings.AddRecent(recent);
        SetStatus(location.FileName + $" geöffnet · {session.Pages.Count} Seite(n)"
                + (session.ActiveFields.Any() ? $" · {session.ActiveFields.Count()} Formularfelder" : ""));
    }

    private SaveOptions CreateSaveOptions() => new() { EmbedObjects = _settings.EmbedObjects };

    /// <summary>
    /// Returns true only when the data was written, and ConfirmDiscardAsync relies on that to
    /// continue or cancel.
    /// </summary>
    private async Task<bool> SaveDocumentAsync(bool saveAs)
    {
        HideBackstage();
        if (_session == null) return false;
        CommitPendingEdits();
        DocumentLocation? location = _location;
        // Falls back to a save dialog when save-as is asked for, when there is no location yet
        // (blank or image-based documents), when an external source cannot be written back, or
        // when the current name does not end in .pdf. In that last case, an Excel or image origin
        // never gets overwritten with PDF bytes.
        if (saveAs || location == null
            || location is ExternalLocation { CanWrite: false }
            || !Path.GetExtension(location.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var file = await PickSaveAsync("Speichern unter", Path.GetFileNameWithoutExtension(DocName) + ".pdf", PdfType, "pdf");
            if (file == null) return false;
            location = new StorageLocation(file);
        }
        else if (_session.Primary.Renderer.GetSignatures().Count > 0 && _session.IsDirty)
        {
            if (await Dialogs.MessageAsync("Signiertes Dokument",
                "Dieses Dokument ist digital signiert. Beim Speichern der Änderungen werden die vorhandenen Signaturen ungültig.\n\nTrotzdem speichern?",
                DialogKind.Warning, "Speichern", "Abbrechen") != 0)
                return false;
        }

        try
        {
            // The session is captured so the background write uses the document that was current
            // when saving began.
            var session = _session;
            SaveOptions options = CreateSaveOptions();
            byte[] data = await Task.Run(() => session.WriteToBytes(options));
            await WriteAsync(location, data);
            // The session is marked saved and _location is switched only after the write
            // succeeded, so a failed save leaves both untouched.
            session.MarkSaved(location.LocalPath ?? location.FileName);
            _location = location;
            var recent = await location.ToRecentAsync();
            if (recent != null) _settings.AddRecent(recent);
            UpdateTitle();
            SetStatus($"Gespeichert: {location.FileName} · {DateTime.Now:HH:mm:ss}");
            return true;
        }
        catch (Exception ex)
        {
            await ShowError("Die Datei konnte nicht gespeichert werden.\n\n"
                + (ex is IOException or UnauthorizedAccessException
                    ? "Die Datei ist vermutlich in einem anderen Programm geöffnet oder schreibgeschützt.\n\n" : "")
                + "Details: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes a separate copy and leaves _location and the dirty state of the open document as they
    /// were.
    /// </summary>
    private async Task SaveFlattenedAsync()
    {
        HideBackstage();
        if (_session == null) return;
        CommitPendingEdits();
        var file = await PickSaveAsync("Fixierte Kopie speichern",
            Path.GetFileNameWithoutExtension(DocName) + "_fixiert.pdf", PdfType, "pdf");
        if (file == null) return;
        try
        {
            SaveOptions options = CreateSaveOptions();
            // Embedding is forced on here whatever the user setting says.
            options.EmbedObjects = true;
            options.Flatten = true;
            var session = _session;
            byte[] data = await Task.Run(() => session.WriteToBytes(options));
            await WriteAsync(new StorageLocation(file), data);
            SetStatus("Fixierte Kopie gespeichert: " + file.Name);
        }
        catch (Exception ex) { await ShowError("Fixiert speichern fehlgeschlagen.\n\n" + ex.Message); }
    }

    /// <summary>PDF komprimieren: wählbare Stufe, Kopie statt Überschreiben, Signaturen vorher warnen.</summary>
    private async Task CompressAsync()
    {
        HideBackstage();
        if (_session == null) return;
        CommitPendingEdits();
        var session = _session;

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Es entsteht eine Kopie, das geöffnete Dokument bleibt unverändert. "
                 + "Text, Formularfelder und Lesezeichen bleiben erhalten.",
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
        });
        // Each radio button is paired with its level so the checked one can be mapped back after
        // the dialog closes. Balanced starts checked.
        var choices = new List<(RadioButton Button, CompressionLevel Level)>();
        foreach (var (level, title, detail) in PdfCompressor.Levels)
        {
            var inner = new StackPanel { Spacing = 1 };
            inner.Children.Add(new TextBlock { Text = title, FontWeight = global::Avalonia.Media.FontWeight.SemiBold });
            inner.Children.Add(new TextBlock { Text = detail, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Opacity = 0.75 });
            var rb = new RadioButton { Content = inner, GroupName = "compress", IsChecked = level == CompressionLevel.Balanced };
            choices.Add((rb, level));
            panel.Children.Add(rb);
        }
        if (PdfCompressor.HasDigitalSignatures(session))
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Achtung: Das Dokument ist digital signiert. In der komprimierten Kopie sind die Signaturen nicht mehr gültig.",
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                Foreground = Palette.Brush("Warning")
            });
        }
        if (await Dialogs.ShowAsync("PDF komprimieren", panel, ["Komprimieren", "Abbrechen"], 0, 1, null, null, 560, true) != 0) return;
        var chosen = choices.First(c => c.Button.IsChecked == true).Level;
        SaveOptions options = CreateSaveOptions();
        SetStatus("Wird komprimiert …");
        CompressionResult result;
        // DocName is read before the long-running compression and later gives the suggested file
        // name for the copy.
        var name = DocName;
        _compressingSession = session;
        try { result = await Task.Run(() => PdfCompressor.Compress(session, options, chosen)); }
        catch (Exception ex) { SetStatus(""); await ShowError("Komprimieren fehlgeschlagen.\n\n" + ex.Message); return; }
        finally { _compressingSession = null; if (session != _session) session.Dispose(); }
        SetStatus("");
        // When the chosen level cannot shrink the file, nothing is offered for saving.
        if (!result.Improved)
        {
            await Dialogs.ShowAsync("PDF komprimieren",
                new TextBlock { Text = $"Diese Datei lässt sich mit dieser Stufe nicht weiter verkleinern "
                    + $"({PdfCompressor.FormatSize(result.OriginalSize)}). Es wurde nichts gespeichert.", TextWrapping = global::Avalonia.Media.TextWrapping.Wrap },
                ["OK"], 0);
            return;
        }
        var summary = new TextBlock
        {
            Text = $"{PdfCompressor.FormatSize(result.OriginalSize)} → {PdfCompressor.FormatSize(result.CompressedSize)}  "
                 + $"(−{result.SavedPercent:0} %)\n{result.ImagesChanged} von {result.ImagesTotal} Bildern neu gespeichert.",
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
        };
        // The compressed bytes are only kept in memory until the user chooses "Speichern unter …".
        // Discarding throws them away.
        if (await Dialogs.ShowAsync("PDF komprimieren", summary, ["Speichern unter …", "Verwerfen"], 0, 1) != 0) return;
        var file = await PickSaveAsync("Komprimierte Kopie speichern",
            Path.GetFileNameWithoutExtension(name) + "_komprimiert.pdf", PdfType, "pdf");
        if (file == null) return;
        try
        {
            await WriteAsync(new StorageLocation(file), result.Bytes);
            SetStatus($"Komprimierte Kopie gespeichert: {file.Name} ({PdfCompressor.FormatSize(result.CompressedSize)})");
        }
        catch (Exception ex) { await ShowError("Speichern fehlgeschlagen.\n\n" + ex.Message); }
    }

    private async Task NewFromImagesAsync()
    {
        HideBackstage();
        if (!await ConfirmDiscardAsync()) return;
        // Multiple selection is allowed. The files are read one after another into memory before
        // the PDF is built.
        var files = await PickFilesAsync("Bilder auswählen", true, ImageType);
        if (files.Count == 0) return;
        var items = new List<(string Name, byte[] Data)>();
        foreach (var f in files) items.Add((f.Name, await ReadAllAsync(f)));
        await CreateFromImagesAsync(items);
    }

    private async Task CreateFromImagesAsync(IReadOnlyList<(string Name, byte[] Data)> files)
    {
        try
        {
            // Pages are ordered by file name, case-insensitive in the current culture, not by
            // selection order. So "b.png" and "A.jpg" give A.jpg first. Conversion runs on the
            // calling thread and only ImagePdf.Create runs in the background.
            var images = files.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                              .Select(f => ImageLoader.ToPdfCompatible(f.Data)).ToList();
            byte[] pdf = await Task.Run(() => ImagePdf.Create(images, 18));
            // A single image gives its own base name with .pdf, and several images give
            // "Bilder.pdf". With no location, the first save asks for a target.
            string name = files.Count == 1 ? Path.GetFileNameWithoutExtension(files[0].Name) + ".pdf" : "Bilder.pdf";
            var session = PdfSession.FromBytes(pdf, name, null);
            session.MarkDirty();
            LoadSession(session, location: null);
            SetStatus($"{files.Count} Bild(er) als PDF · Speichern nicht vergessen");
        }
        catch (Exception ex) { await ShowError("Das PDF aus Bildern konnte nicht erstellt werden.\n\n" + ex.Message); }
    }

    private async Task OpenRecentAsync(RecentFile recent)
    {
        HideBackstage();
        if (!await ConfirmDiscardAsync()) return;
        // Entries with a file path are opened directly. Entries with only a storage bookmark go
        // through the storage provider.
        if (recent.Path != null)
        {
            // A missing file is dropped from the list and the settings are saved right away, so it
            // does not show up again.
            if (!File.Exists(recent.Path))
            {
                _settings.Recent.Remove(recent); _settings.Save();
                await ShowError($"„{recent.Name}“ wurde nicht gefunden (verschoben oder gelöscht).");
                return;
            }
            await OpenLocalPathAsync(recent.Path);
        }
        else if (recent.Bookmark != null && Storage is { } storage)
        {
            try
            {
                var file = await storage.OpenFileBookmarkAsync(recent.Bookmark);
                if (file != null) { await OpenStorageFileAsync(file); return; }
            }
            catch { }
            _settings.Recent.Remove(recent); _settings.Save();
            await ShowError($"„{recent.Name}“ kann nicht mehr geöffnet werden. Bitte die Datei erneut über „Öffnen“ auswählen.");
        }
    }

    /// <summary>Zuletzt verwendete Dateien, die noch geöffnet werden können (höchstens 12).</summary>
    private List<RecentFile> RecentList()
        => _settings.Recent.Where(r => r.Bookmark != null || (r.Path != null && File.Exists(r.Path))).Take(12).ToList();

    /// <summary>
    /// Shows up to five of the openable recent files on the empty screen. The header is added only
    /// when at least one file exists. The second line shows the path, or the location text for
    /// bookmark entries.
    /// </summary>
    private void RebuildEmptyRecent()
    {
        _emptyRecent.Children.Clear();
        var files = RecentList().Take(5).ToList();
        if (files.Count == 0) return;
        _emptyRecent.Children.Add(new TextBlock { Text = "ZULETZT VERWENDET", Classes = { "label" }, Margin = new(12, 4, 0, 6) });
        foreach (var recent in files)
        {
            _emptyRecent.Children.Add(UiKit.Row(MaterialIconKind.FilePdfBox, recent.Name, recent.Path ?? recent.Location, () => _ = OpenRecentAsync(recent)));
        }
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // Only real storage files are taken, and folders or other items are ignored.
        var files = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToList();
        if (files == null || files.Count == 0) return;
        // The work is posted to the UI thread because the dialogs and document changes below must
        // run there, not inside the drop handler.
        Dispatcher.UIThread.Post(async () =>
        {
            // Mehrere Dateien oder Nicht-PDF-Dateien werden als Seiten eingefügt, nicht still auf die erste reduziert.
            if (_session != null && (files.Count > 1
                || !Path.GetExtension(files[0].Name).Equals(".pdf", StringComparison.OrdinalIgnoreCase)))
            {
                // Inserts after the current page, clamped to the page count. For example, while
                // viewing index 2 of 5 pages, the files go in at index 3. With no document open,
                // or with a single PDF, the first file replaces the document instead.
                await InsertFilesAsPagesAsync(files, Math.Clamp(Viewer.CurrentPageIndex + 1, 0, _session.Pages.Count), false);
            }
            else if (await ConfirmDiscardAsync())
                await OpenStorageFileAsync(files[0]);
        });
    }

    #endregion
}
