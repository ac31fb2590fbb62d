using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Peldevio.Ui;

/// <summary>
/// Named colour tokens of the app chrome (Bg0..Bg3, Line, Accent, …). <see cref="Apply"/> puts them as brushes into
/// the application resources and adds the styles for the style classes the views use (tool, tab, card, h1, …).
/// </summary>
public sealed class Palette
{
    /// <summary>Token name → colour.</summary>
    public IReadOnlyDictionary<string, Color> Colors { get; }

    /// <summary>Light or dark base of the Fluent controls under this palette.</summary>
    public ThemeVariant Variant { get; }

    public Palette(IReadOnlyDictionary<string, Color> colors, ThemeVariant variant)
    {
        Colors = colors;
        Variant = variant;
    }

    /// <summary>Dark chrome with neon accents (the default design).</summary>
    public static Palette Neon { get; } = new(Tokens(
        "AppBackground #0B0F1A", "Bg0 #0E1320", "Bg1 #151B2B", "Bg2 #1C2438", "Bg3 #27314C",
        "Line #2A3450", "LineBright #3F4C72", "Text #E8ECF7", "TextDim #A7B1CB", "TextMute #6E7996",
        "Accent #22D3EE", "Accent2 #E879F9", "Accent3 #FF8A3D", "OnAccent #061018",
        "Warning #FACC15", "Danger #F43F5E", "Success #34D399", "Scrim #A0050810"), ThemeVariant.Dark);

    /// <summary>Plain dark mode: neutral greys and one blue accent.</summary>
    public static Palette Dark { get; } = new(Tokens(
        "AppBackground #1A1A1C", "Bg0 #1E1E21", "Bg1 #252528", "Bg2 #2D2D31", "Bg3 #38383E",
        "Line #3A3A40", "LineBright #52525A", "Text #E8E8EA", "TextDim #B2B2B8", "TextMute #85858D",
        "Accent #4F9DFF", "Accent2 #B48CFF", "Accent3 #F0A040", "OnAccent #FFFFFF",
        "Warning #E5B33A", "Danger #E5534B", "Success #4CC38A", "Scrim #A0000000"), ThemeVariant.Dark);

    /// <summary>The palette applied last.</summary>
    public static Palette Current { get; private set; } = Neon;

    /// <summary>True while the plain dark mode is applied (Neon and the company design count as not dark).</summary>
    public static bool IsDark => Current == Dark;

    // One brush per token for the app's lifetime: Apply recolours it, so brushes already handed out follow.
    private static readonly Dictionary<string, SolidColorBrush> _brushes = new(StringComparer.Ordinal);
    private static bool _styled;

    /// <summary>The live brush of a token (it changes colour with every <see cref="Apply"/>).</summary>
    public static SolidColorBrush Brush(string key)
    {
        if (!_brushes.TryGetValue(key, out var brush))
            _brushes[key] = brush = new SolidColorBrush(Current.Colors.GetValueOrDefault(key, Avalonia.Media.Colors.Transparent));
        return brush;
    }

    /// <summary>Makes <paramref name="palette"/> the app's palette: token brushes, accent colour, theme variant and styles.</summary>
    public static void Apply(Application app, Palette palette)
    {
        Current = palette;
        foreach (var (key, color) in palette.Colors)
        {
            Brush(key).Color = color;
            app.Resources[key] = Brush(key);
        }
        // Fluent's own accent (check boxes, sliders, progress, selection) takes the palette's accent.
        var accent = palette.Colors["Accent"];
        foreach (var key in new[] { "SystemAccentColor", "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3",
                     "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3" })
            app.Resources[key] = accent;
        app.RequestedThemeVariant = palette.Variant;
        if (!_styled)
        {
            app.Styles.Add(BuildStyles());
            _styled = true;
        }
    }

    private static Dictionary<string, Color> Tokens(params string[] pairs) =>
        pairs.Select(p => p.Split(' ')).ToDictionary(p => p[0], p => Color.Parse(p[1]), StringComparer.Ordinal);

    // ---- styles of the style classes ----

    private static Styles BuildStyles()
    {
        var styles = new Styles();
        void Add(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object? Value)[] setters)
        {
            var style = new Style(selector);
            foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
            styles.Add(style);
        }
        // The presenter inside a button's template, where Fluent puts its hover and pressed colours.
        Selector Presenter(Selector s) => s.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");

        Add(x => x.Is<Window>(), (TemplatedControl.BackgroundProperty, Brush("AppBackground")), (TemplatedControl.ForegroundProperty, Brush("Text")));

        // Text
        Add(x => x.Is<TextBlock>().Class("h1"), (TextBlock.FontSizeProperty, 20.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold));
        Add(x => x.Is<TextBlock>().Class("dim"), (TextBlock.ForegroundProperty, Brush("TextDim")));
        Add(x => x.Is<TextBlock>().Class("mute"), (TextBlock.ForegroundProperty, Brush("TextMute")));
        Add(x => x.Is<TextBlock>().Class("accent"), (TextBlock.ForegroundProperty, Brush("Accent")));
        Add(x => x.Is<TextBlock>().Class("label"), (TextBlock.ForegroundProperty, Brush("TextMute")),
            (TextBlock.FontSizeProperty, 11.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold), (TextBlock.LetterSpacingProperty, 0.8));

        // Cards
        Add(x => x.OfType<Border>().Class("card"), (Border.BackgroundProperty, Brush("Bg2")), (Border.BorderBrushProperty, Brush("Line")),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(8)));

        // Tool buttons (toolbar, ribbon, status bar): flat until hovered, accent when checked.
        Add(x => x.Is<Button>().Class("tool"), (TemplatedControl.BackgroundProperty, Avalonia.Media.Brushes.Transparent),
            (TemplatedControl.ForegroundProperty, Brush("Text")), (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.PaddingProperty, new Thickness(7, 5)), (TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch));
        Add(x => Presenter(x.Is<Button>().Class("tool").Class(":pointerover")), (ContentPresenter.BackgroundProperty, Brush("Bg3")), (ContentPresenter.ForegroundProperty, Brush("Text")));
        Add(x => Presenter(x.Is<ToggleButton>().Class("tool").Class(":checked")), (ContentPresenter.BackgroundProperty, Brush("Bg3")), (ContentPresenter.ForegroundProperty, Brush("Accent")));
        Add(x => Presenter(x.Is<Button>().Class("tool").Class(":pressed")), (ContentPresenter.BackgroundProperty, Brush("LineBright")));
        Add(x => Presenter(x.Is<Button>().Class("tool").Class(":disabled")), (ContentPresenter.BackgroundProperty, Avalonia.Media.Brushes.Transparent), (ContentPresenter.ForegroundProperty, Brush("TextMute")));

        // Primary and ghost buttons (dialogs, start screen).
        Add(x => x.Is<Button>().Class("primary"), (TemplatedControl.BackgroundProperty, Brush("Accent")), (TemplatedControl.ForegroundProperty, Brush("OnAccent")),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold), (TemplatedControl.PaddingProperty, new Thickness(16, 7)), (TemplatedControl.CornerRadiusProperty, new CornerRadius(6)));
        Add(x => Presenter(x.Is<Button>().Class("primary").Class(":pointerover")), (ContentPresenter.BackgroundProperty, Brush("Accent")), (ContentPresenter.ForegroundProperty, Brush("OnAccent")), (Visual.OpacityProperty, 0.88));
        Add(x => Presenter(x.Is<Button>().Class("primary").Class(":pressed")), (Visual.OpacityProperty, 0.72));
        Add(x => x.Is<Button>().Class("ghost"), (TemplatedControl.BackgroundProperty, Avalonia.Media.Brushes.Transparent), (TemplatedControl.ForegroundProperty, Brush("Text")),
            (TemplatedControl.BorderBrushProperty, Brush("LineBright")), (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            (TemplatedControl.PaddingProperty, new Thickness(14, 6)), (TemplatedControl.CornerRadiusProperty, new CornerRadius(6)));
        Add(x => Presenter(x.Is<Button>().Class("ghost").Class(":pointerover")), (ContentPresenter.BackgroundProperty, Brush("Bg3")),
            (ContentPresenter.BorderBrushProperty, Brush("Accent")), (ContentPresenter.ForegroundProperty, Brush("Text")));

        // Navigation rows (recent files, choices): full width, left aligned, flat.
        Add(x => x.Is<Button>().Class("row"), (TemplatedControl.BackgroundProperty, Avalonia.Media.Brushes.Transparent), (TemplatedControl.ForegroundProperty, Brush("Text")),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch), (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            (TemplatedControl.PaddingProperty, new Thickness(12, 8)), (TemplatedControl.CornerRadiusProperty, new CornerRadius(6)));
        Add(x => Presenter(x.Is<Button>().Class("row").Class(":pointerover")), (ContentPresenter.BackgroundProperty, Brush("Bg3")), (ContentPresenter.ForegroundProperty, Brush("Text")));

        // Ribbon tabs: caption with an accent underline when checked.
        Add(x => x.OfType<RadioButton>().Class("tab"), (TemplatedControl.TemplateProperty, (object)new FuncControlTemplate<RadioButton>((_, _) => new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                [!ContentPresenter.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                [!ContentPresenter.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                [!ContentPresenter.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                [!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                [!ContentPresenter.ForegroundProperty] = new TemplateBinding(TemplatedControl.ForegroundProperty),
            })),
            (TemplatedControl.BackgroundProperty, Avalonia.Media.Brushes.Transparent), (TemplatedControl.ForegroundProperty, Brush("TextDim")),
            (TemplatedControl.BorderBrushProperty, Avalonia.Media.Brushes.Transparent), (TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 2)),
            (TemplatedControl.PaddingProperty, new Thickness(14, 8, 14, 6)), (TemplatedControl.FontSizeProperty, 12.0),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold), (Avalonia.Input.InputElement.CursorProperty, new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)));
        Add(x => x.OfType<RadioButton>().Class("tab").Class(":pointerover"), (TemplatedControl.ForegroundProperty, Brush("Text")), (TemplatedControl.BackgroundProperty, Brush("Bg2")));
        Add(x => x.OfType<RadioButton>().Class("tab").Class(":checked"), (TemplatedControl.ForegroundProperty, Brush("Accent")), (TemplatedControl.BorderBrushProperty, Brush("Accent")));

        // Lists (thumbnails, search hits, fields) lie on their panel's background.
        Add(x => x.Is<ListBox>(), (TemplatedControl.BackgroundProperty, Avalonia.Media.Brushes.Transparent));

        // Text boxes that edit on the PDF page keep the size and box the page gives them.
        Add(x => x.Is<TextBox>().Class("pdffield"), (Layoutable.MinHeightProperty, 0.0), (Layoutable.MinWidthProperty, 0.0),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(0)), (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.PaddingProperty, new Thickness(2, 0)));
        return styles;
    }
}
