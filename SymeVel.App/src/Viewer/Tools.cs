/*
 * Gathers helpers for the viewer's editing tools. ToolInfo classifies ToolMode values and returns
 * the German status hint for each tool, with touch-specific wording for some. EditorDefaults holds
 * the styles applied to newly placed objects, starting from the same values AppSettings uses, plus
 * an image or stamp waiting to be placed. Av converts the core model's RGB integers, matrices,
 * rectangles and points to and from Avalonia types. It also maps PDF font names to bundled
 * Liberation families through a locked cache, decodes and encodes bitmaps, and converts between
 * points and millimetres.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;

namespace SymeVel.App.Viewer;

public static class ToolInfo
{
    /// <summary>
    /// Relies on every form-field tool being declared at or after FieldText in ToolMode, so any
    /// mode ordered later counts as a field tool.
    /// </summary>
    public static bool IsFieldTool(ToolMode t) => t >= ToolMode.FieldText;
    /// <summary>
    /// Every field tool also counts as drag-create, together with the listed shape tools and
    /// Whiteout.
    /// </summary>
    public static bool IsDragCreate(ToolMode t) => t is ToolMode.Rectangle or ToolMode.Ellipse or ToolMode.Line
        or ToolMode.Arrow or ToolMode.Whiteout || IsFieldTool(t);
    public static bool IsMarkup(ToolMode t) => t is ToolMode.Highlight or ToolMode.Underline or ToolMode.StrikeOut;

    /// <summary>
    /// Modes without a case get an empty hint, and touch selects alternative wording only for the
    /// tools whose case tests it.
    /// </summary>
    public static string Hint(ToolMode t, bool touch) => t switch
    {
        ToolMode.Select => touch ? "Auswählen · Objekt antippen, ziehen; Griffe zum Skalieren · Wischen blättert" : "Auswählen · Objekte anklicken, ziehen, Ecken zum Skalieren",
        ToolMode.Hand => "Hand · Ziehen zum Verschieben der Ansicht",
        ToolMode.TextSelect => touch ? "Text auswählen · über den Text ziehen" : "Text auswählen · Ziehen markiert Text, Strg+C kopiert",
        ToolMode.AddText => touch ? "Text · an die Stelle tippen und schreiben" : "Text · Klicken oder Rahmen ziehen und tippen",
        ToolMode.ReplaceText => "Text überschreiben · auf vorhandenen Text tippen",
        ToolMode.PlaceImage => touch ? "Antippen oder Rahmen ziehen, um das Bild zu platzieren" : "Klicken oder Rahmen ziehen, um das Bild zu platzieren",
        ToolMode.Ink => touch ? "Freihand · mit dem Finger oder Stift zeichnen (zwei Finger verschieben)" : "Freihand · mit gedrückter Maustaste zeichnen",
        ToolMode.Rectangle => "Rechteck · Rahmen ziehen",
        ToolMode.Ellipse => "Ellipse · Rahmen ziehen",
        ToolMode.Line => "Linie · ziehen",
        ToolMode.Arrow => "Pfeil · ziehen",
        ToolMode.Highlight => "Hervorheben · über Text ziehen",
        ToolMode.Underline => "Unterstreichen · über Text ziehen",
        ToolMode.StrikeOut => "Durchstreichen · über Text ziehen",
        ToolMode.Whiteout => "Abdecken · Bereich ziehen (weiß überdecken)",
        ToolMode.Note => "Kommentar · Stelle antippen, um eine Notiz zu setzen",
        ToolMode.Stamp => "Stempel · Stelle antippen, um den Stempel zu setzen",
        ToolMode.FieldText => "Textfeld · Rahmen ziehen oder tippen",
        ToolMode.FieldMultiline => "Mehrzeiliges Textfeld · Rahmen ziehen",
        ToolMode.FieldCheckBox => "Kontrollkästchen · tippen",
        ToolMode.FieldRadio => "Optionsfeld · tippen (bei ausgewählter Gruppe: weitere Option)",
        ToolMode.FieldCombo => "Auswahlliste · Rahmen ziehen",
        ToolMode.FieldList => "Listenfeld · Rahmen ziehen",
        ToolMode.FieldDate => "Datumsfeld · Rahmen ziehen",
        ToolMode.FieldSignature => "Signaturfeld · Rahmen ziehen",
        _ => "",
    };
}

/// Styles used when placing a new object (from the properties toolbox).
public sealed class EditorDefaults
{
    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 12;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public uint TextColor { get; set; } = 0x111827;     // RGB (0–255 channels)
    public uint InkColor { get; set; } = 0x16348C;
    public double InkWidth { get; set; } = 2;
    public uint ShapeColor { get; set; } = 0xE11D48;
    public double ShapeWidth { get; set; } = 2;
    public uint? ShapeFill { get; set; }
    public uint HighlightColor { get; set; } = 0xFFE500;
    public uint NoteColor { get; set; } = 0xFFC24D;
    public PendingImage? PendingImage { get; set; }          // image to place on the next click/tap
    public TextObject? PendingStamp { get; set; }            // stamp label to place on the next click/tap
}

/// A decoded image waiting to be placed on the page (stored so re-editing it needs no re-decode).
public sealed class PendingImage
{
    /// <summary>
    /// Data and both pixel sizes are set once at construction, and required makes callers supply
    /// all three.
    /// </summary>
    public required byte[] Data { get; init; }
    public required int PixelWidth { get; init; }
    public required int PixelHeight { get; init; }
    /// Default placement width in points.
    public double DefaultWidth { get; init; } = 160;
    public bool IsSignature { get; init; }
}

/// A currently selected object on a page.
public sealed record SelectedObject(PageEntry Page, EditObject Object);

public static class Av
{
    /// Avalonia color from an RGB uint (0–0xFFFFFF).
    public static Color ToColor(uint rgb, byte alpha = 255)
        => Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Inverse of ToColor, ignoring alpha: channels are packed as 0xRRGGBB, so R 0x12, G 0x34, B
    /// 0x56 give 0x123456. ToColor unpacks that value again, and its byte casts drop any bits above
    /// 24.
    /// </summary>
    public static uint ToRgb(Color c) => ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;

    public static IImmutableSolidColorBrush Brush(uint rgb, byte alpha = 255) => new ImmutableSolidColorBrush(ToColor(rgb, alpha));

    public static Matrix ToMatrix(this Matrix2D m) => new(m.A, m.B, m.C, m.D, m.E, m.F);
    /// <summary>
    /// Negative widths or heights are clamped to zero here. ToRectD does not clamp, so a RectD with
    /// a negative size does not survive a round trip.
    /// </summary>
    public static Rect ToRect(this RectD r) => new(r.X, r.Y, Math.Max(0, r.Width), Math.Max(0, r.Height));
    public static RectD ToRectD(Rect r) => new(r.X, r.Y, r.Width, r.Height);
    public static Point P(PointD p) => new(p.X, p.Y);

    /// Maps PDF font names onto the bundled Liberation families.
    public static FontFamily Font(string name)
    {
        // Null, empty or whitespace names fall back to Arial, which then maps to the bundled sans
        // family.
        name = string.IsNullOrWhiteSpace(name) ? "Arial" : name;
        // One tiny cache over a tiny closed alias set.
        lock (FontCache)
        {
            // The cache is keyed case-insensitively by the requested name, so "ARIAL" and "arial"
            // share one FontFamily; the lock guards the dictionary against concurrent callers.
            if (FontCache.TryGetValue(name, out var cached)) return cached;
            // Known aliases, matched in lowercase, map to a bundled family. Any other name X
            // becomes the fallback list "X, " followed by Sans, so text still renders in
            // Liberation Sans if X is unavailable.
            string family = name.ToLowerInvariant() switch
            {
                "arial" or "arimo" or "helvetica" or "helv" or "liberation sans" => Sans,
                "times" or "tinos" or "tiro" or "times new roman" or "times-roman" or "liberation serif" => Serif,
                "courier" or "cour" or "liberation mono" or "courier new" or "cousine" => Mono,
                _ => name + ", " + Sans
            };
            var ff = new FontFamily(family);
            FontCache[name] = ff;
            return ff;
        }
    }

    /// <summary>
    /// Declared after Font but, as a static field initializer, it exists before Font first runs.
    /// </summary>
    private static readonly Dictionary<string, FontFamily> FontCache = new(StringComparer.OrdinalIgnoreCase);
    public const string Sans = "fonts:SymeVel#Liberation Sans";
    public const string Serif = "fonts:SymeVel#Liberation Serif";
    public const string Mono = "fonts:SymeVel#Liberation Mono";

    /// <summary>
    /// A maxPixels above zero decodes scaled to that width in pixels, and zero or less decodes at
    /// full size. Any decoding failure returns null instead of throwing.
    /// </summary>
    public static Bitmap? DecodeImage(byte[] data, int maxPixels = 0)
    {
        try
        {
            using var ms = new MemoryStream(data);
            return maxPixels > 0
                ? Bitmap.DecodeToWidth(ms, maxPixels, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality)
                : new Bitmap(ms);
        }
        catch { return null; }
    }

    public static byte[] EncodePng(Bitmap bmp)
    {
        using var ms = new MemoryStream();
        // Avalonia's Bitmap.Save writes PNG data, so the returned bytes are the image re-encoded
        // as PNG.
        bmp.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Uses 72 points and 25.4 millimetres per inch: 72 pt gives 25.4 mm, and Pt(210) gives about
    /// 595.28 pt.
    /// </summary>
    public static double Mm(double pt) => pt * 25.4 / 72;
    public static double Pt(double mm) => mm * 72 / 25.4;
}
