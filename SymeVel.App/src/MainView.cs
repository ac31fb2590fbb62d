/*
 * Builds the main window's fixed chrome as separate controls: a header with logo, brand text,
 * undo/redo/save/search/menu tools and a dirty marker beside the title; a ribbon tab strip and
 * ribbon host; a closable warning bar; and a body with sidebar, viewer area and properties pane.
 * Each method fills fields shared across the partial class, such as TabStrip, RibbonHost,
 * _warningBar and _body, and returns the root control for the caller to place. Backgrounds and
 * borders are bound to theme resource keys instead of fixed brushes, so they follow resource
 * changes.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using System.IO.Compression;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Peldevio.Ui;
using SymeVel.App.Viewer;
using SymeVel.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace SymeVel.App;

/// <summary>PDF app with expand-to-ribbon navigation and a central document viewer.</summary>
public sealed partial class MainView : UserControl
{
    private Control BuildHeader()
    {
        var header = new Border { Padding = new Thickness(10, 6, 6, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
        // Binding through GetResourceObservable re-applies the brush whenever the "Bg1" or "Line"
        // resource changes, which a one-time lookup would not do.
        header.Bind(Border.BackgroundProperty, header.GetResourceObservable("Bg1"));
        header.Bind(Border.BorderBrushProperty, header.GetResourceObservable("Line"));

        var bar = new DockPanel();
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // If the logo asset cannot be opened or decoded, the exception is swallowed and the brand
        // shows only its text.
        try
        {
            using var ls = Avalonia.Platform.AssetLoader.Open(new Uri("avares://SymeVel.App/Assets/logo.png"));
            brand.Children.Add(new Image { Source = new Bitmap(ls), Width = 24, Height = 24 });
        }
        catch { }
        _brandText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 13, LetterSpacing = 1.5 };
        // The brand is two runs in one TextBlock: a bold accent-coloured first word followed by a
        // light second word.
        _brandText.Inlines!.Add(new Run("PELDEVIO") { FontWeight = FontWeight.Bold, Foreground = Palette.Brush("Accent") });
        _brandText.Inlines.Add(new Run("PDF") { FontWeight = FontWeight.Light });
        brand.Children.Add(_brandText);
        DockPanel.SetDock(brand, Dock.Left);
        bar.Children.Add(brand);

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Undo and redo are kept in the UndoButton and RedoButton members, while save, search and
        // menu are only added to the panel.
        UndoButton = UiKit.Tool(MaterialIconKind.Undo, "Rückgängig (Strg+Z)", Undo);
        RedoButton = UiKit.Tool(MaterialIconKind.Redo, "Wiederholen (Strg+Y)", Redo);
        tools.Children.Add(UndoButton);
        tools.Children.Add(RedoButton);
        tools.Children.Add(UiKit.Tool(MaterialIconKind.ContentSaveOutline, "Speichern (Strg+S)", () => SaveDocumentAsync(false)));
        tools.Children.Add(UiKit.Tool(MaterialIconKind.Magnify, "Suchen (Strg+F)", ShowSearch));
        tools.Children.Add(UiKit.Tool(MaterialIconKind.Menu, "Datei-Menü", ShowBackstage));
        // The tools are docked right and added before the title, which has no dock set, so the
        // title fills the space left between brand and tools.
        DockPanel.SetDock(tools, Dock.Right);
        bar.Children.Add(tools);

        var title = new DockPanel
        {
            Margin = new Thickness(14, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The dirty marker is docked left inside the title panel, so TitleText fills the rest of
        // the title area.
        DirtyMarker.Bind(Border.BackgroundProperty, DirtyMarker.GetResourceObservable("Accent3"));
        DirtyMarker.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(DirtyMarker, Dock.Left);
        title.Children.Add(DirtyMarker);
        title.Children.Add(TitleText);
        bar.Children.Add(title);

        header.Child = bar;
        return header;
    }

    // ---------------- Ribbon ----------------

    private Control BuildTabStrip()
    {
        var host = new Border { Padding = new Thickness(6, 2, 6, 0) };
        host.Bind(Border.BackgroundProperty, host.GetResourceObservable("Bg1"));
        // Key goes into the button's Tag and is passed to SelectTab; Header is only the displayed
        // label.
        var tabs = new (string Key, string Header)[]
        {
            ("Datei", "DATEI"), ("Start", "START"), ("Bearbeiten", "BEARBEITEN"),
            ("Unterschreiben", "UNTERSCHREIBEN"),
            ("Formular", "FORMULAR"), ("Seiten", "SEITEN"), ("Ansicht", "ANSICHT")
        };
        foreach (var (key, label) in tabs)
        {
            // The shared GroupName keeps at most one ribbon tab checked at a time.
            var rb = new RadioButton { Content = label, GroupName = "RibbonTabs", Tag = key };
            rb.Classes.Add("tab");
            rb.Click += (_, _) =>
            {
                // "Datei" opens the backstage instead of a ribbon tab. A click has already checked
                // this button, so it is unchecked and each button is re-checked only if its Tag
                // equals _currentTab; for example, with _currentTab "Start", START is checked
                // again before ShowBackstage runs.
                if (key == "Datei")
                {
                    rb.IsChecked = false;
                    foreach (var r in TabStrip.Children.OfType<RadioButton>())
                        r.IsChecked = (string?)r.Tag == _currentTab;
                    ShowBackstage();
                    return;
                }
                SelectTab(key);
            };
            TabStrip.Children.Add(rb);
        }
        host.Child = UiKit.HScroll(TabStrip);
        return host;
    }

    private Control BuildRibbonHost()
    {
        var host = new Border { Padding = new Thickness(6, 4) };
        host.Bind(Border.BackgroundProperty, host.GetResourceObservable("Bg1"));
        // Only the top and bottom edges get a 1-pixel line, separating the ribbon from the tab
        // strip and from the body.
        host.BorderThickness = new Thickness(0, 1, 0, 1);
        host.Bind(Border.BorderBrushProperty, host.GetResourceObservable("Line"));
        host.Child = RibbonHost;
        return host;
    }

    private Control BuildWarningBar()
    {
        _warningBar.Bind(Border.BackgroundProperty, _warningBar.GetResourceObservable("Bg2"));
        _warningBar.Bind(Border.BorderBrushProperty, _warningBar.GetResourceObservable("Warning"));
        var row = new DockPanel();
        // Closing only hides the bar; _warningText keeps its content.
        var close = UiKit.Tool(MaterialIconKind.Close, "Hinweis schließen",
            () => _warningBar.IsVisible = false);
        // Close is docked right and the icon left, and _warningText is added last, so it takes the
        // width between them.
        DockPanel.SetDock(close, Dock.Right);
        row.Children.Add(close);
        var icon = UiKit.Icon(MaterialIconKind.AlertCircleOutline, 18);
        icon.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, icon.GetResourceObservable("Warning"));
        icon.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(_warningText);
        _warningBar.Child = row;
        return _warningBar;
    }

    // ---------------- Body ----------------

    private Control BuildBody()
    {
        // A 2×2 grid: the viewer sits in the star cell (0,0), the vertical bar in the Auto column
        // 1 and the horizontal bar in the Auto row 1.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        content.Bind(Panel.BackgroundProperty, content.GetResourceObservable("Bg0"));
        content.Children.Add(Viewer);
        Grid.SetColumn(_vBar, 1);
        content.Children.Add(_vBar);
        Grid.SetRow(_hBar, 1);
        content.Children.Add(_hBar);
        // Both scrollbars are hidden on mobile.
        _vBar.IsVisible = _hBar.IsVisible = !_mobile;

        _pageBadgeHost.Bind(Border.BackgroundProperty, _pageBadgeHost.GetResourceObservable("Bg3"));
        _pageBadgeHost.Child = _pageBadge;
        // The page badge, empty state and selection bar get no row or column, so they share cell
        // (0,0) with the viewer. Later children are drawn above earlier ones, so the selection bar
        // is topmost.
        content.Children.Add(_pageBadgeHost);

        // BuildEmptyState fills _emptyState, which is added to the grid on the next line.
        BuildEmptyState();
        content.Children.Add(_emptyState);

        BuildSelectionBar();
        content.Children.Add(_selectionBar);

        _sidebar.Bind(Border.BackgroundProperty, _sidebar.GetResourceObservable("Bg1"));
        _sidebar.Bind(Border.BorderBrushProperty, _sidebar.GetResourceObservable("Line"));
        _sidebar.Child = BuildSidebar();

        _propertiesPane.Bind(Border.BackgroundProperty, _propertiesPane.GetResourceObservable("Bg1"));
        _propertiesPane.Bind(Border.BorderBrushProperty, _propertiesPane.GetResourceObservable("Line"));
        // With horizontal scrolling disabled, PropertiesHost is measured to the pane's width
        // instead of growing sideways.
        _propertiesPane.Child = new ScrollViewer
        {
            Content = PropertiesHost,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        // Placement in _body: sidebar in column 0, viewer area in column 1, properties pane in
        // column 2.
        _body.Children.Add(_sidebar);
        Grid.SetColumn(content, 1);
        _body.Children.Add(content);
        Grid.SetColumn(_propertiesPane, 2);
        _body.Children.Add(_propertiesPane);
        return _body;
    }

    // ---------------- Empty state with recent files ----------------

    private void BuildEmptyState()
    {
        var col = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 420,
            Margin = new Thickness(20)
        };
        // The same logo at 88×88; if it cannot be loaded, the empty state shows text and buttons
        // only.
        try
        {
            using var ls = Avalonia.Platform.AssetLoader.Open(new Uri("avares://SymeVel.App/Assets/logo.png"));
            col.Children.Add(new Image { Source = new Bitmap(ls), Width = 88, Height = 88, HorizontalAlignment = HorizontalAlignment.Center });
        }
        catch { }
        col.Children.Add(new TextBlock
        {
            Text = "PDF öffnen, ausfüllen, unterschreiben",
            Classes = { "h1" },
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        // The mobile text leaves out dragging a file in and says "photos" instead of "images".
        col.Children.Add(new TextBlock
        {
            Text = _mobile
                ? "Öffnen Sie ein PDF oder erstellen Sie eines aus Fotos."
                : "Öffnen Sie ein PDF, ziehen Sie eine Datei hierher oder erstellen Sie ein PDF aus Bildern.",
            Classes = { "dim" },
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var open = UiKit.Primary("PDF öffnen", () => OpenAsync()); open.Margin = new Thickness(4);
        var images = UiKit.Ghost("Aus Bildern", () => NewFromImagesAsync()); images.Margin = new Thickness(4);
        var blank = UiKit.Ghost("Leeres Dokument", () => NewAsync()); blank.Margin = new Thickness(4);
        actions.Children.Add(open);
        actions.Children.Add(images);
        actions.Children.Add(blank);
        col.Children.Add(actions);
        // _emptyRecent is added below the action buttons with a 10-pixel top gap.
        _emptyRecent.Margin = new Thickness(0, 10, 0, 0);
        col.Children.Add(_emptyRecent);

        // The ScrollViewer lets the centred column scroll when it is taller than the viewer area.
        _emptyState.Children.Add(new ScrollViewer { Content = col });
    }
}
