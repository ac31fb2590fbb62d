/*
 * Handles the thumbnail strip, the bookmark tree, text search, the form-field panel and signatures
 * for the main window. A thumbnail drag starts only once the left button has moved at least 8
 * pixels. It carries the selected pages in document order and drops them, or external files, at an
 * index worked out from the item under the cursor. Search runs on a worker task, and its results
 * are thrown away if the session changed meanwhile; _searchHits and _searchIndex form a shared
 * cursor that drives both the viewer highlight and the result list. Form-panel refreshes are
 * debounced through one lazily created dispatcher timer. Signature checks also run in the
 * background and are dropped if the primary document changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SymeVel.Core.Forms;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using SymeVel.Dialogs;
using SymeVel.Viewer;

namespace SymeVel;

public partial class MainWindow
{
    // ----- Seiten per Drag & Drop verschieben -----

    private void OnThumbMouseMove(object sender, MouseEventArgs e)
    {
        // A drag begins only if a mouse-down has armed _thumbDragPending and the left button is
        // still held.
        if (!_thumbDragPending || e.LeftButton != MouseButtonState.Pressed || _session is null) return;
        var pos = e.GetPosition(ThumbList);
        // The 8-pixel threshold lets plain clicks and small jitter select thumbnails without
        // dragging. Clearing the flag afterwards means each press starts at most one drag.
        if ((pos - _thumbDragStart).Length < 8) return;
        _thumbDragPending = false;

        var pages = SelectedThumbPages();
        if (pages.Count == 0) return;
        // The custom format key must match the one OnThumbDrop reads back. DoDragDrop does not
        // return until the drop or cancel has finished.
        DragDrop.DoDragDrop(ThumbList, new DataObject("SymeVel.Seiten", pages), DragDropEffects.Move);
    }

    /// Zielindex (0..Pages.Count) für einen Drop auf der Vorschau-Leiste.
    private int DropIndex(DragEventArgs e)
    {
        var pos  = e.GetPosition(ThumbList);
        var item = ItemAt(pos);
        // Dropping on empty space below the items, or having no session, appends at the end
        // (Pages.Count, or 0 without a session).
        if (item is null || _session is null) return _session?.Pages.Count ?? 0;

        int index = _session.IndexOf(item.Page);
        // A drop on the lower half of an item inserts after it. For example, the lower half of the
        // thumbnail at index 2 gives 3, and the upper half gives 2. If the container is not
        // realized, the index stays before the item.
        if (ThumbList.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container &&
            e.GetPosition(container).Y > container.ActualHeight / 2)
            index++;
        return index;
    }

    private void OnThumbDrop(object sender, DragEventArgs e)
    {
        if (_session is null) return;
        int index = DropIndex(e);

        // An internal page drag is checked before external files, so a page move never falls
        // through to file insertion.
        if (e.Data.GetData("SymeVel.Seiten") is List<Core.Model.PageEntry> pages)
        {
            _session.MovePages(pages, index);
            e.Handled = true;
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            // Paths dropped from outside are inserted as new pages at the same computed index.
            InsertFilesAsPages(paths, index, kopieren: false);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The pages are sorted by position in the document, not by click order, so a moved block keeps
    /// its relative order. The null-forgiving _session is only reached from callers that have
    /// already checked for a session.
    /// </summary>
    private List<Core.Model.PageEntry> SelectedThumbPages()
        => ThumbList.SelectedItems.OfType<ThumbnailItem>()
            .Select(t => t.Page)
            .OrderBy(p => _session!.IndexOf(p))
            .ToList();

    /// Ziel für Einfügen/Drehen/Duplizieren: Auswahl oder aktuelle Seite.
    private List<Core.Model.PageEntry> TargetPages()
    {
        if (_session is null || _session.Pages.Count == 0) return new List<Core.Model.PageEntry>();
        var selected = SelectedThumbPages();
        // Only a multi-selection wins. With one or no thumbnail selected, the viewer's current
        // page is used instead. The clamp guards a stale index: CurrentPageIndex 7 with 5 pages
        // yields page index 4.
        if (selected.Count > 1) return selected;
        int i = Math.Clamp(Viewer.CurrentPageIndex, 0, _session.Pages.Count - 1);
        return new List<Core.Model.PageEntry> { _session.Pages[i] };
    }

    private System.Windows.Controls.ContextMenu BuildThumbContextMenu()
    {
        var menu = new System.Windows.Controls.ContextMenu();
        // A local helper creates each entry and wires its click handler into the menu being built.
        void Add(string header, RoutedEventHandler handler)
        {
            var item = new System.Windows.Controls.MenuItem { Header = header };
            item.Click += handler;
            menu.Items.Add(item);
        }
        Add("Nach links drehen",  OnRotateLeft);
        Add("Nach rechts drehen", OnRotateRight);
        menu.Items.Add(new System.Windows.Controls.Separator());
        Add("Duplizieren",               OnDuplicatePages);
        Add("Leere Seite danach einfügen", OnInsertBlankPage);
        Add("PDF danach einfügen …",     OnInsertPdf);
        menu.Items.Add(new System.Windows.Controls.Separator());
        Add("Als neue PDF speichern …",  OnExtractPages);
        menu.Items.Add(new System.Windows.Controls.Separator());
        Add("Löschen",                   OnDeletePages);
        return menu;
    }

    // ----- Lesezeichen -----

    private void RebuildOutline()
    {
        OutlineTree.Items.Clear();
        if (_session is null)
        {
            NoBookmarksText.Visibility = Visibility.Visible;
            return;
        }

        List<OutlineItem> outline;
        // Any failure while reading the outline is treated as "no bookmarks", so a damaged outline
        // only shows the empty hint.
        try { outline = _session.Primary.Renderer.GetOutline(); }
        catch { outline = new List<OutlineItem>(); }

        foreach (var item in outline) OutlineTree.Items.Add(CreateOutlineNode(item));
        NoBookmarksText.Visibility = outline.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the tree depth-first, one node per outline item, recursing into its children. Tag
    /// keeps the OutlineItem for selection handlers. A title trimmed at 190 px stays readable in
    /// full through the tooltip, and an empty title gets a placeholder.
    /// </summary>
    private TreeViewItem CreateOutlineNode(OutlineItem item)
    {
        var node = new TreeViewItem
        {
            Header = new TextBlock
            {
                Text = item.Title.Length > 0 ? item.Title : "(ohne Titel)",
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 190,
                ToolTip = item.Title
            },
            Tag = item
        };
        foreach (var child in item.Children) node.Items.Add(CreateOutlineNode(child));
        return node;
    }

    // ===================================================================
    // Suche
    // ===================================================================

    private void OnShowSearch(object sender, RoutedEventArgs e)
    {
        RailSearch.IsChecked = true;
        // Wird gerade Text im Dokument markiert, sofort übernehmen.
        if (Viewer.HasTextSelection)
        {
            string sel = Viewer.GetSelectedText().Trim();
            // A document selection is copied into the box only if, after trimming, it has 1 to 79
            // characters; otherwise the previous query is kept.
            if (sel.Length > 0 && sel.Length < 80)
                SearchBox.Text = sel;
        }
        // Input priority runs after pending layout and render work, so focusing and selecting
        // happen once the search panel opened above is actually shown.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ClearSearch()
    {
        // Resetting _lastQuery to empty makes the next Enter run a fresh search instead of
        // stepping through hits.
        _searchHits.Clear();
        _searchIndex = -1;
        _lastQuery   = "";
        SearchResultsList.ItemsSource = null;
        SearchCountText.Text = "";
        Viewer.SetSearchResults(Array.Empty<SearchHit>(), null);
    }

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter with an unchanged query and existing hits steps through them, backwards with
            // Shift. A changed query, or none found yet, starts a new search; the task is not
            // awaited because RunSearchAsync reports its own errors.
            if (SearchBox.Text.Trim() == _lastQuery && _searchHits.Count > 0)
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) OnSearchPrev(this, e);
                else OnSearchNext(this, e);
            }
            else
            {
                _ = RunSearchAsync();
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            ClearSearch();
            Viewer.Focus();
            e.Handled = true;
        }
    }

    private async Task RunSearchAsync()
    {
        if (_session is null) return;
        string query = SearchBox.Text.Trim();
        // The query is recorded before the empty check, so an empty box also leaves _lastQuery
        // empty after ClearSearch.
        _lastQuery = query;
        if (query.Length == 0)
        {
            ClearSearch();
            return;
        }

        bool matchCase = MatchCaseBox.IsChecked == true;
        bool whole     = WholeWordBox.IsChecked == true;
        // The session is captured so it can be compared after the await. If another document was
        // opened in the meantime, the stale hits are discarded.
        var session    = _session;

        SearchCountText.Text = "Suche …";
        List<SearchHit> hits;
        try
        {
            // The search runs on the thread pool and is capped at 5000 hits. An exception is shown
            // in the count text and leaves the previous hits untouched.
            hits = await Task.Run(() => session.Search(query, matchCase, whole).Take(5000).ToList());
        }
        catch (Exception ex)
        {
            SearchCountText.Text = "Fehler: " + ex.Message;
            return;
        }
        if (session != _session) return;

        _searchHits = hits;
        SearchResultsList.ItemsSource = hits.Select(h => new SearchResultItem(
            h, $"SEITE {session.IndexOf(h.Page) + 1}", h.Context)).ToList();
        // Exactly 5000 hits also reads "5000+", because the cap cannot tell 5000 apart from more.
        SearchCountText.Text = hits.Count == 0 ? "Keine Treffer"
            : hits.Count >= 5000 ? "5000+ Treffer" : $"{hits.Count} Treffer";

        // With hits, the first one is selected, and ShowSearchHit immediately replaces the total
        // with "1 von N".
        _searchIndex = hits.Count > 0 ? 0 : -1;
        ShowSearchHit();
    }

    private void ShowSearchHit()
    {
        // An index out of range keeps all hits marked in the viewer but highlights none as
        // current.
        if (_searchIndex < 0 || _searchIndex >= _searchHits.Count)
        {
            Viewer.SetSearchResults(_searchHits, null);
            return;
        }
        Viewer.SetSearchResults(_searchHits, _searchHits[_searchIndex]);
        SearchCountText.Text = $"{_searchIndex + 1} von {_searchHits.Count}";
        if (SearchResultsList.Items.Count > _searchIndex)
        {
            // The flag stops the SelectionChanged raised here from re-entering through
            // OnSearchResultSelected, which returns early while it is set.
            _syncingThumbs = true;
            SearchResultsList.SelectedIndex = _searchIndex;
            SearchResultsList.ScrollIntoView(SearchResultsList.SelectedItem);
            _syncingThumbs = false;
        }
    }

    private void OnSearchNext(object sender, RoutedEventArgs e)
    {
        if (_searchHits.Count == 0)
        {
            // Without hits, Next either searches the typed text or, if the box is empty, opens and
            // focuses the search panel.
            if (SearchBox.Text.Trim().Length > 0) _ = RunSearchAsync();
            else OnShowSearch(sender, e);
            return;
        }
        // Wraps around: with 3 hits, index 2 goes to 0.
        _searchIndex = (_searchIndex + 1) % _searchHits.Count;
        ShowSearchHit();
    }

    private void OnSearchPrev(object sender, RoutedEventArgs e)
    {
        if (_searchHits.Count == 0) return;
        // Adding Count before the modulo keeps the result non-negative: with 3 hits, index 0 goes
        // to (0 - 1 + 3) % 3 = 2.
        _searchIndex = (_searchIndex - 1 + _searchHits.Count) % _searchHits.Count;
        ShowSearchHit();
    }

    private void OnSearchResultSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingThumbs || SearchResultsList.SelectedIndex < 0) return;
        _searchIndex = SearchResultsList.SelectedIndex;
        ShowSearchHit();
    }

    // ===================================================================
    // Formularfelder & Signaturen
    // ===================================================================

    /// Formularansicht mit kurzer Verzögerung neu aufbauen (nicht bei jedem Tastendruck).
    private void ScheduleFieldsRefresh()
    {
        // Stopping and restarting the timer resets the 220 ms interval, so a burst of calls
        // produces one refresh 220 ms after the last one.
        _fieldsTimer ??= CreateFieldsTimer();
        _fieldsTimer.Stop();
        _fieldsTimer.Start();
    }

    private System.Windows.Threading.DispatcherTimer CreateFieldsTimer()
    {
        var t = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(220) };
        t.Tick += (_, _) =>
        {
            // The tick stops the timer, which makes each scheduled refresh run once. Properties
            // are rebuilt only outside design mode and with no objects selected.
            t.Stop();
            RefreshFieldsPanel();
            if (!Viewer.DesignMode && Viewer.SelectedObjects.Count == 0) RebuildProperties();
        };
        return t;
    }

    private void RefreshFieldsPanel()
    {
        if (_session is null)
        {
            FieldsList.ItemsSource = null;
            FieldsSummaryText.Text = "";
            FieldsProgress.Value   = 0;
            return;
        }

        // Filled and required counts consider only editable kinds. For example, 5 editable fields,
        // 3 filled and 1 required empty show "3 von 5 Feldern ausgefüllt · 1 Pflichtfeld(er)
        // offen".
        var all      = _session.ActiveFields.ToList();
        var editable = all.Where(f => FormFieldInfo.IsEditableKind(f.Kind)).ToList();
        int filled   = editable.Count(f => !f.IsEmpty);

        FieldsSummaryText.Text = all.Count == 0
            ? "Dieses Dokument hat keine Formularfelder. Über FORMULAR → Felder bearbeiten " +
              "können Sie welche anlegen."
            : $"{filled} von {editable.Count} Feldern ausgefüllt" +
              (editable.Any(f => f.IsRequired && f.IsEmpty)
                  ? $" · {editable.Count(f => f.IsRequired && f.IsEmpty)} Pflichtfeld(er) offen" : "");
        // A maximum of at least 1 keeps the progress bar valid when there are no editable fields.
        FieldsProgress.Maximum = Math.Max(1, editable.Count);
        FieldsProgress.Value   = filled;

        var ok       = (Brush)FindResource("Success");
        var req      = (Brush)FindResource("Accent3");
        var empty    = (Brush)FindResource("TextMute");
        // Fields are ordered by the earliest page index among their widgets, ignoring widgets on
        // pages not in the session (-1); a field with none of those sorts last via int.MaxValue.
        // Ties go to the smallest widget top. The status colour is Success when filled, Accent3
        // when empty and required, and TextMute otherwise.
        FieldsList.ItemsSource = all
            .OrderBy(f => f.Widgets.Select(w => _session.IndexOf(w.Page))
                .Where(i => i >= 0).DefaultIfEmpty(int.MaxValue).Min())
            .ThenBy(f => f.Widgets.Min(w => w.Bounds.Top))
            .Select(f => new FieldListItem
            {
                Field       = f,
                Name        = f.Tooltip.Length > 0 ? f.Tooltip : f.Name,
                Detail      = f.KindLabel + (f.IsRequired ? " · Pflicht" : "") +
                              (f.IsEmpty ? "" : " · " + Shorten(FormDataExchange.DisplayValue(f))),
                StatusBrush = f.IsEmpty ? (f.IsRequired ? req : empty) : ok
            }).ToList();
    }

    /// <summary>
    /// Strings of up to 40 characters have line breaks flattened to spaces. Longer ones are cut to
    /// their first 40 characters plus an ellipsis.
    /// </summary>
    private static string Shorten(string s)
        => s.Length <= 40 ? s.Replace('\n', ' ') : s[..40] + "…";

    private void OnFieldListSelected(object sender, SelectionChangedEventArgs e)
    {
        if (FieldsList.SelectedItem is not FieldListItem item) return;
        FocusField(item.Field);
    }

    private void FocusField(FormField field)
    {
        if (_session is null) return;
        // Uses the first widget whose page is still in the session. A field with no such widget is
        // ignored.
        var w = field.Widgets.FirstOrDefault(w => _session.IndexOf(w.Page) >= 0);
        if (w is null) return;

        Viewer.RevealPageRect(w.Page, w.Bounds);
        // In design mode the widget is selected for editing. Otherwise the reveal is repeated at
        // Background priority, so it runs again after pending layout has settled.
        if (Viewer.DesignMode)
        {
            Viewer.SelectWidget(w);
            return;
        }
        Dispatcher.BeginInvoke(new Action(
            () => Viewer.RevealPageRect(w.Page, w.Bounds)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The primary source is captured before the background check. If it is no longer the session's
    /// primary when the check returns, the results are dropped.
    /// </summary>
    private async void RefreshSignaturesPanel()
    {
        SignaturesList.ItemsSource = null;
        if (_session is null)
        {
            SignaturesSummaryText.Text = "";
            return;
        }

        var src = _session.Primary;
        List<RawSignature> raw;
        // A failure while reading signatures is treated the same as a document without signatures.
        try { raw = src.Renderer.GetSignatures(); }
        catch { raw = new(); }

        if (raw.Count == 0)
        {
            SignaturesSummaryText.Text = "Dieses Dokument enthält keine digitalen Signaturen.";
            return;
        }
        SignaturesSummaryText.Text = "Prüfe Signaturen …";

        var checks = await Task.Run(() => raw.Select(SymeVel.Core.Signatures.SignatureVerifier.Verify).ToList());
        if (_session?.Primary != src) return;   // Datei inzwischen gewechselt

        int intact = checks.Count(c => c.IsIntact);
        SignaturesSummaryText.Text = $"{checks.Count} Signatur(en), {intact} unverändert.";
        SignaturesList.ItemsSource = checks.Select(c => new SignatureListItem(c)).ToList();
    }

    private void OnShowSignatures(object sender, RoutedEventArgs e)
    {
        RailSignatures.IsChecked = true;
        RefreshSignaturesPanel();
    }

    /// Menü mit gespeicherten Signaturen und Verwaltung erzeugen.
    private void RebuildSignatureMenu()
    {
        // The menu is rebuilt from the library each time, and is called again after every add or
        // remove.
        SignatureMenu.Items.Clear();
        var saved = Services.SignatureLibrary.Load();

        foreach (var sig in saved)
        {
            // The bitmap may be null, in which case the preview box stays empty but the entry
            // still works.
            var bmp = sig.LoadBitmap();

            var headerPanel = new System.Windows.Controls.StackPanel
                { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Kleine Vorschau der Unterschrift im Menüeintrag.
            headerPanel.Children.Add(new System.Windows.Controls.Border
            {
                Width   = 120, Height = 36,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xF4, 0xF7, 0xFC)),
                CornerRadius = new System.Windows.CornerRadius(4),
                Margin = new System.Windows.Thickness(0, 0, 10, 0),
                Child = bmp is null ? null : new System.Windows.Controls.Image
                {
                    Source = bmp, Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new System.Windows.Thickness(4, 2, 4, 2)
                }
            });
            headerPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = sig.Name + (sig.IsInitials ? " (Initialen)" : ""),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            var item = new System.Windows.Controls.MenuItem { Header = headerPanel };
            // Each click handler captures its own loop variable, so every entry places the
            // signature it shows.
            item.Click += (_, _) => PlaceSavedSignature(sig);
            SignatureMenu.Items.Add(item);
        }

        if (saved.Count > 0) SignatureMenu.Items.Add(new System.Windows.Controls.Separator());
        var create = new System.Windows.Controls.MenuItem { Header = "Neue Unterschrift erstellen …" };
        create.Click += (_, _) => OnCreateSignature(this, new RoutedEventArgs());
        SignatureMenu.Items.Add(create);

        // The delete submenu exists only when signatures are saved. Each delete asks for
        // confirmation, then rebuilds this menu and the property panel.
        if (saved.Count > 0)
        {
            var manage = new System.Windows.Controls.MenuItem { Header = "Gespeicherte löschen" };
            foreach (var sig in saved)
            {
                var del = new System.Windows.Controls.MenuItem
                    { Header = sig.Name + "  ·  " + sig.Created.ToString("dd.MM.yyyy") };
                del.Click += (_, _) =>
                {
                    if (!Confirm("Unterschrift löschen", "Gespeicherte Unterschrift „" + sig.Name + "“ löschen?")) return;
                    SymeVel.Services.SignatureLibrary.Remove(sig);
                    RebuildSignatureMenu();
                    RebuildProperties();     // evtl. lag die gelöschte im Eigenschaften-Kombi
                };
                manage.Items.Add(del);
            }
            SignatureMenu.Items.Add(manage);
        }
    }

    private void PlaceSavedSignature(Services.SavedSignature sig)
    {
        if (_session is null) { SetStatus("Bitte zuerst ein PDF öffnen."); return; }
        // Pixel sizes are floored at 1 so placement never gets a zero dimension. Initials default
        // to a width of 60 and full signatures to 150. Loading errors are reported by
        // RunWithErrors.
        RunWithErrors("Unterschrift laden", () =>
        {
            byte[] png = sig.LoadBytes();
            BeginPlaceImage(new PendingImage
            {
                Data        = png,
                PixelWidth  = Math.Max(1, sig.PixelWidth),
                PixelHeight = Math.Max(1, sig.PixelHeight),
                IsSignature = true,
                DefaultWidth = sig.IsInitials ? 60 : 150
            });
        });
    }

    private void OnCreateSignature(object sender, RoutedEventArgs e)
    {
        // A null result means the dialog was cancelled. A signature marked for saving is stored
        // before placing, so it is kept even when no document is open.
        var res = SignatureDialog.Show(this, _settings);
        if (res is null) return;

        if (res.Save)
        {
            Services.SignatureLibrary.Add(res.Png, res.PixelWidth, res.PixelHeight, res.Name, res.IsInitials);
            RebuildSignatureMenu();
            RebuildProperties();          // Unterschrift im Eigenschaften-Dropdown verfügbar
        }

        if (_session is null)
        {
            SetStatus("Unterschrift gespeichert. Öffnen Sie ein PDF, um sie zu platzieren.");
            return;
        }

        BeginPlaceImage(new PendingImage
        {
            Data        = res.Png,
            PixelWidth  = res.PixelWidth,
            PixelHeight = res.PixelHeight,
            IsSignature = true,
            DefaultWidth = res.IsInitials ? 60 : 150
        });
    }

    /// Formularfeld-Signatur per Klick ausfüllen.
    private void OnSignatureFieldClicked(FormWidget widget)
    {
        if (_session is null) return;

        var menu = new System.Windows.Controls.ContextMenu();
        var saved = SymeVel.Services.SignatureLibrary.Load();
        // Offers at most five saved signatures, then drawing a new one, then certificate signing.
        // The menu is opened directly rather than attached to a control.
        foreach (var sig in saved.Take(5))
        {
            var item = new System.Windows.Controls.MenuItem { Header = "Unterschrift „" + sig.Name + "“ einsetzen" };
            item.Click += (_, _) => RunWithErrors("Unterschrift laden", () =>
                PlaceSignatureInField(widget, sig.LoadBytes(), sig.PixelWidth, sig.PixelHeight));
            menu.Items.Add(item);
        }
        var create = new System.Windows.Controls.MenuItem { Header = "Neue Unterschrift zeichnen …" };
        create.Click += (_, _) =>
        {
            var res = SignatureDialog.Show(this, _settings);
            if (res is null) return;
            if (res.Save)
            {
                SymeVel.Services.SignatureLibrary.Add(res.Png, res.PixelWidth, res.PixelHeight, res.Name, res.IsInitials);
                RebuildSignatureMenu();
            }
            PlaceSignatureInField(widget, res.Png, res.PixelWidth, res.PixelHeight);
        };
        menu.Items.Add(create);
        menu.Items.Add(new System.Windows.Controls.Separator());
        var signCert = new System.Windows.Controls.MenuItem { Header = "Digital signieren (Zertifikat) …" };
        signCert.Click += (_, _) => StartDigitalSign(widget);
        menu.Items.Add(signCert);
        menu.IsOpen = true;
    }
}

/// Ansicht einer Treffermarke in der Suchergebnisliste.
public sealed class SearchResultItem
{
    /// <summary>
    /// Display row for the search result list, pairing a hit with its page label and context text.
    /// </summary>
    public SearchResultItem(SearchHit hit, string page, string context)
        { Hit = hit; Page = page; Context = context; }
    public SearchHit Hit { get; }
    public string Page { get; }
    public string Context { get; }
}
