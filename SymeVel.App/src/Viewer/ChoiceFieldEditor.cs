/*
 * Draws a choice field as a filled box showing the current value with a down arrow, and opens a
 * menu flyout below it to pick a new value. A pointer release near the field, or Space, Enter or
 * F4, builds a fresh menu from the field's options each time, so the check mark and bold entry
 * follow the current value. Every menu action ends in Commit, which writes through the view's
 * session only when one exists and the value differs. The control repaints on focus changes and on
 * SyncFromModel, reading the value straight from the widget's field.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using SymeVel.Core.Model;

namespace SymeVel.App.Viewer;

/// <summary>Auswahlfeld (Combo/Listbox): die Schaltfläche zeigt den aktuellen Wert und einen Pfeil. Das Ausklappen erledigt ein Menü unter dem Feld.</summary>
internal sealed class ChoiceFieldEditor : Control, IFieldEditor
{
    private readonly DocumentView _view;
    public ChoiceFieldEditor(DocumentView view, FormWidget w)
    {
        _view = view;
        Widget = w;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        // Focus makes the view scroll this control into view, and the repaint switches Render to
        // the focus background.
        GotFocus += (_, _) => { _view.EnsureVisible(this); InvalidateVisual(); };
        LostFocus += (_, _) => InvalidateVisual();
    }
    public FormWidget Widget { get; }

    /// <summary>
    /// Handling the press keeps it from reaching controls underneath; the menu opens on release
    /// instead.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e) { base.OnPointerPressed(e); e.Handled = true; }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Inflate(4) accepts a release up to 4 units outside the field, e.g. a 100×20 field
        // accepts points from (-4,-4) to (104,24); a release farther away after dragging off is
        // ignored.
        if (!new Rect(Bounds.Size).Inflate(4).Contains(e.GetPosition(this))) return;
        Open();
        e.Handled = true;
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Space or Key.Enter or Key.F4)
        {
            Open();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    private void Open()
    {
        var f = Widget.Field;
        var menu = new MenuFlyout { Placement = PlacementMode.Bottom };
        foreach (var opt in f.Options)
        {
            // Options are compared to the value with ordinal string equality, so every option
            // equal to the value gets the bold weight and check icon.
            var item = new MenuItem { Header = opt, FontWeight = opt == f.Value ? FontWeight.SemiBold : FontWeight.Normal };
            if (opt == f.Value)
            {
                item.Icon = new MaterialIcon { Kind = MaterialIconKind.Check, Width = 16, Height = 16 };
            }
            item.Click += (_, _) => Commit(opt);
            menu.Items.Add(item);
        }
        // Editable combos get an entry that asks for free text, prefilled with the current value;
        // a null result from the dialog leaves the field unchanged.
        if (f.IsEditableCombo)
        {
            // The separator is added only after at least one option, so the menu never starts with
            // a divider.
            if (menu.Items.Count > 0)
            {
                menu.Items.Add(new Separator());
            }
            var own = new MenuItem { Header = "Eigener Wert …" };
            own.Click += async (_, _) =>
            {
                var v = await _view.AskTextAsync(f.Name, "Wert eingeben:", f.Value, false);
                if (v is not null) Commit(v);
            };
            menu.Items.Add(own);
        }
        // Clearing is offered only while there is a value, and it commits an empty string.
        if (!string.IsNullOrEmpty(f.Value))
        {
            menu.Items.Add(new Separator());
            var clear = new MenuItem { Header = "Leeren" };
            clear.Click += (_, _) => Commit("");
            menu.Items.Add(clear);
        }
        menu.ShowAt(this);
    }

    private void Commit(string value)
    {
        // Without a session the chosen value is dropped.
        if (_view.Session is null) return;
        // Re-picking the current value causes no model change.
        if (value != Widget.Field.Value)
        {
            _view.Session.SetFieldValue(Widget.Field, value);
        }
    }

    public void SyncFromModel() => InvalidateVisual();
    public override void Render(DrawingContext dc)
    {
        double w = Bounds.Width, h = Bounds.Height;
        var f = Widget.Field;
        dc.FillRectangle(IsFocused ? FieldEditorFactory.Focus : FieldEditorFactory.Background(_view), new Rect(0, 0, w, h));
        // Anzeige des aktuellen Wertes
        double fs = FieldEditorFactory.FontSizeFor(f, h);
        // The arrow strip is the field height capped at 12, e.g. 12 for a 20-high field and 8 for
        // an 8-high one; the text gets the remaining width minus 3, at least 1, and is cut with an
        // ellipsis.
        double arrow = Math.Min(h, 12);
        if (!string.IsNullOrEmpty(f.Value))
        {
            var t = new FormattedText(f.Value, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(Av.Font("Arial")), fs, Av.Brush(f.TextColor, 255)) { MaxTextWidth = Math.Max(1, w - arrow - 3), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            dc.DrawText(t, new Point(2, (h - t.Height) / 2));
        }
        // Pfeil
        var g = new StreamGeometry();
        using (var a = g.Open())
        {
            // The triangle is centred in the arrow strip 1 unit from the right edge; with arrow 12
            // it is 6 wide and runs from 1.44 above to 2.16 below the middle.
            double cx = w - arrow / 2 - 1, cy = h / 2;
            a.BeginFigure(new Point(cx - arrow * 0.25, cy - arrow * 0.12), true);
            a.LineTo(new Point(cx + arrow * 0.25, cy - arrow * 0.12));
            a.LineTo(new Point(cx, cy + arrow * 0.18));
            a.EndFigure(true);
        }
        dc.DrawGeometry(Av.Brush(0x0B3D91, 192)!, null, g);
        // A 1.6-wide strip on the right edge marks a required field that is still empty.
        if (f.IsRequired && string.IsNullOrEmpty(f.Value)) dc.FillRectangle(FieldEditorFactory.Required, new Rect(w - 1.6, 0, 1.6, h));
    }
}
