/*
 * Handles the document side of the main window: opening PDFs (images and Excel workbooks go to
 * their own paths), creating blank documents, saving, compressed and flattened copies, printing,
 * digital signing and placing signature images into form fields. LoadSession is the central
 * switch. It moves the window's event subscriptions from the old session to the new one, hands the
 * new one to the viewer, disposes the old one unless a background compression still uses it, then
 * refreshes every panel. Writing and printing actions first call CommitPendingEdits so an open
 * text edit is included. The _compressingSession field is shared by LoadSession and OnCompress so
 * the compressed session is disposed by whichever of them finishes last.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SymeVel.Controls;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;
using SymeVel.Core.Writing;
using SymeVel.Dialogs;
using SymeVel.Services;
using SymeVel.Viewer;

namespace SymeVel;

/// <summary>
/// Das Hauptfenster: Multifunktionsleiste, Viewer-Bereich mit Seitenleisten sowie
/// Statusleiste.
/// </summary>
public partial class MainWindow : Window
{
    private void PlaceSignatureInField(FormWidget widget, byte[] png, int pw, int ph)
    {
        if (_session is null) return;
        // Inflating by -2 shrinks the widget box, so the image keeps a small margin inside the
        // field border.
        var box = widget.Bounds.Inflate(-2);
        // The image is rotated against the page rotation so it appears upright on screen: page
        // rotation 90 gives 270, 270 gives 90, and 0 gives 360 % 360 = 0.
        int rotation = (360 - widget.Page.Rotation) % 360;
        // At 90 or 270 degrees the image's own width runs along the box height, so the two
        // available extents are swapped.
        bool sideways = rotation is 90 or 270;
        double availableWidth = sideways ? box.Height : box.Width;
        double availableHeight = sideways ? box.Width : box.Height;
        // The aspect ratio is height over width; Math.Max keeps a zero pixel width from dividing
        // by zero.
        double aspect = (double)ph / Math.Max(1, pw);
        // The width is limited by both box dimensions. For a 200×50 box and a 400×100 image, the
        // aspect is 0.25, the width is min(200, 50/0.25 = 200) = 200 and the height is 50. For a
        // 100×100 image the width is min(200, 50) = 50 and the height is 50.
        double width = Math.Min(availableWidth, availableHeight / aspect);
        double height = width * aspect;
        // BoundsFor centres the fitted size on the box centre, taking the same rotation into
        // account.
        var image = new ImageObject
        {
            ImageData = png,
            PixelWidth = pw,
            PixelHeight = ph,
            IsSignature = true,
            Rotation = rotation,
            Bounds = EditObject.BoundsFor(box.CenterX, box.CenterY, width, height, rotation),
        };
        _session.AddObject(widget.Page, image, "Unterschrift einfügen");
        Viewer.SelectObject(widget.Page, image, false);
        SetStatus("Unterschrift eingefügt · Speichern nicht vergessen");
    }

    /// <summary>
    /// The ribbon command preselects no field; a clicked signature field passes its widget instead.
    /// </summary>
    private void OnDigitalSign(object sender, RoutedEventArgs e) => StartDigitalSign(null);

    private void StartDigitalSign(FormWidget? field)
    {
        if (_session is null) return;
        CommitPendingEdits();
        // A given field fixes the page. Otherwise the viewer's page index is clamped into
        // 0..Count-1 so an out-of-range index still names a real page.
        var page = field?.Page ?? _session.Pages[Math.Clamp(Viewer.CurrentPageIndex, 0, _session.Pages.Count - 1)];
        // Only widgets of signature fields whose page still belongs to the session are offered to
        // the dialog.
        var signatureWidgets = _session.ActiveFields
            .Where(f => f.Kind == FormFieldKind.Signature)
            .SelectMany(f => f.Widgets)
            .Where(w => _session.Contains(w.Page))
            .ToList();
        var request = DigitalSignDialog.Show(this, _settings, page, signatureWidgets, field);
        if (request is null) return;

        // A name such as "Vertrag.pdf" is suggested as "Vertrag_signiert.pdf"; the signed result
        // always goes to a newly chosen file.
        string? path = AskSavePath("Signierte PDF speichern",
            Path.GetFileNameWithoutExtension(_session.DisplayName) + "_signiert.pdf");
        if (path is null) return;

        RunWithErrors("Digital signieren", () =>
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The signature field chosen in the dialog is deleted from the session before
                // writing. The signature request then rides on the save options, so WriteToBytes
                // produces the signed bytes.
                if (request.UsedField is not null)
                    _session.DeleteFields(new[] { request.UsedField.Field });
                var options = CreateSaveOptions();
                options.Signature = request.Request;
                byte[] bytes = _session.WriteToBytes(options);
                PdfSession.WriteFileAtomic(path, bytes);
            }
            finally { Mouse.OverrideCursor = null; }
            // Settings are saved only after a successful write; the dialog received _settings and
            // may have changed them.
            _settings.Save();
            // This runs after the finally block, so the wait cursor is already cleared when the
            // signed file is reopened.
            OpenSignedFile(path);
        });
    }

    private void OpenSignedFile(string path)
    {
        // DeleteFields made the current session dirty. Marking it saved keeps the replacement from
        // counting it as changed. A never-saved document takes the signed path as its file path.
        _session?.MarkSaved(_session.FilePath ?? path);
        OpenPath(path, skipConfirm: true);
        // The sidebar is switched to the signatures rail so the new signature is visible at once.
        RailSignatures.IsChecked = true;
        RefreshSignaturesPanel();
        // The warning bar that LoadSession may have shown for the reopened file is hidden again.
        WarningBar.Visibility = Visibility.Collapsed;
        SetStatus("Digital signiert und gespeichert: " + Path.GetFileName(path));
    }

    private void OnManageIds(object sender, RoutedEventArgs e)
    {
        // The menu is built anew on every click and opened directly by setting IsOpen.
        var menu = new ContextMenu();

        var createItem = new MenuItem { Header = "Neue digitale ID erstellen …" };
        createItem.Click += (_, _) =>
        {
            string? file = CreateIdDialog.Show(this);
            if (file is not null)
                SetStatus("Digitale ID erstellt: " + Path.GetFileName(file));
        };

        var importItem = new MenuItem { Header = "PFX-/P12-Datei importieren …" };
        importItem.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Digitale ID importieren",
                Filter = "Digitale ID (*.pfx;*.p12)|*.pfx;*.p12",
            };
            if (dlg.ShowDialog(this) != true) return;
            RunWithErrors("Import", () =>
            {
                // The ID keeps its own file name inside the certificates folder, so an existing ID
                // with the same name is replaced.
                string target = Path.Combine(AppPaths.CertificatesDir, Path.GetFileName(dlg.FileName));
                File.Copy(dlg.FileName, target, overwrite: true);
                SetStatus("Digitale ID importiert: " + Path.GetFileName(target));
            });
        };

        var folderItem = new MenuItem { Header = "Ordner der digitalen IDs öffnen" };
        folderItem.Click += (_, _) =>
        {
            try
            {
                // Any failure to start Explorer is swallowed, and the click then simply has no
                // effect.
                Process.Start(new ProcessStartInfo("explorer.exe", AppPaths.CertificatesDir) { UseShellExecute = true });
            }
            catch { }
        };

        menu.Items.Add(createItem);
        menu.Items.Add(importItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(folderItem);
        menu.IsOpen = true;
    }

    private void OnPrint(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        CommitPendingEdits();
        // Printing uses the same save options as saving, so embedding follows the user's setting.
        RunWithErrors("Drucken", () =>
            PrintService.Print(this, _session, CreateSaveOptions(), Viewer.CurrentPageIndex));
    }

    private readonly List<IconToggleButton> _toolButtons = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<ThumbnailItem> _thumbs = new();
    private List<SearchHit> _searchHits = [];
    /// <summary>
    /// Starts at -1 before any search hit is selected.
    /// </summary>
    private int _searchIndex = -1;
    private string _lastQuery = "";
    /// <summary>
    /// Holds the session while OnCompress works on it in the background and is null otherwise;
    /// LoadSession reads it to decide on disposal.
    /// </summary>
    private PdfSession? _compressingSession;
    /// <summary>
    /// Settings are loaded during field initialization, before the constructor body runs, so
    /// everything below can read them.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();

    /// <param name="startupFile">Optional: Pfad, der sofort geöffnet wird (Explorer-Integration).</param>
    public MainWindow(string? startupFile = null)
    {
        InitializeComponent();
        RestoreWindowPlacement();

        // Viewer events are wired before any session exists, so the first loaded document already
        // updates the UI.
        Viewer.StatusMessage += (_, msg) => SetStatus(msg);
        Viewer.ZoomChanged += (_, _) => UpdateZoomUi();
        Viewer.CurrentPageChanged += (_, _) => UpdatePageUi();
        Viewer.SelectionChanged += (_, _) => OnViewerSelectionChanged();
        Viewer.ToolChanged += (_, _) => SyncToolButtons();
        Viewer.FormValuesChanged += (_, _) => ScheduleFieldsRefresh();
        // Unterschriften-Felder: Bild waehlen und genau in das Feld einsetzen
        Viewer.SignatureFieldClicked += (_, widget) => OnSignatureFieldClicked(widget);

        // Settings are applied to the controls before the sidebar, menus and document state are
        // built from them.
        ApplySettingsToUi();
        InitStyleControls();
        InitSidebar();
        RebuildRecentFiles();
        RebuildSignatureMenu();
        RebuildStampMenu();
        UpdateDocumentUi();

        Drop += OnFileDrop;
        DragOver += (_, e) =>
        {
            // Only file drops are accepted; any other dragged data shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        // The caption button swaps between two glyphs depending on whether the window is
        // maximized.
        StateChanged += (_, _) =>
            MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

        PortableBadge.Text = AppPaths.IsPortable ? "PORTABEL" : "";
        PortableBadge.ToolTip = $"Datenordner: {AppPaths.Root}";

        // Both Loaded handlers run in the order they were added: the update check first, then the
        // properties panel and the startup file.
        Loaded += (_, _) => UpdateService.CheckOnStartup(this, SetStatus);
        Loaded += (_, _) =>
        {
            RebuildProperties();
            // The startup file is opened only after loading, so its dialogs get a shown owner
            // window. skipConfirm is set because nothing is open yet.
            if (startupFile is not null)
                OpenPath(startupFile, skipConfirm: true);
            else SetStatus("Bereit · PDF öffnen oder hierher ziehen");
        };
    }

    public PdfSession? Session => _session;

    private void ApplySettingsToUi()
    {
        EmbedToggle.IsChecked = _settings.EmbedObjects;
        HighlightFieldsToggle.IsChecked = _settings.HighlightFields;
        Viewer.HighlightFields = _settings.HighlightFields;
        SidebarToggle.IsChecked = _settings.ShowSidebar;
        PropertiesToggle.IsChecked = _settings.ShowProperties;
        ApplyPanelVisibility();
        ApplyCanvasTheme(_settings.LightCanvas);
        // Any theme value other than "Dark" selects the neon toggle.
        ThemeNeonToggle.IsChecked = _settings.Theme != "Dark";
        ThemeDarkToggle.IsChecked = _settings.Theme == "Dark";

        Viewer.Defaults.FontFamily = _settings.TextFont;
        Viewer.Defaults.FontSize = _settings.TextSize;
        Viewer.Defaults.TextColor = _settings.TextColor;
        Viewer.Defaults.InkColor = _settings.InkColor;
        Viewer.Defaults.InkWidth = _settings.InkWidth;
        Viewer.Defaults.ShapeColor = _settings.ShapeColor;
        Viewer.Defaults.ShapeWidth = _settings.ShapeWidth;
        Viewer.Defaults.HighlightColor = _settings.HighlightColor;
    }

    private void LoadSession(PdfSession? session)
    {
        var previous = _session;
        // The old session is unsubscribed first, so its later events no longer reach this window.
        if (previous is not null)
        {
            previous.DirtyChanged -= OnDirtyChanged;
            previous.History.StateChanged -= OnHistoryChanged;
            previous.PagesChanged -= OnPagesChanged;
            previous.FormChanged -= OnSessionFormChanged;
        }
        _session = session;
        if (session is not null)
        {
            session.DirtyChanged += OnDirtyChanged;
            session.History.StateChanged += OnHistoryChanged;
            session.PagesChanged += OnPagesChanged;
            session.FormChanged += OnSessionFormChanged;
        }

        // Design mode and tool are reset before the session is assigned, so the viewer never
        // starts a new document in a leftover mode.
        Viewer.DesignMode = false;
        Viewer.Tool = ToolMode.Select;
        Viewer.Session = session;
        Viewer.SetZoomMode(ZoomMode.FitWidth);
        // The old session is disposed only after the viewer has switched to the new one, so the
        // viewer never holds a disposed session. A session still being compressed is disposed
        // when its compression ends.
        if (previous != _compressingSession) previous?.Dispose();
        // The mode buttons are set to fill mode to match DesignMode = false above.
        ModeFillBtn.IsChecked = true;
        ModeDesignBtn.IsChecked = false;

        UpdateDocumentUi();
        RebuildThumbnails();
        RebuildOutline();
        RefreshFieldsPanel();
        RefreshSignaturesPanel();
        ClearSearch();
        RebuildProperties();

        // All load warnings are joined with two spaces into one line of the warning bar.
        if (session is not null && session.Warnings.Count > 0)
        {
            WarningText.Text = string.Join("  ", session.Warnings);
            WarningBar.Visibility = Visibility.Visible;
        }
        else WarningBar.Visibility = Visibility.Collapsed;

        // Fuer Formulare das Formulare-Register oeffnen
        if (session is not null && session.ActiveFields.Any())
            Ribbon.SelectedIndex = 4;
        Viewer.Focus();
    }

    private void OnDirtyChanged(object? sender, EventArgs e) => UpdateTitle();
    private void OnHistoryChanged(object? sender, EventArgs e) => UpdateUndoButtons();
    private void OnPagesChanged(object? sender, EventArgs e)
    {
        RebuildThumbnails();
        UpdatePageUi();
    }
    private void OnSessionFormChanged(object? sender, FormField f)
    {
        ScheduleFieldsRefresh();
        // The properties panel depends on the form only in design mode, so it is rebuilt only
        // then.
        if (Viewer.DesignMode) RebuildProperties();
    }

    private void UpdateDocumentUi()
    {
        bool has = _session is not null;
        EmptyState.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        // Hidden keeps the scroll area's layout space, unlike the empty state, which is collapsed.
        ViewerScroll.Visibility = has ? Visibility.Visible : Visibility.Hidden;
        UpdateTitle();
        UpdateUndoButtons();
        UpdatePageUi();
        UpdateZoomUi();
    }

    private void UpdateTitle()
    {
        if (_session is null)
        {
            TitleText.Text = "Kein Dokument";
            DirtyMarker.Visibility = Visibility.Collapsed;
            Title = "SymeVel";
            return;
        }
        TitleText.Text = _session.DisplayName;
        DirtyMarker.Visibility = _session.IsDirty ? Visibility.Visible : Visibility.Collapsed;
        // A dirty document gets a bullet before its name in the window title.
        Title = (_session.IsDirty ? "● " : "") + _session.DisplayName + " – SymeVel";
    }

    private void UpdateUndoButtons()
    {
        var h = _session?.History;
        UndoButton.IsEnabled = h?.CanUndo == true;
        RedoButton.IsEnabled = h?.CanRedo == true;
        UndoButton.ToolTip = h?.CanUndo == true ? $"Rückgängig: {h.UndoDescription} (Strg+Z)" : "Rückgängig (Strg+Z)";
        RedoButton.ToolTip = h?.CanRedo == true ? $"Wiederholen: {h.RedoDescription} (Strg+Y)" : "Wiederholen (Strg+Y)";
        // The title is refreshed on every history change as well, keeping its dirty marker in step
        // with undo and redo.
        UpdateTitle();
    }

    private void SetStatus(string text) => StatusText.Text = text;

    private void SetMode(string text, string brushKey)
    {
        ModeText.Text = text;
        // FindResource throws when the key is missing, so brushKey must name an existing brush
        // resource.
        ModeText.Foreground = (Brush)FindResource(brushKey);
        ModeDot.Fill = (Brush)FindResource(brushKey);
    }

    /// <summary>
    /// Returns true when the caller may go on. No session or a clean session means yes. Cancel
    /// means no. "No" discards the changes. "Yes" depends on whether SaveDocument succeeds.
    /// </summary>
    private bool ConfirmDiscard()
    {
        if (_session is null) return true;
        CommitPendingEdits();
        if (!_session.IsDirty) return true;
        var result = MessageDialog.Show(this, "Änderungen speichern?",
            $"Möchten Sie die Änderungen an „{_session.DisplayName}“ speichern?",
            MessageBoxButton.YesNoCancel, DialogIcon.Question);
        if (result == MessageBoxResult.Cancel) return false;
        return result != MessageBoxResult.Yes || SaveDocument(false);
    }

    /// <summary>Schließt eine laufende Textbearbeitung ab, damit ihr Text übernommen wird.</summary>
    private void CommitPendingEdits()
    {
        // Without this, text still being typed would be missing from a save, print or discard
        // check.
        Viewer.EndTextEdit(true);
        // Liegt der Fokus noch in einem Element des Viewers, den Viewer selbst fokussieren
        if (Keyboard.FocusedElement is System.Windows.DependencyObject d && Viewer.IsAncestorOf(d))
            Viewer.Focus();
    }

    // ================================================================ Datei: öffnen / neu / speichern

    private void OnNew(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard()) return;
        // The blank page is A4 in PDF points.
        var s = PdfSession.CreateBlank(pageCount: 1, 595.28, 841.89, "Neues Dokument.pdf");
        // The blank document counts as changed, so discarding it asks first and saving asks for a
        // path.
        s.MarkDirty();
        LoadSession(s);
        SetStatus("Neues Dokument (A4) · Text, Bilder oder Formularfelder hinzufügen");
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard()) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "PDF öffnen",
            Filter = "PDF-Dokumente (*.pdf)|*.pdf|" +
                     "Excel-Tabelle als Formular (*.xlsx)|*.xlsx;*.xlsm|" +
                     "Bilder (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|" +
                     "Alle Dateien (*.*)|*.*",
        };
        // The confirmation already ran above, so it is skipped here.
        if (dlg.ShowDialog(this) == true) OpenPath(dlg.FileName, skipConfirm: true);
    }

    /// <summary>Öffnet einen PDF-Pfad (auch von außen, z.B. Explorer-Integration).</summary>
    public void OpenPath(string path, bool skipConfirm = false)
    {
        if (!skipConfirm && !ConfirmDiscard()) return;

        // The extension is lowercased, so ".PDF" or ".XLSX" also match. Everything that isn't an
        // image or workbook is loaded as PDF, including files chosen under "all files".
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Bilder und Excel-Tabellen werden gesondert verarbeitet
        if (ImageExtensions.Contains(ext)) { CreateFromImages([path]); return; }
        if (ext is ".xlsx" or ".xlsm") { ShowExcelFormDialog(path); return; }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            SetStatus($"Lade {Path.GetFileName(path)} …");
            // Datei einmal einlesen, damit bei verschluesselten Dokumenten das Passwort
            // mehrfach abgefragt werden kann
            byte[] bytes;
            // FileShare.ReadWrite lets files open here even when another program holds them open
            // for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                bytes = new byte[fs.Length];
                // ReadExactly throws if the file is shorter than its reported length; that
                // IOException leads to the locked-or-missing message below.
                fs.ReadExactly(bytes);
            }

            string? password = null;
            PdfSession? session;
            // The first attempt uses no password. Each PdfPasswordException asks again, flagging a
            // wrong password from the second prompt on. Cancelling leaves the method, and finally
            // clears the cursor.
            while (true)
            {
                try { session = PdfSession.FromBytes(bytes, Path.GetFileName(path), password); break; }
                catch (PdfPasswordException)
                {
                    Mouse.OverrideCursor = null;
                    password = PasswordDialog.Show(this, Path.GetFileName(path), wrong: password is not null);
                    if (password is null) { SetStatus("Öffnen abgebrochen."); return; }
                    Mouse.OverrideCursor = Cursors.Wait;
                }
            }
            // MarkSaved ties the session to this path and leaves it unchanged, so a plain save
            // writes back here.
            session.MarkSaved(path);
            // Beim Speichern Verschluesselung mit demselben Passwort beibehalten
            if (!string.IsNullOrEmpty(password))
                session.Security = new SecurityOptions { UserPassword = password, OwnerPassword = password };
            LoadSession(session);
            _settings.AddRecent(path);
            RebuildRecentFiles();
            string formInfo = session.ActiveFields.Any() ? $" · {session.ActiveFields.Count()} Formularfelder" : "";
            SetStatus($"{Path.GetFileName(path)} geöffnet · {session.Pages.Count} Seite(n){formInfo}");
        }
        catch (Exception ex)
        {
            SetStatus("");
            // An IOException gets a locked-or-missing hint. A PdfLoadException shows its own
            // message without details. Any other error gets a generic text plus its message.
            string reason = ex is IOException ? "Die Datei ist möglicherweise gesperrt oder nicht vorhanden."
                     : ex is PdfLoadException ? ex.Message : "Die Datei konnte nicht gelesen werden.";
            ShowError($"„{Path.GetFileName(path)}“ konnte nicht geöffnet werden.\n\n{reason}"
                + (ex is PdfLoadException ? "" : $"\n\nDetails: {ex.Message}"));
        }
        finally { Mouse.OverrideCursor = null; }
    }

    private void OnSave(object sender, RoutedEventArgs e) => SaveDocument(saveAs: false);
    private void OnSaveAs(object sender, RoutedEventArgs e) => SaveDocument(saveAs: true);

    /// <summary>PDF-Speicherdialog mit vorbelegtem Ordner.</summary>
    private string? AskSavePath(string title, string suggestedName)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            Filter = "PDF-Dokument (*.pdf)|*.pdf",
            FileName = suggestedName,
            DefaultExt = ".pdf",
            AddExtension = true,
        };
        // The dialog starts in the folder of the current file when there is one.
        if (_session?.FilePath is { } current)
            dlg.InitialDirectory = Path.GetDirectoryName(current);
        return dlg.ShowDialog(this) == true ? dlg.FileName : null;
    }

    private SaveOptions CreateSaveOptions() => new() { EmbedObjects = _settings.EmbedObjects };

    private bool SaveDocument(bool saveAs)
    {
        if (_session is null) return false;
        CommitPendingEdits();

        // Save-as always asks for a path, and so does a document that has no file path yet. The
        // warning about invalidated signatures applies only when saving a changed document back to
        // its existing path.
        string? path = saveAs ? null : _session.FilePath;
        if (path is null)
        {
            path = AskSavePath("Speichern unter", Path.GetFileNameWithoutExtension(_session.DisplayName) + ".pdf");
            if (path is null) return false;
        }
        else if (_session.Primary.Renderer.GetSignatures().Count > 0 && _session.IsDirty &&
                 MessageDialog.Show(this, "Signiertes Dokument",
                     "Dieses Dokument ist digital signiert. Beim Speichern der Änderungen werden die vorhandenen Signaturen ungültig.\n\nTrotzdem speichern?",
                     MessageBoxButton.YesNo, DialogIcon.Warning) != MessageBoxResult.Yes)
            return false;

        // The result of RunWithErrors is returned, which lets ConfirmDiscard cancel when saving
        // fails.
        return RunWithErrors("Speichern", () =>
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                byte[] bytes = _session.WriteToBytes(CreateSaveOptions());
                PdfSession.WriteFileAtomic(path, bytes);
                _session.MarkSaved(path);
                _settings.AddRecent(path);
                RebuildRecentFiles();
                UpdateTitle();
                SetStatus($"Gespeichert: {Path.GetFileName(path)} · {DateTime.Now:HH:mm:ss}");
            }
            finally { Mouse.OverrideCursor = null; }
        });
    }

    /// <summary>PDF komprimieren und als separate Kopie speichern; das geoeffnete
    /// Dokument bleibt unveraendert.</summary>
    private async void OnCompress(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        CommitPendingEdits();

        // The session is captured locally because _session may change while the compression is
        // awaited.
        var session = _session;
        var level = CompressDialog.Show(this, PdfCompressor.HasDigitalSignatures(session));
        if (level is null) return;
        var options = CreateSaveOptions();
        string displayName = session.DisplayName;
        _compressingSession = session;

        Mouse.OverrideCursor = Cursors.Wait;
        SetStatus("Wird komprimiert …");
        CompressionResult result;
        try
        {
            // Compression runs on a thread pool thread while the window stays usable.
            result = await Task.Run(() => PdfCompressor.Compress(session, options, level.Value));
        }
        catch (Exception ex)
        {
            ShowError("Komprimieren fehlgeschlagen.\n\n" + ex.Message);
            return;
        }
        finally
        {
            // After the await, this finally block runs back on the UI thread, so it may touch
            // controls.
            Mouse.OverrideCursor = null; SetStatus("");
            _compressingSession = null;
            // If another document was loaded meanwhile, LoadSession skipped disposing this
            // session, so it is disposed here.
            if (session != _session) session.Dispose();
        }

        // If nothing got smaller, nothing is written.
        if (!result.Improved)
        {
            MessageDialog.Show(this, "PDF komprimieren",
                $"Diese Datei lässt sich mit dieser Stufe nicht weiter verkleinern ({PdfCompressor.FormatSize(result.OriginalSize)}). Es wurde nichts gespeichert.",
                MessageBoxButton.OK, DialogIcon.Info);
            return;
        }

        if (MessageDialog.Show(this, "PDF komprimieren",
                $"{PdfCompressor.FormatSize(result.OriginalSize)} → {PdfCompressor.FormatSize(result.CompressedSize)}  (−{result.SavedPercent:0} %)\n" +
                $"{result.ImagesChanged} von {result.ImagesTotal} Bildern neu gespeichert.\n\n" +
                "Komprimierte Kopie jetzt speichern?",
                MessageBoxButton.YesNo, DialogIcon.Info) != MessageBoxResult.Yes) return;

        string? path = AskSavePath("Komprimierte Kopie speichern",
            Path.GetFileNameWithoutExtension(displayName) + "_komprimiert.pdf");
        if (path is null) return;
        RunWithErrors("Komprimierte Kopie speichern", () =>
        {
            // Only the compressed bytes are written to the new file; the open document and its
            // path stay untouched.
            PdfSession.WriteFileAtomic(path, result.Bytes);
            SetStatus($"Komprimierte Kopie gespeichert: {Path.GetFileName(path)} " +
                      $"({PdfCompressor.FormatSize(result.CompressedSize)})");
        });
    }

    private void OnSaveFlattened(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        CommitPendingEdits();
        string? path = AskSavePath("Fixierte Kopie speichern",
            Path.GetFileNameWithoutExtension(_session.DisplayName) + "_fixiert.pdf");
        if (path is null) return;

        RunWithErrors("Fixiert speichern", () =>
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var options = CreateSaveOptions();
                // The copy always embeds objects and flattens, whatever the embed setting is. The
                // session isn't marked saved, so its path and dirty state stay as they were.
                options.EmbedObjects = true;
                options.Flatten = true;
                byte[] bytes = _session.WriteToBytes(options);
                PdfSession.WriteFileAtomic(path, bytes);
                SetStatus($"Fixierte Kopie gespeichert: {Path.GetFileName(path)}");
            }
            finally { Mouse.OverrideCursor = null; }
        });
    }
}
