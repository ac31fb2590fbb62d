using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Material.Icons;

namespace Peldevio.Ui;

/// <summary>
/// Modal dialogs inside the window: an overlay layer over the whole view. Each open dialog is a scrim with a centred
/// card (title, content, buttons); the newest is on top and takes Enter (default action) and Esc (cancel action).
/// Empty areas of the layer let input through, so the view stays usable while no dialog is open.
/// </summary>
public sealed class DialogHost : Panel
{
    /// <summary>The host last created (the window's), for code that has no reference to the view.</summary>
    public static DialogHost? Instance { get; private set; }

    private sealed class OpenDialog
    {
        public required Grid Layer { get; init; }
        public required Border Card { get; init; }
        public required StackPanel Buttons { get; init; }
        public required int DefaultAction { get; init; }
        public required int CancelAction { get; init; }
        public required Func<int, bool>? Validate { get; init; }
        public required double? Width { get; init; }
        public required double MinWidth { get; init; }
        public IInputElement? FocusBefore { get; init; }
        public TaskCompletionSource<int> Done { get; } = new();
    }

    private readonly List<OpenDialog> _open = new();
    private Border? _toast;
    private IDisposable? _toastTimer;

    public DialogHost()
    {
        Instance = this;
        // Takes the focus back when the element focused before a dialog is gone, so the view's keys keep working.
        Focusable = true;
        SizeChanged += (_, _) => { foreach (var d in _open) Fit(d); };
    }

    /// <summary>True while at least one dialog is open.</summary>
    public bool HasOpenDialog => _open.Count > 0;

    /// <summary>
    /// Shows <paramref name="content"/> with one button per entry of <paramref name="buttons"/> and returns the index of
    /// the button that closed it. Enter picks <paramref name="defaultAction"/> (if ≥ 0); Esc and <see cref="CancelTop"/>
    /// return <paramref name="cancelAction"/> without validation. <paramref name="validate"/> gets the clicked index and
    /// keeps the dialog open by returning false. <paramref name="autoFocus"/> focuses the first text box of the content
    /// that is not inside a "noautofocus" element.
    /// </summary>
    public Task<int> ShowAsync(string title, Control content, string[] buttons, int defaultAction = 0, int cancelAction = -1,
        Func<int, bool>? validate = null, double? width = null, double minWidth = 360, bool autoFocus = true)
    {
        var head = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        var body = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        var card = new Border
        {
            Child = new DockPanel { Children = { head, bar, body } },
            Padding = new Thickness(22, 18),
            Margin = new Thickness(16),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 12 40 0 #A0000000"),
            Focusable = true,
        };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("Bg1"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("LineBright"));
        // Tab stays inside the dialog.
        KeyboardNavigation.SetTabNavigation(card, KeyboardNavigationMode.Cycle);
        var layer = new Grid { Children = { card } };
        layer.Bind(Panel.BackgroundProperty, layer.GetResourceObservable("Scrim"));

        var dialog = new OpenDialog
        {
            Layer = layer, Card = card, Buttons = bar, DefaultAction = defaultAction, CancelAction = cancelAction, Validate = validate,
            Width = width, MinWidth = minWidth, FocusBefore = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement(),
        };
        for (int i = 0; i < buttons.Length; i++)
        {
            int index = i;
            var button = new Button { Content = buttons[i], MinWidth = 88, HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Classes.Add(i == defaultAction ? "primary" : "ghost");
            button.Click += (_, _) => Choose(dialog, index);
            bar.Children.Add(button);
        }
        layer.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(dialog, dialog.CancelAction); e.Handled = true; }
            else if (e.Key == Key.Enter && dialog.DefaultAction >= 0) { Choose(dialog, dialog.DefaultAction); e.Handled = true; }
        };

        _open.Add(dialog);
        Children.Add(layer);
        Fit(dialog);
        Dispatcher.UIThread.Post(() => FocusFirst(dialog, content, autoFocus ? FirstInput(content) : null), DispatcherPriority.Loaded);
        return dialog.Done.Task;
    }

    /// <summary>A message with an icon for its kind; returns the index of the button (default "OK"), −1 on Esc.</summary>
    public Task<int> MessageAsync(string title, string message, DialogKind kind = DialogKind.Info, params string[] buttons)
    {
        var icon = UiKit.Icon(kind switch
        {
            DialogKind.Question => MaterialIconKind.HelpCircleOutline,
            DialogKind.Warning => MaterialIconKind.AlertOutline,
            DialogKind.Error => MaterialIconKind.AlertCircleOutline,
            _ => MaterialIconKind.InformationOutline,
        }, 28);
        icon.Bind(Material.Icons.Avalonia.MaterialIcon.ForegroundProperty,
            icon.GetResourceObservable(kind switch { DialogKind.Warning => "Warning", DialogKind.Error => "Danger", _ => "Accent" }));
        icon.Margin = new Thickness(0, 0, 14, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(icon, Dock.Left);
        var row = new DockPanel { Children = { icon, new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, LineHeight = 20 } } };
        return ShowAsync(title, row, buttons.Length > 0 ? buttons : ["OK"], 0, -1, null, null, 380, false);
    }

    /// <summary>Yes/no question; true for <paramref name="yes"/>.</summary>
    public async Task<bool> ConfirmAsync(string title, string message, string yes = "Ja", string no = "Nein") =>
        await MessageAsync(title, message, DialogKind.Question, yes, no) == 0;

    /// <summary>A plain message with an OK button.</summary>
    public Task NoticeAsync(string title, string message) =>
        ShowAsync(title, new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, LineHeight = 20 }, ["OK"], 0, 0, null, null, 380, false);

    /// <summary>
    /// Asks for a text. <paramref name="validate"/> returns an error message (shown under the box, the dialog stays
    /// open) or null. Returns the text, or null when cancelled.
    /// </summary>
    public async Task<string?> InputAsync(string title, string prompt, string? defaultValue = "", Func<string, string?>? validate = null,
        string okText = "OK", bool multiline = false)
    {
        var box = new TextBox { Text = defaultValue ?? "", AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap };
        if (multiline) box.MinHeight = 110;
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Danger"));
        var panel = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap }, box, error } };
        int r = await ShowAsync(title, panel, [okText, "Abbrechen"], 0, 1, i =>
        {
            if (i != 0 || validate is null) return true;
            var message = validate(box.Text ?? "");
            error.Text = message;
            error.IsVisible = message is not null;
            return message is null;
        }, null, 400, true);
        return r == 0 ? box.Text ?? "" : null;
    }

    /// <summary>A list of choices (icon, title, optional subtitle); returns the index picked, or −1 when cancelled.</summary>
    public async Task<int> ChooseAsync(string title, IReadOnlyList<(MaterialIconKind Icon, string Title, string? Subtitle)> items)
    {
        int chosen = -1;
        var list = new StackPanel { Spacing = 2 };
        for (int i = 0; i < items.Count; i++)
        {
            int index = i;
            list.Children.Add(UiKit.Row(items[i].Icon, items[i].Title, items[i].Subtitle ?? "", () => { chosen = index; AcceptTop(); }));
        }
        await ShowAsync(title, list, ["Abbrechen"], -1, 0, null, null, 420, false);
        return chosen;
    }

    /// <summary>Shows a Markdown file the app ships (next to the program, or in its Assets) as readable text.</summary>
    public Task ShowMarkdownFileAsync(string title, string fileName)
    {
        var text = ReadShipped(fileName);
        if (text is null) return MessageAsync(title, $"„{fileName}“ wurde nicht gefunden.", DialogKind.Warning);
        return ShowAsync(title, Markdown(text), ["Schließen"], 0, 0, null, null, 560, false);
    }

    /// <summary>A short message at the bottom of the view that disappears after <paramref name="seconds"/>.</summary>
    public void Toast(string text, double seconds = 2.5)
    {
        if (_toast is null)
        {
            _toast = new Border
            {
                Child = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 480 },
                Padding = new Thickness(14, 8),
                Margin = new Thickness(16, 0, 16, 48),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                BoxShadow = BoxShadows.Parse("0 6 20 0 #90000000"),
                IsHitTestVisible = false,
                ZIndex = 1,
            };
            _toast.Bind(Border.BackgroundProperty, _toast.GetResourceObservable("Bg3"));
            _toast.Bind(Border.BorderBrushProperty, _toast.GetResourceObservable("LineBright"));
            Children.Add(_toast);
        }
        ((TextBlock)_toast.Child!).Text = text;
        _toast.IsVisible = true;
        _toastTimer?.Dispose();
        _toastTimer = DispatcherTimer.RunOnce(() => _toast.IsVisible = false, TimeSpan.FromSeconds(seconds));
    }

    /// <summary>Closes the top dialog with its cancel action. False when no dialog is open.</summary>
    public bool CancelTop()
    {
        if (_open.Count == 0) return false;
        var top = _open[^1];
        Close(top, top.CancelAction);
        return true;
    }

    /// <summary>Closes the top dialog with its default action (validated when that is a button).</summary>
    public void AcceptTop()
    {
        if (_open.Count > 0) Choose(_open[^1], _open[^1].DefaultAction);
    }

    private void Choose(OpenDialog dialog, int index)
    {
        if (index >= 0 && dialog.Validate is { } validate && !validate(index)) return;
        Close(dialog, index);
    }

    private void Close(OpenDialog dialog, int result)
    {
        if (!_open.Remove(dialog)) return;
        Children.Remove(dialog.Layer);
        if (dialog.FocusBefore?.Focus() != true) Focus();
        dialog.Done.TrySetResult(result);
    }

    /// <summary>Keeps the card inside the view: a wish for more width than there is gives way.</summary>
    private void Fit(OpenDialog dialog)
    {
        double w = Bounds.Width - 32, h = Bounds.Height - 32;
        if (w <= 0 || h <= 0) { dialog.Card.MinWidth = dialog.MinWidth; if (dialog.Width is double fixedWidth) dialog.Card.Width = fixedWidth; return; }
        dialog.Card.MinWidth = Math.Min(dialog.MinWidth, w);
        dialog.Card.MaxWidth = w;
        dialog.Card.MaxHeight = h;
        if (dialog.Width is double width) dialog.Card.Width = Math.Min(width, w);
    }

    private static TextBox? FirstInput(Control content) =>
        new[] { content }.Concat(content.GetLogicalDescendants().OfType<Control>()).OfType<TextBox>()
            .FirstOrDefault(t => t.IsEffectivelyEnabled && t.IsVisible
                && !t.GetSelfAndLogicalAncestors().TakeWhile(a => a != content.GetLogicalParent()).OfType<Control>().Any(a => a.Classes.Contains("noautofocus")));

    private void FocusFirst(OpenDialog dialog, Control content, TextBox? input)
    {
        if (!_open.Contains(dialog)) return;
        if (input is not null)
        {
            input.Focus();
            input.SelectAll();
            return;
        }
        // Without an input the default button (or the card) takes the focus, so Enter and Esc reach the dialog.
        var target = (Control?)dialog.Buttons.Children.ElementAtOrDefault(dialog.DefaultAction) ?? dialog.Card;
        target.Focus();
    }

    private static string? ReadShipped(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        if (File.Exists(path)) return File.ReadAllText(path);
        try
        {
            using var stream = AssetLoader.Open(new Uri($"avares://{typeof(DialogHost).Assembly.GetName().Name}/Assets/{fileName}"));
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception e) when (e is FileNotFoundException or IOException or InvalidOperationException) { return null; }
    }

    /// <summary>Headings, bullets, tables and paragraphs of simple Markdown as text blocks.</summary>
    private static Control Markdown(string text)
    {
        var panel = new StackPanel { Spacing = 4 };
        Grid? table = null;
        static string Inline(string s) => s.Replace("**", "").Replace("`", "").Replace("\\|", "|");
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('|'))
            {
                var cells = line.Trim('|').Split('|').Select(c => Inline(c.Trim())).ToArray();
                // The |---|:--:| line under the header.
                if (cells.All(c => c.Length > 0 && c.All(ch => ch is '-' or ':'))) continue;
                bool header = table is null;
                if (table is null)
                {
                    table = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("Auto", cells.Length - 1).Append("*"))), Margin = new Thickness(0, 4) };
                    panel.Children.Add(table);
                }
                table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                for (int c = 0; c < Math.Min(cells.Length, table.ColumnDefinitions.Count); c++)
                {
                    var cell = new TextBlock { Text = cells[c], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 18, 3) };
                    if (header) cell.Classes.Add("label");
                    else if (c > 0) cell.Classes.Add("dim");
                    Grid.SetRow(cell, table.RowDefinitions.Count - 1);
                    Grid.SetColumn(cell, c);
                    table.Children.Add(cell);
                }
                continue;
            }
            table = null;
            if (line.Length == 0) continue;
            if (line.StartsWith('#'))
            {
                int level = line.TakeWhile(ch => ch == '#').Count();
                panel.Children.Add(new TextBlock
                {
                    Text = Inline(line[level..].Trim()), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold,
                    FontSize = level == 1 ? 20 : level == 2 ? 16 : 14, Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : 10, 0, 2),
                });
            }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
                panel.Children.Add(new TextBlock { Text = "•  " + Inline(line[2..].Trim()), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 0, 0) });
            else
                panel.Children.Add(new TextBlock { Text = Inline(line), TextWrapping = TextWrapping.Wrap });
        }
        return panel;
    }
}
