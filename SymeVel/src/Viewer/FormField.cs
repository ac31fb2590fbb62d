/*
 * Shows a form field's options as a list whose selection is kept in step with the model in both
 * directions, and shows a signature field as a dashed, clickable placeholder. Each editor
 * implements IFieldEditor. SyncFromModel copies model state into the control. For the list, user
 * selection changes go back through _view.Session. The _syncing flag stops SyncFromModel's own
 * selection changes from being written back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SymeVel.Core.Model;
namespace SymeVel.Viewer;
internal sealed class ListFieldEditor : ListBox, IFieldEditor {
    public SymeVel.Core.Model.FormWidget Widget { get; }
    private readonly DocumentView _view;
    /// <summary>
    /// True only while SyncFromModel sets the selection, so the SelectionChanged handler ignores
    /// changes it did not get from the user.
    /// </summary>
    private bool _syncing;
    public ListFieldEditor(DocumentView view, SymeVel.Core.Model.FormWidget w) {
        _view = view; Widget = w;
        var f = w.Field;
        SetResourceReference(StyleProperty, "PdfFieldList");
        FontFamily = Wpf.Font("Arial");
        // A field FontSize of 0 or less falls back to 10.
        FontSize = f.FontSize > 0 ? f.FontSize : 10;
        Foreground = Wpf.Brush(f.TextColor);
        SelectionMode = f.IsMultiSelect ? SelectionMode.Extended : SelectionMode.Single;
        ItemsSource = f.Options;
        // Runs after ItemsSource is set and before the handler below is attached, so the initial
        // selection never reaches the session.
        SyncFromModel();
        SelectionChanged += (_, _) => {
            if (_syncing || _view.Session == null) return;
            // Values are collected in Options order, not click order; with options A, B, C and
            // clicks on C then A, the joined value is "A\nC".
            var vals = Widget.Field.Options.Where(o => SelectedItems.Contains(o)).ToList();
            var joined = string.Join("\n", vals);
            // Writes only when the joined string differs from the current value, so an unchanged
            // selection causes no session change.
            if (joined != Widget.Field.Value)
                _view.Session.SetFieldValue(Widget.Field, joined);
        };
        GotKeyboardFocus += (_,_) => _view.EnsureVisible(this);
    }
    public void SyncFromModel() {
        _syncing = true;
        var sel = Widget.Field.SelectedValues;
        // Single mode takes the first selected value, and null clears the selection. Extended mode
        // skips values that are not in Options.
        if (SelectionMode == SelectionMode.Single)
            SelectedItem = sel.FirstOrDefault();
        else {
            SelectedItems.Clear();
            foreach (var v in sel) if (Widget.Field.Options.Contains(v)) SelectedItems.Add(v);
        }
        // The background is refreshed on every sync, not just in the constructor.
        Background = FieldEditorFactory.Background(_view);
        _syncing = false;
    }
}
internal sealed class SignatureFieldEditor : Border, IFieldEditor {
    public SymeVel.Core.Model.FormWidget Widget { get; }
    private readonly DocumentView _view;
    public SignatureFieldEditor(DocumentView view, SymeVel.Core.Model.FormWidget w) {
        _view = view; Widget = w;
        Cursor = Cursors.Hand;
        Background = new SolidColorBrush(Color.FromArgb(24, 255, 43, 214));
        var rect = new System.Windows.Shapes.Rectangle {
            Stroke = new SolidColorBrush(Color.FromArgb(204, 255, 43, 214)),
            StrokeThickness = 0.8, StrokeDashArray = [4, 3], IsHitTestVisible = false };
        var label = new TextBlock {
            Text = "✍ Hier unterschreiben", FontFamily = Wpf.Font("Arial"),
            FontSize = Math.Clamp(w.Bounds.Height * 0.3, 5, 11),
            Foreground = new SolidColorBrush(Color.FromArgb(221, 192, 16, 154)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        var grid = new Grid(); grid.Children.Add(rect); grid.Children.Add(label);
        Child = grid;
        // Marked handled so the click is not processed further up the element tree.
        MouseLeftButtonDown += (_, e) => { _view.OnSignatureFieldClicked(Widget); e.Handled = true; };
    }
    /// <summary>
    /// The placeholder shows no model state, so there is nothing to refresh.
    /// </summary>
    public void SyncFromModel() { }
}
