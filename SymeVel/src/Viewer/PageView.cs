/*
 * Shows one page as a framework element that paints a shadow, a white sheet and rendered bitmaps,
 * and hosts a single overlay canvas of stacked layers for highlights, form fields, content
 * objects, editors and an adorner. The overlay works in page points and is mapped to the screen by
 * a render transform that UpdateTransform rebuilds from the page-to-display matrix and the zoom.
 * Bitmaps come from the owner's render queue: RequestRender queues a base image, and on very large
 * sizes a lower-resolution base plus a detail tile for the visible region, fed by
 * UpdateVisibleRect. Field and object layers are rebuilt from the owner's session and the page
 * model, then kept current by the Sync methods.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SymeVel.Viewer;

/// <summary>A page surface: rendered pixels, plus form fields/objects as live elements on top.</summary>
public sealed class PageView : FrameworkElement
{
    /// <summary>Beyond this many pixels a page is rendered as base + visible-region detail.</summary>
    private const long MaxFullPixels = 14_000_000;
    /// <summary>
    /// Target pixel count for the reduced base image once a page exceeds MaxFullPixels; the detail
    /// tile supplies the sharp pixels.
    /// </summary>
    private const long BasePixelsWhenTiled = 3_500_000;

    /// <summary>
    /// Brushes and pens are frozen once and shared by every page, since OnRender runs for each page
    /// on each repaint.
    /// </summary>
    private static readonly Brush ShadowBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0)));
    private static readonly Pen GlowPen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(0x30, 0x00, 0xE5, 0xFF)), 3));
    private static readonly Pen EdgePen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(0x70, 0x00, 0xE5, 0xFF)), 1));

    private readonly DocumentView _owner;
    private readonly Canvas _overlay = new() { ClipToBounds = false, IsHitTestVisible = true };
    private readonly Canvas _fieldCanvas = new();
    private readonly Canvas _objectCanvas = new();
    private readonly Canvas _editorCanvas = new();
    /// <summary>
    /// Maps each model object to its visual so SyncObject can update one object without rebuilding
    /// the layer.
    /// </summary>
    private readonly Dictionary<SymeVel.Core.Model.EditObject, ObjectVisual> _objectVisuals = [];
    private readonly LayerVisual _highlights;
    private readonly LayerVisual _adorner;
    private readonly List<FrameworkElement> _fieldElements = [];
    private BitmapSource? _base;
    private BitmapSource? _detail;
    /// <summary>
    /// Where the detail bitmap is drawn, in this element's own units, not device pixels.
    /// </summary>
    private Rect _detailRect;
    /// <summary>
    /// Device-pixel size of the last render request; compared on the next request to skip identical
    /// work, and zeroed by ResetBitmaps to force a fresh render.
    /// </summary>
    private Size _requestedSize;
    /// <summary>
    /// Last visible region reported, kept so a new base render can queue a matching detail tile at
    /// once.
    /// </summary>
    private Rect _lastVisible;

    public SymeVel.Core.Model.PageEntry Page { get; }
    public Canvas Overlay => _overlay;
    public int RenderedRotation { get; private set; }
    public Canvas EditorCanvas => _editorCanvas;
    public double Scale { get; private set; }

    public PageView(DocumentView owner, SymeVel.Core.Model.PageEntry page)
    {
        _owner = owner;
        Page = page;

        // Layer stack inside the overlay canvas (page-point coordinates, sized to the display size).
        _fieldCanvas.SetBinding(Canvas.VisibilityProperty, new System.Windows.Data.Binding(nameof(DocumentView.FormsVisibility)) { Source = owner });
        // Both canvases take their visibility from the owner's properties by binding, so toggling
        // them there shows or hides these layers on every page without a rebuild.
        _objectCanvas.SetBinding(Canvas.VisibilityProperty, new System.Windows.Data.Binding(nameof(DocumentView.ObjectsVisibility)) { Source = owner });

        _highlights = new LayerVisual(dc => _owner.DrawHighlights(this, dc));
        _adorner = new LayerVisual(dc => _owner.DrawAdorner(this, dc));
        // Children added later draw on top, so the adorner sits above editors, objects, fields and
        // highlights in that order.
        foreach (UIElement layer in new UIElement[] { _highlights, _fieldCanvas, _objectCanvas, _editorCanvas, _adorner })
            _overlay.Children.Add(layer);
        SizeOverlay();

        _overlay.MouseLeftButtonDown += (s, e) => _owner.OnPagePointerDown(this, e);
        _overlay.MouseMove += (s, e) => _owner.OnPagePointerMove(this, e);
        _overlay.MouseLeftButtonUp += (s, e) => _owner.OnPagePointerUp(this, e);
        _overlay.MouseRightButtonDown += (s, e) => _owner.OnPageContextMenu(this, e);
        // A second MouseMove handler, so each move reaches both the pointer handler and the hover
        // handler, in that order.
        _overlay.MouseMove += (s, e) => _owner.OnPageHover(this, e);
        AddVisualChild(_overlay);
    }

    /// <summary>
    /// The overlay is the only visual child; the page chrome and bitmaps are painted by OnRender
    /// underneath it.
    /// </summary>
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _overlay;

    private void SizeOverlay()
    {
        double w = Page.Geometry.Width, h = Page.Geometry.Height;
        foreach (FrameworkElement layer in new FrameworkElement[] { _overlay, _fieldCanvas, _objectCanvas, _editorCanvas, _highlights, _adorner })
        {
            layer.Width = w;
            layer.Height = h;
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The overlay is measured and arranged at page-point size; scaling to screen happens only
        // through its RenderTransform, which does not affect layout.
        _overlay.Measure(new Size(Page.Geometry.Width, Page.Geometry.Height));
        return availableSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _overlay.Arrange(new Rect(0, 0, Page.Geometry.Width, Page.Geometry.Height));
        return finalSize;
    }

    public void UpdateTransform(double scale)
    {
        Scale = scale;
        // Page points go through the page's display matrix first, then the zoom; for example a
        // scale of 2 doubles every mapped coordinate.
        var display = Page.PageToDisplay.Then(SymeVel.Core.Model.Matrix2D.Scale(scale, scale));
        _overlay.RenderTransform = new MatrixTransform(display.ToMatrix());
        _adorner.InvalidateVisual();
        _highlights.InvalidateVisual();
        // Design boxes size their strokes and text by the owner's zoom factor, so they must
        // repaint when the scale changes.
        foreach (var designVisual in _fieldElements.OfType<FieldDesignVisual>())
            designVisual.InvalidateVisual();
    }

    /// <summary>The page-point position of a mouse event over this page.</summary>
    public Point ToPage(MouseEventArgs e) => e.GetPosition(_overlay);

    protected override void OnRender(DrawingContext dc)
    {
        var rect = new Rect(0, 0, ActualWidth, ActualHeight);
        // Skipped until the element has at least one unit of size in each direction.
        if (rect.Width < 1 || rect.Height < 1) return;
        // Shadow, glow, page content, accent edge.
        dc.DrawRectangle(ShadowBrush, null, new Rect(rect.X - 1, rect.Y + 3, rect.Width + 2, rect.Height + 3));
        dc.DrawRectangle(null, GlowPen, new Rect(rect.X - 1.5, rect.Y - 1.5, rect.Width + 3, rect.Height + 3));
        dc.DrawRectangle(Brushes.White, null, rect);
        if (_base is not null)
            dc.DrawImage(_base, rect);
        // The detail tile is painted over the matching part of the base image, so its area looks
        // sharp while the rest shows the lower-resolution base.
        if (_detail is not null && !_detailRect.IsEmpty)
            dc.DrawImage(_detail, _detailRect);
        dc.DrawRectangle(null, EdgePen, new Rect(rect.X - 0.5, rect.Y - 0.5, rect.Width + 1, rect.Height + 1));
    }

    private static T Freeze<T>(T f) where T : System.Windows.Freezable { f.Freeze(); return f; }

    // Rendering
    public void RequestRender(Size viewSize, double priority, bool force = false)
    {
        // View units become device pixels; for example 800×600 at a DPI scale of 1.5 gives a
        // 1200×900 render.
        var dpi = VisualTreeHelper.GetDpi(this);
        int deviceWidth = Math.Max(1, (int)Math.Round(viewSize.Width * dpi.DpiScaleX));
        int deviceHeight = Math.Max(1, (int)Math.Round(viewSize.Height * dpi.DpiScaleY));
        // An unforced call with the same device size and an existing base does nothing.
        if (!force && _requestedSize == new Size(deviceWidth, deviceHeight) && _base is not null) return;
        _requestedSize = new Size(deviceWidth, deviceHeight);
        // Records the page rotation at request time, so callers can tell whether the bitmaps match
        // the current rotation.
        RenderedRotation = Page.Rotation;
        // Any old detail tile was cut for the previous size or content, so it is dropped.
        _detail = null;

        long pixels = (long)deviceWidth * deviceHeight;
        int baseWidth = deviceWidth, baseHeight = deviceHeight;
        if (pixels > MaxFullPixels)
        {
            // The scale factor k shrinks both sides equally to about BasePixelsWhenTiled; for
            // 5000×4000 (20,000,000 pixels), k is about 0.418, giving a 2091×1673 base.
            double k = Math.Sqrt((double)BasePixelsWhenTiled / pixels);
            baseWidth = Math.Max(1, (int)(deviceWidth * k));
            baseHeight = Math.Max(1, (int)(deviceHeight * k));
        }

        _owner.Queue.Enqueue(new RenderRequest
        {
            Page = Page,
            FullWidth = baseWidth,
            FullHeight = baseHeight,
            Priority = priority,
            Owner = this,
            Kind = "base",
            Callback = bmp => { if (bmp is null) return; _base = bmp; InvalidateVisual(); },
        });

        if (pixels > MaxFullPixels && !_lastVisible.IsEmpty)
            RequestDetail(_lastVisible, priority - 0.1);
    }

    public void UpdateVisibleRect(Rect visible, double priority)
    {
        _lastVisible = visible;
        // Detail is only requested once the last requested size is above the threshold; before any
        // request that size is zero, so only the region is stored.
        if ((long)_requestedSize.Width * (long)_requestedSize.Height <= MaxFullPixels || visible.IsEmpty) return;
        RequestDetail(visible, priority);
    }

    private void RequestDetail(Rect visible, double priority)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Pads the visible region by 15% on each side and clips it to the page, so small scrolls
        // stay inside the tile; for example visible (100,200,400,300) becomes (40,155,520,390)
        // before clipping.
        var pad = Rect.Intersect(new Rect(visible.X - visible.Width * 0.15, visible.Y - visible.Height * 0.15,
            visible.Width * 1.3, visible.Height * 1.3), new Rect(0, 0, ActualWidth, ActualHeight));
        if (pad.IsEmpty) return;
        // No new request when the current tile already covers the visible part of the page.
        if (_detail is not null && _detailRect.Contains(Rect.Intersect(visible, new Rect(0, 0, ActualWidth, ActualHeight)))) return;
        // Converts the padded region to device pixels by truncation; at a DPI scale of 1.5,
        // (40,155,520,390) becomes (60,232,780,585).
        var region = new SymeVel.Core.Pdfium.PixelRect(
            (int)(pad.X * dpi.DpiScaleX), (int)(pad.Y * dpi.DpiScaleY),
            Math.Max(1, (int)(pad.Width * dpi.DpiScaleX)), Math.Max(1, (int)(pad.Height * dpi.DpiScaleY)));
        int fullW = (int)_requestedSize.Width, fullH = (int)_requestedSize.Height;
        // The drawing rectangle is derived back from the truncated pixel region, not from the
        // padded rectangle, so the tile lines up with the pixels it holds.
        var rectInView = new Rect(region.X / dpi.DpiScaleX, region.Y / dpi.DpiScaleY,
            region.Width / dpi.DpiScaleX, region.Height / dpi.DpiScaleY);
        _owner.Queue.Enqueue(new RenderRequest
        {
            Page = Page,
            FullWidth = fullW,
            FullHeight = fullH,
            Region = region,
            Priority = priority,
            Owner = this,
            Kind = "detail",
            Callback = bmp =>
            {
                // A tile whose full width no longer matches the current request was cut for an
                // older size and is discarded.
                if (bmp is null || (int)_requestedSize.Width != fullW) return;
                _detail = bmp;
                _detailRect = rectInView;
                InvalidateVisual();
            },
        });
    }

    /// <summary>
    /// Clears both bitmaps and the stored size so the next RequestRender goes ahead even without
    /// force.
    /// </summary>
    public void ResetBitmaps()
    {
        _base = null;
        _detail = null;
        _requestedSize = new Size();
        InvalidateVisual();
    }

    public void Release()
    {
        // Passes this view to the queue's Cancel; requests carry this view as their Owner.
        _owner.Queue.Cancel(this);
    }

    // Form fields
    public void RebuildFields()
    {
        // Old elements are removed from both the canvas and the list before building, so a call
        // with no session leaves the layer empty.
        _fieldCanvas.Children.Clear();
        _fieldElements.Clear();
        var session = _owner.Session;
        if (session is null) return;
        // Widgets are sorted into rows by rounding Y/4, then by X; Y values of 100 and 101 both
        // round to 25, so those two are ordered by X. This order is also the drawing order.
        foreach (var widget in session.WidgetsOn(Page).OrderBy(w => Math.Round(w.Bounds.Y / 4)).ThenBy(w => w.Bounds.X).ToList())
        {
            // Design mode gets passive outline boxes; otherwise the factory builds a live editor,
            // and widgets it returns null for get no element.
            FrameworkElement? element = _owner.DesignMode
                ? new FieldDesignVisual(_owner, widget)
                : FieldEditorFactory.Create(_owner, widget);
            if (element is null) continue;
            _fieldCanvas.Children.Add(element);
            _fieldElements.Add(element);
        }
    }

    public void SyncFields(SymeVel.Core.Model.FormField? field)
    {
        // A null field syncs every element; otherwise only elements whose widget belongs to that
        // field.
        foreach (var element in _fieldElements)
        {
            if (element is IFieldEditor editor && (field is null || editor.Widget.Field == field))
                editor.SyncFromModel();
            else if (element is FieldDesignVisual design && (field is null || design.Widget.Field == field))
                design.SyncPosition();
        }
    }

    public IEnumerable<FrameworkElement> FieldElements => _fieldElements;

    // Content objects
    public void RebuildObjects()
    {
        _objectCanvas.Children.Clear();
        _objectVisuals.Clear();
        foreach (var obj in Page.Objects)
        {
            var v = new ObjectVisual(Page, obj);
            _objectVisuals[obj] = v;
            _objectCanvas.Children.Add(v);
        }
        _adorner.InvalidateVisual();
    }

    public void SyncObject(SymeVel.Core.Model.EditObject obj)
    {
        // An object with no visual yet, such as one just added to the page, triggers a full
        // rebuild of the object layer.
        if (_objectVisuals.TryGetValue(obj, out var v)) v.Sync();
        else RebuildObjects();
        _adorner.InvalidateVisual();
    }

    public ObjectVisual? VisualFor(SymeVel.Core.Model.EditObject obj)
        => _objectVisuals.TryGetValue(obj, out var v) ? v : null;

    public void InvalidateAdorner() => _adorner.InvalidateVisual();
    public void InvalidateHighlights() => _highlights.InvalidateVisual();

    /// <summary>
    /// A layer that draws through a callback into the owner; InvalidateVisual on it reruns that
    /// callback.
    /// </summary>
    private sealed class LayerVisual(Action<DrawingContext> draw) : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc) => draw(dc);
    }
}

/// <summary>A form-field box drawn directly on the page in Design mode: a bordered box with the field name and
/// a type glyph (☑ for boxes, ◉ for radios, ▾ for combos) instead of a live widget.
/// Page points at 1:1 scale, scaled by the PageView transform. It is pure chrome: PageView.RebuildFields
/// swaps it for live widgets outside Design mode.</summary>
public sealed class FieldDesignVisual : FrameworkElement
{
    private readonly DocumentView _owner;

    public FieldDesignVisual(DocumentView owner, SymeVel.Core.Model.FormWidget widget)
    {
        _owner = owner;
        Widget = widget;
        IsHitTestVisible = false;     // overlay is a field designer, not a widget
        SyncPosition();
    }

    public SymeVel.Core.Model.FormWidget Widget { get; }

    public void SyncPosition()
    {
        var b = Widget.Bounds;
        Canvas.SetLeft(this, b.X);
        Canvas.SetTop(this, b.Y);
        Width = Math.Max(1, b.Width);
        Height = Math.Max(1, b.Height);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var b = Widget.Bounds;
        double w = Math.Max(1, b.Width), h = Math.Max(1, b.Height);
        bool sel = _owner.SelectedWidget == Widget;
        var accent = sel ? Color.FromRgb(0x00, 0xE5, 0xFF) : Color.FromRgb(0x7C, 0x4D, 0xFF);
        // One screen pixel expressed in page points, so strokes and text keep a steady on-screen
        // size under the zoom transform; the zoom is floored at 0.05, so px is at most 20.
        double px = 1.0 / Math.Max(0.05, _owner.ScaleFactor);

        var pen = new Pen(new SolidColorBrush(accent), 1.4 * px);
        // Selected boxes use a solid outline and a stronger fill; others are dashed.
        pen.DashStyle = sel ? DashStyles.Solid : new DashStyle([4, 2.5], 0);
        var fill = new SolidColorBrush(Color.FromArgb((byte)(sel ? 48 : 24), accent.R, accent.G, accent.B));

        // Radio widgets are drawn as an ellipse filling their box; every other kind as a
        // rectangle.
        if (Widget.Field.Kind == SymeVel.Core.Model.FormFieldKind.Radio)
            dc.DrawEllipse(fill, pen, new Point(w / 2, h / 2), w / 2, h / 2);
        else
            dc.DrawRectangle(fill, pen, new Rect(0, 0, w, h));

        string glyph = Widget.Field.Kind switch
        {
            SymeVel.Core.Model.FormFieldKind.Checkbox => " ☑",
            SymeVel.Core.Model.FormFieldKind.Radio => " ◉ " + Widget.ExportValue,
            SymeVel.Core.Model.FormFieldKind.Combo => " ▾",
            SymeVel.Core.Model.FormFieldKind.Signature => " ✍",
            _ => string.IsNullOrEmpty(Widget.Field.DateFormat) ? "" : " 📅",
        };
        var text = new FormattedText(Widget.Field.Name + glyph, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface("Bahnschrift, Segoe UI"), 9.5 * px,
            sel ? Brushes.Black : Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        double labelW = text.Width + 6 * px, labelH = text.Height + 2 * px;
        // The name label goes inside the top-left corner when the box is larger than the label,
        // and otherwise sits just above the box at a negative Y.
        Rect label = h > labelH + 2 * px && w > labelW
            ? new Rect(1.5 * px, 1.5 * px, labelW, labelH)
            : new Rect(0, -labelH - 1 * px, labelW, labelH);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0xE6, accent.R, accent.G, accent.B)), null, label, 2 * px, 2 * px);
        // Text is inset 3 pixels from the left and 1 pixel from the top of the label.
        dc.DrawText(text, new Point(label.X + 3 * px, label.Y + 1 * px));
    }
}
