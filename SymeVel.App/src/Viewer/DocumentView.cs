/*
 * Shows the pages of a PdfSession as a vertical stack of slots and handles zoom, scrolling and
 * editing input over them. EnsureLayout turns the current zoom into slot rectangles in document
 * coordinates. MeasureOverride refits the zoom, clamps the scroll offset and creates PageView
 * children only for slots near the viewport. ArrangeOverride places each view at its slot minus
 * the offset, and a 110 ms timer then asks the views to render, nearest first. Pointer input from
 * the page views drives one drag state machine (_drag) that edits objects, widgets, text
 * selections, ink or the pan, and commits the result to the session when the pointer is released.
 * Touch pinch is tracked separately in tunnel handlers, and inline text editing puts a TextBox on
 * a page's editor canvas until EndTextEdit commits or drops it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Peldevio.Ui;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using System.Globalization;

namespace SymeVel.App.Viewer;

/// <summary>
/// The document canvas of the viewer: a virtualized stack of pages with zoom, deferred rendering,
/// the annotation and form-field editing tools, selection, hit testing, clipboard and keyboard
/// commands, and touch (finger, pen) as well as mouse handling. <see cref="PageView"/> controls are
/// created on demand for the pages near the viewport only.
/// </summary>
public sealed class DocumentView : Panel
{
    /// <summary>
    /// Converts points at 1/72 inch to device-independent pixels at 1/96 inch, a factor of about
    /// 1.333: at zoom 1 a 612-point-wide page is 816 DIP wide. ScaleFactor multiplies this by the
    /// zoom.
    /// </summary>
    public const double DipPerPt = 96d / 72d;
    /// <summary>
    /// Gap is the space between page slots and PageMargin the margin around the stack with a mouse;
    /// touch mode uses 12 and 10 instead (see EnsureLayout and EdgeMargin).
    /// </summary>
    private const double Gap = 20, PageMargin = 28;
    /// <summary>
    /// SetZoom, ComputeFitZoom and the pinch handler all clamp into this range, and NextZoomStep
    /// falls back to these two ends when no step is left.
    /// </summary>
    public const double MinZoom = 0.1, MaxZoom = 8;

    private PdfSession? _session;
    /// <summary>
    /// Ascending zoom levels for ZoomIn and ZoomOut. NextZoomStep compares against them with a
    /// 0.001 tolerance, so a zoom that already sits on a step moves on to the next one.
    /// </summary>
    private static readonly double[] Steps = { .10, .25, .33, .50, .67, .75, .90, 1.0, 1.1, 1.25, 1.5, 1.75, 2, 2.5, 3, 4, 5, 6, 8 };
    private static readonly Color AccentColor = Color.FromRgb(0, 229, 255);

    // Objects copied inside the application, plus the text that was put on the system clipboard with them.
    private static List<EditObject> _objectClipboard = new();
    /// <summary>
    /// Static like the object list, so a copy survives a session change. PasteAsync pastes the
    /// copied objects only while the system clipboard still holds exactly this text or cannot be
    /// read at all.
    /// </summary>
    private static string? _objectClipboardText;

    /// <summary>
    /// Zoom relative to 100 %, held within MinZoom..MaxZoom by every setter.
    /// </summary>
    private double _zoom = 1;
    /// <summary>
    /// Starts in FitWidth, so the first measure with a session derives the zoom from the viewport
    /// width.
    /// </summary>
    private ZoomMode _zoomMode = ZoomMode.FitWidth;
    /// <summary>
    /// Holds only the realized pages; Realize adds and drops entries as the viewport moves, and
    /// every loop over views sees just these.
    /// </summary>
    private readonly Dictionary<PageEntry, PageView> _views = new();
    /// <summary>
    /// One entry per session page in document order, with rectangles in DIP relative to the
    /// top-left of the scrollable extent. Y grows along the list, which SlotIndexAt relies on for
    /// its binary search. Entries are valid only after EnsureLayout has run with _layoutDirty
    /// cleared.
    /// </summary>
    private readonly List<(PageEntry Page, Rect Slot)> _slots = new();
    /// <summary>
    /// Set whenever the zoom, the viewport width, the page list or the session changes;
    /// EnsureLayout rebuilds _slots and _extent on the next call.
    /// </summary>
    private bool _layoutDirty = true;
    /// <summary>
    /// _extent is the full scrollable size of the page stack; _viewport is the size given by the
    /// last measure pass.
    /// </summary>
    private Size _extent, _viewport;
    /// <summary>
    /// Document coordinate of the viewport's top-left corner; ClampOffset keeps it between 0 and
    /// extent minus viewport.
    /// </summary>
    private Vector _offset;
    /// <summary>
    /// -1 until UpdateCurrentPage or GoToPage has run; ComputeFitZoom and PasteAsync clamp it into
    /// the page range before use.
    /// </summary>
    private int _currentPage = -1;
    /// <summary>
    /// Debounces rendering: ScheduleRender starts it only when idle and the tick stops it, so a
    /// burst of layout passes leads to one render request 110 ms after its first call.
    /// </summary>
    private readonly DispatcherTimer _renderTimer;
    /// <summary>
    /// Set by OnPagesChanged so the next tick forces a render even for views that already have
    /// bitmaps; the tick resets it.
    /// </summary>
    private bool _forceRender;
    /// <summary>
    /// The (extent, viewport, offset) values for which MeasureOverride last posted ScrollChanged,
    /// so that event fires only when one of them differs.
    /// </summary>
    private (Size, Size, Vector) _lastScrollState;

    public EditorDefaults Defaults { get; } = new();

    // ------------------------------------------------------------------ ctor & session
    public DocumentView()
    {
        // The queue belongs to this view; the Session setter clears its cache whenever another
        // document is assigned.
        Queue = new RenderQueue(220L * 1024 * 1024);
        // Focusable so OnKeyDown receives the keyboard commands; the Focus() calls in the pointer
        // handlers depend on it.
        Focusable = true;
        // Views are arranged at slot minus offset and can reach past the panel edges; clipping
        // keeps them inside its bounds.
        ClipToBounds = true;
        // A non-null transparent background makes the gaps between pages hit-testable, so presses
        // there reach OnBackgroundPressed.
        Background = Brushes.Transparent;
        _renderTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(110) };
        _renderTimer.Tick += (_, _) =>
        {
            // The timer is stopped before rendering, so the next ScheduleRender starts a fresh 110
            // ms interval.
            _renderTimer.Stop();
            RequestRenders(_forceRender);
            // The force flag is consumed by this one render pass.
            _forceRender = false;
        };
        // Registers the tunnel handlers for touch and the bubble handlers for the background
        // between pages.
        InitInput();
    }

    public RenderQueue Queue { get; }
    public bool TouchMode { get; set; }
    public bool LightCanvas { get; set; }
    public event EventHandler? CurrentPageChanged, ZoomChanged, ScrollChanged;

    public PdfSession? Session
    {
        get => _session;
        set
        {
            // Assigning the current session again does nothing, so views and selections survive.
            if (ReferenceEquals(_session, value)) return;
            if (_session != null)
            {
                _session.PagesChanged -= OnPagesChanged;
                _session.PageChanged -= OnPageChanged;
                _session.FormChanged -= OnFormChanged;
            }
            // An open inline editor refers to a page of the old session, so it is closed without
            // committing.
            EndTextEdit(commit: false);
            // All page views and cached renders belong to the old pages and are discarded before
            // the new session is stored.
            ClearAllViews();
            Queue.ClearCache();
            _session = value;
            // Object, widget, search and text selections all reference pages of the old session
            // and are emptied.
            _selectedObjects.Clear();
            SelectedWidget = null;
            _searchHits = Array.Empty<SearchHit>();
            _currentHit = null;
            _textSelection = null;
            if (_session != null)
            {
                _session.PagesChanged += OnPagesChanged;
                _session.PageChanged += OnPageChanged;
                _session.FormChanged += OnFormChanged;
            }
            // Scrolls back to the top and leaves the current page unknown; the next measure
            // rebuilds the slots and, outside Custom mode, refits the zoom.
            _offset = default;
            _currentPage = -1;
            _layoutDirty = true;
            InvalidateMeasure();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Releases each realized view and removes it from the visual children, then empties the map;
    /// used when the session is replaced.
    /// </summary>
    private void ClearAllViews()
    {
        foreach (var v in _views.Values) { v.Release(); Children.Remove(v); }
        _views.Clear();
    }

    /// <summary>
    /// Reconciles the realized views with the new page list: views of pages no longer in the
    /// session are released and removed, the rest are updated in place. Selections on removed pages
    /// are dropped and a forced re-layout and render follow, since page sizes, order or rotation
    /// may have changed.
    /// </summary>
    private void OnPagesChanged(object? sender, EventArgs e)
    {
        if (_session == null) return;
        // ToList takes a snapshot because entries are removed from _views inside the loop.
        foreach (var (page, view) in _views.ToList())
        {
            if (!_session.Contains(page))
            {
                view.Release();
                Children.Remove(view);
                _views.Remove(page);
                continue;
            }
            // Bitmaps rendered at another rotation are thrown away so the page does not show stale
            // content until the new render arrives.
            if (view.RenderedRotation != page.Rotation)
                view.ResetBitmaps();
            // Each surviving view gets the current scale and rebuilds its field and object layers,
            // because page geometry may differ after the change.
            view.UpdateTransform(ScaleFactor);
            view.RebuildFields();
            view.RebuildObjects();
        }
        _selectedObjects.RemoveAll(s => !_session.Contains(s.Page));
        if (SelectedWidget != null && !_session.Contains(SelectedWidget.Page)) SelectedWidget = null;
        // Page sizes may have changed, so the slots are recomputed and the next render is forced.
        _layoutDirty = true;
        _forceRender = true;
        InvalidateMeasure();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only the changed page's view rebuilds its objects. Selection entries whose object is no
    /// longer in its page's object list are removed, so the selection never points at a deleted
    /// object.
    /// </summary>
    private void OnPageChanged(object? sender, PageChangedEventArgs e)
    {
        if (_views.TryGetValue(e.Page, out var v)) v.RebuildObjects();
        _selectedObjects.RemoveAll(s => !s.Page.Objects.Contains(s.Object));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnFormChanged(object? sender, FormField? field)
    {
        // Display toggles (ReadOnly/Hidden) change a field's interactivity and the visibility of
        // its widgets, so the affected controls' enabled state follows.
        bool full = field == null || DesignMode;
        foreach (var v in _views.Values)
        {
            if (full) v.RebuildFields();
            else v.SyncFields(field);
            v.InvalidateAdorner();
        }
        // Drops the selected widget if it was taken out of its own field's widget list.
        if (SelectedWidget != null && !SelectedWidget.Field.Widgets.Contains(SelectedWidget)) SelectedWidget = null;
        // ReloadFields replaces the whole form – selections pointing at removed fields must go.
        if (SelectedWidget != null && _session != null && !_session.Form.Fields.Contains(SelectedWidget.Field))
            SelectedWidget = null;
        // Raised after every form change, for a single field as well as for the whole form.
        FormValuesChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? FormValuesChanged;

    /// <summary>
    /// Rebuilds the field controls of every realized page; pages realized later build their own.
    /// </summary>
    public void RefreshFields()
    {
        foreach (var v in _views.Values) v.RebuildFields();
    }

    // ------------------------------------------------------------------ zoom & layout
    public double Zoom => _zoom;
    public ZoomMode ZoomMode => _zoomMode;
    /// <summary>
    /// DIP per page unit at the current zoom: zoom 1.5 gives 1.5 × 1.333 = 2.0.
    /// </summary>
    public double ScaleFactor => _zoom * DipPerPt;

    /// <summary>
    /// Any explicit zoom, including wheel, pinch and step zoom, switches to Custom, so later
    /// viewport resizes no longer refit it.
    /// </summary>
    public void SetZoom(double zoom, Point? anchorInView = null)
    {
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        _zoomMode = ZoomMode.Custom;
        ApplyZoom(zoom, anchorInView);
    }

    /// <summary>
    /// Custom only records the mode and keeps the present zoom; a fit mode computes and applies its
    /// zoom right away, anchored at the viewport centre.
    /// </summary>
    public void SetZoomMode(ZoomMode mode)
    {
        _zoomMode = mode;
        if (mode != ZoomMode.Custom) ApplyZoom(ComputeFitZoom(), null);
    }

    public void ZoomIn(Point? anchor = null) => SetZoom(NextZoomStep(_zoom, +1), anchor);
    public void ZoomOut(Point? anchor = null) => SetZoom(NextZoomStep(_zoom, -1), anchor);

    /// <summary>
    /// At zoom 1.0, +1 gives the first step above 1.001, which is 1.1, and -1 gives the last step
    /// below 0.999, which is 0.9. A free zoom of 1.05 from Ctrl+wheel steps to 1.1 or 1.0. Beyond
    /// the ends the fallbacks MaxZoom and MinZoom are returned.
    /// </summary>
    private static double NextZoomStep(double z, int dir)
    {
        if (dir > 0) return Steps.FirstOrDefault(s => s > z + 0.001, MaxZoom);
        return Steps.LastOrDefault(s => s < z - 0.001, MinZoom);
    }

    /// <summary>
    /// The margin around the page stack, smaller in touch mode to leave more room for the pages.
    /// </summary>
    private double EdgeMargin => TouchMode ? 10 : PageMargin;

    /// <summary>
    /// Returns the unchanged zoom while there are no pages or no measured viewport. FitWidth uses
    /// the widest page so every page fits across; the other fit mode uses the current page and the
    /// smaller of its width and height ratios. Example: viewport 1000 wide and margin 28 give 944
    /// DIP; a widest page of 612 pt is 816 DIP at zoom 1, so the zoom becomes 944 / 816 ≈ 1.157.
    /// </summary>
    private double ComputeFitZoom()
    {
        if (_session == null || _session.Pages.Count == 0 || _viewport.Width <= 0) return _zoom;
        // The floor of 50 keeps a tiny viewport from producing a zero or negative zoom.
        double availW = Math.Max(50, _viewport.Width - 2 * EdgeMargin);
        double availH = Math.Max(50, _viewport.Height - 2 * EdgeMargin);
        var current = _session.Pages[Math.Clamp(_currentPage, 0, _session.Pages.Count - 1)];
        double maxW = _session.Pages.Max(p => p.DisplaySize.W);
        if (_zoomMode == ZoomMode.FitWidth)
            return Math.Clamp(availW / (maxW * DipPerPt), MinZoom, MaxZoom);
        var (pw, ph) = current.DisplaySize;
        return Math.Clamp(Math.Min(availW / (pw * DipPerPt), availH / (ph * DipPerPt)), MinZoom, MaxZoom);
    }

    /// <summary>
    /// Keeps the document point under the anchor in place: it finds the slot under the anchor and
    /// the anchor's fractional position inside it, relays out at the new zoom and sets the offset
    /// so the same fraction of the same slot lies under the anchor again. Example: the anchor at
    /// 200 DIP down the viewport, 30 % down slot 2; after the relayout the offset becomes slot2.Y +
    /// 0.3 × slot2.Height − 200.
    /// </summary>
    private void ApplyZoom(double zoom, Point? anchorInView)
    {
        // Without a session only the value is stored; the next session assignment relays out with
        // it.
        if (_session == null) { _zoom = zoom; ZoomChanged?.Invoke(this, EventArgs.Empty); return; }
        // The slots must still describe the old zoom when the anchor's relative position is read.
        EnsureLayout();
        var anchor = anchorInView ?? new Point(_viewport.Width / 2, _viewport.Height / 2);
        var docPoint = new Point(anchor.X + _offset.X, anchor.Y + _offset.Y);
        // SlotIndexAt returns -1 only when there are no slots; then the offset is left to
        // ClampOffset alone.
        int idx = SlotIndexAt(docPoint.Y);
        double relX = 0.5, relY = 0;
        if (idx >= 0)
        {
            var r = _slots[idx].Slot;
            relX = (docPoint.X - r.X) / r.Width;
            relY = (docPoint.Y - r.Y) / r.Height;
        }
        _zoom = zoom;
        _layoutDirty = true;
        EnsureLayout();
        if (idx >= 0)
        {
            var r = _slots[idx].Slot;
            _offset = new Vector(r.X + relX * r.Width - anchor.X, r.Y + relY * r.Height - anchor.Y);
        }
        ClampOffset();
        // Realized views switch scale at once; their new bitmaps come after the render debounce.
        foreach (var v in _views.Values) v.UpdateTransform(ScaleFactor);
        InvalidateMeasure();
        ScheduleRender();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
        ScrollChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Lays out all pages top to bottom: each is scaled, rounded to whole DIP and centred in an
    /// extent at least as wide as the viewport. Example at scale 1.333 with two 612×792 pt pages,
    /// viewport width 1000, margin 28 and gap 20: each slot is 816×1056, extentW = max(1000, 872) =
    /// 1000 and x = 92; the slots start at y 28 and 1104, and the extent height is 2180 − 20 + 28 =
    /// 2188.
    /// </summary>
    private void EnsureLayout()
    {
        if (!_layoutDirty) return;
        // The flag is cleared before the rebuild, so calls nested inside see a layout in progress
        // as current.
        _layoutDirty = false;
        _slots.Clear();
        if (_session == null) { _extent = new Size(0, 0); return; }
        double s = ScaleFactor;
        double maxW = _session.Pages.Count == 0 ? 0 : _session.Pages.Max(p => p.DisplaySize.W) * s;
        double extentW = Math.Max(_viewport.Width, maxW + 2 * EdgeMargin);
        double y = EdgeMargin;
        double gap = TouchMode ? 12 : Gap;
        foreach (var page in _session.Pages)
        {
            var (pw, ph) = page.DisplaySize;
            double w = Math.Round(pw * s), h = Math.Round(ph * s);
            double x = Math.Round((extentW - w) / 2);
            _slots.Add((page, new Rect(x, Math.Round(y), w, h)));
            y += h + gap;
        }
        // Removes the gap after the last page and adds the bottom margin; Max guards the empty
        // case.
        _extent = new Size(extentW, Math.Max(0, y - gap + EdgeMargin));
    }

    /// <summary>
    /// Binary search for the first slot whose bottom plus 10 is at or below docY. Points in a gap
    /// up to 10 DIP under a page belong to that page, and points below the last slot return the
    /// last index. With slots 28–1084 and 1104–2160, docY 1090 gives 0 and docY 1100 gives 1.
    /// Returns -1 only when no slots exist.
    /// </summary>
    private int SlotIndexAt(double docY)
    {
        if (_slots.Count == 0) return -1;
        int lo = 0, hi = _slots.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_slots[mid].Slot.Bottom + gapHalf() < docY) lo = mid + 1; else hi = mid;
        }
        return lo;
        static double gapHalf() => 10;
    }

    /// <summary>
    /// Finds the slot by reference with a linear scan. A page that is not laid out yields an empty
    /// rectangle, which callers detect by Width &lt;= 0.
    /// </summary>
    public Rect SlotOf(PageEntry page)
    {
        EnsureLayout();
        foreach (var (p, s) in _slots)
            if (ReferenceEquals(p, page)) return s;
        return default;
    }

    // ------------------------------------------------------------------ layout & virtualization
    protected override Size MeasureOverride(Size availableSize)
    {
        // An infinite available size, as inside a scrolling container, is replaced by 1000×800 so
        // the layout has a finite viewport.
        var a = new Size(double.IsInfinity(availableSize.Width) ? 1000 : availableSize.Width,
                         double.IsInfinity(availableSize.Height) ? 800 : availableSize.Height);
        // Refitting and relayout happen only when the available size actually changes.
        if (a != _viewport)
        {
            bool widthChanged = Math.Abs(a.Width - _viewport.Width) > 0.5;
            _viewport = a;
            if (_zoomMode != ZoomMode.Custom && _session != null)
            {
                var fit = ComputeFitZoom();
                // The small threshold ignores rounding noise so a resize that leaves the fit
                // unchanged does not re-render.
                if (Math.Abs(fit - _zoom) > 0.0005)
                {
                    _zoom = fit;
                    foreach (var v in _views.Values) v.UpdateTransform(ScaleFactor);
                    ScheduleRender();
                    // ZoomChanged is posted, so its handlers run after this measure pass and not
                    // inside it.
                    Dispatcher.UIThread.Post(() => ZoomChanged?.Invoke(this, EventArgs.Empty));
                }
            }
            // Slot positions depend only on width and zoom, so in Custom mode a change of height
            // alone keeps the old slots.
            if (widthChanged || _zoomMode != ZoomMode.Custom) _layoutDirty = true;
        }
        // Order matters: the slots must exist before the offset is clamped to the new extent, and
        // Realize reads both.
        EnsureLayout();
        ClampOffset();
        Realize();
        foreach (var (page, view) in _views)
        {
            var slot = SlotOf(page);
            // Views are measured at their slot size; views without a slot get a zero size.
            view.Measure(slot.Width <= 0 ? new Size(0, 0) : slot.Size);
        }
        var state = (_extent, _viewport, _offset);
        // ScrollChanged is posted only when extent, viewport or offset differ from the last posted
        // values.
        if (state != _lastScrollState)
        {
            _lastScrollState = state;
            Dispatcher.UIThread.Post(() => ScrollChanged?.Invoke(this, EventArgs.Empty));
        }
        return a;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Scrolling only moves views: each is arranged at its slot minus the offset. The current
        // page and a render request follow every arrange.
        EnsureLayout();
        foreach (var (page, view) in _views)
        {
            var slot = SlotOf(page);
            if (slot.Width <= 0) continue;
            view.Arrange(new Rect(slot.X - _offset.X, slot.Y - _offset.Y, slot.Width, slot.Height));
        }
        UpdateCurrentPage();
        ScheduleRender();
        return finalSize;
    }

    /// <summary>
    /// Keeps a view for each page overlapping a band from 0.6 viewport heights above the top to 1.6
    /// viewport heights below it, i.e. one extra 0.6 viewport on each side. With viewport height
    /// 800 at offset 2000 the band is 1520–3280.
    /// </summary>
    private void Realize()
    {
        if (_session == null) return;
        double top = _offset.Y - _viewport.Height * 0.6;
        double bottom = _offset.Y + _viewport.Height * 1.6;
        var wanted = new HashSet<PageEntry>();
        // The scan starts at the slot covering the band's top and stops at the first slot below
        // the band, since slots are ordered by Y.
        for (int i = Math.Max(0, SlotIndexAt(top)); i < _slots.Count; i++)
        {
            var (page, slot) = _slots[i];
            if (slot.Top > bottom) break;
            if (slot.Bottom >= top) wanted.Add(page);
        }
        foreach (var (page, view) in _views.ToList())
        {
            // A view outside the band survives while it holds keyboard focus, hosts the inline
            // text editor or is the page of a running drag, so those controls and gestures are not
            // torn down mid-use.
            if (!wanted.Contains(page) && !view.IsKeyboardFocusWithin && _editingView != view)
            {
                if (_dragView != view || _drag == DragKind.None)
                {
                    view.Release();
                    Children.Remove(view);
                    _views.Remove(page);
                }
            }
        }
        foreach (var page in wanted)
        {
            if (_views.ContainsKey(page)) continue;
            // New views get the current scale before they join the visual children.
            var v = new PageView(this, page);
            v.UpdateTransform(ScaleFactor);
            _views[page] = v;
            Children.Add(v);
        }
    }

    public PageView? ViewFor(PageEntry page) => _views.TryGetValue(page, out var v) ? v : null;
    public IEnumerable<PageView> Views => _views.Values;

    // ------------------------------------------------------------------ rendering pipeline
    private void ScheduleRender()
    {
        // An already running timer is not restarted, so the render fires 110 ms after the first
        // request of a burst.
        if (!_renderTimer.IsEnabled) _renderTimer.Start();
    }

    private void RequestRenders(bool force)
    {
        // Priority values grow with the distance of a slot's centre from the viewport centre;
        // pages outside the viewport get 100 000 added, so every visible page gets a smaller value
        // than any off-screen one.
        double center = _offset.Y + _viewport.Height / 2;
        var viewportRect = new Rect(_offset.X, _offset.Y, _viewport.Width, _viewport.Height);
        foreach (var (page, view) in _views)
        {
            var slot = SlotOf(page);
            if (slot.Width <= 0) continue;
            double dist = Math.Abs((slot.Top + slot.Bottom) / 2 - center);
            bool visible = slot.Intersects(viewportRect);
            double priority = (visible ? 0 : 100_000) + dist;
            // Every realized page, visible or not, gets a request at its slot size; force comes
            // from the timer tick.
            view.RequestRender(slot.Size, priority, force);
            if (visible)
            {
                var inter = slot.Intersect(viewportRect);
                // The visible part is passed in slot-local coordinates, with a priority value 0.5
                // below the whole page's.
                view.UpdateVisibleRect(new Rect(inter.X - slot.X, inter.Y - slot.Y, inter.Width, inter.Height), priority - 0.5);
            }
        }
    }

    // ------------------------------------------------------------------ navigation
    public int CurrentPageIndex => _currentPage;

    private void UpdateCurrentPage()
    {
        if (_session == null || _slots.Count == 0) return;
        double focusY = _offset.Y + Math.Min(_viewport.Height * 0.35, 260);
        int idx = SlotIndexAt(focusY);
        if (_offset.Y + _viewport.Height >= _extent.Height - 2) idx = _slots.Count - 1;
        if (idx != _currentPage)
        {
            _currentPage = idx;
            CurrentPageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Scrolls the slot's top to 10 DIP below the viewport top. With userY, that value goes through
    /// Geometry.PointToPage and PageToDisplay, is scaled, and lands 40 DIP below the top. The
    /// current page is set directly and the event always fires, even if the index is unchanged.
    /// </summary>
    public void GoToPage(int index, double? userY = null)
    {
        if (_session == null || index < 0 || index >= _session.Pages.Count) return;
        EnsureLayout();
        var slot = _slots[index].Slot;
        double target = slot.Top - 10;
        if (userY != null)
        {
            var page = _session.Pages[index];
            var (_, ty) = page.Geometry.PointToPage(0, userY.Value);
            var (_, by) = page.PageToDisplay.Transform(0, ty);
            target = slot.Top + by * ScaleFactor - 40;
        }
        SetVerticalOffset(target);
        _currentPage = index;
        CurrentPageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Maps the rectangle's two corners through PageToDisplay and the scale, then builds an ordered
    /// rectangle with Min and Abs because the mapped corners need not stay top-left and
    /// bottom-right. The result is shifted by the slot origin into document coordinates.
    /// </summary>
    public void RevealPageRect(PageEntry page, RectD rect)
    {
        EnsureLayout();
        var slot = SlotOf(page);
        if (slot.Width <= 0) return;
        var m = page.PageToDisplay.Then(Matrix2D.Scale(ScaleFactor, ScaleFactor));
        var (x1, y1) = m.Transform(rect.X, rect.Y);
        var (x2, y2) = m.Transform(rect.Right, rect.Bottom);
        var docRect = new Rect(slot.X + Math.Min(x1, x2), slot.Y + Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        RevealDocRect(docRect);
    }

    /// <summary>
    /// Scrolls as little as possible. Vertically, a rectangle whose top is above or within margin/2
    /// of the top edge is placed margin below it; with margin 60, offset 1000 and a top at 1020,
    /// 1020 &lt; 1030 so the offset becomes 960. Horizontally the view moves only when the
    /// rectangle actually leaves the viewport.
    /// </summary>
    private void RevealDocRect(Rect docRect)
    {
        double margin = TouchMode ? 30 : 60;
        double y = _offset.Y, x = _offset.X;
        if (docRect.Top < _offset.Y + margin / 2) y = docRect.Top - margin;
        else if (docRect.Bottom > _offset.Y + _viewport.Height - margin / 2) y = docRect.Bottom - _viewport.Height + margin;
        if (docRect.Left < _offset.X) x = docRect.Left - margin;
        else if (docRect.Right > _offset.X + _viewport.Width) x = docRect.Right - _viewport.Width + margin;
        if (y != _offset.Y) SetVerticalOffset(y);
        if (x != _offset.X) SetHorizontalOffset(x);
    }

    /// <summary>
    /// Maps the element's bounds into this panel's coordinates as an axis-aligned box, adds the
    /// scroll offset to get document coordinates and reveals them. Nothing happens when the element
    /// has no transform to this panel.
    /// </summary>
    public void EnsureVisible(Control element)
    {
        var tr = element.TransformToVisual(this);
        if (tr == null) return;
        var local = new Rect(element.Bounds.Size);
        var o = local.TransformToAABB(tr.Value);
        RevealDocRect(new Rect(o.X + _offset.X, o.Y + _offset.Y, o.Width, o.Height));
    }

    // ------------------------------------------------------------------ scrolling
    public Size Extent => _extent;
    public Size Viewport => _viewport;
    public Vector Offset => _offset;

    /// <summary>
    /// Max(0, …) pins the offset at 0 on an axis where the extent is smaller than the viewport.
    /// </summary>
    private void ClampOffset()
    {
        double maxX = Math.Max(0, _extent.Width - _viewport.Width);
        double maxY = Math.Max(0, _extent.Height - _viewport.Height);
        _offset = new Vector(Math.Clamp(_offset.X, 0, maxX), Math.Clamp(_offset.Y, 0, maxY));
    }

    /// <summary>
    /// A vertical change alters which pages are realized, so measure runs as well as arrange; no
    /// events fire when clamping leaves the offset unchanged.
    /// </summary>
    public void SetVerticalOffset(double offset)
    {
        var previous = _offset;
        _offset = new Vector(_offset.X, offset);
        ClampOffset();
        if (previous == _offset) return;
        InvalidateMeasure();
        InvalidateArrange();
        ScrollChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Realize depends only on Y, so a horizontal change needs just a new arrange.
    /// </summary>
    public void SetHorizontalOffset(double offset)
    {
        var previous = _offset;
        _offset = new Vector(offset, _offset.Y);
        ClampOffset();
        if (previous == _offset) return;
        InvalidateArrange();
        ScrollChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the delta actually applied after clamping; OnKinetic treats a near-zero result as
    /// reaching the document edge.
    /// </summary>
    public Vector ScrollBy(double dx, double dy)
    {
        var before = _offset;
        _offset = new Vector(_offset.X + dx, _offset.Y + dy);
        ClampOffset();
        if (before != _offset)
        {
            InvalidateMeasure();
            InvalidateArrange();
            ScrollChanged?.Invoke(this, EventArgs.Empty);
        }
        return _offset - before;
    }

    /// <summary>
    /// A page step is the viewport height minus one LineStep, at least LineStep, so 48 DIP stay
    /// visible: an 800 DIP viewport moves by 752.
    /// </summary>
    public void PageUp() => SetVerticalOffset(_offset.Y - Math.Max(LineStep, _viewport.Height - LineStep));
    public void PageDown() => SetVerticalOffset(_offset.Y + Math.Max(LineStep, _viewport.Height - LineStep));
    public void ScrollToTop() => SetVerticalOffset(0);
    /// <summary>
    /// double.MaxValue is clamped by ClampOffset to the largest offset.
    /// </summary>
    public void ScrollToBottom() => SetVerticalOffset(double.MaxValue);

    private const double LineStep = 48;

    // Wheel: plain = scroll, Ctrl = zoom (anchored at cursor), Shift = horizontal.
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (e.Handled) return;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Nonlinear input: one notch changes the zoom by 12 %, no matter how many points the wheel reports.
            var pos = e.GetPosition(this);
            double factor = e.Delta.Y > 0 ? 1.12 : 1 / 1.12;
            SetZoom(_zoom * factor, pos);
            e.Handled = true;
            return;
        }
        // Each wheel unit scrolls 60 DIP; a positive Delta.Y moves toward the top. With Shift the
        // vertical wheel scrolls horizontally.
        double dy = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 0 : -e.Delta.Y * 60;
        double dx = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -e.Delta.Y * 60 : -e.Delta.X * 60;
        ScrollBy(dx, dy);
        e.Handled = true;
    }

    // ------------------------------------------------------------------ clipboard & keyboard commands
    private IClipboard? Clipboard => TopLevel.GetTopLevel(this)?.Clipboard;

    /// <summary>
    /// In design mode the selected widget goes: only that widget when its field has more than one,
    /// otherwise the whole field. Otherwise all unlocked selected objects are removed in one
    /// RemoveObjects call, and the selection is emptied in any case.
    /// </summary>
    public void DeleteSelection()
    {
        if (_session == null) return;
        if (_designMode && SelectedWidget != null)
        {
            var widget = SelectedWidget;
            var field = widget.Field;
            SelectWidget(null);
            if (field.Widgets.Count > 1)
            {
                // A group with several options loses only the selected option.
                var before = field.CaptureState();
                field.Widgets.Remove(widget);
                field.PropertiesChanged = true;
                _session.CommitFieldChange(field, before, "Option entfernen");
                return;
            }
            // DeleteFields is called with the whole field when it has no other widgets.
            _session.DeleteFields(new[] { field });
            return;
        }
        var removed = _selectedObjects.Where(s => !s.Object.Locked).Select(s => (s.Page, s.Object)).ToList();
        _selectedObjects.Clear();
        _session.RemoveObjects(removed);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Offsets are in page units. Each unlocked object is cloned before the move and committed on
    /// its own with a key built from its Id; a widget commits under its own key. Markup objects go
    /// through MoveTo, as everywhere in this class where an object moves.
    /// </summary>
    public void NudgeSelection(double dx, double dy)
    {
        if (_session == null) return;
        if (_designMode && SelectedWidget != null)
        {
            var before = SelectedWidget.Field.CaptureState();
            SelectedWidget.Bounds = SelectedWidget.Bounds.Offset(dx, dy);
            SelectedWidget.GeometryChanged = true;
            _session.CommitFieldChange(SelectedWidget.Field, before, "Feld verschieben", "nudge-field");
            return;
        }
        foreach (var selected in _selectedObjects.Where(x => !x.Object.Locked))
        {
            var before = selected.Object.Clone();
            var moved = selected.Object.Bounds.Offset(dx, dy);
            if (selected.Object is MarkupObject m) m.MoveTo(moved);
            else selected.Object.Bounds = moved;
            _session.CommitObjectChange(selected.Page, selected.Object, before, "Verschieben", "nudge-" + selected.Object.Id);
        }
        InvalidateAllAdorners();
    }

    public async Task CopySelectionAsync(bool cut = false)
    {
        // Text is copied only when no objects are selected; an object selection takes precedence.
        if (HasTextSelection && _selectedObjects.Count == 0)
        {
            string text = GetSelectedText();
            if (text.Length > 0)
            {
                try
                {
                    // A failing or missing system clipboard is ignored, and the status message is
                    // still reported.
                    if (Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
                }
                catch
                {
                    // The system clipboard is not available.
                }
                StatusMessage?.Invoke(this, $"{text.Length} Zeichen kopiert.");
            }
            return;
        }
        if (_selectedObjects.Count == 0) return;
        // Clones are stored so later edits of the originals do not change what gets pasted.
        _objectClipboard = _selectedObjects.Select(s => s.Object.Clone()).ToList();
        var texts = _selectedObjects.Select(s => s.Object).OfType<TextObject>().Select(t => t.Text).ToList();
        // The system clipboard gets the texts, or a marker, so a later paste can tell whether it still holds our copy.
        _objectClipboardText = texts.Count > 0 ? string.Join("\n", texts) : "SymeVel: " + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            if (Clipboard is { } clipboard) await clipboard.SetTextAsync(_objectClipboardText);
        }
        catch
        {
            // The system clipboard is not available.
        }
        // Cutting copies first; DeleteSelection then skips locked objects, so those are copied but
        // stay on the page.
        if (cut) DeleteSelection();
        StatusMessage?.Invoke(this, cut ? "Ausgeschnitten." : "Kopiert.");
    }

    /// <summary>
    /// Pastes onto the current page, clamped into range. Internal objects win while the system
    /// clipboard is unreadable or unchanged since the copy; otherwise the system text becomes a new
    /// text object. Exceptions are reported through StatusMessage.
    /// </summary>
    public async Task PasteAsync()
    {
        if (_session == null || _session.Pages.Count == 0) return;
        var page = _session.Pages[Math.Clamp(_currentPage, 0, _session.Pages.Count - 1)];
        string? systemText = null;
        try
        {
            if (Clipboard is { } clipboard) systemText = await clipboard.TryGetTextAsync();
        }
        catch
        {
            // The system clipboard is not available.
        }
        try
        {
            // Any other text on the system clipboard means the user copied something else
            // afterwards, so the objects are skipped in favour of that text.
            if (_objectClipboard.Count > 0 && (systemText == null || systemText == _objectClipboardText))
            {
                var pasted = _objectClipboard.Select(o =>
                {
                    var copy = o.Duplicate();
                    // Each copy moves 12 page units right and down and is clamped onto the target
                    // page.
                    var r = ClampToPage(copy.Bounds.Offset(12, 12), page);
                    if (copy is MarkupObject m) m.MoveTo(r);
                    else copy.Bounds = r;
                    return (Page: page, Object: copy);
                }).ToList();
                // The next paste lands offset from this one.
                _objectClipboard = pasted.Select(i => i.Object.Clone()).ToList();
                // The undo label names the object when a single one is pasted and gives the count
                // otherwise.
                _session.AddObjects(pasted, pasted.Count == 1 ? pasted[0].Object.DisplayName + " einfügen" : $"{pasted.Count} Objekte einfügen");
                _selectedObjects.Clear();
                foreach (var (p, o) in pasted) _selectedObjects.Add(new SelectedObject(p, o));
                InvalidateAllAdorners();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            var text = systemText?.TrimEnd();
            if (string.IsNullOrEmpty(text)) return;
            // A rotation counter to the page's, so the text reads upright: a page rotated by 90
            // gives 270.
            int rot = UprightRotation(page);
            var t = new TextObject { Text = text, FontFamily = Defaults.FontFamily, FontSize = Defaults.FontSize, Color = Defaults.TextColor, Rotation = rot };
            // The box is placed by BoundsFor from half the page width and a third of its height,
            // with a width of at most 360 or 70 % of the page and a height of one line at 1.4 ×
            // font size.
            t.Bounds = ClampToPage(EditObject.BoundsFor(page.Geometry.Width / 2, page.Geometry.Height / 3,
                Math.Min(360, page.Geometry.Width * 0.7), Defaults.FontSize * 1.4, rot), page);
            // FitTextHeight grows the box when the pasted text spans several lines.
            FitTextHeight(t);
            _session.AddObject(page, t, "Text einfügen");
            SelectObject(page, t);
        }
        catch (Exception ex)
        {
            StatusMessage?.Invoke(this, "Einfügen nicht möglich: " + ex.Message);
        }
    }

    /// <summary>
    /// In design mode the selected widget's field is cloned into a new field with a unique name and
    /// one widget, placed 6 units below the original and clamped to the page; the Options list is
    /// copied so both fields do not share it. Otherwise each selected object is duplicated 12 units
    /// down and right on its own page, and the copies become the selection.
    /// </summary>
    public void DuplicateSelection()
    {
        if (_session == null) return;
        if (_designMode && SelectedWidget != null)
        {
            var source = SelectedWidget.Field;
            var field = new FormField
            {
                Name = _session.Form.UniqueName(source.Name),
                Kind = source.Kind,
                Flags = source.Flags,
                Tooltip = source.Tooltip,
                Options = source.Options.ToList(),
                FontSize = source.FontSize,
                TextColor = source.TextColor,
                Align = source.Align,
                MaxLength = source.MaxLength,
                DateFormat = source.DateFormat,
                BorderColor = source.BorderColor,
                BackgroundColor = source.BackgroundColor
            };
            var original = SelectedWidget;
            var widget = new FormWidget(field, original.Page)
            {
                Bounds = ClampToPage(original.Bounds.Offset(0, original.Bounds.Height + 6), original.Page),
                ExportValue = original.ExportValue,
                Rotation = original.Rotation
            };
            field.Widgets.Add(widget);
            _session.AddField(field);
            SelectWidget(widget);
            return;
        }
        if (_selectedObjects.Count == 0) return;
        var copies = _selectedObjects.Select(s =>
        {
            var copy = s.Object.Duplicate();
            var r = ClampToPage(copy.Bounds.Offset(12, 12), s.Page);
            if (copy is MarkupObject m) m.MoveTo(r);
            else copy.Bounds = r;
            return (Page: s.Page, Object: copy);
        }).ToList();
        _session.AddObjects(copies, "Duplizieren");
        _selectedObjects.Clear();
        foreach (var (p, o) in copies) _selectedObjects.Add(new SelectedObject(p, o));
        InvalidateAllAdorners();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Selects every object of the current page, locked ones included, replacing the previous
    /// selection.
    /// </summary>
    public void SelectAllOnPage()
    {
        if (_session == null || _currentPage < 0 || _currentPage >= _session.Pages.Count) return;
        var page = _session.Pages[_currentPage];
        _selectedObjects.Clear();
        foreach (var o in page.Objects) _selectedObjects.Add(new SelectedObject(page, o));
        InvalidateAllAdorners();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Acts only when exactly one object is selected: text opens the inline editor, a note opens
    /// the note dialog.
    /// </summary>
    public void EditSelected()
    {
        if (_selectedObjects.Count != 1) return;
        var selected = _selectedObjects[0];
        if (selected.Object is TextObject t && ViewFor(selected.Page) is { } view)
        {
            BeginTextEdit(view, t, false);
            return;
        }
        if (selected.Object is NoteObject n) _ = EditNoteAsync(selected.Page, n);
    }

    /// <summary>
    /// Key commands are skipped while the inline editor is open or when a TextBox such as a field
    /// editor sent the key, so typing is not taken as a command.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || _session == null || _editor != null) return;
        if (e.Source is TextBox) return;
        // Meta counts as Ctrl for the shortcuts.
        bool ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        // Arrow keys nudge by 1 page unit, or by 10 with Shift.
        double step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1;
        bool selected = _selectedObjects.Count > 0 || (_designMode && SelectedWidget != null);
        // Keys not listed, and listed keys whose guard fails, reach the default branch and return
        // unhandled so they can bubble.
        switch (e.Key)
        {
            case Key.Delete or Key.Back when selected:
                DeleteSelection();
                break;
            case Key.Left when selected:
                NudgeSelection(-step, 0);
                break;
            case Key.Right when selected:
                NudgeSelection(step, 0);
                break;
            case Key.Up:
                if (selected) NudgeSelection(0, -step);
                else ScrollBy(0, -LineStep);
                break;
            case Key.Down:
                if (selected) NudgeSelection(0, step);
                else ScrollBy(0, LineStep);
                break;
            case Key.PageUp:
                PageUp();
                break;
            case Key.PageDown:
                PageDown();
                break;
            case Key.Home when !selected:
                GoToPage(0);
                break;
            case Key.End when !selected:
                GoToPage(_session.Pages.Count - 1);
                break;
            // Escape works in stages: first a running drag is cancelled, then selections are
            // cleared, and only then does the tool return to Select.
            case Key.Escape:
                if (_drag != DragKind.None) CancelDrag();
                else if (selected || HasTextSelection) { ClearSelection(); ClearTextSelection(); }
                else if (_tool != ToolMode.Select) Tool = ToolMode.Select;
                break;
            case Key.Enter when _selectedObjects.Count == 1 && _selectedObjects[0].Object is TextObject:
                EditSelected();
                break;
            case Key.C when ctrl:
                _ = CopySelectionAsync();
                break;
            case Key.X when ctrl && selected:
                _ = CopySelectionAsync(cut: true);
                break;
            case Key.V when ctrl:
                _ = PasteAsync();
                break;
            case Key.D when ctrl && selected:
                DuplicateSelection();
                break;
            case Key.A when ctrl:
                SelectAllOnPage();
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Public wrappers around the same hit tests the pointer handlers use.
    /// </summary>
    public EditObject? ObjectAt(PageView view, Point p) => HitObject(view, p);
    public FormWidget? WidgetAt(PageView view, Point p) => HitWidget(view, p);

    // ------------------------------------------------------------------ tools & input
    public event EventHandler? SelectionChanged;
    public event EventHandler<string>? StatusMessage;
    public event EventHandler<FormWidget>? SignatureFieldClicked;
    /// <summary>
    /// Fires when the tool switches back to the selection arrow on its own – the last click
    /// or drag of a creation tool was completed. Lets the host deactivate the corresponding
    /// ribbon button.
    /// </summary>
    public event EventHandler? ToolChanged;
    /// <summary>
    /// Fires when the user requests a context menu on a page – right-click on a device with a
    /// mouse, and press-and-hold for touch and pen. Arguments: the view, the
    /// position in page coordinates and the same position in document coordinates (for placing
    /// flyouts).
    /// </summary>
    public event EventHandler<(PageView View, Point Page, Point Doc)>? PageContextRequested;
    /// <summary>
    /// The armed tool; changes go through the Tool setter so drags, editors and selections are
    /// reset.
    /// </summary>
    private ToolMode _tool = ToolMode.Select;
    private bool _designMode;
    private bool _highlightFields = true;
    /// <summary>
    /// Object selection; every entry names its page. It never holds the same object twice and is
    /// emptied whenever a widget is selected.
    /// </summary>
    private readonly List<SelectedObject> _selectedObjects = new();

    // Drag state
    private enum DragKind { None, Move, Resize, LineEnd, MoveWidget, ResizeWidget, Create, Ink, TextSelect, RubberBand, Pan, Pinch, TouchPending }
    /// <summary>
    /// State of the pointer gesture: None when idle, TouchPending while a finger is down but not
    /// yet moved, Pinch while two fingers zoom, and one kind per editing drag.
    /// </summary>
    private DragKind _drag = DragKind.None;
    /// <summary>
    /// Page the drag started on; null for a pinch and for pans that began in the gap between pages.
    /// </summary>
    private PageView? _dragView;
    /// <summary>
    /// Page coordinates; _dragLast follows every move so object moves apply incremental deltas.
    /// </summary>
    private Point _dragStart, _dragLast;
    private bool _dragMoved;
    /// <summary>
    /// 0–7 are box handles in the order of Handles, 100 and 101 the start and end of a line, -1
    /// none.
    /// </summary>
    private int _handle = -1;
    /// <summary>
    /// Clones of all selected objects taken when a drag starts; pointer-up commits against them and
    /// CancelDrag restores them.
    /// </summary>
    private readonly List<(SelectedObject Selected, EditObject Before)> _dragBefore = new();
    private FieldState? _widgetBefore;
    private RectD _widgetStartBounds;
    /// <summary>
    /// Points of the stroke being drawn, in page coordinates.
    /// </summary>
    private readonly List<Point> _ink = new();
    /// <summary>
    /// A pan is absolute: the offset is always start offset minus the pointer's total travel from
    /// _panStart in panel coordinates.
    /// </summary>
    private Point _panStart;
    private Vector _panOffsetStart;

    // Hover (preview of the armed tool)
    private PageView? _hoverView;
    private Point _hoverPoint;

    // Touch
    private readonly Dictionary<int, Point> _touches = new();
    /// <summary>
    /// Pointer captured for the running gesture, released by every path that ends one.
    /// </summary>
    private IPointer? _capture;
    /// <summary>
    /// True for any non-mouse pointer, pens included; it widens hit tolerances and drag thresholds.
    /// </summary>
    private bool _dragIsTouch;
    private double _pinchStartDistance, _pinchStartZoom;
    private Point _pinchCenter;
    /// <summary>
    /// Smoothed pan speed in DIP per 16 ms frame, which is also the kinetic timer's tick.
    /// </summary>
    private Vector _velocity;
    private DateTime _lastMoveTime;
    private DispatcherTimer? _kineticTimer;
    private DispatcherTimer? _longPressTimer;
    private Point _longPressPagePoint;
    private PageView? _longPressView;

    // Inline text editing
    private TextBox? _editor;
    private PageView? _editingView;
    private TextObject? _editingObj;
    private bool _editIsNew;

    /// <summary>
    /// Tunnel handlers with handledEventsToo see every touch before any child. Losing capture
    /// forgets that touch. The plain Pointer events only arrive when no page view handled them,
    /// i.e. in the gaps.
    /// </summary>
    private void InitInput()
    {
        AddHandler(PointerPressedEvent, OnTunnelPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerMovedEvent, OnTunnelMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnTunnelReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerCaptureLostEvent, (_, e) => _touches.Remove(e.Pointer.Id), RoutingStrategies.Bubble, handledEventsToo: true);
        PointerPressed += OnBackgroundPressed;
        PointerMoved += OnBackgroundMoved;
        PointerReleased += OnBackgroundReleased;
    }

    /// <summary>
    /// Changing the tool cancels the drag, commits any inline edit and keeps the text selection
    /// only for tools that can mark it up. Objects stay selected only in Select, and a widget stays
    /// selected for field tools and Select.
    /// </summary>
    public ToolMode Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            CancelDrag();
            EndTextEdit(commit: true);
            _tool = value;
            if (value != ToolMode.TextSelect && !ToolInfo.IsMarkup(value))
                ClearTextSelection();
            if (value != ToolMode.Select) _selectedObjects.Clear();
            if (!ToolInfo.IsFieldTool(value) && value != ToolMode.Select) SelectedWidget = null;
            InvalidateAllAdorners();
            UpdateCursor();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            ToolChanged?.Invoke(this, EventArgs.Empty);
            StatusMessage?.Invoke(this, ToolInfo.Hint(value, TouchMode));
        }
    }

    /// <summary>
    /// Switching design mode clears all selections. Leaving it with a field tool armed sets the
    /// field directly, so no tool hint is shown, but ToolChanged still fires.
    /// </summary>
    public bool DesignMode
    {
        get => _designMode;
        set
        {
            if (_designMode == value) return;
            EndTextEdit(commit: true);
            _designMode = value;
            _selectedObjects.Clear();
            SelectedWidget = null;
            if (!value && ToolInfo.IsFieldTool(_tool)) _tool = ToolMode.Select;
            RefreshFields();
            InvalidateAllAdorners();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            ToolChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool HighlightFields
    {
        get => _highlightFields;
        // SyncFields(null) is called on every realized view so each updates its field controls.
        set { _highlightFields = value; foreach (var v in _views.Values) v.SyncFields(null); }
    }

    public IReadOnlyList<SelectedObject> SelectedObjects => _selectedObjects;
    public bool HasSelection => _selectedObjects.Count > 0 || SelectedWidget != null;
    /// <summary>
    /// Set only through SelectWidget, ClearSelection and the session handlers in this class.
    /// </summary>
    public FormWidget? SelectedWidget { get; private set; }

    public void ClearSelection()
    {
        // Returns early so no adorners are redrawn and no event fires when nothing was selected.
        if (_selectedObjects.Count == 0 && SelectedWidget == null) return;
        _selectedObjects.Clear();
        SelectedWidget = null;
        InvalidateAllAdorners();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Without add the selection is replaced; an object already selected is not added twice,
    /// compared by reference. Object and widget selection are exclusive, so the widget selection is
    /// cleared.
    /// </summary>
    public void SelectObject(PageEntry page, EditObject obj, bool add = false)
    {
        if (!add) _selectedObjects.Clear();
        if (!_selectedObjects.Any(s => ReferenceEquals(s.Object, obj)))
            _selectedObjects.Add(new SelectedObject(page, obj));
        SelectedWidget = null;
        InvalidateAllAdorners();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Passing null deselects; SelectionChanged fires even when the same widget is selected again.
    /// </summary>
    public void SelectWidget(FormWidget? w)
    {
        SelectedWidget = w;
        _selectedObjects.Clear();
        foreach (var v in _views.Values) v.InvalidateAdorner();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void InvalidateAllAdorners()
    {
        foreach (var v in _views.Values) v.InvalidateAdorner();
    }

    /// <summary>
    /// Moves focus to the next widget of the form, with a scroll of the viewport if need be, and
    /// stops at the end of the document (Tab in the form filler).
    /// </summary>
    public void FocusNextField(FormWidget current)
    {
        // Candidate widgets are visible, editable and on a page of the session, ordered by page,
        // then by Y rounded to 4-unit rows, then by X. Widgets at Y 100 and 101 both fall in row
        // 25 and are ordered left to right.
        if (_session == null) return;
        var widgets = _session.ActiveFields
            .SelectMany(f => f.Widgets)
            .Where(w => !w.IsHidden && !w.Field.IsReadOnly && _session.Contains(w.Page))
            .OrderBy(w => _session.IndexOf(w.Page)).ThenBy(w => Math.Round(w.Bounds.Y / 4)).ThenBy(w => w.Bounds.X)
            .ToList();
        int i = widgets.IndexOf(current);
        // When the current widget is not found or is the last one, focus returns to this panel.
        if (i < 0 || i + 1 >= widgets.Count) { Focus(); return; }
        FocusWidget(widgets[i + 1]);
    }

    public void FocusWidget(FormWidget w)
    {
        // The pattern is true when there is no session or the page is not in it.
        if (_session?.IndexOf(w.Page) is not >= 0) return;
        // The page is revealed first so its view gets realized.
        RevealPageRect(w.Page, w.Bounds);
        // Focus is posted at Background priority, after the layout pass triggered by the reveal
        // has created the page's field editors.
        Dispatcher.UIThread.Post(() =>
        {
            var view = ViewFor(w.Page);
            var editor = view?.FieldElements.FirstOrDefault(e => e is IFieldEditor fe && ReferenceEquals(fe.Widget, w));
            // A date editor receives focus on its inner box through FocusBox; other editors are
            // focused directly.
            if (editor is DateFieldEditor de) de.FocusBox();
            else editor?.Focus();
        }, DispatcherPriority.Background);
    }

    // ---------- search results & text selection ----------
    private IReadOnlyList<SearchHit> _searchHits = Array.Empty<SearchHit>();
    private SearchHit? _currentHit;
    /// <summary>
    /// An inclusive character range in the page text, with From &lt;= To.
    /// </summary>
    private (PageEntry Page, int From, int To)? _textSelection;
    /// <summary>
    /// Character where the text drag began; the selection extends from it in either direction.
    /// </summary>
    private int _textAnchor;
    private static readonly IBrush HitBrush = new ImmutableSolidColorBrush(Color.FromArgb(80, 255, 212, 0));
    private static readonly IBrush CurrentHitBrush = new ImmutableSolidColorBrush(Color.FromArgb(128, 255, 138, 0));
    private static readonly IBrush SelectionBrush = new ImmutableSolidColorBrush(Color.FromArgb(85, 0, 140, 255));

    /// <summary>
    /// Stores the hits, redraws highlights on every realized page and reveals the union of the
    /// current hit's rectangles.
    /// </summary>
    public void SetSearchResults(IReadOnlyList<SearchHit> hits, SearchHit? current)
    {
        _searchHits = hits;
        _currentHit = current;
        foreach (var v in _views.Values) v.InvalidateHighlights();
        if (current is { Rects.Count: > 0 })
        {
            var union = current.Rects[0];
            foreach (var r in current.Rects.Skip(1)) union = union.Union(r);
            RevealPageRect(current.Page, union);
        }
    }

    public void ClearTextSelection()
    {
        if (_textSelection is not { } sel) return;
        _textSelection = null;
        ViewFor(sel.Page)?.InvalidateHighlights();
    }

    public bool HasTextSelection => _textSelection != null;

    /// <summary>
    /// The range is inclusive and clamped into the page text, and CRLF becomes LF: From 3 To 7
    /// yields 5 characters. An empty selection or missing session yields "".
    /// </summary>
    public string GetSelectedText()
    {
        if (_textSelection is not { } sel || _session == null) return "";
        var (page, from, to) = sel;
        var text = _session.GetPageText(page);
        int a = Math.Clamp(from, 0, text.Length), b = Math.Clamp(to, 0, text.Length - 1);
        if (b < a) return "";
        return text.Text[a..(b + 1)].Replace("\r\n", "\n");
    }

    /// <summary>
    /// Creates one markup object with one rectangle per text line of the selection and their union
    /// as bounds. Highlight takes its colour from Defaults, the other kinds use fixed colours, and
    /// the selection is cleared afterwards.
    /// </summary>
    public void MarkupSelection(MarkupKind kind)
    {
        if (_textSelection is not { } sel || _session == null) return;
        var (page, from, to) = sel;
        var lines = _session.GetPageText(page).GetLineRects(from, to - from + 1);
        if (lines.Count == 0) return;
        var bounds = lines.Aggregate((a, b) => a.Union(b));
        var annot = new MarkupObject
        {
            Kind = kind,
            Color = kind == MarkupKind.Highlight ? Defaults.HighlightColor
                  : kind == MarkupKind.Underline ? 0x2563EBu : 0xDC2626u,
            Rects = lines,
            Bounds = bounds,
            MarkedText = GetSelectedText()
        };
        _session.AddObject(page, annot);
        ClearTextSelection();
    }

    // ---------- overlay drawing ----------
    public void DrawHighlights(PageView view, DrawingContext dc)
    {
        // Drawing happens in page units, so the width is divided by the view scale to stay about
        // 1.2 screen pixels at any zoom.
        var hitPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(255, 43, 214)), 1.2 / Math.Max(0.05, view.Scale));
        foreach (var hit in _searchHits)
        {
            if (!ReferenceEquals(hit.Page, view.Page)) continue;
            bool current = ReferenceEquals(hit, _currentHit);
            foreach (var r in hit.Rects)
                dc.DrawRectangle(current ? CurrentHitBrush : HitBrush, current ? hitPen : null, Av.ToRect(r.Inflate(0.6)));
        }
        if (_textSelection is { } sel && ReferenceEquals(sel.Page, view.Page) && _session != null)
        {
            var lines = _session.GetPageText(sel.Page).GetLineRects(sel.From, sel.To - sel.From + 1);
            foreach (var r in lines) dc.FillRectangle(SelectionBrush, Av.ToRect(r));
        }
        if (_session != null && !_designMode)
        {
            // Required fields without a value get a colored bar along the right edge of the widget,
            // which stays visible even with form highlighting off.
            foreach (var w in _session.WidgetsOn(view.Page))
            {
                var f = w.Field;
                // Check boxes, radio buttons and combo boxes never get the required bar.
                if (!f.IsRequired || w.IsHidden || f.IsReadOnly || f.Kind is FormFieldKind.CheckBox or
                    FormFieldKind.RadioButton or FormFieldKind.ComboBox) continue;
                if (!string.IsNullOrEmpty(f.Value)) continue;
                var b = w.Bounds;
                dc.FillRectangle(FieldEditorFactory.Required, new Rect(b.Right - 2.5, b.Y, 2.5, b.Height));
            }
        }
    }

    /// <summary>
    /// One screen pixel in page units. Fingers and pens get 2.4 times the mouse tolerance for hits.
    /// </summary>
    private double Px(PageView v) => 1d / Math.Max(0.05, v.Scale);
    /// <summary>
    /// At view scale 2 one screen pixel is 0.5 page units, so HitObject's tolerance is 2 units with
    /// a mouse and 4.8 with a finger or pen.
    /// </summary>
    private double TouchFactor => (_dragIsTouch || TouchMode) ? 2.4 : 1;

    private EditObject? HitObject(PageView view, Point p)
    {
        // Four screen pixels of tolerance around each object's bounds.
        double tol = 4 * Px(view) * TouchFactor;

        // Hit testing walks the z-order front to back. A markup object only counts when the point
        // actually hits one of its lines, so its wide bounding box does not block objects beneath.
        for (int i = view.Page.Objects.Count - 1; i >= 0; i--)
        {
            var o = view.Page.Objects[i];
            var hit = o.Bounds.Inflate(tol);
            if (o is MarkupObject m
                ? m.Rects.Any(r => r.Inflate(tol).Contains(p.X, p.Y))
                : hit.Contains(p.X, p.Y))
                return o;
        }
        return null;
    }

    /// <summary>
    /// Returns the topmost widget whose bounds, inflated by 3 screen pixels, contain the point;
    /// later widgets in WidgetsOn count as on top.
    /// </summary>
    private FormWidget? HitWidget(PageView view, Point p)
    {
        if (_session == null) return null;
        double tol = 3 * Px(view) * TouchFactor;
        return Enumerable.Reverse(_session.WidgetsOn(view.Page)).FirstOrDefault(w => w.Bounds.Inflate(tol).Contains(p.X, p.Y));
    }

    /// <summary>
    /// Handle order runs clockwise from the top-left corner and matches the handle numbers of
    /// ResizeRect and HitHandle.
    /// </summary>
    private static IEnumerable<Point> Handles(RectD b) => new[]
    {
        new Point(b.X, b.Y), new Point(b.CenterX, b.Y), new Point(b.Right, b.Y), new Point(b.Right, b.CenterY),
        new Point(b.Right, b.Bottom), new Point(b.CenterX, b.Bottom), new Point(b.X, b.Bottom), new Point(b.X, b.CenterY)
    };

    /// <summary>
    /// Start and End are fractions of the shape's local size mapped through LocalToPage: Start
    /// (0.1, 0.5) in a 200×40 box is local (20, 20) before the transform.
    /// </summary>
    private static (Point A, Point B) LineEnds(ShapeObject s)
    {
        var (w, h) = s.LocalSize;
        var m = s.LocalToPage;
        var (ax, ay) = m.Transform(s.Start.X * w, s.Start.Y * h);
        var (bx, by) = m.Transform(s.End.X * w, s.End.Y * h);
        return (new Point(ax, ay), new Point(bx, by));
    }

    private static bool IsLine(EditObject o) => o is ShapeObject { Kind: ShapeKind.Line or ShapeKind.Arrow };
    /// <summary>
    /// Locked objects, markup and notes get no handles and cannot be resized.
    /// </summary>
    private static bool CanResize(EditObject o) => !o.Locked && o is not (MarkupObject or NoteObject);

    private static double Dist(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// In design mode the first of the selected widget's handles within a square tolerance wins.
    /// Otherwise only a single resizable selection on this page has handles: lines test their ends
    /// with 1.3 × tolerance and return 100 or 101, boxes return the nearest handle by the larger
    /// axis distance. With tolerance 6 and handles at distances 4 and 5, the first one wins.
    /// </summary>
    private int HitHandle(PageView view, Point p)
    {
        double tol = 6 * Px(view) * TouchFactor;
        if (_designMode)
        {
            if (SelectedWidget == null || !ReferenceEquals(SelectedWidget.Page, view.Page)) return -1;
            int i = 0;
            foreach (var h in Handles(SelectedWidget.Bounds))
            {
                if (Math.Abs(h.X - p.X) <= tol && Math.Abs(h.Y - p.Y) <= tol) return i;
                i++;
            }
            return -1;
        }
        if (_selectedObjects.Count != 1 || !ReferenceEquals(_selectedObjects[0].Page, view.Page)) return -1;
        var obj = _selectedObjects[0].Object;
        if (!CanResize(obj)) return -1;
        if (IsLine(obj))
        {
            var (a, b) = LineEnds((ShapeObject)obj);
            if (Dist(a, p) <= tol * 1.3) return 100;
            if (Dist(b, p) <= tol * 1.3) return 101;
            return -1;
        }
        int idx = 0, best = -1;
        double bestDist = double.MaxValue;
        foreach (var h in Handles(obj.Bounds))
        {
            double d = Math.Max(Math.Abs(h.X - p.X), Math.Abs(h.Y - p.Y));
            if (d <= tol && d < bestDist) { best = idx; bestDist = d; }
            idx++;
        }
        return best;
    }

    // ------------------------------------------------------------------ input routing
    // Touch is tracked in the tunnel phase, before all child handlers – including inline field
    // editors, which would otherwise eat the two-finger gesture.
    private static bool IsTouch(PointerEventArgs e) => e.Pointer.Type == PointerType.Touch;

    private void OnTunnelPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only finger input is tracked here; mouse and pen go straight to the page handlers.
        if (!IsTouch(e)) return;
        StopKinetic();
        _touches[e.Pointer.Id] = e.GetPosition(this);
        if (_touches.Count == 2)
        {
            // A second finger cancels the pending long press.
            CancelLongPress();
            // Two fingers start a pinch: a running edit is cancelled without committing, zoom/pan instead.
            if (_drag is DragKind.Move or DragKind.Resize or DragKind.LineEnd or DragKind.Create or DragKind.Ink
                or DragKind.TextSelect or DragKind.RubberBand)
                CancelDrag();
            _drag = DragKind.Pinch;
            _dragView = null;
            var pts = _touches.Values.ToArray();
            // The start distance is floored at 10 DIP so the pinch ratio never divides by a tiny
            // value.
            _pinchStartDistance = Math.Max(10, Dist(pts[0], pts[1]));
            _pinchStartZoom = _zoom;
            _pinchCenter = new Point((pts[0].X + pts[1].X) / 2, (pts[0].Y + pts[1].Y) / 2);
            _capture = e.Pointer;
            // The pinch captures this panel so both fingers' moves arrive here.
            e.Pointer.Capture(this);
            e.Handled = true;
        }
        else if (_touches.Count > 2)
        {
            // A third or further finger is swallowed without changing the gesture.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Each move pans by the change of the two-finger centre and then zooms relative to the start
    /// distance, anchored at the new centre. Fingers that start 200 apart at zoom 1 and are now 300
    /// apart give zoom 1.5. Changes of 1 % or less are skipped to avoid re-layout on jitter.
    /// </summary>
    private void OnTunnelMoved(object? sender, PointerEventArgs e)
    {
        if (!IsTouch(e) || !_touches.ContainsKey(e.Pointer.Id)) return;
        var p = e.GetPosition(this);
        _touches[e.Pointer.Id] = p;
        if (_drag != DragKind.Pinch || _touches.Count < 2) return;
        var pts = _touches.Values.ToArray();
        double dist = Dist(pts[0], pts[1]);
        var center = new Point((pts[0].X + pts[1].X) / 2, (pts[0].Y + pts[1].Y) / 2);
        ScrollBy(_pinchCenter.X - center.X, _pinchCenter.Y - center.Y);
        _pinchCenter = center;
        double zoom = Math.Clamp(_pinchStartZoom * dist / _pinchStartDistance, MinZoom, MaxZoom);
        if (Math.Abs(zoom - _zoom) / _zoom > 0.01) SetZoom(zoom, center);
        e.Handled = true;
    }

    private void OnTunnelReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!IsTouch(e)) return;
        // The pinch ends only once every finger is lifted; with one left, OnTunnelMoved returns
        // early because fewer than two touches remain.
        _touches.Remove(e.Pointer.Id);
        if (_drag == DragKind.Pinch)
        {
            if (_touches.Count == 0) { _drag = DragKind.None; _capture?.Capture(null); _capture = null; }
            e.Handled = true;
        }
    }

    // ------------------------------------------------------------------ touch zooming & kinetics
    private void StartKinetic()
    {
        // A release slower than 1.5 DIP per frame on both axes does not fling.
        if (Math.Abs(_velocity.X) < 1.5 && Math.Abs(_velocity.Y) < 1.5) return;
        _kineticTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        // Removing before adding keeps exactly one subscription on the reused timer.
        _kineticTimer.Tick -= OnKinetic;
        _kineticTimer.Tick += OnKinetic;
        _kineticTimer.Start();
    }

    private void StopKinetic()
    {
        _kineticTimer?.Stop();
        _velocity = default;
    }

    private void OnKinetic(object? sender, EventArgs e)
    {
        // Speed decays by 5 % per 16 ms tick: 20 DIP per frame falls under 0.4 after 77 ticks,
        // about 1.2 seconds.
        _velocity *= 0.95;
        if (Math.Abs(_velocity.X) < 0.4 && Math.Abs(_velocity.Y) < 0.4)
        {
            StopKinetic();
            return;
        }
        var moved = ScrollBy(_velocity.X, _velocity.Y);
        // At the document edge: stop instead of decelerating silently into nowhere.
        if (Math.Abs(moved.X) < 0.01 && Math.Abs(moved.Y) < 0.01) StopKinetic();
    }

    // ------------------------------------------------------------------ touch: long press
    private void StartLongPress(PageView view, Point pagePoint)
    {
        // Remembers where the finger was held; the timer fires after 520 ms unless cancelled.
        _longPressView = view;
        _longPressPagePoint = pagePoint;
        _longPressTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(520) };
        // Stopping first restarts the countdown when a new press arrives while one is pending.
        _longPressTimer.Stop();
        _longPressTimer.Tick -= OnLongPress;
        _longPressTimer.Tick += OnLongPress;
        _longPressTimer.Start();
    }

    private void CancelLongPress() => _longPressTimer?.Stop();

    private void OnLongPress(object? sender, EventArgs e)
    {
        _longPressTimer?.Stop();
        // The held finger did not move: release the potential drag (nothing had been
        // modified – all destructive reactions wait for the actual movement) and show the
        // context menu for the held position.
        if (_drag is not (DragKind.Move or DragKind.TouchPending) || _dragMoved || _longPressView == null) return;
        var view = _longPressView;
        var p = _longPressPagePoint;
        _drag = DragKind.None;
        _dragBefore.Clear();
        _capture?.Capture(null);
        _capture = null;
        // The page point is converted to panel coordinates for placing flyouts; it falls back to
        // (0, 0) when the conversion fails.
        var doc = view.Overlay.TranslatePoint(p, this) ?? default;
        PageContextRequested?.Invoke(this, (view, p, doc));
    }

    /// <summary>
    /// Starts a gesture on a page according to the tool and what lies under the pointer: right
    /// click opens the context menu, middle button pans, and a left press or touch sets _drag plus
    /// the snapshots it needs. Any press that starts a gesture captures the pointer to the page
    /// overlay.
    /// </summary>
    internal void OnPagePointerDown(PageView view, PointerPressedEventArgs e)
    {
        if (_session == null || e.Handled) return;
        // Clicking into an open inline editor belongs to the editor — without this guard the
        // same gesture would create a new editor on top of it.
        if (_editor is { } ed && e.Source is Visual v && v.FindAncestorOfType<TextBox>(true) == ed) return;
        // A press anywhere else on a page first commits the open inline edit.
        if (_editor != null) EndTextEdit(commit: true);

        var pt = e.GetCurrentPoint(view.Overlay);
        var p = view.ToPage(e);
        if (pt.Properties.IsRightButtonPressed && !IsTouch(e))
        {
            // Right-click (PC): hand the gesture to the host for the context menu; do not
            // change the selection or start a drag.
            var doc = e.GetPosition(this);
            PageContextRequested?.Invoke(this, (view, p, doc));
            e.Handled = true;
            return;
        }
        if (pt.Properties.IsMiddleButtonPressed)
        {
            StartPan(e, view);
            e.Handled = true;
            return;
        }
        // Without a left button or touch, nothing starts.
        if (!pt.Properties.IsLeftButtonPressed && !IsTouch(e)) return;

        // Pens count as touch for tolerances and thresholds, but touch below is true only for
        // fingers, so a pen selects and drags like a mouse.
        _dragIsTouch = e.Pointer.Type != PointerType.Mouse;
        bool touch = e.Pointer.Type == PointerType.Touch;
        _dragView = view;
        _dragStart = _dragLast = p;
        _dragMoved = false;
        _handle = -1;
        _lastMoveTime = DateTime.UtcNow;
        _velocity = default;

        switch (_tool)
        {
            case ToolMode.Hand:
                StartPan(e, view);
                break;

            case ToolMode.Select:
                if (_designMode)
                {
                    _handle = HitHandle(view, p);
                    // Resizing needs both a handle hit and a selected widget; otherwise a widget
                    // under the pointer is selected and moved.
                    if (_handle >= 0 && SelectedWidget != null) BeginWidgetDrag(DragKind.ResizeWidget);
                    else
                    {
                        var widget = HitWidget(view, p);
                        if (widget != null) { SelectWidget(widget); BeginWidgetDrag(DragKind.MoveWidget); }
                        else
                        {
                            SelectWidget(null);
                            // A finger on empty space in design mode pans; a mouse there only
                            // deselects.
                            if (touch) StartPan(e, view);
                            else _drag = DragKind.None;
                        }
                    }
                }
                else
                {
                    _handle = HitHandle(view, p);
                    // Handle numbers of 100 and above are line ends; everything else resizes the
                    // box.
                    if (_handle >= 0) BeginObjectDrag(_handle >= 100 ? DragKind.LineEnd : DragKind.Resize);
                    else
                    {
                        var obj = HitObject(view, p);
                        if (obj != null)
                        {
                            if (e.ClickCount >= 2 && obj is TextObject t)
                            {
                                SelectObject(view.Page, obj);
                                BeginTextEdit(view, t, false);
                                e.Handled = true;
                                return;
                            }
                            if (e.ClickCount >= 2 && obj is NoteObject n)
                            {
                                SelectObject(view.Page, obj);
                                _ = EditNoteAsync(view.Page, n);
                                e.Handled = true;
                                return;
                            }
                            // Ctrl or Meta adds to the selection; clicking an object that is
                            // already selected with it removes that object instead.
                            bool add = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
                            if (add && _selectedObjects.Any(s => ReferenceEquals(s.Object, obj)))
                            {
                                _selectedObjects.RemoveAll(s => ReferenceEquals(s.Object, obj));
                                InvalidateAllAdorners();
                                SelectionChanged?.Invoke(this, EventArgs.Empty);
                                e.Handled = true;
                                return;
                            }
                            bool already = _selectedObjects.Any(s => ReferenceEquals(s.Object, obj));
                            if (!already) SelectObject(view.Page, obj, add);
                            // A finger on an already selected object drags it at once; on an
                            // unselected one it only selects.
                            if (touch && !already)
                            {
                                // First touch on an unselected object only selects it; moving the
                                // finger then pans.
                                _drag = DragKind.TouchPending;
                                StartLongPress(view, p);
                            }
                            else
                            {
                                BeginObjectDrag(DragKind.Move);
                                if (touch) StartLongPress(view, p);
                            }
                        }
                        else if (touch)
                        {
                            // A finger on empty page space waits: moving turns it into a pan, a
                            // tap clears the selection on release, and holding opens the context
                            // menu.
                            _drag = DragKind.TouchPending;
                            _panStart = e.GetPosition(this);
                            _panOffsetStart = Offset;
                            StartLongPress(view, p);
                        }
                        else
                        {
                            // A mouse press on empty space clears both selections and starts a
                            // rubber band.
                            ClearSelection();
                            ClearTextSelection();
                            _drag = DragKind.RubberBand;
                        }
                    }
                }
                break;

            case ToolMode.TextSelect or ToolMode.Highlight or ToolMode.Underline or ToolMode.StrikeOut:
            {
                // The nearest character counts only when its box, grown by 12 page units, contains
                // the point; otherwise markup tools draw an area and the text tool pans with a
                // finger or rubber-bands with a mouse.
                var text = _session.GetPageText(view.Page);
                int hit = text.Length > 0 ? text.Nearest(p.X, p.Y) : -1;
                ClearTextSelection();
                if (hit >= 0 && text.Boxes[hit].Inflate(12).Contains(p.X, p.Y))
                {
                    _textSelection = (view.Page, hit, hit);
                    _textAnchor = hit;
                    _drag = DragKind.TextSelect;
                }
                else if (_tool != ToolMode.TextSelect)
                {
                    _drag = DragKind.Create; // drawing the markup area (fallback)
                }
                else if (touch) StartPan(e, view);
                else _drag = DragKind.RubberBand;
                break;
            }

            case ToolMode.ReplaceText:
                // The replacement editor opens on the press itself; no drag follows.
                ReplaceTextAt(view, p);
                e.Handled = true;
                return;

            case ToolMode.Ink:
                _ink.Clear();
                _ink.Add(p);
                _drag = DragKind.Ink;
                break;

            default:
                _drag = DragKind.Create;
                break;
        }

        // Capturing to the page overlay keeps moves coming when the pointer leaves the page. Only
        // non-touch presses take keyboard focus.
        if (_drag != DragKind.None)
        {
            e.Handled = true;
            if (!touch) Focus();
            _capture = e.Pointer;
            e.Pointer.Capture(view.Overlay);
        }
    }

    private void StartPan(PointerEventArgs e, PageView? view)
    {
        // The view is null for pans started in the gap; move and release then go through the
        // background handlers.
        _drag = DragKind.Pan;
        _dragView = view;
        _panStart = e.GetPosition(this);
        _lastViewPoint = _panStart;
        _panOffsetStart = Offset;
        _lastMoveTime = DateTime.UtcNow;
        _velocity = default;
        if (e.Pointer.Type == PointerType.Mouse) Cursor = new Cursor(StandardCursorType.SizeAll);
    }

    private void BeginObjectDrag(DragKind kind)
    {
        // Every selected object is snapshotted, locked ones too; the move loop skips locked
        // objects itself.
        _drag = kind;
        _dragBefore.Clear();
        foreach (var s in _selectedObjects) _dragBefore.Add((s, s.Object.Clone()));
    }

    private void BeginWidgetDrag(DragKind kind)
    {
        // The widget's field state and start bounds are captured for the commit and for
        // CancelDrag.
        _drag = kind;
        if (SelectedWidget == null) return;
        _widgetBefore = SelectedWidget.Field.CaptureState();
        _widgetStartBounds = SelectedWidget.Bounds;
    }

    /// <summary>
    /// The speed sample is the step divided by the elapsed time, scaled to a 16 ms frame and
    /// blended 60 % new, 40 % old: 30 DIP in 10 ms gives a sample of 48 per frame. The elapsed time
    /// is floored at 1 ms. The offset itself comes from the total travel since the pan began.
    /// </summary>
    private void PanTo(Point viewPoint)
    {
        var now = DateTime.UtcNow;
        double dt = Math.Max(1, (now - _lastMoveTime).TotalMilliseconds);
        var step = _lastViewPoint - viewPoint;
        _velocity = _velocity * 0.4 + new Vector(step.X / dt * 16, step.Y / dt * 16) * 0.6;
        _lastMoveTime = now;
        _lastViewPoint = viewPoint;
        var delta = viewPoint - _panStart;
        SetHorizontalOffset(_panOffsetStart.X - delta.X);
        SetVerticalOffset(_panOffsetStart.Y - delta.Y);
    }

    /// <summary>
    /// Previous pointer position in panel coordinates, used only for the speed estimate.
    /// </summary>
    private Point _lastViewPoint;

    internal void OnPagePointerMove(PageView view, PointerEventArgs e)
    {
        // Without a drag, mouse moves only update hover previews and cursors.
        if (_drag == DragKind.None)
        {
            if (e.Pointer.Type == PointerType.Mouse) OnPageHover(view, e);
            return;
        }
        // A pinch is handled in the tunnel phase; only a pan may run without a page view.
        if (_drag == DragKind.Pinch || (_dragView == null && _drag != DragKind.Pan)) return;

        var p = view.ToPage(e);
        if (_drag == DragKind.Pan)
        {
            PanTo(e.GetPosition(this));
            e.Handled = true;
            return;
        }
        // Page-bound drags ignore moves reported by other page views.
        if (!ReferenceEquals(view, _dragView)) return;
        // The threshold is in screen DIP: at scale 2, a 3-unit move is 6 DIP and stays below a
        // finger's 9, so nothing changes yet. The first real move cancels the long press.
        double threshold = _dragIsTouch ? 9 : 2.5;
        if (!_dragMoved && Dist(p, _dragStart) * view.Scale < threshold) return;
        if (!_dragMoved) CancelLongPress();
        _dragMoved = true;

        // The first finger contact with an object only selects it; a moving finger pans
        // instead.
        if (_drag == DragKind.TouchPending)
        {
            _drag = DragKind.Pan;
            _panStart = e.GetPosition(this);
            _lastViewPoint = _panStart;
            _panOffsetStart = Offset;
            _lastMoveTime = DateTime.UtcNow;
            e.Handled = true;
            return;
        }

        var geom = view.Page.Geometry;
        switch (_drag)
        {
            case DragKind.Move:
            {
                // Moves are incremental from the last point, so each step shifts the current
                // bounds.
                var delta = p - _dragLast;
                foreach (var (selected, _) in _dragBefore)
                {
                    if (selected.Object.Locked || !ReferenceEquals(selected.Page, view.Page)) continue;
                    var moved = selected.Object.Bounds.Offset(delta.X, delta.Y);
                    // Only the object's centre is kept on the page, so an object may hang over the
                    // edge but cannot be dragged off it.
                    double cx = Math.Clamp(moved.CenterX, 0, geom.Width), cy = Math.Clamp(moved.CenterY, 0, geom.Height);
                    moved = moved.Offset(cx - moved.CenterX, cy - moved.CenterY);
                    if (selected.Object is MarkupObject m) m.MoveTo(moved);
                    else selected.Object.Bounds = moved;
                }
                view.RebuildObjects();
                break;
            }
            case DragKind.Resize when _dragBefore.Count == 1:
            {
                var (selected, before) = _dragBefore[0];
                // Shift inverts an image's keep-aspect setting and switches aspect locking on for
                // other objects.
                bool aspect = (selected.Object is ImageObject { KeepAspectRatio: true }) ^ e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                // Resizing always starts from the bounds saved at drag start, so the result
                // depends only on the current pointer.
                selected.Object.Bounds = ResizeRect(before.Bounds, _handle, p, aspect);
                view.RebuildObjects();
                break;
            }
            case DragKind.LineEnd when _dragBefore.Count == 1:
            {
                if (_dragBefore[0].Selected.Object is not ShapeObject shape) break;
                // The ends come from the saved shape, so the end that is not dragged stays where
                // it was when the drag began.
                var (startPt, endPt) = LineEnds((ShapeObject)_dragBefore[0].Before);
                bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                if (_handle == 100) startPt = Constrain(endPt, p, shift);
                else endPt = Constrain(startPt, p, shift);
                SetLine(shape, startPt, endPt);
                view.RebuildObjects();
                break;
            }
            case DragKind.MoveWidget when SelectedWidget != null:
            {
                // Widgets move absolutely from their start bounds and are clamped wholly inside
                // the page.
                var delta = p - _dragStart;
                var bounds = _widgetStartBounds.Offset(delta.X, delta.Y);
                double cx = Math.Clamp(bounds.X, 0, Math.Max(0, geom.Width - bounds.Width)) - bounds.X;
                double cy = Math.Clamp(bounds.Y, 0, Math.Max(0, geom.Height - bounds.Height)) - bounds.Y;
                bounds = bounds.Offset(cx, cy);
                SelectedWidget.Bounds = bounds;
                SelectedWidget.GeometryChanged = true;
                view.InvalidateAdorner();
                break;
            }
            case DragKind.ResizeWidget when SelectedWidget != null:
            {
                // Check boxes and radio buttons keep their aspect ratio while resized.
                bool keep = SelectedWidget.Field.Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton;
                SelectedWidget.Bounds = ResizeRect(_widgetStartBounds, _handle, p, keep);
                SelectedWidget.GeometryChanged = true;
                view.InvalidateAdorner();
                break;
            }
            case DragKind.Ink:
                // A point is added only once the pointer has moved 1.2 screen DIP from the last
                // one.
                if (Dist(p, _ink[^1]) * view.Scale >= 1.2) _ink.Add(p);
                view.InvalidateAdorner();
                break;
            case DragKind.TextSelect when _textSelection != null:
            {
                var text = _session!.GetPageText(view.Page);
                int hit = text.Nearest(p.X, p.Y);
                if (hit < 0) break;
                // Min and Max keep the range ordered whether the drag runs forward or backward
                // from the anchor.
                _textSelection = (view.Page, Math.Min(_textAnchor, hit), Math.Max(_textAnchor, hit));
                view.InvalidateHighlights();
                break;
            }
            // Create and rubber-band drags only redraw their preview.
            default:
                view.InvalidateAdorner();
                break;
        }
        _dragLast = p;
        e.Handled = true;
    }

    /// <summary>
    /// Ends the gesture: state and capture are reset before acting, the result is committed
    /// according to the drag kind, and the finally block clears snapshots, ink and widget state
    /// whether or not the commit throws.
    /// </summary>
    internal void OnPagePointerUp(PageView view, PointerReleasedEventArgs e)
    {
        if (_drag == DragKind.None || _drag == DragKind.Pinch) return;
        CancelLongPress();
        var drag = _drag;
        var p = view.ToPage(e);
        _drag = DragKind.None;
        _capture?.Capture(null);
        _capture = null;
        e.Handled = true;
        if (_session == null) return;
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        try
        {
            switch (drag)
            {
                case DragKind.Pan:
                    UpdateCursor();
                    // A fling starts only if the finger was still moving within the last 90 ms
                    // before lifting.
                    if (_dragIsTouch && (DateTime.UtcNow - _lastMoveTime).TotalMilliseconds < 90) StartKinetic();
                    break;
                case DragKind.TouchPending:
                    // A tap without movement on empty space clears both selections.
                    if (!_dragMoved && HitObject(view, p) == null) { ClearSelection(); ClearTextSelection(); }
                    break;
                case DragKind.Move or DragKind.Resize or DragKind.LineEnd when _dragMoved:
                {
                    // Each snapshotted object is committed against its before state under one
                    // label.
                    string name = drag == DragKind.Move ? "Verschieben" : "Größe ändern";
                    foreach (var (selected, before) in _dragBefore)
                        _session.CommitObjectChange(selected.Page, selected.Object, before, name);
                    break;
                }
                // Finger tap on a selected text box without movement opens the inline editor.
                // With a mouse, the selection stays.
                case DragKind.Move or DragKind.Resize or DragKind.LineEnd:
                    if (_dragIsTouch && _selectedObjects.Count == 1 &&
                        _selectedObjects[0].Object is TextObject ttap && drag == DragKind.Move)
                        BeginTextEdit(view, ttap, false);
                    break;
                case DragKind.MoveWidget or DragKind.ResizeWidget when _dragMoved && SelectedWidget != null && _widgetBefore != null:
                    _session.CommitFieldChange(SelectedWidget.Field, _widgetBefore, drag == DragKind.MoveWidget ? "Feld verschieben" : "Feldgröße ändern");
                    break;
                case DragKind.RubberBand when _dragMoved:
                    // The rubber band selects objects whose bounds intersect it, not only those
                    // fully inside.
                    SelectInRect(view, RectD.FromPoints(_dragStart.X, _dragStart.Y, p.X, p.Y));
                    break;
                // A text drag with a markup tool turns the selection into a markup object on
                // release.
                case DragKind.TextSelect when _tool is ToolMode.Highlight or ToolMode.Underline or ToolMode.StrikeOut && _textSelection != null:
                    MarkupSelection(_tool == ToolMode.Highlight ? MarkupKind.Highlight :
                                    _tool == ToolMode.Underline ? MarkupKind.Underline : MarkupKind.StrikeOut);
                    break;
                // Plain text selection: keep it (for markup or Ctrl+C) and report.
                case DragKind.TextSelect when _textSelection != null:
                    StatusMessage?.Invoke(this, $"{GetSelectedText().Length} Zeichen markiert · Kopieren oder Markieren im Menü");
                    break;
                case DragKind.Ink:
                    FinishInk(view);
                    break;
                case DragKind.Create:
                    FinishCreate(view, _dragStart, p, _dragMoved, shift);
                    break;
            }
        }
        finally
        {
            _dragBefore.Clear();
            _widgetBefore = null;
            _ink.Clear();
            InvalidateAllAdorners();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    internal void OnPageCaptureLost(PageView view, PointerCaptureLostEventArgs e)
    {
        if (_drag is DragKind.None or DragKind.Pinch) return;
        // Capture lost by another pointer does not end this gesture.
        if (_capture != null && !ReferenceEquals(e.Pointer, _capture)) return;
        // Panning and a pending touch end without undoing anything.
        if (_drag is DragKind.Pan or DragKind.TouchPending) { _drag = DragKind.None; UpdateCursor(); return; }
        // Every other drag is rolled back to its snapshots.
        CancelDrag();
    }

    /// <summary>
    /// Reached only in the gaps or when no page handled the press. Middle button, touch or the hand
    /// tool pans with capture on this panel; a left click commits the inline edit, clears
    /// selections and takes focus.
    /// </summary>
    private void OnBackgroundPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Handled || _session == null) return;
        var pt = e.GetCurrentPoint(this);
        if (pt.Properties.IsMiddleButtonPressed || IsTouch(e) || (_tool == ToolMode.Hand && pt.Properties.IsLeftButtonPressed))
        {
            StartPan(e, null);
            _lastViewPoint = _panStart;
            _capture = e.Pointer;
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }
        if (pt.Properties.IsLeftButtonPressed)
        {
            if (_editor != null) EndTextEdit(commit: true);
            ClearSelection();
            ClearTextSelection();
            Focus();
        }
    }

    private void OnBackgroundMoved(object? sender, PointerEventArgs e)
    {
        // Pan that started in the gap between pages.
        if (_drag == DragKind.Pan && _dragView == null)
        {
            PanTo(e.GetPosition(this));
            e.Handled = true;
        }
    }

    private void OnBackgroundReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_drag == DragKind.Pan && _dragView == null)
        {
            _drag = DragKind.None;
            _capture?.Capture(null);
            _capture = null;
            UpdateCursor();
            // Same fling rule as for pans over a page: only a finger that was still moving within
            // 90 ms.
            if (IsTouch(e) && (DateTime.UtcNow - _lastMoveTime).TotalMilliseconds < 90) StartKinetic();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Restores every snapshotted object and the widget's field state, discards ink and rebuilds
    /// all realized views so the restored state is shown.
    /// </summary>
    private void CancelDrag()
    {
        if (_drag == DragKind.None) return;
        CancelLongPress();
        foreach (var (selected, before) in _dragBefore)
            selected.Object.CopyFrom(before);
        if (_widgetBefore != null && SelectedWidget != null) SelectedWidget.Field.RestoreState(_widgetBefore);
        _drag = DragKind.None;
        _capture?.Capture(null);
        _capture = null;
        _dragBefore.Clear();
        _widgetBefore = null;
        _ink.Clear();
        foreach (var v in _views.Values) v.RebuildObjects();
        InvalidateAllAdorners();
    }

    /// <summary>
    /// Placement tools remember the hover point for the ghost preview and redraw the previous page
    /// when the pointer moves to another. In Select the cursor shows the handle or object under the
    /// pointer; ReplaceText shows whether text is there.
    /// </summary>
    private void OnPageHover(PageView view, PointerEventArgs e)
    {
        var p = view.ToPage(e);
        if (_tool is ToolMode.PlaceImage or ToolMode.Stamp)
        {
            var old = _hoverView;
            _hoverView = view; _hoverPoint = p;
            if (old != null && !ReferenceEquals(old, view)) old.InvalidateAdorner();
            view.InvalidateAdorner();
            return;
        }
        if (_tool == ToolMode.Select)
        {
            int h = HitHandle(view, p);
            if (h >= 0)
            {
                // h % 4 pairs opposite handles: 0 and 4 get one diagonal, 2 and 6 the other, 1 and
                // 5 north-south, 3 and 7 west-east. Handle 6 gives 2, the top-right corner cursor,
                // which fits the bottom-left handle.
                view.Overlay.Cursor = new Cursor(h >= 100 ? StandardCursorType.Cross
                    : (h % 4) switch { 0 => StandardCursorType.TopLeftCorner, 1 => StandardCursorType.SizeNorthSouth,
                        2 => StandardCursorType.TopRightCorner, _ => StandardCursorType.SizeWestEast });
            }
            else
            {
                bool over = _designMode ? HitWidget(view, p) != null : HitObject(view, p) != null;
                view.Overlay.Cursor = over ? new Cursor(StandardCursorType.SizeAll) : null;
            }
        }
        else if (_tool == ToolMode.ReplaceText && _session != null)
        {
            var text = _session.GetPageText(view.Page);
            view.Overlay.Cursor = new Cursor(text.HitTest(p.X, p.Y, 1.5) >= 0 ? StandardCursorType.Ibeam : StandardCursorType.No);
        }
    }

    private void UpdateCursor()
    {
        // Select maps to null so the overlays' own hover cursors apply; the result goes to the
        // panel and every realized overlay.
        Cursor? cursor = _tool switch
        {
            ToolMode.Hand => new Cursor(StandardCursorType.Hand),
            ToolMode.TextSelect or ToolMode.AddText or ToolMode.ReplaceText or ToolMode.Highlight or ToolMode.Underline or ToolMode.StrikeOut => new Cursor(StandardCursorType.Ibeam),
            ToolMode.Select => null,
            _ => new Cursor(StandardCursorType.Cross)
        };
        Cursor = cursor;
        foreach (var v in _views.Values) v.Overlay.Cursor = cursor;
    }

    // ------------------------------------------------------------------ interactions
    /// <summary>
    /// Resizes a rectangle into a new local bounding box. <paramref name="handle"/>: 0 left-top,
    /// 1 top, 2 right-top, 3 right, 4 right-bottom, 5 bottom, 6 left-bottom, 7 left.
    /// </summary>
    private static RectD ResizeRect(RectD b, int handle, Point p, bool keepAspect)
    {
        // Minimum side length in page units.
        const double min = 4;
        double left = b.X, top = b.Y, right = b.Right, bottom = b.Bottom;
        switch (handle)
        {
            case 0: left = p.X; top = p.Y; break;
            case 1: top = p.Y; break;
            case 2: right = p.X; top = p.Y; break;
            case 3: right = p.X; break;
            case 4: right = p.X; bottom = p.Y; break;
            case 5: bottom = p.Y; break;
            case 6: left = p.X; bottom = p.Y; break;
            case 7: left = p.X; break;
        }
        // A side below the minimum is fixed by moving the dragged edge: with right at 50 and
        // handle 7 dragged to 48, the width is 2 and left becomes 46.
        if (right - left < min) { if (handle is 0 or 6 or 7) left = right - min; else right = left + min; }
        if (bottom - top < min) { if (handle is 0 or 1 or 2) top = bottom - min; else bottom = top + min; }
        if (keepAspect && b.Width > 0 && b.Height > 0)
        {
            // Example: a 100×50 box (ratio 2) dragged at handle 4 to 150×60 gives w/h = 2.5 > 2,
            // so h becomes 75; the right and bottom edges move to match.
            double ratio = b.Width / b.Height;
            double w = right - left, h = bottom - top;
            // Edges keep the dragged side, corners choose the larger change.
            if (handle == 1 || handle == 5) w = h * ratio;
            else if (handle == 3 || handle == 7) h = w / ratio;
            else if (w / h > ratio) h = w / ratio; else w = h * ratio;
            switch (handle)
            {
                case 0: left = right - w; top = bottom - h; break;
                case 2: right = left + w; top = bottom - h; break;
                case 4: right = left + w; bottom = top + h; break;
                case 6: left = right - w; bottom = top + h; break;
                // Edge handles change the other axis symmetrically around the original centre.
                case 1 or 5:
                    double cx = b.CenterX;
                    left = cx - w / 2; right = cx + w / 2;
                    if (handle == 1) top = bottom - h; else bottom = top + h;
                    break;
                case 3 or 7:
                    double cy = b.CenterY;
                    top = cy - h / 2; bottom = cy + h / 2;
                    if (handle == 7) left = right - w; else right = left + w;
                    break;
            }
        }
        // FromPoints orders the corners, so edges that crossed still give a valid rectangle.
        return RectD.FromPoints(left, top, right, bottom);
    }

    /// <summary>
    /// With Shift, the direction snaps to the nearest multiple of 45° and the length is kept: d =
    /// (10, 3) is at about 16.7°, snaps to 0° and becomes (10.44, 0).
    /// </summary>
    private static Point Constrain(Point origin, Point p, bool shift)
    {
        if (!shift) return p;
        var d = p - origin;
        double angle = Math.Round(Math.Atan2(d.Y, d.X) / (Math.PI / 4)) * (Math.PI / 4);
        double len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        return new Point(origin.X + Math.Cos(angle) * len, origin.Y + Math.Sin(angle) * len);
    }

    private static void SetLine(ShapeObject s, Point a, Point b)
    {
        // The box around the ends is inflated by max(2, 3 × stroke width), so a perfectly
        // horizontal line still gets a height. Points (0,0) and (100,0) with stroke 1 give the box
        // (−3, −3, 106, 6) and Start (3/106, 0.5).
        double margin = Math.Max(2, s.StrokeWidth * 3);
        var box = RectD.FromPoints(a.X, a.Y, b.X, b.Y).Inflate(margin);
        // The ends are already page coordinates, so the shape's rotation is reset to 0.
        s.Rotation = 0;
        s.Bounds = box;
        s.Start = new PointD((a.X - box.X) / box.Width, (a.Y - box.Y) / box.Height);
        s.End = new PointD((b.X - box.X) / box.Width, (b.Y - box.Y) / box.Height);
    }

    /// <summary>
    /// Replaces the selection with all objects on the page whose bounds intersect the rectangle,
    /// locked ones included.
    /// </summary>
    private void SelectInRect(PageView view, RectD r)
    {
        _selectedObjects.Clear();
        foreach (var o in view.Page.Objects)
            if (r.IntersectsWith(o.Bounds)) _selectedObjects.Add(new SelectedObject(view.Page, o));
        InvalidateAllAdorners();
    }

    // ------------------------------------------------------------------ object creation
    private static int UprightRotation(PageEntry page) => ((360 - page.Rotation) % 360);

    /// <summary>
    /// Shrinks the rectangle to at most the page size, then shifts it inside: on a 600-wide page, X
    /// 550 with width 100 becomes X 500.
    /// </summary>
    private static RectD ClampToPage(RectD r, PageEntry page)
    {
        var g = page.Geometry;
        double x = Math.Clamp(r.X, 0, Math.Max(0, g.Width - Math.Min(r.Width, g.Width)));
        double y = Math.Clamp(r.Y, 0, Math.Max(0, g.Height - Math.Min(r.Height, g.Height)));
        return new RectD(x, y, Math.Min(r.Width, g.Width), Math.Min(r.Height, g.Height));
    }

    private void FinishInk(PageView view)
    {
        // A stroke without points creates nothing.
        if (_ink.Count == 0 || _session == null) return;
        var page = view.Page;
        double w = Defaults.InkWidth;
        double lx = _ink.Min(q => q.X), ly = _ink.Min(q => q.Y);
        double rx = _ink.Max(q => q.X), ry = _ink.Max(q => q.Y);
        // Bounds are inflated by the stroke width so the line's thickness fits.
        var bounds = RectD.FromPoints(lx, ly, rx, ry).Inflate(w);
        var ink = new InkObject { Color = Defaults.InkColor, StrokeWidth = w, Rotation = UprightRotation(page), Bounds = bounds };
        // Points are mapped into the object's local space with the inverse of LocalToPage and
        // stored as fractions of the local size; the 0.01 floor avoids division by zero for a
        // degenerate stroke.
        var inv = ink.LocalToPage.Invert();
        var points = new List<PointD>();
        var (width, height) = ink.LocalSize;
        foreach (var q in _ink)
        {
            var (lpx, lpy) = inv.Transform(q.X, q.Y);
            points.Add(new PointD(lpx / Math.Max(0.01, width), lpy / Math.Max(0.01, height)));
        }
        ink.Strokes.Add(points);
        _session.AddObject(page, ink, "Freihandlinie");
    }

    /// <summary>
    /// Turns a finished Create drag into an object. It counts as a click when the pointer did not
    /// move or both sides stay under 6 screen DIP, and clicks use default sizes. Shift, or a finger
    /// with a drawing tool, keeps the tool armed afterwards.
    /// </summary>
    private void FinishCreate(PageView view, Point a, Point b, bool dragged, bool shift)
    {
        if (_session == null) return;
        var page = view.Page;
        var rect = RectD.FromPoints(a.X, a.Y, b.X, b.Y);
        bool click = !dragged || (rect.Width * view.Scale < 6 && rect.Height * view.Scale < 6);
        int rot = UprightRotation(page);
        // With a finger, drawing tools stay armed for the next shape.
        bool keep = shift || (_dragIsTouch && _tool is ToolMode.Rectangle or ToolMode.Ellipse or ToolMode.Line or ToolMode.Arrow
            or ToolMode.Highlight or ToolMode.Underline or ToolMode.StrikeOut or ToolMode.Whiteout);
        // Shift makes rectangles and ellipses square.
        if (_tool is ToolMode.Rectangle or ToolMode.Ellipse && shift && !click)
        {
            double side = Math.Max(rect.Width, rect.Height);
            // Both sides take the longer one in the drag direction: a from (10,10) to (60,30)
            // becomes the square (10,10)–(60,60).
            rect = RectD.FromPoints(a.X, a.Y, a.X + Math.Sign(b.X - a.X) * side, a.Y + Math.Sign(b.Y - a.Y) * side);
        }

        // Default-size box for a click: on an upright page it starts at the click point, otherwise it is centred on it.
        RectD LocalBounds(double lw, double lh) =>
            ClampToPage(EditObject.BoundsFor(a.X + (rot == 0 ? lw / 2 : 0), a.Y + (rot == 0 ? lh / 2 : 0), lw, lh, rot), page);

        EditObject? obj = null;
        switch (_tool)
        {
            case ToolMode.AddText:
            {
                // The default box height is one line at 1.15 × font size plus padding: 12 pt gives
                // 19.8.
                const double pad = 2, lineSpacing = 1.15;
                double boxH = Defaults.FontSize * lineSpacing + pad * 2 + 2;
                var text = new TextObject { FontFamily = Defaults.FontFamily, FontSize = Defaults.FontSize, Bold = Defaults.Bold, Italic = Defaults.Italic, Color = Defaults.TextColor, Rotation = rot };
                // The click width is at most 200 or the room to the page's right edge minus 4;
                // LocalBounds places and clamps the box.
                text.Bounds = click ? LocalBounds(Math.Min(200, page.Geometry.Width - a.X - 4), boxH) : rect;
                ResetTool(shift);
                // The text object is not added here; EndTextEdit adds it only if something was
                // typed.
                BeginTextEdit(view, text, isNew: true);
                return;
            }
            case ToolMode.Rectangle or ToolMode.Ellipse or ToolMode.Whiteout:
            {
                // Default click sizes are 120×20 for whiteout and 100×60 for shapes.
                if (click) rect = LocalBounds(_tool == ToolMode.Whiteout ? 120 : 100, _tool == ToolMode.Whiteout ? 20 : 60);
                bool white = _tool == ToolMode.Whiteout;
                obj = new ShapeObject
                {
                    Kind = _tool == ToolMode.Ellipse ? ShapeKind.Ellipse : ShapeKind.Rectangle,
                    StrokeColor = white ? null : Defaults.ShapeColor,
                    StrokeWidth = Defaults.ShapeWidth,
                    FillColor = white ? 0xFFFFFFu : Defaults.ShapeFill,
                    IsWhiteout = white,
                    Rotation = rot,
                    Bounds = rect
                };
                break;
            }
            case ToolMode.Line or ToolMode.Arrow:
            {
                var shape = new ShapeObject { Kind = _tool == ToolMode.Arrow ? ShapeKind.Arrow : ShapeKind.Line, StrokeColor = Defaults.ShapeColor, StrokeWidth = Defaults.ShapeWidth };
                var end = click ? new Point(a.X + 100, a.Y) : Constrain(a, b, shift);
                SetLine(shape, a, end);
                obj = shape;
                break;
            }
            case ToolMode.Highlight or ToolMode.Underline or ToolMode.StrikeOut:
            {
                // A click with a markup tool creates nothing; the dragged area is used as it is.
                if (click) return;
                var kind = _tool == ToolMode.Highlight ? MarkupKind.Highlight
                           : _tool == ToolMode.Underline ? MarkupKind.Underline : MarkupKind.StrikeOut;
                // Markup areas are already in page coordinates.
                var m = new MarkupObject { Kind = kind, Color = kind == MarkupKind.Highlight ? Defaults.HighlightColor : kind == MarkupKind.Underline ? 0x2563EBu : 0xDC2626u };
                m.Rects.Add(rect);
                m.Bounds = rect;
                obj = m;
                _session.AddObject(page, obj);
                // The object is added but not selected and the tool stays armed.
                return; // mark tool stays active
            }
            case ToolMode.Note:
            {
                var n = new NoteObject { Color = Defaults.NoteColor, Rotation = rot };
                n.Bounds = ClampToPage(new RectD(a.X - 10, a.Y - 10, 20, 20), page);
                // The session is captured so the note goes to the session that was current at the
                // click, even if it changes while the dialog is open.
                var session = _session;
                ResetTool(shift);
                // The dialog opens after this handler returns; the note is added only when
                // non-blank text comes back.
                Dispatcher.UIThread.Post(async () =>
                {
                    var t = await AskTextAsync("Kommentar", "Text des Kommentars:", "", true);
                    if (string.IsNullOrWhiteSpace(t)) return;
                    n.Text = t;
                    session.AddObject(page, n);
                    SelectObject(page, n);
                });
                return;
            }
            case ToolMode.PlaceImage:
            {
                var pending = Defaults.PendingImage;
                if (pending == null) return;
                // ar is height over width; a click uses the image's default width, at most 80 % of
                // the page width.
                double ar = (double)pending.PixelHeight / Math.Max(1, pending.PixelWidth);
                RectD bounds;
                if (click)
                {
                    double w0 = Math.Min(pending.DefaultWidth, page.Geometry.Width * 0.8), h0 = w0 * ar;
                    bounds = ClampToPage(EditObject.BoundsFor(a.X, a.Y, w0, h0, rot), page);
                }
                else
                {
                    // The dragged rectangle bounds the image size; the aspect ratio is preserved.
                    bool quarter = rot is 90 or 270;
                    double maxW = quarter ? rect.Height : rect.Width, maxH = quarter ? rect.Width : rect.Height;
                    double nw = Math.Min(maxW, maxH / ar), nh = nw * ar;
                    bounds = EditObject.BoundsFor(rect.CenterX, rect.CenterY, nw, nh, rot);
                }
                obj = new ImageObject { ImageData = pending.Data, PixelWidth = pending.PixelWidth, PixelHeight = pending.PixelHeight,
                    IsSignature = pending.IsSignature, Rotation = rot, Bounds = bounds };
                // The pending image is used up unless Shift keeps the tool for further placements.
                if (!shift) Defaults.PendingImage = null;
                keep = shift;
                break;
            }
            case ToolMode.Stamp:
            {
                if (Defaults.PendingStamp is not { } st) return;
                // The stamp template is duplicated so each placement is its own object with its
                // own size.
                var t = (TextObject)st.Duplicate();
                var (w0, h0) = t.LocalSize;
                t.Rotation = rot;
                t.Bounds = ClampToPage(EditObject.BoundsFor(a.X, a.Y, w0, h0, rot), page);
                obj = t;
                keep = shift;
                break;
            }
            default:
            {
                // Field tools create a form field instead of an object; every other tool creates
                // nothing here.
                if (ToolInfo.IsFieldTool(_tool))
                {
                    CreateField(view, rect, click, a);
                    ResetTool(shift);
                }
                return;
            }
        }
        // The new object is added, selected, and the tool returns to Select unless keep is set.
        if (obj == null) return;
        _session.AddObject(page, obj);
        SelectObject(page, obj);
        ResetTool(keep);
    }

    private void ResetTool(bool keep)
    {
        if (!keep) Tool = ToolMode.Select;
    }

    /// <summary>
    /// A click places a default-sized box with its left edge at the click and its middle at the
    /// click's height; a drag uses the dragged rectangle, squared to the smaller side (at least 6)
    /// for check boxes and radio buttons. With a radio group selected, the radio tool adds an
    /// option to it instead of creating a field.
    /// </summary>
    private void CreateField(PageView view, RectD rect, bool click, Point a)
    {
        if (_session == null) return;
        var page = view.Page;
        var (kind, baseName, cw, ch) = _tool switch
        {
            ToolMode.FieldMultiline => (FormFieldKind.Text, "Mehrzeilig", 220d, 60d),
            ToolMode.FieldCheckBox => (FormFieldKind.CheckBox, "Kontrollkästchen", 12d, 12d),
            ToolMode.FieldRadio => (FormFieldKind.RadioButton, "Optionsgruppe", 12d, 12d),
            ToolMode.FieldCombo => (FormFieldKind.ComboBox, "Auswahl", 150d, 18d),
            ToolMode.FieldList => (FormFieldKind.ListBox, "Liste", 150d, 60d),
            ToolMode.FieldDate => (FormFieldKind.Text, "Datum", 100d, 18d),
            ToolMode.FieldSignature => (FormFieldKind.Signature, "Unterschrift", 180d, 45d),
            _ => (FormFieldKind.Text, "Textfeld", 160d, 18d)
        };
        bool checkish = kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton;
        var bounds = click
            ? ClampToPage(new RectD(a.X, a.Y - ch / 2, cw, ch), page)
            : (checkish ? new RectD(rect.X, rect.Y, Math.Max(6, Math.Min(rect.Width, rect.Height)), Math.Max(6, Math.Min(rect.Width, rect.Height))) : rect);

        var selected = SelectedWidget?.Field;
        if (kind == FormFieldKind.RadioButton && selected?.Kind == FormFieldKind.RadioButton)
        {
            var before = selected.CaptureState();
            int n = selected.Widgets.Count + 1;
            // The export value counts up from the widget count until it is unused: with options 1
            // and 3 present, n starts at 3, which is taken, so the new one is Option 4.
            string export = $"Option {n}"; while (selected.Widgets.Any(x => x.ExportValue == export)) export = $"Option {++n}";
            // GeometryChanged is set on the new option, and PropertiesChanged on its field, before
            // the commit.
            var w = new FormWidget(selected, page) { Bounds = bounds, ExportValue = export, Rotation = page.Rotation, GeometryChanged = true };
            selected.Widgets.Add(w);
            selected.PropertiesChanged = true;
            _session.CommitFieldChange(selected, before, "Option hinzufügen");
            SelectWidget(w);
            return;
        }
        // The field name is made unique from the tool's base name.
        var field = new FormField { Name = _session.Form.UniqueName(baseName), Kind = kind,
            BorderColor = kind == FormFieldKind.Signature ? 0xC0C6D0u : 0x8A94A6u };
        if (_tool == ToolMode.FieldMultiline) field.SetFlag(FormFlags.Multiline, true);
        if (_tool == ToolMode.FieldDate) field.DateFormat = "dd.MM.yyyy";
        if (kind is FormFieldKind.ComboBox or FormFieldKind.ListBox) field.Options = new() { "Option 1", "Option 2", "Option 3" };
        // Radio buttons and check boxes get a default export value; other kinds get an empty one.
        var widget = new FormWidget(field, page) { Bounds = bounds, Rotation = page.Rotation, ExportValue = kind == FormFieldKind.RadioButton ? "Option 1" : kind == FormFieldKind.CheckBox ? "Ja" : "" };
        field.Widgets.Add(widget);
        _session.AddField(field);
        SelectWidget(widget);
        // The status text for radio groups points to adding further options with the radio tool.
        StatusMessage?.Invoke(this, kind == FormFieldKind.RadioButton
            ? "Optionsgruppe angelegt · Mit dem Optionsfeld-Werkzeug weitere Optionen zur ausgewählten Gruppe hinzufügen"
            : $"„{field.Name}“ angelegt · Eigenschaften bearbeiten");
    }

    // ------------------------------------------------------------------ replace text (touch + mouse)
    private void ReplaceTextAt(PageView view, Point p)
    {
        // Works only on pages that come from a source document with a renderer.
        if (_session == null || view.Page.Source == null) return;
        var text = _session.GetPageText(view.Page);
        // Text hit tolerance is 6 page units for touch or pen and 1.5 for a mouse.
        int hit = text.HitTest(p.X, p.Y, _dragIsTouch ? 6 : 1.5);
        if (hit < 0) { StatusMessage?.Invoke(this, "An dieser Stelle wurde kein Text gefunden."); return; }
        // Expands the hit character to its whole segment; a negative start means there is no
        // segment.
        var (from, to) = text.GetSegment(hit);
        if (from < 0) return;
        var lines = text.GetLineRects(from, to - from + 1);
        if (lines.Count == 0) return;
        // The white cover spans all lines of the segment plus a little slack.
        var box = lines.Aggregate((a, b) => a.Union(b)).Inflate(1.2);
        // The font style is read from the hit character and mapped to an installed family.
        var style = view.Page.Source.Renderer.GetCharStyle(view.Page.SourceIndex, hit);
        string family = MapPdfFont(style);
        // Without a usable font size, 72 % of the box height is used, at least 6: a 14-unit box
        // gives 10.08.
        double size = style.FontSize > 1 ? style.FontSize : Math.Max(6, box.Height * 0.72);
        var obj = new TextObject
        {
            Text = text.Text[from..(to + 1)],
            FontFamily = family,
            FontSize = Math.Round(size, 1),
            Bold = style.Bold,
            Italic = style.Italic,
            Color = style.Color,
            Background = 0xFFFFFFu,
            Padding = 1,
            LineSpacing = 1.05,
            Rotation = UprightRotation(view.Page),
            Bounds = box,
        };
        // Inline editor right away so the user can type the replacement without confirming first.
        BeginTextEdit(view, obj, isNew: true);
        // All text is selected so typing replaces it; the editor keeps this selection when it
        // takes focus.
        _editor?.SelectAll();
    }

    /// <summary>
    /// Maps a font name from the document to a family name: a subset prefix ending in '+' within
    /// the first 8 characters is stripped ("ABCDEF+Calibri-Bold" becomes "Calibri-Bold"), and the
    /// base name before '-' or ',' is matched by prefix against known families, ignoring spaces and
    /// case. Helvetica maps to Arial; then Times, Courier, fixed pitch and serif are tried, and
    /// Arial is the default.
    /// </summary>
    private static string MapPdfFont(CharStyle style)
    {
        string n = style.FontName;
        int plus = n.IndexOf('+');
        if (plus >= 0 && plus < 8) n = n[(plus + 1)..];
        string raw = n.Split('-', ',')[0];
        string[] known =
        {
            "Arial", "Calibri", "Cambria", "Verdana", "Tahoma", "Georgia", "Segoe UI", "Times New Roman",
            "Courier New", "Garamond", "Trebuchet MS", "Century Gothic", "Helvetica"
        };
        foreach (var k in known)
        {
            if (raw.Replace(" ", "").StartsWith(k.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                return k == "Helvetica" ? "Arial" : k;
        }
        if (n.Contains("Times", StringComparison.OrdinalIgnoreCase)) return "Times New Roman";
        if (n.Contains("Courier", StringComparison.OrdinalIgnoreCase)) return "Courier New";
        if (style.FixedPitch) return "Courier New";
        if (style.Serif) return "Times New Roman";
        return "Arial";
    }

    // ------------------------------------------------------------------ inline text editing
    public bool IsEditingText => _editor != null;

    /// <summary>
    /// Commits any open edit first, then shows a TextBox sized to the object's local size, at least
    /// 10 wide and one 1.2 line tall, on the page's editor canvas. The object itself is hidden
    /// while edited. Focus, focus loss and Esc or Ctrl+Enter are wired to EndTextEdit.
    /// </summary>
    public void BeginTextEdit(PageView view, TextObject obj, bool isNew)
    {
        EndTextEdit(commit: true);
        var (w, h) = obj.LocalSize;
        double border = obj.BorderColor != null ? obj.BorderWidth : 0;
        double ew = Math.Max(10, w), eh = Math.Max(obj.FontSize * 1.2, h);
        var tb = new TextBox
        {
            Text = obj.Text,
            FontFamily = Av.Font(obj.FontFamily),
            FontSize = Math.Max(1, obj.FontSize),
            FontWeight = obj.Bold ? FontWeight.Bold : FontWeight.Normal,
            FontStyle = obj.Italic ? FontStyle.Italic : FontStyle.Normal,
            TextAlignment = obj.Align == TextAlign.Center ? TextAlignment.Center
                          : obj.Align == TextAlign.Right ? TextAlignment.Right : TextAlignment.Left,
            AcceptsReturn = true,
            AcceptsTab = false,
            TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(obj.Padding + border),
            Width = ew,
            MinHeight = eh,
            VerticalContentAlignment = VerticalAlignment.Top,
            LineHeight = obj.FontSize * obj.LineSpacing
        };
        // Marks the box with the pdffield style class.
        tb.Classes.Add("pdffield");
        // The theme takes the box colors from these resources in every state, so they get the
        // object's own colors.
        IBrush live = obj.Background != null ? Av.Brush(obj.Background.Value, 255) : new ImmutableSolidColorBrush(Color.FromArgb(16, 0, 160, 255));
        tb.Background = live;
        foreach (string key in new[] { "TextControlBackground", "TextControlBackgroundFocused", "TextControlBackgroundPointerOver" })
            tb.Resources[key] = live;
        var fg = Av.Brush(obj.Color, 255);
        tb.Foreground = fg;
        foreach (string key in new[] { "TextControlForeground", "TextControlForegroundFocused", "TextControlForegroundPointerOver" })
            tb.Resources[key] = fg;
        tb.CaretBrush = fg;
        if (obj.IsStamp) tb.TextInputOptionsUppercase();
        // The box sits at the object's centre minus half its unrotated size.
        Canvas.SetLeft(tb, obj.Bounds.CenterX - w / 2);
        Canvas.SetTop(tb, obj.Bounds.CenterY - h / 2);
        if (obj.Rotation != 0)
        {
            // Translate, rotate, translate back, with origin (0,0), rotates the box about its own
            // centre to match the object.
            tb.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
            tb.RenderTransform = new MatrixTransform(Matrix.CreateTranslation(-w / 2, -h / 2) *
                                                     Matrix.CreateRotation(obj.Rotation * Math.PI / 180) *
                                                     Matrix.CreateTranslation(w / 2, h / 2));
        }
        _editor = tb;
        _editingView = view;
        _editingObj = obj;
        _editIsNew = isNew;
        // Hiding the object and rebuilding the view keeps it from showing under the editor.
        view.HiddenObject = obj; // object hidden and replaced by editor visuals

        view.RebuildObjects();
        view.EditorCanvas.Children.Add(tb);
        // Focus is posted once the box is loaded (it joins the visual tree already inside
        // Children.Add above); the caret goes to the end of the text.
        tb.Loaded += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            tb.Focus();
            // A selection made right after opening (text overwrite selects all) is kept.
            if (tb.SelectionStart == tb.SelectionEnd) tb.CaretIndex = (tb.Text ?? "").Length;
        });
        // Losing focus ends the editing – but only once focus has really left the editor.
        tb.LostFocus += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_editor, tb) && !tb.IsKeyboardFocusWithin) EndTextEdit(commit: true);
        });
        // A tunnel handler sees Esc and Ctrl+Enter before the TextBox handles them; plain Enter
        // still inserts a line break because AcceptsReturn is set.
        tb.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Esc or Ctrl+Enter ends the input and keeps the text.
            if (e.Key == Key.Escape || (e.Key == Key.Enter && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0))
            {
                EndTextEdit(commit: true);
                Focus();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        TextEditStateChanged?.Invoke(this, EventArgs.Empty);
        StatusMessage?.Invoke(this, TouchMode
            ? "Text eingeben · Fertig mit ✓ oder Antippen daneben"
            : "Text eingeben · Strg+Enter oder Esc beendet die Eingabe");
    }

    public event EventHandler? TextEditStateChanged;

    /// <summary>
    /// Editor state is cleared and the box removed before committing, so the LostFocus handler
    /// posted afterwards finds no editor and does nothing. New text is added only when not blank;
    /// edited text is left alone when unchanged, removed when blanked and otherwise committed
    /// against a clone.
    /// </summary>
    public void EndTextEdit(bool commit)
    {
        if (_editor == null || _editingView == null || _editingObj == null) return;
        var tb = _editor;
        var view = _editingView;
        var obj = _editingObj;
        bool isNew = _editIsNew;
        _editor = null;
        _editingView = null;
        _editingObj = null;
        view.EditorCanvas.Children.Remove(tb);
        view.HiddenObject = null;
        view.RebuildObjects();
        TextEditStateChanged?.Invoke(this, EventArgs.Empty);

        if (!commit || _session == null) return;
        // Trailing whitespace and line breaks are trimmed before comparing or storing.
        var content = (tb.Text ?? "").TrimEnd();
        // Stamps are always in capitals, whatever the box contains.
        if (obj.IsStamp) content = content.ToUpperInvariant();
        if (isNew)
        {
            if (string.IsNullOrWhiteSpace(content)) return; // empty click – no text object
            obj.Text = content;
            FitTextHeight(obj);
            // The undo label depends on whether the text has a background, as replacement text
            // created by ReplaceTextAt does.
            _session.AddObject(view.Page, obj, obj.Background != null ? "Text überschreiben" : "Text einfügen");
            SelectObject(view.Page, obj);
        }
        else
        {
            if (content == obj.Text) return;
            var before = obj.Clone();
            if (string.IsNullOrWhiteSpace(content))
            {
                _session.RemoveObjects(new[] { (view.Page, (EditObject)obj) });
                return;
            }
            obj.Text = content;
            FitTextHeight(obj);
            _session.CommitObjectChange(view.Page, obj, before, "Text bearbeiten");
        }
    }

    /// <summary>
    /// Grows the height of the text box to fit its content, measured the same way
    /// <see cref="ObjectDrawing"/> lays it out. The box never shrinks.
    /// </summary>
    public static void FitTextHeight(TextObject t)
    {
        // The needed height is the laid-out text height at the width minus padding and border on
        // both sides, plus padding twice and 1 unit slack. A needed 40.2 against a height of 40
        // stays within the 0.5 tolerance and changes nothing.
        var (w, h) = t.LocalSize;
        double border = t.BorderColor != null ? t.BorderWidth : 0;
        double pad = t.Padding + border;
        double needed = ObjectDrawing.CreateText(t, t.IsStamp ? t.Text.ToUpperInvariant() : t.Text, w - 2 * pad).Height + 2 * pad + 1;
        if (needed <= h + 0.5) return;
        // An unrotated box grows downward; a rotated one is rebuilt around its centre by
        // BoundsFor.
        if (t.Rotation == 0) t.Bounds = new RectD(t.Bounds.X, t.Bounds.Y, t.Bounds.Width, needed);
        else t.Bounds = EditObject.BoundsFor(t.Bounds.CenterX, t.Bounds.CenterY, w, needed, t.Rotation);
    }

    public async Task EditNoteAsync(PageEntry page, NoteObject note)
    {
        if (_session == null) return;
        var t = await AskTextAsync("Kommentar", "Text des Kommentars:", note.Text, true);
        // A cancelled dialog (null) or unchanged text does nothing; any other text, including an
        // empty one, is committed.
        if (t == null || t == note.Text) return;
        var before = note.Clone();
        note.Text = t;
        _session.CommitObjectChange(page, note, before, "Kommentar bearbeiten");
    }

    public Task<string?> AskTextAsync(string title, string prompt, string? initial, bool multiline = false)
    {
        // Resolves to null when no dialog host exists, which callers treat as cancelled.
        return DialogHost.Instance?.InputAsync(title, prompt, initial, multiline: multiline) ?? Task.FromResult<string?>(null);
    }

    internal void OnSignatureFieldClicked(FormWidget widget) => SignatureFieldClicked?.Invoke(this, widget);

    // ------------------------------------------------------------------ adorner drawing
    public void DrawAdorner(PageView view, DrawingContext dc)
    {
        // Widths and sizes below are multiples of one screen pixel in page units, so adorners keep
        // their screen size at any zoom.
        double px = Px(view);
        var accent = new ImmutableSolidColorBrush(AccentColor);
        var pen = new ImmutablePen(accent, 1.3 * px);
        var handleFill = new ImmutableSolidColorBrush(Color.FromRgb(5, 9, 18));
        // Half the handle size: 3.6 screen pixels for a mouse, 6 for touch, drawn as squares and
        // circles respectively.
        double hs = (TouchMode ? 6.0 : 3.6) * px;

        void DrawHandles(RectD bounds)
        {
            foreach (var handle in Handles(bounds))
            {
                if (TouchMode)
                    dc.DrawEllipse(handleFill, new ImmutablePen(accent, 2 * px), handle, hs, hs);
                else
                    dc.DrawRectangle(handleFill, pen, new Rect(handle.X - hs, handle.Y - hs, 2 * hs, 2 * hs));
            }
        }

        if (_designMode && _session != null)
        {
            foreach (var widget in _session.WidgetsOn(view.Page))
                FieldDesignDrawing.Draw(dc, widget, ReferenceEquals(SelectedWidget, widget), px);
        }

        // Only selected objects on this page are outlined.
        foreach (var selected in _selectedObjects.Where(s => ReferenceEquals(s.Page, view.Page)))
        {
            var obj = selected.Object;
            if (obj is MarkupObject m)
            {
                // Selection only has to run along the lines; the rectangle would also display
                // an empty area for multi-line markup.
                foreach (var r in m.Rects) dc.DrawRectangle(null, pen, Av.ToRect(r.Inflate(1 * px)));
                continue;
            }
            if (IsLine(obj))
            {
                var (a, b) = LineEnds((ShapeObject)obj);
                // A line shows a translucent wide stroke along its length plus a circle at each
                // end instead of a box.
                dc.DrawLine(new ImmutablePen(new ImmutableSolidColorBrush(Color.FromArgb(96, AccentColor.R, AccentColor.G, AccentColor.B)), 5 * px), a, b);
                foreach (var pt in new[] { a, b }) dc.DrawEllipse(handleFill, pen, pt, hs * 1.2, hs * 1.2);
                continue;
            }
            dc.DrawRectangle(null, pen, Av.ToRect(obj.Bounds.Inflate(0.5 * px)));
            // Handles appear only for a single selected resizable object, matching the cases
            // HitHandle accepts.
            if (_selectedObjects.Count == 1 && CanResize(obj))
                DrawHandles(obj.Bounds);
            if (obj.Locked)
            {
                var ft = new FormattedText("gesperrt", System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, Typeface.Default, 9 * px, accent);
                dc.DrawText(ft, new Point(obj.Bounds.Right + 2 * px, obj.Bounds.Y));
            }
        }

        if (_designMode && SelectedWidget != null && ReferenceEquals(SelectedWidget.Page, view.Page))
            DrawHandles(SelectedWidget.Bounds);

        // Live creation preview.
        var dashed = new ImmutablePen(accent, 1 * px, new ImmutableDashStyle(new double[] { 4, 3 }, 0));
        // Previews are drawn only on the page where the drag started.
        if (_dragView == view)
        {
            switch (_drag)
            {
                case DragKind.RubberBand when _dragMoved:
                    dc.DrawRectangle(new ImmutableSolidColorBrush(Color.FromArgb(24, AccentColor.R, AccentColor.G, AccentColor.B)), dashed,
                        Av.ToRect(RectD.FromPoints(_dragStart.X, _dragStart.Y, _dragLast.X, _dragLast.Y)));
                    break;
                case DragKind.Ink when _ink.Count > 0:
                    var ink = new ImmutablePen(Av.Brush(Defaults.InkColor, 255), Defaults.InkWidth, null, PenLineCap.Round, PenLineJoin.Round);
                    dc.DrawGeometry(null, ink, ObjectDrawing.Polyline(_ink));
                    break;
                case DragKind.Create when _dragMoved:
                    var rect = Av.ToRect(RectD.FromPoints(_dragStart.X, _dragStart.Y, _dragLast.X, _dragLast.Y));
                    var stroke = new ImmutablePen(Av.Brush(Defaults.ShapeColor, 255), Math.Max(px, Defaults.ShapeWidth));
                    switch (_tool)
                    {
                        case ToolMode.Rectangle:
                            dc.DrawRectangle(Defaults.ShapeFill is { } f ? Av.Brush(f, 255) : null, stroke, rect);
                            break;
                        case ToolMode.Ellipse:
                            dc.DrawEllipse(Defaults.ShapeFill is { } f2 ? Av.Brush(f2, 255) : null, stroke, rect.Center, rect.Width / 2, rect.Height / 2);
                            break;
                        case ToolMode.Line or ToolMode.Arrow:
                            dc.DrawLine(stroke, _dragStart, _dragLast);
                            break;
                        case ToolMode.Whiteout:
                            dc.DrawRectangle(Brushes.White, dashed, rect);
                            break;
                        case ToolMode.Highlight:
                            dc.FillRectangle(Av.Brush(Defaults.HighlightColor, 112), rect);
                            break;
                        default:
                            dc.DrawRectangle(new ImmutableSolidColorBrush(Color.FromArgb(20, AccentColor.R, AccentColor.G, AccentColor.B)), dashed, rect);
                            break;
                    }
                    break;
            }
        }
        // Placement preview at the cursor: the pending image or stamp, rotated upright and
        // semi-transparent.
        if (_drag == DragKind.None && _hoverView == view)
        {
            if (_tool == ToolMode.PlaceImage && Defaults.PendingImage is { } pendingImg)
            {
                double dw = pendingImg.DefaultWidth, dh = dw * pendingImg.PixelHeight / Math.Max(1, pendingImg.PixelWidth);
                int rot = UprightRotation(view.Page);
                var b = EditObject.BoundsFor(_hoverPoint.X, _hoverPoint.Y, dw, dh, rot);
                var ghost = new ImageObject { ImageData = pendingImg.Data, Rotation = rot, Bounds = b, Opacity = 0.55 };
                ObjectDrawing.DrawOnPage(dc, ghost);
                dc.DrawRectangle(null, dashed, Av.ToRect(b));
            }
            else if (_tool == ToolMode.Stamp && Defaults.PendingStamp is { } ps)
            {
                var (w, h) = ps.LocalSize;
                int rot = UprightRotation(view.Page);
                var g = (TextObject)ps.Clone();
                g.Rotation = rot; g.Opacity = 0.6;
                g.Bounds = EditObject.BoundsFor(_hoverPoint.X, _hoverPoint.Y, w, h, rot);
                ObjectDrawing.DrawOnPage(dc, g);
            }
        }
    }
}
