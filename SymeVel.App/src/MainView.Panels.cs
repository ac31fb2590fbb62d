/*
 * Builds the main view's sidebar: a row of toggle buttons on top switches a content area between
 * five panels (page thumbnails, bookmarks, search, form fields, signatures). Each panel is built
 * once here and stored in _sidePanels under its key. Selecting an entry in any list jumps the
 * viewer to a page, hit or field and closes the drawer if one is open. ShowSidePanel swaps the
 * panel in, and ShowSide also opens a drawer in compact mode or brings back a hidden sidebar.
 * OpenDrawer moves the whole sidebar tree out of _sidebar into an overlay card over _body, and
 * CloseDrawer puts it back, so the tree has only one parent at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Peldevio.Ui;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Forms;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SymeVel.App;

public sealed partial class MainView
{
    // ---------------------------------------------------------------- SEITENLEISTE

    private Control BuildSidebar()
    {
        // Seitenumschalter als waagrechte Leiste am oberen Rand.
        var rail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, Margin = new Thickness(4) };
        // The key strings are also the keys of _railButtons and _sidePanels, so every
        // ShowSidePanel or ShowSide call must pass exactly one of these five values; the third
        // value is only the tooltip.
        foreach (var (key, kind, tip) in new[]
        {
            ("Seiten", MaterialIconKind.ViewGridOutline, "Seiten"),
            ("Lesezeichen", MaterialIconKind.BookmarkOutline, "Lesezeichen"),
            ("Suche", MaterialIconKind.Magnify, "Suchen"),
            ("Felder", MaterialIconKind.FormTextbox, "Formularfelder"),
            ("Signaturen", MaterialIconKind.CertificateOutline, "Signaturen")
        })
        {
            // A click calls ShowSidePanel, which then sets IsChecked on every rail button, so only
            // the active section stays checked.
            var btn = UiKit.Toggle(kind, tip, () => ShowSidePanel(key));
            _railButtons[key] = btn;
            rail.Children.Add(btn);
        }

        // Seiten: Vorschaubilder.
        ThumbList.ItemTemplate = new FuncDataTemplate<ThumbnailItem>((item, _) =>
        {
            // The template runs once per realized item and binds to the ThumbnailItem properties
            // Bitmap, Width, Height and Number.
            var img = new Image { Stretch = Stretch.Uniform };
            img.Bind(Image.SourceProperty, new Binding("Bitmap"));
            var frame = new Border { Background = Brushes.White, Child = img,
                HorizontalAlignment = HorizontalAlignment.Center,
                BoxShadow = BoxShadows.Parse("0 2 6 0 #60000000") };
            // The white frame takes its size from the item rather than from the image, so it
            // already holds the page's size before the bitmap arrives.
            frame.Bind(WidthProperty, new Binding("Width"));
            frame.Bind(HeightProperty, new Binding("Height"));
            var lbl = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11.5,
                Classes = { "dim" }, Margin = new Thickness(0, 4, 0, 0) };
            lbl.Bind(TextBlock.TextProperty, new Binding("Number"));
            var stack = new StackPanel { Margin = new Thickness(4, 6), Children = { frame, lbl } };
            // Thumbnails are requested only when the list builds a container for an item; the null
            // check covers calls without a data item.
            if (item is { }) RequestThumb(item);
            return stack;
        });
        ThumbList.ItemsSource = _thumbs;
        ThumbList.SelectionChanged += (_, _) =>
        {
            // Navigation only happens for a single user selection: programmatic syncing,
            // multi-selection for page operations, and having no open session are all ignored.
            if (_syncingThumbs || ThumbList.SelectedItems?.Count != 1 || _session is null) return;
            if (ThumbList.SelectedItem is ThumbnailItem t)
            {
                // t.Page is a page object, and IndexOf turns it into the current position, so the
                // jump stays right after pages were moved or deleted.
                Viewer.GoToPage(_session.IndexOf(t.Page));
                if (_drawer is not null) CloseDrawer();
            }
        };
        // Entf löscht die markierten Seiten.
        ThumbList.KeyDown += (_, e) =>
        {
            // The delete runs fire-and-forget; marking the key handled keeps Delete from reaching
            // other handlers.
            if (e.Key == Key.Delete) { _ = DeletePagesAsync(); e.Handled = true; }
        };
        // Seiten durch Ziehen in der Leiste verschieben. Tunnel handlers see the press before the
        // list changes the selection.
        ThumbList.AddHandler(PointerPressedEvent, OnThumbPointerPressed, RoutingStrategies.Tunnel, true);
        // The final true registers these handlers for events already marked handled, so dragging
        // still works when the list items consume the pointer events.
        ThumbList.AddHandler(PointerMovedEvent, OnThumbPointerMoved, RoutingStrategies.Tunnel, true);
        ThumbList.AddHandler(PointerReleasedEvent, OnThumbPointerReleased, RoutingStrategies.Tunnel, true);
        ThumbList.ContextFlyout = BuildThumbMenu();
        var thumbTools = new WrapPanel { Margin = new Thickness(4, 0) };
        // Negative values rotate left or move up, positive ones rotate right or move down.
        thumbTools.Children.Add(UiKit.Tool(MaterialIconKind.RotateLeft, "Nach links drehen", () => RotateTargets(-90)));
        thumbTools.Children.Add(UiKit.Tool(MaterialIconKind.RotateRight, "Nach rechts drehen", () => RotateTargets(90)));
        thumbTools.Children.Add(UiKit.Tool(MaterialIconKind.ArrowUpBold, "Nach oben", () => MoveTargets(-1)));
        thumbTools.Children.Add(UiKit.Tool(MaterialIconKind.ArrowDownBold, "Nach unten", () => MoveTargets(+1)));
        thumbTools.Children.Add(UiKit.Tool(MaterialIconKind.TrashCanOutline, "Löschen", () => _ = DeletePagesAsync()));
        var pagesPanel = new DockPanel();
        DockPanel.SetDock(thumbTools, Dock.Top);
        pagesPanel.Children.Add(thumbTools);
        pagesPanel.Children.Add(ThumbList);
        _sidePanels["Seiten"] = pagesPanel;

        // Lesezeichen.
        OutlineTree.ItemTemplate = new FuncTreeDataTemplate<OutlineItem>((o, _) =>
        {
            // Entries with an empty title get a placeholder text so they stay visible and
            // clickable; long titles are cut off with an ellipsis at 190 pixels.
            var t = new TextBlock { Text = o.Title.Length > 0 ? o.Title : "(ohne Titel)" };
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            t.MaxWidth = 190;
            return t;
        }, o => o.Children);
        OutlineTree.SelectionChanged += (_, _) =>
        {
            // A PageIndex below zero marks a bookmark with no destination, and selecting it does
            // nothing; o.Y passes the vertical position on the target page.
            if (OutlineTree.SelectedItem is OutlineItem o && o.PageIndex >= 0)
            {
                Viewer.GoToPage(o.PageIndex, o.Y);
                if (_drawer is not null) CloseDrawer();
            }
        };
        var bmPanel = new DockPanel();
        DockPanel.SetDock(NoBookmarksText, Dock.Top);
        bmPanel.Children.Add(NoBookmarksText);
        bmPanel.Children.Add(OutlineTree);
        _sidePanels["Lesezeichen"] = bmPanel;

        // Suche.
        SearchBox.KeyDown += (_, e) =>
        {
            // Example: after searching "abc" with three hits, Enter on unchanged text moves to the
            // next hit and Shift+Enter to the previous one; editing the text to "abd", or a
            // previous search with no hits, runs a new search.
            if (e.Key == Key.Enter)
            {
                // Enter im Suchfeld ist "weiter suchen", nicht "neu suchen";
                // die Umschalttaste rückwärts. Erstmaliger oder überarbeiteter
                // Eintrag sucht dagegen erst.
                if ((SearchBox.Text ?? "").Trim() == _lastQuery && _searchHits.Count > 0)
                    SearchStep((e.KeyModifiers & KeyModifiers.Shift) != 0 ? -1 : 1);
                else
                    _ = RunSearchAsync();
                // Marking the key handled keeps Enter from reaching other handlers.
                e.Handled = true;
            }
            else if (e.Key == Key.F3)
            {
                // F3 steps through the hits here too, where Ctrl+F leaves the keyboard.
                SearchStep((e.KeyModifiers & KeyModifiers.Shift) != 0 ? -1 : 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape clears the search and hands the keyboard back to the viewer so the
                // viewer's shortcuts work again.
                ClearSearch();
                Viewer.Focus();
                e.Handled = true;
            }
        };
        SearchResultsList.ItemTemplate = new FuncDataTemplate<SearchHit>((hit, _) =>
        {
            var stack = new StackPanel { Margin = new Thickness(2, 4) };
            if (hit is null) return stack;
            // The page label is one-based; with no open session it falls back to index 0 and shows
            // "SEITE 1".
            stack.Children.Add(new TextBlock { Text = $"SEITE {(_session?.IndexOf(hit.Page) ?? 0) + 1}",
                Classes = { "label" } });
            stack.Children.Add(new TextBlock { Text = hit.Context, TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5, MaxWidth = 200 });
            return stack;
        });
        SearchResultsList.SelectionChanged += (_, _) =>
        {
            // The _syncingThumbs flag also blocks this handler, so setting the selection from code
            // does not navigate again; _searchIndex keeps the current hit for SearchStep.
            if (_syncingThumbs || SearchResultsList.SelectedIndex < 0) return;
            _searchIndex = SearchResultsList.SelectedIndex;
            ShowSearchHit();
            if (_drawer is not null) CloseDrawer();
        };
        var searchPanel = new StackPanel { Spacing = 6, Margin = new Thickness(8) };
        var boxRow = new DockPanel();
        var goBtn = UiKit.Tool(MaterialIconKind.Magnify, "Suchen", () => _ = RunSearchAsync());
        DockPanel.SetDock(goBtn, Dock.Right);
        boxRow.Children.Add(goBtn);
        boxRow.Children.Add(SearchBox);
        searchPanel.Children.Add(boxRow);
        searchPanel.Children.Add(MatchCaseBox);
        searchPanel.Children.Add(WholeWordBox);
        // A changed option searches again, so the listed hits follow the ticked boxes.
        MatchCaseBox.IsCheckedChanged += (_, _) => { if (_lastQuery.Length > 0) _ = RunSearchAsync(); };
        // _lastQuery stays empty until a search has run, so ticking a box alone never starts a
        // search.
        WholeWordBox.IsCheckedChanged += (_, _) => { if (_lastQuery.Length > 0) _ = RunSearchAsync(); };
        var navRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // The tooltips name F3 and Shift+F3, which the search box handles above.
        navRow.Children.Add(UiKit.Tool(MaterialIconKind.ChevronUp, "Vorheriger Treffer (Umschalt+F3)", () => SearchStep(-1)));
        navRow.Children.Add(UiKit.Tool(MaterialIconKind.ChevronDown, "Nächster Treffer (F3)", () => SearchStep(+1)));
        navRow.Children.Add(SearchCountText);
        searchPanel.Children.Add(navRow);
        var searchDock = new DockPanel();
        DockPanel.SetDock(searchPanel, Dock.Top);
        searchDock.Children.Add(searchPanel);
        searchDock.Children.Add(SearchResultsList);
        _sidePanels["Suche"] = searchDock;

        // Formularfelder: Liste zum Anspringen, Fortschritt darüber.
        FieldsList.ItemTemplate = new FuncDataTemplate<FormField>((f, _) =>
        {
            var stack = new StackPanel { Margin = new Thickness(2, 4) };
            if (f is null) return stack;
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var dot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center };
            // Dot colour: a filled field is Success, an empty required field Accent3, an empty
            // optional field TextMute; the resource observable lets the brush follow theme
            // changes.
            dot.Bind(Border.BackgroundProperty,
                dot.GetResourceObservable(!f.IsEmpty ? "Success" : f.IsRequired ? "Accent3" : "TextMute"));
            head.Children.Add(dot);
            // The field's tooltip is shown in preference to its internal name whenever it is set.
            head.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(f.Tooltip) ? f.Name : f.Tooltip,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 180 });
            stack.Children.Add(head);
            // Example: a filled required field gives "KindLabel · Pflicht · value", with the value
            // passed through Shorten; an empty optional field gives only its KindLabel.
            var meta = $"{f.KindLabel}{(f.IsRequired ? " · Pflicht" : "")}"
                + (f.IsEmpty ? "" : " · " + Shorten(FormDataExchange.DisplayValue(f)));
            stack.Children.Add(new TextBlock { Text = meta, FontSize = 11.5, Classes = { "mute" },
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 200 });
            return stack;
        });
        FieldsList.SelectionChanged += (_, _) =>
        {
            if (FieldsList.SelectedItem is not FormField f) return;
            // Selecting a field moves to it through FocusField, then closes the drawer in compact
            // mode.
            FocusField(f);
            if (_drawer is not null) CloseDrawer();
        };
        var fieldsHeader = new StackPanel { Margin = new Thickness(10, 8) };
        fieldsHeader.Children.Add(FieldsSummaryText);
        fieldsHeader.Children.Add(FieldsProgress);
        var fieldsPanel = new DockPanel();
        DockPanel.SetDock(fieldsHeader, Dock.Top);
        fieldsPanel.Children.Add(fieldsHeader);
        fieldsPanel.Children.Add(FieldsList);
        _sidePanels["Felder"] = fieldsPanel;

        // Signaturen: Zusammenfassung und Liste.
        var sigStack = new StackPanel { Margin = new Thickness(10, 8), Spacing = 8 };
        sigStack.Children.Add(SignaturesSummaryText);
        sigStack.Children.Add(SignaturesList);
        // The signatures stack is wrapped in a ScrollViewer because a StackPanel does not scroll
        // on its own.
        _sidePanels["Signaturen"] = new ScrollViewer { Content = sigStack };

        // Der ausgewählte Abschnitt. Im Drawer-Modus wandert die Leiste mit,
        // damit man ohne Umweg zum nächsten Abschnitt kommt.
        _sideContent = new ContentControl();
        var side = new DockPanel();
        DockPanel.SetDock(rail, Dock.Top);
        side.Children.Add(rail);
        side.Children.Add(_sideContent);
        // "Seiten" is the starting section; this call must come after _sideContent is created,
        // since ShowSidePanel writes into it.
        ShowSidePanel("Seiten");
        // The sidebar tree is kept in _sidebarContent so OpenDrawer and CloseDrawer can move it
        // between the docked sidebar and the drawer.
        _sidebarContent = side;
        return side;
    }

    // ---------------------------------------------------------------- Panels & Drawer-Modus

    /// <summary>
    /// Wählt einen der fünf Abschnitte der Seitenleiste. Felder und Signaturen
    /// werden beim Anzeigen aufgefrischt, die Suche bekommt den Fokus.
    /// </summary>
    private void ShowSidePanel(string key)
    {
        // _sidePanel remembers the active key.
        _sidePanel = key;
        foreach (var (k, b) in _railButtons) b.IsChecked = k == key;
        _sideContent.Content = _sidePanels[key];
        if (key == "Suche")
            Dispatcher.UIThread.Post(() => { SearchBox.Focus(); SearchBox.SelectAll(); }, DispatcherPriority.Input);
        // Fields and signatures are rebuilt on every showing, so they reflect the current document
        // state.
        if (key == "Felder") RefreshFieldsPanel();
        if (key == "Signaturen") RefreshSignaturesPanel();
    }

    /// <summary>
    /// Zeigt einen Abschnitt. Im schmalen Modus erscheint er im Drawer, sonst
    /// wird die Seitenleiste bei Bedarf wieder eingeblendet.
    /// </summary>
    private void ShowSide(string key)
    {
        ShowSidePanel(key);
        // In compact mode the drawer replaces the docked sidebar, and the ShowSidebar setting is
        // left unchanged.
        if (_compact) { OpenDrawer(); return; }
        // Seitenleiste war zugeklappt: wieder einblenden.
        if (!_settings.ShowSidebar) { _settings.ShowSidebar = true; _settings.Save(); ApplyPanelVisibility(); UpdateToggles(); }
    }

    private void OpenDrawer()
    {
        // Does nothing if a drawer is already open, if the sidebar has not been built yet, or if
        // no document is open.
        if (_drawer is not null || _sidebarContent is null || _session is null) return;
        // A control can have only one parent, so _sidebarContent must leave _sidebar before it
        // becomes the card's child.
        _sidebar.Child = null;

        // Width is 86 percent of the view, capped at 320: a 300-pixel-wide view gives 258, and a
        // 500-pixel view gives 320.
        var card = new Border { Width = Math.Min(320, Bounds.Width * 0.86),
            HorizontalAlignment = HorizontalAlignment.Left, Child = _sidebarContent,
            BoxShadow = BoxShadows.Parse("8 0 30 0 #A0000000") };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("Bg1"));
        var scrim = new Border();
        scrim.Bind(Border.BackgroundProperty, scrim.GetResourceObservable("Scrim"));
        // A press on the dimmed area outside the card closes the drawer.
        scrim.PointerPressed += (_, e) => { CloseDrawer(); e.Handled = true; };

        // The scrim comes first and the card second, so the card is drawn on top; CloseDrawer
        // depends on the card being at index 1.
        _drawer = new Border { Child = new Panel { Children = { scrim, card } } };
        // Spanning three columns lets the overlay cover the whole body grid.
        Grid.SetColumnSpan(_drawer, 3);
        _body.Children.Add(_drawer);
    }

    private void CloseDrawer()
    {
        if (_drawer is null) return;
        _body.Children.Remove(_drawer);
        // The card's child is cleared to free _sidebarContent from it before it is put back into
        // _sidebar.
        if (_drawer.Child is Panel p && p.Children.Count > 1 && p.Children[1] is Border card)
            card.Child = null;
        _drawer = null;
        // This restores the docked sidebar with the same control tree, keeping the selected
        // section and list state.
        _sidebar.Child = _sidebarContent;
    }
}
