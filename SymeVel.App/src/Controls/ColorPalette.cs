using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace SymeVel.App.Controls;

/// <summary>
/// Eingebaute Farbpalette statt System-Dialog: ein Flyout mit Farbfeldern an einem Knopf.
/// </summary>
public static class ColorPalette
{
    /// Rows of the palette: greys, then the text, ink, marker and stamp colours in light to dark.
    private static readonly uint[][] Rows =
    {
        new uint[] { 0x000000, 0x111827, 0x374151, 0x6B7280, 0x9CA3AF, 0xD1D5DB, 0xFFFFFF },
        new uint[] { 0xDC2626, 0xE11D48, 0xEA580C, 0xF59E0B, 0xFFE500, 0x84CC16, 0x059669 },
        new uint[] { 0x0E7490, 0x0EA5E9, 0x2563EB, 0x16348C, 0x7C3AED, 0xC026D3, 0x92400E },
        new uint[] { 0xFECACA, 0xFED7AA, 0xFEF08A, 0xBBF7D0, 0xBAE6FD, 0xDDD6FE, 0xFBCFE8 },
    };

    /// <summary>
    /// Shows the palette at <paramref name="target"/>. <paramref name="onPick"/> gets the chosen
    /// colour, or null for the "none" entry, which is offered only when <paramref name="none"/> is
    /// set. Closing the flyout without a choice calls nothing.
    /// </summary>
    public static void Show(Control target, string? none = null, Action<Color?>? onPick = null, bool mobile = false)
    {
        // Larger fields on touch screens.
        double size = mobile ? 36 : 24;
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var panel = new StackPanel { Spacing = 4 };

        void Pick(Color? c)
        {
            flyout.Hide();
            onPick?.Invoke(c);
        }

        if (none != null)
        {
            var clear = new Button
            {
                Content = none,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
            };
            clear.Click += (_, _) => Pick(null);
            panel.Children.Add(clear);
        }

        foreach (var row in Rows)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            foreach (var rgb in row)
            {
                var color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
                var brush = new SolidColorBrush(color);
                var swatch = new Button
                {
                    Width = size, Height = size, MinWidth = size, Padding = new Thickness(0),
                    Background = brush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                };
                swatch.Bind(Button.BorderBrushProperty, swatch.GetResourceObservable("LineBright"));
                // Hover and pressed keep the colour instead of the theme's button background.
                swatch.Resources["ButtonBackgroundPointerOver"] = brush;
                swatch.Resources["ButtonBackgroundPressed"] = brush;
                ToolTip.SetTip(swatch, $"#{rgb:X6}");
                swatch.Click += (_, _) => Pick(color);
                line.Children.Add(swatch);
            }
            panel.Children.Add(line);
        }

        flyout.Content = panel;
        flyout.ShowAt(target);
    }
}
