/*
 * Builds the properties sheet for the viewer's current selection. It shows a title, then a card of
 * type-specific editors chosen from the first selected object, then a layout card with position,
 * size, opacity, lock and action buttons. Each editor callback captures the list from Selected()
 * and the session, and hands that whole list to the matching Set… helper. The position and size
 * fields act only on the first object. MoveTo and ResizeTo clone the object before changing its
 * bounds, commit the before/after pair to the session with a label, then rebuild the sheet so the
 * fields show the new values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SymeVel.App.Viewer;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;

namespace SymeVel.App
{
    public sealed partial class MainView : UserControl
    {
        /// <summary>
        /// Expects at least one selected object and an open session. sel[0] and the null-forgiving
        /// _session! both assume this.
        /// </summary>
        private void BuildObjectProperties()
        {
            var sel = Viewer.SelectedObjects; var first = sel[0]; var o = first.Object;
            // A single object is titled by its upper-cased display name. A larger selection shows
            // only the count, e.g. "3 OBJEKTE AUSGEWÄHLT".
            AddTitle(sel.Count == 1 ? "EIGENSCHAFTEN · " + o.DisplayName.ToUpperInvariant() : $"{sel.Count} OBJEKTE AUSGEWÄHLT");
            var items = Selected(); var session = _session!;
            var card = AddCard();
            // The editors are picked from the first object's type alone, and their initial values
            // come from that object even when several objects are selected.
            switch (o)
            {
                case TextObject t:
                    card.Children.Add(FormRow("Schrift", Choice(new[] { "Arial", "Times New Roman", "Courier New" }, t.FontFamily, v => SetFontFamily(session, items, v), 150)));
                    card.Children.Add(FormRow("Größe (pt)", NumberBox(t.FontSize, v => SetFontSize(session, items, v), "0.#", 72)));
                    var style = new StackPanel { Orientation = Orientation.Horizontal };
                    // Each tuple holds the icon, a getter, a setter and the label for one style
                    // flag, so the three toggles are built by the same loop body.
                    foreach (var ab in new[] { (MaterialIconKind.FormatBold, (Func<TextObject, bool>)(x => x.Bold), (Action<TextObject, bool>)((x, v2) => x.Bold = v2), "Fett"), (MaterialIconKind.FormatItalic, (Func<TextObject, bool>)(x => x.Italic), (Action<TextObject, bool>)((x, v2) => x.Italic = v2), "Kursiv"), (MaterialIconKind.FormatUnderline, (Func<TextObject, bool>)(x => x.Underline), (Action<TextObject, bool>)((x, v2) => x.Underline = v2), "Unterstrichen") })
                    { var now = ab.Item2(t); var bTog = UiKit.Toggle(ab.Item1, ab.Item4, () => ToggleTextStyle(session, items, ab.Item4, now, ab.Item3)); bTog.IsChecked = now; style.Children.Add(bTog); }
                    card.Children.Add(FormRow("Stil", style));
                    card.Children.Add(FormRow("Ausrichtung", AlignButtons(t.Align, v => SetTextAlign(session, items, v))));
                    // No empty-choice label is passed here, and the callback unwraps v with
                    // !.Value, so a colour is expected. Background and border pass a label and
                    // forward the nullable value as is.
                    card.Children.Add(FormRow("Textfarbe", ColorSwatch(t.Color, null, v => SetTextColor(session, items, v!.Value))));
                    card.Children.Add(FormRow("Hintergrund", ColorSwatch(t.Background, "Kein Hintergrund", v => SetTextBackground(session, items, v))));
                    card.Children.Add(FormRow("Rahmen", ColorSwatch(t.BorderColor, "Kein Rahmen", v => SetTextBorder(session, items, v))));
                    // The border width field appears only while a border colour is set.
                    if (t.BorderColor is not null) card.Children.Add(FormRow("Rahmenstärke", NumberBox(t.BorderWidth, v => SetTextBorderWidth(session, items, v), "0.#", 72)));
                    if (sel.Count == 1) card.Children.Add(ActionButton(MaterialIconKind.Pencil, "Text bearbeiten", () => EditSelectedFromSheet()));
                    break;
                case ImageObject im:
                    card.Children.Add(FormRow("Pixel", new TextBlock { Text = $"{im.PixelWidth} × {im.PixelHeight}" }));
                    card.Children.Add(Switch("Seitenverhältnis sperren", im.KeepAspectRatio, v => SetKeepAspect(session, items, v)));
                    // The async save is started and its task discarded, so the sheet does not wait
                    // for it.
                    if (sel.Count == 1) card.Children.Add(ActionButton(MaterialIconKind.Signature, "Als Unterschrift speichern", () => _ = SaveImageAsSignatureAsync(im)));
                    break;
                case InkObject k:
                    card.Children.Add(FormRow("Farbe", ColorSwatch(k.Color, null, v => SetInkColor(session, items, v!.Value))));
                    card.Children.Add(FormRow("Stärke (pt)", NumberBox(k.StrokeWidth, v => SetInkWidth(session, items, v), "0.#", 72)));
                    break;
                case ShapeObject sh:
                    // Whiteout shapes get no stroke editors. Only rectangles and ellipses offer
                    // the "Keine Linie" choice.
                    if (!sh.IsWhiteout) { card.Children.Add(FormRow("Linienfarbe", ColorSwatch(sh.StrokeColor, sh.Kind is ShapeKind.Rectangle or ShapeKind.Ellipse ? "Keine Linie" : null, v => SetShapeStroke(session, items, v)))); card.Children.Add(FormRow("Stärke (pt)", NumberBox(sh.StrokeWidth, v => SetShapeWidth(session, items, v), "0.#", 72))); }
                    if (sh.Kind is ShapeKind.Rectangle or ShapeKind.Ellipse) card.Children.Add(FormRow("Füllung", ColorSwatch(sh.FillColor, "Keine Füllung", v => SetShapeFill(session, items, v))));
                    if (sh.IsWhiteout) card.Children.Add(Para("Abdeckung: Der Bereich wird weiß überdeckt. Hinweis: Der Text darunter bleibt im PDF technisch erhalten – für vertrauliche Inhalte die Datei „fixiert speichern“.", "dim"));
                    break;
                case MarkupObject mk:
                    card.Children.Add(FormRow("Farbe", ColorSwatch(mk.Color, null, v => SetMarkupColor(session, items, v!.Value))));
                    // Long marked text is cut to 160 characters plus an ellipsis, so 200
                    // characters show as the first 160 followed by "…".
                    if (mk.MarkedText.Length > 0) card.Children.Add(Para("„" + (mk.MarkedText.Length > 160 ? mk.MarkedText[..160] + "…" : mk.MarkedText) + "“", "dim"));
                    break;
                case NoteObject nt:
                    card.Children.Add(FormRow("Farbe", ColorSwatch(nt.Color, null, v => SetNoteColor(session, items, v!.Value))));
                    card.Children.Add(Para("Kommentar:", "mute"));
                    card.Children.Add(Box(nt.Text, v => SetNoteText(session, items, v), 240, false, true));
                    break;
            }
            var layoutCard = AddCard();
            // Position fields appear only for a single object that is not markup. Notes get X/Y
            // but no size fields.
            if (sel.Count == 1 && o is not MarkupObject)
            {
                var r = o.Bounds;
                var xy = new StackPanel { Orientation = Orientation.Horizontal };
                // Each box passes null for the other axis, which MoveTo and ResizeTo keep from the
                // current bounds.
                xy.Children.Add(NumberBox(Av.Mm(r.X), v => MoveTo(first, Av.Pt(v), null), "0.#", 62));
                xy.Children.Add(new TextBlock { Text = " / ", VerticalAlignment = VerticalAlignment.Center, Classes = { "mute" } });
                xy.Children.Add(NumberBox(Av.Mm(r.Y), v => MoveTo(first, null, Av.Pt(v)), "0.#", 62));
                layoutCard.Children.Add(FormRow("X / Y (mm)", xy));
                if (o is not NoteObject)
                {
                    var wh = new StackPanel { Orientation = Orientation.Horizontal };
                    wh.Children.Add(NumberBox(Av.Mm(r.Width), v => ResizeTo(first, Av.Pt(v), null), "0.#", 62));
                    wh.Children.Add(new TextBlock { Text = " × ", VerticalAlignment = VerticalAlignment.Center, Classes = { "mute" } });
                    wh.Children.Add(NumberBox(Av.Mm(r.Height), v => ResizeTo(first, null, Av.Pt(v)), "0.#", 62));
                    layoutCard.Children.Add(FormRow("B × H (mm)", wh));
                }
            }
            // Opacity is shown as a percentage from 10 to 100, so a stored 0.5 starts the slider
            // at 50.
            var opacity = new Slider { Minimum = 10, Maximum = 100, Value = o.Opacity * 100, Width = 140, VerticalAlignment = VerticalAlignment.Center };
            // The value is committed on pointer release and on key up, not while dragging. The
            // tunnel handler also receives already-handled events, so the release still arrives
            // after the slider itself handles it.
            opacity.AddHandler(Slider.PointerReleasedEvent, (_, _) => CommitOpacity(session, items, opacity), RoutingStrategies.Tunnel, true); opacity.KeyUp += (_, _) => CommitOpacity(session, items, opacity);
            layoutCard.Children.Add(FormRow("Deckkraft", opacity));
            layoutCard.Children.Add(Switch("Gesperrt", o.Locked, v => SetLocked(session, items, v)));
            var actions = new WrapPanel();
            actions.Children.Add(ActionButton(MaterialIconKind.ContentCopy, "Duplizieren", () => Viewer.DuplicateSelection(), "Strg+D"));
            actions.Children.Add(ActionButton(MaterialIconKind.Delete, "Löschen", () => DeleteSelectedFromSheet(), "Entf"));
            layoutCard.Children.Add(actions);
        }
        /// <summary>
        /// Width and height are kept and only the given coordinate changes. Markup objects move
        /// through their own MoveTo instead of a direct Bounds assignment. The clone taken first is
        /// what CommitObjectChange receives as the prior state.
        /// </summary>
        private void MoveTo(SelectedObject s, double? x, double? y) { var before = s.Object.Clone(); var r = s.Object.Bounds; var n = new RectD(x ?? r.X, y ?? r.Y, r.Width, r.Height); if (s.Object is MarkupObject mk) mk.MoveTo(n); else s.Object.Bounds = n; _session.CommitObjectChange(s.Page, s.Object, before, "Position ändern"); RebuildProperties(); }
        private void ResizeTo(SelectedObject s, double? w, double? h)
        {
            var o = s.Object; var before = o.Clone(); var r = o.Bounds;
            // Both sides are clamped to at least 2, so entering 1 for the width gives 2.
            double width = Math.Max(2, w ?? r.Width), height = Math.Max(2, h ?? r.Height);
            // With the aspect lock on, the side that was not entered is derived from the old
            // ratio. For a 100 × 50 image, a width of 60 yields a height of 30. The positive-size
            // check avoids dividing by zero.
            if (o is ImageObject im && im.KeepAspectRatio && r.Width > 0 && r.Height > 0) { if (w is not null) height = width * r.Height / r.Width; else width = height * r.Width / r.Height; }
            // X and Y stay put, so resizing keeps the top-left corner fixed.
            o.Bounds = new RectD(r.X, r.Y, width, height); _session.CommitObjectChange(s.Page, o, before, "Größe ändern"); RebuildProperties();
        }
    }
}
