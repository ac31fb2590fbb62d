/*
 * Draws every option of a list field as a fixed-height row and turns a click on a row into a new
 * field value. Hit-testing and rendering share ItemHeight, so rows and click targets stay aligned.
 * A single-select field takes the clicked option; a multi-select field toggles it and stores the
 * chosen options joined by newlines in option order. Changes go through the view's session and
 * only when the value differs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SymeVel.Core.Model;

namespace SymeVel.App.Viewer;

/// <summary>Auswahlliste: alle Optionen untereinander; ein Klick wählt eine Option, bei Mehrfachauswahl schaltet er sie um.</summary>
internal sealed class ListFieldEditor : Control, IFieldEditor
{
    private readonly DocumentView _view;
    public ListFieldEditor(DocumentView view, FormWidget w)
    {
        _view = view;
        Widget = w;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
    }
    public FormWidget Widget { get; }
    /// <summary>
    /// Row height is 1.3 times the font size, e.g. 12 gives 15.6; a font size of zero or below
    /// falls back to 10, giving 13.
    /// </summary>
    private double ItemHeight => (Widget.Field.FontSize > 0 ? Widget.Field.FontSize : 10) * 1.3;

    protected override void OnPointerPressed(PointerPressedEventArgs e) { base.OnPointerPressed(e); e.Handled = true; }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var p = e.GetPosition(this);
        // The row comes from truncating Y by the row height, e.g. y=40 with 15.6-high rows gives
        // row 2; clicks past the last option or without a session are ignored.
        int index = (int)(p.Y / ItemHeight);
        var f = Widget.Field;
        if (index < 0 || index >= f.Options.Count || _view.Session is null) return;
        string opt = f.Options[index];
        string val;
        if (f.IsMultiSelect)
        {
            var set = f.SelectedValues.ToList();
            // Remove returns false when the option was not selected, in which case it is added, so
            // one click toggles it.
            if (!set.Remove(opt)) set.Add(opt);
            // Rebuilding from the option list keeps option order and drops selected values that
            // are not options.
            val = string.Join("\n", f.Options.Where(set.Contains));
        }
        else
        {
            val = opt;
        }
        if (val != f.Value) _view.Session.SetFieldValue(f, val);
        e.Handled = true;
    }

    public void SyncFromModel() => InvalidateVisual();
    public override void Render(DrawingContext dc)
    {
        double w = Bounds.Width, h = Bounds.Height;
        var f = Widget.Field;
        dc.FillRectangle(FieldEditorFactory.Background(_view), new Rect(0, 0, w, h));
        // The clip keeps a partly visible last row from drawing outside the field.
        using var clip = dc.PushClip(new Rect(0, 0, w, h));
        double ih = ItemHeight;
        double fs = f.FontSize > 0 ? f.FontSize : 10;
        var sel = f.SelectedValues;
        // Drawing stops at the first row whose top reaches the height; options beyond that are not
        // drawn at all.
        for (int i = 0; i < f.Options.Count && i * ih < h; i++)
        {
            var opt = f.Options[i];
            bool chosen = sel.Contains(opt);
            if (chosen) dc.FillRectangle(new ImmutableSolidColorBrush(Color.FromArgb(176, 0, 120, 215)), new Rect(0, i * ih, w, ih));
            var t = new FormattedText(opt, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(Av.Font("Arial")), fs, chosen ? Brushes.White : Av.Brush(f.TextColor, 255)) { MaxTextWidth = Math.Max(1, w - 4), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            dc.DrawText(t, new Point(2, i * ih + (ih - t.Height) / 2));
        }
    }
}
