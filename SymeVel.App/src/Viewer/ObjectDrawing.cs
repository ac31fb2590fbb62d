/*
 * Renders user-added page objects with Avalonia drawing calls. DrawOnPage applies the object's
 * opacity, draws markups from their page-space rectangles, and for any other object pushes its
 * local-to-page transform so Draw works in a local box from (0,0) to (w,h). Draw dispatches on the
 * object type to text, image, ink, shape and note routines; a type without a case draws nothing.
 * Decoded bitmaps are cached per byte-array instance, so repeated renders of the same image reuse
 * one bitmap.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using SymeVel.Core.Model;

namespace SymeVel.App.Viewer;

/// <summary>Zeichnet die vom Benutzer hinzugefügten Objekte (Text, Bild, Freihand, Formen, Notiz, Markierungen) auf eine Seite. Freihand- und Linienpunkte liegen in Anteilen [0,1] der Objektgröße.</summary>
public static class ObjectDrawing
{
    /// <summary>Zeichnet ein Objekt mit seiner Deckkraft: Markierungen direkt in Seitenkoordinaten, alle anderen über ihre lokale Transformation.</summary>
    public static void DrawOnPage(DrawingContext dc, EditObject obj)
    {
        // Opacity is clamped to 0.05–1, so even an object set fully transparent stays faintly
        // visible; the using also pops it when markups return early.
        using var _ = dc.PushOpacity(Math.Clamp(obj.Opacity, 0.05, 1));
        if (obj is MarkupObject m)
        {
            DrawMarkup(dc, m);
            return;
        }
        var (w, h) = obj.LocalSize;
        // The transform stays pushed for the whole Draw call and is popped when the method
        // returns.
        using var _t = dc.PushTransform(obj.LocalToPage.ToMatrix());
        Draw(dc, obj, w, h);
    }

    private static void DrawMarkup(DrawingContext dc, MarkupObject m)
    {
        foreach (var r in m.Rects)
        {
            // Each markup rectangle is decorated on its own, so a markup spanning several
            // rectangles gets one highlight or line per rectangle.
            var rect = r.ToRect();
            switch (m.Kind)
            {
                case MarkupKind.Highlight:
                    // Alpha 112 of 255 leaves the page content under the highlight visible.
                    dc.FillRectangle(Av.Brush(m.Color, 112)!, rect);
                    break;
                case MarkupKind.Underline:
                {
                    // Line thickness is 1/14 of the rectangle height, at least 0.6: a 14-high
                    // rectangle gets 1.0, a 7-high one 0.6; underlines sit 12% of the height above
                    // the bottom, strike-outs 52% below the top.
                    double thick = Math.Max(0.6, r.Height / 14);
                    double y = rect.Bottom - r.Height * 0.12;
                    dc.DrawLine(new Pen(Av.Brush(m.Color, 255)!, thick), new Point(rect.Left, y), new Point(rect.Right, y));
                    break;
                }
                case MarkupKind.StrikeOut:
                {
                    double thick = Math.Max(0.6, r.Height / 14);
                    double y = rect.Top + r.Height * 0.52;
                    dc.DrawLine(new Pen(Av.Brush(m.Color, 255)!, thick), new Point(rect.Left, y), new Point(rect.Right, y));
                    break;
                }
            }
        }
    }

    public static void Draw(DrawingContext dc, EditObject obj, double w, double h)
    {
        switch (obj)
        {
            case TextObject t:
                DrawText(dc, t, w, h);
                break;
            case ImageObject im:
                {
                    // When GetImage yields null, for empty data or no decoded bitmap, the image is
                    // skipped.
                    var bmp = GetImage(im.ImageData);
                    if (bmp is not null) dc.DrawImage(bmp, new Rect(0, 0, w, h));
                    break;
                }
            case InkObject ink:
                {
                    var pen = new ImmutablePen(Av.Brush(ink.Color, 255)!, ink.StrokeWidth, null, PenLineCap.Round, PenLineJoin.Round);
                    foreach (var s in ink.Strokes)
                    {
                        // Stroke points are fractions of the object size and are scaled by w and
                        // h; a one-point stroke is drawn as a dot whose diameter equals the stroke
                        // width instead of a line.
                        if (s.Count == 0) continue;
                        if (s.Count == 1)
                        {
                            dc.DrawEllipse(Av.Brush(ink.Color, 255), null, new Point(s[0].X * w, s[0].Y * h), ink.StrokeWidth / 2, ink.StrokeWidth / 2);
                        }
                        else
                        {
                            dc.DrawGeometry(null, pen, Polyline(s.Select(p => new Point(p.X * w, p.Y * h))));
                        }
                    }
                    break;
                }
            case ShapeObject s:
                DrawShape(dc, s, w, h);
                break;
            case NoteObject n:
                DrawNote(dc, n.Color, w, h);
                break;
        }
    }

    /// <summary>
    /// Builds one open, unfilled figure; an empty sequence begins no figure and returns an empty
    /// geometry.
    /// </summary>
    public static StreamGeometry Polyline(params IEnumerable<Point> points)
    {
        var g = new StreamGeometry();
        using var c = g.Open();
        bool first = true;
        foreach (var p in points)
        {
            if (first)
            {
                c.BeginFigure(p, false);
                first = false;
            }
            else
            {
                c.LineTo(p);
            }
        }
        if (!first)
        {
            c.EndFigure(false);
        }
        return g;
    }

    /// <summary>
    /// The weak table keys by array reference, not content, and does not keep the array alive, so a
    /// copy with equal bytes is decoded again; the lock makes lookup, decode and insert one step so
    /// concurrent callers do not decode the same array twice.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], Bitmap> ImageCache = new();
    public static Bitmap? GetImage(byte[] data)
    {
        if (data.Length == 0) return null;
        lock (ImageCache)
        {
            if (ImageCache.TryGetValue(data, out var b)) return b;
            b = Av.DecodeImage(data);
            if (b is not null) ImageCache.AddOrUpdate(data, b);
            return b;
        }
    }

    public static FormattedText CreateText(TextObject t, string text, double maxWidth)
    {
        var face = new Typeface(Av.Font(t.FontFamily), t.Italic ? FontStyle.Italic : FontStyle.Normal,
            t.Bold ? FontWeight.Bold : FontWeight.Normal);
        // Empty text is replaced by a space so the layout still has one line to measure; the font
        // size is at least 1, and any alignment other than Center or Right maps to Left.
        var ft = new FormattedText(text.Length == 0 ? " " : text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            face, Math.Max(1, t.FontSize), Av.Brush(t.Color, 255)!)
        {
            MaxTextWidth = Math.Max(1, maxWidth),
            TextAlignment = t.Align == TextAlign.Center ? TextAlignment.Center : (t.Align == TextAlign.Right ? TextAlignment.Right : TextAlignment.Left),
            LineHeight = t.FontSize * t.LineSpacing,
            Trimming = TextTrimming.None,
        };
        if (t.Underline)
        {
            ft.SetTextDecorations(TextDecorations.Underline);
        }
        return ft;
    }

    private static void DrawText(DrawingContext dc, TextObject t, double w, double h)
    {
        // Border width counts only when a border color is set, and is at least 0.25.
        double bw = t.BorderColor is not null ? Math.Max(0.25, t.BorderWidth) : 0;
        var bounds = new Rect(0, 0, w, h);
        if (t.Background is uint bg) dc.DrawRectangle(Av.Brush(bg, 255), null, bounds, t.CornerRadius, t.CornerRadius);
        // The border rectangle is inset by half the pen width so the stroke stays inside the box,
        // e.g. width 2 on 100×40 strokes at (1,1) with size 98×38.
        if (t.BorderColor is uint bc) dc.DrawRectangle(null, new Pen(Av.Brush(bc, 255)!, bw), new Rect(bw / 2, bw / 2, Math.Max(0.1, w - bw), Math.Max(0.1, h - bw)), t.CornerRadius, t.CornerRadius);
        if (string.IsNullOrEmpty(t.Text)) return;
        // Text is inset by padding plus border width on each side, e.g. padding 4 and border 2 on
        // width 100 leave 88 for wrapping.
        double pad = t.Padding + bw;
        double avail = w - 2 * pad;
        var ft = CreateText(t, t.IsStamp ? t.Text.ToUpperInvariant() : t.Text, avail);
        // Stamps are upper-cased and centred vertically but never start above the top padding;
        // other text starts at the top padding.
        double y = t.IsStamp ? Math.Max(pad, (h - ft.Height) / 2) : pad;
        // The clip reaches one unit past each edge, so text overflowing the box beyond that is
        // cut.
        using var clip = dc.PushClip(new Rect(-1, -1, w + 2, h + 2));
        dc.DrawText(ft, new Point(pad, y));
    }

    private static void DrawShape(DrawingContext dc, ShapeObject s, double w, double h)
    {
        // Stroke width only counts with a stroke color; bounds are inset by half of it like the
        // text border, but a whiteout rectangle fills the full box.
        double sw = s.StrokeColor is not null ? Math.Max(0.1, s.StrokeWidth) : 0;
        var pen = s.StrokeColor is uint sc ? new ImmutablePen(Av.Brush(sc, 255)!, sw, null, PenLineCap.Round, PenLineJoin.Round) : null;
        var fill = s.FillColor is uint fc ? Av.Brush(fc, 255) : null;
        var bounds = new Rect(sw / 2, sw / 2, Math.Max(0.1, w - sw), Math.Max(0.1, h - sw));
        switch (s.Kind)
        {
            case ShapeKind.Rectangle:
                if (fill is not null)
                {
                    // Abdeckung fuellt die ganze Objektflaeche ohne Randabzug.
                    dc.FillRectangle(fill, s.IsWhiteout ? new Rect(0, 0, w, h) : bounds);
                }
                if (pen is not null) dc.DrawRectangle(null, pen, bounds);
                break;
            case ShapeKind.Ellipse:
                // Ellipse radii come from the inset bounds, so the stroke stays inside the object.
                dc.DrawEllipse(fill, pen, new Point(w / 2, h / 2), bounds.Width / 2, bounds.Height / 2);
                break;
            default:
                // Lines and arrows need a stroke color and draw nothing without one; Start and End
                // are fractions of the object size.
                if (pen is null) break;
                var a = new Point(s.Start.X * w, s.Start.Y * h);
                var b = new Point(s.End.X * w, s.End.Y * h);
                if (s.Kind == ShapeKind.Arrow)
                {
                    // Head length is four times the stroke width, at least 8, e.g. stroke 3 gives
                    // 12.
                    double head = Math.Max(sw * 4, 8);
                    var d = b - a;
                    double len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                    // The shaft ends 80% of the head length before the tip, 9.6 for a head of 12,
                    // so it ends inside the head; a line shorter than the head collapses the shaft
                    // to the start point.
                    var basePt = len > head ? b - d / len * head * 0.8 : a;
                    dc.DrawLine(pen, a, basePt);
                    // The two head corners lie one head length back from the tip at ±0.45 radians
                    // from the line direction, and the triangle is filled with the pen's brush.
                    double ang = Math.Atan2(d.Y, d.X);
                    var tri = new StreamGeometry();
                    using (var c = tri.Open())
                    {
                        c.BeginFigure(b, true);
                        c.LineTo(new Point(b.X - head * Math.Cos(ang - 0.45), b.Y - head * Math.Sin(ang - 0.45)));
                        c.LineTo(new Point(b.X - head * Math.Cos(ang + 0.45), b.Y - head * Math.Sin(ang + 0.45)));
                        c.EndFigure(true);
                    }
                    dc.DrawGeometry(pen.Brush, null, tri);
                }
                else
                {
                    dc.DrawLine(pen, a, b);
                }
                break;
        }
    }

    public static void DrawNote(DrawingContext dc, uint color, double w, double h)
    {
        // Draws a note glyph: a rounded rectangle in the note color with a dark frame and three
        // text-like lines.
        var frame = Av.Brush(0x3C3214, 255)!;
        dc.DrawRectangle(Av.Brush(color, 255), new Pen(frame, 0.8), new Rect(0.5, 0.5, Math.Max(1, w - 1), Math.Max(1, h - 1)), 3, 3);
        var pen = new Pen(frame, 0.9);
        for (int i = 1; i <= 3; i++)
        {
            // Lines sit at 40%, 58% and 76% of the height; the first two span 20%–80% of the
            // width, the third ends at 60%.
            double y = h * (0.22 + i * 0.18);
            dc.DrawLine(pen, new Point(w * 0.2, y), new Point(w * (i == 3 ? 0.6 : 0.8), y));
        }
    }
}
