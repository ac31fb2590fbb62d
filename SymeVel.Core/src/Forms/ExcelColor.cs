/*
 * Converts ClosedXML worksheet colors to opaque 0xAARRGGBB values. ToArgb handles direct, indexed
 * and theme colors. Theme colors go through ResolveTheme, which asks the workbook theme and falls
 * back to a fixed table, and then through ApplyTint, which shifts the HSL lightness. RgbToHsl,
 * HslToRgb and Hue do that round trip, and Luminance weighs the brightness of a result.
 */
namespace SymeVel.Core.Forms;

/// <summary>Farben des Arbeitsblatts: direkte Farben unmittelbar, Designfarben über die Designpalette des Arbeitsbuchs (Excel-Farbsatz) mit der gespeicherten Abwandlung.</summary>
internal static class ExcelColor
{
    /// <summary>ARGB einer Excel-Farbe; null, wenn nicht gesetzt oder ohne ARGB-Wert.</summary>
    public static uint? ToArgb(ClosedXML.Excel.XLColor? color, ClosedXML.Excel.IXLTheme? theme)
    {
        // Unset colors, and any exception thrown while reading a color, both yield null, so
        // callers see either case as no color.
        if (color is null || !color.HasValue) return null;
        try
        {
            switch (color.ColorType)
            {
                case ClosedXML.Excel.XLColorType.Color:
                    var c = color.Color;
                    // The top byte is forced to 0xFF and the source's own alpha is not read, so
                    // direct colors always come out opaque.
                    return c.IsEmpty ? null : 0xFF000000u | (uint)c.R << 16 | (uint)c.G << 8 | (uint)c.B;
                case ClosedXML.Excel.XLColorType.Indexed
                    // Die Sonderfarben 64 und 65 bedeuten Systemfarben ohne ARGB.
                    when color.Indexed is < 64: c = color.Color; return 0xFF000000u | (uint)c.R << 16 | (uint)c.G << 8 | (uint)c.B;
                case ClosedXML.Excel.XLColorType.Theme:
                    uint basic = ResolveTheme(color.ThemeColor, theme);
                    double tint = color.ThemeTint;
                    // A tint whose magnitude is below 1e-6 counts as zero and skips the HSL round
                    // trip.
                    return Math.Abs(tint) < 1e-6 ? basic : ApplyTint(basic, tint);
            }
        }
        catch { /* Sonderfarbe ohne ARGB-Wert */ }
        return null;
    }

    public static bool IsTheme(ClosedXML.Excel.XLColor? color, ClosedXML.Excel.XLThemeColor themeColor)
        => color is not null && color.HasValue && color.ColorType == ClosedXML.Excel.XLColorType.Theme && color.ThemeColor == themeColor;

    private static readonly uint[] DefaultTheme =
    {
        0xFFFFFFFF, 0xFF000000, 0xFFE7E6E6, 0xFF44546A, 0xFF4472C4, 0xFFED7D31,
        0xFFA5A5A5, 0xFFFFC000, 0xFF5B9BD5, 0xFF70AD47, 0xFF0563C1, 0xFF954F72,
    };

    /// <summary>
    /// When the theme resolves to a non-theme color, that color is converted with a null theme, so
    /// no further theme lookup can recur. Otherwise, or when the lookup throws, the enum value
    /// indexes the table, and a value outside it gives opaque black.
    /// </summary>
    private static uint ResolveTheme(ClosedXML.Excel.XLThemeColor themeColor, ClosedXML.Excel.IXLTheme? theme)
    {
        if (theme is not null)
        {
            try
            {
                var color = theme.ResolveThemeColor(themeColor);
                if (color is not null && color.HasValue && color.ColorType != ClosedXML.Excel.XLColorType.Theme)
                    if (ToArgb(color, null) is { } a) return a;
            }
            catch { /* Design ohne Farbsatz */ }
        }
        int index = (int)themeColor;
        return index >= 0 && index < DefaultTheme.Length ? DefaultTheme[index] : 0xFF000000u;
    }

    /// <summary>Excel-Abwandlung der Helligkeit (HSL): negativ abdunkeln, positiv aufhellen.</summary>
    public static uint ApplyTint(uint argb, double tint)
    {
        double r = ((argb >> 16) & 0xFF) / 255.0, g = ((argb >> 8) & 0xFF) / 255.0, b = (argb & 0xFF) / 255.0;
        RgbToHsl(r, g, b, out double h, out double s, out double l);
        // A negative tint scales lightness toward 0 and a positive one moves it toward 1. Tint
        // -0.25 turns l 0.8 into 0.6, and tint 0.4 turns l 0.5 into 0.5*0.6+0.4 = 0.7. Hue and
        // saturation are kept.
        l = tint < 0 ? l * (1 + tint) : l * (1 - tint) + tint;
        l = Math.Clamp(l, 0, 1);
        HslToRgb(h, s, l, out r, out g, out b);
        return 0xFF000000u | (uint)Math.Round(r * 255) << 16 | (uint)Math.Round(g * 255) << 8 | (uint)Math.Round(b * 255);
    }

    public static double Luminance(uint argb)
    {
        double r = ((argb >> 16) & 0xFF) / 255.0, g = ((argb >> 8) & 0xFF) / 255.0, b = (argb & 0xFF) / 255.0;
        // The weights sum to 1 and apply to the raw 0..1 channel values with no gamma step, so
        // white gives 1.0 and black gives 0.
        return 0.2126 * r + 0.7152 * g + 0.0722 * b;
    }

    private static void RgbToHsl(double r, double g, double b, out double h, out double s, out double l)
    {
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        l = (max + min) / 2;
        // Hue comes out as a fraction from 0 to 1, and gray input gets h and s of 0. Pure red
        // (1,0,0) gives l 0.5, s 1 and h 0.
        if (Math.Abs(max - min) < 1e-9) { h = 0; s = 0; return; }
        double d = max - min;
        s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        if (max == r) h = (g - b) / d + (g < b ? 6 : 0);
        else if (max == g) h = (b - r) / d + 2;
        else h = (r - g) / d + 4;
        h /= 6;
    }

    private static void HslToRgb(double h, double s, double l, out double r, out double g, out double b)
    {
        if (s < 1e-9) { r = g = b = l; return; }
        double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
        double p = 2 * l - q;
        r = Hue(p, q, h + 1.0 / 3);
        g = Hue(p, q, h);
        b = Hue(p, q, h - 1.0 / 3);
    }

    private static double Hue(double p, double q, double t)
    {
        // Wrapping t once is enough because callers offset h by at most a third.
        if (t < 0) t++;
        if (t > 1) t--;
        if (t < 1.0 / 6) return p + (q - p) * 6 * t;
        if (t < 0.5) return q;
        if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
        return p;
    }
}
