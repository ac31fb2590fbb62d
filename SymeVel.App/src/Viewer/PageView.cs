/*
 * Shows one document page as a base bitmap, an optional sharper crop over it, and an overlay
 * canvas whose layers and field editors work in page coordinates. RequestRender queues a base
 * render sized to the view in device pixels. Above a pixel limit, the base is scaled down and
 * RequestDetail queues a padded crop of the visible area at full size, which ArrangeOverride
 * places over the base. Queue callbacks install both bitmaps. The owning DocumentView supplies the
 * session, the modes, the render queue, highlight and adorner drawing, and pointer handling.
 * FieldDesignDrawing separately draws a widget's frame and name badge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using PixelRect = SymeVel.Core.Pdfium.PixelRect;

namespace SymeVel.App.Viewer;

/// <summary>Eine Viewer-Seite: Basis- und Detail-Bitmap plus Ebenen für Formularfelder, Bearbeitungsobjekte, Hervorhebungen und Adorner.</summary>
public sealed class PageView : Control
{
    /// <summary>
    /// Above this many device pixels (7,000,000 in touch mode), the base is rendered scaled down
    /// and detail crops supply the sharpness.
    /// </summary>
    private const long MaxFullPixels = 14_000_000L;
    /// <summary>
    /// Target size of a scaled-down base. For example, 4000×5000 = 20,000,000 pixels gives a factor
    /// of sqrt(3.5M/20M) ≈ 0.418, so the base is 1673×2091, about 3.5 million pixels.
    /// </summary>
    private const long BasePixelsWhenTiled = 3_500_000L;

    public PageEntry Page { get; }
    public Canvas Overlay => _overlay;
    /// <summary>
    /// Set from Page.Rotation when a base render is requested, not when its bitmap arrives.
    /// </summary>
    public int RenderedRotation { get; private set; }   // Drehung beim letzten Rendern
    public Canvas EditorCanvas => _editorCanvas;
    /// <summary>
    /// The zoom last passed to UpdateTransform.
    /// </summary>
    public double Scale { get; private set; } = 1;

    private readonly DocumentView _owner;
    private readonly Canvas _overlay, _fieldCanvas, _editorCanvas;
    private readonly LayerControl _objects, _highlights, _adorner;
    private readonly List<Control> _fieldElements = new();
    private readonly Image _baseImage;
    private readonly Image _detailImage;
    private Bitmap? _baseBitmap;
    private Bitmap? _detailBitmap;
    /// <summary>
    /// The setters keep the Image sources in step with the fields. The detail setter also
    /// re-arranges, because the crop's arrange rect depends on whether _detail is set.
    /// </summary>
    private Bitmap? _base
    {
        get => _baseBitmap; set { _baseBitmap = value; _baseImage.Source = value; }
    }
    private Bitmap? _detail
    {
        get => _detailBitmap;
        set { _detailBitmap = value; _detailImage.Source = value; InvalidateArrange(); }
    }
    /// <summary>
    /// The crop's place in view units (device pixels divided by render scaling), used directly as
    /// its arrange rect.
    /// </summary>
    private Rect _detailRect;
    /// <summary>
    /// Device-pixel size of the last base request. Zero means nothing has been requested. Detail
    /// callbacks compare against it to drop stale crops.
    /// </summary>
    private PixelSize _requestedSize;
    /// <summary>
    /// Kept so RequestRender can queue a new crop after a resize without waiting for the next
    /// visible-rect update.
    /// </summary>
    private Rect _lastVisible;

    /// <summary>Objekt, das beim Zeichnen der Objektebene ausgelassen wird.</summary>
    public EditObject? HiddenObject { get; set; }

    /// <summary>Bitmaps below, then the overlay in page coordinates: objects, highlights, field editors, adorner, inline editor.</summary>
    public PageView(DocumentView owner, PageEntry page)
    {
        _owner = owner;
        Page = page;
        _baseImage = new Image { Stretch = Stretch.Fill };
        _detailImage = new Image { Stretch = Stretch.Fill };
        _objects = new LayerControl(DrawObjects);
        _highlights = new LayerControl(DrawHighlightLayer);
        _adorner = new LayerControl(DrawAdornerLayer);
        _fieldCanvas = new Canvas();
        _editorCanvas = new Canvas();
        // The transparent background makes the whole page take pointer input; the transform maps page points to the view.
        _overlay = new Canvas { Background = Brushes.Transparent, RenderTransformOrigin = RelativePoint.TopLeft };
        // Child order is the z-order: objects lowest, then highlights, field editors, adorner, and
        // the inline editor on top.
        _overlay.Children.AddRange(new Control[] { _objects, _highlights, _fieldCanvas, _adorner, _editorCanvas });
        _overlay.PointerPressed += OnLayerPointerPressed;
        _overlay.PointerMoved += OnLayerPointerMoved;
        _overlay.PointerReleased += OnLayerPointerReleased;
        _overlay.PointerCaptureLost += OnLayerCaptureLost;
        // The overlay and its layers take the page size in page units; the render transform, not
        // layout, scales them to the view.
        SizeOverlay();
        VisualChildren.Add(_baseImage);
        VisualChildren.Add(_detailImage);
        VisualChildren.Add(_overlay);
        LogicalChildren.Add(_overlay);
        // Field editors reflect the session and design mode at construction; later changes need
        // another RebuildFields call.
        RebuildFields();
    }

    private void SizeOverlay()
    {
        var w = Page.Geometry.Width;
        var h = Page.Geometry.Height;
        foreach (var c in new Control[] { _overlay, _fieldCanvas, _objects, _editorCanvas, _highlights, _adorner })
        {
            c.Width = w; c.Height = h;
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        _baseImage.Measure(availableSize);
        _detailImage.Measure(availableSize);
        _overlay.Measure(new Size(Page.Geometry.Width, Page.Geometry.Height));
        // Takes whatever finite size it is offered, and 0 on an unbounded axis, so its size comes
        // from the parent's constraints.
        return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                        double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _baseImage.Arrange(new Rect(finalSize));
        // Without a crop, the detail image gets an empty rect and shows nothing.
        _detailImage.Arrange(_detail != null && _detailRect.Width > 0 ? _detailRect : default);
        _overlay.Arrange(new Rect(0, 0, Page.Geometry.Width, Page.Geometry.Height));
        return finalSize;
    }

    /// <summary>Setzt die Transformation Seite → Anzeige samt Zoom auf das Overlay.</summary>
    public void UpdateTransform(double scale)
    {
        Scale = scale;
        // Page-to-display mapping (rotation and placement) followed by uniform zoom. With the
        // top-left transform origin, the zoom anchors at the overlay's corner.
        var m = Page.PageToDisplay.Then(Matrix2D.Scale(scale, scale));
        _overlay.RenderTransform = new MatrixTransform(m.ToMatrix());
        // Only these two layers are redrawn; the object layer and field editors are just rescaled
        // by the new transform.
        _adorner.InvalidateVisual();
        _highlights.InvalidateVisual();
    }

    /// <summary>
    /// Position relative to the overlay, taken through its render transform, so the result is in
    /// page coordinates.
    /// </summary>
    public Point ToPage(PointerEventArgs e) => e.GetPosition(_overlay);

    private static readonly IBrush ShadowBrush = new ImmutableSolidColorBrush(Color.FromArgb(85, 0, 0, 0));
    private static readonly IPen GlowPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromArgb(48, 0, 229, 255)), 3);
    private static readonly IPen EdgePen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromArgb(112, 0, 229, 255)));

    /// <summary>Weiße Seite, dezenter Schatten; im hellen Canvas-Modus ohne Glow und Rand.</summary>
    public override void Render(DrawingContext dc)
    {
        var rect = new Rect(Bounds.Size);
        if (rect.Width < 1 || rect.Height < 1)
        {
            return;
        }
        // Drawn before the white page, so only a 1-unit rim at the sides and a 6-unit band below
        // the bottom edge stay visible.
        dc.FillRectangle(ShadowBrush, new Rect(rect.X - 1, rect.Y + 3, rect.Width + 2, rect.Height + 3));
        if (!_owner.LightCanvas)
        {
            // The 3-wide stroke is centred 1.5 outside the page, so it lies entirely outside and
            // the white fill does not cover it.
            dc.DrawRectangle(null, GlowPen, new Rect(rect.X - 1.5, rect.Y - 1.5, rect.Width + 3, rect.Height + 3));
        }
        dc.FillRectangle(Brushes.White, rect);
        if (!_owner.LightCanvas)
        {
            // The 1-wide stroke centred 0.5 outside sits on the row of pixels just around the
            // page.
            dc.DrawRectangle(null, EdgePen, new Rect(rect.X - 0.5, rect.Y - 0.5, rect.Width + 1, rect.Height + 1));
        }
    }

    private double RenderScaling => TopLevel.GetTopLevel(this)?.RenderScaling ?? 1; // 1 ohne TopLevel

    // ---------- Zeichnung ----------

    public void RequestRender(Size viewSize, double priority, bool force = false)
    {
        var s = RenderScaling;
        // View size in device pixels. For example, 800×1000 at scaling 1.5 gives 1200×1500 = 1.8M
        // pixels, below the limit, so the base renders at full size.
        var w = Math.Max(1, (int)Math.Round(viewSize.Width * s));
        var h = Math.Max(1, (int)Math.Round(viewSize.Height * s));
        // The same size with a base already present needs no new render unless force is set.
        if (!force && _requestedSize == new PixelSize(w, h) && _base != null)
        {
            return;
        }

        _requestedSize = new PixelSize(w, h);
        RenderedRotation = Page.Rotation;
        // A crop made for the previous size or content must not stay on top of the new base.
        _detail = null;
        var pixels = (long)w * h;
        var fw = w;
        var fh = h;
        var limit = _owner.TouchMode ? 7_000_000L : MaxFullPixels;
        if (pixels > limit)
        {
            var factor = Math.Sqrt(BasePixelsWhenTiled / (double)pixels);
            fw = Math.Max(1, (int)(w * factor));
            fh = Math.Max(1, (int)(h * factor));
        }

        // A null bitmap leaves the previous base in place.
        _owner.Queue.Enqueue(new RenderRequest
        {
            Page = Page, FullWidth = fw, FullHeight = fh, Priority = priority, Owner = this, Kind = "base",
            Callback = bmp =>
            {
                if (bmp == null)
                {
                    return;
                }
                _base = bmp;
                InvalidateVisual();
            },
        });
        // When the base was scaled down and a visible rect is known, a crop is queued right away
        // at a priority 0.1 below the base's.
        if (pixels > limit && _lastVisible.Width > 0)
        {
            RequestDetail(_lastVisible, priority - 0.1);
        }
    }

    public void UpdateVisibleRect(Rect visible, double priority)
    {
        _lastVisible = visible;
        var limit = _owner.TouchMode ? 7_000_000L : MaxFullPixels;
        // Crops are only used while the last requested size exceeds the current limit, so a switch
        // of touch mode takes effect on the next call.
        if ((long)_requestedSize.Width * _requestedSize.Height > limit && visible.Width > 0)
        {
            RequestDetail(visible, priority);
        }
    }

    /// <summary>Detail-Crop des sichtbaren Bereichs mit 15 % Padding; liegt er ganz außerhalb der Seite oder deckt der vorhandene ihn ab, entfällt er.</summary>
    private void RequestDetail(Rect visible, double priority)
    {
        var s = RenderScaling;
        var bounds = new Rect(Bounds.Size);
        // The rect is grown by 15 % on each side. For example, visible (0,0,400,300) becomes
        // (-60,-45,520,390) before it is clipped to the page bounds.
        var padded = new Rect(visible.X - visible.Width * 0.15, visible.Y - visible.Height * 0.15,
                              visible.Width * 1.3, visible.Height * 1.3).Intersect(bounds);
        if (padded.Width <= 0 || padded.Height <= 0)
        {
            return;
        }
        var vis = visible.Intersect(bounds);
        // An existing crop that already covers the visible part of the page is kept.
        if (_detail != null && _detailRect.Contains(vis))
        {
            return;
        }
        // The region is truncated to whole device pixels. rectInView maps it back, so the crop
        // lands on exact pixel bounds; for example, x = 101 at scaling 1.5 gives 151 px, placed at
        // 100.67.
        var region = new PixelRect((int)(padded.X * s), (int)(padded.Y * s),
                                   Math.Max(1, (int)(padded.Width * s)), Math.Max(1, (int)(padded.Height * s)));
        // These values are captured so the callback can tell whether the base size changed while
        // the crop was queued.
        var fw = _requestedSize.Width;
        var fh = _requestedSize.Height;
        var rectInView = new Rect(region.X / s, region.Y / s, region.Width / s, region.Height / s);
        _owner.Queue.Enqueue(new RenderRequest
        {
            Page = Page, FullWidth = fw, FullHeight = fh, Region = region, Priority = priority, Owner = this, Kind = "detail",
            Callback = bmp =>
            {
                // The crop is dropped when rendering gave nothing or the requested width has
                // changed since the crop was queued.
                if (bmp == null || _requestedSize.Width != fw)
                {
                    return;
                }
                _detailRect = rectInView;
                // Region renders are never cached, so the replaced crop belongs to this view alone.
                var oldDetail = _detail;
                _detail = bmp;
                // The old crop is disposed only after the image points at the new one.
                oldDetail?.Dispose();
                InvalidateVisual();
            },
        });
    }

    public void ResetBitmaps()
    {
        _base = null;
        _detail = null;
        // A zero size makes the next RequestRender run even without force.
        _requestedSize = default;
        InvalidateVisual();
    }

    /// <summary>
    /// Cancels queued requests whose Owner is this view.
    /// </summary>
    public void Release() => _owner.Queue.Cancel(this);

    // ---------- Ebenen ----------

    public void RebuildFields()
    {
        _fieldCanvas.Children.Clear();
        _fieldElements.Clear();
        var session = _owner.Session;
        if (session == null)
        {
            return;
        }
        // Widgets are sorted into rows by rounding Y/4, then left to right. For example, Y = 100.5
        // and Y = 101.9 both give 25, so they share a row and X decides their order.
        foreach (var w in session.WidgetsOn(Page).OrderBy(w => Math.Round(w.Bounds.Y / 4)).ThenBy(w => w.Bounds.X).ToList())
        {
            // Design mode creates no editors, and widgets for which the factory returns null are
            // skipped.
            Control? fe = _owner.DesignMode ? null : FieldEditorFactory.Create(_owner, w);
            if (fe == null)
            {
                continue;
            }
            _fieldCanvas.Children.Add(fe);
            _fieldElements.Add(fe);
        }
        _highlights.InvalidateVisual();
    }

    public void SyncFields(FormField? field)
    {
        foreach (var c in _fieldElements)
        {
            // A null field syncs every editor; otherwise only the editors of that field's widgets.
            if (c is IFieldEditor e && (field == null || e.Widget.Field == field))
            {
                e.SyncFromModel();
            }
        }
        _highlights.InvalidateVisual();
        _adorner.InvalidateVisual();
    }

    public IEnumerable<Control> FieldElements => _fieldElements;

    /// <summary>Zeichnet alle Bearbeitungsobjekte der Seite außer dem ausgeblendeten.</summary>
    private void DrawObjects(DrawingContext dc)
    {
        foreach (var o in Page.Objects)
        {
            // Compared by reference, so only that exact instance is left out.
            if (ReferenceEquals(o, HiddenObject))
            {
                continue;
            }
            ObjectDrawing.DrawOnPage(dc, o);
        }
    }

    public void RebuildObjects()
    {
        _objects.InvalidateVisual();
        _adorner.InvalidateVisual();
    }

    /// <summary>
    /// The object argument is not used; the whole object layer and the adorner are redrawn.
    /// </summary>
    public void SyncObject(EditObject obj) => RebuildObjects();

    public void InvalidateAdorner() => _adorner.InvalidateVisual();

    public void InvalidateHighlights() => _highlights.InvalidateVisual();

    /// <summary>
    /// The owner draws these layers and gets this view so it knows which page they belong to.
    /// </summary>
    private void DrawHighlightLayer(DrawingContext dc) => _owner.DrawHighlights(this, dc);
    private void DrawAdornerLayer(DrawingContext dc) => _owner.DrawAdorner(this, dc);

    private void OnLayerPointerPressed(object? sender, PointerPressedEventArgs e) => _owner.OnPagePointerDown(this, e);
    private void OnLayerPointerMoved(object? sender, PointerEventArgs e) => _owner.OnPagePointerMove(this, e);
    private void OnLayerPointerReleased(object? sender, PointerReleasedEventArgs e) => _owner.OnPagePointerUp(this, e);
    private void OnLayerCaptureLost(object? sender, PointerCaptureLostEventArgs e) => _owner.OnPageCaptureLost(this, e);

    /// <summary>Control, das beim Rendern einen Zeichen-Delegate aufruft.</summary>
    private sealed class LayerControl(Action<DrawingContext> draw) : Control
    {
        /// <summary>
        /// Holds no state of its own. InvalidateVisual on the layer calls the delegate again.
        /// </summary>
        public override void Render(DrawingContext dc) => draw(dc);
    }
}

/// <summary>Markierung eines Formular-Widgets im Designmodus: Rahmen sowie Beschriftung mit Feldname und Art.</summary>
public static class FieldDesignDrawing
{
    /// <summary>
    /// Every pen width, font size and spacing is multiplied by px, so px sets how large one of
    /// these units is in drawing units.
    /// </summary>
    public static void Draw(DrawingContext dc, FormWidget widget, bool selected, double px)
    {
        var r = widget.Bounds;
        // Clamped to 1 so an empty widget still shows a frame.
        var w = Math.Max(1, r.Width);
        var h = Math.Max(1, r.Height);
        var color = selected ? Color.FromRgb(0, 229, 255) : Color.FromRgb(124, 77, 255);
        // A selected widget gets a solid stroke; others get a dash of 4 on and 2.5 off, counted in
        // multiples of the pen width.
        var pen = new ImmutablePen(new ImmutableSolidColorBrush(color), 1.4 * px, selected ? null : new ImmutableDashStyle(new[] { 4d, 2.5 }, 0));
        // Fill alpha is 48 when selected and 24 otherwise.
        var fill = new ImmutableSolidColorBrush(Color.FromArgb((byte)(selected ? 48 : 24), color.R, color.G, color.B));
        if (widget.Field.Kind == FormFieldKind.RadioButton)
        {
            dc.DrawEllipse(fill, pen, new Point(r.X + w / 2, r.Y + h / 2), w / 2, h / 2);
        }
        else
        {
            dc.DrawRectangle(fill, pen, new Rect(r.X, r.Y, w, h));
        }
        // Feldname und Art als Badge
        var kind = widget.Field.Kind switch
        {
            FormFieldKind.CheckBox => " ☑",
            FormFieldKind.RadioButton => " ◉ " + widget.ExportValue,
            FormFieldKind.ComboBox => " ▾",
            FormFieldKind.Signature => " ✍",
            _ => string.IsNullOrEmpty(widget.Field.DateFormat) ? "" : " (Datum)"
        };
        var label = widget.Field.Name + kind;
        var ft = new FormattedText(label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            Typeface.Default, 9.5 * px, selected ? Brushes.Black : Brushes.White);
        var lw = ft.Width + 6 * px;
        var lh = ft.Height + 2 * px;
        // The label goes inside the top-left corner when the widget is taller than the label plus
        // 2px and wider than it; otherwise it sits above. With px = 1 and a 40×14 label, a 100×20
        // widget takes it inside (20 > 16), while a 100×12 widget puts it at Y − 15.
        var labelRect = h > lh + 2 * px && w > lw ? new Rect(r.X + 1.5 * px, r.Y + 1.5 * px, lw, lh) : new Rect(r.X, r.Y - lh - 1 * px, lw, lh);
        // Near-opaque (alpha 230) badge in the frame colour with corners rounded by 2px.
        dc.DrawRectangle(new ImmutableSolidColorBrush(Color.FromArgb(230, color.R, color.G, color.B)), null, labelRect, 2 * px, 2 * px);
        dc.DrawText(ft, new Point(labelRect.X + 3 * px, labelRect.Y + 1 * px));
    }
}
