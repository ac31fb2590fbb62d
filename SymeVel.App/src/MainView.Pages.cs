/*
 * Connects the open PDF session to the main view's side panels: the thumbnail strip, page
 * operations, bookmarks, text search and the form-field list. The thumbnail strip is rebuilt from
 * the session's page list and is kept in step with the viewer's current page. It also serves as
 * the selection source and drag surface for operations that reorder, rotate, delete, duplicate,
 * insert and extract pages. Every operation reads the shared _session and returns early when no
 * document is open. The _syncingThumbs flag is raised around programmatic changes to the thumbnail
 * and search-result lists. Form-field refreshes are debounced through one lazily created
 * DispatcherTimer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;

namespace SymeVel.App;

public sealed partial class MainView
{
    /// <summary>
    /// Rebuilds _thumbs in session order, reusing the existing ThumbnailItem for each page that is
    /// still present so its rendered bitmap is kept rather than rendered again.
    /// </summary>
    private void RebuildThumbnails()
    {
        if (_session is null)
        {
            _thumbs.Clear();
            ThumbList.ItemsSource = null;
            ThumbList.ItemsSource = _thumbs;
            return;
        }
        // Maps each page to its current item before the list is cleared, so items can be looked up
        // by page during the loop below.
        var existing = _thumbs.ToDictionary(t => t.Page);
        _syncingThumbs = true;
        _thumbs.Clear();
        int num = 1;
        foreach (var page in _session.Pages)
        {
            if (!existing.TryGetValue(page, out var item))
                item = new ThumbnailItem(page);
            // Numbers are 1-based in session order, so the item for the third page gets 3 even if
            // it showed a different number before a move.
            item.Number = num++;
            item.UpdateSize();
            // Gedrehte Seiten brauchen ein neu gedrehtes Vorschaubild.
            if (item.RenderedRotation != page.ExtraRotation)
                item.Bitmap = null;
            _thumbs.Add(item);
        }
        // ItemsSource NEU setzen: Avalonias ItemsControl übernimmt die Items
        // sonst nur einmal (nach kompletter Liste + ItemsSource=null wirkt es
        // wie leer).
        ThumbList.ItemsSource = null;
        ThumbList.ItemsSource = _thumbs;
        // The flag is cleared before SyncThumbSelection because that method raises and clears it
        // again itself.
        _syncingThumbs = false;
        SyncThumbSelection();
    }

    /// <summary>
    /// Queues a thumbnail render unless the item already has a bitmap drawn for the page's current
    /// rotation.
    /// </summary>
    private void RequestThumb(ThumbnailItem item)
    {
        if (item.Bitmap is not null && item.RenderedRotation == item.Page.ExtraRotation) return;
        double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        // Requests physical pixels: a 120 × 170 item at a render scaling of 1.5 asks for 180 ×
        // 255, and each size is at least 1.
        int fw = Math.Max(1, (int)(item.Width * scale));
        int fh = Math.Max(1, (int)(item.Height * scale));
        // Rotation is captured now, so the callback records the rotation the bitmap was actually
        // drawn for. If the page is rotated while the render is pending, the mismatch causes a
        // later rebuild or request to replace that bitmap.
        int rot = item.Page.ExtraRotation;
        Viewer.Queue.Enqueue(new RenderRequest
        {
            Page = item.Page,
            FullWidth = fw, FullHeight = fh,
            Priority = 1000000 + item.Number,
            Owner = item,
            Kind = "thumb",
            Callback = bmp => { if (bmp is not null) { item.Bitmap = bmp; item.RenderedRotation = rot; } },
        });
    }

    /// <summary>
    /// Selects and scrolls to the thumbnail of the viewer's current page. It does nothing when the
    /// index is out of range or when several thumbnails are selected.
    /// </summary>
    private void SyncThumbSelection()
    {
        if (_session is null) return;
        int idx = Viewer.CurrentPageIndex;
        if (idx < 0 || idx >= _thumbs.Count) return;
        if (ThumbList.SelectedItems?.Count > 1) return; // Mehrfachauswahl beibehalten
        _syncingThumbs = true;
        ThumbList.SelectedItem = _thumbs[idx];
        ThumbList.ScrollIntoView(_thumbs[idx]);
        _syncingThumbs = false;
    }

    /// <summary>
    /// Returns the selected thumbnails' pages that are still in the session, sorted by session
    /// position rather than by click order. It returns an empty list when SelectedItems is null.
    /// </summary>
    private List<PageEntry> SelectedThumbPages()
    {
        var pages = ThumbList.SelectedItems?.OfType<ThumbnailItem>()
            .Select(t => t.Page).Where(p => _session!.Contains(p)).ToList();
        return pages?.OrderBy(p => _session!.IndexOf(p)).ToList() ?? new List<PageEntry>();
    }

    /// Betroffene Seiten: die Mehrfachauswahl in der Seitenmarkenansicht (falls vorhanden),
    /// sonst die aktuelle Seite.
    private List<PageEntry> TargetPages()
    {
        if (_session is null || _session.Pages.Count == 0) return new();
        var selected = SelectedThumbPages();
        // A single selected thumbnail does not count as a selection here, so the current page is
        // used instead.
        if (selected.Count > 1) return selected;
        // The clamp keeps a stale viewer index inside 0..Count-1.
        int idx = Math.Clamp(Viewer.CurrentPageIndex, 0, _session.Pages.Count - 1);
        return new List<PageEntry> { _session.Pages[idx] };
    }

    // ---- Seiten per Ziehen in der Seitenleiste verschieben ----

    private Point _thumbDragStart;
    /// <summary>
    /// A null value means the last press cannot start a drag, because it missed every thumbnail or
    /// was not a left-button press.
    /// </summary>
    private List<PageEntry>? _thumbDragPages;
    private bool _thumbDragging;

    /// <summary>
    /// Records where a press started and which pages a drag from that point would move. Nothing is
    /// moved until the release.
    /// </summary>
    private void OnThumbPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _thumbDragStart = e.GetPosition(ThumbList);
        _thumbDragging = false;
        // A press on a selected thumbnail drags the whole selection, any other press just that page.
        var item = ThumbAt(_thumbDragStart)?.DataContext as ThumbnailItem;
        // A press on a selected thumbnail takes the whole selection, sorted by session position.
        _thumbDragPages = item is null || !e.GetCurrentPoint(ThumbList).Properties.IsLeftButtonPressed ? null
            : ThumbList.SelectedItems?.Contains(item) == true ? SelectedThumbPages() : new List<PageEntry> { item.Page };
    }

    /// <summary>
    /// Example: a move of (3, 4) is 5 px from the start and stays a click, while (6, 8) is 10 px
    /// and turns the press into a drag.
    /// </summary>
    private void OnThumbPointerMoved(object? sender, PointerEventArgs e)
    {
        // The pointer must move at least 8 px before a press becomes a drag.
        if (_thumbDragPages is not null && Point.Distance(e.GetPosition(ThumbList), _thumbDragStart) >= 8)
            _thumbDragging = true;
    }

    /// <summary>
    /// The drag state is reset before the early returns, so every release ends the gesture even
    /// when nothing is moved.
    /// </summary>
    private void OnThumbPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var pages = _thumbDragging ? _thumbDragPages : null;
        _thumbDragPages = null;
        _thumbDragging = false;
        if (_session is null || pages is null || pages.Count == 0) return;
        // After the move, the viewer jumps to the new position of the first moved page.
        _session.MoveWholePages(pages, DropIndex(e.GetPosition(ThumbList)));
        Viewer.GoToPage(_session.IndexOf(pages[0]));
        e.Handled = true;
    }

    /// <summary>
    /// Hit-tests the list and walks up the visual tree to the ListBoxItem container under the
    /// point, if any.
    /// </summary>
    private ListBoxItem? ThumbAt(Point pos) =>
        (ThumbList.InputHitTest(pos) as Visual)?.FindAncestorOfType<ListBoxItem>(includeSelf: true);

    /// Zielindex (0..Pages.Count) für das Loslassen über der Seitenleiste.
    private int DropIndex(Point pos)
    {
        // Outside any thumbnail the pages go to the end. On the lower half of a thumbnail they go
        // after that page.
        if (ThumbAt(pos) is not { DataContext: ThumbnailItem item } container) return _session!.Pages.Count;
        // Example: the pointer is over page index 2, the container is 200 high and the pointer is
        // at y = 130 inside it, so the drop index becomes 3.
        int index = _session!.IndexOf(item.Page);
        if (ThumbList.TranslatePoint(pos, container) is { } p && p.Y > container.Bounds.Height / 2) index++;
        return index;
    }

    // ---- Menü und Seitenoperationen ----

    private MenuFlyout BuildThumbMenu()
    {
        // Builds the thumbnail context menu. The local Add helper attaches each action to its
        // item's Click event, and async actions are started without being awaited.
        var menu = new MenuFlyout();
        void Add(string text, Action action, MaterialIconKind icon)
        {
            var mi = new MenuItem { Header = text, Icon = new MaterialIcon { Kind = icon } };
            mi.Click += (_, _) => action();
            menu.Items.Add(mi);
        }
        Add("Nach links drehen", () => RotateTargets(-90), MaterialIconKind.RotateLeft);
        Add("Nach rechts drehen", () => RotateTargets(90), MaterialIconKind.RotateRight);
        menu.Items.Add(new Separator());
        Add("Duplizieren", DuplicatePages, MaterialIconKind.ContentCopy);
        Add("Leere Seite danach einfügen", InsertBlankPage, MaterialIconKind.FilePlusOutline);
        Add("PDF danach einfügen …", () => _ = InsertPdfAsync(), MaterialIconKind.FilePdfBox);
        menu.Items.Add(new Separator());
        Add("Als neue PDF speichern …", () => _ = ExtractPagesAsync(), MaterialIconKind.ContentSave);
        menu.Items.Add(new Separator());
        Add("Löschen", () => _ = DeletePagesAsync(), MaterialIconKind.DeleteOutline);
        return menu;
    }

    /// <summary>
    /// Rotates the target pages by delta degrees; the menu passes -90 or 90.
    /// </summary>
    private void RotateTargets(int delta)
    {
        if (_session is null) return;
        var pages = TargetPages();
        _session.RotatePages(pages, delta);
        SetStatus(pages.Count == 1 ? "Seite gedreht." : $"{pages.Count} Seiten gedreht.");
    }

    private async Task DeletePagesAsync()
    {
        if (_session is null) return;
        var pages = TargetPages();
        if (pages.Count == 0) return;
        // Refuses to delete every page, so the session always keeps at least one.
        if (pages.Count >= _session.Pages.Count)
        {
            await ShowError("Es kann nicht jede Seite gelöscht werden – mindestens eine muss erhalten bleiben.");
            return;
        }
        // Only multi-page deletes ask for confirmation; a single deletion relies on undo, as the
        // status text says.
        if (pages.Count > 1 && !await Confirm("Seiten löschen", $"{pages.Count} Seiten löschen?"))
            return;
        _session.DeletePages(pages);
        SetStatus(pages.Count == 1
            ? "Seite gelöscht (Rückgängig stellt sie wieder her)."
            : $"{pages.Count} Seiten gelöscht.");
    }

    /// <summary>
    /// Inserts a blank page after the current page and gives it the current page's width and
    /// height.
    /// </summary>
    private void InsertBlankPage()
    {
        if (_session is null) return;
        // Example: the current page is index 4, so the blank page goes in at index 5, and the
        // viewer follows it by looking up its new index.
        int idx = Math.Clamp(Viewer.CurrentPageIndex, 0, _session.Pages.Count - 1);
        var src = _session.Pages[idx];   // Größe der Seite übernehmen
        var blank = _session.InsertBlankPage(idx + 1, src.Geometry.Width, src.Geometry.Height);
        Viewer.GoToPage(_session.IndexOf(blank));
    }

    private void DuplicatePages()
    {
        if (_session is null) return;
        _session.DuplicatePages(TargetPages());
    }

    /// <summary>
    /// Moves the target block one step up (dir &lt; 0) or down (dir &gt; 0), treating it as a unit.
    /// </summary>
    private void MoveTargets(int dir)
    {
        if (_session is null) return;
        var pages = TargetPages();
        if (pages.Count == 0) return;
        int first = _session.IndexOf(pages[0]);
        int last = _session.IndexOf(pages[^1]);
        // A block that already touches the start or end of the document is left where it is.
        if (dir < 0 && first == 0) return;
        if (dir > 0 && last == _session.Pages.Count - 1) return;
        // The destination is an insertion position in the current order, as DropIndex produces.
        // Moving up inserts before the page preceding the block. Moving down inserts after the
        // page following it, which is at last + 1, hence last + 2. Example: a block at indices
        // 2..3 moving down targets 5.
        int dest = dir < 0 ? first - 1 : last + 2;
        _session.MoveWholePages(pages, dest);
        Viewer.GoToPage(_session.IndexOf(pages[0]));
    }

    /// Ganze Dokumente (PDF oder Bild) an der Cursorposition einfügen.
    private async Task InsertPdfAsync()
    {
        // Lets the user pick PDFs or images and inserts them after the current page. A page range
        // is asked for only when exactly one file is picked.
        if (_session is null) return;
        var files = await PickFilesAsync("PDF einfügen", multiple: true, PdfType, ImageType);
        if (files.Count == 0) return;
        // Example: on the last page of a 10-page document the insertion index is 10, which appends
        // the files; the clamp caps the index at Count.
        await InsertFilesAsPagesAsync(files, Math.Clamp(Viewer.CurrentPageIndex + 1, 0, _session.Pages.Count), files.Count == 1);
    }

    private async Task InsertImagePageAsync()
    {
        if (_session is null) return;
        var files = await PickFilesAsync("Bild als Seite einfügen", multiple: true, ImageType);
        if (files.Count == 0) return;
        await InsertFilesAsPagesAsync(files, Math.Clamp(Viewer.CurrentPageIndex + 1, 0, _session.Pages.Count));
    }

    /// <summary>
    /// Inserts the files one after another at an advancing index, so they keep their picked order.
    /// The files after a failing file are skipped, but the pages already inserted stay.
    /// </summary>
    private async Task InsertFilesAsPagesAsync(IReadOnlyList<IStorageFile> files, int index, bool askRange = false)
    {
        if (_session is null) return;
        int inserted = 0;
        foreach (var file in files)
        {
            // Files are classified only by extension: .pdf in any letter case goes through the PDF
            // path, and every other file is treated as an image.
            var ext = Path.GetExtension(file.Name).ToLowerInvariant();
            try
            {
                var bytes = await ReadAllAsync(file);
                if (ext == ".pdf")
                {
                    string? password = null;
                    // This loop repeats per file until the document opens; each wrong or missing
                    // password leads to a new prompt.
                    while (true)
                    {
                        try
                        {
                            // The probe opens the bytes with the current password to learn the
                            // page count and to surface a PdfPasswordException. It is disposed at
                            // the end of each loop pass.
                            using var probe = PdfiumDocument.Load(bytes, password, true);
                            IReadOnlyList<int>? pageIndices = null;
                            if (askRange && probe.PageCount > 1)
                            {
                                int total = probe.PageCount;
                                // The validator accepts blank input, meaning all pages, and
                                // otherwise requires a range that ParsePageRange accepts.
                                var rangeText = await Dialogs.InputAsync("Seiten einfügen",
                                    $"„{file.Name}“ hat {total} Seiten.\nWelche einfügen? (leer = alle, z. B. 1-3, 5)",
                                    "",
                                    v => v.Trim().Length != 0 && ParsePageRange(v, total) is null
                                        ? "Ungültige Angabe. Beispiel: 1-3, 5, 8-10" : null);
                                // Cancelling returns at once, so later files are skipped and no
                                // status is shown for pages already inserted.
                                if (rangeText is null) return;
                                // A null pageIndices means that every page is inserted.
                                pageIndices = rangeText.Trim().Length == 0 ? null : ParsePageRange(rangeText, total);
                            }
                            var pages = _session.InsertDocument(bytes, password, file.Name, index, pageIndices);
                            // The insertion index moves past the new pages, so the next file
                            // follows them.
                            index += pages.Count;
                            inserted += pages.Count;
                            break;
                        }
                        catch (PdfPasswordException)
                        {
                            // Asks for a password and retries the load. The same prompt appears
                            // again after a wrong password, and cancelling ends the whole method.
                            password = await Dialogs.InputAsync("Kennwortgeschützt",
                                $"„{file.Name}“ ist kennwortgeschützt. Kennwort:", "");
                            if (password is null) return;
                        }
                    }
                }
                else
                {
                    // Converts the image bytes with ImageLoader.ToPdfCompatible and inserts the
                    // result as one new page.
                    var converted = ImageLoader.ToPdfCompatible(bytes);
                    _session.InsertImagePage(converted, file.Name, index);
                    index++;
                    inserted++;
                }
            }
            catch (Exception ex)
            {
                await ShowError($"„{file.Name}“ konnte nicht eingefügt werden.\n\n{ex.Message}");
                break;
            }
        }
        if (inserted > 0)
        {
            SetStatus($"{inserted} Seite(n) eingefügt.");
            // Jumps to the first inserted page. Example: with a start index of 4 and 3 pages
            // inserted, index ends at 7, and 7 - 3 = 4.
            Viewer.GoToPage(Math.Max(0, index - inserted));
        }
    }

    /// „1-3, 5, 8-10“ → nullbasierte Indizes (in Eingabereihenfolge).
    /// null bei ungültiger Angabe.
    internal static List<int>? ParsePageRange(string text, int pageCount)
    {
        var result = new List<int>();
        // Splits the input on commas and semicolons and drops empty entries, so "1,,2" is read
        // like "1, 2".
        foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Example for 10 pages: "1-3, 5" gives [0, 1, 2, 4], "8-" gives 8 to 10, "-2" gives 1
            // to 2, and "5-3" counts down to [4, 3, 2].
            var range = part.Split('-', StringSplitOptions.TrimEntries);
            if (range.Length == 1 && int.TryParse(range[0], out int single))
            {
                if (single < 1 || single > pageCount) return null;
                result.Add(single - 1);
            }
            else if (range.Length == 2)
            {
                // An empty side of a dash means 1 or pageCount. Text that is not a number becomes
                // -1 and then fails the range check.
                int from = range[0].Length == 0 ? 1 : int.TryParse(range[0], out int a) ? a : -1;
                int to = range[1].Length == 0 ? pageCount : int.TryParse(range[1], out int b) ? b : -1;
                if (from < 1 || to < 1 || from > pageCount || to > pageCount) return null;
                if (from <= to)
                    for (int p = from; p <= to; p++) result.Add(p - 1);
                else
                    for (int p = from; p >= to; p--) result.Add(p - 1);
            }
            else return null;
        }
        // Duplicates are kept, but input that yields no pages at all, such as ",;", counts as
        // invalid.
        return result.Count > 0 ? result : null;
    }

    private async Task ExtractPagesAsync()
    {
        if (_session is null) return;
        // Commits pending edits before the pages are read and written.
        CommitPendingEdits();
        // The session is captured locally, so the awaits below keep using the same document even
        // if _session changes.
        var session = _session;
        var pages = TargetPages();
        string suggested = pages.Count == 1
            ? $"Seite {session.IndexOf(pages[0]) + 1}"
            : $"{pages.Count} Seiten";
        // The prompt is prefilled with the 1-based numbers of the target pages, for example "2, 3,
        // 7".
        var input = await Dialogs.InputAsync("Seiten extrahieren",
            "Welche Seiten sollen in eine neue PDF? (Standard: " + suggested + ")",
            string.Join(", ", pages.Select(p => session.IndexOf(p) + 1)),
            v => ParsePageRange(v, session.Pages.Count) is null ? "Ungültige Angabe. Beispiel: 1-3, 5" : null);
        if (input is null) return;
        // Maps the indices to pages in input order; Distinct keeps the first occurrence, so "1-3,
        // 2" extracts three pages.
        var selected = ParsePageRange(input, session.Pages.Count)!.Select(i => session.Pages[i]).Distinct().ToList();

        var file = await PickSaveAsync("Seiten als neue PDF speichern",
            Path.GetFileNameWithoutExtension(DocName) + "_Auszug.pdf", PdfType, "pdf");
        if (file is null) return;
        try
        {
            var opts = CreateSaveOptions();
            opts.Pages = selected;
            // The PDF is serialised on a worker thread so the UI stays responsive.
            var bytes = await Task.Run(() => session.WriteToBytes(opts));
            await WriteAsync(new StorageLocation(file), bytes);
            SetStatus($"{selected.Count} Seite(n) gespeichert: {file.Name}");
        }
        catch (Exception ex)
        {
            await ShowError("Extrahieren fehlgeschlagen.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Writes every page of the document to its own PDF file in a chosen local folder.
    /// </summary>
    private async Task SplitPagesAsync()
    {
        if (_session is null || Storage is null) return;
        CommitPendingEdits();
        var folders = await Storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Zielordner für die einzelnen Seiten",
        });
        if (folders.Count == 0) return;
        var folder = folders[0].TryGetLocalPath();
        // Folders without a local file-system path are ignored.
        if (folder is null) return;

        var session = _session;
        string stem = Path.GetFileNameWithoutExtension(DocName);
        try
        {
            int count = await Task.Run(() =>
            {
                int n = 0;
                // Iterates over a snapshot of the page list. Files are named with a three-digit
                // counter, for example Bericht_Seite_007.pdf.
                foreach (var page in session.Pages.ToList())
                {
                    n++;
                    var opts = CreateSaveOptions();
                    opts.Pages = new[] { page };
                    PdfSession.WriteFileAtomic(Path.Combine(folder, $"{stem}_Seite_{n:000}.pdf"),
                        session.WriteToBytes(opts));
                }
                return n;
            });
            SetStatus($"{count} Dateien in „{folder}“ gespeichert.");
        }
        catch (Exception ex)
        {
            // If a write fails, the files written before it remain in the folder.
            await ShowError("Aufteilen fehlgeschlagen.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Fills the bookmark tree from the primary renderer's outline and shows the placeholder text
    /// when there are no entries.
    /// </summary>
    private void RebuildOutline()
    {
        if (_session is null)
        {
            OutlineTree.ItemsSource = null;
            NoBookmarksText.IsVisible = true;
            return;
        }
        List<Core.Model.OutlineItem> items;
        try { items = _session.Primary.Renderer.GetOutline(); }
        catch { items = new List<Core.Model.OutlineItem>(); }
        OutlineTree.ItemsSource = items;
        NoBookmarksText.IsVisible = items.Count == 0;
    }

    // ---- Suche ----

    private void ShowSearch()
    {
        if (_session is null) return;
        if (Viewer.HasTextSelection)
        {
            var sel = Viewer.GetSelectedText().Trim();
            // Only selections of 1 to 79 characters prefill the search box.
            if (sel.Length > 0 && sel.Length < 80) SearchBox.Text = sel;
        }
        ShowSide("Suche");
    }

    /// <summary>
    /// Resets all search state and removes the highlights from the viewer.
    /// </summary>
    private void ClearSearch()
    {
        _searchHits.Clear();
        _searchIndex = -1;
        _lastQuery = "";
        SearchResultsList.ItemsSource = null;
        SearchCountText.Text = "";
        Viewer.SetSearchResults(Array.Empty<SearchHit>(), null);
    }

    /// <summary>
    /// Searches off the UI thread and keeps at most 5000 hits. An empty query clears the previous
    /// results.
    /// </summary>
    private async Task RunSearchAsync()
    {
        if (_session is null) return;
        var query = (SearchBox.Text ?? "").Trim();
        _lastQuery = query;
        if (query.Length == 0) { ClearSearch(); return; }
        bool matchCase = MatchCaseBox.IsChecked == true;
        bool whole = WholeWordBox.IsChecked == true;
        var session = _session;
        SearchCountText.Text = "Suche …";
        List<SearchHit> hits;
        try
        {
            hits = await Task.Run(() =>
                session.Search(query, matchCase, whole, CancellationToken.None).Take(5000).ToList());
        }
        catch (Exception ex)
        {
            SearchCountText.Text = "Fehler: " + ex.Message;
            return;
        }
        // The results are dropped if another document was opened while the search ran.
        if (!ReferenceEquals(session, _session)) return;
        _searchHits = hits;
        _syncingThumbs = true;
        SearchResultsList.ItemsSource = hits;
        _syncingThumbs = false;
        SearchCountText.Text = hits.Count == 0 ? "Keine Treffer"
            : hits.Count >= 5000 ? "5000+ Treffer" : $"{hits.Count} Treffer";
        _searchIndex = hits.Count > 0 ? 0 : -1;
        ShowSearchHit();
    }

    /// <summary>
    /// With no valid current hit, all hits stay highlighted and none is focused; otherwise the
    /// current hit is shown and selected in the result list.
    /// </summary>
    private void ShowSearchHit()
    {
        if (_searchIndex < 0 || _searchIndex >= _searchHits.Count)
        {
            Viewer.SetSearchResults(_searchHits, null);
            return;
        }
        Viewer.SetSearchResults(_searchHits, _searchHits[_searchIndex]);
        SearchCountText.Text = $"{_searchIndex + 1} von {_searchHits.Count}";
        _syncingThumbs = true;
        SearchResultsList.SelectedIndex = _searchIndex;
        if (SearchResultsList.SelectedItem is not null)
            SearchResultsList.ScrollIntoView(SearchResultsList.SelectedItem);
        _syncingThumbs = false;
    }

    private void SearchStep(int dir)
    {
        // Without hits, the next or previous step starts a search when there is text, and
        // otherwise opens the search panel.
        if (_searchHits.Count == 0)
        {
            // Suche frisch starten
            if ((SearchBox.Text ?? "").Trim().Length > 0)
                _ = RunSearchAsync();
            else
                ShowSearch();
            return;
        }
        // Wraps in both directions: with 5 hits at index 0, dir = -1 gives (0 - 1 + 5) % 5 = 4.
        _searchIndex = (_searchIndex + dir + _searchHits.Count) % _searchHits.Count;
        ShowSearchHit();
    }

    // ---- Formularfelder: verzögertes Neuladen ----

    private void ScheduleFieldsRefresh()
    {
        // Each call restarts the 220 ms timer, so a burst of changes produces one refresh, 220 ms
        // after the last call.
        _fieldsTimer ??= CreateFieldsTimer();
        _fieldsTimer.Stop();
        _fieldsTimer.Start();
    }

    private DispatcherTimer CreateFieldsTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        t.Tick += (_, _) =>
        {
            // Stops the timer so the refresh runs once per schedule.
            t.Stop();
            RefreshFieldsPanel();
            // The properties panel is rebuilt only outside design mode and when no objects are
            // selected.
            if (!Viewer.DesignMode && Viewer.SelectedObjects.Count == 0) RebuildProperties();
        };
        return t;
    }

    /// <summary>
    /// Shows how many editable fields are filled and how many required fields are still open, and
    /// lists every field.
    /// </summary>
    private void RefreshFieldsPanel()
    {
        if (_session is null)
        {
            FieldsList.ItemsSource = null;
            FieldsSummaryText.Text = "";
            FieldsProgress.Value = 0;
            return;
        }
        var session = _session;
        var all = session.ActiveFields.ToList();
        var editable = all.Where(f => FormFieldInfo.IsEditableKind(f.Kind)).ToList();
        int filled = editable.Count(f => !f.IsEmpty);
        FieldsSummaryText.Text = all.Count == 0
            ? "Dieses Dokument hat keine Formularfelder. Über FORMULAR → Felder bearbeiten können Sie welche anlegen."
            : $"{filled} von {editable.Count} Feldern ausgefüllt"
              + (editable.Any(f => f.IsRequired && f.IsEmpty)
                 ? $" · {editable.Count(f => f.IsRequired && f.IsEmpty)} Pflichtfeld(er) offen" : "");
        // Maximum is at least 1, so a form with no editable fields still has a valid range of
        // 0..1.
        FieldsProgress.Maximum = Math.Max(1, editable.Count);
        FieldsProgress.Value = filled;

        // Sorts fields by the earliest session position among their widgets' pages, with fields
        // whose pages are all missing placed last, then by the first widget's Y.
        FieldsList.ItemsSource = all
            .OrderBy(f => f.Widgets.Select(w => session.IndexOf(w.Page)).Where(i => i >= 0).DefaultIfEmpty(int.MaxValue).Min())
            .ThenBy(f => f.Widgets[0].Bounds.Y)
            .ToList();
    }

    /// <summary>
    /// Strings up to 40 characters come back with newlines turned into spaces; longer ones are cut
    /// to their first 40 characters plus an ellipsis.
    /// </summary>
    private static string Shorten(string s) => s.Length <= 40 ? s.Replace('\n', ' ') : s[..40] + "…";

    private void FocusField(FormField field)
    {
        if (_session is null) return;
        // Uses the first widget whose page is still in the session and shows widgets; if there is
        // none, nothing happens.
        var widget = field.Widgets.FirstOrDefault(w => _session.Contains(w.Page) && w.Page.ShowWidgets);
        if (widget is null) return;
        // In design mode the widget is scrolled into view and selected for editing; otherwise it
        // receives input focus.
        if (Viewer.DesignMode)
        {
            Viewer.RevealPageRect(widget.Page, widget.Bounds);
            Viewer.SelectWidget(widget);
        }
        else Viewer.FocusWidget(widget);
    }

    // ---- Signaturen ----

    private void ShowSignatures() => ShowSide("Signaturen");
}
