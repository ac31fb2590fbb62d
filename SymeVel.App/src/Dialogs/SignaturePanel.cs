/*
 * Builds a signature or initials image in one of three ways and hands it back as PNG bytes with
 * pixel size: freehand drawing on a pad, typed text in a script font, or an imported picture. The
 * constructor builds the three tabs, a colour row, a signature/initials choice and save options,
 * and seeds them from the shared settings. Colour and font choices live in fields that the
 * previews, RenderText and the pad all read. Build picks the producer from the selected tab. Only
 * on success does it write the colour back to the settings and save them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Peldevio.Ui;
using SymeVel.App.Services;
using SymeVel.App.Viewer;

namespace SymeVel.App.Dialogs;

/// <summary>
/// Reusable signature composer: tabs for draw / type / image. Reports the finished
/// transparent PNG through <see cref="Build"/>.
/// </summary>
public sealed class SignaturePanel : UserControl
{
    /// <summary>
    /// Font keys offered on the typed tab. The first entry is the default for _font.
    /// </summary>
    static readonly string[] ScriptFonts = { "fonts:Script#Great Vibes", "fonts:Script#Dancing Script" };
    /// <summary>
    /// Colour swatches as 24-bit RGB values. Each value is also stored as the swatch Tag so
    /// UpdateSwatches can find the selected one.
    /// </summary>
    static readonly (string Name, uint Color)[] Colors =
    {
        ("Blau", 0x16348Cu), ("Schwarz", 0x111827u), ("Dunkelblau", 0x0B2A5Bu), ("Grün", 0x065F46u),
    };

    readonly AppSettings _settings;
    readonly TabControl _tabs;
    readonly SignaturePad _pad;
    readonly TextBox _typeName;
    readonly StackPanel _fontList;
    readonly Image _imagePreview;
    readonly CheckBox _removeWhite;
    readonly TextBox _saveName;
    readonly CheckBox _save;
    readonly RadioButton _kindSig;
    readonly RadioButton _kindInit;
    readonly Func<Task<PickedImage?>> _pickImage;

    /// <summary>
    /// The script font for typed signatures. It changes only when a font card is clicked.
    /// </summary>
    string _font = ScriptFonts[0];
    /// <summary>
    /// The ink colour shared by the pad, the font previews and RenderText. It starts from the saved
    /// setting and is written back in Build.
    /// </summary>
    uint _color;
    /// <summary>
    /// Raw bytes of the last picked image. It stays null until a pick succeeds, so a cancelled pick
    /// keeps the earlier image.
    /// </summary>
    byte[]? _imageBytes;
    readonly List<Border> _swatches = new();

    public SignaturePanel(AppSettings settings, Func<Task<PickedImage?>> pickImage, bool initials = false)
    {
        _settings = settings;
        _pickImage = pickImage;
        _color = settings.SignatureColor;
        _pad = new SignaturePad { Height = 200 };
        _pad.InkColor = Av.ToColor(_color);
        _tabs = new TabControl();

        var draw = new StackPanel { Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
        draw.Children.Add(new Border { CornerRadius = new CornerRadius(10), ClipToBounds = true, Child = _pad });
        var clear = new Button { Content = "Löschen", HorizontalAlignment = HorizontalAlignment.Left };
        clear.Classes.Add("ghost");
        clear.Click += (_, _) => _pad.Clear();
        draw.Children.Add(clear);

        var type = new StackPanel { Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
        type.Children.Add(new TextBlock { Text = "Ihr Name", Classes = { "dim" } });
        // In initials mode the field starts with the author's initials, so "Anna Maria Berg" shows
        // "A.M.B.".
        _typeName = new TextBox { Text = initials ? Initials(settings.AuthorName) : settings.AuthorName, FontSize = 14 };
        _typeName.TextChanged += (_, _) => RefreshFontList();
        type.Children.Add(_typeName);
        type.Children.Add(_fontList = new StackPanel { Spacing = 6 });

        var image = new StackPanel { Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
        var pickButton = new Button { Content = "Bild auswählen …", HorizontalAlignment = HorizontalAlignment.Left };
        pickButton.Classes.Add("ghost");
        pickButton.Click += async (_, _) =>
        {
            var file = await _pickImage();
            // A null result is treated as a cancelled picker and leaves the current image and
            // preview unchanged.
            if (file == null) return;
            _imageBytes = file.Bytes;
            UpdateImagePreview();
        };
        image.Children.Add(new TextBlock { Text = "Foto oder Scan der Unterschrift (am besten auf weißem Papier).", Classes = { "dim" }, TextWrapping = TextWrapping.Wrap });
        image.Children.Add(pickButton);
        image.Children.Add(new Border
        {
            Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.FromRgb(247, 249, 252)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8),
            Child = _imagePreview = new Image { Height = 120, Stretch = Stretch.Uniform },
        });
        _removeWhite = new CheckBox { Content = "Weißen Hintergrund entfernen", IsChecked = true };
        // Toggling background removal reprocesses the stored bytes so the preview matches what
        // Build will produce.
        _removeWhite.IsCheckedChanged += (_, _) => UpdateImagePreview();
        image.Children.Add(_removeWhite);

        // Tab order matters because Build switches on SelectedIndex: 0 draws, 1 types, 2 uses an
        // image.
        _tabs.Items.Add(new TabItem { Header = "Zeichnen", Content = draw, FontSize = 14 });
        _tabs.Items.Add(new TabItem { Header = "Tippen", Content = type, FontSize = 14 });
        _tabs.Items.Add(new TabItem { Header = "Bild", Content = image, FontSize = 14 });

        // Color row.
        var colorRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
        colorRow.Children.Add(new TextBlock { Text = "Farbe", Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        foreach (var (name, c) in Colors)
        {
            var swatch = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = Av.Brush(c),
                BorderThickness = new Thickness(2),
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = c,
            };
            ToolTip.SetTip(swatch, name);
            // Choosing a colour updates the swatch borders and repaints the pad in the new ink. It
            // also rebuilds the font cards so the typed previews use the same colour.
            swatch.PointerReleased += (_, _) =>
            {
                _color = c;
                UpdateSwatches();
                _pad.InkColor = Av.ToColor(c);
                _pad.InvalidateVisual();
                RefreshFontList();
            };
            _swatches.Add(swatch);
            colorRow.Children.Add(swatch);
        }
        // Marks the swatch that matches the starting colour. If the saved colour is not one of the
        // listed values, no swatch is marked.
        UpdateSwatches();

        // Kind + save options.
        var kindRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(0, 8, 0, 0) };
        _kindSig = new RadioButton { Content = "Unterschrift", GroupName = "sigkind", IsChecked = true };
        _kindInit = new RadioButton { Content = "Initialen", GroupName = "sigkind" };
        kindRow.Children.Add(_kindSig);
        kindRow.Children.Add(_kindInit);
        // This runs before the IsCheckedChanged handlers are attached. Otherwise the handler would
        // fire here and touch _saveName, which is not yet created.
        if (initials) _kindInit.IsChecked = true;
        // Switching to initials swaps the default save name only if the user has not renamed it.
        // It also replaces the typed text with the author's initials.
        _kindInit.IsCheckedChanged += (_, _) =>
        {
            if (_kindInit.IsChecked != true) return;
            if (_saveName.Text == "Unterschrift") _saveName.Text = "Initialen";
            _typeName.Text = Initials(_settings.AuthorName);
        };
        // This mirrors the initials handler and restores the full author name and the default save
        // name.
        _kindSig.IsCheckedChanged += (_, _) =>
        {
            if (_kindSig.IsChecked != true) return;
            if (_saveName.Text == "Initialen") _saveName.Text = "Unterschrift";
            _typeName.Text = _settings.AuthorName;
        };

        var saveRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        _save = new CheckBox { Content = "Für später speichern", IsChecked = true };
        _saveName = new TextBox { Text = "Unterschrift", MinWidth = 180, Margin = new Thickness(10, 0, 0, 0), Classes = { "noautofocus" } };
        if (initials) _saveName.Text = "Initialen";
        saveRow.Children.Add(_save);
        saveRow.Children.Add(_saveName);

        var root = new StackPanel { Spacing = 2 };
        root.Children.Add(_tabs);
        root.Children.Add(colorRow);
        root.Children.Add(kindRow);
        root.Children.Add(saveRow);
        Content = root;
        // Fills the font cards once _typeName and the colour are set.
        RefreshFontList();
    }

    /// <summary>
    /// Takes the upper-cased first letter of each space-separated word and adds a dot. "jan de
    /// vries" becomes "J.D.V."; null or blank input gives an empty string.
    /// </summary>
    private static string Initials(string name)
        => string.Concat((name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + "."));

    /// <summary>
    /// Gives the swatch whose Tag equals _color a white border. Every other swatch gets a
    /// transparent one.
    /// </summary>
    void UpdateSwatches()
    {
        foreach (var swatch in _swatches)
            swatch.BorderBrush = (uint)swatch.Tag! == _color ? Brushes.White : Brushes.Transparent;
    }

    /// <summary>
    /// Rebuilds all cards on every name, colour or font change, so each card always shows the
    /// current text and colour.
    /// </summary>
    void RefreshFontList()
    {
        _fontList.Children.Clear();
        // An empty or whitespace-only name previews the placeholder text instead of blank cards.
        var sample = string.IsNullOrWhiteSpace(_typeName.Text) ? "Ihr Name" : _typeName.Text;
        foreach (var font in ScriptFonts)
        {
            var card = new Border
            {
                Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.FromRgb(247, 249, 252)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 4),
                BorderThickness = new Thickness(2),
                BorderBrush = font == _font ? Palette.Brush("Accent") : Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            card.Child = new TextBlock
            {
                Text = sample,
                FontFamily = new FontFamily(font),
                FontSize = 34,
                Foreground = Av.Brush(_color),
            };
            // Clicking a card stores its font and rebuilds the list, which moves the accent border
            // to that card.
            card.PointerReleased += (_, _) => { _font = font; RefreshFontList(); };
            _fontList.Children.Add(card);
        }
    }

    /// <summary>
    /// Any decode or processing failure clears the preview instead of throwing. Build runs
    /// ProcessImage again and then reports the error text.
    /// </summary>
    void UpdateImagePreview()
    {
        if (_imageBytes == null) return;
        try
        {
            var (png, _, _) = ProcessImage(_imageBytes, _removeWhite.IsChecked == true);
            _imagePreview.Source = new Bitmap(new MemoryStream(png));
        }
        catch { _imagePreview.Source = null; }
    }

    /// <summary>Decode an image, drop near-white pixels to transparent, return PNG.</summary>
    static (byte[] Png, int W, int H) ProcessImage(byte[] bytes, bool removeWhite)
    {
        using var raw = new Bitmap(new MemoryStream(bytes));
        Bitmap src = raw;
        Bitmap? scaled = null;
        // Images wider than 1600 px are decoded again at width 1600, keeping the aspect ratio,
        // which bounds the pixel loop below. The full-size decode is still used to read the width.
        if (raw.PixelSize.Width > 1600)
        {
            scaled = Bitmap.DecodeToWidth(new MemoryStream(bytes), 1600);
            src = scaled;
        }
        // Disposes the scaled copy if one was made. When scaled is null, the using block does
        // nothing.
        using (scaled)
        {
            int w = src.PixelSize.Width, h = src.PixelSize.Height;
            // Uses unpremultiplied BGRA, so the loop can read colour channels directly and lower
            // only alpha.
            var writable = new WriteableBitmap(src.PixelSize, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
            using (var fb = writable.Lock())
            {
                src.CopyPixels(fb);
                if (removeWhite)
                {
                    // Copies whole rows, including stride padding. That is why the index uses
                    // RowBytes rather than w * 4.
                    var px = new byte[fb.RowBytes * h];
                    Marshal.Copy(fb.Address, px, 0, px.Length);
                    for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * fb.RowBytes + x * 4;
                        // Weighted luma in byte order blue, green, red, with the weights scaled by
                        // 1000 to stay in integers.
                        int lum = (px[i] * 114 + px[i + 1] * 587 + px[i + 2] * 299) / 1000; // BGRA
                        // 0 for background (>= 215), 255 for ink (<= 150), linear in between.
                        int alpha = lum >= 215 ? 0 : lum <= 150 ? 255 : (215 - lum) * 255 / 65;
                        // Takes the minimum so pixels that were already transparent never become
                        // more opaque. A grey of 180 gives (215-180)*255/65 = 137, so the pixel is
                        // about half transparent; 255 gives 0.
                        px[i + 3] = (byte)Math.Min(px[i + 3], alpha);
                    }
                    Marshal.Copy(px, 0, fb.Address, px.Length);
                }
            }
            using var ms = new MemoryStream();
            writable.Save(ms);
            return (ms.ToArray(), w, h);
        }
    }

    (byte[] Png, int W, int H) RenderText(string text)
    {
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(_font)), 120, Av.Brush(_color));
        // Adds 20 px on each side and 10 px above and below, matching the draw origin (20, 10). A
        // text width of 300.4 gives w = ceil(340.4) = 341.
        int w = (int)Math.Ceiling(ft.WidthIncludingTrailingWhitespace + 40);
        int h = (int)Math.Ceiling(ft.Height + 20);
        using var target = new RenderTargetBitmap(new PixelSize(w, h));
        using (var ctx = target.CreateDrawingContext())
            ctx.DrawText(ft, new Point(20, 10));
        using var ms = new MemoryStream();
        target.Save(ms);
        return (ms.ToArray(), w, h);
    }

    /// <summary>The produced signature, or a reason it could not be produced.</summary>
    public (SignatureResult? Result, string? Error) Build()
    {
        (byte[] Png, int W, int H) render;
        // Any index other than 1 or 2, including none selected, falls through to the drawing pad.
        switch (_tabs.SelectedIndex)
        {
            case 1: // typed
                if (string.IsNullOrWhiteSpace(_typeName.Text))
                    return (null, "Bitte einen Namen eingeben.");
                render = RenderText(_typeName.Text.Trim());
                // The typed name is saved as the author name only in signature mode, so initials
                // never overwrite it.
                if (_kindSig.IsChecked == true) _settings.AuthorName = _typeName.Text.Trim();
                break;
            case 2: // image
                if (_imageBytes == null)
                    return (null, "Bitte ein Bild auswählen.");
                try { render = ProcessImage(_imageBytes, _removeWhite.IsChecked == true); }
                catch (Exception ex) { return (null, "Das Bild konnte nicht gelesen werden: " + ex.Message); }
                break;
            default: // draw
                // A null export is reported as not yet signed.
                var export = _pad.Export();
                if (export == null)
                    return (null, "Bitte zuerst unterschreiben.");
                render = export.Value;
                break;
        }
        // The colour is saved only after a successful render, since every error path returns
        // before this line.
        _settings.SignatureColor = _color;
        _settings.Save();
        var result = new SignatureResult
        {
            Png = render.Png,
            PixelWidth = render.W,
            PixelHeight = render.H,
            Save = _save.IsChecked == true,
            Name = string.IsNullOrWhiteSpace(_saveName.Text) ? "Unterschrift" : _saveName.Text.Trim(),
            IsInitials = _kindInit.IsChecked == true,
        };
        return (result, null);
    }

    /// <summary>
    /// The result of the image picker callback. Only the bytes are used here.
    /// </summary>
    public sealed record PickedImage(string Name, byte[] Bytes);
}
