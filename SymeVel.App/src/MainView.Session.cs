/*
 * Connects an open PdfSession to the main view and keeps the view's chrome in step with it.
 * LoadSession swaps the session, moves the event subscriptions across, resets the viewer and
 * rebuilds the panels. After that, session events drive the title, the undo buttons, the
 * thumbnails and the form-field refreshes. The status bar holds page and zoom controls, and in
 * compact layout a floating selection bar offers actions that depend on the viewer's current
 * selection. Undo/redo, a layered back action, scroll bar syncing and style changes that become
 * one history step each share _session, _compact, _mobile and _settings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Peldevio.Ui;
using SymeVel.App.Services;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Session;

namespace SymeVel.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// The mode indicator docks left and the page/zoom group docks right; StatusText is added last
    /// and undocked, so the DockPanel gives it the remaining middle width. Brushes are bound
    /// through resource observables so they follow theme changes.
    /// </summary>
    private Control BuildStatusBar()
    {
        _statusBar.Bind(Border.BackgroundProperty, _statusBar.GetResourceObservable("Bg0"));
        _statusBar.Bind(Border.BorderBrushProperty, _statusBar.GetResourceObservable("Line"));
        var dock = new DockPanel();
        var modePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        modePanel.Children.Add(ModeDot);
        modePanel.Children.Add(ModeText);
        DockPanel.SetDock(modePanel, Dock.Left);
        dock.Children.Add(modePanel);
        var zoomPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Clamps at index 0, so on the first page this button does nothing.
        zoomPanel.Children.Add(UiKit.Tool(MaterialIconKind.ChevronLeft, "Vorherige Seite", () => Viewer.GoToPage(Math.Max(0, Viewer.CurrentPageIndex - 1))));
        PageBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || _session == null) return;
            // The box is one-based: in a 12-page document, typing 0 goes to index 0 and 99 goes to
            // index 11. Non-numeric text is ignored, but focus still returns to the viewer.
            if (int.TryParse(PageBox.Text, out var p)) Viewer.GoToPage(Math.Clamp(p, 1, _session.Pages.Count) - 1);
            Viewer.Focus();
            e.Handled = true;
        };
        zoomPanel.Children.Add(PageBox);
        zoomPanel.Children.Add(PageCountText);
        // Clamps at the last index; with no session the count is taken as 1, so the target is
        // index 0.
        zoomPanel.Children.Add(UiKit.Tool(MaterialIconKind.ChevronRight, "Nächste Seite", () => Viewer.GoToPage(Math.Min((_session?.Pages.Count ?? 1) - 1, Viewer.CurrentPageIndex + 1))));
        zoomPanel.Children.Add(UiKit.VSep());
        zoomPanel.Children.Add(UiKit.Tool(MaterialIconKind.Minus, "Verkleinern", () => Viewer.ZoomOut()));
        zoomPanel.Children.Add(ZoomText);
        zoomPanel.Children.Add(UiKit.Tool(MaterialIconKind.Plus, "Vergrößern", () => Viewer.ZoomIn()));
        zoomPanel.Children.Add(UiKit.Tool(MaterialIconKind.ArrowExpandHorizontal, "Seitenbreite", () => Viewer.SetZoomMode(ZoomMode.FitWidth)));
        DockPanel.SetDock(zoomPanel, Dock.Right);
        dock.Children.Add(zoomPanel);
        StatusText.Margin = new Thickness(16, 0, 0, 0);
        dock.Children.Add(StatusText);
        _statusBar.Child = dock;
        return _statusBar;
    }

    private void BuildSelectionBar()
    {
        _selectionBar.Bind(Border.BackgroundProperty, _selectionBar.GetResourceObservable("Bg2"));
        _selectionBar.Bind(Border.BorderBrushProperty, _selectionBar.GetResourceObservable("LineBright"));
        _selectionBar.BoxShadow = BoxShadows.Parse("0 6 20 0 #90000000");
    }

    /// <summary>
    /// Rebuilt from scratch on each call, and shown only in compact layout with a session and some
    /// active selection or edit. Editing text takes precedence over a text selection, and text
    /// actions apply only when no objects are selected; every other case gets the object actions.
    /// </summary>
    private void UpdateSelectionBar()
    {
        var visible = _compact && _session != null && (Viewer.SelectedObjects.Count > 0 || Viewer.IsEditingText || (Viewer.DesignMode && Viewer.SelectedWidget != null) || Viewer.HasTextSelection);
        _selectionBar.IsVisible = visible;
        if (!visible) return;
        var t = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        if (Viewer.IsEditingText)
        {
            t.Children.Add(UiKit.Tool(MaterialIconKind.Check, "Fertig", () => { Viewer.EndTextEdit(true); Viewer.Focus(); }, "Fertig"));
        }
        else if (Viewer.HasTextSelection && Viewer.SelectedObjects.Count == 0)
        {
            t.Children.Add(UiKit.Tool(MaterialIconKind.ContentCopy, "Text kopieren", () => Viewer.CopySelectionAsync(false), "Kopieren"));
            t.Children.Add(UiKit.Tool(MaterialIconKind.Marker, "Hervorheben", () => Viewer.MarkupSelection(MarkupKind.Highlight)));
            t.Children.Add(UiKit.Tool(MaterialIconKind.FormatUnderline, "Unterstreichen", () => Viewer.MarkupSelection(MarkupKind.Underline)));
            t.Children.Add(UiKit.Tool(MaterialIconKind.FormatStrikethrough, "Durchstreichen", () => Viewer.MarkupSelection(MarkupKind.StrikeOut)));
        }
        else
        {
            bool one = Viewer.SelectedObjects.Count == 1;
            // Text editing is offered only when exactly one object is selected and it is a
            // TextObject or NoteObject.
            if (one && (Viewer.SelectedObjects[0].Object is TextObject or NoteObject))
                t.Children.Add(UiKit.Tool(MaterialIconKind.Pencil, "Text bearbeiten", Viewer.EditSelected));
            t.Children.Add(UiKit.Tool(MaterialIconKind.Tune, "Eigenschaften", () => ShowPropertiesSheetAsync()));
            t.Children.Add(UiKit.Tool(MaterialIconKind.ContentCopy, "Duplizieren", Viewer.DuplicateSelection));
            t.Children.Add(UiKit.Tool(MaterialIconKind.Delete, "Löschen", Viewer.DeleteSelection));
            t.Children.Add(UiKit.Tool(MaterialIconKind.Close, "Auswahl aufheben", Viewer.ClearSelection));
        }
        _selectionBar.Child = t;
    }

    /// <summary>
    /// In compact layout both panels stay hidden whatever the settings say.
    /// </summary>
    private void ApplyPanelVisibility()
    {
        var has = _session != null;
        _sidebar.IsVisible = has && _settings.ShowSidebar && !_compact;
        _propertiesPane.IsVisible = has && _settings.ShowProperties && !_compact;
    }

    /// <summary>
    /// A null session is allowed and leads to the empty-state screen through UpdateDocumentUi.
    /// </summary>
    private void LoadSession(PdfSession? session, DocumentLocation? location)
    {
        // Handlers come off the old session before the swap, and it is disposed only after the
        // viewer has been given the new session, unless a compression still reads it.
        var old = _session;
        if (old != null) { old.DirtyChanged -= OnDirtyChanged; old.History.StateChanged -= OnHistoryChanged; old.PagesChanged -= OnPagesChanged; old.FormChanged -= OnSessionFormChanged; }
        _session = session; _location = location;
        if (session != null) { session.DirtyChanged += OnDirtyChanged; session.History.StateChanged += OnHistoryChanged; session.PagesChanged += OnPagesChanged; session.FormChanged += OnSessionFormChanged; }
        // Design mode and the tool are reset before the viewer receives the new session, so no
        // field tool carries over from the previous document.
        Viewer.DesignMode = false; Viewer.Tool = ToolMode.Select; Viewer.Session = session;
        Viewer.SetZoomMode(ZoomMode.FitWidth);
        if (old != _compressingSession) old?.Dispose();
        // The panels are rebuilt only after the viewer holds the new session, since they read from
        // the current _session.
        UpdateDocumentUi(); RebuildThumbnails(); RebuildOutline(); RefreshFieldsPanel(); RefreshSignaturesPanel(); ClearSearch(); RebuildProperties();
        // Multiple warnings are joined on one line, separated by two spaces.
        if (session != null && session.Warnings.Count > 0) { _warningText.Text = string.Join("  ", session.Warnings); _warningBar.IsVisible = true; }
        else _warningBar.IsVisible = false;
        // Documents with any active form field open on the form tab.
        if (session != null && session.ActiveFields.Any()) SelectTab("Formular");
        Viewer.Focus();
    }

    private void OnDirtyChanged(object? sender, EventArgs e) => UpdateTitle();
    private void OnHistoryChanged(object? sender, EventArgs e) => UpdateUndoButtons();
    private void OnPagesChanged(object? sender, EventArgs e) { RebuildThumbnails(); UpdatePageUi(); }
    /// <summary>
    /// Field refreshes are scheduled rather than run at once; the properties pane is rebuilt only
    /// in design mode.
    /// </summary>
    private void OnSessionFormChanged(object? sender, FormField f) { ScheduleFieldsRefresh(); if (Viewer.DesignMode) RebuildProperties(); }

    private void UpdateDocumentUi()
    {
        var has = _session != null;
        _emptyState.IsVisible = !has;
        Viewer.IsVisible = has;
        if (!has) RebuildEmptyRecent();
        ApplyPanelVisibility();
        UpdateTitle(); UpdateUndoButtons(); UpdatePageUi(); UpdateZoomUi();
    }

    /// <summary>
    /// Falls back from the file name to the session's display name, then to the placeholder.
    /// </summary>
    private string DocName => _location?.FileName ?? _session?.DisplayName ?? "Kein Dokument";

    private void UpdateTitle()
    {
        if (_session == null)
        {
            TitleText.Text = "Kein Dokument";
            DirtyMarker.IsVisible = false;
            TitleChanged?.Invoke(this, "SymeVel");
            return;
        }
        TitleText.Text = DocName;
        DirtyMarker.IsVisible = _session.IsDirty;
        // A dirty document named report.pdf gives the window title "● report.pdf – SymeVel".
        TitleChanged?.Invoke(this, (_session.IsDirty ? "● " : "") + DocName + " – SymeVel");
    }

    private void UpdateUndoButtons()
    {
        var h = _session?.History;
        UndoButton.IsEnabled = h?.CanUndo == true;
        RedoButton.IsEnabled = h?.CanRedo == true;
        ToolTip.SetTip(UndoButton,  h?.CanUndo == true ? "Rückgängig: " + h.UndoDescription + " (Strg+Z)" : "Rückgängig (Strg+Z)");
        ToolTip.SetTip(RedoButton, h?.CanRedo == true ? "Wiederholen: " + h.RedoDescription + " (Strg+Y)" : "Wiederholen (Strg+Y)");
        // Every history change also refreshes the title and the dirty marker.
        UpdateTitle();
    }

    private void SetStatus(string text)
    {
        StatusText.Text = text;
        // In compact layout, non-empty status texts are also shown as a toast.
        if (_compact && !string.IsNullOrEmpty(text)) Dialogs.Toast(text);
    }
    /// <summary>
    /// Both colours are bound by resource key rather than set once, so they track theme switches.
    /// </summary>
    private void SetMode(string text, string brushKey) { ModeText.Text = text; ModeText.Bind(TextBlock.ForegroundProperty, ModeText.GetResourceObservable(brushKey)); ModeDot.Bind(Border.BackgroundProperty, ModeDot.GetResourceObservable(brushKey)); }

    private void Undo()
    {
        if (_session == null) return;
        // While text is being edited, undo cancels the edit instead of touching the history.
        if (Viewer.IsEditingText) { Viewer.EndTextEdit(false); return; }
        if (!_session.History.CanUndo) return;
        // The description is read before Undo runs, so the status names the step that was undone.
        var d = _session.History.UndoDescription;
        _session.History.Undo();
        SetStatus("Rückgängig: " + d);
    }
    private void Redo()
    {
        if (_session == null || !_session.History.CanRedo) return;
        var d = _session.History.RedoDescription;
        _session.History.Redo();
        SetStatus("Wiederholt: " + d);
    }

    /// <summary>
    /// A zoom of 1.25 is shown as "125 %".
    /// </summary>
    private void UpdateZoomUi() => ZoomText.Text = $"{Viewer.Zoom * 100:0} %";
    private void UpdatePageUi()
    {
        var n = _session?.Pages.Count ?? 0;
        // A negative current index is treated as 0, so the display shows page 1.
        var pageNumber = Math.Max(0, Viewer.CurrentPageIndex) + 1;
        // Text is not overwritten while the user is typing in the box.
        if (!PageBox.IsKeyboardFocusWithin) PageBox.Text = n > 0 ? pageNumber.ToString() : "";
        PageCountText.Text = n > 0 ? $"/ {n}" : "";
        // The badge appears only in compact layout and only for documents with more than one page.
        if (_compact && n > 1)
        {
            _pageBadge.Text = $"{pageNumber} / {n}";
            _pageBadgeHost.IsVisible = true;
            // There is pageNumber timer, created on first use. Stop then Start restarts the 1.4 s
            // countdown on every page change, and -= before += keeps exactly pageNumber Tick handler
            // attached.
            _badgeTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.4) };
            _badgeTimer.Stop();
            _badgeTimer.Tick -= HideBadge;
            _badgeTimer.Tick += HideBadge;
            _badgeTimer.Start();
        }
    }

    private void HideBadge(object? sender, EventArgs e) { _badgeTimer?.Stop(); _pageBadgeHost.IsVisible = false; }

    /// <summary>
    /// _updatingUi is set while values are assigned, so scroll bar change handlers can tell these
    /// updates from user scrolling; finally clears it even if an assignment throws.
    /// </summary>
    private void SyncScrollBars()
    {
        if (_mobile) return;
        _updatingUi = true;
        try
        {
            var ext = Viewer.Extent; var vp = Viewer.Viewport;
            // The range is extent minus viewport: with an extent of 3000 and a viewport of 800,
            // Maximum is 2200.
            _vBar.Minimum = 0; _vBar.Maximum = Math.Max(0, ext.Height - vp.Height);
            // A page step is the viewport height less 48, but never less than 48.
            _vBar.ViewportSize = vp.Height; _vBar.LargeChange = Math.Max(48, vp.Height - 48); _vBar.SmallChange = 48;
            _vBar.Value = Viewer.Offset.Y;
            _hBar.Minimum = 0; _hBar.Maximum = Math.Max(0, ext.Width - vp.Width);
            _hBar.ViewportSize = vp.Width; _hBar.LargeChange = Math.Max(48, vp.Width - 48);
            // The horizontal bar is shown only when the content is more than one unit wider than
            // the viewport.
            _hBar.Value = Viewer.Offset.X; _hBar.IsVisible = ext.Width > vp.Width + 1;
        }
        finally { _updatingUi = false; }
    }

    /// <summary>
    /// Each check closes one layer and returns. Only when no dialog, backstage, drawer, edit,
    /// selection, tool or design mode is active does back ask to discard changes and quit.
    /// </summary>
    private async void OnBackRequested(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (Dialogs.CancelTop()) return;
        if (_backstageLayer.IsVisible) { HideBackstage(); return; }
        if (_drawer != null) { CloseDrawer(); return; }
        if (Viewer.IsEditingText) { Viewer.EndTextEdit(true); return; }
        if (Viewer.HasSelection || Viewer.HasTextSelection) { Viewer.ClearSelection(); Viewer.ClearTextSelection(); return; }
        if (Viewer.Tool != ToolMode.Select) { Viewer.Tool = ToolMode.Select; return; }
        if (Viewer.DesignMode) { SetDesignMode(false); return; }
        if (await ConfirmDiscardAsync()) QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    private bool RunWithErrors(string what, Action action)
    {
        // The error dialog is started without being awaited; callers learn of the failure from the
        // false return value.
        try { action(); return true; }
        catch (Exception ex) { ShowError($"{what} fehlgeschlagen.\n\n{ex.Message}"); return false; }
    }

    private Task ShowError(string message) => Dialogs.MessageAsync("SymeVel", message, Peldevio.Ui.DialogKind.Warning);
    private Task<bool> Confirm(string title, string message) => Dialogs.ConfirmAsync(title, message, "Ja", "Nein");

    /// <summary>
    /// Commits any open text edit. If keyboard focus sits on the viewer or inside it, focus is set
    /// on the viewer itself again.
    /// </summary>
    private void CommitPendingEdits()
    {
        Viewer.EndTextEdit(true);
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
        if (focused != null && VisualHelpers.IsSelfOrDescendantOf(focused, Viewer))
            Viewer.Focus();
    }

    /// <summary>
    /// Field tools switch design mode on, and other non-select tools switch it off. Clicking the
    /// active tool again returns to Select.
    /// </summary>
    private void OnToolClick(ToolMode tool)
    {
        if (_session == null) { SyncToolButtons(); SetStatus("Bitte zuerst ein PDF öffnen oder ein neues anlegen."); return; }
        if (ToolInfo.IsFieldTool(tool) && !Viewer.DesignMode) SetDesignMode(true);
        if (!ToolInfo.IsFieldTool(tool) && tool != ToolMode.Select && Viewer.DesignMode) SetDesignMode(false);
        Viewer.Tool = Viewer.Tool == tool && tool != ToolMode.Select ? ToolMode.Select : tool;
        SyncToolButtons();
        if (!_mobile) Viewer.Focus();
    }

    /// <summary>
    /// Copies the selection into a list, so later selection changes do not alter it.
    /// </summary>
    private List<(PageEntry Page, EditObject Object)> Selected()
        => Viewer.SelectedObjects.Select(s => (s.Page, s.Object)).ToList();

    /// <summary>
    /// Only objects of type T are changed, in one ModifyObjects call carrying the description. Text
    /// objects have their height refitted after each change.
    /// </summary>
    private void ModifySelected<T>(Action<T> change, string description) where T : EditObject
    {
        if (_session == null) return;
        var items = Selected().Where(i => i.Object is T).ToList();
        if (items.Count == 0) return;
        _session.ModifyObjects(items, o =>
        {
            change((T)o);
            if (o is TextObject t) DocumentView.FitTextHeight(t);
        }, description);
        RebuildProperties();
    }

    /// <summary>
    /// Defaults and settings are updated and saved even without a selection, so new objects use the
    /// chosen font.
    /// </summary>
    private void ApplyFontFamily(string family)
    {
        Viewer.Defaults.FontFamily = family; _settings.TextFont = family; _settings.Save();
        ModifySelected<TextObject>(t => t.FontFamily = family, "Schriftart ändern");
    }
    private void ApplyFontSize(double size)
    {
        // Sizes outside 1–400 are rejected outright: the defaults and settings stay unchanged too.
        if (size < 1 || size > 400) return;
        Viewer.Defaults.FontSize = size; _settings.TextSize = size; _settings.Save();
        ModifySelected<TextObject>(t => t.FontSize = size, "Schriftgröße ändern");
    }
    private void ApplyStrokeWidth(double w)
    {
        // Ink and shapes share a single width, saved before the session check so it applies even
        // with no document open.
        Viewer.Defaults.InkWidth = Viewer.Defaults.ShapeWidth = w; _settings.InkWidth = _settings.ShapeWidth = w; _settings.Save();
        if (_session == null) return;
        var items = Selected().Where(i => i.Object is InkObject or ShapeObject).ToList();
        if (items.Count == 0) return;
        _session.ModifyObjects(items, o =>
        {
            if (o is InkObject ink) ink.StrokeWidth = w;
            else if (o is ShapeObject sh) sh.StrokeWidth = w;
        }, "Strichstärke ändern");
        RebuildProperties();
    }
}
