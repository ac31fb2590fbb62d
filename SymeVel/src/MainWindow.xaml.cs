/*
 * Main-window code that connects the ribbon's tool toggles, text and shape style controls, and
 * editing commands to the viewer and the open PDF session. Style changes go to three places:
 * Viewer.Defaults for objects drawn later, _settings for stored preferences, and, through
 * ModifySelected or _session.ModifyObjects, to the selected objects with a German description for
 * each change. Most commands do nothing while _session is null. _updatingUi is set while controls
 * are filled from the current selection, so their change handlers do not write those values back.
 * Tool buttons are found lazily in the ribbon and are checked or unchecked from Viewer.Tool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SymeVel.Controls;
using SymeVel.Core;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using SymeVel.Services;
using SymeVel.Viewer;

namespace SymeVel;

public partial class MainWindow : Window
{
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, int flags);
    /// <summary>
    /// The MONITORINFO struct is passed by ref so the Win32 call can fill it in place; by the Win32
    /// contract its size field must be set before the call.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

    private PdfSession? _session;
    /// <summary>
    /// Set to true only for the duration of OnViewerSelectionChanged's control updates;
    /// ApplyFontFamily, ApplyFontSize and the stroke-width handler return early while it is set.
    /// </summary>
    private bool _updatingUi;
    private bool _rebuildingProperties;
    private bool _propertiesDirty;
    private bool _propertiesHooked;
    private bool _syncingThumbs;
    private Point _thumbDragStart;
    private bool _thumbDragPending;

    private DispatcherTimer? _fieldsTimer;

    /// <summary>
    /// Walks the logical tree recursively, and also continues into buttons it has already added. A
    /// toggle is kept only when its Tag string parses as a ToolMode, so tagless or otherwise tagged
    /// toggles are ignored.
    /// </summary>
    private void CollectToolButtons(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is IconToggleButton tb && tb.Tag is string tag &&
                Enum.TryParse<ToolMode>(tag, out _))
                _toolButtons.Add(tb);
            CollectToolButtons(child);
        }
    }

    private void OnToolClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe)
            return;
        if (fe.Tag is not string tag)
            return;
        if (!Enum.TryParse<ToolMode>(tag, out var tool))
            return;

        // Resyncing with no document resets the check state of the toggle the user just clicked.
        if (_session is null)
        {
            SyncToolButtons();
            SetStatus("Bitte zuerst ein PDF öffnen oder ein neues anlegen.");
            return;
        }

        // Field tools force design mode on, and other tools except Select force it off. Choosing
        // Select keeps whichever design mode is current.
        if (ToolInfo.IsFieldTool(tool) && !Viewer.DesignMode)
            SetDesignMode(true);
        if (!ToolInfo.IsFieldTool(tool) && tool != ToolMode.Select && Viewer.DesignMode)
            SetDesignMode(false);

        // Clicking the active tool again falls back to Select. For example, with Ink active a
        // second Ink click gives Select, while Select clicked twice stays Select.
        Viewer.Tool = Viewer.Tool == tool && tool != ToolMode.Select ? ToolMode.Select : tool;
        SyncToolButtons();
        Viewer.Focus();
    }

    private void SyncToolButtons()
    {
        // The button list is built on first use, so the first sync also populates _toolButtons.
        if (_toolButtons.Count == 0)
            CollectToolButtons(Ribbon);
        foreach (var tb in _toolButtons)
            tb.IsChecked = (string)tb.Tag == Viewer.Tool.ToString();

        // The status label follows a precedence order: plain Select outside design mode shows
        // ready, any design mode shows the designer label whatever the tool is, and anything else
        // shows the tool's uppercased label.
        if (Viewer.Tool == ToolMode.Select && !Viewer.DesignMode)
            SetMode("BEREIT", "Accent");
        else if (Viewer.DesignMode)
            SetMode("FORMULAR-DESIGNER", "Accent2");
        else
            SetMode(ToolLabel(Viewer.Tool).ToUpperInvariant(), "Accent3");
        RebuildProperties();
    }

    /// <summary>
    /// Any tool without an entry here shows its enum name.
    /// </summary>
    private static string ToolLabel(ToolMode t) => t switch
    {
        ToolMode.Hand => "Hand",
        ToolMode.TextSelect => "Text markieren",
        ToolMode.AddText => "Text",
        ToolMode.ReplaceText => "Überschreiben",
        ToolMode.PlaceImage => "Platzieren",
        ToolMode.Ink => "Freihand",
        ToolMode.Rectangle => "Rechteck",
        ToolMode.Ellipse => "Ellipse",
        ToolMode.Line => "Linie",
        ToolMode.Arrow => "Pfeil",
        ToolMode.Highlight => "Hervorheben",
        ToolMode.Underline => "Unterstreichen",
        ToolMode.StrikeOut => "Durchstreichen",
        ToolMode.Whiteout => "Abdecken",
        ToolMode.Note => "Kommentar",
        ToolMode.Stamp => "Stempel",
        _ => t.ToString()
    };

    private void InitStyleControls()
    {
        // Drops font sources that begin with '#', then removes duplicates and sorts them
        // case-insensitively in the current culture.
        var fonts = Fonts.SystemFontFamilies.Select(f => f.Source)
            .Where(n => !n.StartsWith("#")).Distinct()
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        FontFamilyBox.ItemsSource = fonts;
        FontFamilyBox.Text = Viewer.Defaults.FontFamily;

        // The entries are ints, which is why the DropDownClosed handler matches SelectedItem as
        // int. Typed values are parsed as double on Enter instead.
        FontSizeBox.ItemsSource = new[] { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 60, 72 };
        FontSizeBox.Text = Viewer.Defaults.FontSize.ToString(CultureInfo.CurrentCulture);

        StrokeWidthBox.ItemsSource = new[] { 0.5, 1.0, 1.5, 2.0, 3.0, 4.0, 6.0, 8.0, 12.0 };
        StrokeWidthBox.SelectedItem = Viewer.Defaults.ShapeWidth;

        UpdateColorButtons();

        FontFamilyBox.DropDownClosed += (_, _) =>
        {
            // DropDownClosed also fires when nothing was chosen. The comparison skips a no-op
            // modification unless the default or some selected text object differs from the
            // family.
            var f = FontFamilyBox.SelectedItem as string ?? FontFamilyBox.Text;
            if (f != Viewer.Defaults.FontFamily || Viewer.SelectedObjects.Any(o => o.Object is TextObject t && t.FontFamily != f))
                ApplyFontFamily(f);
        };
        FontFamilyBox.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ApplyFontFamily(FontFamilyBox.Text);
                Viewer.Focus();
            }
        };
        FontSizeBox.DropDownClosed += (_, _) =>
        {
            // A tolerance of 0.01 avoids exact double equality when deciding whether the size
            // actually changed.
            if (FontSizeBox.SelectedItem is int s && (Math.Abs(s - Viewer.Defaults.FontSize) > 0.01 ||
                Viewer.SelectedObjects.Any(o => o.Object is TextObject t && Math.Abs(t.FontSize - s) > 0.01)))
                ApplyFontSize(s);
        };
        FontSizeBox.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter &&
                double.TryParse(FontSizeBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var s))
            {
                ApplyFontSize(s);
                Viewer.Focus();
            }
        };
        StrokeWidthBox.SelectionChanged += (_, _) =>
        {
            if (!_updatingUi && StrokeWidthBox.SelectedItem is double w)
                ApplyStrokeWidth(w);
        };
    }

    private void UpdateColorButtons()
    {
        // The stroke button shows the highlight colour while a markup tool is active and the ink
        // colour otherwise. A null fill leaves the fill button without an accent brush.
        var d = Viewer.Defaults;
        TextColorButton.AccentBrush = Wpf.Brush(d.TextColor);
        StrokeColorButton.AccentBrush = Wpf.Brush(ToolInfo.IsMarkup(Viewer.Tool) ? d.HighlightColor : d.InkColor);
        FillColorButton.AccentBrush = d.ShapeFill is { } fc ? Wpf.Brush(fc) : null;
    }

    private List<(PageEntry Page, EditObject Object)> Selected()
        => Viewer.SelectedObjects.Select(s => (s.Page, s.Object)).ToList();

    /// <summary>
    /// Filters the selection to objects of type T and sends them through one ModifyObjects call
    /// with one description. Each modified text object is refitted with DocumentFit so its bounds
    /// follow the new font settings. Callers have already updated the defaults, so those changes
    /// stay even when there is no session or no matching object.
    /// </summary>
    private void ModifySelected<T>(Action<T> change, string description) where T : EditObject
    {
        if (_session is null)
            return;
        var items = Selected().Where(i => i.Object is T).ToList();
        if (items.Count == 0)
            return;
        _session.ModifyObjects(items, o =>
        {
            change((T)o);
            if (o is TextObject t)
                Viewer.DocumentFit(t);
        }, description);
        RebuildProperties();
    }

    private void ApplyFontFamily(string family)
    {
        // Blank names are ignored entirely, so the defaults are left unchanged as well.
        if (string.IsNullOrWhiteSpace(family) || _updatingUi)
            return;
        Viewer.Defaults.FontFamily = family;
        _settings.TextFont = family;
        ModifySelected<TextObject>(t => t.FontFamily = family, "Schriftart ändern");
    }

    private void ApplyFontSize(double size)
    {
        // Sizes outside 1–400 are rejected before anything changes. A typed 500, for example,
        // leaves the defaults, the settings and the selection untouched.
        if (_updatingUi || size < 1 || size > 400)
            return;
        Viewer.Defaults.FontSize = size;
        _settings.TextSize = size;
        ModifySelected<TextObject>(t => t.FontSize = size, "Schriftgröße ändern");
    }

    private void OnBoldClick(object sender, RoutedEventArgs e)
    {
        // IsChecked has already toggled by the time Click runs, so it holds the new state.
        var on = BoldButton.IsChecked == true;
        Viewer.Defaults.Bold = on;
        ModifySelected<TextObject>(t => t.Bold = on, on ? "Fett" : "Nicht fett");
    }

    private void OnItalicClick(object sender, RoutedEventArgs e)
    {
        var on = ItalicButton.IsChecked == true;
        Viewer.Defaults.Italic = on;
        ModifySelected<TextObject>(t => t.Italic = on, on ? "Kursiv" : "Nicht kursiv");
    }

    private void OnTextColor(object sender, RoutedEventArgs e)
        => ColorPalette.Show(TextColorButton, onPick: c =>
        {
            // A palette result without a colour is ignored. No session is needed, so the defaults
            // change even without a document.
            if (c is not { } col) return;
            var rgb = Wpf.ToRgb(col);
            Viewer.Defaults.TextColor = rgb;
            _settings.TextColor = rgb;
            UpdateColorButtons();
            ModifySelected<TextObject>(t => t.Color = rgb, "Textfarbe ändern");
        });

    private void OnStrokeColor(object sender, RoutedEventArgs e)
        => ColorPalette.Show(StrokeColorButton, onPick: c =>
        {
            // Unlike the text colour, this handler requires a session before it touches the
            // defaults.
            if (c is not { } col || _session is null)
                return;
            var rgb = Wpf.ToRgb(col);
            if (ToolInfo.IsMarkup(Viewer.Tool))
            {
                Viewer.Defaults.HighlightColor = rgb;
                _settings.HighlightColor = rgb;
            }
            else
            {
                Viewer.Defaults.InkColor = rgb;
                Viewer.Defaults.ShapeColor = rgb;
                _settings.InkColor = rgb;
                _settings.ShapeColor = rgb;
            }
            UpdateColorButtons();
            var sel = Selected();
            if (sel.Count > 0)
                _session.ModifyObjects(sel, o =>
                {
                    // Each object type has its own rule. Whiteout shapes keep their stroke, and
                    // text only takes the colour as a border when it already has a border colour.
                    // No DocumentFit or type filter applies here.
                    switch (o)
                    {
                        case InkObject ink: ink.Color = rgb; break;
                        case ShapeObject sh: if (!sh.IsWhiteout) sh.StrokeColor = rgb; break;
                        case MarkupObject mk: mk.Color = rgb; break;
                        case TextObject tobj: if (tobj.BorderColor is not null) tobj.BorderColor = rgb; break;
                        case NoteObject n: n.Color = rgb; break;
                    }
                }, "Farbe ändern");
            RebuildProperties();
        });

    private void OnFillColor(object sender, RoutedEventArgs e)
        => ColorPalette.Show(FillColorButton, "Keine Füllung", onPick: c =>
        {
            if (_session is null)
                return;
            // The palette's no-fill entry yields no colour, which becomes null and clears fills.
            uint? rgb = c is { } col ? Wpf.ToRgb(col) : null;
            Viewer.Defaults.ShapeFill = rgb;
            UpdateColorButtons();
            var sel = Selected();
            if (sel.Count > 0)
                _session.ModifyObjects(sel, o =>
                {
                    // Only rectangles and ellipses take a fill. Text objects take the same value
                    // as their background.
                    if (o is ShapeObject sh && sh.Kind is ShapeKind.Rectangle or ShapeKind.Ellipse)
                        sh.FillColor = rgb;
                    if (o is TextObject t)
                        t.Background = rgb;
                }, "Füllung ändern");
            RebuildProperties();
        });

    private void ApplyStrokeWidth(double w)
    {
        // Ink and shapes share one width, and the defaults are updated before the session check.
        Viewer.Defaults.InkWidth = w;
        Viewer.Defaults.ShapeWidth = w;
        _settings.InkWidth = w;
        _settings.ShapeWidth = w;
        if (_session is null)
            return;
        var sel = Selected().Where(i => i.Object is InkObject or ShapeObject).ToList();
        if (sel.Count > 0)
            _session.ModifyObjects(sel, o =>
            {
                if (o is InkObject ink) ink.StrokeWidth = w;
                if (o is ShapeObject sh) sh.StrokeWidth = w;
            }, "Strichstärke ändern");
    }

    private void OnViewerSelectionChanged()
    {
        _updatingUi = true;
        // Only the first selected text object drives the controls. With no text selected the
        // controls keep their previous values.
        var sel = Viewer.SelectedObjects.Select(s => s.Object).OfType<TextObject>().FirstOrDefault();
        if (sel is not null)
        {
            FontFamilyBox.Text = sel.FontFamily;
            FontSizeBox.Text = sel.FontSize.ToString(CultureInfo.CurrentCulture);
            BoldButton.IsChecked = sel.Bold;
            ItalicButton.IsChecked = sel.Italic;
        }
        _updatingUi = false;
        RebuildProperties();
    }

    private void OnCopy(object sender, RoutedEventArgs e) => Viewer.CopySelection(false);
    private void OnCut(object sender, RoutedEventArgs e) => Viewer.CopySelection(true);
    private void OnPaste(object sender, RoutedEventArgs e) => Viewer.Paste();
    private void OnDeleteSelection(object sender, RoutedEventArgs e) => Viewer.DeleteSelection();
    private void OnDuplicate(object sender, RoutedEventArgs e) => Viewer.DuplicateSelection();

    private void OnBringToFront(object sender, RoutedEventArgs e)
    {
        // Reordering needs exactly one selected object. The boolean passed below chooses front
        // when true and back when false.
        if (_session is null || Viewer.SelectedObjects.Count != 1)
            return;
        var s = Viewer.SelectedObjects[0];
        _session.ReorderObject(s.Page, s.Object, true);
    }

    private void OnSendToBack(object sender, RoutedEventArgs e)
    {
        if (_session is null || Viewer.SelectedObjects.Count != 1)
            return;
        var s = Viewer.SelectedObjects[0];
        _session.ReorderObject(s.Page, s.Object, false);
    }

    private void OnInsertImage(object sender, RoutedEventArgs e)
    {
        if (_session is null)
            return;
        var dlg = new OpenFileDialog
        {
            Title = "Bild einfügen",
            Filter = "Bilder (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff"
        };
        if (dlg.ShowDialog(this) != true)
            return;
        // Loading and size reading happen inside RunWithErrors under the caption "Bild laden".
        RunWithErrors("Bild laden", () =>
        {
            var data = ImageLoader.LoadAsPdfCompatible(dlg.FileName);
            var (pw, ph) = ImageLoader.GetPixelSize(data);
            BeginPlaceImage(new PendingImage
            {
                Data = data,
                PixelWidth = pw,
                PixelHeight = ph,
                DefaultWidth = Math.Clamp(pw * 0.75, 60, 260)
            });
        });
    }
}
