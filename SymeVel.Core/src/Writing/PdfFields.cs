/*
 * Builds the normal appearance streams of form fields (text, list, checkbox, radio button and
 * signature box) as PdfSharp form XObjects from a FieldLook. Each Build method works in the
 * field's local, unrotated size, draws background and border first, then the content clipped
 * inside the border, and finally calls Finish. Finish sets /Matrix so the same drawing turns with
 * the field's rotation.
 */
using SymeVel.Core.Model;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace SymeVel.Core.Writing;

/// <summary>Darstellung (/AP /N) und Rotation (/MK) eines Formularfeldes.</summary>
internal sealed class FieldLook
{
    public double Width { get; set; }
    public double Height { get; set; }
    public int Rotation { get; set; }
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Arial";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public double FontSize { get; set; }     // 0 = automatisch
    public uint Color { get; set; }
    public TextAlign Align { get; set; }
    public bool Multiline { get; set; }
    public int CombCells { get; set; }
    public bool Password { get; set; }
    public uint? Border { get; set; }
    public double BorderWidth { get; set; } = 1;
    public uint? Background { get; set; }
    public IReadOnlyList<string>? ListItems { get; set; }
    public ISet<int>? Selected { get; set; }
}

/// <summary>
/// Every Build method follows the same order: LocalSize, draw into an XForm, then Finish; skipping
/// Finish leaves a rotated field drawn unrotated.
/// </summary>
internal static class FieldAppearance
{
    /// <summary>Kleine Sichtmaße (die gedrehten Achsen vertauschen sich).</summary>
    private static (double W, double H) LocalSize(FieldLook l)
    {
        // An odd number of quarter turns swaps the axes: Width 20, Height 100, Rotation 90 gives a
        // local box of 100 by 20. Rotation 270 and -90 count as vertical too.
        bool vertical = (l.Rotation / 90 % 2) != 0;
        return vertical ? (l.Height, l.Width) : (l.Width, l.Height);
    }

    /// <summary>FormXObject mit /Matrix passend zur gedrehten Darstellung fertigstellen.</summary>
    private static PdfFormXObject Finish(PdfDocument doc, XForm form, int rotation)
    {
        var xobj = PdfLowLevel.GetFormXObject(form);
        // Normalizes negative angles, so -90 becomes 270; any angle that is not a multiple of 90
        // falls to the identity matrix.
        int deg = ((rotation % 360) + 360) % 360;
        Matrix2D m = deg switch
        {
            90 => new Matrix2D(0, 1, -1, 0, 0, 0),
            180 => new Matrix2D(-1, 0, 0, -1, 0, 0),
            270 => new Matrix2D(0, -1, 1, 0, 0, 0),
            _ => Matrix2D.Identity
        };
        // The matrix turns the form's content about its origin into the field's orientation.
        xobj.Elements["/Matrix"] = PdfLowLevel.MatrixArray(doc, m);
        return xobj;
    }

    /// <summary>Hintergrund/Rahmen – Breite als Rechteck-Inset (linienunabhängig).</summary>
    private static void DrawFrame(XGraphics g, FieldLook l, double w, double h)
    {
        if (l.Background is { } bg)
            g.DrawRectangle(new XSolidBrush(PdfLowLevel.ToXColor(bg)), 0, 0, w, h);
        if (l.Border is { } bc && l.BorderWidth > 0)
        {
            double width = l.BorderWidth;
            // The pen is centred on a rectangle inset by half the stroke, so the stroke's outer
            // edge lies on the box edge: width 2 in a box 100 wide strokes from 0 to 100. Math.Max
            // keeps the rectangle positive when the border is wider than the box.
            g.DrawRectangle(new XPen(PdfLowLevel.ToXColor(bc), width), width / 2, width / 2,
                Math.Max(0.1, w - width), Math.Max(0.1, h - width));
        }
    }

    public static PdfFormXObject BuildText(PdfDocument doc, FieldLook l)
    {
        var (bw, bh) = LocalSize(l);
        // A zero-sized field still gets a 1×1 form.
        bw = Math.Max(1, bw); bh = Math.Max(1, bh);
        var form = new XForm(doc, XUnit.FromPoint(bw), XUnit.FromPoint(bh));
        using (var g = XGraphics.FromForm(form))
        {
            DrawFrame(g, l, bw, bh);
            // The inset follows BorderWidth whenever a border colour is set, even if that width is
            // 0 and no border is drawn.
            double inset = l.Border.HasValue ? l.BorderWidth : 0;
            double pad = inset + 2;
            // Text keeps 2 points of horizontal and 1 point of vertical padding inside the border:
            // bw 100, bh 20 with border 1 gives inner (3, 2, 94, 16).
            var inner = new XRect(pad, inset + 1, Math.Max(1, bw - 2 * pad), Math.Max(1, bh - 2 * (inset + 1)));
            var brush = new XSolidBrush(PdfLowLevel.ToXColor(l.Color));
            // Clips to the area inside the border so overflowing text and list rows cannot paint
            // over it.
            g.IntersectClip(new XRect(inset, inset, Math.Max(1, bw - 2 * inset), Math.Max(1, bh - 2 * inset)));

            if (l.ListItems != null)
            {
                double font = l.FontSize > 0 ? l.FontSize : 12;
                var f = PdfFonts.Create(l.FontFamily, font, l.Bold, l.Italic);
                double rowH = font * 1.15;
                double y = inset + 1;
                // Rows are drawn from the top and stop once a row would start at or below the box
                // height; later items are not drawn.
                for (int i = 0; i < l.ListItems.Count && y < bh; i++)
                {
                    if (l.Selected?.Contains(i) == true)
                        g.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, 0x99, 0xC1, 0xF1)), inset, y, bw - 2 * inset, rowH);
                    g.DrawString(l.ListItems[i], f, brush,
                        new XRect(pad, y, inner.Width, rowH), XStringFormats.CenterLeft);
                    y += rowH;
                }
            }
            else
            {
                // Masks one bullet per UTF-16 character of Text; an empty value draws only the
                // frame.
                string text = l.Password ? new string('•', l.Text.Length) : l.Text;
                if (text.Length > 0)
                    DrawTextContent(g, l, text, inner, brush);
            }
        }
        return Finish(doc, form, l.Rotation);
    }

    private static void DrawTextContent(XGraphics g, FieldLook l, string text, XRect inner, XBrush brush)
    {
        // Comb layout applies only to single-line fields.
        if (l.CombCells > 0 && !l.Multiline)
        {
            // The cells span the inner rect widened by 2 on each side, which is the full width
            // inside the border: inner width 94 with 10 cells gives 9.8 points per cell starting
            // at x = 1.
            double cell = (inner.Width + 4) / l.CombCells;
            double font = l.FontSize > 0 ? l.FontSize : Math.Min(inner.Height * 0.7, cell * 0.9);
            var f = PdfFonts.Create(l.FontFamily, font, l.Bold, l.Italic);
            double startX = inner.X - 2;
            // Characters beyond the number of cells are dropped.
            int n = Math.Min(text.Length, l.CombCells);
            for (int i = 0; i < n; i++)
                g.DrawString(text[i].ToString(), f, brush,
                    new XRect(startX + i * cell, inner.Y, cell, inner.Height), XStringFormats.Center);
            return;
        }
        if (l.Multiline)
        {
            double font = l.FontSize > 0 ? l.FontSize : 12;
            List<string> lines;
            // Automatic size starts at 12 and shrinks by 10 % per pass until all wrapped lines fit
            // at 1.15 line height or the size reaches 4; wrapping is redone each pass because it
            // depends on the font. A fixed FontSize leaves after the first pass.
            for (; ; )
            {
                var f = PdfFonts.Create(l.FontFamily, font, l.Bold, l.Italic);
                lines = PdfFonts.Wrap(g, text, f, inner.Width);
                if (l.FontSize > 0 || font <= 4 || lines.Count * font * 1.15 <= inner.Height) break;
                font = Math.Max(4, font * 0.9);
            }
            var font2 = PdfFonts.Create(l.FontFamily, font, l.Bold, l.Italic);
            double lh = font * 1.15;
            double y = inner.Y;
            // Lines run from the top of the inner rect; lines past its bottom are cut by the clip.
            foreach (var line in lines)
            {
                g.DrawString(line, font2, brush, new XRect(inner.X, y, inner.Width, lh), AlignFormat(l.Align, true));
                y += lh;
            }
            return;
        }
        // einzeilig
        double fontSize = l.FontSize;
        if (fontSize <= 0)
        {
            // Automatic size starts at 72 % of the inner height, kept between 4 and 12, and
            // shrinks in proportion when the text is too wide: height 16 gives 11.52, and text 188
            // wide in 94 points gives 5.76.
            fontSize = Math.Clamp(inner.Height * 0.72, 4, 12);
            var meas = PdfFonts.Create(l.FontFamily, fontSize, l.Bold, l.Italic);
            double w = g.MeasureString(text, meas).Width;
            if (w > inner.Width && w > 0) fontSize = Math.Max(4, fontSize * inner.Width / w);
        }
        var font3 = PdfFonts.Create(l.FontFamily, fontSize, l.Bold, l.Italic);
        g.DrawString(text, font3, brush, inner, AlignFormat(l.Align, true));
    }

    /// <summary>
    /// Every alignment is vertically centred; unknown values fall back to left.
    /// </summary>
    private static XStringFormat AlignFormat(TextAlign align, bool center) => align switch
    {
        TextAlign.Center => XStringFormats.Center,
        TextAlign.Right => XStringFormats.CenterRight,
        _ => XStringFormats.CenterLeft
    };

    /// <summary>Ankreuzfeld oder Optionsfeld – gleiche Form an- oder ausgewählt.</summary>
    public static PdfFormXObject BuildCheck(PdfDocument doc, FieldLook l, bool on, bool radio)
    {
        var (bw, bh) = LocalSize(l);
        bw = Math.Max(1, bw); bh = Math.Max(1, bh);
        var form = new XForm(doc, XUnit.FromPoint(bw), XUnit.FromPoint(bh));
        using (var g = XGraphics.FromForm(form))
        {
            var color = PdfLowLevel.ToXColor(l.Color);
            if (radio)
            {
                // The circle uses the shorter side, centred, shrunk by half a point on each side;
                // the border pen is at least 0.5 wide.
                double d = Math.Min(bw, bh);
                var rect = new XRect((bw - d) / 2 + 0.5, (bh - d) / 2 + 0.5, d - 1, d - 1);
                if (l.Background is { } bg)
                    g.DrawEllipse(new XSolidBrush(PdfLowLevel.ToXColor(bg)), rect);
                if (l.Border is { } bc)
                    g.DrawEllipse(new XPen(PdfLowLevel.ToXColor(bc), Math.Max(0.5, l.BorderWidth)), rect);
                if (on)
                {
                    // The selected dot has half the circle's diameter.
                    double dot = d * 0.25;
                    g.DrawEllipse(new XSolidBrush(color), bw / 2 - dot, bh / 2 - dot, 2 * dot, 2 * dot);
                }
            }
            else
            {
                DrawFrame(g, l, bw, bh);
                if (on)
                {
                    // Häkchen als Linienzug
                    double s = Math.Min(bw, bh);
                    double ox = (bw - s) / 2, oy = (bh - s) / 2;
                    var pen = new XPen(color, Math.Max(0.8, s * 0.12))
                    { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };
                    g.DrawLines(pen, new[]
                    {
                        new XPoint(ox + s * 0.22, oy + s * 0.52),
                        new XPoint(ox + s * 0.42, oy + s * 0.72),
                        new XPoint(ox + s * 0.80, oy + s * 0.28)
                    });
                }
            }
        }
        return Finish(doc, form, l.Rotation);
    }

    /// <summary>
    /// Draws only background and border; the signature content itself is not drawn here.
    /// </summary>
    public static PdfFormXObject BuildSignatureField(PdfDocument doc, FieldLook l)
    {
        var (bw, bh) = LocalSize(l);
        var form = new XForm(doc, XUnit.FromPoint(Math.Max(1, bw)), XUnit.FromPoint(Math.Max(1, bh)));
        using (var g = XGraphics.FromForm(form))
        {
            DrawFrame(g, l, bw, bh);
        }
        return Finish(doc, form, l.Rotation);
    }
}
