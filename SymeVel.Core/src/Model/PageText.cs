/*
 * Holds one page's extracted text, with a glyph box and font size for each character, and maps
 * between points and character indices. HitTest and Nearest turn a point into an index. GetSegment
 * widens an index to a run of text on one line through Continues. GetLineRects merges a range's
 * boxes into one rectangle per line, and both of these rely on SameLine.
 */
namespace SymeVel.Core.Model;

/// <summary>Text einer Seite. Boxes[i] ist die Glyphenbox des Zeichens i.</summary>
public sealed class PageText
{
    public PageText(string text, RectD[] boxes, float[] fontSizes)
    {
        Text = text;
        Boxes = boxes;
        FontSizes = fontSizes;
    }

    public static readonly PageText Empty = new("", Array.Empty<RectD>(), Array.Empty<float>());

    public string Text { get; }
    public RectD[] Boxes { get; }
    public float[] FontSizes { get; }
    public int Length => Text.Length;

    /// <summary>Zeichenindex der getroffenen Glyphe, deren Mitte dem Punkt am nächsten liegt; -1, wenn keine getroffen wird. Schmale Leerzeichen werden übergangen.</summary>
    public int HitTest(double x, double y, double tolerance = 2.0)
    {
        int best = -1; double bestScore = double.MaxValue;
        for (int i = 0; i < Boxes.Length; i++)
        {
            var b = Boxes[i];
            // Empty boxes and whitespace narrower than 0.5 are skipped. A hit needs the point to
            // lie inside the box grown by tolerance on each side, and a tie keeps the lower index.
            if (b.IsEmpty || (char.IsWhiteSpace(Text[i]) && b.Width < 0.5)) continue;
            if (!b.Inflate(tolerance).Contains(x, y)) continue;
            double dx = x - b.CenterX, dy = y - b.CenterY, d = dx * dx + dy * dy;
            if (d < bestScore) { bestScore = d; best = i; }
        }
        return best;
    }

    /// <summary>Zeichenindex der optisch nächsten Glyphe als Fangfunktion für Textmarkierungen.</summary>
    public int Nearest(double x, double y)
    {
        int best = -1; double bestD = double.MaxValue;
        for (int i = 0; i < Boxes.Length; i++)
        {
            var b = Boxes[i];
            if (b.IsEmpty) continue;
            double dx = x < b.X ? b.X - x : (x > b.Right ? x - b.Right : 0);
            double dy = y < b.Y ? b.Y - y : (y > b.Bottom ? y - b.Bottom : 0);
            // Distance is measured to the box edge and is zero inside the box. Vertical distance
            // counts double, so a point 3 units beside one glyph (9) beats a point 2 units below
            // another (16).
            double d = dx * dx + dy * dy * 4;
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>Vereinigte Glyphenrechtecke je Zeile einer Zeichenfolge.</summary>
    public List<RectD> GetLineRects(int start, int count)
    {
        var rects = new List<RectD>();
        RectD cur = default; bool have = false;
        int to = Math.Min(Length, start + count);
        for (int i = Math.Max(0, start); i < to; i++)
        {
            var b = Boxes[i];
            if (b.IsEmpty || Text[i] is '\r' or '\n') continue;
            // A box joins the current rectangle when it is on the same line and its gap is below
            // 1.5 times the taller height. With height 10, a gap of 14 merges and a gap of 16
            // starts a new rectangle.
            if (have && SameLine(cur, b) && b.X - cur.Right < Math.Max(b.Height, cur.Height) * 1.5) cur = cur.Union(b);
            else { if (have) rects.Add(cur); cur = b; have = true; }
        }
        if (have) rects.Add(cur);
        return rects;
    }

    /// <summary>
    /// Two boxes share a line when their vertical overlap exceeds half the smaller height. Boxes
    /// spanning 0..10 and 6..16 overlap by 4, which is under 5, so they are on different lines.
    /// </summary>
    private static bool SameLine(RectD a, RectD b)
        => Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y) > Math.Min(a.Height, b.Height) * 0.5;

    /// <summary>Segmentgrenzen um index herum: zusammenhängender Text einer Zeile, Leerraum an den Rändern abgeschnitten.</summary>
    public (int Start, int End) GetSegment(int index)
    {
        // End is inclusive, and an index out of range gives (-1, -1). A run made only of
        // whitespace trims down to one character.
        if (index < 0 || index >= Length) return (-1, -1);
        int start = index, end = index;
        while (start > 0 && Continues(start - 1, start)) start--;
        while (end < Length - 1 && Continues(end, end + 1)) end++;
        while (start < end && char.IsWhiteSpace(Text[start])) start++;
        while (end > start && char.IsWhiteSpace(Text[end])) end--;
        return (start, end);
    }

    private bool Continues(int a, int b)
    {
        char ca = Text[a], cb = Text[b];
        if (ca is '\n' or '\r' || cb is '\n' or '\r') return false;
        var ba = Boxes[a]; var bb = Boxes[b];
        // A character without a box continues the run only when it or its neighbour is whitespace.
        // Boxed glyphs continue on the same line when the gap lies above minus the height and
        // below 1.2 times the height.
        if (ba.IsEmpty || bb.IsEmpty) return char.IsWhiteSpace(ca) || char.IsWhiteSpace(cb);
        if (!SameLine(ba, bb)) return false;
        double gap = bb.X - ba.Right;
        double height = Math.Max(ba.Height, bb.Height);
        return gap > -height && gap < height * 1.2;
    }
}
