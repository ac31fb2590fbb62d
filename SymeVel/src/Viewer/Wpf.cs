using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SymeVel.Core.Model;

namespace SymeVel.Viewer;

/// <summary>Conversions and tiny helpers shared between model classes and the WPF views.</summary>
public static class Wpf
{
    /// <summary>
    /// The lookup ignores case, so "Helvetica" and "helvetica" share one entry. Access goes through
    /// lock (FontCache).
    /// </summary>
    private static readonly Dictionary<string, FontFamily> FontCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>0xRRGGBB → Color. The model keeps colours as packed integers so it has no WPF dependency.</summary>
    public static Color ToColor(uint rgb, byte alpha = 255) =>
        Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Alpha is dropped. This is the inverse of ToColor, so a round trip keeps only 0xRRGGBB.
    /// </summary>
    public static uint ToRgb(Color c) => (uint)c.R << 16 | (uint)c.G << 8 | c.B;

    public static SolidColorBrush Brush(uint rgb, byte alpha = 255)
    {
        var b = new SolidColorBrush(ToColor(rgb, alpha));
        // A frozen brush can be shared across threads and isn't tracked for changes.
        b.Freeze();
        return b;
    }

    /// <summary>Converts a model matrix into a WPF matrix.</summary>
    public static Matrix ToMatrix(Matrix2D m) => new(m.A, m.B, m.C, m.D, m.E, m.F);

    /// <summary>
    /// Negative sizes are clamped to 0, because a WPF Rect rejects a negative width or height.
    /// </summary>
    public static Rect ToRect(RectD r) => new(r.X, r.Y, Math.Max(0, r.Width), Math.Max(0, r.Height));

    public static RectD ToRectD(Rect r) => new(r.X, r.Y, r.Width, r.Height);

    /// <summary>WPF font family for a PDF/app font name. Standard text defaults to Arial; Times, Courier
    /// and Helvetica are near-metric equivalents. Cached because creating a FontFamily is slow and this
    /// gets asked for on every re-render.</summary>
    public static FontFamily Font(string name)
    {
        name = string.IsNullOrWhiteSpace(name) ? "Arial" : name;
        lock (FontCache)
        {
            if (FontCache.TryGetValue(name, out var f)) return f;
            // Swap only the metric-equivalent standard families (Helvetica/Times/Courier) onto installed
            // fallbacks. Any other name is kept as it is.
            string fam = name.ToLowerInvariant() switch
            {
                "helvetica" or "helv" => "Arial",
                "tiro" or "times" or "times-roman" => "Times New Roman",
                "cour" or "courier" => "Courier New",
                _ => name,
            };
            // Arial is appended as a fallback for an uninstalled family or missing glyphs. The
            // cache key is the requested name, not the mapped family.
            f = new FontFamily(fam + ", Arial");
            FontCache[name] = f;
            return f;
        }
    }

    /// <summary>Decodes an image file for display. Decoding to an explicit pixel width keeps memory
    /// bounded for large scans.</summary>
    public static BitmapSource? DecodeImage(byte[] data, int maxPixels = 0)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap no longer depends on the
            // MemoryStream and can be frozen.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(data);
            // Only the width is set, so the height scales to keep the aspect ratio. A value of 0
            // or below decodes at full size.
            if (maxPixels > 0) bi.DecodePixelWidth = maxPixels;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    /// <summary>Encodes a WPF bitmap as PNG.</summary>
    public static byte[] EncodePng(BitmapSource src)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(src));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Points → millimetres (72 pt = 25.4 mm) for ruler/rect readouts.</summary>
    public static double Mm(double pt) => pt * 25.4 / 72.0;
    /// <summary>
    /// This is the inverse of Mm. For example, 210 mm gives 210 × 72 / 25.4 ≈ 595.3 pt.
    /// </summary>
    public static double Pt(double mm) => mm * 72.0 / 25.4;
}
