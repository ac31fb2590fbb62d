/*
 * Paints one overlay object into a w by h box whose origin is the top-left corner. Draw picks a
 * painter by the object's runtime type. Ink points and shape endpoints are fractions of the box,
 * scaled by w and h. Strokes are inset by half their width so they stay inside the box. Text is
 * wrapped through PdfFonts and laid out line by line from the top, or centred vertically for
 * stamps.
 */
using SymeVel.Core.Model;
using PdfSharp.Drawing;

namespace SymeVel.Core.Writing;

/// <summary>Draws overlay objects into a box with a TOP-LEFT origin (caller has unflipped the CTM).</summary>
internal static class ObjectRenderer
{
    public static void Draw(XGraphics g, EditObject obj, double w, double h)
    {
        // The switch has no default, so any other object type draws nothing.
        switch (obj)
        {
            case TextObject t: DrawText(g, t, w, h); break;
            case ImageObject i: DrawImage(g, i, w, h); break;
            case InkObject k: DrawInk(g, k, w, h); break;
            case ShapeObject s: DrawShape(g, s, w, h); break;
            case NoteObject n: DrawNoteIcon(g, n.Color, w, h); break;
        }
    }

    public static void DrawText(XGraphics g, TextObject t, double w, double h)
    {
        // A border is at least 0.25 wide when it has a colour. The outline rectangle is inset by
        // half that width, so a stroke centred on it ends at the box edge: with w of 100 and bw of
        // 2 it runs from 1 to 99 and the ink reaches 0 to 100.
        double bw = t.BorderColor is not null ? Math.Max(0.25, t.BorderWidth) : 0;
        var rect = new XRect(bw / 2, bw / 2, Math.Max(0.1, w - bw), Math.Max(0.1, h - bw));
        // The background fills the whole box, not the inset rectangle, and comes first so the
        // border is painted over it. The corner size is a diameter, hence twice the radius.
        if (t.Background is { } bg)
        {
            var fill = new XSolidBrush(PdfLowLevel.ToXColor(bg));
            if (t.CornerRadius > 0) g.DrawRoundedRectangle(fill, new XRect(0, 0, w, h), new XSize(t.CornerRadius * 2, t.CornerRadius * 2));
            else g.DrawRectangle(fill, 0, 0, w, h);
        }
        if (t.BorderColor is { } bc)
        {
            var pen = new XPen(PdfLowLevel.ToXColor(bc), bw);
            if (t.CornerRadius > 0) g.DrawRoundedRectangle(pen, rect, new XSize(t.CornerRadius * 2, t.CornerRadius * 2));
            else g.DrawRectangle(pen, rect);
        }
        // Background and border are still drawn when there is no text.
        if (string.IsNullOrEmpty(t.Text)) return;

        var font = PdfFonts.Create(t.FontFamily, t.FontSize, t.Bold, t.Italic, t.Underline);
        // The padding counts from inside the border, and the wrap width excludes it on both sides.
        // Stamp text is upper-cased before wrapping so that measurements match what is drawn.
        double pad = t.Padding + bw;
        double textW = w - 2 * pad;
        var lines = PdfFonts.Wrap(g, t.IsStamp ? t.Text.ToUpperInvariant() : t.Text, font, textW);
        double lineH = t.FontSize * t.LineSpacing;
        double total = lines.Count * lineH;
        // Stamps are centred vertically but never start above the padding. For example, h of 50
        // with two lines of 12 times 1.2 gives a total of 28.8, so y is 10.6.
        double y = t.IsStamp ? Math.Max(pad, (h - total) / 2) : pad;
        var brush = new XSolidBrush(PdfLowLevel.ToXColor(t.Color));
        foreach (string line in lines)
        {
            double lw = g.MeasureString(line, font).Width;
            // Centring uses the full box width rather than the padded width. Right alignment keeps
            // the padding on the right.
            double x = t.Align switch { TextAlign.Center => (w - lw) / 2, TextAlign.Right => w - pad - lw, _ => pad };
            // Each line gets a band lineH tall and is centred within it vertically. The band is at
            // least 1 wide even for an empty line.
            g.DrawString(line, font, brush, new XRect(x, y, Math.Max(lw, 1), lineH), XStringFormats.CenterLeft);
            y += lineH;
        }
    }

    public static void DrawImage(XGraphics g, ImageObject i, double w, double h)
    {
        // Empty image data draws nothing, without trying to decode it.
        if (i.ImageData.Length == 0) return;
        using var ms = new MemoryStream(i.ImageData);
        using XImage img = XImage.FromStream(ms);
        g.DrawImage(img, 0, 0, w, h);
    }

    public static void DrawInk(XGraphics g, InkObject ink, double w, double h)
    {
        var pen = new XPen(PdfLowLevel.ToXColor(ink.Color), ink.StrokeWidth)
        { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };
        foreach (var stroke in ink.Strokes)
        {
            if (stroke.Count == 0) continue;
            XPoint[] pts = stroke.Select(p => new XPoint(p.X * w, p.Y * h)).ToArray();
            // A one-point stroke has no length for DrawLines, so it becomes a filled dot whose
            // diameter equals the stroke width.
            if (pts.Length == 1)
            {
                double r = ink.StrokeWidth / 2;
                g.DrawEllipse(new XSolidBrush(PdfLowLevel.ToXColor(ink.Color)), pts[0].X - r, pts[0].Y - r, 2 * r, 2 * r);
            }
            else g.DrawLines(pen, pts);
        }
    }

    public static void DrawShape(XGraphics g, ShapeObject s, double w, double h)
    {
        // The stroke width has a floor of 0.1 when a stroke colour exists and is 0 otherwise. Pen
        // and fill stay null when their colour is missing, and each draw call below is skipped in
        // that case.
        double sw = s.StrokeColor is not null ? Math.Max(0.1, s.StrokeWidth) : 0;
        var pen = s.StrokeColor is { } sc ? new XPen(PdfLowLevel.ToXColor(sc), sw) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round } : null;
        var fill = s.FillColor is { } fc ? new XSolidBrush(PdfLowLevel.ToXColor(fc)) : null;
        var rect = new XRect(sw / 2, sw / 2, Math.Max(0.1, w - sw), Math.Max(0.1, h - sw));
        switch (s.Kind)
        {
            case ShapeKind.Rectangle:
                // A whiteout fill covers the full box, not the inset rectangle, so no gap is left
                // at the edge under the stroke.
                if (fill is not null) g.DrawRectangle(fill, s.IsWhiteout ? new XRect(0, 0, w, h) : rect);
                if (pen is not null) g.DrawRectangle(pen, rect);
                break;
            case ShapeKind.Ellipse:
                if (fill is not null) g.DrawEllipse(fill, rect);
                if (pen is not null) g.DrawEllipse(pen, rect);
                break;
            case ShapeKind.Line:
            case ShapeKind.Arrow:
                // Lines and arrows ignore the fill and draw nothing without a stroke colour.
                if (pen is not null)
                {
                    var p1 = new XPoint(s.Start.X * w, s.Start.Y * h);
                    var p2 = new XPoint(s.End.X * w, s.End.Y * h);
                    if (s.Kind == ShapeKind.Arrow)
                    {
                        XPoint[] head = ArrowHead(p1, p2, sw);
                        // shorten the shaft slightly so it doesn't poke through the head
                        double len = Math.Max(sw * 4, 8);
                        double dx = p2.X - p1.X, dy = p2.Y - p1.Y, d = Math.Sqrt(dx * dx + dy * dy);
                        var shaftEnd = d > len ? new XPoint(p2.X - dx / d * len * 0.8, p2.Y - dy / d * len * 0.8) : p1;
                        g.DrawLine(pen, p1, shaftEnd);
                        // The head is filled with the pen colour rather than stroked, giving a
                        // solid triangle.
                        g.DrawPolygon(new XSolidBrush(pen.Color), head, XFillMode.Winding);
                    }
                    else g.DrawLine(pen, p1, p2);
                }
                break;
        }
    }

    /// <summary>
    /// Builds a triangle with its tip at p2. The two base corners lie len back along the line
    /// direction, each rotated by 0.45 radians to either side. len is four times the stroke width,
    /// but at least 8.
    /// </summary>
    public static XPoint[] ArrowHead(XPoint p1, XPoint p2, double strokeWidth)
    {
        double len = Math.Max(strokeWidth * 4, 8), ang = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
        return
        [
            p2,
            new XPoint(p2.X - len * Math.Cos(ang - 0.45), p2.Y - len * Math.Sin(ang - 0.45)),
            new XPoint(p2.X - len * Math.Cos(ang + 0.45), p2.Y - len * Math.Sin(ang + 0.45))
        ];
    }

    public static void DrawNoteIcon(XGraphics g, uint color, double w, double h)
    {
        var fill = new XSolidBrush(PdfLowLevel.ToXColor(color));
        var dark = XColor.FromArgb(255, 60, 50, 20);
        var pen = new XPen(dark, 0.8);
        // The icon is inset by half a unit, so the thin outline stays inside the box.
        g.DrawRoundedRectangle(pen, fill, new XRect(0.5, 0.5, w - 1, h - 1), new XSize(3, 3));
        var linePen = new XPen(dark, 0.9);
        for (int i = 1; i <= 3; i++)
        {
            // The three rule lines sit at 40, 58 and 76 percent of the height. The last one stops
            // at 60 percent of the width, while the others reach 80 percent.
            double ly = h * (0.22 + i * 0.18);
            g.DrawLine(linePen, w * 0.2, ly, w * (i == 3 ? 0.6 : 0.8), ly);
        }
    }
}
