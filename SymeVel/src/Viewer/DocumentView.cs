/*
 * Lays out the pages of a PdfSession as one vertical column of PageView children in a WPF panel.
 * The panel is its own scroll host through IScrollInfo and turns pointer and keyboard input into
 * edits on the session. Page rectangles are computed lazily into _slots, in document pixels.
 * Realize, run on each measure pass, creates PageViews for pages near the viewport and releases
 * the rest. Zoom, scroll and arrange changes all end in ScheduleRender, a debounced timer that
 * asks realized views to render. Pointer input arrives through PageView callbacks and drives a
 * DragKind state machine; its press, move and release handlers share the _drag* fields and commit
 * changes to the session at release, against snapshots taken at press.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SymeVel.Core.Model;
using SymeVel.Core.Session;

namespace SymeVel.Viewer;

/// <summary>
/// The continuous multi-page document surface. Owns layout of <see cref="PageView"/>s, scrolling
/// (<see cref="IScrollInfo"/>), zoom, tool handling and result painting for the adorner layer.
/// </summary>
public sealed class DocumentView : Panel, IScrollInfo
{
    /// <summary>
    /// Gap is the vertical space between consecutive page slots and Margin the padding around the
    /// whole column, both in layout pixels and not scaled by zoom.
    /// </summary>
    const double Gap = 20, Margin = 28;
    public const double DipPerPt = 96.0 / 72.0;                  // 1.333…
    /// <summary>
    /// Every zoom change is clamped to this range, including fit zooms and preset steps.
    /// </summary>
    public const double MinZoom = 0.1, MaxZoom = 8.0;

    /// <summary>
    /// The session whose pages are shown; the setter moves the three change handlers from the old
    /// session to the new one.
    /// </summary>
    PdfSession? _session;
    /// <summary>
    /// _extent is the whole document size in layout pixels, from EnsureLayout; _viewport is the
    /// visible size, from MeasureOverride. IScrollInfo reports both.
    /// </summary>
    Size _extent, _viewport;
    /// <summary>
    /// Scroll position in document pixels, kept within 0..extent-viewport on each axis by
    /// ClampOffset.
    /// </summary>
    Vector _offset;
    double _zoom = 1.0;
    /// <summary>
    /// Any mode other than Custom recomputes the zoom whenever the viewport size changes in
    /// MeasureOverride.
    /// </summary>
    ZoomMode _zoomMode = ZoomMode.FitWidth;

    /// <summary>
    /// Only realized pages have an entry. A page without an entry currently has no visual, and
    /// callers such as ViewFor return null for it.
    /// </summary>
    readonly Dictionary<PageEntry, PageView> _views = new();
    /// <summary>
    /// One slot per session page, in session order, with its rectangle in document pixels. The list
    /// is sorted by Y, which SlotIndexAt's binary search and Realize's early break rely on, and
    /// GoToPage indexes it by page index.
    /// </summary>
    readonly List<(PageEntry Page, Rect DocRect)> _slots = new();
    /// <summary>
    /// Set when zoom, the page set or the viewport width changes, so the next EnsureLayout rebuilds
    /// _slots and _extent; cleared by EnsureLayout itself.
    /// </summary>
    bool _layoutDirty = true;
    /// <summary>
    /// Debounces rendering: each ScheduleRender restarts it, so renders are requested 110 ms after
    /// the last scroll, arrange or zoom step.
    /// </summary>
    readonly DispatcherTimer _renderTimer;
    /// <summary>
    /// Carried to the next timer tick, so a page-set change re-renders bitmaps even when the slot
    /// sizes stay the same.
    /// </summary>
    bool _forceRender;
    /// <summary>
    /// Index of the page treated as current; -1 until the first arrange after a session is set.
    /// </summary>
    int _currentPage = -1;

    /// <summary>
    /// _hoverView and _hoverPoint hold the page and page-space point under the pointer while an
    /// image or stamp tool is active; DrawAdorner paints the placement ghost there.
    /// </summary>
    PageView? _hoverView;
    Point _hoverPoint;
    SearchHit? _currentHit;
    (PageEntry Page, int Start, int End)? _textSelection;
    /// <summary>
    /// _editor, _editingView and _editingObj are set together by BeginTextEdit and cleared together
    /// by EndTextEdit. A non-null _editor means inline editing is active, which also blocks
    /// OnKeyDown shortcuts.
    /// </summary>
    TextBox? _editor;
    PageView? _editingView;
    TextObject? _editingObj;
    /// <summary>
    /// True when the edited TextObject is not yet in the session, so committing adds it instead of
    /// recording a change to an existing object.
    /// </summary>
    bool _editIsNew;
    /// <summary>
    /// The fixed end of a text-selection drag. Dragging back past the start swaps Start and End
    /// without losing the original press point.
    /// </summary>
    int _textAnchor;

    public DocumentView()
    {
        Queue = new RenderQueue(Dispatcher);
        Focusable = true;
        // No focus rectangle is drawn when the panel takes keyboard focus for scroll and edit
        // keys.
        FocusVisualStyle = null;
        ClipToBounds = true;
        // A transparent brush, unlike a null background, makes the gaps between pages
        // hit-testable, so wheel and middle-button input there still reaches the panel.
        Background = Brushes.Transparent;
        _renderTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(110) };
        // The tick stops the timer first, so one burst of scheduling produces a single
        // RequestRenders call. The force flag is consumed after use, so only one render pass is
        // forced.
        _renderTimer.Tick += (_, _) => { _renderTimer.Stop(); RequestRenders(_forceRender); _forceRender = false; };
        // Continue lets Tab move through embedded field editors and then on out of the panel.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Continue);
    }

    public RenderQueue Queue { get; }
    public EditorDefaults Defaults { get; } = new();

    public event EventHandler? CurrentPageChanged;
    public event EventHandler? ZoomChanged;

    // ---- session ---------------------------------------------------------------

    public PdfSession? Session
    {
        get => _session;
        set
        {
            // Assigning the same session again returns at once, keeping views, caches and
            // selection intact.
            if (ReferenceEquals(_session, value)) return;
            if (_session is not null)
            {
                // Handlers are detached before views are torn down, so the old session's events no
                // longer reach this panel.
                _session.PagesChanged -= OnPagesChanged;
                _session.PageChanged -= OnPageChanged;
                _session.FormChanged -= OnFormChanged;
            }
            // An open inline edit is discarded, not committed, because its object belongs to the
            // old session.
            EndTextEdit(commit: false);
            ClearAllViews();
            // Cached renders are dropped before the new session is attached.
            Queue.ClearCache();
            _session = value;
            _selectedObjects.Clear();
            SelectedWidget = null;
            _searchHits = Array.Empty<SearchHit>();
            _currentHit = null;
            _textSelection = null;
            if (_session is not null)
            {
                _session.PagesChanged += OnPagesChanged;
                _session.PageChanged += OnPageChanged;
                _session.FormChanged += OnFormChanged;
            }
            // Scroll position and current page are reset, so the new document opens at its top;
            // the next arrange sets the current page again.
            _offset = default;
            _currentPage = -1;
            _layoutDirty = true;
            InvalidateMeasure();
            // Raised unconditionally, since all selection state was replaced even if it was
            // already empty.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Releases every realized PageView and removes it from the panel's children before emptying
    /// the map. Used when the session is swapped, so no view outlives its session.
    /// </summary>
    void ClearAllViews()
    {
        foreach (var v in _views.Values)
        {
            v.Release();
            Children.Remove(v);
        }
        _views.Clear();
    }

    /// <summary>
    /// Reconciles realized views with the session's new page set. Views of removed pages are
    /// released. The other views are refreshed in place: bitmaps reset when rotation changed, the
    /// transform updated and fields and objects rebuilt. Selections on removed pages are dropped,
    /// and layout is marked dirty with a forced render.
    /// </summary>
    void OnPagesChanged(object? sender, EventArgs e)
    {
        if (_session is null) return;
        // ToList takes a snapshot because entries are removed from the dictionary inside the loop.
        foreach (var (page, view) in _views.ToList())
        {
            if (!_session.Contains(page))
            {
                view.Release();
                Children.Remove(view);
                _views.Remove(page);
                continue;
            }
            // Bitmaps rendered for a different rotation are reset, since their orientation no
            // longer matches the page.
            if (view.RenderedRotation != page.Rotation) view.ResetBitmaps();
            view.UpdateTransform(ScaleFactor);
            view.RebuildFields();
            view.RebuildObjects();
        }
        _selectedObjects.RemoveAll(s => !_session.Contains(s.Page));
        if (SelectedWidget is not null && !_session.Contains(SelectedWidget.Page)) SelectedWidget = null;
        _layoutDirty = true;
        // The next render pass redraws pages even when their size is unchanged, because content or
        // rotation may differ.
        _forceRender = true;
        InvalidateMeasure();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Handles a change on a single page. When the event names an object that is still on the page,
    /// only that object's visual is synced. Otherwise, for a removed object or no object, all
    /// visuals on that page are rebuilt. Pages without a realized view are skipped.
    /// </summary>
    void OnPageChanged(object? sender, PageChangedEventArgs e)
    {
        if (_views.TryGetValue(e.Page, out var view))
        {
            if (e.Object is not null && e.Page.Objects.Contains(e.Object)) view.SyncObject(e.Object);
            else view.RebuildObjects();
        }
        // Prunes every selection whose object is no longer on its page, across all pages, so
        // deleted objects never stay selected.
        _selectedObjects.RemoveAll(s => !s.Page.Objects.Contains(s.Object));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A null field means the whole form changed and all widgets are rebuilt. In design mode any
    /// change also rebuilds them. Otherwise only the named field's widgets are synced. Each
    /// realized view's adorner is repainted in both cases.
    /// </summary>
    void OnFormChanged(object? sender, FormField? field)
    {
        bool rebuild = field is null || DesignMode;
        foreach (var v in _views.Values)
        {
            if (rebuild) v.RebuildFields();
            else v.SyncFields(field);
            v.InvalidateAdorner();
        }
        // The selected widget is dropped when it is no longer among its field's widgets, or when
        // its field is no longer in the form.
        if (SelectedWidget is not null && !SelectedWidget.Field.Widgets.Contains(SelectedWidget)) SelectedWidget = null;
        if (SelectedWidget is not null && _session is not null && !_session.Form.Fields.Contains(SelectedWidget.Field)) SelectedWidget = null;
        FormValuesChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? FormValuesChanged;

    /// <summary>Recreate all form widgets.</summary>
    public void RefreshFields()
    {
        foreach (var v in _views.Values) v.RebuildFields();
    }

    // ---- zoom ------------------------------------------------------------------

    public double Zoom => _zoom;
    public ZoomMode ZoomMode => _zoomMode;
    /// <summary>Layout pixels per PDF point.</summary>
    public double ScaleFactor => _zoom * DipPerPt;

    /// <summary>
    /// Preset levels for ZoomIn and ZoomOut, in ascending order; NextZoomStep's FirstOrDefault and
    /// LastOrDefault depend on that order.
    /// </summary>
    static readonly double[] Steps = { 0.10, 0.25, 0.33, 0.50, 0.67, 0.75, 0.90, 1.00, 1.10, 1.25, 1.50, 1.75, 2.00, 2.50, 3.00, 4.00, 5.00, 6.00, 8.00 };

    /// <summary>
    /// An explicit zoom always switches to Custom mode, so later viewport resizes leave the level
    /// alone.
    /// </summary>
    public void SetZoom(double zoom, Point? anchorInView = null)
    {
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        _zoomMode = ZoomMode.Custom;
        ApplyZoom(zoom, anchorInView);
    }

    /// <summary>
    /// Custom keeps the current zoom; any fit mode recomputes at once. Example: FitWidth with a
    /// 1000-pixel-wide viewport and a widest page of 612 pt gives (1000 - 56) / (612 × 1.3333) ≈
    /// 1.157.
    /// </summary>
    public void SetZoomMode(ZoomMode mode)
    {
        _zoomMode = mode;
        if (mode != ZoomMode.Custom) ApplyZoom(ComputeFitZoom(), null);
    }

    public void ZoomIn(Point? anchor = null) => SetZoom(NextZoomStep(_zoom, +1), anchor);
    public void ZoomOut(Point? anchor = null) => SetZoom(NextZoomStep(_zoom, -1), anchor);

    /// <summary>
    /// Returns the next preset strictly beyond z in the given direction. The 0.001 tolerance makes
    /// a zoom that sits on a preset move on instead of repeating it. Example: z = 1.0 going up
    /// skips 1.00 and returns 1.10; z = 1.2 going down returns 1.10. Beyond the ends the defaults
    /// MaxZoom or MinZoom are returned.
    /// </summary>
    static double NextZoomStep(double z, int dir)
    {
        if (dir > 0) return Steps.FirstOrDefault(s => s > z + 0.001, MaxZoom);
        return Steps.LastOrDefault(s => s < z - 0.001, MinZoom);
    }

    /// <summary>
    /// Returns the current zoom unchanged when there is no session, no page or no measured viewport
    /// yet. The available space subtracts Margin on both sides, with a floor of 50 pixels. FitWidth
    /// fits the widest page, so every page fits horizontally. Every other mode fits the whole
    /// current page, taking the smaller of the width and height ratios.
    /// </summary>
    double ComputeFitZoom()
    {
        if (_session is null || _session.Pages.Count == 0 || _viewport.Width <= 0) return _zoom;
        double availW = Math.Max(50, _viewport.Width - 2 * Margin), availH = Math.Max(50, _viewport.Height - 2 * Margin);
        // _currentPage is clamped because it is -1 before the first arrange and can exceed the
        // page count after pages are removed.
        var cur = _session.Pages[Math.Clamp(_currentPage, 0, _session.Pages.Count - 1)];
        double docW = _session.Pages.Max(p => p.DisplaySize.W);
        return _zoomMode switch
        {
            ZoomMode.FitWidth => Math.Clamp(availW / (docW * DipPerPt), MinZoom, MaxZoom),
            _ => Math.Clamp(Math.Min(availW / (cur.DisplaySize.W * DipPerPt), availH / (cur.DisplaySize.H * DipPerPt)), MinZoom, MaxZoom),
        };
    }

    /// <summary>
    /// Changes zoom while keeping the document point under the anchor at the same screen position;
    /// the anchor defaults to the viewport centre. The anchor is stored as fractions of its page
    /// slot before the relayout and mapped back onto the rescaled slot afterwards. Example: a point
    /// 30% across and 40% down a page stays 30% and 40% into that page's new, larger slot.
    /// </summary>
    void ApplyZoom(double zoom, Point? anchorInView)
    {
        // Without a session only the value and the event change; layout waits until a session is
        // set.
        if (_session is null) { _zoom = zoom; ZoomChanged?.Invoke(this, EventArgs.Empty); return; }
        // Layout must be current here, so the anchor is measured against slots at the old zoom.
        EnsureLayout();
        var anchor = anchorInView ?? new Point(_viewport.Width / 2, _viewport.Height / 2);
        var docPoint = new Point(anchor.X + _offset.X, anchor.Y + _offset.Y);
        // Between pages SlotIndexAt still returns a page, so relY can fall slightly outside 0..1
        // and the anchor then tracks a point in the gap.
        int idx = SlotIndexAt(docPoint.Y);
        // These defaults matter only when there are no slots; in that case the offset is left
        // unchanged.
        double relX = 0.5, relY = 0.0;
        if (idx >= 0) { var r = _slots[idx].DocRect; relX = (docPoint.X - r.X) / r.Width; relY = (docPoint.Y - r.Y) / r.Height; }
        _zoom = zoom;
        _layoutDirty = true;
        EnsureLayout();
        if (idx >= 0)
        {
            var r = _slots[idx].DocRect;
            _offset = new Vector(r.X + relX * r.Width - anchor.X, r.Y + relY * r.Height - anchor.Y);
        }
        // Clamping after re-anchoring keeps the offset valid when zooming out shrinks the extent
        // below the anchored position.
        ClampOffset();
        foreach (var v in _views.Values) v.UpdateTransform(ScaleFactor);
        InvalidateMeasure();
        ScrollOwner?.InvalidateScrollInfo();
        ScheduleRender();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ctrl+wheel zooms around the pointer by a factor of 1.12 per event, ignoring the size of
    /// Delta; the plain wheel falls through to the scroll owner.
    /// </summary>
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            var anchor = e.GetPosition(this);
            double factor = e.Delta > 0 ? 1.12 : 1 / 1.12;
            // Routed through SetZoom, so the result is clamped and the mode becomes Custom.
            SetZoom(_zoom * factor, anchor);
            e.Handled = true;
            return;
        }
        base.OnPreviewMouseWheel(e);
    }

    // ---- layout ----------------------------------------------------------------

    void EnsureLayout()
    {
        // Rebuilds slots only when marked dirty. Pages are stacked from y = Margin with Gap
        // between them, each centred in a document at least as wide as the viewport. Sizes and
        // positions are rounded to whole layout pixels. Example: at zoom 1 a 612 × 792 pt page
        // becomes 816 × 1056 pixels, and the next page starts at y = 28 + 1056 + 20 = 1104.
        if (!_layoutDirty) return;
        _layoutDirty = false;
        _slots.Clear();
        if (_session is null) { _extent = new Size(0, 0); return; }
        double s = ScaleFactor;
        double widest = _session.Pages.Count == 0 ? 0 : _session.Pages.Max(p => p.DisplaySize.W) * s;
        // The document is never narrower than the viewport, so narrow pages are centred in the
        // window.
        double docWidth = Math.Max(_viewport.Width, widest + 2 * Margin);
        double y = Margin;
        foreach (var page in _session.Pages)
        {
            var (pw, ph) = page.DisplaySize;
            double w = Math.Round(pw * s), h = Math.Round(ph * s);
            double x = Math.Round((docWidth - w) / 2);
            _slots.Add((page, new Rect(x, Math.Round(y), w, h)));
            y += h + Gap;
        }
        // After the last page the pending Gap is replaced by the bottom Margin; the Max keeps the
        // height non-negative.
        _extent = new Size(docWidth, Math.Max(0, y - Gap + Margin));
    }

    /// <summary>
    /// Binary search for the first slot whose bottom plus half a Gap reaches docY. A point in the
    /// upper half of a gap belongs to the page above and one in the lower half to the page below.
    /// Points past the last page give the last index, and -1 occurs only when there are no slots.
    /// </summary>
    int SlotIndexAt(double docY)
    {
        if (_slots.Count == 0) return -1;
        int lo = 0, hi = _slots.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_slots[mid].DocRect.Bottom + Gap / 2 < docY) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// Linear search by reference. Rect.Empty means the page has no slot in the current layout,
    /// which callers test with IsEmpty.
    /// </summary>
    public Rect SlotOf(PageEntry page)
    {
        EnsureLayout();
        foreach (var (p, r) in _slots) if (ReferenceEquals(p, page)) return r;
        return Rect.Empty;
    }

    // ---- measure / arrange -----------------------------------------------------

    protected override Size MeasureOverride(Size availableSize)
    {
        // An infinite constraint is replaced by a fixed 1000 × 800 viewport, so the fit zoom and
        // document width stay finite.
        var vp = new Size(double.IsInfinity(availableSize.Width) ? 1000 : availableSize.Width,
                          double.IsInfinity(availableSize.Height) ? 800 : availableSize.Height);
        if (vp != _viewport)
        {
            // A half-pixel tolerance prevents a relayout from sub-pixel width jitter; height
            // changes never need one.
            bool widthChanged = Math.Abs(vp.Width - _viewport.Width) > 0.5;
            _viewport = vp;
            if (_zoomMode != ZoomMode.Custom && _session is not null)
            {
                double z = ComputeFitZoom();
                // The fit zoom is applied directly rather than through ApplyZoom, so a resize does
                // no anchor-based scrolling.
                if (Math.Abs(z - _zoom) > 0.0005)
                {
                    _zoom = z;
                    foreach (var v in _views.Values) v.UpdateTransform(ScaleFactor);
                    ScheduleRender();
                    // ZoomChanged is posted to the dispatcher instead of being raised inside the
                    // measure pass.
                    Dispatcher.BeginInvoke(new Action(() => ZoomChanged?.Invoke(this, EventArgs.Empty)));
                }
            }
            // Slot layout depends only on viewport width and zoom, so a height-only change in
            // Custom mode keeps the slots.
            if (widthChanged || _zoomMode != ZoomMode.Custom) _layoutDirty = true;
        }
        EnsureLayout();
        ClampOffset();
        // Realize runs after clamping, so the set of live views matches the final scroll position.
        Realize();
        foreach (var (page, view) in _views)
        {
            var r = SlotOf(page);
            // Each view is measured at its slot size; a view whose page has no slot is measured at
            // zero.
            view.Measure(r.IsEmpty ? new Size(0, 0) : r.Size);
        }
        ScrollOwner?.InvalidateScrollInfo();
        // The panel always takes the full viewport; scrolling works by shifting children in
        // ArrangeOverride.
        return _viewport;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        EnsureLayout();
        foreach (var (page, view) in _views)
        {
            var r = SlotOf(page);
            // Children are placed at their slot position minus the scroll offset, so scrolling is
            // a matter of rearranging.
            if (!r.IsEmpty) view.Arrange(new Rect(r.X - _offset.X, r.Y - _offset.Y, r.Width, r.Height));
        }
        // The current page and a render are updated after every arrange, which includes every
        // scroll step.
        UpdateCurrentPage();
        ScheduleRender();
        return finalSize;
    }

    /// <summary>
    /// Keeps PageViews only for pages that intersect a band reaching 0.6 viewport heights above and
    /// below the viewport. Example: a viewport 800 high at offset 2000 keeps pages intersecting
    /// 1520..3280; views are created for newly needed pages and released for the others.
    /// </summary>
    void Realize()
    {
        if (_session is null) return;
        double top = _offset.Y - _viewport.Height * 0.6, bottom = _offset.Y + _viewport.Height * 1.6;
        var needed = new HashSet<PageEntry>();
        // The scan starts at the slot containing the band top and stops at the first slot that
        // begins below the band, which relies on the slots being sorted.
        for (int i = Math.Max(0, SlotIndexAt(top)); i < _slots.Count; i++)
        {
            var (page, r) = _slots[i];
            if (r.Top > bottom) break;
            if (r.Bottom >= top) needed.Add(page);
        }
        foreach (var (page, view) in _views.ToList())
        {
            // A view outside the band is kept while it holds keyboard focus, hosts the inline text
            // editor or is the source of an active drag, so that interaction is not cut off.
            if (!needed.Contains(page) && !view.IsKeyboardFocusWithin && !ReferenceEquals(_editingView, view)
                && (!ReferenceEquals(_dragView, view) || _drag == DragKind.None))
            { view.Release(); Children.Remove(view); _views.Remove(page); }
        }
        foreach (var page in needed)
        {
            if (_views.ContainsKey(page)) continue;
            // A new view gets the current scale before it joins the panel's children.
            var v = new PageView(this, page);
            v.UpdateTransform(ScaleFactor);
            _views[page] = v;
            Children.Add(v);
        }
    }

    public PageView? ViewFor(PageEntry page) => _views.TryGetValue(page, out var v) ? v : null;
    public IEnumerable<PageView> Views => _views.Values;

    // ---- render scheduling -----------------------------------------------------

    void ScheduleRender()
    {
        // Stop then Start restarts the interval, so continuous scrolling postpones rendering until
        // 110 ms of quiet.
        _renderTimer.Stop();
        _renderTimer.Start();
    }

    /// <summary>
    /// Asks every realized view to render at its slot size. The priority value is the distance from
    /// the slot centre to the viewport centre, plus 100000 for slots outside the viewport, so
    /// visible pages always get values below off-screen ones. Visible views also receive their
    /// visible part, at a value 0.5 below their page's.
    /// </summary>
    void RequestRenders(bool force)
    {
        var viewport = new Rect(_offset.X, _offset.Y, _viewport.Width, _viewport.Height);
        double viewCenter = _offset.Y + _viewport.Height / 2;
        foreach (var (page, view) in _views)
        {
            var r = SlotOf(page);
            if (r.IsEmpty) continue;
            double dist = Math.Abs((r.Top + r.Bottom) / 2 - viewCenter);
            bool vis = r.IntersectsWith(viewport);
            double prio = (vis ? 0 : 100_000) + dist;
            view.RequestRender(r.Size, prio, force);
            if (vis)
            {
                var d = Rect.Intersect(r, viewport);
                // Converted from document to view-local coordinates by subtracting the slot
                // origin. Example: a slot at y = 1104 with the viewport top at 1500 gives a
                // visible part starting at y = 396 within the page.
                view.UpdateVisibleRect(new Rect(d.X - r.X, d.Y - r.Y, d.Width, d.Height), prio - 0.5);
            }
        }
    }

    // ---- current page / navigation ---------------------------------------------

    public int CurrentPageIndex => _currentPage;

    void UpdateCurrentPage()
    {
        if (_session is null || _slots.Count == 0) return;
        // The probe sits 35% down the viewport, capped at 260 pixels, so the current page changes
        // once a page fills the upper part of the screen. Example: a viewport 1000 high probes 260
        // pixels below its top.
        double probe = _offset.Y + Math.Min(_viewport.Height * 0.35, 260);
        int idx = SlotIndexAt(probe);
        // Within 2 pixels of the bottom, the last page becomes current even when it is too short
        // to reach the probe.
        if (_offset.Y + _viewport.Height >= _extent.Height - 2) idx = _slots.Count - 1;
        if (idx != _currentPage) { _currentPage = idx; CurrentPageChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Indices outside the page range are ignored. Without userY the page top is placed 10 pixels
    /// below the viewport top. With userY, a y in page user space, that point goes through the page
    /// geometry and display transform and lands 40 pixels below the top. The current page is set
    /// directly, because the probe may not land on the target page near the document's end.
    /// </summary>
    public void GoToPage(int index, double? userY = null)
    {
        if (_session is null || index < 0 || index >= _session.Pages.Count) return;
        EnsureLayout();
        // _slots is indexed by page index, which holds because EnsureLayout adds one slot per page
        // in session order.
        var r = _slots[index].DocRect;
        double y = r.Top - 10;
        if (userY is double uy)
        {
            var entry = _session.Pages[index];
            // x is passed as 0 because only the y of each transformed point is used.
            var p = entry.Geometry.PointToPage(0, uy);
            var dp = entry.PageToDisplay.Transform(0, p.Item2);
            y = r.Top + dp.Item2 * ScaleFactor - 40;
        }
        SetVerticalOffset(y);
        _currentPage = index;
        CurrentPageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Scroll so that a rectangle in page user space is visible with generous context.</summary>
    public void RevealPageRect(PageEntry page, RectD rect)
    {
        EnsureLayout();
        var slot = SlotOf(page);
        if (slot.IsEmpty) return;
        // Maps page user space to display space (rotation applied) and then to layout pixels. Both
        // corners are transformed and min/max taken, because rotation can swap or flip them.
        var m = page.PageToDisplay.Then(Matrix2D.Scale(ScaleFactor, ScaleFactor));
        var (x1, y1) = m.Transform(rect.X, rect.Y);
        var (x2, y2) = m.Transform(rect.Right, rect.Bottom);
        var docRect = new Rect(slot.X + Math.Min(x1, x2), slot.Y + Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        RevealDocRect(docRect);
    }

    /// <summary>
    /// Scrolls only as far as needed to bring docRect into view with a 60-pixel margin, and leaves
    /// the offset alone when the rectangle is already inside. Vertically, a rectangle within 30
    /// pixels of an edge also scrolls. Example: viewport 0..800 and a rectangle at 770..790; 790
    /// &gt; 800 - 30, so the new offset is 790 - 800 + 60 = 50.
    /// </summary>
    void RevealDocRect(Rect docRect)
    {
        double margin = 60;
        double newY = _offset.Y, newX = _offset.X;
        if (docRect.Top < _offset.Y + margin / 2) newY = docRect.Top - margin;
        else if (docRect.Bottom > _offset.Y + _viewport.Height - margin / 2) newY = docRect.Bottom - _viewport.Height + margin;
        if (docRect.Left < _offset.X) newX = docRect.Left - margin;
        else if (docRect.Right > _offset.X + _viewport.Width) newX = docRect.Right - _viewport.Width + margin;
        // Each setter clamps, so margins that reach past the document edges are cut back to the
        // valid range.
        if (newY != _offset.Y) SetVerticalOffset(newY);
        if (newX != _offset.X) SetHorizontalOffset(newX);
    }

    /// <summary>
    /// Converts the element's bounds to document space by adding the scroll offset to its position
    /// relative to this panel. An InvalidOperationException from TransformToAncestor is swallowed.
    /// </summary>
    public void EnsureVisible(FrameworkElement element)
    {
        try
        {
            var bounds = element.TransformToAncestor(this).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            RevealDocRect(new Rect(bounds.X + _offset.X, bounds.Y + _offset.Y, bounds.Width, bounds.Height));
        }
        catch (InvalidOperationException) { /* not in tree yet */ }
    }

    // ---- IScrollInfo -------------------------------------------------------------

    public bool CanVerticallyScroll { get; set; } = true;
    public bool CanHorizontallyScroll { get; set; } = true;
    public double ExtentWidth => _extent.Width;
    public double ExtentHeight => _extent.Height;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    public double HorizontalOffset => _offset.X;
    public double VerticalOffset => _offset.Y;
    /// <summary>
    /// Set by the hosting ScrollViewer, which is told through InvalidateScrollInfo when extent,
    /// viewport or offset change.
    /// </summary>
    public ScrollViewer? ScrollOwner { get; set; }

    /// <summary>
    /// When the document is smaller than the viewport the maximum is 0, pinning that axis at the
    /// start.
    /// </summary>
    void ClampOffset()
    {
        double maxX = Math.Max(0, _extent.Width - _viewport.Width), maxY = Math.Max(0, _extent.Height - _viewport.Height);
        _offset = new Vector(Math.Clamp(_offset.X, 0, maxX), Math.Clamp(_offset.Y, 0, maxY));
    }

    public void SetVerticalOffset(double offset)
    {
        var old = _offset;
        // The value is stored unclamped and clamped afterwards, so inputs such as double.MaxValue
        // from ScrollToBottom end at the last valid position.
        _offset.Y = offset;
        ClampOffset();
        // An unchanged offset, for example at a scroll limit, skips all invalidation.
        if (old == _offset) return;
        InvalidateMeasure();   // viewport must re-render and Realize must re-run
        ScrollOwner?.InvalidateScrollInfo();
    }

    public void SetHorizontalOffset(double offset)
    {
        var old = _offset;
        _offset.X = offset;
        ClampOffset();
        if (old == _offset) return;
        // Horizontal scrolling does not change which pages are realized, so a rearrange is enough.
        InvalidateArrange();
        ScrollOwner?.InvalidateScrollInfo();
    }

    // Keyboard/wheel scrolling steps.
    const double LineStep = 48;
    public void LineUp() => SetVerticalOffset(_offset.Y - LineStep);
    public void LineDown() => SetVerticalOffset(_offset.Y + LineStep);
    public void LineLeft() => SetHorizontalOffset(_offset.X - LineStep);
    public void LineRight() => SetHorizontalOffset(_offset.X + LineStep);
    /// <summary>
    /// A page step keeps one LineStep of overlap and is never smaller than one LineStep. Example: a
    /// viewport 800 high scrolls 752 pixels.
    /// </summary>
    public void PageUp() => SetVerticalOffset(_offset.Y - Math.Max(LineStep, _viewport.Height - LineStep));
    public void PageDown() => SetVerticalOffset(_offset.Y + Math.Max(LineStep, _viewport.Height - LineStep));
    public void PageLeft() => SetHorizontalOffset(_offset.X - _viewport.Width * 0.9);
    public void PageRight() => SetHorizontalOffset(_offset.X + _viewport.Width * 0.9);
    /// <summary>
    /// Each wheel notch scrolls the system wheel-lines setting times 40 pixels, so 3 lines move 120
    /// pixels.
    /// </summary>
    public void MouseWheelUp() => SetVerticalOffset(_offset.Y - SystemParameters.WheelScrollLines * 40);
    public void MouseWheelDown() => SetVerticalOffset(_offset.Y + SystemParameters.WheelScrollLines * 40);
    public void MouseWheelLeft() => LineLeft();
    public void MouseWheelRight() => LineRight();

    /// <summary>
    /// Only visuals below this panel are scrolled into view; a transform failure for a detached
    /// visual is swallowed.
    /// </summary>
    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        if (visual is FrameworkElement fe && IsAncestorOf(fe))
        {
            try
            {
                var bounds = visual.TransformToAncestor(this).TransformBounds(rectangle);
                RevealDocRect(new Rect(bounds.X + _offset.X, bounds.Y + _offset.Y, bounds.Width, bounds.Height));
            }
            catch (InvalidOperationException) { /* detached */ }
        }
        return rectangle;
    }

    public void ScrollToTop() => SetVerticalOffset(0);
    public void ScrollToBottom() => SetVerticalOffset(double.MaxValue);

    // ---- selection, tools and view state ---------------------------------------

    public event EventHandler? SelectionChanged;
    public event EventHandler<string>? StatusMessage;
    public event EventHandler<FormWidget>? SignatureFieldClicked;
    public event EventHandler? ToolChanged;

    ToolMode _tool = ToolMode.Select;
    public ToolMode Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            // A drag in progress is rolled back and an inline edit committed before the tool
            // changes, so neither finishes under the new tool.
            CancelDrag();
            EndTextEdit(commit: true);
            _tool = value;
            // The text selection survives only into TextSelect and the markup tools, which act on
            // it.
            if (value != ToolMode.TextSelect && !ToolInfo.IsMarkup(value)) ClearTextSelection();
            // The object selection survives only into the Select tool.
            if (value != ToolMode.Select) _selectedObjects.Clear();
            // A selected widget survives only into field tools and Select.
            if (!ToolInfo.IsFieldTool(value) && value != ToolMode.Select) SelectedWidget = null;
            InvalidateAllAdorners();
            UpdateCursor();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            ToolChanged?.Invoke(this, EventArgs.Empty);
            StatusMessage?.Invoke(this, ToolInfo.Hint(value));
        }
    }

    bool _designMode;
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
            // Leaving design mode drops an active field tool. _tool is assigned directly, so the
            // Tool setter's cursor and hint updates do not run here.
            if (!value && ToolInfo.IsFieldTool(_tool)) _tool = ToolMode.Select;
            RefreshFields();
            InvalidateAllAdorners();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            ToolChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    bool _highlightFields = true;
    public bool HighlightFields
    {
        get => _highlightFields;
        // Every realized view re-syncs its fields, passing null rather than a single field.
        set { _highlightFields = value; foreach (var v in _views.Values) v.SyncFields(null); }
    }

    /// <summary>
    /// Selected edit objects with their pages. Membership is checked by reference throughout this
    /// class.
    /// </summary>
    readonly List<SelectedObject> _selectedObjects = new();
    public IReadOnlyList<SelectedObject> SelectedObjects => _selectedObjects;
    public FormWidget? SelectedWidget { get; private set; }

    public bool HasSelection => _selectedObjects.Count > 0 || SelectedWidget is not null;

    public void ClearSelection()
    {
        if (_selectedObjects.Count == 0 && SelectedWidget is null) return;
        _selectedObjects.Clear();
        SelectedWidget = null;
        InvalidateAllAdorners();
        // Widgets re-sync only in design mode. The Where predicate ignores its element, so this
        // loop covers either all views or none.
        foreach (var v in _views.Values.Where(_ => _designMode)) v.SyncFields(null);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Replaces the selection or, with add, extends it; an already selected object is not added
    /// twice. Selecting an object always clears the widget selection.
    /// </summary>
    public void SelectObject(PageEntry page, EditObject obj, bool add = false)
    {
        if (!add) _selectedObjects.Clear();
        if (!_selectedObjects.Any(s => ReferenceEquals(s.Object, obj))) _selectedObjects.Add(new SelectedObject(page, obj));
        SelectedWidget = null;
        InvalidateAllAdorners();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Widget and object selections exclude each other. Callers pass null to clear the widget
    /// selection.
    /// </summary>
    public void SelectWidget(FormWidget w)
    {
        SelectedWidget = w;
        _selectedObjects.Clear();
        foreach (var v in _views.Values) { v.SyncFields(null); v.InvalidateAdorner(); }
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    void InvalidateAllAdorners() { foreach (var v in _views.Values) v.InvalidateAdorner(); }

    // ---- search ------------------------------------------------------------------

    IReadOnlyList<SearchHit> _searchHits = Array.Empty<SearchHit>();

    /// <summary>
    /// Stores the hits for DrawHighlights and repaints highlights in every realized view. It
    /// scrolls to the union of the current hit's rectangles, so a match spanning several lines is
    /// revealed as a whole.
    /// </summary>
    public void SetSearchResults(IReadOnlyList<SearchHit> hits, SearchHit? current)
    {
        _searchHits = hits;
        _currentHit = current;
        foreach (var v in _views.Values) v.InvalidateHighlights();
        if (current is not null && current.Rects.Count > 0)
        {
            var union = current.Rects[0];
            foreach (var r in current.Rects.Skip(1)) union = union.Union(r);
            RevealPageRect(current.Page, union);
        }
    }

    public void ClearTextSelection()
    {
        // The positional pattern returns when there is no selection; otherwise it binds the page
        // whose highlights need repainting.
        if (_textSelection is not (var page, _, _)) return;
        _textSelection = null;
        ViewFor(page)?.InvalidateHighlights();
    }

    public bool HasTextSelection => _textSelection is not null;

    /// <summary>
    /// Start and End are inclusive character indices, hence end + 1 in the range. Example: the
    /// selection (5, 9) returns five characters. Returns an empty string when nothing is selected
    /// or no session is set.
    /// </summary>
    public string GetSelectedText()
    {
        if (_textSelection is not (var page, int start, int end) || _session is null) return "";
        var text = _session.GetPageText(page);
        start = Math.Clamp(start, 0, text.Length); end = Math.Clamp(end, 0, text.Length - 1);
        // CRLF pairs become single LF characters.
        return end < start ? "" : text.Text[start..(end + 1)].Replace("\r\n", "\n");
    }

    /// <summary>Apply highlight/underline/strikeout over the current text selection.</summary>
    public void MarkupSelection(MarkupKind kind)
    {
        // Builds one markup object for the selected characters. The page text gives one rectangle
        // per line, their union becomes Bounds, and the selected text is stored with it. A
        // selection with no line rectangles adds nothing.
        if (_textSelection is not (var page, int start, int end) || _session is null) return;
        var lineRects = _session.GetPageText(page).GetLineRects(start, end - start + 1);
        if (lineRects.Count == 0) return;
        var bounds = lineRects.Aggregate((a, b) => a.Union(b));
        // Highlight uses the configurable default colour; underline and strike-out use fixed
        // colours.
        uint color = kind switch { MarkupKind.Highlight => Defaults.HighlightColor, MarkupKind.Underline => 0x2563EB, _ => 0xDC2626 };
        var mk = new MarkupObject { Kind = kind, Color = color, Rects = lineRects, Bounds = bounds, MarkedText = GetSelectedText() };
        _session.AddObject(page, mk);
        ClearTextSelection();
    }

    /// <summary>Paint search hits and the text selection of one page.</summary>
    public void DrawHighlights(PageView view, DrawingContext dc)
    {
        // Brushes are created on every call. The current hit's outline width is divided by the
        // view scale, so it stays about 1.2 screen pixels wide at any zoom.
        var hitFill = new SolidColorBrush(Color.FromArgb(80, 255, 212, 0));
        var currentFill = new SolidColorBrush(Color.FromArgb(128, 255, 138, 0));
        var currentPen = new Pen(new SolidColorBrush(Color.FromRgb(255, 43, 214)), 1.2 / Math.Max(0.05, view.Scale));
        foreach (var hit in _searchHits)
        {
            if (!ReferenceEquals(hit.Page, view.Page)) continue;
            // Each hit rectangle is inflated by 0.6 page units; the current hit gets the stronger
            // fill and an outline.
            bool isCurrent = ReferenceEquals(hit, _currentHit);
            foreach (var r in hit.Rects)
                dc.DrawRectangle(isCurrent ? currentFill : hitFill, isCurrent ? currentPen : null, Wpf.ToRect(r.Inflate(0.6)));
        }
        // The text selection is painted only on the page that holds it.
        if (_textSelection is (var page, int start, int end) && ReferenceEquals(page, view.Page) && _session is not null)
        {
            var text = _session.GetPageText(page);
            var selectionFill = new SolidColorBrush(Color.FromArgb(85, 0, 140, 255));
            foreach (var r in text.GetLineRects(start, end - start + 1))
                dc.DrawRectangle(selectionFill, null, Wpf.ToRect(r));
        }
    }

    // ---- hit testing -------------------------------------------------------------

    double Px(PageView v) => 1.0 / Math.Max(0.05, v.Scale);

    /// <summary>
    /// Walks objects from last to first, so later objects in the list win overlapping hits. The
    /// tolerance is 4 screen pixels converted to page units through the view scale. Markup objects
    /// hit only on their line rectangles, so a click between highlighted lines falls through.
    /// </summary>
    EditObject? HitObject(PageView view, Point p)
    {
        double tol = 4 * Px(view);
        for (int i = view.Page.Objects.Count - 1; i >= 0; i--)
        {
            var o = view.Page.Objects[i];
            var b = o.Bounds.Inflate(tol);
            if (o is MarkupObject m)
            { if (m.Rects.Any(r => r.Inflate(tol).Contains(p.X, p.Y))) return o; }
            else if (b.Contains(p.X, p.Y)) return o;
        }
        return null;
    }

    /// <summary>
    /// Reverse order gives later widgets precedence; the tolerance is 3 screen pixels.
    /// </summary>
    FormWidget? HitWidget(PageView view, Point p)
    {
        if (_session is null) return null;
        double tol = 3 * Px(view);
        return Enumerable.Reverse(_session.WidgetsOn(view.Page)).FirstOrDefault(w => w.Bounds.Inflate(tol).Contains(p.X, p.Y));
    }

    /// <summary>Resize handles in page space: clockwise from top-left (0).</summary>
    static IEnumerable<Point> Handles(RectD b) => new[]
    {
        new Point(b.X, b.Y), new Point(b.CenterX, b.Y), new Point(b.Right, b.Y), new Point(b.Right, b.CenterY),
        new Point(b.Right, b.Bottom), new Point(b.CenterX, b.Bottom), new Point(b.X, b.Bottom), new Point(b.X, b.CenterY),
    };

    /// <summary>
    /// Start and End are stored as fractions of the local size. Scaling them by that size and
    /// mapping through LocalToPage gives page coordinates. Example: Start (0.1, 0.5) on a 200 × 40
    /// local box is local point (20, 20) before the transform.
    /// </summary>
    static (Point A, Point B) LineEnds(ShapeObject s)
    {
        var (lw, lh) = s.LocalSize;
        var m = s.LocalToPage;
        var (ax, ay) = m.Transform(s.Start.X * lw, s.Start.Y * lh);
        var (bx, by) = m.Transform(s.End.X * lw, s.End.Y * lh);
        return (new Point(ax, ay), new Point(bx, by));
    }

    static bool IsLine(EditObject o) => o is ShapeObject { Kind: ShapeKind.Line or ShapeKind.Arrow };
    /// <summary>
    /// Locked objects, markup and notes never get resize handles.
    /// </summary>
    static bool CanResize(EditObject o) => !o.Locked && o is not MarkupObject and not NoteObject;

    /// <summary>
    /// Returns a handle index 0–7, clockwise from top-left as in Handles and ResizeRect. Returns
    /// 100 or 101 for the start or end of a selected line, or -1 for no handle. In design mode only
    /// the selected widget's handles count. Otherwise exactly one resizable object must be selected
    /// on this page. Line ends use a round grab area 30% larger than the square box around the
    /// other handles.
    /// </summary>
    int HitHandle(PageView view, Point p)
    {
        double px = 6 * Px(view);              // generous grab area, ~constant on screen
        if (DesignMode)
        {
            if (SelectedWidget is null || !ReferenceEquals(SelectedWidget.Page, view.Page)) return -1;
            int i = 0;
            foreach (var h in Handles(SelectedWidget.Bounds))
            { if (Math.Abs(h.X - p.X) <= px && Math.Abs(h.Y - p.Y) <= px) return i; i++; }
            return -1;
        }
        if (_selectedObjects.Count != 1 || !ReferenceEquals(_selectedObjects[0].Page, view.Page)) return -1;
        var obj = _selectedObjects[0].Object;
        if (!CanResize(obj)) return -1;
        if (IsLine(obj))
        {
            var (a, b) = LineEnds((ShapeObject)obj);
            if ((a - p).Length <= px * 1.3) return 100;
            if ((b - p).Length <= px * 1.3) return 101;
            return -1;
        }
        int j = 0;
        foreach (var h in Handles(obj.Bounds))
        { if (Math.Abs(h.X - p.X) <= px && Math.Abs(h.Y - p.Y) <= px) return j; j++; }
        return -1;
    }

    /// <summary>True if the interaction started in an embedded form-field editor (text box,
    /// combo, date picker, signature field) living on this page — such clicks belong to the
    /// field, not to the document's selection/drag handling.</summary>
    static bool IsFromFieldEditor(PageView view, object? source)
    {
        // Climbs from the event source until it reaches the page overlay. Visuals use the visual
        // parent; other elements, such as content elements, use the logical parent.
        for (DependencyObject? d = source as DependencyObject; d is not null && !ReferenceEquals(d, view.Overlay);
             d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
            // Any TextBox counts, the inline text editor included.
            if (d is IFieldEditor || d is TextBox) return true;
        }
        return false;
    }

    // ---- pointer handling (called by PageView) ------------------------------------

    enum DragKind { None, Move, Resize, LineEnd, MoveWidget, ResizeWidget, Create, Ink, TextSelect, RubberBand, Pan }

    /// <summary>
    /// Screen pixels the pointer must travel before a press becomes a drag; below this, release is
    /// treated as a click.
    /// </summary>
    const double DragThreshold = 2.5;

    /// <summary>
    /// Page view where the drag started. Moves reported by other views are ignored, except for
    /// hand-tool panning. Null marks a middle-button pan of the whole panel.
    /// </summary>
    PageView? _dragView;
    DragKind _drag = DragKind.None;
    /// <summary>
    /// _dragStart is fixed at the press; _dragLast follows the pointer and gives Move its
    /// incremental deltas.
    /// </summary>
    Point _dragStart, _dragLast;
    /// <summary>
    /// Separates a drag from a click at release, and gates the rubber-band and create previews.
    /// </summary>
    bool _dragMoved;
    /// <summary>
    /// Handle index from HitHandle for the active resize or line-end drag.
    /// </summary>
    int _handle = -1;
    /// <summary>
    /// Snapshot of each selected object at drag start. It is the before state for undo on commit
    /// and the source for restoring on cancel.
    /// </summary>
    readonly List<(SelectedObject O, EditObject Before)> _dragBefore = new();
    /// <summary>
    /// Form field state captured before a widget drag, used for the commit or for restoring on
    /// cancel.
    /// </summary>
    FieldState? _widgetBefore;
    /// <summary>
    /// Widget bounds at drag start. Widget moves and resizes are computed from here and the total
    /// pointer travel, not incrementally.
    /// </summary>
    RectD _widgetStartBounds;
    /// <summary>
    /// _panStart and _panOffsetStart hold the pointer position in panel coordinates and the scroll
    /// offset at pan start; the new offset is the start offset minus the pointer travel.
    /// </summary>
    Point _panStart;
    Vector _panOffsetStart;
    /// <summary>
    /// Ink points in page space for the stroke being drawn; consumed by FinishInk and cleared at
    /// release or cancel.
    /// </summary>
    readonly List<Point> _ink = new();

    /// <summary>
    /// Builds a context menu for the clicked point. Design mode offers widget actions when a widget
    /// is hit. Otherwise an active text selection gets text actions, or an object under the pointer
    /// gets object actions. Paste and page commands follow in each of these cases. The event is
    /// marked handled.
    /// </summary>
    internal void OnPageContextMenu(PageView view, MouseButtonEventArgs e)
    {
        if (_session is null) return;
        var p = view.ToPage(e);
        var menu = new ContextMenu();
        // Local helper that adds a menu item running the action when clicked.
        MenuItem Add(string header, string? gesture, Action action, bool enabled = true)
        {
            var mi = new MenuItem { Header = header, InputGestureText = gesture ?? "", IsEnabled = enabled };
            mi.Click += (_, _) => action();
            menu.Items.Add(mi);
            return mi;
        }
        if (DesignMode)
        {
            var w = HitWidget(view, p);
            if (w is not null)
            {
                // Right-clicking a widget selects it first, so Duplicate and Delete act on it.
                SelectWidget(w);
                Add("Duplizieren", "Strg+D", DuplicateSelection);
                // A field with several widgets loses only this option; a single-widget field is
                // deleted whole, the same split DeleteSelection makes.
                Add(w.Field.Widgets.Count > 1 ? "Option entfernen" : "Feld löschen", "Entf", DeleteSelection);
                menu.Items.Add(new Separator());
            }
        }
        else if (HasTextSelection)
        {
            Add("Text kopieren", "Strg+C", () => CopySelection());
            Add("Hervorheben", null, () => MarkupSelection(MarkupKind.Highlight));
            Add("Unterstreichen", null, () => MarkupSelection(MarkupKind.Underline));
            Add("Durchstreichen", null, () => MarkupSelection(MarkupKind.StrikeOut));
            menu.Items.Add(new Separator());
        }
        else if (HitObject(view, p) is { } obj)
        {
            // An unselected object becomes the only selection; an already selected one keeps the
            // multi-selection, so the commands apply to all selected objects.
            if (!_selectedObjects.Any(s => ReferenceEquals(s.Object, obj))) SelectObject(view.Page, obj);
            if (obj is TextObject t) Add("Text bearbeiten", "Enter", () => BeginTextEdit(view, t, false));
            if (obj is NoteObject n) Add("Kommentar bearbeiten", null, () => EditNote(view.Page, n));
            Add("Kopieren", "Strg+C", () => CopySelection());
            Add("Ausschneiden", "Strg+X", () => CopySelection(cut: true));
            Add("Duplizieren", "Strg+D", DuplicateSelection);
            menu.Items.Add(new Separator());
            Add("In den Vordergrund", null, () => _session.ReorderObject(view.Page, obj, true));
            Add("In den Hintergrund", null, () => _session.ReorderObject(view.Page, obj, false));
            // The lock toggle goes through ModifyObjects with a label, like the other session
            // edits.
            Add(obj.Locked ? "Entsperren" : "Sperren", null, () => _session.ModifyObjects(new[] { (view.Page, obj) },
                o => o.Locked = !o.Locked, obj.Locked ? "Entsperren" : "Sperren"));
            menu.Items.Add(new Separator());
            Add("Löschen", "Entf", DeleteSelection);
            menu.Items.Add(new Separator());
        }
        Add("Einfügen", "Strg+V", Paste);
        menu.Items.Add(new Separator());
        Add("Seite nach rechts drehen", null, () => _session.RotatePages(new[] { view.Page }, 90));
        Add("Seite nach links drehen", null, () => _session.RotatePages(new[] { view.Page }, -90));
        // The blank page takes this page's geometry size and is inserted right after it.
        Add("Leere Seite danach einfügen", null, () => _session.InsertBlankPage(_session.IndexOf(view.Page) + 1, view.Page.Geometry.Width, view.Page.Geometry.Height));
        // Disabled when only one page remains. An InvalidOperationException from the session
        // becomes a status message.
        Add("Seite löschen", null, () => { try { _session.DeletePages(new[] { view.Page }); } catch (InvalidOperationException ex) { StatusMessage?.Invoke(this, ex.Message); } }, _session.Pages.Count > 1);
        menu.PlacementTarget = view; menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Starts an interaction on a page. It commits any inline edit, records the press point in page
    /// space and chooses a DragKind by tool. Most cases only set _drag; the work happens in
    /// OnPagePointerMove and OnPagePointerUp. Double-clicking text or a note opens its editor and
    /// returns before mouse capture.
    /// </summary>
    internal void OnPagePointerDown(PageView view, MouseButtonEventArgs e)
    {
        if (_session is null) return;
        // A click inside the (already open) text editor keeps editing untouched.
        if (_editor is not null && IsDescendant(_editor, e.OriginalSource as DependencyObject)) return;
        // A press outside the editor commits the open edit before the press is processed.
        if (_editor is not null) EndTextEdit(commit: true);
        // All hit tests and drag state from here on use page coordinates.
        var p = view.ToPage(e);
        _dragView = view;
        _dragStart = _dragLast = p;
        _dragMoved = false;
        _handle = -1;

        switch (_tool)
        {
            case ToolMode.Hand:
                StartPan(e);
                break;
            case ToolMode.Select:
                if (DesignMode)
                {
                    _handle = HitHandle(view, p);
                    // Handles take precedence over the widget body, so a press on a handle resizes
                    // instead of moving.
                    if (_handle >= 0 && SelectedWidget is not null) { BeginWidgetDrag(DragKind.ResizeWidget); break; }
                    var w = HitWidget(view, p);
                    if (w is not null)
                    {
                        SelectWidget(w);
                        BeginWidgetDrag(DragKind.MoveWidget);
                    }
                    else
                    {
                        // An empty press in design mode deselects the widget and starts no drag.
                        SelectWidget(null!);
                        _drag = DragKind.None;   // empty canvas: nothing to move
                    }
                }
                else
                {
                    _handle = HitHandle(view, p);
                    // Indices 100 and 101 are line endpoints and start a LineEnd drag; 0–7 start a
                    // box resize.
                    if (_handle >= 0) { BeginObjectDrag(_handle >= 100 ? DragKind.LineEnd : DragKind.Resize); break; }
                    var obj = HitObject(view, p);
                    if (obj is not null)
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
                            EditNote(view.Page, n);
                            e.Handled = true;
                            return;
                        }
                        // Ctrl+click on an object that is already selected removes it from the
                        // selection and starts no drag.
                        bool add = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                        if (add && _selectedObjects.Any(s => ReferenceEquals(s.Object, obj)))
                        {
                            _selectedObjects.RemoveAll(s => ReferenceEquals(s.Object, obj));
                            InvalidateAllAdorners();
                            SelectionChanged?.Invoke(this, EventArgs.Empty);
                            e.Handled = true;
                            return;
                        }
                        // Pressing an already selected object keeps the whole selection, so all
                        // selected objects move together.
                        if (!_selectedObjects.Any(s => ReferenceEquals(s.Object, obj))) SelectObject(view.Page, obj, add);
                        BeginObjectDrag(DragKind.Move);
                    }
                    else
                    {
                        // A click inside a field editor (combo box, date picker, text box) is handled by the
                        // field itself — no rubber band here.
                        if (IsFromFieldEditor(view, e.OriginalSource)) { ClearSelection(); _drag = DragKind.None; break; }
                        // A press on empty page area clears both selections and starts a
                        // rubber-band selection.
                        ClearSelection(); ClearTextSelection();
                        _drag = DragKind.RubberBand;
                    }
                }
                break;
            case ToolMode.TextSelect:
            case ToolMode.Highlight:
            case ToolMode.Underline:
            case ToolMode.StrikeOut:
            {
                // A press within 12 page units of the nearest character box starts a character
                // selection. Otherwise TextSelect falls back to a rubber band, and the markup
                // tools draw a free rectangle as a Create drag.
                var pt = _session.GetPageText(view.Page);
                int nearest = pt.Length > 0 ? pt.Nearest(p.X, p.Y) : -1;
                ClearTextSelection();
                if (nearest >= 0 && pt.Boxes[nearest].Inflate(12).Contains(p.X, p.Y))
                { _textSelection = (view.Page, nearest, nearest); _drag = DragKind.TextSelect; }
                else _drag = _tool == ToolMode.TextSelect ? DragKind.RubberBand : DragKind.Create;
                break;
            }
            case ToolMode.ReplaceText:
                // Replace text acts on the press itself and needs no drag or capture.
                ReplaceTextAt(view, p);
                e.Handled = true;
                Focus();
                return;
            case ToolMode.Ink:
                _ink.Clear();
                _ink.Add(p);
                _drag = DragKind.Ink;
                break;
            default:
                // All other tools create an object from the rectangle between press and release.
                _drag = DragKind.Create;
                break;
        }
        // Capture on the overlay delivers moves and the release even outside the page. Select
        // without a drag does not capture, leaving the click to embedded controls.
        if (_drag != DragKind.None || _tool != ToolMode.Select)
        {
            e.Handled = true;
            Focus();
            view.Overlay.CaptureMouse();
        }
        else if (!IsFromFieldEditor(view, e.OriginalSource))
        {
            Focus();   // clicking an empty page should move keyboard focus to the viewport so scroll keys work
        }
    }

    /// <summary>
    /// Climbs visual parents for visuals and logical parents otherwise, up to the root, comparing
    /// by reference.
    /// </summary>
    static bool IsDescendant(DependencyObject ancestor, DependencyObject? d)
    {
        for (; d is not null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (ReferenceEquals(d, ancestor)) return true;
        return false;
    }

    /// <summary>
    /// The start point is taken in panel coordinates, not page coordinates, because panning moves
    /// the page on screen.
    /// </summary>
    void StartPan(MouseEventArgs e)
    {
        _drag = DragKind.Pan;
        _panStart = e.GetPosition(this);
        _panOffsetStart = _offset;
        Cursor = Cursors.ScrollAll;
    }

    /// <summary>Middle-button pan (works with every tool).</summary>
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        // Middle-button panning captures the panel and clears _dragView. The preview move and
        // release handlers use that null to tell a panel pan from a hand-tool pan routed through a
        // page view.
        if (e.ChangedButton == MouseButton.Middle && _session is not null)
        {
            StartPan(e);
            _dragView = null;
            CaptureMouse();
            e.Handled = true;
        }
        base.OnPreviewMouseDown(e);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        if (_drag == DragKind.Pan && _dragView is null)
        {
            var d = e.GetPosition(this) - _panStart;
            SetHorizontalOffset(_panOffsetStart.X - d.X);
            SetVerticalOffset(_panOffsetStart.Y - d.Y);
            e.Handled = true;
        }
        base.OnPreviewMouseMove(e);
    }

    protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
    {
        if (_drag == DragKind.Pan && _dragView is null && e.ChangedButton == MouseButton.Middle)
        {
            _drag = DragKind.None;
            ReleaseMouseCapture();   // (only when our own blanket capture is active, not a text selection)
            UpdateCursor();
            e.Handled = true;
        }
        base.OnPreviewMouseUp(e);
    }

    /// <summary>
    /// Snapshots every selected object, including locked ones and ones on other pages. Move skips
    /// those, but the snapshot list is also what gets committed on release or restored on cancel.
    /// </summary>
    void BeginObjectDrag(DragKind kind)
    {
        _drag = kind;
        _dragBefore.Clear();
        foreach (var s in _selectedObjects) _dragBefore.Add((s, s.Object.Clone()));
    }

    /// <summary>
    /// _drag is set even without a selected widget; the move handler then only repaints.
    /// </summary>
    void BeginWidgetDrag(DragKind kind)
    {
        _drag = kind;
        if (SelectedWidget is null) return;
        _widgetBefore = SelectedWidget.Field.CaptureState();
        _widgetStartBounds = SelectedWidget.Bounds;
    }

    internal void OnPagePointerMove(PageView view, MouseEventArgs e)
    {
        if (_drag == DragKind.None || _dragView is null) return;
        var p = view.ToPage(e);
        // Hand-tool panning uses panel coordinates, so it keeps working when the pointer leaves
        // the page it started on.
        if (_drag == DragKind.Pan)
        {
            var d = e.GetPosition(this) - _panStart;
            SetHorizontalOffset(_panOffsetStart.X - d.X);
            SetVerticalOffset(_panOffsetStart.Y - d.Y);
            e.Handled = true;
            return;
        }
        // Every other drag ignores moves reported by a different page view.
        if (!ReferenceEquals(view, _dragView)) return;
        // Nothing changes until the threshold is crossed. The distance is page units times scale,
        // which gives screen pixels. Example: 1.5 units at scale 2 is 3 pixels, enough to start
        // the drag.
        if (!_dragMoved && (p - _dragStart).Length * view.Scale < DragThreshold) return;
        _dragMoved = true;
        var pg = view.Page.Geometry;
        switch (_drag)
        {
            case DragKind.Move:
            {
                // Move is incremental from the last pointer position, so each object keeps its own
                // position relative to the others.
                var d = p - _dragLast;
                foreach (var (os, _) in _dragBefore)
                {
                    if (os.Object.Locked || !ReferenceEquals(os.Page, view.Page)) continue;
                    var b = os.Object.Bounds.Offset(d.X, d.Y);
                    // The centre is clamped to the page, so an object can extend half off an edge
                    // but never leave the page entirely.
                    double cx = Math.Clamp(b.CenterX, 0, pg.Width), cy = Math.Clamp(b.CenterY, 0, pg.Height);
                    b = b.Offset(cx - b.CenterX, cy - b.CenterY);
                    // Markup objects are moved with MoveTo instead of setting Bounds, as
                    // everywhere else in this class.
                    if (os.Object is MarkupObject mm) mm.MoveTo(b);
                    else os.Object.Bounds = b;
                    view.SyncObject(os.Object);
                }
                break;
            }
            case DragKind.Resize:
            {
                if (_dragBefore.Count == 1)
                {
                    var (os, before) = _dragBefore[0];
                    // Images with KeepAspectRatio keep it unless Shift is held; other objects keep
                    // it only while Shift is held (XOR).
                    bool keep = (os.Object is ImageObject im && im.KeepAspectRatio) ^ Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                    // Each step resizes from the pre-drag bounds, so the result depends only on
                    // the current pointer position and not on earlier steps.
                    os.Object.Bounds = ResizeRect(before.Bounds, _handle, p, keep, Min: 4);
                    view.SyncObject(os.Object);
                }
                else view.InvalidateAdorner();
                break;
            }
            case DragKind.LineEnd:
            {
                if (_dragBefore.Count == 1 && _dragBefore[0].O.Object is ShapeObject line)
                {
                    // The line is rebuilt from its original endpoints on each move. The dragged
                    // end is replaced, and with Shift it snaps to 45° steps around the fixed end.
                    var (a, b) = LineEnds((ShapeObject)_dragBefore[0].Before);
                    if (_handle == 100) a = Constrain(b, p); else b = Constrain(a, p);
                    SetLine(line, a, b);
                    view.SyncObject(line);
                }
                else view.InvalidateAdorner();
                break;
            }
            case DragKind.MoveWidget:
            {
                if (SelectedWidget is null) { view.InvalidateAdorner(); break; }
                var d = p - _dragStart;
                var b = _widgetStartBounds.Offset(d.X, d.Y);
                // Unlike objects, widgets are clamped so their whole rectangle stays on the page
                // when it fits.
                b = b.Offset(Math.Clamp(b.X, 0, Math.Max(0, pg.Width - b.Width)) - b.X,
                             Math.Clamp(b.Y, 0, Math.Max(0, pg.Height - b.Height)) - b.Y);
                SelectedWidget.Bounds = b;
                SelectedWidget.GeometryChanged = true;
                view.SyncFields(SelectedWidget.Field);
                view.InvalidateAdorner();
                break;
            }
            case DragKind.ResizeWidget:
            {
                if (SelectedWidget is null) { view.InvalidateAdorner(); break; }
                // Check boxes and radio buttons keep their starting proportions while resized.
                bool keep = SelectedWidget.Field.Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton;
                SelectedWidget.Bounds = ResizeRect(_widgetStartBounds, _handle, p, keep, Min: 4);
                SelectedWidget.GeometryChanged = true;
                view.SyncFields(SelectedWidget.Field);
                view.InvalidateAdorner();
                break;
            }
            case DragKind.Ink:
            {
                // A point is added only after the pointer travels 1.2 screen pixels from the last
                // one, which thins the stroke.
                if ((p - _ink[^1]).Length * view.Scale >= 1.2) _ink.Add(p);
                view.InvalidateAdorner();
                break;
            }
            case DragKind.TextSelect:
            {
                if (_textSelection is not (var pg1, int s, int e0)) { view.InvalidateAdorner(); break; }
                int nearest = _session!.GetPageText(view.Page).Nearest(p.X, p.Y);
                if (nearest < 0) break;
                // On the first move the anchor is the single pressed character; afterwards
                // _textAnchor holds it, so the selection always spans anchor to pointer. Example:
                // press at 40, drag to 35, giving (35, 40).
                int anchor = s == e0 ? s : _textAnchor;
                _textAnchor = anchor;
                _textSelection = (view.Page, Math.Min(anchor, nearest), Math.Max(anchor, nearest));
                view.InvalidateHighlights();
                break;
            }
            default:
                view.InvalidateAdorner();
                break;
        }
        // _dragLast is updated after handling, so the next Move delta starts from here.
        _dragLast = p;
        e.Handled = true;
    }

    /// <summary>
    /// Ends the drag. State is reset and capture released first, then the gesture is committed to
    /// the session according to its kind. The finally block clears snapshots and ink, repaints
    /// adorners and raises SelectionChanged even when a commit throws.
    /// </summary>
    internal void OnPagePointerUp(PageView view, MouseButtonEventArgs e)
    {
        if (_drag == DragKind.None) return;
        // The kind is copied because _drag is reset before the commit work.
        var kind = _drag;
        var p = view.ToPage(e);
        _drag = DragKind.None;
        view.Overlay.ReleaseMouseCapture();
        e.Handled = true;
        if (_session is null) return;
        try
        {
            switch (kind)
            {
                case DragKind.Pan:
                    UpdateCursor();
                    break;
                case DragKind.Move:
                case DragKind.Resize:
                case DragKind.LineEnd:
                    // A click without movement commits nothing. Otherwise each dragged object gets
                    // its own commit against its snapshot.
                    if (_dragMoved)
                    {
                        string label = kind == DragKind.Move ? "Verschieben" : "Größe ändern";
                        foreach (var (os, before) in _dragBefore)
                            _session.CommitObjectChange(os.Page, os.Object, before, label);
                    }
                    break;
                case DragKind.MoveWidget:
                case DragKind.ResizeWidget:
                    if (_dragMoved && SelectedWidget is not null && _widgetBefore is not null)
                        _session.CommitFieldChange(SelectedWidget.Field, _widgetBefore, kind == DragKind.MoveWidget ? "Feld verschieben" : "Feldgröße ändern");
                    break;
                case DragKind.RubberBand:
                    // A rubber band released without movement leaves the selection that was
                    // cleared at the press empty.
                    if (_dragMoved)
                    {
                        var rect = RectD.FromPoints(_dragStart.X, _dragStart.Y, p.X, p.Y);
                        SelectInRect(view, rect);
                    }
                    break;
                case DragKind.TextSelect:
                    // Releasing a text drag under a markup tool applies that markup at once; under
                    // TextSelect the character count is reported instead.
                    if (_tool is ToolMode.Highlight or ToolMode.Underline or ToolMode.StrikeOut && _textSelection is not null)
                        MarkupSelection(_tool == ToolMode.Highlight ? MarkupKind.Highlight : _tool == ToolMode.Underline ? MarkupKind.Underline : MarkupKind.StrikeOut);
                    else if (_textSelection is not null) StatusMessage?.Invoke(this, $"{GetSelectedText().Length} Zeichen markiert · Strg+C kopiert · Rechtsklick für Markierungen");
                    break;
                case DragKind.Ink:
                    FinishInk(view);
                    break;
                case DragKind.Create:
                    // Create is told whether the pointer moved, so it can place a default-sized
                    // object for a click.
                    FinishCreate(view, _dragStart, p, _dragMoved);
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

    /// <summary>
    /// Restores every snapshotted object and the widget's field state, releases capture, clears
    /// drag state and rebuilds all visuals so the restored state shows. Does nothing when no drag
    /// is active.
    /// </summary>
    void CancelDrag()
    {
        if (_drag == DragKind.None) return;
        foreach (var (os, before) in _dragBefore) os.Object.CopyFrom(before);
        if (_widgetBefore is not null && SelectedWidget is not null) SelectedWidget.Field.RestoreState(_widgetBefore);
        _drag = DragKind.None;
        _dragView?.Overlay.ReleaseMouseCapture();
        _dragBefore.Clear();
        _widgetBefore = null;
        _ink.Clear();
        foreach (var v in _views.Values) { v.RebuildObjects(); if (_designMode) v.SyncFields(null); }
        InvalidateAllAdorners();
    }

    internal void OnPageHover(PageView view, MouseEventArgs e)
    {
        if (_drag != DragKind.None) return;
        var p = view.ToPage(e);
        // Image and stamp tools track the hover point and repaint both the previous and the
        // current view, so the placement ghost follows the pointer across pages.
        if (_tool is ToolMode.PlaceImage or ToolMode.Stamp)
        {
            var old = _hoverView;
            _hoverView = view; _hoverPoint = p;
            if (old is not null && !ReferenceEquals(old, view)) old.InvalidateAdorner();
            view.InvalidateAdorner();
        }
        else if (_tool == ToolMode.Select)
        {
            int h = HitHandle(view, p);
            if (h >= 0)
            {
                // Handle cursors repeat every four indices: 0 and 4 are NW–SE, 1 and 5 vertical, 2
                // and 6 NE–SW, 3 and 7 horizontal; line ends get a cross.
                view.Overlay.Cursor = h >= 100 ? Cursors.Cross
                    : (h % 4) switch { 0 => Cursors.SizeNWSE, 1 => Cursors.SizeNS, 2 => Cursors.SizeNESW, _ => Cursors.SizeWE };
            }
            else
            {
                bool hit = DesignMode ? HitWidget(view, p) is not null : HitObject(view, p) is not null;
                view.Overlay.Cursor = hit ? Cursors.SizeAll : null;
            }
        }
        else if (_tool == ToolMode.ReplaceText && _session is not null)
        {
            var pt = _session.GetPageText(view.Page);
            // Shows an I-beam only where a character lies within 1.5 page units, the same test
            // ReplaceTextAt uses.
            view.Overlay.Cursor = pt.HitTest(p.X, p.Y, 1.5) >= 0 ? Cursors.IBeam : Cursors.No;
        }
    }

    void UpdateCursor()
    {
        // Select uses a null cursor, leaving the inherited one. The same cursor is set on the
        // panel and on every page overlay.
        Cursor cursor = _tool switch
        {
            ToolMode.Hand => Cursors.Hand,
            ToolMode.TextSelect or ToolMode.AddText or ToolMode.ReplaceText or ToolMode.Highlight or ToolMode.Underline or ToolMode.StrikeOut => Cursors.IBeam,
            ToolMode.Ink => Cursors.Pen,
            ToolMode.Select => null!,
            _ => Cursors.Cross,
        };
        Cursor = cursor;
        foreach (var v in _views.Values) v.Overlay.Cursor = cursor;
    }

    // ---- geometry helpers --------------------------------------------------------

    static RectD ResizeRect(RectD b, int handle, Point p, bool keepAspect, double Min)
    {
        // Moves the edges a handle controls to the pointer, enforces a minimum size by pushing the
        // moved edge back, then optionally restores the original ratio, anchored at the opposite
        // edge or corner. Example: a 100 × 50 box, handle 4 dragged to 160 × 60; the ratio is 2
        // and 160/60 > 2, so the height becomes 80.
        double x1 = b.X, y1 = b.Y, x2 = b.Right, y2 = b.Bottom;
        switch (handle)
        {
            case 0: x1 = p.X; y1 = p.Y; break;
            case 1: y1 = p.Y; break;
            case 2: x2 = p.X; y1 = p.Y; break;
            case 3: x2 = p.X; break;
            case 4: x2 = p.X; y2 = p.Y; break;
            case 5: y2 = p.Y; break;
            case 6: x1 = p.X; y2 = p.Y; break;
            case 7: x1 = p.X; break;
        }
        // Handles on the left edge (0, 6, 7) move x1, so x1 is pushed back; otherwise x2 is.
        if (x2 - x1 < Min) { if (handle is 0 or 6 or 7) x1 = x2 - Min; else x2 = x1 + Min; }
        // The same rule for the top edge handles 0, 1 and 2, which move y1.
        if (y2 - y1 < Min) { if (handle is 0 or 1 or 2) y1 = y2 - Min; else y2 = y1 + Min; }
        if (keepAspect && b.Width > 0 && b.Height > 0)
        {
            double ratio = b.Width / b.Height;
            double w = x2 - x1, h = y2 - y1;
            // Edge handles drive one dimension and derive the other; corner handles enlarge
            // whichever dimension is proportionally too small.
            if (handle is 1 or 5) w = h * ratio;
            else if (handle is 3 or 7) h = w / ratio;
            else if (w / h > ratio) h = w / ratio; else w = h * ratio;
            switch (handle)
            {
                case 0: x1 = x2 - w; y1 = y2 - h; break;
                case 2: x2 = x1 + w; y1 = y2 - h; break;
                case 4: x2 = x1 + w; y2 = y1 + h; break;
                case 6: x1 = x2 - w; y2 = y1 + h; break;
                // Top and bottom handles keep the box centred horizontally on the original.
                case 1: case 5:
                {
                    double cx = b.CenterX;
                    x1 = cx - w / 2; x2 = cx + w / 2;
                    if (handle == 1) y1 = y2 - h; else y2 = y1 + h;
                    break;
                }
                case 3: case 7:
                {
                    double cy = b.CenterY;
                    y1 = cy - h / 2; y2 = cy + h / 2;
                    if (handle == 7) x1 = x2 - w; else x2 = x1 + w;
                    break;
                }
            }
        }
        return RectD.FromPoints(x1, y1, x2, y2);
    }

    /// <summary>
    /// With Shift held, rounds the direction from origin to p to the nearest multiple of 45° and
    /// keeps the length. Example: d = (10, 3) is about 16.7°, rounded to 0°, giving origin +
    /// (10.44, 0). Without Shift p is returned unchanged.
    /// </summary>
    static Point Constrain(Point origin, Point p)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return p;
        var d = p - origin;
        double angle = Math.Round(Math.Atan2(d.Y, d.X) / (Math.PI / 4)) * (Math.PI / 4);
        double len = d.Length;
        return new Point(origin.X + Math.Cos(angle) * len, origin.Y + Math.Sin(angle) * len);
    }

    /// <summary>
    /// Line objects store bounds padded by three stroke widths, at least 2, and their endpoints as
    /// fractions of those bounds. Rotation is reset so the fractions map directly to page space.
    /// Example: a = (0, 0), b = (100, 0), stroke 1 gives bounds (-3, -3, 106, 6), Start (0.028,
    /// 0.5) and End (0.972, 0.5).
    /// </summary>
    static void SetLine(ShapeObject s, Point a, Point b)
    {
        double pad = Math.Max(2, s.StrokeWidth * 3);
        var outer = RectD.FromPoints(a.X, a.Y, b.X, b.Y).Inflate(pad);
        s.Rotation = 0;
        s.Bounds = outer;
        s.Start = new PointD((a.X - outer.X) / outer.Width, (a.Y - outer.Y) / outer.Height);
        s.End = new PointD((b.X - outer.X) / outer.Width, (b.Y - outer.Y) / outer.Height);
    }

    /// <summary>
    /// Replaces the selection with every object on this page whose bounds intersect the band,
    /// locked ones included.
    /// </summary>
    void SelectInRect(PageView view, RectD r)
    {
        _selectedObjects.Clear();
        foreach (var o in view.Page.Objects)
            if (r.IntersectsWith(o.Bounds)) _selectedObjects.Add(new SelectedObject(view.Page, o));
        InvalidateAllAdorners();
    }

    /// <summary>The "paper" rotation for new content, so it appears upright on screen.</summary>
    static int UprightRotation(PageEntry page) => (360 - page.Rotation) % 360;

    /// <summary>
    /// Shrinks the rectangle to at most the page size, then slides it inside the page. Example: a
    /// 300-wide rectangle at x = 500 on a 612-wide page moves to x = 312.
    /// </summary>
    static RectD ClampToPage(RectD r, PageEntry page)
    {
        var pg = page.Geometry;
        double x = Math.Clamp(r.X, 0, Math.Max(0, pg.Width - Math.Min(r.Width, pg.Width)));
        double y = Math.Clamp(r.Y, 0, Math.Max(0, pg.Height - Math.Min(r.Height, pg.Height)));
        return new RectD(x, y, Math.Min(r.Width, pg.Width), Math.Min(r.Height, pg.Height));
    }

    /// <summary>
    /// Turns the collected page-space points into an InkObject. The bounds are the points' extent
    /// grown by the stroke width. Each point is mapped back through the inverse of LocalToPage and
    /// divided by the local size, so the stroke is stored as fractions of the box, as with lines.
    /// </summary>
    void FinishInk(PageView view)
    {
        if (_ink.Count == 0 || _session is null) return;
        var page = view.Page;
        double w = Defaults.InkWidth;
        double minX = _ink.Min(q => q.X), minY = _ink.Min(q => q.Y), maxX = _ink.Max(q => q.X), maxY = _ink.Max(q => q.Y);
        var world = RectD.FromPoints(minX, minY, maxX, maxY).Inflate(w);
        var ink = new InkObject { Color = Defaults.InkColor, StrokeWidth = w, Rotation = UprightRotation(page), Bounds = world };
        var inv = ink.LocalToPage.Invert();
        var (lw, lh) = ink.LocalSize;
        // The Max(0.01) floor keeps the division finite when a local dimension is zero.
        var stroke = _ink.Select(q => { var (x, y) = inv.Transform(q.X, q.Y); return new PointD(x / Math.Max(0.01, lw), y / Math.Max(0.01, lh)); }).ToList();
        ink.Strokes.Add(stroke);
        _session.AddObject(page, ink, "Freihandlinie");
    }

    /// <summary>
    /// Creates an object for the active tool from the rectangle between press and release. A press
    /// without movement, or a drag under 6 screen pixels in both directions, counts as a click and
    /// gets a default size. New content takes the page's upright rotation, so it appears level on
    /// screen.
    /// </summary>
    void FinishCreate(PageView view, Point a, Point b, bool dragged)
    {
        if (_session is null) return;
        var page = view.Page;
        var rect = RectD.FromPoints(a.X, a.Y, b.X, b.Y);
        bool click = !dragged || rect.Width * view.Scale < 6 && rect.Height * view.Scale < 6;
        int rot = UprightRotation(page);
        // Default-sized bounds at the click. On an unrotated page the half-size shift makes the
        // click the top-left corner; on rotated pages the click point is passed as is.
        RectD AtClick(double fw, double fh) => ClampToPage(EditObject.BoundsFor(a.X + (rot == 0 ? fw / 2 : 0), a.Y + (rot == 0 ? fh / 2 : 0), fw, fh, rot), page);
        // Shift keeps the tool active after creation, except when the square constraint below
        // consumes it.
        bool keep = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (_tool is ToolMode.Rectangle or ToolMode.Ellipse && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && !click)
        {
            double m = Math.Max(rect.Width, rect.Height);
            // Shift with a rectangle or ellipse makes a square on the larger side, in the drag
            // direction. Example: a drag of (+80, -30) gives an 80 × 80 square upward from the
            // press.
            rect = RectD.FromPoints(a.X, a.Y, a.X + Math.Sign(b.X - a.X) * m, a.Y + Math.Sign(b.Y - a.Y) * m);
            keep = false;
        }

        EditObject? obj = null;
        switch (_tool)
        {
            case ToolMode.AddText:
                // Height of one text line at the default font size plus padding, used for a
                // clicked text box.
                double oneLineHeight = Defaults.FontSize * 1.15 + 4 + 2;
                var t = new TextObject { FontFamily = Defaults.FontFamily, FontSize = Defaults.FontSize, Bold = Defaults.Bold, Italic = Defaults.Italic, Color = Defaults.TextColor, Rotation = rot, Bounds = click ? AtClick(200, oneLineHeight) : rect };
                // The new TextObject goes to the inline editor, not to the session; EndTextEdit
                // adds it only if text was typed.
                ResetTool(keep);
                BeginTextEdit(view, t, isNew: true);
                return;
            case ToolMode.Rectangle:
            case ToolMode.Ellipse:
            case ToolMode.Whiteout:
            {
                // Default click sizes are 120 × 20 for whiteout and 100 × 60 for rectangles and
                // ellipses.
                if (click) rect = AtClick(_tool == ToolMode.Whiteout ? 120 : 100, _tool == ToolMode.Whiteout ? 20 : 60);
                bool wo = _tool == ToolMode.Whiteout;
                obj = new ShapeObject
                {
                    Kind = _tool == ToolMode.Ellipse ? ShapeKind.Ellipse : ShapeKind.Rectangle,
                    StrokeColor = wo ? null : Defaults.ShapeColor, StrokeWidth = Defaults.ShapeWidth,
                    FillColor = wo ? 0x00FFFFFF : Defaults.ShapeFill, IsWhiteout = wo, Rotation = rot, Bounds = rect,
                };
                break;
            }
            case ToolMode.Line:
            case ToolMode.Arrow:
            {
                var line = new ShapeObject { Kind = _tool == ToolMode.Arrow ? ShapeKind.Arrow : ShapeKind.Line, StrokeColor = Defaults.ShapeColor, StrokeWidth = Defaults.ShapeWidth };
                // A click draws a 100-unit horizontal line to the right of the press.
                var end = click ? new Point(a.X + 100, a.Y) : Constrain(a, b);
                SetLine(line, a, end);
                obj = line;
                break;
            }
            case ToolMode.Highlight:
            case ToolMode.Underline:
            case ToolMode.StrikeOut:
            {
                // Markup needs a dragged area, so a click does nothing. The markup is added
                // directly, it is not selected, and the tool stays active.
                if (click) return;
                var kind = _tool == ToolMode.Highlight ? MarkupKind.Highlight : _tool == ToolMode.Underline ? MarkupKind.Underline : MarkupKind.StrikeOut;
                uint color = kind switch { MarkupKind.Highlight => Defaults.HighlightColor, MarkupKind.Underline => 0x2563EB, _ => 0xDC2626 };
                var mk = new MarkupObject { Kind = kind, Color = color, Rects = { rect }, Bounds = rect };
                obj = mk;
                _session.AddObject(page, mk);
                return;
            }
            case ToolMode.Note:
            {
                // The note is a square of side Gap (20 units) centred on the click. Empty or
                // cancelled input abandons it.
                var note = new NoteObject { Color = Defaults.NoteColor, Rotation = rot, Bounds = ClampToPage(new RectD(a.X - 10, a.Y - 10, Gap, Gap), page) };
                var win = Window.GetWindow(this);
                string? text = Dialogs.InputDialog.Show(win, "Kommentar", "Text des Kommentars:", "", multiline: true);
                if (string.IsNullOrWhiteSpace(text)) { ResetTool(keep); return; }
                note.Text = text;
                obj = note;
                break;
            }
            case ToolMode.PlaceImage:
            {
                var img = Defaults.PendingImage;
                if (img is null) break;
                // Height-to-width ratio of the pending image, with the width floored at 1 pixel.
                double ratio = (double)img.PixelHeight / Math.Max(1, img.PixelWidth);
                RectD ib;
                if (click)
                {
                    double fw = img.DefaultWidth, fh = fw * ratio;
                    ib = ClampToPage(EditObject.BoundsFor(a.X, a.Y, fw, fh, rot), page);
                }
                else
                {
                    // Fit the dragged area preserving aspect ratio.
                    double availW = rot is 90 or 270 ? rect.Height : rect.Width;
                    // At 90° or 270° the local box is turned, so the local width is fitted to the
                    // dragged height and vice versa.
                    double availH = rot is 90 or 270 ? rect.Width : rect.Height;
                    // Largest local size with the image's ratio that fits the area. Example: a 200
                    // × 100 area with ratio 0.75 gives width min(200, 133.3) = 133.3 and height
                    // 100.
                    double fw = Math.Min(availW, availH / ratio), fh = fw * ratio;
                    ib = EditObject.BoundsFor(rect.CenterX, rect.CenterY, fw, fh, rot);
                }
                obj = new ImageObject { ImageData = img.Data, PixelWidth = img.PixelWidth, PixelHeight = img.PixelHeight, IsSignature = img.IsSignature, Rotation = rot, Bounds = ib };
                // The pending image is used up unless Shift or Ctrl is held; with either key held,
                // both the image and the tool stay for further placements.
                if (!keep && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) Defaults.PendingImage = null;
                else keep = true;
                break;
            }
            case ToolMode.Stamp:
            {
                var stamp = Defaults.PendingStamp;
                if (stamp is null) break;
                // Each placement gets its own duplicate, leaving the pending stamp unchanged for
                // the next one.
                var so = (TextObject)stamp.Duplicate();
                var (sw, sh) = so.LocalSize;
                so.Rotation = rot;
                so.Bounds = ClampToPage(EditObject.BoundsFor(a.X, a.Y, sw, sh, rot), page);
                obj = so;
                break;
            }
            default:
                if (ToolInfo.IsFieldTool(_tool))
                {
                    // Field tools create a form field instead of an edit object.
                    CreateField(view, rect, click, a);
                    ResetTool(keep);
                }
                return;
        }
        if (obj is null) return;
        // Reaching this point means an object was built. It is added and selected, and the tool
        // reverts unless kept.
        _session.AddObject(page, obj);
        SelectObject(page, obj);
        ResetTool(keep);
    }

    void ResetTool(bool keep)
    {
        if (keep) return;
        Tool = ToolMode.Select;
    }

    /// <summary>
    /// Chooses the field kind, base name and default size from the tool. A click places a
    /// default-sized widget with its left edge at the click, centred vertically on it. A drag uses
    /// the dragged rectangle, squared on its smaller side (at least 6) for check boxes and radio
    /// buttons.
    /// </summary>
    void CreateField(PageView view, RectD rect, bool click, Point a)
    {
        if (_session is null) return;
        var page = view.Page;
        var (kind, baseName, fw, fh) = _tool switch
        {
            ToolMode.FieldMultiline => (FormFieldKind.TextBox, "Mehrzeilig", 220.0, 60.0),
            ToolMode.FieldCheckBox => (FormFieldKind.CheckBox, "Kontrollkästchen", 12.0, 12.0),
            ToolMode.FieldRadio => (FormFieldKind.RadioButton, "Optionsgruppe", 12.0, 12.0),
            ToolMode.FieldCombo => (FormFieldKind.ComboBox, "Auswahl", 150.0, 18.0),
            ToolMode.FieldList => (FormFieldKind.ListBox, "Liste", 150.0, 60.0),
            ToolMode.FieldDate => (FormFieldKind.TextBox, "Datum", 100.0, 18.0),
            ToolMode.FieldSignature => (FormFieldKind.Signature, "Unterschrift", 180.0, 45.0),
            _ => (FormFieldKind.TextBox, "Textfeld", 160.0, 18.0),
        };
        bool small = kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton;
        RectD wr;
        if (click)
        {
            wr = ClampToPage(new RectD(a.X, a.Y - fh / 2, fw, fh), page);
        }
        else if (small)
        {
            double s = Math.Max(6, Math.Min(rect.Width, rect.Height));
            wr = new RectD(rect.X, rect.Y, s, s);
        }
        else wr = rect;

        // Radio group: with a radio field selected, a new radio becomes another option of that group.
        if (kind == FormFieldKind.RadioButton && SelectedWidget?.Field is { Kind: FormFieldKind.RadioButton } radioField)
        {
            // With a radio field selected, the new widget joins that group as another option
            // instead of creating a field. Its export value starts at "Option n" with n one past
            // the widget count and is raised until unique. Example: options 1 and 3 exist, n = 3
            // is taken, so the result is "Option 4".
            var beforeState = radioField.CaptureState();
            int n = radioField.Widgets.Count + 1;
            string export = $"Option {n}";
            while (radioField.Widgets.Any(x => x.ExportValue == export)) export = $"Option {++n}";
            var wx = new FormWidget(radioField, page) { Bounds = wr, ExportValue = export, Rotation = page.Rotation, GeometryChanged = true };
            radioField.Widgets.Add(wx);
            radioField.PropertiesChanged = true;
            _session.CommitFieldChange(radioField, beforeState, "Option hinzufügen");
            SelectWidget(wx);
            return;
        }

        // The field name is made unique within the form from the base name.
        var field = new FormField { Name = _session.Form.UniqueName(baseName), Kind = kind, BorderColor = kind == FormFieldKind.Signature ? 0xC0C6D0 : 0x8A94A6, FontSize = kind is FormFieldKind.ComboBox or FormFieldKind.TextBox ? 0 : 0 };
        if (_tool == ToolMode.FieldMultiline) field.SetFlag(FormFlags.Multiline, true);
        if (_tool == ToolMode.FieldDate) field.DateFormat = "dd.MM.yyyy";
        if (kind is FormFieldKind.ComboBox or FormFieldKind.ListBox) field.Options = new List<string> { "Option 1", "Option 2", "Option 3" };
        // Radio buttons start with the first option name and check boxes with a fixed export
        // value; other kinds get an empty one.
        var widget = new FormWidget(field, page) { Bounds = wr, Rotation = page.Rotation, ExportValue = kind == FormFieldKind.RadioButton ? "Option 1" : kind == FormFieldKind.CheckBox ? "Ja" : "" };
        field.Widgets.Add(widget);
        _session.AddField(field);
        SelectWidget(widget);
        StatusMessage?.Invoke(this, kind == FormFieldKind.RadioButton
            ? "Optionsgruppe angelegt · Mit dem Optionsfeld-Werkzeug weitere Optionen zur ausgewählten Gruppe hinzufügen"
            : $"„{field.Name}“ angelegt · Eigenschaften rechts bearbeiten");
    }

    /// <summary>
    /// Covers an existing text run with an editable TextObject. It finds the character under the
    /// point, expands it to its segment and builds a box over the segment's line rectangles, with
    /// an opaque white background. Font, size, weight and colour come from the source character's
    /// style. The editor opens with all text selected, so typing replaces it.
    /// </summary>
    void ReplaceTextAt(PageView view, Point p)
    {
        // Only pages with a source document have extractable text to replace.
        if (_session is null || view.Page.Source is null) return;
        var pt = _session.GetPageText(view.Page);
        int i = pt.HitTest(p.X, p.Y, 1.5);
        if (i < 0) { StatusMessage?.Invoke(this, "An dieser Stelle wurde kein Text gefunden."); return; }
        var (s, e) = pt.GetSegment(i);
        if (s < 0) return;
        var lineRects = pt.GetLineRects(s, e - s + 1);
        if (lineRects.Count == 0) return;
        var bounds = lineRects.Aggregate((a, b) => a.Union(b)).Inflate(1.2);
        var style = view.Page.Source.Renderer.GetCharStyle(view.Page.SourceIndex, i);
        string font = MapPdfFont(style);
        // A font size of 1 or less is treated as unknown and estimated as 72% of the box height,
        // at least 6. Example: a box 20 high gives 14.4.
        double size = style.FontSize > 1 ? style.FontSize : Math.Max(6, bounds.Height * 0.72);
        var t = new TextObject { Text = pt.Text.Substring(s, e - s + 1), FontFamily = font, FontSize = Math.Round(size, 1), Bold = style.Bold, Italic = style.Italic, Color = style.Color, Background = 0xFFFFFF, Padding = 1, LineSpacing = 1.05, Rotation = UprightRotation(view.Page), Bounds = bounds };
        BeginTextEdit(view, t, isNew: true);
        _editor?.SelectAll();
    }

    /// <summary>
    /// Maps an embedded font name to an installed family. A subset prefix ending in '+' within the
    /// first 8 characters is removed. The part before '-' or ',' is compared against the candidate
    /// list, ignoring spaces and case, and the last candidate returns a different family. Otherwise
    /// the full name and the fixed-pitch and serif flags choose the fallback. Example:
    /// "ABCDEF+Foo-Bold" is compared as "Foo".
    /// </summary>
    static string MapPdfFont(CharStyle style)
    {
        string name = style.FontName;
        int plus = name.IndexOf('+');
        if (plus >= 0 && plus < 8) name = name[(plus + 1)..];
        string baseName = name.Split('-', ',')[0];
        foreach (var candidate in new[] { "Arial", "Calibri", "Cambria", "Verdana", "Tahoma", "Georgia", "Segoe UI", "Times New Roman", "Courier New", "Garamond", "Trebuchet MS", "Century Gothic", "Helvetica" })
            if (baseName.Replace(" ", "").StartsWith(candidate.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)) return candidate == "Helvetica" ? "Arial" : candidate;
        if (name.Contains("Times", StringComparison.OrdinalIgnoreCase)) return "Times New Roman";
        if (name.Contains("Courier", StringComparison.OrdinalIgnoreCase)) return "Courier New";
        if (style.FixedPitch) return "Courier New";
        return style.Serif ? "Times New Roman" : "Arial";
    }

    // ---- Inline text editing -------------------------------------------------------

    public bool IsEditingText => _editor is not null;

    /// <summary>
    /// Places a TextBox on the page's editor canvas over the object, styled like it, and hides the
    /// object's own visual while editing. The box sits at the bounds centre minus half the local
    /// size and is rotated about its centre, so it lines up with rotated objects. Focus loss
    /// (deferred), Esc or Ctrl+Enter each end editing with a commit.
    /// </summary>
    public void BeginTextEdit(PageView view, TextObject obj, bool isNew)
    {
        // Only one editor exists at a time; any previous one is committed first.
        EndTextEdit(commit: true);
        var (w, h) = obj.LocalSize;
        double border = obj.BorderColor is null ? 0 : obj.BorderWidth;
        var tb = new TextBox
        {
            Text = obj.Text,
            FontFamily = Wpf.Font(obj.FontFamily), FontSize = Math.Max(1, obj.FontSize),
            FontWeight = obj.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = obj.Italic ? FontStyles.Italic : FontStyles.Normal,
            Foreground = Wpf.Brush(obj.Color), TextAlignment = obj.Align switch
            {
                TextAlign.Center => TextAlignment.Center, TextAlign.Right => TextAlignment.Right, _ => TextAlignment.Left,
            },
            AcceptsReturn = true, AcceptsTab = false, TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(obj.Padding + border),
            Width = Math.Max(10, w), MinHeight = Math.Max(obj.FontSize * 1.2, h),
            Background = obj.Background is null ? Brushes.Transparent : Wpf.Brush(obj.Background.Value),
        };
        // Applies the application style resource named InlineTextEditor by reference.
        tb.SetResourceReference(FrameworkElement.StyleProperty, "InlineTextEditor");
        // Stamps are shown in upper case while typing, matching how FitTextHeight measures them.
        if (obj.IsStamp) tb.CharacterCasing = CharacterCasing.Upper;
        if (obj.Underline) tb.TextDecorations = TextDecorations.Underline;
        Canvas.SetLeft(tb, obj.Bounds.CenterX - w / 2);
        Canvas.SetTop(tb, obj.Bounds.CenterY - h / 2);
        if (obj.Rotation != 0) tb.RenderTransform = new RotateTransform(obj.Rotation, w / 2, h / 2);
        _editor = tb;
        _editingView = view;
        _editingObj = obj;
        _editIsNew = isNew;
        var visual = view.VisualFor(obj);
        if (visual is not null) { visual.HideContent = true; visual.InvalidateVisual(); }
        view.EditorCanvas.Children.Add(tb);
        // Focus is set once the box is loaded, with the caret at the end of the text.
        tb.Loaded += (_, _) => { tb.Focus(); tb.CaretIndex = tb.Text.Length; };
        tb.LostKeyboardFocus += (_, e) =>
        {
            // Focus moving to an element inside the box does not end editing.
            if (e.NewFocus is DependencyObject d && IsDescendant(tb, d)) return;
            // The commit is posted to the dispatcher rather than run inside the focus event.
            Dispatcher.BeginInvoke(new Action(() => EndTextEdit(commit: true)));
        };
        tb.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape || (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
            { EndTextEdit(commit: true); Focus(); e.Handled = true; }
        };
        StatusMessage?.Invoke(this, "Text eingeben · Strg+Enter oder Esc beendet die Eingabe");
    }

    /// <summary>
    /// Editing state is cleared before the box is removed. When the removal triggers
    /// LostKeyboardFocus, the posted EndTextEdit then finds no editor and returns. The object's
    /// visual is shown again whether or not the edit is committed.
    /// </summary>
    public void EndTextEdit(bool commit)
    {
        if (_editor is null || _editingView is null || _editingObj is null) return;
        var tb = _editor;
        var view = _editingView;
        var obj = _editingObj;
        bool isNew = _editIsNew;
        _editor = null; _editingView = null; _editingObj = null;
        view.EditorCanvas.Children.Remove(tb);
        var visual = view.VisualFor(obj);
        if (visual is not null) { visual.HideContent = false; visual.InvalidateVisual(); }
        if (!commit || _session is null) return;
        // Trailing whitespace and newlines are trimmed before comparing or storing.
        string text = tb.Text.TrimEnd();
        if (isNew)
        {
            // A new object with no text is dropped; nothing was added to the session.
            if (string.IsNullOrWhiteSpace(text)) return;
            obj.Text = text;
            FitTextHeight(obj, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The undo label differs for objects with a background, such as those made by
            // ReplaceTextAt.
            _session.AddObject(view.Page, obj, obj.Background is not null ? "Text überschreiben" : "Text einfügen");
            SelectObject(view.Page, obj);
        }
        else if (text != obj.Text)
        {
            var before = obj.Clone();
            // Clearing an existing object's text deletes the object instead of storing empty text.
            if (string.IsNullOrWhiteSpace(text)) _session.RemoveObjects(new[] { (view.Page, (EditObject)obj) });
            else
            {
                obj.Text = text;
                FitTextHeight(obj, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                _session.CommitObjectChange(view.Page, obj, before, "Text bearbeiten");
            }
        }
    }

    /// <summary>Expand the text box height so all text fits (used after typing/editing).</summary>
    public void DocumentFit(TextObject t) => FitTextHeight(t, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Grows the box height to fit the wrapped text at its current width; it never shrinks it. The
    /// needed height is the measured text plus padding and border on both sides plus 1, and up to
    /// half a unit of shortfall is tolerated. Unrotated boxes grow downward; rotated ones are
    /// rebuilt around their centre with the new local height.
    /// </summary>
    public static void FitTextHeight(TextObject t, double ppd)
    {
        var (w, h) = t.LocalSize;
        double border = t.BorderColor is null ? 0 : t.BorderWidth;
        double pad = t.Padding + border;
        var text = t.IsStamp ? t.Text.ToUpperInvariant() : t.Text;
        var ft = ObjectVisual.CreateText(t, text, w - 2 * pad, ppd);
        double needed = ft.Height + 2 * pad + 1;
        if (needed <= h + 0.5) return;
        if (t.Rotation == 0) t.Bounds = new RectD(t.Bounds.X, t.Bounds.Y, t.Bounds.Width, needed);
        else t.Bounds = EditObject.BoundsFor(t.Bounds.CenterX, t.Bounds.CenterY, w, needed, t.Rotation);
    }

    /// <summary>
    /// A cancel (null) or unchanged text records nothing; an empty string is accepted as new text.
    /// </summary>
    void EditNote(PageEntry page, NoteObject note)
    {
        if (_session is null) return;
        var win = Window.GetWindow(this);
        string? text = Dialogs.InputDialog.Show(win, "Kommentar", "Text des Kommentars:", note.Text, multiline: true);
        if (text is null || text == note.Text) return;
        var before = note.Clone();
        note.Text = text;
        _session.CommitObjectChange(page, note, before, "Kommentar bearbeiten");
    }

    internal void OnSignatureFieldClicked(FormWidget widget) => SignatureFieldClicked?.Invoke(this, widget);

    // ---- selection commands ----------------------------------------------------------

    static List<EditObject> _objectClipboard = new();

    /// <summary>
    /// In design mode deletes the selected widget. One option of a multi-widget field is removed as
    /// a recorded field change; a single-widget field is deleted whole. Otherwise removes selected
    /// objects that are not locked, and locked ones are deselected as well.
    /// </summary>
    public void DeleteSelection()
    {
        if (_session is null) return;
        if (DesignMode && SelectedWidget is { } w)
        {
            var field = w.Field;
            SelectWidget(null!);
            if (field.Widgets.Count > 1)
            {
                var before = field.CaptureState();
                field.Widgets.Remove(w);
                field.PropertiesChanged = true;
                _session.CommitFieldChange(field, before, "Option entfernen");
            }
            else _session.DeleteFields(new[] { field });
            return;
        }
        var items = _selectedObjects.Where(s => !s.Object.Locked).Select(s => (s.Page, s.Object)).ToList();
        _selectedObjects.Clear();
        _session.RemoveObjects(items);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Moves the selection by dx, dy page units with one commit per object or field, passing an
    /// extra key string built from the object id or a fixed field key. Unlike dragging, nudges are
    /// not clamped to the page, and locked objects are skipped.
    /// </summary>
    public void NudgeSelection(double dx, double dy)
    {
        if (_session is null) return;
        if (DesignMode && SelectedWidget is not null)
        {
            var before = SelectedWidget.Field.CaptureState();
            SelectedWidget.Bounds = SelectedWidget.Bounds.Offset(dx, dy);
            SelectedWidget.GeometryChanged = true;
            _session.CommitFieldChange(SelectedWidget.Field, before, "Feld verschieben", "nudge-field");
            return;
        }
        foreach (var s in _selectedObjects.Where(x => !x.Object.Locked))
        {
            var before = s.Object.Clone();
            var b = s.Object.Bounds.Offset(dx, dy);
            if (s.Object is MarkupObject m) m.MoveTo(b); else s.Object.Bounds = b;
            _session.CommitObjectChange(s.Page, s.Object, before, "Verschieben", $"nudge-{s.Object.Id}");
        }
        InvalidateAllAdorners();
    }

    /// <summary>
    /// Copies only text when text is selected and no objects are. Otherwise selected objects are
    /// cloned into a static list shared by all DocumentViews. The system clipboard gets a marker
    /// entry under ClipboardFormat holding a new GUID, plus the text of any selected text objects.
    /// Paste checks the marker to decide whether the static list still matches the clipboard.
    /// </summary>
    public void CopySelection(bool cut = false)
    {
        if (HasTextSelection && _selectedObjects.Count == 0)
        {
            string t = GetSelectedText();
            if (t.Length > 0)
            {
                try { Clipboard.SetText(t); } catch { /* clipboard busy */ }
                StatusMessage?.Invoke(this, $"{t.Length} Zeichen kopiert.");
            }
            return;
        }
        if (_selectedObjects.Count == 0) return;
        _objectClipboard = _selectedObjects.Select(s => s.Object.Clone()).ToList();
        try
        {
            var data = new DataObject();
            data.SetData(ClipboardFormat, Guid.NewGuid().ToString());
            var texts = _selectedObjects.Select(s => s.Object).OfType<TextObject>().Select(t => t.Text).ToList();
            if (texts.Count > 0) data.SetText(string.Join("\n", texts));
            // copy: false hands the data to the clipboard without flushing it, so it is not kept
            // after the process exits.
            Clipboard.SetDataObject(data, copy: false);
        }
        catch { /* clipboard busy */ }
        // Cut deletes after copying. DeleteSelection skips locked objects, so those are copied but
        // stay on the page.
        if (cut) DeleteSelection();
        StatusMessage?.Invoke(this, cut ? "Ausgeschnitten." : "Kopiert.");
    }

    const string ClipboardFormat = "SymeVel.Objekte";

    /// <summary>
    /// Pastes onto the current page, in this order: this program's objects when the marker format
    /// is still on the clipboard, then a bitmap, then text. Pasted objects are offset 12 units from
    /// their source and clamped to the page. The list is refreshed with the pasted positions so
    /// repeated pastes cascade. Example: an object at (100, 100) pastes at (112, 112), then (124,
    /// 124).
    /// </summary>
    public void Paste()
    {
        if (_session is null || _session.Pages.Count == 0) return;
        var page = _session.Pages[Math.Clamp(_currentPage, 0, _session.Pages.Count - 1)];
        try
        {
            if (Clipboard.ContainsData(ClipboardFormat) && _objectClipboard.Count > 0)
            {
                var items = _objectClipboard.Select(o => { var d = o.Duplicate(); var b = ClampToPage(d.Bounds.Offset(12, 12), page); if (d is MarkupObject m) m.MoveTo(b); else d.Bounds = b; return (page, d); }).ToList();
                _objectClipboard = items.Select(i => i.d.Clone()).ToList();      // next paste offsets again
                _session.AddObjects(items, items.Count == 1 ? items[0].d.DisplayName + " einfügen" : $"{items.Count} Objekte einfügen");
                _selectedObjects.Clear();
                foreach (var (p, o) in items) _selectedObjects.Add(new SelectedObject(p, o));
                InvalidateAllAdorners();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            else if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } bmp)
            {
                var data = Wpf.EncodePng(bmp);
                // 0.75 page units per bitmap pixel (96-dpi pixels to points), capped at 60% of the
                // page width.
                double w = Math.Min(page.Geometry.Width * 0.6, bmp.PixelWidth * 0.75);
                double h = w * bmp.PixelHeight / Math.Max(1, bmp.PixelWidth);
                int rot = UprightRotation(page);
                var img = new ImageObject { ImageData = data, PixelWidth = bmp.PixelWidth, PixelHeight = bmp.PixelHeight, Rotation = rot };
                // Centred horizontally, a third of the way down the page.
                img.Bounds = ClampToPage(EditObject.BoundsFor(page.Geometry.Width / 2, page.Geometry.Height / 3, w, h, rot), page);
                _session.AddObject(page, img, "Bild einfügen");
                SelectObject(page, img);
            }
            else if (Clipboard.ContainsText() && Clipboard.GetText().TrimEnd() is { Length: > 0 } text)
            {
                int rot = UprightRotation(page);
                var t = new TextObject { Text = text, FontFamily = Defaults.FontFamily, FontSize = Defaults.FontSize, Color = Defaults.TextColor, Rotation = rot };
                t.Bounds = ClampToPage(EditObject.BoundsFor(page.Geometry.Width / 2, page.Geometry.Height / 3, Math.Min(360, page.Geometry.Width * 0.7), Defaults.FontSize * 1.4, rot), page);
                // Measures with a fixed pixels-per-dip of 1.0 instead of the monitor's value used
                // elsewhere.
                FitTextHeight(t, 1.0);
                _session.AddObject(page, t, "Text einfügen");
                SelectObject(page, t);
            }
        }
        catch (Exception ex) { StatusMessage?.Invoke(this, "Einfügen nicht möglich: " + ex.Message); }
    }

    /// <summary>Duplicate the selected objects, or in design mode the selected field.</summary>
    public void DuplicateSelection()
    {
        if (_session is null) return;
        if (DesignMode && SelectedWidget is { } w)
        {
            // Duplicate as a new field with the same properties.
            var f = w.Field;
            // The new field copies only the properties listed here, under a unique name derived
            // from the source name. Its single widget sits 6 units below the original and is
            // clamped to the page.
            var nf = new FormField { Name = _session.Form.UniqueName(f.Name), Kind = f.Kind, Flags = f.Flags, Tooltip = f.Tooltip, Options = new List<string>(f.Options), FontSize = f.FontSize, TextColor = f.TextColor, Align = f.Align, MaxLength = f.MaxLength, DateFormat = f.DateFormat, BorderColor = f.BorderColor, BackgroundColor = f.BackgroundColor };
            var nw = new FormWidget(nf, w.Page)
            {
                Bounds = ClampToPage(w.Bounds.Offset(0, w.Bounds.Height + 6), w.Page),
                ExportValue = w.ExportValue, Rotation = w.Rotation,
            };
            nf.Widgets.Add(nw);
            _session.AddField(nf);
            SelectWidget(nw);
            return;
        }
        if (_selectedObjects.Count == 0) return;
        // Duplicates land 12 units down and right of their originals, clamped to their own page,
        // and replace the selection.
        var items = _selectedObjects.Select(s => { var d = s.Object.Duplicate(); var b = ClampToPage(d.Bounds.Offset(12, 12), s.Page); if (d is MarkupObject m) m.MoveTo(b); else d.Bounds = b; return (s.Page, d); }).ToList();
        _session.AddObjects(items, "Duplizieren");
        _selectedObjects.Clear();
        foreach (var (p, o) in items) _selectedObjects.Add(new SelectedObject(p, o));
        InvalidateAllAdorners();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Selects every object on the current page, locked ones included; does nothing without a valid
    /// current page.
    /// </summary>
    public void SelectAllOnPage()
    {
        if (_session is null || _currentPage < 0 || _currentPage >= _session.Pages.Count) return;
        var page = _session.Pages[_currentPage];
        _selectedObjects.Clear();
        foreach (var o in page.Objects) _selectedObjects.Add(new SelectedObject(page, o));
        InvalidateAllAdorners();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs after the base handler and ignores keys already handled or typed into the inline
    /// editor. Arrows nudge by 1 unit, or 10 with Shift; Ctrl+arrows are left unhandled. Esc
    /// cancels a drag first, then clears selections, then returns to the Select tool.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || _session is null || _editor is not null) return;
        var mods = Keyboard.Modifiers;
        bool ctrl = mods.HasFlag(ModifierKeys.Control);
        double step = mods.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        bool anySelected = _selectedObjects.Count > 0 || (DesignMode && SelectedWidget is not null);
        switch (e.Key)
        {
            case Key.Delete when anySelected: DeleteSelection(); e.Handled = true; break;
            case Key.Left when anySelected && !ctrl: NudgeSelection(-step, 0); e.Handled = true; break;
            case Key.Right when anySelected && !ctrl: NudgeSelection(step, 0); e.Handled = true; break;
            case Key.Up when anySelected && !ctrl: NudgeSelection(0, -step); e.Handled = true; break;
            case Key.Down when anySelected && !ctrl: NudgeSelection(0, step); e.Handled = true; break;
            case Key.Escape:
                if (_drag != DragKind.None) CancelDrag();
                else if (anySelected || HasTextSelection) { ClearSelection(); ClearTextSelection(); }
                else if (_tool != ToolMode.Select) Tool = ToolMode.Select;
                e.Handled = true; break;
            case Key.Enter when _selectedObjects.Count == 1 && _selectedObjects[0].Object is TextObject t:
                if (ViewFor(_selectedObjects[0].Page) is { } tv) BeginTextEdit(tv, t, false);
                e.Handled = true; break;
            case Key.C when ctrl && anySelected: CopySelection(); e.Handled = true; break;
            case Key.V when ctrl: Paste(); e.Handled = true; break;
            // Ctrl+C without an object selection still reaches CopySelection, so an active text
            // selection can be copied.
            case Key.C when ctrl: CopySelection(); e.Handled = true; break;
            case Key.X when ctrl && anySelected: CopySelection(cut: true); e.Handled = true; break;
            case Key.D when ctrl && anySelected: DuplicateSelection(); e.Handled = true; break;
            case Key.A when ctrl: SelectAllOnPage(); e.Handled = true; break;
            // Home and End jump to the first and last page only when nothing is selected.
            case Key.Home when !anySelected: GoToPage(0); e.Handled = true; break;
            case Key.End when !anySelected: GoToPage(_session.Pages.Count - 1); e.Handled = true; break;
        }
    }

    // ---- adorner painting ----------------------------------------------------------

    public void DrawAdorner(PageView view, DrawingContext dc)
    {
        // Stroke widths and handle sizes are multiplied by px, one screen pixel in page units, so
        // they keep a constant screen size at any zoom. Example: at scale 2, px = 0.5, and a
        // handle half-size of 1.8 page units appears as 3.6 screen pixels.
        double px = Px(view);
        var accent = Color.FromRgb(0x00, 0xE5, 0xFF);
        var pen = new Pen(new SolidColorBrush(accent), 1.3 * px);
        var handleFill = new SolidColorBrush(Color.FromRgb(0x05, 0x09, 0x12));
        double hs = 3.6 * px;

        foreach (var s in _selectedObjects.Where(s => ReferenceEquals(s.Page, view.Page)))
        {
            var o = s.Object;
            if (o is MarkupObject mo)
            {
                // Markup shows outlines of its line rectangles instead of a bounding box.
                foreach (var r in mo.Rects) dc.DrawRectangle(null, pen, Wpf.ToRect(r.Inflate(1 * px)));
                continue;
            }
            if (IsLine(o))
            {
                var (a, b) = LineEnds((ShapeObject)o);
                // Lines show a translucent wide stroke with a circle at each end; HitHandle grabs
                // the ends within a round area.
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(96, accent.R, accent.G, accent.B)), 5 * px), a, b);
                foreach (var h in new[] { a, b }) dc.DrawEllipse(handleFill, pen, h, hs * 1.2, hs * 1.2);
                continue;
            }
            dc.DrawRectangle(null, pen, Wpf.ToRect(o.Bounds.Inflate(0.5 * px)));
            // Handles appear only for a single resizable selection, the same condition HitHandle
            // checks.
            if (_selectedObjects.Count == 1 && CanResize(o)) DrawHandles(o.Bounds);
            if (o.Locked) dc.DrawText(new FormattedText("🔒", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Emoji"), 10 * px, Brushes.White, 1.0),
                new Point(o.Bounds.Right + 2 * px, o.Bounds.Y));
        }
        if (DesignMode && SelectedWidget is not null && ReferenceEquals(SelectedWidget.Page, view.Page))
            DrawHandles(SelectedWidget.Bounds);

        void DrawHandles(RectD b)
        {
            foreach (var h in Handles(b))
                dc.DrawRectangle(handleFill, pen, new Rect(h.X - hs, h.Y - hs, 2 * hs, 2 * hs));
        }

        // Rubber band, created object preview, ink stroke.
        if (ReferenceEquals(_dragView, view))
        {
            var ghost = new Pen(new SolidColorBrush(accent), 1.0 * px) { DashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0) };
            switch (_drag)
            {
                // Drag previews are drawn only in the view where the drag started.
                case DragKind.RubberBand when _dragMoved:
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(24, accent.R, accent.G, accent.B)), ghost, Wpf.ToRect(RectD.FromPoints(_dragStart.X, _dragStart.Y, _dragLast.X, _dragLast.Y)));
                    break;
                case DragKind.Ink when _ink.Count > 0:
                    var wpen = new Pen(Wpf.Brush(Defaults.InkColor), Defaults.InkWidth) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                    var geo = new StreamGeometry();
                    // An open, unfilled polyline through the ink points, drawn with the final ink
                    // pen.
                    using (var ctx = geo.Open()) { ctx.BeginFigure(_ink[0], false, false); ctx.PolyLineTo(_ink.Skip(1).ToList(), true, true); }
                    dc.DrawGeometry(null, wpen, geo);
                    break;
                case DragKind.Create when _dragMoved:
                {
                    var r = Wpf.ToRect(RectD.FromPoints(_dragStart.X, _dragStart.Y, _dragLast.X, _dragLast.Y));
                    var sh = new Pen(Wpf.Brush(Defaults.ShapeColor), Math.Max(px, Defaults.ShapeWidth));
                    switch (_tool)
                    {
                        case ToolMode.Rectangle:
                            dc.DrawRectangle(Defaults.ShapeFill is { } ff ? Wpf.Brush(ff) : null, sh, r);
                            break;
                        case ToolMode.Ellipse:
                            dc.DrawEllipse(Defaults.ShapeFill is { } ff2 ? Wpf.Brush(ff2) : null, sh, new Point(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width / 2, r.Height / 2);
                            break;
                        case ToolMode.Line or ToolMode.Arrow:
                            // The preview applies the same Shift snapping as the line FinishCreate
                            // will build.
                            dc.DrawLine(sh, _dragStart, Constrain(_dragStart, _dragLast));
                            break;
                        case ToolMode.Whiteout:
                            dc.DrawRectangle(Brushes.White, ghost, r);
                            break;
                        case ToolMode.Highlight:
                            dc.DrawRectangle(Wpf.Brush(Defaults.HighlightColor, 112), null, r);
                            break;
                        default:
                            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(20, accent.R, accent.G, accent.B)), ghost, r);
                            break;
                    }
                    break;
                }
            }
        }
        // Placement ghost for image/stamp tools.
        if (_drag == DragKind.None && ReferenceEquals(_hoverView, view))
        {
            // The ghost uses the size and position of a click placement in FinishCreate:
            // DefaultWidth wide at the image's ratio, at the hover point with upright rotation.
            if (_tool == ToolMode.PlaceImage && Defaults.PendingImage is { } pending)
            {
                var bmp = pending.Preview ?? ObjectVisual.GetImage(pending.Data);
                double fw = pending.DefaultWidth, fh = fw * pending.PixelHeight / Math.Max(1, pending.PixelWidth);
                int rot = UprightRotation(view.Page);
                var gb = EditObject.BoundsFor(_hoverPoint.X, _hoverPoint.Y, fw, fh, rot);
                // Opacity and transform are pushed and popped in pairs; the outline is drawn after
                // both pops, in plain page coordinates.
                dc.PushOpacity(0.55);
                var g = new ImageObject { ImageData = pending.Data, Rotation = rot, Bounds = gb };
                dc.PushTransform(new MatrixTransform(Wpf.ToMatrix(g.LocalToPage)));
                if (bmp is not null) dc.DrawImage(bmp, new Rect(0, 0, fw, fh));
                dc.Pop(); dc.Pop();
                dc.DrawRectangle(null, DashedPen(px, accent), Wpf.ToRect(gb));
            }
            else if (_tool == ToolMode.Stamp && Defaults.PendingStamp is { } stamp)
            {
                var (sw, sh) = stamp.LocalSize;
                int rot = UprightRotation(view.Page);
                // A clone is rotated and moved for the ghost, so the pending stamp itself is not
                // changed.
                var ghost = (TextObject)stamp.Clone();
                ghost.Rotation = rot;
                ghost.Bounds = EditObject.BoundsFor(_hoverPoint.X, _hoverPoint.Y, sw, sh, rot);
                dc.PushOpacity(0.6);
                dc.PushTransform(new MatrixTransform(Wpf.ToMatrix(ghost.LocalToPage)));
                ObjectVisual.Draw(dc, ghost, sw, sh);
                dc.Pop(); dc.Pop();
            }
        }
    }

    /// <summary>
    /// A dashed pen, 4 on and 3 off, one screen pixel wide when px comes from the view.
    /// </summary>
    static Pen DashedPen(double px, Color c) => new(new SolidColorBrush(c), px) { DashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0) };
}
