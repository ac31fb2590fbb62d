/*
 * Builds the properties side pane, a properties sheet shown in a dialog, and the signatures panel
 * of MainView from controls created in code. RebuildProperties sends each visible host through
 * Fill, which chooses content from the viewer's mode, tool and selection. AddTitle, AddCard and
 * the card builders write into whichever panel Fill last stored in _host, so they only work during
 * a Fill. The editor factories call their commit callback only when the value actually changes. A
 * rebuild is deferred while keyboard focus is inside a host, so a field being typed in is not torn
 * down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Peldevio.Ui;
using SymeVel.App.Viewer;
using SymeVel.Core.Forms;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using SymeVel.Core.Signatures;

using static SymeVel.App.Viewer.Av;

namespace SymeVel.App;

public sealed partial class MainView
{
    /// <summary>
    /// A renderer exception is treated like a document without signatures. Verification runs on the
    /// thread pool because it works on the whole byte array of the source.
    /// </summary>
    private async void RefreshSignaturesPanel()
    {
        SignaturesList.Children.Clear();
        if (_session == null) { SignaturesSummaryText.Text = ""; return; }
        var src = _session.Primary;
        List<RawSignature> raw;
        try { raw = src.Renderer.GetSignatures(); } catch { raw = new(); }
        if (raw.Count == 0) { SignaturesSummaryText.Text = "Dieses Dokument enthält keine digitalen Signaturen."; return; }
        SignaturesSummaryText.Text = "Prüfe Signaturen …";
        var checks = await Task.Run(() => SignatureVerifier.Verify(src.Bytes, raw));
        // If another document was opened or the session closed while verification ran, these
        // results belong to an old source and are dropped.
        if (_session?.Primary != src) return;
        // Opening a document and showing the panel both start a check; the later one replaces the list.
        SignaturesList.Children.Clear();
        int ok = checks.Count(c => c.Status is SignatureStatus.Valid or SignatureStatus.ValidUntrusted);
        SignaturesSummaryText.Text = $"{checks.Count} Signatur(en), {ok} unverändert.";
        foreach (var s in checks)
        {
            var card = new Border { Padding = new(10) }; card.Classes.Add("card");
            var panel = new StackPanel { Spacing = 3 };
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // ValidUntrusted counts as unchanged in the summary but falls into the default arm
            // here, so it gets the alert icon and the Warning colour.
            var icon = UiKit.Icon(s.Status switch
            {
                SignatureStatus.Valid => MaterialIconKind.CheckCircle,
                SignatureStatus.Invalid => MaterialIconKind.CloseCircle,
                _ => MaterialIconKind.AlertCircle,
            }, 18);
            // The colour is bound to a resource observable rather than read once, so a theme
            // switch recolours the icon.
            icon.Bind(Material.Icons.Avalonia.MaterialIcon.ForegroundProperty, icon.GetResourceObservable(s.Status switch
            {
                SignatureStatus.Valid => "Success",
                SignatureStatus.Invalid => "Danger",
                _ => "Warning",
            }));
            head.Children.Add(icon);
            // Index is zero-based, so the first unnamed signature shows as "Signatur 1".
            head.Children.Add(new TextBlock { Text = s.Signer.Length > 0 ? s.Signer : $"Signatur {s.Index + 1}", FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, MaxWidth = 170 });
            panel.Children.Add(head);
            panel.Children.Add(new TextBlock { Text = s.StatusText, TextWrapping = TextWrapping.Wrap, FontSize = 12.5 });
            // Null parts are filtered out before joining. Example: no time, empty reason, and
            // issuer equal to a non-empty signer gives just "selbst signiert"; an empty issuer
            // adds nothing.
            var details = string.Join(" · ", new[] { s.SigningTime?.ToString("dd.MM.yyyy HH:mm"), s.Reason.Length > 0 ? "Grund: " + s.Reason : null, s.Issuer.Length > 0 && s.Issuer != s.Signer ? "Aussteller: " + s.Issuer : s.Issuer == s.Signer && s.Issuer.Length > 0 ? "selbst signiert" : null }.Where(x => x != null));
            if (details.Length > 0) panel.Children.Add(new TextBlock { Text = details, TextWrapping = TextWrapping.Wrap, FontSize = 11.5 }.D(c => c.Classes.Add("mute")));
            card.Child = panel;
            SignaturesList.Children.Add(card);
        }
    }
    private void RebuildProperties()
    {
        // Returns early when a Fill is already running, so a commit that asks for a rebuild in the
        // middle of building cannot recurse.
        if (_rebuildingProperties) return;
        if (_sheetHost != null) Fill(_sheetHost, sheet: true);
        // The side pane is filled when visible, and also when there is no session so the welcome
        // content is ready.
        if (_propertiesPane.IsVisible || _session == null) Fill(PropertiesHost, false);
    }
    private void Fill(StackPanel host, bool sheet)
    {
        // Rebuilding now would destroy the control being edited. Instead the host is marked dirty
        // and Rebuild is hooked to its LostFocus; the dirty flag keeps the handler from being
        // attached twice.
        if (host.IsKeyboardFocusWithin) { if (!_propertiesDirty) { _propertiesDirty = true; host.LostFocus += Rebuild; } return; }
        _rebuildingProperties = true;
        _host = host;
        try
        {
            host.Children.Clear();
            if (_session == null)
            {
                // The sheet has no content without a session; ShowPropertiesSheetAsync already
                // returns before this case.
                if (sheet) return;
                AddTitle("WILLKOMMEN");
                AddCard(Para("Öffnen Sie ein PDF, ziehen Sie eine Datei in das Fenster oder erstellen Sie ein Formular aus einer Excel-Tabelle.", "dim"));
                AddSignatureLibraryCard();
                return;
            }
            // Priority order: a selected widget in design mode, then selected objects, then
            // designer help, then help for any tool other than Select and Hand. If none matches,
            // the sheet stays empty.
            if (Viewer.DesignMode && Viewer.SelectedWidget != null) BuildFieldProperties(Viewer.SelectedWidget);
            else if (Viewer.SelectedObjects.Count > 0) BuildObjectProperties();
            else if (Viewer.DesignMode) BuildDesignerHelp();
            else if (Viewer.Tool != ToolMode.Select && Viewer.Tool != ToolMode.Hand) BuildToolHelp();
            // The sheet shows only selection content; the summary, signature library and document
            // cards belong to the side pane.
            if (sheet) return;
            AddFormSummaryCard();
            AddSignatureLibraryCard();
            AddDocumentCard();
        }
        finally { _rebuildingProperties = false; }
    }
    private void Rebuild(object? sender, RoutedEventArgs e)
    {
        // LostFocus bubbles, so focus moving between two children of the host also arrives here;
        // the rebuild waits until focus has really left.
        if (sender is StackPanel p && p.IsKeyboardFocusWithin) return;
        if (sender is StackPanel old) old.LostFocus -= Rebuild;
        _propertiesDirty = false;
        // Posted instead of called so the rebuild runs after the current focus change has
        // finished.
        Dispatcher.UIThread.Post(RebuildProperties);
    }
    private async Task ShowPropertiesSheetAsync()
    {
        if (_session == null) return;
        _sheetHost = new StackPanel { Spacing = 8 }.D(c => c.Classes.Add("noautofocus"));
        Fill(_sheetHost, true);
        // An empty sheet means there is nothing to edit. Clearing _sheetHost stops
        // RebuildProperties from filling a panel that is never shown.
        if (_sheetHost.Children.Count == 0) { _sheetHost = null; SetStatus("Bitte zuerst ein Objekt auswählen."); return; }
        await Dialogs.ShowAsync("Eigenschaften", _sheetHost, new[] { "Fertig" }, width: 460);
        // Runs after the dialog closes, so later rebuilds target only the side pane.
        _sheetHost = null;
    }
    private void AddTitle(string text)
    {
        _host.Children.Add(new TextBlock { Text = text }.D(t => { t.Classes.Add("label"); t.Margin = new(2, 8, 0, 0); }));
    }
    private StackPanel AddCard(params Control[] content)
    {
        var stack = new StackPanel { Spacing = 2 };
        foreach (var c in content) stack.Children.Add(c);
        var border = new Border { Padding = new(10), Child = stack }.D(b => b.Classes.Add("card"));
        _host.Children.Add(border);
        // The inner stack is returned so callers can append rows to the card.
        return stack;
    }
    private static TextBlock Para(string text, string cls = "dim") => new TextBlock
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Margin = new(0, 2), LineHeight = 18, FontSize = 12.5,
    }.D(t => t.Classes.Add(cls));
    private static DockPanel FormRow(string label, Control control)
    {
        // The control is added first and docked right. With LastChildFill off, the label added
        // last docks left and is not stretched.
        var dock = new DockPanel { Margin = new(0, 4), LastChildFill = false };
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 }.D(t => t.Classes.Add("dim"));
        DockPanel.SetDock(control, Dock.Right);
        dock.Children.Add(control);
        dock.Children.Add(text);
        return dock;
    }
    private TextBox Box(string value, Action<string> commit, double width = 140, bool mono = false, bool multiline = false)
    {
        var tb = new TextBox { Text = value, Width = width, FontSize = 12.5 };
        if (mono) tb.FontFamily = new FontFamily("monospace");
        if (multiline) { tb.AcceptsReturn = true; tb.TextWrapping = TextWrapping.Wrap; tb.Height = 90; tb.VerticalContentAlignment = VerticalAlignment.Top; }
        // Holds the last committed text for this box only. Leaving the box or pressing Enter
        // commits only when the text differs from it.
        string last = value;
        tb.LostFocus += (_, _) =>
        {
            if (tb.Text != last) { last = tb.Text ?? ""; commit(last); }
        };
        tb.KeyDown += (_, e) =>
        {
            // In a multiline box Shift+Enter is not handled, so it inserts a line break; plain
            // Enter commits instead.
            if (e.Key == Avalonia.Input.Key.Enter && !(multiline && e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift)))
            {
                e.Handled = true;
                if (tb.Text != last) { last = tb.Text ?? ""; commit(last); }
                if (!multiline) tb.SelectAll();
            }
        };
        return tb;
    }
    // Zahlenfeld mit Zahlen-Tastatur; Einheiten (mm, pt, %) werden ignoriert
    private TextBox NumberBox(double value, Action<double> commit, string format = "0.#", double width = 72)
    {
        // Units are stripped and the rest is parsed in the current culture, e.g. "12,5 mm" under a
        // German culture commits 12.5. With format "0.#", 12.34 is shown as "12,3". That text
        // becomes the box's last value, so leaving the box unchanged does not commit the rounded
        // number.
        var tb = Box(value.ToString(format, CultureInfo.CurrentCulture), s =>
        {
            if (double.TryParse(s.Replace("mm", "").Replace("pt", "").Replace("%", "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var v))
                commit(v);
            else RebuildProperties();
        }, width, mono: true);
        TextInputOptions.SetContentType(tb, TextInputContentType.Number);
        return tb;
    }
    private static ToggleSwitch Switch(string label, bool value, Action<bool> commit)
    {
        var c = new ToggleSwitch { Content = label, IsChecked = value, OnContent = null, OffContent = null, Margin = new(0, 2) };
        // The handler is attached after IsChecked is set, so the initial value is not committed;
        // an indeterminate null state commits false.
        c.IsCheckedChanged += (_, _) => commit(c.IsChecked ?? false);
        return c;
    }
    // Farbpalette statt System-Dialog
    private Button ColorSwatch(uint? color, string noneLabel, Action<uint?> commit)
    {
        var swatch = new Button
        {
            Width = 54, MinWidth = 54, Height = 28, Padding = new(0),
            Background = color is { } c ? Av.Brush(c) : Brushes.Transparent,
            Content = color != null ? null : new TextBlock { Text = "–", Classes = { "dim" }, HorizontalAlignment = HorizontalAlignment.Center },
            BorderThickness = new(1),
        };
        swatch.Bind(Button.BorderBrushProperty, swatch.GetResourceObservable("LineBright"));
        // Hover and pressed backgrounds are overridden with the swatch's own brush so the shown
        // colour does not change under the pointer.
        swatch.Resources["ButtonBackgroundPointerOver"] = swatch.Background;
        swatch.Resources["ButtonBackgroundPressed"] = swatch.Background;
        // Shows at least six hex digits, e.g. 0xFF0000 gives "#FF0000"; without a colour, the none
        // label is shown.
        ToolTip.SetTip(swatch, color is { } cc ? $"#{cc:X6}" : noneLabel ?? "");
        // A picked colour goes through ToRgb before commit; choosing none commits null.
        swatch.Click += (_, _) => Controls.ColorPalette.Show(swatch, noneLabel, picked => commit(picked is { } p ? ToRgb(p) : null), _mobile);
        return swatch;
    }
    // Ausrichtung als Knöpfe statt als Dropdown
    private StackPanel AlignButtons(TextAlign current, Action<TextAlign> commit)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (a, icon, tip) in new[]
        {
            (TextAlign.Left, MaterialIconKind.FormatAlignLeft, "Links"),
            (TextAlign.Center, MaterialIconKind.FormatAlignCenter, "Zentriert"),
            (TextAlign.Right, MaterialIconKind.FormatAlignRight, "Rechts"),
        })
        {
            // Each button captures its own alignment value from the loop.
            var b = UiKit.Toggle(icon, tip, () => commit(a));
            b.IsChecked = current == a;
            row.Children.Add(b);
        }
        return row;
    }
    private static ComboBox Choice(IEnumerable<string> items, string selected, Action<string> commit, double width = 140)
    {
        var list = items.ToList();
        // A selected value missing from the items is inserted at the top so the ComboBox can still
        // display it.
        if (!list.Contains(selected)) list.Insert(0, selected);
        var combo = new ComboBox { ItemsSource = list, Width = width, FontSize = 12.5, SelectedItem = selected };
        combo.SelectionChanged += (_, _) =>
        {
            // selected is updated after each commit, so choosing the same entry again does not
            // commit twice.
            if (combo.SelectedItem is string s && s != selected) { selected = s; commit(s); }
        };
        return combo;
    }
    private static Button ActionButton(MaterialIconKind icon, string label, Action action, string? tip = null)
    {
        var btn = UiKit.Tool(icon, tip ?? label, action, label);
        btn.HorizontalAlignment = HorizontalAlignment.Left;
        return btn;
    }
}
