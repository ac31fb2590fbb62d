/*
 * Renders each edit object from the model as its own canvas element. Sync copies bounds and
 * opacity from the model into canvas position, size and Opacity; it must be called again after
 * model changes, because nothing is bound. OnRender draws markup rectangles directly in
 * bounds-relative coordinates. For other objects, it pushes the object's local-to-page transform,
 * shifted by the bounds origin, and calls the static Draw, which dispatches on the object's type.
 * The static helpers are public for reuse. GetImage shares one decode cache across every visual.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SymeVel.Core.Model;
namespace SymeVel.Viewer;
/// <summary>
/// One edit object rendered as its own visual. Moving an object
/// re-renders only this visual. Drawn in the object's local space
/// mapped to its on-page bounds.
/// </summary>
public sealed class ObjectVisual : FrameworkElement {
    public ObjectVisual(PageEntry page, EditObject obj) {
        Page = page; Object = obj;
        IsHitTestVisible = false; // tools hit-test the model, not visuals
        Sync();
    }
    public PageEntry Page { get; }
    public EditObject Object { get; }
    /// <summary>When true, the object's content is not drawn (markup is
    /// still drawn).</summary>
    public bool HideContent { get; set; }
    /// <summary>Pull position/size/opacity from the model (after commit/undo).</summary>
    public void Sync() {
        RectD b = Object.Bounds;
        Canvas.SetLeft(this, b.X);
        Canvas.SetTop(this, b.Y);
        // Width and height are floored at 0.1, so a zero-sized object still gets a positive
        // element size.
        Width = Math.Max(0.1, b.Width);
        Height = Math.Max(0.1, b.Height);
        // A model opacity of 0 still renders at 0.05, and values above 1 are capped at 1.
        Opacity = Math.Clamp(Object.Opacity, 0.05, 1.0);
        // OnRender reads the model, so a redraw is forced even if the size did not change.
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc) {
        var b = Object.Bounds;
        // Markup skips the local transform because its rectangles are already in page coordinates.
        if (Object is MarkupObject mk) { DrawMarkup(dc, mk); return; }
        var (sw, sh) = Object.LocalSize;
        // Model local space → canvas-local pixels at the visual's display size.
        var m = Object.LocalToPage.Then(Matrix2D.Translate(-b.X, -b.Y));
        // Example: with bounds at (100, 200), a local point that maps to page (110, 205) lands at
        // (10, 5) inside this visual.
        dc.PushTransform(new MatrixTransform(Wpf.ToMatrix(m)));
        // The transform is pushed and popped whether or not content is hidden, so the push and pop
        // stay paired.
        if (!HideContent)
            Draw(dc, Object, sw, sh, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.Pop();
    }
    private void DrawMarkup(DrawingContext dc, MarkupObject m) {
        var b = Object.Bounds;
        foreach (var q in m.Rects) {
            // Each page-space rectangle is shifted by the bounds origin into this visual's
            // coordinates.
            var r = new Rect(q.X - b.X, q.Y - b.Y, q.Width, q.Height);
            switch (m.Kind) {
                case MarkupKind.Highlight:
                    dc.DrawRectangle(Wpf.Brush(m.Color, 112), null, r);
                    break;
                case MarkupKind.Underline: {
                    // Line width scales with rectangle height and has a minimum of 0.6. A height
                    // of 28 gives 2. A height of 7 gives 0.5, which rises to 0.6.
                    double wPx = Math.Max(0.6, q.Height / 14);
                    double y = r.Bottom - q.Height * 0.12;
                    dc.DrawLine(new Pen(Wpf.Brush(m.Color), wPx), new Point(r.Left, y), new Point(r.Right, y));
                    break;
                }
                case MarkupKind.StrikeOut: { // Durchstreichen
                    double wPx = Math.Max(0.6, q.Height / 14);
                    // The strike line sits 52% down from the top; the underline above sits 12% of
                    // the height up from the bottom.
                    double y = r.Top + q.Height * 0.52;
                    dc.DrawLine(new Pen(Wpf.Brush(m.Color), wPx), new Point(r.Left, y), new Point(r.Right, y));
                    break;
                }
            }
        }
    }
    /// <summary>
    /// w and h are the object's local size. Ink points and line or arrow endpoints are stored as
    /// 0–1 fractions and scaled by w and h.
    /// </summary>
    public static void Draw(DrawingContext dc, EditObject obj,
                            double w, double h, double pixelsPerDip) {
        switch (obj) {
            case TextObject t: DrawText(dc, t, w, h, pixelsPerDip); break;
            case ImageObject im: {
                var src = GetImage(im.ImageData);
                if (src != null) dc.DrawImage(src, new Rect(0, 0, w, h));
                break;
            }
            case InkObject ink: {
                var pen = new Pen(Wpf.Brush(ink.Color), ink.StrokeWidth) {
                    StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round };
                // Frozen because the same pen is reused for every stroke of this ink object.
                pen.Freeze();
                foreach (var stroke in ink.Strokes) {
                    if (stroke.Count == 0) continue;
                    // A one-point stroke is drawn as a filled dot with a diameter of StrokeWidth.
                    if (stroke.Count == 1) {
                        dc.DrawEllipse(Wpf.Brush(ink.Color), null,
                            new Point(stroke[0].X * w, stroke[0].Y * h),
                            ink.StrokeWidth / 2, ink.StrokeWidth / 2);
                        continue;
                    }
                    var geo = new StreamGeometry();
                    using (var ctx = geo.Open()) {
                        // The figure is open and unfilled, so only the pen outline is drawn.
                        ctx.BeginFigure(new Point(stroke[0].X * w, stroke[0].Y * h), false, false);
                        ctx.PolyLineTo(stroke.Skip(1).Select(p
                            => new Point(p.X * w, p.Y * h)).ToList(), true, true);
                    }
                    geo.Freeze();
                    dc.DrawGeometry(null, pen, geo);
                }
                break;
            }
            case ShapeObject s: DrawShape(dc, s, w, h); break;
            case NoteObject n:
                DrawNote(dc, n.Color, w, h);
                break;
        }
    }
    // Decoded once per distinct image byte array and cached, so live drags
    // don't re-decode the image each frame.
    // CAUTION: keyed by array reference — callers must never mutate
    // ImageData in place (replace the array wholesale instead), or the cache
    // would serve a stale bitmap.
    private static readonly ConditionalWeakTable<byte[], BitmapSource>
        ImageCache = new();
    /// <summary>Shared decode cache.</summary>
    public static BitmapSource? GetImage(byte[] data)
    {
        // Empty arrays return null without touching the cache.
        if (data.Length == 0) return null;
        // The lock makes look-up, decode and store one step, so concurrent callers do not decode
        // the same array twice.
        lock (ImageCache) {
            if (ImageCache.TryGetValue(data, out var src)) return src;
            src = Wpf.DecodeImage(data);
            // Failed decodes are not cached, so every later call for that array decodes it again.
            if (src != null) ImageCache.AddOrUpdate(data, src);
            return src;
        }
    }
    /// <summary>Builds a text box's typeface, alignment and FormattedText.</summary>
    public static FormattedText CreateText(TextObject t, string text, double maxWidth,
                                           double pixelsPerDip) {
        var typeface = new Typeface(
            Wpf.Font(t.FontFamily),
            t.Italic ? FontStyles.Italic : FontStyles.Normal,
            t.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        // Empty text is laid out as one space, so an empty box still measures one line tall. Font
        // size and wrap width are floored at 1.
        var ft = new FormattedText(
            text.Length == 0 ? " " : text, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, typeface, Math.Max(1, t.FontSize),
            Wpf.Brush(t.Color), pixelsPerDip) {
            // Text wraps at its exact layout width.
            MaxTextWidth = Math.Max(1, maxWidth),
            TextAlignment = t.Align switch {
                SymeVel.Core.Model.TextAlign.Right => TextAlignment.Right,
                SymeVel.Core.Model.TextAlign.Center => TextAlignment.Center,
                _ => TextAlignment.Left },
            LineHeight = t.FontSize * t.LineSpacing,
            // No ellipsis trimming.
            Trimming = TextTrimming.None
        };
        if (t.Underline) ft.SetTextDecorations(TextDecorations.Underline);
        return ft;
    }
    private static void DrawText(DrawingContext dc, TextObject t, double w, double h, double ppd) {
        // The border counts toward layout only when BorderColor is set, with a width of at least
        // 0.25.
        double border = t.BorderColor != null ? Math.Max(0.25, t.BorderWidth) : 0;
        var bgRect = new Rect(0, 0, w, h);
        if (t.Background is uint bg)
            dc.DrawRoundedRectangle(Wpf.Brush(bg), null, bgRect,
                t.CornerRadius, t.CornerRadius);
        if (t.BorderColor is uint bc) {
            // The pen is centred on the path, so the rectangle is inset by half the border width.
            // For example, a 2-wide border on a 100×50 box strokes (1, 1, 98, 48).
            dc.DrawRoundedRectangle(null, new Pen(Wpf.Brush(bc), border),
                new Rect(border / 2, border / 2,
                         Math.Max(0.1, w - border), Math.Max(0.1, h - border)),
                t.CornerRadius, t.CornerRadius);
        }
        if (string.IsNullOrEmpty(t.Text)) return;
        // Padding includes the border. With w = 100, Padding 4 and border 2, pad is 6 and the text
        // wraps at 88.
        double pad = t.Padding + border;
        var ft = CreateText(t, t.IsStamp ? t.Text.ToUpperInvariant() : t.Text,
                            w - 2 * pad, ppd);
        // Stamps are centred vertically but never start above pad. For example, h = 40 and a text
        // height of 20 give y = 10, and text taller than the box starts at pad. Other text starts
        // at the top pad.
        double y = t.IsStamp ? Math.Max(pad, (h - ft.Height) / 2) : pad;
        // The clip extends one unit past each edge, so text that overflows the box further than
        // that is cut off.
        dc.PushClip(new RectangleGeometry(new Rect(-1, -1, w + 2, h + 2)));
        dc.DrawText(ft, new Point(pad, y));
        dc.Pop();
    }
    private static void DrawShape(DrawingContext dc, ShapeObject s, double w, double h) {
        // Without a stroke colour, sw is 0, so inset equals the full rectangle.
        double sw = s.StrokeColor != null ? Math.Max(0.1, s.StrokeWidth) : 0;
        Pen? pen = s.StrokeColor is uint sc
            ? new Pen(Wpf.Brush(sc), sw) { StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }
            : null;
        var brush = s.FillColor is uint fc ? Wpf.Brush(fc) : null;
        var inset = new Rect(sw / 2, sw / 2,
                             Math.Max(0.1, w - sw), Math.Max(0.1, h - sw));
        switch (s.Kind) {
            case ShapeKind.Rect:
                if (brush != null)
                    // Whiteout rects cover their FULL clicked outline,
                    // not the inset the plain rect uses (inset hairline
                    // seams between erased and surrounding content).
                    dc.DrawRectangle(brush, null,
                        s.IsWhiteout ? new Rect(0, 0, w, h) : inset);
                if (pen != null) dc.DrawRectangle(null, pen, inset);
                break;
            case ShapeKind.Ellipse:
                dc.DrawEllipse(brush, pen, new Point(w / 2, h / 2),
                               inset.Width / 2, inset.Height / 2);
                break;
            default: {
                // Lines and arrows without a stroke colour draw nothing.
                if (pen == null) break;
                var p0 = new Point(s.Start.X * w, s.Start.Y * h);
                var p1 = new Point(s.End.X * w, s.End.Y * h);
                if (s.Kind == ShapeKind.Arrow) {
                    // The head length is four times the stroke width, with a minimum of 8; sw = 3
                    // gives 12.
                    double head = Math.Max(sw * 4, 8);
                    var d = p1 - p0; double len = d.Length;
                    // The shaft stops 80% of the head length short of p1, so it ends inside the
                    // filled head. For example, head 12 stops it 9.6 short. If the arrow is no
                    // longer than the head, the shaft has zero length at p0.
                    var tip = len > head ? p1 - d / len * head * 0.8 : p0;
                    dc.DrawLine(pen, p0, tip);
                    // The two head corners lie 0.45 radians on either side of the shaft direction,
                    // measured back from p1.
                    double a = Math.Atan2(d.Y, d.X),
                           a1 = a - 0.45, a2 = a + 0.45;
                    var geo = new StreamGeometry();
                    using (var ctx = geo.Open()) {
                        ctx.BeginFigure(p1, true, true);
                        ctx.LineTo(new Point(p1.X - head * Math.Cos(a1),
                                             p1.Y - head * Math.Sin(a1)), true, true);
                        ctx.LineTo(new Point(p1.X - head * Math.Cos(a2),
                                             p1.Y - head * Math.Sin(a2)), true, true);
                    }
                    geo.Freeze();
                    // The head is filled with the pen's brush and has no outline.
                    dc.DrawGeometry(pen.Brush, null, geo);
                } else dc.DrawLine(pen, p0, p1);
                break;
            }
        }
    }
    /// <summary>The sticky-note graphic: colored sheet, brown border and
    /// three brown text lines.</summary>
    public static void DrawNote(DrawingContext dc, uint color, double w, double h) {
        var brown = Wpf.Brush(0x3C3214u);
        dc.DrawRoundedRectangle(Wpf.Brush(color), new Pen(brown, 0.8),
            new Rect(0.5, 0.5, Math.Max(1, w - 1), Math.Max(1, h - 1)), 3, 3);
        var pen = new Pen(brown, 0.9);
        for (int i = 1; i <= 3; i++) {
            // The lines sit at 40%, 58% and 76% of the height. The first two end at 80% of the
            // width, and the third ends at 60%.
            double y = h * (0.22 + i * 0.18);
            dc.DrawLine(pen, new Point(w * 0.2, y),
                             new Point(w * (i == 3 ? 0.6 : 0.8), y));
        }
    }
}
