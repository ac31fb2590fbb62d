/*
 * Holds the main view's state and its controls, and builds them into one window layout. The
 * constructor copies the saved settings into the viewer's defaults, stacks the header, tab strip,
 * ribbon, warning bar, body and status bar in a DockPanel, and places the backstage and dialog
 * layers over it. It then wires the viewer's events to the view's update methods, selects the
 * Start tab and calls LoadSession with no session. The startup file and the update check wait for
 * the first Loaded event. UpdateCompact switches the narrow layout whenever the width crosses 760
 * DIP.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Peldevio.Ui;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Session;

namespace SymeVel.App;

/// <summary>The view's state and named controls, and the constructor that puts the parts together.</summary>
public sealed partial class MainView : UserControl
{
    // ---------------- state ----------------

    private PdfSession? _session;
    private DocumentLocation? _location;
    /// <summary>The session a running compression reads; it is disposed when the compression ends.</summary>
    private PdfSession? _compressingSession;
    /// <summary>
    /// Read once at construction; the constructor copies its canvas, field-highlight, text, ink,
    /// shape and highlight values into the viewer.
    /// </summary>
    private readonly AppSettings _settings = SymeVelApp.Settings;
    /// <summary>
    /// Fixed for the view's lifetime; it turns on the viewer's touch mode, starts the view compact,
    /// keeps it compact in UpdateCompact and turns off drag and drop.
    /// </summary>
    private readonly bool _mobile = Platform.Current.IsMobile;
    /// <summary>Narrow layout: icon-only ribbon, sidebar as drawer, properties as sheet, floating selection bar.</summary>
    private bool _compact;
    /// <summary>
    /// While _updatingUi is set, the scroll-bar handlers in the constructor don't push the bars'
    /// values to the viewer, so setting the bars from code does not scroll the viewer again.
    /// </summary>
    private bool _updatingUi, _syncingThumbs, _updateRunning, _rebuildingProperties, _propertiesDirty;
    /// <summary>Completes once the view is shown, so files handed in from outside wait for it.</summary>
    private readonly TaskCompletionSource _startedTcs = new();

    public event EventHandler<string>? TitleChanged;
    public event EventHandler? QuitRequested;

    // ---------------- layers ----------------

    private readonly DocumentView Viewer = new();
    private readonly DialogHost Dialogs = new();
    private readonly Grid _body = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
    private readonly Panel _backstageLayer = new() { IsVisible = false };

    // ---------------- header, ribbon, warning ----------------

    private TextBlock? _brandText;
    private Button UndoButton = null!, RedoButton = null!;
    private readonly TextBlock TitleText = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Border DirtyMarker = new() { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
    private readonly StackPanel TabStrip = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    private readonly ContentControl RibbonHost = new();
    private readonly Dictionary<string, Control> _tabs = new();
    /// <summary>
    /// Starts as "Start", the same tab the constructor selects.
    /// </summary>
    private string _currentTab = "Start";
    /// <summary>
    /// Pairs each tool toggle with the tool it stands for; the viewer's ToolChanged event calls
    /// SyncToolButtons.
    /// </summary>
    private readonly List<(ToggleButton Button, ToolMode Tool)> _toolButtons = new();
    private ToggleButton? ModeFillBtn, ModeDesignBtn, HighlightFieldsToggle, EmbedToggle, SidebarToggle, PropertiesToggle,
        UiNeonToggle, UiDarkToggle, CanvasDarkToggle, CanvasLightToggle;
    private Border? TextColorBar, StrokeColorBar, FillColorBar;
    private readonly Border _warningBar = new() { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(10, 4), IsVisible = false };
    private readonly TextBlock _warningText = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    // ---------------- body ----------------

    private readonly Border _sidebar = new() { Width = 250, BorderThickness = new Thickness(0, 0, 1, 0) };
    private readonly Border _propertiesPane = new() { Width = 290, BorderThickness = new Thickness(1, 0, 0, 0) };
    private readonly StackPanel PropertiesHost = new() { Spacing = 8, Margin = new Thickness(10) };
    private StackPanel _host = null!;
    private StackPanel? _sheetHost;
    private readonly ScrollBar _vBar = new() { Orientation = Orientation.Vertical };
    private readonly ScrollBar _hBar = new() { Orientation = Orientation.Horizontal };
    private readonly Border _pageBadgeHost = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 18), Padding = new Thickness(12, 4), CornerRadius = new CornerRadius(12),
        IsVisible = false, IsHitTestVisible = false
    };
    private readonly TextBlock _pageBadge = new() { FontSize = 12.5 };
    private DispatcherTimer? _badgeTimer;
    private readonly Panel _emptyState = new();
    private readonly StackPanel _emptyRecent = new() { Spacing = 2 };
    private readonly Border _selectionBar = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 16), Padding = new Thickness(6, 4), CornerRadius = new CornerRadius(10),
        BorderThickness = new Thickness(1), IsVisible = false
    };
    private Border? _drawer;

    // ---------------- sidebar ----------------

    private Control? _sidebarContent;
    private ContentControl _sideContent = null!;
    private string _sidePanel = "Seiten";
    private readonly Dictionary<string, Control> _sidePanels = new();
    private readonly Dictionary<string, ToggleButton> _railButtons = new();
    /// <summary>
    /// Multiple selection lets several page thumbnails be selected at once.
    /// </summary>
    private readonly ListBox ThumbList = new() { SelectionMode = SelectionMode.Multiple };
    private readonly List<ThumbnailItem> _thumbs = new();
    private readonly TreeView OutlineTree = new();
    private readonly TextBlock NoBookmarksText = new() { Text = "Dieses Dokument hat keine Lesezeichen.", Classes = { "dim" }, Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap };
    private readonly TextBox SearchBox = new() { Watermark = "Suchen …" };
    private readonly CheckBox MatchCaseBox = new() { Content = "Groß-/Kleinschreibung beachten" };
    private readonly CheckBox WholeWordBox = new() { Content = "Nur ganze Wörter" };
    private readonly TextBlock SearchCountText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), Classes = { "dim" } };
    private readonly ListBox SearchResultsList = new();
    private List<SearchHit> _searchHits = new();
    private int _searchIndex = -1;
    private string _lastQuery = "";
    private readonly ListBox FieldsList = new();
    private readonly TextBlock FieldsSummaryText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar FieldsProgress = new() { Minimum = 0, Height = 4, Margin = new Thickness(0, 6, 0, 0) };
    private DispatcherTimer? _fieldsTimer;
    private readonly TextBlock SignaturesSummaryText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel SignaturesList = new() { Spacing = 8 };

    // ---------------- status bar ----------------

    private readonly Border _statusBar = new() { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(10, 2) };
    private readonly Border ModeDot = new() { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock ModeText = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 11.5, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock StatusText = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBox PageBox = new() { Width = 46, MinWidth = 0, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock PageCountText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };
    private readonly TextBlock ZoomText = new() { VerticalAlignment = VerticalAlignment.Center, MinWidth = 48, TextAlignment = TextAlignment.Center };

    public MainView(string? startupFile)
    {
        // Starts equal to _mobile, so UpdateCompact only rebuilds the layout when a later width
        // gives a different result. On mobile it never does.
        _compact = _mobile;
        Viewer.TouchMode = _mobile;
        Viewer.LightCanvas = _settings.LightCanvas;
        Viewer.HighlightFields = _settings.HighlightFields;
        // The viewer's defaults take the saved font, text size and colours, ink, shape and
        // highlight values.
        var d = Viewer.Defaults;
        d.FontFamily = _settings.TextFont; d.FontSize = _settings.TextSize; d.TextColor = _settings.TextColor;
        d.InkColor = _settings.InkColor; d.InkWidth = _settings.InkWidth; d.ShapeColor = _settings.ShapeColor;
        d.ShapeWidth = _settings.ShapeWidth; d.HighlightColor = _settings.HighlightColor;

        // Rows: header, tabs, ribbon, warning, body, status bar. Backstage and dialogs lie over all of them.
        var main = new DockPanel();
        // DockPanel stacks top-docked children in the order they are added, so the header lands on
        // top and the warning bar directly above the body.
        foreach (var top in new[] { BuildHeader(), BuildTabStrip(), BuildRibbonHost(), BuildWarningBar() })
        {
            DockPanel.SetDock(top, Dock.Top);
            main.Children.Add(top);
        }
        var status = BuildStatusBar();
        // The status bar is docked before the body is added, because the DockPanel's last child
        // fills the space that remains and must be the body.
        DockPanel.SetDock(status, Dock.Bottom);
        main.Children.Add(status);
        main.Children.Add(BuildBody());
        // Panel draws its children in order, so the backstage layer lies over the main layout and
        // the dialog layer over both. The background comes from the Bg0 resource, whose brush
        // changes colour when another palette is applied.
        var root = new Panel();
        root.Bind(Panel.BackgroundProperty, root.GetResourceObservable("Bg0"));
        root.Children.Add(main);
        root.Children.Add(_backstageLayer);
        root.Children.Add(Dialogs);
        Content = root;
        if (_settings.LightCanvas) ApplyCanvasTheme(true);

        // A page change updates the page display and the thumbnail selection; zoom and scroll
        // changes keep the scroll bars in step with the viewer.
        Viewer.CurrentPageChanged += (_, _) => { UpdatePageUi(); SyncThumbSelection(); };
        Viewer.ZoomChanged += (_, _) => { UpdateZoomUi(); SyncScrollBars(); };
        Viewer.ScrollChanged += (_, _) => SyncScrollBars();
        Viewer.FormValuesChanged += (_, _) => ScheduleFieldsRefresh();
        Viewer.SelectionChanged += (_, _) => OnViewerSelectionChanged();
        Viewer.TextEditStateChanged += (_, _) => UpdateSelectionBar();
        Viewer.StatusMessage += (_, m) => SetStatus(m);
        Viewer.SignatureFieldClicked += (_, w) => OnSignatureFieldClicked(w);
        Viewer.ToolChanged += (_, _) => SyncToolButtons();
        Viewer.PageContextRequested += (_, a) => OnPageContextMenu(a.View, a.Page, a.Doc);
        // Only scrolling by the user moves the viewer; see _updatingUi.
        _vBar.Scroll += (_, _) => { if (!_updatingUi) Viewer.SetVerticalOffset(_vBar.Value); };
        _hBar.Scroll += (_, _) => { if (!_updatingUi) Viewer.SetHorizontalOffset(_hBar.Value); };

        // Tunnel routing gives the view each key press before the focused child, so its shortcuts
        // run even when a control inside has the focus.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // Dropping files is only allowed on desktop, because _mobile is false there.
        DragDrop.SetAllowDrop(this, !_mobile);
        AddHandler(DragDrop.DropEvent, OnDrop);
        // Each size change passes the new width to UpdateCompact, which does nothing unless the
        // compact state flips.
        SizeChanged += (_, e) => UpdateCompact(e.NewSize.Width);

        SelectTab("Start");
        LoadSession(null, null);
        SetStatus("Bereit");
        // The handler is async, so opening the file and the update check run after Loaded returns,
        // one after the other.
        Loaded += async (_, _) =>
        {
            // The back request (such as a hardware back button) is handled by OnBackRequested.
            if (TopLevel.GetTopLevel(this) is { } top) top.BackRequested += OnBackRequested;
            // TrySetResult returns true only the first time, so first is false on every later
            // Loaded event and the update check runs once per view.
            var first = _startedTcs.TrySetResult();
            // Loaded comes again after a reattach; the startup file is opened only the first time.
            var file = startupFile; startupFile = null;
            // The file is awaited before the update check, so a possible update message comes only
            // after the document has opened.
            if (!string.IsNullOrEmpty(file)) await OpenLocalPathAsync(file);
            // The update check at start, as the setting asks; silent when offline or current.
            if (first && _settings.CheckUpdatesOnStartup) await CheckUpdatesAsync(manual: false);
        };
    }

    /// <summary>Switches the compact layout on below 760 DIP width (always on mobile) and rebuilds what depends on it.</summary>
    private void UpdateCompact(double width)
    {
        // For example, width 800 on desktop gives false and width 700 gives true; on mobile the
        // result is always true.
        var compact = _mobile || width < 760;
        if (compact == _compact) return;
        _compact = compact;
        // The drawer belongs to the compact layout, so leaving it closes the drawer.
        if (!compact) CloseDrawer();
        ApplyPanelVisibility();
        // The ribbon and the selection bar are rebuilt because their compact and wide forms
        // differ.
        RebuildRibbon();
        UpdateSelectionBar();
    }
}
