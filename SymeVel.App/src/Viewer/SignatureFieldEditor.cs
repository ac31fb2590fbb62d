/*
 * Renders a signature field as a faint tinted box with a dashed border and a centred prompt, and
 * passes a click on it to the view. The control holds no value, so SyncFromModel has nothing to
 * update. Unlike the other field editors here it does not set Focusable.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SymeVel.App.Viewer;

/// <summary>Signaturfeld: zeigt einen gestrichelten Hinweis; ein Klick wird an die Ansicht weitergegeben.</summary>
internal sealed class SignatureFieldEditor : Control, IFieldEditor
{
    private readonly DocumentView _view;
    public SignatureFieldEditor(DocumentView view, Core.Model.FormWidget w)
    {
        _view = view;
        Widget = w;
        Cursor = new Cursor(StandardCursorType.Hand);
    }
    public Core.Model.FormWidget Widget { get; }
    protected override void OnPointerPressed(PointerPressedEventArgs e) { base.OnPointerPressed(e); e.Handled = true; }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // No bounds check is made on the release point; what follows is left to the view's
        // handler.
        _view.OnSignatureFieldClicked(Widget);
        e.Handled = true;
    }
    public void SyncFromModel() { /* reine Gestaltung */ }
    public override void Render(DrawingContext dc)
    {
        double w = Bounds.Width, h = Bounds.Height;
        dc.FillRectangle(new ImmutableSolidColorBrush(Color.FromArgb(24, 255, 43, 214)), new Rect(0, 0, w, h));
        // The 0.8 pen is inset by 0.4 so the 4-on, 3-off dashes stay inside the field.
        dc.DrawRectangle(null, new ImmutablePen(new ImmutableSolidColorBrush(Color.FromArgb(204, 255, 43, 214)), 0.8,
            new ImmutableDashStyle(new[] { 4.0, 3.0 }, 0)), new Rect(0.4, 0.4, Math.Max(0.1, w - 0.8), Math.Max(0.1, h - 0.8)));
        // The prompt's font size is 30% of the height clamped to 5–11, e.g. 6 for a 20-high field
        // and 11 for a 50-high one; a prompt wider than the field overflows both sides equally.
        var t = new FormattedText("✍ Hier unterschreiben", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(Av.Font("Arial")), Math.Clamp(h * 0.30, 5, 11), new ImmutableSolidColorBrush(Color.FromArgb(221, 192, 16, 154)));
        dc.DrawText(t, new Point((w - t.Width) / 2, (h - t.Height) / 2));
    }
}
